/*
 * Reads and writes the catalog of saved database connections kept in the application database,
 * using stored procedures in the def and sec schemas. The listing methods pass the user's id, map
 * each row to a link or a full connection object, and decode the connection config from a JSON
 * column. SearchConnectionDbObjects searches every connection the user can see: it builds each
 * live connection string through SqlDbConnector and merges the metadata hits. A failure on one
 * connection becomes a marker row instead of ending the search. GetDbConnection is the access
 * check that SqlDbConnector relies on.
 */
using TorteVan.SqlData.Common;
using TorteVan.SqlData.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TorteVan.Worksheets.WebApi.Models;

namespace TorteVan.Worksheets.WebApi.Services
{
    public class SqlDbConnectionsService : ISqlDbConnectionsService
    {
        private readonly WorksheetsDbService _dbService;

        public SqlDbConnectionsService(WorksheetsDbService dbService)
        {
            _dbService = dbService;
        }

        /// <summary>
        /// Returns the user's connections without their credentials. DefaultSchema is derived per
        /// row: PostgreSQL uses the UserName from the config JSON, Sybase ASE uses "public", and
        /// every other type uses "dbo".
        /// </summary>
        public async Task<IList<SqlDbConnectionLinkInfo>> GetDbConnections(LoggedUser user)
        {
            return await _dbService.SqlApi().ExecuteReaderAsync("def.GetMySqlConnections",
                reader => new SqlDbConnectionLinkInfo
                {
                    ConnectionId = reader.GetValue<int>("ConnectionId"),
                    ConnectionName = reader.GetValue<string>("ConnectionName"),
                    ConnectionType = (ConnectionTypes)reader.GetValue<int>("ConnectionType"),
                    Description = reader.GetValue<string>("Description"),
                    AccessLevel = (SqlAccessLevel)reader.GetValue<int>("AccessLevel"),
                    PublicAccess = (SqlAccessLevel)reader.GetValue<int>("PublicAccess"),
                    CodeAccessLevel = (SqlAccessLevel)reader.GetValue<int>("CodeAccessLevel"),
                    OwnerName = reader.GetValue<string>("OwnerName"),
                    PricingCode = reader.GetValue<string>("PricingCode"),
                    DefaultSchema = reader.GetValue<int>("ConnectionType") == (int)ConnectionTypes.PostgreSql
                        ? reader.GetValueAndDeserialize<SqlDbConnectionInfo.ConfigInfo>("ConnectionConfigJson", null).UserName 
                        : (reader.GetValue<int>("ConnectionType") == (int)ConnectionTypes.SybaseAse ? "public" : "dbo"),
                }, new { user.UserId });
        }

        /// <summary>
        /// Calls the same procedure but keeps the full deserialized config so a connection string
        /// can be built. DefaultSchema is fixed to "dbo" here; only the search uses this method.
        /// </summary>
        private async Task<IList<SqlDbConnectionInfo>> GetDbConnectionsWithDetails(LoggedUser user)
        {
            return await _dbService.SqlApi().ExecuteReaderAsync(CommandType.StoredProcedure, "def.GetMySqlConnections",
                reader => new SqlDbConnectionInfo
                {
                    ConnectionId = reader.GetValue<int>("ConnectionId"),
                    ConnectionName = reader.GetValue<string>("ConnectionName"),
                    ConnectionType = (ConnectionTypes)reader.GetValue<int>("ConnectionType"),
                    Description = reader.GetValue<string>("Description"),

                    AccessLevel = (SqlAccessLevel)reader.GetValue<int>("AccessLevel"),
                    PublicAccess = (SqlAccessLevel)reader.GetValue<int>("PublicAccess"),
                    CodeAccessLevel = (SqlAccessLevel)reader.GetValue<int>("CodeAccessLevel"),

                    OwnerName = reader.GetValue<string>("OwnerName"),
                    PricingCode = reader.GetValue<string>("PricingCode"),

                    ConnectionConfig = reader.GetValueAndDeserialize<SqlDbConnectionInfo.ConfigInfo>("ConnectionConfigJson", null),
                    DefaultSchema = "dbo",
                }, new { user.UserId });
        }

        /// <summary>
        /// Runs a metadata search for searchText on each selected connection and returns the
        /// combined hits labelled with their connection name. A null or empty searchIn searches all
        /// of the user's connections.
        /// </summary>
        public async Task<IList<SqlConnectionObjectLink>> SearchConnectionDbObjects(LoggedUser user, string searchText, string[] searchIn = null)
        {
            var connectionList = await GetDbConnectionsWithDetails(user);

            var connections = connectionList.ToArray();
            var results = new List<SqlConnectionObjectLink>();
            
            foreach (var connection in connections)
            {
                // An entry selects a connection when it ends with the lowercased connection name.
                // For example, "prod/sales" matches a connection named "Sales"; the entries
                // themselves are not lowercased.
                if (searchIn == null || searchIn.Length == 0 || searchIn.Any(r => r.EndsWith(connection.ConnectionName.ToLower()))){
                    try{
                        // Building the string throws when server or database name is missing or
                        // the type is unsupported. Any exception from here or from the search is
                        // caught per connection.
                        var connectionString = SqlDbConnector.GetConnectionString(connection.ConnectionType.Value,
                            connection.ConnectionConfig);
                        var searchResult =
                            await _dbService.SqlMetadataApi(connectionString, connection.ConnectionType.Value)
                                .SearchDbObjectLinks(searchText);
                        
                        results.AddRange(searchResult.Select(link => new SqlConnectionObjectLink
                        {
                            ConnectionName = connection.ConnectionName,
                            ObjectName = link.ObjectName,
                            ObjectType = link.ObjectType,
                            SchemaName = link.SchemaName,
                        }));
                    }
                    catch (Exception e)
                    {
                        // The failure is reported as a Table row with schema "error" and the
                        // exception message as its name, so the other connections' results are
                        // still returned.
                        results.Add(new SqlConnectionObjectLink {ConnectionName = connection.ConnectionName, ObjectType = DataObjectTypes.Table, SchemaName = "error",
                            ObjectName = $" ({e.Message}) " });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Loads one connection by name for a user, or for anonymous access when userId is null. It
        /// returns null when no row comes back.
        /// </summary>
        public async Task<SqlDbConnectionInfo> GetDbConnection(string connectionName, SqlAccessLevel connectionLevel, int? userId)
        {
            var connections = await _dbService.SqlApi(_dbService.AppConnectionString).ExecuteReaderAsync("sec.GetSqlConnectionAccess",
                reader =>
                {
                    var connectionInfo =  new SqlDbConnectionInfo();
                    connectionInfo.ConnectionType = (ConnectionTypes)reader.GetValue<int>("ConnectionType");
                    connectionInfo.AccessLevel = (SqlAccessLevel)reader.GetValue<int>("AccessLevel");
                    connectionInfo.PublicAccess = (SqlAccessLevel)reader.GetValue<int>("PublicAccess");
                    connectionInfo.PublicAccessToCode = (SqlAccessLevel)reader.GetValue<int>("PublicAccessToCode");

                    // A row passes when the higher of the user's level and the public level
                    // reaches the requested one. For example, user 1, public 3 and requested 2
                    // gives a maximum of 3, so it passes. Otherwise it throws before the config is
                    // read.
                    if (Math.Max((int)connectionInfo.AccessLevel.Value, (int)connectionInfo.PublicAccess.Value) < 
                        (int)connectionLevel)
                        throw new AccessViolationException($"No sufficient SQL Data Api Permissions. Required [{connectionLevel.ToString()}] for [{connectionName}] to continue.");

                    connectionInfo.CodeAccessLevel = (SqlAccessLevel)reader.GetValue<int>("CodeAccessLevel");
                    connectionInfo.ConnectionName = reader.GetValue<string>("ConnectionName");
                    connectionInfo.ConnectionId = reader.GetValue<int>("SqlConnectionId");
                    connectionInfo.ConnectionConfig = reader.GetValueAndDeserialize<SqlDbConnectionInfo.ConfigInfo>("ConnectionConfigJson",
                        null);

                    return connectionInfo;
                }, new { userId = userId.HasValue ? (object)userId.Value : DBNull.Value, connectionName });

            // Only the first row is used; a null here is turned into an "Incorrect connection
            // name" error by SqlDbConnector.
            return connections.FirstOrDefault();
        }

        /// <summary>
        /// Saves a connection and returns its id. A missing ConnectionId is sent as 0, and missing
        /// public access levels are sent as 0.
        /// </summary>
        public async Task<int> SaveDbConnection(SqlDbConnectionInfo con, int userId)
        {
            var spParams = new SaveDbConnectionParameters
            {
                ConnectionId = con.ConnectionId ?? 0,
                ConnectionName = con.ConnectionName,
                PricingCode = con.DatabasePricingCode,
                ConnectionType = (int) con.ConnectionType.Value,
                Description = con.Description,
                ConnectionConfigJson = con.ConnectionConfig == null ? "{}" : JsonSerializer.Serialize(con.ConnectionConfig),
                PublicAccessLevel = (int?) con.PublicAccess ?? 0,
                PublicAccessLevelToCode = (int?) con.PublicAccessToCode ?? 0,
                UserId = userId,
            };

            await _dbService.SqlApi().ExecuteAsync("def.SaveSqlConnection", spParams);
            // Returns whatever ConnectionId holds after the procedure runs, which is why that
            // property is marked InputOutput below.
            return spParams.ConnectionId;
        }

        public async Task DeleteDbConnection(SqlDbConnectionLinkInfo linkInfo, int userId)
        {
            // ConnectionId.Value throws InvalidOperationException when the link carries no id,
            // before any call is made.
            await _dbService.SqlApi().ExecuteAsync("def.deleteSqlConnection",
                new {sqlConnectionId = linkInfo.ConnectionId.Value, userId});
        }

        /// <summary>
        /// Property names and types define the parameters passed to def.SaveSqlConnection.
        /// </summary>
        private class SaveDbConnectionParameters
        {
            /// <summary>
            /// Marked InputOutput so the procedure's value can be read back from this property
            /// after execution.
            /// </summary>
            [SqlParameter(Direction = ParameterDirection.InputOutput)]
            public int ConnectionId { get; set; }
            public string ConnectionName { get; set; }
            public string PricingCode { get; set; }
            public int ConnectionType { get; set; }
            public string Description { get; set; }
            public string ConnectionConfigJson { get; set; }
            public int PublicAccessLevel { get; set; }
            public int PublicAccessLevelToCode { get; set; }
            public int UserId { get; set; }
        }
    }
}
