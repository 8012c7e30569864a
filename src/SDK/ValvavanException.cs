using System;

namespace Valvavan.SDK
{
    /// <summary>
    /// An error with its code; the message is the code's name, followed by the arguments (such as
    /// a device or account name) when there are any.
    /// </summary>
    public class ValvavanException : Exception
    {
        public ValvavanErrorCode ErrorCode { get; }

        public ValvavanException(ValvavanErrorCode code, params object[] args)
            : base(args.Length == 0 ? code.ToString() : $"{code}: {string.Join(", ", args)}")
        {
            ErrorCode = code;
        }
    }
}
