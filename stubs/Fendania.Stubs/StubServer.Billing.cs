// Stand-in for the Fendania billing endpoints (v1/me, v1/usage, v1/checkout, v1/billing/portal,
// v1/redeem/ticket). Every account is on the free plan (2,000 words a week, reset on Monday 00:00 UTC)
// and nothing here takes payment: only a test's own call (SetPlanPro) makes an account Pro.
using System.Security.Cryptography;

namespace Fendania.Stubs;

public sealed partial class StubServer
{
    public const int FreeWordsLimit = 2000;

    private readonly object _billingGate = new();
    private readonly Dictionary<string, BillingAccount> _billing = new(StringComparer.Ordinal);

    private sealed class BillingAccount
    {
        public int WordsUsed;
        public DateTimeOffset ResetAt;
        public string? ProSource;
        public string? ProInterval;
        public DateTimeOffset ProSince;
        public string? CheckoutPage;
    }

    /// <summary>Makes the account Pro through <paramref name="source"/> (paddle, apple, redeem, comp, play),
    /// billed each <paramref name="interval"/> ("month", "year" or null for a fixed term).</summary>
    public void SetPlanPro(string account, string source = "paddle", string? interval = "month")
    {
        lock (_billingGate)
        {
            var state = BillingOf(account);
            state.ProSource = source;
            state.ProInterval = interval;
            state.ProSince = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>The page this account's checkout answers point at (default the https checkout page).</summary>
    public void SetCheckoutPage(string account, string pageUrl)
    {
        lock (_billingGate)
        {
            BillingOf(account).CheckoutPage = pageUrl;
        }
    }

    /// <summary>True when the account is on the free plan and this week's words are used up.</summary>
    internal bool IsOverQuota(string? account)
    {
        if (account is null)
        {
            return false;
        }
        lock (_billingGate)
        {
            var state = BillingOf(account);
            return state.ProSource is null && state.WordsUsed >= FreeWordsLimit;
        }
    }

    partial void MapBilling(WebApplication app)
    {
        app.MapGet("/v1/me", (HttpRequest request) =>
        {
            if (AccountOf(request) is not { } account)
            {
                return Error(401, "unauthorized");
            }
            lock (_billingGate)
            {
                var state = BillingOf(account);
                var body = new Dictionary<string, object?>
                {
                    ["plan"] = state.ProSource is null ? "free" : "pro",
                    ["words_used"] = state.WordsUsed,
                    ["reset_at"] = state.ResetAt.ToUnixTimeSeconds()
                };
                if (state.ProSource is null)
                {
                    body["words_limit"] = FreeWordsLimit;
                    body["enforce"] = true;
                    return Results.Json(body);
                }

                var until = state.ProInterval == "year" ? state.ProSince.AddYears(1) : state.ProSince.AddMonths(1);
                body["source"] = state.ProSource;
                body["enforce"] = false;
                body["until"] = until.ToUnixTimeMilliseconds();
                body["can_manage"] = state.ProSource == "paddle";
                if (state.ProInterval is not null)
                {
                    body["interval"] = state.ProInterval;
                    body["next_billed_at"] = until.ToString("O");
                }
                return Results.Json(body);
            }
        });

        app.MapPost("/v1/usage", async (HttpRequest request) =>
        {
            if (AccountOf(request) is not { } account)
            {
                return Error(401, "unauthorized");
            }
            var body = await ReadJsonAsync(request).ConfigureAwait(false);
            var words = body["words"]?.GetValue<int>() ?? 0;
            lock (_billingGate)
            {
                var state = BillingOf(account);
                state.WordsUsed += words;
                return Results.Json(new { words_used = state.WordsUsed });
            }
        });

        app.MapPost("/v1/checkout", (HttpRequest request) =>
        {
            if (AccountOf(request) is not { } account)
            {
                return Error(401, "unauthorized");
            }
            string page;
            lock (_billingGate)
            {
                page = BillingOf(account).CheckoutPage ?? "https://checkout.fendania.app/pay";
            }
            return Results.Json(new { url = page + "?session=" + RandomNumberGenerator.GetHexString(32, lowercase: true) });
        });

        app.MapPost("/v1/billing/portal", (HttpRequest request) => AccountOf(request) is null
            ? Error(401, "unauthorized")
            : Results.Json(new { url = "https://billing.fendania.app/portal?session=" + RandomNumberGenerator.GetHexString(32, lowercase: true) }));

        app.MapPost("/v1/redeem/ticket", (HttpRequest request) => AccountOf(request) is null
            ? Error(401, "unauthorized")
            : Results.Json(new { url = new Uri(BaseUri, "/redeem?t=" + RandomNumberGenerator.GetHexString(36, lowercase: true)).AbsoluteUri }));
    }

    /// <summary>The account's billing state, with this week's words zeroed once its reset day has come.
    /// Call under _billingGate.</summary>
    private BillingAccount BillingOf(string account)
    {
        var key = account.Trim().ToLowerInvariant();
        if (!_billing.TryGetValue(key, out var state))
        {
            state = new BillingAccount();
            _billing[key] = state;
        }
        var now = DateTimeOffset.UtcNow;
        if (state.ResetAt <= now)
        {
            var today = new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero);
            var days = ((int)DayOfWeek.Monday - (int)today.DayOfWeek + 7) % 7;
            state.ResetAt = today.AddDays(days == 0 ? 7 : days);
            state.WordsUsed = 0;
        }
        return state;
    }
}
