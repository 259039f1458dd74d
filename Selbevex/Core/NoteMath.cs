namespace Selbevex.Core;

/// <summary>Moving and resizing a group of notes (or drum hits) together, kept inside the pattern.</summary>
public static class NoteGroupMath
{
    /// <summary>One dragged note: where it starts, how long it is, and its row (a pitch or a drum row).</summary>
    public readonly record struct Member(double Beats, double Length, double Row);

    /// <summary>
    /// The move the whole group can make towards the wanted one: no note may start before 0 or end past
    /// <paramref name="totalBeats"/>, and no row may leave <paramref name="minRow"/>..<paramref name="maxRow"/>.
    /// </summary>
    public static (double Beats, double Rows) ClampGroupDelta(IReadOnlyList<Member> members, double deltaBeats, double deltaRows,
        double totalBeats, double minRow, double maxRow)
    {
        if (members.Count == 0) return (deltaBeats, deltaRows);
        var lowBeats = double.NegativeInfinity;
        var highBeats = double.PositiveInfinity;
        var lowRows = double.NegativeInfinity;
        var highRows = double.PositiveInfinity;
        foreach (var m in members)
        {
            lowBeats = Math.Max(lowBeats, -m.Beats);
            highBeats = Math.Min(highBeats, Math.Max(0, totalBeats - Math.Max(0, m.Length)) - m.Beats);
            lowRows = Math.Max(lowRows, minRow - m.Row);
            highRows = Math.Min(highRows, maxRow - m.Row);
        }
        return (Math.Clamp(deltaBeats, lowBeats, Math.Max(lowBeats, highBeats)),
                Math.Clamp(deltaRows, lowRows, Math.Max(lowRows, highRows)));
    }

    /// <summary>A note's length after its end moved by <paramref name="delta"/>: at least <paramref name="minLength"/>, ending by <paramref name="totalBeats"/>.</summary>
    public static double ResizedLength(double length, double start, double delta, double minLength, double totalBeats) =>
        Math.Clamp(length + delta, minLength, Math.Max(minLength, totalBeats - start));
}

/// <summary>A note's velocity drawn as the thickness of its bar, and dragged by the bar's edges.</summary>
public static class NoteVelocityMath
{
    /// <summary>Which edge of a note's velocity bar a point is on.</summary>
    public enum Edge
    {
        None = 0,
        Top = 1,
        Bottom = 2,
    }

    /// <summary>The quietest a dragged note gets: one MIDI step.</summary>
    public const float MinVelocity = 1f / 127f;

    /// <summary>The bar's top and bottom: <paramref name="fullHeight"/> at full velocity, centred on the row.</summary>
    public static (float Top, float Bottom) DrawnSpan(float centreY, float fullHeight, float velocity)
    {
        var half = Math.Max(1f, fullHeight * Math.Clamp(velocity, 0f, 1f)) / 2f;
        return (centreY - half, centreY + half);
    }

    /// <summary>The edge a point grabs, within a reach that grows with the row; None away from both.</summary>
    public static Edge HitEdge(float centreY, float fullHeight, float velocity, float y, float rowHeight)
    {
        var (top, bottom) = DrawnSpan(centreY, fullHeight, velocity);
        var reach = Math.Clamp(rowHeight * 0.15f, 2f, 6f);
        var toTop = Math.Abs(y - top);
        var toBottom = Math.Abs(y - bottom);
        if (Math.Min(toTop, toBottom) > reach) return Edge.None;
        return toTop <= toBottom ? Edge.Top : Edge.Bottom;
    }

    /// <summary>How far a point is from one edge of the bar.</summary>
    public static float EdgeDistance(float centreY, float fullHeight, float velocity, float y, Edge edge)
    {
        var (top, bottom) = DrawnSpan(centreY, fullHeight, velocity);
        return edge switch
        {
            Edge.Top => Math.Abs(y - top),
            Edge.Bottom => Math.Abs(y - bottom),
            _ => float.MaxValue,
        };
    }

    /// <summary>The velocity whose bar has an edge at <paramref name="y"/>.</summary>
    public static float VelocityAt(float centreY, float y, float fullHeight) =>
        fullHeight <= 0 ? 1f : Math.Clamp(2f * Math.Abs(y - centreY) / fullHeight, MinVelocity, 1f);

    /// <summary>A velocity moved by a drag's change, kept audible and at most full.</summary>
    public static float Offset(float velocity, float delta) => Math.Clamp(velocity + delta, MinVelocity, 1f);

    /// <summary>A velocity as the badge shows it.</summary>
    public static string Label(float velocity) => ValueUnits.Percent(Math.Clamp(velocity, 0f, 1f), signed: false);
}

/// <summary>
/// A folder row's ghosts of the clips of the channels inside it: where it has no clip of its own the
/// descendants' clips show as merged runs, and a clip cut by one of the row's own shows whole.
/// </summary>
public static class GroupGhostMath
{
    /// <summary>A descendant's clip: the row it is on and its ticks.</summary>
    public readonly record struct ChildSpan(int Row, int StartTick, int EndTick);

    /// <summary>A merged ghost: ticks covered by descendants' clips, coloured after the row of its first.</summary>
    public readonly record struct Run(int SourceRow, int StartTick, int EndTick);

    /// <summary>The runs, and the indices of the children drawn whole because the row's own clips cut them.</summary>
    public static (List<Run> Runs, List<int> Clipped) Plan(IReadOnlyList<ChildSpan> children, IReadOnlyList<(int Start, int End)> native)
    {
        var clipped = new List<int>();
        var free = new List<ChildSpan>();
        for (var i = 0; i < children.Count; i++)
        {
            var c = children[i];
            if (c.EndTick <= c.StartTick) continue;
            if (native.Any(n => c.StartTick < n.End && n.Start < c.EndTick)) clipped.Add(i);
            else free.Add(c);
        }
        var runs = new List<Run>();
        foreach (var c in free.OrderBy(c => c.StartTick).ThenBy(c => c.Row))
        {
            if (runs.Count > 0 && c.StartTick <= runs[^1].EndTick)
                runs[^1] = runs[^1] with { EndTick = Math.Max(runs[^1].EndTick, c.EndTick) };
            else
                runs.Add(new Run(c.Row, c.StartTick, c.EndTick));
        }
        return (runs, clipped);
    }
}
