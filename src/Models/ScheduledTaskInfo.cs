/*
 * Scheduled task shapes: the stored task, the save request, and a run in summary and detailed
 * forms.
 */
using System.Text.Json.Serialization;
using SqlParameter = TorteVan.SqlData.Models.SqlParameterAttribute;
using System;
using System.Data;

namespace TorteVan.Worksheets.WebApi.Models
{
    public class ScheduledTaskInfo
    {
        public int TaskId { get; set; }
        public string Name { get; set; }
        public string AppName { get; set; }
        public int AppContentId { get; set; }
        
        /// <summary>
        /// Fixes the JSON name of JSPYFilePath to "jspyFilePath", whatever naming policy the
        /// serializer uses.
        /// </summary>
        [JsonPropertyName("jspyFilePath")]

        public string JSPYFilePath { get; set; }
        public string FunctionName { get; set; }
        public string ScheduleTime { get; set; }
        public string ScheduleDays { get; set; }
        public bool IsEnabled { get; set; }
        public NotifyOnTasks NotifyOn { get; set; }
    }

    /// <summary>
    /// Save request. It refers to the app content by id instead of by app name and file path.
    /// </summary>
    public class SaveSchedulledTaskDto
    {
        /// <summary>
        /// Marked as an input-output parameter, so a TaskId can be sent in and read back after the
        /// call.
        /// </summary>
        [SqlParameter(Direction = ParameterDirection.InputOutput)]
        public int? TaskId { get; set; }
        public string Name { get; set; }
        public int AppContentId { get; set; }
        public string FunctionName { get; set; }
        public string ScheduleTime { get; set; }
        public string ScheduleDays { get; set; }
        public bool IsEnabled { get; set; }
        public NotifyOnTasks NotifyOn { get; set; }
    }

    public class ScheduledTaskRunLink
    {
        public int ScheduledTaskRunId { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public int Status { get; set; }

        public string Result { get; set; }

        public string Agent { get; set; }
    }

    /// <summary>
    /// Adds the run's log text to the summary fields of ScheduledTaskRunLink.
    /// </summary>
    public class ScheduledTaskRun : ScheduledTaskRunLink
    {
        public string Log { get; set; }
    }
}
