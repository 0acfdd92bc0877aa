using System.Buffers.Binary;

namespace Fendania.Core.Audio;

/// <summary>The capture format of dictation: 16 kHz, mono, 16-bit little-endian PCM.</summary>
public static class PcmAudioFormat
{
    public const int SampleRate = 16000;
    public const int Channels = 1;
    public const int BitsPerSample = 16;
    /// <summary>
    /// 16000 × 1 × 16 / 8 / 1000 = 32. The integer division is exact only for rates that are
    /// multiples of 1000 bytes per second.
    /// </summary>
    public const int BytesPerMillisecond = SampleRate * Channels * BitsPerSample / 8 / 1000;

    /// <summary>Bytes of PCM that <paramref name="milliseconds"/> of audio take (0 for a negative duration).</summary>
    public static int BytesForDurationMs(int milliseconds) => Math.Max(0, milliseconds) * BytesPerMillisecond;

    /// <summary>Root mean square of the PCM16 samples, scaled to 0..1 (full scale = 1).</summary>
    public static double ComputeNormalizedRms(ReadOnlySpan<byte> pcm16)
    {
        // A trailing odd byte is ignored.
        var samples = pcm16.Length / 2;
        if (samples == 0)
        {
            return 0;
        }
        double sum = 0;
        for (var i = 0; i < samples; i++)
        {
            double sample = BinaryPrimitives.ReadInt16LittleEndian(pcm16.Slice(i * 2, 2));
            sum += sample * sample;
        }
        // Dividing by 32768 maps a run of -32768 samples to exactly 1; the Min clamps at that
        // bound.
        return Math.Min(1.0, Math.Sqrt(sum / samples) / 32768.0);
    }
}
