namespace Selbevex.Core;

/// <summary>Quantize, swing and humanize: notes' timing moved as one edit. Times are beats of the song's meter.</summary>
public static class NoteTimingMath
{
    /// <summary>One note's start, length and velocity.</summary>
    public readonly record struct Timing(double StartBeats, double LengthBeats, float Velocity);

    /// <summary>The notes a command works on: the selected ones in pattern order, or every note when none is selected.</summary>
    public static List<Note> Targets(Pattern pattern, IReadOnlyCollection<Guid> selected) =>
        selected.Count == 0
            ? [.. pattern.Notes]
            : pattern.Notes.Where(n => selected.Contains(n.Id)).ToList();

    public static Timing[] TimingOf(IReadOnlyList<Note> notes) =>
        notes.Select(n => new Timing(n.StartBeats, n.LengthBeats, n.Velocity)).ToArray();

    /// <summary>One 1/<paramref name="denominator"/> note in beats; a triplet is two thirds of it.</summary>
    public static double GridBeats(int denominator, bool triplet, double beatUnitScale)
    {
        var quarters = 4.0 / Math.Max(1, denominator);
        return quarters * beatUnitScale * (triplet ? 2.0 / 3.0 : 1.0);
    }

    /// <summary>Milliseconds as beats at a tempo counted in quarter notes.</summary>
    public static double MillisecondsToBeats(double milliseconds, double bpm, double beatUnitScale) =>
        milliseconds / 60000.0 * Math.Max(1, bpm) * beatUnitScale;

    /// <summary>
    /// Each start pulled toward its nearest grid line by <paramref name="strength"/> (1 lands on it), and with
    /// <paramref name="ends"/> each end too; a note keeps at least a grid step or its own length, whichever is less.
    /// </summary>
    public static Timing[] Quantize(IReadOnlyList<Timing> notes, double gridBeats, float strength, bool ends, double patternBeats)
    {
        var s = Math.Clamp(strength, 0f, 1f);
        var result = new Timing[notes.Count];
        for (var i = 0; i < notes.Count; i++)
        {
            var n = notes[i];
            var start = n.StartBeats + (Nearest(n.StartBeats, gridBeats, patternBeats) - n.StartBeats) * s;
            var length = n.LengthBeats;
            if (ends)
            {
                var end = n.StartBeats + n.LengthBeats;
                var movedEnd = end + (Math.Round(end / gridBeats) * gridBeats - end) * s;
                length = Math.Max(movedEnd - start, Math.Min(n.LengthBeats, gridBeats));
            }
            result[i] = n with { StartBeats = start, LengthBeats = length };
        }
        return result;
    }

    /// <summary>
    /// Every note nearest an off-beat of the grid's pairs placed at the swung position: 0 straight, 1 a full
    /// triplet shuffle (the off-beat two thirds into its pair). Notes on the beat stay.
    /// </summary>
    public static Timing[] Swing(IReadOnlyList<Timing> notes, double gridBeats, float amount, double patternBeats)
    {
        var a = Math.Clamp(amount, 0f, 1f);
        var result = new Timing[notes.Count];
        for (var i = 0; i < notes.Count; i++)
        {
            var n = notes[i];
            var index = (long)Math.Round(n.StartBeats / gridBeats);
            result[i] = index % 2 == 0
                ? n
                : n with { StartBeats = Math.Min(index * gridBeats + a * gridBeats / 3, Math.Max(0, patternBeats - 1e-6)) };
        }
        return result;
    }

    /// <summary>
    /// Each start moved at random by up to <paramref name="timingBeats"/> either way, and each velocity by up to
    /// <paramref name="velocityShare"/> of itself. The randomness is fixed by the seed and the note's id.
    /// </summary>
    public static Timing[] Humanize(IReadOnlyList<Timing> notes, IReadOnlyList<Guid> ids, double timingBeats, float velocityShare,
        int seed, double patternBeats)
    {
        var result = new Timing[notes.Count];
        for (var i = 0; i < notes.Count; i++)
        {
            var n = notes[i];
            var id = i < ids.Count ? ids[i] : Guid.Empty;
            var random = new Random(HashCode.Combine(seed, id));
            var shift = (random.NextDouble() * 2 - 1) * timingBeats;
            var scale = 1 + (float)(random.NextDouble() * 2 - 1) * velocityShare;
            var start = Math.Clamp(n.StartBeats + shift, 0, Math.Max(0, patternBeats - 1e-6));
            result[i] = new Timing(start, n.LengthBeats, Math.Clamp(n.Velocity * scale, NoteVelocityMath.MinVelocity, 1f));
        }
        return result;
    }

    /// <summary>One undoable edit moving each note that changed to its new timing; null when none changed.</summary>
    public static RetimeNotesEdit? BuildEdit(Guid patternId, IReadOnlyList<Note> notes, IReadOnlyList<Timing> after, string description)
    {
        var changes = new List<RetimeNotesEdit.Change>();
        for (var i = 0; i < notes.Count && i < after.Count; i++)
        {
            var n = notes[i];
            var t = after[i];
            if (Math.Abs(n.StartBeats - t.StartBeats) < 1e-9 && Math.Abs(n.LengthBeats - t.LengthBeats) < 1e-9
                && Math.Abs(n.Velocity - t.Velocity) < 1e-6f) continue;
            changes.Add(new RetimeNotesEdit.Change(n.Id, n.StartBeats, n.LengthBeats, n.Velocity,
                t.StartBeats, t.LengthBeats, t.Velocity));
        }
        return changes.Count == 0 ? null : new RetimeNotesEdit(patternId, changes, description);
    }

    /// <summary>The grid line nearest a start that lies inside the pattern.</summary>
    private static double Nearest(double beats, double grid, double patternBeats)
    {
        var target = Math.Round(beats / grid) * grid;
        if (target >= patternBeats - 1e-9) target -= grid;
        return Math.Max(0, target);
    }
}
