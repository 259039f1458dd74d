namespace Selbevex.Core;

/// <summary>A note's pitch bend: semitones off its pitch over beats from its start, each stretch bent by its curvature.</summary>
public static class BendCurve
{
    /// <summary>The widest a bend goes either way.</summary>
    public const float MaxSemitones = 48f;

    /// <summary>Semitones off the note's pitch at <paramref name="beats"/> from its start: held before the first point and after the last.</summary>
    public static float Offset(IReadOnlyList<BendVertex>? bend, double beats)
    {
        if (bend is null || bend.Count == 0) return 0;
        if (beats <= bend[0].Beats) return bend[0].Semitones;
        for (var i = 0; i + 1 < bend.Count; i++)
        {
            var a = bend[i];
            var b = bend[i + 1];
            if (beats >= b.Beats) continue;
            var span = b.Beats - a.Beats;
            var t = span <= 0 ? 1 : (beats - a.Beats) / span;
            return a.Semitones + (b.Semitones - a.Semitones) * AutomationCurve.Fraction(AutomationShape.Logarithmic, a.Curvature, t);
        }
        return bend[^1].Semitones;
    }

    /// <summary>The stretch (from point i to point i + 1) a beat falls in, or -1 outside them all.</summary>
    public static int SegmentAt(IReadOnlyList<BendVertex>? bend, double beats)
    {
        if (bend is null) return -1;
        for (var i = 0; i + 1 < bend.Count; i++)
            if (beats >= bend[i].Beats && beats <= bend[i + 1].Beats) return i;
        return -1;
    }

    /// <summary>
    /// The bend with one stretch slid: both its points moved by <paramref name="deltaBeats"/> (kept between the
    /// neighbouring points and inside the note) and by <paramref name="deltaSemitones"/>.
    /// </summary>
    public static List<BendVertex> MoveSegment(IReadOnlyList<BendVertex> bend, int index, double deltaBeats, float deltaSemitones, double lengthBeats)
    {
        var result = bend.Select(v => new BendVertex { Beats = v.Beats, Semitones = v.Semitones, Curvature = v.Curvature }).ToList();
        if (index < 0 || index + 1 >= result.Count) return result;
        var low = index > 0 ? result[index - 1].Beats : 0;
        var high = index + 2 < result.Count ? result[index + 2].Beats : Math.Max(0, lengthBeats);
        var a = result[index];
        var b = result[index + 1];
        var shift = low - a.Beats > high - b.Beats ? 0 : Math.Clamp(deltaBeats, low - a.Beats, high - b.Beats);
        if (low - a.Beats > high - b.Beats) shift = 0;
        a.Beats += shift;
        b.Beats += shift;
        a.Semitones = Math.Clamp(a.Semitones + deltaSemitones, -MaxSemitones, MaxSemitones);
        b.Semitones = Math.Clamp(b.Semitones + deltaSemitones, -MaxSemitones, MaxSemitones);
        return result;
    }

    /// <summary>The bend sampled evenly from the note's start to its end, for drawing.</summary>
    public static float[] Sample(IReadOnlyList<BendVertex>? bend, double lengthBeats)
    {
        var count = Math.Clamp((int)Math.Ceiling(Math.Max(0, lengthBeats) * 8) + 1, 2, 65);
        var samples = new float[count];
        for (var i = 0; i < count; i++) samples[i] = Offset(bend, lengthBeats * i / (count - 1));
        return samples;
    }
}

/// <summary>Notes copied from a pattern, to paste into any pattern at a beat.</summary>
public static class NoteClipboard
{
    private static List<Note> held = [];

    public static bool IsEmpty => held.Count == 0;

    /// <summary>Copies the notes, replacing what was held; returns how many.</summary>
    public static int CopyFrom(IEnumerable<Note> notes)
    {
        var copied = notes.Select(SongSerializer.CloneValue).OrderBy(n => n.StartBeats).ToList();
        if (copied.Count > 0) held = copied;
        return copied.Count;
    }

    /// <summary>Fresh copies of the held notes, the earliest starting at <paramref name="atBeats"/>, their spacing kept.</summary>
    public static List<Note> PasteAt(double atBeats)
    {
        if (held.Count == 0) return [];
        var first = held.Min(n => n.StartBeats);
        return held.Select(n =>
        {
            var copy = SongSerializer.CloneValue(n);
            copy.Id = Guid.NewGuid();
            copy.StartBeats = Math.Max(0, atBeats + n.StartBeats - first);
            return copy;
        }).ToList();
    }

    /// <summary>Where a duplicate of the held notes goes: right where the last of them ends.</summary>
    public static double DuplicateStartBeats() => held.Count == 0 ? 0 : held.Max(n => n.StartBeats + n.LengthBeats);
}
