using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace GustUI.Managers;

/// <summary>
/// The pointer. Until an atlas of pointer art is registered the system pointer is used, shaped
/// as near as the system allows to what is asked for; once one is, the toolkit draws the pointer
/// itself, over everything, and hides the system's. Each frame the pointer starts as the
/// hovered element's <see cref="Traits.CursorTrait"/> (the arrow when none) and a view may
/// override it with <see cref="Use"/>.
/// </summary>
public static class CursorManager
{
    private static Texture2D atlas;
    private static Dictionary<string, Rectangle> regions = new(StringComparer.OrdinalIgnoreCase);
    private static Vector2 hotspot;
    private static string wanted;
    private static MouseCursor systemShown;
    private static MouseCursor hidden;

    /// <summary>The scale the art is drawn at when nobody has changed the pointer size.</summary>
    public const float AuthoredScale = 0.5f;

    /// <summary>How large the drawn pointer is, relative to its art.</summary>
    public static float Scale { get; set; } = AuthoredScale;

    /// <summary>Whether pointer art has been registered.</summary>
    public static bool Ready => atlas != null;

    /// <summary>How many pointer shapes the registered art holds.</summary>
    public static int Count => regions.Count;

    /// <summary>The name of the pointer drawn last, or null when the system's is showing.</summary>
    public static string LastDrawn { get; private set; }

    /// <summary>The window is not in front, so the pointer belongs to the system.</summary>
    public static bool Suppressed { get; internal set; }

    /// <summary>Draw the toolkit's pointer even while <see cref="Suppressed"/> (for screenshots of a window in the back).</summary>
    public static bool DrawWhileSuppressed { get; set; }

    /// <summary>Takes the pointer art: an atlas, each shape's cell by name, and the hotspot within a cell.</summary>
    public static void Register(Texture2D texture, IDictionary<string, Rectangle> cells, Vector2 cellHotspot)
    {
        regions = new Dictionary<string, Rectangle>(cells ?? new Dictionary<string, Rectangle>(), StringComparer.OrdinalIgnoreCase);
        hotspot = cellHotspot;
        atlas = texture;
    }

    /// <summary>Shows the pointer named <paramref name="name"/> for this frame.</summary>
    public static void Use(string name) => wanted = name;

    /// <summary>Starts a frame with the pointer the hovered element asks for.</summary>
    internal static void BeginFrame(string fromHover) => wanted = fromHover;

    /// <summary>The pointer asked for this frame, null for the arrow.</summary>
    public static string Current => wanted;

    /// <summary>Draws the pointer at <paramref name="mouse"/> (logical pixels), last thing in the frame.</summary>
    internal static void Draw(DrawManager draw, Vector2 mouse, bool inWindow)
    {
        string name = wanted ?? "Arrow";
        bool drawOwn = Ready && inWindow && (!Suppressed || DrawWhileSuppressed)
            && (regions.ContainsKey(name) || regions.ContainsKey("Arrow"));
        if (drawOwn)
        {
            if (!regions.TryGetValue(name, out var cell))
            {
                name = "Arrow";
                cell = regions[name];
            }
            float scale = Scale / Math.Max(0.01f, draw.RenderScale);
            var at = mouse - hotspot * scale;
            draw.DrawTexture(atlas, new TraitValues.RectangleF(at.X, at.Y, cell.Width * scale, cell.Height * scale), cell, Color.White);
            LastDrawn = name;
            ShowSystem(Hidden());
        }
        else
        {
            LastDrawn = null;
            ShowSystem(SystemShape(name).Handle);
        }
    }

    private static MouseCursor Hidden()
    {
        if (hidden == null && atlas != null)
        {
            var clear = new Texture2D(atlas.GraphicsDevice, 1, 1);
            clear.SetData(new[] { Color.Transparent });
            hidden = MouseCursor.FromTexture2D(clear, 0, 0);
        }
        return hidden ?? MouseCursor.Arrow;
    }

    /// <summary>The nearest system shape to a named pointer.</summary>
    private static Cursor SystemShape(string name) => name switch
    {
        "ResizeHorizontal" or "TrimLeft" or "TrimRight" or "LoopStart" or "LoopEnd" => Cursors.SizeWE,
        "ResizeVertical" => Cursors.SizeNS,
        "Move" or "PanHand" or "SlipAudio" => Cursors.SizeAll,
        "PointingHand" or "BrowserDrag" => Cursors.Hand,
        "Text" or "IBeam" => Cursors.IBeam,
        "Marquee" or "MidiDraw" or "AutomationDraw" => Cursors.Crosshair,
        "Wait" => Cursors.Wait,
        _ => Cursors.Arrow,
    };

    private static void ShowSystem(MouseCursor cursor)
    {
        if (ReferenceEquals(cursor, systemShown)) return;
        systemShown = cursor;
        try { Mouse.SetCursor(cursor); }
        catch (Exception) { }
    }
}
