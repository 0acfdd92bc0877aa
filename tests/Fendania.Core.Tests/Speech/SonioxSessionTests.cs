/*
 * Tests SonioxSession against the signed-in device's server and against a socket that answers with
 * an error. A session starts with an access and a fetch delegate, which it calls again to
 * reconnect. It reports the transcript, a reason through Failed, and the final text from
 * EndUtteranceAsync. The tests cover a reconnect that replays only audio not yet covered by final
 * words, audio that arrives while reconnecting, a recognition error, a terminal close code, a
 * finalize that never comes, and CleanupBudget's two fallbacks.
 */
using System.Net.WebSockets;
using Fendania.Core.Audio;
using Fendania.Core.Net;
using Fendania.Core.Speech;
using Fendania.Stubs;

namespace Fendania.Core.Tests.Speech;

public sealed class SonioxSessionTests
{
    // Two words and a trailing silence: 2.6 s of audio.
    private static readonly byte[] TwoWords = GeneratedMicSource.Speech(1000, 600, 400, 600);

    /// <summary>
    /// A direct (no relay) session of a signed-in device that has sent <see cref="TwoWords"/>; with
    /// <paramref name="firstFinalAtMs"/>, it sends that much, then waits for the first final word.
    /// </summary>
    private static async Task<(SonioxSession Session, List<string> Failures)> SpeakAsync(TestDevice device, int firstFinalAtMs = 0)
    {
        Func<CancellationToken, Task<SonioxAccess>> fetch = ct => device.Api.FetchSonioxAccessAsync(false, null, false, null, ct);
        var session = new SonioxSession(device.Logger);
        var failures = new List<string>();
        session.Failed += (_, reason) => failures.Add(reason);
        var firstFinal = new TaskCompletionSource();
        // Completes on the first update with any final text, which is when audio before that point
        // no longer needs replaying.
        session.TranscriptUpdated += (_, update) => { if (update.FinalText.Length > 0) firstFinal.TrySetResult(); };
        session.BeginUtterance();
        await session.StartAsync(await fetch(CancellationToken.None), fetch, ["en"]);
        // Audio goes out in 640-byte chunks, so the signal length must be a multiple of 640 for
        // AsSpan not to throw. The pause for the first final word happens only if its byte offset
        // also falls on a 640-byte boundary.
        for (var offset = 0; offset < TwoWords.Length; offset += 640)
        {
            if (firstFinalAtMs > 0 && offset == PcmAudioFormat.BytesForDurationMs(firstFinalAtMs))
            {
                await firstFinal.Task.WaitAsync(TimeSpan.FromSeconds(5));
            }
            session.SendAudio(TwoWords.AsSpan(offset, 640));
        }
        return (session, failures);
    }

    [Fact]
    public async Task DroppedConnectionReconnectsReplaysOnlyTheUncoveredAudioAndFinalizes()
    {
        using var device = await TestDevice.CreateAsync();
        var email = await device.SignInAsync();
        var server = await StandIn.ServerAsync();
        // The server drops the connection after 1800 ms; the sender pauses at 1600 ms until the
        // first word is final, so the first word is final before the drop.
        server.DropSpeechConnection(email, afterAudioMs: 1800);

        var (session, failures) = await SpeakAsync(device, firstFinalAtMs: 1600);
        await using var _ = session;
        var text = await session.EndUtteranceAsync(TimeSpan.FromSeconds(5));

        Assert.Equal("lalalalala lala", text);
        Assert.Equal(1, session.ReconnectCount);
        Assert.Empty(failures);
        // The first word was final (it ended at 1 s) before the drop, so only the audio after it is sent again.
        Assert.Equal([1800, 2600 - 1000], server.SpeechConnectionsOf(email).Select(c => c.AudioMs));
    }

    [Fact]
    public async Task AudioThatArrivesWhileReconnectingIsSentAfterTheReplay()
    {
        using var device = await TestDevice.CreateAsync();
        var email = await device.SignInAsync();
        (await StandIn.ServerAsync()).DropSpeechConnection(email, afterAudioMs: 1800);
        Func<CancellationToken, Task<SonioxAccess>> fetch = ct => device.Api.FetchSonioxAccessAsync(false, null, false, null, ct);
        var reconnecting = new TaskCompletionSource();
        var resume = new TaskCompletionSource();
        await using var session = new SonioxSession(device.Logger);
        session.BeginUtterance();
        // The reconnect fetch signals that a reconnect began and then waits for resume, which
        // keeps the session reconnecting while the rest of the audio is sent.
        await session.StartAsync(await fetch(CancellationToken.None), async ct =>
        {
            reconnecting.TrySetResult();
            await resume.Task;
            return await fetch(ct);
        }, ["en"]);

        // The drop comes after 1.8 s of audio; the rest is spoken while the session reconnects.
        var dropAt = PcmAudioFormat.BytesForDurationMs(1800);
        session.SendAudio(TwoWords.AsSpan(0, dropAt));
        await reconnecting.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Sent while the session has no connection; the full text afterwards shows this audio was
        // kept and sent after the replay.
        session.SendAudio(TwoWords.AsSpan(dropAt));
        resume.SetResult();

        Assert.Equal("lalalalala lala", await session.EndUtteranceAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(1, session.ReconnectCount);
    }

    [Fact]
    public async Task ARecognitionErrorFailsTheSessionOnce()
    {
        using var device = await TestDevice.CreateAsync();
        var session = new SonioxSession(device.Logger, () => new ErrorSocket());
        await using var _ = session;
        var failures = new List<string>();
        session.Failed += (_, reason) => failures.Add(reason);
        session.BeginUtterance();
        // Any fetch for a reconnect would throw; the test expects exactly one failure reason.
        await session.StartAsync(SonioxAccess.Direct("key"), _ => throw new InvalidOperationException(), ["en"]);
        // Polls for up to 2 s until the session has closed.
        for (var i = 0; i < 100 && !session.IsClosed; i++) await Task.Delay(20);

        Assert.Equal(["recognition_failed"], failures);
    }

    /// <summary>A speech socket whose server answers the config with a recognition error.</summary>
    private sealed class ErrorSocket : ISpeechWebSocket
    {
        private bool _answered;
        public WebSocketState State => WebSocketState.Open;
        public Task ConnectAsync(Uri uri, IReadOnlyDictionary<string, string>? headers, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task SendTextAsync(string text, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task SendBinaryAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task CloseAsync(WebSocketCloseStatus closeStatus, string? statusDescription, CancellationToken cancellationToken) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;

        public async Task<SpeechWebSocketReceiveResult> ReceiveAsync(CancellationToken cancellationToken)
        {
            // Only the first receive answers; later ones wait until cancelled, so the session sees
            // exactly one message.
            if (_answered) await Task.Delay(Timeout.Infinite, cancellationToken);
            _answered = true;
            return new(SpeechWebSocketMessageType.Text, "{\"error_type\":\"bad_request\"}"u8.ToArray());
        }
    }

    [Fact]
    public async Task TerminalCloseCodeFailsTheSession()
    {
        using var device = await TestDevice.CreateAsync();
        var email = await device.SignInAsync();
        (await StandIn.ServerAsync()).CloseSpeechConnection(email, 4003);

        var (session, failures) = await SpeakAsync(device);
        await using var _ = session;
        for (var i = 0; i < 100 && !session.IsClosed; i++) await Task.Delay(20);

        Assert.True(session.IsClosed);
        Assert.Equal(["speech_rejected"], failures);
        Assert.Equal(0, session.ReconnectCount);
        Assert.Equal(string.Empty, await session.EndUtteranceAsync());
        // After the close, SendAudio returns false instead of sending.
        Assert.False(session.SendAudio(TwoWords.AsSpan(0, 640)));
    }

    [Fact]
    public async Task FinalizeThatNeverComesTimesOutWithTheTextHeardSoFar()
    {
        using var device = await TestDevice.CreateAsync();
        var email = await device.SignInAsync();
        (await StandIn.ServerAsync()).IgnoreSpeechFinalize(email, true);

        var (session, failures) = await SpeakAsync(device);
        await using var _ = session;
        await Task.Delay(300);
        var text = await session.EndUtteranceAsync(TimeSpan.FromMilliseconds(300));

        Assert.Equal("lalalalala lala", text);
        Assert.Equal(["finalize_timeout"], failures);
        Assert.Equal(SonioxSession.MaxReconnects, session.ReconnectCount);
    }

    [Fact]
    public async Task CleanupBudgetFallsBackToTheRawTextWhenCleanupOutlastsIt()
    {
        using var device = await TestDevice.CreateAsync();
        var email = await device.SignInAsync();
        (await StandIn.ServerAsync()).SetCleanupFault(email, CleanupFault.StallFirstAttempt);
        // The budget argument is ignored; only the cancellation token from CleanupBudget limits
        // the call.
        Func<TimeSpan, CancellationToken, Task<(string Text, string? Engine)>> cleanup = async (_, ct) =>
        {
            var answer = await device.Api.CleanupAsync("um lala", cancellationToken: ct);
            return (answer.Text, answer.Engine);
        };

        // 3 s budget for a short text, 2.7 s of it spent since the stop.
        var timedOut = await CleanupBudget.RunAsync("um lala", TimeSpan.FromMilliseconds(2700), cleanup, device.Logger);
        // With the whole 3 s spent, the result is the raw text with fallback_budget_exhausted.
        var exhausted = await CleanupBudget.RunAsync("um lala", TimeSpan.FromSeconds(3), cleanup, device.Logger);

        Assert.Equal(new CleanupGateResult("um lala", true, "fallback_timeout", true), timedOut);
        Assert.Equal(new CleanupGateResult("um lala", true, "fallback_budget_exhausted", true), exhausted);
    }
}
