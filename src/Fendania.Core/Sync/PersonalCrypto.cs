/*
 * Supplies the cryptographic helpers used by the history sync and personalization sync. Sealing
 * draws a fresh random 12-byte nonce and returns nonce, ciphertext and tag in one buffer. Opening
 * splits that buffer and verifies the tag against the same additional data. Other helpers parse
 * and generate 64-character hex keys, hash to lowercase hex, and build deterministic entity ids
 * and AAD strings.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Fendania.Core.Sync;

/// <summary>
/// Zero-knowledge AES-256-GCM encryptor for local personalization item synchronization.
/// The server handles opaque blobs with 12-byte nonce + ciphertext + 16-byte authentication tag (28-byte minimum).
/// </summary>
public static class PersonalCrypto
{
    public const int KeyBytesLength = 32;
    public const int NonceBytesLength = 12;
    public const int TagBytesLength = 16;

    public static string Sha256Hex(ReadOnlySpan<byte> bytes)
    {
        // Produces 64 lowercase hex characters, matching the lowercase form GenerateHexKey emits.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    public static string Sha256Hex(string utf8Text)
    {
        // Null is hashed as an empty string rather than throwing.
        return Sha256Hex(Encoding.UTF8.GetBytes(utf8Text ?? string.Empty));
    }

    /// <summary>
    /// Accepts either hex case and surrounding whitespace. Exactly 64 characters decode to 32
    /// bytes, and non-hex characters make FromHexString throw a FormatException.
    /// </summary>
    public static byte[] ParseHexKey(string hexKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hexKey);
        var trimmed = hexKey.Trim();
        if (trimmed.Length != 64)
        {
            throw new FormatException("Personalization key must be 64 hexadecimal characters.");
        }
        return Convert.FromHexString(trimmed);
    }

    public static string GenerateHexKey()
    {
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(KeyBytesLength)).ToLowerInvariant();
    }

    public static string CanonicalLogical(string? logical)
    {
        // NFC followed by lowercasing makes composed and decomposed accents, and case variants,
        // produce the same string. Null becomes empty.
        return (logical ?? string.Empty).Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    /// <summary>
    /// Computes the deterministic entity identifier for a record: SHA256(category|CanonicalLogical(logical))
    /// </summary>
    public static string ComputeEntity(string category, string? logical)
    {
        // For example, category "word" with logical "Café" hashes "word|café". The category itself
        // is neither normalized nor lowercased.
        ArgumentException.ThrowIfNullOrWhiteSpace(category);
        var source = category + "|" + CanonicalLogical(logical);
        return Sha256Hex(source);
    }

    /// <summary>
    /// Builds the additional authenticated data string for a single sync item.
    /// </summary>
    public static byte[] BuildPersonalAad(string keyId, string id, string category, string entity, string kind, long generation, long clock, string deviceId)
    {
        // Fields are joined in a fixed order, so the opener must rebuild identical values, or tag
        // verification fails.
        var aadString = $"fendania.personalization.v1|{keyId}|{id}|{category}|{entity}|{kind}|{generation}|{clock}|{deviceId}";
        return Encoding.UTF8.GetBytes(aadString);
    }

    /// <summary>
    /// Performs AES-256-GCM encryption with random nonce. Returns combined nonce || ciphertext || tag bytes.
    /// </summary>
    public static byte[] SealCombined(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> key, ReadOnlySpan<byte> aad)
    {
        if (key.Length != KeyBytesLength)
        {
            throw new ArgumentException("AES-256-GCM requires a 32-byte key.", nameof(key));
        }

        // A new random nonce on each call means sealing the same plaintext twice yields different
        // output.
        var nonce = RandomNumberGenerator.GetBytes(NonceBytesLength);
        // Layout is nonce, then ciphertext, then tag. For example, a 100-byte plaintext gives 12 +
        // 100 + 16 = 128 bytes.
        var combined = new byte[NonceBytesLength + plaintext.Length + TagBytesLength];

        nonce.CopyTo(combined, 0);
        var ciphertextSpan = combined.AsSpan(NonceBytesLength, plaintext.Length);
        var tagSpan = combined.AsSpan(NonceBytesLength + plaintext.Length, TagBytesLength);

        using var aesGcm = new AesGcm(key, TagBytesLength);
        aesGcm.Encrypt(nonce, plaintext, ciphertextSpan, tagSpan, aad);

        return combined;
    }

    /// <summary>
    /// Performs AES-256-GCM decryption and tag verification.
    /// </summary>
    public static byte[] OpenCombined(ReadOnlySpan<byte> combined, ReadOnlySpan<byte> key, ReadOnlySpan<byte> aad)
    {
        if (key.Length != KeyBytesLength)
        {
            throw new ArgumentException("AES-256-GCM requires a 32-byte key.", nameof(key));
        }

        // 28 bytes is the size of an envelope with empty plaintext, so anything shorter cannot
        // hold a nonce and tag.
        if (combined.Length < (NonceBytesLength + TagBytesLength))
        {
            throw new CryptographicException("Truncated AES-GCM envelope.");
        }

        var nonce = combined.Slice(0, NonceBytesLength);
        // For example, a 128-byte envelope leaves 128 - 12 - 16 = 100 ciphertext bytes.
        var ciphertextLength = combined.Length - NonceBytesLength - TagBytesLength;
        var ciphertext = combined.Slice(NonceBytesLength, ciphertextLength);
        var tag = combined.Slice(NonceBytesLength + ciphertextLength, TagBytesLength);

        var plaintext = new byte[ciphertextLength];
        using var aesGcm = new AesGcm(key, TagBytesLength);
        // Throws a CryptographicException if the tag does not match the key, nonce, ciphertext and
        // AAD.
        aesGcm.Decrypt(nonce, ciphertext, tag, plaintext, aad);

        return plaintext;
    }

    /// <summary>
    /// Convenience encryption wrapper returning Base64 combined bytes.
    /// </summary>
    public static string SealBase64(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> key, ReadOnlySpan<byte> aad)
    {
        var combined = SealCombined(plaintext, key, aad);
        return Convert.ToBase64String(combined);
    }

    /// <summary>
    /// Convenience decryption wrapper for Base64 combined bytes.
    /// </summary>
    public static byte[] OpenBase64(string base64Envelope, ReadOnlySpan<byte> key, ReadOnlySpan<byte> aad)
    {
        // Invalid Base64 throws a FormatException before any decryption is attempted.
        var bytes = Convert.FromBase64String(base64Envelope);
        return OpenCombined(bytes, key, aad);
    }
}
