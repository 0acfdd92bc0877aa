namespace Fendania.Core.Storage;

/// <summary>Encrypts secrets at rest for the current user (DPAPI on Windows).</summary>
public interface ISecretProtector
{
    byte[] Protect(byte[] plaintext, string purposeKey);

    /// <summary>
    /// Pass the purposeKey that was given to Protect for this data.
    /// </summary>
    byte[] Unprotect(byte[] protectedData, string purposeKey);
}
