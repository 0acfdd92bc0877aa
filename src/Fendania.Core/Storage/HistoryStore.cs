/*
 * Keeps a per-owner history of entries, encrypted one record at a time and saved as a JSON file
 * under a folder named by the owner's hash, with optional audio files kept beside it. All mutable
 * state sits behind one lock, and events are raised after it is released. Each local change
 * updates the decrypted entry map, the sealed record list and a per-id operation log whose pending
 * items are handed out for upload, marked acknowledged, and overwritten by remote merges when the
 * remote timestamp is not older. If loading fails, the store enters a failed state where reads
 * come back empty and most writes throw, so the file on disk is left untouched.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fendania.Core.Storage;

public sealed class HistoryStore
{
    private const long MillisPerDay = 86_400_000;
    /// <summary>
    /// Audio is kept only for this many of the newest entries; older clips are removed by
    /// PruneAudioLocked.
    /// </summary>
    private const int MaxAudioEntries = 200;
    private static readonly JsonSerializerOptions CompactJson = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    
    private readonly DpapiCredentialStore _credentials;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Guards the owner, the document, the entry map, the cipher and the audio store, which
    /// ReloadForOwner can replace together at any time.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Null while loading or after a load failure; EnsureInitializedLocked checks it before any
    /// write that must seal data.
    /// </summary>
    private HistoryLocalCipher? _cipher;
    private HistoryAudioStore? _audio;
    private string _owner = DpapiCredentialStore.LocalOwner;
    /// <summary>
    /// The persisted form: sealed records plus one sync operation per id, live or deleted.
    /// </summary>
    private HistoryDatabaseDocument _doc = new();
    /// <summary>
    /// Decrypted entries, keyed by the lowercased id, mirroring _doc.Records one to one.
    /// </summary>
    private readonly Dictionary<string, HistoryEntry> _entriesById = new(StringComparer.OrdinalIgnoreCase);

    public HistoryStore(DpapiCredentialStore credentials, Func<DateTimeOffset>? clock = null)
    {
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // Loads straight away, so a store that fails here is already in the failed state when it
        // is returned.
        ReloadForOwner(_credentials.ActiveOwner);
    }

    public event EventHandler? HistoryChanged;
    public string Owner { get { lock (_gate) return _owner; } }
    /// <summary>
    /// Set by LoadLocked when the file or key cannot be read; it is cleared only by a later reload.
    /// </summary>
    public bool StorageFailed { get; private set; }

    public static string? GetCopyText(HistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Cancelled entries copy their raw text, because they have no finished clean text.
        return entry.Cancelled == true ? entry.Raw : entry.Clean;
    }

    public HistoryEntry? Get(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        lock (_gate) return _entriesById.TryGetValue(HistoryAudioStore.NormalizeId(id), out var entry) ? entry : null;
    }

    public bool HasAudio(string id)
    {
        // Reports no audio while storage is failed, even if files remain on disk.
        lock (_gate) return _audio is { } && !StorageFailed && _audio.Has(id);
    }

    public bool SaveAudio(string id, ReadOnlySpan<byte> pcm16)
    {
        if (string.IsNullOrWhiteSpace(id) || pcm16.IsEmpty) return false;
        var normalizedId = HistoryAudioStore.NormalizeId(id);
        HistoryAudioStore? audio;
        // The audio store is captured under the lock, but the file write happens outside it so
        // slow disk I/O does not block other callers.
        lock (_gate)
        {
            if (_audio is null || StorageFailed || !_entriesById.ContainsKey(normalizedId)) return false;
            audio = _audio;
        }
        try
        {
            audio!.Save(normalizedId, HistoryAudioStore.Wav(pcm16));
        }
        catch (Exception)
        {
            return false;
        }

        lock (_gate)
        {
            // Checked again after the write: if the owner was reloaded or the entry was deleted
            // meanwhile, the file just written is an orphan and is removed.
            if (!ReferenceEquals(_audio, audio) || StorageFailed || !_entriesById.ContainsKey(normalizedId))
            {
                TryDeleteAudio(audio!, normalizedId);
                return false;
            }

            // Saving a clip can push the count past MaxAudioEntries, so the oldest clips are
            // trimmed here.
            PruneAudioLocked();
        }
        HistoryChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public byte[]? ReadAudio(string id)
    {
        HistoryAudioStore? audio;
        // Returns null on failed storage and on any read error, so callers cannot tell a missing
        // clip from an unreadable one.
        lock (_gate) audio = StorageFailed ? null : _audio;
        if (audio is null) return null;
        try { return audio.Read(id); }
        catch (Exception) { return null; }
    }

    private static void TryDeleteAudio(HistoryAudioStore audio, string id)
    {
        try { audio.Delete(id); }
        catch (Exception) { }
    }

    public bool ExportAudio(string id, string destinationPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(destinationPath);
        var bytes = ReadAudio(id);
        if (bytes is null) return false;
        File.WriteAllBytes(destinationPath, bytes);
        return true;
    }

    public bool UpdateClean(string id, string expectedOwner, string clean)
    {
        ArgumentNullException.ThrowIfNull(clean);
        if (string.IsNullOrWhiteSpace(id)) return false;
        var normalizedId = HistoryAudioStore.NormalizeId(id);
        lock (_gate)
        {
            // The owner must match the caller's normalized expected owner, so an edit begun before
            // an account switch cannot write into another owner's history.
            if (!string.Equals(_owner, NormalizeOwner(expectedOwner), StringComparison.Ordinal)
                || StorageFailed || _cipher is null
                || !_entriesById.TryGetValue(normalizedId, out var existing))
            {
                return false;
            }

            // Keeps the record's current expiry, where 0 means none, so an edit neither extends
            // nor clears its retention.
            var existingExpiry = _doc.Records.FirstOrDefault(r => string.Equals(r.Id, normalizedId, StringComparison.OrdinalIgnoreCase))?.ExpiresAtMs ?? 0;
            var now = _clock().ToUnixTimeMilliseconds();
            // Setting new clean text also clears any recorded failure.
            var updated = existing with { Clean = clean, Failure = null };
            UpsertEncryptedRowLocked(updated, now, existingExpiry);
            UpsertOperationLocked(normalizedId, updated.DateMs, false, existingExpiry, now);
            SaveDatabaseLocked();
        }
        HistoryChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }
    public void ReloadForOwner(string owner)
    {
        // Owner names are trimmed and lowercased first, so "Ann " and "ann" share one database.
        lock (_gate) LoadLocked(NormalizeOwner(owner));
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    public IReadOnlyList<HistoryEntry> Query(string? search = null, HistoryFilter filter = HistoryFilter.All, int retentionDays = 0)
    {
        lock (_gate)
        {
            // Querying can delete expired entries and rewrite the file, so this read also has
            // write side effects.
            PruneExpiredLocked(retentionDays);
            IEnumerable<HistoryEntry> query = _entriesById.Values;
            query = filter switch
            {
                HistoryFilter.Dictation => query.Where(e => e.Translated != true),
                HistoryFilter.Translation => query.Where(e => e.Translated == true),
                _ => query,
            };
            if (!string.IsNullOrWhiteSpace(search))
            {
                var term = search.Trim();
                query = query.Where(e => e.Clean.Contains(term, StringComparison.OrdinalIgnoreCase)
                                        || e.Raw.Contains(term, StringComparison.OrdinalIgnoreCase)
                                        || (e.Original?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false));
            }
            // Newest first, with ties broken by ordinal id order, so repeated calls list
            // equal-date entries in the same order.
            return query.OrderByDescending(e => e.DateMs).ThenBy(e => e.Id, StringComparer.Ordinal).ToList();
        }
    }

    public HistoryEntry? Record(HistoryEntry entry, bool saveEnabled, int retentionDays = 0)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // When saving is turned off, nothing is stored and null is returned.
        if (!saveEnabled) return null;
        var normalizedId = HistoryAudioStore.NormalizeId(entry.Id);
        var normalized = entry with { Id = normalizedId };
        lock (_gate)
        {
            EnsureInitializedLocked();
            var now = _clock().ToUnixTimeMilliseconds();
            // Example: DateMs 1,000,000 with 30 days gives 1,000,000 + 30 × 86,400,000 =
            // 2,593,000,000. A retention of 0 or less stores 0, meaning the entry never expires.
            var expiresAt = retentionDays > 0 ? normalized.DateMs + retentionDays * MillisPerDay : 0L;
            // An entry that would already be expired is dropped rather than written and pruned at
            // once.
            if (expiresAt > 0 && expiresAt <= now) return null;
            // Ids with a delete operation are refused, so an entry deleted here or remotely is not
            // brought back by a late Record call.
            if (IsTombstonedLocked(normalizedId)) return null;
            UpsertEncryptedRowLocked(normalized, now, expiresAt);
            UpsertOperationLocked(normalizedId, normalized.DateMs, false, expiresAt, now);
            PruneExpiredLocked(retentionDays);
            SaveDatabaseLocked();
        }
        HistoryChanged?.Invoke(this, EventArgs.Empty);
        // Returns the entry with its lowercased id, which is the key later calls must use.
        return normalized;
    }

    public bool DeleteEntry(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return false;
        var normalizedId = HistoryAudioStore.NormalizeId(id);
        var removed = false;
        lock (_gate)
        {
            EnsureInitializedLocked();
            // Returns true only when a live entry existed, but the tombstone below is written
            // either way so the delete still syncs.
            if (_entriesById.Remove(normalizedId)) { _doc.Records.RemoveAll(r => string.Equals(r.Id, normalizedId, StringComparison.OrdinalIgnoreCase)); removed = true; }
            var now = _clock().ToUnixTimeMilliseconds();
            UpsertOperationLocked(normalizedId, now, true, 0, now);
            SaveDatabaseLocked();
            PruneAudioLocked();
        }
        HistoryChanged?.Invoke(this, EventArgs.Empty);
        return removed;
    }

    public void ClearAll()
    {
        lock (_gate)
        {
            EnsureInitializedLocked();
            var now = _clock().ToUnixTimeMilliseconds();
            // A pending tombstone is queued for every current id before the map is cleared, so the
            // clear reaches the cloud.
            foreach (var id in _entriesById.Keys.ToList()) UpsertOperationLocked(id, now, true, 0, now);
            _entriesById.Clear();
            _doc.Records.Clear();
            SaveDatabaseLocked();
            PruneAudioLocked();
        }
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    internal IReadOnlyList<(HistoryOperation Operation, HistoryEntry? Entry)> GetPendingOperations(int limit = 80)
    {
        lock (_gate)
        {
            EnsureInitializedLocked();
            var list = new List<(HistoryOperation, HistoryEntry?)>();
            // Pending operations are taken in document order, up to the limit.
            foreach (var op in _doc.Operations.Where(o => o.Pending).Take(limit))
            {
                // For deletions the entry is null, because the id is no longer in the map.
                _entriesById.TryGetValue(op.Id, out var entry);
                list.Add((op, entry));
            }
            return list;
        }
    }

    internal void MarkOperationsAcked(IEnumerable<(string Id, string Version)> acked)
    {
        // Matching needs both id and version. Each local change gets a new GUID version, so an ack
        // for an older version leaves a newer pending change in place.
        var ackedKeys = acked.Select(a => (a.Id.ToLowerInvariant(), a.Version.ToLowerInvariant())).ToHashSet();
        lock (_gate)
        {
            for (var i = 0; i < _doc.Operations.Count; i++)
            {
                var op = _doc.Operations[i];
                if (ackedKeys.Contains((op.Id.ToLowerInvariant(), op.Version.ToLowerInvariant()))) _doc.Operations[i] = op with { Pending = false };
            }
            SaveDatabaseLocked();
        }
    }

    internal void MarkAllForCloudReplay()
    {
        lock (_gate)
        {
            EnsureInitializedLocked();
            var now = _clock().ToUnixTimeMilliseconds();
            // The timestamp is bumped to at least one past the stored UpdatedMs. Example:
            // UpdatedMs 5000 with a clock of 4000 gives 5001, so remote peers still treat it as
            // newer.
            foreach (var row in _doc.Records) UpsertOperationLocked(row.Id, row.DateMs, false, row.ExpiresAtMs, Math.Max(now, row.UpdatedMs + 1));
            SaveDatabaseLocked();
        }
    }

    internal void ApplyRemoteMerge(IEnumerable<(HistoryOperation Operation, HistoryEntry? Entry)> items, int retentionDays)
    {
        var now = _clock().ToUnixTimeMilliseconds();
        // Applies the current retention to old entries that carry no expiry. Example: 7 days gives
        // now − 604,800,000.
        var legacyCutoff = retentionDays > 0 ? now - retentionDays * MillisPerDay : long.MinValue;
        lock (_gate)
        {
            EnsureInitializedLocked();
            foreach (var (operation, remoteEntry) in items)
            {
                var id = operation.Id.ToLowerInvariant();
                var index = _doc.Operations.FindIndex(o => string.Equals(o.Id, id, StringComparison.OrdinalIgnoreCase));
                var localUpdatedMs = index >= 0 ? _doc.Operations[index].UpdatedMs : -1;
                // A remote operation older than the local one is ignored; on equal timestamps the
                // remote one wins.
                if (operation.UpdatedMs < localUpdatedMs) continue;
                var expired = (operation.ExpiresAtMs > 0 && operation.ExpiresAtMs <= now) || (retentionDays > 0 && operation.DateMs < legacyCutoff);
                // A deletion, an expired item or a missing remote entry all become a local
                // tombstone that is not pending, so it is not sent back.
                if (operation.Deleted || expired || remoteEntry is null)
                {
                    _entriesById.Remove(id);
                    _doc.Records.RemoveAll(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));
                    var tombstone = operation with { Deleted = true, Pending = false, Payload = string.Empty };
                    if (index >= 0) _doc.Operations[index] = tombstone; else _doc.Operations.Add(tombstone);
                    continue;
                }
                // The row takes the remote timestamp and expiry rather than the local clock,
                // keeping later timestamp comparisons consistent across devices.
                UpsertEncryptedRowLocked(remoteEntry with { Id = id }, operation.UpdatedMs, operation.ExpiresAtMs);
                var accepted = operation with { Pending = false };
                if (index >= 0) _doc.Operations[index] = accepted; else _doc.Operations.Add(accepted);
            }
            SaveDatabaseLocked();
            PruneAudioLocked();
        }
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    private void LoadLocked(string owner)
    {
        _owner = owner;
        _entriesById.Clear();
        _doc = new HistoryDatabaseDocument { Owner = owner };
        StorageFailed = false;
        // Files are kept per owner under a folder named by the SHA-256 hash of the owner.
        var path = DatabasePath(owner);
        var existed = File.Exists(path);
        try
        {
            _audio = null;
            // A new key is created only when no database file exists yet; otherwise the existing
            // key must be loadable.
            _cipher = HistoryLocalCipher.LoadOrCreate(_credentials, owner, !existed);
            _audio = new HistoryAudioStore(AudioFolder(owner), _cipher);
            // With no file, the fresh empty document stays, and it is first written on the next
            // save.
            if (!existed) return;
            var loaded = JsonSerializer.Deserialize<HistoryDatabaseDocument>(File.ReadAllText(path, Encoding.UTF8)) ?? throw new HistoryStorageException(HistoryStorageFailureKind.Unavailable, "Corrupt history database JSON.");
            // An owner stored in the file that differs from the one requested is treated as
            // unreadable.
            if (!string.Equals(loaded.Owner, owner, StringComparison.Ordinal)) throw new HistoryStorageException(HistoryStorageFailureKind.Unavailable, "History owner mismatch.");
            foreach (var row in loaded.Records)
            {
                var sealedRecord = Convert.FromBase64String(row.SealedBase64);
                // Opened with the same "record" label and row id that UpsertEncryptedRowLocked
                // seals with, so the two must stay matched.
                var entry = JsonSerializer.Deserialize<HistoryEntry>(_cipher.Open(sealedRecord, "record", row.Id)) ?? throw new HistoryStorageException(HistoryStorageFailureKind.InvalidEnvelope, "Invalid decrypted history record.");
                _entriesById[row.Id.ToLowerInvariant()] = entry;
            }
            // The loaded document replaces the empty one only after every record has decrypted.
            _doc = loaded;
        }
        catch (HistoryStorageException) { StorageFailed = true; _cipher = null; _audio = null; }
        catch (Exception) { StorageFailed = true; _cipher = null; _audio = null; }
    }

    private void EnsureInitializedLocked()
    {
        if (StorageFailed || _cipher is null) throw new HistoryStorageException(HistoryStorageFailureKind.Unavailable, "History storage is unavailable; original data was preserved.");
    }

    private void UpsertEncryptedRowLocked(HistoryEntry entry, long updatedMs, long expiresAtMs)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(entry, CompactJson);
        // Sealing happens before the map or list is touched, so a sealing error leaves both
        // unchanged.
        var sealedBase64 = Convert.ToBase64String(_cipher!.Seal(plain, "record", entry.Id));
        _entriesById[entry.Id] = entry;
        var row = new HistoryEncryptedRow { Id = entry.Id, DateMs = entry.DateMs, UpdatedMs = updatedMs, ExpiresAtMs = expiresAtMs, SealedBase64 = sealedBase64 };
        var index = _doc.Records.FindIndex(r => string.Equals(r.Id, entry.Id, StringComparison.OrdinalIgnoreCase));
        // Replaces any existing row for the id, compared case-insensitively, so each id has at
        // most one record.
        if (index >= 0) _doc.Records[index] = row; else _doc.Records.Add(row);
    }

    private void UpsertOperationLocked(string id, long dateMs, bool deleted, long expiresAtMs, long updatedMs)
    {
        // Each change replaces the id's single operation with a fresh version, marked pending and
        // with an empty payload.
        var op = new HistoryOperation(id, Guid.NewGuid().ToString("D").ToLowerInvariant(), updatedMs, dateMs, deleted, expiresAtMs, string.Empty, true);
        var index = _doc.Operations.FindIndex(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) _doc.Operations[index] = op; else _doc.Operations.Add(op);
    }

    private bool IsTombstonedLocked(string id) => _doc.Operations.Any(o => string.Equals(o.Id, id, StringComparison.OrdinalIgnoreCase) && o.Deleted);

    private void PruneExpiredLocked(int retentionDays)
    {
        // Does nothing while storage is failed, so Query can still run without throwing.
        if (_cipher is null) return;
        var now = _clock().ToUnixTimeMilliseconds();
        var legacyCutoff = retentionDays > 0 ? now - retentionDays * MillisPerDay : long.MinValue;
        var removed = new List<string>();
        foreach (var row in _doc.Records)
            if ((row.ExpiresAtMs > 0 && row.ExpiresAtMs <= now) || (retentionDays > 0 && row.DateMs < legacyCutoff)) removed.Add(row.Id);
        // The file is rewritten only when something was actually removed.
        if (removed.Count == 0) return;
        foreach (var id in removed)
        {
            _entriesById.Remove(id);
            _doc.Records.RemoveAll(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));
            // Tombstones the expired id so that other devices remove it too.
            UpsertOperationLocked(id, now, true, 0, now);
        }
        SaveDatabaseLocked();
        PruneAudioLocked();
    }

    private void PruneAudioLocked()
    {
        // Audio errors are swallowed: trimming clips never fails the history operation that called
        // it.
        if (_audio is null || StorageFailed) return;
        var limitedIds = _entriesById.Values
            .OrderByDescending(entry => entry.DateMs)
            .ThenBy(entry => entry.Id, StringComparer.Ordinal)
            .Take(MaxAudioEntries)
            .Select(entry => HistoryAudioStore.NormalizeId(entry.Id))
            .ToHashSet(StringComparer.Ordinal);
        try
        {
            _audio.Prune(limitedIds);
        }
        catch (Exception) { }
    }

    private void SaveDatabaseLocked()
    {
        var path = DatabasePath(_owner);
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        // The temporary file sits in the same folder with a unique name, and the move replaces the
        // database in one step, so readers never see a half-written file.
        var temp = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(_doc, CompactJson), Encoding.UTF8);
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            if (File.Exists(temp)) File.Delete(temp);
            // The temporary file is removed and the error is rethrown, leaving the previous
            // database in place.
            throw;
        }
    }

    private string DatabasePath(string owner)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner))).ToLowerInvariant();
        return Path.Combine(_credentials.RootDirectory, "accounts", hash, "history.json");
    }

    private string AudioFolder(string owner)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner))).ToLowerInvariant();
        return Path.Combine(_credentials.RootDirectory, "accounts", hash, "audio");
    }

    /// <summary>
    /// Null or blank owners map to the local owner; all others are trimmed and lowercased.
    /// </summary>
    private static string NormalizeOwner(string? owner) => string.IsNullOrWhiteSpace(owner) ? DpapiCredentialStore.LocalOwner : owner.Trim().ToLowerInvariant();
}
