namespace Selbevex.Core;

/// <summary>
/// When to compact the managed heap: once a lot has been allocated, or a bounce renderer has let go of its caches,
/// the rule arms; it fires only once the editor has settled (nothing loading or rendering, no audio running, no input
/// for a moment), so the pause lands where nobody notices it.
/// </summary>
public sealed class SettleCompaction
{
    /// <summary>Input must have been quiet this long.</summary>
    public static TimeSpan InputQuiet { get; } = TimeSpan.FromSeconds(2);

    /// <summary>Allocated since the last collection before a collection is worth it.</summary>
    public const long AllocationThreshold = 512L * 1024 * 1024;

    private static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(30);
    private long allocatedAtLast = -1;
    private long resetsAtLast = -1;
    private TimeSpan lastAt = TimeSpan.MinValue;

    /// <summary>What the editor is doing this frame.</summary>
    public readonly struct Frame(TimeSpan now, bool busy, bool engineBusy, bool audioActive, TimeSpan sinceInput, long resetTotal,
        long managedAllocated)
    {
        public TimeSpan Now { get; } = now;
        /// <summary>A song is loading.</summary>
        public bool Busy { get; } = busy;
        /// <summary>Animations or background renders are running.</summary>
        public bool EngineBusy { get; } = engineBusy;
        /// <summary>Audio is running (playback, recording, capture, previews) or MIDI was just played: no pause now.</summary>
        public bool AudioActive { get; } = audioActive;
        public TimeSpan SinceInput { get; } = sinceInput;
        /// <summary>How many times bounce renderers have let go of their caches.</summary>
        public long ResetTotal { get; } = resetTotal;
        /// <summary>Bytes the process has ever allocated.</summary>
        public long ManagedAllocated { get; } = managedAllocated;
    }

    /// <summary>Collections fired.</summary>
    public int Count { get; private set; }

    /// <summary>What armed the rule; empty while it is not armed.</summary>
    public string Armed { get; private set; } = "";

    /// <summary>Looks at a frame; returns the reason to collect now, or null.</summary>
    public string? Tick(ref Frame frame)
    {
        if (allocatedAtLast < 0) allocatedAtLast = frame.ManagedAllocated;
        if (resetsAtLast < 0) resetsAtLast = frame.ResetTotal;
        if (Armed.Length == 0)
        {
            var allocated = frame.ManagedAllocated - allocatedAtLast;
            if (frame.ResetTotal > resetsAtLast) Armed = "bounce caches released";
            else if (allocated >= AllocationThreshold) Armed = $"{allocated / (1024 * 1024)} MB allocated";
        }
        if (Armed.Length == 0) return null;
        if (frame.Busy || frame.EngineBusy || frame.AudioActive || frame.SinceInput < InputQuiet) return null;
        if (lastAt != TimeSpan.MinValue && frame.Now - lastAt < MinInterval) return null;
        lastAt = frame.Now;
        resetsAtLast = frame.ResetTotal;
        return Armed;
    }

    /// <summary>Records a collection made, with the allocation total after it.</summary>
    public void Collected(long managedAllocated)
    {
        Count++;
        allocatedAtLast = managedAllocated;
        Armed = "";
    }
}
