/*
 * Sends one HTTP request as a hedged race between a primary leg and, when RequestHedge starts it
 * after the delay, a hedge leg, and returns the winning response together with a report of the
 * winner, the request id and phase timings. Each leg comes from a factory that yields an invoker,
 * a timing reader and an ownership flag. The default factory builds a private SocketsHttpHandler
 * per leg, and that handler's connect callbacks feed a phase clock. SendAsync buffers the template
 * body once and gives every leg its own clone of the request. The local Leg and OnLoserSettled
 * functions record each leg's invoker, response and timestamps in shared locals, which the code
 * after the race reads to choose timings and release the other leg's response.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;

namespace Fendania.Core.Net;

public sealed class HedgedHttpTransport
{
    /// <summary>
    /// Builds the leg for a given role; Leg calls it once for each leg the race starts.
    /// </summary>
    private readonly Func<HedgeWinner, HedgedHttpLeg> _legFactory;

    /// <summary>
    /// With a shared invoker, every leg reuses it and reports zero timings, so SendAsync falls back
    /// to its own TTFB stamps, and the transport never disposes it. Without one, each leg gets a
    /// fresh socket handler, and the hedge leg's handler uses an isolated pool.
    /// </summary>
    public HedgedHttpTransport(HttpMessageInvoker? sharedInvoker = null)
    {
        _legFactory = sharedInvoker is not null
            ? _ => new HedgedHttpLeg(
                  sharedInvoker,
                  static () => RequestTimings.Zero,
                  DisposeOnFinish: false)
            : static winner => CreateSocketsLeg(winner == HedgeWinner.Hedge);
    }

    /// <summary>
    /// Lets callers supply their own legs; a null factory is rejected at construction rather than
    /// on the first send.
    /// </summary>
    public HedgedHttpTransport(Func<HedgeWinner, HedgedHttpLeg> legFactory)
    {
        _legFactory = legFactory ?? throw new ArgumentNullException(nameof(legFactory));
    }

    /// <summary>
    /// One clock is captured by both handler callbacks and by the timing reader, so every
    /// connection this handler opens writes into the same clock; the leg owns the invoker, which
    /// disposes the handler along with itself.
    /// </summary>
    internal static HedgedHttpLeg CreateSocketsLeg(bool isolatedPool)
    {
        var clock = new RequestPhaseClock();
        // The isolated pool allows one connection per server with a zero pooled lifetime, so
        // connections are not kept for reuse; otherwise up to 6 per server are kept for at most 2
        // minutes.
        var handler = new SocketsHttpHandler
        {
            MaxConnectionsPerServer = isolatedPool ? 1 : 6,
            PooledConnectionLifetime = isolatedPool
                ? TimeSpan.Zero
                : TimeSpan.FromMinutes(2),
            ConnectCallback = async (context, ct) =>
            {
                // Only the first DNS start sets the fetch start, so TTFB from this clock is
                // measured from the leg's first lookup.
                clock.MarkDnsStart();
                IPAddress[] addresses;
                try
                {
                    addresses = await Dns.GetHostAddressesAsync(
                        context.DnsEndPoint.Host, ct).ConfigureAwait(false);
                }
                finally
                {
                    // Marked in finally so a failed or cancelled lookup still closes the DNS
                    // phase.
                    clock.MarkDnsEnd();
                }

                clock.MarkConnectStart();
                // NoDelay turns off Nagle's algorithm, so small request writes go out at once.
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp)
                {
                    NoDelay = true,
                };
                try
                {
                    await socket.ConnectAsync(
                        addresses, context.DnsEndPoint.Port, ct).ConfigureAwait(false);
                    // The same instant ends the connect phase and starts TLS, so the two phases
                    // meet without a gap; for http the secure phase stays unset and TlsMs comes
                    // out 0.
                    var connectEnd = DateTimeOffset.UtcNow;
                    clock.MarkConnectEnd(connectEnd);
                    if (context.InitialRequestMessage.RequestUri?.Scheme
                        .Equals("https", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        clock.MarkSecureStart(connectEnd);
                    }
                    // On success the stream owns the socket and closes it; on failure the catch
                    // disposes it before rethrowing, since nothing else holds it.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            },
            PlaintextStreamFilter = (context, _) =>
            {
                // For https connections the handler calls this filter after the TLS handshake, so
                // this moment ends the TLS phase; the stream is passed through unchanged.
                if (context.InitialRequestMessage.RequestUri?.Scheme
                    .Equals("https", StringComparison.OrdinalIgnoreCase) == true)
                {
                    clock.MarkSecureEnd(DateTimeOffset.UtcNow);
                }
                return ValueTask.FromResult<Stream>(context.PlaintextStream);
            },
        };
        return new HedgedHttpLeg(
            new HttpMessageInvoker(handler, disposeHandler: true),
            () => clock.Snapshot(),
            DisposeOnFinish: true);
    }

    /// <summary>
    /// Collects one leg's phase timestamps; the lock is needed because the connect callbacks and
    /// Snapshot can run on different threads. A later connection overwrites every phase except the
    /// fetch start.
    /// </summary>
    private sealed class RequestPhaseClock
    {
        private readonly object _gate = new();
        private DateTimeOffset? _fetchStart;
        private DateTimeOffset? _dnsStart;
        private DateTimeOffset? _dnsEnd;
        private DateTimeOffset? _connectStart;
        private DateTimeOffset? _secureStart;
        private DateTimeOffset? _secureEnd;
        private DateTimeOffset? _connectEnd;

        public void MarkDnsStart()
        {
            lock (_gate)
            {
                var now = DateTimeOffset.UtcNow;
                _fetchStart ??= now;
                _dnsStart = now;
            }
        }

        public void MarkDnsEnd()
        {
            lock (_gate) _dnsEnd = DateTimeOffset.UtcNow;
        }

        public void MarkConnectStart()
        {
            lock (_gate) _connectStart = DateTimeOffset.UtcNow;
        }

        public void MarkConnectEnd(DateTimeOffset timestamp)
        {
            lock (_gate) _connectEnd = timestamp;
        }

        public void MarkSecureStart(DateTimeOffset timestamp)
        {
            lock (_gate) _secureStart = timestamp;
        }

        public void MarkSecureEnd(DateTimeOffset timestamp)
        {
            lock (_gate) _secureEnd = timestamp;
        }

        /// <summary>
        /// The response end used for TTFB is the time of this call, not the arrival of headers.
        /// Example: DNS at 0–12 ms, connect at 12–40 ms and TLS at 40–95 ms give 12, 28 and 55.
        /// </summary>
        public RequestTimings Snapshot()
        {
            lock (_gate)
            {
                return RequestTimings.FromTimestamps(
                    _fetchStart, _dnsStart, _dnsEnd, _connectStart,
                    _secureStart, _secureEnd, _connectEnd, DateTimeOffset.UtcNow);
            }
        }
    }

    /// <summary>
    /// Returns the winning response, which the caller must dispose, along with a report; the
    /// template is only read, never sent or disposed.
    /// </summary>
    public async Task<(HttpResponseMessage Response, HedgeReport Report)> SendAsync(
        HttpRequestMessage template,
        TimeSpan? hedgeDelay = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(template);

        // Both legs carry the same request id, which the report also returns: the template's first
        // X-Request-Id value, or a new hyphenated GUID when that value is missing or blank.
        var requestId = template.Headers.TryGetValues("X-Request-Id", out var ids)
            ? ids.FirstOrDefault()
            : null;
        if (string.IsNullOrWhiteSpace(requestId)) requestId = Guid.NewGuid().ToString("D");

        byte[]? cachedBody = null;
        MediaTypeHeaderValue? contentType = null;
        IEnumerable<KeyValuePair<string, IEnumerable<string>>>? contentHeaders = null;
        if (template.Content is not null)
        {
            // The body is read into bytes once because a content stream may not be readable twice;
            // each clone then gets its own ByteArrayContent.
            cachedBody = await template.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            contentType = template.Content.Headers.ContentType;
            // Content-Type travels through the typed property, and Content-Length is left for the
            // new content to compute; the values are copied into arrays so the clones don't depend
            // on the template's header collection.
            contentHeaders = template.Content.Headers
                .Where(h => !string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(h.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                .Select(h => new KeyValuePair<string, IEnumerable<string>>(h.Key, h.Value.ToArray()))
                .ToArray();
        }

        // Leg and OnLoserSettled write these locals and the code after the race reads them; a
        // leg's entries stay null if the race never starts that leg.
        HedgedHttpLeg? primaryLeg = null;
        HedgedHttpLeg? hedgeLeg = null;
        HttpResponseMessage? primaryResponse = null;
        HttpResponseMessage? hedgeResponse = null;
        DateTimeOffset? primaryFetchStart = null;
        DateTimeOffset? primaryResponseStart = null;
        DateTimeOffset? hedgeFetchStart = null;
        DateTimeOffset? hedgeResponseStart = null;

        // Creates the leg, stamps its fetch start, sends a fresh clone and stamps the time the
        // headers arrived; if the send throws, that leg's response fields stay null.
        async Task<HttpResponseMessage> Leg(HedgeWinner who, CancellationToken ct)
        {
            var leg = _legFactory(who);
            if (who == HedgeWinner.Primary)
            {
                primaryLeg = leg;
                primaryFetchStart = DateTimeOffset.UtcNow;
            }
            else
            {
                hedgeLeg = leg;
                hedgeFetchStart = DateTimeOffset.UtcNow;
            }
            var clone = CloneRequest(template, requestId!, cachedBody, contentType, contentHeaders);
            try
            {
                // HttpClient is asked to return once headers are read, so the timestamp below
                // marks the response start rather than the end of the body; a bare invoker returns
                // whenever its handler does.
                var response = leg.Invoker is HttpClient client
                    ? await client.SendAsync(
                            clone,
                            HttpCompletionOption.ResponseHeadersRead,
                            ct).ConfigureAwait(false)
                    : await leg.Invoker.SendAsync(clone, ct).ConfigureAwait(false);
                var ttfbEnd = DateTimeOffset.UtcNow;
                if (who == HedgeWinner.Primary)
                {
                    primaryResponse = response;
                    primaryResponseStart = ttfbEnd;
                }
                else
                {
                    hedgeResponse = response;
                    hedgeResponseStart = ttfbEnd;
                }
                return response;
            }
            finally
            {
                // HttpRequestMessage must be disposed by the caller; the clone is ours.
                clone.Dispose();
            }
        }

        // Releases the losing leg: its response, if one arrived, and its invoker when the leg owns
        // it.
        void OnLoserSettled(HedgeWinner loser)
        {
            if (loser == HedgeWinner.Primary)
            {
                primaryResponse?.Dispose();
                primaryResponse = null;
                if (primaryLeg?.DisposeOnFinish == true)
                {
                    primaryLeg.Invoker.Dispose();
                }
            }
            else
            {
                hedgeResponse?.Dispose();
                hedgeResponse = null;
                if (hedgeLeg?.DisposeOnFinish == true)
                {
                    hedgeLeg.Invoker.Dispose();
                }
            }
        }

        try
        {
            var outcome = await RequestHedge.RaceAsync<HttpResponseMessage>(
                hedgeDelay ?? RequestHedge.DefaultDelay,
                Leg,
                OnLoserSettled,
                cancellationToken).ConfigureAwait(false);

            var winnerLeg = outcome.Winner == HedgeWinner.Primary ? primaryLeg : hedgeLeg;
            // A leg that reports TtfbMs 0, such as a shared-invoker leg, gets its TTFB from the
            // stamps taken in Leg instead. Example: a fetch start at 0 and headers at 83.5 ms give
            // 84.
            var timings = winnerLeg?.ReadTimings() ?? RequestTimings.Zero;
            if (timings.TtfbMs == 0)
            {
                var fetchStart = outcome.Winner == HedgeWinner.Primary
                    ? primaryFetchStart
                    : hedgeFetchStart;
                var responseStart = outcome.Winner == HedgeWinner.Primary
                    ? primaryResponseStart
                    : hedgeResponseStart;
                if (fetchStart is { } start
                    && responseStart is { } response)
                {
                    timings = timings with
                    {
                        TtfbMs = Math.Max(
                            0,
                            (int)Math.Round(
                                (response - start).TotalMilliseconds,
                                MidpointRounding.AwayFromZero)),
                    };
                }
            }

            // Drops any response still held for the other leg, so only outcome.Value stays open
            // for the caller.
            if (outcome.Winner == HedgeWinner.Primary)
            {
                hedgeResponse?.Dispose();
                hedgeResponse = null;
            }
            else
            {
                primaryResponse?.Dispose();
                primaryResponse = null;
            }

            var report = new HedgeReport(
                Hedged: outcome.Hedged,
                Winner: outcome.Winner,
                RequestId: requestId,
                Timings: timings);

            return (outcome.Value, report);
        }
        finally
        {
            // Owned invokers are disposed on every exit, and errors are swallowed so they cannot
            // replace the result or the original exception; an invoker already disposed in
            // OnLoserSettled is disposed again here.
            if (primaryLeg?.DisposeOnFinish == true)
            {
                try
                {
                    primaryLeg.Invoker.Dispose();
                }
                catch
                {
                }
            }
            if (hedgeLeg?.DisposeOnFinish == true)
            {
                try
                {
                    hedgeLeg.Invoker.Dispose();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Builds a fresh request for each leg, because a request message can be sent only once. The
    /// template's X-Request-Id entries are skipped so the clone carries the chosen id, and other
    /// headers are added without validation so the template's values pass through as they are.
    /// </summary>
    private static HttpRequestMessage CloneRequest(
        HttpRequestMessage template,
        string requestId,
        byte[]? cachedBody,
        MediaTypeHeaderValue? contentType,
        IEnumerable<KeyValuePair<string, IEnumerable<string>>>? contentHeaders)
    {
        var clone = new HttpRequestMessage(template.Method, template.RequestUri)
        {
            Version = template.Version,
            VersionPolicy = template.VersionPolicy,
        };

        foreach (var header in template.Headers)
        {
            if (string.Equals(header.Key, "X-Request-Id", StringComparison.OrdinalIgnoreCase))
                continue;
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
        clone.Headers.TryAddWithoutValidation("X-Request-Id", requestId);

        // Without a cached body the clone has no content, matching a template that had none.
        if (cachedBody is not null)
        {
            var content = new ByteArrayContent(cachedBody);
            if (contentType is not null) content.Headers.ContentType = contentType;
            if (contentHeaders is not null)
            {
                foreach (var header in contentHeaders)
                    content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            clone.Content = content;
        }

        return clone;
    }
}
