/*
 * Kinds of connectivity failure a session records after a failed request.
 */
namespace ImprovedSetup.Core.Common.CommonTypes.ConnectivityErrorType
{
    public enum ConnectivityErrorType
    {
        NoConnection,
        ConnectionLost,
        InvalidInstituitonId
    }
}
