/*
 * Builds clickable buttons on top of a filled rectangle. Every constructor funnels into the
 * six-argument one, which stores the label colour and click handler, puts the label in the text
 * trait and a theme font in the font trait, and registers a mouse-release handler that passes the
 * click on only while the button is enabled. Draw picks the smart fill's state from enabled,
 * pressed and hovered, centres the label, then draws the children, all at a lowered opacity when
 * the button is disabled. SplitButtonElement adds a transparent child at the right edge whose own
 * release handler runs a second callback. It shows a chevron there and draws a thin divider after
 * the base button.
 */
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>A labelled button: its smart fill shows rest, hover and press; a release on it runs its click.</summary>
public class BasicButtonElement : FilledRectangleElement
{
    /// <summary>
    /// Called on every draw, so a colour given as a function can change between frames without
    /// rebuilding the button. The Color overloads wrap a fixed colour in a lambda.
    /// </summary>
    private readonly Func<Color> labelColor;
    /// <summary>
    /// May be null, in which case Clicked runs nothing.
    /// </summary>
    private readonly TVEvent<ClickEventArgs> onclick;
    private bool enabled = true;

    /// <summary>
    /// The cast gives the null a type, so the call binds to a constructor that takes a click
    /// handler.
    /// </summary>
    public BasicButtonElement(string label, Func<Color> labelColor, TVFill states, TVVector location, TVVector size)
        : this(label, labelColor, states, location, size, (TVEvent<ClickEventArgs>)null)
    {
    }

    public BasicButtonElement(string label, Color labelColor, TVFill states, TVVector location, TVVector size,
        TVEvent<ClickEventArgs> onclick)
        : this(label, () => labelColor, states, location, size, onclick)
    {
    }

    /// <summary>
    /// A null location falls back to the origin, and a null size falls back to 100 by 32.
    /// </summary>
    public BasicButtonElement(string label, Func<Color> labelColor, TVFill states, TVVector location, TVVector size,
        TVEvent<ClickEventArgs> onclick)
        : base(location?.X ?? 0, location?.Y ?? 0, size?.X ?? 100, size?.Y ?? 32, states)
    {
        // A null colour function becomes white, so DrawLabel can always call it.
        this.labelColor = labelColor ?? (() => Color.White);
        this.onclick = onclick;
        // A null label is stored as an empty string, which DrawLabel skips.
        Set<TextTrait>(new TVText(label ?? ""));
        Set<FontTrait>(StaticResources.Theme.UiFontSecondary);
        // Registering the release handler as a trait also makes TakesPointer true. Clicked then
        // filters the click by the enabled flag.
        ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(Clicked));
        SwallowsPointer = true;
    }

    /// <summary>The same button, with a tooltip and a font of its own when given.</summary>
    public BasicButtonElement(string text, Func<Color> textColor, TVFill fill, TVVector position, TVVector size,
        TVEvent<ClickEventArgs> onClick, string tooltip = null, TVFont font = null)
        : this(text, textColor, fill, position, size, onClick)
    {
        // A tooltip is attached only for non-empty text.
        if (!string.IsNullOrEmpty(tooltip)) TooltipElement.Attach(this, tooltip);
        // This runs after the chained constructor, so it replaces the theme font set there.
        if (font != null) Set<FontTrait>(font);
    }

    public BasicButtonElement(string text, Color textColor, TVFill fill, TVVector position, TVVector size,
        TVEvent<ClickEventArgs> onClick, string tooltip = null, TVFont font = null)
        : this(text, () => textColor, fill, position, size, onClick, tooltip, font)
    {
    }

    /// <summary>The same button placed at <paramref name="relativePos"/>, drawn at <paramref name="depth"/>.</summary>
    public BasicButtonElement(string label, Func<Color> labelColor, TVFill fill, TVVector relativePos, TVVector fixedSize,
        TVEvent<ClickEventArgs> onClick = null, int depth = 0)
        : this(label, labelColor, fill, relativePos, fixedSize, onClick)
    {
        // Among siblings, a higher depth draws later, on top.
        Depth = depth;
    }

    /// <summary>The same button, its click given as <paramref name="events"/>, starting disabled when asked.</summary>
    public BasicButtonElement(string label, Func<Color> labelColor, TVFill states, TVVector location, TVVector size,
        TVEvent<ClickEventArgs> events, bool enabled = true)
        : this(label, labelColor, states, location, size, events)
    {
        // Applied after the full build: the release handler exists, but Clicked drops clicks while
        // this is false.
        Enabled = enabled;
    }

    public BasicButtonElement(string label, Color labelColor, TVFill states, TVVector location, TVVector size,
        TVEvent<ClickEventArgs> events, bool enabled = true)
        : this(label, () => labelColor, states, location, size, events, enabled)
    {
    }

    /// <summary>A footer button: at the origin, <paramref name="footer"/> in size, for a modal's footer row.</summary>
    public BasicButtonElement(string label, Func<Color> labelColor, TVFill fill, TVVector footer, TVEvent<ClickEventArgs> click)
        : this(label, labelColor, fill, new TVVector(0, 0), footer, click)
    {
    }

    public BasicButtonElement(string label, Color labelColor, TVFill fill, TVVector footer, TVEvent<ClickEventArgs> click)
        : this(label, () => labelColor, fill, new TVVector(0, 0), footer, click)
    {
    }

    /// <summary>Sets the label's font and hands the button back, for setting it where the button is made.</summary>
    public new BasicButtonElement Set(TVFont font, string context = null)
    {
        // The base stores the font in the font trait. Returning this lets a font be chained onto
        // the new expression.
        base.Set(font, context);
        return this;
    }

    /// <summary>The label.</summary>
    public string Text
    {
        // Gives an empty string when the trait or its value is missing, so callers need no null
        // check.
        get => FindTrait<TextTrait>()?.Value()?.Text ?? "";
        set => Set<TextTrait>(new TVText(value ?? ""));
    }

    /// <summary>A disabled button is drawn faded and ignores clicks.</summary>
    public bool Enabled
    {
        get => enabled;
        // Only the flag changes. Draw and Clicked read it each time they run.
        set => enabled = value;
    }

    protected virtual void Clicked(ClickEventArgs args)
    {
        // A disabled button keeps its handler and SwallowsPointer, so it still takes the pointer
        // but runs nothing.
        if (enabled) onclick?.Invoke(args);
    }

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        // The push covers the label and the children too. The finally pops it even if drawing
        // throws, so the opacity stack stays balanced.
        draw.PushOpacity(enabled ? 1f : 0.45f);
        try
        {
            var bounds = Bounds;
            var fill = FindTrait<BackgroundFillTrait>()?.Value();
            // A disabled button always shows Normal. Otherwise Pressed wins over Hovered. A plain
            // fill looks the same in every state.
            if (fill is TVSmartFill smart)
                smart.For(!enabled ? TVSmartFill.State.Normal
                    : IsPressed ? TVSmartFill.State.Pressed
                    : IsHovered ? TVSmartFill.State.Hovered
                    : TVSmartFill.State.Normal)?.Draw(draw, bounds);
            else
                fill?.Draw(draw, bounds);
            // The label goes over the fill and before the children, so a child such as the split
            // toggle draws on top of it.
            DrawLabel(draw, bounds);
            DrawChildren();
        }
        finally
        {
            draw.PopOpacity();
        }
    }

    protected void DrawLabel(Managers.DrawManager draw, RectangleF area)
    {
        string text = Text;
        // Nothing to draw for an empty label.
        if (text.Length == 0) return;
        var font = FindTrait<FontTrait>()?.Value() ?? StaticResources.Theme.UiFontSecondary;
        var sprite = StaticResources.FontManager.Get(font);
        // If the font manager returns no sprite for the font, no text is drawn.
        if (sprite == null) return;
        var size = StaticResources.FontManager.Measure(font, text);
        // Centred in the area: in a 100-wide area at x 10, a 40-wide text starts at 10 + 30 = 40.
        var at = new Vector2(area.X + (area.Width - size.X) / 2f, area.Y + (area.Height - size.Y) / 2f);
        // The position is snapped to whole pixels, and the colour function is evaluated here on
        // each draw.
        draw.DrawText(sprite, UIFont.WithoutIcons(text), new Vector2(MathF.Round(at.X), MathF.Round(at.Y)), labelColor());
    }
}

/// <summary>A button with a second, narrow part on its right that opens a menu of alternatives.</summary>
public class SplitButtonElement : BasicButtonElement
{
    private readonly TVEvent<ClickEventArgs> onToggle;
    private readonly int toggleWidth;

    public SplitButtonElement(string label, Func<Color> labelColor, TVSmartFill states, TVVector location, TVVector size,
        TVEvent<ClickEventArgs> onclick, TVEvent<ClickEventArgs> onToggle, string toggleTooltip = null, int toggleWidth = 32)
        : base(label, labelColor, states, location, size, onclick)
    {
        this.onToggle = onToggle;
        this.toggleWidth = toggleWidth;
        // The child sits at the button's right end: on a 120-wide button with the default width of
        // 32, it spans x 88 to 120 in the button's own space. Its transparent fill lets the
        // button's fill show through.
        var toggle = new FilledRectangleElement(size.X - toggleWidth, 0, toggleWidth, size.Y, new TVFillSolidColor(Color.Transparent))
        {
            SwallowsPointer = true,
        };
        // Reads the parent button's Enabled at click time, so disabling the button also silences
        // the toggle.
        toggle.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(args => { if (Enabled) this.onToggle?.Invoke(args); }));
        var chevron = new TextElement();
        chevron.Set<SizeTrait>(new TVVector(toggleWidth, size.Y));
        chevron.Set<FontTrait>(StaticResources.Theme.UiFontSmall);
        // The chevron shares the label's colour function, or white when none was given.
        chevron.Set<ForegroundColorTrait>(new TVColor(labelColor ?? (() => Color.White)));
        chevron.Set<TextTrait>(new TVText("▾"));
        chevron.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
        chevron.Set<VerticalAlignmentTrait>(new TVVerticalAlignment { Alignment = VerticalAlignment.Center });
        toggle.AddChild(chevron, "chevron");
        AddChild(toggle, "toggle");
        if (!string.IsNullOrEmpty(toggleTooltip)) TooltipElement.Attach(toggle, toggleTooltip);
    }

    public override void Draw()
    {
        // The divider is drawn after the base draw, so it sits over the fill and the children.
        base.Draw();
        var bounds = Bounds;
        // On a 32-high button the line runs from 6 below the top for 20 pixels. Math.Max keeps the
        // height from going negative on buttons under 12 high.
        StaticResources.DrawManager.DrawFilledRectangle(
            new RectangleF(bounds.Right - toggleWidth, bounds.Y + 6, 1, Math.Max(0, bounds.Height - 12)),
            StaticResources.Theme.SurfaceBorder);
    }
}
