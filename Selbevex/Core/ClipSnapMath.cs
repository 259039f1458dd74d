namespace Selbevex.Core;

/// <summary>
/// Snapping clips as they are dragged: to the edges of the other clips near the pointer, else to the bar grid;
/// and how a snapped place is stored (bars while it sits on bar lines, ticks otherwise).
/// </summary>
public static class ClipSnapMath
{
    /// <summary>How near, in pixels, an edge pulls a dragged edge onto it.</summary>
    public const float SnapPixels = 8f;

    /// <summary>The starts and ends of the clips other than <paramref name="except"/>, in order, once each.</summary>
    public static List<int> EdgesOf(IEnumerable<LoopClip> clips, LoopClip? except)
    {
        var edges = new SortedSet<int>();
        foreach (var clip in clips)
        {
            if (except is not null && (ReferenceEquals(clip, except) || clip.Id == except.Id)) continue;
            edges.Add(ClipPlacementMath.EffectiveStartTick(clip));
            edges.Add(ClipPlacementMath.EffectiveEndTick(clip));
        }
        return [.. edges];
    }

    /// <summary>
    /// A moved clip's start: its start or end pulled onto a nearby edge (which becomes the guide), else its start on
    /// the nearest <paramref name="floorTicks"/> grid line; as dragged with snapping off. Kept between the bounds.
    /// </summary>
    public static (int Tick, int? GuideTick) SnapMove(double startTicks, int lengthTicks, int floorTicks, IReadOnlyList<int> edges,
        double pxPerTick, bool snapDisabled, int minTick, int maxTick)
    {
        var max = Math.Max(minTick, maxTick);
        if (snapDisabled) return (Math.Clamp((int)Math.Round(startTicks), minTick, max), null);
        var reach = Reach(pxPerTick);
        int? best = null;
        int? guide = null;
        var bestDistance = double.MaxValue;
        foreach (var edge in edges)
        {
            var byStart = Math.Abs(edge - startTicks);
            if (byStart <= reach && byStart < bestDistance) (bestDistance, best, guide) = (byStart, edge, edge);
            var byEnd = Math.Abs(edge - (startTicks + lengthTicks));
            if (byEnd <= reach && byEnd < bestDistance) (bestDistance, best, guide) = (byEnd, edge - lengthTicks, edge);
        }
        if (best is { } snapped && snapped >= minTick && snapped <= max) return (snapped, guide);
        var grid = Math.Max(1, floorTicks);
        return (Math.Clamp((int)Math.Round(startTicks / grid) * grid, minTick, max), null);
    }

    /// <summary>
    /// A dragged edge: pulled onto a nearby clip edge (which becomes the guide), else onto a nearby
    /// <paramref name="floorTicks"/> grid line, else where the pointer is; as dragged with snapping off. Kept between the bounds.
    /// </summary>
    public static (int Tick, int? GuideTick) SnapEdge(double edgeTicks, int floorTicks, IReadOnlyList<int> edges,
        double pxPerTick, bool snapDisabled, int minTick, int maxTick)
    {
        var max = Math.Max(minTick, maxTick);
        var tick = Math.Clamp((int)Math.Round(edgeTicks), minTick, max);
        if (snapDisabled) return (tick, null);
        var reach = Reach(pxPerTick);
        int? nearest = null;
        foreach (var edge in edges)
            if (Math.Abs(edge - edgeTicks) <= reach && edge >= minTick && edge <= max
                && (nearest is null || Math.Abs(edge - edgeTicks) < Math.Abs(nearest.Value - edgeTicks)))
                nearest = edge;
        if (nearest is { } snapped) return (snapped, snapped);
        var grid = Math.Max(1, floorTicks);
        var line = (int)Math.Round(edgeTicks / grid) * grid;
        return Math.Abs(line - edgeTicks) <= reach && line >= minTick && line <= max ? (line, null) : (tick, null);
    }

    /// <summary>A start tick as a clip stores it: -1 (the bar holds it) on a bar line, else the tick.</summary>
    public static int StoredTick(int tick) => tick % LoopClip.TicksPerBar == 0 ? -1 : tick;

    /// <summary>A length as a clip stores it: -1 (whole bars) when the clip starts and ends on bar lines, else its ticks.</summary>
    public static int StoredLengthTicks(int startTick, int lengthTicks) =>
        startTick % LoopClip.TicksPerBar == 0 && lengthTicks % LoopClip.TicksPerBar == 0 && lengthTicks > 0 ? -1 : Math.Max(1, lengthTicks);

    /// <summary>The whole bars a clip of that place touches.</summary>
    public static int FootprintBars(int startTick, int lengthTicks) =>
        TimeSelectionMath.WholeBarFootprint(startTick, startTick + Math.Max(1, lengthTicks)).LengthBars;

    private static double Reach(double pxPerTick) => pxPerTick > 0 ? SnapPixels / pxPerTick : 0;
}
