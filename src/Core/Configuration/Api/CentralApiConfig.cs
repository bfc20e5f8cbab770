/*
 * The getter re-reads the settings on every access, so changing CentralApiUrl takes effect at
 * once.
 */
namespace ImprovedSetup.Core.Configuration.Api
{
    public static class CentralApiConfig
    {
        public static string CentralApiUrl => Properties.Settings.Default.CentralApiUrl;
    }
}
