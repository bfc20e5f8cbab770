namespace ImprovedSetup.Core.Common.Wrapper.DataRequest
{
    /// <summary>
    /// The shapes that the central API's and the hub's messages share. An answer's ResponseData is
    /// a base64 AesCrypto string on success and an object with Code and Message on failure, so the
    /// non-generic JsonResponse reads the Result alone.
    /// </summary>
    public class JsonRequest<T> where T : new()
    {
        public T RequestData { get; set; } = new T();
    }

    public class JsonResponse
    {
        public string Result { get; set; }
    }

    public class JsonResponse<T> : JsonResponse
    {
        public T ResponseData { get; set; }
    }

    public class JsonResponseData
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }
}
