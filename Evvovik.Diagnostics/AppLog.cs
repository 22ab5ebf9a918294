using System;
using System.Diagnostics;

namespace Evvovik.Diagnostics
{
    /// <summary>
    /// Severity of an application log entry.
    /// </summary>
    public enum AppLogEntryType
    {
        Trace,
        Debug,
        Info,
        Information,
        Warning,
        Error,
        Fatal
    }

    /// <summary>
    /// A logger bound to one type; every entry names its sender.
    /// </summary>
    public interface IAppLog
    {
        void WriteEntry(object sender, AppLogEntryType entryType, string message);
        void WriteEntry(object sender, AppLogEntryType entryType, string message, Exception exception);
    }

    /// <summary>
    /// Hands out the loggers; each writes its entries to System.Diagnostics.Trace.
    /// </summary>
    public static class AppLogManager
    {
        public static IAppLog GetLogger(Type type)
        {
            return new TraceAppLog(type);
        }

        private class TraceAppLog : IAppLog
        {
            private readonly Type m_Type;

            public TraceAppLog(Type type)
            {
                m_Type = type;
            }

            public void WriteEntry(object sender, AppLogEntryType entryType, string message)
            {
                WriteEntry(sender, entryType, message, null);
            }

            public void WriteEntry(object sender, AppLogEntryType entryType, string message, Exception exception)
            {
                // One line per entry: type, logger, sender, text and, when given, the exception.
                string line = string.Format("{0} [{1}] {2}: {3}", entryType, m_Type == null ? "" : m_Type.FullName,
                    sender == null ? "-" : sender.ToString(), message);
                if (exception != null)
                    line += Environment.NewLine + exception;
                Trace.WriteLine(line);
            }
        }
    }
}
