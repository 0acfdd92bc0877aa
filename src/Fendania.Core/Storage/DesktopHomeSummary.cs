/*
 * Turns a list of history entries into home-screen statistics. Entries that are not cancelled are
 * summed per local day (words, audio milliseconds, entry count), and those daily sums produce the
 * totals, this week's and today's figures, WPM, the streaks and the 14- and 30-day bar series. The
 * three newest entries of any status become the recent list, each with a localized subtitle.
 * FormatSavedDuration turns minutes into a display value and unit. DeviceNameFormatter separately
 * cleans a machine name, caps its length and may append a short installation-id suffix.
 */
using System.Globalization;
using System.Text;
using Fendania.Core.Billing;
using Fendania.Core.Localization;

namespace Fendania.Core.Storage;

public sealed record DesktopHomeSummary
{
    public const string DownloadUrl = "https://fendania.example/download/";

    public DesktopHomeSummary(
        int TotalWords, int WeekWords, int TotalSavedMinutes, int TodayWords, int TodaySavedMinutes,
        int Wpm, double TypingMultiplier, int CurrentStreak, int LongestStreak,
        IReadOnlyList<DesktopHomeBar> Bars14, IReadOnlyList<DesktopHomeBar> Bars30,
        IReadOnlyList<DesktopHomeRecentItem> Recent)
    {
        this.TotalWords = TotalWords;
        this.WeekWords = WeekWords;
        this.TotalSavedMinutes = TotalSavedMinutes;
        this.TodayWords = TodayWords;
        this.TodaySavedMinutes = TodaySavedMinutes;
        this.Wpm = Wpm;
        this.TypingMultiplier = TypingMultiplier;
        this.CurrentStreak = CurrentStreak;
        this.LongestStreak = LongestStreak;
        this.Bars14 = Bars14;
        this.Bars30 = Bars30;
        this.Recent = Recent;
    }

    // 总字数（未撤销记录累加）。
    public int TotalWords { get; init; }
    // 本周字数（自然周，周一为起始）。
    public int WeekWords { get; init; }
    // 总共节省分钟。
    public int TotalSavedMinutes { get; init; }
    // 今日字数。
    public int TodayWords { get; init; }
    // 今日节省分钟。
    public int TodaySavedMinutes { get; init; }
    // 全局平均 WPM。
    public int Wpm { get; init; }
    // 打字倍数（WPM / 40）；无数据时为 0。
    public double TypingMultiplier { get; init; }
    // 当前连续天数。
    public int CurrentStreak { get; init; }
    // 最长连续天数。
    public int LongestStreak { get; init; }
    // 近 14 天柱状图数据。
    public IReadOnlyList<DesktopHomeBar> Bars14 { get; init; }
    // 近 30 天柱状图数据。
    public IReadOnlyList<DesktopHomeBar> Bars30 { get; init; }
    // “最近内容”列表（最多 3 条）。
    public IReadOnlyList<DesktopHomeRecentItem> Recent { get; init; }

    /// <summary>
    /// Outputs come in the same order as the constructor's parameters, so positional deconstruction
    /// of a summary returns the fields in constructor order.
    /// </summary>
    public void Deconstruct(
        out int TotalWords, out int WeekWords, out int TotalSavedMinutes, out int TodayWords, out int TodaySavedMinutes,
        out int Wpm, out double TypingMultiplier, out int CurrentStreak, out int LongestStreak,
        out IReadOnlyList<DesktopHomeBar> Bars14, out IReadOnlyList<DesktopHomeBar> Bars30,
        out IReadOnlyList<DesktopHomeRecentItem> Recent)
    {
        TotalWords = this.TotalWords;
        WeekWords = this.WeekWords;
        TotalSavedMinutes = this.TotalSavedMinutes;
        TodayWords = this.TodayWords;
        TodaySavedMinutes = this.TodaySavedMinutes;
        Wpm = this.Wpm;
        TypingMultiplier = this.TypingMultiplier;
        CurrentStreak = this.CurrentStreak;
        LongestStreak = this.LongestStreak;
        Bars14 = this.Bars14;
        Bars30 = this.Bars30;
        Recent = this.Recent;
    }

    /// <summary>
    /// The date part of nowLocal is "today". The zone decides which local day each entry falls on,
    /// zh picks Chinese or English labels, culture shapes axis labels and times, and language, when
    /// given, overrides zh in subtitles.
    /// </summary>
    public static DesktopHomeSummary Compute(
        IEnumerable<HistoryEntry> entries,
        DateTime nowLocal,
        bool zh,
        TimeZoneInfo? zone = null,
        CultureInfo? culture = null,
        UiLanguage? language = null)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var today = nowLocal.Date;
        // Keyed by local day, with Count counting only entries that are not cancelled. Cancelled
        // entries are still kept in allEntries for the recent list but are left out of every
        // statistic.
        var agg = new Dictionary<DateTime, (int Words, long AudioMs, int Count)>();
        var allEntries = new List<HistoryEntry>();
        foreach (var e in entries)
        {
            allEntries.Add(e);
            if (e.Cancelled == true)
            {
                continue;
            }
            var day = DesktopHistoryRules.LocalDay(e.DateMs, zone);
            var words = WordCounter.CountWords(e.Clean);
            // Negative audio durations are clamped to zero so they cannot reduce the totals.
            var audio = Math.Max(0, e.AudioMs);
            // On a new day TryGetValue leaves cur at its default (0, 0, 0), so the first entry of
            // that day starts from zero.
            agg.TryGetValue(day, out var cur);
            agg[day] = (cur.Words + words, cur.AudioMs + audio, cur.Count + 1);
        }

        var total = 0;
        long totalAudio = 0;
        foreach (var x in agg.Values)
        {
            total += x.Words;
            totalAudio += x.AudioMs;
        }
        // Audio is summed as a long and capped at int.MaxValue before being passed to
        // SavedMinutes, which takes an int.
        var savedTotal = DesktopHistoryRules.SavedMinutes(total, (int)Math.Min(int.MaxValue, totalAudio));

        // DayOfWeek has Sunday as 0, so adding 6 and taking modulo 7 makes Monday 0 and Sunday 6.
        // On a Wednesday (3) this gives 2, and the loop sums Monday through Wednesday inclusive.
        var daysFromMonday = ((int)today.DayOfWeek + 6) % 7;
        var monday = today.AddDays(-daysFromMonday);
        var week = 0;
        for (var i = 0; i <= daysFromMonday; i++)
        {
            if (agg.TryGetValue(monday.AddDays(i), out var a))
            {
                week += a.Words;
            }
        }

        agg.TryGetValue(today, out var todayAgg);
        var todayWords = todayAgg.Words;
        var savedToday = DesktopHistoryRules.SavedMinutes(todayWords, (int)Math.Min(int.MaxValue, todayAgg.AudioMs));

        // Words per minute of recorded audio, truncated: 300 words over 120000 ms gives 300 / 2.0
        // = 150. With no audio the result is 0.
        var wpm = totalAudio > 0 ? (int)(total / (totalAudio / 60000.0)) : 0;
        // The multiplier divides by 40, so 150 WPM gives 3.75.
        var typingMultiplier = wpm > 0 ? wpm / 40.0 : 0;

        var cursor = today;
        // If today has no entries, counting starts from yesterday. A streak therefore stays
        // unbroken until a whole day passes with no entry.
        if (!agg.TryGetValue(cursor, out var todayDay) || todayDay.Count <= 0)
        {
            cursor = today.AddDays(-1);
        }
        var current = 0;
        while (agg.TryGetValue(cursor, out var d) && d.Count > 0)
        {
            current++;
            cursor = cursor.AddDays(-1);
        }

        // Each run of consecutive days is measured once, starting only from a day whose previous
        // day is absent. longest starts at the current streak.
        var days = agg.Where(kv => kv.Value.Count > 0).Select(kv => kv.Key).ToHashSet();
        var longest = current;
        foreach (var day in days)
        {
            if (days.Contains(day.AddDays(-1)))
            {
                continue;
            }
            var len = 0;
            var walk = day;
            while (days.Contains(walk))
            {
                len++;
                walk = walk.AddDays(1);
            }
            if (len > longest)
            {
                longest = len;
            }
        }

        var bars14 = BuildBars(14, agg, today, zh, culture);
        var bars30 = BuildBars(30, agg, today, zh, culture);
        // Sorted newest first, with ties broken by ordinal Id so the order is stable. Cancelled
        // entries are included here.
        var recent = allEntries.OrderByDescending(e => e.DateMs).ThenBy(e => e.Id, StringComparer.Ordinal).Take(3)
            .Select(e =>
            {
                var cancelled = e.Cancelled == true;
                // Line breaks become spaces so the preview stays on one line.
                var text = DesktopHistoryRules.ShownText(e).Replace('\n', ' ').Replace('\r', ' ');
                var copy = DesktopHistoryRules.CopyText(e) ?? string.Empty;
                var subtitle = RecentSubtitle(e, today, zh, zone, culture, language);
                return new DesktopHomeRecentItem(e.Id, text, copy, subtitle, cancelled);
            })
            .ToList();

        return new DesktopHomeSummary(
            total, week, savedTotal, todayWords, savedToday, wpm, typingMultiplier,
            current, longest, bars14, bars30, recent);
    }

    /// <summary>
    /// Negative minutes count as zero. At 60 or more the value is shown in hours with one decimal
    /// place (90 gives "1.5" hr); below 60 it is whole minutes (59 gives "59" min).
    /// </summary>
    public static (string Value, string Unit) FormatSavedDuration(int minutes, bool zh)
    {
        var m = Math.Max(0, minutes);
        if (m >= 60)
        {
            return ((m / 60.0).ToString("0.0", CultureInfo.InvariantCulture), zh ? "小时" : "hr");
        }
        return (m.ToString(CultureInfo.InvariantCulture), zh ? "分钟" : "min");
    }

    public static string RecentSubtitle(
        HistoryEntry entry,
        DateTime today,
        bool zh,
        TimeZoneInfo? zone = null,
        CultureInfo? culture = null,
        UiLanguage? language = null)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Unix milliseconds are converted into the given zone, or the machine's local zone when
        // none is given. Only the wall-clock DateTime is kept.
        var local = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(entry.DateMs), zone ?? TimeZoneInfo.Local).DateTime;
        var day = DesktopHistoryRules.DayTitle(local.Date, today.Date, zh, culture, language);
        // The day title may carry extra text after " · ". Only the part before it is kept, and the
        // time and kind are then added after it.
        var idx = day.IndexOf(" · ", StringComparison.Ordinal);
        var dayOnly = idx >= 0 ? day.Substring(0, idx) : day;
        // With no culture the time uses an invariant 24-hour format, for example "9:05".
        var time = culture is null
            ? local.ToString("H:mm", CultureInfo.InvariantCulture)
            : local.ToString(culture.DateTimeFormat.ShortTimePattern, culture);
        // Cancelled takes precedence over Translated.
        var kind = entry.Cancelled == true
            ? L(language, zh, "Cancelled", "已取消")
            : entry.Translated == true
                ? L(language, zh, "Translate", "翻译")
                : L(language, zh, "Dictation", "听写");
        return $"{dayOnly} {time} · {kind}";
    }

    /// <summary>
    /// An explicit language is preferred over the zh flag.
    /// </summary>
    private static string L(UiLanguage? language, bool zh, string en, string zhText)
    {
        if (language.HasValue)
        {
            return I18n.L(language.Value, en, zhText);
        }
        return zh ? zhText : en;
    }

    private static List<DesktopHomeBar> BuildBars(
        int count,
        IReadOnlyDictionary<DateTime, (int Words, long AudioMs, int Count)> days,
        DateTime today,
        bool zh,
        CultureInfo? culture = null)
    {
        // These are positions in the oldest-to-newest series that show an axis label. Both sets
        // include the first bar and the last bar, which is today.
        var labelIndices = count == 14 ? new HashSet<int> { 0, 3, 6, 9, 13 } : new HashSet<int> { 0, 6, 12, 18, 24, 29 };
        var series = new List<(string Day, string Label, int Words, bool IsToday)>(count);
        // i counts down, so the series runs from the oldest day to today, and today sits at the
        // last index.
        for (var i = count - 1; i >= 0; i--)
        {
            var d = today.AddDays(-i);
            var day = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var isToday = i == 0;
            // For the listed languages the label is day-first ("d.M") in that culture; every other
            // case uses "M/d".
            var axisLabel = culture is not null && culture.TwoLetterISOLanguageName is "de" or "fr" or "es" or "pt" or "it"
                ? d.ToString("d.M", culture)
                : d.ToString("M/d", CultureInfo.InvariantCulture);
            var label = isToday ? (zh ? "今天" : "Today") : axisLabel;
            var words = days.TryGetValue(d, out var x) ? Math.Max(0, x.Words) : 0;
            series.Add((day, label, words, isToday));
        }

        // Today is left out of the maximum. DefaultIfEmpty keeps Max from throwing when there are
        // no other days.
        var maxNonToday = series.Where(r => !r.IsToday).Select(r => r.Words).DefaultIfEmpty(0).Max();

        var bars = new List<DesktopHomeBar>(count);
        for (var i = 0; i < series.Count; i++)
        {
            var r = series[i];
            // A bar is high when it reaches 70% of the best other day: with a maximum of 1000, any
            // day with 700 or more words is high. Today is never marked high.
            var isHigh = !r.IsToday && maxNonToday > 0 && r.Words > 0 && r.Words >= maxNonToday * 0.7;
            bars.Add(new DesktopHomeBar(r.Day, r.Label, r.Words, r.IsToday, isHigh, labelIndices.Contains(i)));
        }
        return bars;
    }
}

public static class DeviceNameFormatter
{
    /// <summary>
    /// Names treated as if no name were given, compared without regard to case.
    /// </summary>
    private static readonly HashSet<string> InvalidNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "localhost", "localhost.localdomain", "127.0.0.1", "::1", "unknown",
    };

    public static string Format(string? rawName, string fallback, string installationId, bool includeSuffix = false)
    {
        // A blank fallback becomes "Windows".
        var normalizedFallback = string.IsNullOrWhiteSpace(fallback) ? "Windows" : fallback.Trim();
        var normalizedRaw = (rawName ?? string.Empty).Trim();
        var usedFallback = string.IsNullOrEmpty(normalizedRaw) || InvalidNames.Contains(normalizedRaw);
        var selected = usedFallback ? normalizedFallback : normalizedRaw;

        var builder = new StringBuilder();
        var count = 0;
        // Copies whole runes so a surrogate pair is never split, stopping before the total would
        // exceed 80 UTF-16 code units.
        foreach (var rune in selected.EnumerateRunes())
        {
            var length = rune.Utf16SequenceLength;
            if (count + length > 80)
            {
                break;
            }
            builder.Append(rune.ToString());
            count += length;
        }
        var formatted = builder.Length == 0 ? normalizedFallback : builder.ToString();
        // The suffix is added when the caller asks for it or when the fallback name was used.
        if (!includeSuffix && !usedFallback)
        {
            return formatted;
        }
        var normalizedId = (installationId ?? string.Empty).Trim();
        // Takes the last six characters, lowercased: an id of "ABCDEF1234" gives "ef1234", so the
        // result reads like "Windows (ef1234)".
        var suffix = normalizedId.Length <= 6 ? normalizedId.ToLowerInvariant() : normalizedId[^6..].ToLowerInvariant();
        return formatted + " (" + suffix + ")";
    }
}
