/*
 * Keeps the local history store in step with server storage by exchanging encrypted envelopes.
 * SyncOnceAsync first pushes pending local operations in batches and merges whatever entries each
 * response carries. It then pulls remote pages by cursor until the server stops returning one.
 * Each envelope's visible header (id, version, timestamps, deleted flag, expiry) is bound into the
 * AES-GCM additional data together with a key id hashed from the key, so an altered header makes
 * decryption fail. Delete tombstones travel unencrypted with an empty payload. Before and after
 * every network call, the session and account are checked against the values captured at the
 * start, and a mismatch ends the sync quietly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Fendania.Core.Net;
using Fendania.Core.Storage;

namespace Fendania.Core.Sync;

/// <summary>
/// Represents a single encrypted transport envelope for a synchronized history item or delete tombstone.
/// </summary>
public sealed record HistoryWireEnvelope(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("updated")] long Updated,
    [property: JsonPropertyName("date")] long Date,
    [property: JsonPropertyName("deleted")] bool Deleted,
    [property: JsonPropertyName("expiresAt")] long ExpiresAt,
    [property: JsonPropertyName("payload")] string Payload);

/// <summary>
/// Manages synchronizing the local history database with the zero-knowledge server storage.
/// Uses client-side AES-256-GCM end-to-end encryption with deterministic AAD bindings to protect metadata while
/// ensuring the server never sees plaintext history.
/// </summary>
public sealed class HistoryCloudSyncClient
{
    /// <summary>
    /// Limit on the serialized JSON payload before encryption. Adding the 12-byte nonce and 16-byte
    /// tag gives 32,740 + 28 = 32,768 sealed bytes before Base64.
    /// </summary>
    public const int MaxRecordPayloadBytes = 32_740;
    /// <summary>
    /// The pull loop increments its page count after merging and then compares it to this limit, so
    /// the 1,001st page is still applied before the exception is thrown.
    /// </summary>
    public const int MaxPagesPerSync = 1_000;

    /// <summary>
    /// Shared by payload serialization, the request body and response parsing, so both directions
    /// use the same naming and null handling.
    /// </summary>
    private static readonly JsonSerializerOptions WireJson = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly FendaniaApiClient _apiClient;
    private readonly HistoryStore _historyStore;

    public HistoryCloudSyncClient(FendaniaApiClient apiClient, HistoryStore historyStore)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _historyStore = historyStore ?? throw new ArgumentNullException(nameof(historyStore));
    }

    /// <summary>
    /// Example layout: "fendania.history.v1|{keyId}|{id}|{version}|{updated}|{date}|0|{expiresAt}".
    /// Id and version go in exactly as given, so sealing and opening must use the same letter case.
    /// </summary>
    public static byte[] BuildEnvelopeAad(string keyId, string id, string version, long updated, long date, bool deleted, long expiresAt)
    {
        var deletedFlag = deleted ? 1 : 0;
        var aadText = $"fendania.history.v1|{keyId}|{id}|{version}|{updated}|{date}|{deletedFlag}|{expiresAt}";
        return System.Text.Encoding.UTF8.GetBytes(aadText);
    }

    public static HistoryWireEnvelope SealEnvelope(HistoryOperation op, HistoryEntry? entry, byte[] key, string keyId)
    {
        // Tombstones carry only header fields, and any entry passed in is ignored. OpenEnvelope
        // returns these without decrypting.
        if (op.Deleted)
        {
            return new HistoryWireEnvelope(op.Id, op.Version, op.UpdatedMs, op.DateMs, true, op.ExpiresAtMs, string.Empty);
        }

        if (entry is null)
        {
            throw new InvalidOperationException("Missing history record for non-deleted operation " + op.Id + ".");
        }

        // Id, date and updated come from the operation, not the entry, because OpenEnvelope
        // rejects a payload whose values differ from the envelope header. Nullable flags are
        // written as false when unset.
        var dict = new Dictionary<string, object?>
        {
            ["id"] = op.Id,
            ["date"] = op.DateMs,
            ["raw"] = entry.Raw,
            ["clean"] = entry.Clean,
            ["audioMs"] = entry.AudioMs,
            ["cancelled"] = entry.Cancelled ?? false,
            ["translated"] = entry.Translated ?? false,
            ["updated"] = op.UpdatedMs,
            ["flagged"] = entry.Flagged,
            ["synthetic"] = entry.Synthetic ?? false
        };

        // Optional strings are added only when present, so OpenEnvelope reads a missing key back
        // as null.
        if (entry.Original is not null) dict["original"] = entry.Original;
        if (entry.Shared is not null) dict["shared"] = entry.Shared;
        if (entry.App is not null) dict["app"] = entry.App;
        if (entry.Failure is not null) dict["failure"] = entry.Failure;

        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(dict, WireJson);

        // Checked on plaintext size. One oversized entry throws out of the batch's Select and
        // aborts the whole SyncOnceAsync call.
        if (payloadBytes.Length > MaxRecordPayloadBytes)
        {
            throw new InvalidOperationException("History entry exceeds wire encryption size limit.");
        }

        var aad = BuildEnvelopeAad(keyId, op.Id, op.Version, op.UpdatedMs, op.DateMs, false, op.ExpiresAtMs);
        var sealed64 = PersonalCrypto.SealBase64(payloadBytes, key, aad);

        return new HistoryWireEnvelope(op.Id, op.Version, op.UpdatedMs, op.DateMs, false, op.ExpiresAtMs, sealed64);
    }

    public static (HistoryOperation Operation, HistoryEntry? Record) OpenEnvelope(HistoryWireEnvelope envelope, byte[] key, string keyId)
    {
        // Both ids must parse as GUIDs in any accepted format. The stored operation and record use
        // lowercase, but the AAD below uses the strings as received.
        if (!Guid.TryParse(envelope.Id, out _) || !Guid.TryParse(envelope.Version, out _))
        {
            throw new InvalidDataException("Invalid UUID in history sync envelope.");
        }

        var op = new HistoryOperation(
            envelope.Id.ToLowerInvariant(),
            envelope.Version.ToLowerInvariant(),
            envelope.Updated,
            envelope.Date,
            envelope.Deleted,
            envelope.ExpiresAt,
            envelope.Payload,
            false
        );

        // Tombstones skip decryption, so their payload is never inspected.
        if (envelope.Deleted)
        {
            return (op, null);
        }

        var aad = BuildEnvelopeAad(keyId, envelope.Id, envelope.Version, envelope.Updated, envelope.Date, false, envelope.ExpiresAt);
        // Any change to the header, key or ciphertext fails GCM tag verification and throws a
        // CryptographicException.
        var decryptedBytes = PersonalCrypto.OpenBase64(envelope.Payload, key, aad);

        using var doc = JsonDocument.Parse(decryptedBytes);
        var root = doc.RootElement;

        var innerId = root.TryGetProperty("id", out var idProp) ? idProp.GetString() : null;
        // Missing timestamps become long.MinValue, so they fail the header comparison below unless
        // the header holds that same value. A non-numeric value makes GetInt64 throw.
        var innerDate = root.TryGetProperty("date", out var dateProp) ? dateProp.GetInt64() : long.MinValue;
        var innerUpdated = root.TryGetProperty("updated", out var updatedProp) ? updatedProp.GetInt64() : long.MinValue;
        var rawText = root.TryGetProperty("raw", out var rawProp) ? rawProp.GetString() : null;
        var cleanText = root.TryGetProperty("clean", out var cleanProp) ? cleanProp.GetString() : null;

        // Id is compared case-insensitively while timestamps must match exactly. Raw and clean
        // text are required, and everything else is optional.
        if (!string.Equals(innerId, envelope.Id, StringComparison.OrdinalIgnoreCase) ||
            innerDate != envelope.Date ||
            innerUpdated != envelope.Updated ||
            rawText is null ||
            cleanText is null)
        {
            throw new CryptographicException("History envelope header mismatch.");
        }

        // Optional flags come back as true or null, never false. Flagged is a plain bool, audioMs
        // defaults to 0, and string fields are read only when the JSON value is a string.
        var record = new HistoryEntry(
            envelope.Id.ToLowerInvariant(),
            envelope.Date,
            rawText,
            cleanText,
            root.TryGetProperty("audioMs", out var audioMsProp) ? audioMsProp.GetInt32() : 0,
            root.TryGetProperty("flagged", out var flaggedProp) && flaggedProp.ValueKind == JsonValueKind.True,
            root.TryGetProperty("translated", out var translatedProp) && translatedProp.ValueKind == JsonValueKind.True ? true : null,
            root.TryGetProperty("original", out var originalProp) && originalProp.ValueKind == JsonValueKind.String ? originalProp.GetString() : null,
            root.TryGetProperty("shared", out var sharedProp) && sharedProp.ValueKind == JsonValueKind.True ? true : null,
            root.TryGetProperty("synthetic", out var syntheticProp) && syntheticProp.ValueKind == JsonValueKind.True ? true : null,
            root.TryGetProperty("cancelled", out var cancelledProp) && cancelledProp.ValueKind == JsonValueKind.True ? true : null,
            root.TryGetProperty("app", out var appProp) && appProp.ValueKind == JsonValueKind.String ? appProp.GetString() : null,
            root.TryGetProperty("failure", out var failProp) && failProp.ValueKind == JsonValueKind.String ? failProp.GetString() : null
        );

        return (op, record);
    }

    /// <summary>
    /// Performs a complete sync — pushes local pending operations, applies remote merges, 
    /// marks pushed ones as acknowledged, and pages down remote history until convergence.
    /// </summary>
    public async Task SyncOnceAsync(int retentionDays = 0, CancellationToken cancellationToken = default)
    {
        // Captured once and compared by IsStillAuthorized, so a sign-out or account switch during
        // an await stops further merges.
        var token = _apiClient.Credentials.SessionToken;
        var account = _apiClient.Credentials.AccountId;
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(account) || _historyStore.StorageFailed)
        {
            return;
        }

        // The key is stored per account as hex. With no key, the sync returns without contacting
        // the server.
        var hexKey = _apiClient.Credentials.GetAccountScopedSecret($"history-sync.{account}");
        if (string.IsNullOrWhiteSpace(hexKey))
        {
            return;
        }

        var key = PersonalCrypto.ParseHexKey(hexKey);
        // Hex SHA-256 of the raw key bytes. It is sent to the server and mixed into every AAD, so
        // envelopes sealed under another key cannot be opened.
        var keyId = PersonalCrypto.Sha256Hex(key);

        // Push loop of up to 80 operations per request. It exits only when GetPendingOperations
        // returns an empty batch, so each pass depends on MarkOperationsAcked shrinking the
        // pending set.
        while (true)
        {
            if (!IsStillAuthorized(account, token))
            {
                return;
            }

            var batch = _historyStore.GetPendingOperations(80);
            if (batch.Count == 0)
            {
                break;
            }

            var outboundEnvelopes = batch.Select(item => SealEnvelope(item.Operation, item.Entry, key, keyId)).ToList();
            // The cursor is ignored while pushing. Entries the server returns alongside the push
            // are still merged.
            var (entries, _) = await PostSyncPageAsync(keyId, outboundEnvelopes, null, account, token, cancellationToken).ConfigureAwait(false);

            if (!IsStillAuthorized(account, token))
            {
                return;
            }

            // Decoding and merging happen before acknowledging. If an envelope fails to open, the
            // exception skips MarkOperationsAcked, so the batch stays pending for the next sync.
            var decoded = DecodeAndValidatePage(entries, key, keyId);
            _historyStore.ApplyRemoteMerge(decoded, retentionDays);
            _historyStore.MarkOperationsAcked(batch.Select(b => (b.Operation.Id, b.Operation.Version)));
        }

        // The pull starts with a null cursor, which PostSyncPageAsync leaves out of the request,
        // and sends an empty entries list.
        string? currentCursor = null;
        var pages = 0;

        do
        {
            if (!IsStillAuthorized(account, token))
            {
                return;
            }

            var (entries, cursor) = await PostSyncPageAsync(keyId, new List<HistoryWireEnvelope>(), currentCursor, account, token, cancellationToken).ConfigureAwait(false);

            if (!IsStillAuthorized(account, token))
            {
                return;
            }

            var decoded = DecodeAndValidatePage(entries, key, keyId);
            _historyStore.ApplyRemoteMerge(decoded, retentionDays);

            // An empty or missing cursor from the server ends the loop.
            currentCursor = cursor;
            pages++;

            if (pages > MaxPagesPerSync)
            {
                throw new InvalidDataException("History sync pagination limit exceeded.");
            }
        }
        while (!string.IsNullOrEmpty(currentCursor));
    }

    /// <summary>
    /// Posts one request to v1/history with a 45-second timeout. It requires an entries array in
    /// the reply and reads the next cursor only when it is a JSON string.
    /// </summary>
    private async Task<(List<HistoryWireEnvelope> Entries, string? Cursor)> PostSyncPageAsync(string keyId, List<HistoryWireEnvelope> entries, string? cursor, string account, string token, CancellationToken cancellationToken)
    {
        var request = new Dictionary<string, object?>
        {
            ["keyId"] = keyId,
            ["entries"] = entries
        };

        if (cursor is not null)
        {
            request["cursor"] = cursor;
        }

        var requestJson = JsonSerializer.Serialize(request, WireJson);

        Dictionary<string, string>? extraHeaders = null;
        // The epoch header is sent only when an epoch secret is stored for this account.
        var syncEpoch = _apiClient.Credentials.GetAccountScopedSecret($"sync-epoch.{account}");
        if (!string.IsNullOrWhiteSpace(syncEpoch))
        {
            extraHeaders = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["X-Fendania-Sync-Epoch"] = syncEpoch
            };
        }

        using var responseDoc = await _apiClient.SendPersonalJsonAsync(
            "v1/history",
            HttpMethod.Post,
            requestJson,
            token,
            extraHeaders,
            TimeSpan.FromSeconds(45),
            true,
            false,
            null,
            cancellationToken).ConfigureAwait(false);

        var root = responseDoc.RootElement;

        if (!root.TryGetProperty("entries", out var entriesProp) || entriesProp.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Missing entries array in v1/history response.");
        }

        // A JSON null array deserializes to null and is replaced with an empty list.
        var newEntriesList = JsonSerializer.Deserialize<List<HistoryWireEnvelope>>(entriesProp.GetRawText(), WireJson) ?? new List<HistoryWireEnvelope>();
        var nextCursor = root.TryGetProperty("cursor", out var cursorProp) && cursorProp.ValueKind == JsonValueKind.String ? cursorProp.GetString() : null;

        return (newEntriesList, nextCursor);
    }

    /// <summary>
    /// Opens every envelope in order. One failure throws before the caller merges, so no part of
    /// that page is applied.
    /// </summary>
    private static List<(HistoryOperation, HistoryEntry?)> DecodeAndValidatePage(List<HistoryWireEnvelope> envelopes, byte[] key, string keyId)
    {
        var list = new List<(HistoryOperation, HistoryEntry?)>(envelopes.Count);
        foreach (var env in envelopes)
        {
            list.Add(OpenEnvelope(env, key, keyId));
        }
        return list;
    }

    /// <summary>
    /// Ordinal comparison against the captured values. A failed store counts as unauthorized, which
    /// also stops the loops.
    /// </summary>
    private bool IsStillAuthorized(string account, string token)
    {
        return !_historyStore.StorageFailed &&
               string.Equals(_apiClient.Credentials.AccountId, account, StringComparison.Ordinal) &&
               string.Equals(_apiClient.Credentials.SessionToken, token, StringComparison.Ordinal);
    }
}
