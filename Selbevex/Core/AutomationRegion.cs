namespace Selbevex.Core;

/// <summary>Copying a stretch of an automation lane and pasting it into another, rescaled to that lane's range.</summary>
public static class AutomationRegion
{
    /// <summary>
    /// The selected points (by index), from the first one's beat on, with the tricks that lie within their span,
    /// read in the lane's range <paramref name="min"/>..<paramref name="max"/>; null when nothing is selected.
    /// </summary>
    public static AutomationSnippet? CopySelected(AutomationLane lane, IEnumerable<int> selected, float min, float max, string name)
    {
        var points = selected.Distinct().Where(i => i >= 0 && i < lane.Points.Count)
            .Select(i => lane.Points[i]).OrderBy(p => p.Beats).ToList();
        if (points.Count == 0) return null;
        var start = points[0].Beats;
        var end = points[^1].Beats;
        return new AutomationSnippet
        {
            Name = string.IsNullOrWhiteSpace(name) ? "automation" : name,
            SourceMin = min,
            SourceMax = max,
            Points = points.Select(p => AutomationCurve.Copy(p, p.Beats - start)).ToList(),
            TrickRegions = lane.TrickRegions.Where(r => r.StartBeats >= start && r.EndBeats <= end)
                .Select(r => Shifted(r, -start)).ToList(),
        };
    }

    /// <summary>
    /// The lane's points with the snippet's laid in from <paramref name="atBeats"/>: the lane's own points within the
    /// snippet's span give way, and the values are rescaled from the snippet's range to <paramref name="min"/>..<paramref name="max"/>.
    /// </summary>
    public static List<AutomationPoint> Paste(AutomationLane lane, AutomationSnippet snippet, double atBeats, float min, float max)
    {
        var span = snippet.Points.Count > 0 ? snippet.Points.Max(p => p.Beats) : 0;
        var sourceRange = snippet.SourceMax - snippet.SourceMin;
        var pasted = snippet.Points.Select(p =>
        {
            var copy = AutomationCurve.Copy(p, p.Beats + atBeats);
            var t = Math.Abs(sourceRange) < 1e-9f ? 0 : (p.Value - snippet.SourceMin) / sourceRange;
            copy.Value = Math.Clamp(min + t * (max - min), Math.Min(min, max), Math.Max(min, max));
            return copy;
        });
        return lane.Points.Where(p => p.Beats < atBeats || p.Beats > atBeats + span)
            .Select(p => AutomationCurve.Copy(p)).Concat(pasted).OrderBy(p => p.Beats).ToList();
    }

    /// <summary>The lane's tricks with the snippet's laid in from <paramref name="atBeats"/>; a trick of the lane they overlap gives way.</summary>
    public static List<TrickRegion> PasteTricks(AutomationLane lane, AutomationSnippet snippet, double atBeats)
    {
        var pasted = snippet.TrickRegions.Select(r => Shifted(r, atBeats)).ToList();
        return lane.TrickRegions.Where(r => !pasted.Any(p => r.StartBeats < p.EndBeats && p.StartBeats < r.EndBeats))
            .Select(r => Shifted(r, 0)).Concat(pasted).OrderBy(r => r.StartBeats).ToList();
    }

    private static TrickRegion Shifted(TrickRegion r, double by) => new()
    {
        StartBeats = r.StartBeats + by, EndBeats = r.EndBeats + by, Type = r.Type, Speed = r.Speed,
        DepthStart = r.DepthStart, DepthEnd = r.DepthEnd, Pos = r.Pos,
    };
}
