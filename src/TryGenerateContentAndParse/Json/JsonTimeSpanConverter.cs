/*
 * Lets a TimeSpan property opt into a converter with an optional format. It reads leniently: null,
 * blank or unparseable input becomes zero, and numbers are taken as seconds. It always writes a
 * string.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvaza.Shared.Json
{
	[AttributeUsage(AttributeTargets.Property)]
	public class JsonTimeSpanAttribute (string format = null) : JsonConverterAttribute
	{
		public string Format => format;
		
		public override JsonConverter CreateConverter(Type typeToConvert)
		{
			return new TimeSpanConverter(format);
		}
	}

	public class TimeSpanConverter(string format = null) : JsonConverter<TimeSpan>
	{
		public override TimeSpan Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		{
			if (reader.TokenType == JsonTokenType.Null)
			{
				return TimeSpan.Zero;
			}

			if (reader.TokenType == JsonTokenType.String)
			{
				string value = reader.GetString();
				if (string.IsNullOrWhiteSpace(value))
				{
					return TimeSpan.Zero;
				}

				// The exact format is tried first, and the general invariant parse is used as a
				// fallback.
				if (!string.IsNullOrEmpty(format) && TimeSpan.TryParseExact(value, format, CultureInfo.InvariantCulture, out TimeSpan parsed))
				{
					return parsed;
				}

				if (TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out parsed))
				{
					return parsed;
				}
			}

			// For example, 90 becomes 00:01:30.
			if (reader.TokenType == JsonTokenType.Number && reader.TryGetDouble(out double seconds))
			{
				return TimeSpan.FromSeconds(seconds);
			}

			// Reached by strings that fail both parses and by any other token kind.
			return TimeSpan.Zero;
		}

		public override void Write(Utf8JsonWriter writer, TimeSpan value, JsonSerializerOptions options)
		{
			if (!string.IsNullOrEmpty(format))
			{
				writer.WriteStringValue(value.ToString(format, CultureInfo.InvariantCulture));
				return;
			}

			// The "c" constant format, e.g. 1.02:03:04 for one day, two hours, three minutes and
			// four seconds.
			writer.WriteStringValue(value.ToString("c", CultureInfo.InvariantCulture));
		}
	}
}
