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
}
