using Selbevex.Audio;

namespace RalriTor.Data;

/// <summary>
/// The waveform peaks the views draw, one set per <see cref="WaveformSourceId"/>. Peaks are worked out
/// off the game thread from 16-bit stereo audio; <see cref="Version"/> moves each time a set lands or is
/// dropped, so a view re-reads only when something changed.
/// </summary>
public sealed class WaveformPeaksCache
{
    private readonly object gate = new();
    private readonly Dictionary<(Guid, int), WaveformPeaks> peaks = new();
    private readonly Dictionary<(Guid, int), int> jobs = new();
    private readonly Dictionary<(Guid, int), long> frames = new();
    private int version;
    private int nextGeneration;

    /// <summary>Moves whenever a set of peaks lands or is dropped.</summary>
    public int Version => Volatile.Read(ref version);

    /// <summary>Whether peaks are still being worked out.</summary>
    public bool HasPendingWork
    {
        get { lock (gate) return jobs.Count > 0; }
    }

    /// <summary>The peaks of <paramref name="id"/>, when they have been worked out.</summary>
    public bool TryGet(WaveformSourceId id, out WaveformPeaks peaks)
    {
        lock (gate) return this.peaks.TryGetValue(Key(id), out peaks!);
    }

    /// <summary>Whether <paramref name="id"/> has peaks or has them being worked out.</summary>
    public bool Has(WaveformSourceId id)
    {
        lock (gate) return peaks.ContainsKey(Key(id)) || jobs.ContainsKey(Key(id));
    }

    /// <summary>
    /// Works out the peaks of <paramref name="frames"/> frames of <paramref name="left"/>/<paramref name="right"/>
    /// from <paramref name="start"/>, in the background, and files them under <paramref name="id"/>, replacing
    /// what was there. A later request for the same id wins over an earlier one still running.
    /// </summary>
    public void Submit(WaveformSourceId id, short[] left, short[] right, long start = 0, long frames = -1)
    {
        if (left == null) return;
        right ??= left;
        var key = Key(id);
        long available = Math.Min(left.Length, right.Length);
        long span = frames < 0 ? available - Math.Clamp(start, 0, available) : Math.Min(frames, available - Math.Clamp(start, 0, available));
        int ticket;
        lock (gate)
        {
            ticket = ++nextGeneration;
            jobs[key] = ticket;
            this.frames[key] = Math.Max(0, span);
        }
        Task.Run(() =>
        {
            float[] minMax = MinMax(left, right, start, frames);
            lock (gate)
            {
                if (!jobs.TryGetValue(key, out int current) || current != ticket) return;
                jobs.Remove(key);
                peaks[key] = new WaveformPeaks { MinMax = minMax, Generation = ticket };
            }
            Interlocked.Increment(ref version);
        });
    }

    /// <summary>How many frames of audio the peaks of <paramref name="id"/> stand for; 0 when none were asked for.</summary>
    public long FramesOf(WaveformSourceId id)
    {
        lock (gate) return frames.TryGetValue(Key(id), out long count) ? count : 0;
    }

    /// <summary>Drops the peaks of <paramref name="id"/> and any work on them.</summary>
    public void Invalidate(WaveformSourceId id)
    {
        bool removed;
        lock (gate)
        {
            removed = peaks.Remove(Key(id)) | jobs.Remove(Key(id));
            frames.Remove(Key(id));
        }
        if (removed) Interlocked.Increment(ref version);
    }

    /// <summary>Drops every set of peaks whose source is <paramref name="sourceId"/>, any slice.</summary>
    public void InvalidateAll(Guid sourceId)
    {
        int removed;
        lock (gate)
        {
            removed = peaks.Keys.Where(k => k.Item1 == sourceId).ToList().Count(k => peaks.Remove(k))
                + jobs.Keys.Where(k => k.Item1 == sourceId).ToList().Count(k => jobs.Remove(k));
            foreach (var key in frames.Keys.Where(k => k.Item1 == sourceId).ToList()) frames.Remove(key);
        }
        if (removed > 0) Interlocked.Increment(ref version);
    }

    /// <summary>Drops everything: a new song is open.</summary>
    public void Clear()
    {
        lock (gate)
        {
            peaks.Clear();
            jobs.Clear();
            frames.Clear();
        }
        Interlocked.Increment(ref version);
    }

    /// <summary>The bytes the peaks hold, how many sets there are, and how many are being worked out.</summary>
    public (long Bytes, int Entries, int Jobs) MemoryReport()
    {
        lock (gate)
        {
            long bytes = 0;
            foreach (var set in peaks.Values) bytes += 32 + (set.MinMax?.Length ?? 0) * (long)sizeof(float);
            return (bytes, peaks.Count, jobs.Count);
        }
    }

    private static (Guid, int) Key(WaveformSourceId id) => (id.Id, id.Slice);

    /// <summary>One (min, max) pair a column, both channels folded together, values -1 to 1.</summary>
    internal static float[] MinMax(short[] left, short[] right, long start, long frames)
    {
        long available = Math.Min(left.Length, right.Length);
        start = Math.Clamp(start, 0, available);
        long count = frames < 0 ? available - start : Math.Min(frames, available - start);
        if (count <= 0) return Array.Empty<float>();
        int columns = (int)Math.Clamp(count / 256, 16, 2048);
        columns = (int)Math.Min(columns, count);
        var minMax = new float[columns * 2];
        for (int c = 0; c < columns; c++)
        {
            long from = start + count * c / columns;
            long to = start + count * (c + 1) / columns;
            int lo = short.MaxValue, hi = short.MinValue;
            for (long i = from; i < to; i++)
            {
                int l = left[i], r = right[i];
                if (l < lo) lo = l;
                if (r < lo) lo = r;
                if (l > hi) hi = l;
                if (r > hi) hi = r;
            }
            if (hi < lo) lo = hi = 0;
            minMax[c * 2] = lo / 32768f;
            minMax[c * 2 + 1] = hi / 32768f;
        }
        return minMax;
    }
}
