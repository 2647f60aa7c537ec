/*
 * Resource kinds with fixed numeric values: SQL connection is 1, app 2.
 */
namespace TorteVan.Worksheets.WebApi.Models
{
    public enum ResourceTypes
    {
        SqlConnection = 1,
        App = 2
    }
}
