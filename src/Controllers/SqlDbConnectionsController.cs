/*
 * Exposes HTTP endpoints under api/sql to list, search, test, save, read and delete a signed-in
 * user's database connections. Every action first resolves the caller with GetCurrentUser and
 * returns 401 when that yields null, then checks the request before doing any work. Stored
 * connection records go through ISqlDbConnectionsService, while live calls against a target
 * database go through SqlDbService, both keyed by the caller's UserId. Database and other caught
 * errors become 400 responses carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TorteVan.SqlData.Common;
using TorteVan.Worksheets.WebApi.Services;
using TorteVan.Worksheets.WebApi.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using TorteVan.SqlData.Models;
using System.Data.SqlClient;

namespace TorteVan.Worksheets.WebApi.Controllers
{
    [Route("api/sql")]
    [ApiController]
    public class SqlDbConnectionsController : ControllerBase
    {
        /// <summary>
        /// Handles persisted connection records: listing, lookup by name and access level, saving,
        /// deleting and object search.
        /// </summary>
        private readonly ISqlDbConnectionsService _connectionsService;
        /// <summary>
        /// Performs live operations, such as tests and database listing, against the database a
        /// SqlDbConnectionInfo describes.
        /// </summary>
        private readonly SqlDbService _sqlDbService;
        private readonly SecurityService _securityService;

        public SqlDbConnectionsController(ISqlDbConnectionsService connectionsService, SqlDbService sqlDbService, SecurityService securityService)
        {
            _connectionsService = connectionsService;
            _sqlDbService = sqlDbService;
            _securityService = securityService;
        }

        /// <summary>
        /// Passes the whole LoggedUser to the service, not just its id, and returns the list as is.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("my-db-connections")]
        public async Task<ActionResult<IList<SqlDbConnectionLinkInfo>>> MyDbConnections()
        {
            var user = this.GetCurrentUser();
            if (user == null)
                return Unauthorized("Authorization error. Incorrect token");

            var res = await _connectionsService.GetDbConnections(user);
            return Ok(res);
        }
        
        /// <summary>
        /// searchText is bound from a single path segment, so a slash inside it would not reach
        /// this parameter.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("db-objects-search/{searchText}")]
        public async Task<ActionResult<IList<SqlConnectionObjectLink>>> DbObjects(string searchText)
        {
            var user = this.GetCurrentUser();
            if (user == null)
                return Unauthorized("Authorization error. Incorrect token");

            var findItems = await _connectionsService.SearchConnectionDbObjects(user, searchText);
            return Ok(findItems);
        }
        
        /// <summary>
        /// Tries the supplied settings without saving them; on success the body is an object whose
        /// timeStamp string uses year-month-day and 24-hour time.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("db-connection-test")]
        public async Task<ActionResult<string>> TestDbConnection(SqlDbConnectionInfo connectorInfo)
        {
            var user = this.GetCurrentUser();
            if (user == null)
                return Unauthorized("Authorization error. Incorrect token");

            // A missing body or a missing ConnectionConfig is rejected before any database call is
            // made.
            if (connectorInfo == null || connectorInfo.ConnectionConfig == null)
                return BadRequest("Connection string is not valid is empty");

            try
            {
                var time = await _sqlDbService.TestSqlConnectionString(connectorInfo, user.UserId);
                return Ok(new {timeStamp = time.ToString("yyyy-MM-dd HH:mm:ss")});
            }
            catch (SqlException ex)
            {
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }
        
        /// <summary>
        /// Lists the databases reachable with the supplied settings and wraps them in a databases
        /// property.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("db-connection-databases")]
        public async Task<ActionResult<string>> GetConnectionDatabases(SqlDbConnectionInfo connectorInfo)
        {
            var user = this.GetCurrentUser();
            if (user == null)
                return Unauthorized("Authorization error. Incorrect token");

            if (connectorInfo == null || connectorInfo.ConnectionConfig == null)
                return BadRequest("Connection string is not valid is empty");

            try
            {
                var databases = await _sqlDbService.SqlConnectionDatabases(connectorInfo, user.UserId);
                return Ok(new {databases});
            }
            catch (SqlException ex)
            {
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }
        
        /// <summary>
        /// Checks run in order: body and config, name, database name, then server name, which only
        /// SqlServer requires. For example, a PostgreSql entry with an empty ServerName passes
        /// these checks, while the same entry typed SqlServer gets 400.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("db-connection")]
        public async Task<ActionResult<int>> SaveDbConnection(SqlDbConnectionInfo connectorInfo)
        {
            var user = this.GetCurrentUser();
            if (user == null)
                return Unauthorized("Authorization error. Incorrect token");

            if (connectorInfo == null || connectorInfo.ConnectionConfig == null)
                return BadRequest("Connection information is empty");

            if (string.IsNullOrWhiteSpace(connectorInfo.ConnectionName))
                return BadRequest("Connection Name is empty");

            if (string.IsNullOrWhiteSpace(connectorInfo.ConnectionConfig.DatabaseName))
                return BadRequest("Connection DatabaseName is empty");

            if (connectorInfo.ConnectionType == ConnectionTypes.SqlServer &&
                string.IsNullOrWhiteSpace(connectorInfo.ConnectionConfig.ServerName))
                return BadRequest("Database server name should be provided");

            try
            {
                // Only SqlServer and PostgreSql settings are tried before saving; Oracle, MySql
                // and SybaseAse entries are saved without this pre-check.
                if (connectorInfo.ConnectionType == ConnectionTypes.SqlServer ||
                    connectorInfo.ConnectionType == ConnectionTypes.PostgreSql)
                    await _sqlDbService.TestSqlConnectionString(connectorInfo, user.UserId);
                
                var connectionId = await _connectionsService.SaveDbConnection(connectorInfo, user.UserId);

                // This check identifies the connection by name and user, so it follows the save;
                // if it throws, the response is 400 even though SaveDbConnection has already
                // returned an id.
                await _sqlDbService.TestSqlConnection(connectorInfo.ConnectionName, user.UserId);
                
                return Ok(connectionId);
            }
            catch (SqlException ex)
            {
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }
        
        [Authorize]
        [HttpDelete]
        [Route("db-connection/{connectionId}")]
        public async Task<ActionResult> DeleteDbConnection(int connectionId)
        {
            var user = this.GetCurrentUser();
            if (user == null)
                return Unauthorized("Authorization error. Incorrect token");

            // Deletion is limited to a connection in the caller's own list, so an id not listed
            // for this user gets 400 before the delete call.
            var userConnections = await _connectionsService.GetDbConnections(user);
            var linkInfo = userConnections.FirstOrDefault(l => l.ConnectionId == connectionId);
            if (linkInfo == null)
                return BadRequest("Connection is not found or you don't have permissions to delete it.");

            try
            {
                await _connectionsService.DeleteDbConnection(linkInfo, user.UserId);
                return Ok();
            }
            catch (UiFriendlyException e)
            {
                return BadRequest(e.Message);
            }
            catch (SqlException e)
            {
                return BadRequest(e.Message);
            }
        }

        public class GetDbConnectionResponse
        {
            public string[] SchemaHosts { get; set; }
            public SqlDbConnectionInfo ConnectionInfo { get; set; }
        }

        /// <summary>
        /// Requests the connection at Read level for the caller; a null result becomes 400, not
        /// 404.
        /// </summary>
        [Authorize]
        [HttpGet]
        [Route("db-connection/{connectionName}")]
        public async Task<ActionResult<SqlDbConnectionInfo>> GetDbConnection(string connectionName)
        {
            var user = this.GetCurrentUser();
            if (user == null)
                return Unauthorized("Authorization error. Incorrect token");

            try
            {
                var linkInfo = await _connectionsService.GetDbConnection(connectionName, SqlAccessLevel.Read, user.UserId);
                if (linkInfo == null)
                    return BadRequest("Db Connection not found for current user");

                return Ok(linkInfo);
            }
            catch (SqlException e)
            {
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// AccessLevel, CodeAccessLevel and GranteeId are nullable, so a client may omit them and
        /// they arrive as null.
        /// </summary>
        public class SaveSqlConnectionPermissionDto
        {
            public int ConnectionId { get; set; }
            public SqlAccessLevel? AccessLevel { get; set; }
            public SqlAccessLevel? CodeAccessLevel { get; set; }
            public int? GranteeId { get; set; }
        }

        public class RemoveSqlConnectionPermissionDto
        {
            public int ConnectionId { get; set; }
            public int UserId { get; set; }
        }
    }
}
