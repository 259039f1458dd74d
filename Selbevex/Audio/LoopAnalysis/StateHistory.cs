namespace Selbevex.Audio;

/// <summary>
/// An editing session's own undo and redo: each step is what it did and the whole state on the other side of it,
/// so taking it back is putting that state back.
/// </summary>
internal sealed class StateHistory<T> where T : class
{
    private readonly List<(string What, T State)> undo = [];
    private readonly List<(string What, T State)> redo = [];

    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;
    public string? UndoDescription => undo.Count > 0 ? undo[^1].What : null;

    /// <summary>A new step, <paramref name="before"/> being the state it leaves; the redo steps go.</summary>
    public void Record(string what, T before)
    {
        undo.Add((what, before));
        redo.Clear();
    }

    /// <summary>The state before the last step (<paramref name="current"/> kept for redo); null when there is none.</summary>
    public T? Undo(T current) => Move(undo, redo, current);

    /// <summary>The state after the last undone step; null when there is none.</summary>
    public T? Redo(T current) => Move(redo, undo, current);

    private static T? Move(List<(string What, T State)> from, List<(string What, T State)> to, T current)
    {
        if (from.Count == 0) return null;
        var (what, state) = from[^1];
        from.RemoveAt(from.Count - 1);
        to.Add((what, current));
        return state;
    }
}
