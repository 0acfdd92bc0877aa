/*
 * Pure checks on a delivery target: which reason forces a detach (no window or process, or
 * elevation), and whether a different valid process should be retargeted.
 */
namespace Fendania.Core.Text;

public static class DesktopDeliveryGate
{
    public static string? DetachedReason(nint targetHwnd, uint targetPid, bool elevated)
    {
        if (targetHwnd == 0 || targetPid == 0)
        {
            return "no_foreground_window";
        }

        return elevated ? "uipi_elevated" : null;
    }

    public static bool ShouldRetarget(uint targetPid, nint currentHwnd, uint currentPid) =>
        currentHwnd != 0 && currentPid != 0 && currentPid != targetPid;
}
