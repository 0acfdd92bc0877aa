/*
 * Holds the fixed list of seven translation targets and the rules for turning free-form codes into
 * canonical ones. Lookup is case-insensitive after trimming, and any blank or unknown code becomes
 * "English". The pinned list is always rebuilt through NormalizePinned, which keeps one to three
 * distinct known codes in first-seen order. TogglePin applies a single add or remove on top of
 * that without leaving those bounds.
 */
using Fendania.Core.Localization;

namespace Fendania.Core.Translation;

/// <summary>
/// 翻译目标语言列表。固定七种且该序为唯一权威源；Code 为与服务约定的语言名。
/// </summary>
public static class TranslationTargets
{
    public const int MinPinned = 1;
    public const int MaxPinned = 3;

    public static readonly IReadOnlyList<TranslationTargetItem> All =
    [
        new TranslationTargetItem("English", "English", "英语"),
        new TranslationTargetItem("Chinese", "Chinese", "中文"),
        new TranslationTargetItem("Japanese", "Japanese", "日语"),
        new TranslationTargetItem("Korean", "Korean", "韩语"),
        new TranslationTargetItem("Spanish", "Spanish", "西班牙语"),
        new TranslationTargetItem("French", "French", "法语"),
        new TranslationTargetItem("German", "German", "德语"),
    ];

    /// <summary>
    /// The map is keyed case-insensitively, so "japanese" and "JAPANESE" both resolve to the entry
    /// whose Code is "Japanese".
    /// </summary>
    private static readonly Dictionary<string, TranslationTargetItem> ByCode =
        All.ToDictionary(t => t.Code, StringComparer.OrdinalIgnoreCase);

    public static bool IsSupported(string code)
    {
        return !string.IsNullOrWhiteSpace(code) && ByCode.ContainsKey(code.Trim());
    }

    public static string NormalizeCode(string code)
    {
        return !string.IsNullOrWhiteSpace(code) && ByCode.TryGetValue(code.Trim(), out var item)
            ? item.Code
            : "English";
    }

    public static string DisplayName(string code, bool chineseUi)
    {
        return DisplayName(code, chineseUi ? UiLanguage.ZhHans : UiLanguage.En);
    }

    public static string DisplayName(string code, UiLanguage language)
    {
        // Unknown codes normalize to English first, so they display as English in either UI
        // language.
        return NormalizeCode(code) switch
        {
            "Chinese"  => I18n.L(language, "Chinese", "中文"),
            "Japanese" => I18n.L(language, "Japanese", "日语"),
            "Korean"   => I18n.L(language, "Korean", "韩语"),
            "Spanish"  => I18n.L(language, "Spanish", "西班牙语"),
            "French"   => I18n.L(language, "French", "法语"),
            "German"   => I18n.L(language, "German", "德语"),
            _          => I18n.L(language, "English", "英语"),
        };
    }

    /// <summary>
    /// 钉住上限 1-3。已钉住则取消（至少保留 1 个）；否则追加；满 3 个再追加时保持不变（不静默替换末位）。
    /// </summary>
    public static List<string> TogglePin(IReadOnlyList<string> currentPinned, string code)
    {
        // An unknown code normalizes to "English", so toggling it acts on English.
        var canonical = NormalizeCode(code);
        var result = NormalizePinned(currentPinned);

        // Example: with [English, Japanese], toggling "korean" appends Korean and toggling
        // "English" removes it. With only [English], toggling English leaves the list unchanged.
        var existingIndex = result.FindIndex(c => string.Equals(c, canonical, StringComparison.Ordinal));
        if (existingIndex >= 0)
        {
            // ≥2 才可取消钉住，杜绝钉住列表为空。
            if (result.Count > 1)
            {
                // 已钉住：取消固定。
                result.RemoveAt(existingIndex);
            }
        }
        else if (result.Count < MaxPinned)
        {
            // 未钉住：追加到固定区末尾；满 3 个时点击新候选不替换、保持不变。
            result.Add(canonical);
        }

        return result;
    }

    /// <summary>规范化钉住列表：只保留已知代码、去重、截断至上限 3。</summary>
    public static List<string> NormalizePinned(IEnumerable<string> candidates)
    {
        var result = new List<string>();
        if (candidates is not null)
        {
            foreach (var c in candidates)
            {
                // Unsupported entries are skipped rather than normalized, since NormalizeCode
                // would otherwise turn them into English.
                if (IsSupported(c))
                {
                    var canonical = NormalizeCode(c);
                    if (!result.Contains(canonical, StringComparer.Ordinal))
                    {
                        result.Add(canonical);
                        if (result.Count == MaxPinned)
                        {
                            break;
                        }
                    }
                }
            }
        }

        // 钉住固定区至少 1 个。
        if (result.Count < MinPinned)
        {
            // A null, empty or all-unknown input yields [English].
            result.Add("English");
        }

        return result;
    }
}
