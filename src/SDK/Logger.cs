/*
 * Base class that tags log output with a fixed name and forwards it to an optional ILog. When no
 * log is set, nothing is written.
 */
using System;
using System.Diagnostics;
using Valvavan.Infrastructure;

namespace Valvavan.SDK
{
    public class Logger
    {
        protected readonly ILog log;
        private readonly string name;

        public Logger(string name, ILog log)
        {
            this.name = name;
            this.log = log;
        }

        public void WriteLine(string message, LogErrorSeverity severity = LogErrorSeverity.Information)
        {
            // If the log throws, only the message text goes to the console, without the name or
            // severity.
            try
            {
                log?.WriteLine(name, message, severity);
            }
            catch
            {
                Console.WriteLine(message);
            }
        }

        public void WriteLine(Exception ex, LogErrorSeverity severity = LogErrorSeverity.Error)
        {
            try
            {
                log?.WriteLine(name, ex, severity);
            }
            catch
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Calls to these methods are removed outside DEBUG builds. Unlike WriteLine, they do not
        /// catch errors thrown by the log.
        /// </summary>
        [Conditional("DEBUG")]
        public void WriteDebugLine(string message, LogErrorSeverity severity = LogErrorSeverity.Debug)
        {
            log?.WriteDebugLine(name, message, severity);
        }

        [Conditional("DEBUG")]
        public void WriteDebugLine(Exception ex, LogErrorSeverity severity = LogErrorSeverity.Debug)
        {
            // Exceptions are passed on as their flattened message text.
            log?.WriteDebugLine(name, ex.FlattenMessage(), severity);
        }
    }
}
