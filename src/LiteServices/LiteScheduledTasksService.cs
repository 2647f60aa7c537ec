using TorteVan.Worksheets.WebApi.Models;
using TorteVan.Worksheets.WebApi.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorteVan.Worksheets.WebApi.LiteServices
{
    public class LiteScheduledTasksService : IScheduledTasksService
    {
        public async Task<IList<ScheduledTaskInfo>> GetTasks(string days, string time, int userId)
        {
            // Always an empty list, whatever the days, time or user.
            return await Task.FromResult(new List<ScheduledTaskInfo>());
        }

        public Task<int> SaveScheduledTask(SaveSchedulledTaskDto taskInfo, int userId)
        {
            // The same exception is thrown by every remaining method, so no task id is ever
            // issued.
            throw new NotSupportedException("Lite mode has no scheduled tasks.");
        }

        public Task<int> StartTask(int taskId, string agent, int userId)
        {
            throw new NotSupportedException("Lite mode has no scheduled tasks.");
        }

        public Task<string> EndTask(int scheduledTaskRunId, int status, string resultJsonString, int userId)
        {
            throw new NotSupportedException("Lite mode has no scheduled tasks.");
        }

        public Task DeleteTask(int taskId)
        {
            throw new NotSupportedException("Lite mode has no scheduled tasks.");
        }

        public Task<IList<ScheduledTaskRunLink>> GetTaskRuns(int taskId, string agent, DateTime? startDate)
        {
            throw new NotSupportedException("Lite mode has no scheduled tasks.");
        }

        public Task<ScheduledTaskRun> GetTaskRunDetails(int scheduledTaskRunId)
        {
            throw new NotSupportedException("Lite mode has no scheduled tasks.");
        }

        public Task<ScheduledTaskInfo> GetTaskInfo(int taskId, int userId)
        {
            throw new NotSupportedException("Lite mode has no scheduled tasks.");
        }
    }
}
