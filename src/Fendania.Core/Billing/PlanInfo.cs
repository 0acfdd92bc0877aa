/*
 * Holds a plan and its weekly word quota, built from a server JSON object by Parse or from a
 * cached string by FromJson and stored with ToJson. Parse reads fields leniently, turning missing
 * or mistyped values into null or defaults. Computed properties derive limit, remaining words,
 * progress, exhaustion and management rights, which QuotaDisplay renders.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fendania.Core.Billing;

public sealed record PlanInfo
{
    /// <summary>
    /// Used when words_limit is absent; IsExhausted ignores it, so such a plan is never exhausted.
    /// </summary>
    public const int DefaultFreeLimit = 2000;
    [JsonPropertyName("plan")] public string Plan { get; init; } = "free";
    [JsonPropertyName("source")] public string Source { get; init; } = string.Empty;
    [JsonPropertyName("until")] public DateTimeOffset? UntilUtc { get; init; }
    [JsonPropertyName("words_used")] public int WordsUsed { get; init; }
    [JsonPropertyName("words_limit")] public int? WordsLimit { get; init; }
    [JsonPropertyName("reset_at")] public DateTimeOffset? ResetAtUtc { get; init; }
    [JsonPropertyName("enforce")] public bool Enforce { get; init; }
    [JsonPropertyName("billing_until")] public DateTimeOffset? BillingUntilUtc { get; init; }
    [JsonPropertyName("cancel_at")] public DateTimeOffset? CancelAtUtc { get; init; }
    [JsonPropertyName("can_manage")] public bool? ManagementAvailable { get; init; }
    [JsonPropertyName("interval")] public string? Interval { get; init; }
    [JsonPropertyName("next_billed_at")] public DateTimeOffset? NextBilledAtUtc { get; init; }
    [JsonPropertyName("apple_account_token")] public string? AppleAccountToken { get; init; }
    [JsonIgnore] public bool IsPro => string.Equals(Plan, "pro", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore] public bool IsFree => !IsPro;
    [JsonIgnore] public int Limit => WordsLimit ?? DefaultFreeLimit;
    [JsonIgnore] public int Remaining => Math.Max(0, Limit - WordsUsed);
    [JsonIgnore] public int ShownUsed => QuotaDisplay.ShownUsed(WordsUsed, Limit, IsFree);
    /// <summary>
    /// Free plans only; Max(1, Limit) avoids division by zero and the clamp caps it, e.g. 500 of
    /// 2000 gives 0.25, 2300 of 2000 gives 1.
    /// </summary>
    [JsonIgnore] public double? Progress => IsFree ? Math.Clamp((double)WordsUsed / Math.Max(1, Limit), 0, 1) : null;
    [JsonIgnore] public bool Yearly => string.Equals(Interval, "year", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore] public bool CanManage
    {
        get
        {
            // Play or Google sources are never manageable, even with can_manage set; otherwise the
            // server flag wins, then only Pro via Paddle qualifies.
            if (IsPlayChannel(Source)) return false;
            if (ManagementAvailable.HasValue) return ManagementAvailable.Value;
            return IsPro && string.Equals(Source, "paddle", StringComparison.OrdinalIgnoreCase);
        }
    }
    /// <summary>
    /// True only for an enforced free plan with an explicit limit that is fully used and a reset
    /// still ahead; a missing reset time counts as never resetting.
    /// </summary>
    public bool IsExhausted(DateTimeOffset? nowUtc = null)
    {
        if (!IsFree || !Enforce || WordsLimit is null || WordsUsed < WordsLimit.Value) return false;
        var now = nowUtc ?? DateTimeOffset.UtcNow;
        return (ResetAtUtc ?? DateTimeOffset.MaxValue) > now;
    }
    /// <summary>
    /// Rounded up and at least 1: 2.1 days ahead gives 3, a past reset gives 1, no reset time gives
    /// 7.
    /// </summary>
    public int ResetDays(DateTimeOffset? nowUtc = null)
    {
        if (ResetAtUtc is null) return 7;
        var now = nowUtc ?? DateTimeOffset.UtcNow;
        var days = (int)Math.Ceiling((ResetAtUtc.Value - now).TotalDays);
        return Math.Max(1, days);
    }

    public static bool IsPlayChannel(string? source) =>
        string.Equals(source, "play", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(source, "google", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null unless root is an object whose plan is a non-blank string; other fields fall back to
    /// null, 0, false or an empty source.
    /// </summary>
    public static PlanInfo? Parse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return null;
        if (!root.TryGetProperty("plan", out var planElement) || planElement.ValueKind != JsonValueKind.String) return null;
        var plan = planElement.GetString();
        if (string.IsNullOrWhiteSpace(plan)) return null;
        return new PlanInfo
        {
            Plan = plan,
            Source = ReadString(root, "source") ?? string.Empty,
            UntilUtc = ReadTimestamp(root, "until"),
            WordsUsed = ReadInt(root, "words_used") ?? 0,
            WordsLimit = ReadInt(root, "words_limit"),
            ResetAtUtc = ReadTimestamp(root, "reset_at"),
            Enforce = ReadBool(root, "enforce") ?? false,
            BillingUntilUtc = ReadTimestamp(root, "billing_until"),
            CancelAtUtc = ReadTimestamp(root, "cancel_at"),
            ManagementAvailable = ReadBool(root, "can_manage"),
            Interval = ReadString(root, "interval"),
            NextBilledAtUtc = ReadTimestamp(root, "next_billed_at"),
            AppleAccountToken = ReadString(root, "apple_account_token")
        };
    }
    public string ToJson() => JsonSerializer.Serialize(this);
    /// <summary>
    /// Blank or malformed input yields null; a missing plan keeps the default free, as nothing like
    /// Parse's check runs here.
    /// </summary>
    public static PlanInfo? FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<PlanInfo>(json); }
        catch { return null; }
    }
    static string? ReadString(JsonElement root, string name) => root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
    static int? ReadInt(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var e)) return null;
        // Int32 values are taken as is; other numbers are read as double and truncated, so 12.7
        // becomes 12.
        if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var i)) return i;
        if (e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var d)) return (int)d;
        return null;
    }
    static bool? ReadBool(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var e)) return null;
        return e.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null };
    }
    static DateTimeOffset? ReadTimestamp(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var e)) return null;
        // Values above 1e11 count as milliseconds, others as seconds, and are rounded to whole
        // milliseconds, so 1700000000 and 1700000000000 give the same instant.
        if (e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var n)) return DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round((n > 1e11 ? n / 1000.0 : n) * 1000.0));
        if (e.ValueKind == JsonValueKind.String)
        {
            var s = e.GetString();
            // Text without an offset is taken as UTC and the result normalized to UTC.
            if (!string.IsNullOrWhiteSpace(s) && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt)) return dt;
        }
        return null;
    }
}
