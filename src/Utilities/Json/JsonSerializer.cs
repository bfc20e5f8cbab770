/*
 * Converts request objects to UTF-8 JSON bytes and response bytes back into objects using
 * Newtonsoft.Json.
 */
using ImprovedSetup.Core.Common.Wrapper.DataRequest;
using ImprovedSetup.RegistryAccess;
using Newtonsoft.Json;
using System.IO;
using System.Text;

namespace ImprovedSetup.Utilities.Json
{
    public class JsonSerializer
    {
        /// <summary>
        /// A JsonSerializationException yields null; malformed JSON raises JsonReaderException,
        /// which is not caught here. An empty byte array deserializes to null.
        /// </summary>
        public static T DeserializeResponse<T>(byte[] data) where T : class
        {
            try
            {
                using (MemoryStream memoryStream = new MemoryStream(data))
                using (StreamReader streamReader = new StreamReader(memoryStream, Encoding.UTF8))
                {
                    return global::Newtonsoft.Json.JsonSerializer.Create().Deserialize(streamReader, typeof(T)) as T;
                }
            }catch(JsonSerializationException) {
                return null;
            }
            
        }

        public static byte[] Serialize(object request)
        {
            // Going through a string means UTF8.GetBytes adds no byte order mark to the result.
            string sJson = JsonConvert.SerializeObject(request);
            return Encoding.UTF8.GetBytes(sJson);
        }

        /// <summary>
        /// Chosen over the object overload when the argument's static type is JsonVersionRequest; a
        /// StreamWriter with Encoding.UTF8 writes a BOM (EF BB BF) first, unlike the other
        /// overload.
        /// </summary>
        public static byte[] Serialize(JsonVersionRequest request)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (StreamWriter streamWriter = new StreamWriter(memoryStream, Encoding.UTF8))
                {
                    // Leaving the inner using flushes the writer before ToArray reads the bytes;
                    // ToArray still works after the stream is closed.
                    global::Newtonsoft.Json.JsonSerializer.Create().Serialize(streamWriter, request);
                }

                return memoryStream.ToArray();
            }
        }

        private static bool MessageFormatValid(string messageFormat)
        {
            string messageFormatFromRegistry = RegistryReader.ReadFromRegistry(RegistryConstants.ElmerixRegistryRoot, RegistryConstants.MessageFormat);
            // Matches only when both strings are non-empty and exactly equal, case-sensitive.
            if (!string.IsNullOrEmpty(messageFormatFromRegistry) && !string.IsNullOrEmpty(messageFormat) && messageFormatFromRegistry.Equals(messageFormat))
            {
                return true;
            }
            return false;
        }
    }
}
