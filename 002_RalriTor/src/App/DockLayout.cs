using GustUI.Elements;
using GustUI.Resources;

namespace RalriTor;

/// <summary>
/// How much of the window's edges docked panels take: the width of the windows docked to its left and to its
/// right, read from the window as it is now, so a screen that fills the window, or a menu opening near an edge,
/// keeps clear of them.
/// </summary>
public static class DockLayout
{
    /// <summary>The width docked to the window's left edge.</summary>
    public static float LeftInset => Docked(DockSide.Left);

    /// <summary>The width docked to the window's right edge.</summary>
    public static float RightInset => Docked(DockSide.Right);

    private static float Docked(DockSide side)
    {
        var window = StaticResources.RootWindow;
        if (window == null) return 0f;
        float widest = 0f;
        foreach (var child in window.Children.Items)
            if (child is ModalWindowElement { Visible: true, IsKilled: false } docked && docked.DockedSide == side)
                widest = Math.Max(widest, docked.GetSize().X);
        return widest;
    }
}
