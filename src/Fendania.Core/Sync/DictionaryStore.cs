using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Fendania.Core.Storage;

namespace Fendania.Core.Sync;

/// <summary>
/// The user's dictionary terms, one list per owner under the credential store's root directory.
/// The active owner's terms go to speech recognition and cleanup.
/// </summary>
public sealed class DictionaryStore
{
    /// <summary>The personalization category of dictionary terms (AuthService.SupportedPersonalCategories).</summary>
    public const string SyncCategory = "words";

    /// <summary>
    /// _gate guards _owner and _terms. Every read, change and file save of them happens inside it.
    /// </summary>
    private readonly DpapiCredentialStore _credentials;
    private readonly object _gate = new();
    private string _owner = DpapiCredentialStore.LocalOwner;
    private List<string> _terms = [];

    public DictionaryStore(DpapiCredentialStore credentials)
    {
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        ReloadForOwner(_credentials.ActiveOwner);
    }

    /// <summary>The active owner's terms, in the order they were added.</summary>
    public IReadOnlyList<string> ActiveTerms
    {
        // Callers get a copy, so later adds and removes never show through an earlier result.
        get { lock (_gate) return _terms.ToArray(); }
    }

    public void ReloadForOwner(string owner)
    {
        lock (_gate)
        {
            // Owners are trimmed and lowercased before hashing, so "Ann " and "ann" share one
            // file. A blank owner maps to LocalOwner.
            _owner = string.IsNullOrWhiteSpace(owner) ? DpapiCredentialStore.LocalOwner : owner.Trim().ToLowerInvariant();
            // The list is cleared first, so a missing or unreadable file leaves it empty rather
            // than holding the previous owner's terms.
            _terms = [];
            try
            {
                var path = PathOf(_owner);
                if (File.Exists(path))
                {
                    // A file holding JSON null also loads as an empty list.
                    _terms = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path, Encoding.UTF8)) ?? [];
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                // An unreadable dictionary starts empty; the file is kept until the next change.
            }
        }
    }

    /// <summary>Adds a term (trimmed); false when blank or already present.</summary>
    public bool Add(string term)
    {
        var trimmed = (term ?? string.Empty).Trim();
        lock (_gate)
        {
            // Duplicates are matched ignoring case. The casing of the first add is what is kept.
            if (trimmed.Length == 0 || _terms.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }
            _terms.Add(trimmed);
            SaveLocked();
        }
        return true;
    }

    public bool Remove(string term)
    {
        var trimmed = (term ?? string.Empty).Trim();
        lock (_gate)
        {
            // Every case variant of the term is removed. The file is rewritten only when something
            // was removed.
            if (_terms.RemoveAll(t => string.Equals(t, trimmed, StringComparison.OrdinalIgnoreCase)) == 0)
            {
                return false;
            }
            SaveLocked();
        }
        return true;
    }

    /// <summary>Sends a sealed "words" operation for a term added or removed here (deleted when removed), as the
    /// dictionary page does with cloud sync on, then takes what that sync brings.</summary>
    public Task SyncTermAsync(PersonalizationSyncClient sync, string term, bool removed, CancellationToken cancellationToken = default)
    {
        var fields = new Dictionary<string, object?> { ["term"] = term.Trim() };
        return SyncAsync(sync, [sync.SealOperation(SyncCategory, term.Trim(), fields, removed)], cancellationToken);
    }

    /// <summary>Syncs the personalization operations, then takes the "words" records this sync brought:
    /// an upsert adds its term, a delete removes it. Records taken before are not applied again.</summary>
    public async Task SyncAsync(PersonalizationSyncClient sync, IReadOnlyList<PersonalWireOperation> outgoing, CancellationToken cancellationToken = default)
    {
        // This snapshot is taken before syncing. Records added or replaced by this sync are new
        // instances, so Except leaves only those.
        var known = sync.Records;
        await sync.SyncOperationsAsync(outgoing, cancellationToken).ConfigureAwait(false);
        foreach (var record in sync.Records.Except(known))
        {
            if (record.Category == SyncCategory && record.Fields.TryGetValue("term", out var term) && term.GetString() is { } text)
            {
                // Add and Remove each save on their own and return false when nothing changed.
                // Their results are not needed here.
                _ = record.Deleted ? Remove(text) : Add(text);
            }
        }
    }

    private void SaveLocked()
    {
        var path = PathOf(_owner);
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        // The temporary file sits in the same directory under a unique dot-prefixed name. The move
        // then replaces dictionary.json in one step, and a reader never sees a half-written file.
        var temporary = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(_terms), Encoding.UTF8);
            File.Move(temporary, path, overwrite: true);
        }
        catch
        {
            // The temporary file is removed and the exception still reaches the caller.
            if (File.Exists(temporary)) File.Delete(temporary);
            throw;
        }
    }

    private string PathOf(string owner)
    {
        // The directory name is the lowercase hex SHA-256 of the normalized owner, so it carries
        // no raw owner text and is always a valid path component.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner))).ToLowerInvariant();
        return Path.Combine(_credentials.RootDirectory, "accounts", hash, "dictionary.json");
    }
}
