/*
 * Plain pairs: a schema host's code and name, and a connection string with its type.
 */
namespace TorteVan.Worksheets.WebApi.Models
{
    public class SchemaHostInfo
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }

    public class ConnectionStringInfo
    {
        public ConnectionTypes ConnectionType { get; set; }
        public string ConnectionString { get; set; }
    }
}
