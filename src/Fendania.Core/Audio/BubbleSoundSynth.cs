using System.Buffers.Binary;
using System.Text;

namespace Fendania.Core.Audio;

/// <summary>
/// Synthesizes the bubble sounds as in-memory PCM16 mono 44.1 kHz WAV bytes.
/// Pure function of (cue, volume): no I/O, no device, no clock.
/// </summary>
public static class BubbleSoundSynth
{
    /// <summary>Output sample rate.</summary>
    public const int OutputSampleRate = 44100;

    /// <summary>
    /// Builds a complete WAV in memory. Layout: one double-pop - a short
    /// frequency sweep, a short silence gap (14 ms for start, 10 ms for stop),
    /// then a second sweep. The start cue sweeps upward, the stop cue
    /// downward. Each sweep is rendered as a sine with fast attack and
    /// decay, rounded to int16 and clamped to the int16 range.
    /// WAVE_FORMAT_PCM, 1 channel, frame 2 bytes, byte rate 88200, 16 bits.
    /// </summary>
    public static byte[] SynthesizeWav(BubbleCue cue, double volume = 0.65)
    {
        var clampedVolume = Math.Clamp(volume, 0.0, 1.0);
        switch (cue)
        {
            case BubbleCue.Start:
                return BuildDoublePopWav(
                    firstStartFreq: 480, firstEndFreq: 860, firstDurationMs: 42,
                    gapMs: 14,
                    secondStartFreq: 690, secondEndFreq: 1180, secondDurationMs: 44,
                    gain: clampedVolume);
            case BubbleCue.Stop:
                return BuildDoublePopWav(
                    firstStartFreq: 760, firstEndFreq: 510, firstDurationMs: 44,
                    gapMs: 10,
                    secondStartFreq: 520, secondEndFreq: 350, secondDurationMs: 36,
                    gain: clampedVolume * 0.88);
            default:
                throw new ArgumentOutOfRangeException(nameof(cue));
        }
    }

    private static byte[] BuildDoublePopWav(
        double firstStartFreq, double firstEndFreq, int firstDurationMs,
        int gapMs,
        double secondStartFreq, double secondEndFreq, int secondDurationMs,
        double gain)
    {
        // Integer division truncates, so 44100 * 42 / 1000 = 1852 samples rather than 1852.2, and
        // durations round down to whole samples.
        var firstSampleCount = OutputSampleRate * firstDurationMs / 1000;
        var gapSampleCount = OutputSampleRate * gapMs / 1000;
        var secondSampleCount = OutputSampleRate * secondDurationMs / 1000;
        // Each mono PCM16 sample is 2 bytes. For the start cue, 1852 + 617 + 1940 = 4409 samples,
        // or 8818 data bytes after the 44-byte header.
        var pcmBytes = (firstSampleCount + gapSampleCount + secondSampleCount) * 2;
        var wavBytes = new byte[44 + pcmBytes];

        Encoding.ASCII.GetBytes("RIFF", wavBytes.AsSpan(0, 4));
        // The RIFF size counts everything after its own 8-byte header: the remaining 36 header
        // bytes plus the data.
        BinaryPrimitives.WriteInt32LittleEndian(wavBytes.AsSpan(4, 4), 36 + pcmBytes);
        Encoding.ASCII.GetBytes("WAVE", wavBytes.AsSpan(8, 4));
        Encoding.ASCII.GetBytes("fmt ", wavBytes.AsSpan(12, 4));
        BinaryPrimitives.WriteInt32LittleEndian(wavBytes.AsSpan(16, 4), 16);
        BinaryPrimitives.WriteInt16LittleEndian(wavBytes.AsSpan(20, 2), 1);   // WAVE_FORMAT_PCM
        BinaryPrimitives.WriteInt16LittleEndian(wavBytes.AsSpan(22, 2), 1);   // mono
        BinaryPrimitives.WriteInt32LittleEndian(wavBytes.AsSpan(24, 4), OutputSampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(wavBytes.AsSpan(28, 4), OutputSampleRate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(wavBytes.AsSpan(32, 2), 2);   // frame: 1 ch x 16 bit
        BinaryPrimitives.WriteInt16LittleEndian(wavBytes.AsSpan(34, 2), 16);
        Encoding.ASCII.GetBytes("data", wavBytes.AsSpan(36, 4));
        BinaryPrimitives.WriteInt32LittleEndian(wavBytes.AsSpan(40, 4), pcmBytes);

        // The first drop is quieter (0.55) so the second lands as a
        // "pop-pop" flourish at 0.72 rather than two equal clicks.
        RenderDrop(wavBytes.AsSpan(44), 0, firstSampleCount,
            firstStartFreq, firstEndFreq, gain * 0.55);
        // Gap samples are never written. They stay zero from the array allocation and play as
        // silence.
        RenderDrop(wavBytes.AsSpan(44), firstSampleCount + gapSampleCount, secondSampleCount,
            secondStartFreq, secondEndFreq, gain * 0.72);
        return wavBytes;
    }

    private static void RenderDrop(
        Span<byte> destination, int startSample, int sampleCount,
        double startFreq, double endFreq, double gain)
    {
        var phase = 0.0;
        for (var i = 0; i < sampleCount; i++)
        {
            // Math.Max prevents division by zero for a one-sample drop. Progress runs from 0 to
            // exactly 1, so decay reaches zero on the last sample.
            var progress = (double)i / Math.Max(1, sampleCount - 1);
            // Quadratic ease toward the end frequency: moves steeply at
            // first, then settles slowly.
            var frequency = startFreq + (endFreq - startFreq) * (1.0 - Math.Pow(1.0 - progress, 2.0));
            // 220.5 samples is 5 ms at 44.1 kHz, the length of the attack ramp.
            var attack = Math.Min(1.0, i / 220.5);
            var decay = Math.Pow(1.0 - progress, 1.35);
            var sample = Math.Sin(phase) * attack * decay * gain;
            // Phase is accumulated per sample so the waveform stays continuous while the frequency
            // changes.
            phase += 2.0 * Math.PI * frequency / OutputSampleRate;

            var intSample = (short)Math.Clamp((int)Math.Round(sample * 32767), -32768, 32767);
            BinaryPrimitives.WriteInt16LittleEndian(destination.Slice((startSample + i) * 2, 2), intSample);
        }
    }
}
