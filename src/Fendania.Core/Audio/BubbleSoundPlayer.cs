namespace Fendania.Core.Audio;

/// <summary>
/// Plays bubble cues through the platform sink, synthesizing the WAV bytes
/// fresh on every cue. Why no cache: synthesis of these short cues is cheap,
/// and no reusable playback object is kept. This type stores the enabled flag
/// and volume only.
/// </summary>
public sealed class BubbleSoundPlayer
{
    private readonly IBubbleAudioSink _sink;
    private double _volume = 0.65;

    public bool Enabled { get; set; } = true;

    public BubbleSoundPlayer(IBubbleAudioSink? sink = null)
    {
        // A null sink falls back to the Win32 sink, so callers on other platforms or in tests pass
        // their own sink.
        _sink = sink ?? new Win32BubbleAudioSink();
    }

    /// <summary>Volume clamped to [0, 1]; effective gain is multiplied by the
    /// per-cue ceilings inside BubbleSoundSynth.</summary>
    public double Volume
    {
        get => _volume;
        set => _volume = Math.Clamp(value, 0, 1);
    }

    /// <summary>Plays the cue if enabled and the volume is audible; otherwise
    /// a complete no-op.</summary>
    public void Play(BubbleCue cue)
    {
        // Volumes at or below 0.001 skip synthesis entirely, so no WAV is built for an inaudible
        // cue.
        if (!Enabled || _volume <= 0.001)
        {
            return;
        }

        var wavBytes = BubbleSoundSynth.SynthesizeWav(cue, _volume);
        _sink.PlayWav(wavBytes);
    }
}
