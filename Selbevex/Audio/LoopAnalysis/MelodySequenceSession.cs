using System.Collections.Immutable;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Sequencing one melodic loop: the notes read from it (which follow the settings) and the ones the user pinned or
/// edited, each change an undo step of the session's own. Reading runs off the UI thread: capture the settings, call
/// <see cref="Detect"/> with them, and hand the result back through <see cref="ApplyDetection"/>.
/// </summary>
public sealed class MelodySequenceSession
{
    /// <summary>Where a note comes from: the reading (follows the settings), or the user (pinned, as edited).</summary>
    public enum NoteKind
    {
        Detected = 0,
        Pinned = 1,
    }

    /// <summary>One note, in frames of the wave bank entry; velocity 0..1.</summary>
    public sealed record Note(long Start, long End, int Midi, float Velocity, NoteKind Kind);

    /// <summary>What undo takes back: the settings, the user's notes and the read notes removed.</summary>
    private sealed record State(MelodicLoopDecomposer.Settings Settings, ImmutableList<UserNote> User, ImmutableList<long> Removed);

    /// <summary>A note the user pinned or edited, in frames from the region's start, and the read note it came from (or null).</summary>
    private readonly record struct UserNote(long Start, long End, int Midi, float Velocity, long? Origin);

    private readonly short[] left;
    private readonly short[] right;
    private readonly float[] mono;
    private readonly int sampleRate;
    private readonly object trackGate = new();
    private MelodicLoopDecomposer.Track? track;
    private readonly Dictionary<MelodicLoopDecomposer.Settings, MelodicLoopDecomposer.Result> readings = [];
    private readonly StateHistory<State> history = new();
    private State state;
    private List<Note> notes = [];

    /// <summary>A session over the region's audio (its two sides), which starts at <paramref name="regionStart"/> of its entry and plays at <paramref name="bpm"/>.</summary>
    public MelodySequenceSession(short[] left, short[] right, int sampleRate, long regionStart, double bpm, MelodicLoopDecomposer.Settings settings)
    {
        this.left = left;
        this.right = right;
        this.sampleRate = Math.Max(1, sampleRate);
        mono = LoopDsp.Mono(left, right);
        RegionStart = regionStart;
        Bpm = bpm > 0 ? bpm : 120;
        state = new State(settings ?? MelodicLoopDecomposer.Settings.Default, [], []);
    }

    public double Bpm { get; }
    public long RegionStart { get; }
    public long RegionEnd => RegionStart + mono.Length;
    public MelodicLoopDecomposer.Settings Settings => state.Settings;
    /// <summary>Counts every change to the notes, undo, redo and a reading landing included.</summary>
    public int Version { get; private set; }
    /// <summary>True once the reading for the current settings is in.</summary>
    public bool Detected => readings.ContainsKey(state.Settings);
    /// <summary>The reading the read notes come from: the current settings' once in, until then the last one.</summary>
    public MelodicLoopDecomposer.Result? Detection { get; private set; }
    /// <summary>The notes, in start order.</summary>
    public IReadOnlyList<Note> Notes => notes;
    public int PinnedCount => notes.Count(n => n.Kind == NoteKind.Pinned);
    public bool CanUndo => history.CanUndo;
    public bool CanRedo => history.CanRedo;
    public string? UndoDescription => history.UndoDescription;

    /// <summary>The settings a reading should be made with now.</summary>
    public MelodicLoopDecomposer.Settings CaptureDetectionInput() => state.Settings;

    /// <summary>Reads the loop with <paramref name="settings"/> (safe off the UI thread).</summary>
    public MelodicLoopDecomposer.Result Detect(MelodicLoopDecomposer.Settings settings, CancellationToken token)
    {
        MelodicLoopDecomposer.Track measured;
        lock (trackGate)
        {
            track ??= MelodicLoopDecomposer.Measure(left, right, sampleRate, Bpm, token);
            measured = track;
        }
        return MelodicLoopDecomposer.Read(measured, settings, token);
    }

    /// <summary>Takes in a reading made with <paramref name="settings"/>; its notes show while those are the settings.</summary>
    public void ApplyDetection(MelodicLoopDecomposer.Settings settings, MelodicLoopDecomposer.Result result)
    {
        readings[settings] = result;
        if (settings != state.Settings) return;
        Detection = result;
        Version++;
        ReadNotes();
    }

    /// <summary>New settings; <paramref name="record"/> false folds them into the last step (a slider still moving).</summary>
    public void SetSettings(MelodicLoopDecomposer.Settings settings, bool record)
    {
        if (settings is null || settings == state.Settings) return;
        if (record || !history.CanUndo) Change("change the melody settings", state with { Settings = settings });
        else Apply(state with { Settings = settings });
    }

    /// <summary>
    /// A note by hand at <paramref name="frame"/>, lasting to the next note (a beat at most), at
    /// <paramref name="midi"/> or else the pitch heard there.
    /// </summary>
    public void Add(long frame, int? midi = null)
    {
        if (frame < RegionStart || frame >= RegionEnd) return;
        var start = frame - RegionStart;
        var beat = (long)(sampleRate * 60 / Bpm);
        var end = Math.Min(mono.Length, start + beat);
        foreach (var note in notes)
            if (note.Start - RegionStart > start) { end = Math.Min(end, note.Start - RegionStart); break; }
        end = Math.Max(start + 1, end);
        var pitch = Math.Clamp(midi ?? HeardPitch(start, end) ?? 60, 0, 127);
        var user = state.User.Select(u => u.Start < start && u.End > start ? u with { End = start } : u).ToImmutableList();
        Change("add a note", state with { User = user.Add(new UserNote(start, end, pitch, Level(start, end), null)) });
    }

    /// <summary>Moves a note's start; it is pinned as edited.</summary>
    public void Move(int index, long frame)
    {
        if (index < 0 || index >= notes.Count) return;
        var note = notes[index];
        var start = Math.Clamp(frame, RegionStart, note.End - 1);
        if (start == note.Start) return;
        Edit("move a note", index, note with { Start = start });
    }

    /// <summary>Moves a note's end; it is pinned as edited.</summary>
    public void MoveEnd(int index, long frame)
    {
        if (index < 0 || index >= notes.Count) return;
        var note = notes[index];
        var end = Math.Clamp(frame, note.Start + 1, RegionEnd);
        if (end == note.End) return;
        Edit("change a note's length", index, note with { End = end });
    }

    /// <summary>Sets a note's pitch; it is pinned as edited.</summary>
    public void SetPitch(int index, int midi)
    {
        if (index < 0 || index >= notes.Count) return;
        var pitch = Math.Clamp(midi, 0, 127);
        if (pitch == notes[index].Midi) return;
        Edit("change a note's pitch", index, notes[index] with { Midi = pitch });
    }

    /// <summary>Removes a note; a read one stays away whatever the settings.</summary>
    public void Remove(int index)
    {
        if (index < 0 || index >= notes.Count) return;
        var note = notes[index];
        var (user, origin) = Take(note);
        var removed = origin is { } o ? state.Removed.Add(o) : state.Removed;
        Change("remove a note", state with { User = user, Removed = removed });
    }

    /// <summary>Holds a read note as it is, whatever the settings.</summary>
    public void Pin(int index)
    {
        if (index < 0 || index >= notes.Count || notes[index].Kind == NoteKind.Pinned) return;
        Edit("pin a note", index, notes[index]);
    }

    /// <summary>Lets the settings decide a pinned note again: the read note it came from shows once more.</summary>
    public void Unpin(int index)
    {
        if (index < 0 || index >= notes.Count || notes[index].Kind != NoteKind.Pinned) return;
        var (user, origin) = Take(notes[index]);
        var removed = origin is { } o ? state.Removed.Remove(o) : state.Removed;
        Change("unpin a note", state with { User = user, Removed = removed });
    }

    /// <summary>Pins every read note.</summary>
    public void PinAll()
    {
        var read = notes.Where(n => n.Kind == NoteKind.Detected).ToList();
        if (read.Count == 0) return;
        var user = state.User.AddRange(read.Select(n => new UserNote(n.Start - RegionStart, n.End - RegionStart, n.Midi, n.Velocity, n.Start - RegionStart)));
        Change("pin every note", state with { User = user });
    }

    /// <summary>Drops every edit and removal: the notes are what the settings read.</summary>
    public void Reset()
    {
        if (state.User.IsEmpty && state.Removed.IsEmpty) return;
        Change("reset the notes", state with { User = [], Removed = [] });
    }

    /// <summary>The index of the note sounding at <paramref name="frame"/>, or -1.</summary>
    public int NoteAt(long frame) => notes.FindIndex(n => n.Start <= frame && frame < n.End);

    public void Undo()
    {
        if (history.Undo(state) is { } before) Apply(before);
    }

    public void Redo()
    {
        if (history.Redo(state) is { } after) Apply(after);
    }

    /// <summary>The sample that plays the notes as they stand: the longest note that rings long enough; null when none does.</summary>
    public MelodicLoopDecomposer.InstrumentSample? Instrument() =>
        MelodicLoopDecomposer.PickInstrument(left, right, sampleRate, RegionNotes());

    /// <summary>One pass of the region with the notes played by <see cref="Instrument"/>; null when there is no instrument.</summary>
    public SampleAudio? RenderPreview() =>
        Instrument() is { } instrument ? MelodicLoopDecomposer.Render(mono.Length, sampleRate, RegionNotes(), instrument) : null;

    private IEnumerable<MelodicLoopDecomposer.DetectedNote> RegionNotes() =>
        notes.Select(n => new MelodicLoopDecomposer.DetectedNote(n.Start - RegionStart, n.End - RegionStart, n.Midi, n.Velocity));

    /// <summary>Replaces the note at <paramref name="index"/> with <paramref name="edited"/>, pinned.</summary>
    private void Edit(string what, int index, Note edited)
    {
        var (user, origin) = Take(notes[index]);
        var pinned = new UserNote(edited.Start - RegionStart, edited.End - RegionStart, edited.Midi, edited.Velocity, origin);
        Change(what, state with { User = user.Add(pinned) });
    }

    /// <summary>The user's notes less the one <paramref name="note"/> is, and the read note it is or came from.</summary>
    private (ImmutableList<UserNote> User, long? Origin) Take(Note note)
    {
        var start = note.Start - RegionStart;
        if (note.Kind == NoteKind.Detected) return (state.User, start);
        var index = state.User.FindIndex(u => u.Start == start && u.End == note.End - RegionStart && u.Midi == note.Midi);
        if (index < 0) return (state.User, null);
        return (state.User.RemoveAt(index), state.User[index].Origin);
    }

    private void Change(string what, State next)
    {
        history.Record(what, state);
        Apply(next);
    }

    private void Apply(State next)
    {
        state = next;
        if (readings.TryGetValue(state.Settings, out var reading)) Detection = reading;
        Version++;
        ReadNotes();
    }

    /// <summary>
    /// The notes from the state: the user's, then the read notes that were not removed, pinned or edited (a read note
    /// within 30 ms of one is the same note) and do not overlap one of the user's.
    /// </summary>
    private void ReadNotes()
    {
        var tolerance = (long)(0.03 * sampleRate);
        var list = state.User.Select(u => new Note(RegionStart + u.Start, RegionStart + u.End, u.Midi, u.Velocity, NoteKind.Pinned)).ToList();
        var hidden = state.Removed.Concat(state.User.Where(u => u.Origin is not null).Select(u => u.Origin!.Value)).ToList();
        foreach (var read in Detection?.Notes ?? [])
        {
            if (hidden.Any(h => Math.Abs(h - read.Start) <= tolerance)) continue;
            if (state.User.Any(u => u.Start < read.End && read.Start < u.End)) continue;
            list.Add(new Note(RegionStart + read.Start, RegionStart + read.End, read.Midi, read.Velocity, NoteKind.Detected));
        }
        notes = list.OrderBy(n => n.Start).ThenBy(n => n.Midi).ToList();
    }

    /// <summary>The pitch heard over the frames (from the region's start), by YIN on the first stretch of it; null when none is clear.</summary>
    private int? HeardPitch(long start, long end)
    {
        var window = 1;
        while (window < sampleRate * 0.046) window <<= 1;
        var from = (int)Math.Min(start + (long)(0.02 * sampleRate), Math.Max(start, end - window));
        var reading = LoopDsp.Yin(mono, from, window, sampleRate, 40, 2000);
        return reading.Hz > 0 && reading.Aperiodicity < 0.5 ? (int)Math.Round(LoopDsp.Midi(reading.Hz)) : null;
    }

    /// <summary>A note's velocity from its peak against the loudest read note's (or the loop's) peak.</summary>
    private float Level(long start, long end)
    {
        double Peak(long a, long b)
        {
            double p = 0;
            for (var i = Math.Max(0, a); i < Math.Min(mono.Length, b); i++) p = Math.Max(p, Math.Abs(mono[i]));
            return p;
        }
        var loudest = Peak(0, mono.Length);
        return loudest <= 0 ? 0.8f : (float)Math.Clamp(Peak(start, end) / loudest, 0.05, 1);
    }
}
