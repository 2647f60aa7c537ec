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
    }
}
