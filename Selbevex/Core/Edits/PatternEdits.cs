/*
 * Undoable edits to a song's patterns, to their notes and to the tabs of each channel's pattern
 * bank. Each edit looks up its targets by id through EditTargets. It stores in its own fields
 * whatever Do displaced, such as a removed item and its index, a note's earlier values or an added
 * flag, so Undo must follow the Do it reverses. Do clears or overwrites what it stored, so running
 * it again recaptures the state it finds. The note-change edits can absorb a later edit of the
 * same target through TryCoalesce, which leaves one step spanning a whole drag with the values the
 * first Do captured.
 */
namespace Selbevex.Core;

public sealed class AddNoteEdit(Guid patternId, Note note) : IEdit
{
    public Guid PatternId { get; } = patternId;
    public Note Note { get; } = note;
    public string Description => "add note";

    /// <summary>
    /// AddNew receives the pattern's notes, the note, how to read a note's id and the word "note";
    /// Undo removes this same Note from that list, so the edit must keep the instance it was built
    /// with.
    /// </summary>
    public void Do(Song song) => EditTargets.AddNew(EditTargets.Pattern(song, PatternId).Notes, Note, n => n.Id, "note");

    public void Undo(Song song) => EditTargets.Pattern(song, PatternId).Notes.Remove(Note);
}

public sealed class DeleteNoteEdit(Guid patternId, Guid noteId) : IEdit
{
    /// <summary>
    /// Set by Do: the note taken out and the position it had, which Undo puts it back at; Undo
    /// before Do has nothing to restore.
    /// </summary>
    private Note? removed;
    private int index;

    public Guid PatternId { get; } = patternId;
    public Guid NoteId { get; } = noteId;
    public string Description => "delete note";

    public void Do(Song song)
    {
        var pattern = EditTargets.Pattern(song, PatternId);
        removed = EditTargets.Note(pattern, NoteId);
        // Take removes the note and returns where it was, so on undo the note returns between the
        // same neighbours.
        index = EditTargets.Take(pattern.Notes, removed);
    }

    public void Undo(Song song) => EditTargets.Restore(EditTargets.Pattern(song, PatternId).Notes, removed!, index);
}

/// <summary>Sets one note's pitch, start and length; a drag of the same note coalesces.</summary>
public sealed class ChangeNoteEdit(Guid patternId, Guid noteId, float oldPitch, double oldStartBeats, double oldLengthBeats,
    float newPitch, double newStartBeats, double newLengthBeats) : ICoalescingEdit
{
    /// <summary>
    /// The note's pitch, start and length as Do found them; Undo writes these back, not the Old
    /// values given to the constructor.
    /// </summary>
    private (float Pitch, double Start, double Length) before;

    public Guid PatternId { get; } = patternId;
    public Guid NoteId { get; } = noteId;
    public float OldPitch { get; } = oldPitch;
    public double OldStartBeats { get; } = oldStartBeats;
    public double OldLengthBeats { get; } = oldLengthBeats;
    public float NewPitch { get; private set; } = newPitch;
    public double NewStartBeats { get; private set; } = newStartBeats;
    public double NewLengthBeats { get; private set; } = newLengthBeats;

    /// <summary>
    /// An unchanged pitch and start mean only the length moved. Example: pitch 60 at beat 4 with
    /// length 1 going to 2 reads "resize note", and any pitch or start change reads "move note".
    /// After coalescing, this compares the first step's old values with the last step's new ones.
    /// </summary>
    public string Description =>
        NewPitch == OldPitch && NewStartBeats == OldStartBeats ? "resize note" : "move note";

    public void Do(Song song)
    {
        var note = EditTargets.Note(EditTargets.Pattern(song, PatternId), NoteId);
        // Captured before the write, so Undo returns the note to exactly what this Do replaced.
        before = (note.Pitch, note.StartBeats, note.LengthBeats);
        (note.Pitch, note.StartBeats, note.LengthBeats) = (NewPitch, NewStartBeats, NewLengthBeats);
    }

    public void Undo(Song song)
    {
        var note = EditTargets.Note(EditTargets.Pattern(song, PatternId), NoteId);
        (note.Pitch, note.StartBeats, note.LengthBeats) = before;
    }

    public bool TryCoalesce(IEdit next)
    {
        // Only an edit of the same note in the same pattern merges. It hands over its new values
        // but not its captured before, so undoing the merged step goes back to the state before
        // the first Do.
        if (next is not ChangeNoteEdit other || other.PatternId != PatternId || other.NoteId != NoteId) return false;
        (NewPitch, NewStartBeats, NewLengthBeats) = (other.NewPitch, other.NewStartBeats, other.NewLengthBeats);
        return true;
    }
}

/// <summary>A change to several notes of a pattern at once, each from its values before to its new ones.</summary>
public abstract class NoteChangesEdit<TChange>(Guid patternId, IEnumerable<TChange> changes, string description) : ICoalescingEdit
    where TChange : struct, INoteChange
{
    /// <summary>
    /// Copied from the constructor's sequence; TryCoalesce later swaps in the list of the edit it
    /// absorbs.
    /// </summary>
    private List<TChange> changes = [.. changes];
    /// <summary>
    /// One captured change for each entry of changes, in the same order, refilled on each Do.
    /// </summary>
    private readonly List<TChange> before = [];

    public Guid PatternId { get; } = patternId;
    public string Description { get; } = description;

    /// <summary>The changes, one a note.</summary>
    public IReadOnlyList<TChange> Changes => changes;

    /// <summary>The note as it is now, as a change that would leave it so.</summary>
    protected abstract TChange Capture(Note note);

    /// <summary>Sets the note to the change's new values.</summary>
    protected abstract void Apply(Note note, TChange change);

    public void Do(Song song)
    {
        var pattern = EditTargets.Pattern(song, PatternId);
        // Every note is found and captured before any is changed, so a lookup that throws leaves
        // the whole pattern as it was.
        var notes = changes.Select(c => EditTargets.Note(pattern, c.NoteId)).ToList();
        // Cleared so that a repeated Do holds only the values it found itself.
        before.Clear();
        before.AddRange(notes.Select(Capture));
        // notes[i] and changes[i] line up because notes was built from changes in order.
        for (var i = 0; i < notes.Count; i++) Apply(notes[i], changes[i]);
    }

    public void Undo(Song song)
    {
        var pattern = EditTargets.Pattern(song, PatternId);
        // Undo looks each note up by id again, skips any the pattern no longer holds and restores
        // the rest from last to first.
        for (var i = before.Count - 1; i >= 0; i--)
            if (pattern.Notes.Find(n => n.Id == before[i].NoteId) is { } note) Apply(note, before[i]);
    }

    /// <summary>The same notes changed again in the same gesture coalesce; the step ends at the last values.</summary>
    public bool TryCoalesce(IEdit next)
    {
        // The exact runtime types must match, so a move never merges with a resize or a velocity
        // change of the same notes.
        if (next.GetType() != GetType()) return false;
        var other = (NoteChangesEdit<TChange>)next;
        // The note ids are compared as sets, so order and repeated ids don't matter, but a note
        // added to or dropped from the selection keeps the edits apart. Example: {a, b} merges
        // with {b, a} but not with {a, b, c}.
        if (other.PatternId != PatternId || !other.changes.Select(c => c.NoteId).ToHashSet().SetEquals(changes.Select(c => c.NoteId)))
            return false;
        // The later edit's changes become this one's, while before and Description stay from this
        // edit.
        changes = other.changes;
        return true;
    }
}

/// <summary>A change to one note, named by its id.</summary>
public interface INoteChange
{
    /// <summary>
    /// NoteChangesEdit reads this to find each change's note; every change struct below maps it to
    /// its Id.
    /// </summary>
    Guid NoteId { get; }
}

/// <summary>Moves notes to new pitches and starts.</summary>
public sealed class ChangeNotesEdit(Guid patternId, IEnumerable<ChangeNotesEdit.Move> moves, string description)
    : NoteChangesEdit<ChangeNotesEdit.Move>(patternId, moves, description)
{
    public readonly record struct Move(Guid Id, float OldPitch, double OldStartBeats, float NewPitch, double NewStartBeats) : INoteChange
    {
        Guid INoteChange.NoteId => Id;
    }

    /// <summary>
    /// The old and new values are both the note's current values, so applying the captured change
    /// puts the note back as it is now.
    /// </summary>
    protected override Move Capture(Note note) => new(note.Id, note.Pitch, note.StartBeats, note.Pitch, note.StartBeats);

    protected override void Apply(Note note, Move change)
    {
        note.Pitch = change.NewPitch;
        note.StartBeats = change.NewStartBeats;
    }
}

/// <summary>Sets notes' lengths.</summary>
public sealed class ResizeNotesEdit(Guid patternId, IEnumerable<ResizeNotesEdit.Resize> resizes, string description)
    : NoteChangesEdit<ResizeNotesEdit.Resize>(patternId, resizes, description)
{
    public readonly record struct Resize(Guid Id, double OldLengthBeats, double NewLengthBeats) : INoteChange
    {
        Guid INoteChange.NoteId => Id;
    }

    protected override Resize Capture(Note note) => new(note.Id, note.LengthBeats, note.LengthBeats);
    protected override void Apply(Note note, Resize change) => note.LengthBeats = change.NewLengthBeats;
}

/// <summary>Sets notes' velocities.</summary>
public sealed class SetNotesVelocityEdit(Guid patternId, IEnumerable<SetNotesVelocityEdit.Change> changes, string? description)
    : NoteChangesEdit<SetNotesVelocityEdit.Change>(patternId, changes, description ?? "set velocity")
{
    /// <summary>
    /// When no description is given, the edit falls back to "set velocity".
    /// </summary>
    public readonly record struct Change(Guid Id, float OldVelocity, float NewVelocity) : INoteChange
    {
        Guid INoteChange.NoteId => Id;
    }

    protected override Change Capture(Note note) => new(note.Id, note.Velocity, note.Velocity);
    protected override void Apply(Note note, Change change) => note.Velocity = change.NewVelocity;
}

/// <summary>Sets notes' starts, lengths and velocities together: one quantize, swing or humanize.</summary>
public sealed class RetimeNotesEdit(Guid patternId, IEnumerable<RetimeNotesEdit.Change> changes, string description)
    : NoteChangesEdit<RetimeNotesEdit.Change>(patternId, changes, description)
{
    public readonly record struct Change(Guid Id, double OldStartBeats, double OldLengthBeats, float OldVelocity,
        double NewStartBeats, double NewLengthBeats, float NewVelocity) : INoteChange
    {
        Guid INoteChange.NoteId => Id;
    }

    protected override Change Capture(Note note) =>
        new(note.Id, note.StartBeats, note.LengthBeats, note.Velocity, note.StartBeats, note.LengthBeats, note.Velocity);

    /// <summary>
    /// All three fields are written together, so one undo restores start, length and velocity at
    /// once.
    /// </summary>
    protected override void Apply(Note note, Change change)
    {
        note.StartBeats = change.NewStartBeats;
        note.LengthBeats = change.NewLengthBeats;
        note.Velocity = change.NewVelocity;
    }
}

/// <summary>Sets a note's pitch bend; null leaves the note at its pitch.</summary>
public sealed class SetNoteBendEdit(Guid patternId, Guid noteId, List<BendVertex>? oldBend, List<BendVertex>? newBend) : ICoalescingEdit
{
    /// <summary>
    /// The edit keeps its own copy of the new bend, and Do copies it again, so the note never holds
    /// a list the edit can still change and each Do gives the note a fresh list.
    /// </summary>
    private List<BendVertex>? newBend = Copy(newBend);
    /// <summary>
    /// The list the note held before Do, kept as the same object and put back by Undo; null when
    /// the note had no bend.
    /// </summary>
    private List<BendVertex>? before;

    public Guid PatternId { get; } = patternId;
    public Guid NoteId { get; } = noteId;
    public IReadOnlyList<BendVertex>? OldBend { get; } = Copy(oldBend);
    public string Description => newBend is null ? "clear pitch bend" : "bend note";

    public void Do(Song song)
    {
        var note = EditTargets.Note(EditTargets.Pattern(song, PatternId), NoteId);
        before = note.Bend;
        note.Bend = Copy(newBend);
    }

    public void Undo(Song song) => EditTargets.Note(EditTargets.Pattern(song, PatternId), NoteId).Bend = before;

    public bool TryCoalesce(IEdit next)
    {
        // A bend merges with a later bend of the same note and a clear merges with a clear, but a
        // clear never merges with a bend, so each keeps its own step and description.
        if (next is not SetNoteBendEdit other || other.PatternId != PatternId || other.NoteId != NoteId
            || (other.newBend is null) != (newBend is null)) return false;
        // Takes the later edit's private copy, while before stays from this edit's Do.
        newBend = other.newBend;
        return true;
    }

    /// <summary>
    /// Builds new vertices carrying Beats, Semitones and Curvature; null stays null.
    /// </summary>
    private static List<BendVertex>? Copy(List<BendVertex>? bend) =>
        bend?.Select(v => new BendVertex { Beats = v.Beats, Semitones = v.Semitones, Curvature = v.Curvature }).ToList();
}

public sealed class RenamePatternEdit(Guid patternId, string oldName, string newName) : SetValueEdit<string>(oldName, newName)
{
    public Guid PatternId { get; } = patternId;
    public override string Description => "rename pattern";
    protected override bool Coalesces => false;
    /// <summary>
    /// Read and Write reach the pattern by id on each call, and Coalesces is turned off for
    /// renames.
    /// </summary>
    protected override string Read(Song song) => EditTargets.Pattern(song, PatternId).Name;
    protected override void Write(Song song, string value) => EditTargets.Pattern(song, PatternId).Name = value;
    protected override bool SameTarget(SetValueEdit<string> other) => ((RenamePatternEdit)other).PatternId == PatternId;
}

/// <summary>Deletes a pattern from the song, with every clip that plays it and its place in every pattern bank.</summary>
public sealed class DeletePatternEdit(Guid patternId) : IEdit
{
    private Pattern? removed;
    private int index;
    /// <summary>
    /// For each channel, the clips taken off it with the index each had; channels with no clip of
    /// the pattern are left out.
    /// </summary>
    private readonly List<(Channel Channel, List<(int Index, LoopClip Item)> Clips)> clips = [];
    /// <summary>
    /// Each bank tab that listed the pattern, with the index the id held there.
    /// </summary>
    private readonly List<(PatternFolder Folder, int Index)> folders = [];

    public Guid PatternId { get; } = patternId;
    public string Description => "delete pattern";

    public void Do(Song song)
    {
        removed = EditTargets.Pattern(song, PatternId);
        // Cleared so that running Do again records only what it takes itself.
        clips.Clear();
        folders.Clear();
        foreach (var channel in song.Channels)
        {
            var taken = EditTargets.TakeAll(channel.Clips, c => c.PatternId == PatternId);
            if (taken.Count > 0) clips.Add((channel, taken));
            // A negative result from Take means the tab doesn't list the pattern, so only the tabs
            // that did are recorded.
            foreach (var folder in channel.PatternFolders)
                if (EditTargets.Take(folder.PatternIds, PatternId) is var at and >= 0) folders.Add((folder, at));
        }
        // The pattern itself leaves the song last, after the references to it are gone.
        index = EditTargets.Take(song.Patterns, removed);
    }

    public void Undo(Song song)
    {
        // Undo puts the pattern back first, then the tab entries and clips that refer to it, each
        // at its recorded index.
        EditTargets.Restore(song.Patterns, removed!, index);
        foreach (var (folder, at) in folders) EditTargets.Restore(folder.PatternIds, PatternId, at);
        foreach (var (channel, taken) in clips) EditTargets.RestoreAll(channel.Clips, taken);
    }
}

/// <summary>Takes every clip that plays a pattern off one channel; the pattern stays.</summary>
public sealed class RemovePatternInstancesEdit(Guid channelId, Guid patternId) : IEdit
{
    private List<(int Index, LoopClip Item)> removed = [];

    public Guid ChannelId { get; } = channelId;
    public Guid PatternId { get; } = patternId;
    public string Description => "remove pattern from channel";

    /// <summary>
    /// TakeAll removes the matching clips and returns each with its former index, which RestoreAll
    /// uses to reinsert them; the pattern and the other channels are untouched.
    /// </summary>
    public void Do(Song song) => removed = EditTargets.TakeAll(EditTargets.Channel(song, ChannelId).Clips, c => c.PatternId == PatternId);
    public void Undo(Song song) => EditTargets.RestoreAll(EditTargets.Channel(song, ChannelId).Clips, removed);
}

/// <summary>Adds a copy of a pattern after it, in the song and in the channel's tab that holds it.</summary>
public sealed class DuplicatePatternEdit(Guid channelId, Guid patternId, Pattern copy) : IEdit
{
    /// <summary>
    /// The tab Do found holding the original, kept so that Undo removes the copy's id from that
    /// same tab; null when no tab lists it.
    /// </summary>
    private PatternFolder? folder;

    public Guid ChannelId { get; } = channelId;
    public Guid PatternId { get; } = patternId;
    public Pattern Copy { get; } = copy;
    public string Description => "duplicate pattern";

    public void Do(Song song)
    {
        var channel = EditTargets.Channel(song, ChannelId);
        var original = EditTargets.Pattern(song, PatternId);
        // The copy goes directly after the original. Example: duplicating B in patterns [A, B, C]
        // gives [A, B, B', C].
        song.Patterns.Insert(song.Patterns.IndexOf(original) + 1, Copy);
        // Only the first tab that lists the original gets the copy's id, placed right after the
        // original's id.
        folder = channel.PatternFolders.Find(f => f.PatternIds.Contains(PatternId));
        folder?.PatternIds.Insert(folder.PatternIds.IndexOf(PatternId) + 1, Copy.Id);
    }

    public void Undo(Song song)
    {
        folder?.PatternIds.Remove(Copy.Id);
        song.Patterns.Remove(Copy);
    }
}

/// <summary>Adds a pattern to the song and to one tab of a channel's pattern bank.</summary>
public sealed class AddBankPatternEdit(Guid channelId, Guid folderId, Pattern pattern) : IEdit
{
    /// <summary>
    /// True when Do added the pattern to the song itself; Undo then removes it, and otherwise the
    /// pattern was already there and stays.
    /// </summary>
    private bool addedPattern;

    public Guid ChannelId { get; } = channelId;
    public Guid FolderId { get; } = folderId;
    public Pattern Pattern { get; } = pattern;
    public string Description => "add pattern to bank";

    public void Do(Song song)
    {
        var folder = EditTargets.Folder(EditTargets.Channel(song, ChannelId), FolderId);
        addedPattern = !song.Patterns.Exists(p => p.Id == Pattern.Id);
        if (addedPattern) song.Patterns.Add(Pattern);
        // The id is appended even when the tab already lists it.
        folder.PatternIds.Add(Pattern.Id);
    }

    public void Undo(Song song)
    {
        var folder = EditTargets.Folder(EditTargets.Channel(song, ChannelId), FolderId);
        // Removing the last occurrence takes out the id Do appended at the end and leaves any
        // earlier listing of the same pattern.
        folder.PatternIds.RemoveAt(folder.PatternIds.LastIndexOf(Pattern.Id));
        if (addedPattern) song.Patterns.Remove(Pattern);
    }
}

public sealed class AddPatternFolderEdit(Guid channelId, PatternFolder folder) : IEdit
{
    public Guid ChannelId { get; } = channelId;
    public PatternFolder Folder { get; } = folder;
    public string Description => "add tab";

    public void Do(Song song) => EditTargets.Channel(song, ChannelId).PatternFolders.Add(Folder);
    public void Undo(Song song) => EditTargets.Channel(song, ChannelId).PatternFolders.Remove(Folder);
}

public sealed class RenamePatternFolderEdit(Guid channelId, Guid folderId, string name) : SetValueEdit<string>("", name)
{
    public Guid ChannelId { get; } = channelId;
    public Guid FolderId { get; } = folderId;
    public override string Description => "rename tab";
    protected override bool Coalesces => false;
    protected override string Read(Song song) => EditTargets.Folder(EditTargets.Channel(song, ChannelId), FolderId).Name;
    protected override void Write(Song song, string value) => EditTargets.Folder(EditTargets.Channel(song, ChannelId), FolderId).Name = value;
    /// <summary>
    /// Tabs are matched by their own id alone.
    /// </summary>
    protected override bool SameTarget(SetValueEdit<string> other) => other is RenamePatternFolderEdit o && o.FolderId == FolderId;
}

/// <summary>Moves a tab of a channel's pattern bank by <c>offset</c> places.</summary>
public sealed class MovePatternFolderEdit(Guid channelId, Guid folderId, int offset) : IEdit
{
    /// <summary>
    /// The index the tab had before Do took it out; Undo reinserts the tab there.
    /// </summary>
    private int from;

    public Guid ChannelId { get; } = channelId;
    public Guid FolderId { get; } = folderId;
    public int Offset { get; } = offset;
    public string Description => "move tab";

    public void Do(Song song)
    {
        var folders = EditTargets.Channel(song, ChannelId).PatternFolders;
        var folder = EditTargets.Folder(EditTargets.Channel(song, ChannelId), FolderId);
        from = EditTargets.Take(folders, folder);
        // The target index is clamped against the list after removal, so an offset past either end
        // stops at the first or the last place. Example: with four tabs, moving the tab at 1 by +5
        // gives clamp(6, 0, 3) = 3, the end, and moving it by -2 gives 0.
        folders.Insert(Math.Clamp(from + Offset, 0, folders.Count), folder);
    }

    public void Undo(Song song)
    {
        var folders = EditTargets.Channel(song, ChannelId).PatternFolders;
        var folder = EditTargets.Folder(EditTargets.Channel(song, ChannelId), FolderId);
        // Removing the tab first leaves the list as it was after Take, so restoring at from puts
        // the tab back in its old place.
        folders.Remove(folder);
        EditTargets.Restore(folders, folder, from);
    }
}

/// <summary>Deletes a tab of a channel's pattern bank; the patterns it held go to the first tab left.</summary>
public sealed class DeletePatternFolderEdit(Guid channelId, Guid folderId) : IEdit
{
    private PatternFolder? removed;
    private int index;
    /// <summary>
    /// The tab that receives the deleted tab's patterns, which is whichever tab is first once the
    /// deleted one is gone.
    /// </summary>
    private PatternFolder? heir;
    /// <summary>
    /// How many ids the heir held before Do, so that Undo can cut off exactly the ones appended.
    /// </summary>
    private int heirCount;

    public Guid ChannelId { get; } = channelId;
    public Guid FolderId { get; } = folderId;
    public string Description => "delete tab";

    public void Do(Song song)
    {
        var channel = EditTargets.Channel(song, ChannelId);
        removed = EditTargets.Folder(channel, FolderId);
        // Checked after the lookup and before anything changes, so a channel's last tab can't be
        // deleted and a refused Do leaves the song as it was.
        if (channel.PatternFolders.Count < 2) throw new InvalidOperationException("a channel keeps at least one tab");
        index = EditTargets.Take(channel.PatternFolders, removed);
        // Read after the removal, so deleting the first tab makes the second tab the heir.
        heir = channel.PatternFolders[0];
        heirCount = heir.PatternIds.Count;
        // Ids the heir already lists are skipped, and the removed tab keeps its own list, so
        // restoring it brings its contents back. Example: heir [A, B] and removed [B, C] give heir
        // [A, B, C] with heirCount 2.
        heir.PatternIds.AddRange(removed.PatternIds.Where(id => !heir.PatternIds.Contains(id)));
    }

    public void Undo(Song song)
    {
        // Undo cuts the heir back to its first heirCount ids before the deleted tab returns at its
        // index.
        heir!.PatternIds.RemoveRange(heirCount, heir.PatternIds.Count - heirCount);
        EditTargets.Restore(EditTargets.Channel(song, ChannelId).PatternFolders, removed!, index);
    }
}

/// <summary>Moves a pattern to another tab of a channel's pattern bank.</summary>
public sealed class MovePatternToFolderEdit(Guid channelId, Guid patternId, Guid folderId) : IEdit
{
    /// <summary>
    /// Every tab the pattern was taken from, with its index there; the target is included when it
    /// already listed the pattern.
    /// </summary>
    private List<(PatternFolder Folder, int Index)> sources = [];

    public Guid ChannelId { get; } = channelId;
    public Guid PatternId { get; } = patternId;
    public Guid FolderId { get; } = folderId;
    public string Description => "move pattern to another tab";

    public void Do(Song song)
    {
        var channel = EditTargets.Channel(song, ChannelId);
        var target = EditTargets.Folder(channel, FolderId);
        // A fresh list on each Do, so that Undo restores only what this Do took.
        sources = [];
        foreach (var folder in channel.PatternFolders)
            if (EditTargets.Take(folder.PatternIds, PatternId) is var at and >= 0) sources.Add((folder, at));
        // The id goes to the end of the target, so moving a pattern to the tab it is already in
        // sends it to that tab's end.
        target.PatternIds.Add(PatternId);
    }

    public void Undo(Song song)
    {
        var target = EditTargets.Folder(EditTargets.Channel(song, ChannelId), FolderId);
        // Undo removes the appended id first, then puts each source entry back at its recorded
        // index, the last one recorded first.
        target.PatternIds.RemoveAt(target.PatternIds.LastIndexOf(PatternId));
        for (var i = sources.Count - 1; i >= 0; i--) EditTargets.Restore(sources[i].Folder.PatternIds, PatternId, sources[i].Index);
    }
}
