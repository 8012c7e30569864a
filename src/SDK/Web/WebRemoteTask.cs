/*
 * Describes a remote operation on one device's account, and its identity rests on TaskId alone.
 */
using Valvavan.Infrastructure;

#pragma warning disable CS1591

namespace Valvavan.SDK.Web
{
    public class WebRemoteTask
    {
        public int TaskId { get; set; }
        public string DeviceSerialNo { get; set; }
        public char Operation { get; set; }
        public string AccountName { get; set; }
        public string AccountApps { get; set; }
        public string AccountUrls { get; set; }
        public string AccountPassword { get; set; }
        public string AccountOtpSecret { get; set; }
        public string AccountLogin { get; set; }

        /// <summary>
        /// Only TaskId is compared, so two tasks with the same id but different account fields
        /// count as equal, for example in a HashSet or a Contains check.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            WebRemoteTask objAsWebRemoteTask = obj as WebRemoteTask;
            if (objAsWebRemoteTask == null) return false;
            else return objAsWebRemoteTask.TaskId == TaskId;
        }

        /// <summary>
        /// Typed overload with the same rule, which avoids the cast.
        /// </summary>
        public bool Equals(WebRemoteTask other)
        {
            if (other == null) return false;
            return (other.TaskId == TaskId);
        }

        /// <summary>
        /// The hash is the id itself, which stays consistent with both Equals methods.
        /// </summary>
        public override int GetHashCode()
        {
            return TaskId;
        }
    }
}
