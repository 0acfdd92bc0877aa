using System.Runtime.InteropServices;

namespace Fendania.Core.Text;

/// <summary>Which process owns a window, and whether that process runs elevated above this one.</summary>
public interface IWindowProcessQuery
{
    uint ProcessId(nint hwnd);

    /// <summary>
    /// UIPI drops input from a lower-integrity sender, so an elevated target only matters when this
    /// process is not elevated itself. A token that cannot be read counts as elevated.
    /// </summary>
    bool IsElevated(uint processId) =>
        OperatingSystem.IsWindows() && processId != 0 && !Environment.IsPrivilegedProcess && ProcessElevation.Read(processId);
}

internal static class ProcessElevation
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;
    /// <summary>
    /// TokenElevation fills a single DWORD, which is why sizeof(int) is passed as the buffer
    /// length.
    /// </summary>
    private const int TokenElevationClass = 20;

    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint access, bool inheritHandle, uint processId);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetTokenInformation(nint token, int infoClass, out int info, int length, out int returnLength);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);

    public static bool Read(uint processId)
    {
        // Failing to open the process or its token, or to read the elevation, counts as elevated.
        // The gate then holds the text back instead of pasting where input may be dropped.
        var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == 0) return true;
        try
        {
            if (!OpenProcessToken(process, TokenQuery, out var token)) return true;
            try
            {
                return !GetTokenInformation(token, TokenElevationClass, out var elevated, sizeof(int), out _) || elevated != 0;
            }
            finally
            {
                CloseHandle(token);
            }
        }
        finally
        {
            CloseHandle(process);
        }
    }
}
