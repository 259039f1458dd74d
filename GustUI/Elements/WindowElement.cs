/*
 * Sizes the root element to the window's logical size, paints its background and children, then,
 * when it has no parent, draws the pointer last so it sits over everything.
 */
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;

namespace GustUI.Elements;

/// <summary>The root of the tree: the whole window, sized to it every frame.</summary>
public class WindowElement : Element
{
    public WindowElement()
    {
        SwallowsPointer = false;
    }

    public override TVVector GetSize()
    {
        var draw = StaticResources.DrawManager;
        // With no draw manager yet, the base size is used.
        return draw == null ? base.GetSize() : new TVVector(draw.LogicalSize);
    }

    public override void Draw()
    {
        FindTrait<BackgroundFillTrait>()?.Value()?.Draw(StaticResources.DrawManager, Bounds);
        DrawChildren();
        var input = StaticResources.InputManager;
        // The bounds test lets the pointer art be skipped while the mouse is outside the window.
        if (input != null && Parent == null)
            Managers.CursorManager.Draw(StaticResources.DrawManager, input.MousePosition, Bounds.Contains(input.MousePosition));
    }
}
