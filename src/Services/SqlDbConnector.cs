/*
 * Turns a connection name and a required access level into a provider-specific connection string.
 * GetSqlConnectionInfo looks the connection up through ISqlDbConnectionsService.GetDbConnection,
 * which enforces data access, and caches successful lookups in an in-memory cache owned by this
 * instance. The async GetConnectionString then checks code access and passes the stored config to
 * the static GetConnectionString. That overload formats SQL Server, PostgreSQL and Sybase ASE
 * strings.
 */
using System;
using System.Threading.Tasks;
using TorteVan.Worksheets.WebApi.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;

namespace TorteVan.Worksheets.WebApi.Services;

public class SqlDbConnector
{
    private readonly IMemoryCache _cache = new MemoryCache(new MemoryCacheOptions());
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Read from configuration; a missing key yields 0, which turns caching off.
    /// </summary>
    private readonly double _permissionsCacheExpirationInSeconds;
    private readonly WorksheetsDbService _dbService;
    private readonly ISqlDbConnectionsService _sqlDbConnectionsService;

    public const string SchemaPass = "<schema-password>";

    public SqlDbConnector(IConfiguration configuration, WorksheetsDbService dbService, ISqlDbConnectionsService sqlDbConnectionsService)
    {
        _configuration = configuration;
        _dbService = dbService;
        _sqlDbConnectionsService = sqlDbConnectionsService;
        _permissionsCacheExpirationInSeconds = _configuration.GetValue<double>("permissionsCacheExpirationInSeconds");
    }

    private async Task<SqlDbConnectionInfo> GetSqlConnectionInfo(string connectionName, SqlAccessLevel connectionLevel, int? userId)
    {
        // The key includes the level and the user, with a null user stored as 0, so an approval
        // for one level is never reused for a higher one.
        string cacheKey = $"sql-connectionInfo-{connectionName}-{connectionLevel}-{userId ?? 0}";

        if(_cache.TryGetValue(cacheKey, out SqlDbConnectionInfo result))
            return result;

        result = await _sqlDbConnectionsService.GetDbConnection(connectionName, connectionLevel, userId);

        // Null results are not cached. A failed access check throws inside GetDbConnection, so
        // denials are never cached either.
        if (result != null && _permissionsCacheExpirationInSeconds > 0)
            _cache.Set(cacheKey, result, TimeSpan.FromSeconds(_permissionsCacheExpirationInSeconds));

        return result;
    }

    /// <summary>
    /// Checks that server and database names are present, then formats the config for the given
    /// provider; AdditionalSettings is appended verbatim at the end.
    /// </summary>
    public static string GetConnectionString(ConnectionTypes connectionType, SqlDbConnectionInfo.ConfigInfo cc)
    {
        if (string.IsNullOrWhiteSpace(cc.ServerName))
            throw new ApplicationException("Server name is missing");

        if(string.IsNullOrWhiteSpace(cc.DatabaseName))
            throw new ApplicationException("Database Name is missing");

        if (connectionType == ConnectionTypes.SqlServer)
            return
                $"Data Source={cc.ServerName};Initial Catalog={cc.DatabaseName};user id={cc.UserName};password={cc.Password};{cc.AdditionalSettings ?? ""}";
        if (connectionType == ConnectionTypes.PostgreSql)
        {
            // An optional ":port" suffix is split off, so "db.local:5433" gives
            // "Server=db.local;Port=5433;".
            var server = cc.ServerName.Split(":");
            var serverName = server[0];
            var port = server.Length > 1 ? ("Port=" + server[1] + ";") : "";
            return
                $"Server={serverName};{port}Database={cc.DatabaseName};User Id={cc.UserName};Password={cc.Password};{cc.AdditionalSettings ?? ""}";
        }

        if (connectionType == ConnectionTypes.SybaseAse)
        {
            var server = cc.ServerName.Split(":");
            var serverName = server[0];
            var port = server.Length > 1 ? ("Port=" + server[1] + ";") : "";
            return
                $"Data Source={serverName};{port}Database={cc.DatabaseName};UID={cc.UserName};PWD={cc.Password};{cc.AdditionalSettings ?? ""}";
        }

        // Any other connection type is rejected.
        throw new ApplicationException($"Not supported Connection Type [{connectionType}] yet");
    }

    public async Task<ConnectionStringInfo> GetConnectionString(string connectionName, SqlAccessLevel connectionLevel, int? userId, SqlAccessLevel codeAccessLevel = SqlAccessLevel.NoAccess)
    {
        var connectionDetails = await GetSqlConnectionInfo(connectionName, connectionLevel, userId);

        if (connectionDetails == null) throw new AccessViolationException("Incorrect connection name " + connectionName);

        // This throws only when a code level is requested and both the public code level and the
        // user's code level fall short. For example, requesting 2 with public 1 and user 1 throws,
        // while user 3 passes.
        if(connectionDetails.PublicAccessToCode < codeAccessLevel && codeAccessLevel > 0 &&
           codeAccessLevel > connectionDetails.CodeAccessLevel)
                throw new AccessViolationException(
                    $"You don't have enough permissions. Min [{codeAccessLevel}] - Data Studio Permissions is required");

        return new ConnectionStringInfo()
        {
            ConnectionType = connectionDetails.ConnectionType.Value,
            ConnectionString = GetConnectionString(connectionDetails.ConnectionType.Value, connectionDetails.ConnectionConfig)
        };
    }

    private class InternalSchemaHostInfo
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string ConnectionString { get; set; }
    }
}
