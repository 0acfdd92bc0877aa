/*
 * Encrypts local personalization changes into wire operations, exchanges them with the server and
 * keeps a lock-guarded local view of the merged rows and of the conflicts the server reported.
 * SealOperation encrypts a field map with the account's hex key and binds the operation's metadata
 * as associated data, which OpenOperation rebuilds from the wire fields when decrypting.
 * SyncOperationsAsync posts outgoing operations with the stored cursor and epoch, quarantines
 * conflicts, merges returned records and then advances the cursor. SetCloudSyncAsync,
 * ClearCloudDataAsync and EnsureManagedKeysAsync maintain account-scoped secrets: the
 * personalization and history keys, the "cloud-sync" flag and the sync epoch, which SaveEpoch
 * updates from each server reply. Sealing needs the personalization key to be installed, and
 * syncing does nothing until it is; changing the policy or clearing data resets the cursor.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Fendania.Core.Auth;
using Fendania.Core.Net;
using Fendania.Core.Storage;

namespace Fendania.Core.Sync;

/// <summary>
/// Decrypted local row built by ApplyRemoteOperations; Deleted is true only for kind "delete", so a
/// "reset" operation produces a row with Deleted false.
/// </summary>
public sealed record PersonalRecord(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("entity")] string Entity,
    [property: JsonPropertyName("generation")] long Generation,
    [property: JsonPropertyName("clock")] long Clock,
    [property: JsonPropertyName("deleted")] bool Deleted,
    [property: JsonPropertyName("fields")] Dictionary<string, JsonElement> Fields);

/// <summary>Single operation inside a personalization sync batch.</summary>
public sealed record PersonalWireOperation(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("entity")] string Entity,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("generation")] long Generation,
    [property: JsonPropertyName("clock")] long Clock,
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("payload")] string Payload);

/// <summary>
/// Holds one account's personalization sync state in memory; rows, quarantine, cursor and counters
/// live only for this instance's lifetime.
/// </summary>
public sealed class PersonalizationSyncClient
{
    /// <summary>
    /// Guards _records, _quarantined, _cursor and both counters; network calls run outside it.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<PersonalRecord> _records = [];
    private readonly List<PersonalWireOperation> _quarantined = [];
    private readonly FendaniaApiClient _apiClient;
    private readonly HistoryStore _historyStore;
    private string? _cursor;
    /// <summary>
    /// Generation rises by one per sealed operation and restarts at 1 for each new instance.
    /// </summary>
    private long _nextGeneration = 1;
    /// <summary>
    /// Lower bound for the next clock, so clocks issued by this instance strictly increase.
    /// </summary>
    private long _nextClock = 1;

    public PersonalizationSyncClient(FendaniaApiClient apiClient, HistoryStore historyStore)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _historyStore = historyStore ?? throw new ArgumentNullException(nameof(historyStore));
    }

    /// <summary>Snapshot of locally known personalization rows.</summary>
    public IReadOnlyList<PersonalRecord> Records
    {
        get
        {
            // Returns a copy, so later merges do not change a list a caller already holds.
            lock (_gate) return _records.ToList();
        }
    }

    /// <summary>Rows the server reported as conflicts.</summary>
    public IReadOnlyList<PersonalWireOperation> Quarantined
    {
        get
        {
            lock (_gate) return _quarantined.ToList();
        }
    }

    /// <summary>
    /// True only when both epochs are non-empty, differ ordinally and the change was not explicitly
    /// requested; for example "3" to "4" pauses, but null to "4" (first epoch seen) and "3" to "3"
    /// do not.
    /// </summary>
    public static bool MustPauseOnEpochChange(string? previousEpoch, string? nextEpoch, bool explicitEnable)
    {
        return !explicitEnable && !string.IsNullOrEmpty(previousEpoch) && !string.IsNullOrEmpty(nextEpoch)
               && !string.Equals(previousEpoch, nextEpoch, StringComparison.Ordinal);
    }

    /// <summary>
    /// Throws when no account is signed in or no key is installed; passing existingId reuses that
    /// operation id, and kind precedence is reset, then delete, then upsert, with fields serialized
    /// in every case.
    /// </summary>
    public PersonalWireOperation SealOperation(string category, string logical, Dictionary<string, object?> fields, bool deleted, bool isReset = false, string? existingId = null)
    {
        var accountId = _apiClient.Credentials.AccountId ?? throw new InvalidOperationException("Signed-in account required for personalization seal.");
        var keyHex = _apiClient.Credentials.GetAccountScopedSecret("sync." + accountId) ?? throw new InvalidOperationException("Personalization sync key is not installed.");
        var key = PersonalCrypto.ParseHexKey(keyHex);
        var keyId = PersonalCrypto.Sha256Hex(key);
        var id = existingId ?? Guid.NewGuid().ToString("D").ToLowerInvariant();
        var entity = PersonalCrypto.ComputeEntity(category, logical);
        var kind = isReset ? "reset" : deleted ? "delete" : "upsert";
        var deviceId = _apiClient.Credentials.DeviceId;
        long generation;
        long clock;
        lock (_gate)
        {
            generation = _nextGeneration++;
            // Takes the later of wall-clock milliseconds and _nextClock: with now at 1000 and
            // _nextClock 1000 the clock is 1000, and a second seal in the same millisecond gets
            // 1001, even if the system clock moves backwards.
            clock = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _nextClock);
            _nextClock = clock + 1;
        }

        var plaintext = JsonSerializer.SerializeToUtf8Bytes(fields);
        // Every wire field except the payload goes into the associated data, so decryption with
        // the values from OpenOperation only matches when none of them changed in transit.
        var aad = PersonalCrypto.BuildPersonalAad(keyId, id, category, entity, kind, generation, clock, deviceId);
        var payload = PersonalCrypto.SealBase64(plaintext, key, aad);
        return new PersonalWireOperation(id, category, entity, kind, generation, clock, deviceId, payload);
    }

    /// <summary>
    /// Rebuilds the same associated data from the received operation's fields; a JSON null payload
    /// yields an empty map, and ApplyRemoteOperations skips an operation when this throws
    /// CryptographicException.
    /// </summary>
    public static Dictionary<string, JsonElement> OpenOperation(PersonalWireOperation op, byte[] key)
    {
        var keyId = PersonalCrypto.Sha256Hex(key);
        var aad = PersonalCrypto.BuildPersonalAad(keyId, op.Id, op.Category, op.Entity, op.Kind, op.Generation, op.Clock, op.DeviceId);
        var json = PersonalCrypto.OpenBase64(op.Payload, key, aad);
        return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json) ?? new Dictionary<string, JsonElement>();
    }

    /// <summary>
    /// Requires a signed-in account. Enabling first fetches or confirms the managed keys with
    /// explicitEnable true, so an epoch change seen there does not pause sync; disabling turns the
    /// local flag off and notifies before the request, so sync stays off locally even if the
    /// request fails.
    /// </summary>
    public async Task<bool> SetCloudSyncAsync(
        bool enabled,
        Action<bool>? applySyncHistory = null,
        CancellationToken cancellationToken = default)
    {
        var account = _apiClient.Credentials.AccountId;
        var token = _apiClient.Credentials.SessionToken;
        if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(token))
        {
            throw new InvalidOperationException("Sign in first.");
        }

        if (enabled)
        {
            await EnsureManagedKeysAsync(account, token!, explicitEnable: true, applySyncHistory, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            _apiClient.Credentials.SetAccountScopedSecret("cloud-sync." + account, "0");
            applySyncHistory?.Invoke(false);
        }

        var policyBody = JsonSerializer.Serialize(
            new Dictionary<string, object?>
            {
                ["enabled"] = enabled,
                ["supportedCategories"] = AuthService.SupportedPersonalCategories,
            });
        using var result = await _apiClient
            .SendPersonalJsonAsync("v1/sync/policy", HttpMethod.Post, policyBody, token!, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // On enable, this overwrite leaves the flag at "1" even if SaveEpoch just paused it.
        SaveEpoch(result.RootElement, account, enabled, applySyncHistory);
        _apiClient.Credentials.SetAccountScopedSecret("cloud-sync." + account, enabled ? "1" : "0");
        applySyncHistory?.Invoke(enabled);
        // A null cursor makes the next SyncOperationsAsync ask the server from the start.
        lock (_gate) _cursor = null;
        return enabled;
    }

    /// <summary>
    /// Does nothing when signed out; otherwise turns sync off locally before asking the server to
    /// delete, and only if the request returns does it save the epoch, reset the cursor and mark
    /// history for replay.
    /// </summary>
    public async Task ClearCloudDataAsync(Action<bool>? applySyncHistory = null, CancellationToken cancellationToken = default)
    {
        var account = _apiClient.Credentials.AccountId;
        var token = _apiClient.Credentials.SessionToken;
        if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(token))
        {
            return;
        }

        _apiClient.Credentials.SetAccountScopedSecret("cloud-sync." + account, "0");
        applySyncHistory?.Invoke(false);
        using var result = await _apiClient
            .SendPersonalJsonAsync("v1/sync/data", HttpMethod.Delete, sessionToken: token!, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        SaveEpoch(result.RootElement, account, false, applySyncHistory);
        _apiClient.Credentials.SetAccountScopedSecret("cloud-sync." + account, "0");
        lock (_gate) _cursor = null;
        _historyStore.MarkAllForCloudReplay();
    }

    /// <summary>
    /// Sends any stored keys that are 64 hex characters (32 bytes) so the server can keep them,
    /// then requires both keys in the reply, checks they parse and match any stored key ignoring
    /// case, and only then stores them; any exception leaves the stored secrets untouched.
    /// </summary>
    public async Task EnsureManagedKeysAsync(
        string account,
        string token,
        bool explicitEnable,
        Action<bool>? applySyncHistory = null,
        CancellationToken cancellationToken = default)
    {
        var existing = new Dictionary<string, object?>();
        var existingPersonal = _apiClient.Credentials.GetAccountScopedSecret("sync." + account);
        var existingHistory = _apiClient.Credentials.GetAccountScopedSecret("history-sync." + account);
        if (existingPersonal?.Length == 64)
        {
            existing["personalizationKey"] = existingPersonal;
        }

        if (existingHistory?.Length == 64)
        {
            existing["historyKey"] = existingHistory;
        }

        using var result = await _apiClient.SendPersonalJsonAsync(
            "v1/sync/keys",
            HttpMethod.Post,
            JsonSerializer.Serialize(existing),
            token,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        var root = result.RootElement;
        var personal = root.TryGetProperty("personalizationKey", out var p) ? p.GetString() : null;
        var history = root.TryGetProperty("historyKey", out var h) ? h.GetString() : null;
        if (string.IsNullOrWhiteSpace(personal) || string.IsNullOrWhiteSpace(history))
        {
            throw new InvalidDataException("Missing managed keys in v1/sync/keys reply.");
        }

        // Results are discarded; these calls only check the returned hex before anything is
        // written.
        PersonalCrypto.ParseHexKey(personal);
        PersonalCrypto.ParseHexKey(history);
        if (!string.IsNullOrEmpty(existingPersonal) && !string.Equals(existingPersonal, personal, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Managed personalization key mismatch.");
        }

        if (!string.IsNullOrEmpty(existingHistory) && !string.Equals(existingHistory, history, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Managed history key mismatch.");
        }

        // Stored lowercased, so later reads get one canonical form.
        _apiClient.Credentials.SetAccountScopedSecret("sync." + account, personal!.ToLowerInvariant());
        _apiClient.Credentials.SetAccountScopedSecret("history-sync." + account, history!.ToLowerInvariant());
        SaveEpoch(root, account!, explicitEnable, applySyncHistory);
    }

    /// <summary>
    /// Returns without a request when signed out or when no personalization key is installed; it
    /// does not check the cloud-sync flag.
    /// </summary>
    public async Task SyncOperationsAsync(
        IReadOnlyList<PersonalWireOperation> outgoing,
        CancellationToken cancellationToken = default)
    {
        var account = _apiClient.Credentials.AccountId;
        var token = _apiClient.Credentials.SessionToken;
        if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(token))
        {
            return;
        }

        var keyHex = _apiClient.Credentials.GetAccountScopedSecret("sync." + account);
        if (string.IsNullOrWhiteSpace(keyHex))
        {
            return;
        }

        var key = PersonalCrypto.ParseHexKey(keyHex);
        var keyId = PersonalCrypto.Sha256Hex(key);
        Dictionary<string, string>? extra = null;
        // The epoch header is sent only once an epoch has been stored by SaveEpoch.
        var epoch = _apiClient.Credentials.GetAccountScopedSecret("sync-epoch." + account);
        if (!string.IsNullOrWhiteSpace(epoch))
        {
            extra = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["X-Fendania-Sync-Epoch"] = epoch,
            };
        }

        string? cursor;
        // The cursor is read under the lock but the request is sent outside it.
        lock (_gate) cursor = _cursor;
        var body = JsonSerializer.Serialize(
            new Dictionary<string, object?>
            {
                ["keyId"] = keyId,
                ["cursor"] = cursor,
                ["supportedCategories"] = AuthService.SupportedPersonalCategories,
                ["operations"] = outgoing,
            });
        using var result = await _apiClient.SendPersonalJsonAsync(
            "v1/personalization/sync",
            HttpMethod.Post,
            body,
            token!,
            extra,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        var root = result.RootElement;
        // Conflicts are appended; nothing in this class removes entries from the quarantine.
        if (root.TryGetProperty("conflicts", out var conflicts) && conflicts.ValueKind == JsonValueKind.Array)
        {
            var quarantine = JsonSerializer.Deserialize<List<PersonalWireOperation>>(conflicts.GetRawText())
                             ?? new List<PersonalWireOperation>();
            lock (_gate) _quarantined.AddRange(quarantine);
        }

        if (root.TryGetProperty("records", out var records) && records.ValueKind == JsonValueKind.Array)
        {
            var remote = JsonSerializer.Deserialize<List<PersonalWireOperation>>(records.GetRawText())
                         ?? new List<PersonalWireOperation>();
            ApplyRemoteOperations(remote, key);
        }

        // The cursor only advances when the reply carries a string cursor; otherwise the previous
        // one is kept for the next call.
        if (root.TryGetProperty("cursor", out var nextCursor) && nextCursor.ValueKind == JsonValueKind.String)
        {
            lock (_gate) _cursor = nextCursor.GetString();
        }
    }

    /// <summary>
    /// Merges a batch under one lock. Rows match on category and entity (ordinal); an incoming row
    /// replaces the stored one when its clock is equal or later, so with a stored clock of 500 an
    /// incoming 500 wins and 499 is dropped. Deletes stay as rows with Deleted set rather than
    /// being removed, and an empty payload yields empty fields without decrypting.
    /// </summary>
    private void ApplyRemoteOperations(IEnumerable<PersonalWireOperation> operations, byte[] key)
    {
        lock (_gate)
        {
            foreach (var op in operations)
            {
                Dictionary<string, JsonElement> fields;
                try
                {
                    fields = string.IsNullOrEmpty(op.Payload)
                        ? new Dictionary<string, JsonElement>()
                        : OpenOperation(op, key);
                }
                catch (CryptographicException)
                {
                    // Not sealed with this key: skip the record, keep the rest of the batch and the cursor moving.
                    continue;
                }
                var record = new PersonalRecord(
                    op.Id,
                    op.Category,
                    op.Entity,
                    op.Generation,
                    op.Clock,
                    string.Equals(op.Kind, "delete", StringComparison.Ordinal),
                    fields);
                var existingIndex = _records.FindIndex(r =>
                    string.Equals(r.Category, record.Category, StringComparison.Ordinal)
                    && string.Equals(r.Entity, record.Entity, StringComparison.Ordinal));
                if (existingIndex >= 0)
                {
                    if (record.Clock >= _records[existingIndex].Clock)
                    {
                        _records[existingIndex] = record;
                    }
                }
                else
                {
                    _records.Add(record);
                }
            }
        }
    }

    /// <summary>
    /// Ignores a reply without an epoch or with a null or blank one; a numeric epoch is kept as its
    /// raw text. When MustPauseOnEpochChange is true, for example stored "7" and reply 8 without
    /// explicit enable, cloud sync is set to "0" and the callback gets false; the new epoch is
    /// stored either way.
    /// </summary>
    private void SaveEpoch(JsonElement root, string account, bool explicitEnable, Action<bool>? applySyncHistory)
    {
        if (!root.TryGetProperty("epoch", out var epochEl))
        {
            return;
        }

        var next = epochEl.ValueKind == JsonValueKind.Number ? epochEl.GetRawText() : epochEl.GetString();
        if (string.IsNullOrWhiteSpace(next))
        {
            return;
        }

        var previous = _apiClient.Credentials.GetAccountScopedSecret("sync-epoch." + account);
        if (MustPauseOnEpochChange(previous, next, explicitEnable))
        {
            _apiClient.Credentials.SetAccountScopedSecret("cloud-sync." + account, "0");
            applySyncHistory?.Invoke(false);
        }

        _apiClient.Credentials.SetAccountScopedSecret("sync-epoch." + account, next!);
    }
}
