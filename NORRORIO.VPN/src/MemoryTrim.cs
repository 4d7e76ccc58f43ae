using System.Diagnostics;
using System.Runtime;
using System.Runtime.InteropServices;

namespace NORRORIO.VPN;

internal static class MemoryTrim
{
    public static void Run(bool idleProcess)
    {
        // CompactOnce applies only to the next blocking full collection and then resets itself.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        // Collect all managed generations before asking Windows for a smaller
        // working set; otherwise the same heap pages can be copied again.
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
        GC.WaitForPendingFinalizers();
        // The working set is emptied only when idle, since active code would fault its pages
        // straight back in.
        if (idleProcess)
            try
            {
                using var process = Process.GetCurrentProcess();
                EmptyWorkingSet(process.Handle);
            }
            catch { }
    }

    [DllImport("psapi.dll")]
    private static extern bool EmptyWorkingSet(nint process);
}
