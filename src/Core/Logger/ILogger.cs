/*
 * Logging contract with three severities plus exceptions; each call names its sender.
 */
using System;

namespace ImprovedSetup.Core.Logger
{
    public interface ILogger
    {
        void LogInformation(object sender, string message);
        void LogWarning(object sender, string message);
        void LogError(object sender, string message);
        void LogException(object sender, string message, Exception exception);
    }
}
