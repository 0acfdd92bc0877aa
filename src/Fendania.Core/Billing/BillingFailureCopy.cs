using System.Net.Sockets;
using Fendania.Core.Localization;

namespace Fendania.Core.Billing;

/// <summary>
/// Maps a network failure to a plain user-facing message: offline vs any other server error, in the
/// user's UI language. Never throws; falls back gracefully when the error is unknown.
/// </summary>
public static class BillingFailureCopy
{
    /// <summary>True when the failure means the device has no usable network (network down or
    /// unreachable, host unreachable or not found). Checks a socket exception anywhere in the chain.</summary>
    public static bool IsOffline(Exception error)
    {
        // Walks the whole InnerException chain, because HttpClient wraps the SocketException
        // inside an HttpRequestException.
        for (var cause = error; cause != null; cause = cause.InnerException)
        {
            if (cause is SocketException s
                && s.SocketErrorCode is SocketError.NetworkDown or SocketError.NetworkUnreachable
                    or SocketError.HostUnreachable or SocketError.HostNotFound)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A null or non-socket error is treated as "not offline", so it gets the generic unavailable
    /// message.
    /// </summary>
    public static string Message(Exception? error, UiLanguage language) => IsOffline(error!)
        ? I18n.L(language, "No internet connection. Check your network.",
            "没有网络，检查一下网络。")
        : I18n.L(language, "Fendania is temporarily unavailable. Try again later.",
            "Fendania 暂时不可用，稍后再试。");
}
