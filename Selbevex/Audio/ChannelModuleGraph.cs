using System.Diagnostics;
using Selbevex.Audio.Kernels;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>The song's own samples as a graph reads them: by wave-bank entry, or by slot in the bank.</summary>
public interface IWaveBankSampleSource
{
    bool TryGetEntry(Guid entryId, out short[] left, out short[] right, out int sampleRate);

    /// <summary>The bank's <paramref name="slot"/>-th sample, in the bank's order.</summary>
    bool TryGetSlot(int slot, out short[] left, out short[] right, out int sampleRate);
}

/// <summary>Content-pack items and carried files a graph's content components point at.</summary>
public interface IContentSource
{
    /// <summary>The item's bytes; null when it is not here.</summary>
    byte[]? Load(Guid? packId, Guid itemId);
}

/// <summary>What a channel graph gets from outside itself: samples, SoundFonts, content, and the tempo.</summary>
public sealed class GraphServices
{
    public IWaveBankSampleSource? WaveBank { get; init; }
    /// <summary>The song's SoundFonts; a module's own fonts are found in its definition.</summary>
    public SongSoundFontSource? SoundFonts { get; init; }
    public IContentSource? Content { get; init; }
    /// <summary>Frames in a bar at the song's tempo, for tempo-synced modules; 0 takes the graph's own bar.</summary>
    public int TempoBarFrames { get; init; }
}

/// <summary>
/// A channel's devices compiled into one graph: notes in, the chain's devices in wire order (or chain order), audio
/// out. The renderer drives one per channel; a preview builds one over a single pattern.
/// </summary>
public sealed class ChannelModuleGraph
{
    private readonly Channel channel;
    private readonly List<(ChainDevice Device, CompiledDevice Graph, List<int> From)> devices = [];
    private readonly List<int> sinks = [];
    private readonly List<string> warnings = [];
    private readonly KernelContext context;
    private readonly float[][] outL, outR, inL, inR;
    private readonly float[] blockL = new float[KernelContext.Block], blockR = new float[KernelContext.Block];
    private readonly float[] srcL = new float[KernelContext.Block], srcR = new float[KernelContext.Block];
    private readonly long[] deviceTicks;
    private readonly List<(int Frame, bool On, int Key, float Pitch, float Velocity)> scheduled = [];
    private readonly HashSet<int> held = [];

    public ChannelModuleGraph(Channel channel, int sampleRate, int barFrames, IReadOnlyList<ModuleDefinition>? definitions,
        GraphServices? services = null)
    {
        this.channel = channel;
        BarFrames = Math.Max(1, barFrames);
        var tempoBar = services?.TempoBarFrames > 0 ? services.TempoBarFrames : BarFrames;
        context = new KernelContext
        {
            Rate = sampleRate, BarFrames = BarFrames, Services = services, Definitions = definitions,
            Bpm = 4 * 60.0 * sampleRate / tempoBar, ChannelId = channel.Id,
        };
        var name = string.IsNullOrEmpty(channel.CustomName) ? channel.Name : channel.CustomName!;
        foreach (var device in channel.Chain)
            devices.Add((device, new CompiledDevice(device.Components, device.Wires, device.MaxVoices, context, warnings,
                string.IsNullOrEmpty(device.Name) ? name : device.Name, device), []));
        Route();
        outL = devices.Select(_ => new float[KernelContext.Block]).ToArray();
        outR = devices.Select(_ => new float[KernelContext.Block]).ToArray();
        inL = devices.Select(_ => new float[KernelContext.Block]).ToArray();
        inR = devices.Select(_ => new float[KernelContext.Block]).ToArray();
        deviceTicks = new long[devices.Count];
    }

    public int BarFrames { get; }

    /// <summary>Beats to a bar, for placing a pattern's notes; the song's signature.</summary>
    public int BeatsPerBar { get; init; } = 4;

    /// <summary>What the compile found that will not play as built.</summary>
    public IReadOnlyList<string> CompileWarnings => warnings;

    /// <summary>Whether any device still sounds: a note held or ringing out.</summary>
    public bool IsActive => held.Count > 0 || devices.Exists(d => d.Graph.IsActive) || scheduled.Count > 0;

    internal KernelContext Context => context;

    /// <summary>Frames the chain delays its input by: the slowest route through its devices.</summary>
    internal int Latency
    {
        get
        {
            var through = new int[devices.Count];
            for (var d = 0; d < devices.Count; d++)
                through[d] = (devices[d].Device.BypassReason is null ? devices[d].Graph.Latency : 0)
                    + devices[d].From.Where(f => f < d).Select(f => through[f]).DefaultIfEmpty(0).Max();
            return sinks.Select(s => through[s]).DefaultIfEmpty(0).Max();
        }
    }

    /// <summary>
    /// Schedules the notes <paramref name="pattern"/> plays in bar <paramref name="bar"/> through
    /// <paramref name="clip"/>, for the next <see cref="RenderSpan"/> calls over that bar.
    /// </summary>
    public void BeginBar(int bar, Pattern? pattern, LoopClip? clip)
    {
        scheduled.Clear();
        if (pattern is null || clip is null) return;
        var from = (long)bar * BarFrames;
        foreach (var e in NoteEvents.ForClip(clip, pattern, BarFrames, BeatsPerBar, from, from + BarFrames))
            scheduled.Add(((int)(e.Frame - from), e.On, e.Key, e.Pitch, e.Velocity));
        scheduled.Sort((a, b) => a.Frame != b.Frame ? a.Frame.CompareTo(b.Frame) : a.On.CompareTo(b.On));
    }

    /// <summary>Renders frames <paramref name="startFrame"/>.. of the current bar into 16-bit left and right.</summary>
    public void RenderSpan(int startFrame, int frames, short[] left, short[] right)
    {
        var l = new float[frames];
        var r = new float[frames];
        var done = 0;
        var index = 0;
        while (done < frames)
        {
            var at = startFrame + done;
            while (index < scheduled.Count && scheduled[index].Frame <= at)
            {
                var e = scheduled[index++];
                if (e.Frame < startFrame) continue;
                if (e.On) NoteOn(e.Key, e.Pitch, e.Velocity); else NoteOff(e.Key);
            }
            var until = index < scheduled.Count ? Math.Min(frames, scheduled[index].Frame - startFrame) : frames;
            var n = Math.Max(1, until - done);
            Process(null, null, l, r, done, n, 0);
            done += n;
        }
        for (var i = 0; i < frames; i++)
        {
            left[i] = (short)Math.Clamp(l[i] * 32768f, -32768f, 32767f);
            right[i] = (short)Math.Clamp(r[i] * 32768f, -32768f, 32767f);
        }
    }

    /// <summary>Starts a note now: <paramref name="key"/> names it for its <see cref="NoteOff"/>, velocity is 0..1.</summary>
    public void NoteOn(int key, float pitch, float velocity)
    {
        held.Add(key);
        context.LastNote = pitch;
        foreach (var d in devices)
            if (d.Device.BypassReason is null) d.Graph.NoteOn(key, pitch, velocity);
    }

    /// <summary>Releases the note started under <paramref name="key"/>; it rings out as its devices let it.</summary>
    public void NoteOff(int key)
    {
        held.Remove(key);
        foreach (var d in devices) d.Graph.NoteOff(key);
    }

    internal void AllNotesOff()
    {
        foreach (var key in held.ToList()) NoteOff(key);
    }

    /// <summary>Moves the held note <paramref name="key"/> to <paramref name="pitch"/> at once: the pitch wheel.</summary>
    public void Retune(int key, float pitch)
    {
        if (!held.Contains(key)) return;
        foreach (var d in devices) d.Graph.Retune(key, pitch);
    }

    internal void Reset()
    {
        held.Clear();
        foreach (var d in devices) d.Graph.Reset();
    }

    /// <summary>Time spent in each device since the last read, in stopwatch ticks, by device id.</summary>
    internal IEnumerable<(Guid Device, long Ticks)> TakeDeviceTicks()
    {
        for (var d = 0; d < devices.Count; d++)
        {
            yield return (devices[d].Device.Id, deviceTicks[d]);
            deviceTicks[d] = 0;
        }
    }

    internal Node? FindNode(Guid moduleId)
    {
        foreach (var d in devices)
            if (d.Graph.ByModule.TryGetValue(moduleId, out var node)) return node;
        return null;
    }

    internal IEnumerable<VoiceState> VoicesOf(Guid moduleId)
    {
        foreach (var d in devices)
            if (d.Graph.ByModule.ContainsKey(moduleId)) return d.Graph.Voices;
        return [];
    }

    /// <summary>A control component's value as the audio uses it now.</summary>
    internal bool TryGetControlValue(Guid controlId, out float value)
    {
        value = 0;
        if (FindNode(controlId) is not { Type.Role: ModuleRole.Control } node) return false;
        value = node.Ctl[0];
        return true;
    }

    /// <summary>The stage (1 attack … 4 release, 0 idle) and progress of an envelope on its newest sounding voice.</summary>
    internal bool TryGetEnvelopeStage(Guid moduleId, out int stageIndex, out float stageProgress01)
    {
        stageIndex = 0;
        stageProgress01 = 0;
        if (FindNode(moduleId) is not { Voices: { } kernels }) return false;
        var voice = VoicesOf(moduleId).Where(v => v.Active).MaxBy(v => v.Order);
        if (voice is null || kernels[voice.Index] is not AdsrKernel env) return true;
        stageIndex = env.Stage;
        stageProgress01 = Math.Clamp(env.Progress, 0, 1);
        return true;
    }

    /// <summary>
    /// Runs the chain over <paramref name="frames"/> frames: the source (clips, child channels) into the devices that
    /// take it, the output added into <paramref name="destL"/>/<paramref name="destR"/> from <paramref name="offset"/>.
    /// </summary>
    internal void Process(float[]? sourceL, float[]? sourceR, float[] destL, float[] destR, int offset, int frames, long streamFrame)
    {
        var measure = AudioCostProfiler.Enabled;
        for (var done = 0; done < frames;)
        {
            var n = Math.Min(KernelContext.Block, frames - done);
            if (sourceL is not null && sourceR is not null)
            {
                Array.Copy(sourceL, offset + done, srcL, 0, n);
                Array.Copy(sourceR, offset + done, srcR, 0, n);
            }
            else
            {
                Array.Clear(srcL, 0, n);
                Array.Clear(srcR, 0, n);
            }
            context.StreamFrame = streamFrame + done;
            if (devices.Count == 0)
            {
                for (var i = 0; i < n; i++) { destL[offset + done + i] += srcL[i]; destR[offset + done + i] += srcR[i]; }
            }
            else
            {
                for (var d = 0; d < devices.Count; d++)
                {
                    var started = measure ? Stopwatch.GetTimestamp() : 0;
                    RunDevice(d, n);
                    if (measure) deviceTicks[d] += Stopwatch.GetTimestamp() - started;
                }
                foreach (var s in sinks)
                    for (var i = 0; i < n; i++) { destL[offset + done + i] += outL[s][i]; destR[offset + done + i] += outR[s][i]; }
            }
            context.SongQuarters += n * context.QuartersPerFrame;
            done += n;
        }
    }

    private void RunDevice(int d, int n)
    {
        var (device, graph, from) = devices[d];
        if (from.Count == 0)
        {
            Array.Copy(srcL, inL[d], n);
            Array.Copy(srcR, inR[d], n);
        }
        else
        {
            Array.Clear(inL[d], 0, n);
            Array.Clear(inR[d], 0, n);
            foreach (var f in from)
                for (var i = 0; i < n; i++) { inL[d][i] += outL[f][i]; inR[d][i] += outR[f][i]; }
        }
        if (context.Taps) AudioTaps.Write(channel.Id, device.Id, TapAddresses.In, inL[d], inR[d], n, context.StreamFrame);
        if (device.BypassReason is not null)
        {
            Array.Copy(inL[d], outL[d], n);
            Array.Copy(inR[d], outR[d], n);
        }
        else
        {
            graph.Process(inL[d], inR[d], blockL, blockR, n);
            CompiledDevice.Mix(device, graph, inL[d], inR[d], blockL, blockR, outL[d], outR[d], n);
        }
        if (context.Taps) AudioTaps.Write(channel.Id, device.Id, TapAddresses.Out, outL[d], outR[d], n, context.StreamFrame);
    }

    /// <summary>
    /// Which device feeds which: the channel's device-to-device audio wires when it has any, else the chain in order.
    /// The devices nothing reads from are the channel's output.
    /// </summary>
    private void Route()
    {
        var index = devices.Select((d, i) => (d.Device.Id, i)).ToDictionary(p => p.Id, p => p.i);
        var wired = channel.Wires.Where(w => index.ContainsKey(w.FromModuleId ?? Guid.Empty) && index.ContainsKey(w.ToModuleId ?? Guid.Empty)
            && w.FromPortId == ChainMath.AudioOut && w.ToPortId == ChainMath.AudioIn).ToList();
        if (wired.Count == 0)
        {
            for (var d = 1; d < devices.Count; d++) devices[d].From.Add(d - 1);
            if (devices.Count > 0) sinks.Add(devices.Count - 1);
            return;
        }
        foreach (var wire in wired) devices[index[wire.ToModuleId!.Value]].From.Add(index[wire.FromModuleId!.Value]);
        // Run each device after the ones feeding it: a chain wired out of order still plays in signal order.
        var order = new List<int>();
        var placed = new HashSet<int>();
        void Place(int d, int depth)
        {
            if (placed.Contains(d) || depth > devices.Count) return;
            foreach (var f in devices[d].From) Place(f, depth + 1);
            if (placed.Add(d)) order.Add(d);
        }
        for (var d = 0; d < devices.Count; d++) Place(d, 0);
        var reordered = order.Select(i => devices[i]).ToList();
        var remap = order.Select((old, now) => (old, now)).ToDictionary(p => p.old, p => p.now);
        devices.Clear();
        foreach (var (device, graph, from) in reordered)
            devices.Add((device, graph, from.Select(f => remap[f]).ToList()));
        var read = new HashSet<int>(devices.SelectMany(d => d.From));
        for (var d = 0; d < devices.Count; d++)
            if (!read.Contains(d)) sinks.Add(d);
    }
}
