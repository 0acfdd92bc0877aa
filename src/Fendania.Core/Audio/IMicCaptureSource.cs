namespace Fendania.Core.Audio;

/// <summary>
/// A microphone that <see cref="MicPrewarmEngine"/> drives: opened ahead of time, then started and
/// stopped per utterance, raising 16 kHz mono PCM16 frames with their RMS level while started.
/// <see cref="WasapiMicCaptureSource"/> is the Windows one.
/// </summary>
public interface IMicCaptureSource : IAsyncDisposable
{
    event EventHandler<PcmAudioFrame>? FrameCaptured;

    /// <summary>Opens the device (null: the default one) without capturing; reopening the open device is a no-op.</summary>
    Task OpenAsync(string? deviceId, CancellationToken cancellationToken);

    /// <summary>
    /// Frames are raised only after this and until StopAsync. The device is expected to be open.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Stops frames but leaves the device open.
    /// </summary>
    Task StopAsync();
}
