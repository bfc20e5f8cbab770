/*
 * Pairs a deserialized response of type T with the raw response text.
 */
namespace ImprovedSetup.Utilities.Http
{
    internal class ResponseWrapperClass<T>
    {
        public string RawResponse { get; set; }
        public T Response { get; set; }
    }


}
