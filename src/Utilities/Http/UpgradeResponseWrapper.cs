/*
 * Holds a parsed upgrade response plus a flag for whether an institution id exists.
 */
using ImprovedSetup.Core.Common.Wrapper.DataRequest;

namespace ImprovedSetup.Utilities.Http
{
    public class UpgradeResponseWrapper
    {
        public JsonUpgradeResponse Response { get; set; }
        public bool InstitutionIdExists { get; set; }
    }
}
