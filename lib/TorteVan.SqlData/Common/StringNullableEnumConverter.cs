/*
 * Converts enum values, nullable or not, to and from JSON for System.Text.Json. Writing emits the
 * enum member's name as a string, or a JSON null. Reading accepts null, an integer, or a name
 * matched without regard to case.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorteVan.SqlData.Common
{
    /// <summary>
    /// Writes a nullable enum as its name; reads a name or a number, and null stays null.
    /// </summary>
    public class StringNullableEnumConverter<T> : JsonConverter<T>
    {
        /// <summary>
        /// Nullable.GetUnderlyingType strips Nullable&lt;&gt; so the Enum calls get the real enum
        /// type; for a non-nullable T it returns null and T itself is used.
        /// </summary>
        private readonly Type _enumType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);

        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return default;
            }

            if (reader.TokenType == JsonTokenType.Number)
            {
                // Enum.ToObject does not check for defined members, so 99 yields an enum holding
                // 99, which Write would later emit as "99".
                return (T)Enum.ToObject(_enumType, reader.GetInt64());
            }

            return (T)Enum.Parse(_enumType, reader.GetString(), true);
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNullValue();
            }
            else
            {
                writer.WriteStringValue(value.ToString());
            }
        }
    }
}
