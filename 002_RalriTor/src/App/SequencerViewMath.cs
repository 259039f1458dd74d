namespace RalriTor;

/// <summary>The sequencer timeline's arithmetic: how far it scrolls, the bar under an x, and where the view follows the playhead.</summary>
public static class SequencerViewMath
{
    /// <summary>The bars kept past the song's end, so clips can be drawn after it.</summary>
    public const int BarsPastEnd = 8;

    /// <summary>The bars the timeline spans: the song and room after it, and at least a screenful.</summary>
    public static int EditableBars(int songBars, float bodyWidth, float barWidth)
    {
        int visible = barWidth > 0 ? (int)Math.Ceiling(bodyWidth / barWidth) : 0;
        return Math.Max(Math.Max(0, songBars) + BarsPastEnd, visible);
    }

    /// <summary>The bar under an x on the timeline (measured from its left edge, scrolled by <paramref name="panPx"/>), within the song.</summary>
    public static int BarAtPixel(float relativeX, float panPx, float barWidth, int songBars)
    {
        if (barWidth <= 0) return 0;
        return Math.Clamp((int)Math.Floor((relativeX + panPx) / barWidth), 0, Math.Max(0, songBars));
    }

    /// <summary>The scroll that keeps the playhead (at <paramref name="playheadX"/> on the whole timeline) in the middle of the view, within the scroll's range.</summary>
    public static double ComputeFollowPan(double playheadX, float bodyWidth, float maxPan)
        => Math.Clamp(playheadX - bodyWidth / 2.0, 0, Math.Max(0, maxPan));
}
