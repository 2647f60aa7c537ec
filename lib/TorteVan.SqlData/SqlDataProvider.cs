using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using TorteVan.SqlData.Common;
using TorteVan.SqlData.Models;

namespace TorteVan.SqlData
{
    /// <summary>
    /// Runs SQL on one database over ADO.NET; each engine supplies its connection and what differs.
    /// A connection is opened only when a member is called, and closed when it returns.
    /// </summary>
    public abstract class SqlDataProvider
    {
        protected SqlDataProvider(string connectionString)
        {
            ConnectionString = connectionString;
        }

        protected string ConnectionString { get; }

        protected abstract DbConnection CreateConnection();

        /// <summary>
        /// The schema of a name given without one.
        /// </summary>
        protected internal abstract string DefaultSchema { get; }

        protected internal virtual string QuoteName(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Splits `schema.object`, or `object` in the default schema.
        /// </summary>
        protected internal (string SchemaName, string ObjectName) SplitObjectName(string name)
        {
            var dot = name.IndexOf('.');
            return dot < 0 ? (DefaultSchema, name) : (name[..dot], name[(dot + 1)..]);
        }

        protected internal string QuoteObjectName(string name)
        {
            var (schemaName, objectName) = SplitObjectName(name);
            return QuoteName(schemaName) + "." + QuoteName(objectName);
        }

        public Task<IList<T>> ExecuteReaderAsync<T>(string sql, Func<IDataRecord, T> map, object parameters = null)
        {
            return ExecuteReaderAsync(GetCommandType(sql), sql, map, parameters);
        }

        public async Task<IList<T>> ExecuteReaderAsync<T>(CommandType commandType, string sql, Func<IDataRecord, T> map,
            object parameters = null)
        {
            await using var connection = await OpenConnectionAsync();
            await using var command = CreateCommand(connection, null, commandType, sql, parameters);
            var result = new List<T>();
            await using (var reader = await command.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    result.Add(map(reader));
                }
            }

            ReadOutputValues(command, parameters);
            return result;
        }

        public Task ExecuteAsync(string sql, object parameters = null)
        {
            return ExecuteAsync(GetCommandType(sql), sql, parameters);
        }

        public async Task ExecuteAsync(CommandType commandType, string sql, object parameters = null)
        {
            await using var connection = await OpenConnectionAsync();
            await using var command = CreateCommand(connection, null, commandType, sql, parameters);
            await command.ExecuteNonQueryAsync();
            ReadOutputValues(command, parameters);
        }

        public virtual Task<QueryResult> QueryData(string tableOrViewName, QueryInfoRequestObject queryInfo,
            QueryResult.ResultTypes resultType)
        {
            throw new NotImplementedException();
        }

        public virtual Task<QueryResult> ExecuteSql(ExecuteDto dto, QueryResult.ResultTypes resultType)
        {
            throw new NotImplementedException();
        }

        public virtual Task<SaveInfo> SaveData(string tableName, SaveDataDto dto, DbObjectInfo dbObjectInfo,
            IList<string> primaryKeys)
        {
            throw new NotImplementedException();
        }

        public virtual Task AppendData(string tableName, AppendDataDto dto, DbObjectInfo dbObjectInfo)
        {
            throw new NotImplementedException();
        }

        public virtual Task BulkInsert(string tableName, AppendDataDto dto, DbObjectInfo dbObjectInfo)
        {
            throw new NotImplementedException();
        }

        public virtual Task<int?> SaveItem(string tableName, Dictionary<string, object> item, DbObjectInfo dbObjectInfo)
        {
            throw new NotImplementedException();
        }

        public virtual Task<int> DeleteFrom(string tableName, FilterRequestObject filter, DbObjectInfo dbObjectInfo)
        {
            throw new NotImplementedException();
        }

        public virtual Task<int> UpdateTable(string tableName, Dictionary<string, object> updateProperties,
            FilterRequestObject filter, DbObjectInfo dbObjectInfo)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A text holding a space is SQL text; one without is the name of a stored procedure.
        /// </summary>
        private static CommandType GetCommandType(string sql)
        {
            return sql.Contains(' ') ? CommandType.Text : CommandType.StoredProcedure;
        }

        protected async Task<DbConnection> OpenConnectionAsync()
        {
            var connection = CreateConnection();
            await connection.OpenAsync();
            return connection;
        }

        /// <summary>
        /// Parameters come from a name → value map, or from an object's public properties; nulls
        /// go as DBNull, and [SqlParameter] sets a property's direction.
        /// </summary>
        protected static DbCommand CreateCommand(DbConnection connection, DbTransaction transaction,
            CommandType commandType, string sql, object parameters)
        {
            var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandType = commandType;
            command.CommandText = sql;
            foreach (var (name, value, direction) in GetParameters(parameters))
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@" + name;
                parameter.Value = ToDbValue(value);
                parameter.Direction = direction;
                command.Parameters.Add(parameter);
            }

            return command;
        }

        private static IEnumerable<(string Name, object Value, ParameterDirection Direction)> GetParameters(object parameters)
        {
            if (parameters is IDictionary<string, object> map)
            {
                return map.Select(p => (p.Key, p.Value, ParameterDirection.Input));
            }

            return GetProperties(parameters).Select(p => (p.Name, p.GetValue(parameters),
                p.GetCustomAttribute<SqlParameterAttribute>()?.Direction ?? ParameterDirection.Input));
        }

        private static PropertyInfo[] GetProperties(object parameters)
        {
            return parameters?.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance) ?? Array.Empty<PropertyInfo>();
        }

        /// <summary>
        /// Copies the values of output parameters back into the properties marked as such.
        /// </summary>
        private static void ReadOutputValues(DbCommand command, object parameters)
        {
            foreach (var property in GetProperties(parameters))
            {
                var direction = property.GetCustomAttribute<SqlParameterAttribute>()?.Direction ?? ParameterDirection.Input;
                if (direction == ParameterDirection.Input)
                {
                    continue;
                }

                property.SetValue(parameters, SqlHelper.ChangeType(command.Parameters["@" + property.Name].Value, property.PropertyType));
            }
        }

        /// <summary>
        /// Turns a value from an HTTP body (a JsonElement) into a plain value; null becomes DBNull.
        /// </summary>
        protected static object ToDbValue(object value)
        {
            if (value is JsonElement json)
            {
                switch (json.ValueKind)
                {
                    case JsonValueKind.String:
                        return json.GetString();
                    case JsonValueKind.Number:
                        return json.TryGetInt64(out var number) ? number : json.GetDecimal();
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        return json.GetBoolean();
                    case JsonValueKind.Null:
                    case JsonValueKind.Undefined:
                        return DBNull.Value;
                    default:
                        return json.GetRawText();
                }
            }

            return value ?? DBNull.Value;
        }
    }
}
