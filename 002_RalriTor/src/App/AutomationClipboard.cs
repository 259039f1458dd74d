using Selbevex.Core;

namespace RalriTor;

/// <summary>
/// The automation copies the user has made, newest first, with one of them active for pasting. A copy can be
/// kept (locked): kept copies are saved across sessions and are never pushed out by newer ones; unkept copies
/// beyond <see cref="Capacity"/> fall off the end.
/// </summary>
public sealed class AutomationClipboard
{
    /// <summary>How many unkept copies are held.</summary>
    private const int Capacity = 10;

    private readonly List<AutomationSnippet> slots = new();

    /// <summary>The copies, newest first.</summary>
    public IReadOnlyList<AutomationSnippet> Slots => slots;

    /// <summary>The slot a paste takes from; -1 when there is nothing.</summary>
    public int ActiveIndex { get; private set; } = -1;

    /// <summary>The copy a paste takes; null when there is nothing.</summary>
    public AutomationSnippet? Active => ActiveIndex >= 0 && ActiveIndex < slots.Count ? slots[ActiveIndex] : null;

    public bool IsEmpty => slots.Count == 0;

    /// <summary>How many copies are kept.</summary>
    public int LockedCount => slots.Count(s => s.Locked);

    /// <summary>Takes a new copy in at the front and makes it active; the oldest unkept copy goes past the capacity.</summary>
    public void Push(AutomationSnippet snippet)
    {
        if (snippet == null) return;
        slots.Insert(0, snippet);
        int unkept = slots.Count(s => !s.Locked);
        for (int i = slots.Count - 1; i >= 0 && unkept > Capacity; i--)
            if (!slots[i].Locked)
            {
                slots.RemoveAt(i);
                unkept--;
            }
        ActiveIndex = 0;
    }

    /// <summary>Makes slot <paramref name="index"/> the one a paste takes.</summary>
    public void SetActive(int index)
    {
        if (index >= 0 && index < slots.Count) ActiveIndex = index;
    }

    /// <summary>Keeps the copy in slot <paramref name="index"/>, or stops keeping it; false when there is no such slot.</summary>
    public bool ToggleLock(int index)
    {
        if (index < 0 || index >= slots.Count) return false;
        slots[index].Locked = !slots[index].Locked;
        return true;
    }

    /// <summary>Drops every unkept copy; returns how many went.</summary>
    public int ClearUnlocked()
    {
        var active = Active;
        int cleared = slots.RemoveAll(s => !s.Locked);
        ActiveIndex = active != null && slots.Contains(active) ? slots.IndexOf(active) : (slots.Count > 0 ? 0 : -1);
        return cleared;
    }

    /// <summary>Adds copies kept from an earlier session after the ones held now, without doubling any.</summary>
    public void Load(IEnumerable<AutomationSnippet> kept)
    {
        foreach (var snippet in kept ?? [])
            if (snippet != null && !slots.Contains(snippet)) slots.Add(snippet);
        if (ActiveIndex < 0 && slots.Count > 0) ActiveIndex = 0;
    }

    /// <summary>The copies to save for the next session: the kept ones.</summary>
    public IReadOnlyList<AutomationSnippet> ToPersist() => slots.Where(s => s.Locked).ToList();
}
