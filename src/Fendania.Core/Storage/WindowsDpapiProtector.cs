/*
 * Encrypts and decrypts byte arrays with Windows DPAPI in current-user scope, using a fixed prefix
 * plus the purpose key as entropy. Bytes protected under one purpose key unprotect only with that
 * same key, for the same Windows user.
 */
using System.Security.Cryptography;
using System.Text;

namespace Fendania.Core.Storage;

public sealed class WindowsDpapiProtector : ISecretProtector
{
    private const string EntropyPrefix = "app.fendania.windows.v1:";

    public byte[] Protect(byte[] plaintext, string purposeKey)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        ArgumentException.ThrowIfNullOrWhiteSpace(purposeKey);
        byte[] entropy = Encoding.UTF8.GetBytes(EntropyPrefix + purposeKey);
        return ProtectedData.Protect(plaintext, entropy, DataProtectionScope.CurrentUser);
    }

    public byte[] Unprotect(byte[] protectedBytes, string purposeKey)
    {
        ArgumentNullException.ThrowIfNull(protectedBytes);
        ArgumentException.ThrowIfNullOrWhiteSpace(purposeKey);
        byte[] entropy = Encoding.UTF8.GetBytes(EntropyPrefix + purposeKey);
        return ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser);
    }
}
