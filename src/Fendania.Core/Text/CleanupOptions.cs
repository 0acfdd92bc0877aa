/*
 * Builds the cleanup options map with ordinal keys. "lang" is "zh" when I18n.IsChinese accepts the
 * resolved UI language and "en" otherwise, and "dictionary" carries the store's active terms; null
 * arguments throw first.
 */
using Fendania.Core.Localization;
using Fendania.Core.Sync;

namespace Fendania.Core.Text;

/// <summary>
/// 清理 option 组装：只返回干净的 options 字典（lang 规范化为 "zh"/"en"、dictionary 取
/// <see cref="DictionaryStore.ActiveTerms"/>）。
/// </summary>
public static class CleanupOptions
{
    /// <summary>组装清理选项（lang + dictionary）。</summary>
    public static Dictionary<string, object> Build(AppSettingsStore settings, DictionaryStore dictionary)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(dictionary);
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["lang"] = I18n.IsChinese(settings.ResolveUiLanguage()) ? "zh" : "en",
            ["dictionary"] = dictionary.ActiveTerms,
        };
    }
}
