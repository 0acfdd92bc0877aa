/*
 * Turns a PlanInfo into the strings the billing UI shows, each helper passing English and Chinese
 * text together to I18n and converting timestamps to the machine's local time zone. The date
 * helpers share FormatDayText, and the reset helpers fall back to a fixed Monday label when the
 * plan has no reset time.
 */
using Fendania.Core.Localization;

namespace Fendania.Core.Billing;

public static class QuotaDisplay
{
    /// <summary>
    /// Pro counts pass through unchanged; free counts are clamped to 0..limit, so 2300 used of 2000
    /// shows 2000.
    /// </summary>
    public static int ShownUsed(int used, int limit, bool isFree)
    {
        if (!isFree) return used;
        return Math.Min(Math.Max(0, used), Math.Max(0, limit));
    }

    /// <summary>
    /// No interval means no billing line; any interval other than year is shown as monthly, with
    /// the fixed prices used unless priceOverride is given.
    /// </summary>
    public static string? FormatBillingText(PlanInfo plan, UiLanguage lang, string? priceOverride = null)
    {
        if (string.IsNullOrWhiteSpace(plan.Interval)) return null;
        var yearly = plan.Yearly;
        var price = priceOverride ?? (yearly ? "$119.99" : "$20");
        return yearly
            ? string.Format(I18n.L(lang, "{0} / year", "{0} / 年"), price)
            : string.Format(I18n.L(lang, "{0} / month", "{0} / 月"), price);
    }

    /// <summary>
    /// Picks the first date present: a cancellation shows Expires even when a next billing date
    /// exists, then Renews, then billing_until or else until as Expires; null if none is set.
    /// </summary>
    public static (string Label, string Value)? FormatRenewal(PlanInfo plan, UiLanguage lang)
    {
        if (plan.CancelAtUtc is { } cancel)
            return (I18n.L(lang, "Expires", "到期"), FormatDayText(cancel, lang));
        if (plan.NextBilledAtUtc is { } next)
            return (I18n.L(lang, "Renews", "下次续费"), FormatDayText(next, lang));
        if ((plan.BillingUntilUtc ?? plan.UntilUtc) is { } until)
            return (I18n.L(lang, "Expires", "到期"), FormatDayText(until, lang));
        return null;
    }

    public static string FormatUsageText(PlanInfo plan, UiLanguage lang)
    {
        // N0 with invariant culture gives comma grouping in every language, e.g. 1,234 / 2,000.
        var used = plan.ShownUsed.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        var limit = plan.Limit.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        return string.Format(I18n.L(lang, "{0} / {1} words", "{0} / {1} 字"), used, limit);
    }

    public static string FormatResetText(PlanInfo plan, UiLanguage lang)
    {
        if (plan.ResetAtUtc is null) return I18n.L(lang, "Monday", "周一");
        var local = plan.ResetAtUtc.Value.ToLocalTime();
        return FormatResetDay(local.DateTime, lang, DateTime.Now);
    }

    public static string FormatResetDay(DateTime local, UiLanguage lang, DateTime nowLocal)
    {
        var c = I18n.Culture(lang);
        // The year is added when the dates fall in different years or lie more than 300 days
        // apart, so a reset in early January seen in late December shows its year.
        var includeYear = local.Year != nowLocal.Year || Math.Abs((local.Date - nowLocal.Date).TotalDays) > 300;
        string fmt;
        if (lang is UiLanguage.ZhHans or UiLanguage.ZhHant)
            fmt = includeYear ? "yyyy年M月d日 ddd" : "M月d日 ddd";
        else
            fmt = includeYear ? "ddd, MMM d, yyyy" : "ddd, MMM d";
        return local.ToString(fmt, c);
    }

    public static string FormatResetWeekday(PlanInfo plan, UiLanguage lang)
    {
        if (plan.ResetAtUtc is null) return I18n.L(lang, "Monday", "周一");
        var local = plan.ResetAtUtc.Value.ToLocalTime();
        // Chinese uses the short weekday name, other languages the full one.
        var pattern = I18n.IsChinese(lang) ? "ddd" : "dddd";
        return local.ToString(pattern, I18n.Culture(lang));
    }

    public static string FormatDayText(DateTimeOffset timestamp, UiLanguage lang)
    {
        var local = timestamp.ToLocalTime();
        var pattern = I18n.IsChinese(lang) ? "yyyy年M月d日" : "MMM d, yyyy";
        return local.ToString(pattern, I18n.Culture(lang));
    }

    public static (string Title, string Detail) FormatSubscriptionChannelCopy(PlanInfo plan, UiLanguage lang)
    {
        // Source is trimmed and lowercased before matching; null, empty or unknown sources get the
        // free copy, whose 2,000 word figure is fixed text, not read from plan.Limit.
        var src = (plan.Source ?? string.Empty).Trim().ToLowerInvariant();
        switch (src)
        {
            case "paddle":
                return (I18n.L(lang, "Paddle (Web)", "Paddle 网页订阅"), I18n.L(lang, "Manage or cancel via Paddle billing portal.", "在 Paddle 网页账单门户管理或取消续费。"));
            case "apple":
                return ("Apple App Store", I18n.L(lang, "Subscribed via Apple. Manage in Apple Account Subscriptions.", "通过 Apple 订阅，请在 Apple 账户订阅页管理。"));
            case "play":
            case "google":
                return ("Google Play", I18n.L(lang, "Manage in Google Play", "在 Google Play 管理"));
            case "redeem":
                return (I18n.L(lang, "Redeem Code", "兑换码激活"), I18n.L(lang, "Activated via redeem code (re-activating paid tiers preserves unused codes).", "已通过兑换码开通 Pro；有效期内不会重复扣除新兑换码。"));
            case "comp":
                return (I18n.L(lang, "Complimentary", "邀请 / 赠送"), I18n.L(lang, "Complimentary Pro access.", "获赠 Pro 权益。"));
            default:
                return (I18n.L(lang, "Free", "免费版"), I18n.L(lang, "2,000 free words each week.", "每周 2,000 字免费额度。"));
        }
    }
}
