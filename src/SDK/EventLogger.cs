/*
 * Formats each log line with a local timestamp to the millisecond, its severity and its source,
 * then writes it under one lock. WriteLine lines go to the console and debug lines do not; both go
 * to the log file whenever the environment turns debug logging on.
 */
using System;
using System.IO;

namespace Valvavan.SDK
{
    /// <summary>
    /// Writes each line to standard output, and with WriteDebugLog also to valvavan.log in
    /// DebugLogPath, where debug lines go as well.
    /// </summary>
    public class EventLogger : ILog
    {
        readonly IEnvironment environment;
        readonly object locker = new object();

        public EventLogger(IEnvironment environment)
        {
            this.environment = environment;
        }

        public void WriteLine(string source, string message, LogErrorSeverity severity = LogErrorSeverity.Information, string stackTrace = null)
        {
            // A stack trace, when given, follows the message on its own line.
            Write(source, stackTrace == null ? message : message + Environment.NewLine + stackTrace, severity, true);
        }

        public void WriteLine(string source, Exception ex, LogErrorSeverity severity = LogErrorSeverity.Error)
        {
            WriteLine(source, ex.Message, severity, ex.StackTrace);
        }

        public void WriteDebugLine(string source, Exception ex, LogErrorSeverity severity = LogErrorSeverity.Debug)
        {
            // Uses ex.ToString(), which also holds the exception type, inner exceptions and stack
            // trace, unlike WriteLine's message-plus-trace form.
            WriteDebugLine(source, ex.ToString(), severity);
        }

        public void WriteDebugLine(string source, string message, LogErrorSeverity severity = LogErrorSeverity.Debug)
        {
            Write(source, message, severity, false);
        }

        public void Shutdown()
        {
            lock (locker)
                Console.Out.Flush();
        }

        void Write(string source, string message, LogErrorSeverity severity, bool toConsole)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {severity} {source}: {message}";

            // The lock keeps lines from different threads whole and in order, both on the console
            // and in the file.
            lock (locker)
            {
                if (toConsole)
                    Console.WriteLine(line);

                if (environment.WriteDebugLog)
                {
                    // Creating the folder each time does nothing when it already exists, and it
                    // covers a folder removed while running.
                    Directory.CreateDirectory(environment.DebugLogPath);
                    File.AppendAllText(Path.Combine(environment.DebugLogPath, "valvavan.log"), line + Environment.NewLine);
                }
            }
        }
    }
}
