/*
 * Converts an enum to and from JSON: it reads either a JSON number or a name matched without
 * regard to case, and it always writes the underlying integer.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Administration.Converters
{
    public class JsonIntEnumConverter<T> : JsonConverter<T> where T : struct, Enum
    {
        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Number)
            {
                var intValue = reader.GetInt32();
                // Enum.ToObject does not check that the number is a defined member, so an unknown
                // value such as 99 still becomes a T.
                return (T)Enum.ToObject(typeof(T), intValue);
            }
            else if (reader.TokenType == JsonTokenType.String)
            {
                var stringValue = reader.GetString();
                // Passing true makes the name match ignore case. TryParse also accepts a string
                // that holds a number, such as "2".
                if (Enum.TryParse<T>(stringValue, true, out var enumValue))
                {
                    return enumValue;
                }
                throw new JsonException($"Unable to convert \"{stringValue}\" to enum \"{typeof(T)}\".");
            }

            // Null, boolean, object and array tokens all end up here.
            throw new JsonException($"Unexpected token {reader.TokenType} when parsing enum.");
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            // The enum is written as its numeric value, never as its name.
            writer.WriteNumberValue(Convert.ToInt32(value));
        }
    }
}
