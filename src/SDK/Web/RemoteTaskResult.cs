/*
 * Outcome of one remote task. The id is fixed at construction, and Status starts as 'O'.
 */
#pragma warning disable CS1591

namespace Valvavan.SDK.Web
{
    public class RemoteTaskResult
    {
        public int TaskId { get; private set; }
        public char Status { get; set; }
        public string Message { get; set; }

        public RemoteTaskResult(int taskId)
        {
            TaskId = taskId;
            Status = 'O';
        }
    }
}
