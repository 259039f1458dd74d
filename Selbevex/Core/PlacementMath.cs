using System.Globalization;

namespace Selbevex.Core;

/// <summary>Dropping things from a browser onto the timeline: which cell is under the pointer, and how long a drop can be.</summary>
public static class LoopBrowserMath
{
    /// <summary>
    /// The row and bar under a screen point, when it is over the timeline body: its body's origin and size, how
    /// far it is scrolled, a bar's width and a row's height, and the song's rows and editable bars.
    /// </summary>
    public static bool TryDropCell(float x, float y, float originX, float originY, float bodyWidth, float viewportHeight,
        float panPx, float barWidth, float rowHeight, int rowCount, int editBars, out int row, out int bar)
    {
        row = -1;
        bar = -1;
        var localX = x - originX;
        var localY = y - originY;
        if (localX < 0 || localY < 0 || localX >= bodyWidth || localY >= viewportHeight || barWidth <= 0 || rowHeight <= 0) return false;
        bar = (int)Math.Floor((localX + panPx) / barWidth);
        row = (int)Math.Floor(localY / rowHeight);
        if (bar < 0 || bar >= Math.Max(1, editBars) || row < 0 || row >= rowCount) { row = bar = -1; return false; }
        return true;
    }

    /// <summary>
    /// How many bars a drop at <paramref name="bar"/> gets: up to <paramref name="wantedBars"/>, stopping at the first
    /// occupied bar or the end of the editable bars; 0 when the bar itself is taken.
    /// </summary>
    public static int PlacementLength(int bar, int wantedBars, int editBars, Func<int, bool> occupied)
    {
        var length = 0;
        for (var b = bar; b < bar + Math.Max(1, wantedBars) && b < Math.Max(1, editBars); b++)
        {
            if (occupied(b)) break;
            length++;
        }
        return length;
    }
}

/// <summary>How many voices a channel's instruments give, and how many its notes ask for at a moment.</summary>
public static class VoiceDemandMath
{
    /// <summary>The voices the channel's instruments hold between them.</summary>
    public static int Available(Channel channel) =>
        channel.Chain.Where(d => d.Kind is ChainDeviceKind.Instrument or ChainDeviceKind.Generator or ChainDeviceKind.Sampler)
            .Sum(d => Math.Max(0, d.MaxVoices));

    /// <summary>The notes of the channel's pattern clips sounding at a beat of a bar.</summary>
    public static int Wanted(Channel channel, IReadOnlyList<Pattern> patterns, int bar, double beatInBar, int beatsPerBar)
    {
        var perBar = Math.Max(1, beatsPerBar);
        var tick = bar * LoopClip.TicksPerBar + beatInBar / perBar * LoopClip.TicksPerBar;
        var count = 0;
        foreach (var clip in channel.Clips)
        {
            if (clip.PatternId is not { } id) continue;
            var start = ClipPlacementMath.EffectiveStartTick(clip);
            if (tick < start || tick >= ClipPlacementMath.EffectiveEndTick(clip)) continue;
            var pattern = patterns.FirstOrDefault(p => p.Id == id);
            if (pattern is null || pattern.LengthTicks <= 0) continue;
            var content = ((tick - start) * ClipPlacementMath.TempoRatio(clip) + clip.ContentOffsetTicks) % pattern.LengthTicks;
            var beats = content / LoopClip.TicksPerBar * perBar;
            count += pattern.Notes.Count(n => beats >= n.StartBeats && beats < n.StartBeats + n.LengthBeats);
        }
        return count;
    }
}

/// <summary>The pitch span of a channel's patterns, so their miniatures share one scale.</summary>
public static class ChannelPitchRangeMath
{
    /// <summary>The lowest and highest pitch of the patterns' notes; middle C twice when they have none.</summary>
    public static (float Low, float High) ComputePitchRange(IEnumerable<Pattern> patterns)
    {
        var low = float.MaxValue;
        var high = float.MinValue;
        foreach (var note in patterns.SelectMany(p => p.Notes))
        {
            low = Math.Min(low, note.Pitch);
            high = Math.Max(high, note.Pitch);
        }
        return low > high ? (60f, 60f) : (low, high);
    }
}

/// <summary>The value a trick region swings an automation lane by at a beat.</summary>
public static class TrickPhase
{
    /// <summary>
    /// -1..1 times the region's depth at <paramref name="beats"/>: its shape (the trick table's: sine, triangle, ramp up,
    /// ramp down, square, steps, stutter, by its type; none for 0) at its rate from its phase, the depth ramping from start to end.
    /// </summary>
    public static float Sample(TrickRegion region, double beats)
    {
        var length = region.EndBeats - region.StartBeats;
        var along = length <= 0 ? 0 : Math.Clamp((beats - region.StartBeats) / length, 0, 1);
        var depth = region.DepthStart + (region.DepthEnd - region.DepthStart) * (float)along;
        var cycles = (beats - region.StartBeats) * TrickLaneMath.EffectiveSpeed(region.Speed) / PatternBeats.PerBar;
        var phase = ((cycles + region.Pos) % 1 + 1) % 1;
        var value = region.Type switch
        {
            1 => Math.Sin(2 * Math.PI * phase),
            2 => phase < 0.5 ? 4 * phase - 1 : 3 - 4 * phase,
            3 => 2 * phase - 1,
            4 => 1 - 2 * phase,
            5 => phase < 0.5 ? 1 : -1,
            6 => new Random((int)Math.Floor(cycles + region.Pos)).NextDouble() * 2 - 1,
            7 => phase * 4 % 1 < 0.5 ? 1 : -1,
            _ => 0,
        };
        return (float)value * depth;
    }
}

/// <summary>Lengths of audio as a person reads them.</summary>
public static class DurationText
{
    public static string OfFrames(long frames, int sampleRate) =>
        OfSeconds(sampleRate <= 0 ? 0 : (double)frames / sampleRate);

    /// <summary>"0.8 s", "12.4 s", "3:07".</summary>
    public static string OfSeconds(double seconds)
    {
        var s = Math.Max(0, seconds);
        if (s < 60) return s.ToString(s < 10 ? "0.0" : "0", CultureInfo.InvariantCulture) + " s";
        var whole = (int)Math.Round(s);
        return (whole / 60).ToString(CultureInfo.InvariantCulture) + ":" + (whole % 60).ToString("00", CultureInfo.InvariantCulture);
    }
}

/// <summary>What an automation lane stores against what its parameter reads; with <see cref="LaneTransform.None"/>, the one transform, they are the same.</summary>
public static class LaneTransformMath
{
    /// <summary>The parameter value a stored lane value stands for.</summary>
    public static float ToParam(LaneTransform transform, float stored) => stored;

    /// <summary>The stored lane value for a parameter value.</summary>
    public static float ToRaw(LaneTransform transform, float shown) => shown;
}
