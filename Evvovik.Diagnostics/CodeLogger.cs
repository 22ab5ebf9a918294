using System.Diagnostics;

namespace Evvovik.Diagnostics
{
    /// <summary>
    /// Severity of a code logger entry.
    /// </summary>
    public enum CodeLoggerEntryType
    {
        Warning
    }

    /// <summary>
    /// Writes one entry (type, sender and text) to System.Diagnostics.Trace.
    /// </summary>
    public static class CodeLogger
    {
        public static void Log(object sender, CodeLoggerEntryType entryType, string message)
        {
            Trace.WriteLine(string.Format("{0} [{1}]: {2}", entryType, sender == null ? "-" : sender.GetType().FullName, message));
        }
    }
}
