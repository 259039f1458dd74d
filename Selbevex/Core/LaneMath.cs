using System.Globalization;

namespace Selbevex.Core;

/// <summary>Trigger-effect lanes: finding a channel's lane, snapping, and placing and removing regions.</summary>
public static class TfxLaneMath
{
    /// <summary>The finest a region moves without the raw modifier: one beat, whatever the meter.</summary>
    public static double SnapBeats(int beatsPerBar) => 1.0;

    /// <summary>A beat position on the beat grid, or as it is (never before 0) with <paramref name="raw"/>.</summary>
    public static double Snap(double beats, bool raw, int beatsPerBar)
    {
        if (raw) return Math.Max(0, beats);
        var unit = SnapBeats(beatsPerBar);
        return Math.Max(0, Math.Round(beats / unit) * unit);
    }

    /// <summary>The channel's lane at that placement, or null.</summary>
    public static TfxLane? Find(Channel channel, TfxPlacement placement) =>
        channel.TfxLanes.Find(l => l.Placement == placement);

    /// <summary>The uppermost region playing at a beat (later regions stack over earlier ones), or null.</summary>
    public static TfxRegion? RegionAt(TfxLane lane, double beats) =>
        lane.Regions.LastOrDefault(r => beats >= r.StartBeats && beats < r.EndBeats);

    /// <summary>The regions with one more, kept in beat order and over those that start with it.</summary>
    public static List<TfxRegion> Place(IReadOnlyList<TfxRegion> regions, TfxRegion placed)
    {
        var result = new List<TfxRegion>(regions);
        var at = result.FindLastIndex(r => r.StartBeats <= placed.StartBeats) + 1;
        result.Insert(at, placed);
        return result;
    }

    /// <summary>The lane's regions without the uppermost one at a beat; all of them when none plays there.</summary>
    public static List<TfxRegion> RemoveAt(TfxLane lane, double beats)
    {
        var result = new List<TfxRegion>(lane.Regions);
        if (RegionAt(lane, beats) is { } hit) result.Remove(hit);
        return result;
    }
}

/// <summary>
/// Trick regions of an automation lane: a shape repeating at a rate (cycles a bar) between two beats. Regions of a
/// lane don't overlap and are kept in beat order.
/// </summary>
public static class TrickLaneMath
{
    /// <summary>The rates the old format offered, slowest first, in cycles a bar.</summary>
    public static IReadOnlyList<float> LegacyRates { get; } = [0.25f, 0.5f, 1f, 2f, 3f, 4f, 6f, 8f, 12f, 16f, 24f, 32f];

    /// <summary>The rate a region plays at: one cycle a bar when it has none.</summary>
    public static float EffectiveSpeed(float speed) => speed > 0 && float.IsFinite(speed) ? speed : 1f;

    /// <summary>The next legacy rate faster or slower; the same rate at the end of the list.</summary>
    public static float StepRate(float speed, bool faster)
    {
        var now = EffectiveSpeed(speed);
        var next = faster
            ? LegacyRates.Where(r => r > now + 1e-4f).DefaultIfEmpty(now).Min()
            : LegacyRates.Where(r => r < now - 1e-4f).DefaultIfEmpty(now).Max();
        return next;
    }

    /// <summary>A rate as a note length ("1/8", "1/8T", "2 bars"), in a meter of <paramref name="beatsPerBar"/> quarter-note beats.</summary>
    public static string RateLabel(float speed, int beatsPerBar)
    {
        var inv = CultureInfo.InvariantCulture;
        var bar = Math.Max(1, beatsPerBar);
        var cycleBeats = bar / (double)EffectiveSpeed(speed);
        var bars = cycleBeats / bar;
        if (bars >= 1 && Math.Abs(bars - Math.Round(bars)) < 1e-6)
            return Math.Round(bars) == 1 ? "1 bar" : Math.Round(bars).ToString(inv) + " bars";
        var straight = 4 / cycleBeats;
        if (Math.Abs(straight - Math.Round(straight)) < 1e-6 && Math.Round(straight) >= 1)
            return "1/" + Math.Round(straight).ToString(inv);
        var triplet = straight * 2 / 3;
        if (Math.Abs(triplet - Math.Round(triplet)) < 1e-6 && Math.Round(triplet) >= 1)
            return "1/" + Math.Round(triplet).ToString(inv) + "T";
        return EffectiveSpeed(speed).ToString("0.##", inv) + " a bar";
    }

    /// <summary>A region's phase in whole degrees.</summary>
    public static int PhaseDegrees(float pos) => (int)Math.Round(((pos % 1f) + 1f) % 1f * 360f) % 360;

    /// <summary>
    /// The phase after the region's content was slipped <paramref name="deltaBeats"/> later: it starts earlier in its
    /// cycle. Without <paramref name="raw"/> the phase stops on sixteenths of a cycle.
    /// </summary>
    public static float SlipPos(float pos, double deltaBeats, float speed, bool raw)
    {
        var cycles = deltaBeats * EffectiveSpeed(speed) / PatternBeats.PerBar;
        var next = (float)(((pos - cycles) % 1 + 1) % 1);
        if (!raw) next = MathF.Round(next * 16f) / 16f % 1f;
        return next;
    }

    /// <summary>Beats a newly placed trick lasts: a bar, or one whole cycle when that is longer.</summary>
    public static double DefaultLengthBeats(float speed, int beatsPerBar)
    {
        var bar = Math.Max(1, beatsPerBar);
        return Math.Max(bar, bar / (double)EffectiveSpeed(speed));
    }

    /// <summary>The index of the region playing at a beat, or -1.</summary>
    public static int IndexAt(IReadOnlyList<TrickRegion> regions, double beats)
    {
        for (var i = regions.Count - 1; i >= 0; i--)
            if (beats >= regions[i].StartBeats && beats < regions[i].EndBeats) return i;
        return -1;
    }

    /// <summary>Copies of the regions, so an edit keeps the lane's own untouched.</summary>
    public static List<TrickRegion> Clone(IReadOnlyList<TrickRegion> regions) =>
        regions.Select(r => new TrickRegion
        {
            StartBeats = r.StartBeats, EndBeats = r.EndBeats, Type = r.Type, Speed = r.Speed,
            DepthStart = r.DepthStart, DepthEnd = r.DepthEnd, Pos = r.Pos,
        }).ToList();

    /// <summary>
    /// A region's new edges, kept between its neighbours and at least <paramref name="minLength"/> long (the edge
    /// that moved gives way).
    /// </summary>
    public static List<TrickRegion> Resize(IReadOnlyList<TrickRegion> regions, int index, double start, double end, double minLength)
    {
        var result = Clone(regions);
        var (low, high) = Room(regions, index);
        var r = result[index];
        var old = regions[index];
        start = Math.Clamp(start, low, high);
        end = Math.Clamp(end, low, high);
        if (end - start < minLength)
        {
            if (Math.Abs(start - old.StartBeats) > 1e-9) start = Math.Max(low, end - minLength);
            else end = Math.Min(high, start + minLength);
        }
        r.StartBeats = start;
        r.EndBeats = Math.Max(end, start);
        return result;
    }

    /// <summary>Where a region moved towards <paramref name="target"/> can start: in the gap between its neighbours.</summary>
    public static double MoveTarget(IReadOnlyList<TrickRegion> regions, int index, double target)
    {
        var (low, high) = Room(regions, index);
        var length = regions[index].EndBeats - regions[index].StartBeats;
        return Math.Clamp(target, low, Math.Max(low, high - length));
    }

    /// <summary>The regions with one moved as far towards <paramref name="target"/> as its neighbours let it.</summary>
    public static List<TrickRegion> Move(IReadOnlyList<TrickRegion> regions, int index, double target)
    {
        var result = Clone(regions);
        var start = MoveTarget(regions, index, target);
        var length = regions[index].EndBeats - regions[index].StartBeats;
        result[index].StartBeats = start;
        result[index].EndBeats = start + length;
        return result;
    }

    /// <summary>
    /// The regions with a new one, cut short where the next one begins; null when it starts inside another or the
    /// room left is less than <paramref name="minLength"/>.
    /// </summary>
    public static List<TrickRegion>? Place(IReadOnlyList<TrickRegion> regions, TrickRegion incoming, double minLength)
    {
        if (regions.Any(r => incoming.StartBeats >= r.StartBeats && incoming.StartBeats < r.EndBeats)) return null;
        var next = regions.Where(r => r.StartBeats >= incoming.StartBeats).Select(r => r.StartBeats).DefaultIfEmpty(double.MaxValue).Min();
        var end = Math.Min(incoming.EndBeats, next);
        if (end - incoming.StartBeats < minLength) return null;
        var result = Clone(regions);
        incoming.EndBeats = end;
        result.Insert(result.FindLastIndex(r => r.StartBeats < incoming.StartBeats) + 1, incoming);
        return result;
    }

    /// <summary>The span a region may take: from the end of the one before it to the start of the one after.</summary>
    private static (double Low, double High) Room(IReadOnlyList<TrickRegion> regions, int index)
    {
        var me = regions[index];
        var low = 0.0;
        var high = double.MaxValue;
        for (var i = 0; i < regions.Count; i++)
        {
            if (i == index) continue;
            var r = regions[i];
            if (r.EndBeats <= me.StartBeats + 1e-9) low = Math.Max(low, r.EndBeats);
            else if (r.StartBeats >= me.EndBeats - 1e-9) high = Math.Min(high, r.StartBeats);
        }
        return (low, high);
    }
}
