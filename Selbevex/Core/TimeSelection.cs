namespace Selbevex.Core;

/// <summary>A span of the timeline across a run of channel rows; empty when it spans no time.</summary>
public readonly record struct TimeSelection(int StartTick, int EndTick, int FirstRow, int LastRow)
{
    /// <summary>Nothing selected.</summary>
    public static TimeSelection None => default;

    public bool IsEmpty => EndTick <= StartTick || LastRow < FirstRow;
    public int LengthTicks => Math.Max(0, EndTick - StartTick);
    public int RowCount => IsEmpty ? 0 : LastRow - FirstRow + 1;

    /// <summary>The selection a drag from one tick and row to another makes, whichever way it went.</summary>
    public static TimeSelection FromDrag(int anchorTick, int tick, int anchorRow, int row) =>
        new(Math.Min(anchorTick, tick), Math.Max(anchorTick, tick), Math.Min(anchorRow, row), Math.Max(anchorRow, row));

    /// <summary>The span between two ticks over every one of <paramref name="channelCount"/> rows.</summary>
    public static TimeSelection AcrossAllChannels(int anchorTick, int tick, int channelCount) =>
        new(Math.Min(anchorTick, tick), Math.Max(anchorTick, tick), 0, channelCount - 1);
}

/// <summary>What gluing a channel's run of selected clips makes of them.</summary>
public enum ClipGlueKind
{
    /// <summary>Nothing to glue: a lone clip, or none.</summary>
    Nothing = 0,
    /// <summary>The clips can't be glued (they overlap, or one plays nothing).</summary>
    Invalid = 1,
    /// <summary>Pattern clips, rendered into one sample clip.</summary>
    Pattern = 2,
    /// <summary>Pattern clips joined into one longer pattern.</summary>
    PatternGlue = 3,
    /// <summary>Pattern clips of different patterns, which join into one pattern or render into a sample.</summary>
    PatternMix = 4,
    /// <summary>Pattern and sample clips together, which glue into one sample clip.</summary>
    Mixed = 5,
    /// <summary>Sample clips alone, mixed into one sample clip.</summary>
    Sample = 6,
}
