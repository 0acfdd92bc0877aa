namespace Fendania.Core.Speech;

/// <summary>
/// Chooses between the voice relay and the direct speech endpoint. The relay is used while its
/// endpoint is valid; once it fails, sessions that may fall back go direct until
/// <see cref="RetryAfter"/> has passed.
/// </summary>
public sealed class VoiceRelayRoute
{
    /// <summary>How long a failed relay is left aside.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(10);

    private readonly object _gate = new();
    private DateTimeOffset? _failedAt;

    /// <summary>True when a connection goes through the relay at <paramref name="url"/> with <paramref name="ticket"/>.</summary>
    public bool UsesRelay(Uri? url, string? ticket, bool allowRelayFallback)
    {
        if (url is null || ticket is null || !IsValidRelayEndpoint(url, ticket))
        {
            return false;
        }
        lock (_gate)
        {
            // Expiry is only checked here, on each query. Once RetryAfter has passed, the failure
            // is forgotten and the relay is tried again.
            if (_failedAt is { } failedAt && DateTimeOffset.UtcNow - failedAt >= RetryAfter)
            {
                _failedAt = null;
            }
            // Sessions that may not fall back keep using the relay even while it is marked failed.
            return !allowRelayFallback || _failedAt is null;
        }
    }

    /// <summary>Marks the relay failed; true when it was usable until now.</summary>
    public bool MarkFailed(string reason)
    {
        lock (_gate)
        {
            // Only the first failure since the relay was last usable returns true. Every call
            // restarts the RetryAfter window.
            var first = _failedAt is null;
            _failedAt = DateTimeOffset.UtcNow;
            return first;
        }
    }

    /// <summary>An absolute wss:// address (ws:// only on the loopback) and a ticket fit for a header.</summary>
    public static bool IsValidRelayEndpoint(Uri url, string ticket)
    {
        // Control characters are refused because the ticket must fit in a header.
        if (url is null || !url.IsAbsoluteUri || string.IsNullOrWhiteSpace(ticket) || ticket.Any(char.IsControl))
        {
            return false;
        }
        return url.Scheme == "wss" || (url.Scheme == "ws" && url.IsLoopback);
    }
}
