using GustUI.Managers;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>Which edge of the window a panel is docked to.</summary>
public enum DockSide
{
    None,
    Left,
    Right,
    Bottom,
}

/// <summary>
/// A window inside the window: a title bar with a close button, the content in a clipped,
/// scrollable body, and a footer of buttons. It centres itself on its parent unless placed or
/// dragged, fits its content when given no height, and never outgrows its parent.
/// </summary>
public class ModalWindowElement : Element, IScrollable
{
    public const float TitleHeight = 34f;
    public const float FooterHeight = 60f;
    private const float Pad = 12f;
    private const float Margin = 20f;

    private readonly Element content;
    private readonly Element body;
    private readonly FilledRectangleElement titleBar;
    private readonly TextElement titleText;
    private readonly FilledRectangleElement footer;
    private readonly TVVector requestedSize;
    private TVVector location;
    private float scroll;
    private Vector2 dragOffset;
    private bool dragging;
    private TVAcrylicFill acrylicBody, acrylicFooter;

    public ModalWindowElement(string title, Element content, List<BasicButtonElement> closeByButtons = null,
        TVVector location = null, TVVector size = null, bool movable = true, bool resizable = false,
        bool closeable = true, Vector2? minSize = null, bool scrollableContent = false, bool tabable = false)
    {
        Title = title ?? "";
        ElementName = Title;
        this.content = content;
        this.location = location;
        requestedSize = size ?? new TVVector(0, 0);
        AutoCenter = location == null;
        Movable = movable;
        Resizable = resizable;
        Closeable = closeable;
        MinSize = minSize;
        ScrollableContent = scrollableContent;
        Tabable = tabable;
        SwallowsPointer = true;
        Depth = NextDepth();

        body = new Element { ClipChildren = true, ElementName = "body" };
        base.AddChild(body, "body");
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
        titleText.Set<TextTrait>(new TVText(() => Title));
        titleText.Set<VerticalAlignmentTrait>(new TVVerticalAlignment { Alignment = VerticalAlignment.Center });
        titleBar.AddChild(titleText, "title");
        titleBar.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(StartDrag));
        titleBar.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(Drag));
        titleBar.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => dragging = false));
        if (closeable)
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
            close.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => Close()));
            titleBar.AddChild(close, "close");
        }
        base.AddChild(titleBar, "titleBar");

        footer = new FilledRectangleElement(0, 0, 10, FooterHeight, new TVFillSolidColor(Color.Transparent)) { IsChrome = true };
        foreach (var button in closeByButtons ?? new List<BasicButtonElement>())
            footer.AddChild(button, string.IsNullOrEmpty(button.ElementName) ? button.Text : button.ElementName);
        base.AddChild(footer, "footer");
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

    /// <summary>Runs instead of closing when the close button or Escape asks to close.</summary>
    public Action OnCloseRequested { get; set; }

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

    public bool Movable { get; }
    public bool Resizable { get; }
    public bool Closeable { get; }
    public bool ScrollableContent { get; }
    public bool Tabable { get; set; }
    public Vector2? MinSize { get; }

    /// <summary>Never true: windows are sized by their callers, not dragged.</summary>
    public bool IsResizing => false;

    public bool IsFullScreen { get; set; }

    public DockSide DockedSide { get; private set; } = DockSide.None;

    /// <summary>Room reserved under the body, above the footer.</summary>
    public float BottomInset { get; set; }

    /// <summary>The content element.</summary>
    public Element Content => content;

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
    public float ContentTop => TitleHeight;

    /// <summary>The frontmost open modal window on <paramref name="window"/>, if any.</summary>
    public static ModalWindowElement ActiveModal(Element window)
        => window?.Children.Items.OfType<ModalWindowElement>().Where(m => m.Visible).OrderBy(m => m.Depth).LastOrDefault();

    /// <summary>Brings <paramref name="modal"/> to the front and shows it.</summary>
    public static void Reveal(ModalWindowElement modal)
    {
        if (modal == null) return;
        modal.Visible = true;
        modal.BringToTop(null);
    }

    public void BringToTop(Element _)
    {
        Depth = NextDepth();
    }

    public bool IsActive => Parent != null && ReferenceEquals(ActiveModal(Parent), this);

    /// <summary>Asks the window to close: its <see cref="OnCloseRequested"/> if set, else it goes.</summary>
    public void Close()
    {
        if (OnCloseRequested != null) OnCloseRequested();
        else Kill();
    }

    /// <summary>Paints the body and the footer with a frosted layer instead of the panel colour.</summary>
    public void UseAcrylic(TVAcrylicFill bodyFill, TVAcrylicFill footerFill)
    {
        acrylicBody = bodyFill;
        acrylicFooter = footerFill;
    }

    public void DockTo(DockSide side) => DockedSide = side;

    public override void AddChild(Element element, string name = null) => base.AddChild(element, name);

    // ---- layout ----

    private float Inner => BodyBleed ? 0f : Pad;

    private bool HasFooter => footer.Children.Count > 0;

    /// <summary>The window's size: as asked, or fitted to its content, and never larger than its parent.</summary>
    public override TVVector GetSize()
    {
        var available = Parent?.GetSize() ?? StaticResources.RootWindow?.GetSize() ?? new TVVector(1280, 800);
        var contentSize = content?.GetSize() ?? new TVVector(0, 0);
        float chrome = TitleHeight + (HasFooter ? FooterHeight : Inner) + BottomInset;
        float w = requestedSize.X > 0 ? requestedSize.X : contentSize.X + Inner * 2;
        float h = requestedSize.Y > 0 ? requestedSize.Y : contentSize.Y + chrome + Inner;
        if (IsFullScreen) { w = available.X; h = available.Y; }
        w = Math.Min(w, Math.Max(100, available.X - Margin * 2));
        h = Math.Min(h, Math.Max(100, available.Y - Margin * 2));
        if (MinSize is Vector2 min) { w = Math.Max(w, Math.Min(min.X, available.X)); h = Math.Max(h, Math.Min(min.Y, available.Y)); }
        return new TVVector(w, h);
    }

    public override TVVector GetRelativePosition()
    {
        if (IsFullScreen) return new TVVector(0, 0);
        if (AutoCenter || location == null)
        {
            var available = Parent?.GetSize() ?? new TVVector(0, 0);
            var size = GetSize();
            return new TVVector(MathF.Round((available.X - size.X) / 2f), MathF.Round((available.Y - size.Y) / 2f));
        }
        return location;
    }

    private void Layout()
    {
        var size = GetSize();
        titleBar.Set<SizeTrait>(new TVVector(size.X, TitleHeight));
        titleText.Set<SizeTrait>(new TVVector(Math.Max(0, size.X - TitleHeight - Pad * 2), TitleHeight));
        titleBar.Children.Get("close")?.Set<PositionTrait>(new TVVector(size.X - TitleHeight, 0));

        float footerTop = size.Y - (HasFooter ? FooterHeight : 0);
        footer.Set<PositionTrait>(new TVVector(0, footerTop));
        footer.Set<SizeTrait>(new TVVector(size.X, HasFooter ? FooterHeight : 0));
        float x = size.X - Pad;
        foreach (var button in footer.Children.Items.Reverse())
        {
            var bs = button.GetSize();
            x -= bs.X;
            button.Set<PositionTrait>(new TVVector(x, (FooterHeight - bs.Y) / 2f));
            x -= 10;
        }

        float top = TitleHeight + Inner;
        float bottom = footerTop - BottomInset - (HasFooter ? 0 : Inner);
        var viewport = new Vector2(Math.Max(0, size.X - Inner * 2), Math.Max(0, bottom - top));
        body.Set<PositionTrait>(new TVVector(Inner, top));
        body.Set<SizeTrait>(new TVVector(viewport.X, viewport.Y));
        if (content != null)
        {
            var cs = content.GetSize();
            scroll = Math.Clamp(scroll, 0, Math.Max(0, cs.Y - viewport.Y));
            float cx = cs.X > 0 && cs.X < viewport.X ? MathF.Round((viewport.X - cs.X) / 2f) : 0;
            var at = content.GetRelativePosition();
            if (at.X != cx || at.Y != -scroll) content.Set<PositionTrait>(new TVVector(cx, -scroll));
        }
    }

    public bool Scroll(int wheelDelta)
    {
        if (content == null) return false;
        float max = Math.Max(0, content.GetSize().Y - ContentViewportSize.Y);
        if (max <= 0) return false;
        scroll = Math.Clamp(scroll - wheelDelta / 120f * 48f, 0, max);
        Layout();
        return true;
    }

    public override bool Contains(Vector2 point) => IsModalQuestion || DismissOnOutsideClick || base.Contains(point);

    private void StartDrag(ClickEventArgs args)
    {
        if (!Movable || IsFullScreen) return;
        titleBar.CapturePointer();
        dragging = true;
        dragOffset = args.GlobalMousePosition.AsXna - GetActualXnaPosition();
        BringToTop(null);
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

    public override void Update(Element parent = null)
    {
        Layout();
        var input = StaticResources.InputManager;
        if (DismissOnOutsideClick && input != null && IsActive
            && input.CurrentMouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed
            && input.PreviousMouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Released
            && !base.Contains(input.MousePosition))
        {
            Close();
            return;
        }
        if (input != null && IsActive && input.WasPressed(Microsoft.Xna.Framework.Input.Keys.Escape) && !input.IsTyping && Closeable)
        {
            Close();
            return;
        }
        base.Update(parent);
    }

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var bounds = Bounds;
        if (IsModalQuestion)
        {
            var all = StaticResources.RootWindow?.Bounds ?? bounds;
            draw.DrawFilledRectangle(all, Color.Black * (0.35f * ChromeReveal));
        }
        draw.PushOpacity(ChromeReveal);
        // A soft shadow, the frame and the panel.
        draw.DrawRoundedRectangle(new RectangleF(bounds.X - 2, bounds.Y + 2, bounds.Width + 4, bounds.Height + 4), 8, Color.Black * 0.25f);
        draw.DrawFilledRectangle(bounds, StaticResources.Theme.SurfaceBorder);
        var inside = new RectangleF(bounds.X + 1, bounds.Y + 1, bounds.Width - 2, bounds.Height - 2);
        float footerTop = bounds.Bottom - (HasFooter ? FooterHeight : 0);
        if (acrylicBody != null)
        {
            acrylicBody.Draw(draw, new RectangleF(inside.X, inside.Y, inside.Width, footerTop - inside.Y));
            if (HasFooter) (acrylicFooter ?? acrylicBody).Draw(draw, new RectangleF(inside.X, footerTop, inside.Width, inside.Bottom - footerTop));
        }
        else
        {
            draw.DrawFilledRectangle(inside, StaticResources.Theme.SurfacePanel);
            if (HasFooter) draw.DrawFilledRectangle(new RectangleF(inside.X, footerTop, inside.Width, 1), StaticResources.Theme.SurfaceBorder);
        }
        titleBar.Render();
        footer.Render();
        draw.PopOpacity();
        body.Render();
        foreach (var child in ChildrenInDrawOrder())
            if (!ReferenceEquals(child, body) && !ReferenceEquals(child, titleBar) && !ReferenceEquals(child, footer))
                child.Render();
    }
}
