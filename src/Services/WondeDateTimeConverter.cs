using System.Text.Json.Serialization;
using System.Text.Json;

namespace torveDex.Services
{
    /// <summary>
    /// Converts DateTime to and from the text form "yyyy-MM-dd HH:mm:ss.FFFFFF", for example
    /// "2024-03-05 14:07:09.5".
    /// </summary>
    public class WondeDateTimeConverter : JsonConverter<DateTime>
    {
        /// <summary>
        /// FFFFFF drops trailing zero digits, so a whole second is written with no fraction and no
        /// dot.
        /// </summary>
        private readonly string Format = "yyyy-MM-dd HH:mm:ss.FFFFFF";

        public WondeDateTimeConverter() { }
      

        public override void Write(Utf8JsonWriter writer, DateTime date, JsonSerializerOptions options)
        {
            // The invariant culture keeps the fixed separators and Gregorian year whatever the process culture.
            writer.WriteStringValue(date.ToString(Format, System.Globalization.CultureInfo.InvariantCulture));
        }

        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Throws FormatException when the text does not match the format exactly; read with the
            // invariant culture, as it is written.
            return DateTime.ParseExact(reader.GetString(), Format, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
