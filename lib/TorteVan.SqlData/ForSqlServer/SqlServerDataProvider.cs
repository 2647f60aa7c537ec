/*
 * Supplies the SQL Server dialect to SqlDataProvider through SqlClient. Paging is done with
 * OFFSET/FETCH and the new key is read with SCOPE_IDENTITY. Bulk inserts load the rows into an
 * in-memory DataTable and send it with SqlBulkCopy, mapping columns by name.
 */
using System.Data.Common;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using TorteVan.SqlData.Models;
using System.Data.SqlClient;

namespace TorteVan.SqlData.ForSqlServer
{
    public class SqlServerDataProvider : SqlDataProvider
    {
        public SqlServerDataProvider(string connectionString) : base(connectionString)
        {
        }

        protected internal override string DefaultSchema => "dbo";

        protected override DbConnection CreateConnection()
        {
            return new SqlConnection(ConnectionString);
        }

        protected override string PagingClause(string orderBy, int? skip, int? top)
        {
            if (!skip.HasValue && !top.HasValue)
            {
                return "";
            }

            // OFFSET is only valid after ORDER BY, so a blank orderBy gets ORDER BY (SELECT NULL).
            // Example: no order, skip null, top 5 gives " ORDER BY (SELECT NULL) OFFSET 0 ROWS
            // FETCH NEXT 5 ROWS ONLY".
            return (string.IsNullOrWhiteSpace(orderBy) ? " ORDER BY (SELECT NULL)" : "") +
                   $" OFFSET {skip ?? 0} ROWS" + (top.HasValue ? $" FETCH NEXT {top} ROWS ONLY" : "");
        }

        protected override string ReturnGeneratedKey(string insertSql, string keyField)
        {
            // keyField is not used: SCOPE_IDENTITY returns the identity created in this batch's
            // scope, cast to int.
            return insertSql + "; SELECT CAST(SCOPE_IDENTITY() AS int)";
        }

        public override async Task BulkInsert(string tableName, AppendDataDto dto, DbObjectInfo dbObjectInfo)
        {
            var table = new DataTable();
            foreach (var name in dto.TableData.FieldNames)
            {
                // Columns are typed object, so each value keeps its .NET type until SqlBulkCopy
                // converts it to the destination column's type.
                table.Columns.Add(name, typeof(object));
            }

            foreach (var row in GetRows(dto.TableData, dbObjectInfo))
            {
                table.Rows.Add(row.Values.ToArray());
            }

            await using var connection = (SqlConnection)await OpenConnectionAsync();
            using var bulkCopy = new SqlBulkCopy(connection) { DestinationTableName = QuoteObjectName(tableName) };
            foreach (var name in dto.TableData.FieldNames)
            {
                // Source and destination columns are mapped by the same name, so the order of
                // columns in the target table does not matter.
                bulkCopy.ColumnMappings.Add(name, name);
            }

            await bulkCopy.WriteToServerAsync(table);
        }
    }
}
