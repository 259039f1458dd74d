namespace Selbevex.Core;

/// <summary>
/// Clip edits that move time along: rippling every clip of a run of channels from a tick onwards, cutting a clip in
/// two, trimming its end, and laying a clip down between two ticks in the clip's own fine-or-coarse form (a start on
/// a bar line and a whole number of bars are kept as bars, -1 in the tick fields).
/// </summary>
public static class RippleEdits
{
    /// <summary>The value a clip's tick field stores: -1 (the bar value) when it and its reference both sit on bar lines, else the ticks.</summary>
    public static int FineOrCoarse(int tickValue, int referenceTick)
        => tickValue % LoopClip.TicksPerBar == 0 && referenceTick % LoopClip.TicksPerBar == 0 ? -1 : tickValue;

    /// <summary>Lays a clip between two ticks: its bar footprint, and its start and length ticks where they are not whole bars.</summary>
    public static void PlaceAt(LoopClip clip, int startTick, int endTick)
    {
        startTick = Math.Max(0, startTick);
        int length = Math.Max(1, endTick - startTick);
        (clip.Bar, clip.LengthBars) = TimeSelectionMath.WholeBarFootprint(startTick, startTick + length);
        clip.StartTick = FineOrCoarse(startTick, startTick);
        clip.LengthTicks = FineOrCoarse(length, startTick);
    }

    /// <summary>The edit that moves a clip's end to <paramref name="newEndTick"/>, its start staying at <paramref name="clipStart"/>.</summary>
    public static IEdit TrimEnd(Channel channel, LoopClip clip, int clipStart, int newEndTick)
    {
        int length = Math.Max(1, newEndTick - clipStart);
        var (_, lengthBars) = TimeSelectionMath.WholeBarFootprint(clipStart, clipStart + length);
        return new ResizeClipEdit(clip.Id, channel.Id, clip.LengthBars, lengthBars, clip.LengthTicks, FineOrCoarse(length, clipStart));
    }

    /// <summary>
    /// Adds the edits that cut a clip (from <paramref name="startTick"/> to <paramref name="endTick"/>) at
    /// <paramref name="cutTick"/> and let it play on from <paramref name="resumeTick"/>: the clip keeps its part before
    /// the cut, and a copy plays the rest of its content from the resume tick to its end.
    /// </summary>
    public static void AddSplit(List<IEdit> edits, Channel channel, LoopClip clip, int startTick, int endTick, int cutTick, int resumeTick)
    {
        if (cutTick > startTick) edits.Add(TrimEnd(channel, clip, startTick, cutTick));
        else edits.Add(new DeleteClipEdit(clip.Id, channel.Id));
        if (resumeTick < endTick) edits.Add(new AddClipEdit(channel.Id, RestFrom(clip, startTick, endTick, resumeTick, resumeTick)));
    }

    /// <summary>
    /// Adds the edits that ripple rows <paramref name="firstRow"/> to <paramref name="lastRow"/> by
    /// <paramref name="deltaTicks"/> from <paramref name="fromTick"/> on: clips starting there or later move, and a
    /// clip across the tick is cut there, its rest moving with them.
    /// </summary>
    public static void Add(List<IEdit> edits, Song song, int firstRow, int lastRow, int fromTick, int deltaTicks)
    {
        if (deltaTicks == 0) return;
        for (int row = Math.Max(0, firstRow); row <= Math.Min(lastRow, song.Channels.Count - 1); row++)
        {
            var channel = song.Channels[row];
            foreach (var clip in channel.Clips.ToList())
            {
                int start = ClipPlacementMath.EffectiveStartTick(clip);
                int end = ClipPlacementMath.EffectiveEndTick(clip);
                if (start >= fromTick)
                {
                    int moved = Math.Max(0, start + deltaTicks);
                    edits.Add(new MoveClipEdit(clip.Id, channel.Id, clip.Bar, channel.Id, moved / LoopClip.TicksPerBar, clip.StartTick,
                        FineOrCoarse(moved, moved)));
                }
                else if (end > fromTick)
                {
                    edits.Add(TrimEnd(channel, clip, start, fromTick));
                    edits.Add(new AddClipEdit(channel.Id, RestFrom(clip, start, end, fromTick, fromTick + deltaTicks)));
                }
            }
        }
    }

    // A copy of the clip playing its content from contentTick to its end, laid from placeTick on.
    private static LoopClip RestFrom(LoopClip clip, int startTick, int endTick, int contentTick, int placeTick)
    {
        var rest = LoopClipCopy.CloneWithNewId(clip);
        if (clip.Slice >= 0) rest.Slice = ClipPlacementMath.ShiftSliceForLeftResize(clip.Slice, startTick, contentTick);
        else if (clip.PatternId is not null || clip.Sample is not null)
            rest.ContentOffsetTicks = ClipPlacementMath.ShiftContentForLeftResize(clip.ContentOffsetTicks, startTick, contentTick,
                ClipPlacementMath.TempoRatio(clip));
        PlaceAt(rest, placeTick, placeTick + (endTick - contentTick));
        return rest;
    }
}
