using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Models;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using System.Runtime.InteropServices;

namespace RalriTor;

/// <summary>
/// The add affordances carry one *circled plus* - the same glyph as the Add
/// Module button, so the two kinds of add read as one - drawn as a rounded
/// hairline *ring* in the accent over the hosting surface.
/// The ring states its own boundary against whatever the host puts behind it.
///
/// <para>
/// Every affordance builds this and differs only in what surrounds it.
/// </para>
/// </summary>
internal static class AddCircle
{
    internal const int Diameter = 22;
    private const float RestAlpha = 0.4f;

    /// <summary>
    /// Builds the mark into <paramref name="host"/>, **centred** on it, and
    /// optionally an action: hovering brightens the *whole* mark - ring and
    /// sign together - and a click runs it. The whole host is the hit area,
    /// not just the ring, so its corners still reach past it.
    /// </summary>
    /// <remarks>
    /// Centred on the size the host has when this runs.
    /// </remarks>
    internal static Element Attach(
        Element host,
        Func<Color> accent,
        Func<Color> backdrop,
        string? tooltip,
        Action<ClickEventArgs>? onClick)
    {
        var area = host.GetSize().AsXna;
        // Centred by offset from the host's top-left: a 40 by 30 host puts the ring at (9, 4). A
        // host smaller than 22 gives a negative offset, so the ring spills past its edges.
        var cx = (area.X - Diameter) / 2;
        var cy = (area.Y - Diameter) / 2;

        // At rest the ring and the sign both use the accent at 0.4, the same value the exit
        // handler paints back, so leaving returns the mark to exactly how it was built.
        var ring = new FilledRectangleElement(0, 0, Diameter, Diameter,
            new TVFillRoundedColor(backdrop, Diameter, () => accent() * RestAlpha));
        ring.ElementTrait<PositionTrait>().Set(new TVVector(cx, cy));
        host.AddChild(ring, "add-circle");

        var sign = new TextElement { WordWrap = false };
        sign.ElementTrait<TextTrait>().Set(new TVText(UIFont.Icon(UIFont.Symbol.PlusCircle)));
        sign.ElementTrait<FontTrait>().Set(new TVFont
        {
            Family = StaticResources.Theme.SymbolFont.Family,
            Size = 9.24f,
            Border = 0
        });
        sign.ElementTrait<ForegroundColorTrait>().Set(new TVColor(() => accent() * RestAlpha));
        sign.ElementTrait<SizeTrait>().Set(new TVVector(Diameter, Diameter));
        // Down by the font's own lift, so the mark sits where it is centred
        // rather than where the ink starts - only ever down, never up.
        sign.ElementTrait<PositionTrait>().Set(new TVVector(0, Math.Max(0f, 4.88f)));
        sign.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
        ring.AddChild(sign, "add-glyph");

        // Over the whole host: the brightening reads the pointer over the *hit
        // area*, not only over the ring's pixels - so hovering straight at the
        // sign (or the host's corners) lights it too.
        host.AddTrait<OnEnterTrait>().Set(new TVEvent<ClickEventArgs>(_ => Paint(ring, sign, accent, backdrop, 1f)));
        host.AddTrait<OnExitTrait>().Set(new TVEvent<ClickEventArgs>(_ => Paint(ring, sign, accent, backdrop, RestAlpha)));

        // Without an action the mark still brightens on hover, and a release does nothing.
        if (onClick != null)
            host.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(args => onClick(args)));
        if (!string.IsNullOrEmpty(tooltip))
            TooltipElement.Attach(host, tooltip);

        return host;
    }

    /// <summary>
    /// Replaces both fills with one alpha, so ring and sign never disagree. XNA's Color times a
    /// float scales all four channels: opaque (200, 100, 0) at 0.4 becomes (80, 40, 0, 102).
    /// </summary>
    private static void Paint(
        FilledRectangleElement ring,
        TextElement sign,
        Func<Color> accent,
        Func<Color> backdrop,
        float alpha)
    {
        ring.ElementTrait<BackgroundFillTrait>().Set(new TVFillRoundedColor(
            backdrop,
            Diameter,
            () => accent() * alpha));
        sign.ElementTrait<ForegroundColorTrait>().Set(new TVColor(() => accent() * alpha));
    }
}
