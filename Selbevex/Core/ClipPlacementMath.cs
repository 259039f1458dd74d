namespace Selbevex.Core;

/// <summary>Where a clip sits on the timeline and which part of its content it plays there.</summary>
public static class ClipPlacementMath
{
    /// <summary>Bars of a loop, one slice each.</summary>
    private const int LoopSlices = 4;

    public static int EffectiveStartTick(LoopClip clip) => clip.EffectiveStartTick;

    public static int EffectiveLengthTicks(LoopClip clip) => Math.Max(1, clip.EffectiveLengthTicks);

    public static int EffectiveEndTick(LoopClip clip) => EffectiveStartTick(clip) + EffectiveLengthTicks(clip);

    /// <summary>Content ticks the clip plays per timeline tick: above 1 it plays faster than written.</summary>
    public static double TempoRatio(LoopClip clip) => clip.TempoRatio is { } r && r > 0 ? r : 1;

    /// <summary>Timeline length of one content tick: the inverse of <see cref="TempoRatio"/>.</summary>
    public static double TimeScale(LoopClip clip) => 1 / TempoRatio(clip);

    /// <summary>Where in its content the clip stops: its offset plus the content its length plays.</summary>
    public static double ContentEndTicks(LoopClip clip) =>
        clip.ContentOffsetTicks + EffectiveLengthTicks(clip) * TempoRatio(clip);

    /// <summary>The ratio that plays the same content over <paramref name="newLengthTicks"/> as now over <paramref name="oldLengthTicks"/>.</summary>
    public static double StretchedTempoRatio(LoopClip clip, int oldLengthTicks, int newLengthTicks) =>
        TempoRatio(clip) * Math.Max(1, oldLengthTicks) / Math.Max(1, newLengthTicks);

    /// <summary>A loop clip's slice after its start moved from <paramref name="oldStart"/> to <paramref name="newStart"/>, so the bars left in place keep their slices.</summary>
    public static int ShiftSliceForLeftResize(int slice, int oldStart, int newStart)
    {
        var bars = (int)Math.Floor((newStart - oldStart) / (double)LoopClip.TicksPerBar);
        return ((Math.Max(0, slice) + bars) % LoopSlices + LoopSlices) % LoopSlices;
    }

    /// <summary>The content offset after the start moved, so the content left in place stays where it sounds; never below the content's start.</summary>
    public static int ShiftContentForLeftResize(int contentOffsetTicks, int oldStart, int newStart, double tempoRatio) =>
        Math.Max(0, contentOffsetTicks + (int)Math.Round((newStart - oldStart) * tempoRatio));
}
