using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TorteVan.SqlData.Models;

namespace TorteVan.SqlData
{
    /// <summary>
    /// What the engines' metadata providers share; each engine queries its own catalog through the
    /// data provider of the same engine.
    /// </summary>
    public abstract class SqlMetadataProvider : ISqlMetadataProvider
    {
        protected SqlMetadataProvider(SqlDataProvider dataProvider)
        {
            DataProvider = dataProvider;
        }

        protected SqlDataProvider DataProvider { get; }

        public virtual Task<IList<DbObjectLink>> GetDbObjectLinks()
        {
            throw new NotImplementedException();
        }

        public virtual Task<IList<DbObjectLink>> SearchDbObjectLinks(string searchText)
        {
            throw new NotImplementedException();
        }

        public virtual Task<DbObjectInfo> GetDbObject(string dbObjectName, IList<TableLoadingOptions> loadingOptions)
        {
            throw new NotImplementedException();
        }

        public virtual Task SaveDbObject(string dbObjectName, DbObjectInfo dbObjectInfo)
        {
            throw new NotImplementedException();
        }

        public virtual Task DeleteDbObject(string dbObjectName)
        {
            throw new NotImplementedException();
        }
    }
}
