/*
 * Undoable edits to a song's channel list, channel settings, sends and markers, each applied by Do
 * and reversed by Undo. The channel list is a tree flattened in row order, each folder row
 * followed by all of its descendants, and ChannelRows keeps that layout when a channel is added or
 * moved. Structural edits store what they removed, or the whole row order, during Do, so Undo
 * relies on a Do having run first. Property edits derive from SetValueEdit and supply Read, Write
 * and SameTarget against a channel or send looked up by id on every call, so they hold no
 * reference into the song.
 */
namespace Selbevex.Core;

/// <summary>Adds a channel: after its folder's last row (the master's when it names none).</summary>
public sealed class AddChannelEdit(Channel channel, string description = "add channel") : IEdit
{
    public Channel Channel { get; } = channel;
    public string Description { get; } = description;

    public void Do(Song song)
    {
        // Undo removes the channel again, so Do can run once more after an Undo without tripping
        // this check.
        if (song.Channels.Exists(c => c.Id == Channel.Id)) throw new InvalidOperationException("the channel is already in the song");
        var at = song.Channels.Count;
        // This writes to the channel object itself; when the song has no master, ParentId stays
        // null and the channel goes to the end of the list.
        if (Channel.ParentId is null && !Channel.IsMaster) Channel.ParentId = ChannelTreeMath.Master(song.Channels)?.Id; // new channels hang under the master
        // A ParentId that names no channel in the song leaves the insert point at the end of the
        // list.
        if (Channel.ParentId is { } parentId && song.Channels.Find(c => c.Id == parentId) is { } parent)
            at = ChannelRows.SubtreeEnd(song.Channels, parent);
        // Example: rows [Master, A, A1, B] with A1 inside A; adding a channel under A gives
        // SubtreeEnd(A) = 3, so the rows become [Master, A, A1, new, B] and the new channel is A's
        // last child.
        song.Channels.Insert(at, Channel);
    }

    public void Undo(Song song) => song.Channels.Remove(Channel);
}

/// <summary>Deletes a channel with every channel inside it, and the sends and key links that point at them.</summary>
public sealed class DeleteChannelEdit(Guid channelId) : IEdit
{
    /// <summary>
    /// Replaced on each Do with the index and channel pairs that EditTargets.TakeAll hands back,
    /// which Undo passes to RestoreAll.
    /// </summary>
    private List<(int Index, Channel Item)> removed = [];
    /// <summary>
    /// Each entry keeps the surviving channel, the send's index at the moment it was taken out, and
    /// the send, for Undo to put back.
    /// </summary>
    private readonly List<(Channel Owner, int Index, ChannelSend Send)> sends = [];
    private readonly List<(Channel Owner, Guid Key)> keys = [];

    public Guid ChannelId { get; } = channelId;
    public string Description => "delete channel";

    /// <summary>The channel and every channel inside it, in row order.</summary>
    public static List<Channel> Subtree(Song song, Guid channelId) =>
        song.Channels.Where(c => c.Id == channelId || ChannelTreeMath.IsDescendantOf(song.Channels, c.Id, channelId)).ToList();

    public void Do(Song song)
    {
        // The channel that comes back is discarded; the lookup runs before anything in the song
        // changes.
        EditTargets.Channel(song, ChannelId);
        // Ids go into a set so the scans below can test sends and key sources against every
        // deleted channel quickly.
        var doomed = Subtree(song, ChannelId).Select(c => c.Id).ToHashSet();
        removed = EditTargets.TakeAll(song.Channels, c => doomed.Contains(c.Id));
        // Cleared so a Do that runs again after an Undo records only what that run removes.
        sends.Clear();
        keys.Clear();
        // By this point song.Channels holds only the channels that remain; sends owned by deleted
        // channels leave with their owners and need no record.
        foreach (var owner in song.Channels)
        {
            // Walking backwards means RemoveAt never shifts a send that is still to be visited.
            // Example: sends [x, y, z] with x and z pointing at deleted channels are recorded as
            // (2, z) and then (0, x).
            for (var i = owner.Sends.Count - 1; i >= 0; i--)
                if (doomed.Contains(owner.Sends[i].TargetChannelId))
                {
                    sends.Add((owner, i, owner.Sends[i]));
                    owner.Sends.RemoveAt(i);
                }
            if (owner.KeySourceChannelId is { } key && doomed.Contains(key))
            {
                keys.Add((owner, key));
                owner.KeySourceChannelId = null;
            }
        }
    }

    public void Undo(Song song)
    {
        EditTargets.RestoreAll(song.Channels, removed);
        foreach (var (owner, key) in keys) owner.KeySourceChannelId = key;
        // Reinserting in reverse record order rebuilds each list. In the example, x goes back at
        // 0, giving [x, y], then z at 2, giving [x, y, z]. Each owner's records sit next to one
        // another, so owners don't disturb each other.
        for (var i = sends.Count - 1; i >= 0; i--) sends[i].Owner.Sends.Insert(sends[i].Index, sends[i].Send);
    }
}

/// <summary>Moves a channel, with the channels inside it, into a folder at a place among that folder's channels.</summary>
public sealed class ReparentChannelEdit(Guid channelId, Guid? parentId, int siblingIndex) : IEdit
{
    private List<Channel> order = [];
    private Guid? parentBefore;

    public Guid ChannelId { get; } = channelId;
    public Guid? ParentId { get; } = parentId;
    /// <summary>Where among the folder's other channels it goes; past the last puts it last.</summary>
    public int SiblingIndex { get; } = siblingIndex;
    public string Description => "move channel";

    public void Do(Song song)
    {
        var channel = EditTargets.Channel(song, ChannelId);
        // Moving a channel into itself or into one of its own descendants would make a loop of
        // ParentIds, and the block taken out by Move would hold the target folder too.
        if (ParentId is { } p && (p == ChannelId || ChannelTreeMath.IsDescendantOf(song.Channels, p, ChannelId)))
            throw new InvalidOperationException("a channel can't move into itself");
        // Move can shift many rows, so the whole row order is saved. Move changes only the moved
        // channel's ParentId, so that one value is the only parent kept for Undo.
        order = [.. song.Channels];
        parentBefore = channel.ParentId;
        ChannelRows.Move(song.Channels, channel, ParentId, SiblingIndex);
    }

    public void Undo(Song song)
    {
        EditTargets.Channel(song, ChannelId).ParentId = parentBefore;
        song.Channels.Clear();
        song.Channels.AddRange(order);
    }
}

/// <summary>Moves a channel, with the channels inside it, to another place among its folder's channels.</summary>
public sealed class ReorderChannelEdit(Guid channelId, int siblingIndex) : IEdit
{
    private List<Channel> order = [];

    public Guid ChannelId { get; } = channelId;
    public int SiblingIndex { get; } = siblingIndex;
    public string Description => "reorder channel";

    public void Do(Song song)
    {
        var channel = EditTargets.Channel(song, ChannelId);
        order = [.. song.Channels];
        // The parent stays the same, so Undo only needs to restore the saved row order.
        ChannelRows.Move(song.Channels, channel, channel.ParentId, SiblingIndex);
    }

    public void Undo(Song song)
    {
        song.Channels.Clear();
        song.Channels.AddRange(order);
    }
}

/// <summary>The channel rows as a tree laid out in row order: each folder followed by what it holds.</summary>
internal static class ChannelRows
{
    /// <summary>The row just past the folder's last descendant.</summary>
    public static int SubtreeEnd(List<Channel> channels, Channel folder)
    {
        // The scan can stop at the first row that is not a descendant, because a folder's
        // descendants always follow it without a gap. A folder missing from the list gives IndexOf
        // -1, and the scan then starts at row 0.
        var end = channels.IndexOf(folder) + 1;
        while (end < channels.Count && ChannelTreeMath.IsDescendantOf(channels, channels[end].Id, folder.Id)) end++;
        return end;
    }

    public static void Move(List<Channel> channels, Channel channel, Guid? parentId, int siblingIndex)
    {
        // The block is collected while the old parent links still hold, and it keeps row order, so
        // the subtree goes back in unchanged.
        var block = channels.Where(c => c == channel || ChannelTreeMath.IsDescendantOf(channels, c.Id, channel.Id)).ToList();
        // Rows are matched by reference against the block.
        channels.RemoveAll(block.Contains);
        channel.ParentId = parentId;
        // The siblings come from the rows left after the block is taken out, so the channel is not
        // counted among its own siblings. A row whose own id equals the target parent is left out.
        var siblings = channels.Where(c => c.ParentId == parentId && c.Id != parentId).ToList();
        int at;
        // The insert point is chosen in four ways. An index in range puts the block before that
        // sibling. An index past the end, or a negative one, puts it after the last sibling's
        // subtree. With no siblings, the block goes right after the folder. With no folder found,
        // it goes at the end. Example: folder F holds [P, Q] with Q1 inside Q; index 5 inserts
        // after Q1.
        if (siblingIndex >= 0 && siblingIndex < siblings.Count) at = channels.IndexOf(siblings[siblingIndex]);
        else if (siblings.Count > 0) at = SubtreeEnd(channels, siblings[^1]);
        else if (parentId is { } p && channels.Find(c => c.Id == p) is { } parent) at = channels.IndexOf(parent) + 1;
        else at = channels.Count;
        channels.InsertRange(at, block);
    }
}

/// <summary>Sets a channel's mixer volume (0..1 fader position).</summary>
public sealed class SetChannelVolumeEdit(Guid channelId, float oldVolume, float newVolume) : SetValueEdit<float>(oldVolume, newVolume)
{
    public Guid ChannelId { get; } = channelId;
    public override string Description => "change volume";
    protected override float Read(Song song) => EditTargets.Channel(song, ChannelId).MixerVolume;
    protected override void Write(Song song, float value) => EditTargets.Channel(song, ChannelId).MixerVolume = value;
    protected override bool SameTarget(SetValueEdit<float> other) => ((SetChannelVolumeEdit)other).ChannelId == ChannelId;
}

/// <summary>Sets a channel's pan, -1 left to 1 right.</summary>
public sealed class SetChannelPanEdit(Guid channelId, float oldPan, float newPan) : SetValueEdit<float>(oldPan, newPan)
{
    public Guid ChannelId { get; } = channelId;
    public override string Description => "change pan";
    protected override float Read(Song song) => EditTargets.Channel(song, ChannelId).Pan;
    protected override void Write(Song song, float value) => EditTargets.Channel(song, ChannelId).Pan = value;
    protected override bool SameTarget(SetValueEdit<float> other) => ((SetChannelPanEdit)other).ChannelId == ChannelId;
}

public sealed class SetChannelMuteEdit(Guid channelId, bool oldMuted, bool newMuted) : SetValueEdit<bool>(oldMuted, newMuted)
{
    public Guid ChannelId { get; } = channelId;
    public override string Description => NewValue ? "mute channel" : "unmute channel";
    /// <summary>
    /// Coalescing is turned off here, as in the other toggle and pick edits below. The volume, pan
    /// and send level edits keep what the base sets.
    /// </summary>
    protected override bool Coalesces => false;
    protected override bool Read(Song song) => EditTargets.Channel(song, ChannelId).IsMuted;
    protected override void Write(Song song, bool value) => EditTargets.Channel(song, ChannelId).IsMuted = value;
    protected override bool SameTarget(SetValueEdit<bool> other) => ((SetChannelMuteEdit)other).ChannelId == ChannelId;
}

public sealed class SetChannelSoloEdit(Guid channelId, bool oldSolo, bool newSolo) : SetValueEdit<bool>(oldSolo, newSolo)
{
    public Guid ChannelId { get; } = channelId;
    public override string Description => NewValue ? "solo channel" : "unsolo channel";
    protected override bool Coalesces => false;
    protected override bool Read(Song song) => EditTargets.Channel(song, ChannelId).IsSolo;
    protected override void Write(Song song, bool value) => EditTargets.Channel(song, ChannelId).IsSolo = value;
    protected override bool SameTarget(SetValueEdit<bool> other) => ((SetChannelSoloEdit)other).ChannelId == ChannelId;
}

/// <summary>Folds a folder channel's rows in or out.</summary>
public sealed class SetChannelCollapsedEdit(Guid channelId, bool oldCollapsed, bool newCollapsed) : SetValueEdit<bool>(oldCollapsed, newCollapsed)
{
    public Guid ChannelId { get; } = channelId;
    public override string Description => NewValue ? "collapse channel" : "expand channel";
    protected override bool Coalesces => false;
    protected override bool Read(Song song) => EditTargets.Channel(song, ChannelId).IsCollapsed;
    protected override void Write(Song song, bool value) => EditTargets.Channel(song, ChannelId).IsCollapsed = value;
    protected override bool SameTarget(SetValueEdit<bool> other) => ((SetChannelCollapsedEdit)other).ChannelId == ChannelId;
}

/// <summary>Sets whether a folder channel shows the clips of the channels inside it on its own row.</summary>
public sealed class SetChannelHoistEdit(Guid channelId, bool oldHoists, bool newHoists) : SetValueEdit<bool>(oldHoists, newHoists)
{
    public Guid ChannelId { get; } = channelId;
    public override string Description => NewValue ? "fold children onto the row" : "keep children on their own rows";
    protected override bool Coalesces => false;
    protected override bool Read(Song song) => EditTargets.Channel(song, ChannelId).HoistsDescendantClips;
    protected override void Write(Song song, bool value) => EditTargets.Channel(song, ChannelId).HoistsDescendantClips = value;
    protected override bool SameTarget(SetValueEdit<bool> other) => ((SetChannelHoistEdit)other).ChannelId == ChannelId;
}

/// <summary>Makes a channel a return channel, which other channels send to, or an ordinary one.</summary>
public sealed class SetChannelReturnEdit(Guid channelId, bool isReturn) : SetValueEdit<bool>(!isReturn, isReturn)
{
    public Guid ChannelId { get; } = channelId;
    public override string Description => NewValue ? "make return channel" : "make ordinary channel";
    protected override bool Coalesces => false;
    protected override bool Read(Song song) => EditTargets.Channel(song, ChannelId).IsReturn;
    protected override void Write(Song song, bool value) => EditTargets.Channel(song, ChannelId).IsReturn = value;
    protected override bool SameTarget(SetValueEdit<bool> other) => ((SetChannelReturnEdit)other).ChannelId == ChannelId;
}

public sealed class SetChannelColorEdit(Guid channelId, uint oldArgb, uint newArgb) : SetValueEdit<uint>(oldArgb, newArgb)
{
    public Guid ChannelId { get; } = channelId;
    public override string Description => "colour channel";
    protected override bool Coalesces => false;
    protected override uint Read(Song song) => EditTargets.Channel(song, ChannelId).ColorArgb;
    protected override void Write(Song song, uint value) => EditTargets.Channel(song, ChannelId).ColorArgb = value;
    protected override bool SameTarget(SetValueEdit<uint> other) => ((SetChannelColorEdit)other).ChannelId == ChannelId;
}

/// <summary>Names a channel in the user's words; an empty name goes back to the channel's own.</summary>
public sealed class SetChannelCustomNameEdit(Guid channelId, string? oldName, string? newName) : SetValueEdit<string?>(oldName, newName)
{
    public Guid ChannelId { get; } = channelId;
    public override string Description => string.IsNullOrEmpty(NewValue) ? "clear channel name" : "rename channel";
    protected override bool Coalesces => false;
    protected override string? Read(Song song) => EditTargets.Channel(song, ChannelId).CustomName;
    protected override void Write(Song song, string? value) => EditTargets.Channel(song, ChannelId).CustomName = value;
    protected override bool SameTarget(SetValueEdit<string?> other) => ((SetChannelCustomNameEdit)other).ChannelId == ChannelId;
}

/// <summary>Sets the channel whose signal keys this channel's side-chain input; null for none.</summary>
public sealed class SetChannelKeySourceEdit(Guid channelId, Guid? oldSourceId, Guid? newSourceId) : SetValueEdit<Guid?>(oldSourceId, newSourceId)
{
    public Guid ChannelId { get; } = channelId;
    public override string Description => NewValue is null ? "clear side-chain source" : "set side-chain source";
    protected override bool Coalesces => false;
    protected override Guid? Read(Song song) => EditTargets.Channel(song, ChannelId).KeySourceChannelId;
    protected override void Write(Song song, Guid? value) => EditTargets.Channel(song, ChannelId).KeySourceChannelId = value;
    protected override bool SameTarget(SetValueEdit<Guid?> other) => ((SetChannelKeySourceEdit)other).ChannelId == ChannelId;
}

public sealed class SetChannelAutomationModeEdit(Guid channelId, AutomationMode oldMode, AutomationMode newMode) : SetValueEdit<AutomationMode>(oldMode, newMode)
{
    /// <summary>
    /// The description is built from the enum member's name in lower case.
    /// </summary>
    public Guid ChannelId { get; } = channelId;
    public override string Description => "set automation mode to " + NewValue.ToString().ToLowerInvariant();
    protected override bool Coalesces => false;
    protected override AutomationMode Read(Song song) => EditTargets.Channel(song, ChannelId).AutomationMode;
    protected override void Write(Song song, AutomationMode value) => EditTargets.Channel(song, ChannelId).AutomationMode = value;
    protected override bool SameTarget(SetValueEdit<AutomationMode> other) => ((SetChannelAutomationModeEdit)other).ChannelId == ChannelId;
}

/// <summary>Sets what binds a channel to a pack (locks or unlocks it); the binding is copied, so later changes to the caller's don't reach the song.</summary>
public sealed class SetChannelPackEdit(Guid channelId, PackBinding? oldBinding, PackBinding? newBinding, string description)
    : SetValueEdit<PackBinding?>(oldBinding?.Copy(), newBinding?.Copy())
{
    public Guid ChannelId { get; } = channelId;
    public override string Description { get; } = description;
    protected override bool Coalesces => false;
    protected override PackBinding? Read(Song song) => EditTargets.Channel(song, ChannelId).Pack;
    protected override void Write(Song song, PackBinding? value) => EditTargets.Channel(song, ChannelId).Pack = value;
    protected override bool SameTarget(SetValueEdit<PackBinding?> other) => ((SetChannelPackEdit)other).ChannelId == ChannelId;
}

/// <summary>Adds a send from a channel to a return channel.</summary>
public sealed class AddSendEdit(Guid channelId, ChannelSend send) : IEdit
{
    public Guid ChannelId { get; } = channelId;
    public ChannelSend Send { get; } = send;
    public string Description => "add send";

    /// <summary>
    /// The send goes on the end of the list. Undo removes it by reference, so the same instance has
    /// to stay in the list between Do and Undo.
    /// </summary>
    public void Do(Song song) => EditTargets.Channel(song, ChannelId).Sends.Add(Send);
    public void Undo(Song song) => EditTargets.Channel(song, ChannelId).Sends.Remove(Send);
}

public sealed class RemoveSendEdit(Guid channelId, Guid sendId) : IEdit
{
    private ChannelSend? removed;
    private int index;

    public Guid ChannelId { get; } = channelId;
    public Guid SendId { get; } = sendId;
    public string Description => "remove send";

    public void Do(Song song)
    {
        // The send and its index are kept so Undo puts it back at the same place in the list.
        removed = EditTargets.Send(song, ChannelId, SendId);
        index = EditTargets.Take(EditTargets.Channel(song, ChannelId).Sends, removed);
    }

    /// <summary>
    /// Relies on Do having set the removed send first.
    /// </summary>
    public void Undo(Song song) => EditTargets.Restore(EditTargets.Channel(song, ChannelId).Sends, removed!, index);
}

/// <summary>Sets how much of a channel a send passes on (0..1 unity at 1).</summary>
public sealed class SetSendLevelEdit(Guid channelId, Guid sendId, float oldLevel, float newLevel) : SetValueEdit<float>(oldLevel, newLevel)
{
    public Guid ChannelId { get; } = channelId;
    public Guid SendId { get; } = sendId;
    public float OldLevel => OldValue;
    public float NewLevel => NewValue;
    public override string Description => "change send level";
    protected override float Read(Song song) => EditTargets.Send(song, ChannelId, SendId).Level;
    protected override void Write(Song song, float value) => EditTargets.Send(song, ChannelId, SendId).Level = value;
    /// <summary>
    /// Two level edits share a target only when both the channel id and the send id match. The
    /// pattern test also returns false for an edit of any other type.
    /// </summary>
    protected override bool SameTarget(SetValueEdit<float> other) =>
        other is SetSendLevelEdit send && send.ChannelId == ChannelId && send.SendId == SendId;
}

/// <summary>Sets whether a send takes the channel before its fader.</summary>
public sealed class SetSendPreFaderEdit(Guid channelId, Guid sendId, bool preFader) : SetValueEdit<bool>(!preFader, preFader)
{
    public Guid ChannelId { get; } = channelId;
    public Guid SendId { get; } = sendId;
    public override string Description => NewValue ? "send before the fader" : "send after the fader";
    protected override bool Coalesces => false;
    protected override bool Read(Song song) => EditTargets.Send(song, ChannelId, SendId).PreFader;
    protected override void Write(Song song, bool value) => EditTargets.Send(song, ChannelId, SendId).PreFader = value;
    protected override bool SameTarget(SetValueEdit<bool> other) =>
        other is SetSendPreFaderEdit send && send.ChannelId == ChannelId && send.SendId == SendId;
}

/// <summary>Replaces the song's markers and sections with another set; a drag of one marker coalesces by its key.</summary>
public sealed class SetMarkersEdit(IEnumerable<SongMarker> before, IEnumerable<SongMarker> after, string description, string? key) : ICoalescingEdit
{
    /// <summary>
    /// The markers are copied when the edit is built, so later changes to the caller's markers
    /// don't reach the edit.
    /// </summary>
    private readonly List<SongMarker> before = [.. before.Select(Copy)];
    private List<SongMarker> after = [.. after.Select(Copy)];

    public string Description { get; } = description;
    /// <summary>What a drag moves (a marker's id and edge); edits with the same key coalesce, a null key never does.</summary>
    public string? Key { get; } = key;

    public void Do(Song song) => Install(song, after);
    public void Undo(Song song) => Install(song, before);

    public bool TryCoalesce(IEdit next)
    {
        // A null key or a different key leaves the two edits separate.
        if (Key is null || next is not SetMarkersEdit markers || markers.Key != Key) return false;
        // The edit keeps its own before and takes the next edit's after. Undoing the merged edit
        // then goes back to the markers from before the first step of the drag. Taking the list
        // itself is enough, because Install copies every marker out of it.
        after = markers.after;
        return true;
    }

    private static void Install(Song song, List<SongMarker> markers)
    {
        // The song gets fresh copies on every install, so changes made later to the song's markers
        // never touch the lists this edit stores.
        song.Markers.Clear();
        song.Markers.AddRange(markers.Select(Copy));
    }

    /// <summary>
    /// Only these five fields carry over to the copy.
    /// </summary>
    private static SongMarker Copy(SongMarker m) =>
        new() { Id = m.Id, Name = m.Name, Tick = m.Tick, LengthTicks = m.LengthTicks, ColorArgb = m.ColorArgb };
}
