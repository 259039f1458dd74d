/*
 * Keeps a waveshaper's transfer curve as points over -1..1 and evaluates it as a monotone
 * piecewise cubic. Legalise normalises any point set. Tangents derives one slope per point from
 * those legal points, and Evaluate takes both lists aligned index for index. Write stores the
 * points in a module's parameters as a count plus fixed x/y slots, and Read reverses that through
 * Legalise.
 */
using System.Globalization;

namespace Selbevex.Core;

/// <summary>
/// A waveshaper's transfer curve: up to 16 points over -1..1, joined by a monotone cubic, stored on the
/// shaper component as "points" and "x{i}"/"y{i}".
/// </summary>
public static class ShaperCurve
{
    public const int MaxPoints = 16;

    public readonly record struct Point(float X, float Y);

    /// <summary>Sorted by x, within -1..1 both ways, one point per x, both ends present, at most 16 points.</summary>
    public static List<Point> Legalise(IEnumerable<Point> points)
    {
        // Keying a sorted map by clamped x means a later point with the same x replaces an earlier
        // one.
        var byX = new SortedDictionary<float, float>();
        foreach (var p in points)
            byX[Math.Clamp(p.X, -1f, 1f)] = Math.Clamp(p.Y, -1f, 1f);
        // A missing -1 end copies the lowest point's y, or -1 when there are none; the 1 end then
        // copies the highest, so empty input becomes the flat line (-1,-1),(1,-1).
        if (!byX.ContainsKey(-1f)) byX[-1f] = byX.Count > 0 ? byX.First().Value : -1f;
        if (!byX.ContainsKey(1f)) byX[1f] = byX.Last().Value;
        // The trim below removes index Count/2, a middle point and never an end: with 18 points
        // index 9 goes, then index 8 of 17.
        var list = byX.Select(kv => new Point(kv.Key, kv.Value)).ToList();
        while (list.Count > MaxPoints) list.RemoveAt(list.Count / 2);
        return list;
    }

    /// <summary>Each point's slope for a monotone cubic through the points (Fritsch–Carlson).</summary>
    public static float[] Tangents(IReadOnlyList<Point> points)
    {
        var n = points.Count;
        var m = new float[n];
        if (n < 2) return m;
        var d = new float[n - 1];
        for (var i = 0; i < n - 1; i++)
            d[i] = (points[i + 1].Y - points[i].Y) / Math.Max(1e-6f, points[i + 1].X - points[i].X);
        m[0] = d[0];
        m[n - 1] = d[n - 2];
        // Interior slopes average the two neighbouring secants, but a sign change (a peak or
        // trough) gets slope 0 so the curve cannot overshoot there.
        for (var i = 1; i < n - 1; i++)
            m[i] = d[i - 1] * d[i] <= 0 ? 0 : (d[i - 1] + d[i]) / 2;
        for (var i = 0; i < n - 1; i++)
        {
            // A flat segment forces both its end slopes to 0; otherwise ratios a, b outside the
            // circle of radius 3 are scaled onto it, keeping that segment monotone.
            if (d[i] == 0) { m[i] = m[i + 1] = 0; continue; }
            var a = m[i] / d[i];
            var b = m[i + 1] / d[i];
            var s = a * a + b * b;
            if (s > 9)
            {
                var t = 3 / MathF.Sqrt(s);
                m[i] = t * a * d[i];
                m[i + 1] = t * b * d[i];
            }
        }
        return m;
    }

    public static float Evaluate(IReadOnlyList<Point> points, IReadOnlyList<float> tangents, float x)
    {
        if (points.Count == 0) return x;
        if (x <= points[0].X) return points[0].Y;
        if (x >= points[^1].X) return points[^1].Y;
        var i = 0;
        while (i < points.Count - 2 && x > points[i + 1].X) i++;
        var a = points[i];
        var b = points[i + 1];
        var h = b.X - a.X;
        if (h <= 1e-6f) return b.Y;
        var t = (x - a.X) / h;
        var t2 = t * t;
        var t3 = t2 * t;
        // Cubic Hermite blend of the segment's end values and tangents scaled by its width h: t=0
        // gives a.Y, t=1 gives b.Y.
        return (2 * t3 - 3 * t2 + 1) * a.Y + (t3 - 2 * t2 + t) * h * tangents[i]
               + (-2 * t3 + 3 * t2) * b.Y + (t3 - t2) * h * tangents[i + 1];
    }

    public static void Write(ModuleInstance shaper, IReadOnlyList<Point> points)
    {
        shaper.Params["points"] = points.Count;
        for (var i = 0; i < MaxPoints; i++)
        {
            // Slots past the count repeat the last point.
            var p = i < points.Count ? points[i] : points[^1];
            shaper.Params["x" + i.ToString(CultureInfo.InvariantCulture)] = p.X;
            shaper.Params["y" + i.ToString(CultureInfo.InvariantCulture)] = p.Y;
        }
    }

    public static List<Point> Read(ModuleInstance shaper)
    {
        var count = (int)shaper.Params.GetValueOrDefault("points");
        var points = new List<Point>();
        for (var i = 0; i < Math.Min(count, MaxPoints); i++)
            points.Add(new Point(shaper.Params.GetValueOrDefault("x" + i.ToString(CultureInfo.InvariantCulture)),
                shaper.Params.GetValueOrDefault("y" + i.ToString(CultureInfo.InvariantCulture))));
        return Legalise(points);
    }
}
