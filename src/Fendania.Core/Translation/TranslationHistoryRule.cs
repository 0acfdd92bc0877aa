namespace Fendania.Core.Translation;

/// <summary>
/// A translation counts only when it was requested, not skipped, not interrupted and succeeded.
/// </summary>
public static class TranslationHistoryRule
{
    /// <summary>
    /// A skipped or interrupted run never counts, even when succeeded is true.
    /// </summary>
    public static bool IsTranslated(bool requested, bool skippedRaw, bool interrupted, bool succeeded)
        => requested && !skippedRaw && !interrupted && succeeded;
}

public sealed record TranslationTargetItem(string Code, string EnglishName, string ChineseName);
