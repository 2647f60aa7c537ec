/*
 * Routes metadata and data operations on a named SQL connection. Most public calls first ask the
 * connector for a connection string at a pair of access levels for the user. They then pass that
 * string and its connection type to the database service, which hands back a metadata or data
 * provider for the call. Methods that write rows also load the table's schema, and the save,
 * update, delete and single-item paths refuse tables without primary keys. The copy methods parse
 * three-part names, read the source, rename it and save it through the public methods, so those
 * methods' access requests apply in turn.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using TorteVan.SqlData;
using TorteVan.SqlData.Common;
using TorteVan.SqlData.Models;
using TorteVan.Worksheets.WebApi.Models;

namespace TorteVan.Worksheets.WebApi.Services
{
    public class SqlDbService
    {
        /// <summary>
        /// Turns a connection name, user and access levels into an object carrying a connection
        /// string and connection type; its static overload builds a string straight from connection
        /// details.
        /// </summary>
        private readonly SqlDbConnector _dbConnectors;
        /// <summary>
        /// Supplies the data or metadata provider that does the actual database work for a given
        /// string and type.
        /// </summary>
        private readonly WorksheetsDbService _dbService;

        public SqlDbService(SqlDbConnector dbConnectors, WorksheetsDbService dbService)
        {
            _dbConnectors = dbConnectors;
            _dbService = dbService;
        }

        /// <summary>
        /// Requests Read on both access levels and returns the provider's object link list
        /// unchanged.
        /// </summary>
        public async Task<IList<DbObjectLink>> GetSqlObjectLinks(string connectionName, int? userId)
        {
            var csInfo = await _dbConnectors.GetConnectionString(connectionName,
                            SqlAccessLevel.Read, userId, SqlAccessLevel.Read);
            var objectLinks =
                await _dbService.SqlMetadataApi(csInfo.ConnectionString, csInfo.ConnectionType).GetDbObjectLinks();
            
            return objectLinks;
        }

        /// <summary>
        /// Also requests Read on both levels; loadingOptions pass straight through and choose which
        /// parts of the object the provider loads.
        /// </summary>
        public async Task<DbObjectInfo> GetDbObjectInfo(string connectionName, string dbObjectName,
            IList<TableLoadingOptions> loadingOptions, int? userId)
        {
            var csInfo = await _dbConnectors.GetConnectionString(connectionName,
                            SqlAccessLevel.Read, userId, SqlAccessLevel.Read);
            var objectInfo =
                await _dbService.SqlMetadataApi(csInfo.ConnectionString, csInfo.ConnectionType).GetDbObject(dbObjectName,
                    loadingOptions);
            return objectInfo;
        }

        /// <summary>
        /// Differs from GetDbObjectInfo only in passing NoAccess as the second level; every write
        /// and copy method uses this variant for its schema lookups.
        /// </summary>
        private async Task<DbObjectInfo> GetDbObjectInfoInternal(string connectionName, string dbObjectName,
            IList<TableLoadingOptions> loadingOptions, int? userId)
        {
            var csInfo = await _dbConnectors.GetConnectionString(connectionName,
                            SqlAccessLevel.Read, userId, SqlAccessLevel.NoAccess);
            var objectInfo =
                await _dbService.SqlMetadataApi(csInfo.ConnectionString, csInfo.ConnectionType).GetDbObject(dbObjectName,
                    loadingOptions);
            return objectInfo;
        }

        /// <summary>
        /// Requests Write on both levels, the only pair here that asks for Write twice.
        /// </summary>
        public async Task SaveDbObject(string connectionName, string dbObjectName, DbObjectInfo dbObject, int userId)
        {
            var csInfo = await _dbConnectors.GetConnectionString(connectionName, SqlAccessLevel.Write, userId, SqlAccessLevel.Write);

            // A null result and a blank string are treated alike, so the call throws before any
            // metadata provider is built.
            if (string.IsNullOrWhiteSpace(csInfo?.ConnectionString))
            {
                throw new AccessViolationException($"You can't CREATE / ALTER [{dbObject.SchemaName}.{dbObject.ObjectName}]");
            }
            
            await _dbService.SqlMetadataApi(csInfo.ConnectionString, csInfo.ConnectionType).SaveDbObject(dbObjectName, dbObject);
        }

        /// <summary>
        /// The only call in this class that passes Admin as the second level, paired with
        /// SqlExecute as the first; CopyViewOrProcedure reuses it to drop an existing target.
        /// </summary>
        public async Task DeleteDbObjectName(string connectionName, string dbObjectName, int userId)
        {
            var csInfo = await _dbConnectors.GetConnectionString(connectionName,
                            SqlAccessLevel.SqlExecute, userId, SqlAccessLevel.Admin);
            await _dbService.SqlMetadataApi(csInfo.ConnectionString, csInfo.ConnectionType).DeleteDbObject(dbObjectName);
        }

        /// <summary>
        /// queryUrlObject travels to the data provider untouched, and resultType defaults to
        /// Selection; CopyTable relies on that default when it fills only FilterString.
        /// </summary>
        public async Task<QueryResult> QueryTableOrView(string connectionName, string tableOrViewName,
           QueryInfoRequestObject queryUrlObject, int? userId, QueryResult.ResultTypes resultType = QueryResult.ResultTypes.Selection)
        {      
            var csInfo = await _dbConnectors.GetConnectionString(connectionName,
                            SqlAccessLevel.Read, userId, SqlAccessLevel.NoAccess);
            var queryResult = await _dbService.SqlApi(csInfo.ConnectionString, csInfo.ConnectionType).QueryData(tableOrViewName, queryUrlObject, resultType);
            
            return queryResult;
        }

        /// <summary>
        /// Two connection strings are fetched: one at Write here and one at Read inside the schema
        /// lookup, so both requests must succeed before any row is written.
        /// </summary>
        public async Task<SaveInfo> SaveData(string connectionName, string dbObjectName, SaveDataDto saveDataDto, int? userId)
        {
            var csInfo = await _dbConnectors.GetConnectionString(connectionName,
                            SqlAccessLevel.Write, userId, SqlAccessLevel.NoAccess);
            var dbObject = await
                GetDbObjectInfoInternal(connectionName, dbObjectName, new[] { TableLoadingOptions.LoadExtendedProperties, TableLoadingOptions.LoadSchemaInfo }, userId);
            // A null schema means the table can't be read on this connection, which the message
            // folds together with missing permission.
            if (dbObject == null)
            {
                throw new UiFriendlyException($"Table {dbObjectName} doesn't exists or you don't have permissions to modify this table.");
            }
            // Rows can't be matched without keys, so a null or empty key list throws before the
            // data provider is called.
            if (dbObject?.PrimaryKeys == null || dbObject.PrimaryKeys.Count == 0)
            {
                throw new UiFriendlyException($"Table {dbObjectName} doesn't have primary keys assigned. No data can be saved.");
            }

            // The provider receives the loaded schema together with the primary keys carried in
            // saveDataDto.
            var saveInfo =
                await _dbService.SqlApi(csInfo.ConnectionString, csInfo.ConnectionType).SaveData(dbObjectName,
                    saveDataDto, dbObject, saveDataDto.PrimaryKeys);
            return saveInfo;
        }

        /// <summary>
        /// Unlike the save, update and delete paths, no primary key check is made here: a table
        /// whose schema loads is enough.
        /// </summary>
        public async Task BulkInsert(string connectionName, string tableName, AppendDataDto dto, int userId)
        {        
            var csInfo = await _dbConnectors.GetConnectionString(connectionName,
                            SqlAccessLevel.Write, userId, SqlAccessLevel.NoAccess);
            var objectInfo =
                await GetDbObjectInfoInternal(connectionName, tableName, new[] { TableLoadingOptions.LoadExtendedProperties, TableLoadingOptions.LoadSchemaInfo }, userId);
            if (objectInfo == null)
            {
                throw new UiFriendlyException($"Table {tableName} doesn't exists or you don't have permissions to modify this table.");
            }

            await _dbService.SqlApi(csInfo.ConnectionString, csInfo.ConnectionType).BulkInsert(tableName, dto, objectInfo);
        }

        /// <summary>
        /// Runs the same checks as BulkInsert; the two differ only in which provider method
        /// receives dto and the schema.
        /// </summary>
        public async Task AppendData(string connectionName, string tableName, AppendDataDto dto, int userId)
        {       
            var csInfo = await _dbConnectors.GetConnectionString(connectionName,
                            SqlAccessLevel.Write, userId, SqlAccessLevel.NoAccess);
            var objectInfo =
                await GetDbObjectInfoInternal(connectionName, tableName, new[] { TableLoadingOptions.LoadExtendedProperties, TableLoadingOptions.LoadSchemaInfo }, userId);
            if (objectInfo == null)
            {
                throw new UiFriendlyException($"Table {tableName} doesn't exists or you don't have permissions to modify this table.");
            }

            await _dbService.SqlApi(csInfo.ConnectionString, csInfo.ConnectionType).AppendData(tableName, dto, objectInfo);
        }

        /// <summary>
        /// Deletion needs primary keys like saving does; the integer the provider returns comes
        /// back unchanged.
        /// </summary>
        public async Task<int> DeleteFrom(string connectionName, string tableName, FilterRequestObject filterDto, int userId)
        {         
            var csInfo = await _dbConnectors.GetConnectionString(connectionName,
                            SqlAccessLevel.Write, userId, SqlAccessLevel.NoAccess);
            var objectInfo =
                await GetDbObjectInfoInternal(connectionName, tableName, new[] { TableLoadingOptions.LoadExtendedProperties, TableLoadingOptions.LoadSchemaInfo }, userId);
            if (objectInfo == null)
            {
                throw new UiFriendlyException($"Table {tableName} doesn't exists or you don't have permissions to modify this table.");
            }
            if (objectInfo?.PrimaryKeys == null || objectInfo.PrimaryKeys.Count == 0)
            {
                throw new UiFriendlyException($"Table {tableName} doesn't have primary keys assigned. No data can be saved.");
            }

            return await _dbService.SqlApi(csInfo.ConnectionString, csInfo.ConnectionType).DeleteFrom(tableName, filterDto, objectInfo);
        }

        /// <summary>
        /// updateProperties and filterDto go to the provider together with the loaded schema, and
        /// its integer result is returned as is.
        /// </summary>
        public async Task<int> UpdateTable(string connectionName, string tableName, Dictionary<string, object> updateProperties,
            FilterRequestObject filterDto, int userId)
        {
            var csInfo = await _dbConnectors.GetConnectionString(connectionName,
                            SqlAccessLevel.Write, userId, SqlAccessLevel.NoAccess);
            var objectInfo =
                await GetDbObjectInfoInternal(connectionName, tableName, new[] { TableLoadingOptions.LoadExtendedProperties, TableLoadingOptions.LoadSchemaInfo }, userId);
            if (objectInfo == null)
            {
                throw new UiFriendlyException($"Table {tableName} doesn't exists or you don't have permissions to modify this table.");
            }

            if (objectInfo?.PrimaryKeys == null || objectInfo.PrimaryKeys.Count == 0)
            {
                throw new UiFriendlyException($"Table {tableName} doesn't have primary keys assigned. No data can be saved.");
            }

            return await _dbService.SqlApi(csInfo.ConnectionString, csInfo.ConnectionType).UpdateTable(tableName, updateProperties, filterDto, objectInfo);
        }

        /// <summary>
        /// Same checks as UpdateTable; the provider's nullable integer result is passed straight
        /// back.
        /// </summary>
        public async Task<int?> SaveItem(string connectionName, string tableName, Dictionary<string, object> item, int userId)
        {
            var csInfo = await _dbConnectors.GetConnectionString(connectionName,
                            SqlAccessLevel.Write, userId, SqlAccessLevel.NoAccess);
            var objectInfo =
                await GetDbObjectInfoInternal(connectionName, tableName, new[] { TableLoadingOptions.LoadExtendedProperties, TableLoadingOptions.LoadSchemaInfo }, userId);
            if (objectInfo == null)
            {
                throw new UiFriendlyException($"Table {tableName} doesn't exists or you don't have permissions to modify this table.");
            }
            if (objectInfo?.PrimaryKeys == null || objectInfo.PrimaryKeys.Count == 0)
            {
                throw new UiFriendlyException($"Table {tableName} doesn't have primary keys assigned. No data can be saved.");
            }

            return await _dbService.SqlApi(csInfo.ConnectionString, csInfo.ConnectionType).SaveItem(tableName, item, objectInfo);
        }

        /// <summary>
        /// Stored procedure calls only need Read ("Read / SP Execute"), while any other command
        /// type needs SqlExecute.
        /// </summary>
        public async Task<QueryResult> ExecuteSql(string connectionName, ExecuteDto dto, int? userId, QueryResult.ResultTypes resultType)
        {
            var csInfo = await _dbConnectors.GetConnectionString(
                connectionName, dto.CommandType == CommandType.StoredProcedure
                                ? SqlAccessLevel.Read : SqlAccessLevel.SqlExecute, userId, SqlAccessLevel.NoAccess);
            // The second access level stays NoAccess whatever the command type.
            var result = await _dbService.SqlApi(csInfo.ConnectionString, csInfo.ConnectionType).ExecuteSql(dto, resultType);
            return result;
        }

        // Copy procedures, Views from other databases.
        public async Task<bool> CopyViewOrProcedure(string source, string target, bool overrideSchemaName, int userId)
        {
            // Example: "conA.dbo.v1" splits into "conA", "dbo" and "v1"; a name with only two
            // parts, or with a dot inside a part, gives a count other than three and is rejected.
            var srcTokens = source.Split('.');
            var tgtTokens = target.Split('.');
            if (srcTokens.Length != 3)
            {
                throw new UiFriendlyException(
                    $"Incorrect source view format - '{source}'. Please follow [connectionName].[schemaName].[procedureOrViewName]");
            }
            if (tgtTokens.Length != 3)
            {
                throw new UiFriendlyException(
                    $"Incorrect target view format - '{target}'. Please follow [connectionName].[schemaName].[procedureOrViewName]");
            }

            // Get from source
            var dbObjectName = $"{srcTokens[1]}.{srcTokens[2]}";
            // The source is loaded with its SQL text, which the steps below rewrite before saving.
            var dbObjectInfo = await GetDbObjectInfoInternal(srcTokens[0], dbObjectName,
                new[] { TableLoadingOptions.LoadSchemaInfo, TableLoadingOptions.LoadSqlText }, userId);
            if (dbObjectInfo == null)
            {
                throw new UiFriendlyException($"Table {dbObjectName} doesn't exists or you don't have enough permissions to access it.");
            }

            // update connectors/schema/name
            dbObjectInfo.SchemaName = tgtTokens[1];
            // Only the object's schema and name fields change here; the connection comes from the
            // target's first token at save time.
            dbObjectInfo.ObjectName = tgtTokens[2];

            // Replace view to create or alter view
            dbObjectInfo.SqlText = dbObjectInfo.SqlText
                .Replace("alter view ", "CREATE OR ALTER VIEW ", StringComparison.OrdinalIgnoreCase)
                .Replace("alter procedure ", "CREATE OR ALTER PROCEDURE ", StringComparison.OrdinalIgnoreCase);

            // override schema
            if (overrideSchemaName)
            {
                // Plain case-sensitive text replacement, e.g. source "a.dbo.v1" and target
                // "b.sales.v2" turn every "dbo." in the text into "sales.", including prefixes of
                // other objects it references.
                dbObjectInfo.SqlText = dbObjectInfo.SqlText.Replace(srcTokens[1] + ".", tgtTokens[1] + ".");
            }

            // An existing target object is dropped before it is saved; when SaveDbObject fails,
            // the target's former definition is saved back before the error is passed on.
            var targetName = tgtTokens[1] + "." + tgtTokens[2];
            // The current target is read with its SQL text before the drop, so it can be saved
            // back if the new save fails.
            var existingTarget = await GetDbObjectInfoInternal(tgtTokens[0], targetName,
                new[] { TableLoadingOptions.LoadSchemaInfo, TableLoadingOptions.LoadSqlText }, userId);
            if (existingTarget != null)
            {
                // Goes through DeleteDbObjectName, so its SqlExecute and Admin request applies to
                // the target connection before anything is saved.
                await DeleteDbObjectName(tgtTokens[0], targetName, userId);
            }
            try
            {
                // saving target connector and table name
                await SaveDbObject(tgtTokens[0], targetName, dbObjectInfo, userId);
            }
            catch (Exception) when (existingTarget != null)
            {
                // Restoring uses the same Write request as the failed save; if the restore also
                // throws, that exception replaces the original one.
                await SaveDbObject(tgtTokens[0], targetName, existingTarget, userId);
                throw;
            }
            // Every failure path throws, so the result is true whenever the method returns.
            return true;
        }

        /// <summary>
        /// Rows are queried first, then the schema is loaded, renamed and saved on the target, and
        /// finally the rows are written through SaveData, which requires the saved table to have
        /// primary keys.
        /// </summary>
        public async Task<SaveInfo> CopyTable(string source, string target, string filter, bool skipData, int userId)
        {
            // Both names must have exactly three dot-separated parts, checked the same way as in
            // the view copy.
            var srcTokens = source.Split('.');
            var tgtTokens = target.Split('.');
            if (srcTokens.Length != 3)
            {
                throw new UiFriendlyException(
                    $"Incorrect source view format - '{source}'. Please follow [connectionName].[schemaName].[procedureOrViewName]");
            }
            if (tgtTokens.Length != 3)
            {
                throw new UiFriendlyException(
                    $"Incorrect target view format - '{target}'. Please follow [connectionName].[schemaName].[procedureOrViewName]");
            }
            // Example: source "src.dbo.T1" gives connection "src" and table "dbo.T1".
            var srcConnection = srcTokens[0];
            var srcTableName = $"{srcTokens[1]}.{srcTokens[2]}";
            var tgtConnection = tgtTokens[0];
            var tgtTableName = $"{tgtTokens[1]}.{tgtTokens[2]}";

            // get data
            var qResult = await QueryTableOrView(srcConnection, srcTableName, new QueryInfoRequestObject
            {
                FilterString = filter
            }, userId);

            // get TableInfo
            var objInfo = await
                GetDbObjectInfoInternal(srcConnection, srcTableName, new[] { TableLoadingOptions.LoadExtendedProperties, TableLoadingOptions.LoadSchemaInfo, }, userId);
            // Checked only after the data query, so that query has already run against the source
            // when this throws.
            if (objInfo == null)
            {
                throw new UiFriendlyException($"Table {srcTableName} doesn't exists or you don't have enough permissions to access it.");
            }
            // Replace connector and name
            objInfo.SchemaName = tgtTokens[1];
            // Extended properties and schema info from the source go to the target unchanged; only
            // the schema and object names are replaced.
            objInfo.ObjectName = tgtTokens[2];

            // Save dbObject in target
            await SaveDbObject(tgtConnection, tgtTableName, objInfo, userId);

            // exit if data isn't needed
            if (skipData)
            {
                // With skipData the rows queried earlier are dropped and an empty SaveInfo is
                // returned.
                return new SaveInfo();
            }
            // Only TableData is set from the query result, so no primary keys are supplied
            // alongside the rows.
            var saveDataDto = new SaveDataDto
            {
                TableData = qResult.Table
            };
            // save data
            return await SaveData(tgtConnection, tgtTableName, saveDataDto, userId);
        }

        /// <summary>
        /// Picks a one-row query returning the server's current time; SQL Server and Sybase ASE
        /// share the same text, and any other type throws.
        /// </summary>
        private string TestSqlText(ConnectionTypes connectionType)
        {
            if (connectionType == ConnectionTypes.PostgreSql)
            {
                return "SELECT NOW() Now";
            }
            if (connectionType == ConnectionTypes.SqlServer)
            {
                return "SELECT GETDATE() Now";
            }
            if (connectionType == ConnectionTypes.SybaseAse)
            {
                return "SELECT GETDATE() Now";
            }
            throw new ApplicationException($"Not Implemented yet {connectionType}");
        }

        /// <summary>
        /// Only SQL Server has a listing query, and it filters out the four system databases named
        /// in it; any other type throws.
        /// </summary>
        private string GetDatabasesSqlText(ConnectionTypes connectionType)
        {
            if (connectionType == ConnectionTypes.SqlServer)
            {
                return "select name from master.sys.databases WHERE name NOT IN('master', 'tempdb', 'model', 'msdb')";
            }
            throw new ApplicationException($"Not Implemented yet {connectionType} in 1");
        }

        /// <summary>
        /// Builds the string straight from unsaved connection details, skipping the access-level
        /// request; ConnectionType must be set because .Value is read first, and First() takes the
        /// single timestamp the time query returns.
        /// </summary>
        internal async Task<DateTime> TestSqlConnectionString(SqlDbConnectionInfo connectionInfo, int userId)
        {
            var cs = SqlDbConnector.GetConnectionString(connectionInfo.ConnectionType.Value, connectionInfo.ConnectionConfig);
            var result = await _dbService
                .SqlApi(cs, connectionInfo.ConnectionType.Value)
                .ExecuteReaderAsync(TestSqlText(connectionInfo.ConnectionType ?? ConnectionTypes.SqlServer),
                    r => r.GetDateTime(0));
            return result.First();
        }

        /// <summary>
        /// Same path as the connection test but runs the database listing, so only SQL Server
        /// succeeds; the first column of each row becomes one list entry.
        /// </summary>
        internal async Task<IList<string>> SqlConnectionDatabases(SqlDbConnectionInfo connectionInfo, int userId)
        {
            var cs = SqlDbConnector.GetConnectionString(connectionInfo.ConnectionType.Value, connectionInfo.ConnectionConfig);
            var result = await _dbService
                .SqlApi(cs, connectionInfo.ConnectionType.Value)
                .ExecuteReaderAsync(GetDatabasesSqlText(connectionInfo.ConnectionType ?? ConnectionTypes.SqlServer),
                    r => r.GetString(0));
            return result.ToList();
        }

        /// <summary>
        /// Uses the stored connection at Read, runs the time query and reports success when the
        /// server's year matches the local year; e.g. a server clock a year off yields false rather
        /// than an exception.
        /// </summary>
        internal async Task<bool> TestSqlConnection(string connectionName, int userId)
        {
            var csInfo = await _dbConnectors.GetConnectionString(connectionName, SqlAccessLevel.Read, userId, SqlAccessLevel.NoAccess);

            var result = await _dbService
                .SqlApi(csInfo.ConnectionString, csInfo.ConnectionType)
                .ExecuteReaderAsync(TestSqlText(csInfo.ConnectionType), r => r.GetDateTime(0));
            return result.First().Year == DateTime.Now.Year;
        }
    }
}
