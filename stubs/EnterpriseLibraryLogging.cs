// Stand-in for Enterprise Library Logging, which no registry here serves: only the members that
// QuaroDex calls. Each entry is handed to System.Diagnostics tracing as one line with its time,
// severity and message; the trace listeners that App.config names write it out.
using System;
using System.Diagnostics;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public class LogEntry
    {
        public string Message { get; set; }

        public TraceEventType Severity { get; set; } = TraceEventType.Information;
    }

    public class LogWriter
    {
        public void Write(LogEntry entry)
        {
            Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {entry.Severity} {entry.Message}");
        }
    }

    public class LogWriterFactory
    {
        public LogWriter Create()
        {
            return new LogWriter();
        }
    }

    public static class Logger
    {
        private static LogWriter writer;

        public static void SetLogWriter(LogWriter logWriter, bool throwIfSet)
        {
            if (throwIfSet && writer != null)
                throw new InvalidOperationException("The log writer is already set.");
            writer = logWriter;
        }

        public static void Write(string message)
        {
            Write(new LogEntry { Message = message });
        }

        public static void Write(LogEntry entry)
        {
            writer.Write(entry);
        }
    }
}
