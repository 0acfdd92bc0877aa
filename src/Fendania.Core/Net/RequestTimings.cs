/*
 * Turns optional phase timestamps into whole-millisecond DNS, connect, TLS and TTFB durations and
 * exposes them as log fields.
 */
namespace Fendania.Core.Net;

/// <summary>Per-request wall-clock phase durations (milliseconds).</summary>
public readonly record struct RequestTimings(
    int DnsMs,
    int ConnectMs,
    int TlsMs,
    int TtfbMs)
{
    public static readonly RequestTimings Zero = new(0, 0, 0, 0);

    public static RequestTimings FromTimestamps(
        DateTimeOffset? fetchStart,
        DateTimeOffset? dnsStart,
        DateTimeOffset? dnsEnd,
        DateTimeOffset? connectStart,
        DateTimeOffset? secureStart,
        DateTimeOffset? secureEnd,
        DateTimeOffset? connectEnd,
        DateTimeOffset? responseStart)
    {
        // A missing endpoint gives 0, a span is rounded half away from zero (12.5 ms becomes 13),
        // and a negative span is clamped to 0.
        int DiffMs(DateTimeOffset? start, DateTimeOffset? end)
        {
            if (start is null || end is null) return 0;
            var ms = (int)Math.Round(
                (end.Value - start.Value).TotalMilliseconds,
                MidpointRounding.AwayFromZero);
            return Math.Max(0, ms);
        }

        var dns = DiffMs(dnsStart, dnsEnd);
        var tls = DiffMs(secureStart, secureEnd);
        // When a TLS start exists, the connect phase ends there, so connect time excludes the
        // handshake.
        var connectEnds = secureStart is not null ? secureStart : connectEnd;
        var connect = DiffMs(connectStart, connectEnds);
        var ttfb = DiffMs(fetchStart, responseStart);
        return new RequestTimings(DnsMs: dns, ConnectMs: connect, TlsMs: tls, TtfbMs: ttfb);
    }

    public Dictionary<string, object?> ToLogFields() => new(StringComparer.Ordinal)
    {
        ["dns_ms"] = DnsMs,
        ["connect_ms"] = ConnectMs,
        ["tls_ms"] = TlsMs,
        ["ttfb_ms"] = TtfbMs,
    };
}
