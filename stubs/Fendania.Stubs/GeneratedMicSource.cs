// Stand-in for the microphone (WasapiMicCaptureSource): plays a generated signal as 16 kHz mono
// PCM16 frames of 20 ms with their RMS level, then silence until it is stopped.
using System.Buffers.Binary;
using Fendania.Core.Audio;

namespace Fendania.Stubs;

public sealed class GeneratedMicSource : IMicCaptureSource
{
    private const int FrameMs = 20;

    private readonly byte[] _signal;
    private readonly TimeSpan _frameInterval;
    private TaskCompletionSource _played = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private CancellationTokenSource? _running;
    private Task? _loop;

    /// <param name="pcm16">The signal, 16 kHz mono PCM16.</param>
    /// <param name="speed">How many times faster than real time the frames come.</param>
    public GeneratedMicSource(byte[] pcm16, double speed = 1)
    {
        _signal = pcm16;
        _frameInterval = TimeSpan.FromMilliseconds(FrameMs / speed);
    }

    public event EventHandler<PcmAudioFrame>? FrameCaptured;

    /// <summary>Completes once every frame of the signal was delivered since the last start.</summary>
    public Task SignalPlayed => _played.Task;

    /// <summary>
    /// A voice-like signal: alternating stretches of a 220 Hz tone (voiced) and silence, starting voiced,
    /// e.g. Speech(1000, 600, 400) is 1 s of voice, 0.6 s of silence, 0.4 s of voice.
    /// </summary>
    public static byte[] Speech(params int[] voicedThenSilentMs)
    {
        var pcm = new byte[PcmAudioFormat.BytesForDurationMs(voicedThenSilentMs.Sum())];
        var sample = 0;
        for (var part = 0; part < voicedThenSilentMs.Length; part++)
        {
            var count = voicedThenSilentMs[part] * PcmAudioFormat.SampleRate / 1000;
            for (var i = 0; i < count; i++, sample++)
            {
                var value = part % 2 == 0 ? 0.3 * Math.Sin(2 * Math.PI * 220 * sample / PcmAudioFormat.SampleRate) : 0;
                BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(sample * 2, 2), (short)(value * short.MaxValue));
            }
        }
        return pcm;
    }

    public Task OpenAsync(string? deviceId, CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (_loop is null)
        {
            _played = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _running = new CancellationTokenSource();
            _loop = PlayAsync(_running.Token);
        }
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (_loop is null)
        {
            return;
        }
        _running!.Cancel();
        await _loop.ConfigureAwait(false);
        _loop = null;
    }

    private async Task PlayAsync(CancellationToken token)
    {
        var frameBytes = PcmAudioFormat.BytesForDurationMs(FrameMs);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (var index = 0; !token.IsCancellationRequested; index++)
        {
            var offset = index * frameBytes;
            var frame = new byte[frameBytes];
            if (offset < _signal.Length)
            {
                Buffer.BlockCopy(_signal, offset, frame, 0, Math.Min(frameBytes, _signal.Length - offset));
            }
            FrameCaptured?.Invoke(this, new PcmAudioFrame(frame, (float)PcmAudioFormat.ComputeNormalizedRms(frame), index * FrameMs));
            if (offset + frameBytes >= _signal.Length)
            {
                _played.TrySetResult();
            }
            var due = _frameInterval * (index + 1) - clock.Elapsed;
            if (due > TimeSpan.Zero)
            {
                try { await Task.Delay(due, token).ConfigureAwait(false); } catch (OperationCanceledException) { }
            }
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
}
