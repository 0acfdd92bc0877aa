/*
 * Drives BillingService end to end against a TestDevice and the server from StandIn: refreshing
 * the plan, counting and flushing words, blocking new sentences once the quota is spent, caching
 * the plan per owner, and opening the checkout, portal and redeem pages. The Billing helper wires
 * Api.OnQuotaHit to NotifyQuotaHit, so a quota answer on any Api call reaches the service the test
 * holds. Pages are checked through OpenedUrls, and OpenedUrls.Catch runs before the code opens
 * anything so the launcher's log path is already set.
 */
using System.Globalization;
using Fendania.Core.Billing;
using Fendania.Core.Localization;
using Fendania.Core.Net;

namespace Fendania.Core.Tests.Billing;

public class BillingServiceTests
{
    /// <summary>
    /// A fixed en-US culture keeps the expected "ddd, MMM d" text the same whatever the machine's
    /// culture.
    /// </summary>
    private static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");

    /// <summary>As MainWindow creates it.</summary>
    private static BillingService Billing(TestDevice device)
    {
        var billing = new BillingService(device.Api, device.Credentials, device.Logger);
        // The hook is attached after construction because the lambda captures the service it
        // calls.
        device.Api.OnQuotaHit = () => billing.NotifyQuotaHit();
        return billing;
    }

    [Fact]
    public async Task RefreshShowsTheFreePlanAndFlushesCountedUsage()
    {
        using var device = await TestDevice.CreateAsync();
        await device.SignInAsync();
        var billing = Billing(device);

        await billing.RefreshAsync(force: true);
        var plan = billing.CurrentPlan!;
        // A fresh free plan has 0 words used, a 2000-word limit and enforcement on. Its reset
        // falls on a Monday (UTC) within the next seven days.
        Assert.True(plan is { IsFree: true, WordsUsed: 0, Limit: 2000, Enforce: true });
        Assert.Equal(DayOfWeek.Monday, plan.ResetAtUtc!.Value.UtcDateTime.DayOfWeek);
        Assert.InRange(plan.ResetAtUtc.Value - DateTimeOffset.UtcNow, TimeSpan.Zero, TimeSpan.FromDays(7));

        // After the flush WordsUsed is 4, not 1504, so this AddUsage call adds nothing to the
        // flushed count; only the raw-word count is sent.
        billing.AddUsage(1500, isCommand: false);
        // Two English words plus two Han characters give 4, so each of those characters counts as
        // one word.
        Assert.Equal(4, billing.AddRawWords("Hello there, 你好"));
        Assert.True(billing.HasPendingWords);
        await billing.RefreshAsync(force: true);

        Assert.False(billing.HasPendingWords);
        Assert.Equal(4, billing.CurrentPlan!.WordsUsed);
        Assert.Equal("4 / 2,000 words", QuotaDisplay.FormatUsageText(billing.CurrentPlan, UiLanguage.En));
    }

    [Fact]
    public async Task FailedFlushKeepsTheCountsForTheNextRefresh()
    {
        using var device = await TestDevice.CreateAsync();
        await device.SignInAsync();
        var billing = Billing(device);
        var token = device.Credentials.SessionToken;

        // With a revoked session the refresh fails: CurrentPlan stays null and the three pending
        // words stay queued. Restoring the token lets the next refresh flush them.
        device.Credentials.ReplacePreserving("session", "revoked-token");
        billing.AddRawWords("one two three");
        await billing.RefreshAsync(force: true);
        Assert.True(billing.HasPendingWords);
        Assert.Null(billing.CurrentPlan);

        device.Credentials.ReplacePreserving("session", token);
        await billing.RefreshAsync(force: true);
        Assert.False(billing.HasPendingWords);
        Assert.Equal(3, billing.CurrentPlan!.WordsUsed);
    }

    [Fact]
    public async Task UsedUpWordsBlockNewSentencesAndTellTheResetDay()
    {
        using var device = await TestDevice.CreateAsync();
        await device.SignInAsync();
        var billing = Billing(device);
        Assert.True(billing.CanBeginSentence());

        // Exactly 2000 words reach the 2000-word limit, so after the flush IsExhausted and
        // HitQuota are both true and no new sentence may start.
        billing.AddRawWords(string.Join(' ', Enumerable.Repeat("word", 2000)));
        await billing.RefreshAsync(force: true);

        Assert.False(billing.CanBeginSentence());
        Assert.True(billing.IsExhausted && billing.HitQuota);
        var reset = billing.CurrentPlan!.ResetAtUtc!.Value.ToLocalTime();
        // The reset text starts with the local reset date in "ddd, MMM d" form, and the Chinese
        // text contains the month and day.
        Assert.StartsWith(reset.ToString("ddd, MMM d", EnUs), QuotaDisplay.FormatResetText(billing.CurrentPlan, UiLanguage.En));
        Assert.Contains($"{reset.Month}月{reset.Day}日", QuotaDisplay.FormatResetText(billing.CurrentPlan, UiLanguage.ZhHans));
    }

    [Fact]
    public async Task QuotaAnswerOnDictationSetsHitQuota()
    {
        using var device = await TestDevice.CreateAsync();
        await device.SignInAsync();
        var billing = Billing(device);
        // Posting 2000 words straight to v1/usage spends the quota on the server without going
        // through the service, so HitQuota stays false until a dictation call is answered.
        using (await device.Api.SendPersonalJsonAsync("v1/usage", HttpMethod.Post, """{"words":2000}""")) { }
        Assert.False(billing.HitQuota);

        var cleanup = await Assert.ThrowsAsync<FendaniaApiException>(() => device.Api.CleanupAsync("one more sentence"));
        var translate = await Assert.ThrowsAsync<FendaniaApiException>(() => device.Api.TranslateAsync("one more", "ja"));

        Assert.Equal((402, "quota_exceeded"), (cleanup.StatusCode, cleanup.ErrorCode));
        Assert.Equal(402, translate.StatusCode);
        // Both calls come back 402 quota_exceeded, and OnQuotaHit routes that answer to
        // NotifyQuotaHit, which sets HitQuota.
        Assert.True(billing.HitQuota);
        Assert.False(billing.CanBeginSentence());
    }

    [Fact]
    public async Task PlanCacheSurvivesANewServiceOnlyForTheSameOwner()
    {
        using var device = await TestDevice.CreateAsync();
        await device.SignInAsync();
        var billing = Billing(device);
        billing.AddRawWords("cached words");
        await billing.RefreshAsync(force: true);

        // A new service for the same owner sees the cached plan (2 words) before any refresh.
        Assert.Equal(2, Billing(device).CurrentPlan?.WordsUsed);

        // After signing in again, ResetForOwnerChange clears the held plan and a new service finds
        // no cached plan either.
        await device.SignInAsync();
        billing.ResetForOwnerChange();
        Assert.Null(billing.CurrentPlan);
        Assert.Null(Billing(device).CurrentPlan);
    }

    [Fact]
    public async Task UpgradeOpensCheckoutAndPollsOnReturnUntilPro()
    {
        OpenedUrls.Catch();
        var server = await StandIn.ServerAsync();
        using var device = await TestDevice.CreateAsync();
        var email = await device.SignInAsync();
        var delays = 0;
        // The injected delay counts the waits of the return poll. On the second wait the server
        // flips the account to a yearly pro plan, so RefreshOnWindowReturnAsync stops after
        // exactly two delays and clears AwaitingPaymentSinceUtc.
        var billing = new BillingService(device.Api, device.Credentials, device.Logger, delay: (_, _) =>
        {
            if (++delays == 2)
            {
                server.SetPlanPro(email, "paddle", "year");
            }
            return Task.CompletedTask;
        });

        // StartCheckoutAsync returns the https checkout page, opens it and marks
        // AwaitingPaymentSinceUtc.
        var checkout = await billing.StartCheckoutAsync();
        Assert.Equal("https", checkout?.Scheme);
        Assert.True(OpenedUrls.Contains(checkout));
        Assert.NotNull(billing.AwaitingPaymentSinceUtc);

        await billing.RefreshOnWindowReturnAsync();
        Assert.Equal(2, delays);
        Assert.True(billing.CurrentPlan is { IsPro: true, Yearly: true, CanManage: true });
        Assert.Null(billing.AwaitingPaymentSinceUtc);
        Assert.False(billing.IsExhausted);
    }

    [Fact]
    public async Task NonHttpsCheckoutRaisesActionFailedAndOpensNothing()
    {
        var server = await StandIn.ServerAsync();
        using var device = await TestDevice.CreateAsync();
        var email = await device.SignInAsync();
        server.SetCheckoutPage(email, "http://checkout.example/pay");
        var billing = Billing(device);
        var failures = new List<BillingActionFailedEventArgs>();
        billing.ActionFailed += (_, e) => failures.Add(e);

        // A plain-http checkout page makes StartCheckoutAsync return null and raise ActionFailed
        // exactly once, and no payment wait is recorded.
        Assert.Null(await billing.StartCheckoutAsync());
        Assert.Single(failures);
        Assert.Null(billing.AwaitingPaymentSinceUtc);
    }

    [Fact]
    public async Task ManageSubscriptionOpensThePortalOrApplesPage()
    {
        OpenedUrls.Catch();
        var server = await StandIn.ServerAsync();
        using var paddle = await TestDevice.CreateAsync();
        server.SetPlanPro(await paddle.SignInAsync());
        var paddleBilling = Billing(paddle);
        await paddleBilling.RefreshAsync(force: true);
        using var apple = await TestDevice.CreateAsync();
        server.SetPlanPro(await apple.SignInAsync(), "apple");
        var appleBilling = Billing(apple);
        await appleBilling.RefreshAsync(force: true);

        // The plan with the default source opens the billing portal. The "apple" plan reports
        // CanManage false, yet OpenBillingPortalAsync still opens
        // BillingService.AppleSubscriptionsUrl.
        var portal = await paddleBilling.OpenBillingPortalAsync();
        Assert.Equal("https://billing.fendania.app/portal", portal?.GetLeftPart(UriPartial.Path));
        Assert.True(OpenedUrls.Contains(portal));
        Assert.False(appleBilling.CurrentPlan!.CanManage);
        var applePage = await appleBilling.OpenBillingPortalAsync();
        Assert.Equal(BillingService.AppleSubscriptionsUrl, applePage?.AbsoluteUri);
        Assert.True(OpenedUrls.Contains(applePage));
    }

    [Fact]
    public async Task RedeemOpensTheServersTicketOrFallsBackToTheRedeemPage()
    {
        OpenedUrls.Catch();
        using var device = await TestDevice.CreateAsync();
        await device.SignInAsync();
        var ticket = await Billing(device).OpenRedeemAsync();
        // A signed-in redeem opens /redeem on the API base with a ticket of "t=" and 36 lowercase
        // hex characters.
        Assert.Matches("^t=[0-9a-f]{36}$", ticket!.Query.TrimStart('?'));
        Assert.Equal(new Uri(device.Api.BaseUri, "/redeem").AbsoluteUri, ticket.GetLeftPart(UriPartial.Path));
        Assert.True(OpenedUrls.Contains(ticket));

        using var signedOut = await TestDevice.CreateAsync();
        var billing = Billing(signedOut);
        var failed = 0;
        billing.ActionFailed += (_, _) => failed++;
        // Signed out, no ticket is issued: the bare /redeem page is returned and opened anyway,
        // and ActionFailed fires once.
        var fallback = await billing.OpenRedeemAsync();
        Assert.Equal(new Uri(device.Api.BaseUri, "/redeem"), fallback);
        Assert.True(OpenedUrls.Contains(fallback));
        Assert.Equal(1, failed);
    }
}
