namespace Selbevex.Core;

/// <summary>
/// Gluing one channel's run of clips into one clip: what the run makes (<see cref="ClipGlueKind"/>), the span it
/// covers, the joined pattern of a run of pattern clips, and the edits that lay a glued clip down in the run's
/// place. Rendering the audio of a run is the host's part.
/// </summary>
public static class ClipGlue
{
    /// <summary>What gluing the clips makes: nothing for fewer than two, one pattern for pattern clips alone, one sample clip otherwise.</summary>
    public static ClipGlueKind KindOf(IReadOnlyList<LoopClip> clips)
    {
        if (clips.Count < 2) return ClipGlueKind.Nothing;
        if (clips.Any(c => c.Sample is null && c.PatternId is null)) return ClipGlueKind.Invalid;
        bool patterns = clips.Any(c => c.Sample is null);
        bool samples = clips.Any(c => c.Sample is not null);
        return patterns && samples ? ClipGlueKind.Mixed : patterns ? ClipGlueKind.PatternGlue : ClipGlueKind.Sample;
    }

    /// <summary>The ticks from the earliest start to the latest end of the clips.</summary>
    public static (int Start, int End) Span(IReadOnlyList<LoopClip> clips)
    {
        if (clips.Count == 0) return (0, 0);
        return (clips.Min(ClipPlacementMath.EffectiveStartTick), clips.Max(ClipPlacementMath.EffectiveEndTick));
    }

    /// <summary>
    /// One new pattern holding every note the pattern clips play, where they play it (each clip's pattern repeated
    /// from its content offset and cut at its end), and a clip playing it over the clips' span.
    /// </summary>
    public static (Pattern Pattern, LoopClip Clip) GluePatterns(Song song, IReadOnlyList<LoopClip> clips)
    {
        var (start, end) = Span(clips);
        double ticksPerBeat = LoopClip.TicksPerBar / (double)SongTiming.BeatsPerBar(song);
        var first = song.Patterns.Find(p => p.Id == clips.FirstOrDefault(c => c.PatternId is not null)?.PatternId);
        var pattern = new Pattern { Name = GluedName(first?.Name), LengthBars = (end - start) / (double)LoopClip.TicksPerBar };
        foreach (var clip in clips)
        {
            if (song.Patterns.Find(p => p.Id == clip.PatternId) is not { } source || source.LengthTicks <= 0) continue;
            int length = ClipPlacementMath.EffectiveLengthTicks(clip);
            int at = ClipPlacementMath.EffectiveStartTick(clip) - start;
            int offset = clip.ContentOffsetTicks;
            int firstLap = (int)Math.Floor(offset / (double)source.LengthTicks);
            int lastLap = (int)Math.Floor((offset + length) / (double)source.LengthTicks);
            for (int lap = firstLap; lap <= lastLap; lap++)
                foreach (var note in source.Notes)
                {
                    double noteStart = lap * (double)source.LengthTicks + note.StartBeats * ticksPerBeat - offset;
                    if (noteStart < 0 || noteStart >= length) continue;
                    double noteEnd = Math.Min(length, noteStart + note.LengthBeats * ticksPerBeat);
                    var copy = SongSerializer.CloneValue(note);
                    copy.Id = Guid.NewGuid();
                    copy.StartBeats = (at + noteStart) / ticksPerBeat;
                    copy.LengthBeats = Math.Max(1e-3, (noteEnd - noteStart) / ticksPerBeat);
                    pattern.Notes.Add(copy);
                }
        }
        pattern.Notes.Sort((a, b) => a.StartBeats.CompareTo(b.StartBeats));
        var glued = new LoopClip { PatternId = pattern.Id };
        Place(glued, start, end - start);
        return (pattern, glued);
    }

    /// <summary>The edits that take the pattern clips off the channel and put the clip of their joined pattern there.</summary>
    public static List<IEdit> PatternGlueEdits(Channel channel, IReadOnlyList<LoopClip> clips, Pattern pattern, LoopClip clip)
    {
        var edits = new List<IEdit>();
        foreach (var old in clips) edits.Add(new DeleteClipEdit(old.Id, channel.Id));
        edits.Add(new AddPatternClipEdit(channel.Id, pattern, clip));
        return edits;
    }

    /// <summary>The edits that add the rendered sample to the wave bank and put its clip on the channel in the clips' place.</summary>
    public static List<IEdit> SampleReplaceEdits(Channel channel, IReadOnlyList<LoopClip> clips, WaveBankEntry entry, LoopClip replacement)
    {
        var edits = new List<IEdit> { new AddWaveBankEntryEdit(entry) };
        foreach (var old in clips) edits.Add(new DeleteClipEdit(old.Id, channel.Id));
        edits.Add(new AddClipEdit(channel.Id, replacement));
        return edits;
    }

    /// <summary>Frames of audio in one tick at this many frames a bar.</summary>
    public static double FramesPerTick(int barFrames) => barFrames / (double)LoopClip.TicksPerBar;

    /// <summary>What a clip of a rendered entry plays: the whole entry, lasting its frames in ticks.</summary>
    public static SampleClipSource RenderedSource(Guid entryId, long frames, double framesPerTick) => new()
    {
        EntryId = entryId,
        RegionStart = 0,
        RegionEnd = 0,
        RegionTicks = framesPerTick > 0 ? frames / framesPerTick : 0,
    };

    /// <summary>Puts a clip at a start tick for a length in ticks.</summary>
    public static void Place(LoopClip clip, int startTick, int lengthTicks)
    {
        lengthTicks = Math.Max(1, lengthTicks);
        clip.Bar = startTick / LoopClip.TicksPerBar;
        clip.StartTick = startTick;
        clip.LengthTicks = lengthTicks;
        clip.LengthBars = Math.Max(1, (lengthTicks + LoopClip.TicksPerBar - 1) / LoopClip.TicksPerBar);
        clip.ContentOffsetTicks = 0;
        clip.TempoRatio = null;
        clip.Slice = -1;
    }

    /// <summary>The name of a glued clip's pattern or sample, after the first clip's.</summary>
    public static string GluedName(string? firstName)
        => (string.IsNullOrWhiteSpace(firstName) ? "Clips" : firstName.Trim()) + " (glued)";
}
