/*
 * Severity levels the file logger writes in brackets on each line.
 */
namespace ImprovedSetup.Core.CommonTypes.Logger
{
    public enum LogLevelType
    {
        Information,
        Warning,
        Error
    }
}
