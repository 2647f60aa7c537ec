/*
 * Exposes HTTP endpoints for apps and their files, addressed by owner name and app name, and
 * forwards each request with the caller's user id to the app content service. Reads of app info,
 * file lists and file content accept anonymous callers and pass on a possibly null user id, so the
 * service decides what they may see. Writes and deletes require authorization and refuse a missing
 * id before the service is called. Most actions turn database errors raised by the service into
 * HTTP results by error number, so permission and existence failures come back as 401 and 400
 * responses.
 */
using System;
using System.Threading.Tasks;
using TorteVan.Worksheets.WebApi.Models;
using TorteVan.Worksheets.WebApi.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System.Data.SqlClient;

namespace TorteVan.Worksheets.WebApi.Controllers;

[Route("api/app-content")]
[ApiController]
public class AppContentController : ControllerBase
{
    private readonly IConfiguration _configuration;
    private IAppContentService _service;

    public AppContentController(IConfiguration configuration, IAppContentService service)
    {
        _configuration = configuration;
        _service = service;
    }
    
    [HttpGet]
    [Route("app/{ownerName}/{appName}")]
    public async Task<ActionResult<AppInfo>> GetAppInfo(string ownerName, string appName)
    {
        try
        {
            // There is no Authorize attribute here, so the id can be null and the service decides
            // what an anonymous caller may see.
            var userId = this.GetCurrentUserId();

            var res = await _service.GetAppInfo(ownerName, appName, userId);
            
            return Ok(res);
        }
        catch (SqlException sqlException)
        {
            // The 50401 check must stay ahead of the range check, because 50401 is also at least
            // 50100 and would otherwise be reported as a missing app. Any other number from 50100
            // up, such as 50404, becomes "App does not exists", and lower numbers pass the raw
            // database message through.
            if (sqlException.Number == 50401)
                return Unauthorized("You are not authorized to use this app");
            if (sqlException.Number >= 50100)
                return BadRequest("App does not exists");
            return BadRequest(sqlException.Message);
        }
        catch (Exception e)
        {
            // Any other failure is returned as 400 with the exception text, not as a server error.
            return BadRequest(e.Message);
        }
    }
    
    [Authorize]
    [HttpPut]
    [Route("app/{ownerName}/{appName}")]
    public async Task<ActionResult> SaveAppInfo(string ownerName, string appName, AppInfo appInfo)
    {
        try
        {
            var userId = this.GetCurrentUserId();
            // A token without a user id is rejected here, so the service is only ever called with
            // a concrete id.
            if (!userId.HasValue) return Unauthorized("You are not authorized to save this app");

            await _service.SaveAppInfo(ownerName, appName, appInfo, userId.Value);

            return Ok();
        }
        catch (SqlException sqlException)
        {
            if (sqlException.Number == 50401)
                return Unauthorized("You are not authorized to use this app");
            if (sqlException.Number >= 50100)
                return BadRequest("App does not exists");
            return BadRequest(sqlException.Message);
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }
    }

    [Authorize]
    [HttpDelete]
    [Route("app/{ownerName}/{appName}")]
    public async Task<ActionResult> DeleteAppFileInfo(string ownerName, string appName)
    {
        try
        {
            var userId = this.GetCurrentUserId();
            if (!userId.HasValue) return Unauthorized("You are not authorized to save this app");

            // Removes the whole app; the file delete overload further down differs by its extra
            // file name route segment.
            await _service.DeleteApp(ownerName, appName, userId.Value);

            return Ok();
        }
        catch (SqlException sqlException)
        {
            if (sqlException.Number == 50401)
                return Unauthorized("You are not authorized to use this app");
            if (sqlException.Number >= 50100)
                return BadRequest("App does not exists");
            return BadRequest(sqlException.Message);
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }
    }
    
    [Authorize]
    [HttpGet]
    [Route("my-apps")]
    public async Task<ActionResult<AppInfo[]>> GetMyApps()
    {
        // Unlike most actions this one has no try block, so any exception from the service
        // propagates to the framework instead of becoming a 400.
        var userId = this.GetCurrentUserId();
        if (userId == null)
        {
            return Unauthorized("Authorization error. Incorrect token");
        }

        var res = await _service.GetMyApps(userId.Value);

        return Ok(res);
    }

    [HttpGet]
    [Route("app-files/{appOwnerName}/{appName}")]
    public async Task<ActionResult<string[]>> GetAppFileNames(string appOwnerName, string appName)
    {
        // Neither authorization nor error mapping applies here: the possibly null id goes to the
        // service and any exception propagates.
        var userId = this.GetCurrentUserId();
        
        return Ok(await _service.GetAppFiles(appOwnerName, appName, userId));
    }
    
    [HttpGet]
    [Route("app-file-content/{appOwnerName}/{appName}/{fileName}")]
    public async Task<ActionResult<string>> GetAppContent(string appOwnerName, string appName, string fileName)
    {
        // Only the owner and app names are checked here; the file name is a required path segment
        // of the route.
        if (string.IsNullOrWhiteSpace(appOwnerName))
            return BadRequest("AppOwnerName is not provided");
        if (string.IsNullOrWhiteSpace(appName)) return BadRequest("AppName is not provided");

        try
        {
            var user = this.GetCurrentUserId();
            return Ok(await _service.GetFileContent(appOwnerName, appName, fileName, user));
        }
        catch (SqlException sqlException)
        {
            if (sqlException.Number == 50401)
                return Unauthorized("You are not authorized to use this app");
            if (sqlException.Number >= 50100)
                return BadRequest("App does not exists");
            return BadRequest(sqlException.Message);
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }
    }
    
    /// <summary>
    /// Request body for saving a file's content; the fields are passed to the service as they
    /// arrive, without checks in this action.
    /// </summary>
    public class SaveAppFileContentDto
    {
        public string OwnerName { get; set; }
        public string AppName { get; set; }
        public string FileName { get; set; }
        public string Content { get; set; }
    }

    [Authorize]
    [HttpPut]
    [Route("app-file-content")]
    public async Task<ActionResult> SaveAppFileInfo([FromBody]SaveAppFileContentDto dto)
    {
        try
        {
            var userId = this.GetCurrentUserId();
            if (!userId.HasValue) return Unauthorized("You are not authorized to save this app");

            await _service.SaveFileContent(dto.OwnerName, dto.AppName, dto.FileName, dto.Content, userId.Value);

            return Ok();
        }
        catch (SqlException sqlException)
        {
            if (sqlException.Number == 50401)
                return Unauthorized("You are not authorized to use this app");
            if (sqlException.Number >= 50100)
                return BadRequest("App does not exists");
            return BadRequest(sqlException.Message);
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }
    }
    
    /// <summary>
    /// Shares its name with the app delete action; the two are told apart only by their routes and
    /// parameter lists.
    /// </summary>
    [Authorize]
    [HttpDelete]
    [Route("app-file-content/{ownerName}/{appName}/{fileName}")]
    public async Task<ActionResult> DeleteAppFileInfo(string ownerName, string appName, string fileName)
    {
        try
        {
            var userId = this.GetCurrentUserId();
            if (!userId.HasValue) return Unauthorized("You are not authorized to save this app");

            await _service.DeleteFileContent(ownerName, appName, fileName, userId.Value);

            return Ok();
        }
        catch (SqlException sqlException)
        {
            if (sqlException.Number == 50401)
                return Unauthorized("You are not authorized to use this app");
            if (sqlException.Number >= 50100)
                return BadRequest("App does not exists");
            return BadRequest(sqlException.Message);
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }
    }

    /// <summary>
    /// Body for a rename; because the class has ApiController, the complex parameter of the action
    /// below is bound from the request body even without FromBody.
    /// </summary>
    public class RenameAppFileContentDto
    {
        public string OwnerName { get; set; }
        public string AppName { get; set; }
        public string FileName { get; set; }
        public string NewFileName { get; set; }
    }

    [Authorize]
    [HttpPut]
    [Route("app-file-rename")]
    public async Task<ActionResult> RenameAppFileInfo(RenameAppFileContentDto dto)
    {
        try
        {
            var userId = this.GetCurrentUserId();
            if (!userId.HasValue) return Unauthorized("You are not authorized to save this app");

            // The rename is a single service call, and whatever it raises is mapped by the same
            // error-number rules as the other actions.
            await _service.RenameFileContent(dto.OwnerName, dto.AppName, dto.FileName, dto.NewFileName, userId.Value);

            return Ok();
        }
        catch (SqlException sqlException)
        {
            if (sqlException.Number == 50401)
                return Unauthorized("You are not authorized to use this app");
            if (sqlException.Number >= 50100)
                return BadRequest("App does not exists");
            return BadRequest(sqlException.Message);
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }
    }
}
