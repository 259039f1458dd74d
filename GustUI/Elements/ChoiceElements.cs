/*
 * Draws three selection controls and two small painted icons, each working out its rows or
 * geometry from its bounds on every draw. The category list and the tab row keep a selected index
 * and register one mouse-release handler on themselves. That handler maps the click's relative
 * position back to a row or tab. Each also adds invisible DrawnLabel children that hold the text
 * at matching rectangles. The chevron eases its angle toward a target, timed by a stopwatch read
 * in Draw. The waveform icon picks its bar count from its width.
 */
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>
/// A column of categories, one selected: each row an icon (a glyph, or an element drawn in its
/// place) and a label. A click selects a row and reports it through <see cref="OnSelectionChanged"/>;
/// setting <see cref="SelectedIndex"/> only moves the highlight.
/// </summary>
public class CategoryListElement : Element
{
    /// <summary>One row: its label, an icon character, or a maker for an element drawn as its icon.</summary>
    public sealed record Item(string Label, string Icon, Func<Element> DrawnIcon = null);

    /// <summary>
    /// Drawn icons get this size, and the label text starts after it.
    /// </summary>
    private const float IconSize = 18f;
    private readonly List<Item> items;
    private readonly float width;
    private readonly TVFont font;
    private readonly float rowHeight;

    public CategoryListElement(IEnumerable<Item> items, float width, TVFont font, float rowHeight)
    {
        // A null sequence becomes an empty list, giving an element zero pixels high.
        this.items = (items ?? Enumerable.Empty<Item>()).ToList();
        this.width = width;
        this.font = font;
        this.rowHeight = rowHeight;
        // For example, 5 rows of 32 give a height of 160.
        Set<SizeTrait>(new TVVector(width, rowHeight * this.items.Count));
        for (int i = 0; i < this.items.Count; i++)
        {
            // Each icon maker is called once, here. Rows without a maker add no child.
            var drawn = this.items[i].DrawnIcon?.Invoke();
            if (drawn == null) continue;
            // Centred vertically in its row: with rows 32 high, the icon sits at y = i * 32 + 7.
            // Its x of 12 matches the text offset used in Draw.
            drawn.Set<PositionTrait>(new TVVector(12, i * rowHeight + (rowHeight - IconSize) / 2f));
            drawn.Set<SizeTrait>(new TVVector(IconSize, IconSize));
            AddChild(drawn, "icon-" + this.items[i].Label);
        }
        // The labels are created once with a fresh list, each spanning its whole row. The list is
        // not kept afterwards.
        DrawnLabel.Sync(this, new List<DrawnLabel>(), this.items.Select((item, i) => (item.Label, new RectangleF(0, i * rowHeight, width, rowHeight))).ToList());
        ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            // Maps the click to a row: with rows 32 high, y 70 gives index 2.
            int index = (int)(args.RelativeMousePosition.Y / rowHeight);
            // Clicks outside the rows, or on the row already selected, neither change the
            // selection nor report anything.
            if (index < 0 || index >= this.items.Count || index == SelectedIndex) return;
            SelectedIndex = index;
            OnSelectionChanged?.Invoke(index);
        }));
    }

    public int SelectedIndex { get; set; }

    public Action<int> OnSelectionChanged { get; set; }

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var theme = StaticResources.Theme;
        var fonts = StaticResources.FontManager;
        var sprite = fonts.Get(font);
        var b = Bounds;
        // Without an input manager, the mouse falls back to a point above and left of the window.
        var mouse = StaticResources.InputManager?.MousePosition ?? new Vector2(-1, -1);
        float lineHeight = fonts.LineHeight(font);
        for (int i = 0; i < items.Count; i++)
        {
            var row = new RectangleF(b.X, b.Y + i * rowHeight, width, rowHeight);
            bool selected = i == SelectedIndex;
            // The selected row is tinted with the accent at a quarter strength. The hover
            // highlight shows only on unselected rows, and only while the pointer is over this
            // element and that row.
            if (selected) draw.DrawRoundedRectangle(row, 5, theme.AccentSelection * 0.25f);
            else if (IsHovered && row.Contains(mouse)) draw.DrawRoundedRectangle(row, 5, theme.SurfaceRaised);
            // The accent bar is 3 wide and inset 6 from the row's top and bottom.
            if (selected) draw.DrawRoundedRectangle(new RectangleF(row.X, row.Y + 6, 3, rowHeight - 12), 1.5f, theme.AccentSelection);
            // The text starts 12 + 18 + 10 = 40 in from the row's left edge and is centred by line
            // height.
            draw.DrawText(sprite, items[i].Label, new Vector2(MathF.Round(row.X + 12 + IconSize + 10), MathF.Round(row.Y + (rowHeight - lineHeight) / 2f)),
                selected ? theme.BodyText : theme.SecondaryText);
        }
        DrawChildren();
    }
}

/// <summary>
/// A row of text tabs across a given width, one selected and underlined. A click on another tab
/// selects it and reports it through <see cref="OnSelectionChanged"/>.
/// </summary>
public class TextTabsElement : Element
{
    private const float Gap = 20f;
    private readonly List<string> labels;
    private readonly TVFont font;

    public TextTabsElement(IEnumerable<string> labels, TVFont font, float width)
    {
        this.labels = (labels ?? Enumerable.Empty<string>()).ToList();
        // A null font falls back to the theme's secondary UI font.
        this.font = font ?? StaticResources.Theme.UiFontSecondary;
        // The height is one line plus 12 pixels.
        Set<SizeTrait>(new TVVector(width, StaticResources.FontManager.LineHeight(this.font) + 12));
        ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            int index = TabAt(args.RelativeMousePosition.X);
            if (index < 0 || index == SelectedIndex) return;
            SelectedIndex = index;
            OnSelectionChanged?.Invoke(index);
        }));
        // The label rectangles are worked out at construction from measured widths. GetSize().Y is
        // the height set just above.
        var tabs = new List<(string, RectangleF)>();
        float x = 0;
        for (int i = 0; i < this.labels.Count; i++)
        {
            tabs.Add((this.labels[i], new RectangleF(x, 0, TabWidth(i), GetSize().Y)));
            x += TabWidth(i) + Gap;
        }
        DrawnLabel.Sync(this, new List<DrawnLabel>(), tabs);
    }

    public int SelectedIndex { get; set; }

    public Action<int> OnSelectionChanged { get; set; }

    /// <summary>
    /// Measured on every call, with no cache.
    /// </summary>
    private float TabWidth(int i) => StaticResources.FontManager.Measure(font, labels[i]).X;

    /// <summary>
    /// Each tab's hit area reaches half a gap past both of its sides, so a gap is split between its
    /// neighbours. With widths 40 and 60, tab 0 covers -10 to 50 and tab 1 covers 50 to 130.
    /// Anything past the last tab gives -1.
    /// </summary>
    private int TabAt(float x)
    {
        float at = 0;
        for (int i = 0; i < labels.Count; i++)
        {
            float w = TabWidth(i);
            if (x >= at - Gap / 2f && x < at + w + Gap / 2f) return i;
            at += w + Gap;
        }
        return -1;
    }

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var theme = StaticResources.Theme;
        var sprite = StaticResources.FontManager.Get(font);
        var b = Bounds;
        // A border line runs along the bottom under all the tabs.
        draw.DrawFilledRectangle(new RectangleF(b.X, b.Bottom - 1, b.Width, 1), theme.SurfaceBorder);
        float x = b.X;
        for (int i = 0; i < labels.Count; i++)
        {
            float w = TabWidth(i);
            bool selected = i == SelectedIndex;
            draw.DrawText(sprite, labels[i], new Vector2(MathF.Round(x), MathF.Round(b.Y + 4)), selected ? theme.BodyText : theme.SecondaryText);
            // The underline is 3 high and covers the border beneath the selected tab.
            if (selected) draw.DrawFilledRectangle(new RectangleF(x, b.Bottom - 3, w, 3), theme.AccentSelection);
            x += w + Gap;
        }
        DrawChildren();
    }
}

/// <summary>A chevron pointing right at angle 0, turning smoothly to <see cref="TargetAngle"/>: a disclosure mark.</summary>
public class ChevronElement : Element
{
    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Starts at 0, so the first frame's dt is capped at 0.1.
    /// </summary>
    private double lastTick;

    /// <summary>The angle drawn now, in radians; setting it jumps there.</summary>
    public float Angle { get; set; }

    /// <summary>The angle it turns toward.</summary>
    public float TargetAngle { get; set; }

    public float Thickness { get; set; } = 2f;

    /// <summary>Its size as a share of the smaller side of its box.</summary>
    public float Scale { get; set; } = 0.5f;

    public override void Draw()
    {
        double now = clock.Elapsed.TotalSeconds;
        // The cap keeps a long pause between draws from producing one huge step.
        float dt = (float)Math.Min(0.1, now - lastTick);
        lastTick = now;
        // Eases at a rate of 14 per second: at 60 frames a second, dt is about 0.017 and each
        // frame closes about 23% of the gap. Math.Min stops overshoot, and the angle snaps to the
        // target within 0.005 radians.
        Angle = Math.Abs(TargetAngle - Angle) < 0.005f ? TargetAngle : Angle + (TargetAngle - Angle) * Math.Min(1f, dt * 14f);

        var draw = StaticResources.DrawManager;
        var b = Bounds;
        var colour = FindTrait<ForegroundColorTrait>()?.Value()?.Value ?? StaticResources.Theme.BodyText;
        var centre = new Vector2(b.X + b.Width / 2f, b.Y + b.Height / 2f);
        // For a 20 by 16 box at scale 0.5, half is 4.
        float half = Math.Min(b.Width, b.Height) * Scale / 2f;
        var (sin, cos) = MathF.SinCos(Angle);
        // Rotates a point about the centre by Angle.
        Vector2 Turn(Vector2 v) => centre + new Vector2(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
        // At angle 0 the tip lies right of the centre and the two arms start from (-half/2,
        // ±half), so the mark points right.
        var tip = Turn(new Vector2(half / 2f, 0));
        draw.DrawThickLine(Turn(new Vector2(-half / 2f, -half)), tip, Thickness, colour);
        draw.DrawThickLine(Turn(new Vector2(-half / 2f, half)), tip, Thickness, colour);
        DrawChildren();
    }
}

/// <summary>A small waveform drawn as an icon, in its foreground colour.</summary>
public class WaveformIconElement : Element
{
    /// <summary>
    /// Defaults to 18 by 18.
    /// </summary>
    public WaveformIconElement() => Set<SizeTrait>(new TVVector(18, 18));

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var b = Bounds;
        var colour = FindTrait<ForegroundColorTrait>()?.Value()?.Value ?? StaticResources.Theme.SecondaryText;
        float mid = b.Y + b.Height / 2f;
        // One bar per 3 pixels, with at least 3 bars: an 18-wide box gets 6.
        int bars = Math.Max(3, (int)(b.Width / 3f));
        for (int i = 0; i < bars; i++)
        {
            float t = (i + 0.5f) / bars;
            // The sine gives uneven peaks. The last factor tapers the bars from 1 at the centre to
            // 0.75 at the edges, and the 0.15 keeps a minimum height.
            float h = b.Height * (0.15f + 0.8f * MathF.Abs(MathF.Sin(t * MathF.PI * 2.3f)) * (1f - 0.5f * MathF.Abs(t - 0.5f)));
            // Each bar is 1 pixel narrower than its slot, but never under 1 wide.
            draw.DrawFilledRectangle(new RectangleF(b.X + i * b.Width / bars + 0.5f, mid - h / 2f, Math.Max(1f, b.Width / bars - 1f), h), colour);
        }
        DrawChildren();
    }
}
