using ImprovedSetup.Core.CommonTypes.Logger;
using System;
using System.IO;

namespace ImprovedSetup.Core.Logger.WindowsLogger
{
    /// <summary>
    /// Appends one line an entry to the log file: time, level, the sender's type name and the
    /// message, followed by the exception in full where there is one. The setup logs from the GUI
    /// thread and from its tasks, so every write holds the same lock.
    /// </summary>
    public class FileLogger : ILogger
    {
        private readonly object writeLock = new object();
        private readonly string logFilePath;

        public FileLogger(string logFilePath)
        {
            this.logFilePath = logFilePath;
        }

        public void LogInformation(object sender, string message)
        {
            Write(LogLevelType.Information, sender, message);
        }

        public void LogWarning(object sender, string message)
        {
            Write(LogLevelType.Warning, sender, message);
        }

        public void LogError(object sender, string message)
        {
            Write(LogLevelType.Error, sender, message);
        }

        public void LogException(object sender, string message, Exception exception)
        {
            Write(LogLevelType.Error, sender, message + exception);
        }

        private void Write(LogLevelType level, object sender, string message)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {sender?.GetType().Name}: {message}{Environment.NewLine}";
            lock (writeLock)
            {
                File.AppendAllText(logFilePath, line);
            }
        }
    }
}
