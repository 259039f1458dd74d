namespace Selbevex.Core;

/// <summary>How edits find what they change: by id, failing with <see cref="InvalidOperationException"/> when it is gone.</summary>
internal static class EditTargets
{
    public static InvalidOperationException Missing(string what, Guid id) => new($"no {what} {id} in the song");

    public static Channel Channel(Song song, Guid id) =>
        song.Channels.Find(c => c.Id == id) ?? throw Missing("channel", id);

    public static LoopClip Clip(Channel channel, Guid clipId) =>
        channel.Clips.Find(c => c.Id == clipId) ?? throw Missing("clip", clipId);

    public static Pattern Pattern(Song song, Guid id) =>
        song.Patterns.Find(p => p.Id == id) ?? throw Missing("pattern", id);

    public static Note Note(Pattern pattern, Guid noteId) =>
        pattern.Notes.Find(n => n.Id == noteId) ?? throw Missing("note", noteId);

    public static WaveBankEntry WaveEntry(Song song, Guid id) =>
        song.WaveBank.Entries.Find(e => e.Id == id) ?? throw Missing("wave bank entry", id);

    public static ModuleDefinition Definition(Song song, Guid id) =>
        song.ModuleDefinitions.Find(d => d.Id == id) ?? throw Missing("module definition", id);

    /// <summary>The device anywhere in the channel's chain, nested ones included.</summary>
    public static ChainDevice Device(Song song, Guid channelId, Guid deviceId) =>
        ChainMath.DeviceById(Channel(song, channelId).Chain, deviceId) ?? throw Missing("device", deviceId);

    public static AutomationLane Lane(Song song, Guid channelId, Guid laneId) =>
        Channel(song, channelId).AutomationLanes.Find(l => l.Id == laneId) ?? throw Missing("automation lane", laneId);

    public static TfxLane TfxLane(Song song, Guid channelId, Guid laneId) =>
        Channel(song, channelId).TfxLanes.Find(l => l.Id == laneId) ?? throw Missing("trigger-effect lane", laneId);

    public static ChannelSend Send(Song song, Guid channelId, Guid sendId) =>
        Channel(song, channelId).Sends.Find(s => s.Id == sendId) ?? throw Missing("send", sendId);

    public static PatternFolder Folder(Channel channel, Guid folderId) =>
        channel.PatternFolders.Find(f => f.Id == folderId) ?? throw Missing("pattern tab", folderId);

    /// <summary>The graph a component edit works on: the device's when one is named, else the channel's own modules.</summary>
    public static (List<ModuleInstance> Components, List<Wire> Wires) Graph(Song song, Guid channelId, Guid? deviceId)
    {
        if (deviceId is { } id)
        {
            var device = Device(song, channelId, id);
            return (device.Components, device.Wires);
        }
        var channel = Channel(song, channelId);
        return (channel.Modules, channel.Wires);
    }

    public static ModuleInstance Component(Song song, Guid channelId, Guid moduleId, Guid? deviceId) =>
        Graph(song, channelId, deviceId).Components.Find(c => c.Id == moduleId) ?? throw Missing("component", moduleId);

    /// <summary>Every component with this id on the channel: its own modules, and those of every device at any depth.</summary>
    public static List<ModuleInstance> ComponentsEverywhere(Channel channel, Guid moduleId)
    {
        var found = channel.Modules.FindAll(c => c.Id == moduleId);
        void Walk(IEnumerable<ChainDevice> chain)
        {
            foreach (var device in chain)
            {
                foreach (var component in device.Components)
                {
                    if (component.Id == moduleId) found.Add(component);
                    Walk(component.Chain);
                }
                Walk(device.SubDevices);
            }
        }
        Walk(channel.Chain);
        return found;
    }

    /// <summary>Adds the item, refusing one whose id (<paramref name="idOf"/>) the list holds already.</summary>
    public static void AddNew<T>(List<T> list, T item, Func<T, Guid> idOf, string what)
    {
        var id = idOf(item);
        if (list.Exists(x => idOf(x) == id)) throw new InvalidOperationException($"the {what} {id} is in the song already");
        list.Add(item);
    }

    /// <summary>Removes the item and remembers where it was, so <see cref="Restore{T}"/> can put it back.</summary>
    public static int Take<T>(List<T> list, T item)
    {
        var index = list.IndexOf(item);
        if (index >= 0) list.RemoveAt(index);
        return index;
    }

    public static void Restore<T>(List<T> list, T item, int index) =>
        list.Insert(Math.Clamp(index < 0 ? list.Count : index, 0, list.Count), item);

    /// <summary>Removes every item that matches, remembering where each was.</summary>
    public static List<(int Index, T Item)> TakeAll<T>(List<T> list, Predicate<T> match)
    {
        var taken = new List<(int, T)>();
        for (var i = 0; i < list.Count; i++)
            if (match(list[i])) taken.Add((i, list[i]));
        for (var i = taken.Count - 1; i >= 0; i--) list.RemoveAt(taken[i].Item1);
        return taken;
    }

    /// <summary>Puts back what <see cref="TakeAll{T}"/> removed, each where it was.</summary>
    public static void RestoreAll<T>(List<T> list, List<(int Index, T Item)> taken)
    {
        foreach (var (index, item) in taken) list.Insert(Math.Min(index, list.Count), item);
    }
}

/// <summary>
/// An edit that sets one value of one target from what it was to a new value. Another edit of the same type
/// for the same target coalesces into it (a drag is one step, undone to the value before it began).
/// </summary>
public abstract class SetValueEdit<T> : ICoalescingEdit
{
    private T before = default!;

    protected SetValueEdit(T oldValue, T newValue)
    {
        OldValue = oldValue;
        NewValue = newValue;
    }

    /// <summary>The value before the edit, as the caller saw it.</summary>
    public T OldValue { get; }
    public T NewValue { get; private set; }

    public abstract string Description { get; }

    /// <summary>False for values set by a click rather than a drag: those never coalesce.</summary>
    protected virtual bool Coalesces => true;

    protected abstract T Read(Song song);
    protected abstract void Write(Song song, T value);
    protected abstract bool SameTarget(SetValueEdit<T> other);

    public void Do(Song song)
    {
        before = Read(song);
        Write(song, NewValue);
    }

    public void Undo(Song song) => Write(song, before);

    public bool TryCoalesce(IEdit next)
    {
        if (!Coalesces || next.GetType() != GetType() || !SameTarget((SetValueEdit<T>)next)) return false;
        NewValue = ((SetValueEdit<T>)next).NewValue;
        return true;
    }
}
