/*
 * Reduces a free-text log message to a single line with URLs, email addresses, long token-like
 * runs and long digit runs replaced by placeholders, then caps it at MaxLength characters. The
 * replacements run in a fixed order, so each URL collapses to one placeholder before the email and
 * token patterns can split it.
 */
using System.Text.RegularExpressions;

namespace Fendania.Core.Diagnostics;

public static partial class LogRedact
{
    public const int MaxLength = 240;

    [GeneratedRegex(@"[A-Za-z][A-Za-z0-9+.\-]*://\S+")]
    private static partial Regex UrlPattern();

    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}")]
    private static partial Regex EmailPattern();

    /// <summary>
    /// Matches 24 or more letters, digits, underscores or hyphens; the earlier placeholders are too
    /// short to match.
    /// </summary>
    [GeneratedRegex(@"[A-Za-z0-9_\-]{24,}")]
    private static partial Regex TokenPattern();

    /// <summary>
    /// Matches nine or more digits; digit runs already absorbed into a token placeholder are gone
    /// by this point.
    /// </summary>
    [GeneratedRegex(@"\d{9,}")]
    private static partial Regex LongNumberPattern();

    /// <summary>Mask URLs/emails/long tokens/long numbers from a message, then truncate.</summary>
    public static string Message(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        // Carriage returns and line feeds become spaces, so one message stays on one log line.
        var result = raw.Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal);
        result = UrlPattern().Replace(result, "<url>");
        result = EmailPattern().Replace(result, "<email>");
        result = TokenPattern().Replace(result, "<token>");
        result = LongNumberPattern().Replace(result, "<num>");
        // Truncation happens after masking, so the 240-character limit applies to the masked text.
        return result.Length <= MaxLength ? result : result[..MaxLength];
    }
}
