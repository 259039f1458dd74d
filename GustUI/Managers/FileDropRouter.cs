using GustUI.Elements;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace GustUI.Managers;

/// <summary>What became of a dropped file.</summary>
public enum FileDropOutcome
{
    /// <summary>An element took it.</summary>
    Taken,
    /// <summary>It landed on a window none of whose elements takes that kind of file.</summary>
    Refused,
    /// <summary>Nothing was there to take it.</summary>
    Unhandled,
}

/// <summary>
/// Routes files dragged or dropped onto the window to the elements that take them: the innermost
/// element under the point (or, without a point, under the front window) whose
/// <see cref="FileDropTrait"/> accepts the file's name, searching outward.
/// </summary>
public static class FileDropRouter
{
    private static TVFileDrop hovering;

    /// <summary>A file is being dragged over <paramref name="root"/>: the taker under it hears it, the one it left hears that.</summary>
    public static void DragOver(Element root, DroppedFileEventArgs file)
    {
        var (_, taker) = Find(root, file);
        var drop = taker?.FindTrait<FileDropTrait>()?.Value();
        if (!ReferenceEquals(drop, hovering)) hovering?.DragLeave?.Invoke();
        hovering = drop;
        drop?.DragOver?.Invoke(file);
    }

    /// <summary>A drag ended with no drop.</summary>
    public static void EndDrag()
    {
        hovering?.DragLeave?.Invoke();
        hovering = null;
    }

    /// <summary>Hands <paramref name="file"/> to its taker; <paramref name="target"/> is set to the window it landed on.</summary>
    public static FileDropOutcome Drop(Element root, DroppedFileEventArgs file, ref ModalWindowElement target)
    {
        hovering = null;
        var (window, taker) = Find(root, file);
        target = window;
        var drop = taker?.FindTrait<FileDropTrait>()?.Value();
        if (drop == null) return window != null ? FileDropOutcome.Refused : FileDropOutcome.Unhandled;
        drop.Drop(file);
        return FileDropOutcome.Taken;
    }

    /// <summary>The window the file lands on and the element that takes it.</summary>
    private static (ModalWindowElement window, Element taker) Find(Element root, DroppedFileEventArgs file)
    {
        if (root == null) return (null, null);
        Element under = file.Point is Vector2 p ? InputManager.DeepestAt(root, p) : ModalWindowElement.ActiveModal(root) ?? root;
        ModalWindowElement window = null;
        for (var e = under; e != null; e = e.Parent)
            if (e is ModalWindowElement m) { window = m; break; }
        for (var e = under; e != null; e = e.Parent)
        {
            var drop = e.FindTrait<FileDropTrait>()?.Value();
            if (drop != null && drop.Accepts(file.Name)) return (window, e);
            if (e.FindTrait<FileDropTrait>() == null && file.Point == null && e is ModalWindowElement front)
            {
                // Without a point, the front window's own takers count too.
                var inside = FirstTaker(front, file);
                if (inside != null) return (window, inside);
            }
        }
        return (window, null);
    }

    private static Element FirstTaker(Element e, DroppedFileEventArgs file)
    {
        var drop = e.FindTrait<FileDropTrait>()?.Value();
        if (drop != null && drop.Accepts(file.Name) && e.IsShown) return e;
        foreach (var child in e.Children.Items)
            if (FirstTaker(child, file) is Element found) return found;
        return null;
    }
}
