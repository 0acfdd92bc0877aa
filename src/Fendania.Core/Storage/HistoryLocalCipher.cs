using System.Security.Cryptography;
using System.Text;

namespace Fendania.Core.Storage;

/// <summary>
/// The local history key of one owner: 32 random bytes created once, kept as an account-scoped
/// secret of the credential store and protected through its <see cref="ISecretProtector"/>.
/// Records are sealed with AES-GCM; the owner, purpose and id are bound as associated data, so a
/// sealed record opens only under the id and owner it was written for.
/// </summary>
public sealed class HistoryLocalCipher
{
    private const byte FormatVersion = 1;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// Layout is 1 version byte, a 12-byte nonce and a 16-byte tag, then ciphertext as long as the
    /// plaintext. A 100-byte plaintext seals to 129 bytes.
    /// </summary>
    private const int HeaderSize = 1 + NonceSize + TagSize;

    private readonly byte[] _key;
    private readonly string _owner;

    private HistoryLocalCipher(byte[] key, string owner)
    {
        _key = key;
        _owner = owner;
    }

    /// <summary>
    /// Loads the owner's key; when there is none, creates one if <paramref name="create"/> is set
    /// (no history database yet), else fails: a database without its key cannot be read.
    /// </summary>
    public static HistoryLocalCipher LoadOrCreate(DpapiCredentialStore credentials, string owner, bool create)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrWhiteSpace(owner);
        // Both the secret name and the protector purpose contain the owner, so each owner has a
        // separate key. A key protected for one owner does not unprotect under another owner's
        // purpose.
        var secretName = "history.key." + owner;
        var purpose = "history-key:" + owner;
        var stored = credentials.GetAccountScopedSecret(secretName);
        if (stored is not null)
        {
            try
            {
                var key = credentials.Protector.Unprotect(Convert.FromBase64String(stored), purpose);
                // A stored key of the wrong length fails the same way as one that will not
                // decrypt. It is never replaced by a fresh key, which could not open records
                // sealed with the old one.
                if (key.Length == 32)
                {
                    return new HistoryLocalCipher(key, owner);
                }
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
            }
            throw new HistoryStorageException(HistoryStorageFailureKind.InvalidEnvelope, "The history key cannot be read.");
        }

        if (!create)
        {
            throw new HistoryStorageException(HistoryStorageFailureKind.Unavailable, "The history key is missing.");
        }

        // The new key is stored before it is returned, so records sealed with it can be opened
        // after a restart.
        var created = RandomNumberGenerator.GetBytes(32);
        credentials.SetAccountScopedSecret(secretName, Convert.ToBase64String(credentials.Protector.Protect(created, purpose)));
        return new HistoryLocalCipher(created, owner);
    }

    public byte[] Seal(byte[] plaintext, string purpose, string id)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        var output = new byte[HeaderSize + plaintext.Length];
        output[0] = FormatVersion;
        // Every seal draws a fresh random nonce, so sealing the same bytes twice gives different
        // output.
        RandomNumberGenerator.Fill(output.AsSpan(1, NonceSize));
        using var aes = new AesGcm(_key, TagSize);
        aes.Encrypt(output.AsSpan(1, NonceSize), plaintext, output.AsSpan(HeaderSize), output.AsSpan(1 + NonceSize, TagSize),
            AssociatedData(purpose, id));
        return output;
    }

    public byte[] Open(byte[] sealedData, string purpose, string id)
    {
        ArgumentNullException.ThrowIfNull(sealedData);
        // Version and length are checked before decrypting. Anything shorter than the 29-byte
        // header is rejected.
        if (sealedData.Length < HeaderSize || sealedData[0] != FormatVersion)
        {
            throw new HistoryStorageException(HistoryStorageFailureKind.InvalidEnvelope, "Unknown history envelope.");
        }
        var plaintext = new byte[sealedData.Length - HeaderSize];
        try
        {
            using var aes = new AesGcm(_key, TagSize);
            aes.Decrypt(sealedData.AsSpan(1, NonceSize), sealedData.AsSpan(HeaderSize), sealedData.AsSpan(1 + NonceSize, TagSize),
                plaintext, AssociatedData(purpose, id));
        }
        catch (CryptographicException)
        {
            throw new HistoryStorageException(HistoryStorageFailureKind.InvalidEnvelope, "The history envelope does not open.");
        }
        return plaintext;
    }

    /// <summary>
    /// Owner, purpose and normalized id are joined with newlines and authenticated without being
    /// stored. Opening with any of them different fails.
    /// </summary>
    private byte[] AssociatedData(string purpose, string id) =>
        Encoding.UTF8.GetBytes($"fendania-history\n{_owner}\n{purpose}\n{HistoryAudioStore.NormalizeId(id)}");
}
