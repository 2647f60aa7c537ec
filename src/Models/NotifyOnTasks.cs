/*
 * Choices for when to notify about a task: fail, success, completion, never.
 */
namespace TorteVan.Worksheets.WebApi.Models
{
    public enum NotifyOnTasks
    {
        Fail,
        Success,
        Completion,
        Never
    }
}
