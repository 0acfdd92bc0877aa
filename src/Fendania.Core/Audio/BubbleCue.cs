namespace Fendania.Core.Audio;

/// <summary>The two bubble sounds: recording starts, recording stops.</summary>
public enum BubbleCue
{
    Start,
    Stop
}

/// <summary>Where <see cref="BubbleSoundPlayer"/> sends a cue's WAV bytes.</summary>
public interface IBubbleAudioSink
{
    /// <summary>
    /// Receives a whole WAV file, header included, not raw PCM.
    /// </summary>
    void PlayWav(byte[] wavBytes);
}
