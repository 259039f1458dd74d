namespace Selbevex.Core;

/// <summary>Where in a pattern the song is playing, read through the clip that plays it.</summary>
public static class PatternSignals
{
    /// <summary>
    /// The beat of <paramref name="pattern"/> sounding at <paramref name="positionBars"/> through
    /// <paramref name="clip"/> (the pattern repeating from the clip's content offset); null when the clip does not
    /// cover that moment or the pattern has no length.
    /// </summary>
    public static double? PatternBeatAt(Pattern pattern, LoopClip clip, double positionBars, int beatsPerBar = 4)
    {
        if (pattern.LengthTicks <= 0 || clip.PatternId != pattern.Id) return null;
        double tick = positionBars * LoopClip.TicksPerBar;
        int start = ClipPlacementMath.EffectiveStartTick(clip);
        if (tick < start || tick >= ClipPlacementMath.EffectiveEndTick(clip)) return null;
        double content = (tick - start + clip.ContentOffsetTicks) % pattern.LengthTicks;
        return content / (LoopClip.TicksPerBar / (double)Math.Max(1, beatsPerBar));
    }
}
