using System.Data.Common;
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
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        protected override DbConnection CreateConnection()
        {
            return new NpgsqlConnection(ConnectionString);
        }
    }
}
