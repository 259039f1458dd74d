using Selbevex.Core;

namespace RalriTor;

/// <summary>Which menu a right-click (without a drag) on the sequencer's body opens.</summary>
public enum RightClickMenu
{
    /// <summary>No menu: the click fell on empty ground outside the selection.</summary>
    None,
    /// <summary>The menu of the clip under the pointer.</summary>
    Clip,
    /// <summary>The menu of the time selection.</summary>
    Selection,
}

/// <summary>The sequencer's rule for what a right-click is about: the time selection, the clip under it, or nothing.</summary>
public static class RightClickTarget
{
    /// <summary>Whether a click at a tick on a row falls inside the selection; a click on the ruler (across all channels) needs only the tick.</summary>
    public static bool IsInside(TimeSelection selection, int tick, int row, bool acrossAllChannels)
        => !selection.IsEmpty && tick >= selection.StartTick && tick < selection.EndTick
           && (acrossAllChannels || (row >= selection.FirstRow && row <= selection.LastRow));

    /// <summary>
    /// The menu: inside a selection wider than the clip under the pointer it is the selection's; on a clip it is the
    /// clip's (a selection no wider than the clip is just that clip's area); elsewhere inside the selection, the
    /// selection's; else none.
    /// </summary>
    public static RightClickMenu Decide(TimeSelection selection, int tick, int row, bool acrossAllChannels, bool onClip, bool selectionNoWiderThanClip)
    {
        bool inside = IsInside(selection, tick, row, acrossAllChannels);
        if (onClip && (!inside || selectionNoWiderThanClip)) return RightClickMenu.Clip;
        return inside ? RightClickMenu.Selection : RightClickMenu.None;
    }
}
