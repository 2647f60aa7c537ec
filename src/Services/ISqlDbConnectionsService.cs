/*
 * Contract for stored database connections per user: lookup by name at a required access level,
 * listing, saving with an int id returned, deleting by link info, and searching connection
 * objects, where searchIn is optional and defaults to null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TorteVan.SqlData.Models;
using TorteVan.Worksheets.WebApi.Models;

namespace TorteVan.Worksheets.WebApi.Services
{
    public interface ISqlDbConnectionsService
    {
        Task<SqlDbConnectionInfo> GetDbConnection(string connectionName, SqlAccessLevel connectionLevel, int? userId);

        Task<IList<SqlDbConnectionLinkInfo>> GetDbConnections(LoggedUser user);

        Task<int> SaveDbConnection(SqlDbConnectionInfo con, int userId);

        Task DeleteDbConnection(SqlDbConnectionLinkInfo linkInfo, int userId);

        Task<IList<SqlConnectionObjectLink>> SearchConnectionDbObjects(LoggedUser user, string searchText, string[] searchIn = null);
    }
}
