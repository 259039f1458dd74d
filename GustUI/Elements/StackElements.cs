using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;

namespace GustUI.Elements;

/// <summary>
/// Lays its children out in a row or a column, <see cref="Spacing"/> apart, inside <see cref="Padding"/>;
/// hidden children take no room.
/// </summary>
public abstract class StackElement : Element
{
    private readonly bool vertical;

    protected StackElement(bool vertical) => this.vertical = vertical;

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
        float along = Padding;
        bool first = true;
        foreach (var child in Children.Items)
        {
            if (!child.Visible) continue;
            if (!first) along += Spacing;
            first = false;
            var want = vertical ? new TVVector(Padding, along) : new TVVector(along, Padding);
            var at = child.GetRelativePosition();
            if (at.X != want.X || at.Y != want.Y) child.Set<PositionTrait>(want);
            var size = child.GetSize();
            along += vertical ? size.Y : size.X;
        }
    }

    /// <summary>
    /// The length the children take; across, a column keeps its own width when it has one and a row
    /// grows to its tallest child.
    /// </summary>
    public override TVVector GetSize()
    {
        Layout();
        var own = base.GetSize();
        float along = Padding, across = vertical ? own.X : own.Y;
        bool grows = !vertical || across <= 0;
        bool first = true;
        foreach (var child in Children.Items)
        {
            if (!child.Visible) continue;
            if (!first) along += Spacing;
            first = false;
            var s = child.GetSize();
            along += vertical ? s.Y : s.X;
            if (grows) across = Math.Max(across, (vertical ? s.X : s.Y) + Padding * 2);
        }
        along += Padding;
        return vertical ? new TVVector(across, along) : new TVVector(along, across);
    }

    public override void Draw()
    {
        FindTrait<BackgroundFillTrait>()?.Value()?.Draw(StaticResources.DrawManager, Bounds);
        DrawChildren();
    }
}

/// <summary>Lays its children out top to bottom.</summary>
public class VerticalStackElement() : StackElement(vertical: true);

/// <summary>Lays its children out left to right.</summary>
public class HorizontalStackElement() : StackElement(vertical: false);

/// <summary>A window's strip of tools: each item sits where its own position puts it, over the header colour.</summary>
public class ToolbarElement : Element
{
    public override void Draw()
    {
        StaticResources.DrawManager.DrawFilledRectangle(Bounds, StaticResources.Theme.SurfaceHeader);
        DrawChildren();
    }
}
