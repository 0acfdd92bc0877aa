/*
 * Builds a DictationStateMachine over a GeneratedMicSource that plays a given signal, a signed-in
 * TestDevice, and fakes for audio sessions, cue sounds, hotkeys and the overlay, so tests can
 * drive and inspect whole utterances. StartAsync toggles the machine on and waits until the
 * microphone has played the signal. StopAsync toggles it off and returns the last outcome that
 * UtteranceCompleted added to Outcomes. Post-processing calls the device's API for cleanup or
 * translation. DisposeAsync cancels any utterance before disposing the parts it uses.
 */
using Fendania.Core.Audio;
using Fendania.Core.Input;
using Fendania.Core.Localization;
using Fendania.Core.Speech;
using Fendania.Core.Storage;
using Fendania.Core.Sync;
using Fendania.Core.Text;
using Fendania.Core.Translation;
using Fendania.Stubs;

namespace Fendania.Core.Tests.Speech;

/// <summary>
/// DictationStateMachine joined as AppCoordinator joins it (access and post-processing through the
/// API client and the stand-in), over the microphone stand-in and fakes of the Windows parts.
/// </summary>
public sealed class DictationRig : IAsyncDisposable
{
    /// <summary>
    /// A process id distinct from this process and from the session with id 0, so ducking has
    /// exactly one foreign session to act on.
    /// </summary>
    public const int OtherAppPid = 4242;

    private DictationRig(TestDevice device, string email, byte[] signal, bool micFailsToStop)
    {
        Device = device;
        Email = email;
        Signal = signal;
        Mic = new GeneratedMicSource(signal, speed: 4);
        Settings = new AppSettingsStore(device.Credentials);
        History = new HistoryStore(device.Credentials);
        Dictionary = new DictionaryStore(device.Credentials);
        // Three render sessions keyed by instance id; DictationTests expect recording to mute only
        // "music" and to unmute it afterwards.
        Sessions = new FakeAudioSessions(
            new AudioSessionSnapshot("music", OtherAppPid, false, false),
            new AudioSessionSnapshot("system", 0, false, true),
            new AudioSessionSnapshot("self", Environment.ProcessId, false, false));
        Hotkeys = new GlobalHotkeyManager(HotkeyPlatform);
        // With micFailsToStop the prewarm engine gets a wrapper whose stop throws, which lets a
        // test check that a failed stop still ends the utterance.
        Machine = new DictationStateMachine(
            new MicPrewarmEngine(micFailsToStop ? new MicFailingToStop(Mic) : Mic),
            new AudioDuckingCoordinator(Sessions, device.Credentials.RootDirectory),
            new BubbleSoundPlayer(Cues),
            Hotkeys,
            Overlay,
            device.Logger,
            fetchSoniox: ct => device.Api.FetchSonioxAccessAsync(false, null, true, null, ct),
            postProcess: PostProcessUtteranceAsync,
            relayPreconnect: Relay);
        // Each completed utterance is appended here, and StopAsync returns the last one.
        Machine.UtteranceCompleted += (_, outcome) => Outcomes.Add(outcome);
        // The escape hotkey cancels without waiting; the discarded task lets the platform's event
        // handler return at once.
        Hotkeys.EscapeTriggered += (_, _) => _ = Machine.CancelByEscapeAsync();
    }

    public TestDevice Device { get; }
    public string Email { get; }
    public byte[] Signal { get; }
    public GeneratedMicSource Mic { get; }
    public AppSettingsStore Settings { get; }
    public HistoryStore History { get; }
    public DictionaryStore Dictionary { get; }
    public FakeAudioSessions Sessions { get; }
    public FakeCueSink Cues { get; } = new();
    public FakeHotkeyPlatform HotkeyPlatform { get; } = new();
    public GlobalHotkeyManager Hotkeys { get; }
    public FakeOverlay Overlay { get; } = new();
    public RelayPreconnect Relay { get; } = new();
    public DictationStateMachine Machine { get; }
    public List<DictationOutcome> Outcomes { get; } = new();

    /// <summary>A signed-in device whose microphone will play <paramref name="signal"/>.</summary>
    public static async Task<DictationRig> CreateAsync(byte[] signal, bool micFailsToStop = false)
    {
        var device = await TestDevice.CreateAsync();
        var email = await device.SignInAsync();
        return new DictationRig(device, email, signal, micFailsToStop);
    }

    /// <summary>The hotkey, as AppCoordinator.HandleHotkeyAsync starts an utterance; returns once the signal was spoken.</summary>
    public async Task StartAsync(bool translate = false, string? target = null)
    {
        // Passes the effective speak languages and the dictionary's active terms, the same inputs
        // a real start uses; awaiting SignalPlayed makes the whole signal available to the machine
        // before the caller stops it.
        await Machine.ToggleAsync(translate, target, null, SpeakLanguages.Effective(Settings.Current.SpeakLanguages), Dictionary.ActiveTerms);
        await Mic.SignalPlayed;
    }

    /// <summary>The hotkey again: stops, finalizes and post-processes; the outcome UtteranceCompleted raised.</summary>
    public async Task<DictationOutcome> StopAsync()
    {
        // Last() throws when no outcome was raised, for example when the stop itself failed.
        await Machine.ToggleAsync();
        return Outcomes.Last();
    }

    // AppCoordinator.PostProcessUtteranceAsync.
    private async Task<(string Text, string? Engine)> PostProcessUtteranceAsync(
        string rawText, bool translateMode, string? translateTarget, CancellationToken cancellationToken)
    {
        // Cleanup options come from the current settings and dictionary, so changes a test makes
        // before stopping are used.
        var settings = CleanupOptions.Build(Settings, Dictionary);
        // Translate mode needs a target: the null-forgiving call sends it through NormalizeCode as
        // given.
        if (translateMode)
        {
            var response = await Device.Api.TranslateAsync(rawText, TranslationTargets.NormalizeCode(translateTarget!), settings, null, true,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            return (response.Text, response.Engine);
        }
        var cleanup = await Device.Api.CleanupAsync(rawText, settings, null, true, cancellationToken: cancellationToken).ConfigureAwait(false);
        return (cleanup.Text, cleanup.Engine);
    }

    public async ValueTask DisposeAsync()
    {
        // Ends any utterance first, so the microphone, relay and hotkeys are released only after
        // the machine stops using them; the device goes last because the other parts were built
        // from it.
        await Machine.CancelAsync(false);
        await Mic.DisposeAsync();
        await Relay.DisposeAsync();
        Hotkeys.Dispose();
        Device.Dispose();
    }
}

public sealed class FakeAudioSessions(params AudioSessionSnapshot[] sessions) : IAudioSessionController
{
    /// <summary>
    /// ToDictionary throws on duplicate instance ids, so each session given to the constructor must
    /// have its own.
    /// </summary>
    private readonly Dictionary<string, AudioSessionSnapshot> _sessions = sessions.ToDictionary(s => s.SessionInstanceId);

    public AudioSessionSnapshot this[string id]
    {
        // The lock keeps the indexer, enumeration and muting consistent when the machine and the
        // test touch sessions from different threads.
        get { lock (_sessions) return _sessions[id]; }
        set { lock (_sessions) _sessions[id] = value; }
    }

    public IReadOnlyList<AudioSessionSnapshot> EnumerateRenderSessions()
    {
        // Returns a copy taken under the lock, so callers can iterate while mutes change.
        lock (_sessions) return _sessions.Values.ToList();
    }

    public bool TrySetSessionMute(string sessionInstanceId, bool mute)
    {
        lock (_sessions)
        {
            // An unknown session id reports failure and changes nothing.
            if (!_sessions.TryGetValue(sessionInstanceId, out var session)) return false;
            // Snapshots are records, so muting stores a changed copy in place of the old one.
            _sessions[sessionInstanceId] = session with { IsMuted = mute };
            return true;
        }
    }
}

/// <summary>A microphone that stops, then reports the device gone.</summary>
public sealed class MicFailingToStop(IMicCaptureSource inner) : IMicCaptureSource
{
    public event EventHandler<PcmAudioFrame>? FrameCaptured
    {
        add => inner.FrameCaptured += value;
        remove => inner.FrameCaptured -= value;
    }

    public Task OpenAsync(string? deviceId, CancellationToken cancellationToken) => inner.OpenAsync(deviceId, cancellationToken);
    public Task StartAsync(CancellationToken cancellationToken) => inner.StartAsync(cancellationToken);
    public ValueTask DisposeAsync() => inner.DisposeAsync();

    /// <summary>
    /// The inner source is stopped first, so capture really ends before the error is thrown.
    /// </summary>
    public async Task StopAsync()
    {
        await inner.StopAsync();
        throw new IOException("The microphone was removed.");
    }
}

public sealed class FakeCueSink : IBubbleAudioSink
{
    public List<byte[]> Played { get; } = new();
    public void PlayWav(byte[] wavBytes) => Played.Add(wavBytes);
}

public sealed class FakeHotkeyPlatform : IHotkeyPlatform
{
    public HashSet<int> Registered { get; } = new();
    public event EventHandler<int>? HotkeyPressed;

    public bool Register(int id, HotkeyModifiers modifiers, uint virtualKey, out int error)
    {
        error = 0;
        // Registering an id that is already held returns false; the error code is always 0.
        return Registered.Add(id);
    }

    public void Unregister(int id) => Registered.Remove(id);
    /// <summary>
    /// Raises the platform event as a real key press would, which is how tests trigger escape.
    /// </summary>
    public void Press(int id) => HotkeyPressed?.Invoke(this, id);
    public void Dispose() { }
}

public sealed class FakeOverlay : IDictationOverlayHost
{
    public List<string> Calls { get; } = new();
    /// <summary>
    /// Keeps the highest waveform level seen, so a test can tell that real audio levels reached the
    /// overlay.
    /// </summary>
    public float MaxLevel { get; private set; }
    public void ShowRecording(float initialLevel = 0.05f) => Calls.Add("recording");
    public void UpdateWaveformLevel(float level) => MaxLevel = Math.Max(MaxLevel, level);
    public void ShowCleaningUp() => Calls.Add("cleaning");
    public void Hide() => Calls.Add("hide");
}
