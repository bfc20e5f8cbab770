/*
 * Talks to the central API and to an institution-specific server. Each JSON request is
 * AES-encrypted and Base64-encoded before it is posted, and encrypted response data is unwrapped
 * the same way. GetVersioningData first asks the central API for the institution's base URL, then
 * sends the versioning request to that URL. RetrieveThumbprintForFile asks the central API for a
 * signing thumbprint by MD5 hash, while RetrieveThumbprintFromCDN fetches it as plain text stored
 * next to the download URL. SendRequestToHub is the shared transport, and failures surface as
 * null, with several paths also recording a ConnectivityErrorType on the session.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using ImprovedSetup.Core.Common.Crypto;
using ImprovedSetup.Core.Common.Wrapper.DataRequest;
using ImprovedSetup.Core.Configuration.Api;
using ImprovedSetup.Core.Configuration.Product;
using ImprovedSetup.Core.Logger;
using ImprovedSetup.Core.Session;
using ImprovedSetup.RegistryAccess;
using ImprovedSetup.Utilities.Json;
using System.Text;

namespace ImprovedSetup.Utilities.Http
{
    public class HubHttpClient
    {
        #region Constants

        /// <summary>
        /// Name of the single form field under which the encrypted request is posted.
        /// </summary>
        private const string Message = "message";
        /// <summary>
        /// Versioning result meaning success. Any other non-empty result is treated as a server
        /// failure.
        /// </summary>
        private const string ResponseSuccess = "success";

        private const string InstitutionInformationLocation = @"institutions/get-details";
        private const string VersionInformationLocation = @"api/client/get-version-info";
        /// <summary>
        /// The leading slash is harmless because CombineUrlParts trims it before joining.
        /// </summary>
        private const string THUMBPRINT_ENDPOINT = "/clients/get-fingerprint";

        #endregion

        //- CONSTRUCTORS -//
        public HubHttpClient(ILogger logger, Core.Session.Session session)
        {
            Logger = logger;
            Session = session;
        }

        //- PUBLIC METHODS -//

        public async Task<UpgradeResponseWrapper> GetVersioningData()
        {
            // InstitutionIdExists starts true and is set false only when no institution ID is
            // known. This lets callers tell that case apart from a null return, which means the
            // lookup or the request failed.
            var response = new UpgradeResponseWrapper();
            response.InstitutionIdExists = true;
            response.Response = null;

            // Get Central API Url
            var centralVersioningApiUrl = CentralApiConfig.CentralApiUrl;
            
            // Get Institution ID
            var institutionId = Session.InstitutionID;
            // The institution ID comes from the static Session value; an empty ID stops here
            // before any network call.
            if (string.IsNullOrEmpty(institutionId))
            {
                Logger.LogWarning(this, "No Institution ID found in the filename");
                Logger.LogWarning(this, "Unable to retrieve versioning data to check third-party client requirements as no institution ID was found in the filename");
                response.InstitutionIdExists = false;
                return response;
            }

           
            // Get Base URL
            JsonUpgradeResponse rawUpgradeResponse = null;
            // The base URL lookup must succeed first, because its result is the host for the
            // versioning request. An empty string from the server, which happens for an unknown
            // institution, is rejected here like null.
            var baseUrl = await RetrieveBaseUrlFromCentralApi(centralVersioningApiUrl, institutionId);
            if (string.IsNullOrEmpty(baseUrl))
            {
                Logger.LogError(this, "Failed to retrieve base url from central api.");
                return null;
            }

            Logger.LogInformation(this, $"New base url value is: {baseUrl}");
            
            // Since we have a valid baseURL from central api, let's try to send the versioning request again
            rawUpgradeResponse = await SendVersioningRequest(institutionId, baseUrl);
            
            // Check if request successful
            if (rawUpgradeResponse == null)
            {
                Logger.LogError(this, "Failed to get versioning data from the Hub after the base url is refreshed.");
                Logger.LogWarning(this, $"Unable to retrieve versioning data from URL:{baseUrl} with institution ID:{institutionId} - Response was: {response.Response?.ToString()}");
                return null;
            }

            Logger.LogInformation(this, "Versioning request was successful after base url refresh.");
            // On success the wrapper carries the decrypted versioning data, and
            // InstitutionIdExists stays true.
            response.Response = rawUpgradeResponse;
            return response;
        }

        /// <summary>
        /// Fetch the authenticode signing thumbprint from the download location
        /// </summary>
        /// <param name="md5Hash"></param>
        /// <returns></returns>
        public async Task<string> RetrieveThumbprintFromCDN(string md5Hash)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // The URL is the MSI download URL with the hash and a fixed suffix appended.
                    // For example, a URL ending in setup.msi with hash ab12 gives one ending in
                    // setup.msi.ab12.fingerprint-sha1.
                    string url = Session.JallaTiaMSIDownloadUrl + "." + md5Hash + ".fingerprint-sha1";
                    Logger.LogInformation(this, "Trying to fetch thumbprint from: " + url);
                    client.DefaultRequestHeaders.UserAgent.TryParseAdd(ProductInformation.GetHttpHeaderUserAgentContent());
                    var response = await client.GetAsync(url);
                    // A non-success status throws here and, like any other exception in this
                    // method, ends in the catch that returns null.
                    response.EnsureSuccessStatusCode();
                    using (var streamReader = new System.IO.StreamReader(await response.Content.ReadAsStreamAsync()))
                    {
                        // Whitespace around the body, such as a trailing newline, is removed
                        // before the thumbprint is returned.
                        string thumbprint = streamReader.ReadToEnd().Trim();
                        Logger.LogInformation(this, "Successfully fetched thumbprint: " + thumbprint);
                        return thumbprint;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(this, "Exception occured while fetching thumbprint. ", ex);
                return null;
            }
        }
        /// <summary>
        /// Fetch the authenticode signing thumbprint from the central API
        /// </summary>
        /// <param name="md5Hash"></param>
        /// <returns></returns>
        public async Task<string> RetrieveThumbprintForFile(string md5Hash)
        {
            // Get Central API Url
            var centralVersioningApiUrl = CentralApiConfig.CentralApiUrl;

            Logger.LogInformation(this, "Sending thumbprint request to central api.");

            // Joined with exactly one slash between the central API URL and the endpoint path.
            var url = CombineUrlParts(centralVersioningApiUrl, THUMBPRINT_ENDPOINT);
            string thumbprint = null;

            //- Setup Thumbprint Request
            var toSendToServer = new JsonThumbprintRequest();
            toSendToServer.ThumbprintRequest.RequestData.Md5Hash = md5Hash;

            //- Send thumbprint Request
            ResponseWrapperClass<JsonThumbprintResponse> thumbprintInformation = null;
            try
            {
                // Any exception that escapes the transport is logged here and then leads to the
                // null return below.
                thumbprintInformation = await SendRequestToHub<JsonThumbprintResponse>(toSendToServer, url);
            }
            catch (Exception exception)
            {
                Logger.LogException(this, "Exception occurred while trying to send request to hub: ", exception);
            }
            if (thumbprintInformation == null || thumbprintInformation.Response == null)
            {
                Logger.LogError(this, "Failed to parse server thumbprint response.");
                return null;
            }

            //- Check thumbprintInformation.Result
            var result = thumbprintInformation.Response.ThumbprintResponse.Result;
            // An empty result or the failure constant means ResponseData holds an error object
            // with Code and Message, so the raw text is deserialized again in that shape. On
            // success the same field holds an encrypted string instead.
            if (String.IsNullOrEmpty(result) || result.Equals(JsonInstitutionInformationResponseConstants.Failure))
            {
                var errorResponse = JsonSerializer.DeserializeResponse<JsonThumbprintResponse<JsonThumbprintResponseData>>
                    (UTF8Encoding.UTF8.GetBytes(thumbprintInformation.RawResponse));
                Logger.LogError(this, "Server returned failure message. Code: " + errorResponse.ThumbprintResponse.ResponseData.Code +
                               " message: " + errorResponse.ThumbprintResponse.ResponseData.Message);
                return null;
            }

            // Get Decrypted data from response            
            var encryptedThumbprintInformation = UTF8Encoding.UTF8.GetBytes(thumbprintInformation.RawResponse);
            // Second pass over the raw JSON: ResponseData is read as a Base64 string,
            // AES-decrypted, and the plaintext is parsed as JsonThumbprintResponseData.
            var encryptedThumbprintData = JsonSerializer.DeserializeResponse<JsonThumbprintResponse<string>>
                    (encryptedThumbprintInformation).ThumbprintResponse.ResponseData;
            var decryptedThumbprintInformation = AesCrypto.AesDecrypt(Convert.FromBase64String(encryptedThumbprintData), UTF8Encoding.UTF8.GetBytes("AES_KEY_PLACEHOLDER"));
            Logger.LogInformation(this, "Decrypted success response data is: " + UTF8Encoding.UTF8.GetString(decryptedThumbprintInformation));
            
            thumbprint = JsonSerializer.DeserializeResponse<JsonThumbprintResponseData>(decryptedThumbprintInformation).Thumbprint;
            Logger.LogInformation(this, "Thumbprint accured from the server.");

            // Check if thumbprint has successfully been send from the server
            if (string.IsNullOrEmpty(thumbprint))
            {
                Logger.LogError(this, "Failed to get thumbprint from central api.");
                return null;
            }

            return thumbprint;
        }

        #region PRIVATE METHODS

        /// <summary>
        /// Serializes the request to JSON bytes, logs them as text, then AES-encrypts and
        /// Base64-encodes them. This is the reverse of the decryption steps applied to response
        /// data.
        /// </summary>
        private string PrepareMessageForSending(object message)
        {
            // Serialize json string
            var rawMessageData= JsonSerializer.Serialize(message);
            Logger.LogInformation(this, "Sending request: " + UTF8Encoding.UTF8.GetString(rawMessageData));
            // Encrypt json string with AES and encode to base64
            return Convert.ToBase64String(AesCrypto.AesEncrypt(rawMessageData, UTF8Encoding.UTF8.GetBytes("AES_KEY_PLACEHOLDER")));
        }

        /// <summary>
        /// Posts the encrypted message as the only form field and returns null on a non-success
        /// status, an empty body, or a body that does not deserialize as T. RawResponse keeps the
        /// exact text, so callers can deserialize it again with a different type for ResponseData.
        /// </summary>
        private async Task<ResponseWrapperClass<T>> SendRequestToHub<T>(object request, string url) where T : class
        { 
            using (var client = new HttpClient())
            {
                Logger.LogInformation(this, "Sending request to Hub : " + url);

                // Fill request form
                var contentPair = new FormUrlEncodedContent(new Dictionary<string, string>()
                {
                    {Message, PrepareMessageForSending(request)}
                });

                HttpResponseMessage response = new HttpResponseMessage();

                client.DefaultRequestHeaders.UserAgent.TryParseAdd(ProductInformation.GetHttpHeaderUserAgentContent());
                
                try
                {
                    //- Post request                    
                    response = await client.PostAsync(url, contentPair);
                }
                catch (Exception ex)
                {
                    Logger.LogException(this, "Exception caught while trying to post message to server: ", ex);
                    // A post that throws marks the session NoConnection before the status check
                    // runs.
                    Session.ConnectivityErrorType = Core.Common.CommonTypes.ConnectivityErrorType.ConnectivityErrorType.NoConnection;
                }
                // Check response code
                if (!response.IsSuccessStatusCode)
                {
                    Logger.LogError(this, "Failed to get server response. Server returned code: " + response.StatusCode);
                    return null;
                }

                var responseString = await response.Content.ReadAsStringAsync();
                Logger.LogInformation(this, "Server response to request is : " + responseString);

                // Check response content
                if (string.IsNullOrEmpty(responseString))
                {
                    Logger.LogError(this, "Server returned empty response.");
                    return null;
                }

                // A deserialization exception is only logged, leaving the value null so that the
                // check below returns null.
                T deserializedResponse = default(T);
                try
                {
                    deserializedResponse = JsonSerializer.DeserializeResponse<T>(UTF8Encoding.UTF8.GetBytes(responseString));
                }
                catch (Exception ex)
                {
                    Logger.LogException(this, "Exception caught while trying to deserialize response: ", ex);
                }


                if (deserializedResponse == null)
                {
                    Logger.LogError(this, "Failed to parse server response.");
                    return null;
                }

                Logger.LogInformation(this, "Response from the Hub received.");

                var result = new ResponseWrapperClass<T>(); 
                    result.RawResponse = responseString;
                    result.Response = deserializedResponse;

                return result;
            }
        }

        /// <summary>
        /// Each early return sets ConnectivityErrorType to NoConnection. A successful response
        /// whose URL is an empty string sets InvalidInstituitonId instead and returns that empty
        /// string.
        /// </summary>
        private async Task<string> RetrieveBaseUrlFromCentralApi(string centralVersioningApiUrl, string institutionId)
        {
            Logger.LogInformation(this, "Sending base url request to central api.");

            var url = CombineUrlParts(centralVersioningApiUrl, InstitutionInformationLocation);
            string baseUrl = null;

            //- Setup Institution Information Request
            var toSendToServer = new JsonInstitutionInformationRequest();
            toSendToServer.InstitutionRequest.RequestData.InstitutionId = institutionId;

            //- Send Institution Information Request
            ResponseWrapperClass<JsonInstitutionInformationResponse> institutionInformation = null;
            try
            {
                institutionInformation = await SendRequestToHub<JsonInstitutionInformationResponse>(toSendToServer, url);
            }
            catch (Exception exception)
            {
                Logger.LogException(this, "An exception occured while trying to send request to hub: ", exception);
                Session.ConnectivityErrorType = Core.Common.CommonTypes.ConnectivityErrorType.ConnectivityErrorType.NoConnection;
            }
            if (institutionInformation == null || institutionInformation.Response == null)
            {
                Logger.LogError(this, "Failed to parse server base url response.");
                Session.ConnectivityErrorType = Core.Common.CommonTypes.ConnectivityErrorType.ConnectivityErrorType.NoConnection;
                return null;
            }

            //- Check institutionInformation.Result
            var result = institutionInformation.Response.InstitutionResponse.Result;
            // Same result convention as the thumbprint request: empty or failure means
            // ResponseData is an error object, and success means it is an encrypted string.
            if (String.IsNullOrEmpty(result) || result.Equals(JsonInstitutionInformationResponseConstants.Failure))
            {
                var errorResponse = JsonSerializer.DeserializeResponse<JsonInstitutionInformationResponse<JsonInstitutionInformationResponseData>>
                    (UTF8Encoding.UTF8.GetBytes(institutionInformation.RawResponse));
                Logger.LogError(this, "Server returned failure message. Code: " + errorResponse.InstitutionResponse.ResponseData.Code +
                               " message: " + errorResponse.InstitutionResponse.ResponseData.Message);
                Session.ConnectivityErrorType = Core.Common.CommonTypes.ConnectivityErrorType.ConnectivityErrorType.NoConnection;
                return null;
            }

            var encryptedInstitutionInformation = UTF8Encoding.UTF8.GetBytes(institutionInformation.RawResponse);

            // The raw JSON is read again with ResponseData typed as a string, which holds the
            // Base64 ciphertext of the institution data.
            var encryptedInstitutionData = JsonSerializer.DeserializeResponse<JsonInstitutionInformationResponse<string>>
                    (encryptedInstitutionInformation).InstitutionResponse.ResponseData;

            var decryptedInstitutionInformation = AesCrypto.AesDecrypt(
                    Convert.FromBase64String(encryptedInstitutionData), 
                    UTF8Encoding.UTF8.GetBytes("AES_KEY_PLACEHOLDER"));

            Logger.LogInformation(this, "Decrypted success response data is: " + UTF8Encoding.UTF8.GetString(decryptedInstitutionInformation));

            /// Get base url from received data

            baseUrl = JsonSerializer.DeserializeResponse<JsonInstitutionInformationResponseData>(decryptedInstitutionInformation).JallaTiaUrl;
            Logger.LogInformation(this, "Base url accured from the server. Base url: " + baseUrl);

            // Only an empty string marks the institution ID as invalid. A missing URL gives null
            // and leaves ConnectivityErrorType unchanged.
            if (baseUrl == string.Empty)
            {
                Session.ConnectivityErrorType = Core.Common.CommonTypes.ConnectivityErrorType.ConnectivityErrorType.InvalidInstituitonId;
            }

            // Always ensure there is a trailing slash
            if (!string.IsNullOrEmpty(baseUrl) && !baseUrl.EndsWith(@"/"))
            {
                baseUrl += @"/";
            }
            // For offline activation we want to store this so we no longer depend upon the filename for onward MSI downloads
            // Particularly important for when the NewInstaller is being cached and central updates are not available.
            Core.Session.Session.NewBaseURL = baseUrl;

            return baseUrl;
        }

        /// <summary>
        /// The outer catch also covers Base64, decryption and JSON errors in the success path. All
        /// of them are logged, mark ConnectionLost and return null.
        /// </summary>
        private async Task<JsonUpgradeResponse> SendVersioningRequest(string institutionId, string baseUrl)
        {
            try
            {

                Logger.LogInformation(this, "Querying versioning data for Institution ID : " + institutionId);

                var url = CombineUrlParts(baseUrl, VersionInformationLocation);

                var toSendToServer = new JsonVersionRequest();
                toSendToServer.VersionRequestData.Parameters.InstitutionId = institutionId;
                // The AppManager version is read from the registry each time a request is built.
                toSendToServer.VersionRequestData.Parameters.CurrentVersionInfo.AppManager =
                    RegistryReader.ReadFromRegistry(RegistryConstants.ElmerixRegistryRoot, RegistryConstants.Version);

                Logger.LogInformation(this, "Sending versioning request to Hub : " + url);

                ResponseWrapperClass<JsonUpgradeServerResponse> upgradeResponse = null;

                try 
                {
                    upgradeResponse = await SendRequestToHub<JsonUpgradeServerResponse>(toSendToServer, url);
                }
                catch(Exception ex)
                {
                    Logger.LogException(this, "Exception caught while trying to send request to hub: ", ex);
                    Session.ConnectivityErrorType = Core.Common.CommonTypes.ConnectivityErrorType.ConnectivityErrorType.ConnectionLost;
                }

                // Check versioning response
                if (upgradeResponse == null || upgradeResponse.Response == null)
                {
                    Logger.LogError(this, "Failed to parse server versioning response.");
                    Logger.LogError(this, "Response from the Server was:" + upgradeResponse?.ToString());
                    return null;
                }


                var result = upgradeResponse.Response.VersionData.Result;
                // Unlike the central API checks, an empty result counts as success here. Only a
                // non-empty value other than "success" is an error, and then ResponseData is
                // re-read as an error object.
                if (!string.IsNullOrEmpty(result) && !result.Equals(ResponseSuccess))
                {
                    var errorResponse = JsonSerializer.DeserializeResponse<JsonUpgradeServerResponse<JsonUpgradeResponseData>>(UTF8Encoding.UTF8.GetBytes(upgradeResponse.RawResponse));
                    Logger.LogError(this, "Server returned failure message. Code: " + errorResponse.VersionData.ResponseData.Code +
                                    " message: " + errorResponse.VersionData.ResponseData.Message);
                    Session.ConnectivityErrorType = Core.Common.CommonTypes.ConnectivityErrorType.ConnectivityErrorType.ConnectionLost;
                    return null;
                }

                var encryptedVersionInformation = UTF8Encoding.UTF8.GetBytes(upgradeResponse.RawResponse);
                // On success ResponseData is a Base64 string, which is decrypted with the same AES
                // routine used for the other responses.
                var encryptedData = JsonSerializer.DeserializeResponse<JsonUpgradeServerResponse<string>>(encryptedVersionInformation).VersionData.ResponseData;
                var decryptedVersionInformation = AesCrypto.AesDecrypt(Convert.FromBase64String(encryptedData), UTF8Encoding.UTF8.GetBytes("AES_KEY_PLACEHOLDER"));

                Logger.LogInformation(this, "Decrypted success response data is: " + UTF8Encoding.UTF8.GetString(decryptedVersionInformation));


                // The decrypted data replaces ResponseData on the already parsed response, so the
                // caller gets the envelope with plain data in it.
                var upgradeResponseData = JsonSerializer.DeserializeResponse<JsonUpgradeResponseData>(decryptedVersionInformation);
                upgradeResponse.Response.VersionData.ResponseData = upgradeResponseData;

                return upgradeResponse.Response.VersionData;

            }
            catch (Exception ex)
            {
                Logger.LogException(this, "WebException caught while getting versioning data.", ex);
                Session.ConnectivityErrorType = Core.Common.CommonTypes.ConnectivityErrorType.ConnectivityErrorType.ConnectionLost;
                return null;
            }
        }

        /// <summary>
        /// Trims slashes only where the parts meet, so exactly one slash remains; for example "a/"
        /// and "/b" give "a/b". Slashes elsewhere are kept.
        /// </summary>
        private string CombineUrlParts(string basePath, string endpointPath)
        {
            var trimmedBasePath = basePath.TrimEnd('/');
            var trimmedEndpointPath = endpointPath.TrimStart('/');
            return trimmedBasePath + '/' + trimmedEndpointPath;
        }

        #endregion

        #region PROPERTIES

        private ILogger Logger { get; set; }
        private Core.Session.Session Session { get; set; }

        #endregion
    }
}
