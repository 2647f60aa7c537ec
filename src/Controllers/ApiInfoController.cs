/*
 * Reports build and runtime details of the running web API assembly, and the mode the API runs in.
 * Both actions allow anonymous callers despite the class-level authorization.
 */
using System.IO;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace TorteVan.Worksheets.WebApi.Controllers
{
    [Authorize]
    [Route("api/info")]
    [ApiController]
    public class ApiInfoController : ControllerBase
    {
        private readonly IConfiguration _configuration;

        public ApiInfoController(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        [AllowAnonymous]
        [HttpGet("version-info")]
        public IActionResult GetVersionInfo()
        {
            // The timestamp and the version resource are both read from the assembly's own file on
            // disk, so LastCompiledTime is that file's last write time.
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var fileInfo = new FileInfo(assembly.Location);
            var fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);

            return Ok(new
            {
                CompanyName = fileVersionInfo.CompanyName,
                ProductName = fileVersionInfo.ProductName,
                Is64BitProcess = System.Environment.Is64BitProcess,
                IsDebug = fileVersionInfo.IsDebug,
                Version = fileVersionInfo.ProductVersion,
                CurrentTime = System.DateTime.Now,
                LastCompiledTime = fileInfo.LastWriteTime,
                RuntimePath = assembly.FullName,
            });
        }

        [AllowAnonymous]
        [HttpGet("api-mode")]
        public IActionResult GetModeInfo()
        {
            // The flag is fixed to true, so this action always answers "local".
            var isLiteMode = true;
            return isLiteMode ? Ok("local") : Ok("public-cloud");
        }
    }
}
