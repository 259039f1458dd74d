using System.Diagnostics;
using Selbevex.Audio.Kernels;
using Selbevex.Core;
using Selbevex.Legacy.Expression;

namespace Selbevex.Audio;

/// <summary>
/// Turns a song into stereo audio, block by block, as the transport plays it. Each channel is a compiled
/// <see cref="ChannelModuleGraph"/> fed its clips' notes and its sample and loop clips' audio (fitted to the song
/// in the background, see <see cref="SampleClipCache"/>); channel outputs go through volume, pan, mute and solo to
/// their folder, their sends' return channels and the master. A channel whose devices look ahead is fed that far
/// early, so it lines up with the rest.
/// </summary>
public sealed partial class NaiveSongRenderer
{
    private const int Chunk = 512;
    private readonly object renderLock = new();
    private readonly SharedCaches caches;
    private State state;
    private State? pending;
    private long position;
    private long streamFrame;
    private volatile bool playing;
    private TransportLoop loop = TransportLoop.Song;
    private int loopStartBar, loopEndBar;
    private long renderStartedAt;
    private float[] masterInput = new float[4096];
    private int masterInputAt;
    private readonly float[] mixL = new float[Chunk], mixR = new float[Chunk];

    public NaiveSongRenderer(Song song, int sampleRate = 44100) : this(song, sampleRate, new SharedCaches()) { }

    private NaiveSongRenderer(Song song, int sampleRate, SharedCaches caches)
    {
        Song = song;
        SampleRate = sampleRate;
        this.caches = caches;
        caches.Attach(this);
        GraphServices = new GraphServices
        {
            WaveBank = new BankSource(this), SoundFonts = new SongSoundFontSource(song), Content = ContentModules.ForSong(song),
            TempoBarFrames = SongTiming.BarFrames(song, sampleRate),
        };
        state = Compile();
        lock (Live) Live.Add(new WeakReference<NaiveSongRenderer>(this));
    }

    private static readonly List<WeakReference<NaiveSongRenderer>> Live = [];

    /// <summary>The renderer playing a song that holds the channel: the one the listener hears first.</summary>
    internal static NaiveSongRenderer? ForChannel(Channel channel)
    {
        lock (Live)
        {
            Live.RemoveAll(w => !w.TryGetTarget(out _));
            var all = Live.Select(w => w.TryGetTarget(out var r) ? r : null).OfType<NaiveSongRenderer>()
                .Where(r => r.Song.Channels.Contains(channel)).ToList();
            return all.FirstOrDefault(r => r.FeedsTaps) ?? all.FirstOrDefault();
        }
    }

    /// <summary>A second renderer of the same song sharing this one's decoded samples, laps and loops.</summary>
    public static NaiveSongRenderer SharingCachesWith(NaiveSongRenderer other, Song song, int sampleRate) =>
        new(song, sampleRate, other.caches);

    public Song Song { get; }
    public int SampleRate { get; }

    /// <summary>Frames in one bar at the song's tempo.</summary>
    public int BarFrames => state.BarFrames;

    public int BeatsPerBar => SongTiming.BeatsPerBar(Song);

    /// <summary>The song's length in whole bars: its stated length, or to the end of its last clip.</summary>
    public int LengthBars => state.LengthBars;

    /// <summary>The bars playback covers before it loops or stops.</summary>
    public int PlayExtentBars => loop is TransportLoop.Selection or TransportLoop.Range or TransportLoop.Bars && loopEndBar > loopStartBar
        ? loopEndBar : SongEndBars;

    /// <summary>Where the whole song ends for playing: the bars the sequencer edits, when it says, else the song's length.</summary>
    public int PlayToBars { get; set; }

    private int SongEndBars => PlayToBars > 0 ? PlayToBars : state.LengthBars;

    /// <summary>What services the channel graphs use: the song's samples, SoundFonts and content.</summary>
    public GraphServices GraphServices { get; }

    /// <summary>Whether this renderer writes <see cref="AudioTaps"/>; only the one the listener hears does.</summary>
    public bool FeedsTaps { get; set; }

    public bool Playing => playing;

    public TransportLoop Loop
    {
        get => loop;
        set => loop = value;
    }

    public void SetLoopRange(int startBar, int endBar)
    {
        loopStartBar = Math.Max(0, Math.Min(startBar, endBar));
        loopEndBar = Math.Max(startBar, endBar);
    }

    /// <summary>Whether a render has been inside the graphs for over half a second.</summary>
    public bool IsRenderStuck
    {
        get
        {
            var started = Interlocked.Read(ref renderStartedAt);
            return started != 0 && (Stopwatch.GetTimestamp() - started) > Stopwatch.Frequency / 2;
        }
    }

    /// <summary>Starts playing from <paramref name="fromBar"/>: every channel is reset and seeks there.</summary>
    public void Play(double fromBar)
    {
        lock (renderLock)
        {
            TakePending();
            position = Math.Max(0, (long)Math.Round(fromBar * state.BarFrames));
            var (start, end) = LoopFrames();
            if (end > start && position >= end) position = start;
            foreach (var channel in state.Channels)
            {
                channel.Graph.Reset();
                Seek(channel, Wrap(position + channel.Latency));
            }
            playing = true;
            playStartedTicks = Stopwatch.GetTimestamp();
            playStartStream = streamFrame;
        }
    }

    /// <summary>Stops; notes release and the next <see cref="Play"/> starts clean.</summary>
    public void Stop()
    {
        lock (renderLock)
        {
            playing = false;
            foreach (var channel in state.Channels) channel.Graph.AllNotesOff();
        }
    }

    /// <summary>
    /// Recompiles the song's channels and clips after an edit. The new graphs take over at the next block; a channel
    /// whose devices did not change keeps its running graph so its tails carry on.
    /// </summary>
    public void Reindex()
    {
        var next = Compile();
        lock (renderLock) pending = next;
    }

    /// <summary>Renders the next <paramref name="frames"/> frames, interleaved stereo, recording where each came from.</summary>
    public void Render(float[] dest, int frames, RenderSpans? spans = null)
    {
        lock (renderLock) RenderLocked(dest, frames, spans);
    }

    /// <summary>As <see cref="Render"/>, unless another render holds the renderer past <paramref name="timeoutMs"/>.</summary>
    public bool TryRender(float[] dest, int frames, RenderSpans? spans, int timeoutMs)
    {
        if (!Monitor.TryEnter(renderLock, Math.Max(0, timeoutMs))) return false;
        try { RenderLocked(dest, frames, spans); }
        finally { Monitor.Exit(renderLock); }
        return true;
    }

    private void RenderLocked(float[] dest, int frames, RenderSpans? spans)
    {
        Interlocked.Exchange(ref renderStartedAt, Stopwatch.GetTimestamp());
        using var probe = AudioProbe.Scope("Audio.SongRender");
        try
        {
            TakePending();
            NoteMixAhead(frames);
            Array.Clear(dest, 0, frames * 2);
            if (spans is not null)
            {
                spans.Clear();
                spans.StreamStart = streamFrame;
            }
            var done = 0;
            while (done < frames && playing)
            {
                var (loopStart, loopEnd) = LoopFrames();
                var end = loopEnd > loopStart ? loopEnd : (long)SongEndBars * state.BarFrames;
                if (position >= end)
                {
                    if (loopEnd > loopStart)
                    {
                        position = loopStart;
                        continue;
                    }
                    playing = false;
                    foreach (var channel in state.Channels) channel.Graph.AllNotesOff();
                    break;
                }
                var n = (int)Math.Min(Math.Min(Chunk, frames - done), end - position);
                RenderChunk(dest, done, n);
                spans?.Add(position, n, state.BarFrames);
                position += n;
                done += n;
                streamFrame += n;
            }
            streamFrame += frames - done;
        }
        finally
        {
            Interlocked.Exchange(ref renderStartedAt, 0);
        }
    }

    /// <summary>
    /// After playback stopped at the end: renders what the graphs still ring out (no new notes or clips), handing
    /// each block to <paramref name="sink"/>, until a second of silence or <paramref name="maxFrames"/>.
    /// </summary>
    internal void RingOut(float[] buffer, int block, int maxFrames, Action<float[], int> sink, CancellationToken cancel)
    {
        var quiet = 0;
        for (var done = 0; done < maxFrames && quiet < SampleRate; done += block)
        {
            cancel.ThrowIfCancellationRequested();
            lock (renderLock)
            {
                ringingOut = true;
                try
                {
                    Array.Clear(buffer, 0, block * 2);
                    for (var at = 0; at < block; at += Chunk) RenderChunk(buffer, at, Math.Min(Chunk, block - at));
                }
                finally { ringingOut = false; }
            }
            sink(buffer, block);
            var loud = false;
            for (var i = 0; i < block * 2 && !loud; i++) loud = Math.Abs(buffer[i]) > 1e-4f;
            var active = state.Channels.Any(c => c.Graph.IsActive);
            quiet = loud || active ? 0 : quiet + block;
        }
    }

    private bool ringingOut;

    /// <summary>The loop as song frames; start equals end when nothing loops.</summary>
    private (long Start, long End) LoopFrames()
    {
        var bar = (long)state.BarFrames;
        return loop switch
        {
            TransportLoop.Song => (0, Math.Max(1, SongEndBars) * bar),
            TransportLoop.Selection or TransportLoop.Range or TransportLoop.Bars when loopEndBar > loopStartBar => (loopStartBar * bar, loopEndBar * bar),
            TransportLoop.Bars => (0, Math.Max(1, SongEndBars) * bar),
            _ => (0, 0),
        };
    }

    /// <summary>A song frame brought inside the loop, for a channel that runs ahead of the playhead.</summary>
    private long Wrap(long frame)
    {
        var (start, end) = LoopFrames();
        if (end <= start || frame < end) return frame;
        return start + (frame - start) % (end - start);
    }

    private void Seek(ChannelState channel, long frame)
    {
        channel.Cursor = frame;
        channel.NextNote = channel.Index.FirstNoteAt(frame);
    }

    private void TakePending()
    {
        if (pending is not { } next) return;
        pending = null;
        var old = state;
        foreach (var channel in next.Channels)
        {
            // A channel that keeps its devices keeps its running graph, and with it what still rings.
            if (old.Channels.FirstOrDefault(c => c.Channel.Id == channel.Channel.Id && c.DeviceStamp == channel.DeviceStamp) is { } kept)
                channel.Graph = kept.Graph;
            else kept = null;
            channel.Peaks = kept?.Peaks ?? channel.Peaks;
            if (playing)
            {
                if (kept is null) channel.Graph.Reset();
                else channel.Graph.AllNotesOff();
                Seek(channel, Wrap(position + channel.Latency));
            }
        }
        state = next;
        if (playing && position % Math.Max(1, next.BarFrames) != 0) Interlocked.Increment(ref midBarSwaps);
    }

    private void RenderChunk(float[] dest, int offset, int n)
    {
        var st = state;
        var taps = FeedsTaps && AudioTaps.AnyWanted();
        var measure = AudioCostProfiler.Enabled;
        foreach (var channel in st.Channels)
        {
            Array.Clear(channel.InL, 0, n);
            Array.Clear(channel.InR, 0, n);
        }
        Array.Clear(mixL, 0, n);
        Array.Clear(mixR, 0, n);
        var anySolo = st.Channels.Any(c => c.Channel.IsSolo);
        foreach (var channel in st.Order)
        {
            var started = measure ? Stopwatch.GetTimestamp() : 0;
            channel.Graph.Context.Taps = taps;
            RenderChannel(channel, n, st);
            var audible = !channel.Channel.IsMuted && (!anySolo || channel.SoloAudible);
            var volume = FaderLaw.ToGain(channel.Channel.MixerVolume);
            var pan = Math.Clamp(channel.Channel.Pan, -1, 1);
            float gl = volume * Math.Min(1, 1 - pan), gr = volume * Math.Min(1, 1 + pan);
            float peakL = 0, peakR = 0;
            for (var i = 0; i < n; i++)
            {
                var l = channel.OutL[i];
                var r = channel.OutR[i];
                foreach (var send in channel.Sends)
                    if (send.PreFader && audible) { send.Target.InL[i] += l * send.Level(); send.Target.InR[i] += r * send.Level(); }
                l *= gl;
                r *= gr;
                if (!audible) l = r = 0;
                foreach (var send in channel.Sends)
                    if (!send.PreFader) { send.Target.InL[i] += l * send.Level(); send.Target.InR[i] += r * send.Level(); }
                channel.OutL[i] = l;
                channel.OutR[i] = r;
                peakL = Math.Max(peakL, MathF.Abs(l));
                peakR = Math.Max(peakR, MathF.Abs(r));
                if (channel.Parent is { } parent) { parent.InL[i] += l; parent.InR[i] += r; }
                else if (channel.IsMaster) { mixL[i] += l; mixR[i] += r; }
                else if (st.Master is { } master) { master.InL[i] += l; master.InR[i] += r; }
                else { mixL[i] += l; mixR[i] += r; }
            }
            channel.Peaks.Note(peakL, peakR);
            if (measure) channel.Cost.Add(Stopwatch.GetTimestamp() - started, n, channel.Graph);
        }
        if (st.Master is { } m) KeepMasterInput(m.InL, m.InR, n);
        else KeepMasterInput(mixL, mixR, n);
        float outL = 0, outR = 0;
        for (var i = 0; i < n; i++)
        {
            dest[(offset + i) * 2] = mixL[i];
            dest[(offset + i) * 2 + 1] = mixR[i];
            outL = Math.Max(outL, MathF.Abs(mixL[i]));
            outR = Math.Max(outR, MathF.Abs(mixR[i]));
        }
        st.OutputPeaks.Note(outL, outR);
        if (measure) totalCost.Add(n);
    }

    /// <summary>
    /// One channel over the chunk, at its own cursor (ahead of the playhead by its lookahead): its clips' audio and
    /// the audio sent or routed to it go in, its notes start and end at their frames, the output lands in OutL/OutR.
    /// </summary>
    private void RenderChannel(ChannelState channel, int n, State st)
    {
        Array.Clear(channel.OutL, 0, n);
        Array.Clear(channel.OutR, 0, n);
        var context = channel.Graph.Context;
        var done = 0;
        while (done < n)
        {
            var (loopStart, loopEnd) = LoopFrames();
            if (loopEnd > loopStart && channel.Cursor >= loopEnd)
            {
                channel.Graph.AllNotesOff();
                Seek(channel, loopStart);
            }
            var cursor = channel.Cursor;
            while (!ringingOut && channel.NextNote < channel.Index.Notes.Count && channel.Index.Notes[channel.NextNote].Frame <= cursor)
            {
                var e = channel.Index.Notes[channel.NextNote++];
                if (e.On) channel.Graph.NoteOn(e.Key, e.Pitch, e.Velocity); else channel.Graph.NoteOff(e.Key);
            }
            var m = n - done;
            if (loopEnd > loopStart) m = (int)Math.Min(m, loopEnd - cursor);
            if (!ringingOut && channel.NextNote < channel.Index.Notes.Count)
                m = (int)Math.Min(m, channel.Index.Notes[channel.NextNote].Frame - cursor);
            m = Math.Max(1, UntilTfxEdge(channel, cursor, m));
            if (!ringingOut) AddClipAudio(channel, cursor, done, m, st);
            Automate(channel, cursor, st);
            ApplyTfx(channel, cursor, done, m, true, st);
            context.SongQuarters = cursor / (double)st.BarFrames * SongTiming.QuarterNotesPerBar(Song);
            channel.Graph.Process(channel.InL, channel.InR, channel.OutL, channel.OutR, done, m, streamFrame + done);
            ApplyTfx(channel, cursor, done, m, false, st);
            channel.Cursor += m;
            done += m;
        }
    }

    /// <summary>
    /// Sets this block's automated values: every lane of the channel read at the cursor; inside a trick region its shape
    /// swings the lane's value (the parameter's own when the lane has no points) by its depth of the parameter's range.
    /// </summary>
    private void Automate(ChannelState channel, long cursor, State st)
    {
        // Set afresh each block, so a lane that went away (or a mode that stopped reading) lets its parameter go.
        var overrides = channel.Graph.Context.Overrides;
        overrides.Clear();
        if (channel.Channel.AutomationMode == AutomationMode.None || channel.Lanes.Count == 0) return;
        var beats = cursor / (double)st.BarFrames * st.BeatsPerBar;
        foreach (var lane in channel.Lanes)
        {
            var trick = TrickLaneMath.IndexAt(lane.TrickRegions, beats);
            var port = trick >= 0 ? LanePort(channel.Channel, lane) : null;
            if (lane.Points.Count == 0 && port is null) continue;
            var value = lane.Points.Count > 0 ? AutomationCurve.ValueAt(lane.Points, beats) : port!.Value.Resting;
            if (port is ({ } desc, _))
                value = Math.Clamp(value + TrickPhase.Sample(lane.TrickRegions[trick], beats) * (desc.Max - desc.Min) / 2, desc.Min, desc.Max);
            if (lane.ParamId == "send.level" && channel.Sends.FirstOrDefault(s => s.Id == lane.ModuleInstanceId) is { } send)
                send.Automated = value;
            else if (lane.ModuleInstanceId is { } module)
                overrides[(module, lane.ParamId)] = value;
        }
    }

    /// <summary>The parameter a lane drives, with its resting value: a send's level, a device's mix or a component's port.</summary>
    private (PortDescriptor Desc, float Resting)? LanePort(Channel channel, AutomationLane lane)
    {
        if (lane.ParamId == ModuleRegistry.SendLevelPort.Id)
            return channel.Sends.Find(s => s.Id == lane.ModuleInstanceId) is { } send ? (ModuleRegistry.SendLevelPort, send.Level) : null;
        if (DeviceMixLane.IsMixLane(lane))
            return channel.Chain.Find(d => d.Id == lane.ModuleInstanceId) is { } device ? (ModuleRegistry.DeviceMixPort, device.Mix) : null;
        var component = channel.Chain.SelectMany(d => d.Components).FirstOrDefault(c => c.Id == lane.ModuleInstanceId);
        if (ModuleRegistry.Find(component, Song.ModuleDefinitions)?.FindPort(lane.ParamId) is not { } port) return null;
        return (port, component!.Params.TryGetValue(lane.ParamId, out var stored) ? stored : port.Default);
    }

    private void KeepMasterInput(float[] l, float[] r, int n)
    {
        lock (masterInput)
        {
            for (var i = 0; i < n; i++)
            {
                masterInput[masterInputAt] = (l[i] + r[i]) * 0.5f;
                masterInputAt = (masterInputAt + 1) % masterInput.Length;
            }
        }
    }

    /// <summary>
    /// Copies the newest master input samples (the mix entering the master channel, mono) into
    /// <paramref name="dest"/>; false when nothing has played yet.
    /// </summary>
    public bool ReadMasterInput(float[] dest)
    {
        if (streamFrame == 0) return false;
        lock (masterInput)
        {
            var count = Math.Min(dest.Length, masterInput.Length);
            var start = (masterInputAt - count + masterInput.Length) % masterInput.Length;
            for (var i = 0; i < count; i++) dest[i] = masterInput[(start + i) % masterInput.Length];
            return true;
        }
    }

    /// <summary>Meter pairs: one per channel other than the master, in song order, then the output's.</summary>
    public int PeakChannelCount => state.Channels.Count(c => !c.IsMaster) + 1;

    /// <summary>
    /// Copies each meter pair's peak (left, right) since the last read into <paramref name="dest"/>; returns the
    /// values written.
    /// </summary>
    public int ReadChannelPeaks(float[] dest)
    {
        var st = state;
        var written = 0;
        foreach (var channel in st.Channels.Where(c => !c.IsMaster).OrderBy(c => st.Channels.IndexOf(c)))
        {
            if (written + 1 >= dest.Length) return written;
            (dest[written], dest[written + 1]) = channel.Peaks.Take();
            written += 2;
        }
        if (written + 1 < dest.Length)
        {
            var master = st.Master;
            (dest[written], dest[written + 1]) = master is not null ? master.Peaks.Take() : st.OutputPeaks.Take();
            written += 2;
        }
        return written;
    }

    // --------------------------------------------------------------- live readings for the UI

    private ChannelState? ChannelOf(Guid channelId) => state.Channels.FirstOrDefault(c => c.Channel.Id == channelId);

    /// <summary>A control component's value as the audio uses it now.</summary>
    public bool TryGetLiveControlValue(Guid channelId, Guid controlId, out float value)
    {
        value = 0;
        return ChannelOf(channelId) is { } channel && channel.Graph.TryGetControlValue(controlId, out value);
    }

    /// <summary>An output port's value now (a control's, an envelope's, an LFO's), or an input's as the audio reads it.</summary>
    public bool TryGetLivePortValue(Guid channelId, Guid moduleInstanceId, string portId, out float value)
    {
        value = 0;
        if (ChannelOf(channelId)?.Graph.FindNode(moduleInstanceId) is not { } node) return false;
        var port = node.Type.Descriptor.FindPort(portId);
        if (port?.Direction == PortDirection.Output && port.Rate != PortRate.Audio)
        {
            value = node.ControlOut(portId)[0];
            return true;
        }
        value = node.Param(portId);
        return true;
    }

    /// <summary>A parameter's value as the audio plays it now, automation and wires included; a control's as it stores it.</summary>
    public bool TryGetLiveParamValue(Guid channelId, Guid moduleInstanceId, string paramId, out float value)
    {
        value = 0;
        if (ChannelOf(channelId)?.Graph.FindNode(moduleInstanceId) is not { } node) return false;
        value = node.Param(paramId);
        return true;
    }

    /// <summary>Where an LFO is in its cycle, 0..1.</summary>
    public bool TryGetLfoPosition(Guid channelId, Guid moduleInstanceId, out float position)
    {
        position = 0;
        if (ChannelOf(channelId)?.Graph.FindNode(moduleInstanceId)?.Global is not LfoKernel lfo) return false;
        position = (float)(lfo.Phase - Math.Floor(lfo.Phase));
        return true;
    }

    /// <summary>The stage (1 attack … 4 release, 0 idle) and progress of an envelope on its newest sounding voice.</summary>
    public bool TryGetLiveEnvelopeStage(Guid channelId, Guid moduleInstanceId, out int stageIndex, out float stageProgress01)
    {
        stageIndex = 0;
        stageProgress01 = 0;
        return ChannelOf(channelId) is { } channel && channel.Graph.TryGetEnvelopeStage(moduleInstanceId, out stageIndex, out stageProgress01);
    }

    /// <summary>A meter's reading (see <see cref="ModuleDescriptor.Meters"/>) as the audio measured it last.</summary>
    public bool TryGetLiveMeter(Guid channelId, Guid moduleInstanceId, string meterId, out float value)
    {
        value = 0;
        var meters = ChannelOf(channelId)?.Graph.FindNode(moduleInstanceId)?.Global?.Meters;
        return meters is not null && meters.TryGetValue(meterId, out value);
    }

    /// <summary>A channel's share of one processor's real time, in percent, over the last half second measured.</summary>
    public bool TryGetChannelCostPercent(Guid channelId, out float percentOfCpu)
    {
        percentOfCpu = 0;
        if (!AudioCostProfiler.Enabled || ChannelOf(channelId) is not { } channel || !channel.Cost.HasReading) return false;
        percentOfCpu = channel.Cost.Percent;
        return true;
    }

    /// <summary>One device's share of real time, and of its channel's cost.</summary>
    public bool TryGetModuleCostPercent(Guid channelId, Guid chainDeviceId, out float percentOfCpu, out float percentOfChannel)
    {
        percentOfCpu = percentOfChannel = 0;
        if (!AudioCostProfiler.Enabled || ChannelOf(channelId) is not { } channel || !channel.Cost.Devices.TryGetValue(chainDeviceId, out var device))
            return false;
        percentOfCpu = device;
        percentOfChannel = channel.Cost.Percent > 0 ? Math.Clamp(device / channel.Cost.Percent * 100, 0, 100) : 0;
        return true;
    }
}
