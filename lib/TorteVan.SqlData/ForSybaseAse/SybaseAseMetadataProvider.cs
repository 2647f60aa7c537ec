namespace TorteVan.SqlData.ForSybaseAse
{
    public class SybaseAseMetadataProvider : SqlMetadataProvider
    {
        public SybaseAseMetadataProvider(string connectionString) : base(new SybaseAseDataProvider(connectionString))
        {
        }
    }
}
