using System.Globalization;
using Selbevex.Audio.Dsp;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// An LFO's drawn shape: up to 16 points over one cycle (x 0..1, y 0..1), joined by straight lines, stored on the
/// LFO as "lpoints" and "lx{i}"/"ly{i}".
/// </summary>
public static class LfoShape
{
    public const int MaxPoints = 16;

    public readonly record struct Point(float X, float Y);

    /// <summary>Sorted by x, within 0..1 both ways, one point per x, both ends present, at most 16 points.</summary>
    public static List<Point> Legalise(IEnumerable<Point> points)
    {
        var byX = new SortedDictionary<float, float>();
        foreach (var p in points) byX[Math.Clamp(p.X, 0f, 1f)] = Math.Clamp(p.Y, 0f, 1f);
        if (byX.Count == 0) { byX[0] = 0; byX[0.5f] = 1; }
        if (!byX.ContainsKey(0f)) byX[0f] = byX.First().Value;
        if (!byX.ContainsKey(1f)) byX[1f] = byX[0f];
        var list = byX.Select(kv => new Point(kv.Key, kv.Value)).ToList();
        while (list.Count > MaxPoints) list.RemoveAt(list.Count / 2);
        return list;
    }

    /// <summary>The shape the LFO holds; a triangle when it holds none.</summary>
    public static List<Point> Read(ModuleInstance lfo)
    {
        var count = (int)lfo.Params.GetValueOrDefault("lpoints");
        var points = new List<Point>();
        for (var i = 0; i < Math.Min(count, MaxPoints); i++)
            points.Add(new Point(lfo.Params.GetValueOrDefault("lx" + i.ToString(CultureInfo.InvariantCulture)),
                lfo.Params.GetValueOrDefault("ly" + i.ToString(CultureInfo.InvariantCulture))));
        return Legalise(points);
    }

    /// <summary>Where in the shape a phase (cycles, any size) falls: its fraction of a cycle across the points' span.</summary>
    public static float Position(IReadOnlyList<Point> points, float phase)
    {
        var frac = phase - MathF.Floor(phase);
        if (points.Count < 2) return frac;
        return points[0].X + frac * (points[^1].X - points[0].X);
    }

    /// <summary>The shape's value at <paramref name="x"/> (0..1).</summary>
    public static float ValueAt(IReadOnlyList<Point> points, float x)
    {
        if (points.Count == 0) return 0;
        if (x <= points[0].X) return points[0].Y;
        for (var i = 0; i + 1 < points.Count; i++)
        {
            var a = points[i];
            var b = points[i + 1];
            if (x > b.X) continue;
            return b.X - a.X <= 1e-6f ? b.Y : a.Y + (b.Y - a.Y) * (x - a.X) / (b.X - a.X);
        }
        return points[^1].Y;
    }
}

/// <summary>A two-sided delay's settings as its taps are drawn from them.</summary>
public sealed record DelaySettings(float Time, bool Sync, float Division, double Bpm, float Feedback, float Tone, float LowCut,
    float HighCut, bool PingPong, float Width, float Offset, float Ratio, float Crosstalk);

/// <summary>The two-sided delay (fx.delay2): its times from its settings.</summary>
public static class Delay2Module
{
    /// <summary>The delay time in seconds: the note at the tempo when synced, else the time.</summary>
    public static double EffectiveSeconds(float time, bool sync, float division, double bpm) =>
        sync ? TempoDivision.FromIndex(division).Seconds(bpm) : Math.Max(0.0001, time);

    /// <summary>
    /// The left and right times: the right is the left times Ratio, and Offset (-1..1) moves the two apart by up to
    /// a fifth of the time.
    /// </summary>
    public static (double Left, double Right) SideSeconds(double seconds, float ratio, float offset)
    {
        var r = ratio <= 0 ? 1 : ratio;
        var shift = seconds * 0.2 * Math.Clamp(offset, -1, 1);
        return (Math.Max(0.0001, seconds - shift), Math.Max(0.0001, seconds * r + shift));
    }
}

/// <summary>The echoes a two-sided delay makes: when each comes and how loud on each side.</summary>
public static class DelayTapMath
{
    public readonly record struct Tap(double Seconds, float Left, float Right);

    /// <summary>
    /// The echoes up to <paramref name="maxSeconds"/>, earliest first: each side repeats at its own time, losing
    /// Feedback each repeat; Crosstalk (or ping-pong) sends part of each echo to the other side; Width narrows them.
    /// </summary>
    public static List<Tap> Taps(DelaySettings s, double maxSeconds)
    {
        var (left, right) = Delay2Module.SideSeconds(Delay2Module.EffectiveSeconds(s.Time, s.Sync, s.Division, s.Bpm), s.Ratio, s.Offset);
        var feedback = Math.Clamp(s.Feedback, 0, 0.99f);
        var cross = s.PingPong ? 1 : Math.Clamp(s.Crosstalk, 0, 1);
        var width = Math.Clamp(s.Width, 0, 1);
        var taps = new List<Tap>();
        // Energy on each side after each echo: a walk of (time, left, right) states, merged when they coincide.
        var frontier = new List<(double T, float L, float R)> { (0, 1, 1) };
        for (var generation = 0; generation < 64 && frontier.Count > 0; generation++)
        {
            var next = new List<(double T, float L, float R)>();
            foreach (var (t, l, r) in frontier)
            {
                var tl = t + left;
                var tr = t + right;
                var nl = (l * (1 - cross) + r * cross) * (generation == 0 ? 1 : feedback);
                var nr = (r * (1 - cross) + l * cross) * (generation == 0 ? 1 : feedback);
                if (tl <= maxSeconds && nl > 1e-3f) next.Add((tl, nl, 0));
                if (tr <= maxSeconds && nr > 1e-3f) next.Add((tr, 0, nr));
            }
            frontier = next.GroupBy(n => Math.Round(n.T, 5)).Select(g => (g.First().T, g.Sum(x => x.L), g.Sum(x => x.R)))
                .OrderBy(n => n.Item1).Take(32).ToList();
            foreach (var (t, l, r) in frontier)
            {
                var mid = (l + r) / 2;
                taps.Add(new Tap(t, mid + (l - mid) * width, mid + (r - mid) * width));
            }
        }
        return taps.GroupBy(t => Math.Round(t.Seconds, 5)).Select(g => new Tap(g.First().Seconds, g.Sum(x => x.Left), g.Sum(x => x.Right)))
            .OrderBy(t => t.Seconds).ToList();
    }
}

/// <summary>
/// The LFO's tempo-synced rates, numbered 1.. as its "tick" parameter stores them (0 is a free rate in Hz): the
/// standard note values, shortest first.
/// </summary>
public static class LfoDivision
{
    /// <summary>How many synced rates there are; the highest tick.</summary>
    public static int Count => TempoDivision.Standard.Length;

    /// <summary>The note value a tick means, clamped to the table; null for a free rate (tick below 1).</summary>
    public static TempoDivision? At(float tick) =>
        tick < 1 ? null : TempoDivision.Standard[Math.Clamp((int)MathF.Round(tick), 1, Count) - 1];

    /// <summary>The tick of the plain note value <paramref name="numerator"/>/<paramref name="denominator"/> of a bar (1/2, 1/4, 1/1 ...), or the nearest one.</summary>
    public static int Index(int numerator, int denominator) =>
        FromBars(numerator / (float)Math.Max(1, denominator));

    /// <summary>The tick whose length is nearest <paramref name="bars"/> bars (of four quarters).</summary>
    public static int FromBars(float bars) => NearestBeats(Math.Max(1e-4, bars) * 4);

    /// <summary>The tick whose length is nearest <paramref name="beats"/> quarter notes, on a log scale.</summary>
    internal static int NearestBeats(double beats)
    {
        var best = 0;
        for (var i = 1; i < Count; i++)
            if (Math.Abs(Math.Log(TempoDivision.Standard[i].Beats / beats)) < Math.Abs(Math.Log(TempoDivision.Standard[best].Beats / beats)))
                best = i;
        return best + 1;
    }

    /// <summary>
    /// The rate as the LFO header names it: the tick's note value when synced by tick, the older sync switch's
    /// division (a <see cref="TempoDivision"/> index) when that is on, otherwise the rate in Hz.
    /// </summary>
    public static string RateLabel(float tick, bool legacySync, float legacyDivision, float rateHz)
    {
        if (At(tick) is { } division) return division.Label;
        if (legacySync) return TempoDivision.FromIndex(legacyDivision).Label;
        return ValueUnits.Hz(rateHz);
    }
}

/// <summary>
/// How an LFO (mod.lfo) reads its rate, mode and phase: a free rate in Hz ("rate") or a synced note value ("tick" 1..,
/// or the older "sync" switch with its "division"), a play mode ("mode": once, infinite, ping-pong, reverse) and a start
/// phase ("phase", 0..1 of a cycle).
/// </summary>
public static class LfoParams
{
    /// <summary>A quarter note's rate at 120 BPM, the tempo a synced rate is given in Hz at when no song says otherwise.</summary>
    public const float QuarterNoteHz = 2f;
    public const float RateHzMin = 0.01f;
    public const float RateHzMax = 40f;
    public const float TickMin = 1f;
    public static int TickMax => LfoDivision.Count;

    /// <summary>The play modes, by their "mode" value.</summary>
    public static readonly IReadOnlyList<string> ModeNames = ["Once", "Infinite", "Ping-pong", "Reverse"];
    public const int Once = 0, Infinite = 1, PingPong = 2, Reverse = 3;

    /// <summary>Whether the LFO runs at a note value rather than a rate in Hz.</summary>
    public static bool IsSynced(ModuleInstance lfo) =>
        lfo.Params.GetValueOrDefault("tick") >= 1 || lfo.Params.GetValueOrDefault("sync") >= 0.5f;

    /// <summary>A tick's note value in words ("1/8T"); "Free" for none.</summary>
    public static string Tick(float tick) => LfoDivision.At(tick)?.Label ?? "Free";

    /// <summary>The free rate in Hz, within the LFO's range.</summary>
    public static float RateHz(ModuleInstance lfo) =>
        Math.Clamp(lfo.Params.GetValueOrDefault("rate", 1f), RateHzMin, RateHzMax);

    /// <summary>The note value the LFO is synced to, or null when it runs free.</summary>
    public static TempoDivision? Division(ModuleInstance lfo)
    {
        if (LfoDivision.At(lfo.Params.GetValueOrDefault("tick")) is { } division) return division;
        return lfo.Params.GetValueOrDefault("sync") >= 0.5f ? TempoDivision.FromIndex(lfo.Params.GetValueOrDefault("division", 10)) : null;
    }

    /// <summary>The rate in Hz the LFO runs at now: a synced note value taken at 120 BPM, else its free rate.</summary>
    public static float ResolveRateHz(ModuleInstance lfo) =>
        Division(lfo) is { } division ? (float)(QuarterNoteHz / division.Beats) : RateHz(lfo);

    /// <summary>The tick whose rate at 120 BPM is nearest <paramref name="hz"/>.</summary>
    public static int NearestSyncedTick(float hz) => LfoDivision.NearestBeats(QuarterNoteHz / Math.Max(RateHzMin, hz));

    /// <summary>The play mode (<see cref="ModeNames"/>); infinite when unset.</summary>
    public static int Mode(ModuleInstance lfo) => Math.Clamp((int)MathF.Round(lfo.Params.GetValueOrDefault("mode", Infinite)), 0, 3);

    /// <summary>The start phase in whole degrees (0..359).</summary>
    public static float Phase(ModuleInstance lfo) => MathF.Round(PhaseCycles(lfo.Params.GetValueOrDefault("phase")) * 360f) % 360f;

    /// <summary>A stored phase as a fraction of a cycle: 0..1 as stored, or a value past 1 read as degrees.</summary>
    public static float PhaseCycles(float stored)
    {
        var cycles = stored > 1f ? stored / 360f : stored;
        return cycles - MathF.Floor(cycles);
    }

    /// <summary>
    /// Where in its shape (0..1) an LFO that has run <paramref name="cycles"/> cycles from its start reads, for a
    /// mode and start phase: once holds the end, ping-pong runs there and back, reverse runs backwards.
    /// </summary>
    public static double ShapePosition(double cycles, int mode, float phase)
    {
        var at = cycles + phase;
        switch (mode)
        {
            case Once:
                // one pass from the start phase, then held where it ended (the shape's end when it started at 0)
                if (cycles >= 1) return phase <= 0 ? 1 : phase;
                return at - Math.Floor(at);
            case PingPong:
            {
                var p = at - 2 * Math.Floor(at / 2);
                return p <= 1 ? p : 2 - p;
            }
            case Reverse:
                return 1 - (at - Math.Floor(at));
            default:
                return at - Math.Floor(at);
        }
    }
}
