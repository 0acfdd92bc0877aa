// Stand-in for the cloud sync endpoints of the Fendania API: managed sync keys, the sync policy and
// its epoch, clearing cloud data, personalization operations and end-to-end encrypted history
// envelopes. Per account it keeps only what the client sends (sealed payloads); it never opens them.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Fendania.Stubs;

public sealed partial class StubServer
{
    private const int HistoryPageSize = 50;
    private readonly Dictionary<string, SyncAccount> _syncAccounts = new(StringComparer.Ordinal);

    private sealed class SyncAccount
    {
        public string? PersonalizationKey;
        public string? HistoryKey;
        public long Epoch = 1;
        public bool Enabled;
        public long Sequence;
        public readonly Dictionary<string, (long Seq, string Device, JsonObject Envelope)> History = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, long> HistorySeen = new(StringComparer.Ordinal);
        public readonly Dictionary<string, (long Seq, JsonObject Operation)> Personal = new(StringComparer.Ordinal);
    }

    /// <summary>Flips one byte of a stored history envelope's sealed payload (a server that altered it).</summary>
    public bool TamperHistoryEnvelope(string account, string id)
    {
        lock (_gate)
        {
            if (!_syncAccounts.TryGetValue(account, out var state) || !state.History.TryGetValue(id, out var item)
                || Text(item.Envelope["payload"]) is not { Length: > 0 } payload)
            {
                return false;
            }

            var bytes = Convert.FromBase64String(payload);
            bytes[^1] ^= 0x01;
            item.Envelope["payload"] = Convert.ToBase64String(bytes);
            return true;
        }
    }

    partial void MapSync(WebApplication app)
    {
        app.MapPost("/v1/sync/keys", async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request).ConfigureAwait(false);
            return WithSyncAccount(request, state =>
            {
                state.PersonalizationKey ??= HexKeyOrNew(body["personalizationKey"]);
                state.HistoryKey ??= HexKeyOrNew(body["historyKey"]);
                return Results.Json(new { personalizationKey = state.PersonalizationKey, historyKey = state.HistoryKey, epoch = state.Epoch });
            });
        });

        app.MapPost("/v1/sync/policy", async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request).ConfigureAwait(false);
            if (body["enabled"] is not JsonValue enabled || !enabled.TryGetValue<bool>(out var on))
            {
                return Error(400, "invalid_request");
            }

            return WithSyncAccount(request, state =>
            {
                state.Enabled = on;
                return Results.Json(new { enabled = state.Enabled, epoch = state.Epoch });
            });
        });

        app.MapDelete("/v1/sync/data", (HttpRequest request) => WithSyncAccount(request, state =>
        {
            state.History.Clear();
            state.HistorySeen.Clear();
            state.Personal.Clear();
            state.Enabled = false;
            state.Epoch++;
            return Results.Json(new { enabled = false, epoch = state.Epoch });
        }));

        app.MapPost("/v1/history", async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request).ConfigureAwait(false);
            var entries = (body["entries"] as JsonArray ?? []).OfType<JsonObject>().ToList();
            if (entries.Any(e => !IsValidEnvelope(e)))
            {
                return Error(400, "invalid_envelope");
            }

            var device = request.Headers["X-Device-Id"].ToString();
            return WithSyncAccount(request, state =>
            {
                if (StaleEpoch(request, state))
                {
                    return Error(409, "sync_epoch_changed", new { epoch = state.Epoch });
                }

                foreach (var entry in entries)
                {
                    var id = Text(entry["id"])!;
                    if (state.History.TryGetValue(id, out var stored)
                        && Number(stored.Envelope["updated"]) > Number(entry["updated"]))
                    {
                        continue;
                    }
                    state.History[id] = (++state.Sequence, device, (JsonObject)entry.DeepClone());
                }

                var from = long.TryParse(Text(body["cursor"]), out var c) ? c
                    : state.HistorySeen.GetValueOrDefault(device);
                var page = new JsonArray();
                var mark = from;
                var more = false;
                foreach (var item in state.History.Values.Where(h => h.Seq > from).OrderBy(h => h.Seq))
                {
                    if (page.Count == HistoryPageSize)
                    {
                        more = true;
                        break;
                    }
                    mark = item.Seq;
                    if (!string.Equals(item.Device, device, StringComparison.Ordinal))
                    {
                        page.Add(item.Envelope.DeepClone());
                    }
                }

                mark = more ? mark : state.Sequence;
                state.HistorySeen[device] = mark;
                return Results.Json(new JsonObject
                {
                    ["entries"] = page,
                    ["cursor"] = more ? mark.ToString(CultureInfo.InvariantCulture) : null,
                });
            });
        });

        app.MapPost("/v1/personalization/sync", async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request).ConfigureAwait(false);
            var operations = (body["operations"] as JsonArray ?? []).OfType<JsonObject>().ToList();
            var device = request.Headers["X-Device-Id"].ToString();
            return WithSyncAccount(request, state =>
            {
                if (StaleEpoch(request, state))
                {
                    return Error(409, "sync_epoch_changed", new { epoch = state.Epoch });
                }

                var conflicts = new JsonArray();
                foreach (var op in operations)
                {
                    var key = Text(op["category"]) + "|" + Text(op["entity"]);
                    if (state.Personal.TryGetValue(key, out var stored) && Number(stored.Operation["clock"]) > Number(op["clock"]))
                    {
                        conflicts.Add(op.DeepClone());
                        continue;
                    }
                    state.Personal[key] = (++state.Sequence, (JsonObject)op.DeepClone());
                }

                var from = long.TryParse(Text(body["cursor"]), out var c) ? c : 0;
                var records = new JsonArray(state.Personal.Values
                    .Where(p => p.Seq > from && Text(p.Operation["deviceId"]) != device)
                    .OrderBy(p => p.Seq)
                    .Select(p => (JsonNode)p.Operation.DeepClone())
                    .ToArray());
                return Results.Json(new JsonObject
                {
                    ["records"] = records,
                    ["cursor"] = state.Sequence.ToString(CultureInfo.InvariantCulture),
                    ["conflicts"] = conflicts,
                });
            });
        });
    }

    private IResult WithSyncAccount(HttpRequest request, Func<SyncAccount, IResult> handle)
    {
        if (AccountOf(request) is not { } account)
        {
            return Error(401, "unauthorized");
        }

        lock (_gate)
        {
            if (!_syncAccounts.TryGetValue(account, out var state))
            {
                _syncAccounts[account] = state = new SyncAccount();
            }
            return handle(state);
        }
    }

    private static bool StaleEpoch(HttpRequest request, SyncAccount state) =>
        request.Headers.TryGetValue("X-Fendania-Sync-Epoch", out var sent)
        && sent.ToString() != state.Epoch.ToString(CultureInfo.InvariantCulture);

    private static string HexKeyOrNew(JsonNode? sent) =>
        Text(sent) is { Length: 64 } hex && hex.All(Uri.IsHexDigit)
            ? hex.ToLowerInvariant()
            : Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    private static bool IsValidEnvelope(JsonObject entry) =>
        Guid.TryParse(Text(entry["id"]), out _)
        && Guid.TryParse(Text(entry["version"]), out _)
        && entry["updated"] is JsonValue updated && updated.TryGetValue<long>(out _)
        && (entry["deleted"] is JsonValue deleted && deleted.TryGetValue<bool>(out var gone) && gone
            || !string.IsNullOrEmpty(Text(entry["payload"])));

    private static long Number(JsonNode? node) => node is JsonValue value && value.TryGetValue<long>(out var number) ? number : 0;

    private static string? Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}
