/*
 * Captures microphone audio through a WASAPI recorder and raises it as PCM frames with a level and
 * a timestamp. OpenAsync runs on the thread pool and replaces any recorder with a shared-mode,
 * event-driven one that uses 20 ms buffers and requests the dictation format; reopening the same
 * id keeps the existing recorder. StartAsync and StopAsync switch recording on and off. Every
 * change to the recorder happens under _gate, while frames are raised from the recorder's callback
 * outside the lock.
 */
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Fendania.Core.Audio;

/// <summary>
/// Microphone capture through WASAPI (NAudio) in shared mode, converted by the audio engine to
/// 16 kHz mono PCM16; each buffer becomes a <see cref="PcmAudioFrame"/> with its RMS level.
/// </summary>
public sealed class WasapiMicCaptureSource : IMicCaptureSource
{
    /// <summary>
    /// At 32 bytes per millisecond, a 20 ms buffer is nominally 640 bytes.
    /// </summary>
    private const int BufferMilliseconds = 20;

    private readonly object _gate = new();
    /// <summary>
    /// Frame timestamps are milliseconds since the last start from the stopped state.
    /// </summary>
    private readonly Stopwatch _clock = new();
    private MMDeviceEnumerator? _enumerator;
    private MMDevice? _device;
    private WasapiRecorder? _capture;
    private string? _deviceId;

    public event EventHandler<PcmAudioFrame>? FrameCaptured;

    public Task OpenAsync(string? deviceId, CancellationToken cancellationToken) => Task.Run(() =>
    {
        lock (_gate)
        {
            // The comparison is ordinal, so null and "" count as different ids even though both
            // select the default device, and switching between them rebuilds the recorder.
            if (_capture is not null && string.Equals(_deviceId, deviceId, StringComparison.Ordinal))
            {
                return;
            }
            CloseLocked();
            _enumerator = new MMDeviceEnumerator();
            _device = string.IsNullOrEmpty(deviceId)
                ? _enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
                : _enumerator.GetDevice(deviceId);
            _capture = new WasapiRecorderBuilder()
                .WithDevice(_device)
                .WithSharedMode()
                .WithEventSync()
                .WithBufferLength(BufferMilliseconds)
                .WithFormat(new WaveFormat(PcmAudioFormat.SampleRate, PcmAudioFormat.BitsPerSample, PcmAudioFormat.Channels))
                .Build();
            _capture.DataAvailable += OnDataAvailable;
            _deviceId = deviceId;
        }
    }, cancellationToken);

    public Task StartAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            var capture = _capture ?? throw new InvalidOperationException("The microphone is not open.");
            // Only a stopped recorder is started. A call made while it is starting or capturing
            // changes nothing and leaves the clock running.
            if (capture.CaptureState == CaptureState.Stopped)
            {
                _clock.Restart();
                capture.StartRecording();
            }
        }
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        lock (_gate)
        {
            // A recorder that is already stopping or stopped is left alone.
            if (_capture is { CaptureState: CaptureState.Capturing or CaptureState.Starting } capture)
            {
                capture.StopRecording();
            }
        }
        return Task.CompletedTask;
    }

    private void OnDataAvailable(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        if (buffer.Length < 2)
        {
            return;
        }
        // The length is cut to an even count so every 16-bit sample is whole: 641 bytes become
        // 640. The copy outlives the span, which is only valid during the callback.
        var data = buffer[..(buffer.Length & ~1)].ToArray();
        var level = (float)PcmAudioFormat.ComputeNormalizedRms(data);
        FrameCaptured?.Invoke(this, new PcmAudioFrame(data, level, _clock.ElapsedMilliseconds));
    }

    /// <summary>
    /// Callers hold _gate. The handler is detached first so a closing recorder raises no more
    /// frames.
    /// </summary>
    private void CloseLocked()
    {
        if (_capture is not null)
        {
            _capture.DataAvailable -= OnDataAvailable;
            if (_capture.CaptureState != CaptureState.Stopped)
            {
                _capture.StopRecording();
            }
            _capture.Dispose();
            _capture = null;
        }
        _device?.Dispose();
        _device = null;
        _enumerator?.Dispose();
        _enumerator = null;
        _deviceId = null;
    }

    public ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            CloseLocked();
        }
        return ValueTask.CompletedTask;
    }
}
