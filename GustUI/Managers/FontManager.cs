using FontStashSharp;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace GustUI.Managers;

/// <summary>
/// Turns a <see cref="TVFont"/> into a FontStashSharp font. A family names a TrueType file,
/// looked up beside the program, then in the system's font folders; a family that can't be
/// found falls back to the UI's sans.
/// </summary>
public sealed class FontManager
{
    private static readonly string[] Folders =
    {
        Path.Combine(AppContext.BaseDirectory, "Content", "Fonts"),
        "/usr/share/fonts/truetype/dejavu",
        "/usr/share/fonts/TTF",
        "/usr/share/fonts/dejavu",
    };

    private readonly Dictionary<string, FontSystem> systems = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The font to draw <paramref name="font"/> with; null only when no font file exists at all.</summary>
    public SpriteFontBase Get(TVFont font)
    {
        font ??= Resources.StaticResources.Theme.UiFontSmall;
        var system = SystemFor(font.Family);
        return system?.GetFont(Math.Max(1f, font.Size));
    }

    /// <summary>How much room <paramref name="text"/> takes on one line, in logical pixels.</summary>
    public Vector2 Measure(TVFont font, string text)
    {
        if (string.IsNullOrEmpty(text)) return new Vector2(0, LineHeight(font));
        if (UIFont.IsSymbolFamily(font?.Family)) return new Vector2(font.Size * UIFont.VisibleLength(text), font.Size);
        var f = Get(font);
        if (f == null) return new Vector2(text.Length * (font?.Size ?? 13) * 0.6f, font?.Size ?? 13);
        var size = f.MeasureString(UIFont.WithoutIcons(text));
        return new Vector2(size.X, Math.Max(size.Y, f.LineHeight));
    }

    /// <summary>The same as <see cref="Measure"/>: kept under the name the files call it by.</summary>
    public Vector2 MeasureSdfText(TVFont font, string text) => Measure(font, text);

    public float LineHeight(TVFont font)
    {
        if (UIFont.IsSymbolFamily(font?.Family)) return font.Size;
        return Get(font)?.LineHeight ?? font?.Size ?? 13;
    }

    private FontSystem SystemFor(string family)
    {
        family = string.IsNullOrWhiteSpace(family) || UIFont.IsSymbolFamily(family) ? Theme.SansFamily : family;
        if (systems.TryGetValue(family, out var known)) return known;
        var file = Find(family) ?? Find(family.Contains("bold", StringComparison.OrdinalIgnoreCase) ? Theme.BoldFamily : Theme.SansFamily);
        FontSystem system = null;
        if (file != null)
        {
            system = new FontSystem();
            system.AddFont(File.ReadAllBytes(file));
        }
        systems[family] = system;
        return system;
    }

    private static string Find(string family)
    {
        if (Path.IsPathRooted(family) && File.Exists(family)) return family;
        foreach (var folder in Folders)
        {
            var path = Path.Combine(folder, family);
            if (File.Exists(path)) return path;
        }
        return null;
    }
}
