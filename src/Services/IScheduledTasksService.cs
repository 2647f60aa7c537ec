/*
 * Contract for scheduled tasks: listing by days and time, saving, deleting, and recording runs. A
 * run is opened with StartTask for an agent and closed with EndTask, which takes a run id, a
 * numeric status and a JSON result string; GetTaskRuns and GetTaskRunDetails read runs back.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TorteVan.Worksheets.WebApi.Models;

namespace TorteVan.Worksheets.WebApi.Services
{
    public interface IScheduledTasksService
    {
        Task<IList<ScheduledTaskInfo>> GetTasks(string days, string time, int userId);
        Task<int> SaveScheduledTask(SaveSchedulledTaskDto taskInfo, int userId);
        Task<int> StartTask(int taskId, string agent, int userId);
        Task<string> EndTask(int scheduledTaskRunId, int status, string resultJsonString, int userId);
        Task DeleteTask(int taskId);
        Task<IList<ScheduledTaskRunLink>> GetTaskRuns(int taskId, string agent, DateTime? startDate);
        Task<ScheduledTaskRun> GetTaskRunDetails(int scheduledTaskRunId);
        Task<ScheduledTaskInfo> GetTaskInfo(int taskId, int userId);
    }
}
