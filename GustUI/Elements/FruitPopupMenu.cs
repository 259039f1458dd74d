/*
 * Shows a column of rows on the root window, scrolls it, and lets the user pick a row by release,
 * by hover or by a text path. A row with sub-items opens a child FruitPopupMenu beside it, so the
 * open levels form a chain linked through child and ParentMenu. Only the outermost level watches
 * for presses outside the chain and for Escape, and killing a level kills every level below it.
 * While the search field holds text, VisibleRows flattens all levels into the matching leaf rows,
 * and submenus stop opening. Row positions come from summing the heights of VisibleRows again in
 * RowAt, OpenSubmenu, Update and Draw, always starting at Top minus scroll.
 */
using GustUI.Elements.InputElements;
using GustUI.Managers;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace GustUI.Elements;

/// <summary>
/// A popup menu: a column of rows, placed by its opener (the position trait, in window
/// coordinates) on the root window. Choosing a row runs it and closes the menu; a row with
/// sub-items opens a submenu beside it. A press anywhere outside the open menus (other than on
/// the element that opened it) or Escape closes them. With a search box, typing filters every
/// row of every level down to those that match.
/// </summary>
public class FruitPopupMenu : Element, IScrollable
{
    private const float RowHeight = 26f;
    private const float SeparatorHeight = 9f;
    private const float Pad = 4f;
    private const float IconWidth = 26f;
    private const float SearchHeight = 30f;

    private readonly List<MenuItemModel> items;
    private readonly float width;
    private readonly Element anchor;
    private readonly TextFieldElement search;
    private FruitPopupMenu child;
    private MenuItemModel childRow;
    private float scroll;
    private bool settled;
    private readonly List<DrawnLabel> labels = new();

    public FruitPopupMenu(IEnumerable<MenuItemModel> items, int width, Element anchor = null, bool useSearch = false, string searchPrompt = null)
    {
        // A null sequence becomes an empty menu, and null rows are dropped, so later loops need no
        // null checks.
        this.items = (items ?? Enumerable.Empty<MenuItemModel>()).Where(i => i != null).ToList();
        this.width = Math.Max(60, width);
        this.anchor = anchor;
        // Front picks the root menu with the highest Depth. Root menus all share this value and
        // OrderBy is stable, so the one latest in the root's child order wins.
        Depth = 950_000;
        SwallowsPointer = true;
        ClipChildren = true;
        if (useSearch)
        {
            search = new TextFieldElement(Pad, Pad, this.width - Pad * 2, SearchHeight - Pad) { Placeholder = searchPrompt ?? "Search..." };
            AddChild(search, "search");
            // Focus moves to the search field, so typing filters at once.
            StaticResources.InputManager?.SetFocus(search);
        }
        // Rows act on release rather than on press.
        ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(Released));
    }

    /// <summary>The menu this one is a submenu of, null for a menu opened on its own.</summary>
    public FruitPopupMenu ParentMenu { get; private set; }

    /// <summary>Runs once the menu has closed.</summary>
    public Action OnClosed { get; set; }

    /// <summary>Whether any popup menu is open on the root window.</summary>
    public static bool AnyOpen => OpenMenus().Any();

    /// <summary>A row as the control API reports it.</summary>
    public readonly record struct MenuRow(string Text, bool Enabled, bool HasSubmenu, bool SubmenuOpen);

    /// <summary>The rows of each open level, the outermost menu first.</summary>
    public static List<List<MenuRow>> OpenLevels()
    {
        var levels = new List<List<MenuRow>>();
        // Walks from the front menu down through each live child to list the levels.
        for (var level = Front(); level != null; level = level.child is { IsKilled: false } c ? c : null)
            levels.Add(level.VisibleRows().Where(r => !r.IsSeparator)
                .Select(r => new MenuRow(r.CurrentText, r.IsEnabled, level.HasChildren(r), level.child != null && ReferenceEquals(level.childRow, r)))
                .ToList());
        return levels;
    }

    /// <summary>
    /// Follows <paramref name="path"/> (row texts, outermost first) through the front menu,
    /// opening each submenu on the way. With <paramref name="choose"/> the last row is chosen.
    /// Returns null, or what went wrong.
    /// </summary>
    public static string OpenPath(IReadOnlyList<string> path, bool choose)
    {
        // Matching trims both sides and ignores case. A path such as "File", "Open" opens File's
        // submenu, then looks for Open in it.
        var level = Front();
        if (level == null) return "no menu is open";
        for (int i = 0; i < path.Count; i++)
        {
            string wanted = (path[i] ?? "").Trim();
            var row = level.VisibleRows().FirstOrDefault(r => !r.IsSeparator && string.Equals(r.CurrentText.Trim(), wanted, StringComparison.OrdinalIgnoreCase));
            if (row == null) return $"no row \"{wanted}\" in the menu";
            bool last = i == path.Count - 1;
            // A row with a submenu is opened even when it is the last step, and in that case
            // choose has no effect.
            if (level.HasChildren(row))
            {
                if (!row.IsEnabled) return $"\"{wanted}\" is disabled";
                level.OpenSubmenu(row);
                level = level.child;
                continue;
            }
            // A leaf may only end the path. With choose false, a final leaf is only checked for
            // existence.
            if (!last) return $"\"{wanted}\" has no submenu";
            if (choose)
            {
                if (!row.IsEnabled) return $"\"{wanted}\" is disabled";
                level.Choose(row, null);
            }
        }
        return null;
    }

    /// <summary>
    /// Only menus placed directly on the root window count, and only if they are neither killed nor
    /// hidden.
    /// </summary>
    private static IEnumerable<FruitPopupMenu> OpenMenus()
        => StaticResources.RootWindow?.Children.Items.OfType<FruitPopupMenu>().Where(m => !m.IsKilled && m.Visible)
           ?? Enumerable.Empty<FruitPopupMenu>();

    /// <summary>The outermost level of the menu opened last.</summary>
    private static FruitPopupMenu Front()
        => OpenMenus().Where(m => m.ParentMenu == null).OrderBy(m => m.Depth).LastOrDefault();

    /// <summary>
    /// While searching, rows are flattened to leaves, so no row opens a submenu.
    /// </summary>
    private bool HasChildren(MenuItemModel row) => row.HasSubmenu && !Searching;

    private bool Searching => search != null && search.Text.Length > 0;

    /// <summary>The rows shown now: all of them, or while searching every matching row of every level.</summary>
    private List<MenuItemModel> VisibleRows()
    {
        // Without a query this returns the item list itself, not a copy.
        if (!Searching) return items;
        var query = search.Text.Trim();
        var found = new List<MenuItemModel>();
        // Rows that have a submenu are never listed themselves; only their leaves are, if the text
        // contains the query.
        void Walk(IEnumerable<MenuItemModel> rows)
        {
            foreach (var r in rows)
            {
                if (r.HasSubmenu) Walk(r.SubItems);
                else if (!r.IsSeparator && r.CurrentText.Contains(query, StringComparison.OrdinalIgnoreCase)) found.Add(r);
            }
        }
        Walk(items);
        return found;
    }

    /// <summary>
    /// With a search field, rows begin below it at 30 + 4; otherwise they begin at 4.
    /// </summary>
    private float Top => search != null ? SearchHeight + Pad : Pad;

    /// <summary>
    /// For example, three rows and a separator without search give 3·26 + 9 + 4 + 4 = 95.
    /// </summary>
    private float ContentHeight => VisibleRows().Sum(r => r.IsSeparator ? SeparatorHeight : RowHeight) + Top + Pad;

    public override TVVector GetSize()
    {
        float height = ContentHeight;
        // The menu may be at most the window height minus 16, and never shorter than one row. The
        // rest is reached by scrolling.
        float room = (StaticResources.RootWindow?.GetSize().Y ?? height) - 16f;
        return new TVVector(width, Math.Max(RowHeight, Math.Min(height, room)));
    }

    /// <summary>The row under window point <paramref name="point"/>, and its top edge in window coordinates.</summary>
    private (MenuItemModel row, float top) RowAt(Vector2 point)
    {
        var b = Bounds;
        if (!b.Contains(point)) return (null, 0);
        float y = b.Y + Top - scroll;
        foreach (var r in VisibleRows())
        {
            float h = r.IsSeparator ? SeparatorHeight : RowHeight;
            // A separator is reported as no row, but its top is still returned.
            if (point.Y >= y && point.Y < y + h) return (r.IsSeparator ? null : r, y);
            y += h;
        }
        return (null, 0);
    }

    private void Released(ClickEventArgs args)
    {
        var (row, _) = RowAt(args.GlobalMousePosition.AsXna);
        if (row == null || !row.IsEnabled) return;
        if (HasChildren(row)) OpenSubmenu(row);
        else Choose(row, args);
    }

    /// <summary>Runs <paramref name="row"/> and closes every level of the menu.</summary>
    private void Choose(MenuItemModel row, ClickEventArgs args)
    {
        // The outermost level is killed first, which closes every level and runs OnClosed before
        // the row's action runs.
        var outermost = this;
        while (outermost.ParentMenu != null) outermost = outermost.ParentMenu;
        outermost.Kill();
        // OpenPath passes no click, so a bare ClickEventArgs naming this menu is made instead.
        row.Action?.Invoke(args ?? new ClickEventArgs { Element = this });
        row.OnClick?.Invoke();
    }

    private void OpenSubmenu(MenuItemModel row)
    {
        // Hovering over the row whose submenu is already open does nothing, so the submenu is not
        // rebuilt on every frame.
        if (child is { IsKilled: false } && ReferenceEquals(childRow, row)) return;
        CloseSubmenu();
        var root = StaticResources.RootWindow;
        if (root == null) return;
        // This finds the chosen row's top edge in window coordinates, with scroll applied.
        float y = Bounds.Y + Top - scroll;
        foreach (var r in VisibleRows())
        {
            if (ReferenceEquals(r, row)) break;
            y += r.IsSeparator ? SeparatorHeight : RowHeight;
        }
        child = new FruitPopupMenu(row.SubItems, (int)width) { ParentMenu = this, Depth = Depth + 1, settled = true };
        childRow = row;
        var at = GetActualXnaPosition();
        // The submenu overlaps this one by 2 px on the right. If it would pass the window's edge,
        // it flips left instead. For example, at.X 500, width 280 and window 900 give 778, which
        // overflows, so x becomes 222.
        float x = at.X + width - 2;
        if (x + width > root.GetSize().X) x = Math.Max(0, at.X - width + 2);
        // The child has no search field, so its Top is Pad. Moving it up by Pad lines its first
        // row up with the row that opened it.
        child.Set<PositionTrait>(new TVVector(x, y - Pad));
        root.AddChild(child, ElementName + " > " + row.CurrentText);
    }

    private void CloseSubmenu()
    {
        child?.Kill();
        child = null;
        childRow = null;
    }

    public override void Kill()
    {
        CloseSubmenu();
        // The parent's link is cleared so it no longer points at a dead child.
        if (ParentMenu != null && ReferenceEquals(ParentMenu.child, this))
        {
            ParentMenu.child = null;
            ParentMenu.childRow = null;
        }
        // OnClosed runs only on the first Kill. It is cleared before it is invoked, so a Kill from
        // inside the handler cannot run it twice.
        bool wasOpen = !IsKilled;
        base.Kill();
        if (wasOpen)
        {
            var closed = OnClosed;
            OnClosed = null;
            closed?.Invoke();
        }
    }

    public bool Scroll(int wheelDelta)
    {
        float max = Math.Max(0, ContentHeight - GetSize().Y);
        if (max <= 0) return false;
        // Each 120-unit wheel notch moves the list two rows, or 52 px. A positive delta scrolls
        // up, and the result is clamped to the scrollable range.
        scroll = Math.Clamp(scroll - wheelDelta / 120f * RowHeight * 2, 0, max);
        return true;
    }

    /// <summary>Whether the window point lies on this menu or one of its open submenus.</summary>
    private bool ChainContains(Vector2 point)
    {
        for (var m = this; m != null; m = m.child is { IsKilled: false } c ? c : null)
            if (m.Bounds.Contains(point)) return true;
        return false;
    }

    public override void Update(Element parent = null)
    {
        KeepOnScreen();
        var input = StaticResources.InputManager;
        // Only the outermost level handles closing, and its Kill takes the whole chain down.
        if (input != null && ParentMenu == null)
        {
            bool pressed = FloatingPanel.PressBegan(input);
            var point = input.MousePosition;
            // settled is false on the first update, so input still present when the menu opened
            // cannot close it at once. A press on the anchor is left to the anchor's own handler.
            if (settled && pressed && !ChainContains(point) && !(anchor != null && anchor.IsShown && anchor.Contains(point)))
            {
                Kill();
                return;
            }
            if (settled && input.WasPressed(Keys.Escape))
            {
                Kill();
                return;
            }
            settled = true;
        }
        if (input != null)
        {
            // Hovering a row with a submenu opens it; hovering another row of this level closes it.
            var (row, _) = RowAt(input.MousePosition);
            // A row with no submenu closes the open child. Pointing at a separator or outside the
            // rows leaves the child open.
            if (row != null && row.IsEnabled && HasChildren(row)) OpenSubmenu(row);
            else if (row != null && child != null) CloseSubmenu();
        }
        // The filtered list changes as the user types, so the view is held at the top.
        if (Searching) scroll = 0;
        var rows = new List<(string, RectangleF)>();
        float top = Top - scroll;
        foreach (var r in VisibleRows())
        {
            // Label rectangles are relative to the menu and start after the check-mark column.
            if (!r.IsSeparator) rows.Add((UIFont.WithoutIcons(r.CurrentText).Trim(), new RectangleF(IconWidth, top, width - IconWidth - Pad, RowHeight)));
            top += r.IsSeparator ? SeparatorHeight : RowHeight;
        }
        DrawnLabel.Sync(this, labels, rows);
        base.Update(parent);
    }

    private void KeepOnScreen()
    {
        var root = StaticResources.RootWindow;
        // The clamp only makes sense when the position is in window coordinates, that is, when the
        // parent is the root window.
        if (root == null || !ReferenceEquals(Parent, root)) return;
        var window = root.GetSize();
        var at = GetRelativePosition();
        var size = GetSize();
        // The menu is pushed back inside the window. If it is wider than the window, it is pinned
        // at 0.
        float x = Math.Clamp(at.X, 0, Math.Max(0, window.X - size.X));
        float y = Math.Clamp(at.Y, 0, Math.Max(0, window.Y - size.Y));
        if (x != at.X || y != at.Y) Set<PositionTrait>(new TVVector(x, y));
    }

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var theme = StaticResources.Theme;
        var b = Bounds;
        FloatingPanel.DrawFrame(b, 5);

        var font = theme.UiFontSecondary;
        var small = theme.UiFontSmall;
        var fonts = StaticResources.FontManager;
        var sprite = fonts.Get(font);
        var smallSprite = fonts.Get(small);
        var mouse = StaticResources.InputManager?.MousePosition ?? new Vector2(-1, -1);
        var (hovered, _) = RowAt(mouse);

        // The clip starts just below the search field, so scrolled rows disappear under it rather
        // than over it.
        draw.PushClip(new RectangleF(b.X, b.Y + Top - Pad, b.Width, b.Height - Top + Pad));
        float y = b.Y + Top - scroll;
        foreach (var r in VisibleRows())
        {
            if (r.IsSeparator)
            {
                draw.DrawFilledRectangle(new RectangleF(b.X + 8, y + SeparatorHeight / 2f, b.Width - 16, 1), theme.SurfaceBorder);
                y += SeparatorHeight;
                continue;
            }
            bool enabled = r.IsEnabled;
            // A row is lit when it is hovered or when its submenu is open. A disabled row is never
            // lit.
            bool lit = enabled && (ReferenceEquals(r, hovered) || ReferenceEquals(r, childRow) && child != null);
            if (lit) draw.DrawRoundedRectangle(new RectangleF(b.X + 3, y, b.Width - 6, RowHeight), 3, theme.MenuHighlight);
            var ink = lit ? theme.MenuHighlightInk : theme.BodyText;
            if (!enabled) ink *= 0.4f;
            float textY = MathF.Round(y + (RowHeight - fonts.LineHeight(font)) / 2f);
            if (r.IsChecked) draw.DrawText(sprite, "✓", new Vector2(b.X + 8, textY), ink);
            float textX = b.X + IconWidth + 4;
            string shortcut = r.Shortcut?.ToString() ?? "";
            float shortcutWidth = shortcut.Length > 0 ? fonts.Measure(small, shortcut).X + 12 : 0;
            // Text room ends before the shortcut, which takes its own width plus 12, and leaves 20
            // px for the submenu arrow or 8 px without one.
            float room = b.Right - textX - shortcutWidth - (HasChildren(r) ? 20 : 8);
            draw.DrawText(sprite, TextElement.Ellipsise(UIFont.WithoutIcons(r.CurrentText), room, font), new Vector2(textX, textY), ink);
            if (shortcut.Length > 0)
            {
                float w = fonts.Measure(small, shortcut).X;
                // The shortcut is right-aligned 10 px from the edge and centred in the row with
                // the small font.
                draw.DrawText(smallSprite, shortcut, new Vector2(MathF.Round(b.Right - w - 10), MathF.Round(y + (RowHeight - fonts.LineHeight(small)) / 2f)),
                    lit ? ink : theme.SecondaryText * (enabled ? 1f : 0.4f));
            }
            if (HasChildren(r)) draw.DrawText(sprite, "▸", new Vector2(b.Right - 16, textY), ink);
            y += RowHeight;
        }
        draw.PopClip();
        DrawChildren();
    }
}
