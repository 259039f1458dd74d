using GustUI.Elements;

namespace GustUI.Managers;

/// <summary>Changes to what the root window shows as a whole.</summary>
public static class RootElementEditor
{
    /// <summary>
    /// Clears the stage for a new screen: every child of <paramref name="root"/> goes, menus and
    /// popovers with them, except the layers that outlive screens (toasts and the tooltip).
    /// </summary>
    public static void Clear(Element root)
    {
        if (root == null) return;
        foreach (var child in root.Children.Items.ToList())
        {
            bool overlay = child.Depth >= 900_000 && child is not FruitPopupMenu && child is not PopoverElement;
            if (!overlay) child.Kill();
        }
        TooltipElement.Hide();
    }
}
