namespace Fendania.Core.Audio;

/// <summary>
/// Keeps the microphone opened ahead of the hotkey so an utterance starts capturing at once, and
/// passes on the source's frames only between <see cref="BeginUtteranceCaptureAsync"/> and
/// <see cref="EndUtteranceCaptureAsync"/>.
/// </summary>
public sealed class MicPrewarmEngine : IAsyncDisposable
{
    private readonly IMicCaptureSource _source;
    /// <summary>
    /// Serializes open, start and stop. Frame delivery does not take the gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _opened;
    private string? _openedDeviceId;
    /// <summary>
    /// Volatile because frames arrive on the capture thread and read this flag without the gate.
    /// </summary>
    private volatile bool _capturing;

    public MicPrewarmEngine(IMicCaptureSource micSource)
    {
        _source = micSource ?? throw new ArgumentNullException(nameof(micSource));
        _source.FrameCaptured += OnSourceFrame;
    }

    /// <summary>Frames of the current utterance.</summary>
    public event EventHandler<PcmAudioFrame>? FrameCaptured;

    /// <summary>Opens the default microphone so the first utterance does not wait for it.</summary>
    public async Task WarmAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await OpenLockedAsync(null, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Starts capturing from <paramref name="deviceId"/> (null: the default microphone), opening it first when needed.</summary>
    public async Task BeginUtteranceCaptureAsync(string? deviceId, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A second begin while capturing is ignored, even for a different device id.
            if (_capturing)
            {
                return;
            }
            await OpenLockedAsync(deviceId, cancellationToken).ConfigureAwait(false);
            // Set before StartAsync so frames raised during start are forwarded. The catch clears
            // it again on failure.
            _capturing = true;
            await _source.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            _capturing = false;
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Stops passing frames on and stops the capture; the device stays open for the next utterance.</summary>
    public async Task EndUtteranceCaptureAsync()
    {
        // Takes no token, so ending a capture cannot be cancelled.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_capturing)
            {
                return;
            }
            // Cleared before stopping, so frames raised during the stop are dropped.
            _capturing = false;
            await _source.StopAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task OpenLockedAsync(string? deviceId, CancellationToken cancellationToken)
    {
        // Reopens only when the id differs. Null and an explicit id count as different even if
        // both mean the same device.
        if (_opened && string.Equals(_openedDeviceId, deviceId, StringComparison.Ordinal))
        {
            return;
        }
        await _source.OpenAsync(deviceId, cancellationToken).ConfigureAwait(false);
        _opened = true;
        _openedDeviceId = deviceId;
    }

    private void OnSourceFrame(object? sender, PcmAudioFrame frame)
    {
        if (_capturing)
        {
            FrameCaptured?.Invoke(this, frame);
        }
    }

    /// <summary>Ends any capture and lets go of the source; the source itself is disposed by its owner.</summary>
    public async ValueTask DisposeAsync()
    {
        await EndUtteranceCaptureAsync().ConfigureAwait(false);
        _source.FrameCaptured -= OnSourceFrame;
    }
}
