using GustUI.Managers;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace GustUI.Elements;

/// <summary>Which edge of the window a panel is docked to.</summary>
public enum DockSide
{
    None,
    Left,
    Right,
    Bottom,
    Top,
}

/// <summary>
/// A window inside the window: a title bar with a close button, the content in a clipped,
/// scrollable body, and a footer of buttons. It centres itself on its parent unless placed or
/// dragged, fits its content when given no height, and never outgrows its parent. A resizable
/// window is sized by dragging its right and bottom edges.
/// <para>
/// A window can hold more content as tabs (<see cref="AddTab"/>): the title bar then shows a
/// tab strip, and each tab brings its own menu bar (<see cref="SetMenu"/>), toolbar
/// (<see cref="AddToolbarItem"/>) and keyboard hook scope, live while the tab is the active one.
/// </para>
/// </summary>
public class ModalWindowElement : Element, IScrollable
{
    public const float TitleHeight = 34f;
    public const float FooterHeight = 60f;
    private const float MenuHeight = 26f;
    private const float ToolbarHeight = 30f;
    private const float Pad = 12f;
    private const float Margin = 20f;
    private const float Grip = 6f;
    private const float TabGap = 4f;

    /// <summary>Where a window sits among the others.</summary>
    public enum WindowPin
    {
        Normal,
        /// <summary>Above every unpinned window.</summary>
        Front,
        /// <summary>Below every unpinned window.</summary>
        Back,
    }

    /// <summary>One piece of content the window shows, with its own title, menu, toolbar and hook scope.</summary>
    private sealed class Tab
    {
        public string Title;
        public Element Content;
        public Action<ModalWindowElement> OnRehosted;
        public int Scope;
        public float Scroll;
        public Vector2? Natural;
        public bool ToolbarWanted;
        public List<MenuItemModel> Menu;
        public readonly ToolbarElement Toolbar = new() { ElementName = "toolbar", IsChrome = true };
    }

    private readonly List<Tab> tabs = new();
    private int active;
    private readonly Element body;
    private readonly FilledRectangleElement titleBar;
    private readonly TextElement titleText;
    private readonly FilledRectangleElement footer;
    private readonly FruitMenuElement menuBar;
    private readonly Element toolbarRow;
    private TVVector requestedSize;
    private TVVector location;
    private Vector2 dragOffset;
    private bool dragging;
    private Vector2? resizing;
    private bool closing;
    private bool closeRequested;
    private float flash;
    private WindowPin pin;
    private TVAcrylicFill acrylicBody, acrylicFooter;
    private readonly HorizontalAlignment footerAlignment;

    /// <summary>
    /// Makes a window. Several parameters go by more than one name, as callers know them:
    /// <paramref name="closable"/> and <paramref name="showCloseButton"/> stand for <paramref name="closeable"/>;
    /// <paramref name="grabbable"/> for <paramref name="movable"/>; <paramref name="modalSize"/>,
    /// <paramref name="dialogSize"/>, <paramref name="maxSize"/> and <paramref name="maxSizeRequest"/> for
    /// <paramref name="size"/>; <paramref name="closeOnBackdropClick"/> for <see cref="DismissOnOutsideClick"/>.
    /// </summary>
    public ModalWindowElement(string title, Element content, List<BasicButtonElement> closeByButtons = null,
        TVVector location = null, TVVector size = null, bool movable = true, bool resizable = false,
        bool closeable = true, Vector2? minSize = null, bool scrollableContent = false, bool tabable = false,
        bool? closable = null, bool? showCloseButton = null, bool? grabbable = null,
        TVVector modalSize = null, TVVector dialogSize = null, TVVector maxSize = null, TVVector maxSizeRequest = null,
        bool closeOnBackdropClick = false, HorizontalAlignment? footerAlignment = null, bool showCleanupButton = false)
    {
        Title = title ?? "";
        ElementName = Title;
        this.location = location;
        requestedSize = size ?? modalSize ?? dialogSize ?? maxSize ?? maxSizeRequest ?? new TVVector(0, 0);
        AutoCenter = location == null;
        Movable = grabbable ?? movable;
        Resizable = resizable;
        Closeable = closable ?? showCloseButton ?? closeable;
        MinSize = minSize;
        ScrollableContent = scrollableContent;
        Tabable = tabable;
        DismissOnOutsideClick = closeOnBackdropClick;
        ShowCleanupButton = showCleanupButton;
        this.footerAlignment = footerAlignment ?? HorizontalAlignment.Right;
        SwallowsPointer = true;
        Depth = NextDepth();

        body = new Element { ClipChildren = true, ElementName = "body" };
        base.AddChild(body, "body");
        tabs.Add(new Tab { Content = content, OnRehosted = v => OnContentRehosted?.Invoke(v) });
        if (content != null) body.AddChild(content, "content");

        titleBar = new FilledRectangleElement(0, 0, 10, TitleHeight, new TVFillSolidColor(() => StaticResources.Theme.SurfaceHeader))
        {
            IsChrome = true,
            SwallowsPointer = true,
        };
        titleText = new TextElement();
        titleText.Set<PositionTrait>(new TVVector(Pad, 0));
        titleText.Set<FontTrait>(StaticResources.Theme.UiFont);
        titleText.Set<ForegroundColorTrait>(new TVColor(() => StaticResources.Theme.BodyText));
        titleText.Set<TextTrait>(new TVText(() => ActiveTitle));
        titleText.Set<VerticalAlignmentTrait>(new TVVerticalAlignment { Alignment = VerticalAlignment.Center });
        titleBar.AddChild(titleText, "title");
        titleBar.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(TitlePressed));
        titleBar.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(Drag));
        titleBar.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => dragging = false));
        if (Closeable)
        {
            var close = new FilledRectangleElement(0, 0, TitleHeight, TitleHeight, new TVFillSolidColor(Color.Transparent))
            {
                SwallowsPointer = true,
            };
            var glyph = new TextElement();
            glyph.Set<SizeTrait>(new TVVector(TitleHeight, TitleHeight));
            glyph.Set<FontTrait>(StaticResources.Theme.UiFontSecondary);
            glyph.Set<ForegroundColorTrait>(new TVColor(() => close.IsHovered ? StaticResources.Theme.BodyText : StaticResources.Theme.SecondaryText));
            glyph.Set<TextTrait>(new TVText("✕"));
            glyph.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
            glyph.Set<VerticalAlignmentTrait>(new TVVerticalAlignment { Alignment = VerticalAlignment.Center });
            close.AddChild(glyph, "glyph");
            close.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => CloseActive()));
            titleBar.AddChild(close, "close");
        }
        base.AddChild(titleBar, "titleBar");

        menuBar = new FruitMenuElement { IsChrome = true, Visible = false };
        base.AddChild(menuBar, "menuBar");
        toolbarRow = new Element { IsChrome = true, ElementName = "toolbarRow" };
        base.AddChild(toolbarRow, "toolbarRow");
        toolbarRow.AddChild(tabs[0].Toolbar, "toolbar");

        footer = new FilledRectangleElement(0, 0, 10, FooterHeight, new TVFillSolidColor(Color.Transparent)) { IsChrome = true };
        foreach (var button in closeByButtons ?? new List<BasicButtonElement>())
            footer.AddChild(button, string.IsNullOrEmpty(button.ElementName) ? button.Text : button.ElementName);
        base.AddChild(footer, "footer");
        ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(EdgePressed));
        ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(EdgeDragged));
        ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => resizing = null));
        Layout();
    }

    /// <summary>The form that fits its width to <paramref name="measure"/> and can close on a click outside.</summary>
    public ModalWindowElement(string title, Element content, List<BasicButtonElement> closeByButtons, TVVector measure,
        bool dismissOnOutsideClick = false, bool isModalQuestion = false)
        : this(title, content, closeByButtons, null, measure)
    {
        DismissOnOutsideClick = dismissOnOutsideClick;
        IsModalQuestion = isModalQuestion;
    }

    private static int depthCounter = 1000;

    private static int NextDepth() => ++depthCounter;

    public string Title { get; set; }

    /// <summary>The active tab's title; the window's own while its first content shows.</summary>
    public string ActiveTitle => active == 0 ? Title : tabs[active].Title;

    /// <summary>Runs instead of closing when the close button or Escape asks to close; a call to <see cref="Close"/> from within it closes.</summary>
    public Action OnCloseRequested { get; set; }

    /// <summary>Told when the window's own content leaves it: the window it moved to, or null when it closed.</summary>
    public Action<ModalWindowElement> OnContentRehosted { get; set; }

    /// <summary>A question the user must answer: the rest of the window is dimmed and blocked.</summary>
    public bool IsModalQuestion { get; set; }

    /// <summary>Whether a press outside the window closes it.</summary>
    public bool DismissOnOutsideClick { get; set; }

    /// <summary>Content runs to the frame's edges, with no padding around it.</summary>
    public bool BodyBleed { get; set; }

    /// <summary>0 to 1: how much of the frame, title bar and footer is drawn; the body is not affected.</summary>
    public float ChromeReveal { get; set; } = 1f;

    /// <summary>Whether the window keeps itself centred on its parent.</summary>
    public bool AutoCenter { get; set; }

    /// <summary>Whether the window takes all of its parent.</summary>
    public bool FillsAvailableSpace { get; set; }

    /// <summary>While it fills the available space, whether it leaves room for the windows docked to its parent's edges.</summary>
    public bool KeepsDockRoom { get; set; }

    /// <summary>The title the window goes by where windows are listed; its active title when not set.</summary>
    public string ListTitle
    {
        get => listTitle ?? ActiveTitle;
        set => listTitle = value;
    }

    private string listTitle;

    /// <summary>Runs instead of closing the window when its own tab is closed while other tabs are open.</summary>
    public Action OnOwnTabCloseRequested { get; set; }

    /// <summary>Whether bringing the window to the front also gives its tab's shortcuts the keyboard.</summary>
    public bool KeyboardFollowsFront { get; set; }

    /// <summary>The highest depth the window may take when raised; null for no limit.</summary>
    public int? DepthCeiling { get; set; }

    public bool Movable { get; }
    public bool Resizable { get; }
    public bool Closeable { get; }
    public bool ScrollableContent { get; }
    public bool ShowCleanupButton { get; }
    public bool Tabable { get; set; }
    public Vector2? MinSize { get; }

    /// <summary>Whether an edge of the window is being dragged now.</summary>
    public bool IsResizing => resizing.HasValue;

    public bool IsFullScreen { get; set; }

    public DockSide DockedSide { get; private set; } = DockSide.None;

    /// <summary>Room reserved under the body, above the footer.</summary>
    public float BottomInset { get; set; }

    /// <summary>Where the window sits among the others.</summary>
    public WindowPin Pin
    {
        get => pin;
        set
        {
            pin = value;
            BringToTop(null);
        }
    }

    /// <summary>The active content element.</summary>
    public Element Content => tabs[active].Content;

    /// <summary>The body's visible size: what the content is shown in.</summary>
    public Vector2 ContentViewportSize
    {
        get
        {
            var s = body.GetSize();
            return new Vector2(s.X, s.Y);
        }
    }

    /// <summary>Where the body starts below the window's top edge.</summary>
    public float ContentTop => TitleHeight + StripHeight;

    /// <summary>The frontmost open modal window on <paramref name="window"/>, if any.</summary>
    public static ModalWindowElement ActiveModal(Element window)
        => window?.Children.Items.OfType<ModalWindowElement>().Where(m => m.Visible).OrderBy(m => m.Depth).LastOrDefault();

    /// <summary>Whether a question is open on the root window and waiting for an answer.</summary>
    public static bool IsWaiting => OpenDialogs().Count > 0;

    /// <summary>The questions open on the root window, waiting for an answer.</summary>
    public static List<ModalWindowElement> OpenDialogs()
        => StaticResources.RootWindow?.Children.Items.OfType<ModalWindowElement>()
               .Where(m => m.Visible && !m.IsKilled && m.IsModalQuestion).ToList()
           ?? new List<ModalWindowElement>();

    /// <summary>Closes the tab (or window) that shows <paramref name="content"/>; false when no window does.</summary>
    public static bool CloseHostOf(Element content)
    {
        for (var e = content?.Parent; e != null; e = e.Parent)
            if (e is ModalWindowElement host && host.IndexOf(content) >= 0)
            {
                host.CloseContent(content);
                return true;
            }
        return false;
    }

    /// <summary>Brings <paramref name="modal"/> to the front and shows it, back on the root window when it was taken off.</summary>
    public static void Reveal(ModalWindowElement modal)
    {
        if (modal == null) return;
        // A window taken out of the tree without being closed (a new song clears the stage) goes back on the root window.
        if (modal.Parent == null && !modal.closing) StaticResources.RootWindow?.AddChild(modal, modal.ElementName);
        modal.Visible = true;
        modal.BringToTop(null);
    }

    /// <summary>Brings the window showing <paramref name="content"/> to the front, with that content's tab showing.</summary>
    public static void Reveal(Element content)
    {
        for (var e = content; e != null; e = e.Parent)
            if (e is ModalWindowElement host)
            {
                host.ShowTab(content);
                Reveal(host);
                return;
            }
    }

    /// <summary>Raises the window above the others of its pin and gives its active tab the keyboard.</summary>
    public void BringToTop(Element _)
    {
        RaiseWithoutActivating();
        if (tabs[active].Scope != 0) StaticResources.InputManager?.RaiseHookScope(tabs[active].Scope);
    }

    /// <summary>Raises the window above the others of its pin, leaving the keyboard where it is.</summary>
    public void RaiseWithoutActivating()
    {
        int next = NextDepth() + pin switch { WindowPin.Front => 400_000, WindowPin.Back => -400_000, _ => 0 };
        Depth = DepthCeiling is int ceiling ? Math.Min(next, ceiling) : next;
    }

    public bool IsActive => Parent != null && ReferenceEquals(ActiveModal(Parent), this);

    /// <summary>Draws attention to the window: it comes to the front and its title bar flashes.</summary>
    public void FlashTitle()
    {
        Reveal(this);
        flash = 1f;
    }

    /// <summary>The close button and Escape: the window's <see cref="OnCloseRequested"/> if set (which may call <see cref="Close"/>), else it closes.</summary>
    private void RequestClose()
    {
        if (OnCloseRequested != null && !closeRequested)
        {
            closeRequested = true;
            try { OnCloseRequested(); }
            finally { closeRequested = false; }
            return;
        }
        Close();
    }

    /// <summary>Closes the window, telling every tab's owner.</summary>
    public void Close()
    {
        if (closing) return;
        closing = true;
        foreach (var tab in tabs.ToArray())
        {
            if (tab.Scope != 0) StaticResources.InputManager?.PopHookScope(tab.Scope);
            tab.OnRehosted?.Invoke(null);
        }
        Kill();
    }

    /// <summary>The close button and Escape: a second tab closes alone, the window's own content closes the window.</summary>
    private void CloseActive()
    {
        if (active > 0) CloseContent(tabs[active].Content);
        else CloseOwnTab();
    }

    private void CloseOwnTab()
    {
        if (tabs.Count > 1 && OnOwnTabCloseRequested != null) OnOwnTabCloseRequested();
        else RequestClose();
    }

    // ---- tabs ----

    private int IndexOf(Element content) => tabs.FindIndex(t => ReferenceEquals(t.Content, content));

    /// <summary>
    /// Adds <paramref name="content"/> as a tab titled <paramref name="title"/> and shows it. The tab's
    /// shortcuts live in hook scope <paramref name="scopeId"/>; <paramref name="onRehosted"/> hears
    /// null when the tab closes.
    /// </summary>
    public void AddTab(string title, Element content, Action<ModalWindowElement> onRehosted, int scopeId, string name)
    {
        if (content == null) return;
        var tab = new Tab { Title = title ?? "", Content = content, OnRehosted = onRehosted, Scope = scopeId };
        tabs.Add(tab);
        body.AddChild(content, name ?? title);
        toolbarRow.AddChild(tab.Toolbar, "toolbar");
        ShowTab(tabs.Count - 1);
        Reveal(this);
    }

    /// <summary>Shows the tab holding <paramref name="content"/>.</summary>
    public void ShowTab(Element content)
    {
        int index = IndexOf(content);
        if (index >= 0) ShowTab(index);
    }

    private void ShowTab(int index)
    {
        if (index < 0 || index >= tabs.Count) return;
        active = index;
        for (int i = 0; i < tabs.Count; i++)
        {
            if (tabs[i].Content != null) tabs[i].Content.Visible = i == active;
            tabs[i].Toolbar.Visible = i == active;
        }
        if (tabs[active].Scope != 0) StaticResources.InputManager?.RaiseHookScope(tabs[active].Scope);
        Layout();
    }

    /// <summary>Closes the tab holding <paramref name="content"/>; the window closes with its last content.</summary>
    public void CloseContent(Element content)
    {
        int index = IndexOf(content);
        if (index < 0) return;
        if (tabs.Count == 1 || (index == 0 && tabs.Count == 1))
        {
            Close();
            return;
        }
        var tab = tabs[index];
        tabs.RemoveAt(index);
        body.RemoveChild(tab.Content);
        toolbarRow.RemoveChild(tab.Toolbar);
        if (tab.Scope != 0) StaticResources.InputManager?.PopHookScope(tab.Scope);
        if (index == 0 && tabs.Count > 0 && tabs[0].Title != null) Title = tabs[0].Title;
        ShowTab(Math.Min(active >= index && active > 0 ? active - 1 : active, tabs.Count - 1));
        tab.OnRehosted?.Invoke(null);
    }

    /// <summary>Renames the tab holding <paramref name="content"/>.</summary>
    public void RetitleContent(Element content, string title)
    {
        int index = IndexOf(content);
        if (index == 0) Title = title ?? "";
        else if (index > 0) tabs[index].Title = title ?? "";
    }

    /// <summary>The active tab's menu bar: each section a heading whose rows drop down under it.</summary>
    public void SetMenu(List<MenuItemModel> sections)
    {
        tabs[active].Menu = sections;
        Layout();
    }

    /// <summary>The active tab's toolbar, shown from now on even while it holds nothing.</summary>
    public ToolbarElement EnsureToolbar()
    {
        tabs[active].ToolbarWanted = true;
        Layout();
        return tabs[active].Toolbar;
    }

    /// <summary>Puts <paramref name="item"/> on the active tab's toolbar, placed by its own position within it.</summary>
    public void AddToolbarItem(Element item, string name)
    {
        tabs[active].Toolbar.AddChild(item, name);
        Layout();
    }

    /// <summary>Paints the body and the footer with a frosted layer instead of the panel colour.</summary>
    public void UseAcrylic(TVAcrylicFill bodyFill, TVAcrylicFill footerFill)
    {
        acrylicBody = bodyFill;
        acrylicFooter = footerFill;
    }

    /// <summary>Docks the window to an edge of its parent, spanning it; <see cref="DockSide.None"/> floats it again.</summary>
    public void DockTo(DockSide side) => DockedSide = side;

    public override void AddChild(Element element, string name = null) => base.AddChild(element, name);

    // ---- layout ----

    private float Inner => BodyBleed ? 0f : Pad;

    private bool HasFooter => footer.Children.Count > 0;

    private bool HasMenu => tabs[active].Menu is { Count: > 0 };

    private bool HasToolbar => tabs[active].ToolbarWanted || tabs[active].Toolbar.Children.Count > 0;

    private float StripHeight => (HasMenu ? MenuHeight : 0) + (HasToolbar ? ToolbarHeight : 0);

    /// <summary>
    /// The part of the parent a docked window takes, or a window that fills the available space: below any menu bar,
    /// and clear of docked windows when it keeps their room. Top and bottom windows span the width, left and right
    /// ones the height between them; each takes the size it asks, all shrunk alike where they would leave the
    /// left and right ones less than the height they ask, or a filling window that keeps their room less than its minimum size.
    /// </summary>
    private RectangleF AvailableArea()
    {
        var size = Parent?.GetSize() ?? StaticResources.RootWindow?.GetSize() ?? new TVVector(1280, 800);
        float left = 0, top = 0, right = size.X, bottom = size.Y, tall = 0, wide = 0;
        var keep = FillsAvailableSpace ? MinSize ?? Vector2.Zero : Vector2.Zero;
        var docks = new List<(ModalWindowElement Window, Vector2 Asked, bool Across)>();
        foreach (var sibling in Parent?.Children.Items ?? Array.Empty<Element>())
        {
            if (ReferenceEquals(sibling, this) && FillsAvailableSpace || !sibling.Visible) continue;
            if (sibling is FruitMenuElement bar) top = Math.Max(top, bar.GetRelativePosition().Y + bar.GetSize().Y);
            if (sibling is ModalWindowElement { DockedSide: not DockSide.None } docked)
                docks.Add((docked, docked.AskedSize(), docked.DockedSide is DockSide.Top or DockSide.Bottom));
            else if (sibling is ModalWindowElement { FillsAvailableSpace: true, KeepsDockRoom: true } filler) keep = filler.MinSize ?? keep;
        }
        if (FillsAvailableSpace && !KeepsDockRoom) return new RectangleF(left, top, right, bottom - top);
        foreach (var (_, asked, across) in docks)
            if (across) tall += asked.Y;
            else (wide, keep.Y) = (wide + asked.X, Math.Max(keep.Y, asked.Y));
        float fy = Math.Clamp((bottom - top - keep.Y) / Math.Max(1, tall), 0, 1), fx = Math.Clamp((right - keep.X) / Math.Max(1, wide), 0, 1);
        foreach (var (window, asked, across) in docks.OrderBy(d => !d.Across))
        {
            float w = across ? right - left : MathF.Floor(Math.Min(asked.X * fx, right - left));
            float h = across ? MathF.Floor(Math.Min(asked.Y * fy, bottom - top)) : bottom - top;
            var side = window.DockedSide;
            if (ReferenceEquals(window, this)) return new RectangleF(side == DockSide.Right ? right - w : left, side == DockSide.Bottom ? bottom - h : top, w, h);
            if (side == DockSide.Left) left += w;
            else if (side == DockSide.Right) right -= w;
            else if (side == DockSide.Top) top += h;
            else bottom -= h;
        }
        return new RectangleF(left, top, right - left, bottom - top);
    }

    /// <summary>The size the window asks for: as given, or fitted to its content.</summary>
    private Vector2 AskedSize()
    {
        var contentSize = Content?.GetSize() ?? new TVVector(0, 0);
        float chrome = TitleHeight + StripHeight + (HasFooter ? FooterHeight : Inner) + BottomInset;
        return new Vector2(requestedSize.X > 0 ? requestedSize.X : contentSize.X + Inner * 2, requestedSize.Y > 0 ? requestedSize.Y : contentSize.Y + chrome + Inner);
    }

    /// <summary>The window's size: as asked, or fitted to its content, and never larger than its parent.</summary>
    public override TVVector GetSize()
    {
        var available = Parent?.GetSize() ?? StaticResources.RootWindow?.GetSize() ?? new TVVector(1280, 800);
        if (IsFullScreen) return available;
        if (FillsAvailableSpace || DockedSide != DockSide.None)
        {
            var area = AvailableArea();
            return new TVVector(area.Width, area.Height);
        }
        var asked = AskedSize();
        float w = Math.Min(asked.X, Math.Max(100, available.X - Margin * 2));
        float h = Math.Min(asked.Y, Math.Max(100, available.Y - Margin * 2));
        if (MinSize is Vector2 min) { w = Math.Max(w, Math.Min(min.X, available.X)); h = Math.Max(h, Math.Min(min.Y, available.Y)); }
        return new TVVector(w, h);
    }

    public override TVVector GetRelativePosition()
    {
        if (IsFullScreen) return new TVVector(0, 0);
        if (FillsAvailableSpace || DockedSide != DockSide.None)
        {
            var area = AvailableArea();
            return new TVVector(area.X, area.Y);
        }
        var available = Parent?.GetSize() ?? new TVVector(0, 0);
        var size = GetSize();
        if (AutoCenter || location == null)
            return new TVVector(MathF.Round((available.X - size.X) / 2f), MathF.Round((available.Y - size.Y) / 2f));
        return location;
    }

    private void Layout()
    {
        var size = GetSize();
        titleBar.Set<SizeTrait>(new TVVector(size.X, TitleHeight));
        titleText.Set<SizeTrait>(new TVVector(Math.Max(0, size.X - TitleHeight - Pad * 2), TitleHeight));
        titleText.Visible = tabs.Count == 1;
        titleBar.Children.Get("close")?.Set<PositionTrait>(new TVVector(size.X - TitleHeight, 0));

        float y = TitleHeight;
        menuBar.Visible = HasMenu;
        if (HasMenu)
        {
            menuBar.Sections = tabs[active].Menu;
            menuBar.Set<PositionTrait>(new TVVector(0, y));
            menuBar.Set<SizeTrait>(new TVVector(size.X, MenuHeight));
            y += MenuHeight;
        }
        toolbarRow.Visible = HasToolbar;
        toolbarRow.Set<PositionTrait>(new TVVector(0, y));
        toolbarRow.Set<SizeTrait>(new TVVector(size.X, HasToolbar ? ToolbarHeight : 0));
        tabs[active].Toolbar.Set<SizeTrait>(new TVVector(size.X, ToolbarHeight));
        if (HasToolbar) y += ToolbarHeight;

        float footerTop = size.Y - (HasFooter ? FooterHeight : 0);
        footer.Set<PositionTrait>(new TVVector(0, footerTop));
        footer.Set<SizeTrait>(new TVVector(size.X, HasFooter ? FooterHeight : 0));
        LayoutFooter(size.X);

        float top = y + Inner;
        float bottom = footerTop - BottomInset - (HasFooter ? 0 : Inner);
        var viewport = new Vector2(Math.Max(0, size.X - Inner * 2), Math.Max(0, bottom - top));
        body.Set<PositionTrait>(new TVVector(Inner, top));
        body.Set<SizeTrait>(new TVVector(viewport.X, viewport.Y));
        var tab = tabs[active];
        if (tab.Content != null)
        {
            // A hosted view fills the viewport; in a scrolling body, content made larger keeps that size and scrolls.
            if (Tabable && tab.Content is not StackElement)
            {
                tab.Natural ??= ScrollableContent ? tab.Content.GetSize().AsXna : Vector2.Zero;
                var fill = Vector2.Max(tab.Natural.Value, viewport);
                if (tab.Content.GetSize().AsXna != fill) tab.Content.Set<SizeTrait>(new TVVector(fill));
            }
            var cs = tab.Content.GetSize();
            tab.Scroll = Math.Clamp(tab.Scroll, 0, Math.Max(0, cs.Y - viewport.Y));
            // Narrow content is centred, unless it lays itself out past its own size, as a canvas does.
            bool canvas = ScrollMath.Extent(tab.Content.Children.Items).X > cs.X + 0.5f;
            float cx = cs.X > 0 && cs.X < viewport.X && !canvas ? MathF.Round((viewport.X - cs.X) / 2f) : 0;
            var at = tab.Content.GetRelativePosition();
            if (at.X != cx || at.Y != -tab.Scroll) tab.Content.Set<PositionTrait>(new TVVector(cx, -tab.Scroll));
        }
    }

    private void LayoutFooter(float width)
    {
        var buttons = footer.Children.Items;
        float total = buttons.Sum(b => b.GetSize().X) + Math.Max(0, buttons.Count - 1) * 10;
        float x = footerAlignment switch
        {
            HorizontalAlignment.Left => Pad,
            HorizontalAlignment.Center => MathF.Round((width - total) / 2f),
            _ => width - Pad - total,
        };
        foreach (var button in buttons)
        {
            var bs = button.GetSize();
            button.Set<PositionTrait>(new TVVector(x, (FooterHeight - bs.Y) / 2f));
            x += bs.X + 10;
        }
    }

    public bool Scroll(int wheelDelta)
    {
        var tab = tabs[active];
        if (tab.Content == null) return false;
        float max = Math.Max(0, tab.Content.GetSize().Y - ContentViewportSize.Y);
        if (max <= 0) return false;
        tab.Scroll = Math.Clamp(tab.Scroll - wheelDelta / 120f * 48f, 0, max);
        Layout();
        return true;
    }

    public override bool Contains(Vector2 point) => IsModalQuestion || DismissOnOutsideClick || base.Contains(point);

    // ---- pointer ----

    /// <summary>The tab strip's tabs, in window coordinates, with each tab's close mark.</summary>
    private List<(RectangleF tab, RectangleF close)> TabRects()
    {
        var rects = new List<(RectangleF, RectangleF)>();
        if (tabs.Count < 2) return rects;
        var b = Bounds;
        var font = StaticResources.Theme.UiFontSmall;
        float x = b.X + 6;
        float right = b.Right - (Closeable ? TitleHeight : 0) - 6;
        float each = Math.Max(60, (right - x - TabGap * (tabs.Count - 1)) / tabs.Count);
        for (int i = 0; i < tabs.Count; i++)
        {
            float w = Math.Min(each, StaticResources.FontManager.Measure(font, TabTitle(i)).X + 40);
            var tab = new RectangleF(x, b.Y + 5, w, TitleHeight - 5);
            rects.Add((tab, new RectangleF(tab.Right - 20, tab.Y + 4, 16, tab.Height - 8)));
            x += w + TabGap;
        }
        return rects;
    }

    private string TabTitle(int i) => i == 0 ? Title : tabs[i].Title;

    private void TitlePressed(ClickEventArgs args)
    {
        var point = args.GlobalMousePosition.AsXna;
        var rects = TabRects();
        for (int i = 0; i < rects.Count; i++)
        {
            if (!rects[i].tab.Contains(point)) continue;
            if (rects[i].close.Contains(point))
            {
                if (i == 0) CloseOwnTab();
                else CloseContent(tabs[i].Content);
            }
            else
            {
                ShowTab(i);
            }
            return;
        }
        StartDrag(args);
    }

    private void StartDrag(ClickEventArgs args)
    {
        BringToTop(null);
        if (!Movable || IsFullScreen || FillsAvailableSpace || DockedSide != DockSide.None) return;
        titleBar.CapturePointer();
        dragging = true;
        dragOffset = args.GlobalMousePosition.AsXna - GetActualXnaPosition();
    }

    private void Drag(ClickEventArgs args)
    {
        if (!dragging) return;
        var parentOrigin = Parent?.GetActualXnaPosition() ?? Vector2.Zero;
        var p = args.GlobalMousePosition.AsXna - dragOffset - parentOrigin;
        var size = GetSize();
        var available = Parent?.GetSize() ?? new TVVector(size.X, size.Y);
        p.X = Math.Clamp(p.X, -size.X + 60, available.X - 60);
        p.Y = Math.Clamp(p.Y, 0, available.Y - TitleHeight);
        location = new TVVector(p);
        AutoCenter = false;
    }

    /// <summary>A press on the window's own frame: on its right or bottom edge it starts a resize.</summary>
    private void EdgePressed(ClickEventArgs args)
    {
        BringToTop(null);
        if (!Resizable || IsFullScreen || FillsAvailableSpace) return;
        var b = Bounds;
        var p = args.GlobalMousePosition.AsXna;
        bool right = p.X >= b.Right - Grip, bottom = p.Y >= b.Bottom - Grip;
        if (!right && !bottom) return;
        var size = GetSize();
        // Fix the window where it stands, so growing it does not also move it.
        location = GetRelativePosition();
        AutoCenter = false;
        resizing = new Vector2(right ? p.X - size.X : float.NaN, bottom ? p.Y - size.Y : float.NaN);
        CapturePointer();
    }

    private void EdgeDragged(ClickEventArgs args)
    {
        if (resizing is not Vector2 from) return;
        var p = args.GlobalMousePosition.AsXna;
        var size = GetSize();
        float w = float.IsNaN(from.X) ? size.X : p.X - from.X;
        float h = float.IsNaN(from.Y) ? size.Y : p.Y - from.Y;
        var min = MinSize ?? new Vector2(160, 120);
        requestedSize = new TVVector(Math.Max(min.X, w), Math.Max(min.Y, h));
        Layout();
    }

    // ---- frame ----

    public override void Update(Element parent = null)
    {
        Layout();
        var input = StaticResources.InputManager;
        if (resizing.HasValue && input != null && input.CurrentMouseState.LeftButton == ButtonState.Released) resizing = null;
        if (DismissOnOutsideClick && input != null && IsActive
            && input.CurrentMouseState.LeftButton == ButtonState.Pressed
            && input.PreviousMouseState.LeftButton == ButtonState.Released
            && !base.Contains(input.MousePosition))
        {
            Close();
            return;
        }
        // A hosted view's own shortcut that took the key (the piano roll's Escape closes the piano roll) leaves the window open.
        if (input != null && IsActive && input.WasPressed(Keys.Escape) && !input.IsTyping && Closeable && !FruitPopupMenu.AnyOpen
            && !(Tabable && input.ShortcutRanInScope > 0))
        {
            CloseActive();
            return;
        }
        if (flash > 0) flash = Math.Max(0, flash - 1f / 45f);
        base.Update(parent);
    }

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var theme = StaticResources.Theme;
        var bounds = Bounds;
        if (IsModalQuestion)
        {
            var all = StaticResources.RootWindow?.Bounds ?? bounds;
            draw.DrawFilledRectangle(all, Color.Black * (0.35f * ChromeReveal));
        }
        draw.PushOpacity(ChromeReveal);
        // A soft shadow, the frame and the panel.
        draw.DrawRoundedRectangle(new RectangleF(bounds.X - 2, bounds.Y + 2, bounds.Width + 4, bounds.Height + 4), 8, Color.Black * 0.25f);
        draw.DrawFilledRectangle(bounds, flash > 0 ? Color.Lerp(theme.SurfaceBorder, theme.AccentWarning, flash) : theme.SurfaceBorder);
        var inside = new RectangleF(bounds.X + 1, bounds.Y + 1, bounds.Width - 2, bounds.Height - 2);
        float footerTop = bounds.Bottom - (HasFooter ? FooterHeight : 0);
        var fill = FindTrait<BackgroundFillTrait>()?.Value();
        if (acrylicBody != null)
        {
            acrylicBody.Draw(draw, new RectangleF(inside.X, inside.Y, inside.Width, footerTop - inside.Y));
            if (HasFooter) (acrylicFooter ?? acrylicBody).Draw(draw, new RectangleF(inside.X, footerTop, inside.Width, inside.Bottom - footerTop));
        }
        else
        {
            if (fill != null) fill.Draw(draw, inside);
            else draw.DrawFilledRectangle(inside, theme.SurfacePanel);
            if (HasFooter) draw.DrawFilledRectangle(new RectangleF(inside.X, footerTop, inside.Width, 1), theme.SurfaceBorder);
        }
        titleBar.Render();
        DrawTabs(draw);
        if (StripHeight > 0)
            draw.DrawFilledRectangle(new RectangleF(inside.X, bounds.Y + TitleHeight + StripHeight - 1, inside.Width, 1), theme.SurfaceBorder);
        footer.Render();
        draw.PopOpacity();
        body.Render();
        foreach (var child in ChildrenInDrawOrder())
            if (!ReferenceEquals(child, body) && !ReferenceEquals(child, titleBar) && !ReferenceEquals(child, footer))
                child.Render();
        if (Resizable && !IsFullScreen && !FillsAvailableSpace)
            for (int i = 1; i <= 3; i++)
                draw.DrawThickLine(new Vector2(bounds.Right - 3 - i * 3, bounds.Bottom - 3), new Vector2(bounds.Right - 3, bounds.Bottom - 3 - i * 3), 1f, theme.SecondaryText * 0.5f);
    }

    private void DrawTabs(DrawManager draw)
    {
        var rects = TabRects();
        if (rects.Count == 0) return;
        var theme = StaticResources.Theme;
        var font = theme.UiFontSmall;
        var sprite = StaticResources.FontManager.Get(font);
        float lineHeight = StaticResources.FontManager.LineHeight(font);
        for (int i = 0; i < rects.Count; i++)
        {
            var (tab, close) = rects[i];
            bool on = i == active;
            draw.DrawRoundedRectangle(tab, 4, on ? theme.SurfacePanel : theme.SurfaceRaised * 0.6f);
            var ink = on ? theme.BodyText : theme.SecondaryText;
            draw.DrawText(sprite, TextElement.Ellipsise(TabTitle(i), tab.Width - 34, font), new Vector2(MathF.Round(tab.X + 8), MathF.Round(tab.Y + (tab.Height - lineHeight) / 2f)), ink);
            draw.DrawText(sprite, "✕", new Vector2(MathF.Round(close.X + 3), MathF.Round(tab.Y + (tab.Height - lineHeight) / 2f)), ink * 0.8f);
        }
    }
}
