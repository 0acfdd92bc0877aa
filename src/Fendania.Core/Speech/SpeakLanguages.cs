namespace Fendania.Core.Speech;

/// <summary>The languages the user speaks, sent to speech recognition as language hints.</summary>
public static class SpeakLanguages
{
    public static readonly IReadOnlyList<string> Supported =
        new[] { "en", "zh", "ja", "ko", "es", "fr", "de", "pt", "it" };

    public static readonly IReadOnlyList<string> Default = new[] { "en", "zh" };

    /// <summary>Supported codes only, lower-case, distinct, in the given order.</summary>
    public static IReadOnlyList<string> Normalized(IEnumerable<string>? languages)
    {
        if (languages is null)
        {
            return Array.Empty<string>();
        }

        // Codes are trimmed and lower-cased before the Supported check, and nulls are dropped, so
        // {" EN", "fr", "en", "xx"} gives {"en", "fr"}.
        return languages
            .Select(code => code?.Trim().ToLowerInvariant())
            .Where(code => code is not null && Supported.Contains(code))
            .Select(code => code!)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>The normalized choice, or the default hints when nothing is chosen.</summary>
    public static IReadOnlyList<string> Effective(IEnumerable<string>? languages = null)
    {
        var normalized = Normalized(languages);
        // An empty or fully unsupported choice falls back to Default, so the hints sent are never
        // empty.
        return normalized.Count > 0 ? normalized : Default;
    }
}
