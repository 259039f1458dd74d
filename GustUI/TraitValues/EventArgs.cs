using GustUI.Elements;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace GustUI.TraitValues;

/// <summary>What a pointer event hands its handler.</summary>
public class ClickEventArgs
{
    /// <summary>The element whose trait fired.</summary>
    public Element Element { get; init; }

    /// <summary>The pointer in window coordinates.</summary>
    public TVVector GlobalMousePosition { get; init; } = new();

    /// <summary>The pointer relative to <see cref="Element"/>'s top-left corner.</summary>
    public TVVector RelativeMousePosition { get; init; } = new();

    public MouseState MouseState { get; init; }

    /// <summary>1 for a single click, 2 for a double click.</summary>
    public int ClickCount { get; init; } = 1;
}

/// <summary>What a wheel event hands its handler.</summary>
public sealed class ScrollEventArgs : ClickEventArgs
{
    /// <summary>Wheel movement since the last frame, in wheel units (120 a notch).</summary>
    public int ScrollWheelDelta { get; init; }
}
