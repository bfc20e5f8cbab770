/*
 * Builds a file logger that appends to ImprovedSetup.log in the process's temp folder.
 */
using System.IO;

namespace ImprovedSetup.Core.Logger.WindowsLogger
{
    public static class LoggerFactory
    {
        private const string LogFileName = "ImprovedSetup.log";

        public static ILogger Create()
        {
            return new FileLogger(Path.Combine(Path.GetTempPath(), LogFileName));
        }
    }
}
