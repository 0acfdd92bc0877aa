/*
 * Runs one dictation utterance at a time through Idle → Recording → CleaningUp → Idle,
 * coordinating microphone capture, ducking of other applications, cue sounds, the overlay, the
 * escape hotkey and a SonioxSession. Shared state sits behind _gate, and each utterance gets an
 * epoch number. Callbacks, finishers and buffer helpers compare against that epoch, so work left
 * over from a cancelled or superseded utterance is dropped. Starting fans each captured frame out
 * to the session, a capped in-memory PCM buffer and the waveform. Stopping finalizes the
 * transcript, post-processes it under CleanupBudget, raises UtteranceCompleted and prewarms the
 * relay. Cancelling bumps the epoch, tears everything down at once and reports a cancelled
 * outcome.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Fendania.Core.Audio;
using Fendania.Core.Diagnostics;
using Fendania.Core.Input;
using Fendania.Core.Net;

namespace Fendania.Core.Speech;

/// <summary>Host overlay surface.</summary>
public interface IDictationOverlayHost
{
    /// <summary>
    /// StartRecordingAsync passes 0.05 as the starting waveform level.
    /// </summary>
    void ShowRecording(float initialLevel = 0.05f);
    /// <summary>
    /// Receives the RMS level of each captured frame while recording.
    /// </summary>
    void UpdateWaveformLevel(float level);
    void ShowCleaningUp();
    void Hide();
}

/// <summary>
/// Mic prewarm → <see cref="SonioxSession"/> → cleanup.
/// </summary>
public sealed class DictationStateMachine
{
    /// <summary>
    /// Guards the phase, epoch, token source, transcript, active session and PCM buffer, which are
    /// read and written from hotkey, frame and session callbacks.
    /// </summary>
    private readonly object _gate = new();
    private readonly MicPrewarmEngine _mic;
    private readonly AudioDuckingCoordinator _ducker;
    private readonly BubbleSoundPlayer _bubble;
    private readonly GlobalHotkeyManager _hotkeys;
    private readonly IDictationOverlayHost _overlay;
    private readonly DiagnosticLogger _logger;
    /// <summary>
    /// Also handed to SonioxSession.StartAsync, so the session can fetch access again itself.
    /// </summary>
    private readonly Func<CancellationToken, Task<SonioxAccess>> _accessProvider;
    /// <summary>
    /// Takes the raw text, translate flag, translate target and token, and returns the refined text
    /// plus the engine name that is reported in the outcome.
    /// </summary>
    private readonly Func<string, bool, string, CancellationToken, Task<(string Refined, string Engine)>> _postProcessAsync;
    private readonly Func<ISpeechWebSocket>? _socketFactory;
    private readonly RelayPreconnect? _relayPreconnect;
    private readonly VoiceRelayRoute _relayRoute;

    private DictationPhase _phase = DictationPhase.Idle;
    /// <summary>
    /// Incremented by every start and every cancel. Any in-flight operation holding an older value
    /// treats itself as superseded.
    /// </summary>
    private int _utteranceEpoch;
    private CancellationTokenSource? _utteranceCts;
    private string _latestTranscript = string.Empty;
    private SonioxSession? _activeSession;
    private string _activeTraceId = string.Empty;
    private bool _activeTranslateRequested;
    private string? _activeTranslateTarget;
    /// <summary>
    /// Swapped out atomically by DetachFrameHandler, so only one caller unsubscribes a given
    /// handler.
    /// </summary>
    private EventHandler<PcmAudioFrame>? _frameHandler;
    /// <summary>
    /// Null outside an utterance. It is handed off or cleared by TakeUtterancePcm,
    /// ReleaseUtterancePcm and CancelAsync.
    /// </summary>
    private List<byte[]>? _utterancePcm;
    private int _utterancePcmBytes;
    /// <summary>
    /// Kept after start so PrewarmRelay can reuse its relay URL and ticket once the utterance ends.
    /// </summary>
    private SonioxAccess? _lastAccess;

    /// <summary>Caps the audio retained per utterance for history (~19 MB).</summary>
    public const int MaxRecordedPcmBytes = 19_200_000;

    /// <summary>
    /// Required collaborators throw on null. The socket factory and preconnect may be null, and a
    /// missing relay route defaults to a new VoiceRelayRoute.
    /// </summary>
    public DictationStateMachine(
        MicPrewarmEngine mic,
        AudioDuckingCoordinator ducker,
        BubbleSoundPlayer bubble,
        GlobalHotkeyManager hotkeys,
        IDictationOverlayHost overlay,
        DiagnosticLogger logger,
        Func<CancellationToken, Task<SonioxAccess>> fetchSoniox,
        Func<string, bool, string, CancellationToken, Task<(string Refined, string Engine)>> postProcess,
        Func<ISpeechWebSocket>? socketFactory = null,
        RelayPreconnect? relayPreconnect = null,
        VoiceRelayRoute? relayRoute = null)
    {
        _mic = mic ?? throw new ArgumentNullException(nameof(mic));
        _ducker = ducker ?? throw new ArgumentNullException(nameof(ducker));
        _bubble = bubble ?? throw new ArgumentNullException(nameof(bubble));
        _hotkeys = hotkeys ?? throw new ArgumentNullException(nameof(hotkeys));
        _overlay = overlay ?? throw new ArgumentNullException(nameof(overlay));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _accessProvider = fetchSoniox ?? throw new ArgumentNullException(nameof(fetchSoniox));
        _postProcessAsync = postProcess ?? throw new ArgumentNullException(nameof(postProcess));
        _socketFactory = socketFactory;
        _relayPreconnect = relayPreconnect;
        _relayRoute = relayRoute ?? new VoiceRelayRoute();
    }

    public DictationPhase Phase
    {
        get { lock (_gate) return _phase; }
    }

    public event EventHandler<DictationOutcome>? UtteranceCompleted;

    /// <summary>Global hotkey entry.</summary>
    public async Task ToggleAsync(
        bool translateMode = false,
        string? translateTarget = null,
        string? micDeviceId = null,
        IReadOnlyList<string>? languageHints = null,
        IReadOnlyList<string>? terms = null)
    {
        // The phase is read once. In CleaningUp the toggle does nothing, and Start and Stop
        // recheck the phase under the lock, so double presses are harmless.
        DictationPhase snapshot;
        lock (_gate) snapshot = _phase;

        if (snapshot == DictationPhase.Idle)
        {
            await StartRecordingAsync(translateMode, translateTarget, micDeviceId, languageHints, terms)
                .ConfigureAwait(false);
        }
        else if (snapshot == DictationPhase.Recording)
        {
            await StopAndProcessAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Opens an utterance: mic prewarm, overlay, Soniox session, and frame fan-out.</summary>
    public async Task StartRecordingAsync(
        bool translateMode = false,
        string? translateTarget = null,
        string? micDeviceId = null,
        IReadOnlyList<string>? languageHints = null,
        IReadOnlyList<string>? terms = null)
    {
        int epoch;
        CancellationTokenSource cts;
        SonioxSession session;
        string traceId;

        // Claims Recording and resets all per-utterance state atomically, so a concurrent second
        // start returns at the phase check.
        lock (_gate)
        {
            if (_phase != DictationPhase.Idle) return;
            _phase = DictationPhase.Recording;
            epoch = ++_utteranceEpoch;
            cts = new CancellationTokenSource();
            _utteranceCts = cts;
            _activeTranslateRequested = translateMode;
            _activeTranslateTarget = translateTarget;
            _latestTranscript = string.Empty;
            traceId = Guid.NewGuid().ToString("D");
            _activeTraceId = traceId;
            session = new SonioxSession(_logger, _socketFactory, _relayPreconnect, _relayRoute);
            _activeSession = session;
            _utterancePcm = new List<byte[]>();
            _utterancePcmBytes = 0;
        }

        // Side effects run outside the lock, after the phase has already been claimed.
        _hotkeys.ArmEscapeCancel();
        _ducker.DuckOtherApplications();
        _bubble.Play(BubbleCue.Start);
        _overlay.ShowRecording(0.05f);
        session.BeginUtterance(traceId);

        // Keeps the final text plus the trailing partial text. For example, final "hello " and
        // partial "wor" become "hello wor". Updates are ignored once this utterance is superseded
        // or Idle.
        session.TranscriptUpdated += (_, u) =>
        {
            lock (_gate)
            {
                if (_utteranceEpoch != epoch || _phase == DictationPhase.Idle) return;
                _latestTranscript = u.FinalText + u.PartialText;
            }
        };

        var hints = languageHints ?? SpeakLanguages.Effective();
        // Removes any handler left from an earlier utterance before subscribing the new one.
        DetachFrameHandler();
        _frameHandler = (_, frame) =>
        {
            // Drops frames once the utterance is cancelled or a newer one has begun, and
            // AppendUtterancePcm re-checks the epoch under the lock.
            if (_utteranceEpoch != epoch || cts.IsCancellationRequested) return;
            // Each frame is copied into its own array for the history buffer. The session send is
            // not awaited, so capture never waits on the network.
            AppendUtterancePcm(epoch, frame.Data.ToArray());
            _ = session.SendAudio(frame.Data);
            _overlay.UpdateWaveformLevel(frame.RmsLevel);
        };
        _mic.FrameCaptured += _frameHandler;

        try
        {
            // Capture starts before access is fetched, and frames already flow to the buffer and
            // to SendAudio during that fetch.
            await _mic.BeginUtteranceCaptureAsync(micDeviceId, cts.Token).ConfigureAwait(false);

            var access = await _accessProvider(cts.Token).ConfigureAwait(false);
            _lastAccess = access;
            // Cancel or a newer start may have happened while access was being fetched. The new
            // session is then shut down instead of started.
            if (_utteranceEpoch != epoch || cts.IsCancellationRequested)
            {
                await session.ShutdownAsync("superseded").ConfigureAwait(false);
                return;
            }

            await session.StartAsync(access, _accessProvider, hints, terms, null, cts.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Escape cancel path.
        }
        catch (Exception ex)
        {
            // The microphone or the speech session could not start: end the utterance instead of recording into nothing.
            _logger.Write("dictation start failed: " + ex.GetType().Name);
            // Only the same utterance is cancelled, so a late failure cannot end a newer
            // recording.
            if (_utteranceEpoch == epoch)
                await CancelAsync(keepForHistory: false).ConfigureAwait(false);
        }
    }

    /// <summary>Feed PCM manually when not using the <see cref="MicPrewarmEngine"/> event bridge.</summary>
    public void FeedAudioFrame(ReadOnlySpan<byte> pcm16, float rmsLevel = 0.2f)
    {
        // Only works while Recording. The session is read under the lock, but sending happens
        // outside it.
        SonioxSession? session;
        lock (_gate)
        {
            if (_phase != DictationPhase.Recording || _activeSession is null) return;
            session = _activeSession;
        }

        // Passing a null epoch skips the epoch check, leaving only the phase and buffer checks.
        AppendUtterancePcm(null, pcm16.ToArray());
        session.SendAudio(pcm16);
        _overlay.UpdateWaveformLevel(rmsLevel);
    }

    public async Task<DictationOutcome?> StopAndProcessAsync()
    {
        string traceId;
        bool translateMode;
        string? translateTarget;
        SonioxSession? session;
        CancellationTokenSource? cts;
        string rawText;
        string latestTranscript;
        int epoch;
        // Only Recording moves to CleaningUp. The session stays set here and is cleared later by
        // FinishToIdle.
        lock (_gate)
        {
            if (_phase != DictationPhase.Recording) return null;
            _phase = DictationPhase.CleaningUp;
            epoch = _utteranceEpoch;
            session = _activeSession;
            cts = _utteranceCts;
            translateMode = _activeTranslateRequested;
            translateTarget = _activeTranslateTarget;
            traceId = _activeTraceId;
            latestTranscript = _latestTranscript;
        }

        // The elapsed time is passed to CleanupBudget as time already spent on this stop.
        var stopwatch = Stopwatch.StartNew();
        _bubble.Play(BubbleCue.Stop);
        _overlay.ShowCleaningUp();
        // The sound, overlay and ducking respond at once, before the slow finalization work.
        _ducker.RestoreDuckedApplications();

        Exception? failure = null;
        DictationOutcome? outcome = null;
        try
        {
            // Capture ends before the handler is detached and the buffer is taken, so the last
            // frames are included.
            await _mic.EndUtteranceCaptureAsync().ConfigureAwait(false);
            DetachFrameHandler();
            // Returns null when the utterance was superseded or no audio was kept.
            var pcmSnap = TakeUtterancePcm(epoch);

            // Without a session, the last streamed transcript is used as the raw text.
            rawText = session is null
                ? latestTranscript
                : await session.EndUtteranceAsync(SonioxSession.FinalizeTimeout, cts?.Token ?? CancellationToken.None)
                    .ConfigureAwait(false);

            if (IsCancelledOrStale(epoch, cts))
            {
                outcome = null;
            }
            else
            {
                var deliverText = rawText;
                var engine = "raw";
                var fallback = false;
                var stale = false;

                // Blank or whitespace text skips post-processing and is delivered as-is with
                // engine "raw".
                if (!string.IsNullOrWhiteSpace(rawText))
                {
                    var gateResult = await CleanupBudget.RunAsync(
                        rawText,
                        stopwatch.Elapsed,
                        (remaining, ct) => _postProcessAsync(rawText, translateMode, translateTarget!, ct),
                        _logger,
                        traceId,
                        cts?.Token ?? CancellationToken.None).ConfigureAwait(false);

                    // Checked again after the await, because a cancel may have arrived during
                    // post-processing.
                    if (IsCancelledOrStale(epoch, cts))
                        stale = true;
                    else
                    {
                        deliverText = gateResult.Text;
                        engine = gateResult.Engine;
                        fallback = gateResult.UsedFallback;
                    }
                }

                if (!stale)
                {
                    // Returns false if a cancel or new start bumped the epoch, and in that case no
                    // outcome is raised.
                    if (!FinishToIdle(epoch, session))
                        outcome = null;
                    else
                    {
                        // Counts as translated only when translation was requested, no fallback
                        // was used, and the text is non-blank.
                        outcome = new DictationOutcome(
                            Cancelled: false,
                            Translated: translateMode && !fallback && !string.IsNullOrWhiteSpace(deliverText),
                            FinalText: deliverText,
                            RawText: rawText,
                            Engine: engine,
                            UsedFallback: fallback,
                            Pcm: pcmSnap);
                        // Raised outside the lock after returning to Idle, so a handler may
                        // already start the next utterance.
                        UtteranceCompleted?.Invoke(this, outcome);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // CancelAsync cancels the utterance token after it has reset state and before it
            // raises its own cancelled outcome, so this path just returns null.
            outcome = null;
        }
        catch (Exception ex)
        {
            // The failure is rethrown after the finally block, keeping its original stack through
            // ExceptionDispatchInfo.
            failure = ex;
            FinishToIdle(epoch, session);
        }
        finally
        {
            // The epoch checks keep this cleanup from detaching the handler or clearing the buffer
            // of an utterance that started in the meantime.
            if (_utteranceEpoch == epoch)
                DetachFrameHandler();
            ReleaseUtterancePcm(epoch);
            if (session is not null)
                await session.DisposeAsync().ConfigureAwait(false);
            // Runs after every stop attempt, whatever the result.
            PrewarmRelay();
        }

        if (failure is not null)
            ExceptionDispatchInfo.Capture(failure).Throw();

        return outcome;
    }

    /// <summary>Escape path — cancel in-flight utterance without running cleanup.</summary>
    public Task<DictationOutcome?> CancelByEscapeAsync() => CancelAsync(keepForHistory: true);

    /// <summary>
    /// Works from Recording or CleaningUp. With keepForHistory the outcome keeps the transcript and
    /// audio, and otherwise both are empty.
    /// </summary>
    public async Task<DictationOutcome?> CancelAsync(bool keepForHistory)
    {
        SonioxSession? session;
        string rawText;
        List<byte[]>? pcmChunks;
        int pcmBytes;
        CancellationTokenSource? cts;
        lock (_gate)
        {
            if (_phase == DictationPhase.Idle) return null;
            // Bumping the epoch invalidates every in-flight callback and stop path of this
            // utterance at once.
            _utteranceEpoch++;
            _phase = DictationPhase.Idle;
            session = _activeSession;
            _activeSession = null;
            cts = _utteranceCts;
            _utteranceCts = null;
            rawText = _latestTranscript;
            _latestTranscript = string.Empty;
            pcmChunks = _utterancePcm;
            pcmBytes = _utterancePcmBytes;
            _utterancePcm = null;
            _utterancePcmBytes = 0;
        }

        DetachFrameHandler();
        _hotkeys.DisarmEscapeCancel();
        _overlay.Hide();
        _ducker.RestoreDuckedApplications();

        if (cts is not null)
        {
            // Exceptions from the token's registered callbacks are swallowed so teardown
            // continues.
            try { cts.Cancel(); } catch { }
            cts.Dispose();
        }

        await _mic.EndUtteranceCaptureAsync().ConfigureAwait(false);
        if (session is not null)
        {
            await session.ShutdownAsync("cancelled").ConfigureAwait(false);
            await session.DisposeAsync().ConfigureAwait(false);
        }

        byte[]? audioPcm = null;
        // Chunks are concatenated in arrival order. For example, chunks of 3200 and 1600 bytes
        // give a 4800-byte array.
        if (keepForHistory && pcmChunks != null && pcmChunks.Count > 0 && pcmBytes > 0)
        {
            audioPcm = new byte[pcmBytes];
            var offset = 0;
            foreach (var chunk in pcmChunks)
            {
                Buffer.BlockCopy(chunk, 0, audioPcm, offset, chunk.Length);
                offset += chunk.Length;
            }
        }

        var outcome = new DictationOutcome(
            Cancelled: true,
            Translated: false,
            FinalText: string.Empty,
            RawText: keepForHistory ? rawText : string.Empty,
            Engine: "cancelled",
            UsedFallback: false,
            Pcm: audioPcm);
        // Raised for every cancel, including start failures where nothing is kept.
        UtteranceCompleted?.Invoke(this, outcome);
        return outcome;
    }

    private void AppendUtterancePcm(int? epoch, byte[] data)
    {
        if (data.Length == 0) return;
        lock (_gate)
        {
            if (epoch is { } e && _utteranceEpoch != e) return;
            if (_phase == DictationPhase.Idle || _utterancePcm is null) return;
            // Frames that would exceed the cap are skipped rather than truncated.
            if (_utterancePcmBytes + data.Length > MaxRecordedPcmBytes)
                return;
            _utterancePcm.Add(data);
            _utterancePcmBytes += data.Length;
        }
    }

    /// <summary>
    /// Detaches the list under the lock and merges it outside, so frame callbacks are not blocked
    /// during the copy.
    /// </summary>
    private byte[]? TakeUtterancePcm(int epoch)
    {
        List<byte[]>? chunks;
        int bytes;
        lock (_gate)
        {
            if (_utteranceEpoch != epoch || _utterancePcm is null) return null;
            chunks = _utterancePcm;
            bytes = _utterancePcmBytes;
            _utterancePcm = null;
            _utterancePcmBytes = 0;
        }

        if (bytes == 0) return null;
        var merged = new byte[bytes];
        var offset = 0;
        foreach (var chunk in chunks)
        {
            chunk.CopyTo(merged, offset);
            offset += chunk.Length;
        }
        return merged;
    }

    /// <summary>
    /// Clears the buffer only if no newer utterance has taken over since the epoch was captured.
    /// </summary>
    private void ReleaseUtterancePcm(int epoch)
    {
        lock (_gate)
        {
            if (_utteranceEpoch == epoch)
            {
                _utterancePcm = null;
                _utterancePcmBytes = 0;
            }
        }
    }

    /// <summary>
    /// Stale means the epoch changed, the phase went back to Idle, or the token was cancelled.
    /// </summary>
    private bool IsCancelledOrStale(int epoch, CancellationTokenSource? cts)
    {
        lock (_gate)
            return _utteranceEpoch != epoch
                   || _phase == DictationPhase.Idle
                   || (cts?.IsCancellationRequested ?? false);
    }

    /// <summary>
    /// Returns false without touching state if the utterance was superseded. The active session is
    /// cleared only if it is still the one this stop used.
    /// </summary>
    private bool FinishToIdle(int expectedEpoch, SonioxSession? expectedSession)
    {
        lock (_gate)
        {
            if (_utteranceEpoch != expectedEpoch) return false;
            _phase = DictationPhase.Idle;
            if (ReferenceEquals(_activeSession, expectedSession))
                _activeSession = null;
            _utteranceCts?.Dispose();
            _utteranceCts = null;
        }

        _hotkeys.DisarmEscapeCancel();
        _overlay.Hide();
        return true;
    }

    /// <summary>Parks a relay connection with the last access's ticket, so the next utterance attaches to it warm.</summary>
    private void PrewarmRelay()
    {
        // Needs both a relay URL and a ticket from the last access, plus the route's approval. The
        // preparation is fire-and-forget.
        if (_relayPreconnect is not null && _lastAccess is { RelayUrl: { } url, RelayTicket: { } ticket }
            && _relayRoute.UsesRelay(url, ticket, allowRelayFallback: true))
            _ = _relayPreconnect.PrepareAsync(url, ticket);
    }

    private void DetachFrameHandler()
    {
        // Interlocked.Exchange makes sure a concurrent stop and cancel never unsubscribe the same
        // handler twice.
        var handler = Interlocked.Exchange(ref _frameHandler, null);
        if (handler is not null)
            _mic.FrameCaptured -= handler;
    }
}
