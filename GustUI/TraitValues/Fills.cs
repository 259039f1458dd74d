using GustUI.Managers;
using Microsoft.Xna.Framework;

namespace GustUI.TraitValues;

/// <summary>How an area is painted.</summary>
public abstract class TVFill : TraitValue
{
    /// <summary>Paints <paramref name="area"/> (window coordinates).</summary>
    public abstract void Draw(DrawManager draw, RectangleF area);
}

/// <summary>One flat colour.</summary>
public class TVFillSolidColor : TVFill
{
    private readonly Func<Color> colour;

    public TVFillSolidColor(Color colour) => this.colour = () => colour;
    public TVFillSolidColor(Func<Color> colour) => this.colour = colour ?? (() => Color.Transparent);

    public Color Color => colour();

    public override void Draw(DrawManager draw, RectangleF area)
        => draw.DrawFilledRectangle(area, Color);
}

/// <summary>How round a fill's corners are, as the theme decides.</summary>
public enum VisualRadiusTheme
{
    /// <summary>Square corners.</summary>
    Square = 0,
    /// <summary>The theme's usual corner radius.</summary>
    Default = 1,
}

/// <summary>A colour with rounded corners and an optional border.</summary>
public class TVFillRoundedColor : TVFill
{
    /// <summary>The corner radius <see cref="VisualRadiusTheme.Default"/> stands for.</summary>
    public const float DefaultRadius = 4f;

    private Func<Color> colour;
    private Func<Color> border;

    public TVFillRoundedColor() : this(() => Color.Transparent, 0) { }

    public TVFillRoundedColor(Color colour, float radius, Color? borderColor = null, int borderSize = 0)
        : this(() => colour, radius, borderColor is Color b ? () => b : null, borderSize) { }

    public TVFillRoundedColor(Color colour, float radius, Func<Color> borderColor, int borderSize = 1)
        : this(() => colour, radius, borderColor, borderSize) { }

    public TVFillRoundedColor(Func<Color> colour, float radius, Func<Color> borderColor = null, int outlineSize = 1)
    {
        this.colour = colour ?? (() => Color.Transparent);
        border = borderColor;
        Radius = radius;
        BorderSize = outlineSize;
    }

    /// <summary>The same fill, its border named an outline.</summary>
    public TVFillRoundedColor(Func<Color> colour, float rounding, Func<Color> outlineColorProvider, float outlineThickness)
        : this(colour, rounding, outlineColorProvider, (int)MathF.Round(outlineThickness)) { }

    /// <summary>The same fill, its radius one of the theme's.</summary>
    public TVFillRoundedColor(Func<Color> colour, VisualRadiusTheme backgroundRadiusDial, Func<Color> borderColor, float borderThickness)
        : this(colour, backgroundRadiusDial == VisualRadiusTheme.Default ? DefaultRadius : 0f, borderColor, (int)MathF.Round(borderThickness)) { }

    public float Radius { get; set; }
    public int BorderSize { get; set; }

    public Color Color
    {
        get => colour();
        set => colour = () => value;
    }

    public Color BorderColor
    {
        get => border?.Invoke() ?? Color.Transparent;
        set => border = () => value;
    }

    public override void Draw(DrawManager draw, RectangleF area)
    {
        if (BorderSize > 0 && border != null)
        {
            draw.DrawRoundedRectangle(area, Radius, BorderColor);
            var inner = new RectangleF(area.X + BorderSize, area.Y + BorderSize,
                area.Width - BorderSize * 2, area.Height - BorderSize * 2);
            draw.DrawRoundedRectangle(inner, Math.Max(0, Radius - BorderSize), Color);
        }
        else
        {
            draw.DrawRoundedRectangle(area, Radius, Color);
        }
    }
}

/// <summary>
/// A button's three looks: resting, under the pointer and held down. The element
/// picks one each frame.
/// </summary>
public sealed class TVSmartFill : TVFill
{
    public ButtonStates States { get; set; }

    /// <summary>Which look the element drawing it is in.</summary>
    public enum State { Normal, Hovered, Pressed }

    public TVFill For(State state) => state switch
    {
        State.Pressed => States?.PressedFill ?? States?.NormalFill,
        State.Hovered => States?.HoveredFill ?? States?.NormalFill,
        _ => States?.NormalFill,
    };

    public override void Draw(DrawManager draw, RectangleF area)
        => States?.NormalFill?.Draw(draw, area);
}

/// <summary>A rectangle in floating-point window coordinates.</summary>
public readonly record struct RectangleF(float X, float Y, float Width, float Height)
{
    public float Right => X + Width;
    public float Bottom => Y + Height;

    public bool Contains(Vector2 p) => p.X >= X && p.Y >= Y && p.X < Right && p.Y < Bottom;

    public RectangleF Intersect(RectangleF other)
    {
        float x = Math.Max(X, other.X), y = Math.Max(Y, other.Y);
        float r = Math.Min(Right, other.Right), b = Math.Min(Bottom, other.Bottom);
        return new RectangleF(x, y, Math.Max(0, r - x), Math.Max(0, b - y));
    }

    public static implicit operator RectangleF(Rectangle r) => new(r.X, r.Y, r.Width, r.Height);

    public Rectangle ToRectangle() => new((int)MathF.Floor(X), (int)MathF.Floor(Y),
        (int)MathF.Ceiling(Width), (int)MathF.Ceiling(Height));
}
