using GustUI.Resources;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>How wires are drawn between ports.</summary>
public enum WireRouting
{
    /// <summary>A smooth S-curve from port to port.</summary>
    Bezier,
    /// <summary>Straight runs with rounded corners, kept to lanes between the nodes.</summary>
    Orthogonal,
}

/// <summary>The top and bottom of the node a wire end sits on.</summary>
public readonly record struct WireNodeSpan(float Top, float Bottom);

/// <summary>A box a wire must not run through: left, top, right, bottom.</summary>
public readonly record struct WireRect(float Left, float Top, float Right, float Bottom)
{
    public bool CrossesVertical(float x, float y0, float y1)
        => x > Left && x < Right && Math.Max(y0, y1) > Top && Math.Min(y0, y1) < Bottom;

    public bool CrossesHorizontal(float y, float x0, float x1)
        => y > Top && y < Bottom && Math.Max(x0, x1) > Left && Math.Min(x0, x1) < Right;
}

/// <summary>One wire handed to the router.</summary>
public sealed class LaneWire
{
    public Vector2 From { get; set; }
    public Vector2 To { get; set; }

    /// <summary>What the wire comes out of: wires from one source share their lane.</summary>
    public object SourceKey { get; set; }

    public WireNodeSpan? FromSpan { get; set; }
    public WireNodeSpan? ToSpan { get; set; }

    /// <summary>The obstacles the wire's ends sit on (indices into the router's list); they never block it.</summary>
    public int? FromNode { get; set; }
    public int? ToNode { get; set; }
}

/// <summary>A routed wire's lanes: the vertical run's x, and for a wire running back left, the horizontal return's y and the entry run's x.</summary>
public readonly record struct WireLanes(float X, float ReturnY, float InX)
{
    public bool Returns => !float.IsNaN(ReturnY);
}

/// <summary>Finds lanes for orthogonal wires, around the nodes, spreading wires that would share a run.</summary>
public static class OrthogonalWireRoute
{
    /// <summary>
    /// A lane set for each wire: forward wires turn on a vertical run between their ends; a wire
    /// running back goes out by <paramref name="stub"/>, below both its nodes, and in from the left.
    /// Runs are moved off obstacles and apart from each other by <paramref name="spacing"/>.
    /// </summary>
    public static WireLanes[] AssignRoutes(IReadOnlyList<LaneWire> wires, float stub, float cornerRadius, float spacing,
        IReadOnlyList<WireRect> obstacles)
    {
        var routes = new WireLanes[wires.Count];
        var taken = new List<(float x, float y0, float y1, object source)>();
        float step = Math.Max(4f, Math.Min(spacing, 12f));
        for (int i = 0; i < wires.Count; i++)
        {
            var w = wires[i];
            bool Free(float x, float y0, float y1)
            {
                for (int o = 0; o < (obstacles?.Count ?? 0); o++)
                    if (o != w.FromNode && o != w.ToNode && obstacles[o].CrossesVertical(x, y0, y1)) return false;
                foreach (var t in taken)
                    if (Math.Abs(t.x - x) < step * 0.5f && !Equals(t.source, w.SourceKey) && Math.Max(t.y0, t.y1) > Math.Min(y0, y1) && Math.Min(t.y0, t.y1) < Math.Max(y0, y1))
                        return false;
                return true;
            }
            float Lane(float ideal, float lo, float hi, float y0, float y1)
            {
                for (int k = 0; k < 64; k++)
                {
                    float x = ideal + (k % 2 == 0 ? 1 : -1) * (k + 1) / 2 * step;
                    if (x >= lo && x <= hi && Free(x, y0, y1)) return x;
                }
                return Math.Clamp(ideal, lo, hi);
            }
            float start = w.From.X + stub, end = w.To.X - stub;
            if (end >= start)
            {
                float x = Lane((start + end) / 2f, start, end, w.From.Y, w.To.Y);
                taken.Add((x, w.From.Y, w.To.Y, w.SourceKey));
                routes[i] = new WireLanes(x, float.NaN, float.NaN);
            }
            else
            {
                float below = Math.Max(w.FromSpan?.Bottom ?? w.From.Y, w.ToSpan?.Bottom ?? w.To.Y) + Math.Max(spacing, cornerRadius * 2);
                float outX = Lane(start, start, start + stub * 4, w.From.Y, below);
                float inX = Lane(end, end - stub * 4, end, below, w.To.Y);
                taken.Add((outX, w.From.Y, below, w.SourceKey));
                taken.Add((inX, below, w.To.Y, w.SourceKey));
                routes[i] = new WireLanes(outX, below + (i % 3) * step * 0.5f, inX);
            }
        }
        return routes;
    }
}

/// <summary>A wire as the wire layer draws it.</summary>
public sealed class NodeWireView
{
    public Guid Id { get; set; }
    public Vector2 From { get; set; }
    public Vector2 To { get; set; }
    public bool Selected { get; set; }
    public bool HasScaler { get; set; }
    public bool Dashed { get; set; }
    public Color FromColor { get; set; } = Color.White;
    public Color ToColor { get; set; } = Color.White;
    public WireNodeSpan? FromSpan { get; set; }
    public WireNodeSpan? ToSpan { get; set; }

    /// <summary>The routed lanes, for orthogonal wires (NaN when not routed).</summary>
    public float LaneX { get; set; } = float.NaN;
    public float ReturnLaneY { get; set; } = float.NaN;
    public float InLaneX { get; set; } = float.NaN;
}

/// <summary>
/// Draws the wires between node ports (in its own pixels), coloured from source to destination,
/// with the wire being dragged out as a preview, and finds the wire under a point.
/// </summary>
public class NodeWireLayerElement : Element
{
    private const int CurveSteps = 24;

    public List<NodeWireView> Wires { get; set; } = new();
    public WireRouting Routing { get; set; } = WireRouting.Bezier;

    /// <summary>How far an orthogonal wire runs straight out of and into its ports.</summary>
    public float Stub { get; set; } = 22f;
    public float CornerRadius { get; set; } = 8f;
    public Vector2? PreviewFrom { get; set; }
    public Vector2? PreviewTo { get; set; }

    /// <summary>Where a wire's scaler sits: the middle of a wire from <paramref name="from"/> to <paramref name="to"/>.</summary>
    public static Vector2 ScalerAnchor(Vector2 from, Vector2 to) => Bezier(from, to, 0.5f);

    private static Vector2 Bezier(Vector2 from, Vector2 to, float t)
    {
        float reach = Math.Max(40f, Math.Abs(to.X - from.X) * 0.5f);
        Vector2 c1 = from + new Vector2(reach, 0), c2 = to - new Vector2(reach, 0);
        float u = 1 - t;
        return u * u * u * from + 3 * u * u * t * c1 + 3 * u * t * t * c2 + t * t * t * to;
    }

    /// <summary>The wire's path, in the layer's pixels.</summary>
    private List<Vector2> Path(NodeWireView wire)
    {
        var path = new List<Vector2>();
        if (Routing == WireRouting.Orthogonal && !float.IsNaN(wire.LaneX))
        {
            Vector2 a = wire.From, z = wire.To;
            path.Add(a);
            if (float.IsNaN(wire.ReturnLaneY))
            {
                path.Add(new Vector2(wire.LaneX, a.Y));
                path.Add(new Vector2(wire.LaneX, z.Y));
            }
            else
            {
                float inX = float.IsNaN(wire.InLaneX) ? z.X - Stub : wire.InLaneX;
                path.Add(new Vector2(wire.LaneX, a.Y));
                path.Add(new Vector2(wire.LaneX, wire.ReturnLaneY));
                path.Add(new Vector2(inX, wire.ReturnLaneY));
                path.Add(new Vector2(inX, z.Y));
            }
            path.Add(z);
            return Round(path);
        }
        for (int i = 0; i <= CurveSteps; i++) path.Add(Bezier(wire.From, wire.To, i / (float)CurveSteps));
        return path;
    }

    /// <summary>Rounds the corners of a path of straight runs by <see cref="CornerRadius"/>.</summary>
    private List<Vector2> Round(List<Vector2> path)
    {
        if (CornerRadius <= 0 || path.Count < 3) return path;
        var rounded = new List<Vector2> { path[0] };
        for (int i = 1; i < path.Count - 1; i++)
        {
            Vector2 prev = path[i - 1], at = path[i], next = path[i + 1];
            float r = Math.Min(CornerRadius, Math.Min(Vector2.Distance(prev, at), Vector2.Distance(at, next)) / 2f);
            if (r < 0.5f) { rounded.Add(at); continue; }
            Vector2 inDir = Vector2.Normalize(at - prev), outDir = Vector2.Normalize(next - at);
            Vector2 p0 = at - inDir * r, p1 = at + outDir * r;
            for (int s = 0; s <= 4; s++)
            {
                float t = s / 4f, u = 1 - t;
                rounded.Add(u * u * p0 + 2 * u * t * at + t * t * p1);
            }
        }
        rounded.Add(path[^1]);
        return rounded;
    }

    /// <summary>The wire within <paramref name="tolerance"/> of <paramref name="local"/> (the layer's pixels), the nearest; null for none.</summary>
    public Guid? HitTest(Vector2 local, float tolerance)
    {
        Guid? best = null;
        float bestDistance = tolerance;
        foreach (var wire in Wires ?? new List<NodeWireView>())
        {
            var path = Path(wire);
            for (int i = 0; i < path.Count - 1; i++)
            {
                float d = DistanceToSegment(local, path[i], path[i + 1]);
                if (d <= bestDistance)
                {
                    bestDistance = d;
                    best = wire.Id;
                }
            }
        }
        return best;
    }

    private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        float t = ab.LengthSquared() < 1e-6f ? 0 : Math.Clamp(Vector2.Dot(p - a, ab) / ab.LengthSquared(), 0, 1);
        return Vector2.Distance(p, a + ab * t);
    }

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var origin = GetActualXnaPosition();
        foreach (var wire in Wires ?? new List<NodeWireView>())
        {
            var path = Path(wire);
            float thickness = wire.Selected ? 3f : 2f;
            for (int i = 0; i < path.Count - 1; i++)
            {
                if (wire.Dashed && i % 2 == 1) continue;
                var colour = Color.Lerp(wire.FromColor, wire.ToColor, i / (float)Math.Max(1, path.Count - 2));
                if (wire.Selected) draw.DrawThickLine(origin + path[i], origin + path[i + 1], thickness + 4, colour * 0.3f);
                draw.DrawThickLine(origin + path[i], origin + path[i + 1], thickness, colour);
            }
            if (wire.HasScaler)
                draw.DrawFilledCircle(origin + ScalerAnchor(wire.From, wire.To), 4, wire.ToColor);
        }
        if (PreviewFrom is Vector2 from && PreviewTo is Vector2 to)
        {
            var colour = StaticResources.Theme.AccentSelection;
            for (int i = 0; i < CurveSteps; i++)
                draw.DrawThickLine(origin + Bezier(from, to, i / (float)CurveSteps), origin + Bezier(from, to, (i + 1) / (float)CurveSteps), 2f, colour * 0.8f);
        }
        DrawChildren();
    }
}
