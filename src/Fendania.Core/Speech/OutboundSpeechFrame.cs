namespace Fendania.Core.Speech;

/// <summary>One frame waiting to go to the speech server: PCM16 audio or a JSON control message.</summary>
public abstract record OutboundSpeechFrame
{
    /// <summary>
    /// The private constructor allows only the two nested records as subclasses, so a type test on
    /// Binary or Text covers every frame.
    /// </summary>
    private OutboundSpeechFrame()
    {
    }

    /// <summary>Size the frame takes in a <see cref="SpeechSendBuffer"/>.</summary>
    public abstract int ByteCount { get; }

    public sealed record Binary(byte[] Payload) : OutboundSpeechFrame
    {
        public override int ByteCount => Payload.Length;
    }

    public sealed record Text(string Payload) : OutboundSpeechFrame
    {
        public override int ByteCount => System.Text.Encoding.UTF8.GetByteCount(Payload);
    }
}
