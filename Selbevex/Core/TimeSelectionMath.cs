namespace Selbevex.Core;

/// <summary>What cutting a time selection does to one clip on a selected row.</summary>
public enum ClipCut
{
    /// <summary>The clip lies outside the selection and stays.</summary>
    None = 0,
    /// <summary>The clip lies wholly inside and goes.</summary>
    Whole = 1,
    /// <summary>The clip runs into the selection from the left: its end is trimmed to the selection's start.</summary>
    Left = 2,
    /// <summary>The clip runs out of the selection to the right: its start is trimmed to the selection's end.</summary>
    Right = 3,
    /// <summary>The clip spans the whole selection: it splits into the parts before and after.</summary>
    Both = 4,
}

/// <summary>Time selections on the timeline: snapping, and what they do to the clips they cross.</summary>
public static class TimeSelectionMath
{
    /// <summary>A tick on the timeline, on the nearest bar line while <paramref name="snap"/>; never before the start.</summary>
    public static int SnapTick(int tick, bool snap)
    {
        if (!snap) return Math.Max(0, tick);
        var bar = (int)Math.Round(tick / (double)LoopClip.TicksPerBar, MidpointRounding.AwayFromZero);
        return Math.Max(0, bar) * LoopClip.TicksPerBar;
    }

    /// <summary>How cutting the selection's span treats the clip.</summary>
    public static ClipCut Classify(LoopClip clip, TimeSelection selection)
    {
        var start = ClipPlacementMath.EffectiveStartTick(clip);
        var end = ClipPlacementMath.EffectiveEndTick(clip);
        if (selection.IsEmpty || end <= selection.StartTick || start >= selection.EndTick) return ClipCut.None;
        var before = start < selection.StartTick;
        var after = end > selection.EndTick;
        return (before, after) switch
        {
            (true, true) => ClipCut.Both,
            (true, false) => ClipCut.Left,
            (false, true) => ClipCut.Right,
            _ => ClipCut.Whole,
        };
    }

    /// <summary>The whole bars a span of ticks touches: the bar it starts in and how many bars to its end (at least one).</summary>
    public static (int Bar, int LengthBars) WholeBarFootprint(int startTick, int endTick)
    {
        var bar = Math.Max(0, startTick) / LoopClip.TicksPerBar;
        var endBar = (Math.Max(startTick, endTick) + LoopClip.TicksPerBar - 1) / LoopClip.TicksPerBar;
        return (bar, Math.Max(1, endBar - bar));
    }
}

/// <summary>Copies of clips as new clips.</summary>
public static class LoopClipCopy
{
    /// <summary>A deep copy of the clip with an id of its own.</summary>
    public static LoopClip CloneWithNewId(LoopClip clip)
    {
        var copy = SongSerializer.CloneValue(clip);
        copy.Id = Guid.NewGuid();
        return copy;
    }
}

/// <summary>
/// A copied time selection: the clips it crossed, trimmed to it, with their rows counted from its first row
/// and their ticks from its start. Pasting places fresh copies of them.
/// </summary>
public sealed class ClipboardArea
{
    private readonly List<(int Row, LoopClip Clip)> clips;

    private ClipboardArea(int lengthTicks, int rowCount, List<(int Row, LoopClip Clip)> clips)
    {
        LengthTicks = lengthTicks;
        RowCount = rowCount;
        this.clips = clips;
    }

    /// <summary>Nothing copied.</summary>
    public static ClipboardArea Empty { get; } = new(0, 0, []);

    public int LengthTicks { get; }
    public int RowCount { get; }
    public int ClipCount => clips.Count;
    /// <summary>True when no span was copied; an empty span of bars is still something to paste.</summary>
    public bool IsEmpty => LengthTicks <= 0 || RowCount <= 0;

    /// <summary>The clips of the selected rows that cross the selection, each trimmed to it.</summary>
    public static ClipboardArea CopyFrom(Song song, TimeSelection selection)
    {
        if (selection.IsEmpty) return Empty;
        var taken = new List<(int Row, LoopClip Clip)>();
        var last = Math.Min(selection.LastRow, song.Channels.Count - 1);
        for (var row = Math.Max(0, selection.FirstRow); row <= last; row++)
        {
            foreach (var clip in song.Channels[row].Clips)
            {
                var start = ClipPlacementMath.EffectiveStartTick(clip);
                var end = ClipPlacementMath.EffectiveEndTick(clip);
                if (end <= selection.StartTick || start >= selection.EndTick) continue;
                var copy = SongSerializer.CloneValue(clip);
                var from = Math.Max(start, selection.StartTick);
                var to = Math.Min(end, selection.EndTick);
                if (from > start)
                {
                    copy.ContentOffsetTicks = ClipPlacementMath.ShiftContentForLeftResize(
                        clip.ContentOffsetTicks, start, from, ClipPlacementMath.TempoRatio(clip));
                    if (clip.Slice >= 0) copy.Slice = ClipPlacementMath.ShiftSliceForLeftResize(clip.Slice, start, from);
                }
                copy.StartTick = from - selection.StartTick;
                copy.LengthTicks = to - from;
                taken.Add((row - selection.FirstRow, copy));
            }
        }
        return new ClipboardArea(selection.LengthTicks, selection.RowCount, taken);
    }

    /// <summary>The span a paste at <paramref name="startTick"/> on <paramref name="firstRow"/> covers, within the song's rows.</summary>
    public TimeSelection TargetArea(int startTick, int firstRow, int channelCount) =>
        new(startTick, startTick + LengthTicks, firstRow, Math.Min(firstRow + RowCount - 1, channelCount - 1));

    /// <summary>
    /// Fresh copies of the clips for a paste at <paramref name="startTick"/> on <paramref name="firstRow"/>, each with
    /// the row it goes on and its start and length in ticks; those that would fall below the last row are left out.
    /// </summary>
    public IEnumerable<(int Row, LoopClip Clip)> PlacementsFor(int startTick, int firstRow, int channelCount)
    {
        foreach (var (row, clip) in clips)
        {
            var target = firstRow + row;
            if (target < 0 || target >= channelCount) continue;
            var copy = LoopClipCopy.CloneWithNewId(clip);
            copy.StartTick = startTick + clip.StartTick;
            copy.LengthTicks = clip.LengthTicks;
            copy.Bar = copy.StartTick / LoopClip.TicksPerBar;
            yield return (target, copy);
        }
    }
}
