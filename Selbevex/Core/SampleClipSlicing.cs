namespace Selbevex.Core;

/// <summary>Cutting a sample clip at the cues inside what it plays: one clip a piece, each playing its part.</summary>
public static class SampleClipSlicing
{
    /// <summary>
    /// One piece of the cut clip: its place among the pieces, the frames of the entry it starts and ends at, where
    /// it sits on the timeline, and the name of the cue it starts at (null for the first piece or an unnamed cue).
    /// </summary>
    public readonly record struct Piece(int Index, long StartFrame, long EndFrame, int StartTick, int LengthTicks,
        int ContentOffsetTicks, string? Name);

    /// <summary>The pieces the cues cut the clip into, in time order; one piece when no cue falls inside it.</summary>
    public static List<Piece> Pieces(LoopClip clip, long frames, IReadOnlyList<SampleCue>? cues = null)
    {
        var sample = clip.Sample;
        var start = ClipPlacementMath.EffectiveStartTick(clip);
        var length = ClipPlacementMath.EffectiveLengthTicks(clip);
        if (sample is null || frames <= 0) return [new Piece(0, 0, 0, start, length, clip.ContentOffsetTicks, null)];

        var ratio = ClipPlacementMath.TempoRatio(clip);
        var map = new ContentMap(sample, frames);
        var offset = Math.Max(0, clip.ContentOffsetTicks);
        var end = offset + length * ratio;

        // Every cue, in each pass of the region the clip plays, as a content tick strictly inside the clip.
        var cuts = new SortedDictionary<int, string?>();
        foreach (var cue in cues ?? sample.Cues ?? [])
            foreach (var content in map.ContentTicksOf(cue.Frame, offset, end))
            {
                var tick = start + (int)Math.Round((content - offset) / ratio);
                if (tick > start && tick < start + length) cuts.TryAdd(tick, cue.Name);
            }

        var pieces = new List<Piece>();
        var from = start;
        string? name = null;
        foreach (var (tick, cueName) in cuts.Append(new KeyValuePair<int, string?>(start + length, null)))
        {
            var contentFrom = offset + (from - start) * ratio;
            var contentTo = offset + (tick - start) * ratio;
            pieces.Add(new Piece(pieces.Count, map.FrameAt(contentFrom), map.EndFrameAt(contentTo), from, tick - from,
                (int)Math.Round(contentFrom), name));
            from = tick;
            name = cueName;
        }
        return pieces;
    }

    /// <summary>
    /// The clip replaced by one clip a piece, as one undoable edit; null when no cue falls inside what it plays.
    /// </summary>
    public static CompositeEdit? Edit(Channel channel, LoopClip clip, long frames)
    {
        var pieces = Pieces(clip, frames);
        if (pieces.Count < 2) return null;
        var edits = new List<IEdit> { new DeleteClipEdit(clip.Id, channel.Id) };
        foreach (var piece in pieces)
        {
            var copy = LoopClipCopy.CloneWithNewId(clip);
            copy.StartTick = piece.StartTick;
            copy.Bar = piece.StartTick / LoopClip.TicksPerBar;
            copy.LengthTicks = piece.LengthTicks;
            copy.LengthBars = Math.Max(1, (int)Math.Ceiling(piece.LengthTicks / (double)LoopClip.TicksPerBar));
            copy.ContentOffsetTicks = piece.ContentOffsetTicks;
            if (copy.Sample is { } s)
            {
                s.FadeInTicks = piece.Index == 0 ? s.FadeInTicks : 0;
                s.FadeOutTicks = piece.Index == pieces.Count - 1 ? s.FadeOutTicks : 0;
            }
            edits.Add(new AddClipEdit(channel.Id, copy));
        }
        return new CompositeEdit($"slice into {pieces.Count} clips at the cues", edits);
    }

    /// <summary>A sample clip's content ticks (intro, then the region looping) against the entry's frames.</summary>
    private readonly struct ContentMap
    {
        private readonly long introStart, regionStart, regionFrames, introFrames;
        private readonly double introTicks, regionTicks;

        public ContentMap(SampleClipSource sample, long frames)
        {
            regionStart = SampleClipMath.ResolvedRegionStart(sample, frames);
            regionFrames = Math.Max(1, SampleClipMath.RegionFrames(sample, frames));
            regionTicks = SampleClipMath.RegionTicks(sample);
            var hasIntro = SampleClipMath.HasIntro(sample, frames);
            introStart = hasIntro ? SampleClipMath.ResolvedIntroStart(sample, frames) : regionStart;
            introFrames = regionStart - introStart;
            introTicks = hasIntro ? regionTicks * introFrames / regionFrames : 0;
        }

        public long FrameAt(double content)
        {
            if (content < introTicks) return introStart + (long)Math.Round(content / introTicks * introFrames);
            var pass = (content - introTicks) % regionTicks;
            return regionStart + (long)Math.Round(pass / regionTicks * regionFrames);
        }

        public long EndFrameAt(double content)
        {
            var frame = FrameAt(content);
            return content > introTicks && frame == regionStart ? regionStart + regionFrames : frame;
        }

        public IEnumerable<double> ContentTicksOf(long frame, double from, double to)
        {
            if (introTicks > 0 && frame >= introStart && frame < regionStart)
            {
                var t = (frame - introStart) / (double)introFrames * introTicks;
                if (t > from && t < to) yield return t;
                yield break;
            }
            if (frame < regionStart || frame >= regionStart + regionFrames) yield break;
            var first = introTicks + (frame - regionStart) / (double)regionFrames * regionTicks;
            var skip = Math.Max(0, Math.Floor((from - first) / regionTicks));
            for (var t = first + skip * regionTicks; t < to; t += regionTicks)
                if (t > from) yield return t;
        }
    }
}

/// <summary>Sending a sample clip's pieces to drum pads: which pad each piece plays on, and what the kit came to.</summary>
public static class SampleCuePads
{
    /// <summary>The pad (0-based) a piece plays on, and the pad's name; a piece given none is left over.</summary>
    public readonly record struct PadAssignment(int Pad, string? Name);

    /// <summary>
    /// What building the kit made: how many pads and hits, how many pieces and clips were left without a pad,
    /// the kit's channel, the clip of its pattern, and a line saying so.
    /// </summary>
    public sealed record Result(int Pads, int Hits, int LeftoverSlices, int LeftoverClips, Guid KitChannelId,
        Guid PatternClipId, string Summary);
}
