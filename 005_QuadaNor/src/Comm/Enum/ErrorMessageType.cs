/*
 * Three error kinds: network error, proxy authentication needed, and failed check-in.
 */
namespace QuadaNor.Comm.Enum
{
    public enum ErrorMessageType
    {
        NetworkError,
        NeedProxyAuthentication,
        FailToCheckIn
    }
}
