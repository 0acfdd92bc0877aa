using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Fendania.Core.Input;
using Fendania.Core.Storage;

namespace Fendania.Core.Localization;

/// <summary>
/// UI language resolution and string lookup. English and Simplified Chinese are passed in
/// by the caller; other languages come from optional per-language JSON catalogs, falling
/// back to the English source string.
/// </summary>
public static class I18n
{
    // The UI language preference values stored in settings.json.
    public const string PreferenceSystem = "system";
    public const string PreferenceZhHans = "zh-Hans";
    public const string PreferenceZhHant = "zh-Hant";
    public const string PreferenceEn = "en";

    private static Dictionary<string, Dictionary<string, string>>? _tables;

    public static bool IsChinese(UiLanguage language) =>
        language is UiLanguage.ZhHans or UiLanguage.ZhHant;

    /// <summary>
    /// Preference after a cloud settings sync or reload. A remote <c>system</c> value never
    /// overrides a concrete local choice; any other remote value wins.
    /// </summary>
    public static string PreferenceAfterRemoteSync(string? local, string? remote)
    {
        var localPref = string.IsNullOrWhiteSpace(local) ? PreferenceSystem : local.Trim();
        if (string.IsNullOrWhiteSpace(remote))
        {
            return localPref;
        }
        var remotePref = remote.Trim();
        // A value stored as a JSON string may still carry its quotes.
        if (remotePref.Length >= 2 && remotePref.StartsWith('"') && remotePref.EndsWith('"'))
        {
            remotePref = remotePref[1..^1];
        }
        if (remotePref.Length == 0)
        {
            return localPref;
        }
        if (remotePref.Equals(PreferenceSystem, StringComparison.OrdinalIgnoreCase)
            && !localPref.Equals(PreferenceSystem, StringComparison.OrdinalIgnoreCase))
        {
            return localPref;
        }
        return remotePref;
    }

    /// <returns>A concrete language; <c>system</c> follows <paramref name="uiCultureName"/> when given.</returns>
    public static UiLanguage Resolve(string preference, string? uiCultureName = null)
    {
        var p = (preference ?? PreferenceSystem).Trim();
        if (p.Equals(PreferenceSystem, StringComparison.OrdinalIgnoreCase) || p.Length == 0)
        {
            var culture = (uiCultureName ?? CultureInfo.CurrentUICulture.Name).Trim();
            return FromTag(culture);
        }
        return FromStored(p);
    }

    internal static void InstallForTest(string lang, Dictionary<string, string> table)
    {
        _tables ??= new(StringComparer.Ordinal);
        _tables[lang] = table;
    }

    /// <summary>English and Simplified Chinese from the arguments; other languages from their catalog, else English.</summary>
    public static string L(UiLanguage language, string en, string zh)
    {
        switch (language)
        {
            case UiLanguage.En:
                return en;
            case UiLanguage.ZhHans:
                return zh;
            default:
            {
                var code = Code(language);
                if (Tables().TryGetValue(code, out var table) && table.TryGetValue(en, out var v) && !string.IsNullOrEmpty(v))
                {
                    return v;
                }
                return en;
            }
        }
    }

    public static CultureInfo Culture(UiLanguage language) => language switch
    {
        UiLanguage.En => CultureInfo.GetCultureInfo("en-US"),
        UiLanguage.ZhHans => CultureInfo.GetCultureInfo("zh-CN"),
        UiLanguage.ZhHant => CultureInfo.GetCultureInfo("zh-TW"),
        UiLanguage.Ja => CultureInfo.GetCultureInfo("ja-JP"),
        UiLanguage.Ko => CultureInfo.GetCultureInfo("ko-KR"),
        UiLanguage.Es => CultureInfo.GetCultureInfo("es-ES"),
        UiLanguage.Fr => CultureInfo.GetCultureInfo("fr-FR"),
        UiLanguage.De => CultureInfo.GetCultureInfo("de-DE"),
        UiLanguage.Pt => CultureInfo.GetCultureInfo("pt-BR"),
        UiLanguage.It => CultureInfo.GetCultureInfo("it-IT"),
        _ => CultureInfo.GetCultureInfo("en-US")
    };

    /// <summary>Stored code; <c>system</c> stays a preference only.</summary>
    public static string Code(UiLanguage language) => language switch
    {
        UiLanguage.En => PreferenceEn,
        UiLanguage.ZhHans => PreferenceZhHans,
        UiLanguage.ZhHant => PreferenceZhHant,
        UiLanguage.Ja => "ja",
        UiLanguage.Ko => "ko",
        UiLanguage.Es => "es",
        UiLanguage.Fr => "fr",
        UiLanguage.De => "de",
        UiLanguage.Pt => "pt",
        UiLanguage.It => "it",
        _ => PreferenceEn
    };

    private static UiLanguage FromStored(string raw)
    {
        var t = raw.Trim();
        if (t.Equals(PreferenceEn, StringComparison.OrdinalIgnoreCase))
        {
            return UiLanguage.En;
        }
        if (t.Equals("zh", StringComparison.OrdinalIgnoreCase)
            || t.Equals(PreferenceZhHans, StringComparison.OrdinalIgnoreCase)
            || t.Equals("zh-CN", StringComparison.OrdinalIgnoreCase))
        {
            return UiLanguage.ZhHans;
        }
        if (t.Equals(PreferenceZhHant, StringComparison.OrdinalIgnoreCase)
            || t.Equals("zh-TW", StringComparison.OrdinalIgnoreCase)
            || t.Equals("zh-HK", StringComparison.OrdinalIgnoreCase))
        {
            return UiLanguage.ZhHant;
        }
        if (t.Equals("ja", StringComparison.OrdinalIgnoreCase)) return UiLanguage.Ja;
        if (t.Equals("ko", StringComparison.OrdinalIgnoreCase)) return UiLanguage.Ko;
        if (t.Equals("es", StringComparison.OrdinalIgnoreCase)) return UiLanguage.Es;
        if (t.Equals("fr", StringComparison.OrdinalIgnoreCase)) return UiLanguage.Fr;
        if (t.Equals("de", StringComparison.OrdinalIgnoreCase)) return UiLanguage.De;
        if (t.Equals("pt", StringComparison.OrdinalIgnoreCase)) return UiLanguage.Pt;
        if (t.Equals("it", StringComparison.OrdinalIgnoreCase)) return UiLanguage.It;
        // Unknown stored code -> English.
        return UiLanguage.En;
    }

    private static UiLanguage FromTag(string tag)
    {
        var norm = tag.Replace('_', '-').ToLowerInvariant();
        if (norm.StartsWith("zh", StringComparison.Ordinal))
        {
            return norm.Contains("hant") || norm.Contains("-tw") || norm.Contains("-hk")
                ? UiLanguage.ZhHant
                : UiLanguage.ZhHans;
        }
        var head = norm.Split('-')[0];
        return head switch
        {
            PreferenceEn => UiLanguage.En,
            "ja" => UiLanguage.Ja,
            "ko" => UiLanguage.Ko,
            "es" => UiLanguage.Es,
            "fr" => UiLanguage.Fr,
            "de" => UiLanguage.De,
            "pt" => UiLanguage.Pt,
            "it" => UiLanguage.It,
            _ => UiLanguage.En
        };
    }

    // Per-language catalogs (i18n/catalog/<lang>.json), best effort: a missing or unparseable
    // catalog quietly falls through to the English source string, never an exception.
    private static readonly string[] CatalogLangs = { "ja", "ko", "es", "fr", "de", "pt", "it", "zh-Hant" };

    private static Dictionary<string, Dictionary<string, string>> Tables()
    {
        if (_tables is not null)
        {
            return _tables;
        }
        var tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        foreach (var lang in CatalogLangs)
        {
            var path = FindCatalog(lang);
            if (path is null)
            {
                continue;
            }
            try
            {
                var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
                if (parsed is not null)
                {
                    tables[lang] = parsed;
                }
            }
            catch (IOException)
            {
                // best effort - a locked or unreadable catalog falls back to English
            }
            catch (UnauthorizedAccessException)
            {
                // best effort - a catalog this process may not read falls back to English
            }
            catch (JsonException)
            {
                // best effort - a corrupt catalog falls back to English
            }
        }
        _tables = tables;
        return tables;
    }

    private static string? FindCatalog(string lang)
    {
        var file = $"{lang}.json";
        // Walk up from the app base directory and from the current working directory.
        foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        {
            var dir = new DirectoryInfo(start);
            for (var up = 0; up < 12 && dir is not null; dir = dir.Parent, up++)
            {
                var cand = Path.Combine(dir.FullName, "i18n", "catalog", file);
                if (File.Exists(cand))
                {
                    return cand;
                }
                var flat = Path.Combine(dir.FullName, "i18n", file);
                if (File.Exists(flat))
                {
                    return flat;
                }
            }
        }
        return null;
    }
}
