/*
 * Exposes HTTP endpoints that query, modify and describe the tables and other database objects
 * behind a named connection, and hands every request to SqlDbService. Each action first works out
 * the caller: data endpoints resolve a LoggedUser through GetUser, which prefers a `$accessToken`
 * query value, while metadata endpoints use GetCurrentUser directly. The resulting user id, or
 * null for anonymous callers where allowed, goes to the service together with the connection name
 * and the object name taken from the route. Service and SQL failures never escape the actions and
 * come back as 400 responses carrying the exception message. The `$output` value only switches the
 * result between item and table form.
 */
using TorteVan.SqlData.Common;
using TorteVan.SqlData.Models;
using TorteVan.Worksheets.WebApi.Models;
using TorteVan.Worksheets.WebApi.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace TorteVan.Worksheets.WebApi.Controllers
{
    /// <summary>
    /// Every route starts with the connection name, so one controller serves all configured
    /// connections and the service decides what that name resolves to.
    /// </summary>
    [Route("sql-data-api")]
    [ApiController]
    public class SqlDataApiController : ControllerBase
    {
        /// <summary>
        /// Does the database work for every action. The controller itself only checks input,
        /// resolves the user and maps exceptions.
        /// </summary>
        private readonly SqlDbService _sqlDbService;
        /// <summary>
        /// Used only by GetUser, to turn an explicit access token into a user.
        /// </summary>
        private readonly SecurityService _securityService;
        public SqlDataApiController(SqlDbService dataService, SecurityService securityService)
        {
            _sqlDbService = dataService;
            _securityService = securityService;
        }

        /// <summary>
        /// Read-only GET form of a query. It forwards its query-string values unchanged to the POST
        /// action with no body, so both forms share one validation and error path.
        /// </summary>
        [HttpGet]
        [Route("{connectionName}/query/{tableOrViewName}")]
        public async Task<ActionResult<QueryResult>> QueryTableOrView(string connectionName, string tableOrViewName, 
            [FromQuery(Name = "$filter")] string filter,
            [FromQuery(Name = "$select")] string select,
            [FromQuery(Name = "$skip")] string skip,
            [FromQuery(Name = "$top")] string top,
            [FromQuery(Name = "$orderBy")] string orderBy,
            [FromQuery(Name = "$accessToken")] string accessToken,
            [FromQuery(Name = "$output")] string outputParam)
        {
             return await RequestQueryData(connectionName, tableOrViewName, filter, select, top, skip, orderBy, accessToken, outputParam);
        }

        /// <summary>
        /// Builds one query request from the optional JSON body and the query string, then asks the
        /// service for the rows. Anonymous callers are not rejected here; a null user id is passed
        /// on.
        /// </summary>
        [HttpPost]
        [Route("{connectionName}/query/{tableOrViewName}")]
        public async Task<ActionResult<QueryResult>> RequestQueryData(string connectionName, string tableOrViewName, 
            [FromQuery(Name = "$filter")] string filter,
            [FromQuery(Name = "$select")] string select,
            [FromQuery(Name = "$top")] string top,
            [FromQuery(Name = "$skip")] string skip,
            [FromQuery(Name = "$orderby")] string orderBy,
            [FromQuery(Name = "$accessToken")] string accessToken,
            [FromQuery(Name = "$output")] string outputParam, 
            [FromBody] QueryInfoRequestObject queryPayload = null)
        {
            // Both route names are checked before any token lookup, so a malformed request never
            // reaches the security service.
            if (string.IsNullOrWhiteSpace(tableOrViewName))
                return BadRequest("Table Or View Name is not provided");
            if (string.IsNullOrWhiteSpace(connectionName))
                return BadRequest("Connection Name is not provided");

            var loggedUser = await GetUser(accessToken);
            var userId = loggedUser?.UserId;

            try
            {
                // For each field the body value wins and the query-string value is only the
                // fallback. FilterParameters, MainTableAlias and TablesJoin can come only from the
                // body.
                var qInfoRequest = new QueryInfoRequestObject
                {
                    Select = queryPayload?.Select?.Trim(',',' ') ?? select,
                    FilterString = queryPayload?.FilterString ?? filter,
                    OrderBy = queryPayload?.OrderBy ?? orderBy,
                    Skip = queryPayload?.Skip ?? (string.IsNullOrWhiteSpace(skip)? (int?)null : int.Parse(skip)),
                    Top = queryPayload?.Top ?? (string.IsNullOrWhiteSpace(top) ? (int?)null : int.Parse(top)),
                    FilterParameters = queryPayload?.FilterParameters,
                    MainTableAlias = queryPayload?.MainTableAlias,
                    TablesJoin = queryPayload?.TablesJoin
                };
                // Only "items", in any letter case, selects item output. Null, empty or any other
                // value gives table output.
                var output = (outputParam??"").ToLower() == "items" ? QueryResult.ResultTypes.Items : QueryResult.ResultTypes.Table;
                var gridData = await _sqlDbService.QueryTableOrView(connectionName, tableOrViewName, qInfoRequest, userId, output);

                return gridData;
            }
            catch (UiFriendlyException ex)
            {
                return BadRequest(ex.Message);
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
        /// Runs caller-supplied SQL or a stored procedure against the connection. This is the only
        /// data action that lets anonymous callers through, and then only for procedures.
        /// </summary>
        [HttpPost]
        [Route("{connectionName}/execute")]
        public async Task<ActionResult<QueryResult>> ExecuteSql(string connectionName, [FromBody] ExecuteDto dto,
            [FromQuery(Name = "$accessToken")] string accessToken, [FromQuery(Name = "$output")] string outputParam)
        {
            var loggedUser = await GetUser(accessToken);
            var userId = loggedUser?.UserId;
            // When no command type is sent, it is guessed from the first space: "dbo.GetOrders"
            // has none and runs as a stored procedure, while "SELECT 1" has one at index 6 and
            // runs as text. A leading space gives index 0 and also counts as a procedure.
            dto.CommandType ??= dto.Sql.IndexOf(' ') > 0 ? System.Data.CommandType.Text : System.Data.CommandType.StoredProcedure;
            if (loggedUser == null && dto.CommandType != System.Data.CommandType.StoredProcedure) // allow execute stored procedures only anonymous
                return Unauthorized("Authorization error. Only Procedures can be called anonymously");

            try
            {
                var output = (outputParam ?? "").ToLower() == "items" ? QueryResult.ResultTypes.Items : QueryResult.ResultTypes.Table;
                // The `$output` switch works the same way as in the query action.
                var data = await _sqlDbService.ExecuteSql(connectionName, dto, userId, output);
                return Ok(data);
            }
            catch (SqlException e)
            {
                // The SQL error's line number is put in front of the message so the caller can
                // find the failing statement in a multi-line batch.
                return BadRequest($"Line: {e.LineNumber}. {e.Message}");
            }
            catch (AccessViolationException e)
            {
                return BadRequest(e.Message);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message ?? "");
            }
        }

        /// <summary>
        /// Saves changes to a table as described by the DTO. Unlike query and execute, every write
        /// endpoint below rejects a caller with no user outright.
        /// </summary>
        [HttpPost]
        [Route("{connectionName}/save/{tableName}")]
        public async Task<ActionResult<SaveInfo>> SaveData(string connectionName, string tableName, [FromBody] SaveDataDto saveDataDto,
            [FromQuery(Name = "$accessToken")] string accessToken)
        {
            var loggedUser = await GetUser(accessToken);
            if (loggedUser == null) return Unauthorized("Authorization error. Incorrect token");
           
            try
            {
                // The SaveInfo counts come from the service, unlike the append and bulk-insert
                // endpoints, which count rows themselves.
                var saveInfo = await _sqlDbService.SaveData(connectionName, tableName, saveDataDto, loggedUser.UserId);
                return Ok(saveInfo);
            }
            catch (UiFriendlyException e)
            {
                return BadRequest(e.Message);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// Appends rows to a table through the service. The call must finish without throwing
        /// before the response is built.
        /// </summary>
        [HttpPost]
        [Route("{connectionName}/append-data/{tableName}")]
        public async Task<ActionResult<SaveInfo>> AppendData(string connectionName, string tableName, [FromBody] AppendDataDto dto, [FromQuery(Name = "$accessToken")] string accessToken)
        {
            var loggedUser = await GetUser(accessToken);
            if (loggedUser == null) return Unauthorized("Authorization error. Incorrect token");

            try
            {
                await _sqlDbService.AppendData(connectionName, tableName, dto, loggedUser.UserId);
                // The reported Inserted value is the number of rows the client sent, not a count
                // read back from the database. A missing body or row list reports 0.
                return Ok(new SaveInfo { Inserted = dto?.TableData?.Rows?.Count ?? 0 });
            }
            catch (UiFriendlyException e)
            {
                return BadRequest(e.Message);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// Same contract as AppendData, but uses the service's bulk-insert path. The reported
        /// Inserted value is again the number of rows sent.
        /// </summary>
        [HttpPost]
        [Route("{connectionName}/bulk-insert/{tableName}")]
        public async Task<ActionResult<SaveInfo>> BulkInsert(string connectionName, string tableName, [FromBody] AppendDataDto dto, [FromQuery(Name = "$accessToken")] string accessToken)
        {
            var loggedUser = await GetUser(accessToken);
            if (loggedUser == null) return Unauthorized("Authorization error. Incorrect token");

            try
            {
                await _sqlDbService.BulkInsert(connectionName, tableName, dto, loggedUser.UserId);
                return Ok(new SaveInfo { Inserted = dto?.TableData?.Rows?.Count ?? 0 });
            }
            catch (UiFriendlyException e)
            {
                return BadRequest(e.Message);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// Inserts a single row given as column-name/value pairs and returns the id the service
        /// reports, which may be null.
        /// </summary>
        [HttpPost]
        [Route("{connectionName}/save-with-autoid/{tableName}")]
        public async Task<ActionResult<int?>> SaveItem(string connectionName, string tableName, [FromBody] System.Collections.Generic.Dictionary<string, object> dto, [FromQuery(Name = "$accessToken")] string accessToken)
        {
            var loggedUser = await GetUser(accessToken);
            if (loggedUser == null) return Unauthorized("Authorization error. Incorrect token");

            try
            {
                var insertedId = await _sqlDbService.SaveItem(connectionName, tableName, dto, loggedUser.UserId);
                return Ok(insertedId);
            }
            catch (UiFriendlyException e)
            {
                return BadRequest(e.Message);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// Deletes the rows matched by the filter body and returns whatever count the service gives
        /// back. Every failure, not only user-facing ones, becomes a 400.
        /// </summary>
        [HttpPost]
        [Route("{connectionName}/delete-from/{tableName}")]
        public async Task<ActionResult> Delete(string connectionName, string tableName, [FromBody] FilterRequestObject filterDto, [FromQuery(Name = "$accessToken")] string accessToken)
        {
            var loggedUser = await GetUser(accessToken);
            if (loggedUser == null) return Unauthorized("Authorization error. Incorrect token");

            try
            {
                var deletedRows = await _sqlDbService.DeleteFrom(connectionName, tableName, filterDto, loggedUser.UserId);
                return Ok(deletedRows);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        [HttpPut]
        [Route("{connectionName}/update-data/{tableName}")]
        public async Task<ActionResult> UpdateTable(string connectionName, string tableName, [FromBody] UpdateTableRequestDto dto, [FromQuery(Name = "$accessToken")] string accessToken)
        {
            var loggedUser = await GetUser(accessToken);
            if (loggedUser == null) return Unauthorized("Authorization error. Incorrect token");

            try
            {
                var updatedRows = await _sqlDbService.UpdateTable(connectionName, tableName, dto.UpdateProperties, dto.Filter, loggedUser.UserId);
                return Ok(updatedRows);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// Lists the database objects for a connection. It has no authorization check and passes a
        /// null user id when nobody is signed in.
        /// </summary>
        [HttpGet]
        [Route("{connectionName}/metadata-db-objects")]
        public async Task<ActionResult<DbObjectLink[]>> GetSqlDataObjects(string connectionName)
        {
            var loggedUser = this.GetCurrentUser();
            var userId = loggedUser?.UserId;

            try
            {
                var links = await _sqlDbService.GetSqlObjectLinks(connectionName, userId);
                return Ok(links);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// Returns a description of one database object, loading only the parts named in
        /// `loadingOptions`. Unknown option names are ignored.
        /// </summary>
        [Authorize]
        [HttpGet]
        [Route("{connectionName}/metadata/{dbObject}")]
        public async Task<ActionResult<DbObjectInfo>> GetDbObject(string connectionName, string dbObject, string loadingOptions)
        {
            var loggedUser = this.GetCurrentUser();
            if (loggedUser == null)
                return Unauthorized("Authorization error. Incorrect token");

            // An empty option string is rejected before the service is called, so the service
            // always gets at least the attempt at a list.
            if (string.IsNullOrEmpty(loadingOptions))
                return BadRequest("Table loading options not provided. at least fields should be specified");

            // Options are matched as whole lowercase tokens after splitting on commas, without
            // trimming. "Fields,SqlText,params" yields Fields, SqlText and Parameters, but
            // "fields, indexes" misses Indexes because of the leading space.
            var tableLoadingOptions = loadingOptions.ToLower().Split(',');
            var loadingOptionsList = new System.Collections.Generic.List<TableLoadingOptions>();
            if (tableLoadingOptions.Contains(TableLoadingOptions.Fields.ToString().ToLower()))
                loadingOptionsList.Add(TableLoadingOptions.Fields);
            if (tableLoadingOptions.Contains(TableLoadingOptions.ExtendedProperties.ToString().ToLower()))
                loadingOptionsList.Add(TableLoadingOptions.ExtendedProperties);
            if (tableLoadingOptions.Contains(TableLoadingOptions.Indexes.ToString().ToLower()))
                loadingOptionsList.Add(TableLoadingOptions.Indexes);
            // SqlText and Parameters are matched by fixed spellings rather than enum names;
            // "params" and "parameters" both select Parameters.
            if (tableLoadingOptions.Contains("sqltext"))
                loadingOptionsList.Add(TableLoadingOptions.SqlText);
            if (tableLoadingOptions.Contains("params") || tableLoadingOptions.Contains("parameters"))
                loadingOptionsList.Add(TableLoadingOptions.Parameters);

            try
            {
                var dbObjectInfo = await _sqlDbService.GetDbObjectInfo(connectionName, dbObject, loadingOptionsList, loggedUser.UserId);
                return Ok(dbObjectInfo);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// Creates or changes a database object after checks that depend on its type. Tables need
        /// safe, unique names and at least one field; views and table functions need SQL text. Any
        /// other object type goes to the service unchecked.
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("{connectionName}/metadata/{dbObject}")]
        public async Task<ActionResult<int>> SaveDbObject(string connectionName, string dbObject, [FromBody] DbObjectInfo dbObjectInfo)
        {
            // Characters not allowed in field names. This is a narrower rule than the letters,
            // digits and underscore allowed in table names.
            var forbiddenSymbols = new[] { ' ', '.', ',', '+', '/', '\\', '?', '@', '#', '!', '%', '*', '"', '\'', '(', ')', '[', ']', '{', '}', '-' } ;
            var loggedUser = this.GetCurrentUser();

            if (loggedUser == null)
            {
                return Unauthorized("Authorization error. Incorrect token");
            }

            if (string.IsNullOrWhiteSpace(connectionName))
            {
                return BadRequest("DataConnectionName is not provided");
            }

            if (dbObjectInfo.ObjectType == DataObjectTypes.Table)
            {
                if (string.IsNullOrWhiteSpace(dbObjectInfo.ObjectName))
                {
                    return BadRequest("ObjectName is not provided");
                }

                // char.IsLetterOrDigit accepts any Unicode letter or digit, so "Kunden_2" and
                // non-Latin names pass, while "Orders-Old" fails.
                if (!dbObjectInfo.ObjectName.All(c=> char.IsLetterOrDigit(c) || c == '_'))
                {
                    return BadRequest($"ObjectName {dbObjectInfo.ObjectName} contains forbidden symbols");
                }

                if (string.IsNullOrWhiteSpace(dbObjectInfo.SchemaName))
                {
                    return BadRequest("ObjectOwner is not provided");
                }

                // Schema names allow only letters and digits; unlike table names, an underscore is
                // rejected.
                if (!dbObjectInfo.SchemaName.All(c=>char.IsLetterOrDigit(c)))
                {
                    return BadRequest($"ObjectName {dbObjectInfo.SchemaName} contains forbidden symbols");
                }

                if (dbObjectInfo.Fields == null || dbObjectInfo.Fields.Count == 0)
                {
                    return BadRequest("Fields are not provided");
                }

                // Uniqueness ignores letter case, so "Name" and "name" clash. Null names fold to
                // one null entry, so two missing names are reported as not unique before the
                // empty-name check runs.
                if (dbObjectInfo.Fields.Count != dbObjectInfo.Fields.Select(f=>f.FieldName?.ToLower()).Distinct().Count())
                {
                    return BadRequest("Field Names are not uniques");
                }

                // This check must stay before the forbidden-symbol scan, which calls Contains on
                // every FieldName and would throw on a null name.
                if (dbObjectInfo.Fields.Where(f=>string.IsNullOrWhiteSpace(f.FieldName)).Count() > 0)
                {
                    return BadRequest("Some fields names are empty");
                }

                var forbiddenFields =dbObjectInfo.Fields.Where(f=> forbiddenSymbols.Any(s=> f.FieldName.Contains(s))).ToArray();
                if (forbiddenFields.Length > 0)
                {
                    return BadRequest($"Incorrect field name [{String.Join(',', forbiddenFields.Select(f=>f.FieldName))}]. Forbidden symbols found.");
                }
            }
            else
            {
                if (dbObjectInfo.ObjectType == DataObjectTypes.View || dbObjectInfo.ObjectType == DataObjectTypes.TableFunction)
                {
                    if (string.IsNullOrWhiteSpace(dbObjectInfo.SqlText))
                    {
                        return BadRequest("SqlText must be provided");
                    }
                }
            }

            try
            {
                await _sqlDbService.SaveDbObject(connectionName, dbObject, dbObjectInfo, loggedUser.UserId);
                return Ok();
            }
            catch (UiFriendlyException e)
            {
                return BadRequest(e.Message);
            }
            catch (SqlException e)
            {
                // The SQL line number is included so errors in view or function text can be found
                // in the object's SQL.
                return BadRequest($"Line: {e.LineNumber}. {e.Message}");
            }
            catch (AccessViolationException e)
            {
                return BadRequest(e.Message);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// Removes a database object by name through the service. Like the other metadata actions,
        /// it requires an authorized caller.
        /// </summary>
        [Authorize]
        [HttpDelete]
        [Route("{connectionName}/metadata/{dbObject}")]
        public async Task<ActionResult> DeleteDataSourceObject(string connectionName, string dbObject)
        {
            var loggedUser = this.GetCurrentUser();

            if (loggedUser == null)
            {
                return Unauthorized("Authorization error. Incorrect token");
            }

            try
            {
                await _sqlDbService.DeleteDbObjectName(connectionName, dbObject, loggedUser.UserId);
                return Ok();
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Resolves the caller for the data endpoints. A non-blank `$accessToken` is always checked
        /// through the security service and overrides the request's current user; otherwise
        /// GetCurrentUser is used. Callers treat a null result as no user.
        /// </summary>
        protected async Task<LoggedUser> GetUser(string accessToken)
        {
            LoggedUser loggedUser;
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                loggedUser = this.GetCurrentUser();
            }
            else
            {
                loggedUser = await _securityService.ValidateAccessToken(accessToken);
            }
            return loggedUser;
        }
    }
}
