using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;

namespace TorteVan.SqlData.Common
{
    public static class SqlHelper
    {
        public enum ConnectionStringParts
        {
            Catalog
        }

        private static readonly Dictionary<ConnectionStringParts, string[]> ConnectionStringKeys = new()
        {
            { ConnectionStringParts.Catalog, new[] { "Initial Catalog", "Database" } }
        };

        /// <summary>
        /// Reads a column by name: DBNull gives the default, other values are converted to T.
        /// </summary>
        public static T GetValue<T>(this IDataRecord record, string name, T defaultValue = default)
        {
            var value = record.GetValue(record.GetOrdinal(name));
            return value is DBNull || value == null ? defaultValue : (T)ChangeType(value, typeof(T));
        }

        /// <summary>
        /// Reads a column holding JSON text and deserializes it; null or empty text gives the default.
        /// </summary>
        public static T GetValueAndDeserialize<T>(this IDataRecord record, string name, T defaultValue = default)
        {
            var json = record.GetValue<string>(name);
            return string.IsNullOrWhiteSpace(json) ? defaultValue : JsonSerializer.Deserialize<T>(json);
        }

        public static T GetEnumValue<T>(this IDataRecord record, string name) where T : struct, Enum
        {
            var value = record.GetValue<object>(name);
            return value is string text ? Enum.Parse<T>(text, true) : (T)ChangeType(value ?? 0, typeof(T));
        }

        /// <summary>
        /// Converts a value read from a database to the given type; Nullable and enum types are
        /// handled, and numbers convert between widths.
        /// </summary>
        public static object ChangeType(object value, Type type)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }

            var targetType = Nullable.GetUnderlyingType(type) ?? type;
            if (targetType.IsInstanceOfType(value))
            {
                return value;
            }

            if (targetType.IsEnum)
            {
                return Enum.ToObject(targetType, Convert.ChangeType(value, Enum.GetUnderlyingType(targetType), CultureInfo.InvariantCulture));
            }

            return Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Replaces the given parts of a connection string, under whichever of their key names it
        /// already uses.
        /// </summary>
        public static string AlterConnectionString(string connectionString, Dictionary<ConnectionStringParts, string> parts)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            foreach (var part in parts)
            {
                var keys = ConnectionStringKeys[part.Key];
                var key = Array.Find(keys, builder.ContainsKey) ?? keys[0];
                builder[key] = part.Value;
            }

            return builder.ConnectionString;
        }
    }
}
