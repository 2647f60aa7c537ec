/*
 * Runs SQL on one database over ADO.NET, leaving the connection, default schema, row limits and
 * generated-key SQL to each engine's subclass. The public members get their connection from
 * OpenConnectionAsync, build commands with CreateCommand and dispose both before returning;
 * SaveData and AppendData run every statement on one connection inside InTransaction. Parameters
 * come as a name → value map or as an object's properties; values from JSON bodies pass through
 * ToDbValue, and values bound for a table's fields are then typed by ToFieldValue. Result sets are
 * read by ReadResult into either field → value items or a table of field names and rows.
 */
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

        /// <summary>
        /// OpenConnectionAsync calls OpenAsync on what this returns, and the members that use it
        /// dispose the connection when they finish.
        /// </summary>
        protected abstract DbConnection CreateConnection();

        /// <summary>
        /// The schema of a name given without one.
        /// </summary>
        protected internal abstract string DefaultSchema { get; }

        /// <summary>
        /// Doubles each closing bracket inside the name, so `a]b` becomes `[a]]b]`; an engine with
        /// another quote character may override this.
        /// </summary>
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
            // Only the first dot splits, so `s.t.x` gives schema `s` and object `t.x`; a name with
            // no dot takes DefaultSchema.
            return dot < 0 ? (DefaultSchema, name) : (name[..dot], name[(dot + 1)..]);
        }

        protected internal string QuoteObjectName(string name)
        {
            var (schemaName, objectName) = SplitObjectName(name);
            // With the default QuoteName, `sales.Orders` becomes `[sales].[Orders]`.
            return QuoteName(schemaName) + "." + QuoteName(objectName);
        }

        public Task<IList<T>> ExecuteReaderAsync<T>(string sql, Func<IDataRecord, T> map, object parameters = null)
        {
            // The command type is guessed from the text by GetCommandType.
            return ExecuteReaderAsync(GetCommandType(sql), sql, map, parameters);
        }

        public async Task<IList<T>> ExecuteReaderAsync<T>(CommandType commandType, string sql, Func<IDataRecord, T> map,
            object parameters = null)
        {
            await using var connection = await OpenConnectionAsync();
            await using var command = CreateCommand(connection, null, commandType, sql, parameters);
            var result = new List<T>();
            // The reader is disposed in its own block so that it is closed before
            // ReadOutputValues, as ADO.NET providers such as SqlClient fill output parameters only
            // after the reader closes.
            await using (var reader = await command.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    // map gets the reader itself, positioned on the current row, so it must read
                    // the values it needs before the next ReadAsync.
                    result.Add(map(reader));
                }
            }

            // A map, or an object with no property marked as output, leaves nothing to copy.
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

        /// <summary>
        /// Select, FilterString, OrderBy and TablesJoin are SQL fragments as the client writes them;
        /// FilterParameters are bound as parameters.
        /// </summary>
        public async Task<QueryResult> QueryData(string tableOrViewName, QueryInfoRequestObject queryInfo,
            QueryResult.ResultTypes resultType)
        {
            // Alias and joins are appended as given; with `sales.Orders`, alias `o` and no joins
            // this is `[sales].[Orders] o ` followed by a space.
            var from = QuoteObjectName(tableOrViewName) + " " + queryInfo.MainTableAlias + " " + queryInfo.TablesJoin;
            // TopClause sits right after SELECT with no separator, so its text must end in a
            // space; with no Select, filter or order this is `SELECT * FROM [sales].[Orders] o `
            // plus the PagingClause text.
            var sql = $"SELECT {TopClause(queryInfo.Skip, queryInfo.Top)}" +
                      $"{(string.IsNullOrWhiteSpace(queryInfo.Select) ? "*" : queryInfo.Select)} FROM {from}" +
                      WhereClause(queryInfo.FilterString) +
                      (string.IsNullOrWhiteSpace(queryInfo.OrderBy) ? "" : " ORDER BY " + queryInfo.OrderBy) +
                      PagingClause(queryInfo.OrderBy, queryInfo.Skip, queryInfo.Top);

            await using var connection = await OpenConnectionAsync();
            await using var command = CreateCommand(connection, null, CommandType.Text, sql, queryInfo.FilterParameters);
            await using var reader = await command.ExecuteReaderAsync();
            // RowsSkippedByReader gives ReadResult the leading rows to drop for engines whose SQL
            // can only limit rows; by default it is 0.
            return await ReadResult(reader, resultType, RowsSkippedByReader(queryInfo.Skip));
        }

        /// <summary>
        /// Runs the SQL with the dto's parameters and returns its first result set, empty when it
        /// has none.
        /// </summary>
        public async Task<QueryResult> ExecuteSql(ExecuteDto dto, QueryResult.ResultTypes resultType)
        {
            await using var connection = await OpenConnectionAsync();
            // dto.CommandType, when set, wins over the guess from the text.
            await using var command = CreateCommand(connection, null, dto.CommandType ?? GetCommandType(dto.Sql), dto.Sql, dto.Parameters);
            await using var reader = await command.ExecuteReaderAsync();
            return await ReadResult(reader, resultType, 0);
        }

        /// <summary>
        /// Updates each row by its primary key, and inserts it when no row has that key.
        /// </summary>
        public async Task<SaveInfo> SaveData(string tableName, SaveDataDto dto, DbObjectInfo dbObjectInfo,
            IList<string> primaryKeys)
        {
            // Caller-given keys win when there is at least one; a null or empty list falls back to
            // the table's primary keys.
            var keys = primaryKeys?.Count > 0 ? primaryKeys : dbObjectInfo.PrimaryKeys;
            var table = QuoteObjectName(tableName);
            var saveInfo = new SaveInfo();
            await InTransaction(async (connection, transaction) =>
            {
                foreach (var row in GetRows(dto.TableData, dbObjectInfo))
                {
                    // Key names match row fields ignoring case, and First throws when a row lacks
                    // a key field, so CommitAsync is never reached and nothing of the save is
                    // committed.
                    var keyValues = keys.Select(k => row.First(v => string.Equals(v.Key, k, StringComparison.OrdinalIgnoreCase)))
                        .ToDictionary(v => v.Key, v => v.Value);
                    // For keys id and part this gives `[id] = @k0 AND [part] = @k1` with
                    // parameters k0 and k1.
                    var (keyFilter, keyParameters) = Assignments(keyValues, " AND ", "k");
                    var count = await ExecuteScalarAsync(connection, transaction, $"SELECT COUNT(*) FROM {table} WHERE {keyFilter}", keyParameters);
                    // COUNT(*) comes back as int or long depending on the engine, so it is
                    // converted before comparing.
                    if (Convert.ToInt32(count) == 0)
                    {
                        await ExecuteNonQueryAsync(connection, transaction, InsertSql(table, row, out var parameters), parameters);
                        saveInfo.Inserted++;
                        continue;
                    }

                    // The v and k prefixes keep update and key parameter names apart, so the
                    // Concat below builds one dictionary without duplicates; row {id: 1, name:
                    // "a"} with key id gives `UPDATE t SET [name] = @v0 WHERE [id] = @k0`.
                    var values = row.Where(v => !keyValues.ContainsKey(v.Key)).ToDictionary(v => v.Key, v => v.Value);
                    if (values.Count > 0)
                    {
                        var (assignments, parameters) = Assignments(values, ", ", "v");
                        await ExecuteNonQueryAsync(connection, transaction, $"UPDATE {table} SET {assignments} WHERE {keyFilter}",
                            parameters.Concat(keyParameters).ToDictionary(p => p.Key, p => p.Value));
                    }

                    // A row found by its key counts as updated even when it has only key fields
                    // and no UPDATE runs.
                    saveInfo.Updated++;
                }
            });
            return saveInfo;
        }

        public async Task AppendData(string tableName, AppendDataDto dto, DbObjectInfo dbObjectInfo)
        {
            var table = QuoteObjectName(tableName);
            await InTransaction(async (connection, transaction) =>
            {
                foreach (var row in GetRows(dto.TableData, dbObjectInfo))
                {
                    // Each row is its own INSERT, all in one transaction, so a failing row leaves
                    // none of them committed.
                    await ExecuteNonQueryAsync(connection, transaction, InsertSql(table, row, out var parameters), parameters);
                }
            });
        }

        /// <summary>
        /// Loads all rows in one go; an engine whose client has a bulk path overrides this, the
        /// others insert the rows in one transaction.
        /// </summary>
        public virtual Task BulkInsert(string tableName, AppendDataDto dto, DbObjectInfo dbObjectInfo)
        {
            return AppendData(tableName, dto, dbObjectInfo);
        }

        /// <summary>
        /// An item whose primary key has a value updates that row; one without is inserted without
        /// its key, and the key the engine generated is returned.
        /// </summary>
        public async Task<int?> SaveItem(string tableName, Dictionary<string, object> item, DbObjectInfo dbObjectInfo)
        {
            var table = QuoteObjectName(tableName);
            // Values are typed before the key is looked up, so a JSON null key has already become
            // DBNull.
            var values = item.ToDictionary(v => v.Key, v => ToFieldValue(v.Value, v.Key, dbObjectInfo));
            // Only the first primary key is used, and dbObjectInfo must list at least one.
            var key = dbObjectInfo.PrimaryKeys[0];
            // An item without the key field yields a null value here and takes the insert path.
            var keyValue = values.FirstOrDefault(v => string.Equals(v.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
            await using var connection = await OpenConnectionAsync();
            var otherValues = values.Where(v => !string.Equals(v.Key, key, StringComparison.OrdinalIgnoreCase))
                .ToDictionary(v => v.Key, v => v.Value);
            if (keyValue == null || keyValue is DBNull)
            {
                // The key field is left out of the INSERT; ReturnGeneratedKey makes the scalar
                // result the generated value, which must convert to int.
                var sql = ReturnGeneratedKey(InsertSql(table, otherValues, out var parameters), key);
                return Convert.ToInt32(await ExecuteScalarAsync(connection, null, sql, parameters));
            }

            var (assignments, updateParameters) = Assignments(otherValues, ", ", "v");
            // Runs without a transaction; the update parameters are v0, v1 and so on, plus key for
            // the WHERE.
            await ExecuteNonQueryAsync(connection, null, $"UPDATE {table} SET {assignments} WHERE {QuoteName(key)} = @key",
                new Dictionary<string, object>(updateParameters) { ["key"] = keyValue });
            // The given key is returned, so it must be convertible to int.
            return Convert.ToInt32(keyValue);
        }

        public async Task<int> DeleteFrom(string tableName, FilterRequestObject filter, DbObjectInfo dbObjectInfo)
        {
            await using var connection = await OpenConnectionAsync();
            // An empty FilterString adds no WHERE, so the statement covers the whole table; the
            // result is the affected row count.
            return await ExecuteNonQueryAsync(connection, null,
                $"DELETE FROM {QuoteObjectName(tableName)}{WhereClause(filter.FilterString)}", filter.FilterParameters);
        }

        public async Task<int> UpdateTable(string tableName, Dictionary<string, object> updateProperties,
            FilterRequestObject filter, DbObjectInfo dbObjectInfo)
        {
            var values = updateProperties.ToDictionary(v => v.Key, v => ToFieldValue(v.Value, v.Key, dbObjectInfo));
            // The sqldata_v prefix keeps assignment names apart from filter names; a filter
            // parameter of the same name would replace the assignment's value, as the loop writes
            // by key.
            var (assignments, parameters) = Assignments(values, ", ", "sqldata_v");
            foreach (var parameter in filter.FilterParameters ?? new Dictionary<string, object>())
            {
                parameters[parameter.Key] = parameter.Value;
            }

            await using var connection = await OpenConnectionAsync();
            return await ExecuteNonQueryAsync(connection, null,
                $"UPDATE {QuoteObjectName(tableName)} SET {assignments}{WhereClause(filter.FilterString)}", parameters);
        }

        /// <summary>
        /// Text put between SELECT and the fields to limit the rows (Sybase's TOP).
        /// </summary>
        protected virtual string TopClause(int? skip, int? top)
        {
            // An engine's text must end with a space, since QueryData puts the field list straight
            // after it.
            return "";
        }

        /// <summary>
        /// Text put at the end of a query to skip and limit the rows.
        /// </summary>
        protected abstract string PagingClause(string orderBy, int? skip, int? top);

        /// <summary>
        /// Rows that the reader drops where the engine's SQL can't skip them.
        /// </summary>
        protected virtual int RowsSkippedByReader(int? skip)
        {
            // 0 means the engine's SQL does all the skipping.
            return 0;
        }

        /// <summary>
        /// Completes an INSERT so that it returns the generated value of the key field.
        /// </summary>
        protected abstract string ReturnGeneratedKey(string insertSql, string keyField);

        /// <summary>
        /// The rows of a table as field name → value maps, each value typed as its field.
        /// </summary>
        protected static IEnumerable<Dictionary<string, object>> GetRows(TableDto table, DbObjectInfo dbObjectInfo)
        {
            // Values match field names by position, so each row needs at least as many values as
            // FieldNames; rows are typed lazily, as the caller's loop reaches them.
            return table.Rows.Select(row => table.FieldNames.Select((name, i) => (name, i))
                .ToDictionary(f => f.name, f => ToFieldValue(row[f.i], f.name, dbObjectInfo)));
        }

        /// <summary>
        /// A plain value given the type of its field, where the field's data type names one that
        /// the engine may not convert text into.
        /// </summary>
        private static object ToFieldValue(object value, string fieldName, DbObjectInfo dbObjectInfo)
        {
            value = ToDbValue(value);
            // The field is found ignoring case; an unknown field or missing dbObjectInfo gives an
            // empty type, which matches no prefix and leaves the value as it is.
            var dataType = dbObjectInfo?.Fields?.FirstOrDefault(f => string.Equals(f.FieldName, fieldName, StringComparison.OrdinalIgnoreCase))
                ?.DataType?.ToLowerInvariant() ?? "";
            bool Is(params string[] prefixes) => prefixes.Any(dataType.StartsWith);
            // Types match by prefix in this order, so `datetime2` gives DateTime and `integer`
            // gives long; text "12" for a `numeric(10,2)` field becomes 12m.
            var type = Is("bool", "bit") ? typeof(bool)
                : Is("int", "bigint", "smallint", "tinyint") ? typeof(long)
                : Is("numeric", "decimal", "money", "smallmoney") ? typeof(decimal)
                : Is("real", "float", "double") ? typeof(double)
                : Is("date", "timestamp", "smalldatetime") ? typeof(DateTime)
                : null;
            return type == null || value is DBNull ? value : SqlHelper.ChangeType(value, type);
        }

        private async Task InTransaction(Func<DbConnection, DbTransaction, Task> work)
        {
            await using var connection = await OpenConnectionAsync();
            // If work throws, CommitAsync is skipped and the transaction is disposed uncommitted.
            await using var transaction = await connection.BeginTransactionAsync();
            await work(connection, transaction);
            await transaction.CommitAsync();
        }

        private static async Task<int> ExecuteNonQueryAsync(DbConnection connection, DbTransaction transaction, string sql, object parameters)
        {
            await using var command = CreateCommand(connection, transaction, CommandType.Text, sql, parameters);
            return await command.ExecuteNonQueryAsync();
        }

        private static async Task<object> ExecuteScalarAsync(DbConnection connection, DbTransaction transaction, string sql, object parameters)
        {
            await using var command = CreateCommand(connection, transaction, CommandType.Text, sql, parameters);
            return await command.ExecuteScalarAsync();
        }

        private string InsertSql(string table, Dictionary<string, object> values, out Dictionary<string, object> parameters)
        {
            // Keys and values are enumerated in the same order, so {name: "a", qty: 2} gives
            // `INSERT INTO t ([name], [qty]) VALUES (@v0, @v1)` with v0 = "a" and v1 = 2.
            var names = values.Keys.Select((_, i) => "v" + i).ToList();
            parameters = names.Zip(values.Values).ToDictionary(p => p.First, p => p.Second);
            return $"INSERT INTO {table} ({string.Join(", ", values.Keys.Select(QuoteName))}) " +
                   $"VALUES ({string.Join(", ", names.Select(n => "@" + n))})";
        }

        /// <summary>
        /// `field = @prefixN` for each value, joined by the separator, with the parameters.
        /// </summary>
        private (string Sql, Dictionary<string, object> Parameters) Assignments(Dictionary<string, object> values, string separator, string prefix)
        {
            var parameters = new Dictionary<string, object>();
            // The lambda fills parameters as string.Join enumerates it, so the map is complete
            // before it is returned.
            var sql = string.Join(separator, values.Select((v, i) =>
            {
                parameters[prefix + i] = v.Value;
                return $"{QuoteName(v.Key)} = @{prefix}{i}";
            }));
            return (sql, parameters);
        }

        private static string WhereClause(string filter)
        {
            return string.IsNullOrWhiteSpace(filter) ? "" : " WHERE " + filter;
        }

        private static async Task<QueryResult> ReadResult(DbDataReader reader, QueryResult.ResultTypes resultType, int skip)
        {
            // Items mode needs distinct column names, as ToDictionary throws on a repeated one.
            var fieldNames = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
            var rows = new List<object[]>();
            while (await reader.ReadAsync())
            {
                // With skip 2 the first two rows are read and dropped, and rows are kept from the
                // third on.
                if (skip-- > 0)
                {
                    continue;
                }

                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                // DBNull becomes null, so callers never see DBNull in results.
                rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
            }

            return resultType == QueryResult.ResultTypes.Items
                ? new QueryResult { Items = rows.Select(r => fieldNames.Zip(r).ToDictionary(f => f.First, f => f.Second)).ToList() }
                : new QueryResult { Table = new TableDto { FieldNames = fieldNames, Rows = rows } };
        }

        /// <summary>
        /// A text holding a space is SQL text; one without is the name of a stored procedure.
        /// </summary>
        private static CommandType GetCommandType(string sql)
        {
            // `GetOrders` runs as a stored procedure and `SELECT 1` as text; text split only by
            // line breaks also counts as a procedure name.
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
            // A null transaction runs the command on its own.
            command.Transaction = transaction;
            command.CommandType = commandType;
            command.CommandText = sql;
            foreach (var (name, value, direction) in GetParameters(parameters))
            {
                var parameter = command.CreateParameter();
                // Names are given without the @ that is added here, and ReadOutputValues looks
                // them up the same way.
                parameter.ParameterName = "@" + name;
                // Null becomes DBNull, and JsonElement values become plain values.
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
                // Entries of a map are always input; only an object's properties can carry another
                // direction.
                return map.Select(p => (p.Key, p.Value, ParameterDirection.Input));
            }

            return GetProperties(parameters).Select(p => (p.Name, p.GetValue(parameters), DirectionOf(p)));
        }

        private static PropertyInfo[] GetProperties(object parameters)
        {
            // Null parameters give no properties, and so no parameters at all.
            return parameters?.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance) ?? Array.Empty<PropertyInfo>();
        }

        private static ParameterDirection DirectionOf(PropertyInfo property)
        {
            return property.GetCustomAttribute<SqlParameterAttribute>()?.Direction ?? ParameterDirection.Input;
        }

        /// <summary>
        /// Copies the values of output parameters back into the properties marked as such.
        /// </summary>
        private static void ReadOutputValues(DbCommand command, object parameters)
        {
            foreach (var property in GetProperties(parameters).Where(p => DirectionOf(p) != ParameterDirection.Input))
            {
                // ChangeType turns a DBNull output value into null and converts other values to
                // the property's type.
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
                        // Whole numbers that fit in a long become long, other numbers decimal: 3
                        // gives 3L and 2.5 gives 2.5m.
                        return json.TryGetInt64(out var number) ? number : json.GetDecimal();
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        return json.GetBoolean();
                    case JsonValueKind.Null:
                    case JsonValueKind.Undefined:
                        return DBNull.Value;
                    default:
                        // Objects and arrays are kept as their raw JSON text.
                        return json.GetRawText();
                }
            }

            // Values that are not JsonElement pass through unchanged, except null.
            return value ?? DBNull.Value;
        }
    }
}
