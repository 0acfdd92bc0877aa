/*
 * Drives whole utterances through DictationRig and checks what each step leaves behind: machine
 * phase, muted sessions, the escape hotkey, cue sounds, overlay calls, server connections,
 * history, billing and the warm relay slot. Tests cover a normal cleanup, translation and its
 * fallback on a server error, a start refused when signed out, a microphone that fails as it
 * stops, and escape during recording. In each of these tests the utterance ends Idle, with the
 * music session unmuted and the escape hotkey released.
 */
using Fendania.Core.Audio;
using Fendania.Core.Billing;
using Fendania.Core.Input;
using Fendania.Core.Speech;
using Fendania.Core.Storage;
using Fendania.Stubs;

namespace Fendania.Core.Tests.Speech;

public sealed class DictationTests
{
    // 1 s of voice, 0.6 s of silence, 0.4 s of voice: the stand-in hears two words, "la" per 200 ms of voice.
    private static readonly byte[] TwoWords = GeneratedMicSource.Speech(1000, 600, 400);
    /// <summary>
    /// 1000 ms of voice gives five "la" and 400 ms gives two, hence "lalalalala lala".
    /// </summary>
    private const string TwoWordsRaw = "lalalalala lala";

    [Fact]
    public async Task J5_HotkeyTwiceCleansTheUtteranceAndRecordsItWithAudio()
    {
        await using var rig = await DictationRig.CreateAsync(TwoWords);

        await rig.StartAsync();
        Assert.Equal(DictationPhase.Recording, rig.Machine.Phase);
        // While recording, only the other app's session is muted and the escape hotkey is
        // registered.
        Assert.True(rig.Sessions["music"].IsMuted);
        Assert.False(rig.Sessions["system"].IsMuted || rig.Sessions["self"].IsMuted);
        Assert.Contains(GlobalHotkeyManager.EscapeCancelHotkeyId, rig.HotkeyPlatform.Registered);

        var outcome = await rig.StopAsync();

        Assert.False(outcome.Cancelled || outcome.Translated || outcome.UsedFallback);
        Assert.Equal(TwoWordsRaw, outcome.RawText);
        Assert.Equal("Lalalalala lala.", outcome.FinalText);
        Assert.Equal("stand-in-cleanup", outcome.Engine);
        // The captured PCM can run past the signal, so only its first part is compared.
        Assert.Equal(TwoWords, outcome.Pcm![..TwoWords.Length]);
        Assert.Equal(DictationPhase.Idle, rig.Machine.Phase);
        Assert.False(rig.Sessions["music"].IsMuted);
        Assert.DoesNotContain(GlobalHotkeyManager.EscapeCancelHotkeyId, rig.HotkeyPlatform.Registered);
        Assert.Equal([BubbleSoundSynth.SynthesizeWav(BubbleCue.Start), BubbleSoundSynth.SynthesizeWav(BubbleCue.Stop)], rig.Cues.Played);
        Assert.Equal(["recording", "cleaning", "hide"], rig.Overlay.Calls);
        Assert.True(rig.Overlay.MaxLevel > 0.1f);
        // One speech connection was opened for the utterance, and it went through the relay.
        Assert.Equal([true], (await StandIn.ServerAsync()).SpeechConnectionsOf(rig.Email).Select(c => c.Relay));

        // Recording with history on and no retention limit, as the app does after a completed
        // utterance.
        var entry = UtteranceHistory.Record(rig.History, outcome, 2000, true, 0, false, logSink: rig.Device.Logger.Write);
        Assert.Equal(TwoWordsRaw, entry!.Raw);
        Assert.Equal(outcome.FinalText, rig.History.Query().Single().Clean);
        Assert.Equal(HistoryAudioStore.Wav(outcome.Pcm), rig.History.ReadAudio(entry.Id));

        // The server counted the words it cleaned (AppCoordinator counts only raw or fallback words).
        var billing = new BillingService(rig.Device.Api, rig.Device.Credentials, rig.Device.Logger);
        await billing.RefreshAfterUtteranceAsync();
        // The server counted both words of the cleaned text.
        Assert.Equal(2, billing.CurrentPlan!.WordsUsed);

        // The relay connection of the next utterance is parked with this access's ticket.
        for (var i = 0; i < 100 && !rig.Relay.HasWarmSlot; i++) await Task.Delay(20);
        Assert.True(rig.Relay.HasWarmSlot);
    }

    [Fact]
    public async Task J6_TranslateModeGivesTheTranslationAndAServerErrorTheRawText()
    {
        await using var rig = await DictationRig.CreateAsync(TwoWords);

        await rig.StartAsync(translate: true, target: "French");
        var translated = await rig.StopAsync();
        Assert.True(translated.Translated);
        Assert.False(translated.UsedFallback);
        // Translation prefixes the target name to the cleaned text.
        Assert.Equal("[French] Lalalalala lala.", translated.FinalText);
        Assert.Equal(TwoWordsRaw, translated.RawText);

        (await StandIn.ServerAsync()).SetCleanupFault(rig.Email, CleanupFault.ServerError);
        await rig.StartAsync(translate: true, target: "French");
        var fallback = await rig.StopAsync();
        Assert.True(fallback.UsedFallback);
        Assert.False(fallback.Translated);
        Assert.Equal(TwoWordsRaw, fallback.FinalText);
        Assert.Equal("fallback_error", fallback.Engine);
    }

    [Fact]
    public async Task J5_AFailedStartOrStopEndsTheUtteranceAndReleasesWhatItHeld()
    {
        // Signed out: the speech access is refused, so the hotkey's utterance ends at once.
        await using var refused = await DictationRig.CreateAsync(TwoWords);
        refused.Device.Credentials.ClearPersonalSession();
        await refused.Machine.ToggleAsync();
        Assert.Equal(DictationPhase.Idle, refused.Machine.Phase);
        // The overlay showed recording and then hid without a cleaning step, because nothing was
        // captured to process.
        Assert.Equal(["recording", "hide"], refused.Overlay.Calls);
        Assert.False(refused.Sessions["music"].IsMuted);
        Assert.Empty(refused.HotkeyPlatform.Registered);

        // The microphone fails as it stops: the error reaches the caller, and the next hotkey starts again.
        await using var rig = await DictationRig.CreateAsync(TwoWords, micFailsToStop: true);
        await rig.StartAsync();
        // The stop error is rethrown to the caller, yet the machine is already Idle and the escape
        // hotkey released, so a later hotkey can start again.
        await Assert.ThrowsAsync<IOException>(() => rig.Machine.StopAndProcessAsync());
        Assert.Equal(DictationPhase.Idle, rig.Machine.Phase);
        Assert.Equal(["recording", "cleaning", "hide"], rig.Overlay.Calls);
        Assert.DoesNotContain(GlobalHotkeyManager.EscapeCancelHotkeyId, rig.HotkeyPlatform.Registered);
    }

    [Fact]
    public async Task J7_EscapeWhileRecordingCancelsAndKeepsTheRawText()
    {
        await using var rig = await DictationRig.CreateAsync(TwoWords);
        var server = await StandIn.ServerAsync();

        await rig.StartAsync();
        // 2000 ms of signal plus 300 ms; waiting until the server has received 2300 ms, for up to
        // 4 s, then another 100 ms, lets both words become final before escape.
        var heardMs = 1000 + 600 + 400 + 300;
        for (var i = 0; i < 200 && server.SpeechConnectionsOf(rig.Email).Sum(c => c.AudioMs) < heardMs; i++) await Task.Delay(20);
        await Task.Delay(100);
        rig.HotkeyPlatform.Press(GlobalHotkeyManager.EscapeCancelHotkeyId);
        // Escape cancels in the background, so the outcome is polled for up to 2 s.
        for (var i = 0; i < 100 && rig.Outcomes.Count == 0; i++) await Task.Delay(20);

        var outcome = Assert.Single(rig.Outcomes);
        Assert.True(outcome.Cancelled);
        Assert.Equal(TwoWordsRaw, outcome.RawText);
        Assert.Equal(string.Empty, outcome.FinalText);
        Assert.Equal(DictationPhase.Idle, rig.Machine.Phase);
        Assert.False(rig.Sessions["music"].IsMuted);
        Assert.Empty(rig.HotkeyPlatform.Registered);
        // Once cancelled, there is nothing to stop, and StopAndProcessAsync returns null.
        Assert.Null(await rig.Machine.StopAndProcessAsync());
    }
}
