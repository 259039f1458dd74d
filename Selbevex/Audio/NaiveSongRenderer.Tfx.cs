using Selbevex.Core;

namespace Selbevex.Audio;

public sealed partial class NaiveSongRenderer
{
    private readonly float[] tfxL = new float[Chunk], tfxR = new float[Chunk];

    /// <summary>A trigger-effect region as its channel plays it: its frames, where it acts, and the effect it runs.</summary>
    private sealed class TfxState
    {
        public required long Start, End;
        public required TfxPlacement Placement;
        public required ChannelModuleGraph Effect;
        public required TfxRegion Region;
        public required TfxSlot Slot;
        public bool Playing;
        /// <summary>An NRT region's sound, rendered when the channel first reaches it.</summary>
        public float[]? RenderedL, RenderedR;
    }

    /// <summary>A channel's graph at the song's tempo and signature.</summary>
    private ChannelModuleGraph NewGraph(Channel channel, int barFrames, int beatsPerBar)
    {
        var graph = new ChannelModuleGraph(channel, SampleRate, barFrames, Song.ModuleDefinitions, GraphServices) { BeatsPerBar = beatsPerBar };
        graph.Context.Bpm = Math.Max(1, Song.Bpm);
        return graph;
    }

    /// <summary>The channel's trigger-effect regions, lane by lane, each lane's in the order they stack (the first lowest).</summary>
    private List<TfxState> CompileTfx(Channel channel, int barFrames, int beatsPerBar)
    {
        long Frame(double beats) => (long)Math.Round(beats / beatsPerBar * barFrames);
        var regions = new List<TfxState>();
        foreach (var lane in channel.TfxLanes)
            foreach (var region in lane.Regions)
            {
                if (lane.Slots.Find(s => s.Id == region.SlotId) is not { } slot || region.LengthBeats <= 0) continue;
                var component = ModuleRegistry.NewComponent(slot.ModuleTypeId);
                foreach (var (key, value) in slot.Params) component.Params[key] = value;
                if (lane.Placement == TfxPlacement.NrtTfx && TfxSampleEffects.Rearranges(slot.ModuleTypeId))
                    (component.Params["sync"], component.Params["time"]) = (0, (Frame(region.EndBeats) - Frame(region.StartBeats)) / (float)SampleRate);
                var effect = new Channel { Chain = [new ChainDevice { Name = slot.PresetName, Kind = ChainDeviceKind.Effect, Components = [component] }] };
                regions.Add(new TfxState
                {
                    Start = Frame(region.StartBeats), End = Frame(region.EndBeats), Placement = lane.Placement,
                    Effect = NewGraph(effect, barFrames, beatsPerBar), Region = region, Slot = slot,
                });
            }
        return regions;
    }

    /// <summary>Frames from the cursor to the next edge of a trigger-effect region, at most <paramref name="m"/>.</summary>
    private static int UntilTfxEdge(ChannelState channel, long cursor, int m)
    {
        foreach (var tfx in channel.Tfx)
            foreach (var edge in (ReadOnlySpan<long>)[tfx.Start, tfx.End])
                if (edge > cursor && edge - cursor < m) m = (int)(edge - cursor);
        return m;
    }

    /// <summary>
    /// Runs the trigger effects playing at the cursor: before the chain (PreTFX, sample lane) on what goes into it,
    /// after it (PostTFX) on what comes out; an NRT region's rendered sound takes the place of the channel's.
    /// </summary>
    private void ApplyTfx(ChannelState channel, long cursor, int offset, int m, bool beforeChain, State st)
    {
        foreach (var tfx in channel.Tfx)
        {
            if (tfx.Placement is TfxPlacement.PreTfx or TfxPlacement.Sample != beforeChain) continue;
            if (cursor < tfx.Start || cursor >= tfx.End)
            {
                tfx.Playing = false;
                continue;
            }
            var (l, r) = beforeChain ? (channel.InL, channel.InR) : (channel.OutL, channel.OutR);
            if (!tfx.Playing) tfx.Effect.Reset();
            tfx.Playing = true;
            if (tfx.Placement == TfxPlacement.NrtTfx)
            {
                if (tfx.RenderedL is null) RenderAhead(channel, tfx, st);
                Array.Copy(tfx.RenderedL!, cursor - tfx.Start, l, offset, m);
                Array.Copy(tfx.RenderedR!, cursor - tfx.Start, r, offset, m);
                continue;
            }
            Array.Clear(tfxL, offset, m);
            Array.Clear(tfxR, offset, m);
            tfx.Effect.Process(l, r, tfxL, tfxR, offset, m, streamFrame + offset);
            Array.Copy(tfxL, offset, l, offset, m);
            Array.Copy(tfxR, offset, r, offset, m);
        }
    }

    /// <summary>
    /// Renders an NRT region: the channel's own sound over the stretch the effect reads (its reach, else the region),
    /// through the effect. An effect that rearranges time (the reverser) takes the whole region as its window, so
    /// what was at the region's end plays at its start.
    /// </summary>
    private void RenderAhead(ChannelState channel, TfxState tfx, State st)
    {
        var frames = (int)(tfx.End - tfx.Start);
        var (sourceBeats, _) = TfxSampleLane.SourceSpanBeats(tfx.Slot.Params, tfx.Slot.ModuleTypeId, tfx.Region, st.BeatsPerBar)
                               ?? (tfx.Region.StartBeats, tfx.Region.LengthBeats);
        var source = (long)Math.Round(sourceBeats / st.BeatsPerBar * st.BarFrames);
        var dry = new ChannelState
        {
            Channel = channel.Channel, Graph = NewGraph(channel.Channel, st.BarFrames, st.BeatsPerBar), Index = channel.Index,
            DeviceStamp = channel.DeviceStamp, Lanes = channel.Lanes,
        };
        // Before the song's start it reads silence; a note struck before the stretch and still held sounds in it.
        var silent = (int)Math.Clamp(-source, 0, frames);
        var from = source + silent;
        var held = new Dictionary<int, long>();
        foreach (var e in channel.Index.Notes.TakeWhile(e => e.Frame < from))
            if (e.On) held[e.Key] = e.Frame; else held.Remove(e.Key);
        Seek(dry, held.Count > 0 ? held.Values.Min() : from);
        var window = TfxSampleEffects.Rearranges(tfx.Slot.ModuleTypeId) ? frames : 0;
        float[] dryL = new float[window + frames], dryR = new float[window + frames], wetL = new float[window + frames], wetR = new float[window + frames];
        for (var at = dry.Cursor; at < source + frames;)
        {
            var n = (int)Math.Min(Chunk, (at < from ? from : source + frames) - at);
            Array.Clear(dry.InL, 0, n);
            Array.Clear(dry.InR, 0, n);
            RenderChannel(dry, n, st);
            // Looped back at the song's end: past it the stretch reads silence.
            if (dry.Cursor != at + n) break;
            if (at >= from)
            {
                Array.Copy(dry.OutL, 0, dryL, at - source, n);
                Array.Copy(dry.OutR, 0, dryR, at - source, n);
            }
            at += n;
        }
        tfx.Effect.Reset();
        tfx.Effect.Process(dryL, dryR, wetL, wetR, 0, window + frames, 0);
        tfx.RenderedL = wetL[window..];
        tfx.RenderedR = wetR[window..];
    }
}
