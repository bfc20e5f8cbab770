// Stand-in for the central API, the institutions' hubs and the CDN that ImprovedSetup talks to.
// Every POST carries the form field "message": base64 of the AesCrypto-encrypted JSON request.
// The answer is computed from that request and the data folder: institutions.json (institution ID
// -> base URL, versions, download link) and the files that the CDN serves.
using ImprovedSetup.Core.Common.Crypto;
using ImprovedSetup.Core.Common.Wrapper.DataRequest;
using ImprovedSetup.Utilities.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace HubServer
{
    public class HubServer : IDisposable
    {
        private const string Key = "AES_KEY_PLACEHOLDER";
        private const string Success = "success";

        private readonly HttpListener listener = new HttpListener();
        private readonly Uri prefix;
        private readonly string dataFolder;
        private readonly Dictionary<string, Institution> institutions;

        public HubServer(string prefix, string dataFolder)
        {
            this.prefix = new Uri(prefix);
            this.dataFolder = Path.GetFullPath(dataFolder);
            institutions = JsonSerializer.DeserializeResponse<Dictionary<string, Institution>>(File.ReadAllBytes(Path.Combine(this.dataFolder, "institutions.json")));
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (HttpListenerException)
                    {
                        return;
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                    Handle(context);
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath;
                byte[] body;
                if (context.Request.HttpMethod == "GET")
                {
                    string file = Path.GetFullPath(Path.Combine(dataFolder, Uri.UnescapeDataString(path.TrimStart('/'))));
                    if (!file.StartsWith(dataFolder + Path.DirectorySeparatorChar) || !File.Exists(file))
                    {
                        response.StatusCode = 404;
                        response.Close();
                        return;
                    }
                    body = File.ReadAllBytes(file);
                }
                else
                {
                    string message;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        message = HttpUtility.ParseQueryString(reader.ReadToEnd())["message"];
                    }
                    byte[] request = AesCrypto.AesDecrypt(Convert.FromBase64String(message), Encoding.UTF8.GetBytes(Key));
                    body = JsonSerializer.Serialize(Answer(path, request));
                }
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
                response.StatusCode = 500;
                response.Close();
            }
        }

        private object Answer(string path, byte[] request)
        {
            if (path.EndsWith("/institutions/get-details"))
            {
                string institutionId = JsonSerializer.DeserializeResponse<JsonInstitutionInformationRequest>(request).InstitutionRequest.RequestData.InstitutionId;
                if (!institutions.TryGetValue(institutionId ?? string.Empty, out Institution institution))
                {
                    return new JsonInstitutionInformationResponse<JsonResponseData> { InstitutionResponse = Failure("Unknown institution: " + institutionId) };
                }
                var data = new JsonInstitutionInformationResponseData { JallaTiaUrl = Absolute(institution.BaseUrl) };
                return new JsonInstitutionInformationResponse<string> { InstitutionResponse = Encrypted(data) };
            }

            if (path.EndsWith("/clients/get-fingerprint"))
            {
                string md5Hash = JsonSerializer.DeserializeResponse<JsonThumbprintRequest>(request).ThumbprintRequest.RequestData.Md5Hash;
                string thumbprint = FindThumbprint(md5Hash);
                if (thumbprint == null)
                {
                    return new JsonThumbprintResponse<JsonResponseData> { ThumbprintResponse = Failure("No file has the MD5 hash " + md5Hash) };
                }
                return new JsonThumbprintResponse<string> { ThumbprintResponse = Encrypted(new JsonThumbprintResponseData { Thumbprint = thumbprint }) };
            }

            if (path.EndsWith("/api/client/get-version-info"))
            {
                string institutionId = JsonSerializer.DeserializeResponse<JsonVersionRequest>(request).VersionRequestData.Parameters.InstitutionId;
                if (!institutions.TryGetValue(institutionId ?? string.Empty, out Institution institution))
                {
                    return new JsonUpgradeServerResponse<JsonResponseData> { VersionData = Failure("Unknown institution: " + institutionId) };
                }
                var data = new JsonUpgradeResponseData
                {
                    AppManager = new JsonUpgradeAppData
                    {
                        MinimumVersion = institution.MinimumVersion,
                        LatestVersion = institution.LatestVersion,
                        Links = new JsonUpgradeLinks { Link64 = Absolute(institution.Link64) }
                    }
                };
                return new JsonUpgradeServerResponse<string> { VersionData = Encrypted(data) };
            }

            throw new ArgumentException("Unknown endpoint: " + path);
        }

        /// <summary>
        /// The thumbprint stands in the file "name.md5.fingerprint-sha1" beside the served file
        /// whose MD5 hash is asked for.
        /// </summary>
        private string FindThumbprint(string md5Hash)
        {
            foreach (string file in Directory.GetFiles(dataFolder))
            {
                string fingerprintFile = file + "." + md5Hash + ".fingerprint-sha1";
                if (File.Exists(fingerprintFile) && Md5(file) == md5Hash)
                {
                    return File.ReadAllText(fingerprintFile).Trim();
                }
            }
            return null;
        }

        private static string Md5(string file)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// The data gives paths on this server; an empty one stays empty.
        /// </summary>
        private string Absolute(string path)
        {
            return string.IsNullOrEmpty(path) ? path : new Uri(prefix, path).ToString();
        }

        private static JsonResponse<string> Encrypted(object data)
        {
            byte[] encrypted = AesCrypto.AesEncrypt(JsonSerializer.Serialize(data), Encoding.UTF8.GetBytes(Key));
            return new JsonResponse<string> { Result = Success, ResponseData = Convert.ToBase64String(encrypted) };
        }

        private static JsonResponse<JsonResponseData> Failure(string message)
        {
            return new JsonResponse<JsonResponseData>
            {
                Result = JsonInstitutionInformationResponseConstants.Failure,
                ResponseData = new JsonResponseData { Code = "404", Message = message }
            };
        }

        private class Institution
        {
            public string BaseUrl { get; set; }
            public string MinimumVersion { get; set; }
            public string LatestVersion { get; set; }
            public string Link64 { get; set; }
        }
    }
}
