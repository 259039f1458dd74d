namespace Selbevex.Core;

/// <summary>One undoable change to a song. <see cref="Undo"/> restores exactly what <see cref="Do"/> changed.</summary>
public interface IEdit
{
    /// <summary>What the edit does, as the Undo and Redo menus name it ("move clip").</summary>
    string Description { get; }

    /// <summary>Applies the edit; throws <see cref="InvalidOperationException"/>, changing nothing, when what it edits is not in the song.</summary>
    void Do(Song song);

    void Undo(Song song);
}

/// <summary>An edit that takes in the next edit of the same gesture (a later value for the same target), so that a drag is one undo step.</summary>
public interface ICoalescingEdit : IEdit
{
    /// <summary>Takes the already applied <paramref name="next"/> into this edit; false when it is not a follow-up of this one.</summary>
    bool TryCoalesce(IEdit next);
}

/// <summary>What happened to the history.</summary>
public enum EditHistoryChangeKind
{
    /// <summary>An edit was applied as a new undo step.</summary>
    Do = 0,
    Edit = Do,
    Undo = 1,
    Undone = Undo,
    Redo = 2,
    Redone = Redo,
    /// <summary>An edit was applied and taken into the next undo step, which is the edit reported.</summary>
    Merged = 3,
}

/// <summary>
/// A song's undo and redo stacks. Edits of one gesture coalesce into one step until <see cref="BreakCoalescing"/>
/// ends the gesture; an undo or redo ends it too.
/// </summary>
public sealed class EditHistory(Song song)
{
    /// <summary>An undo step: the edit, and what was amended onto it later.</summary>
    private sealed class Step(IEdit edit)
    {
        public IEdit Edit { get; } = edit;
        public List<IEdit> Amendments { get; } = [];
    }

    private readonly List<Step> undo = [];
    private readonly List<Step> redo = [];
    private bool coalescingBroken = true;

    public Song Song { get; } = song;

    /// <summary>Raised after every change, with what happened and the edit it happened to.</summary>
    public event Action<EditHistoryChangeKind, IEdit>? Changed;

    /// <summary>The edit <see cref="Undo"/> would take back; null when there is none.</summary>
    public IEdit? NextUndo => undo.Count > 0 ? undo[^1].Edit : null;

    public int UndoCount => undo.Count;
    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;

    /// <summary>Whether undoing reaches the state right after <paramref name="edit"/>; null, the song as it began, always is.</summary>
    public bool CanUndoTo(IEdit? edit) => edit is null || undo.Exists(step => ReferenceEquals(step.Edit, edit));

    /// <summary>Whether redoing reaches the state right after <paramref name="edit"/>.</summary>
    public bool CanRedoTo(IEdit? edit) => redo.Exists(step => ReferenceEquals(step.Edit, edit));

    /// <summary>Counts every change the history makes to the song.</summary>
    public long Revision { get; private set; }

    /// <summary>
    /// Applies the edit. It joins the next undo step when that takes it as a follow-up and the gesture is
    /// not broken, else it becomes a step of its own. False, with nothing changed, when the edit can't apply.
    /// </summary>
    public bool Do(IEdit edit)
    {
        ArgumentNullException.ThrowIfNull(edit);
        if (!TryApply(edit)) return false;
        redo.Clear();
        Revision++;
        if (!coalescingBroken && undo.Count > 0 && undo[^1].Edit is ICoalescingEdit top && top.TryCoalesce(edit))
        {
            Changed?.Invoke(EditHistoryChangeKind.Merged, top);
            return true;
        }
        undo.Add(new Step(edit));
        coalescingBroken = false;
        Changed?.Invoke(EditHistoryChangeKind.Do, edit);
        return true;
    }

    /// <summary>
    /// Applies a late part of a step already taken (a detected tempo, a fitted length) without a step of its own.
    /// A composite next step that names its follow-ups takes the edit only when it accepts it, and refuses it
    /// otherwise; any other next step takes it as an amendment, undone and redone with it. With no step to
    /// join, the edit becomes a step of its own. False when the edit was refused or can't apply.
    /// </summary>
    public bool Amend(IEdit edit)
    {
        ArgumentNullException.ThrowIfNull(edit);
        if (undo.Count == 0) return Do(edit);
        var step = undo[^1];
        if (step.Edit is CompositeEdit { AcceptsFollowUp: { } accepts } composite)
        {
            if (!accepts(edit) || !TryApply(edit)) return false;
            composite.Append(edit);
        }
        else
        {
            if (!TryApply(edit)) return false;
            step.Amendments.Add(edit);
        }
        Revision++;
        Changed?.Invoke(EditHistoryChangeKind.Merged, step.Edit);
        return true;
    }

    /// <summary>Takes back the last step; false when there is none.</summary>
    public bool Undo()
    {
        if (undo.Count == 0) return false;
        var step = undo[^1];
        undo.RemoveAt(undo.Count - 1);
        for (var i = step.Amendments.Count - 1; i >= 0; i--) step.Amendments[i].Undo(Song);
        step.Edit.Undo(Song);
        redo.Add(step);
        coalescingBroken = true;
        Revision++;
        Changed?.Invoke(EditHistoryChangeKind.Undo, step.Edit);
        return true;
    }

    /// <summary>Applies the last step taken back again; false when there is none or it no longer applies.</summary>
    public bool Redo()
    {
        if (redo.Count == 0) return false;
        var step = redo[^1];
        if (!TryApply(new CompositeEdit(step.Edit.Description, [step.Edit, .. step.Amendments]))) return false;
        redo.RemoveAt(redo.Count - 1);
        undo.Add(step);
        coalescingBroken = true;
        Revision++;
        Changed?.Invoke(EditHistoryChangeKind.Redo, step.Edit);
        return true;
    }

    /// <summary>Ends the gesture: the next edit starts a step of its own.</summary>
    public void BreakCoalescing() => coalescingBroken = true;

    private bool TryApply(IEdit edit)
    {
        try
        {
            edit.Do(Song);
            return true;
        }
        catch (InvalidOperationException ex)
        {
            Console.WriteLine($"[history] \"{edit.Description}\" did not apply: {ex.Message}");
            return false;
        }
    }
}

/// <summary>Several edits applied in order as one step, undone in reverse.</summary>
public sealed class CompositeEdit(string description, IEnumerable<IEdit> edits) : ICoalescingEdit
{
    private readonly List<IEdit> edits = [.. edits];

    public string Description { get; } = description;

    /// <summary>The edits, in the order they apply; follow-ups taken in later are at the end.</summary>
    public IReadOnlyList<IEdit> Edits => edits;

    /// <summary>Which later edits join this step (as <see cref="EditHistory.Do"/> follow-ups and <see cref="EditHistory.Amend"/>s); null takes none.</summary>
    public Func<IEdit, bool>? AcceptsFollowUp { get; init; }

    /// <summary>Applies every edit; when one fails, those applied before it are undone and the failure passes on.</summary>
    public void Do(Song song) => Edits.DoAll(song);

    public void Undo(Song song)
    {
        for (var i = edits.Count - 1; i >= 0; i--) edits[i].Undo(song);
    }

    public bool TryCoalesce(IEdit next)
    {
        if (AcceptsFollowUp?.Invoke(next) != true) return false;
        edits.Add(next);
        return true;
    }

    internal void Append(IEdit edit) => edits.Add(edit);
}

/// <summary>An edit applied to a module made the user's own for it: the fork, then the edit, one step.</summary>
public sealed class ForkedEdit(IEdit fork, IEdit edit) : IEdit
{
    public IEdit Fork { get; } = fork;
    public IEdit Edit { get; } = edit;

    public string Description => Edit.Description;

    public void Do(Song song) => new[] { Fork, Edit }.DoAll(song);

    public void Undo(Song song)
    {
        Edit.Undo(song);
        Fork.Undo(song);
    }
}

internal static class EditSequence
{
    /// <summary>Applies the edits in order; when one fails, those applied before it are undone and the failure passes on.</summary>
    public static void DoAll(this IReadOnlyList<IEdit> edits, Song song)
    {
        var done = 0;
        try
        {
            for (; done < edits.Count; done++) edits[done].Do(song);
        }
        catch (InvalidOperationException)
        {
            for (var i = done - 1; i >= 0; i--) edits[i].Undo(song);
            throw;
        }
    }
}
