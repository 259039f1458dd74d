using System.Globalization;
using Selbevex.Core;

namespace Selbevex.Reaper;

/// <summary>
/// Maps REAPER's envelope-point shapes onto the app's <see cref="AutomationShape"/> vocabulary.
/// REAPER's shapes are wider, so each one lands on the nearest equivalent rather than being thrown away.
/// </summary>
public static class ReaperEnvelopeShapes
{
    /// <summary>
    /// These numbers are the shape values found in a point's token 3.
    /// </summary>
    public const int Linear = 0;
    public const int Square = 1;
    public const int SlowStartEnd = 2;
    public const int FastStart = 3;
    public const int FastEnd = 4;
    public const int Bezier = 5;

    /// <summary>The curve parameter <see cref="AutomationCurve"/> gives a segment that rises fast at its start.</summary>
    public static readonly float FastStartCurve = AutomationCurve.CurveForMidpoint(0.75f);

    /// <summary>The other way round: a segment that rises fast at its end.</summary>
    public static readonly float FastEndCurve = AutomationCurve.CurveForMidpoint(0.25f);

    /// <summary>The shape a point's tokens say it has; Linear when the token is missing or unreadable.</summary>
    public static int ShapeOf(IReadOnlyList<string> pt) =>
        pt.Count > 3 && int.TryParse(pt[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var shape) ? shape : Linear;

    /// <summary>
    /// Relies on Linear..Bezier being one unbroken run of values, so a constant added outside 0..5
    /// counts as unknown.
    /// </summary>
    public static bool IsKnown(int shape) => shape is >= Linear and <= Bezier;

    /// <summary>The Bézier tension a point's token 7 says, clamped to the range the app draws a segment at.</summary>
    public static float TensionOf(IReadOnlyList<string> pt) =>
        pt.Count > 7 ? (float)Math.Clamp(RppNode.ParseDouble(pt[7], 0), -1, 1) : 0;

    /// <summary>Writes <paramref name="point"/>'s Shape and Curve from a REAPER point's tokens.</summary>
    public static void Apply(AutomationPoint point, IReadOnlyList<string> pt)
    {
        // Tension is read for every shape, but only the Bezier arm of Map uses it.
        var (shape, curve) = Map(ShapeOf(pt), TensionOf(pt));
        point.Shape = shape;
        point.Curve = curve;
    }

    /// <summary>
    /// Tension is clamped again here because callers can reach Map without going through TensionOf.
    /// Shapes outside 0..5 take the default arm, the same result as Linear.
    /// </summary>
    public static (AutomationShape Shape, float Curve) Map(int reaperShape, float tension) => reaperShape switch
    {
        Square => (AutomationShape.Step, 0f),
        SlowStartEnd => (AutomationShape.Smooth, 0f),
        FastStart => (AutomationShape.Logarithmic, FastStartCurve),
        FastEnd => (AutomationShape.Logarithmic, FastEndCurve),
        Bezier => (AutomationShape.Logarithmic, Math.Clamp(tension, -1, 1)),
        _ => (AutomationShape.Logarithmic, 0f),  // Linear, and any shape a newer REAPER writes that this app can't draw
    };
}
