using Selbevex.Core;

namespace Selbevex.Audio.Kernels;

/// <summary>A note starting or ending at a song frame; the key pairs an end with its start.</summary>
internal readonly record struct NoteEvent(long Frame, bool On, int Key, float Pitch, float Velocity);

/// <summary>The notes a pattern plays through a clip, as frames.</summary>
internal static class NoteEvents
{
    private static int nextKey;

    /// <summary>A key no other note has, so overlapping notes of one pitch end separately.</summary>
    public static int NewKey() => Interlocked.Increment(ref nextKey) & 0x7FFFFFFF;

    /// <summary>
    /// The note starts and ends the clip plays within song frames <paramref name="from"/>..<paramref name="to"/>:
    /// the pattern repeats through the clip from its content offset, and the clip's end cuts the last notes.
    /// </summary>
    public static IEnumerable<NoteEvent> ForClip(LoopClip clip, Pattern pattern, int barFrames, int beatsPerBar, long from, long to)
    {
        var framesPerTick = barFrames / (double)LoopClip.TicksPerBar;
        var clipStart = clip.EffectiveStartTick;
        var clipLength = clip.EffectiveLengthTicks;
        var patternTicks = pattern.LengthTicks;
        if (clipLength <= 0 || patternTicks <= 0) yield break;
        var ticksPerBeat = LoopClip.TicksPerBar / (double)Math.Max(1, beatsPerBar);
        var offset = clip.ContentOffsetTicks;
        var firstLap = (int)Math.Floor(offset / (double)patternTicks);
        var lastLap = (int)Math.Floor((offset + clipLength) / (double)patternTicks);
        for (var lap = firstLap; lap <= lastLap; lap++)
        {
            foreach (var note in pattern.Notes)
            {
                var start = lap * (double)patternTicks + note.StartBeats * ticksPerBeat - offset;
                if (start < 0 || start >= clipLength) continue;
                var end = Math.Min(clipLength, start + Math.Max(1e-3, note.LengthBeats * ticksPerBeat));
                var on = (long)Math.Round((clipStart + start) * framesPerTick);
                var off = Math.Max(on + 1, (long)Math.Round((clipStart + end) * framesPerTick));
                if (off <= from || on >= to) continue;
                var key = NewKey();
                if (on >= from) yield return new NoteEvent(on, true, key, note.Pitch, note.Velocity);
                if (off < to) yield return new NoteEvent(off, false, key, note.Pitch, note.Velocity);
            }
        }
    }
}

/// <summary>Where a sample or loop clip plays, in song frames, and what it plays.</summary>
internal sealed class AudioPlacement
{
    public required LoopClip Clip { get; init; }
    public long Start;
    public long End;
    /// <summary>Frames of the clip's content before its start (a left-trimmed clip).</summary>
    public long ContentOffset;
    /// <summary>Frames the whole content lasts before it repeats.</summary>
    public long ContentFrames;
    public long FadeIn, FadeOut;
    public float GainL = 1, GainR = 1;
    /// <summary>The cached audio that plays, once prepared.</summary>
    public LapKey Key;
    /// <summary>The cursor at which the clip last found its lap missing; -1 while it plays.</summary>
    public long Waiting = -1;
}

/// <summary>What a lap (a clip's audio fitted to the song) is made from; equal keys share one lap.</summary>
internal readonly record struct LapKey(Guid Source, long RegionStart, long RegionEnd, long TargetFrames, bool Reverse,
    float PitchCents, bool KeepPitch, bool Loop);

/// <summary>A channel's clips as the renderer plays them: note events in frame order and audio placements.</summary>
internal sealed class ChannelIndex
{
    public readonly List<NoteEvent> Notes = [];
    public readonly List<AudioPlacement> Audio = [];

    /// <summary>The index of the first note event at or after <paramref name="frame"/>.</summary>
    public int FirstNoteAt(long frame)
    {
        int lo = 0, hi = Notes.Count;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (Notes[mid].Frame < frame) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    /// <summary>The pack loop a clip plays, if it plays one: its better loop first.</summary>
    public static Guid? LoopKeyOf(LoopClip clip) =>
        clip.PatternId is null && clip.Sample is null ? clip.BetterLoopId ?? clip.LoopId : null;

    public static ChannelIndex Build(Song song, Channel channel, int barFrames, Func<Guid, double> loopBars)
    {
        var index = new ChannelIndex();
        var beatsPerBar = SongTiming.BeatsPerBar(song);
        var patterns = song.Patterns.ToDictionary(p => p.Id);
        var framesPerTick = barFrames / (double)LoopClip.TicksPerBar;
        foreach (var clip in channel.Clips)
        {
            var start = (long)Math.Round(clip.EffectiveStartTick * framesPerTick);
            var end = (long)Math.Round((clip.EffectiveStartTick + clip.EffectiveLengthTicks) * framesPerTick);
            if (end <= start) continue;
            if (clip.PatternId is { } patternId && clip.Sample is null)
            {
                if (patterns.TryGetValue(patternId, out var pattern))
                    index.Notes.AddRange(NoteEvents.ForClip(clip, pattern, barFrames, beatsPerBar, 0, long.MaxValue));
                continue;
            }
            if (clip.Sample is { } sample)
            {
                var content = (long)Math.Round(Math.Max(1, sample.RegionTicks > 0 ? sample.RegionTicks : clip.EffectiveLengthTicks) * framesPerTick);
                var gain = Db.ToGain(sample.GainDb);
                var (l, r) = UtilityKernel.Pan(sample.Pan);
                index.Audio.Add(new AudioPlacement
                {
                    Clip = clip, Start = start, End = end,
                    ContentOffset = (long)Math.Round(clip.ContentOffsetTicks * framesPerTick),
                    ContentFrames = content,
                    FadeIn = (long)Math.Round(sample.FadeInTicks * framesPerTick),
                    FadeOut = (long)Math.Round(sample.FadeOutTicks * framesPerTick),
                    GainL = gain * l, GainR = gain * r,
                    Key = new LapKey(sample.EntryId, sample.RegionStart, sample.RegionEnd, content, sample.Reverse, sample.PitchCents,
                        sample.PitchCorrection ?? song.TimeStretch, false),
                });
                continue;
            }
            if (LoopKeyOf(clip) is { } loop)
            {
                var bars = loopBars(loop);
                var content = (long)Math.Round(bars * barFrames);
                var offset = (long)Math.Round(clip.ContentOffsetTicks * framesPerTick);
                if (clip.Slice >= 0) offset += (long)clip.Slice * barFrames;
                index.Audio.Add(new AudioPlacement
                {
                    Clip = clip, Start = start, End = end, ContentOffset = offset, ContentFrames = content,
                    Key = new LapKey(loop, 0, -1, content, false, 0, song.TimeStretch, true),
                });
            }
        }
        index.Notes.Sort((a, b) => a.Frame != b.Frame ? a.Frame.CompareTo(b.Frame) : a.On.CompareTo(b.On));
        index.Audio.Sort((a, b) => a.Start.CompareTo(b.Start));
        return index;
    }
}
