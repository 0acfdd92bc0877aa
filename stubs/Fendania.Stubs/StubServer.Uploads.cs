// Stand-in for the Fendania API's upload space (v1/uploads...): it keeps each account's files in memory,
// holds the plan's space and per-file limits, drops files after their keep days, and serves every file
// without sign-in at its Url (f/{token}), as a copied link or QR code is opened.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Fendania.Core.Uploads;

namespace Fendania.Stubs;

public sealed partial class StubServer
{
    public const long UploadPartSize = 5L * 1024 * 1024;
    public const long FreeUploadFileLimit = 25L * 1024 * 1024;
    public const long ProUploadFileLimit = 1024L * 1024 * 1024;

    private readonly object _uploadsGate = new();
    private readonly Dictionary<string, StoredUpload> _uploads = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PendingUpload> _pendingUploads = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _uploadSpace = new(StringComparer.Ordinal);

    private sealed record StoredUpload(string Account, string Token, string Name, string Type, byte[] Bytes, long AtMs, long ExpMs);

    private sealed record PendingUpload(string Account, string Name, string Type, long Size, int KeepDays)
    {
        public SortedDictionary<int, byte[]> Parts { get; } = new();
    }

    /// <summary>Gives the account this much upload space instead of its plan's.</summary>
    public void SetUploadSpace(string account, long limitBytes)
    {
        lock (_uploadsGate)
        {
            _uploadSpace[account] = limitBytes;
        }
    }

    partial void MapUploads(WebApplication app)
    {
        app.MapGet("/v1/uploads", (HttpRequest request) => WithAccount(request, account =>
        {
            var files = _uploads.Values.Where(f => f.Account == account).OrderByDescending(f => f.AtMs);
            var pro = IsUploadPro(account);
            return Results.Json(new
            {
                plan = pro ? "pro" : "free",
                used = UsedSpace(account),
                limit = SpaceOf(account),
                fileLimit = pro ? ProUploadFileLimit : FreeUploadFileLimit,
                keepDays = UploadRetentionOptions.DefaultDays,
                keepMax = KeepMaxOf(account),
                partSize = UploadPartSize,
                files = files.Select(f => FileJson(request, f)).ToArray()
            });
        }));

        app.MapPost("/v1/uploads", async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request).ConfigureAwait(false);
            return WithAccount(request, account =>
            {
                var pending = PendingOf(account, body);
                if (pending is null || DecodeData(body) is not { } bytes || bytes.Length != pending.Size)
                {
                    return Error(400, "bad_request");
                }
                return Store(request, pending, bytes);
            });
        });

        app.MapPost("/v1/uploads/parts", async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request).ConfigureAwait(false);
            return WithAccount(request, account =>
            {
                if (PendingOf(account, body) is not { } pending)
                {
                    return Error(400, "bad_request");
                }
                if (Refusal(account, pending.Size) is { } refused)
                {
                    return refused;
                }
                var uploadId = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
                _pendingUploads[uploadId] = pending;
                return Results.Json(new { uploadId, partSize = UploadPartSize });
            });
        });

        app.MapPut("/v1/uploads/parts/{uploadId}/{part:int}", async (HttpRequest request, string uploadId, int part) =>
        {
            var body = await ReadJsonAsync(request).ConfigureAwait(false);
            return WithAccount(request, account =>
            {
                if (!_pendingUploads.TryGetValue(uploadId, out var pending) || pending.Account != account)
                {
                    return Error(404, "not_found");
                }
                if (DecodeData(body) is not { } bytes || bytes.Length > UploadPartSize || part < 0)
                {
                    return Error(400, "bad_request");
                }
                pending.Parts[part] = bytes;
                var received = pending.Parts.Values.Sum(p => (long)p.Length);
                return received > pending.Size ? Error(400, "part_overflow") : Results.Json(new { received });
            });
        });

        app.MapPost("/v1/uploads/parts/{uploadId}/complete", (HttpRequest request, string uploadId) => WithAccount(request, account =>
        {
            if (!_pendingUploads.TryGetValue(uploadId, out var pending) || pending.Account != account)
            {
                return Error(404, "not_found");
            }
            var bytes = pending.Parts.Values.SelectMany(p => p).ToArray();
            if (bytes.Length != pending.Size || !pending.Parts.Keys.SequenceEqual(Enumerable.Range(0, pending.Parts.Count)))
            {
                return Error(400, "incomplete_upload");
            }
            _pendingUploads.Remove(uploadId);
            return Store(request, pending, bytes);
        }));

        app.MapDelete("/v1/uploads/{token}", (HttpRequest request, string token) => WithAccount(request, account =>
        {
            if (!_uploads.TryGetValue(token, out var file) || file.Account != account)
            {
                return Error(404, "not_found");
            }
            _uploads.Remove(token);
            return Results.Json(new { ok = true });
        }));

        app.MapGet("/f/{token}", (string token) =>
        {
            lock (_uploadsGate)
            {
                DropExpiredUploads();
                return _uploads.TryGetValue(token, out var file)
                    ? Results.File(file.Bytes, file.Type, file.Name)
                    : Error(404, "not_found");
            }
        });
    }

    private IResult WithAccount(HttpRequest request, Func<string, IResult> handle)
    {
        if (AccountOf(request) is not { } account)
        {
            return Error(401, "unauthorized");
        }
        lock (_uploadsGate)
        {
            DropExpiredUploads();
            return handle(account);
        }
    }

    private void DropExpiredUploads()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var expired in _uploads.Values.Where(f => f.ExpMs <= now).ToList())
        {
            _uploads.Remove(expired.Token);
        }
    }

    /// <summary>The plan comes from the billing stand-in: Pro once a test's SetPlanPro made it so.</summary>
    private bool IsUploadPro(string account)
    {
        lock (_billingGate)
        {
            return BillingOf(account).ProSource is not null;
        }
    }

    private int KeepMaxOf(string account) => IsUploadPro(account) ? 30 : UploadRetentionOptions.DefaultDays;

    private long SpaceOf(string account) =>
        _uploadSpace.TryGetValue(account, out var space) ? space
        : IsUploadPro(account) ? UploadIndex.DefaultProSpaceBytes : UploadIndex.DefaultFreeSpaceBytes;

    private long UsedSpace(string account) => _uploads.Values.Where(f => f.Account == account).Sum(f => (long)f.Bytes.Length);

    private IResult? Refusal(string account, long size)
    {
        var fileLimit = IsUploadPro(account) ? ProUploadFileLimit : FreeUploadFileLimit;
        if (size > fileLimit)
        {
            return Error(413, "file_too_large", new { fileLimit });
        }
        var limit = SpaceOf(account);
        return UsedSpace(account) + size > limit ? Error(413, "storage_full", new { limit }) : null;
    }

    private PendingUpload? PendingOf(string account, JsonObject body)
    {
        var name = body["name"]?.GetValue<string>()?.Trim();
        var size = body["size"]?.GetValue<long>() ?? -1;
        if (string.IsNullOrEmpty(name) || size < 0)
        {
            return null;
        }
        var type = body["type"]?.GetValue<string>() is { Length: > 0 } given ? given : UploadClassifier.GuessMimeType(name);
        var days = Math.Min(UploadRetentionOptions.Normalize(body["keepDays"]?.GetValue<int>() ?? 0), KeepMaxOf(account));
        return new PendingUpload(account, name, type, size, days);
    }

    private static byte[]? DecodeData(JsonObject body)
    {
        try
        {
            return body["data"]?.GetValue<string>() is { } data ? Convert.FromBase64String(data) : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private IResult Store(HttpRequest request, PendingUpload pending, byte[] bytes)
    {
        if (Refusal(pending.Account, bytes.Length) is { } refused)
        {
            return refused;
        }
        var now = DateTimeOffset.UtcNow;
        var token = UploadRetentionOptions.PrefixCode(pending.KeepDays)
                    + Convert.ToHexString(RandomNumberGenerator.GetBytes(10)).ToLowerInvariant();
        var file = new StoredUpload(pending.Account, token, pending.Name, pending.Type, bytes,
            now.ToUnixTimeMilliseconds(), now.AddDays(pending.KeepDays).ToUnixTimeMilliseconds());
        _uploads[token] = file;
        return Results.Json(FileJson(request, file));
    }

    private static object FileJson(HttpRequest request, StoredUpload file) => new
    {
        token = file.Token,
        name = file.Name,
        size = file.Bytes.LongLength,
        type = file.Type,
        expMs = file.ExpMs,
        atMs = file.AtMs,
        url = $"{request.Scheme}://{request.Host}/f/{file.Token}"
    };
}
