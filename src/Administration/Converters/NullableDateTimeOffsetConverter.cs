using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Administration.Converters
{
    /// <summary>
    /// Despite the name it handles non-nullable DateTimeOffset and uses MinValue or MaxValue dates
    /// as markers for "no value". A null is read back as MinValue.
    /// </summary>
    public class NullableDateTimeOffsetConverter : JsonConverter<DateTimeOffset>
    {
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return reader.TokenType == JsonTokenType.Null ? DateTimeOffset.MinValue : reader.GetDateTimeOffset();
        }

        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
        {
            // Check for MinValue or MaxValue
            if (value.Date.Equals(DateTime.MinValue.Date) || value.Date.Equals(DateTime.MaxValue.Date))
            {
                writer.WriteNullValue();
                return;
            }

            // If it's a valid datetime (not a null representation)
            writer.WriteStringValue(value);
        }
    }
}
