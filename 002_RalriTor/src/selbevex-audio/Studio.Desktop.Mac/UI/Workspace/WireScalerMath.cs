using System;
using System.Globalization;

namespace RalriTor;

/// <summary>
/// The arithmetic of <see cref="WireScalerElement"/> as plain numbers, clear of every MonoGame
/// type. The element owns the geometry and the input; this owns what the placed positions
/// and the hit areas come to.
/// </summary>
public static class WireScalerMath
{
    /// <summary>
    /// The span a parameter is scaled by: <c>rangeMax - rangeMin</c>, with a span of zero or
    /// less read as 1, so nothing is divided by zero.
    /// </summary>
    public static float Span(float rangeMin, float rangeMax)
    {
        float span = rangeMax - rangeMin;
        return span <= 0f ? 1f : span;
    }

    /// <summary>
    /// Not clamped: values outside the range give positions below 0 or above 1. With min 20 and
    /// span 100, 70 gives 0.5, and FromSlider(0.5) gives back 70. With min equal to max, span is 1,
    /// so the value min maps to 0.
    /// </summary>
    public static float ToSlider(float value, float rangeMin, float span) => (value - rangeMin) / span;

    public static float FromSlider(float position, float rangeMin, float span) => rangeMin + position * span;

    /// <summary>How a placed position's number is worn, at the current culture's separators.</summary>
    public static string Format(float value) => value.ToString("0.###", CultureInfo.CurrentCulture);

    /// <summary>
    /// Clamps a position between <paramref name="low"/> and the window's extent less
    /// <paramref name="reserve"/>, never going below <paramref name="low"/>.
    /// </summary>
    public static float ClampToWindow(float value, float low, float windowExtent, float reserve) =>
        Math.Clamp(value, low, Math.Max(low, windowExtent - reserve));

    /// <summary>The side of the square a grab is taken over: the affordance plus two pixels each side.</summary>
    public static int HitSize(float affordanceSize) => (int)affordanceSize + 4;

    /// <summary>Where that square starts, centred on <paramref name="anchor"/>.</summary>
    public static float HitOrigin(float anchor, float affordanceSize) => anchor - affordanceSize / 2f - 2f;
}
