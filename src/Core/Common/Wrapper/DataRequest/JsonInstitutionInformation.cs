/*
 * JSON shapes for looking up an institution by its ID. The request builds
 * InstitutionRequest.RequestData up front, so a caller only sets the ID. The generic response lets
 * one envelope hold either an encrypted string or a failure object. Decrypted success data carries
 * the institution's URL, and Failure is the Result text of a failed answer.
 */
namespace ImprovedSetup.Core.Common.Wrapper.DataRequest
{
    public class JsonInstitutionInformationRequest
    {
        public JsonRequest<JsonInstitutionInformationRequestData> InstitutionRequest { get; set; } = new JsonRequest<JsonInstitutionInformationRequestData>();
    }

    public class JsonInstitutionInformationRequestData
    {
        public string InstitutionId { get; set; }
    }

    public class JsonInstitutionInformationResponse
    {
        public JsonResponse InstitutionResponse { get; set; }
    }

    public class JsonInstitutionInformationResponse<T>
    {
        public JsonResponse<T> InstitutionResponse { get; set; }
    }

    public class JsonInstitutionInformationResponseData : JsonResponseData
    {
        public string JallaTiaUrl { get; set; }
    }

    public static class JsonInstitutionInformationResponseConstants
    {
        public const string Failure = "failure";
    }
}
