using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;

namespace GustUI.Elements;

/// <summary>Lays its children out top to bottom, <see cref="Spacing"/> apart, inside <see cref="Padding"/>.</summary>
public class VerticalStackElement : Element
{
    public float Spacing { get; set; }
    public float Padding { get; set; }

    protected override void ChildrenChanged() => Layout();

    public override void Update(Element parent = null)
    {
        Layout();
        base.Update(parent);
    }

    /// <summary>Places the children; runs whenever they change and every frame.</summary>
    public void Layout()
    {
        float y = Padding;
        bool first = true;
        foreach (var child in Children.Items)
        {
            if (!child.Visible) continue;
            if (!first) y += Spacing;
            first = false;
            var at = child.GetRelativePosition();
            if (at.X != Padding || at.Y != y) child.Set<PositionTrait>(new TVVector(Padding, y));
            y += child.GetSize().Y;
        }
    }

    public override TVVector GetSize()
    {
        Layout();
        float width = base.GetSize().X, height = Padding;
        bool first = true;
        foreach (var child in Children.Items)
        {
            if (!child.Visible) continue;
            if (!first) height += Spacing;
            first = false;
            var s = child.GetSize();
            height += s.Y;
            if (width <= 0) width = Math.Max(width, s.X + Padding * 2);
        }
        return new TVVector(width, height + Padding);
    }

    public override void Draw()
    {
        FindTrait<BackgroundFillTrait>()?.Value()?.Draw(StaticResources.DrawManager, Bounds);
        DrawChildren();
    }
}

/// <summary>Lays its children out left to right, <see cref="Spacing"/> apart.</summary>
public class HorizontalStackElement : Element
{
    public float Spacing { get; set; }
    public float Padding { get; set; }

    protected override void ChildrenChanged() => Layout();

    public override void Update(Element parent = null)
    {
        Layout();
        base.Update(parent);
    }

    public void Layout()
    {
        float x = Padding;
        bool first = true;
        foreach (var child in Children.Items)
        {
            if (!child.Visible) continue;
            if (!first) x += Spacing;
            first = false;
            var at = child.GetRelativePosition();
            if (at.X != x || at.Y != Padding) child.Set<PositionTrait>(new TVVector(x, Padding));
            x += child.GetSize().X;
        }
    }

    public override TVVector GetSize()
    {
        Layout();
        float width = Padding, height = base.GetSize().Y;
        bool first = true;
        foreach (var child in Children.Items)
        {
            if (!child.Visible) continue;
            if (!first) width += Spacing;
            first = false;
            var s = child.GetSize();
            width += s.X;
            height = Math.Max(height, s.Y + Padding * 2);
        }
        return new TVVector(width + Padding, height);
    }

    public override void Draw()
    {
        FindTrait<BackgroundFillTrait>()?.Value()?.Draw(StaticResources.DrawManager, Bounds);
        DrawChildren();
    }
}

/// <summary>A window's strip of tools: each item sits where its own position puts it, over the header colour.</summary>
public class ToolbarElement : Element
{
    public override void Draw()
    {
        StaticResources.DrawManager.DrawFilledRectangle(Bounds, StaticResources.Theme.SurfaceHeader);
        DrawChildren();
    }
}
