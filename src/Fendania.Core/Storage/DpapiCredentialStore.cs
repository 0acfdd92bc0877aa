/*
 * Keeps string values in a dictionary in memory, loaded once by the constructor from an encrypted
 * JSON file and rewritten whole after every change. Each change serializes the dictionary,
 * protects it under the purpose "credentials" and replaces the file through a temporary copy. One
 * lock guards every read and write. A device id is created on first use, so DeviceId is never null
 * after construction.
 */
using System.Text;
using System.Text.Json;

namespace Fendania.Core.Storage;

/// <summary>
/// The signed-in session, the device id and per-account secrets, kept in one file under the
/// app-data root and encrypted through <see cref="ISecretProtector"/> (DPAPI on Windows).
/// The active owner is "local" while signed out.
/// </summary>
public sealed class DpapiCredentialStore
{
    public const string LocalOwner = "local";
    private const string FileName = "credentials.bin";
    private const string Purpose = "credentials";
    private const string ScopedPrefix = "scoped.";

    private readonly object _gate = new();
    private readonly string _path;
    private readonly Dictionary<string, string> _values;

    public DpapiCredentialStore(string? rootDirectory = null, ISecretProtector? protector = null)
    {
        RootDirectory = ResolveRootDirectory(rootDirectory);
        Protector = protector ?? new WindowsDpapiProtector();
        Directory.CreateDirectory(RootDirectory);
        _path = Path.Combine(RootDirectory, FileName);
        _values = Load();
        // The device id is created with no store file, and also after an unreadable one was set
        // aside; Set saves at once, so the new id is on disk before the constructor returns.
        if (!_values.ContainsKey("device"))
        {
            Set("device", Guid.NewGuid().ToString("D"));
        }
    }

    /// <summary>The app-data root: the given folder, else FENDANIA_WINDOWS_DATA_DIR, else %LOCALAPPDATA%\Fendania.</summary>
    public static string ResolveRootDirectory(string? rootDirectory)
    {
        if (!string.IsNullOrWhiteSpace(rootDirectory))
        {
            return rootDirectory;
        }

        return Environment.GetEnvironmentVariable("FENDANIA_WINDOWS_DATA_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fendania");
    }

    public string RootDirectory { get; }

    public ISecretProtector Protector { get; }

    public string DeviceId => Get("device")!;

    public string? SessionToken => Get("session");

    public string? Email
    {
        get => Get("email");
        set => Set("email", value);
    }

    public string? AccountId
    {
        get => Get("account");
        set => Set("account", value);
    }

    public string? PersonalBindingToken
    {
        get => Get("binding");
        set => Set("binding", value);
    }

    public string? InviteCode
    {
        get => Get("invite");
        set => Set("invite", value);
    }

    public string ActiveOwner
    {
        get => Get("owner") ?? LocalOwner;
        // A blank value removes the key, so the getter falls back to "local"; any other value is
        // trimmed and lower-cased, so " Team " is stored as "team".
        set => Set("owner", string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant());
    }

    /// <summary>Replaces one stored value (for example "session") and keeps every other.</summary>
    public void ReplacePreserving(string key, string? value)
    {
        // A blank key is refused; a null value removes the key, as in Set.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        Set(key, value);
    }

    /// <summary>Forgets the signed-in session and goes back to the local owner; account secrets stay.</summary>
    public void ClearPersonalSession()
    {
        lock (_gate)
        {
            // "device", "invite" and every "scoped." key are not listed, so the device id and
            // invite code also survive sign-out.
            foreach (var key in new[] { "session", "email", "account", "binding", "owner" })
            {
                _values.Remove(key);
            }
            Save();
        }
    }

    /// <summary>
    /// The prefix keeps scoped names apart from the fixed keys, so a scoped secret called "session"
    /// is stored as "scoped.session" and cannot overwrite the session token.
    /// </summary>
    public string? GetAccountScopedSecret(string key) => Get(ScopedPrefix + key);

    public void SetAccountScopedSecret(string key, string? value) => Set(ScopedPrefix + key, value);

    private string? Get(string key)
    {
        lock (_gate)
        {
            return _values.TryGetValue(key, out var value) ? value : null;
        }
    }

    private void Set(string key, string? value)
    {
        lock (_gate)
        {
            // Null removes the entry instead of storing it, so a removed key and a key that was
            // never set both read back as null.
            if (value is null)
            {
                _values.Remove(key);
            }
            else
            {
                _values[key] = value;
            }
            Save();
        }
    }

    private Dictionary<string, string> Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                // Only IO, JSON and cryptographic failures are caught below; any other exception
                // leaves the constructor.
                var plain = Protector.Unprotect(File.ReadAllBytes(_path), Purpose);
                return JsonSerializer.Deserialize<Dictionary<string, string>>(plain) ?? new();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or System.Security.Cryptography.CryptographicException)
        {
            // An unreadable store starts over signed out; the old file is kept aside.
            try { File.Move(_path, _path + ".corrupt", overwrite: true); } catch (IOException) { }
        }
        // With no file, or after an unreadable one, the store starts empty with an ordinal
        // comparer.
        return new Dictionary<string, string>(StringComparer.Ordinal);
    }

    private void Save()
    {
        var bytes = Protector.Protect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(_values)), Purpose);
        // The temporary name is unique for each save and sits next to the target, so the target is
        // replaced only after the new bytes are fully written.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        File.Move(temporary, _path, overwrite: true);
    }
}
