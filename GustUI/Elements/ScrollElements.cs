using GustUI.Managers;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>
/// A plain container: its own size when it has one, else the extent of its children; painted
/// with its background fill and border traits when it has them.
/// </summary>
public class RectangleElement : Element
{
    /// <summary>The room the children take, measured from this element's corner.</summary>
    public Vector2 CalculatedSize() => ScrollMath.Extent(Children.Items);

    public override TVVector GetSize() => HasTrait<SizeTrait>() ? base.GetSize() : new TVVector(CalculatedSize());

    public override void Draw()
    {
        var b = Bounds;
        FindTrait<BackgroundFillTrait>()?.Value()?.Draw(StaticResources.DrawManager, b);
        FilledRectangleElement.DrawBorderTraits(this, b);
        DrawChildren();
    }
}

internal static class ScrollMath
{
    /// <summary>How far right and down the shown elements reach.</summary>
    public static Vector2 Extent(IEnumerable<Element> elements)
    {
        float w = 0, h = 0;
        foreach (var e in elements)
        {
            if (!e.Visible) continue;
            var p = e.GetRelativePosition();
            var s = e.GetSize();
            w = Math.Max(w, p.X + s.X);
            h = Math.Max(h, p.Y + s.Y);
        }
        return new Vector2(w, h);
    }
}

/// <summary>
/// A bar showing which part of a longer content is in view; dragging its thumb or pressing its
/// track moves the view, reported through <see cref="OnUserScroll"/>. It draws nothing while the
/// content fits.
/// </summary>
public abstract class ScrollbarElement : Element
{
    private const float MinThumb = 16f;
    private float position;
    private bool dragging;
    private float grab;

    protected ScrollbarElement()
    {
        ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(Pressed));
        ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(args => { if (dragging) DragTo(Along(args)); }));
        ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => dragging = false));
    }

    protected abstract bool Horizontal { get; }

    /// <summary>The length of the whole content.</summary>
    public float ContentSize { get; set; }

    /// <summary>The length of the part in view.</summary>
    public float ViewportSize { get; set; }

    /// <summary>How far into the content the view starts; kept between 0 and the content less the view.</summary>
    public float ScrollPosition
    {
        get => Math.Clamp(position, 0, MaxPosition);
        set => position = Math.Clamp(float.IsNaN(value) ? 0 : value, 0, MaxPosition);
    }

    /// <summary>Called with the new position when the person moves the bar.</summary>
    public Action<float> OnUserScroll { get; set; }

    /// <summary>Whether the thumb is being dragged now.</summary>
    public bool IsDragging => dragging;

    /// <summary>Whether the content is longer than the view.</summary>
    public bool IsNeeded => ContentSize > ViewportSize + 0.5f;

    private float MaxPosition => Math.Max(0, ContentSize - ViewportSize);

    public override bool TakesPointer => IsNeeded && base.TakesPointer;

    private float Length => Horizontal ? GetSize().X : GetSize().Y;

    private float ThumbLength => ContentSize <= 0 ? Length : Math.Clamp(Length * ViewportSize / ContentSize, Math.Min(MinThumb, Length), Length);

    private float ThumbStart => MaxPosition <= 0 ? 0 : ScrollPosition / MaxPosition * (Length - ThumbLength);

    private float Along(ClickEventArgs args) => Horizontal ? args.RelativeMousePosition.X : args.RelativeMousePosition.Y;

    private void Pressed(ClickEventArgs args)
    {
        if (!IsNeeded) return;
        float at = Along(args);
        // On the thumb the grab point stays under the pointer; on the track the thumb centres on it.
        grab = at >= ThumbStart && at <= ThumbStart + ThumbLength ? at - ThumbStart : ThumbLength / 2f;
        dragging = true;
        CapturePointer();
        DragTo(at);
    }

    private void DragTo(float along)
    {
        float room = Length - ThumbLength;
        float next = room <= 0 ? 0 : Math.Clamp((along - grab) / room, 0, 1) * MaxPosition;
        if (Math.Abs(next - ScrollPosition) < 0.01f) return;
        ScrollPosition = next;
        OnUserScroll?.Invoke(ScrollPosition);
    }

    public override void Draw()
    {
        if (IsNeeded)
        {
            var draw = StaticResources.DrawManager;
            var b = Bounds;
            var theme = StaticResources.Theme;
            float thickness = Horizontal ? b.Height : b.Width;
            draw.DrawRoundedRectangle(b, thickness / 2f, theme.SurfaceBorder * 0.35f);
            var thumb = Horizontal
                ? new RectangleF(b.X + ThumbStart, b.Y, ThumbLength, b.Height)
                : new RectangleF(b.X, b.Y + ThumbStart, b.Width, ThumbLength);
            draw.DrawRoundedRectangle(thumb, thickness / 2f, dragging || IsHovered ? theme.SecondaryText : theme.SurfaceBorder);
        }
        DrawChildren();
    }
}

/// <summary>A scrollbar running top to bottom.</summary>
public class VerticalScrollbarElement : ScrollbarElement
{
    public VerticalScrollbarElement() => Set<SizeTrait>(new TVVector(8, 100));

    protected override bool Horizontal => false;
}

/// <summary>A scrollbar running left to right.</summary>
public class HorizontalScrollbarElement : ScrollbarElement
{
    public HorizontalScrollbarElement() => Set<SizeTrait>(new TVVector(100, 8));

    protected override bool Horizontal => true;
}

/// <summary>
/// A clipped pane whose content scrolls up and down: by the wheel (<see cref="WheelStep"/> a
/// notch), by its scrollbar, or by <see cref="ScrollPosition"/>. Children added to it go into the
/// content, placed by their own positions; the content is as tall as they reach.
/// </summary>
public class VerticalScrollElement : Element, IScrollable
{
    private const float BarWidth = 6f;
    private readonly Element content;
    private readonly VerticalScrollbarElement bar;
    private float scroll;

    public VerticalScrollElement()
    {
        ClipChildren = true;
        Set<SizeTrait>(new TVVector(200, 200));
        content = new Element { ElementName = "content" };
        base.AddChild(content, "content");
        bar = new VerticalScrollbarElement { Depth = int.MaxValue };
        bar.OnUserScroll = position => ScrollPosition = position;
        base.AddChild(bar, "scrollbar");
    }

    /// <summary>The content's children.</summary>
    public ElementChildren ContentChildren => content.Children;

    /// <summary>How far one wheel notch scrolls.</summary>
    public float WheelStep { get; set; } = 40f;

    /// <summary>How far the content is scrolled; kept within its length.</summary>
    public float ScrollPosition
    {
        get => scroll;
        set
        {
            scroll = Math.Clamp(float.IsNaN(value) ? 0 : value, 0, MaxScroll);
            Place();
        }
    }

    /// <summary>How tall the content is.</summary>
    public virtual float ContentHeight => ScrollMath.Extent(content.Children.Items).Y;

    /// <summary>The element that scrolls: it holds the children.</summary>
    protected Element ContentElement => content;

    /// <summary>How tall the visible part is.</summary>
    protected float ViewportHeight => GetSize().Y;

    private float MaxScroll => Math.Max(0, ContentHeight - GetSize().Y);

    public override void AddChild(Element element, string name = null) => content.AddChild(element, name);

    /// <summary>The same as <see cref="AddChild"/>: the element goes into the content.</summary>
    public void AddChildElement(Element element, string name = null) => content.AddChild(element, name);

    public override void ClearChildren() => content.ClearChildren();

    public bool Scroll(int wheelDelta)
    {
        if (MaxScroll <= 0) return false;
        float before = scroll;
        ScrollPosition = scroll - wheelDelta / 120f * WheelStep;
        return scroll != before;
    }

    private void Place()
    {
        var size = GetSize();
        var at = content.GetRelativePosition();
        if (at.X != 0 || at.Y != -scroll) content.Set<PositionTrait>(new TVVector(0, -scroll));
        content.Set<SizeTrait>(new TVVector(size.X, Math.Max(size.Y, ContentHeight)));
        bar.Set<PositionTrait>(new TVVector(size.X - BarWidth - 1, 0));
        bar.Set<SizeTrait>(new TVVector(BarWidth, size.Y));
        bar.ContentSize = ContentHeight;
        bar.ViewportSize = size.Y;
        bar.ScrollPosition = scroll;
    }

    public override void Update(Element parent = null)
    {
        scroll = Math.Clamp(scroll, 0, MaxScroll);
        Place();
        base.Update(parent);
    }

    public override void Draw()
    {
        var b = Bounds;
        FindTrait<BackgroundFillTrait>()?.Value()?.Draw(StaticResources.DrawManager, b);
        DrawChildren();
        FilledRectangleElement.DrawBorderTraits(this, b);
    }
}
