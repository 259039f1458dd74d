/*
 * Draws a menu bar of section headings laid out left to right from the bar's left edge, and opens
 * the pressed section's rows as a FruitPopupMenu added to the root window just below that heading.
 * Each heading is as wide as its text, with icons stripped and trimmed, plus HeadingPad on each
 * side. SectionAt, HeadingX, Update and Draw each sum these widths again, so they always agree on
 * where each heading lies. The fields open and openSection are set together by Open and cleared
 * together by Close, which kills the popup first, so the bar has at most one popup down at a time.
 */
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>
/// A menu bar: one heading per section, each dropping its rows down in a <see cref="FruitPopupMenu"/>
/// when pressed. While one is down, pointing at another heading opens that one instead.
/// </summary>
public class FruitMenuElement : Element
{
    private const float HeadingPad = 12f;
    private const int MenuWidth = 280;
    private FruitPopupMenu open;
    private MenuItemModel openSection;
    private readonly List<DrawnLabel> labels = new();

    public FruitMenuElement()
    {
        SwallowsPointer = true;
        ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            var section = SectionAt(args.GlobalMousePosition.AsXna.X);
            if (section == null) return;
            // Pressing the heading whose popup is still live closes it. Otherwise that section
            // opens, including when its popup has already killed itself.
            if (open is { IsKilled: false } && ReferenceEquals(openSection, section)) Close();
            else Open(section);
        }));
    }

    /// <summary>The sections: each a heading whose <see cref="MenuItemModel.SubItems"/> are its rows.</summary>
    public List<MenuItemModel> Sections { get; set; } = new();

    private TVFont Font => StaticResources.Theme.UiFontSmall;

    private float HeadingWidth(MenuItemModel section)
        => StaticResources.FontManager.Measure(Font, UIFont.WithoutIcons(section.CurrentText).Trim()).X + HeadingPad * 2;

    private MenuItemModel SectionAt(float x)
    {
        float at = Bounds.X;
        foreach (var section in Sections ?? new List<MenuItemModel>())
        {
            float w = HeadingWidth(section);
            // The test is half-open, so a point on a boundary belongs to the heading on its right.
            // With the bar at 0 and widths 50 and 70, x = 50 gives the second section.
            if (x >= at && x < at + w) return section;
            at += w;
        }
        return null;
    }

    private float HeadingX(MenuItemModel section)
    {
        float at = Bounds.X;
        foreach (var s in Sections)
        {
            if (ReferenceEquals(s, section)) break;
            at += HeadingWidth(s);
        }
        return at;
    }

    private void Open(MenuItemModel section)
    {
        // Close runs first so that the previous section's popup is killed before a new one
        // replaces it.
        Close();
        var root = StaticResources.RootWindow;
        if (root == null) return;
        // A section without sub-items opens as a one-row menu holding the section itself.
        var rows = section.HasSubmenu ? section.SubItems : new List<MenuItemModel> { section };
        open = new FruitPopupMenu(rows, MenuWidth, this);
        openSection = section;
        // The popup lives on the root window, so this is a window position: the heading's left
        // edge, at the bar's bottom.
        open.Set<PositionTrait>(new TVVector(HeadingX(section), Bounds.Bottom));
        root.AddChild(open, "menu " + section.CurrentText);
    }

    private void Close()
    {
        open?.Kill();
        open = null;
        openSection = null;
    }

    public override void Update(Element parent = null)
    {
        // The popup can kill itself, for example on a press outside it or on Escape, so a dead
        // reference is dropped here.
        if (open is { IsKilled: true }) open = null;
        var input = StaticResources.InputManager;
        // Headings switch on hover only while a popup is down and the pointer is over the bar.
        if (open != null && input != null && IsHovered)
        {
            var section = SectionAt(input.MousePosition.X);
            if (section != null && !ReferenceEquals(section, openSection)) Open(section);
        }
        var headings = new List<(string, RectangleF)>();
        foreach (var section in Sections ?? new List<MenuItemModel>())
            headings.Add((UIFont.WithoutIcons(section.CurrentText).Trim(), new RectangleF(HeadingX(section) - Bounds.X, 0, HeadingWidth(section), Bounds.Height)));
        DrawnLabel.Sync(this, labels, headings);
        base.Update(parent);
    }

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var theme = StaticResources.Theme;
        var b = Bounds;
        draw.DrawFilledRectangle(b, theme.SurfaceHeader);
        var sprite = StaticResources.FontManager.Get(Font);
        float lineHeight = StaticResources.FontManager.LineHeight(Font);
        var mouse = StaticResources.InputManager?.MousePosition ?? new Vector2(-1, -1);
        float x = b.X;
        foreach (var section in Sections ?? new List<MenuItemModel>())
        {
            float w = HeadingWidth(section);
            var heading = new RectangleF(x, b.Y + 2, w, b.Height - 4);
            bool lit = ReferenceEquals(section, openSection) || (IsHovered && heading.Contains(mouse));
            if (lit) draw.DrawRoundedRectangle(heading, 3, theme.SurfaceRaised);
            // The text is placed on whole pixels and centred vertically. With a height of 28 and a
            // line height of 16, it sits 6 px below the top.
            draw.DrawText(sprite, UIFont.WithoutIcons(section.CurrentText).Trim(), new Vector2(MathF.Round(x + HeadingPad), MathF.Round(b.Y + (b.Height - lineHeight) / 2f)),
                section.IsEnabled ? theme.BodyText : theme.SecondaryText);
            x += w;
        }
        DrawChildren();
    }
}
