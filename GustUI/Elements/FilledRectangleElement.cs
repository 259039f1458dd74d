using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>A box painted with a fill and an optional border: the toolkit's basic container.</summary>
public class FilledRectangleElement : Element
{
    private readonly int borderSize;
    private readonly Func<Color> borderColor;
    private readonly float rounding;
    private readonly Color? shadowColor;

    /// <summary>An empty box at the origin, to be placed and filled through its traits.</summary>
    public FilledRectangleElement() : this(0, 0, 0, 0, null) { }

    /// <summary>A box with a fill and a border whose colour is read each frame; a border colour left out or null means none.</summary>
    /// <remarks>Preferred where the border colour is only <c>null</c> or <c>default</c>, which every border overload would take.</remarks>
    [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    public FilledRectangleElement(float x, float y, float w, float h, TVFill fill,
        int borderSize = 0, Func<Color> borderColor = null)
    {
        Set<PositionTrait>(new TVVector(x, y));
        Set<SizeTrait>(new TVVector(w, h));
        if (fill != null) Set<BackgroundFillTrait>(fill);
        this.borderSize = borderSize;
        this.borderColor = borderColor;
    }

    public FilledRectangleElement(float x, float y, float w, float h, TVFill fill, int borderSize, Color borderColor)
        : this(x, y, w, h, fill, borderSize, () => borderColor)
    {
    }

    /// <summary>The same box, its border's thickness and colour under other names.</summary>
    public FilledRectangleElement(float x, float y, float w, float h, TVFill fill, float borderThickness, Func<Color> borderColorFunc)
        : this(x, y, w, h, fill, (int)MathF.Round(borderThickness), borderColorFunc)
    {
    }

    /// <summary>A box ruled into <paramref name="gridCellsPerX"/> columns by faint lines; 0 for none.</summary>
    public FilledRectangleElement(float x, float y, float w, float h, TVFill fill, float gridCellsPerX)
        : this(x, y, w, h, fill)
    {
        this.gridCells = (int)gridCellsPerX;
    }

    private readonly int gridCells;

    /// <summary>A box whose solid fill has rounded corners, over an optional drop shadow.</summary>
    public FilledRectangleElement(float x, float y, float w, float h, TVFill fill, float rounding, Color? shadowColor)
        : this(x, y, w, h, fill)
    {
        this.rounding = rounding;
        this.shadowColor = shadowColor;
    }

    /// <summary>Whether the size follows the children's extent instead of the size trait.</summary>
    public bool SizeFitsChildren { get; set; }

    public override TVVector GetSize()
    {
        var size = base.GetSize();
        if (!SizeFitsChildren) return size;
        float w = 0, h = 0;
        foreach (var child in Children.Items)
        {
            if (!child.Visible) continue;
            var p = child.GetRelativePosition();
            var s = child.GetSize();
            w = Math.Max(w, p.X + s.X);
            h = Math.Max(h, p.Y + s.Y);
        }
        return new TVVector(Math.Max(size.X, w), h);
    }

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var bounds = Bounds;
        if (shadowColor is Color shadow)
            draw.DrawRoundedRectangle(new RectangleF(bounds.X + 1, bounds.Y + 2, bounds.Width, bounds.Height), rounding + 1, shadow);
        var fill = FindTrait<BackgroundFillTrait>()?.Value();
        if (fill is TVSmartFill smart)
            smart.For(IsPressed ? TVSmartFill.State.Pressed : IsHovered ? TVSmartFill.State.Hovered : TVSmartFill.State.Normal)?.Draw(draw, bounds);
        else if (rounding > 0 && fill is TVFillSolidColor solid)
            draw.DrawRoundedRectangle(bounds, rounding, solid.Color);
        else
            fill?.Draw(draw, bounds);
        if (borderSize > 0 && borderColor != null)
            draw.DrawRectangleOutline(bounds, borderSize, borderColor());
        for (int i = 1; i < gridCells; i++)
            draw.DrawFilledRectangle(new RectangleF(bounds.X + bounds.Width * i / gridCells, bounds.Y, 1, bounds.Height), StaticResources.Theme.SurfaceBorder * 0.5f);
        DrawBorderTraits(this, bounds);
        DrawChildren();
    }

    /// <summary>Draws the border an element's <see cref="BorderFillTrait"/> and <see cref="BorderSizeTrait"/> ask for.</summary>
    internal static void DrawBorderTraits(Element element, RectangleF bounds)
    {
        var border = element.FindTrait<BorderFillTrait>()?.Value();
        int size = element.FindTrait<BorderSizeTrait>()?.Value()?.Value ?? (border != null ? 1 : 0);
        if (border != null && size > 0) border.Draw(StaticResources.DrawManager, bounds, size);
    }
}
