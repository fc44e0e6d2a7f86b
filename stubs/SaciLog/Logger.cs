// Small working replacement of the SaciLog logging library that ScriptApplier imports: only the
// members the library calls. Each entry is written as one line (severity, title, message) to
// standard error.
using System;
using System.Collections.Generic;

namespace SaciLog
{
    public enum TraceEventType
    {
        Critical = 1,
        Error = 2
    }

    public class LogEntry
    {
        public LogEntry(string message, string category, int priority, int eventId, TraceEventType severity, string title, IDictionary<string, object> properties = null)
        {
            Message = message;
            Severity = severity;
            Title = title;
        }

        public string Message { get; }
        public TraceEventType Severity { get; }
        public string Title { get; }
    }

    public static class Logger
    {
        public static void Write(LogEntry entry)
        {
            Console.Error.WriteLine("{0} {1}: {2}", entry.Severity, entry.Title, entry.Message);
        }
    }
}
