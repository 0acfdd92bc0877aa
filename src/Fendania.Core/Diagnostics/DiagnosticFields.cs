using System.Text.RegularExpressions;

namespace Fendania.Core.Diagnostics;

/// <summary>
/// Field rules for diagnostics rows: valid build numbers and trace ids, the events a support
/// snapshot may carry, and the cleaning every field passes through before it is written.
/// </summary>
public static partial class DiagnosticFields
{
    /// <summary>
    /// Caps the number of kept fields, not the number of input pairs.
    /// </summary>
    private const int MaxFields = 32;

    /// <summary>Events that a support snapshot may include.</summary>
    public static readonly IReadOnlySet<string> SupportEvents = new HashSet<string>(StringComparer.Ordinal)
    {
        "process_start",
        "app_update_check",
        "auth_request_failed",
        "personal_binding_failed",
        "cleanup_request_start",
        "cleanup_request_error",
        "cleanup_transport",
        "cleanup_budget",
        "cleanup_budget_fallback",
        "speech_language",
        "speech_finalize_wake",
        "speech_tail_coverage",
        "pinyin_candidates",
        "pinyin_commit"
    };

    /// <summary>Pinyin input events, kept apart in the support snapshot.</summary>
    public static readonly IReadOnlySet<string> PinyinEvents = new HashSet<string>(StringComparer.Ordinal)
    {
        "pinyin_candidates",
        "pinyin_commit"
    };

    /// <summary>Keys that would carry what the user said or typed; they are never written.</summary>
    private static readonly HashSet<string> ContentKeys = new(StringComparer.Ordinal)
    {
        "text", "raw", "raw_text", "clean", "clean_text", "cleaned_text", "original_text",
        "transcript", "message_text", "email", "token", "code", "api_key"
    };

    /// <summary>
    /// 1 to 9 digits with no leading zero, so "0" and "01" are invalid.
    /// </summary>
    [GeneratedRegex(@"^[1-9][0-9]{0,8}$")]
    private static partial Regex BuildPattern();

    /// <summary>
    /// 8 to 64 characters: the first alphanumeric, the rest alphanumeric or '-'.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9\-]{7,63}$")]
    private static partial Regex TraceIdPattern();

    /// <summary>
    /// Lowercase snake_case starting with a letter, 1 to 64 characters.
    /// </summary>
    [GeneratedRegex(@"^[a-z][a-z0-9_]{0,63}$")]
    private static partial Regex KeyPattern();

    public static bool IsValidBuild(string? build) => build is not null && BuildPattern().IsMatch(build);

    public static bool IsValidTraceId(string? traceId) => traceId is not null && TraceIdPattern().IsMatch(traceId);

    /// <summary>
    /// Keeps snake_case keys (at most 32), drops content keys and reserved row keys, passes
    /// numbers and booleans through and redacts every string through LogRedact.Message.
    /// </summary>
    public static Dictionary<string, object?> Clean(IEnumerable<KeyValuePair<string, object?>>? fields)
    {
        var cleaned = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (fields is null)
        {
            return cleaned;
        }

        foreach (var (key, value) in fields)
        {
            // Dropped keys do not use up slots; once 32 fields are kept, all later pairs are
            // ignored.
            if (cleaned.Count == MaxFields)
            {
                break;
            }
            // Reserved row keys are dropped so caller fields cannot replace the base fields the
            // logger writes for them.
            if (key is null || !KeyPattern().IsMatch(key) || ContentKeys.Contains(key)
                || key is "event" or "trace_id" or "timestamp_ms" or "uptime_ms" or "build" or "version" or "session_id")
            {
                continue;
            }

            // A duplicate key keeps the last value seen.
            cleaned[key] = value switch
            {
                null => null,
                bool or int or long or short or byte or uint or ulong => value,
                double d => double.IsFinite(d) ? d : null,
                float f => float.IsFinite(f) ? (double)f : null,
                decimal m => (double)m,
                string s => LogRedact.Message(s),
                IEnumerable<string> list => list.Take(16).Select(LogRedact.Message).ToArray(),
                _ => LogRedact.Message(value.ToString())
            };
        }

        return cleaned;
    }
}
