using System.Data.Common;
using Npgsql;

namespace TorteVan.SqlData.ForPostgreSql
{
    public class PostgreSqlDataProvider : SqlDataProvider
    {
        public PostgreSqlDataProvider(string connectionString) : base(connectionString)
        {
        }

        protected override DbConnection CreateConnection()
        {
            return new NpgsqlConnection(ConnectionString);
        }
    }
}
