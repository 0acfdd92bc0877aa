namespace Fendania.Core.Speech;

/// <summary>
/// First-in first-out queue of frames for the speech socket, filled by the capture thread and the
/// finalize path and drained by the send loop. It holds at most <see cref="MaxBytes"/> (the audio
/// an utterance may keep); past that <see cref="Append"/> refuses the frame.
/// </summary>
public sealed class SpeechSendBuffer
{
    /// <summary>Ten minutes of 16 kHz mono PCM16, as DictationStateMachine.MaxRecordedPcmBytes.</summary>
    public const int MaxBytes = DictationStateMachine.MaxRecordedPcmBytes;

    private readonly Queue<OutboundSpeechFrame> _frames = new();
    private readonly object _gate = new();
    /// <summary>
    /// Running total of the bytes in the queued frames, read and written only under _gate.
    /// </summary>
    private int _byteCount;

    public int ByteCount
    {
        get { lock (_gate) return _byteCount; }
    }

    /// <summary>Queues <paramref name="frame"/>; false (and nothing queued) when it would pass <see cref="MaxBytes"/>.</summary>
    public bool Append(OutboundSpeechFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        lock (_gate)
        {
            // A frame that would cross MaxBytes is refused whole, not split. At MaxBytes - 100, a
            // 200-byte frame is refused and a 100-byte frame fits exactly.
            if (_byteCount + frame.ByteCount > MaxBytes)
            {
                return false;
            }
            _frames.Enqueue(frame);
            _byteCount += frame.ByteCount;
            return true;
        }
    }

    /// <summary>The oldest frame, removed from the queue, or null when empty.</summary>
    public OutboundSpeechFrame? Next()
    {
        lock (_gate)
        {
            if (!_frames.TryDequeue(out var frame))
            {
                return null;
            }
            // Keeps _byteCount equal to the sum of the queued frames, which frees room for Append.
            _byteCount -= frame.ByteCount;
            return frame;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _frames.Clear();
            _byteCount = 0;
        }
    }
}
