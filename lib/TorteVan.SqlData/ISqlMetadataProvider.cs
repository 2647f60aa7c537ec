using System.Collections.Generic;
using System.Threading.Tasks;
using TorteVan.SqlData.Models;

namespace TorteVan.SqlData
{
    /// <summary>
    /// Lists, reads, creates or alters and drops the objects of one database.
    /// </summary>
    public interface ISqlMetadataProvider
    {
        Task<IList<DbObjectLink>> GetDbObjectLinks();
        Task<IList<DbObjectLink>> SearchDbObjectLinks(string searchText);
        Task<DbObjectInfo> GetDbObject(string dbObjectName, IList<TableLoadingOptions> loadingOptions);
        Task SaveDbObject(string dbObjectName, DbObjectInfo dbObjectInfo);
        Task DeleteDbObject(string dbObjectName);
    }
}
