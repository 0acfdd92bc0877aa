/*
 * Immutable record pairing the strings FinalText and PartialText, compared by value.
 */
namespace Fendania.Core.Speech
{
    public sealed record SonioxTranscriptUpdate(string FinalText, string PartialText);
}
