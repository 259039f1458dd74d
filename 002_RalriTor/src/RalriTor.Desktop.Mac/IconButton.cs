/*
 * Builds clickable icon buttons: a filled rectangle added to the parent under the given name,
 * holding one horizontally centred text glyph sized from the button height. Both public Build
 * overloads wrap their colour in a TVColor and hand off to BuildCore, which adds the glyph,
 * tooltip and pointer handlers. Click handling is registered only when onClick is given.
 */
using GustUI.Elements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using System;

namespace RalriTor;

/// <summary>
/// Icon-control button. A button is a theme-filled rectangle carrying one centred glyph
/// element, with an optional tooltip and a click that fires on pointer release.
/// </summary>
public static class IconButton
{
    /// <summary>Parent-local side length of a default icon button.</summary>
    public const int Size = 16;

    private static TVFont FontFor(int height)
    {
        // Font size is 62% of the button height, clamped between 7 and the theme's small UI font
        // size; for height 16 this gives 9.92 unless the theme size is smaller.
        return new TVFont
        {
            Family = StaticResources.Theme.SymbolFont.Family,
            Size = Math.Max(7f, Math.Min(StaticResources.Theme.UiFontSmall.Size, height * 0.62f)),
            Border = 0
        };
    }

    /// <summary>Icon-button builder for a dynamic foreground colour.</summary>
    public static FilledRectangleElement Build(Element parent, int x, int y, int w, int h,
        string icon, Func<Color> colour, TVFill fill, string name, string? tooltip, Action? onClick)
    {
        return BuildCore(parent, x, y, w, h, icon, new TVColor(colour), fill, name, tooltip, onClick);
    }

    /// <summary>Icon-button builder for a fixed foreground colour.</summary>
    public static FilledRectangleElement Build(Element parent, int x, int y, int w, int h,
        string icon, Color colour, TVFill fill, string name, string? tooltip, Action? onClick)
    {
        return BuildCore(parent, x, y, w, h, icon, new TVColor(colour), fill, name, tooltip, onClick);
    }

    private static FilledRectangleElement BuildCore(Element parent, int x, int y, int w, int h,
        string icon, TVColor colour, TVFill fill, string name, string? tooltip, Action? onClick)
    {
        var button = new FilledRectangleElement(x, y, w, h, fill, 0, null);
        parent.AddChild(button, name);
        var glyph = new TextElement { WordWrap = false };
        glyph.ElementTrait<TextTrait>().Set(new TVText(icon));
        glyph.ElementTrait<FontTrait>().Set(FontFor(h));
        glyph.ElementTrait<ForegroundColorTrait>().Set(colour);
        glyph.ElementTrait<SizeTrait>().Set(new TVVector(w, h));
        // Vertical offset uses the same 0.62 ratio less 3 pixels, halved; for h = 16 it is (16 -
        // 9.92 - 3) / 2 = 1.54, and it is clamped to 0 for small heights.
        glyph.ElementTrait<PositionTrait>().Set(new TVVector(0f, Math.Max(0f, (h - h * 0.62f - 3f) / 2f)));
        glyph.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
        button.AddChild(glyph, "glyph");
        // A null or empty tooltip attaches nothing.
        if (!string.IsNullOrEmpty(tooltip))
            TooltipElement.Attach(button, tooltip!);
        if (onClick != null)
        {
            // Press only captures the pointer; the callback runs on release.
            button.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => button.CapturePointer()));
            button.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => onClick()));
        }

        return button;
    }
}
