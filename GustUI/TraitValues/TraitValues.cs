using Microsoft.Xna.Framework;

namespace GustUI.TraitValues;

/// <summary>What a trait holds. Values are small objects, replaced rather than mutated.</summary>
public abstract class TraitValue
{
    /// <summary>Text stands for a text value wherever a value is taken.</summary>
    public static implicit operator TraitValue(string text) => new TVText(text);
}

/// <summary>A point or a size, in logical pixels.</summary>
public sealed class TVVector : TraitValue
{
    public float X { get; set; }
    public float Y { get; set; }

    public TVVector() { }

    public TVVector(float x, float y)
    {
        X = x;
        Y = y;
    }

    public TVVector(Vector2 v) : this(v.X, v.Y) { }

    public Vector2 AsXna => new(X, Y);

    public static implicit operator Vector2(TVVector v) => v == null ? Vector2.Zero : new Vector2(v.X, v.Y);
    public static implicit operator TVVector(Vector2 v) => new(v.X, v.Y);

    public override string ToString() => $"({X}, {Y})";
}

/// <summary>A colour, fixed or read each time it is drawn.</summary>
public sealed class TVColor : TraitValue
{
    private readonly Func<Color> source;

    public TVColor(Color colour) => source = () => colour;
    public TVColor(Func<Color> colour) => source = colour ?? (() => Color.White);

    public Color Value => source();

    /// <summary>The colour now, as XNA takes it.</summary>
    public Color AsXna => source();
}

/// <summary>A line of text, fixed or read each time it is drawn.</summary>
public sealed class TVText : TraitValue
{
    private readonly Func<string> source;

    public TVText(string text) { var fixedText = text ?? ""; source = () => fixedText; }
    public TVText(Func<string> text) => source = text ?? (() => "");

    public string Text => source() ?? "";
}

/// <summary>A font: its family (a font file name), pixel size and outline.</summary>
public sealed class TVFont : TraitValue
{
    public string Family { get; set; } = "";
    public float Size { get; set; } = 14;
    public float Border { get; set; }
    public Color BorderColor { get; set; } = Color.Black;
}

/// <summary>A whole number.</summary>
public sealed class TVInt : TraitValue
{
    public int Value { get; set; }

    public TVInt(int value) => Value = value;
}

public enum HorizontalAlignment
{
    Left,
    Center,
    Right,
    // The other spellings callers use.
    LEFT = Left,
    CENTER = Center,
    Centre = Center,
    center = Center,
    Middle = Center,
}

public enum VerticalAlignment
{
    Top,
    Center,
    Bottom,
}

public sealed class TVHorizontalAlignment : TraitValue
{
    public HorizontalAlignment Alignment { get; set; }
}

public sealed class TVVerticalAlignment : TraitValue
{
    public VerticalAlignment Alignment { get; set; }
}

/// <summary>A handler a trait calls when its event happens.</summary>
public sealed class TVEvent<TArgs> : TraitValue
{
    private readonly Action<TArgs> handler;

    public TVEvent(Action<TArgs> handler) => this.handler = handler;

    public void Invoke(TArgs args) => handler?.Invoke(args);
}
