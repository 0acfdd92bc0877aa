using Microsoft.Win32;

namespace Fendania.Core.Localization;

/// <summary>Turns "launch at startup" on or off for the current user.</summary>
public interface IStartupRegistration
{
    void SetEnabled(bool enabled);
}

/// <summary>The per-user Run key (HKCU\Software\Microsoft\Windows\CurrentVersion\Run).</summary>
public sealed class WindowsRegistryStartupRegistration : IStartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Fendania";

    public void SetEnabled(bool enabled)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        if (enabled && Environment.ProcessPath is { Length: > 0 } exe)
        {
            key.SetValue(ValueName, $"\"{exe}\"", RegistryValueKind.String);
        }
        else
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
