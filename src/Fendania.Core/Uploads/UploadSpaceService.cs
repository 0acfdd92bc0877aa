using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fendania.Core.Diagnostics;
using Fendania.Core.Net;
using Fendania.Core.Storage;

namespace Fendania.Core.Uploads;

/// <summary>
/// The account's upload space: its index (files, used space, plan limits), uploads with a keep-days
/// choice (one request up to <see cref="UploadIndex.SingleShotMaxBytes"/>, parts of
/// <see cref="UploadIndex.PartSize"/> above it) and deletes. File bytes travel base64 in the JSON body.
/// </summary>
public sealed class UploadSpaceService
{
    /// <summary>
    /// Web defaults match camelCase JSON names to the record properties without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions WireOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Only requests sent through SendAsync get this timeout. The index read and the delete use the
    /// client's own.
    /// </summary>
    private static readonly TimeSpan TransferTimeout = TimeSpan.FromMinutes(5);

    private readonly FendaniaApiClient _apiClient;
    private readonly DpapiCredentialStore _credentials;
    private readonly DiagnosticLogger _logger;
    private readonly UploadSessionGate _session = new();
    private UploadIndex? _index;

    public UploadSpaceService(FendaniaApiClient apiClient, DpapiCredentialStore credentials, DiagnosticLogger logger)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Starts the gate at the account signed in now, so the first Capture already names it.
        _session.Sync(_credentials.ActiveOwner);
    }

    /// <summary>The current owner's index; null until loaded (or after the owner changed).</summary>
    public UploadIndex? Index => Volatile.Read(ref _index);

    /// <summary>The account signed in now; a page keeps what it paints to this owner.</summary>
    public string? Owner => _credentials.ActiveOwner;

    /// <summary>Raised after <see cref="Index"/> changed (loaded, or dropped for a new owner).</summary>
    public event EventHandler? IndexChanged;

    /// <summary>Drops the previous owner's index; answers still in flight for it are discarded.</summary>
    public void HandleAccountChanged()
    {
        // The epoch advances before the index is cleared. A refresh that captured the old epoch
        // then fails Accepts and does not write the old owner's index back.
        _session.Sync(_credentials.ActiveOwner);
        Volatile.Write(ref _index, null);
        IndexChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Loads the index; returns it, or null when it could not be loaded or the owner changed meanwhile.</summary>
    public async Task<UploadIndex?> RefreshIndexAsync(CancellationToken cancellationToken = default)
    {
        // Captured before sending, so the answer is checked against the owner at send time, not at
        // arrival.
        var (owner, epoch) = _session.Capture();
        try
        {
            using var document = await _apiClient.SendPersonalJsonAsync(
                "v1/uploads",
                HttpMethod.Get,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            var index = document.RootElement.Deserialize<UploadIndex>(WireOptions)
                        ?? throw new JsonException("empty upload index");
            // The owner can change while the request is in flight. A stale answer leaves Index
            // untouched and returns null.
            if (!_session.Accepts(owner, epoch, _credentials.ActiveOwner))
            {
                return null;
            }
            Volatile.Write(ref _index, index);
            IndexChanged?.Invoke(this, EventArgs.Empty);
            return index;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Write("upload index refresh failed: " + (ex is FendaniaApiException api ? api.ErrorCode : ex.GetType().Name));
            return null;
        }
    }

    /// <summary>
    /// Uploads the file kept for <paramref name="keepDays"/> (see <see cref="UploadRetentionOptions"/>), reporting the
    /// fraction of bytes sent. Refusals (space or file limit) throw <see cref="FendaniaApiException"/>.
    /// </summary>
    public async Task<UploadFileItem> UploadAsync(
        string filePath,
        int keepDays,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        var name = Path.GetFileName(filePath);
        await using var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        var size = file.Length;
        var header = new JsonObject
        {
            ["name"] = name,
            ["type"] = UploadClassifier.GuessMimeType(name),
            ["size"] = size,
            ["keepDays"] = UploadRetentionOptions.Normalize(keepDays)
        };
        JsonDocument done;
        // A file of exactly SingleShotMaxBytes still goes in one request, and the int cast below
        // fits because size is at most 8 MB.
        if (size <= UploadIndex.SingleShotMaxBytes)
        {
            header["data"] = Convert.ToBase64String(await ReadChunkAsync(file, (int)size, cancellationToken).ConfigureAwait(false));
            done = await SendAsync("v1/uploads", HttpMethod.Post, header, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // If no PartSize can be had, this throws before the upload is started on the server.
            var partSize = Index?.PartSize ?? (await RefreshIndexAsync(cancellationToken).ConfigureAwait(false))?.PartSize
                ?? throw new InvalidOperationException("upload space unavailable");
            string uploadId;
            using (var started = await SendAsync("v1/uploads/parts", HttpMethod.Post, header, cancellationToken).ConfigureAwait(false))
            {
                uploadId = started.RootElement.GetProperty("uploadId").GetString()!;
            }
            // Parts are numbered from 0. With an 8 MB PartSize, a 20 MB file sends parts 0, 1 and
            // 2 of 8, 8 and 4 MB.
            for (var part = 0; file.Position < size; part++)
            {
                var chunk = await ReadChunkAsync(file, (int)Math.Min(partSize, size - file.Position), cancellationToken).ConfigureAwait(false);
                var body = new JsonObject { ["data"] = Convert.ToBase64String(chunk) };
                (await SendAsync($"v1/uploads/parts/{uploadId}/{part}", HttpMethod.Put, body, cancellationToken).ConfigureAwait(false)).Dispose();
                // Reported once per part. The single-request path reports only the final 1.
                progress?.Report((double)file.Position / size);
            }
            done = await SendAsync($"v1/uploads/parts/{uploadId}/complete", HttpMethod.Post, new JsonObject(), cancellationToken).ConfigureAwait(false);
        }

        using (done)
        {
            progress?.Report(1);
            var item = done.RootElement.Deserialize<UploadFileItem>(WireOptions)!;
            // Reloads so Used and Files include the new file. If that reload yields null, the
            // uploaded item is still returned.
            await RefreshIndexAsync(cancellationToken).ConfigureAwait(false);
            return item;
        }
    }

    /// <summary>Deletes the upload with this token, then reloads the index.</summary>
    public async Task DeleteAsync(string token, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        // The response document is only disposed. The token is escaped so it stays one path
        // segment.
        using (await _apiClient.SendPersonalJsonAsync(
                   "v1/uploads/" + Uri.EscapeDataString(token),
                   HttpMethod.Delete,
                   cancellationToken: cancellationToken).ConfigureAwait(false))
        {
        }
        await RefreshIndexAsync(cancellationToken).ConfigureAwait(false);
    }

    private Task<JsonDocument> SendAsync(string path, HttpMethod method, JsonObject body, CancellationToken cancellationToken) =>
        _apiClient.SendPersonalJsonAsync(
            path,
            method,
            jsonBody: body.ToJsonString(),
            timeout: TransferTimeout,
            cancellationToken: cancellationToken);

    private static async Task<byte[]> ReadChunkAsync(FileStream file, int count, CancellationToken cancellationToken)
    {
        var buffer = new byte[count];
        // A file that shrank since its Length was read ends with EndOfStreamException here.
        await file.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
        return buffer;
    }
}
