using TorteVan.Worksheets.WebApi.Models;
using TorteVan.Worksheets.WebApi.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorteVan.Worksheets.WebApi.LiteServices
{
    public class LiteScheduledTasksService : IScheduledTasksService
    {
        public async Task<System.Collections.Generic.IList<ScheduledTaskInfo>> GetTasks(string days, string time, int userId)
        {
            return await Task.FromResult(new List<ScheduledTaskInfo>());
        }
    }
}
