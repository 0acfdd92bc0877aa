/*
 * Models the device-limit challenge from a 409 auth response and decides whether the user's picks
 * let verification be retried. `TryParse` builds it from the error body and returns null when
 * `limit` or `devices` is unusable; `ParseDevice` skips malformed entries. `CanSubmit` checks a
 * selection against `RequiredRemovals`.
 */
using System.Text;
using System.Text.Json;

namespace Fendania.Core.Auth;

/// <summary>
/// A 409 device_limit_exceeded response. Verification can be retried with the
/// old device IDs supplied in replaceDeviceIds.
/// </summary>
public sealed record DeviceLimitChallenge(
    int Limit,
    IReadOnlyList<PairedDevice> Devices)
{
    /// <summary>
    /// Counts removals so that the remaining devices plus this one fit the limit, never fewer than
    /// 1. For example, limit 2 with 5 devices gives 5 - 2 + 1 = 4, and limit 3 with 3 devices gives
    /// 1.
    /// </summary>
    public int RequiredRemovals => Math.Max(1, Devices.Count - Math.Max(1, Limit) + 1);

    public bool CanSubmit(IReadOnlyCollection<string> selectedDeviceIds)
    {
        // A selection that is too small fails before any IDs are checked.
        if (selectedDeviceIds is null || selectedDeviceIds.Count < RequiredRemovals)
        {
            return false;
        }

        // Only non-current devices with a non-blank ID may be chosen, so the device being signed
        // in can never be removed.
        var replaceableDeviceIds = new HashSet<string>(
            Devices.Where(d => !d.Current && !string.IsNullOrWhiteSpace(d.Id)).Select(d => d.Id),
            StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var validSelections = 0;
        foreach (var deviceId in selectedDeviceIds)
        {
            // A single blank, unknown, current or repeated ID rejects the whole selection rather
            // than being skipped.
            if (string.IsNullOrWhiteSpace(deviceId)
                || !replaceableDeviceIds.Contains(deviceId)
                || !seen.Add(deviceId))
            {
                return false;
            }
            validSelections++;
        }
        return validSelections >= RequiredRemovals;
    }

    internal static DeviceLimitChallenge? TryParse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // The limit must be a positive JSON integer; a missing, string, fractional or zero limit
        // makes the whole challenge null, which the caller reports as `Unavailable`.
        if (!root.TryGetProperty("limit", out var limitProp)
            || limitProp.ValueKind != JsonValueKind.Number
            || !limitProp.TryGetInt32(out var limit)
            || limit <= 0)
        {
            return null;
        }

        if (!root.TryGetProperty("devices", out var devicesProp) || devicesProp.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var parsed = new List<PairedDevice>();
        // Malformed device entries are dropped, so `Devices` may be shorter than the server's
        // array, which lowers `RequiredRemovals`.
        foreach (var item in devicesProp.EnumerateArray())
        {
            var device = ParseDevice(item);
            if (device is not null)
            {
                parsed.Add(device);
            }
        }
        return new DeviceLimitChallenge(limit, parsed);
    }

    internal static PairedDevice? ParseDevice(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // An entry without a non-blank string ID is discarded, because IDs are what
        // `replaceDeviceIds` sends back.
        string? id = item.TryGetProperty("id", out var idProp) && idProp.ValueKind == JsonValueKind.String
            ? idProp.GetString()
            : null;
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        // A missing or non-string name falls back to "Unknown", and a missing platform falls back
        // to "unknown".
        string name = item.TryGetProperty("name", out var nameProp) && nameProp.ValueKind == JsonValueKind.String
            ? nameProp.GetString() ?? "Unknown"
            : "Unknown";
        string platform = item.TryGetProperty("platform", out var platProp) && platProp.ValueKind == JsonValueKind.String
            ? platProp.GetString() ?? "unknown"
            : "unknown";
        string? lastSeenAt = null;
        // The camelCase key wins when both spellings are present; the timestamp is kept as the raw
        // string, unparsed.
        if (item.TryGetProperty("lastSeenAt", out var lastSeenProp) && lastSeenProp.ValueKind == JsonValueKind.String)
        {
            lastSeenAt = lastSeenProp.GetString();
        }
        else if (item.TryGetProperty("last_seen_at", out var lastSeenSnakeProp) && lastSeenSnakeProp.ValueKind == JsonValueKind.String)
        {
            lastSeenAt = lastSeenSnakeProp.GetString();
        }

        // Only a literal JSON `true` marks the current device.
        bool current = item.TryGetProperty("current", out var curProp) && curProp.ValueKind == JsonValueKind.True;

        return new PairedDevice(id, name, platform, lastSeenAt, current);
    }
}
