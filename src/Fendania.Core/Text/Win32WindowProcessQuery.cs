/*
 * Returns the id of the process that owns a window handle, or 0 for a zero handle or a non-Windows
 * OS.
 */
using System.Runtime.InteropServices;

namespace Fendania.Core.Text;

public sealed class Win32WindowProcessQuery : IWindowProcessQuery
{
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    public uint ProcessId(nint hwnd)
    {
        if (!OperatingSystem.IsWindows() || hwnd == 0)
        {
            return 0;
        }

        GetWindowThreadProcessId(hwnd, out var processId);
        return processId;
    }
}
