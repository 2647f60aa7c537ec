/*
 * Runs the scheduled-task stored procedures through the database service and maps their rows into
 * task, run and owner models. A run follows a fixed order: StartTask records the start and returns
 * the new run id, and EndTask later takes that id with the outcome JSON, stores the result and
 * log, then looks up the task owner and may email them through EMailService. The other methods
 * list, save, delete and read tasks and runs, passing procedure arguments as anonymous objects.
 * The service holds only the two injected services and keeps nothing else between calls.
 */
using TorteVan.SqlData.Common;
using TorteVan.Worksheets.WebApi.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace TorteVan.Worksheets.WebApi.Services
{
    public class ScheduledTasksService: IScheduledTasksService
    {
        private readonly WorksheetsDbService _dbService;
        private readonly EMailService _emailService;

        public ScheduledTasksService(WorksheetsDbService dbService, EMailService emailService)
        {
            _dbService = dbService;
            _emailService = emailService;
        }

        /// <summary>
        /// Lists tasks filtered by the days and time strings and by the logged-in user. The @
        /// before each anonymous property name is only C# verbatim-identifier syntax, so the
        /// property names are Days, Time and LoggedInUserId.
        /// </summary>
        public async Task<IList<ScheduledTaskInfo>> GetTasks(string days, string time, int userId)
        { 
            const string spName = "def.getScheduledTasks";
            // Most columns are looked up by the model property's nameof, so renaming such a
            // property changes which column is read. TaskId is read from ScheduledTaskId, and
            // AppName joins the owner and application names with a slash: owner "ann" and app
            // "sales" give "ann/sales".
            var result = await _dbService.SqlApi().ExecuteReaderAsync(spName, (reader) => new ScheduledTaskInfo
            {
                TaskId = SqlHelper.GetValue(reader, "ScheduledTaskId", 0),
                AppContentId = SqlHelper.GetValue(reader, nameof(ScheduledTaskInfo.AppContentId), 0),
                AppName = SqlHelper.GetValue<string>(reader, "AppOwnerName")+ "/" + SqlHelper.GetValue<string>(reader, "AppName"),
                Name = SqlHelper.GetValue<string>(reader, "Name"),
                JSPYFilePath = SqlHelper.GetValue<string>(reader, "JSPYFilePath"),
                FunctionName = SqlHelper.GetValue<string>(reader, nameof(ScheduledTaskInfo.FunctionName)),
                ScheduleTime = SqlHelper.GetValue<string>(reader, nameof(ScheduledTaskInfo.ScheduleTime)),
                ScheduleDays = SqlHelper.GetValue<string>(reader, nameof(ScheduledTaskInfo.ScheduleDays)),
                IsEnabled = SqlHelper.GetValue(reader, nameof(ScheduledTaskInfo.IsEnabled), false),
                NotifyOn = (NotifyOnTasks)SqlHelper.GetValue(reader, nameof(ScheduledTaskInfo.NotifyOn), 0),
            },
            new
            {
                @Days = days,
                @Time = time,
                @LoggedInUserId = userId
            });

            return result;
        }

        /// <summary>
        /// Passes the whole dto as the procedure's argument object. Afterwards it returns the dto's
        /// TaskId, or 0 when that is null.
        /// </summary>
        public async Task<int> SaveScheduledTask(SaveSchedulledTaskDto taskInfo, int userId)
        {
            const string spName = "def.saveScheduledTask";
            await _dbService.SqlApi().ExecuteAsync(CommandType.StoredProcedure, spName, taskInfo);
            return taskInfo.TaskId ?? 0;
        }

        /// <summary>
        /// Starts a run of the task and returns the run id read from the first column of the
        /// procedure's result. With no row the id stays 0, and with several rows the last row wins.
        /// int.Parse works on the value's text, and a database null prints as an empty string, so a
        /// null id throws FormatException.
        /// </summary>
        public async Task<int> StartTask(int taskId, string agent, int userId)
        {
            var scheduledTaskRunId = 0;
            string spName = "def.startScheduledTask";
            await _dbService.SqlApi().ExecuteReaderAsync(spName, reader =>
            {
                scheduledTaskRunId = int.Parse(reader.GetValue(0).ToString());
                // The row mapper is used only to set scheduledTaskRunId, so it returns an empty
                // placeholder object.
                return new { };
            },
            new
            {
                @taskId = taskId,
                @agent = agent
            });

            return scheduledTaskRunId;
        }

        /// <summary>
        /// Ends a run: parses the outcome JSON, stores the status, result and log, then runs the
        /// owner notification and returns its message. resultJsonString must be a JSON object,
        /// since its keys are read as a dictionary.
        /// </summary>
        public async Task<string> EndTask(int scheduledTaskRunId, int status, string resultJsonString, int userId)
        {
            var info = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string,object>>(resultJsonString);
            // "error" takes precedence over "result". For example, {"error":"timeout","result":5}
            // stores "timeout". A key that is missing or JSON null counts as absent, and neither
            // present stores an empty string.
            string result = (info.GetValueOrDefault("error") ?? info.GetValueOrDefault("result"))?.ToString() ?? "";
            // Deserializing to object yields JsonElement values. Their ToString gives a string's
            // content without quotes and any other value as raw JSON, so "result":5 is stored as
            // "5" and "log":["a"] is stored as ["a"].
            string log = info.GetValueOrDefault("log")?.ToString() ?? "";

            string spName = "def.endScheduledTask";
            await _dbService.SqlApi().ExecuteAsync(spName, new
            {
                @scheduledTaskRunId = scheduledTaskRunId,
                @status = status,
                @result = result,
                @log = log
            });

            // The run is stored before the notification step. An exception there, such as a
            // missing owner row, therefore reaches the caller after the run has already been
            // ended.
            var emailResult = await ScheduledTaskEnd(scheduledTaskRunId, result);
            return emailResult;
        }

        /// <summary>
        /// Removes the task with the given id; nothing is returned to show whether a row matched.
        /// </summary>
        public async Task DeleteTask(int taskId)
        {
            string spName = "def.deleteScheduledTasks";
            await _dbService.SqlApi().ExecuteAsync(spName, new
            {
                @taskId = taskId
            });
        }

        /// <summary>
        /// Lists the runs of a task, filtered by agent and by a start date that may be null. The
        /// casts on default and null fix the generic type of each SqlHelper.GetValue call, and
        /// (DateTime)default is DateTime.MinValue.
        /// </summary>
        public async Task<IList<ScheduledTaskRunLink>> GetTaskRuns(int taskId, string agent, DateTime? startDate)
        {
            const string spName = "def.getScheduledTaskRunLinks";
            var result = await _dbService.SqlApi().ExecuteReaderAsync(spName, (reader) => new ScheduledTaskRunLink
            {
                ScheduledTaskRunId = SqlHelper.GetValue(reader, nameof(ScheduledTaskRunLink.ScheduledTaskRunId), 0),
                StartTime = SqlHelper.GetValue(reader, nameof(ScheduledTaskRunLink.StartTime), ( DateTime) default),
                EndTime = SqlHelper.GetValue(reader, nameof(ScheduledTaskRunLink.EndTime), (DateTime)default),
                Status = SqlHelper.GetValue(reader, nameof(ScheduledTaskRunLink.Status), 0),
                Agent = SqlHelper.GetValue(reader, nameof(ScheduledTaskRunLink.Agent), (string)null),
                Result = SqlHelper.GetValue(reader, nameof(ScheduledTaskRunLink.Result), (string)null),
            },
            new
            {
                @taskId = taskId,
                @dateBegin = startDate,
                @agent = agent
            });

            return result;
        }

        /// <summary>
        /// Reads one run including its log. Returns null when the procedure yields no row, and the
        /// first row when it yields several.
        /// </summary>
        public async Task<ScheduledTaskRun> GetTaskRunDetails(int scheduledTaskRunId)
        {
            const string spName = "def.getScheduledTaskRun";
            var result = await _dbService.SqlApi().ExecuteReaderAsync(spName, (reader) => new ScheduledTaskRun
            {
                ScheduledTaskRunId = SqlHelper.GetValue(reader, nameof(ScheduledTaskRun.ScheduledTaskRunId), 0),
                StartTime = SqlHelper.GetValue(reader, nameof(ScheduledTaskRun.StartTime), (DateTime)default),
                EndTime = SqlHelper.GetValue(reader, nameof(ScheduledTaskRun.EndTime), (DateTime)default),
                Status = SqlHelper.GetValue(reader, nameof(ScheduledTaskRun.Status), 0),
                Agent = SqlHelper.GetValue(reader, nameof(ScheduledTaskRun.Agent), (string)null),
                Result = SqlHelper.GetValue(reader, nameof(ScheduledTaskRun.Result), (string)null),
                Log = SqlHelper.GetValue(reader, nameof(ScheduledTaskRun.Log), (string)null)
            },
            new
            {
                @scheduledTaskRunId = scheduledTaskRunId
            });

            return result.FirstOrDefault();
        }
 
        /// <summary>
        /// Looks up the owner and notification setting for a run and sends the end-of-run email
        /// when that setting allows it. Throws ApplicationException when no owner row comes back.
        /// Returns a short text for the caller saying either that no email was sent or which
        /// address it went to.
        /// </summary>
        private async Task<string> ScheduledTaskEnd(int scheduledTaskRunId, string result)
        {
            var spName = "def.getTaskOwnerDetails";
            var details = await _dbService.SqlApi().ExecuteReaderAsync(spName, (reader) => new TaskOwnerDetail
            {
                UserId = SqlHelper.GetValue<int>(reader, "UserId"),
                TaskId = SqlHelper.GetValue<int>(reader, "ScheduledTaskId"),
                UserName = SqlHelper.GetValue<string>(reader, "UserName"),
                FirstName = SqlHelper.GetValue<string>(reader, "FirstName"),
                LastName = SqlHelper.GetValue<string>(reader, "LastName"),
                Email = SqlHelper.GetValue<string>(reader, "EMail"),
                Status = SqlHelper.GetValue<int>(reader, "Status"),
                NotifyOn = (NotifyOnTasks)SqlHelper.GetValue<int>(reader, "NotifyOn"),
            },
            new
            {
                @ScheduledTaskRunId = scheduledTaskRunId
            });

            var taskUserDetails = details.FirstOrDefault();
            if (taskUserDetails == null)
                throw new ApplicationException("Incorrect username or email");

            // Status 1 means success and -1 means failure. Never suppresses all mail, Success
            // mails only on status 1, and Fail mails only on status -1. For example, NotifyOn
            // Success with status -1 sends nothing. Any other NotifyOn value sends for every
            // status.
            if (taskUserDetails.NotifyOn == NotifyOnTasks.Never || (taskUserDetails.NotifyOn == NotifyOnTasks.Success && taskUserDetails.Status != 1) || (taskUserDetails.NotifyOn == NotifyOnTasks.Fail && taskUserDetails.Status != -1))
                return "No email sent";

            // Any status other than 1 is reported as "Fail", for example 0 as well as -1, and this
            // text goes into the email body.
            var status = taskUserDetails.Status == 1 ? "Success" : "Fail";

            // The email's run link is built from the owner row's TaskId and this run id, and its
            // subject is the fixed text shown here.
            await _emailService.SendEMail(taskUserDetails.Email, "Tabula Works Scheduled Task ",
                _emailService.EndTaskStatusEmailBody(taskUserDetails.FirstName, result, status, taskUserDetails.TaskId, scheduledTaskRunId));

            return $"Scheduled Task sent to '{taskUserDetails.Email}'";
        }

        /// <summary>
        /// Reads one task for the user with the same column mapping as GetTasks, so a column change
        /// affects both. Returns null when no row comes back.
        /// </summary>
        public async Task<ScheduledTaskInfo> GetTaskInfo(int taskId, int userId)
        {
            const string spName = "def.getSchuduledTaskInfo";
            var result = await _dbService.SqlApi().ExecuteReaderAsync(spName, (reader) => new ScheduledTaskInfo
            {
                TaskId = SqlHelper.GetValue(reader, "ScheduledTaskId", 0),
                AppContentId = SqlHelper.GetValue(reader, nameof(ScheduledTaskInfo.AppContentId), 0),
                AppName = SqlHelper.GetValue<string>(reader, "AppOwnerName") + "/" + SqlHelper.GetValue<string>(reader, "AppName"),
                Name = SqlHelper.GetValue<string>(reader, "Name"),
                JSPYFilePath = SqlHelper.GetValue<string>(reader, "JSPYFilePath"),
                FunctionName = SqlHelper.GetValue<string>(reader, nameof(ScheduledTaskInfo.FunctionName)),
                ScheduleTime = SqlHelper.GetValue<string>(reader, nameof(ScheduledTaskInfo.ScheduleTime)),
                ScheduleDays = SqlHelper.GetValue<string>(reader, nameof(ScheduledTaskInfo.ScheduleDays)),
                IsEnabled = SqlHelper.GetValue(reader, nameof(ScheduledTaskInfo.IsEnabled), false),
                NotifyOn = (NotifyOnTasks)SqlHelper.GetValue(reader, nameof(ScheduledTaskInfo.NotifyOn), 0),
            },
            new
            {
                @LoggedInUserId = userId,
                @taskId = taskId
            });

            return result.FirstOrDefault();
        }

        /// <summary>
        /// Holds one row from def.getTaskOwnerDetails: the owner's contact data, the task id, the
        /// run's Status (compared with 1 and -1 in ScheduledTaskEnd) and the owner's NotifyOn
        /// choice.
        /// </summary>
        public class TaskOwnerDetail
        {
            public int UserId { get; set; }
            public int TaskId { get; set; }
            public string UserName { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string Email { get; set; }
            public int Status { get; set; }
            public NotifyOnTasks NotifyOn { get; set; }
        }
    }
}
