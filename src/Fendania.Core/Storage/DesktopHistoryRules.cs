/*
 * Turns history entries into the strings, action lists, day groups, playback figures and daily
 * totals used by a desktop history view. Every timestamp goes through ToLocal, which converts Unix
 * milliseconds into the given zone or else the machine's local zone, so day groups, titles,
 * metadata and file names all agree on the day. ShownText feeds CopyText, LocalDay feeds
 * GroupByDay and TodayStats, Clock feeds ProgressLabel, and SavedMinutes feeds TodayStatsLine.
 */
using System.Globalization;
using Fendania.Core.Billing;
using Fendania.Core.Text;
using Fendania.Core.Localization;
using Fendania.Core.Session;

namespace Fendania.Core.Storage;

public static class DesktopHistoryRules
{
    private static bool Blank(string? s) => string.IsNullOrWhiteSpace(s);

    /// <summary>
    /// Clean is used only when the entry is not cancelled (a null Cancelled counts as not
    /// cancelled) and Clean has non-whitespace text; otherwise Raw is returned, even if Raw is
    /// blank.
    /// </summary>
    public static string ShownText(HistoryEntry entry) =>
        entry.Cancelled != true && !Blank(entry.Clean) ? entry.Clean! : entry.Raw;

    public static string? CopyText(HistoryEntry entry)
    {
        var text = ShownText(entry);
        // Whitespace-only text becomes null, so callers can treat copying as unavailable.
        return Blank(text) ? null : text;
    }

    public static IReadOnlyList<DesktopHistoryAction> VisibleActions(HistoryEntry entry, bool hasAudio)
    {
        // Actions come in a fixed order: Play, Download, CopyRaw, Reclean, which is at most four
        // items.
        var actions = new List<DesktopHistoryAction>(4);
        if (hasAudio) { actions.Add(DesktopHistoryAction.Play); actions.Add(DesktopHistoryAction.Download); }
        if (!Blank(entry.Raw)) actions.Add(DesktopHistoryAction.CopyRaw);
        if (HistoryReclean.CanReclean(entry)) actions.Add(DesktopHistoryAction.Reclean);
        return actions;
    }

    public static string? Duration(int ms, bool zh)
    {
        if (ms <= 0) return null;
        // The Max keeps at least 1 s, because 1 ms rounds to 0. Worked: 500 ms rounds away from
        // zero to 1 s; 90500 ms gives 91 s, shown as "1 min 31 s".
        var seconds = Math.Max(1, (int)Math.Round(ms / 1000.0, MidpointRounding.AwayFromZero));
        if (seconds < 60) return zh ? $"{seconds} 秒" : $"{seconds} s";
        var minutes = seconds / 60;
        var rest = seconds % 60;
        return zh ? $"{minutes} 分 {rest:00} 秒" : $"{minutes} min {rest:00} s";
    }

    public static string Meta(HistoryEntry entry, bool zh, TimeZoneInfo? zone = null, CultureInfo? culture = null)
    {
        var local = ToLocal(entry.DateMs, zone);
        // Without a culture the time is 24-hour with no leading zero on the hour, such as 9:05.
        var time = culture is null ? local.ToString("H:mm", CultureInfo.InvariantCulture) :
            local.ToString(culture.DateTimeFormat.ShortTimePattern, culture);
        var values = new List<string> { time };
        if (Duration(entry.AudioMs, zh) is { } duration) values.Add(duration);
        // Cancelled wins over Translated, and an entry with neither flag is labelled as dictation.
        if (entry.Cancelled == true) values.Add(zh ? "已取消" : "Cancelled");
        else if (entry.Translated == true) values.Add(zh ? "翻译" : "Translate");
        else values.Add(zh ? "听写" : "Dictation");
        return string.Join(" · ", values);
    }

    public static DateTime LocalDay(long dateMs, TimeZoneInfo? zone = null) => ToLocal(dateMs, zone).Date;

    public static string DayTitle(DateTime day, DateTime today, bool zh, CultureInfo? culture = null, UiLanguage? language = null)
    {
        string date;
        if (culture is not null)
        {
            // Only the culture's language decides between the Chinese and English patterns, and
            // the year is shown only when it differs from today's year.
            var pattern = culture.TwoLetterISOLanguageName == "zh"
                ? (day.Year == today.Year ? "M月d日" : "yyyy年M月d日")
                : (day.Year == today.Year ? "MMM d" : "MMM d, yyyy");
            date = day.ToString(pattern, culture);
        }
        else
        {
            var months = new[] { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
            date = zh ? $"{day.Month}月{day.Day}日" : $"{months[day.Month - 1]} {day.Day}";
            if (day.Year != today.Year) date = zh ? $"{day.Year}年{date}" : $"{date}, {day.Year}";
        }
        // A given language decides only the Today/Yesterday labels; the date part still follows
        // culture or zh.
        var todayLabel = language is { } lang ? I18n.L(lang, "Today", "今天") : zh ? "今天" : "Today";
        var yesterdayLabel = language is { } lang2 ? I18n.L(lang2, "Yesterday", "昨天") : zh ? "昨天" : "Yesterday";
        if (day.Date == today.Date) return todayLabel + " · " + date;
        if (day.Date == today.Date.AddDays(-1)) return yesterdayLabel + " · " + date;
        return date;
    }

    public static IReadOnlyList<(DateTime Day, IReadOnlyList<HistoryEntry> Entries)> GroupByDay(
        IEnumerable<HistoryEntry> entries, TimeZoneInfo? zone = null)
    {
        var result = new List<(DateTime, IReadOnlyList<HistoryEntry>)>();
        DateTime? currentDay = null;
        List<HistoryEntry>? current = null;
        foreach (var entry in entries)
        {
            var day = LocalDay(entry.DateMs, zone);
            // Only consecutive entries on the same local day share a group, so input in date order
            // gives one group per day.
            if (currentDay != day || current is null)
            {
                current = new List<HistoryEntry>();
                currentDay = day;
                result.Add((day, current));
            }
            current.Add(entry);
        }
        return result;
    }

    public static string Clock(double seconds)
    {
        // The value is truncated toward zero, and NaN, infinity and negatives give 0:00. Worked:
        // 125.9 becomes 125, shown as "2:05".
        var total = double.IsFinite(seconds) ? Math.Max(0, (int)seconds) : 0;
        return $"{total / 60}:{(total % 60):00}";
    }

    public static string ProgressLabel(double elapsed, double duration) =>
        Clock(Math.Min(elapsed, Math.Max(duration, 0))) + " / " + Clock(duration);

    public static double Progress(double elapsed, double duration) =>
        !double.IsFinite(duration) || duration <= 0 || !double.IsFinite(elapsed)
            ? 0
            : Math.Min(1, Math.Max(0, elapsed / duration));

    /// <summary>16 kHz mono 16-bit WAV: PCM bytes after stripping the canonical 44-byte header.</summary>
    public static double WavSeconds(int wavLength) => Math.Max(0, wavLength - 44) / 32000.0;

    /// <summary>
    /// The invariant 24-hour stamp keeps names free of culture-specific characters and makes them
    /// sort by time.
    /// </summary>
    public static string DownloadName(long dateMs, TimeZoneInfo? zone = null) =>
        "Fendania-" + ToLocal(dateMs, zone).ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".wav";

    public static (int Words, int AudioMs) TodayStats(IEnumerable<HistoryEntry> entries, DateTime today, TimeZoneInfo? zone = null)
    {
        var words = 0;
        long audio = 0;
        foreach (var entry in entries)
        {
            // Cancelled entries and entries from other local days are skipped.
            if (entry.Cancelled == true || LocalDay(entry.DateMs, zone) != today.Date) continue;
            words += WordCounter.CountWords(entry.Clean);
            // Audio is summed in a long and negative lengths are ignored; the total is capped at
            // int.MaxValue on return.
            audio += Math.Max(0, entry.AudioMs);
        }
        return (words, (int)Math.Min(int.MaxValue, audio));
    }

    /// <summary>Illustrative keystroke time saved: 40 words per minute minus actual speech minutes.</summary>
    public static int SavedMinutes(int words, int audioMs) => Math.Max(0, words / 40 - audioMs / 60000);

    public static string TodayStatsLine(int words, int audioMs, bool zh)
    {
        // Both divisions are on integers. Worked: 1000 words and 300000 ms give 25 - 5 = 20
        // minutes.
        var saved = SavedMinutes(words, audioMs);
        // N0 with the invariant culture adds comma grouping, so 1000 becomes "1,000".
        var number = words.ToString("N0", CultureInfo.InvariantCulture);
        return zh ? $"今天说了 {number} 字，省下约 {saved} 分钟" : $"Today {number} words, saved about {saved} min";
    }

    /// <summary>
    /// The conversion uses the zone's offset at that instant, and .DateTime drops the offset from
    /// the result.
    /// </summary>
    private static DateTime ToLocal(long dateMs, TimeZoneInfo? zone) =>
        TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(dateMs), zone ?? TimeZoneInfo.Local).DateTime;
}

public sealed record DesktopHomeBar(string DateKey, string Label, int Words, bool IsToday, bool IsHigh, bool ShowAxisLabel);

public sealed record DesktopHomeRecentItem(string Id, string DisplayText, string? CopyText, string Subtitle, bool Cancelled);
