/*
 * Keeps one running copy per Windows user with named mutexes keyed by the user's SID, and lets a
 * later launch find and raise that copy's window. Two leases exist, one for the launch step and
 * one for the running instance, and HasInstance only probes the instance name without holding it.
 * TryShowExisting and WaitForWindow locate the window by title, confirm the owning process and
 * post a message asking it to show itself. The window calls MarkReady once it can handle that
 * message, since executable-checked lookups ignore unmarked windows.
 */
namespace NORRORIO.VPN;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

internal static class AppWindow {
    private static string NameForUser() {
        using var identity = WindowsIdentity.GetCurrent();
        // The Global prefix makes the name visible across sessions, and the SID suffix keeps users
        // apart, so one user's copy never blocks another's. Mono has no SIDs; its user name does.
        return "Global\\NORRORIO.VPN." + (Type.GetType("Mono.Runtime") == null ? identity.User!.Value : identity.Name);
    }

    /// <summary>
    /// Exclusivity comes from which process created the named object, not from locking: the mutex
    /// is never waited on, and the name stays taken until this lease is disposed.
    /// </summary>
    internal sealed class Lease(string name) : IDisposable {
        private Mutex? handle;

        public bool Held => handle != null;

        public bool TryAcquire() {
            if (Held)
                return true;
            try {
                // first is false when the name already exists elsewhere; the extra handle is
                // closed at once so this lease does not keep the name alive.
                var created = new Mutex(false, name, out bool first);
                if (!first) {
                    created.Dispose();
                    return false;
                }
                handle = created;
                return true;
            } catch (UnauthorizedAccessException) {
                return false;
            }
        }

        public void Dispose() {
            handle?.Dispose();
            handle = null;
        }
    }

    private static readonly string instanceName = NameForUser();
    internal const int ShowMessage = 32809;
    private const string ReadyProperty = "NORRORIO.VPN.Ready";

    private static Lease? TryAcquire(string name) {
        Lease lease = new(name);
        return lease.TryAcquire() ? lease : null;
    }

    internal static Lease? ReserveLaunch() => TryAcquire(instanceName + ".Launch");

    internal static Lease? ClaimInstance() => TryAcquire(instanceName);

    internal static bool HasInstance() {
        try {
            if (!Mutex.TryOpenExisting(instanceName, out var mutex))
                return false;
            mutex.Dispose();
            return true;
        } catch (UnauthorizedAccessException) {
            // Access denied proves the object exists, so an instance is reported.
            return true;
        }
    }

    internal static bool WaitForWindow(bool show, string? executable = null) {
        var wait = Stopwatch.StartNew();
        // Polls every 50 ms for up to 3 seconds, about 60 attempts, to catch a window that is
        // still starting.
        while (wait.Elapsed < TimeSpan.FromSeconds(3)) {
            if (TryShowExisting(show, executable))
                return true;
            Thread.Sleep(50);
        }
        return false;
    }

    internal static void MarkReady(nint handle) => SetProp(handle, ReadyProperty, 1);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string? cls, string title);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetProp(nint handle, string name, nint value);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetProp(nint handle, string name);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint handle, out uint process);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint handle, int message, nint first, nint second);

    public static bool TryShowExisting(bool show, string? executable = null) {
        var handle = FindWindow(null, "NORRORIO VPN");
        if (handle == IntPtr.Zero)
            return false;
        try {
            GetWindowThreadProcessId(handle, out uint process);
            using var owner = Process.GetProcessById((int)process);
            // A title alone could match another program, so the owning process name must match
            // too.
            if (owner.ProcessName != "NORRORIO.VPN")
                return false;
            if (executable != null) {
                // With an executable given, only a window marked by MarkReady and run from that
                // exact path, compared case-insensitively, counts.
                if (GetProp(handle, ReadyProperty) == IntPtr.Zero)
                    return false;
                var actual = owner.MainModule?.FileName;
                if (!string.Equals(actual, executable, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            // With show false, finding the window is enough; otherwise the result depends on the
            // post succeeding.
            return !show || PostMessage(handle, ShowMessage, 0, 0);
        } catch {
            return false;
        }
    }
}
