using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using Selbevex.Core;

namespace Selbevex.Audio;

public sealed partial class NaiveSongRenderer
{
    /// <summary>
    /// A pattern as its channel plays it, alone from its start for its length (its body); false while it is still
    /// being rendered (the render starts on the first ask).
    /// </summary>
    public bool TryGetPatternBodyPcm(Guid patternId, out short[] left, out short[] right) =>
        caches.Patterns.TryGet(patternId, body: true, out left, out right);

    /// <summary>What rings on after the pattern's body ends (release and effect tails), until it falls silent.</summary>
    public bool TryGetPatternTailPcm(Guid patternId, out short[] left, out short[] right) =>
        caches.Patterns.TryGet(patternId, body: false, out left, out right);

    /// <summary>Patterns the song's clips play whose rendering is not ready.</summary>
    public int NeededPatternPcmCount
    {
        get
        {
            var used = Song.Channels.SelectMany(c => c.Clips).Where(c => c.Sample is null && c.PatternId is not null)
                .Select(c => c.PatternId!.Value).Distinct();
            return used.Count(id => !caches.Patterns.IsReady(id));
        }
    }

    /// <summary>Pattern renders running in the background, each with its own compiled channel graph.</summary>
    public int BackgroundCompilesInFlight => caches.Patterns.InFlight;
}

/// <summary>Patterns rendered through their channels, body and tail, kept while the pattern and its channel are unchanged.</summary>
internal sealed class PatternRenders
{
    private const int MaxTailSeconds = 8;
    private readonly object gate = new();
    private readonly Dictionary<Guid, (string Stamp, PcmClip Body, PcmClip Tail)> done = [];
    private readonly Dictionary<Guid, string> running = [];
    private int inFlight;
    private NaiveSongRenderer? renderer;

    public int InFlight => Volatile.Read(ref inFlight);

    public void Attach(NaiveSongRenderer owner) => renderer ??= owner;

    public bool IsReady(Guid patternId)
    {
        lock (gate) return done.ContainsKey(patternId) && Stamp(patternId) is { } stamp && done[patternId].Stamp == stamp;
    }

    public (List<PcmClip> Bodies, List<PcmClip> Tails) Held()
    {
        lock (gate) return (done.Values.Select(v => v.Body).ToList(), done.Values.Select(v => v.Tail).ToList());
    }

    public bool TryGet(Guid patternId, bool body, out short[] left, out short[] right)
    {
        left = right = [];
        var stamp = Stamp(patternId);
        if (stamp is null) return false;
        lock (gate)
        {
            if (done.TryGetValue(patternId, out var ready) && ready.Stamp == stamp)
            {
                (left, right) = (body ? ready.Body : ready.Tail).ToArrays();
                return true;
            }
            if (running.TryGetValue(patternId, out var inWork) && inWork == stamp) return false;
            running[patternId] = stamp;
        }
        Interlocked.Increment(ref inFlight);
        _ = Task.Run(() =>
        {
            try { Render(patternId, stamp); }
            catch (Exception ex) { Console.WriteLine("[audio] a pattern could not be rendered: " + ex.Message); }
            finally
            {
                Interlocked.Decrement(ref inFlight);
                lock (gate) if (running.TryGetValue(patternId, out var s) && s == stamp) running.Remove(patternId);
            }
        });
        return false;
    }

    /// <summary>What the render depends on: the pattern, its channel's devices and the tempo.</summary>
    private string? Stamp(Guid patternId)
    {
        if (renderer is not { Song: var song } || song.Patterns.Find(p => p.Id == patternId) is not { } pattern || ChannelFor(song, patternId) is not { } channel)
            return null;
        return JsonSerializer.Serialize(new { pattern.Notes, pattern.LengthBars, channel.Chain, channel.Wires, song.Bpm, song.BeatsPerBar, song.BeatUnit });
    }

    private static Channel? ChannelFor(Song song, Guid patternId) =>
        song.Channels.FirstOrDefault(c => c.Clips.Any(clip => clip.PatternId == patternId && clip.Sample is null));

    private void Render(Guid patternId, string stamp)
    {
        var owner = renderer!;
        var song = owner.Song;
        var pattern = song.Patterns.Find(p => p.Id == patternId);
        var channel = ChannelFor(song, patternId);
        if (pattern is null || channel is null) return;
        var (l, r, bodyFrames, tailL, tailR) = RenderThrough(owner, pattern, channel);
        var body = PcmClip.From(l[..bodyFrames], r[..bodyFrames], owner.SampleRate, PcmReadKind.Pattern);
        var tail = PcmClip.From(tailL, tailR, owner.SampleRate, PcmReadKind.Pattern);
        lock (gate) done[patternId] = (stamp, body, tail);
    }

    /// <summary>
    /// A pattern played alone through a channel from its start: the whole bars rendered, the body's length in frames,
    /// and the tail that rings after the body until it falls silent.
    /// </summary>
    internal static (short[] L, short[] R, int BodyFrames, short[] TailL, short[] TailR) RenderThrough(NaiveSongRenderer owner, Pattern pattern, Channel channel)
    {
        var song = owner.Song;
        var rate = owner.SampleRate;
        var barFrames = SongTiming.BarFrames(song, rate);
        var graph = new ChannelModuleGraph(channel, rate, barFrames, song.ModuleDefinitions, owner.GraphServices)
        {
            BeatsPerBar = SongTiming.BeatsPerBar(song),
        };
        graph.Context.Bpm = Math.Max(1, song.Bpm);
        var clip = new LoopClip { Bar = 0, LengthTicks = Math.Max(1, pattern.LengthTicks), PatternId = pattern.Id };
        var bodyFrames = (int)Math.Max(1, Math.Round(pattern.LengthBars * barFrames));
        var bars = (bodyFrames + barFrames - 1) / barFrames;
        var l = new short[bars * barFrames];
        var r = new short[bars * barFrames];
        var barL = new short[barFrames];
        var barR = new short[barFrames];
        for (var bar = 0; bar < bars; bar++)
        {
            graph.BeginBar(bar, pattern, clip);
            graph.RenderSpan(0, barFrames, barL, barR);
            Array.Copy(barL, 0, l, bar * barFrames, barFrames);
            Array.Copy(barR, 0, r, bar * barFrames, barFrames);
        }
        // The body ends at the pattern's length; what the last bar rendered past it is the tail's start.
        var tailL = new List<short>(l.AsSpan(bodyFrames).ToArray());
        var tailR = new List<short>(r.AsSpan(bodyFrames).ToArray());
        graph.BeginBar(bars, null, null);
        const int block = 2048;
        var blockL = new short[block];
        var blockR = new short[block];
        while (tailL.Count < MaxTailSeconds * rate && (graph.IsActive || !Quiet(tailL, tailR)))
        {
            graph.RenderSpan(0, block, blockL, blockR);
            tailL.AddRange(blockL);
            tailR.AddRange(blockR);
            if (!graph.IsActive && Quiet(blockL, blockR)) break;
        }
        return (l, r, bodyFrames, tailL.ToArray(), tailR.ToArray());
    }

    private static bool Quiet(IReadOnlyList<short> l, IReadOnlyList<short> r)
    {
        var from = Math.Max(0, l.Count - 2048);
        for (var i = from; i < l.Count; i++)
            if (Math.Abs((int)l[i]) > 3 || Math.Abs((int)r[i]) > 3) return false;
        return true;
    }
}

/// <summary>
/// The wave bank's compressed form (<see cref="WaveBankEntry.PcmWv"/>): "SWV1", the frame count, then the left and
/// right samples delta-coded and deflated — lossless, and about half the size of the plain form.
/// </summary>
public static class WaveBankCodec
{
    public static byte[] Encode(short[] left, short[] right)
    {
        var frames = Math.Min(left.Length, right.Length);
        var raw = new byte[frames * 4];
        short pl = 0, pr = 0;
        for (var i = 0; i < frames; i++)
        {
            BinaryPrimitives.WriteInt16LittleEndian(raw.AsSpan(i * 2), (short)(left[i] - pl));
            BinaryPrimitives.WriteInt16LittleEndian(raw.AsSpan(frames * 2 + i * 2), (short)(right[i] - pr));
            pl = left[i];
            pr = right[i];
        }
        using var output = new MemoryStream();
        output.Write("SWV1"u8);
        Span<byte> count = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(count, frames);
        output.Write(count);
        using (var deflate = new DeflateStream(output, CompressionLevel.SmallestSize, leaveOpen: true)) deflate.Write(raw);
        return output.ToArray();
    }

    /// <summary>The frames a compressed sample holds; throws <see cref="InvalidDataException"/> for other bytes.</summary>
    public static (short[] Left, short[] Right) Decode(byte[] bytes)
    {
        if (bytes.Length < 8 || bytes[0] != 'S' || bytes[1] != 'W' || bytes[2] != 'V' || bytes[3] != '1')
            throw new InvalidDataException("not a compressed wave-bank sample");
        var frames = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4));
        if (frames < 0 || frames > 1 << 28) throw new InvalidDataException("a compressed sample of impossible length");
        var raw = new byte[frames * 4];
        try
        {
            using var inflate = new DeflateStream(new MemoryStream(bytes, 8, bytes.Length - 8), CompressionMode.Decompress);
            inflate.ReadExactly(raw);
        }
        catch (EndOfStreamException ex) { throw new InvalidDataException("a compressed sample cut short", ex); }
        var l = new short[frames];
        var r = new short[frames];
        short pl = 0, pr = 0;
        for (var i = 0; i < frames; i++)
        {
            pl += BinaryPrimitives.ReadInt16LittleEndian(raw.AsSpan(i * 2));
            pr += BinaryPrimitives.ReadInt16LittleEndian(raw.AsSpan(frames * 2 + i * 2));
            l[i] = pl;
            r[i] = pr;
        }
        return (l, r);
    }
}
