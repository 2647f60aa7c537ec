namespace TorteVan.SqlData.ForPostgreSql
{
    public class PostgreSqlMetadataProvider : SqlMetadataProvider
    {
        public PostgreSqlMetadataProvider(string connectionString) : base(new PostgreSqlDataProvider(connectionString))
        {
        }
    }
}
