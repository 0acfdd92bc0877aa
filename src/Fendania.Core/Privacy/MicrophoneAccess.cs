using Microsoft.Win32;

namespace Fendania.Core.Privacy;

/// <summary>
/// The Windows microphone consent (Settings > Privacy > Microphone), read from the CapabilityAccessManager
/// ConsentStore: the device-wide switch (HKLM), "Let apps access your microphone" (HKCU) and
/// "Let desktop apps access your microphone" (HKCU NonPackaged, the switch an unpackaged app falls under).
/// A missing value is the Windows default, allowed.
/// </summary>
public static class MicrophoneAccess
{
    private const string ConsentKey = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    /// <summary>True when Windows lets this app use the microphone.</summary>
    public static bool CheckSystem()
    {
        // There is no such consent store off Windows, so the app is not blocked here.
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }

        try
        {
            // A missing key or value reads as null, which counts as allowed.
            return IsAllowed(
                ReadConsent(Registry.LocalMachine, ConsentKey),
                ReadConsent(Registry.CurrentUser, ConsentKey),
                ReadConsent(Registry.CurrentUser, ConsentKey + @"\NonPackaged"));
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // An unreadable store is not a refusal: capture itself reports a real denial.
            return true;
        }
    }

    /// <summary>Each switch holds "Allow" or "Deny"; any "Deny" turns the microphone off for this app.</summary>
    public static bool IsAllowed(params string?[] consentValues) =>
        !consentValues.Any(value => string.Equals(value?.Trim(), "Deny", StringComparison.OrdinalIgnoreCase));

    private static string? ReadConsent(RegistryKey hive, string path)
    {
        using var key = hive.OpenSubKey(path);
        // A value that is not a string reads as null and counts as allowed. The comparison trims
        // and ignores case, so only a value spelling Deny refuses.
        return key?.GetValue("Value") as string;
    }
}
