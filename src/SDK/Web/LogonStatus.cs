/*
 * Result of a logon attempt: a success flag plus an error code and message, settable only within
 * this assembly.
 */
using Valvavan.Infrastructure;

#pragma warning disable CS1591

namespace Valvavan.SDK.Web
{
    public class LogonStatus
    {
        public ValvavanErrorCode ErrorCode { get; internal set; }
        public string ErrorMessage { get; internal set; }
        public bool IsSuccess { get; internal set; }
    }
}
