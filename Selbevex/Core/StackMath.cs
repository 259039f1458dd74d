namespace Selbevex.Core;

/// <summary>Row heights of the channel stack, and which ports and components of a device act as controls.</summary>
public static class StackMath
{
    /// <summary>The range an automation lane's row height may be dragged to.</summary>
    public const int MinLaneRowHeight = 24;
    public const int MaxLaneRowHeight = 240;

    /// <summary>True for the control components ("ctl.*") that drive other components' parameters.</summary>
    public static bool IsControlType(string? moduleTypeId) =>
        moduleTypeId is not null && moduleTypeId.StartsWith("ctl.", StringComparison.Ordinal);

    /// <summary>True when a wire feeds the port, so the wire sets its value rather than a control.</summary>
    public static bool PortIsWired(Guid moduleId, string portId, IEnumerable<Wire> wires) =>
        wires.Any(w => w.ToModuleId == moduleId && string.Equals(w.ToPortId, portId, StringComparison.Ordinal));

    /// <summary>A dragged row height, whole pixels within its range.</summary>
    public static int ClampRowHeight(float desired, int min, int max) =>
        (int)Math.Round(Math.Clamp(desired, min, Math.Max(min, max)));

    /// <summary>A lane row height within the lane range.</summary>
    public static int ClampLaneRowHeight(float desired) => ClampRowHeight(desired, MinLaneRowHeight, MaxLaneRowHeight);

    /// <summary>
    /// The height of each row without a height of its own when <paramref name="count"/> of them share what
    /// <paramref name="space"/> leaves after the <paramref name="customTotal"/> pixels of the others:
    /// never taller than the default, never shorter than the minimum.
    /// </summary>
    public static int ComputeFlexRowHeight(float space, int count, float customTotal, int defaultHeight, int minHeight)
    {
        if (count <= 0) return defaultHeight;
        var each = (space - customTotal) / count;
        return (int)Math.Clamp(Math.Floor(each), minHeight, Math.Max(minHeight, defaultHeight));
    }
}

/// <summary>The height of the sequencer's channel list: its rows and the add-channel row below them.</summary>
public static class SequencerListMath
{
    private const int MinAddRowHeight = 24;
    private const int MaxAddRowHeight = 40;

    /// <summary>The add-channel row: half a channel row, within its own range.</summary>
    public static int AddChannelRowHeight(int rowHeight) => Math.Clamp(rowHeight / 2, MinAddRowHeight, MaxAddRowHeight);

    /// <summary>The list's whole height: the rows, then the add-channel row.</summary>
    public static float ContentHeight(float rowsHeight, int addRowHeight) => Math.Max(0, rowsHeight) + addRowHeight;

    /// <summary>How far the list scrolls so its last row shows at the bottom of the viewport.</summary>
    public static float MaxScroll(float rowsHeight, int addRowHeight, float viewportHeight) =>
        Math.Max(0, ContentHeight(rowsHeight, addRowHeight) - viewportHeight);

    /// <summary>The height rows fit into, the add-channel row kept in view below them.</summary>
    public static float RowFitSpace(float viewportHeight) => Math.Max(0, viewportHeight - MaxAddRowHeight);
}
