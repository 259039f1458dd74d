using GustUI.Elements;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>
/// The mute / solo / arm detail every roster row and the mixer strip's head share -
/// one widget, so the mixer and the channel picker cannot drift apart.
/// </summary>
/// <remarks>
/// Its interaction and the keys behind it stay with the caller: only the drawn state is shared.
/// </remarks>
public static class StateChip
{
    /// <summary>A detail chip's width and height - small enough for a roster row, wide enough to mean something.</summary>
    public const int Width = 22;
    /// <summary>
    /// The caller passes w and h to Build, so these are sizes to use, not limits Build enforces.
    /// </summary>
    public const int Height = 18;

    /// <summary>An unlit chip's fill.</summary>
    public static Color OffFill => GustUI.Resources.StaticResources.Theme.SurfaceRaised;

    /// <summary>A chip's border, lit or unlit.</summary>
    public static Color Border => GustUI.Resources.StaticResources.Theme.SurfaceBorder;

    /// <summary>A lit mute - red: nothing from this chain.</summary>
    public static Color MuteOn => GustUI.Resources.StaticResources.Theme.AccentMuteOn;

    /// <summary>A lit solo - yellow: this one only.</summary>
    public static readonly Color SoloOn = new(196, 168, 60);

    /// <summary>An unlit label's colour - the theme's secondary text.</summary>
    private static Color OffText => GustUI.Resources.StaticResources.Theme.SecondaryText;

    /// <summary>A chip's rectangle and its label, added under <paramref name="parent"/>.</summary>
    /// <remarks>
    /// The caller wires its own click. The chip is added under <paramref name="name"/>, so the
    /// row's interaction follows the chip rather than its position.
    /// </remarks>
    public static (FilledRectangleElement Chip, TextElement Label) Build(
        Element parent, int x, int y, int w, int h, string glyph,
        TVFont font, string name, string tooltip)
    {
        // Colours read from the live theme, so a theme change repaints the chip.
        var chip = new FilledRectangleElement(x, y, w, h,
            new TVFillRoundedColor(() => OffFill, backgroundRadiusDial: 0, borderColor: () => Border, borderThickness: 1));
        // The chip is registered under name, so callers find it by name rather than by index.
        parent.AddChild(chip, name);

        // No wrapping, so a glyph wider than the chip stays on one line.
        var label = new TextElement { WordWrap = false };

        label.ElementTrait<TextTrait>().Set(new TVText(glyph));
        label.ElementTrait<FontTrait>().Set(font);
        label.ElementTrait<ForegroundColorTrait>().Set(new TVColor(() => OffText));

        // Full-height, centred - horizontally too, over the padded width.
        label.ElementTrait<SizeTrait>().Set(new TVVector(w, 20));
        // The label box is 20 tall, and the offset centres about 14 pixels of text. When h is 18
        // the offset is 2; when h is under 14 it is 0.
        label.ElementTrait<PositionTrait>().Set(new TVVector(0, System.Math.Max(0, (h - 14) / 2)));
        label.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = GustUI.TraitValues.HorizontalAlignment.Center });
        chip.AddChild(label, "label");

        // A null or empty tooltip attaches nothing.
        if (!string.IsNullOrEmpty(tooltip))
        {
            TooltipElement.Attach(chip, tooltip);
        }

        return (chip, label);
    }

    /// <summary>Repaints a chip's fill to say what is engaged, and its label with it.</summary>
    /// <remarks>
    /// offFill lets a caller go transparent off-state over its own fill, without three
    /// nearly-identical widgets.
    /// </remarks>
    public static void Paint(
        FilledRectangleElement? chip, TextElement? label,
        bool engaged, Color onFill, Color? offFill = null)
    {
        // This replaces the fill that Build set up. Build's fill had radius 0; a painted chip
        // takes VisualRadiusTheme.Default. engaged and onFill are fixed at this call, while
        // OffFill and Border are still read from the live theme.
        chip?.ElementTrait<BackgroundFillTrait>().Set(new TVFillRoundedColor(() => engaged ? onFill : offFill ?? OffFill, backgroundRadiusDial: VisualRadiusTheme.Default, borderColor: () => Border, borderThickness: 1));
        // An engaged label is always white, whatever onFill is.
        label?.ElementTrait<ForegroundColorTrait>().Set(new TVColor(() => engaged ? Color.White : OffText));
    }
}
