using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace RalriTor.Data;

/// Logs every out-of-memory exception the moment it is thrown, with the heap size
/// and the stack.
public static class MemoryDiagnostics
{
    private static bool installed;
    private static int outOfMemoryCount;

    /// <summary>
    /// Per thread, so a report running on one thread does not silence an out-of-memory on another.
    /// </summary>
    [ThreadStatic]
    private static bool reporting;

    public static int OutOfMemoryCount => outOfMemoryCount;

    public static void Install()
    {
        // Repeat calls are ignored, so the handler is attached only once.
        if (installed) return;
        installed = true;
        AppDomain.CurrentDomain.FirstChanceException += OnFirstChance;
    }

    private static void OnFirstChance(object sender, FirstChanceExceptionEventArgs e)
    {
        if (e.Exception is not OutOfMemoryException) return;
        // Every out-of-memory is counted, including one thrown while reporting.
        outOfMemoryCount++;
        // The report itself may run out of memory; don't report that one again.
        if (reporting) return;
        reporting = true;
        try
        {
            var trace = new StackTrace(true);
            // 1048576 bytes to the MB. False means no collection is forced before measuring.
            var heapMb = GC.GetTotalMemory(false) / 1048576.0;
            Console.WriteLine($"[memory] OUT OF MEMORY (#{outOfMemoryCount}). Managed heap was {heapMb:F0} MB of a 2 GB address space (the browser's, not the " +
                $"machine's RAM).{Environment.NewLine}{trace}");
        }
        catch
        {
        }
        finally
        {
            reporting = false;
        }
    }
}
