using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;

namespace Selbevex.Audio;

/// <summary>What a held piece of audio is, for the compression counters.</summary>
public enum PcmReadKind
{
    /// <summary>A wave-bank sample.</summary>
    Bank = 0,
    /// <summary>A sample clip fitted to the song (a lap).</summary>
    Lap = 1,
    /// <summary>A pack loop.</summary>
    Loop = 2,
    /// <summary>A pattern rendered for its face.</summary>
    Pattern = 3,
}

/// <summary>
/// Whether the renderer keeps its audio losslessly compressed in memory, and what that costs and saves. Compressed
/// audio is held as deflated blocks and decoded a block at a time into <see cref="DecodedBlockCache"/>;
/// <see cref="PcmPrefetcher"/> decodes ahead of the playhead so the audio thread rarely has to.
/// </summary>
public static class AudioMemoryCompression
{
    /// <summary>The player's preference; audio made from now on follows it.</summary>
    public static bool PreferenceEnabled { get; set; } = true;

    public static CompressionStats Stats { get; } = new();
}

/// <summary>The compression counters since the program started.</summary>
public sealed class CompressionStats
{
    /// <summary>
    /// These are fields so Interlocked can take them by ref; all clips share them without a lock.
    /// </summary>
    internal long hits, misses, coldMisses, maxInlineDecodeUs, prefetched, blocksDecoded, offlineDecodes, budgetLimitedPasses;
    /// <summary>
    /// Indexed by the PcmReadKind value, 0 to 3.
    /// </summary>
    internal readonly long[] hitsByKind = new long[4], warmMissesByKind = new long[4];

    /// <summary>Block reads the cache answered.</summary>
    public long Hits => Interlocked.Read(ref hits);
    /// <summary>Block reads that had to decode inline.</summary>
    public long Misses => Interlocked.Read(ref misses);
    /// <summary>Misses on blocks never decoded before.</summary>
    public long ColdMisses => Interlocked.Read(ref coldMisses);
    /// <summary>The slowest inline decode, in microseconds.</summary>
    public long MaxInlineDecodeUs => Interlocked.Read(ref maxInlineDecodeUs);
    public long Prefetched => Interlocked.Read(ref prefetched);
    public long BlocksDecoded => Interlocked.Read(ref blocksDecoded);
    /// <summary>Decodes made for readers that wait (bounces and previews) rather than play.</summary>
    public long OfflineDecodes => Interlocked.Read(ref offlineDecodes);
    /// <summary>Prefetch passes cut short because the decoded cache was full.</summary>
    public long BudgetLimitedPasses => Interlocked.Read(ref budgetLimitedPasses);
    public IReadOnlyList<long> HitsByKind => hitsByKind;
    public IReadOnlyList<long> WarmMissesByKind => warmMissesByKind;
}

/// <summary>Decoded blocks of compressed audio, least recently used first out, within a byte budget.</summary>
public static class DecodedBlockCache
{
    /// <summary>
    /// map finds a block's node, and order keeps the most recently used block at the front so
    /// eviction takes from the back. Both change together under gate.
    /// </summary>
    private static readonly Dictionary<(PcmClip Clip, int Block), LinkedListNode<(PcmClip Clip, int Block, short[] Data)>> map = [];
    private static readonly LinkedList<(PcmClip Clip, int Block, short[] Data)> order = new();
    private static readonly object gate = new();
    private static long allocated;

    public static long BudgetBytes { get; set; } = 48L * 1024 * 1024;

    public static long AllocatedBytes
    {
        get { lock (gate) return allocated; }
    }

    /// <summary>Blocks held.</summary>
    public static int Occupied
    {
        get { lock (gate) return map.Count; }
    }

    internal static bool TryGet(PcmClip clip, int block, out short[] data)
    {
        lock (gate)
        {
            if (map.TryGetValue((clip, block), out var node))
            {
                // Moving the hit to the front marks it as most recently used.
                order.Remove(node);
                order.AddFirst(node);
                data = node.Value.Data;
                return true;
            }
        }
        data = [];
        return false;
    }

    internal static bool Contains(PcmClip clip, int block)
    {
        lock (gate) return map.ContainsKey((clip, block));
    }

    /// <summary>Keeps a block; false when it would not fit without evicting blocks in use this instant.</summary>
    internal static void Put(PcmClip clip, int block, short[] data)
    {
        lock (gate)
        {
            // A block already held is kept as it is, and the new copy is dropped.
            if (map.ContainsKey((clip, block))) return;
            var node = order.AddFirst((clip, block, data));
            map[(clip, block)] = node;
            // Two bytes per 16-bit sample.
            allocated += data.Length * 2L;
            // Eviction never removes the block just added, so a single block larger than the
            // budget is still kept and the total can exceed BudgetBytes.
            while (allocated > BudgetBytes && order.Last is { } last && last != node)
            {
                order.RemoveLast();
                map.Remove((last.Value.Clip, last.Value.Block));
                allocated -= last.Value.Data.Length * 2L;
            }
        }
    }

    internal static bool Full
    {
        // Full means 90% of the budget; with the default 48 MiB that is about 43.2 MiB.
        get { lock (gate) return allocated >= BudgetBytes * 9 / 10; }
    }

    /// <summary>Drops a clip's blocks when the clip is gone.</summary>
    internal static void Forget(PcmClip clip)
    {
        lock (gate)
        {
            for (var node = order.First; node is not null;)
            {
                // The next node is read before removal, because a removed node's Next is null.
                var next = node.Next;
                if (node.Value.Clip == clip)
                {
                    order.Remove(node);
                    map.Remove((clip, node.Value.Block));
                    allocated -= node.Value.Data.Length * 2L;
                }
                node = next;
            }
        }
    }
}

/// <summary>Decodes compressed blocks ahead of the readers that play them, on its own thread.</summary>
public static class PcmPrefetcher
{
    private static readonly Dictionary<PcmClip, (int Block, long At)> wanted = [];
    private static readonly object gate = new();
    private static readonly AutoResetEvent wake = new(false);
    private static Thread? thread;
    private static long passes, maxPassUs;
    private static int lastWanted;

    /// <summary>Clips read in the last second.</summary>
    public static int LiveReaders
    {
        get
        {
            var now = Environment.TickCount64;
            lock (gate) return wanted.Values.Count(w => now - w.At < 1000);
        }
    }

    public static long Passes => Interlocked.Read(ref passes);

    public static long MaxPassUs => Interlocked.Read(ref maxPassUs);

    /// <summary>Blocks the last pass was asked for.</summary>
    public static int LastWanted => Volatile.Read(ref lastWanted);

    /// <summary>Notes that a reader is playing <paramref name="clip"/> at <paramref name="block"/>; the next blocks get decoded.</summary>
    internal static void Want(PcmClip clip, int block)
    {
        lock (gate)
        {
            // Repeating the same block only refreshes its time and does not wake the thread; a new
            // block does.
            if (wanted.TryGetValue(clip, out var w) && w.Block == block) { wanted[clip] = (block, Environment.TickCount64); return; }
            wanted[clip] = (block, Environment.TickCount64);
            // The thread is started once, on the first want, under the lock.
            thread ??= StartThread();
        }
        wake.Set();
    }

    internal static void Forget(PcmClip clip)
    {
        lock (gate) wanted.Remove(clip);
    }

    private static Thread StartThread()
    {
        var t = new Thread(Run) { IsBackground = true, Name = "PcmPrefetch", Priority = ThreadPriority.AboveNormal };
        t.Start();
        return t;
    }

    private static void Run()
    {
        while (true)
        {
            // Wakes at least every 100 ms even with no new want.
            wake.WaitOne(100);
            var started = Stopwatch.GetTimestamp();
            List<(PcmClip Clip, int Block)> todo;
            var now = Environment.TickCount64;
            lock (gate)
            {
                // Clips not read for 5 seconds are dropped. LiveReaders uses a tighter 1 second.
                foreach (var stale in wanted.Where(w => now - w.Value.At > 5000).Select(w => w.Key).ToList()) wanted.Remove(stale);
                // A copy is taken so decoding runs outside the lock and Want never waits on it.
                todo = wanted.Select(w => (w.Key, w.Value.Block)).ToList();
            }
            var asked = 0;
            long passBytes = 0;
            foreach (var (clip, block) in todo)
            {
                // Decodes the two blocks after each reader's current one, stopping at the clip's
                // end.
                for (var b = block + 1; b <= block + 2 && b < clip.BlockCount; b++)
                {
                    asked++;
                    if (DecodedBlockCache.Contains(clip, b)) continue;
                    // The pass stops only when the cache is near full and this pass has itself
                    // added about that much. A cache filled by other blocks alone does not halt
                    // it.
                    if (DecodedBlockCache.Full && passBytes >= DecodedBlockCache.BudgetBytes * 9 / 10)
                    {
                        Interlocked.Increment(ref AudioMemoryCompression.Stats.budgetLimitedPasses);
                        // Leaves both loops at once; the pass statistics below still run.
                        goto done;
                    }
                    var decoded = clip.Decode(b);
                    DecodedBlockCache.Put(clip, b, decoded);
                    passBytes += decoded.Length * 2L;
                    Interlocked.Increment(ref AudioMemoryCompression.Stats.prefetched);
                }
            }
        done:
            Volatile.Write(ref lastWanted, asked);
            Interlocked.Increment(ref passes);
            var us = (Stopwatch.GetTimestamp() - started) * 1_000_000 / Stopwatch.Frequency;
            if (us > Interlocked.Read(ref maxPassUs)) Interlocked.Exchange(ref maxPassUs, us);
        }
    }
}

/// <summary>Audio held as plain arrays: the bytes no compression covers.</summary>
public static class MaterializedPcm
{
    private static long bytes;

    public static long Bytes => Interlocked.Read(ref bytes);

    internal static void Add(long delta) => Interlocked.Add(ref bytes, delta);
}

/// <summary>
/// A piece of 16-bit stereo audio the renderer holds: plain arrays, or deflated blocks of delta-coded frames that
/// decode on read. Reads are the same either way.
/// </summary>
public sealed class PcmClip
{
    private const int BlockFrames = 8192;
    private readonly short[]? plainL, plainR;
    private readonly byte[][]? blocks;
    private readonly HashSet<int> everDecoded = [];

    private PcmClip(int frames, int sampleRate, PcmReadKind kind, short[]? l, short[]? r, byte[][]? compressed)
    {
        Frames = frames;
        SampleRate = sampleRate;
        Kind = kind;
        plainL = l;
        plainR = r;
        blocks = compressed;
        // Only plain clips count toward the uncompressed total, and the finalizer takes the same
        // amount back.
        if (l is not null) MaterializedPcm.Add(frames * 4L);
    }

    ~PcmClip()
    {
        if (plainL is not null) MaterializedPcm.Add(-Frames * 4L);
    }

    public int Frames { get; }
    public int SampleRate { get; }
    public PcmReadKind Kind { get; }
    public bool Compressed => blocks is not null;
    internal int BlockCount => blocks?.Length ?? 0;

    /// <summary>The bytes it takes now.</summary>
    public long HeldBytes => blocks is null ? Frames * 4L : blocks.Sum(b => (long)b.Length);

    /// <summary>The bytes it takes as plain frames.</summary>
    public long RawBytes => Frames * 4L;

    /// <summary>Holds the audio, compressed when the preference says so.</summary>
    public static PcmClip From(short[] left, short[] right, int sampleRate, PcmReadKind kind)
    {
        var frames = Math.Min(left.Length, right.Length);
        // A clip shorter than one block, or one made while the preference is off, stays plain.
        if (!AudioMemoryCompression.PreferenceEnabled || frames < BlockFrames)
            return new PcmClip(frames, sampleRate, kind, left, right, null);
        // Rounds up so a final partial block is kept: 20000 frames make 3 blocks, the last holding
        // 3616 frames.
        var count = (frames + BlockFrames - 1) / BlockFrames;
        var compressed = new byte[count][];
        for (var b = 0; b < count; b++) compressed[b] = Encode(left, right, b * BlockFrames, Math.Min(BlockFrames, frames - b * BlockFrames));
        return new PcmClip(frames, sampleRate, kind, null, null, compressed);
    }

    public static PcmClip From(float[] left, float[] right, int sampleRate, PcmReadKind kind) =>
        From(ToShorts(left), ToShorts(right), sampleRate, kind);

    private static short[] ToShorts(float[] x)
    {
        var s = new short[x.Length];
        // Scaled by 32767 and clamped, so 1.0 stores 32767 and anything beyond full scale
        // saturates.
        for (var i = 0; i < x.Length; i++) s[i] = (short)Math.Clamp(MathF.Round(x[i] * 32767f), -32768f, 32767f);
        return s;
    }

    /// <summary>
    /// Copies <paramref name="count"/> frames from <paramref name="frame"/> as floats into the destinations from
    /// <paramref name="offset"/>; frames outside the clip read as silence. <paramref name="waits"/> marks a reader
    /// that is not playing in real time.
    /// </summary>
    public void Read(long frame, int count, float[] left, float[] right, int offset, bool waits = false)
    {
        // Reading divides by 32768, so a stored 32767 reads back just under 1.0.
        const float scale = 1 / 32768f;
        for (var i = 0; i < count;)
        {
            var at = frame + i;
            // Frames before 0 or past the end read as silence, one at a time.
            if (at < 0 || at >= Frames)
            {
                left[offset + i] = right[offset + i] = 0;
                i++;
                continue;
            }
            if (plainL is not null)
            {
                var n = (int)Math.Min(count - i, Frames - at);
                for (var k = 0; k < n; k++)
                {
                    left[offset + i + k] = plainL[at + k] * scale;
                    right[offset + i + k] = plainR![at + k] * scale;
                }
                i += n;
                continue;
            }
            // Compressed reads go a block at a time, and each step's take is cut at the block's
            // end.
            var block = (int)(at / BlockFrames);
            var data = Block(block, waits);
            var within = (int)(at - (long)block * BlockFrames);
            var take = Math.Min(count - i, data.Length / 2 - within);
            for (var k = 0; k < take; k++)
            {
                left[offset + i + k] = data[(within + k) * 2] * scale;
                right[offset + i + k] = data[(within + k) * 2 + 1] * scale;
            }
            // At least one frame is counted per step so the loop always moves on.
            i += Math.Max(1, take);
        }
    }

    /// <summary>The whole clip as plain arrays (for analysis and editing, not for playing).</summary>
    public (short[] Left, short[] Right) ToArrays()
    {
        // A plain clip returns its own arrays, so changes to them change the clip.
        if (plainL is not null) return (plainL, plainR!);
        var l = new short[Frames];
        var r = new short[Frames];
        for (var b = 0; b < blocks!.Length; b++)
        {
            var data = Decode(b);
            for (var k = 0; k < data.Length / 2; k++)
            {
                l[b * BlockFrames + k] = data[k * 2];
                r[b * BlockFrames + k] = data[k * 2 + 1];
            }
        }
        return (l, r);
    }

    private short[] Block(int block, bool waits)
    {
        var stats = AudioMemoryCompression.Stats;
        // The prefetcher is told before the cache check so it follows the reader on hits too.
        PcmPrefetcher.Want(this, block);
        if (DecodedBlockCache.TryGet(this, block, out var data))
        {
            Interlocked.Increment(ref stats.hits);
            Interlocked.Increment(ref stats.hitsByKind[(int)Kind]);
            return data;
        }
        var started = Stopwatch.GetTimestamp();
        data = Decode(block);
        DecodedBlockCache.Put(this, block, data);
        // Readers that wait count as offline decodes, not misses; only real-time reads feed the
        // miss and timing figures.
        if (waits)
        {
            Interlocked.Increment(ref stats.offlineDecodes);
            return data;
        }
        Interlocked.Increment(ref stats.misses);
        bool cold;
        lock (everDecoded) cold = everDecoded.Count == 0 || !everDecoded.Contains(block);
        if (cold) Interlocked.Increment(ref stats.coldMisses);
        else Interlocked.Increment(ref stats.warmMissesByKind[(int)Kind]);
        var us = (Stopwatch.GetTimestamp() - started) * 1_000_000 / Stopwatch.Frequency;
        if (us > stats.MaxInlineDecodeUs) Interlocked.Exchange(ref stats.maxInlineDecodeUs, us);
        return data;
    }

    /// <summary>A block's frames, interleaved left and right.</summary>
    internal short[] Decode(int block)
    {
        var source = blocks![block];
        // Layout is a 4-byte little-endian frame count, then the deflated deltas: all the left
        // ones first, then all the right.
        var frames = BinaryPrimitives.ReadInt32LittleEndian(source);
        var raw = new byte[frames * 4];
        using (var inflate = new DeflateStream(new MemoryStream(source, 4, source.Length - 4), CompressionMode.Decompress))
            inflate.ReadExactly(raw);
        var data = new short[frames * 2];
        short l = 0, r = 0;
        for (var k = 0; k < frames; k++)
        {
            // Deltas add in 16-bit arithmetic and wrap, mirroring the encoder, so every value
            // comes back exactly. For example, 32767 followed by -32768 is stored as delta 1, and
            // 32767 + 1 wraps back to -32768.
            l += BinaryPrimitives.ReadInt16LittleEndian(raw.AsSpan(k * 2));
            r += BinaryPrimitives.ReadInt16LittleEndian(raw.AsSpan(frames * 2 + k * 2));
            data[k * 2] = l;
            data[k * 2 + 1] = r;
        }
        Interlocked.Increment(ref AudioMemoryCompression.Stats.blocksDecoded);
        lock (everDecoded) everDecoded.Add(block);
        return data;
    }

    /// <summary>A block as its frame count, then the left deltas and the right deltas, deflated.</summary>
    private static byte[] Encode(short[] left, short[] right, int from, int frames)
    {
        var raw = new byte[frames * 4];
        short pl = 0, pr = 0;
        for (var k = 0; k < frames; k++)
        {
            // Each delta is the difference from the previous frame, starting from 0, cast back to
            // 16 bits.
            BinaryPrimitives.WriteInt16LittleEndian(raw.AsSpan(k * 2), (short)(left[from + k] - pl));
            BinaryPrimitives.WriteInt16LittleEndian(raw.AsSpan(frames * 2 + k * 2), (short)(right[from + k] - pr));
            pl = left[from + k];
            pr = right[from + k];
        }
        using var output = new MemoryStream();
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, frames);
        output.Write(header);
        // leaveOpen keeps the stream usable after the deflater closes. The deflater must be
        // disposed before ToArray so its last bytes are flushed.
        using (var deflate = new DeflateStream(output, CompressionLevel.Fastest, leaveOpen: true)) deflate.Write(raw);
        return output.ToArray();
    }
}
