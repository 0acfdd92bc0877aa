/*
 * Immutable record bundling result text, engine name, fallback and timeout flags.
 */
namespace Fendania.Core.Speech;

public sealed record CleanupGateResult(
    string Text,
    bool UsedFallback,
    string Engine,
    bool TimedOut);
