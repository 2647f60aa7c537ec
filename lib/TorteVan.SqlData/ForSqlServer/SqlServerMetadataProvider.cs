namespace TorteVan.SqlData.ForSqlServer
{
    public class SqlServerMetadataProvider : SqlMetadataProvider
    {
        public SqlServerMetadataProvider(string connectionString) : base(new SqlServerDataProvider(connectionString))
        {
        }
    }
}
