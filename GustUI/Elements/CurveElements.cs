/*
 * Draws two plots in the element's own space: a polyline through the given points, and an
 * equaliser curve summed from one bell per band on a logarithmic frequency axis. The response
 * array is cached between draws. It is rebuilt only when InvalidateResponse clears it or its
 * column count stops matching the width, so a change to Nodes needs that call before the curve
 * shows it. The band handles are drawn from Nodes on every frame.
 */
using GustUI.Resources;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>An automation lane's line through <see cref="Points"/> (the element's own pixels), with a dot on each point.</summary>
public class AutomationCurveElement : Element
{
    /// <summary>
    /// The points are relative to the element's top-left corner.
    /// </summary>
    public List<Vector2> Points { get; set; } = new();
    public Color LineColor { get; set; } = Color.White;
    public float Thickness { get; set; } = 2f;

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var origin = GetActualXnaPosition();
        var points = Points;
        if (points != null)
        {
            // With fewer than two points, no line is drawn.
            for (int i = 0; i < points.Count - 1; i++)
                draw.DrawThickLine(origin + points[i], origin + points[i + 1], Thickness, LineColor);
            // Dots are drawn only when Thickness is 2 or more, each with radius Thickness + 1.
            if (Thickness >= 2)
                foreach (var p in points) draw.DrawFilledCircle(origin + p, Thickness + 1f, LineColor);
        }
        DrawChildren();
    }
}

/// <summary>One band of a <see cref="FrequencyResponseElement"/>: where it sits, how wide it is, and what it may do.</summary>
public sealed class ResponseNode
{
    public float Hz { get; set; } = 1000f;
    public float Db { get; set; }
    public float Q { get; set; } = 1f;
    public bool Enabled { get; set; } = true;
    public bool MovesX { get; set; } = true;
    public bool MovesY { get; set; } = true;
    public bool HasQ { get; set; } = true;
    public string Description { get; set; } = "";
}

/// <summary>
/// An equaliser's response: each enabled band a bell of its gain and width on a logarithmic
/// frequency axis (20 Hz to 20 kHz, ±18 dB), summed into one curve, with a handle per band.
/// The curve is worked out again after <see cref="InvalidateResponse"/>.
/// </summary>
public class FrequencyResponseElement : Element
{
    private const float MinHz = 20f, MaxHz = 20000f, RangeDb = 18f;
    /// <summary>
    /// Null until first drawn or after InvalidateResponse.
    /// </summary>
    private float[] response;

    public FrequencyResponseElement(int bands = 0)
    {
        for (int i = 0; i < bands; i++) Nodes.Add(new ResponseNode());
    }

    public List<ResponseNode> Nodes { get; } = new();

    public Color CurveColor { get; set; } = new(90, 170, 255);

    public void InvalidateResponse() => response = null;

    /// <summary>
    /// Log mapping: on a 300-wide plot, 1000 Hz gives 300 * ln 50 / ln 1000, about 170. The clamp
    /// keeps handles inside the plot.
    /// </summary>
    private static float XOf(float hz, float width) => width * MathF.Log(Math.Clamp(hz, MinHz, MaxHz) / MinHz) / MathF.Log(MaxHz / MinHz);

    /// <summary>
    /// The inverse of XOf. Math.Max avoids a division by zero on a zero width.
    /// </summary>
    private static float HzAt(float x, float width) => MinHz * MathF.Pow(MaxHz / MinHz, x / Math.Max(1f, width));

    private float[] Response(int columns, float width)
    {
        var db = new float[columns];
        for (int c = 0; c < columns; c++)
        {
            // The columns spread evenly from 0 to width, so the first is 20 Hz and the last is 20
            // kHz.
            float hz = HzAt(c * width / Math.Max(1, columns - 1), width);
            foreach (var n in Nodes)
            {
                if (!n.Enabled) continue;
                // Distance in octaves from the band. Math.Max guards a zero or negative band
                // frequency.
                float octaves = MathF.Log2(hz / Math.Max(1f, n.Hz));
                // Gain falls with exp(-octaves² · Q · 1.4). One octave from a +6 dB band at Q 1
                // gives 6 · e^-1.4, about 1.48 dB. Q is floored at 0.1, and the bands add.
                db[c] += n.Db * MathF.Exp(-octaves * octaves * Math.Max(0.1f, n.Q) * 1.4f);
            }
        }
        return db;
    }

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var theme = StaticResources.Theme;
        var b = Bounds;
        float mid = b.Y + b.Height / 2f;
        draw.DrawFilledRectangle(new RectangleF(b.X, mid, b.Width, 1), theme.SurfaceBorder);
        // One column per 3 pixels, with at least 2, so dividing by columns - 1 stays safe.
        int columns = Math.Max(2, (int)(b.Width / 3f));
        if (response == null || response.Length != columns) response = Response(columns, b.Width);
        var line = new Vector2[columns];
        var floor = new Vector2[columns];
        for (int c = 0; c < columns; c++)
        {
            float x = b.X + c * b.Width / (columns - 1);
            // ±18 dB maps to half the height. For example, +9 dB on a 100-high plot sits 25 above
            // the middle, and values beyond the range are clamped.
            line[c] = new Vector2(x, mid - Math.Clamp(response[c] / RangeDb, -1f, 1f) * b.Height / 2f);
            floor[c] = new Vector2(x, mid);
        }
        // Fills the region between the curve and the zero line at 20% of the curve colour.
        draw.DrawMonotoneRegion(line, floor, null, null, CurveColor * 0.2f);
        for (int c = 0; c < columns - 1; c++) draw.DrawThickLine(line[c], line[c + 1], 2f, CurveColor);
        foreach (var n in Nodes)
        {
            var at = new Vector2(b.X + XOf(n.Hz, b.Width), mid - Math.Clamp(n.Db / RangeDb, -1f, 1f) * b.Height / 2f);
            // Disabled bands still get a handle, in grey. The smaller inner dot turns each handle
            // into a ring.
            draw.DrawFilledCircle(at, 5f, n.Enabled ? CurveColor : theme.SecondaryText);
            draw.DrawFilledCircle(at, 2.5f, theme.SurfacePanel);
        }
        DrawChildren();
    }
}
