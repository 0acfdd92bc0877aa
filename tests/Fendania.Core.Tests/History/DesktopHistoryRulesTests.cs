/*
 * Checks DesktopHistoryRules and DesktopHomeSummary as pure functions over HistoryEntry lists,
 * with a fixed Today and the UTC zone. The At helper stamps an entry with the given UTC time in
 * milliseconds, stores the lowercased text as raw and the given text as clean, and can mark the
 * entry cancelled.
 */
using Fendania.Core.Storage;
using static Fendania.Core.Storage.DesktopHistoryAction;

namespace Fendania.Core.Tests.History;

public class DesktopHistoryRulesTests
{
    private static readonly DateTime Today = new(2025, 3, 12);

    private static HistoryEntry At(string id, DateTime utc, string clean, int audioMs = 0, bool? cancelled = null) =>
        new(id, new DateTimeOffset(utc, TimeSpan.Zero).ToUnixTimeMilliseconds(), clean.ToLowerInvariant(), clean, audioMs, Cancelled: cancelled);

    [Fact]
    public void RowsShowTheActionsTitlesAndDurationsTheirStateAllows()
    {
        var dictation = new HistoryEntry("a", 1, "hi", "Hi.", 900);
        // A plain dictation row with audio gets every action. A translated or cancelled row keeps
        // only CopyRaw, and a row with no raw text gets none.
        Assert.Equal(new[] { Play, Download, CopyRaw, Reclean }, DesktopHistoryRules.VisibleActions(dictation, hasAudio: true));
        Assert.Equal(new[] { CopyRaw }, DesktopHistoryRules.VisibleActions(dictation with { Translated = true }, false));
        Assert.Equal(new[] { CopyRaw }, DesktopHistoryRules.VisibleActions(dictation with { Cancelled = true, Clean = "" }, false));
        Assert.Empty(DesktopHistoryRules.VisibleActions(dictation with { Raw = "", Failure = "silence" }, false));

        Assert.Equal("Yesterday · Mar 11", DesktopHistoryRules.DayTitle(Today.AddDays(-1), Today, zh: false));
        Assert.Equal("今天 · 3月12日", DesktopHistoryRules.DayTitle(Today, Today, zh: true));
        Assert.Equal("2024年12月31日", DesktopHistoryRules.DayTitle(new DateTime(2024, 12, 31), Today, zh: true));

        Assert.Null(DesktopHistoryRules.Duration(0, false));
        // Zero milliseconds gives no duration, anything under a second shows as 1 s, and 65,000 ms
        // shows as 1 min 05 s.
        Assert.Equal(("1 s", "1 min 05 s", "1 分 05 秒"),
            (DesktopHistoryRules.Duration(400, false), DesktopHistoryRules.Duration(65_000, false), DesktopHistoryRules.Duration(65_000, true)));
    }

    [Fact]
    public void TodayStatsAndTheHomeSummaryCountWordsDaysAndStreaks()
    {
        var entries = new[]
        {
            At("t1", Today.AddHours(10), "One two three", 60_000),
            At("t0", Today.AddHours(9), "X y", 5_000, cancelled: true),
            At("y", Today.AddDays(-1).AddHours(8), "你好世界", 30_000),
            At("m", Today.AddDays(-2), "A b"),
            At("o2", Today.AddDays(-7), "W w w w w"),
            At("o1", Today.AddDays(-8), "Q"),
        };

        // The cancelled entry from today is left out, so today counts t1 alone: 3 words over
        // 60,000 ms.
        Assert.Equal((3, 60_000), DesktopHistoryRules.TodayStats(entries, Today, TimeZoneInfo.Utc));

        var summary = DesktopHomeSummary.Compute(entries, Today.AddHours(12), zh: false, TimeZoneInfo.Utc);
        // Totals skip the cancelled entry: 3 + 4 + 2 + 5 + 1 = 15, so each Han character counts as
        // a word. The week holds 3 + 4 + 2 = 9 because the entry seven days back falls outside it.
        Assert.Equal((15, 9, 3, 10, 0.25), (summary.TotalWords, summary.WeekWords, summary.TodayWords, summary.Wpm, summary.TypingMultiplier));
        // Today, yesterday and two days back make a streak of 3; the two older days make only 2.
        Assert.Equal((3, 3), (summary.CurrentStreak, summary.LongestStreak));
        Assert.Equal((14, 30), (summary.Bars14.Count, summary.Bars30.Count));
        Assert.True(summary.Bars14[^1] is { Label: "Today", Words: 3, IsToday: true, IsHigh: false, ShowAxisLabel: true });
        // The high bars are the entry seven days back (5 words) and yesterday's (4 words).
        Assert.Equal(new[] { "2025-03-05", "2025-03-11" }, summary.Bars30.Where(b => b.IsHigh).Select(b => b.DateKey));
        // Recent lists the newest entries first and includes the cancelled one, whose copy text is
        // its raw text.
        Assert.Equal(new[] { "t1", "t0", "y" }, summary.Recent.Select(r => r.Id));
        Assert.True(summary.Recent[1] is { Cancelled: true, Subtitle: "Today 9:00 · Cancelled", CopyText: "x y" });
    }
}
