/*
 * JSON shapes for the version check. The request sends the institution ID and the current
 * AppManager version under VersionRequestData.Parameters, with each level created up front so only
 * the leaves need setting. The answer sits under VersionData. On success it carries AppManager's
 * minimum and latest versions and the Link64 download link, and the server sends that link as an
 * absolute URL.
 */
using Newtonsoft.Json;

namespace ImprovedSetup.Core.Common.Wrapper.DataRequest
{
    public class JsonVersionRequest
    {
        public JsonVersionRequestData VersionRequestData { get; set; } = new JsonVersionRequestData();
    }

    public class JsonVersionRequestData
    {
        public JsonVersionRequestParameters Parameters { get; set; } = new JsonVersionRequestParameters();
    }

    public class JsonVersionRequestParameters
    {
        public string InstitutionId { get; set; }
        public JsonCurrentVersionInfo CurrentVersionInfo { get; set; } = new JsonCurrentVersionInfo();
    }

    public class JsonCurrentVersionInfo
    {
        public string AppManager { get; set; }
    }

    public class JsonUpgradeServerResponse
    {
        /// <summary>
        /// JsonUpgradeResponse's ResponseData is ignored by Newtonsoft.Json. This non-generic
        /// envelope can therefore read the Result of both answers, where ResponseData is a string
        /// on success and an object on failure.
        /// </summary>
        public JsonUpgradeResponse VersionData { get; set; }
    }

    public class JsonUpgradeServerResponse<T>
    {
        public JsonResponse<T> VersionData { get; set; }
    }

    /// <summary>
    /// ResponseData is not read from the JSON: HubHttpClient fills it after decrypting.
    /// </summary>
    public class JsonUpgradeResponse : JsonResponse
    {
        [JsonIgnore]
        public JsonUpgradeResponseData ResponseData { get; set; }
    }

    public class JsonUpgradeResponseData : JsonResponseData
    {
        public JsonUpgradeAppData AppManager { get; set; }
    }

    public class JsonUpgradeAppData
    {
        public string MinimumVersion { get; set; }
        public string LatestVersion { get; set; }
        public JsonUpgradeLinks Links { get; set; }
    }

    public class JsonUpgradeLinks
    {
        public string Link64 { get; set; }
    }
}
