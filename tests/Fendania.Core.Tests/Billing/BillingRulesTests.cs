/*
 * Pins down the billing rules that need no server: how QuotaDisplay words usage, reset days,
 * prices and renewals in English and Simplified Chinese, how PlanInfo.Parse reads loosely typed
 * JSON, when a plan counts as exhausted or manageable, how BillingFailureCopy separates an offline
 * failure from an unavailable service, and which redeem links RedeemTarget keeps. Most cases start
 * from one PlanInfo and change a single field with `with`, so each assertion isolates one rule.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Fendania.Core.Billing;
using Fendania.Core.Localization;
using Fendania.Core.Net;

namespace Fendania.Core.Tests.Billing;

public class BillingRulesTests
{
    /// <summary>
    /// The `!` is safe here only because every caller passes a valid plan object; the null cases
    /// call PlanInfo.Parse directly.
    /// </summary>
    private static PlanInfo Parse(string json) => PlanInfo.Parse(JsonDocument.Parse(json).RootElement)!;

    [Fact]
    public void QuotaDisplayTextsInEnglishAndChinese()
    {
        var now = new DateTime(2026, 12, 10);
        Assert.Equal("Mon, Dec 14", QuotaDisplay.FormatResetDay(new DateTime(2026, 12, 14), UiLanguage.En, now));
        Assert.Equal("12月14日 周一", QuotaDisplay.FormatResetDay(new DateTime(2026, 12, 14), UiLanguage.ZhHans, now));
        // A reset day four days ahead in the same year shows no year, but one in the following
        // year gets the year appended.
        Assert.Equal("Mon, Jan 4, 2027", QuotaDisplay.FormatResetDay(new DateTime(2027, 1, 4), UiLanguage.En, now));

        // WordsUsed (2300) is over WordsLimit (2000), yet the usage text reads "2,000 / 2,000", so
        // the display caps used words at the limit. With no ResetAtUtc the reset text falls back
        // to the weekday name, and a free plan has no billing text.
        var free = new PlanInfo { WordsUsed = 2300, WordsLimit = 2000, Enforce = true };
        Assert.Equal("2,000 / 2,000 words", QuotaDisplay.FormatUsageText(free, UiLanguage.En));
        Assert.Equal("2,000 / 2,000 字", QuotaDisplay.FormatUsageText(free, UiLanguage.ZhHans));
        Assert.Equal("Monday", QuotaDisplay.FormatResetText(free, UiLanguage.En));
        Assert.Null(QuotaDisplay.FormatBillingText(free, UiLanguage.En));

        var pro = new PlanInfo
        {
            Plan = "pro", Source = "paddle", Interval = "year",
            NextBilledAtUtc = new DateTimeOffset(2027, 3, 15, 12, 0, 0, TimeSpan.Zero)
        };
        // The price follows Interval alone: "year" gives $119.99 and "month" gives $20, with the
        // unit word localized.
        Assert.Equal("$119.99 / 年", QuotaDisplay.FormatBillingText(pro, UiLanguage.ZhHans));
        Assert.Equal("$20 / month", QuotaDisplay.FormatBillingText(pro with { Interval = "month" }, UiLanguage.En));
        Assert.Equal(("Renews", "Mar 15, 2027"), QuotaDisplay.FormatRenewal(pro, UiLanguage.En));
        // Once CancelAtUtc is set, the renewal label switches from the renewal wording to the
        // expiry wording.
        Assert.Equal("到期", QuotaDisplay.FormatRenewal(pro with { CancelAtUtc = pro.NextBilledAtUtc }, UiLanguage.ZhHans)!.Value.Label);
        Assert.Equal("Apple App Store", QuotaDisplay.FormatSubscriptionChannelCopy(pro with { Source = "apple" }, UiLanguage.En).Title);
    }

    [Fact]
    public void PlanParseReadsSecondsMillisecondsAndStrings()
    {
        var reset = new DateTimeOffset(2026, 12, 14, 0, 0, 0, TimeSpan.Zero);
        // reset_at is accepted as Unix seconds, Unix milliseconds or an ISO string, and all three
        // give the same instant; a date-only "until" is read as midnight UTC, and words_used
        // written as 12.0 still reads as 12.
        var seconds = Parse($$"""{"plan":"free","words_used":12.0,"words_limit":2000,"enforce":true,"reset_at":{{reset.ToUnixTimeSeconds()}}}""");
        var millis = Parse($$"""{"plan":"free","reset_at":{{reset.ToUnixTimeMilliseconds()}}}""");
        var text = Parse("""{"plan":"pro","reset_at":"2026-12-14T00:00:00Z","until":"2026-12-14","can_manage":"yes"}""");

        Assert.Equal(reset, seconds.ResetAtUtc);
        Assert.Equal(reset, millis.ResetAtUtc);
        Assert.Equal(reset, text.ResetAtUtc);
        Assert.Equal(reset, text.UntilUtc);
        Assert.Equal((12, 2000, true), (seconds.WordsUsed, seconds.Limit, seconds.Enforce));
        // can_manage is the string "yes", not a JSON boolean, so ManagementAvailable stays null
        // instead of turning true.
        Assert.Null(text.ManagementAvailable);
        Assert.True(text.IsPro);
        // A blank plan name or a root that is not an object makes Parse return null.
        Assert.Null(PlanInfo.Parse(JsonDocument.Parse("""{"plan":" "}""").RootElement));
        Assert.Null(PlanInfo.Parse(JsonDocument.Parse("""["free"]""").RootElement));
    }

    [Fact]
    public void ExhaustedOnlyForAnEnforcedFreePlanBeforeItsReset()
    {
        var now = new DateTimeOffset(2026, 12, 10, 0, 0, 0, TimeSpan.Zero);
        // The reset is four days after now, so ResetDays gives 4.
        var used = new PlanInfo { WordsUsed = 2000, WordsLimit = 2000, Enforce = true, ResetAtUtc = now.AddDays(4) };

        Assert.True(used.IsExhausted(now));
        Assert.Equal(4, used.ResetDays(now));
        // Each following line breaks one condition and the plan stops being exhausted: now past
        // the reset, one word below the limit, enforcement off, no limit, or a "pro" plan.
        Assert.False(used.IsExhausted(now.AddDays(5)));
        Assert.False((used with { WordsUsed = 1999 }).IsExhausted(now));
        Assert.False((used with { Enforce = false }).IsExhausted(now));
        Assert.False((used with { WordsLimit = null }).IsExhausted(now));
        Assert.False((used with { Plan = "pro" }).IsExhausted(now));
    }

    [Fact]
    public void CanManageFollowsTheServerExceptOnPlay()
    {
        var pro = new PlanInfo { Plan = "pro", Source = "paddle" };

        // With ManagementAvailable unset, a pro plan from "paddle" can manage, but one from
        // "apple" cannot. An explicit server false wins. A server true enables "redeem" but not
        // "play", and a free plan never can.
        Assert.True(pro.CanManage);
        Assert.False((pro with { Source = "apple" }).CanManage);
        Assert.False((pro with { ManagementAvailable = false }).CanManage);
        Assert.True((pro with { Source = "redeem", ManagementAvailable = true }).CanManage);
        Assert.False((pro with { Source = "play", ManagementAvailable = true }).CanManage);
        Assert.False((pro with { Plan = "free" }).CanManage);
    }

    [Fact]
    public void FailureCopyTellsOfflineFromUnavailable()
    {
        // Both failures wrap a SocketException in HttpRequestException; only NetworkUnreachable
        // counts as offline. ConnectionRefused, a 503 FendaniaApiException and null all get the
        // temporarily-unavailable message.
        var offline = new HttpRequestException("send failed", new SocketException((int)SocketError.NetworkUnreachable));
        var refused = new HttpRequestException("send failed", new SocketException((int)SocketError.ConnectionRefused));

        Assert.True(BillingFailureCopy.IsOffline(offline));
        Assert.Equal("No internet connection. Check your network.", BillingFailureCopy.Message(offline, UiLanguage.En));
        Assert.Equal("没有网络，检查一下网络。", BillingFailureCopy.Message(offline, UiLanguage.ZhHans));
        Assert.False(BillingFailureCopy.IsOffline(refused));
        Assert.Equal("Fendania 暂时不可用，稍后再试。", BillingFailureCopy.Message(refused, UiLanguage.ZhHans));
        Assert.Equal("Fendania is temporarily unavailable. Try again later.",
            BillingFailureCopy.Message(new FendaniaApiException(503, "unavailable"), UiLanguage.En));
        Assert.Equal("Fendania is temporarily unavailable. Try again later.", BillingFailureCopy.Message(null, UiLanguage.En));
    }

    [Fact]
    public void RedeemTargetKeepsOnlyTheServersOwnTicketPage()
    {
        // The ticket is "t=" plus 36 characters, the length ResolveUrl accepts. A URL is kept only
        // when its scheme and host match the base, its path is /redeem, it has no user info and no
        // fragment, and it carries a full-length ticket.
        var ticket = "t=" + new string('a', 36);
        var local = new Uri("http://127.0.0.1:5080/");
        var api = new Uri("https://api.fendania.app/");

        Assert.Equal($"http://127.0.0.1:5080/redeem?{ticket}", RedeemTarget.ResolveUrl($"http://127.0.0.1:5080/redeem?{ticket}", local).AbsoluteUri);
        Assert.Equal($"https://api.fendania.app/redeem?{ticket}", RedeemTarget.ResolveUrl($"https://api.fendania.app/redeem?{ticket}", api).AbsoluteUri);
        foreach (var bad in new[]
        {
            null, "not a url", $"http://api.fendania.app/redeem?{ticket}", $"https://evil.example/redeem?{ticket}",
            $"https://api.fendania.app/other?{ticket}", "https://api.fendania.app/redeem?t=short",
            $"https://user@api.fendania.app/redeem?{ticket}", $"https://api.fendania.app/redeem?{ticket}#x"
        })
        {
            // Every rejected input, null included, falls back to the bare /redeem page on the base
            // URI.
            Assert.Equal("https://api.fendania.app/redeem", RedeemTarget.ResolveUrl(bad, api).AbsoluteUri);
        }
    }
}
