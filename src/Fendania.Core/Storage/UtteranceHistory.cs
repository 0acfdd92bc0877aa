using Fendania.Core.Speech;
using Fendania.Core.Translation;

namespace Fendania.Core.Storage;

/// <summary>
/// Builds the single history row for one settled utterance outcome.
/// An unavailable translation falls back and writes one original row flagged
/// <c>translated = false</c>; a translated utterance keeps the raw text in
/// <c>Raw</c> and <c>Original</c>, and a fallback row carries the
/// fallback outcome's text.
/// </summary>
public static class UtteranceHistory
{
    /// <summary>
    /// Builds the new history entry for one settled utterance, or returns
    /// <c>null</c> when the outcome produced nothing to write. An empty final
    /// text writes no entry, except a cancel that still carries raw text: the
    /// cancelled attempt is recorded with no audio attached and flagged
    /// cancelled. A cancel without raw text is never recorded. The id is
    /// accepted unchanged and the date is given in unix milliseconds.
    /// <paramref name="shared"/> records the sharing state unchanged.
    /// </summary>
    public static HistoryEntry? BuildEntry(
        DictationOutcome outcome,
        string id,
        long dateMs,
        int audioMs,
        bool shared)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        // Cancellation is checked before the empty-final-text rule, so a cancelled attempt with
        // raw text is kept even when its final text is empty.
        if (outcome.Cancelled)
        {
            if (string.IsNullOrWhiteSpace(outcome.RawText))
            {
                return null;
            }
            // Cancelled rows keep Clean empty and leave Translated, Original and Shared null.
            // Record never saves audio for them.
            return new HistoryEntry(
                Id: id, DateMs: dateMs, Raw: outcome.RawText,
                Clean: string.Empty, AudioMs: audioMs,
                Translated: null,
                Original: null, Shared: null,
                Cancelled: true);
        }
        if (string.IsNullOrWhiteSpace(outcome.FinalText))
        {
            return null;
        }
        // A fallback outcome always passes interrupted = true and succeeded = false, whatever its
        // Translated flag says.
        bool translated = TranslationHistoryRule.IsTranslated(
            outcome.Translated,
            skippedRaw: outcome.Engine == "raw",
            interrupted: outcome.UsedFallback,
            succeeded: !outcome.UsedFallback && outcome.Translated);
        // Original repeats the raw text only when the row counts as translated; otherwise it stays
        // null.
        return new HistoryEntry(
            Id: id,
            DateMs: dateMs,
            Raw: outcome.RawText,
            Clean: outcome.FinalText,
            AudioMs: audioMs,
            Translated: translated,
            Original: translated ? outcome.RawText : null,
            Shared: shared);
    }

    /// <summary>
    /// Records the outcome into <paramref name="history"/> and saves its audio
    /// capture when the entry was stored. Nothing is recorded and <c>null</c>
    /// is returned when the outcome yields no entry.
    /// </summary>
    public static HistoryEntry? Record(
        HistoryStore history,
        DictationOutcome outcome,
        int audioMs,
        bool saveHistory,
        int retentionDays,
        bool shared,
        long? nowMs = null,
        Action<string>? logSink = null)
    {
        ArgumentNullException.ThrowIfNull(history);
        // Each call gets a fresh id. Passing nowMs fixes the timestamp instead of reading the
        // clock.
        var entry = BuildEntry(
            outcome,
            Guid.NewGuid().ToString("D"),
            nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            audioMs,
            shared);
        if (entry is null)
        {
            return null;
        }
        // Audio is stored under the id of the entry the store returned, and only when it returned
        // one. Cancels and empty captures save none.
        var saved = history.Record(entry, saveHistory, retentionDays);
        if (saved is not null && !outcome.Cancelled && outcome.Pcm is { Length: > 0 } pcm
            && !history.SaveAudio(saved.Id, pcm))
        {
            // A failed audio save is only logged; the stored entry is still returned.
            logSink?.Invoke("history audio not saved");
        }
        return saved;
    }
}
