/*
 * Names of the registry key path and the value names read from it, shared so every reader uses the
 * same strings.
 */
namespace ImprovedSetup.RegistryAccess
{
    public class RegistryConstants
    {
        /// <summary>
        /// Path relative to a hive; the escaped backslash is a single separator.
        /// </summary>
        public static string ElmerixRegistryRoot => "Software\\Elmerix";
        public static string InstallDir => "InstallDir";
        public static string MessageFormat => "MessageFormat";
        public static string Version => "Version";
        public static string ExternalUpdaterVersion => "ExternalUpdaterVersion";
        public static string DisableUpdateChecks => "DisableUpdateChecks";
        public static string IgnoreCertificateErrors => "IgnoreCertificateErrors";
    }
}
