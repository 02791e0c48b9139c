/*
 * Lets a Version property opt into a converter that reads strings with Version.TryParse and writes
 * Version.ToString. Null, non-string or unparseable input reads as null.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvaza.Shared.Json
{
	[AttributeUsage(AttributeTargets.Property)]
	public class JsonVersionAttribute : JsonConverterAttribute
	{
		public override JsonConverter CreateConverter(Type typeToConvert)
		{
			return new VersionConverter();
		}
	}

	public class VersionConverter : JsonConverter<Version>
	{
		public override Version Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		{
			if (reader.TokenType == JsonTokenType.Null)
			{
				return null;
			}

			if (reader.TokenType == JsonTokenType.String)
			{
				string value = reader.GetString();
				// For example, "1.2.3" parses, but "1" does not, since Version.TryParse needs at
				// least major and minor parts.
				if (!string.IsNullOrWhiteSpace(value) && Version.TryParse(value, out Version version))
				{
					return version;
				}
			}

			return null;
		}

		public override void Write(Utf8JsonWriter writer, Version value, JsonSerializerOptions options)
		{
			if (value is null)
			{
				writer.WriteNullValue();
				return;
			}

			writer.WriteStringValue(value.ToString());
		}
	}
}
