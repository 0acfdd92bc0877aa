/*
 * Wires the dictation app together and routes each utterance from hotkey to delivered text. The
 * constructor builds the capture, ducking, hotkey, window and text-injection parts and a
 * DictationStateMachine, then subscribes to their events. A hotkey press in the Idle phase checks
 * the billing quota, remembers the foreground window and starts a stopwatch before recording
 * begins; a press while Recording stops and processes the audio. The state machine calls back into
 * PostProcessUtteranceAsync to clean up or translate the raw text, then raises UtteranceCompleted.
 * The completion handler injects the text into the remembered window, records history and updates
 * billing. Start is meant to run once after construction, and Dispose releases the windows and
 * audio resources.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Fendania.Core.Audio;
using Fendania.Core.Billing;
using Fendania.Core.Diagnostics;
using Fendania.Core.Input;
using Fendania.Core.Localization;
using Fendania.Core.Net;
using Fendania.Core.Speech;
using Fendania.Core.Storage;
using Fendania.Core.Sync;
using Fendania.Core.Text;
using Fendania.Core.Translation;
using Fendania.Core.Uploads;
using Fendania.Overlay;

namespace Fendania.App;

public sealed class AppCoordinator : IDisposable
{
    private readonly AppSettingsStore _settings;
    private readonly HistoryStore _history;
    private readonly DictionaryStore _dictionary;
    private readonly FendaniaApiClient _apiClient;
    private readonly BillingService _billing;
    private readonly UploadSpaceService _uploads;
    private readonly PersonalizationSyncClient _personalSync;
    private readonly HistoryCloudSyncClient _historySync;
    private readonly DiagnosticLogger _logger;

    private readonly WasapiMicCaptureSource _micSource;
    private readonly MicPrewarmEngine _micPrewarm;
    private readonly AudioDuckingCoordinator _ducker;
    private readonly GlobalHotkeyManager _hotkeys;
    private readonly RelayPreconnect _relayPreconnect;
    private readonly Win32WaveformPillWindow _pillWindow;
    private readonly DetachedResultWindow _detachedWindow;
    private readonly QuotaExhaustedWindow _quotaWindow;
    private readonly TextInjectionService _textInjector;
    private readonly DictationStateMachine _stateMachine;

    /// <summary>
    /// Set when recording starts and read when the utterance completes, so text goes back to the
    /// window the user was in even if focus has moved since. It is zero when not on Windows.
    /// </summary>
    private IntPtr _capturedTargetHwnd;
    /// <summary>
    /// A new stopwatch is created for each utterance. It stays null until the first dictation,
    /// which makes the elapsed time 0.
    /// </summary>
    private Stopwatch? _utteranceStopwatch;
    private bool _started;
    private bool _disposed;

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    public AppCoordinator(
        DpapiCredentialStore credentials,
        AppSettingsStore settings,
        HistoryStore history,
        DictionaryStore dictionary,
        BubbleSoundPlayer soundPlayer,
        FendaniaApiClient apiClient,
        BillingService billing,
        UploadSpaceService uploads,
        PersonalizationSyncClient personalSync,
        HistoryCloudSyncClient historySync,
        DiagnosticLogger logger)
    {
        // These two are used only inside the constructor, so they are null-checked but not stored.
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(soundPlayer);
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _dictionary = dictionary ?? throw new ArgumentNullException(nameof(dictionary));
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _billing = billing ?? throw new ArgumentNullException(nameof(billing));
        _uploads = uploads ?? throw new ArgumentNullException(nameof(uploads));
        _personalSync = personalSync ?? throw new ArgumentNullException(nameof(personalSync));
        _historySync = historySync ?? throw new ArgumentNullException(nameof(historySync));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        _micSource = new WasapiMicCaptureSource();
        _micPrewarm = new MicPrewarmEngine(_micSource);
        _ducker = new AudioDuckingCoordinator(new WindowsAudioSessionDucker(), credentials.RootDirectory);
        _hotkeys = new GlobalHotkeyManager();
        _relayPreconnect = new RelayPreconnect();

        _pillWindow = new Win32WaveformPillWindow();
        // The language is passed as a delegate and read on each call, so the window follows later
        // changes to the UI language setting.
        _detachedWindow = new DetachedResultWindow(language: () => _settings.ResolveUiLanguage());
        _quotaWindow = new QuotaExhaustedWindow();

        _textInjector = TextInjectionService.CreateDefault(_detachedWindow, _logger);
        _stateMachine = new DictationStateMachine(
            _micPrewarm,
            _ducker,
            soundPlayer,
            _hotkeys,
            _pillWindow,
            _logger,
            fetchSoniox: ct => _apiClient.FetchSonioxAccessAsync(false, null, true, null, ct),
            postProcess: PostProcessUtteranceAsync,
            relayPreconnect: _relayPreconnect);

        // Delivery runs fire-and-forget. The continuation runs only when the task faults, and it
        // logs just the type name of the base exception.
        _stateMachine.UtteranceCompleted += (_, outcome) => _ = HandleUtteranceCompletedAsync(outcome).ContinueWith(
            t => _logger.Write("utterance delivery failed: " + t.Exception!.GetBaseException().GetType().Name), TaskContinuationOptions.OnlyOnFaulted);
        _quotaWindow.UpgradeRequested += (_, _) => _ = _billing.StartCheckoutAsync();
        // Both hotkeys share one handler; the translation hotkey forces translate mode on for that
        // utterance.
        _hotkeys.DictationTriggered += (_, _) => _ = HandleHotkeyAsync(translateRequested: false);
        _hotkeys.TranslationTriggered += (_, _) => _ = HandleHotkeyAsync(translateRequested: true);
        _hotkeys.EscapeTriggered += (_, _) => _ = _stateMachine.CancelByEscapeAsync();
    }

    public void Start()
    {
        // Repeated calls, or calls after Dispose, do nothing.
        if (_started || _disposed) return;
        _started = true;
        _logger.Event("process_start", null, new Dictionary<string, object?> { ["reason"] = "launch" });
        // Stranded sessions are recovered before hotkeys are bound, so the recovery happens before
        // any dictation can be triggered from a hotkey.
        _ducker.RecoverStrandedSessions();
        RebindHotkeys();
        // The returned task is not awaited, so Start does not wait on the network.
        _apiClient.PrewarmHealthAsync();
        _ = WarmCapturePathAsync();
    }

    public void SetHotkeyCapturePaused(bool paused)
    {
        if (!_disposed) _hotkeys.IsCapturePaused = paused;
    }

    public void RebindHotkeys()
    {
        if (_disposed) return;
        var bindings = _settings.GetDictationHotkeys();
        // An empty list is passed through with no fallback. A non-empty list that
        // ConfigureDictationHotkeys rejects (returns false) is replaced by the single default
        // binding.
        if (bindings.Count == 0)
            _hotkeys.ConfigureDictationHotkeys(bindings);
        else if (!_hotkeys.ConfigureDictationHotkeys(bindings))
            _hotkeys.ConfigureDictationHotkey(HotkeyBinding.DefaultDictationFallback);
        // Translation hotkeys get no fallback binding.
        _hotkeys.ConfigureTranslationHotkeys(_settings.GetTranslationHotkeys());
    }

    public void HandleAccountChanged()
    {
        // The cancel is not awaited, so the windows below are hidden without waiting for the state
        // machine to finish.
        _stateMachine.CancelAsync(false);
        _pillWindow.Hide();
        _detachedWindow.Dismiss();
        _quotaWindow.Hide();
        _billing.ResetForOwnerChange();
        _uploads.HandleAccountChanged();
        // Settings are reloaded before rebinding, so the hotkeys come from the new owner's
        // settings.
        _settings.ReloadForActiveOwner();
        RebindHotkeys();
    }

    public void OnSessionReady()
    {
        // All refreshes start together and none are awaited.
        _ = _billing.RefreshAsync(true);
        _ = _uploads.RefreshIndexAsync();
        if (_settings.Current.CloudSyncEnabled)
            _ = _dictionary.SyncAsync(_personalSync, Array.Empty<PersonalWireOperation>());
        if (_settings.Current.SyncHistory)
            _ = _historySync.SyncOnceAsync(_settings.Current.HistoryDays);
    }

    private async Task WarmCapturePathAsync()
    {
        try
        {
            await _micPrewarm.WarmAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failure is logged by exception type and swallowed, so warming the mic never breaks
            // startup.
            _logger.Write("mic prewarm skipped: " + ex.GetType().Name);
        }
    }

    private async Task HandleHotkeyAsync(bool translateRequested)
    {
        if (_disposed) return;
        // Presses in any phase other than Idle or Recording are ignored.
        if (_stateMachine.Phase == DictationPhase.Idle)
        {
            // When the quota is used up, the quota window is shown and recording never starts.
            if (!_billing.CanBeginSentence())
            {
                var language = _settings.ResolveUiLanguage();
                var plan = _billing.CurrentPlan;
                // With no plan loaded, the reset text falls back to a fixed "Monday" label in the
                // UI language.
                var resetText = plan is null
                    ? I18n.L(language, "Monday", "周一")
                    : QuotaDisplay.FormatResetText(plan, language);
                // The second argument is true unless the current plan is Pro, and this includes
                // the case where there is no plan.
                _quotaWindow.Show(resetText, !(_billing.CurrentPlan?.IsPro ?? false), I18n.IsChinese(language));
                return;
            }
            _quotaWindow.Hide();
            _capturedTargetHwnd = OperatingSystem.IsWindows() ? GetForegroundWindow() : IntPtr.Zero;
            _utteranceStopwatch = Stopwatch.StartNew();
            // Translation is on if this hotkey asked for it or if translation mode is enabled in
            // settings.
            var translate = translateRequested || _settings.Current.TranslationModeEnabled;
            var target = TranslationTargets.NormalizeCode(_settings.Current.ActiveTranslateTarget);
            var speakLanguages = SpeakLanguages.Effective(_settings.Current.SpeakLanguages);
            var terms = _dictionary.ActiveTerms;
            await _stateMachine.ToggleAsync(translate, target, null, speakLanguages, terms).ConfigureAwait(false);
        }
        else if (_stateMachine.Phase == DictationPhase.Recording)
        {
            await _stateMachine.StopAndProcessAsync().ConfigureAwait(false);
        }
    }

    private async Task<(string Text, string? Engine)> PostProcessUtteranceAsync(
        string rawText,
        bool translateMode,
        string? translateTarget,
        CancellationToken cancellationToken)
    {
        // The same options are built for both the cleanup path and the translate path.
        var options = BuildCleanupOptions();
        if (translateMode)
        {
            var response = await _apiClient.TranslateAsync(
                rawText,
                TranslationTargets.NormalizeCode(translateTarget),
                options,
                null,
                true,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            return (response.Text, response.Engine);
        }

        var cleanup = await _apiClient.CleanupAsync(rawText, options, null, true, cancellationToken: cancellationToken).ConfigureAwait(false);
        return (cleanup.Text, cleanup.Engine);
    }

    public IReadOnlyDictionary<string, object?> BuildCleanupOptions()
    {
        return CleanupOptions.Build(_settings, _dictionary);
    }

    private async Task HandleUtteranceCompletedAsync(DictationOutcome outcome)
    {
        // The value is clamped to fit an int; a null stopwatch gives 0.
        var elapsedMs = (int)Math.Min(int.MaxValue, _utteranceStopwatch?.ElapsedMilliseconds ?? 0);
        // Settings are read once, so changes made during the awaits below do not mix old and new
        // values.
        var snapshot = _settings.Current;

        if (outcome.Cancelled)
        {
            // A cancelled utterance is recorded with voice-text sharing forced off. It is never
            // injected or billed.
            UtteranceHistory.Record(_history, outcome, elapsedMs, snapshot.SaveHistory, snapshot.HistoryDays, false, logSink: _logger.Write);
            return;
        }

        // Empty or whitespace-only text is neither injected, recorded nor billed.
        if (string.IsNullOrWhiteSpace(outcome.FinalText)) return;

        nint targetHwnd = 0;
        nint currentForeground = 0;
        if (OperatingSystem.IsWindows())
        {
            currentForeground = GetForegroundWindow();
            // If no window was captured at start, the window in front now is used instead.
            targetHwnd = _capturedTargetHwnd != 0 ? _capturedTargetHwnd : currentForeground;
        }

        await _textInjector.InjectAsync(
            outcome.FinalText,
            targetHwnd,
            null,
            null,
            CancellationToken.None,
            currentForeground,
            OperatingSystem.IsWindows()).ConfigureAwait(false);
        // History is recorded only after injection has finished.
        UtteranceHistory.Record(_history, outcome, elapsedMs, snapshot.SaveHistory, snapshot.HistoryDays, snapshot.VoiceTextSharing, logSink: _logger.Write);

        _billing.AddUsage(elapsedMs, false);
        // Raw words are counted when the raw engine produced the text or a fallback was used.
        if (string.Equals(outcome.Engine, "raw", StringComparison.OrdinalIgnoreCase) || outcome.UsedFallback)
            _billing.AddRawWords(outcome.FinalText);
        await _billing.RefreshAfterUtteranceAsync().ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Hotkeys are disposed first, so no new dictation can start while the other parts are
        // being released.
        _hotkeys.Dispose();
        _pillWindow.Dispose();
        _detachedWindow.Dispose();
        _quotaWindow.Dispose();
        // Each disposal blocks until it is done. The prewarm engine wraps the mic source, so it is
        // released before the source.
        _micPrewarm.DisposeAsync().AsTask().Wait();
        _micSource.DisposeAsync().AsTask().Wait();
        _relayPreconnect.DisposeAsync().AsTask().Wait();
    }
}
