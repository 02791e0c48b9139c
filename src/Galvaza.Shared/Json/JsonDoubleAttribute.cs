using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvaza.Shared.Json;

/// <summary>
/// Specifies a maximum precision limit (rounding scale) for floating-point double properties
/// during JSON serialization and deserialization.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class JsonDoubleAttribute : JsonConverterAttribute
{
    private int _digits;

    /// <summary>
    /// Initializes a new instance of the <see cref="JsonDoubleAttribute"/> class.
    /// </summary>
    /// <param name="digits">The maximum number of fractional digits (precision scale) to keep.</param>
    public JsonDoubleAttribute(int digits)
    {
        _digits = digits;
    }

    /// <summary>
    /// Creates the configurable double JSON converter.
    /// </summary>
    /// <param name="typeToConvert">The type to convert.</param>
    /// <returns>A configured <see cref="JsonConverter{Double}"/>.</returns>
    public override JsonConverter? CreateConverter(Type typeToConvert)
    {
        // Each call builds a new converter that holds the digit count fixed at construction.
        return new ConfigurableDoubleConverter(_digits);
    }

    private class ConfigurableDoubleConverter : JsonConverter<double>
    {
        private int _digits;
        private readonly string _format;

        public ConfigurableDoubleConverter(int digits)
        {
            _digits = digits;
            _format = $"F{_digits}";
        }

        public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // JSON null reads as 0.0 rather than failing. So does any token that is neither a
            // plain number nor an accepted quoted one.
            if (reader.TokenType == JsonTokenType.Null)
            {
                return 0.0;
            }

            // Quoted numbers are accepted only when the options allow reading from strings, as
            // Lenient does, and are parsed with the invariant culture.
            if (reader.TokenType == JsonTokenType.String && options.NumberHandling.HasFlag(JsonNumberHandling.AllowReadingFromString)
                && double.TryParse(reader.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double quoted))
            {
                return Math.Round(quoted, _digits);
            }

            if (reader.TryGetDouble(out double value))
            {
                return Math.Round(value, _digits);
            }

            return 0.0;
        }

        /// <summary>
        /// With 1 digit, 0.25 rounds away from zero to 0.3 and is written as 0.3. A digit count
        /// outside 0 to 15 makes Math.Round throw, in Read as well.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
        {
            // Round the double to the configured precision
            double rounded = Math.Round(value, _digits, MidpointRounding.AwayFromZero);

            // Format directly to ensure exact digit count up to N digits
            string formatted = rounded.ToString(_format, CultureInfo.InvariantCulture);

            // Write the formatted number as raw JSON value
            writer.WriteRawValue(formatted);
        }
    }
}
