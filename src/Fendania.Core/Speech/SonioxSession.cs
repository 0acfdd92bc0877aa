/*
 * Streams 16-bit PCM audio for one utterance at a time to a speech-recognition WebSocket, either
 * directly or through a relay, and builds the transcript from the final and partial tokens the
 * server sends back. BeginUtterance resets the state and StartAsync opens the first connection.
 * SendAudio queues frames that a drain loop sends, a receive loop parses the results, and a
 * watchdog notices when the server goes quiet. EndUtteranceAsync queues a finalize request and
 * polls until the server acknowledges it. Each reconnect runs through HandleConnectionLostAsync,
 * which replays the audio not yet covered by final tokens on a fresh socket. One lock and a
 * connection generation counter guard all mutable state, so stale loops and handlers quit.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Fendania.Core.Audio;
using Fendania.Core.Diagnostics;
using Fendania.Core.Net;
using Fendania.Core.Text;

namespace Fendania.Core.Speech;

public sealed class SonioxSession : IAsyncDisposable
{
    /// <summary>
    /// Budget of reconnects for non-stall losses on a direct connection, reset by BeginUtterance.
    /// EndUtteranceAsync also checks it before reconnecting on a finalize stall.
    /// </summary>
    public const int MaxReconnects = 3;
    /// <summary>
    /// Default for StallTimeout, the silence from the server that the watchdog tolerates while
    /// audio is still flowing.
    /// </summary>
    public const double StallSeconds = 8;
    /// <summary>
    /// Separate budget for reconnects caused by the watchdog's "stalled" reason, so stalls do not
    /// use up MaxReconnects.
    /// </summary>
    public const int MaxStallReconnects = 5;

    /// <summary>
    /// A close frame with one of these codes ends the session with "speech_rejected" and does not
    /// reconnect. Any other code, or a missing one (treated as 1006), goes through the reconnect
    /// path.
    /// </summary>
    private static readonly HashSet<int> TerminalCloseCodes =
        [1008, 4001, 4002, 4003, 4029, 4401, 4403, 4429];

    private readonly DiagnosticLogger _logger;
    private readonly Func<ISpeechWebSocket> _socketFactory;
    private readonly RelayPreconnect? _relayPreconnect;
    private readonly VoiceRelayRoute _relayRoute;
    /// <summary>
    /// Outbound queue of binary audio frames and text finalize frames, emptied by
    /// RunDrainLoopAsync. When Append returns false the limit has been hit and the session fails
    /// with "speech_buffer_limit".
    /// </summary>
    private readonly SpeechSendBuffer _sendBuffer = new();
    /// <summary>
    /// Counts finalize requests as they are sent and acknowledgements as "&lt;fin&gt;" tokens
    /// arrive. It is reset on reconnect and shutdown, so a new socket starts with no outstanding
    /// finalize.
    /// </summary>
    private readonly SpeechFinalizationLedger _finalizationLedger = new();
    /// <summary>
    /// Guards every mutable field below. Code that awaits takes what it needs under the lock,
    /// releases it, and then checks the generation again when it comes back.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Every audio byte sent during the current utterance. Replay after a reconnect and the
    /// tail-coverage check both read from it, mapping byte offsets to milliseconds through
    /// PcmAudioFormat.
    /// </summary>
    private readonly MemoryStream _utterAudio = new();
    private CancellationTokenSource? _sessionCts;
    private Task? _receiveLoopTask;
    private Task? _drainLoopTask;
    private Task? _watchdogTask;
    private ISpeechWebSocket? _socket;
    private SonioxAccess? _access;
    private Func<CancellationToken, Task<SonioxAccess>>? _refreshAccessAsync;
    private string? _configJson;
    private string? _traceId;
    private bool _closed;
    private bool _inUtterance;
    private string _finalText = string.Empty;
    private string _partialText = string.Empty;
    private DateTimeOffset _lastServerMessageUtc = DateTimeOffset.UtcNow;
    /// <summary>
    /// MinValue means no audio has been sent yet, so the watchdog's "audio sent in the last 1.5 s"
    /// test stays false until audio flows.
    /// </summary>
    private DateTimeOffset _lastAudioSentUtc = DateTimeOffset.MinValue;
    private bool _socketOnRelay;
    private bool _socketOpened;
    private bool _socketGotMessage;
    /// <summary>
    /// Set when a finalize is requested while no socket is open, or when one was outstanding at
    /// reconnect. OpenConnectionAsync sends it once the new socket is ready.
    /// </summary>
    private bool _pendingFinalize;
    /// <summary>
    /// Longest transcript seen before any reconnect. It is returned instead of the live text if
    /// recognition on the new connection ends up shorter.
    /// </summary>
    private string _recoveryText = string.Empty;

    // State
    private bool _gotFirstText;
    /// <summary>
    /// Bumped on every connection open, loss, failure and shutdown. Loops and handlers carry the
    /// value they started with and stop as soon as it differs.
    /// </summary>
    private int _connectionGeneration;
    private int _reconnects;
    private int _stallReconnects;
    private int _bytesSentOnConnection;
    /// <summary>
    /// Point in the utterance audio, in ms, where the current connection's timeline starts. Server
    /// end_ms values are relative to the connection, so coverage is this plus _lastFinalEndMs. For
    /// example, a reconnect at 4000 ms covered, followed by a token ending at 1200, gives 5200 ms
    /// covered.
    /// </summary>
    private int _utterAudioStartMs;
    /// <summary>
    /// Largest end_ms of a final token on the current connection. It is reset to 0 whenever a
    /// connection opens.
    /// </summary>
    private int _lastFinalEndMs;
    /// <summary>
    /// Completed with the transcript once the finalize is acknowledged, or when the session fails
    /// or shuts down. HandleConnectionLostAsync and EndUtteranceAsync replace it if it completed
    /// before a reconnect.
    /// </summary>
    private TaskCompletionSource<string>? _endWaiter;
    /// <summary>
    /// Tick count at which a finalize frame actually went out on the current socket. It is null
    /// until then, which EndUtteranceAsync uses to pick between the "unsent" and "sent" timeouts.
    /// </summary>
    private long? _finalizeSentAt;
    private long _connectionOpenedAt;

    /// <summary>
    /// Default time EndUtteranceAsync waits after the finalize is sent before it reconnects with
    /// "finalize_timeout".
    /// </summary>
    public static readonly TimeSpan FinalizeTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Hard limit on the whole EndUtteranceAsync wait, counted from the moment it starts polling,
    /// across every reconnect.
    /// </summary>
    public TimeSpan FinalizeCap { get; set; } = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Once a finalize has been out this long and no server message has arrived for the same span,
    /// the wait counts as "finalize_stalled".
    /// </summary>
    public TimeSpan FinalizeStallTimeout { get; set; } = TimeSpan.FromSeconds(3);
    /// <summary>
    /// If no finalize has been sent this long after the later of the wait starting and the
    /// connection opening, the wait counts as "finalize_unsent".
    /// </summary>
    public TimeSpan UnsentStallTimeout { get; set; } = TimeSpan.FromSeconds(6);
    public TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(StallSeconds);

    /// <summary>
    /// Monotonic milliseconds, used for every *At timestamp so clock changes cannot skew the
    /// timeouts.
    /// </summary>
    private static long Now => Environment.TickCount64;

    public SonioxSession(
        DiagnosticLogger logger,
        Func<ISpeechWebSocket>? socketFactory = null,
        RelayPreconnect? relayPreconnect = null,
        VoiceRelayRoute? relayRoute = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _socketFactory = socketFactory ?? (() => new ClientSpeechWebSocket());
        _relayPreconnect = relayPreconnect;
        _relayRoute = relayRoute ?? new VoiceRelayRoute();
    }

    /// <summary>
    /// Raised from HandleServerJson outside the lock after each message carrying tokens, with the
    /// full final text and the current partial.
    /// </summary>
    public event EventHandler<SonioxTranscriptUpdate>? TranscriptUpdated;
    public event EventHandler? FirstTextReceived;
    /// <summary>
    /// Raised by TriggerFailureLocked with the reason string while _gate is held, so handlers run
    /// inside the lock.
    /// </summary>
    public event EventHandler<string>? Failed;

    public int ReconnectCount => _reconnects;
    public int StallReconnectCount => _stallReconnects;
    /// <summary>
    /// Relative to the current connection, not to the whole utterance.
    /// </summary>
    public int LastFinalEndMs => _lastFinalEndMs;
    public bool IsClosed => _closed;

    /// <summary>
    /// Builds the session config message. Entries in extraContext are copied over the default
    /// context and can replace "terms". language_hints is sent only when non-empty and api_key only
    /// when given. StartAsync never passes a key; the relay path adds one in OpenConnectionAsync.
    /// </summary>
    public static string BuildConfigJson(
        IReadOnlyList<string> languageHints,
        IReadOnlyList<string>? terms = null,
        IReadOnlyDictionary<string, object>? extraContext = null,
        string? inlineApiKey = null)
    {
        var context = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["terms"] = terms ?? []
        };
        if (extraContext is not null)
        {
            foreach (var (key, value) in extraContext) context[key] = value;
        }
        var payload = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["model"] = "stt-rt-v5",
            ["audio_format"] = "s16le",
            ["sample_rate"] = PcmAudioFormat.SampleRate,
            ["num_channels"] = PcmAudioFormat.Channels,
            ["context"] = context,
            ["enable_language_identification"] = true
        };
        if (languageHints.Count > 0)
        {
            payload["language_hints"] = languageHints;
        }
        if (!string.IsNullOrEmpty(inlineApiKey))
        {
            payload["api_key"] = inlineApiKey;
        }
        return JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// Resets all per-utterance state and reopens a closed session. It must run before StartAsync:
    /// OpenConnectionAsync returns at once while _closed is set, SendAudio records audio only while
    /// _inUtterance is true, and reconnects fail without it.
    /// </summary>
    public void BeginUtterance(string? traceId = null)
    {
        lock (_gate)
        {
            _traceId = DiagnosticFields.IsValidTraceId(traceId) ? traceId : null;
            _recoveryText = string.Empty;
            _finalizeSentAt = null;
            _finalText = string.Empty;
            _partialText = string.Empty;
            _gotFirstText = false;
            _utterAudio.SetLength(0);
            _utterAudioStartMs = 0;
            _lastFinalEndMs = 0;
            _reconnects = 0;
            _stallReconnects = 0;
            _bytesSentOnConnection = 0;
            _inUtterance = true;
            _closed = false;
            _pendingFinalize = false;
            _lastServerMessageUtc = DateTimeOffset.UtcNow;
            _lastAudioSentUtc = DateTimeOffset.MinValue;
            _finalizationLedger.Reset();
            _sendBuffer.Clear();
        }
    }

    /// <summary>
    /// Stores the access and refresh delegate, builds the config, and replaces any earlier session
    /// token with one linked to the caller's. It then opens the first connection with no replay.
    /// </summary>
    public async Task StartAsync(
        SonioxAccess initialAccess,
        Func<CancellationToken, Task<SonioxAccess>> refreshAccessAsync,
        IReadOnlyList<string> languageHints,
        IReadOnlyList<string>? terms = null,
        IReadOnlyDictionary<string, object>? extraContext = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(initialAccess);
        lock (_gate)
        {
            _access = initialAccess;
            _refreshAccessAsync = refreshAccessAsync;
            _configJson = BuildConfigJson(languageHints, terms, extraContext);
            _sessionCts?.Cancel();
            _sessionCts?.Dispose();
            _sessionCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        }
        await OpenConnectionAsync([], _pendingFinalize).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies the span because the frame outlives the call inside the queue. It returns false once
    /// the session is closed or the queue overflows, and an overflow also fails the whole session.
    /// Empty input is accepted and does nothing.
    /// </summary>
    public bool SendAudio(ReadOnlySpan<byte> pcm16)
    {
        if (pcm16.IsEmpty) return true;
        var copy = pcm16.ToArray();
        lock (_gate)
        {
            if (_closed) return false;
            _bytesSentOnConnection += copy.Length;
            if (_inUtterance)
            {
                _utterAudio.Write(copy, 0, copy.Length);
                _lastAudioSentUtc = DateTimeOffset.UtcNow;
            }
            if (!_sendBuffer.Append(new OutboundSpeechFrame.Binary(copy)))
            {
                TriggerFailureLocked("speech_buffer_limit");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Requests a final result and waits for it, polling every 25 ms. A polling pass reconnects
    /// when the finalize is stuck, or when the server finished but voiced audio at the end was
    /// never covered. It fails when FinalizeCap runs out. If the session is already closed, it
    /// returns the current text right away.
    /// </summary>
    public async Task<string> EndUtteranceAsync(
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        string finalText;
        TaskCompletionSource<string> waiter;
        lock (_gate)
        {
            if (_closed)
            {
                return _finalText + _partialText;
            }
            waiter = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _endWaiter = waiter;
            EnqueueFinalizeLocked(FinalizationKind.End);
        }
        var waitStartedAt = Now;
        var finalizeTimeout = timeout ?? FinalizeTimeout;
        // Cancelling the caller's token shuts the session down, which completes the waiter and
        // ends the polling loop through _closed.
        using var cancelRegistration = cancellationToken.Register(() => _ = ShutdownAsync("cancelled"));
        while (true)
        {
            ISpeechWebSocket? oldSocket = null;
            int oldGen;
            double remaining;
            string? stallReason = null;
            bool waitFinished;

            lock (_gate)
            {
                if (_closed) break;
                oldSocket = _socket;
                oldGen = _connectionGeneration;
                // HandleConnectionLostAsync may swap in a fresh waiter, so the loop follows the
                // current one. After a failure the field is null and the local waiter, already
                // completed, is kept.
                waiter = _endWaiter ?? waiter;
                waitFinished = waiter.Task.IsCompleted;
                if (waitFinished)
                {
                    // The server finished, but the audio tail still needs checking. A large voiced
                    // stretch past the covered time is treated like a stall and replayed.
                    if (!NeedsTailRecoveryLocked()) break;
                    stallReason = "coverage_gap";
                }
                else
                {
                    // The checks run in order from hardest to softest. Once sent, the finalize
                    // gets finalizeTimeout outright, or FinalizeStallTimeout if the server is also
                    // silent. Unsent, it gets UnsentStallTimeout.
                    if (_finalizeSentAt.HasValue && Now - _finalizeSentAt.Value >= finalizeTimeout.TotalMilliseconds)
                        stallReason = "finalize_timeout";
                    else if (_finalizeSentAt.HasValue && Now - _finalizeSentAt.Value >= FinalizeStallTimeout.TotalMilliseconds &&
                        DateTimeOffset.UtcNow - _lastServerMessageUtc >= FinalizeStallTimeout)
                        stallReason = "finalize_stalled";
                    else if (!_finalizeSentAt.HasValue && Now - Math.Max(waitStartedAt, _connectionOpenedAt) >= UnsentStallTimeout.TotalMilliseconds)
                        stallReason = "finalize_unsent";
                }
            }
            // With the default cap of 20000 ms and 19000 ms already spent, remaining is 1000. A
            // stall found now fails the session, because fewer than 1500 ms are left for a
            // reconnect.
            remaining = FinalizeCap.TotalMilliseconds - (Now - waitStartedAt);
            if (remaining <= 0)
            {
                lock (_gate) TriggerFailureLocked("finalize_cap_timeout");
                break;
            }
            // A null socket means a reconnect is already under way, since
            // HandleConnectionLostAsync clears _socket, so no second one is started.
            if (stallReason is not null && oldSocket is not null)
            {
                lock (_gate)
                {
                    LogFinalizeLocked(stallReason);
                    if (remaining < 1500 || _reconnects >= MaxReconnects)
                    {
                        TriggerFailureLocked(stallReason);
                        break;
                    }
                    // A completed waiter would make the next pass stop at once. A fresh one waits
                    // for the finalize sent on the new connection.
                    if (waitFinished)
                    {
                        waiter = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                        _endWaiter = waiter;
                    }
                }
                // Started without awaiting so the polling keeps its timing. The generation check
                // inside drops the call if the connection changed since oldGen was read.
                _ = HandleConnectionLostAsync(oldSocket, oldGen, _socketOnRelay, stallReason);
            }
            await Task.Delay(25).ConfigureAwait(false);
        }
        lock (_gate)
        {
            _inUtterance = false;
            finalText = _finalText + _partialText;
            // A reconnect can recognize less than was shown before it. The longer pre-reconnect
            // snapshot wins.
            if (finalText.Length < _recoveryText.Length) finalText = _recoveryText;
            LogFinalizeLocked("complete");
        }
        // The result is already taken, so the socket is closed in the background without delaying
        // the caller.
        _ = ShutdownAsync("finished");
        return finalText;
    }

    /// <summary>
    /// Must be called under _gate, because it reads the queue size and the coverage fields.
    /// </summary>
    private void LogFinalizeLocked(string reason) =>
        _logger.Event("speech_finalize_wake", _traceId, new Dictionary<string, object>
        {
            ["reason"] = reason, ["queue_bytes"] = _sendBuffer.ByteCount,
            ["covered_ms"] = _utterAudioStartMs + _lastFinalEndMs
        });

    /// <summary>
    /// Scans the utterance audio in 1600-byte windows, each treated as 50 ms, and counts a window
    /// as voiced when its normalized RMS is above 0.024. It returns true when the last voiced
    /// window ends more than 2000 ms past the covered time and at least 1500 ms of voiced windows
    /// lie past it. For example, covered 3000, last voiced 6000 and 30 uncovered voiced windows
    /// gives true.
    /// </summary>
    private bool NeedsTailRecoveryLocked()
    {
        var audio = _utterAudio.GetBuffer();
        var count = (int)_utterAudio.Length;
        // Coverage is clamped to the audio actually recorded, so a server end_ms past the buffer
        // cannot push it beyond the data.
        var coveredMs = Math.Clamp(_utterAudioStartMs + _lastFinalEndMs, 0, count / PcmAudioFormat.BytesPerMillisecond);
        var lastVoicedMs = -1;
        var uncoveredVoicedMs = 0;
        for (var offset = 0; offset + 1 < count; offset += 1600)
        {
            // Rounds down to an even byte count so only whole 16-bit samples go into the RMS.
            var length = Math.Min(1600, count - offset) & ~1;
            if (PcmAudioFormat.ComputeNormalizedRms(audio.AsSpan(offset, length)) <= 0.024) continue;
            lastVoicedMs = offset / 1600 * 50 + 50;
            // Covered time is rounded down to a 50 ms window boundary, so a partly covered window
            // counts as uncovered.
            if (offset / 1600 >= coveredMs / 50) uncoveredVoicedMs += 50;
        }
        _logger.Event("speech_tail_coverage", _traceId, new Dictionary<string, object>
        { ["last_voiced_ms"] = lastVoicedMs, ["covered_ms"] = coveredMs, ["uncovered_voiced_ms"] = uncoveredVoicedMs });
        return lastVoicedMs - coveredMs > 2_000 && uncoveredVoicedMs >= 1_500;
    }

    /// <summary>
    /// Closes the session normally: it completes any waiter with the current text, cancels the
    /// session token so all loops stop, and closes the socket with the reason. Unlike
    /// TriggerFailureLocked, it does not raise Failed.
    /// </summary>
    public async Task ShutdownAsync(string reason = "closed")
    {
        ISpeechWebSocket? socketToClose;
        CancellationTokenSource? cts;
        TaskCompletionSource<string>? waiter;

        lock (_gate)
        {
            // Returns early only when everything is already torn down. After TriggerFailureLocked,
            // _sessionCts is still set, so this still runs once to dispose it.
            if (_closed && _sessionCts is null && _socket is null) return;
            _closed = true;
            _inUtterance = false;
            _connectionGeneration++;
            _sendBuffer.Clear();
            _finalizationLedger.Reset();
            socketToClose = _socket;
            _socket = null;
            cts = _sessionCts;
            _sessionCts = null;
            waiter = _endWaiter;
            _endWaiter = null;
        }

        waiter?.TrySetResult(_finalText + _partialText);
        if (cts is not null)
        {
            try { cts.Cancel(); } catch { }
            cts.Dispose();
        }

        if (socketToClose is not null)
        {
            try { await socketToClose.CloseAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None).ConfigureAwait(false); } catch { }
            try { await socketToClose.DisposeAsync().ConfigureAwait(false); } catch { }
        }
    }

    /// <summary>
    /// Queues a finalize frame when a socket is open. Otherwise it only sets _pendingFinalize,
    /// which the next successful OpenConnectionAsync turns into a real frame.
    /// </summary>
    private void EnqueueFinalizeLocked(FinalizationKind kind)
    {
        if (_socket is null || !_socketOpened)
        {
            _pendingFinalize = true;
            return;
        }
        if (!_sendBuffer.Append(new OutboundSpeechFrame.Text("{\"type\":\"finalize\"}")))
            TriggerFailureLocked("speech_buffer_limit");
    }

    /// <summary>
    /// Opens one connection, sends the config, and on success installs the socket, queues the
    /// replay and starts the three per-connection loops. Failures during connect go to
    /// HandleConnectionLostAsync, which counts toward the reconnect budget or the relay fallback.
    /// </summary>
    private async Task OpenConnectionAsync(IReadOnlyList<byte[]> replaySlices, bool finalizeImmediately)
    {
        SonioxAccess access;
        string? config;
        CancellationToken token;
        int generation;
        lock (_gate)
        {
            // Returns without effect until StartAsync has supplied access, config and a token, or
            // after the session is closed.
            if (_closed || _access is null || _configJson is null || _sessionCts is null) return;
            access = _access;
            config = _configJson;
            token = _sessionCts.Token;
            // Bumping the generation here invalidates the previous socket's loops before the new
            // socket exists.
            _connectionGeneration++;
            generation = _connectionGeneration;
            _socketOpened = false;
            _connectionOpenedAt = Now;
            _finalizeSentAt = null;
            _socketGotMessage = false;
            // end_ms restarts on each connection, so the old maximum would overstate coverage.
            _lastFinalEndMs = 0;
            _lastServerMessageUtc = DateTimeOffset.UtcNow;
        }

        var useRelay = _relayRoute.UsesRelay(access.RelayUrl, access.RelayTicket, allowRelayFallback: true);
        ISpeechWebSocket? socket = null;
        var fromPool = false;
        if (useRelay && access.RelayUrl is not null && !string.IsNullOrEmpty(access.RelayTicket))
        {
            // A warm socket from the preconnect pool is already connected, so ConnectAsync is
            // skipped for it.
            socket = _relayPreconnect?.TakeWarmSocket(access.RelayUrl, access.RelayTicket!);
            fromPool = socket is not null;
        }
        socket ??= _socketFactory();

        try
        {
            if (!fromPool)
            {
                var url = useRelay ? access.RelayUrl! : access.WebSocketUrl;
                // Direct connections authenticate with the key itself, relay connections with the
                // relay ticket. The trace header is added only on the relay.
                var authorization = useRelay ? access.RelayTicket! : access.Key;
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Authorization"] = $"Bearer {authorization}"
                };
                if (useRelay && !string.IsNullOrEmpty(_traceId))
                    headers["X-Fendania-Trace"] = _traceId!;
                await socket.ConnectAsync(url, headers, token).ConfigureAwait(false);
            }

            var payload = config;
            // On the relay the key travels inside the config message, so the config is parsed and
            // sent again with api_key added.
            if (useRelay)
            {
                using var doc = JsonDocument.Parse(config);
                var merged = JsonSerializer.Deserialize<Dictionary<string, object>>(doc.RootElement.GetRawText())!;
                merged["api_key"] = access.Key;
                payload = JsonSerializer.Serialize(merged);
            }
            await socket.SendTextAsync(payload, token).ConfigureAwait(false);
        }
        catch
        {
            await SafeDisposeSocketAsync(socket).ConfigureAwait(false);
            // The same generation is passed on, so this loss is handled only if nothing newer has
            // started.
            await HandleConnectionLostAsync(socket, generation, useRelay, "connect_failed").ConfigureAwait(false);
            return;
        }

        lock (_gate)
        {
            // A shutdown or another reconnect happened during the connect. This socket is stale
            // and is dropped.
            if (_closed || _connectionGeneration != generation)
            {
                _ = SafeDisposeSocketAsync(socket);
                return;
            }
            _socket = socket;
            _socketOnRelay = useRelay;
            _socketOpened = true;
            // Audio that arrived while reconnecting is newer than the replay: queue it after the replay.
            var live = new List<OutboundSpeechFrame>();
            while (_sendBuffer.Next() is { } queued) live.Add(queued);
            // Replay slices are older audio than the frames taken out above, so they must be
            // queued first.
            foreach (var slice in replaySlices)
                _sendBuffer.Append(new OutboundSpeechFrame.Binary(slice));
            foreach (var queued in live)
                _sendBuffer.Append(queued);
            // The finalize comes after all replayed and live audio, so it covers everything
            // recorded so far.
            if (finalizeImmediately || _pendingFinalize || _endWaiter is not null)
            {
                _pendingFinalize = false;
                EnqueueFinalizeLocked(_endWaiter is null ? FinalizationKind.Manual : FinalizationKind.End);
            }
            // All three loops share this socket, generation and token, and each ends as soon as
            // any of them no longer matches.
            _receiveLoopTask = RunReceiveLoopAsync(socket, generation, token);
            _drainLoopTask = RunDrainLoopAsync(socket, generation, token);
            _watchdogTask = RunWatchdogLoopAsync(socket, generation, token);
        }
    }

    /// <summary>
    /// Sends queued frames in order, sleeping 25 ms when the queue is empty. Each text frame is a
    /// finalize: it must be granted by the ledger first, and once sent it stamps _finalizeSentAt
    /// for EndUtteranceAsync. A send error hands the socket to HandleConnectionLostAsync.
    /// </summary>
    private async Task RunDrainLoopAsync(ISpeechWebSocket socket, int generation, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                OutboundSpeechFrame? frame;
                lock (_gate)
                {
                    if (_closed || _connectionGeneration != generation || !ReferenceEquals(_socket, socket)) return;
                    frame = _sendBuffer.Next();
                }
                if (frame is null)
                {
                    await Task.Delay(25, token).ConfigureAwait(false);
                    continue;
                }
                if (frame is OutboundSpeechFrame.Text text)
                {
                    lock (_gate)
                    {
                        if (_connectionGeneration != generation || _closed) return;
                        // A refusal from the ledger means too many finalize requests, which fails
                        // the session instead of sending another.
                        if (!_finalizationLedger.Request(FinalizationKind.End))
                        {
                            TriggerFailureLocked("speech_finalization_limit");
                            return;
                        }
                    }
                    await socket.SendTextAsync(text.Payload, token).ConfigureAwait(false);
                    // The stamp applies only if the connection is still current, so a late send
                    // cannot start the timer on a newer socket.
                    lock (_gate) { if (_connectionGeneration == generation && !_closed) _finalizeSentAt = Now; }
                    continue;
                }
                if (frame is OutboundSpeechFrame.Binary binary)
                    await socket.SendBinaryAsync(binary.Payload, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            await HandleConnectionLostAsync(socket, generation, _socketOnRelay, "audio_send_failed").ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads messages until cancelled. A close frame ends the session or reconnects depending on
    /// its code, and text messages go to HandleServerJson. Malformed JSON throws from there and
    /// lands in the general catch, which reconnects.
    /// </summary>
    private async Task RunReceiveLoopAsync(ISpeechWebSocket socket, int generation, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                var message = await socket.ReceiveAsync(token).ConfigureAwait(false);
                if (message.MessageType == SpeechWebSocketMessageType.Close)
                {
                    var closeCode = message.CloseStatus ?? 1006;
                    if (TerminalCloseCodes.Contains(closeCode))
                    {
                        lock (_gate) { TriggerFailureLocked("speech_rejected"); }
                        return;
                    }
                    await HandleConnectionLostAsync(socket, generation, _socketOnRelay, "connection_closed").ConfigureAwait(false);
                    return;
                }

                if (message.MessageType != SpeechWebSocketMessageType.Text || message.Payload.Length == 0)
                    continue;

                var json = Encoding.UTF8.GetString(message.Payload);
                HandleServerJson(json, socket, generation);
            }
        }
        catch (OperationCanceledException) { }
        catch
        {
            await HandleConnectionLostAsync(socket, generation, _socketOnRelay, "connection_lost").ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Checks once a second during an utterance. For example, audio sent within the last 1.5 s
    /// while the last server message came 9 s ago is past the 8 s StallTimeout, so the socket is
    /// reported as "stalled". When no audio is flowing, server silence is not treated as a stall.
    /// </summary>
    private async Task RunWatchdogLoopAsync(ISpeechWebSocket socket, int generation, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false);
                var stalled = false;
                lock (_gate)
                {
                    if (_closed || _connectionGeneration != generation || !_inUtterance) return;
                    var now = DateTimeOffset.UtcNow;
                    if ((now - _lastAudioSentUtc).TotalSeconds < 1.5 && (now - _lastServerMessageUtc) > StallTimeout)
                        stalled = true;
                }
                if (stalled)
                {
                    await HandleConnectionLostAsync(socket, generation, _socketOnRelay, "stalled").ConfigureAwait(false);
                    return;
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Applies one server message under the lock and raises the events afterwards. Final tokens are
    /// appended to _finalText. Non-final tokens rebuild _partialText from scratch on each message
    /// that carries tokens. A final "&lt;fin&gt;" accepted by the ledger completes the end waiter.
    /// </summary>
    private void HandleServerJson(string json, ISpeechWebSocket socket, int generation)
    {
        string? err = null;
        SonioxTranscriptUpdate? update = null;
        var firstText = false;
        TaskCompletionSource<string>? waiter = null;
        string? finalResult = null;

        lock (_gate)
        {
            // Messages from an old socket or generation are ignored, so a replaced connection
            // cannot change the transcript.
            if (_closed || _connectionGeneration != generation || !ReferenceEquals(_socket, socket)) return;
            _lastServerMessageUtc = DateTimeOffset.UtcNow;
            _socketGotMessage = true;

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Any message with error_type fails the session. err stops the events below from being
            // raised.
            if (root.TryGetProperty("error_type", out _))
            {
                TriggerFailureLocked("recognition_failed");
                err = "recognition_failed";
            }
            else
            {
                var partialBuilder = new StringBuilder();
                var isFinished = false;
                if (root.TryGetProperty("tokens", out var tokens) && tokens.ValueKind == JsonValueKind.Array)
                {
                    foreach (var token in tokens.EnumerateArray())
                    {
                        var text = token.TryGetProperty("text", out var te) && te.ValueKind == JsonValueKind.String ? te.GetString() : null;
                        if (text is null) continue;
                        var isFinal = token.TryGetProperty("is_final", out var fe) && fe.ValueKind == JsonValueKind.True;

                        if (text == "<fin>")
                        {
                            // The finalize counts as acknowledged only when the token is final and
                            // the ledger had a request outstanding.
                            if (isFinal && _finalizationLedger.Acknowledge()) isFinished = true;
                            continue;
                        }
                        if (text == "<end>")
                        {
                            continue;
                        }
                        if (isFinal)
                        {
                            _finalText += text;
                            if (token.TryGetProperty("end_ms", out var em) && em.TryGetInt32(out var endMs))
                                _lastFinalEndMs = Math.Max(_lastFinalEndMs, endMs);
                        }
                        else
                        {
                            partialBuilder.Append(text);
                        }
                    }

                    var rawPartial = partialBuilder.ToString();
                    (_finalText, _partialText) = CjkSpacing.Split(_finalText, rawPartial);
                    update = new SonioxTranscriptUpdate(_finalText, _partialText);
                    if (!_gotFirstText && !string.IsNullOrWhiteSpace(_finalText + _partialText))
                    {
                        _gotFirstText = true;
                        firstText = true;
                    }
                }

                // The server reports it is done without acknowledging the finalize while
                // EndUtteranceAsync is still waiting. A reconnect is scheduled on another task,
                // because this code holds the lock.
                if (root.TryGetProperty("finished", out var finEl) && finEl.ValueKind == JsonValueKind.True && !isFinished)
                {
                    var endWaiter = _endWaiter;
                    if (endWaiter is not null && !endWaiter.Task.IsCompleted)
                    {
                        _ = Task.Run(() => HandleConnectionLostAsync(socket, generation, _socketOnRelay, "finished_without_ack"));
                    }
                }

                if (isFinished)
                {
                    waiter = _endWaiter;
                    finalResult = _finalText + _partialText;
                }
            }
        }

        if (err is not null)
        {
            // TriggerFailureLocked has raised Failed already.
            return;
        }
        if (firstText)
        {
            FirstTextReceived?.Invoke(this, EventArgs.Empty);
        }
        if (update is not null)
        {
            TranscriptUpdated?.Invoke(this, update);
        }
        // The waiter is completed last, so listeners see the final TranscriptUpdated before
        // EndUtteranceAsync resumes.
        if (waiter is not null && finalResult is not null)
        {
            waiter.TrySetResult(finalResult);
        }
    }

    /// <summary>
    /// Handles a lost or stuck connection. It either fails the session or reconnects, replaying the
    /// audio after the covered point with the same utterance text. Several loops can report the
    /// same loss, and the generation check lets only the first act. The bump that follows stops the
    /// rest.
    /// </summary>
    private async Task HandleConnectionLostAsync(ISpeechWebSocket? oldSocket, int generation, bool wasOnRelay, string reason)
    {
        Func<CancellationToken, Task<SonioxAccess>>? refreshAccess;
        List<byte[]> replaySlices;
        int audioCoveredMs;
        bool shouldFinalize;
        CancellationToken cancelToken;

        lock (_gate)
        {
            if (_closed || _connectionGeneration != generation) return;
            _connectionGeneration++;
            _finalizeSentAt = null;
            _connectionOpenedAt = Now;
            var snapshot = _finalText + _partialText;
            // Saves the longest transcript so far, because the partial is dropped here and the
            // replay has to recognize it again.
            if (snapshot.Length > _recoveryText.Length) _recoveryText = snapshot;
            _partialText = string.Empty;
            if (_endWaiter?.Task is { IsCompleted: true })
                _endWaiter = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            LogFinalizeLocked(reason);

            var canReconnect = false;
            var isStall = reason == "stalled";
            // A failed relay marks the route as failed and reconnects without using either budget.
            // Only the session being in an utterance with access limits it.
            if (wasOnRelay)
            {
                if (_relayRoute.MarkFailed(reason))
                    _logger.Event("cleanup_transport", _traceId, new Dictionary<string, object>
                    { ["reason"] = reason, ["phase"] = _socketGotMessage ? "after_first_message" : "before_first_message" });
                canReconnect = _inUtterance && _access is not null;
            }
            else if (isStall ? _stallReconnects < MaxStallReconnects : _reconnects < MaxReconnects)
            {
                canReconnect = true;
            }

            if (!canReconnect || !_inUtterance || _access is null)
            {
                TriggerFailureLocked(reason);
                return;
            }

            if (!wasOnRelay)
            {
                if (isStall) _stallReconnects++; else _reconnects++;
            }
            // The queue and ledger are cleared below, so an outstanding finalize is carried across
            // as _pendingFinalize.
            if (_finalizationLedger.HasPendingManual || _endWaiter is not null)
                _pendingFinalize = true;
            // Audio frames dropped here were also written to _utterAudio during the utterance, and
            // they come back through the replay slices.
            _sendBuffer.Clear();
            _finalizationLedger.Reset();
            _socket = null;
            refreshAccess = _refreshAccessAsync;
            cancelToken = _sessionCts?.Token ?? CancellationToken.None;
            audioCoveredMs = Math.Max(0, _utterAudioStartMs + _lastFinalEndMs);
            shouldFinalize = _pendingFinalize || _endWaiter is not null;
            var audio = _utterAudio.ToArray();
            // Replay starts at the covered time. For example, 3000 ms covered means everything
            // from the byte offset for 3000 ms to the end is resent in slices of up to 32000
            // bytes.
            var replayStart = Math.Min(audio.Length, PcmAudioFormat.BytesForDurationMs(audioCoveredMs));
            replaySlices = [];
            for (var offset = replayStart; offset < audio.Length; offset += 32000)
            {
                var count = Math.Min(32000, audio.Length - offset);
                var slice = new byte[count];
                Buffer.BlockCopy(audio, offset, slice, 0, count);
                replaySlices.Add(slice);
            }
            _bytesSentOnConnection = audio.Length - replayStart;
            // The new connection's end_ms values count from the replay start, so they are offset
            // by this amount.
            _utterAudioStartMs = audioCoveredMs;
        }

        _ = SafeDisposeSocketAsync(oldSocket);

        if (refreshAccess is not null)
        {
            try
            {
                // Fresh access is fetched before every reconnect. If the fetch fails, the session
                // fails rather than reusing old credentials.
                var newAccess = await refreshAccess(cancelToken).ConfigureAwait(false);
                lock (_gate) { if (_closed) return; _access = newAccess; }
            }
            catch
            {
                lock (_gate) { TriggerFailureLocked("speech_access_unavailable"); return; }
            }
        }

        await OpenConnectionAsync(replaySlices, shouldFinalize).ConfigureAwait(false);
    }

    /// <summary>
    /// Fails the session once, because later calls see _closed. It completes the waiter with the
    /// current text so EndUtteranceAsync returns, drops the socket, and cancels the session token
    /// to stop the loops. Disposing the token is left to ShutdownAsync.
    /// </summary>
    private void TriggerFailureLocked(string reason)
    {
        if (_closed) return;
        LogFinalizeLocked(reason);
        _closed = true;
        _inUtterance = false;
        _connectionGeneration++;
        _sendBuffer.Clear();
        _finalizationLedger.Reset();
        var waiter = _endWaiter;
        _endWaiter = null;
        waiter?.TrySetResult(_finalText + _partialText);
        _ = SafeDisposeSocketAsync(_socket);
        _socket = null;
        _sessionCts?.Cancel();
        Failed?.Invoke(this, reason);
    }

    /// <summary>
    /// Disposes without letting errors escape, because callers often start it without awaiting.
    /// </summary>
    private static async Task SafeDisposeSocketAsync(ISpeechWebSocket? socket)
    {
        if (socket is null) return;
        try { await socket.DisposeAsync().ConfigureAwait(false); } catch { }
    }

    /// <summary>
    /// Shuts down before releasing the audio buffer, so no loop still writes to it afterwards.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await ShutdownAsync("disposed").ConfigureAwait(false);
        _utterAudio.Dispose();
    }
}
