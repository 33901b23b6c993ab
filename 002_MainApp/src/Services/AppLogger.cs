using System;
using System.IO;
using System.Text;

namespace MainApp.Services
{
    /// <summary>
    /// Process-wide log: a capped in-memory copy for the UI plus an append-only file in the current
    /// working directory.
    /// </summary>
    public static class AppLogger
    {
        private static readonly StringBuilder _logBuffer = new StringBuilder();
        private static readonly object _lock = new object();
        
        // Event to notify UI of new logs
        public static event Action<string>? OnLog;

        public static void Log(string message)
        {
            try
            {
                string logEntry = $"[{DateTime.Now:HH:mm:ss}] {message}";
                
                lock (_lock)
                {
                    _logBuffer.AppendLine(logEntry);
                    
                    // Keep buffer size manageable (last 50KB)
                    if (_logBuffer.Length > 50000)
                    {
                        // Drops the oldest 10,000 characters once the buffer passes 50,000, e.g.
                        // 50,040 becomes 40,040. The cut can land in the middle of a line.
                        _logBuffer.Remove(0, 10000);
                    }
                }
                
                // Raised outside the lock on the logging thread. A handler exception is swallowed
                // and also skips the file write.
                OnLog?.Invoke(logEntry);
                
                // Also write to a physical file for crash recovery
                File.AppendAllText("debug_log.txt", logEntry + Environment.NewLine);
            }
            catch { }
        }

        public static string GetLogs()
        {
            lock (_lock)
            {
                return _logBuffer.ToString();
            }
        }
    }
}
