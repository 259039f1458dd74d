namespace Selbevex.Core;

/// <summary>
/// How an automation segment runs from its point to the next: a curve bent by the point's
/// <see cref="AutomationPoint.Curve"/> (straight at 0), a step, or an eased shape.
/// </summary>
public enum AutomationShape
{
    Logarithmic = 0,
    Step = 1,
    Hold = 2,
    Smooth = 3,
    SCurve = 4,
    Bezier = 5,
}

/// <summary>A lane of values over time driving one parameter of one module on its channel.</summary>
public sealed class AutomationLane
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>The component, device (for "device.mix") or send (for "send.level") the lane drives.</summary>
    public Guid? ModuleInstanceId { get; set; }
    public string ParamId { get; set; } = "value";
    /// <summary>In beat order.</summary>
    public List<AutomationPoint> Points { get; set; } = [];
    /// <summary>How the lane's values map onto the parameter.</summary>
    public LaneTransform Transform { get; set; }
    /// <summary>Stretches where a trick (a repeating shape) drives the parameter instead of the points, in beat order.</summary>
    public List<TrickRegion> TrickRegions { get; set; } = [];
}

/// <summary>How an automation lane's stored values map onto its parameter.</summary>
public enum LaneTransform
{
    /// <summary>The values are the parameter's own.</summary>
    None = 0,
}

/// <summary>A stretch of an automation lane where a trick shape repeats at a rate, its depth ramping from start to end.</summary>
public sealed class TrickRegion
{
    public double StartBeats { get; set; }
    public double EndBeats { get; set; }
    /// <summary>The trick's shape: its number in the trick table.</summary>
    public short Type { get; set; }
    /// <summary>Cycles of the shape per bar.</summary>
    public float Speed { get; set; }
    /// <summary>0..1 of the lane's range the shape swings at the region's start and end.</summary>
    public float DepthStart { get; set; }
    public float DepthEnd { get; set; }
    /// <summary>0..1: where in its cycle the shape starts.</summary>
    public float Pos { get; set; }
}

/// <summary>The one parameter an automation lane or a recording pass drives: a component's (or a device's, a send's) parameter on a channel.</summary>
public readonly record struct AutomationTarget(Guid ChannelId, Guid ModuleInstanceId, string ParamId);

/// <summary>The shapes a segment menu offers, each an <see cref="AutomationShape"/> with a curve.</summary>
public enum AutomationShapePreset
{
    Straight = 0,
    Linear = Straight,
    /// <summary>Slow start.</summary>
    Exponential = 1,
    /// <summary>Fast start.</summary>
    Logarithmic = 2,
    SCurve = 3,
    Step = 4,
}

/// <summary>Automation points copied from a lane, with the range they were read in, for pasting into any lane.</summary>
public sealed class AutomationSnippet
{
    public string Name { get; set; } = "";
    /// <summary>Kept across songs and never pushed out by newer copies.</summary>
    public bool Locked { get; set; }
    /// <summary>Beats from the first copied point.</summary>
    public List<AutomationPoint> Points { get; set; } = [];
    public List<TrickRegion> TrickRegions { get; set; } = [];
    /// <summary>The range of the lane the points were copied from.</summary>
    public float SourceMin { get; set; }
    public float SourceMax { get; set; }
}

public sealed class AutomationPoint
{
    public double Beats { get; set; }
    public float Value { get; set; }
    public AutomationShape Shape { get; set; }
    /// <summary>-1..1: how the segment to the next point bends; 0 is straight.</summary>
    public float Curve { get; set; }
}

/// <summary>The value law of an automation segment.</summary>
public static class AutomationCurve
{
    /// <summary>How steep the steepest curve (±1) is.</summary>
    public const float Steepness = 6f;

    /// <summary>The curve whose segment is at <paramref name="midpoint"/> (0..1 of the rise) halfway along.</summary>
    public static float CurveForMidpoint(float midpoint)
    {
        var m = Math.Clamp(midpoint, 1e-4f, 1 - 1e-4f);
        return Math.Clamp(2 * MathF.Log((1 - m) / m) / Steepness, -1f, 1f);
    }

    /// <summary>Fraction 0..1 of the rise reached at <paramref name="t"/> (0..1) along a segment of this shape and curve.</summary>
    public static float Fraction(AutomationShape shape, float curve, double t)
    {
        var x = Math.Clamp(t, 0, 1);
        switch (shape)
        {
            case AutomationShape.Step:
            case AutomationShape.Hold:
                return x >= 1 ? 1 : 0;
            case AutomationShape.Smooth:
                return (float)((1 - Math.Cos(Math.PI * x)) / 2);
            case AutomationShape.SCurve:
                return (float)(x * x * (3 - 2 * x));
            default:
                var k = curve * Steepness;
                return Math.Abs(k) < 1e-4f ? (float)x : (float)((Math.Exp(k * x) - 1) / (Math.Exp(k) - 1));
        }
    }

    /// <summary>The value between <paramref name="from"/> and <paramref name="to"/> at <paramref name="beats"/>.</summary>
    public static float Evaluate(AutomationPoint from, AutomationPoint to, double beats)
    {
        var span = to.Beats - from.Beats;
        var t = span <= 0 ? 1 : (beats - from.Beats) / span;
        return from.Value + (to.Value - from.Value) * Fraction(from.Shape, from.Curve, t);
    }

    /// <summary>A lane's value at <paramref name="beats"/>: the first point's before it, the last's after it.</summary>
    public static float ValueAt(IReadOnlyList<AutomationPoint> points, double beats)
    {
        if (points.Count == 0) return 0;
        if (beats <= points[0].Beats) return points[0].Value;
        for (var i = 0; i + 1 < points.Count; i++)
            if (beats < points[i + 1].Beats) return Evaluate(points[i], points[i + 1], beats);
        return points[^1].Value;
    }

    /// <summary>True when the segment from this point is drawn as a straight line.</summary>
    public static bool IsStraight(AutomationPoint point) =>
        point.Shape == AutomationShape.Logarithmic && Math.Abs(point.Curve) < 1e-4f;

    /// <summary>A copy of the point, at <paramref name="beats"/> when given.</summary>
    public static AutomationPoint Copy(AutomationPoint point, double? beats = null) =>
        new() { Beats = beats ?? point.Beats, Value = point.Value, Shape = point.Shape, Curve = point.Curve };

    /// <summary>The value <paramref name="t"/> (0..1) of the way along the segment from <paramref name="from"/> to <paramref name="to"/>.</summary>
    public static float Between(AutomationPoint from, AutomationPoint to, float t) =>
        from.Value + (to.Value - from.Value) * Fraction(from.Shape, from.Curve, t);

    /// <summary>The fraction of its rise a segment starting at this point has reached halfway along.</summary>
    public static float MidFraction(AutomationPoint point) => Fraction(point.Shape, point.Curve, 0.5);

    /// <summary>The index of the point whose segment holds <paramref name="beats"/>; -1 outside every segment.</summary>
    public static int SegmentAt(IReadOnlyList<AutomationPoint> points, double beats)
    {
        for (var i = 0; i + 1 < points.Count; i++)
            if (beats >= points[i].Beats && beats < points[i + 1].Beats) return i;
        return -1;
    }

    /// <summary>
    /// The curve that bows a segment from <paramref name="fromValue"/> to <paramref name="toValue"/> so its midpoint sits
    /// <paramref name="valueDelta"/> off where a midpoint fraction of <paramref name="startMid"/> put it; null for a flat segment, which can't bow.
    /// </summary>
    public static float? CurveForDrag(float fromValue, float toValue, float startMid, float valueDelta)
    {
        var rise = toValue - fromValue;
        if (Math.Abs(rise) < 1e-6f) return null;
        return CurveForMidpoint(startMid + valueDelta / rise);
    }

    /// <summary>The points as copies, the segments starting at <paramref name="starts"/> given the shape and curve.</summary>
    public static List<AutomationPoint> WithShape(IReadOnlyList<AutomationPoint> points, IEnumerable<int> starts, AutomationShape shape, float curve)
    {
        var copy = points.Select(p => Copy(p)).ToList();
        foreach (var i in starts)
            if (i >= 0 && i < copy.Count) (copy[i].Shape, copy[i].Curve) = (shape, curve);
        return copy;
    }

    /// <summary>How far the exponential and logarithmic presets bend.</summary>
    private const float PresetBend = 0.5f;

    /// <summary>The shape and curve a preset stands for.</summary>
    public static (AutomationShape Shape, float Curve) Of(AutomationShapePreset preset) => preset switch
    {
        AutomationShapePreset.Exponential => (AutomationShape.Logarithmic, PresetBend),
        AutomationShapePreset.Logarithmic => (AutomationShape.Logarithmic, -PresetBend),
        AutomationShapePreset.SCurve => (AutomationShape.SCurve, 0f),
        AutomationShapePreset.Step => (AutomationShape.Step, 0f),
        _ => (AutomationShape.Logarithmic, 0f),
    };

    /// <summary>The preset nearest the segment starting at the point: its family, and for a bent curve which way it bends.</summary>
    public static AutomationShapePreset PresetOf(AutomationPoint point) => point.Shape switch
    {
        AutomationShape.Step or AutomationShape.Hold => AutomationShapePreset.Step,
        AutomationShape.SCurve or AutomationShape.Smooth => AutomationShapePreset.SCurve,
        _ when Math.Abs(point.Curve) < 1e-4f => AutomationShapePreset.Straight,
        _ => point.Curve > 0 ? AutomationShapePreset.Exponential : AutomationShapePreset.Logarithmic,
    };

    /// <summary>The inner vertices of a segment drawn with <paramref name="steps"/> pieces.</summary>
    public static IEnumerable<(double Beats, float Value)> InnerVertices(AutomationPoint from, AutomationPoint to, int steps)
    {
        for (var i = 1; i < steps; i++)
        {
            var beats = from.Beats + (to.Beats - from.Beats) * i / steps;
            yield return (beats, Evaluate(from, to, beats));
        }
    }
}
