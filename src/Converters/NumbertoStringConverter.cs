/*
 * Turns JSON numbers into .NET strings during System.Text.Json deserialization, so a string
 * property can accept either a number or a string; writing always emits a JSON string.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace torveDex.Converters
{
    /// <summary>
    /// Converter to force numbers to strings
    /// </summary>
    public class NumbertoStringConverter : JsonConverter<string>
    {
        /// <summary>
        /// Matches only the exact type string, so the converter is used only for string-typed
        /// members.
        /// </summary>
        public override bool CanConvert(Type typeToConvert)
        {
            return typeof(string) == typeToConvert;
        }

        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Number)
            {
                // Integers are tried first so 42 becomes "42"; fractional or out-of-range values
                // fall through to double, e.g. 1.5 becomes "1.5", both culture-invariant.
                if (reader.TryGetInt64(out long l))
                {
                    return l.ToString(CultureInfo.InvariantCulture);
                };

                if (reader.TryGetDouble(out double d))
                {
                    return d.ToString(CultureInfo.InvariantCulture);
                }
            }

            if (reader.TokenType == JsonTokenType.String)
                return reader.GetString();

            // Any other token, such as an object or array, is parsed as a whole and returned as
            // its text, which also moves the reader past it.
            using(JsonDocument document = JsonDocument.ParseValue(ref reader))
            {
                JsonElement root = document.RootElement;
                // keep the bit of the json we are interested in.
                root = root.Clone();
                return root.ToString();
            }
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value);
        }

    }
}
