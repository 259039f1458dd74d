/*
 * Builds the element shown at the left of a file-browser row. For tests its cases in a fixed order
 * and returns on the first match, so the earlier cases win over the later ones. The font glyphs go
 * through Glyph, while the two marks are element types that are positioned and sized in place.
 */
using GustUI;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// Picks the icon for a file-browser row: a folder glyph, the project mark,
/// the legacy mark on .eez/.eee and in a songs folder, and a neutral
/// symbol elsewhere.
internal static class FileTypeIcon
{
    /// <summary>
    /// Null gives false, and the match ignores case, so "TRACK.EEE" counts.
    /// </summary>
    internal static bool IsLegacy(string name)
        => name is not null
           && (name.EndsWith(".eez", StringComparison.OrdinalIgnoreCase)
               || name.EndsWith(".eee", StringComparison.OrdinalIgnoreCase));

    internal static bool IsProject(string name)
        => name is not null && name.EndsWith(".ezproj", StringComparison.OrdinalIgnoreCase);

    internal static Element For(string name, bool isFolder, bool songsOnly, float x, float y, float size, Color glyphColor)
    {
        // Folders are tested first, so a folder whose name ends in ".ezproj" or ".eez" still gets
        // the folder glyph.
        if (isFolder)
        {
            return Glyph(UIFont.Fluent.Icon(0xE8B7), x, y, size, glyphColor, StaticResources.Theme.AltSymbolFont.Family);
        }
        if (IsProject(name))
        {
            Element mark = LogoMark.Still((int)size);
            mark.Set<PositionTrait>(new TVVector(x, y));
            mark.Set<SizeTrait>(new TVVector(size, size));
            return mark;
        }
        // When songsOnly is set, every remaining file that is not a project gets the legacy mark,
        // whatever its extension.
        if (IsLegacy(name) || songsOnly)
        {
            var mark = new LegacyMark((int)size);
            mark.Set<PositionTrait>(new TVVector(x, y));
            mark.Set<SizeTrait>(new TVVector(size, size));
            return mark;
        }
        return Glyph(UIFont.Icon(UIFont.Symbol.insert_drive_file), x, y, size, glyphColor, StaticResources.Theme.SymbolFont.Family);
    }

    private static Element Glyph(string text, float x, float y, float size, Color color, string family)
    {
        var glyph = new TextElement { WordWrap = false };
        glyph.Set<PositionTrait>(new TVVector(x, y));
        glyph.Set<SizeTrait>(new TVVector(size, size));
        // The glyph's point size comes from the theme's small UI font, not from size; size only
        // sets the box the glyph is centred in.
        glyph.Set<FontTrait>(new TVFont { Family = family, Size = StaticResources.Theme.UiFontSmall.Size, Border = 0 });
        glyph.Set<ForegroundColorTrait>(new TVColor(color));
        glyph.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = GustUI.TraitValues.HorizontalAlignment.Center });
        glyph.Set<TextTrait>(new TVText(text));
        return glyph;
    }
}
