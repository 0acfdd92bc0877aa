/*
 * Decides which redeem page to open: the server's ticket URL is used only when it keeps the base
 * scheme, host and port and has the exact expected path and query, otherwise the base's /redeem
 * page.
 */
using System.Text.RegularExpressions;

namespace Fendania.Core.Billing;

public static class RedeemTarget
{
    private static readonly Regex QueryPattern = new("^t=[0-9a-f]{36}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static Uri ResolveUrl(string? ticketUrl, Uri baseUri)
    {
        // The rooted path replaces any path on baseUri.
        var fallback = new Uri(baseUri, "/redeem");
        if (string.IsNullOrWhiteSpace(ticketUrl) || !Uri.TryCreate(ticketUrl, UriKind.Absolute, out var server)) return fallback;
        bool httpsMatch = string.Equals(server.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && string.Equals(baseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        bool loopbackHttpMatch = baseUri.IsLoopback
            && string.Equals(baseUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && string.Equals(server.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase);
        // Both must be HTTPS, or both plain HTTP with a loopback base; mixed schemes fall back.
        if (!httpsMatch && !loopbackHttpMatch) return fallback;
        if (string.IsNullOrEmpty(server.Host) ||
            !string.Equals(server.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase) ||
            server.Port != baseUri.Port ||
            !string.IsNullOrEmpty(server.UserInfo) ||
            !string.IsNullOrEmpty(server.Fragment)) return fallback;
        if (!string.Equals(server.AbsolutePath, "/redeem", StringComparison.Ordinal)) return fallback;
        var q = server.Query;
        if (q.StartsWith('?')) q = q[1..];
        // The query must be exactly t= and 36 lowercase hex characters, with no other parameters.
        if (!QueryPattern.IsMatch(q)) return fallback;
        return server;
    }
}
