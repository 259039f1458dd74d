/*
 * Compiles the song into per-channel playing state and keeps the renderer's timing and level
 * readings. Compile builds one ChannelState per channel, links each channel to its folder and send
 * targets, turns off latency hiding for channels that others feed, orders channels so feeders run
 * first, and spreads solo to the channels a soloed one needs. PeakHold and CostMeter collect
 * readings that a reader takes or replaces per window. The look-ahead members read the compiled
 * state, and NoteMixAhead measures after each render how far rendering runs ahead of real time.
 */
using System.Diagnostics;
using Selbevex.Audio.Kernels;
using Selbevex.Core;

namespace Selbevex.Audio;

public sealed partial class NaiveSongRenderer
{
    /// <summary>
    /// Read through Interlocked.Read so the 64-bit count is read whole from another thread.
    /// </summary>
    private long midBarSwaps;
    private readonly CostMeter totalCost = new();

    /// <summary>Compiled graphs that took over in the middle of a bar (an edit while playing).</summary>
    public long MidBarSwaps => Interlocked.Read(ref midBarSwaps);

    /// <summary>A compiled song: its channels in processing order, with their graphs, clips and routes.</summary>
    private sealed class State
    {
        public int BarFrames;
        public int BeatsPerBar;
        public int LengthBars;
        /// <summary>
        /// Channels keeps song order; Order is the same channels as ProcessingOrder arranges them.
        /// </summary>
        public List<ChannelState> Channels = [];
        public List<ChannelState> Order = [];
        public ChannelState? Master;
        public readonly PeakHold OutputPeaks = new();
    }

    /// <summary>One channel as the renderer plays it.</summary>
    private sealed class ChannelState
    {
        public required Channel Channel;
        public required ChannelModuleGraph Graph;
        public required ChannelIndex Index;
        /// <summary>
        /// JSON of the chain, wires and tempo fields, so any change to these gives a different
        /// string.
        /// </summary>
        public required string DeviceStamp;
        /// <summary>
        /// Set only when the parent id resolves to another channel and this channel is not the
        /// master.
        /// </summary>
        public ChannelState? Parent;
        public bool IsMaster;
        public bool SoloAudible;
        public List<SendState> Sends = [];
        public List<AutomationLane> Lanes = [];
        public List<TfxState> Tfx = [];
        public long Cursor;
        public int NextNote;
        public bool PlayedCached;
        /// <summary>
        /// Latency holds the graph's look-ahead while compensated; Compile zeroes it for fed
        /// channels and keeps the value in UncompensatedLatency.
        /// </summary>
        public int Latency;
        public int UncompensatedLatency;
        public bool Compensated = true;
        public string Reason = "";
        /// <summary>
        /// Buffers of Chunk frames per side, allocated once per channel and reused.
        /// </summary>
        public readonly float[] InL = new float[Chunk], InR = new float[Chunk], OutL = new float[Chunk], OutR = new float[Chunk];
        public PeakHold Peaks = new();
        public readonly CostMeter Cost = new();
    }

    private sealed class SendState
    {
        public required Guid Id;
        public required ChannelSend Send;
        public required ChannelState Target;
        public bool PreFader => Send.PreFader;
        public float? Automated;

        /// <summary>
        /// Automation overrides the stored level, then the result is clamped: an automated 1.4
        /// gives 1.
        /// </summary>
        public float Level() => Math.Clamp(Automated ?? Send.Level, 0, 1);
    }

    /// <summary>The loudest sample since the last read, per side.</summary>
    private sealed class PeakHold
    {
        private float l, r;

        /// <summary>
        /// Compares raw values against a hold that starts at 0, so only larger values raise it.
        /// </summary>
        public void Note(float left, float right)
        {
            if (left > l) l = left;
            if (right > r) r = right;
        }

        /// <summary>
        /// Resets both sides to 0, so each reading covers only the time since the previous take.
        /// </summary>
        public (float L, float R) Take()
        {
            var peak = (l, r);
            l = r = 0;
            return peak;
        }
    }

    /// <summary>Time spent against real time, in windows of half a second.</summary>
    private sealed class CostMeter
    {
        private long ticks, frames;
        public float Percent;
        public bool HasReading;
        public readonly Dictionary<Guid, float> Devices = [];
        private readonly Dictionary<Guid, long> deviceTicks = [];

        /// <summary>
        /// Accumulates until 22050 frames, half a second at 44100 a second, then reports spent
        /// ticks against real-time ticks: 0.1 s spent over 22050 frames gives 20 percent, and each
        /// device's ticks are scaled the same way.
        /// </summary>
        public void Add(long spent, int n, ChannelModuleGraph? graph = null)
        {
            ticks += spent;
            frames += n;
            if (graph is not null)
                foreach (var (device, t) in graph.TakeDeviceTicks()) deviceTicks[device] = deviceTicks.GetValueOrDefault(device) + t;
            if (frames < 22050) return;
            var realTicks = frames / 44100.0 * Stopwatch.Frequency;
            Percent = (float)(ticks / realTicks * 100);
            foreach (var (device, t) in deviceTicks) Devices[device] = (float)(t / realTicks * 100);
            deviceTicks.Clear();
            ticks = frames = 0;
            HasReading = true;
        }

        /// <summary>
        /// Counts frames without spent time, so the next reading averages its time over them too.
        /// </summary>
        public void Add(int n) => frames += n;
    }

    private State Compile()
    {
        var song = Song;
        var barFrames = SongTiming.BarFrames(song, SampleRate);
        var st = new State { BarFrames = barFrames, BeatsPerBar = SongTiming.BeatsPerBar(song) };
        // Each clip's end tick rounded up to whole bars: a clip ending one and a half bars in
        // counts as 2; no clips gives 0.
        var clipEnd = song.Channels.SelectMany(c => c.Clips)
            .Select(c => (c.EffectiveStartTick + c.EffectiveLengthTicks + LoopClip.TicksPerBar - 1) / LoopClip.TicksPerBar)
            .DefaultIfEmpty(0).Max();
        st.LengthBars = Math.Max(song.LengthBars, clipEnd);
        foreach (var channel in song.Channels)
        {
            var graph = NewGraph(channel, barFrames, st.BeatsPerBar);
            st.Channels.Add(new ChannelState
            {
                Channel = channel,
                Graph = graph,
                Index = ChannelIndex.Build(song, channel, barFrames, LoopBars),
                DeviceStamp = System.Text.Json.JsonSerializer.Serialize(new { channel.Chain, channel.Wires, song.Bpm, song.BeatsPerBar, song.BeatUnit }),
                IsMaster = channel.IsMaster,
                Lanes = channel.AutomationLanes.ToList(),
                Tfx = CompileTfx(channel, barFrames, st.BeatsPerBar),
                Latency = graph.Latency,
            });
        }
        // ToDictionary throws if two channels share an id.
        var byId = st.Channels.ToDictionary(c => c.Channel.Id);
        st.Master = st.Channels.FirstOrDefault(c => c.IsMaster);
        foreach (var c in st.Channels)
        {
            // Sends to themselves or to the master are dropped, as are folder links to self or
            // from the master.
            if (c.Channel.ParentId is { } parent && byId.TryGetValue(parent, out var p) && p != c && !c.IsMaster) c.Parent = p;
            foreach (var send in c.Channel.Sends)
                if (byId.TryGetValue(send.TargetChannelId, out var target) && target != c && !target.IsMaster)
                    c.Sends.Add(new SendState { Id = send.Id, Send = send, Target = target });
        }
        // A channel fed by others cannot be fed ahead: their audio only arrives in step.
        foreach (var c in st.Channels)
        {
            // The master counts as fed, as does any channel that is some channel's folder or send
            // target.
            var fed = c.IsMaster || st.Channels.Any(o => o.Parent == c || o.Sends.Any(s => s.Target == c));
            if (c.Latency > 0 && fed)
            {
                c.Compensated = false;
                c.Reason = c.IsMaster ? "the master mixes every channel as it plays" : "it plays other channels' audio, which only arrives in step";
                c.Latency = 0;
                c.UncompensatedLatency = c.Graph.Latency;
            }
            else if (c.Latency > 0) c.Reason = "its clips are read ahead";
        }
        // Runs after latency is settled; order does not depend on latency.
        st.Order = ProcessingOrder(st);
        // Solo: a soloed channel is heard with the folders it sits in and what it sends to.
        foreach (var c in st.Channels.Where(c => c.Channel.IsSolo))
        {
            c.SoloAudible = true;
            // Walks up through every enclosing folder, so a soloed channel stays audible through
            // them.
            for (var p = c.Parent; p is not null; p = p.Parent) p.SoloAudible = true;
            foreach (var s in c.Sends) s.Target.SoloAudible = true;
            // Soloing a folder makes every channel inside it audible.
            foreach (var child in st.Channels.Where(o => IsInside(o, c))) child.SoloAudible = true;
        }
        if (st.Master is { } master) master.SoloAudible = true;
        // Runs after all solo spreading, so a return is heard when any channel made audible,
        // directly or through a folder, sends to it.
        foreach (var c in st.Channels.Where(c => c.Channel.IsReturn)) c.SoloAudible |= st.Channels.Any(o => o.SoloAudible && o.Sends.Any(s => s.Target == c));
        caches.NoteIndexed(this, st.Channels.SelectMany(c => c.Index.Audio));
        return st;
    }

    private static bool IsInside(ChannelState channel, ChannelState folder)
    {
        for (var p = channel.Parent; p is not null; p = p.Parent)
            if (p == folder) return true;
        return false;
    }

    /// <summary>Children before their folders, senders before their returns, the master last.</summary>
    private static List<ChannelState> ProcessingOrder(State st)
    {
        var order = new List<ChannelState>();
        var state = new Dictionary<ChannelState, int>();
        // Depth-first: 0 unvisited, 1 in progress, 2 done; feeders are visited first and so are
        // added earlier, and a feeder still in progress (a cycle) is skipped, which ends the loop.
        void Visit(ChannelState c)
        {
            if (state.GetValueOrDefault(c) != 0) return;
            state[c] = 1;
            // For the master every non-master channel counts as a feeder, so the master comes
            // after them.
            foreach (var feeder in st.Channels.Where(o => o != c && (o.Parent == c || o.Sends.Any(s => s.Target == c)
                         || (c.IsMaster && !o.IsMaster))))
                if (state.GetValueOrDefault(feeder) == 0) Visit(feeder);
            state[c] = 2;
            order.Add(c);
        }
        // Non-master channels go first; the master is visited only once they are all done.
        foreach (var c in st.Channels.Where(c => !c.IsMaster)) Visit(c);
        if (st.Master is { } master) Visit(master);
        return order;
    }

    // --------------------------------------------------------------- lookahead

    /// <summary>Bars the renderer reads clips ahead of the playhead, for channels that look ahead.</summary>
    public int LookaheadBarsAhead
    {
        get
        {
            var st = state;
            // Ceiling division: 1000 frames of look-ahead with 88200-frame bars gives 1 bar.
            var most = st.Channels.Select(c => c.Latency).DefaultIfEmpty(0).Max();
            return most <= 0 ? 0 : (most + st.BarFrames - 1) / st.BarFrames;
        }
    }

    /// <summary>The master channel's own look-ahead, which nothing can hide.</summary>
    public int MasterLookaheadFrames => state.Master is { } m ? m.Graph.Latency : 0;

    /// <summary>Every channel with look-ahead, and whether the renderer hides it.</summary>
    public IEnumerable<(Guid ChannelId, string Name, LookaheadReport Report)> LookaheadReports()
    {
        foreach (var c in state.Channels)
        {
            // Channels whose latency was moved out show the value the renderer could not hide.
            var frames = c.Compensated ? c.Latency : c.UncompensatedLatency;
            if (frames <= 0) continue;
            var name = string.IsNullOrEmpty(c.Channel.CustomName) ? c.Channel.Name : c.Channel.CustomName!;
            yield return (c.Channel.Id, name, new LookaheadReport(frames, c.Compensated, c.Reason));
        }
    }

    // --------------------------------------------------------------- mix-ahead

    private long playStartedTicks, playStartStream;
    private long lastRenderTicks, mixAheadMaxLead;
    private int mixAheadBursts, burstRun;

    /// <summary>Whether the renderer is ahead of real time now: what it has rendered since play less the time elapsed.</summary>
    public bool MixAheadActive => playing && MixAheadLead > 0;

    /// <summary>Frames rendered since play beyond the frames that have played in real time.</summary>
    public long MixAheadLead
    {
        get
        {
            // A zero start timestamp means no play start was recorded, so there is no lead.
            if (!playing || playStartedTicks == 0) return 0;
            // Wall time since play, converted to frames at the renderer's sample rate.
            var elapsed = (Stopwatch.GetTimestamp() - playStartedTicks) * (double)SampleRate / Stopwatch.Frequency;
            return Math.Max(0, streamFrame - playStartStream - (long)elapsed);
        }
    }

    public long MixAheadMaxLead => Interlocked.Read(ref mixAheadMaxLead);

    /// <summary>Runs of four or more renders back to back, each faster than the audio it made.</summary>
    public int MixAheadBursts => Volatile.Read(ref mixAheadBursts);

    private void NoteMixAhead(int frames)
    {
        var now = Stopwatch.GetTimestamp();
        // The first render has no previous one, so its gap is treated as endless and never counts
        // toward a burst.
        var gap = lastRenderTicks == 0 ? double.MaxValue : (now - lastRenderTicks) / (double)Stopwatch.Frequency;
        lastRenderTicks = now;
        // A render counts as fast when it arrives within half the audio's length: 1024 frames at
        // 48000 is 21.3 ms, so under 10.7 ms.
        if (gap < frames / (double)SampleRate * 0.5)
        {
            // Counted once, when a run reaches its fourth render; longer runs do not add more.
            if (++burstRun == 4) Interlocked.Increment(ref mixAheadBursts);
        }
        else burstRun = 0;
        var lead = MixAheadLead;
        // Keeps the largest lead seen since the field was last cleared.
        if (lead > Interlocked.Read(ref mixAheadMaxLead)) Interlocked.Exchange(ref mixAheadMaxLead, lead);
    }
}

/// <summary>A channel's look-ahead: how late its devices would make it, and whether the renderer hides that.</summary>
public sealed record LookaheadReport(int LatencyFrames, bool Compensated, string Reason)
{
    public string Describe(int sampleRate)
    {
        // Frames to milliseconds: 480 frames at 48000 gives 10 ms; the rate is floored at 1 to
        // avoid dividing by zero.
        var ms = LatencyFrames * 1000.0 / Math.Max(1, sampleRate);
        return Compensated
            ? $"{ms:0.#} ms look-ahead, hidden: {Reason}"
            : $"{ms:0.#} ms late: {Reason}";
    }
}
