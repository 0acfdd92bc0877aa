// Stand-in for Windows DPAPI (WindowsDpapiProtector) on machines without it: AES-256-GCM with a
// key kept in a file under the data folder; the purpose key is bound as associated data.
using System.Security.Cryptography;
using System.Text;
using Fendania.Core.Storage;

namespace Fendania.Stubs;

/// <summary>
/// Blobs are a 12-byte nonce, 16-byte tag, then ciphertext, a format unlike DPAPI's; a wrong key or
/// purpose, or an altered blob, makes Unprotect throw CryptographicException.
/// </summary>
public sealed class FileSecretProtector : ISecretProtector
{
    private readonly byte[] _key;

    public FileSecretProtector(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        var keyPath = Path.Combine(dataDirectory, "dpapi-standin.key");
        if (!File.Exists(keyPath))
        {
            File.WriteAllBytes(keyPath, RandomNumberGenerator.GetBytes(32));
        }
        _key = File.ReadAllBytes(keyPath);
    }

    public byte[] Protect(byte[] plaintext, string purposeKey)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var output = new byte[12 + 16 + plaintext.Length];
        using var aes = new AesGcm(_key, 16);
        aes.Encrypt(nonce, plaintext, output.AsSpan(28), output.AsSpan(12, 16), Encoding.UTF8.GetBytes(purposeKey));
        nonce.CopyTo(output, 0);
        return output;
    }

    public byte[] Unprotect(byte[] protectedData, string purposeKey)
    {
        if (protectedData.Length < 28)
        {
            throw new CryptographicException("Protected data is too short.");
        }
        var plaintext = new byte[protectedData.Length - 28];
        using var aes = new AesGcm(_key, 16);
        aes.Decrypt(protectedData.AsSpan(0, 12), protectedData.AsSpan(28), protectedData.AsSpan(12, 16), plaintext,
            Encoding.UTF8.GetBytes(purposeKey));
        return plaintext;
    }
}
