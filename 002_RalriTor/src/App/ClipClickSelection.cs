namespace RalriTor;

/// <summary>What a click (a press and release without a drag) on a clip does to the clip selection.</summary>
public enum ClipClickAction
{
    /// <summary>The clip becomes the whole selection.</summary>
    SelectOnly,
    /// <summary>The clip joins the selection.</summary>
    Add,
    /// <summary>The selection stays as it is, the clip in it.</summary>
    KeepSelected,
    /// <summary>The selection is emptied.</summary>
    DeselectAll,
    /// <summary>The clip becomes the whole selection once no second click makes it a double-click on the group.</summary>
    DeferSelectOnly,
}

/// <summary>The sequencer's rule for what a click on a clip does to the selection.</summary>
public static class ClipClickSelection
{
    /// <summary>
    /// The click's action: with Shift or Ctrl an unselected clip is added (a selected one stays); a double-click
    /// leaves the selection alone; an unselected clip becomes the selection; a click on one of several selected clips
    /// collapses the selection to it once it is clearly no double-click; a click on the lone selected clip deselects it.
    /// </summary>
    public static ClipClickAction Decide(bool additive, bool wasSelected, int selectedCount, bool doubleClick)
    {
        if (additive) return wasSelected ? ClipClickAction.KeepSelected : ClipClickAction.Add;
        if (doubleClick) return wasSelected ? ClipClickAction.KeepSelected : ClipClickAction.SelectOnly;
        if (!wasSelected) return ClipClickAction.SelectOnly;
        return selectedCount > 1 ? ClipClickAction.DeferSelectOnly : ClipClickAction.DeselectAll;
    }
}
