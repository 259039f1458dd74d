using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>
/// A line through <see cref="Points"/> (in the element's own pixels), with a soft glow under it
/// and a fill fading down to <see cref="Baseline"/> (the bottom edge when not set). An optional
/// live marker is a dot riding on the curve. The curve's geometry is built once and kept until
/// the points, the element's size or <see cref="InvalidateGeometry"/> say otherwise.
/// </summary>
public class GlowCurveElement : Element
{
    private IReadOnlyList<Vector2> points = Array.Empty<Vector2>();
    private Vector2[] line = Array.Empty<Vector2>();
    private Vector2[] floor = Array.Empty<Vector2>();
    private RectangleF builtFor;
    private bool dirty = true;

    public IReadOnlyList<Vector2> Points
    {
        get => points;
        set
        {
            points = value ?? Array.Empty<Vector2>();
            dirty = true;
        }
    }

    public Color LineColor { get; set; } = Color.White;
    public Color FillColor { get; set; } = Color.White;

    /// <summary>The line's colour at an x (the element's pixels), instead of <see cref="LineColor"/>, when set.</summary>
    public Func<float, Color> LineColorAt { get; set; }

    /// <summary>The fill's colour at an x (the element's pixels), instead of <see cref="FillColor"/>, when set.</summary>
    public Func<float, Color> FillColorAt { get; set; }

    public float Thickness { get; set; } = 2f;
    public bool ShowFill { get; set; } = true;
    public bool Glow { get; set; } = true;
    public float FillTopAlpha { get; set; } = 0.3f;
    public float FillBottomAlpha { get; set; } = 0.04f;

    /// <summary>Whether the fill fades over the element's whole height, rather than from the curve's highest point.</summary>
    public bool FadeFillAcrossElement { get; set; } = true;

    /// <summary>The height, in the element's pixels, the fill runs down to; null for the bottom edge.</summary>
    public float? Baseline
    {
        get => baseline;
        set
        {
            baseline = value;
            dirty = true;
        }
    }

    private float? baseline;

    /// <summary>A dot drawn at this point (the element's pixels); null for none.</summary>
    public Vector2? LiveMarker { get; set; }

    public float Width
    {
        get => GetSize().X;
        set => Set<SizeTrait>(new TVVector(value, GetSize().Y));
    }

    public float Height
    {
        get => GetSize().Y;
        set => Set<SizeTrait>(new TVVector(GetSize().X, value));
    }

    /// <summary>Throws the built geometry away, for points changed in place.</summary>
    public void InvalidateGeometry() => dirty = true;

    private void Build(RectangleF b)
    {
        var origin = new Vector2(b.X, b.Y);
        line = new Vector2[points.Count];
        floor = new Vector2[points.Count];
        // Baseline counts down from the element's top edge. For example, bounds at y 100 with
        // height 50 and no Baseline put the floor at y 150.
        float baseY = b.Y + (Baseline ?? b.Height);
        for (int i = 0; i < line.Length; i++)
        {
            line[i] = origin + points[i];
            floor[i] = new Vector2(line[i].X, baseY);
        }
        builtFor = b;
        dirty = false;
    }

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var b = Bounds;
        // line and floor hold absolute positions, so moving or resizing the element forces a
        // rebuild too. Points changed in place are not noticed; InvalidateGeometry covers that
        // case.
        if (dirty || b != builtFor) Build(b);
        // With fewer than two points there is no fill and no line, but the live marker is still
        // drawn.
        if (line.Length > 1)
        {
            if (ShowFill)
            {
                // Without the whole-element fade, the gradient runs from the curve's highest point
                // (smallest y) down to the floor.
                float top = FadeFillAcrossElement ? b.Y : line.Min(p => p.Y);
                float bottom = FadeFillAcrossElement ? b.Bottom : floor[0].Y;
                if (FillColorAt == null)
                {
                    draw.DrawMonotoneRegion(line, floor, null, null, FillColor * FillTopAlpha, FillColor * FillBottomAlpha,
                        new Vector2(b.X, top), new Vector2(b.X, bottom));
                }
                else
                {
                    // Each segment takes the colour at its left end. Every segment shares the same
                    // gradient top and bottom, so neighbouring pieces match in alpha.
                    for (int i = 0; i < line.Length - 1; i++)
                    {
                        var colour = FillColorAt(line[i].X - b.X);
                        draw.DrawMonotoneRegion(new[] { line[i], line[i + 1] }, new[] { floor[i], floor[i + 1] }, null, null,
                            colour * FillTopAlpha, colour * FillBottomAlpha, new Vector2(b.X, top), new Vector2(b.X, bottom));
                    }
                }
            }
            for (int i = 0; i < line.Length - 1; i++)
            {
                var colour = LineColorAt?.Invoke(line[i].X - b.X) ?? LineColor;
                // The glow is drawn before the line so the line sits on top of it.
                if (Glow) draw.DrawThickLine(line[i], line[i + 1], Thickness * 3f, colour * 0.18f);
                draw.DrawThickLine(line[i], line[i + 1], Thickness, colour);
                // The dots go only on inner joints (1 to n-2) and fill the notches between thick
                // segments. The two ends stay square.
                if (i > 0) draw.DrawFilledCircle(line[i], Thickness / 2f, colour);
            }
        }
        if (LiveMarker is Vector2 marker)
        {
            var at = new Vector2(b.X, b.Y) + marker;
            draw.DrawFilledCircle(at, Thickness * 3f, LineColor * 0.25f);
            draw.DrawFilledCircle(at, Thickness * 1.6f, LineColor);
        }
        DrawChildren();
    }
}
