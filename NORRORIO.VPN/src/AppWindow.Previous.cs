/*
 * Checks whether a window titled exactly "NORRORIO VPN" already exists and belongs to a process
 * named NORRORIO.VPN, and if so can post it ShowMessage. It returns true only when that window
 * passes the process check, and false on any lookup failure.
 */
using System.Runtime.InteropServices;

namespace NORRORIO.VPN;

internal static class AppWindow {
    internal const int ShowMessage = 0x0000_8029;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string? cls, string title);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint handle, out uint process);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint handle, int message, nint first, nint second);

    public static bool TryShowExisting(bool show) {
        nint handle = FindWindow(null, "NORRORIO VPN");
        if (handle == 0) return false;
        try {
            GetWindowThreadProcessId(handle, out uint processId);
            using System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById((int)processId);
            // A window with that title owned by a different program counts as no existing
            // instance.
            if (process.ProcessName != "NORRORIO.VPN") return false;
            if (show) PostMessage(handle, ShowMessage, 0, 0);
            return true;
        } catch {
            return false;
        }
    }
}
