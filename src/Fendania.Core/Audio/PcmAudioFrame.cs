namespace Fendania.Core.Audio;

/// <summary>
/// One chunk of captured 16 kHz mono PCM16 LE audio.
/// </summary>
/// <param name="Data">Raw PCM16 little-endian samples, mono, 16 kHz.</param>
/// <param name="RmsLevel">Normalized 0..1 RMS for the live level meter.</param>
/// <param name="TimestampMs">Capture-relative timestamp in milliseconds.</param>
public sealed record PcmAudioFrame(byte[] Data, float RmsLevel, long TimestampMs);
