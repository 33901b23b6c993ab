/*
 * Appends timestamped lines to tdp_debug.log in the application base directory, but only while
 * IsEnabled is true, which it is not by default. A static lock serialises concurrent writers, and
 * any I/O failure is swallowed, so Log never throws.
 */
using System;
using System.IO;

namespace CoreService.Helpers
{
    public static class TdpDebugLogger
    {
        public static bool IsEnabled { get; set; } = false;
        private static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tdp_debug.log");
        private static readonly object _lock = new object();

        public static void Log(string message)
        {
            if (!IsEnabled) return;

            try
            {
                lock (_lock)
                {
                    string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    string logEntry = $"{timestamp} | {message}{Environment.NewLine}";
                    File.AppendAllText(LogPath, logEntry);
                }
            }
            catch
            {
                // Ignore logging errors to prevent crashing the main app
            }
        }
    }
}
