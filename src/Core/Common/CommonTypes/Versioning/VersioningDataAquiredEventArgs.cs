/*
 * Event data for a finished version check: the upgrade answer, an outcome of success, failure or
 * failure to ignore, and a flag to skip the launcher installer.
 */
using ImprovedSetup.Core.Common.Wrapper.DataRequest;
using System;

namespace ImprovedSetup.Core.Common.CommonTypes.Versioning
{
    public enum VersioningDataAquiredStatus
    {
        Success,
        IgnoreFailure,
        Failure
    }

    public class VersioningDataAquiredEventArgs : EventArgs
    {
        public JsonUpgradeResponse VersioningData { get; set; }
        public VersioningDataAquiredStatus Status { get; set; }
        public bool skipLauncherInstaller { get; set; }
    }
}
