using System.Data.Common;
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
    }
}
