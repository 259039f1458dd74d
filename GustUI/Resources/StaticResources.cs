using GustUI.Elements;
using GustUI.Managers;
using Microsoft.Xna.Framework.Graphics;

namespace GustUI.Resources;

/// <summary>
/// The toolkit's shared state, set up once by the program after the graphics device exists:
/// the device, the root window, the theme, fonts, input and drawing.
/// </summary>
public static class StaticResources
{
    public static GraphicsDevice GraphicsDevice { get; set; }

    /// <summary>The element every screen hangs from, sized to the window.</summary>
    public static WindowElement RootWindow { get; set; }

    public static Theme Theme { get; set; } = new();

    public static FontManager FontManager { get; set; } = new();

    public static InputManager InputManager { get; set; }

    public static DrawManager DrawManager { get; set; }

    /// <summary>What the tree draws to help see its layout.</summary>
    public static DebugMode DebugMode { get; set; }

    /// <summary>The toolkit's shared looks.</summary>
    public static Toolkit Toolkit { get; } = new();
}

/// <summary>Looks the toolkit hands out to every screen alike.</summary>
public sealed class Toolkit
{
    private ButtonStates active;

    /// <summary>A button's looks while it is switched on: the accent colour, brighter under the pointer.</summary>
    public ButtonStates ActiveButtonStates() => active ??= new ButtonStates
    {
        NormalFill = new TraitValues.TVFillRoundedColor(() => StaticResources.Theme.AccentSelection, 4),
        HoveredFill = new TraitValues.TVFillRoundedColor(() => Microsoft.Xna.Framework.Color.Lerp(StaticResources.Theme.AccentSelection, Microsoft.Xna.Framework.Color.White, 0.15f), 4),
        PressedFill = new TraitValues.TVFillRoundedColor(() => Microsoft.Xna.Framework.Color.Lerp(StaticResources.Theme.AccentSelection, Microsoft.Xna.Framework.Color.Black, 0.15f), 4),
    };
}
