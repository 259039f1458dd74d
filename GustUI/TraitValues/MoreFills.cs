using GustUI.Managers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GustUI.TraitValues;

/// <summary>Which way a gradient runs.</summary>
public enum Direction
{
    /// <summary>From the first colour at the top to the second at the bottom.</summary>
    Down,
    /// <summary>From the first colour at the bottom to the second at the top.</summary>
    Up,
    /// <summary>From the first colour at the left to the second at the right.</summary>
    Right,
    /// <summary>From the first colour at the right to the second at the left.</summary>
    Left,
    /// <summary>The same as <see cref="Down"/>.</summary>
    Vertical = Down,
    /// <summary>The same as <see cref="Right"/>.</summary>
    Horizontal = Right,
}

/// <summary>Two colours blended across the area.</summary>
public sealed class TVFillSimpleGradient : TVFill
{
    private readonly Func<Color> from;
    private readonly Func<Color> to;
    private readonly Direction direction;

    public TVFillSimpleGradient(Color from, Color to, Direction direction) : this(() => from, () => to, direction) { }

    public TVFillSimpleGradient(Func<Color> from, Func<Color> to, Direction direction)
    {
        this.from = from ?? (() => Color.Transparent);
        this.to = to ?? (() => Color.Transparent);
        this.direction = direction;
    }

    public override void Draw(DrawManager draw, RectangleF area)
    {
        Color a = from(), b = to();
        switch (direction)
        {
            case Direction.Up: draw.DrawGradientRectangle(area, b, b, a, a); break;
            case Direction.Right: draw.DrawGradientRectangle(area, a, b, b, a); break;
            case Direction.Left: draw.DrawGradientRectangle(area, b, a, a, b); break;
            default: draw.DrawGradientRectangle(area, a, a, b, b); break;
        }
    }
}

/// <summary>Diagonal stripes of one colour: a hatch marking an area as special (pending, locked).</summary>
public sealed class TVFillHatch : TVFill
{
    private readonly Func<Color> colour;

    /// <param name="spacing">The distance between stripes.</param>
    /// <param name="thickness">How wide each stripe is.</param>
    public TVFillHatch(Func<Color> colour, float spacing, float thickness)
    {
        this.colour = colour ?? (() => Color.Transparent);
        Spacing = Math.Max(1f, spacing);
        Thickness = thickness;
    }

    public float Spacing { get; }
    public float Thickness { get; }

    public override void Draw(DrawManager draw, RectangleF area)
    {
        if (area.Width <= 0 || area.Height <= 0) return;
        var c = colour();
        draw.PushClip(area);
        for (float x = area.X - area.Height; x < area.Right; x += Spacing)
            draw.DrawThickLine(new Vector2(x, area.Bottom), new Vector2(x + area.Height, area.Y), Thickness, c);
        draw.PopClip();
    }
}

/// <summary>A texture stretched over the area, tinted.</summary>
public sealed class TVFillImage : TVFill
{
    public TVFillImage(Texture2D texture, Color? tint = null)
    {
        Texture = texture;
        Tint = tint ?? Color.White;
    }

    public Texture2D Texture { get; set; }
    public Color Tint { get; set; }

    public override void Draw(DrawManager draw, RectangleF area) => draw.DrawTexture(Texture, area, null, Tint);
}

/// <summary>The outline of a looped region: a border with the loop's repeats marked by thin dividers.</summary>
public sealed class TVFillLoopOutline : TVFill
{
    public TVFillLoopOutline(Color colour, float thickness = 1f)
    {
        Colour = colour;
        Thickness = thickness;
    }

    public Color Colour { get; set; }
    public float Thickness { get; set; }

    /// <summary>Where each repeat after the first begins, as fractions of the width.</summary>
    public float[] Repeats { get; set; } = Array.Empty<float>();

    public override void Draw(DrawManager draw, RectangleF area)
    {
        draw.DrawRectangleOutline(area, Thickness, Colour);
        foreach (var at in Repeats)
            draw.DrawFilledRectangle(new RectangleF(area.X + area.Width * at, area.Y, Thickness, area.Height), Colour * 0.6f);
    }
}

/// <summary>What a border is painted with.</summary>
public abstract class TVBorderFill : TraitValue
{
    /// <summary>Paints a border <paramref name="thickness"/> wide inside <paramref name="area"/>.</summary>
    public abstract void Draw(DrawManager draw, RectangleF area, float thickness);
}

/// <summary>A border of one colour.</summary>
public sealed class TVBorderColorFill : TVBorderFill
{
    private readonly Func<Color> colour;

    public TVBorderColorFill(Color colour) => this.colour = () => colour;
    public TVBorderColorFill(Func<Color> colour) => this.colour = colour ?? (() => Color.Transparent);

    public Color Color => colour();

    public override void Draw(DrawManager draw, RectangleF area, float thickness) => draw.DrawRectangleOutline(area, thickness, Color);
}
