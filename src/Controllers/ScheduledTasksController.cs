/*
 * Lists scheduled tasks for the signed-in user. It passes the raw $days and $time query strings
 * and the user id from the token to the scheduled-tasks service, then returns the service's list
 * with status 200.
 */
using TorteVan.Worksheets.WebApi.Models;
using TorteVan.Worksheets.WebApi.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Authorization;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorteVan.Worksheets.WebApi.Controllers
{
    [Authorize]
    [Route("api/scheduled-tasks")]
    [ApiController]
    public class ScheduledTasksController: ControllerBase
    {
        private readonly IScheduledTasksService _scheduledTasksService;
        private readonly IConfiguration _configuration;

        public ScheduledTasksController(IScheduledTasksService scheduledTasksService, IConfiguration configuration)
        {
            _scheduledTasksService = scheduledTasksService;
            _configuration = configuration;
        }
        [HttpGet]
        [Authorize]
        [Route("")]
        public async Task<ActionResult<IList<ScheduledTaskInfo>>> GetTasks(
            [FromQuery(Name = "$days")] string days, [FromQuery(Name = "$time")] string time)
        {
            // Value throws InvalidOperationException when the token has no numeric userId claim,
            // so such a request fails with an exception rather than a 401.
            var userId = this.GetCurrentUserId().Value; 
            var result = await _scheduledTasksService.GetTasks(days, time, userId);
           
            return Ok(result);
        }
    }
}
