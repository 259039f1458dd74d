namespace Selbevex.Core;

/// <summary>
/// A sample clip's region and intro in frames of its entry, its length in ticks, and its fades. A region may be
/// declared as fractions of the entry; these resolve it against the entry's frame count.
/// </summary>
public static class SampleClipMath
{
    /// <summary>Bars a dropped sample gets when nothing tells its length.</summary>
    private const double FallbackBars = 4;

    public static long ResolvedRegionStart(SampleClipSource sample, long frames)
    {
        var start = sample.RegionStartFraction is { } f ? (long)Math.Round(f * frames) : sample.RegionStart;
        return Math.Clamp(start, 0, Math.Max(0, frames - 1));
    }

    public static long ResolvedRegionEnd(SampleClipSource sample, long frames)
    {
        var end = sample.RegionEndFraction is { } f ? (long)Math.Round(f * frames) : EndFrame(sample.RegionEnd, frames);
        return Math.Clamp(end, Math.Min(frames, ResolvedRegionStart(sample, frames) + 1), frames);
    }

    /// <summary>A stored region end in frames: 0 (or less) means the entry's end, as the drops and the clip editor write it.</summary>
    public static long EndFrame(long regionEnd, long frames) => regionEnd <= 0 ? frames : regionEnd;

    /// <summary>Frames the region spans.</summary>
    public static long RegionFrames(SampleClipSource sample, long frames) =>
        ResolvedRegionEnd(sample, frames) - ResolvedRegionStart(sample, frames);

    /// <summary>Rewrites the region in frames, however it was declared, so an edit of its frames is what counts.</summary>
    public static void RegionToFrames(SampleClipSource sample, long frames)
    {
        var start = ResolvedRegionStart(sample, frames);
        var end = ResolvedRegionEnd(sample, frames);
        sample.RegionStart = start;
        sample.RegionEnd = end;
        sample.RegionStartFraction = null;
        sample.RegionEndFraction = null;
    }

    /// <summary>Ticks one pass of the region lasts; a bar when the clip never said.</summary>
    public static double RegionTicks(SampleClipSource sample) =>
        sample.RegionTicks > 0 ? sample.RegionTicks : LoopClip.TicksPerBar;

    /// <summary>True when the clip plays an intro: a start before the region that plays once before it loops.</summary>
    public static bool HasIntro(SampleClipSource sample, long frames) =>
        sample.IntroStart is { } intro && intro >= 0 && intro < ResolvedRegionStart(sample, frames);

    /// <summary>Where the intro starts, never after the region.</summary>
    public static long ResolvedIntroStart(SampleClipSource sample, long frames)
    {
        var start = ResolvedRegionStart(sample, frames);
        return Math.Clamp(sample.IntroStart ?? start, 0, start);
    }

    /// <summary>
    /// The ticks a dropped sample spans: its declared bars; else its length at its own tempo; else its length at the
    /// song's tempo (the drop rounds that up to whole bars for the clip); else four bars.
    /// </summary>
    public static int DropRegionTicks(long frames, int sampleRate, double songBpm, int beatsPerBar, double? declaredBars, double? sourceBpm)
    {
        if (declaredBars is > 0) return (int)Math.Round(declaredBars.Value * LoopClip.TicksPerBar);
        if (frames <= 0 || sampleRate <= 0) return (int)Math.Round(FallbackBars * LoopClip.TicksPerBar);
        var seconds = (double)frames / sampleRate;
        var perBar = Math.Max(1, beatsPerBar);
        var bpm = sourceBpm is > 0 ? sourceBpm.Value : Math.Max(1, songBpm);
        return Math.Max(1, (int)Math.Round(seconds * bpm / 60 / perBar * LoopClip.TicksPerBar));
    }

    /// <summary>The gain 0..1 at <paramref name="t"/> (0..1) through a fade rising from silence.</summary>
    public static double FadeGain(SampleFadeShape shape, double t)
    {
        var x = Math.Clamp(t, 0, 1);
        return shape switch
        {
            SampleFadeShape.FastStart => 1 - (1 - x) * (1 - x),
            SampleFadeShape.FastStartSteep => 1 - Math.Pow(1 - x, 3),
            SampleFadeShape.FastEnd => x * x,
            SampleFadeShape.FastEndSteep => x * x * x,
            SampleFadeShape.SlowStartEnd => x * x * (3 - 2 * x),
            SampleFadeShape.SlowStartEndSteep => x * x * x * (x * (6 * x - 15) + 10),
            _ => x,
        };
    }
}

/// <summary>How a sample clip with an intro draws: the part of the intro it shows, then where its loop starts.</summary>
public static class SampleClipFace
{
    /// <summary>
    /// The block's face: whether it starts in the intro, the intro's shown part (fractions of the intro), how much of
    /// the block's length the intro takes, and where in its first pass the loop begins.
    /// </summary>
    public readonly record struct Layout(bool ShowsIntro, float IntroFrom, float IntroTo, float IntroBlockFraction, float LoopStartFraction);

    /// <summary>The face of a clip of <paramref name="lengthTicks"/> that starts <paramref name="offsetTicks"/> into its content.</summary>
    public static Layout For(LoopClip clip, long frames, int offsetTicks, float lengthTicks)
    {
        var sample = clip.Sample;
        if (sample is null || frames <= 0) return new Layout(false, 0, 0, 0, 0);
        var regionTicks = SampleClipMath.RegionTicks(sample);
        var ratio = ClipPlacementMath.TempoRatio(clip);
        var played = Math.Max(0, lengthTicks) * ratio;
        var offset = Math.Max(0, offsetTicks);

        var introTicks = 0.0;
        if (SampleClipMath.HasIntro(sample, frames))
        {
            var regionFrames = Math.Max(1, SampleClipMath.RegionFrames(sample, frames));
            var introFrames = SampleClipMath.ResolvedRegionStart(sample, frames) - SampleClipMath.ResolvedIntroStart(sample, frames);
            introTicks = regionTicks * introFrames / regionFrames;
        }

        if (introTicks <= 0 || offset >= introTicks)
        {
            var into = ((offset - introTicks) % regionTicks + regionTicks) % regionTicks / regionTicks;
            return new Layout(false, 0, 0, 0, into < 1e-4 ? 0f : (float)into);
        }
        var from = offset / introTicks;
        var to = Math.Min(1, (offset + played) / introTicks);
        var share = played <= 0 ? 0 : Math.Min(1, (introTicks - offset) / played);
        return new Layout(true, (float)from, (float)to, (float)share, 0f);
    }
}
