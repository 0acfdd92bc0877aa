// Stand-in for the Fendania API's sign-in, device and account endpoints. Codes are not mailed:
// each one goes to the outbox (LatestCode) and the console. Accounts, devices and sessions live in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Fendania.Stubs;

public sealed partial class StubServer
{
    public const int DeviceLimit = 2;

    private readonly ConcurrentDictionary<string, AccountRecord> _accounts = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, CodeRecord> _codes = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _sessionDevices = new(StringComparer.Ordinal);
    private readonly ConcurrentQueue<(string Email, string Code)> _outbox = new();
    private readonly ConcurrentDictionary<string, string[]> _activeSubscriptions = new(StringComparer.Ordinal);

    /// <summary>Seconds before another code may be sent to the same address.</summary>
    public int CodeCooldownSeconds { get; set; } = 60;

    public string? LatestCode(string email) =>
        _outbox.LastOrDefault(m => m.Email == email.Trim().ToLowerInvariant()).Code;

    /// <summary>Makes the pending code of <paramref name="email"/> expired.</summary>
    public void ExpireCode(string email)
    {
        if (_codes.TryGetValue(email.Trim().ToLowerInvariant(), out var record))
        {
            record.ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1);
        }
    }

    /// <summary>Test-only: the account has a paid subscription in these channels, so deletion is refused.</summary>
    public void SetActiveSubscription(string email, params string[] channels) =>
        _activeSubscriptions[email.Trim().ToLowerInvariant()] = channels;

    public IReadOnlyList<string> DeviceIds(string email) =>
        _accounts.TryGetValue(email.Trim().ToLowerInvariant(), out var account)
            ? account.Devices.Keys.ToList()
            : Array.Empty<string>();

    partial void MapAuth(WebApplication app)
    {
        app.MapPost("/v1/auth/start", async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request);
            var email = NormalizeEmail(body["email"]?.GetValue<string>());
            if (email is null)
            {
                return Error(400, "bad email");
            }
            var now = DateTimeOffset.UtcNow;
            if (_codes.TryGetValue(email, out var pending) && now < pending.SentAt.AddSeconds(CodeCooldownSeconds))
            {
                var wait = (int)Math.Ceiling((pending.SentAt.AddSeconds(CodeCooldownSeconds) - now).TotalSeconds);
                return Error(429, "too_soon", new { retry_in = Math.Max(1, wait) });
            }
            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            _codes[email] = new CodeRecord(code, now) { ExpiresAt = now.AddMinutes(10) };
            _outbox.Enqueue((email, code));
            Console.WriteLine($"[outbox] sign-in code for {email}: {code}");
            return Results.Json(new { ok = true });
        });

        app.MapPost("/v1/auth/verify", async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request);
            var email = NormalizeEmail(body["email"]?.GetValue<string>());
            if (email is null)
            {
                return Error(400, "bad email");
            }
            if (!_codes.TryGetValue(email, out var pending) || pending.Code != body["code"]?.GetValue<string>())
            {
                return Error(400, "wrong code");
            }
            if (DateTimeOffset.UtcNow >= pending.ExpiresAt)
            {
                return Error(400, "expired");
            }
            var deviceId = body["deviceId"]?.GetValue<string>() ?? Guid.NewGuid().ToString("D");
            var replace = body["replaceDeviceIds"] is JsonArray list
                ? list.Select(n => n?.GetValue<string>()).OfType<string>().ToHashSet(StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
            var isNew = !_accounts.ContainsKey(email);
            var account = _accounts.GetOrAdd(email, _ => new AccountRecord());
            lock (account)
            {
                var others = account.Devices.Values.Where(d => d.Id != deviceId && !replace.Contains(d.Id)).ToList();
                if (others.Count >= DeviceLimit)
                {
                    return Error(409, "device_limit_exceeded", new
                    {
                        limit = DeviceLimit,
                        devices = account.Devices.Values.Where(d => d.Id != deviceId).Select(d => DeviceJson(d, false)).ToArray()
                    });
                }
                foreach (var id in replace)
                {
                    RemoveDevice(email, account, id);
                }
                account.Devices[deviceId] = new DeviceRecord(deviceId, body["name"]?.GetValue<string>() ?? "Device",
                    body["platform"]?.GetValue<string>() ?? "unknown", DateTimeOffset.UtcNow.ToString("O"));
            }
            _codes.TryRemove(email, out _);
            var token = IssueSession(email, deviceId);
            return Results.Json(new { token, email, account = email, @new = isNew });
        });

        app.MapGet("/v1/personalization", (HttpRequest request) =>
        {
            var email = AccountOf(request);
            return email is null
                ? Error(401, "unauthorized")
                : Results.Json(new { account = email, deviceId = _sessionDevices.GetValueOrDefault(BearerToken(request)!) });
        });

        app.MapPost("/v1/auth/upgrade", async (HttpRequest request) =>
        {
            var email = AccountOf(request);
            if (email is null)
            {
                return Error(401, "unauthorized");
            }
            var body = await ReadJsonAsync(request);
            var deviceId = body["deviceId"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return Error(400, "bad_request");
            }
            var account = _accounts.GetOrAdd(email, _ => new AccountRecord());
            lock (account)
            {
                account.Devices[deviceId] = new DeviceRecord(deviceId, body["name"]?.GetValue<string>() ?? "Device",
                    body["platform"]?.GetValue<string>() ?? "unknown", DateTimeOffset.UtcNow.ToString("O"));
            }
            _sessions.TryRemove(BearerToken(request)!, out _);
            return Results.Json(new { token = IssueSession(email, deviceId), email, deviceId });
        });

        app.MapPost("/v1/auth/logout", (HttpRequest request) =>
        {
            var token = BearerToken(request);
            if (token is null || !_sessions.TryRemove(token, out _))
            {
                return Error(401, "unauthorized");
            }
            _sessionDevices.TryRemove(token, out _);
            return Results.Json(new { ok = true });
        });

        app.MapGet("/v1/devices", (HttpRequest request) =>
        {
            var email = AccountOf(request);
            if (email is null || !_accounts.TryGetValue(email, out var account))
            {
                return Error(401, "unauthorized");
            }
            var current = _sessionDevices.GetValueOrDefault(BearerToken(request)!);
            lock (account)
            {
                return Results.Json(new
                {
                    limit = DeviceLimit,
                    devices = account.Devices.Values.Select(d => DeviceJson(d, d.Id == current)).ToArray()
                });
            }
        });

        app.MapDelete("/v1/devices/{id}", (HttpRequest request, string id) =>
        {
            var email = AccountOf(request);
            if (email is null || !_accounts.TryGetValue(email, out var account))
            {
                return Error(401, "unauthorized");
            }
            lock (account)
            {
                return RemoveDevice(email, account, id) ? Results.Json(new { ok = true }) : Error(404, "not_found");
            }
        });

        app.MapPost("/v1/account/delete", async (HttpRequest request) =>
        {
            var email = AccountOf(request);
            if (email is null)
            {
                return Error(401, "unauthorized");
            }
            var body = await ReadJsonAsync(request);
            if (body["ack"]?.GetValue<bool>() != true)
            {
                return Error(400, "ack_required");
            }
            if (_activeSubscriptions.TryGetValue(email, out var channels) && channels.Length > 0)
            {
                return Error(409, "subscription_active", new { channels });
            }
            _accounts.TryRemove(email, out _);
            foreach (var session in _sessions.Where(s => s.Value == email).ToList())
            {
                _sessions.TryRemove(session.Key, out _);
                _sessionDevices.TryRemove(session.Key, out _);
            }
            return Results.Json(new { deleted = true });
        });
    }

    private string IssueSession(string email, string deviceId)
    {
        var token = "v2." + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        _sessions[token] = email;
        _sessionDevices[token] = deviceId;
        return token;
    }

    private bool RemoveDevice(string email, AccountRecord account, string deviceId)
    {
        if (!account.Devices.Remove(deviceId))
        {
            return false;
        }
        foreach (var session in _sessionDevices.Where(s => s.Value == deviceId && _sessions.GetValueOrDefault(s.Key) == email).ToList())
        {
            _sessions.TryRemove(session.Key, out _);
            _sessionDevices.TryRemove(session.Key, out _);
        }
        return true;
    }

    private static object DeviceJson(DeviceRecord d, bool current) =>
        new { id = d.Id, name = d.Name, platform = d.Platform, lastSeenAt = d.LastSeenAt, current };

    private static string? NormalizeEmail(string? raw)
    {
        var email = raw?.Trim().ToLowerInvariant();
        return email is not null && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[a-z]{2,}$") ? email : null;
    }

    private sealed class AccountRecord
    {
        public Dictionary<string, DeviceRecord> Devices { get; } = new(StringComparer.Ordinal);
    }

    private sealed record DeviceRecord(string Id, string Name, string Platform, string LastSeenAt);

    private sealed record CodeRecord(string Code, DateTimeOffset SentAt)
    {
        public DateTimeOffset ExpiresAt { get; set; }
    }
}
