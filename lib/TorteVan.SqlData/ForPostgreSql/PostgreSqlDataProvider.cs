/*
 * Supplies the PostgreSQL dialect to the shared SqlDataProvider pipeline through Npgsql
 * connections. It provides identifier quoting, LIMIT/OFFSET paging, key return via RETURNING, and
 * a bulk insert that streams rows through a text-format COPY instead of single INSERTs.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using TorteVan.SqlData.Models;
using Npgsql;

namespace TorteVan.SqlData.ForPostgreSql
{
    public class PostgreSqlDataProvider : SqlDataProvider
    {
        public PostgreSqlDataProvider(string connectionString) : base(connectionString)
        {
        }

        protected internal override string DefaultSchema => "public";

        protected internal override string QuoteName(string name)
        {
            // Embedded double quotes are doubled, so my"col becomes "my""col" and cannot close the
            // identifier early.
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        protected override DbConnection CreateConnection()
        {
            return new NpgsqlConnection(ConnectionString);
        }

        protected override string PagingClause(string orderBy, int? skip, int? top)
        {
            // orderBy is not needed here; skip 20 with top 10 gives " LIMIT 10 OFFSET 20", and
            // neither value set gives "".
            return (top.HasValue ? $" LIMIT {top}" : "") + (skip.HasValue ? $" OFFSET {skip}" : "");
        }

        protected override string ReturnGeneratedKey(string insertSql, string keyField)
        {
            return insertSql + " RETURNING " + QuoteName(keyField);
        }

        /// <summary>
        /// COPY … FROM STDIN in text format: PostgreSQL converts each value's text to its column's type.
        /// </summary>
        public override async Task BulkInsert(string tableName, AppendDataDto dto, DbObjectInfo dbObjectInfo)
        {
            await using var connection = (NpgsqlConnection)await OpenConnectionAsync();
            var columns = string.Join(", ", dto.TableData.FieldNames.Select(QuoteName));
            // The column list comes from FieldNames, so each row array must hold its values in
            // that same order; the COPY finishes when writer is disposed at the end of the method.
            await using var writer = await connection.BeginTextImportAsync($"COPY {QuoteObjectName(tableName)} ({columns}) FROM STDIN");
            foreach (var row in dto.TableData.Rows)
            {
                // Every line is one row, with values separated by tabs as text-format COPY
                // expects.
                await writer.WriteLineAsync(string.Join("\t", row.Select(CopyText)));
            }
        }

        private static string CopyText(object value)
        {
            value = ToDbValue(value);
            // DBNull becomes \N, COPY's null marker. The backslash is escaped first so the escapes
            // added after it are not doubled: a value a<TAB>b is written as a\tb.
            return value is DBNull
                ? @"\N"
                : Convert.ToString(value, CultureInfo.InvariantCulture)
                    .Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }
    }
}
