using System;
using System.Diagnostics;
using System.IO;

namespace SetupHelper
{
    // Appends the helpers' entries to SetupHelper.log in the temp folder
    public class Log
    {
        public static string LogFile = Path.Combine(Path.GetTempPath(), "SetupHelper.log");

        public static void LogEntry(string message)
        {
            LogEntry(message, EventLogEntryType.Information);
        }

        public static void LogEntry(string message, EventLogEntryType type)
        {
            try
            {
                File.AppendAllText(LogFile, String.Format("{0:yyyy-MM-dd HH:mm:ss} {1}: {2}{3}", DateTime.Now, type, message, Environment.NewLine));
            }
            catch { }
        }
    }
}
