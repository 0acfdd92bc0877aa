namespace Fendania.Core.Speech;

/// <summary>1回のディクテーションの結果。</summary>
public sealed record DictationOutcome(
    bool Cancelled,
    bool Translated,
    string FinalText,
    string RawText,
    string? Engine,
    bool UsedFallback,
    byte[]? Pcm = null);
