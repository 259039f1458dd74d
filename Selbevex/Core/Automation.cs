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
