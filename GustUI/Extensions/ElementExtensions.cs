using GustUI.Elements;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace GustUI.Extensions;

public static class ElementExtensions
{
    /// <summary>
    /// The element's top-left corner in window coordinates, or relative to <paramref name="relativeTo"/>
    /// when one is given. <paramref name="rounded"/> snaps it to whole pixels.
    /// </summary>
    public static Vector2 GetActualXnaPosition(this Element element, Element relativeTo = null, bool rounded = false)
    {
        var p = element.GetActualXnaPosition();
        if (relativeTo != null) p -= relativeTo.GetActualXnaPosition();
        return rounded ? new Vector2(MathF.Round(p.X), MathF.Round(p.Y)) : p;
    }

    public static TVVector GetSize(this Element element) => element.GetSize();

    public static PositionTrait PositionTrait(this Element element) => element.ElementTrait<PositionTrait>();
    public static SizeTrait SizeTrait(this Element element) => element.ElementTrait<SizeTrait>();
    public static TextTrait TextTrait(this Element element) => element.ElementTrait<TextTrait>();
    public static FontTrait FontTrait(this Element element) => element.ElementTrait<FontTrait>();
    public static ForegroundColorTrait ForegroundColorTrait(this Element element) => element.ElementTrait<ForegroundColorTrait>();
    public static BackgroundFillTrait BackgroundFillTrait(this Element element) => element.ElementTrait<BackgroundFillTrait>();
    public static BorderFillTrait BorderFillTrait(this Element element) => element.ElementTrait<BorderFillTrait>();
    public static BorderSizeTrait BorderSizeTrait(this Element element) => element.ElementTrait<BorderSizeTrait>();
    public static OnMousePress OnMousePress(this Element element) => element.ElementTrait<OnMousePress>();
    public static OnMouseRelease OnMouseRelease(this Element element) => element.ElementTrait<OnMouseRelease>();
    public static OnMouseButtonHeldDown OnMouseButtonHeldDown(this Element element) => element.ElementTrait<OnMouseButtonHeldDown>();
}

public static class ShapeDrawExtensions
{
    /// <summary>Fills between two edges in one colour. See <see cref="Managers.DrawManager.DrawMonotoneRegion(Vector2[], Vector2[], Vector2[], Vector2[], int, Color, Color, Vector2, Vector2)"/>.</summary>
    public static void DrawMonotoneRegion(Managers.DrawManager manager, Vector2[] upper, Vector2[] lower,
        Vector2[] upperNormals, Vector2[] lowerNormals, Color colour)
        => manager.DrawMonotoneRegion(upper, lower, upperNormals, lowerNormals, colour);

    /// <summary>Fills between two edges, shading from one colour to another along a line.</summary>
    public static void DrawMonotoneRegion(Managers.DrawManager manager, Vector2[] upper, Vector2[] lower,
        Vector2[] upperNormals, Vector2[] lowerNormals, Color from, Color to, Vector2 fromPoint, Vector2 toPoint)
        => manager.DrawMonotoneRegion(upper, lower, upperNormals, lowerNormals, from, to, fromPoint, toPoint);
}
