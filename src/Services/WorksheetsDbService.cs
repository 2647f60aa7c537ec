/*
 * Chooses the database provider for a connection. The constructor reads the metaDataConnection
 * string from configuration and keeps one SQL Server data provider for it. SqlApi returns that
 * shared provider when given no connection string with the SQL Server type, and otherwise builds a
 * new SQL Server, PostgreSQL or Sybase ASE provider per call. SqlMetadataApi maps the same three
 * types to metadata providers with no shared instance, and other types throw
 * NotImplementedException in both.
 */
using System;
using TorteVan.SqlData;
using TorteVan.SqlData.ForPostgreSql;
using TorteVan.SqlData.ForSqlServer;
using TorteVan.SqlData.ForSybaseAse;
using TorteVan.Worksheets.WebApi.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

namespace TorteVan.Worksheets.WebApi.Services
{
    public class WorksheetsDbService
    {
        private readonly SqlDataProvider _appSqlApi;

        public WorksheetsDbService(IConfiguration configuration)
        {
            // A missing entry gives null, which is handed to the provider as is.
            AppConnectionString = configuration.GetConnectionString("metaDataConnection");

            _appSqlApi = new SqlServerDataProvider(AppConnectionString);
        }

        public string AppConnectionString { get; private set; }

        public SqlDataProvider SqlApi(string connectionString = null, ConnectionTypes connectionType = ConnectionTypes.SqlServer)
        {
            // Example: SqlApi() with both defaults returns the shared app provider, while
            // SqlApi(null, PostgreSql) skips this branch and builds a PostgreSQL provider with a
            // null string.
            if (string.IsNullOrWhiteSpace(connectionString) && connectionType == ConnectionTypes.SqlServer)
            {
                return _appSqlApi;
            }

            if (connectionType == ConnectionTypes.SqlServer)
            {
                return new SqlServerDataProvider(connectionString);
            }
            if (connectionType == ConnectionTypes.PostgreSql)
            {
                return new PostgreSqlDataProvider(connectionString);
            }
            if (connectionType == ConnectionTypes.SybaseAse)
            {
                return new SybaseAseDataProvider(connectionString);
            }
            throw new NotImplementedException($"Connection {connectionType} is not implemented yet");
        }

        /// <summary>
        /// Unlike SqlApi, a blank connection string gets no fallback to the app database here.
        /// </summary>
        public ISqlMetadataProvider SqlMetadataApi(string connectionString, ConnectionTypes connectionType = ConnectionTypes.SqlServer)
        {
            if (connectionType == ConnectionTypes.SqlServer)
            {
                return new SqlServerMetadataProvider(connectionString);
            }
            if (connectionType == ConnectionTypes.PostgreSql)
            {
                return new PostgreSqlMetadataProvider(connectionString);
            }
            if (connectionType == ConnectionTypes.SybaseAse)
            {
                return new SybaseAseMetadataProvider(connectionString);
            }
            throw new NotImplementedException($"Connection {connectionType} is not implemented yet");
        }
    }
}
