using System.Collections.Concurrent;
using System.Diagnostics;

namespace GustUI.Managers;

/// <summary>
/// Named timing spans: how long each tagged piece of work takes, summed over every call since
/// the last <see cref="Reset"/>. Off until <see cref="Enabled"/> is set, and then cheap; spans
/// may be timed from any thread.
/// </summary>
public static class Telemetry
{
    private static readonly ConcurrentDictionary<string, Totals> totals = new();
    private static readonly ThreadLocal<Stack<(string tag, long start)>> open = new(() => new());

    /// <summary>Whether spans are timed.</summary>
    public static bool Enabled { get; set; }

    private sealed class Totals
    {
        public long Ticks;
        public long Calls;
    }

    /// <summary>One tag's totals.</summary>
    public readonly record struct TagStats(string Tag, double TotalMs, long Calls)
    {
        public double AvgMs => Calls == 0 ? 0 : TotalMs / Calls;
    }

    /// <summary>Times the work until the returned scope is disposed.</summary>
    public static SpanScope Scope(string tag) => Enabled ? new SpanScope(tag, Stopwatch.GetTimestamp()) : default;

    /// <summary>Starts a span on this thread; <see cref="End"/> with the same tag closes it.</summary>
    public static void Begin(string tag)
    {
        if (Enabled) open.Value.Push((tag, Stopwatch.GetTimestamp()));
    }

    /// <summary>Closes the newest open span of <paramref name="tag"/> on this thread.</summary>
    public static void End(string tag)
    {
        var stack = open.Value;
        if (stack.Count == 0) return;
        var (openTag, start) = stack.Pop();
        if (openTag == tag) Record(tag, Stopwatch.GetTimestamp() - start);
    }

    /// <summary>Every tag's totals, the costliest first.</summary>
    public static IEnumerable<TagStats> GetAllStats()
        => totals.Select(p => new TagStats(p.Key, p.Value.Ticks * 1000.0 / Stopwatch.Frequency, Interlocked.Read(ref p.Value.Calls)))
            .OrderByDescending(t => t.TotalMs).ToList();

    /// <summary>Forgets every total.</summary>
    public static void Reset() => totals.Clear();

    private static void Record(string tag, long ticks)
    {
        var t = totals.GetOrAdd(tag ?? "", _ => new Totals());
        Interlocked.Add(ref t.Ticks, ticks);
        Interlocked.Increment(ref t.Calls);
    }

    /// <summary>An open span; disposing it records the time taken.</summary>
    public readonly struct SpanScope : IDisposable
    {
        private readonly string tag;
        private readonly long start;

        internal SpanScope(string tag, long start)
        {
            this.tag = tag;
            this.start = start;
        }

        public void Dispose()
        {
            if (tag != null) Record(tag, Stopwatch.GetTimestamp() - start);
        }
    }
}
