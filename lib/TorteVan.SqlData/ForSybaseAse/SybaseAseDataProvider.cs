/*
 * Supplies the Sybase ASE dialect to SqlDataProvider. ASE has no OFFSET clause here, so paging is
 * split: TOP fetches enough rows to cover both the skipped and the returned ones, and the base
 * class's reader discards the skipped rows.
 */
using System.Data.Common;
using AdoNetCore.AseClient;

namespace TorteVan.SqlData.ForSybaseAse
{
    public class SybaseAseDataProvider : SqlDataProvider
    {
        public SybaseAseDataProvider(string connectionString) : base(connectionString)
        {
        }

        protected internal override string DefaultSchema => "dbo";

        protected override DbConnection CreateConnection()
        {
            return new AseConnection(ConnectionString);
        }

        protected override string TopClause(int? skip, int? top)
        {
            // Skip 20 with top 10 gives "TOP 30 "; a skip with no top gives "" and every row is
            // fetched.
            return top.HasValue ? $"TOP {skip.GetValueOrDefault() + top} " : "";
        }

        protected override string PagingClause(string orderBy, int? skip, int? top)
        {
            return "";
        }

        protected override int RowsSkippedByReader(int? skip)
        {
            // Returns the same skip the TOP clause added, so 20 rows are read and dropped before
            // results start.
            return skip.GetValueOrDefault();
        }

        protected override string ReturnGeneratedKey(string insertSql, string keyField)
        {
            // The SELECT is appended as a second statement in the same batch; @@identity gives the
            // last identity value generated on this connection.
            return insertSql + " SELECT @@identity";
        }
    }
}
