using System.Runtime.CompilerServices;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// Tracks whether the song differs from its last save. It compares the history's next undo edit and
/// how many merges that edit had, plus a flag for changes the history does not record.
/// </summary>
public sealed class SongSaveState
{
    // ConditionalWeakTable hashes by reference, so the merge count follows the edit object itself.
    private ConditionalWeakTable<IEdit, StrongBox<long>> coalesces = new();
    private IEdit? savedEdit;
    private long savedEditCoalesces;
    private bool dirtyOutsideHistory;
    private long outsideRevision;

    /// <summary>The song is new.</summary>
    public void Reset()
    {
        savedEdit = null;
        savedEditCoalesces = 0;
        // A new table, so merge counts kept for the previous song's edits no longer count.
        // outsideRevision keeps counting, because only its equality with a stamp is ever tested.
        coalesces = new();
        dirtyOutsideHistory = false;
    }

    /// <summary>
    /// Watches the history for its own bookkeeping, counting how often each edit has had another merged into it.
    /// </summary>
    public void Attach(EditHistory history)
    {
        ArgumentNullException.ThrowIfNull(history);

        history.Changed += (kind, edit) =>
        {
            if (kind == EditHistoryChangeKind.Merged)
                coalesces.GetValue(edit, _ => new()).Value++;
        };
    }

    /// <summary>Something a snapshot does not contain has changed.</summary>
    public void MarkDirty()
    {
        dirtyOutsideHistory = true;
        outsideRevision++;
    }

    /// <summary>
    /// Merged edits share one entry, so the merge count is compared as well; otherwise a save taken
    /// while a run of edits is still landing would read as clean through the rest of the run.
    /// </summary>
    public bool IsDirty(Song? song, EditHistory? history)
    {
        if (song is null)
            return false;

        if (dirtyOutsideHistory)
            return true;

        if (history is null)
            return false;

        var edit = history.NextUndo;

        // With the save taken at edit E after 2 merges, a third merge into E reads as dirty even
        // though NextUndo is still E.
        return !ReferenceEquals(edit, savedEdit) || CoalescesOf(edit) != savedEditCoalesces;
    }

    /// <summary>
    /// Brings the song back to its last save, undoing or redoing through the history to the saved step;
    /// false, with nothing taken back, when the history no longer holds the save's state.
    /// </summary>
    public bool Revert(EditHistory? history)
    {
        // Without a history there is nothing to walk back, so it reports success.
        if (history is null)
            return true;
        // The saved edit has taken merges since the save, so undoing to it would not land on the
        // saved state.
        if (CoalescesOf(savedEdit) != savedEditCoalesces)
            return false;

        // The direction is chosen once. The loop stops at the saved edit, or when a step reports
        // it could go no further.
        Func<bool>? step = history.CanUndoTo(savedEdit) ? history.Undo : history.CanRedoTo(savedEdit) ? history.Redo : null;

        while (step is not null && !ReferenceEquals(history.NextUndo, savedEdit) && step()) { }

        return ReferenceEquals(history.NextUndo, savedEdit);
    }

    /// <summary>A value that changes whenever the dirty state could have changed.</summary>
    public object Marker(Song? song, EditHistory? history) =>
        (song, history?.NextUndo, history?.Revision ?? 0, outsideRevision, dirtyOutsideHistory);

    /// <summary>
    /// Captures the dirty marker when a save is queued. The save may still be running after newer
    /// changes have been made, so it must never read the live state later.
    /// </summary>
    public SaveStamp Stamp(Song? song, EditHistory? history)
    {
        // A save is a state to return to, and a gesture still in progress must not settle under it.
        history?.BreakCoalescing();

        var edit = history?.NextUndo;

        return new(song, edit, CoalescesOf(edit), outsideRevision);
    }

    /// <summary>
    /// Only the song that was current when the save began may consume its stamp, and the change outside
    /// the history is cleared only if nothing outside it has changed since.
    /// </summary>
    public void MarkSaved(SaveStamp stamp, Song? currentSong)
    {
        // A slow save of a song that has since been replaced must not mark the new song clean.
        if (stamp.Song is null || !ReferenceEquals(stamp.Song, currentSong))
            return;

        savedEdit = stamp.NextUndo;
        savedEditCoalesces = stamp.NextUndoCoalesces;

        // With a stamp taken at revision 4 and MarkDirty called during the save, the revision is
        // 5, so the flag stays set.
        if (outsideRevision == stamp.OutsideRevision)
            dirtyOutsideHistory = false;
    }

    private long CoalescesOf(IEdit? edit) =>
        edit is not null && coalesces.TryGetValue(edit, out var holder) ? holder.Value : 0;
}

public readonly struct SaveStamp
{
    public SaveStamp(Song? song, IEdit? nextUndo, long nextUndoCoalesces, long outsideRevision)
    {
        Song = song;
        NextUndo = nextUndo;
        NextUndoCoalesces = nextUndoCoalesces;
        OutsideRevision = outsideRevision;
    }

    public Song? Song { get; }
    public IEdit? NextUndo { get; }
    public long NextUndoCoalesces { get; }
    public long OutsideRevision { get; }
}
