/*
 * JSON shapes for asking which thumbprint belongs to a file's MD5 hash. As with the institution
 * lookup, the request path is built up front, and the generic response holds either an encrypted
 * string or a failure object.
 */
namespace ImprovedSetup.Core.Common.Wrapper.DataRequest
{
    public class JsonThumbprintRequest
    {
        public JsonRequest<JsonThumbprintRequestData> ThumbprintRequest { get; set; } = new JsonRequest<JsonThumbprintRequestData>();
    }

    public class JsonThumbprintRequestData
    {
        public string Md5Hash { get; set; }
    }

    public class JsonThumbprintResponse
    {
        public JsonResponse ThumbprintResponse { get; set; }
    }

    public class JsonThumbprintResponse<T>
    {
        public JsonResponse<T> ThumbprintResponse { get; set; }
    }

    public class JsonThumbprintResponseData : JsonResponseData
    {
        public string Thumbprint { get; set; }
    }
}
