/*
 * Holds the state one setup run shares. Per instance it keeps the command-line arguments given at
 * construction, the setup and connectivity state, and the upgrade response. As statics it keeps
 * version, URL, file-name and institution values that every instance sees. Dispose clears only the
 * upgrade response.
 */
using ImprovedSetup.Core.Common;
using ImprovedSetup.Core.Common.Wrapper.DataRequest;
using System;

namespace ImprovedSetup.Core.Session
{
    public class Session : IDisposable
    {
        #region CONSTRUCTORS

        public Session(string[] Args)
        {
            CommandLineArguments = Args;
        }
        #endregion

        #region PROPERTIES
        public string[] CommandLineArguments { get; private set; }

        public Common.CommonTypes.SetupState.SetupState SetupState { get; set; }
        public Common.CommonTypes.ConnectivityErrorType.ConnectivityErrorType ConnectivityErrorType { get; set; }

        /// <summary>
        /// These are static, so they are not tied to any Session instance and Dispose leaves them
        /// unchanged.
        /// </summary>
        public static string LatestVersion { get; set; }
        public static string CurrentInstalledVersion { get; set; }
        public static string NewInstalledVersion { get; set; }
        public static string NewBaseURL { get; set; }
        public static string ThisFileName { get;  set; }
        public static string JallaTiaMSIDownloadUrl {  get; set; }
        public static string JallaTiaDownloadedFileName { get; set; }
        public static string InstallerFilePath { get; set; }
        public static string InstitutionID { get; set; }
        
        public JsonUpgradeResponse UpgradeResponse {  get; set; }

        #endregion

        #region DISPOSE

        public void Dispose()
        {
            UpgradeResponse = null;
        }

        #endregion
    }
}
