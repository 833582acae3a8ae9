/*
 * Sends log entries to standard error through one shared instance. The exception overload logs the
 * exception's full text as an Error, and WriteDebugLog writes exactly as WriteToLog does.
 */
using System;

namespace MelviRix.Log
{
    public enum EventLogEntryType
    {
        Error,
        Warning,
        Information,
    }

    /// <summary>
    /// Writes one line per entry (time, type, message) to standard error.
    /// </summary>
    public class LogWriter
    {
        public static LogWriter Instance { get; } = new LogWriter();

        public void WriteToLog(EventLogEntryType type, string message)
        {
            // The time is local, to the millisecond.
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, type, message);
        }

        public void WriteToLog(Exception e)
        {
            WriteToLog(EventLogEntryType.Error, e.ToString());
        }

        public void WriteDebugLog(EventLogEntryType type, string message)
        {
            WriteToLog(type, message);
        }
    }
}
