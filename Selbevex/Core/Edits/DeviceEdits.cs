/*
 * Undoable edits for a channel's device chain and for the graphs inside it: components, wires,
 * parameters, ports, panel face, canvas places, scripts and content. Each edit finds its targets
 * by id through EditTargets on every Do and Undo, and Do records what it is about to change
 * (removed items with their places, copied wire lists, previous values) so that Undo can put it
 * back. Undo therefore expects Do to have run first on the same song. The chain edits copy the
 * channel's whole wire list before changing the chain and let ChainFlow.Rewire lay the flow again
 * afterwards; their Undo puts the copied list back as a whole. Single-value edits derive from
 * SetValueEdit and supply Read, Write and SameTarget, while the parameter edits implement
 * ICoalescingEdit themselves so that a drag collapses into one step.
 */
namespace Selbevex.Core;

/// <summary>A channel's chain flow: the device-to-device audio wires the default flow lays, kept in step with the chain.</summary>
internal static class ChainFlow
{
    /// <summary>Relays the default flow for the chain as it is now; every other wire stays, except those to devices no longer in it.</summary>
    public static void Rewire(Channel channel)
    {
        // Ids of the devices that are in the chain after the change that is being rewired.
        var inChain = channel.Chain.Select(d => d.Id).ToHashSet();
        // Drops two kinds of wire: audio-out to audio-in links whose target is a chain device,
        // which the next line lays again, and device-to-device wires with an end that is no longer
        // in the chain. Wires touching the channel's own modules fall outside the second test, so
        // they survive a device's removal.
        channel.Wires.RemoveAll(w =>
            (w.FromPortId == ChainMath.AudioOut && w.ToPortId == ChainMath.AudioIn && inChain.Contains(w.ToModuleId ?? Guid.Empty))
            || (IsDeviceWire(channel, w) && (!inChain.Contains(w.FromModuleId ?? Guid.Empty) || !inChain.Contains(w.ToModuleId ?? Guid.Empty))));
        // Appended only after the removal, so each call leaves one laid set of flow wires for the
        // chain's current order.
        channel.Wires.AddRange(ChainMath.DefaultFlowWires(channel.Chain));
    }

    // A wire between devices rather than between the channel's own modules.
    private static bool IsDeviceWire(Channel channel, Wire wire) =>
        !channel.Modules.Exists(m => m.Id == wire.FromModuleId || m.Id == wire.ToModuleId);
}

/// <summary>Puts a device into a channel's chain at an index (-1 at the end), rewiring the default flow.</summary>
public sealed class AddChainDeviceEdit(Guid channelId, ChainDevice device, int index = -1) : IEdit
{
    /// <summary>
    /// A copy of the list taken before the chain changes. The Wire objects themselves are shared
    /// with the channel, not copied.
    /// </summary>
    private List<Wire> wiresBefore = [];

    public Guid ChannelId { get; } = channelId;
    public ChainDevice Device { get; } = device;
    public int Index { get; } = index;
    public string Description => "add device";

    public void Do(Song song)
    {
        var channel = EditTargets.Channel(song, ChannelId);
        // Adding the same device twice would give the chain two entries with one id, and Undo
        // would remove only one of them.
        if (channel.Chain.Exists(d => d.Id == Device.Id)) throw new InvalidOperationException("the device is already in the chain");
        // Taken before the insert and before Rewire, so Undo can reverse every wire that Rewire
        // removed or added.
        wiresBefore = [.. channel.Wires];
        // An index that is negative or past the end appends the device. For example, Index 7 in a
        // three-device chain inserts at 3.
        channel.Chain.Insert(Index < 0 || Index > channel.Chain.Count ? channel.Chain.Count : Index, Device);
        ChainFlow.Rewire(channel);
    }

    public void Undo(Song song)
    {
        var channel = EditTargets.Channel(song, ChannelId);
        // Removes the very instance that Do inserted, matched by reference.
        channel.Chain.Remove(Device);
        // Clearing the list and then refilling it restores both the contents and the order of the
        // wires from before Do.
        channel.Wires.Clear();
        channel.Wires.AddRange(wiresBefore);
    }
}

/// <summary>Takes a device out of a channel's chain, with its wires, rewiring the default flow.</summary>
public sealed class RemoveChainDeviceEdit(Guid channelId, Guid deviceId) : IEdit
{
    private ChainDevice? removed;
    private int index;
    private List<Wire> wiresBefore = [];

    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public string Description => "remove device";

    public void Do(Song song)
    {
        var channel = EditTargets.Channel(song, ChannelId);
        // Throws when the id is not in the chain, before anything has been changed.
        removed = channel.Chain.Find(d => d.Id == DeviceId) ?? throw EditTargets.Missing("device", DeviceId);
        // The wires are copied before the device is taken out, because Rewire then drops the wires
        // that lead to it.
        wiresBefore = [.. channel.Wires];
        // The value returned here is kept for Undo, which hands it back to Restore.
        index = EditTargets.Take(channel.Chain, removed);
        ChainFlow.Rewire(channel);
    }

    public void Undo(Song song)
    {
        var channel = EditTargets.Channel(song, ChannelId);
        // The device goes back first and the wires after it, which leaves the channel exactly as
        // it was before Do.
        EditTargets.Restore(channel.Chain, removed!, index);
        channel.Wires.Clear();
        channel.Wires.AddRange(wiresBefore);
    }
}

/// <summary>Moves a device to another index of the chain, rewiring the default flow.</summary>
public sealed class ReorderChainDeviceEdit(Guid channelId, Guid deviceId, int index) : IEdit
{
    private int from;
    private List<Wire> wiresBefore = [];

    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public int Index { get; } = index;
    public string Description => "reorder chain";

    public void Do(Song song)
    {
        var channel = EditTargets.Channel(song, ChannelId);
        var device = channel.Chain.Find(d => d.Id == DeviceId) ?? throw EditTargets.Missing("device", DeviceId);
        wiresBefore = [.. channel.Wires];
        // The value is kept so that Undo can hand it to Restore and put the device back where it
        // was.
        from = EditTargets.Take(channel.Chain, device);
        // The clamp runs after the removal, so the chain is one shorter. With three devices and
        // Index 5, the device lands at 2, which is the end.
        channel.Chain.Insert(Math.Clamp(Index, 0, channel.Chain.Count), device);
        ChainFlow.Rewire(channel);
    }

    public void Undo(Song song)
    {
        var channel = EditTargets.Channel(song, ChannelId);
        // Looked up by id, and assumed to be present because Do moved it and did not remove it.
        var device = channel.Chain.Find(d => d.Id == DeviceId)!;
        // Removed before being restored, so the chain never holds the device twice.
        channel.Chain.Remove(device);
        EditTargets.Restore(channel.Chain, device, from);
        channel.Wires.Clear();
        channel.Wires.AddRange(wiresBefore);
    }
}

/// <summary>
/// Renames a chain device. The old and new names go to SetValueEdit.
/// </summary>
public sealed class RenameChainDeviceEdit(Guid channelId, Guid deviceId, string oldName, string newName) : SetValueEdit<string>(oldName, newName)
{
    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public override string Description => "rename device";
    /// <summary>
    /// Renames opt out of the base's coalescing.
    /// </summary>
    protected override bool Coalesces => false;
    protected override string Read(Song song) => EditTargets.Device(song, ChannelId, DeviceId).Name;
    protected override void Write(Song song, string value) => EditTargets.Device(song, ChannelId, DeviceId).Name = value;
    /// <summary>
    /// Matches on the device id alone; the channel id is not compared.
    /// </summary>
    protected override bool SameTarget(SetValueEdit<string> other) => other is RenameChainDeviceEdit o && o.DeviceId == DeviceId;
}

/// <summary>Sets a device's dry/wet mix, 0..1.</summary>
public sealed class SetChainDeviceMixEdit(Guid channelId, Guid deviceId, float oldMix, float newMix) : SetValueEdit<float>(oldMix, newMix)
{
    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    /// <summary>
    /// Named views of the base values, for callers that read a mix.
    /// </summary>
    public float OldMix => OldValue;
    public float NewMix => NewValue;
    public override string Description => "change device mix";
    protected override float Read(Song song) => EditTargets.Device(song, ChannelId, DeviceId).Mix;
    protected override void Write(Song song, float value) => EditTargets.Device(song, ChannelId, DeviceId).Mix = value;
    /// <summary>
    /// Matches on both the channel id and the device id, unlike the rename above.
    /// </summary>
    protected override bool SameTarget(SetValueEdit<float> other) =>
        other is SetChainDeviceMixEdit o && o.ChannelId == ChannelId && o.DeviceId == DeviceId;
}

/// <summary>Sets how many notes a device plays at once.</summary>
public sealed class SetChainDeviceMaxVoicesEdit(Guid channelId, Guid deviceId, int oldVoices, int newVoices) : SetValueEdit<int>(oldVoices, newVoices)
{
    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public override string Description => "change voices";
    protected override int Read(Song song) => EditTargets.Device(song, ChannelId, DeviceId).MaxVoices;
    protected override void Write(Song song, int value) => EditTargets.Device(song, ChannelId, DeviceId).MaxVoices = value;
    /// <summary>
    /// Changes to the voice count of the same device on the same channel are the same target.
    /// </summary>
    protected override bool SameTarget(SetValueEdit<int> other) =>
        other is SetChainDeviceMaxVoicesEdit o && o.ChannelId == ChannelId && o.DeviceId == DeviceId;
}

/// <summary>Sets the module definition a device counts as built from.</summary>
public sealed class SetChainDeviceSourceDefinitionEdit(Guid channelId, Guid deviceId, Guid? oldDefinitionId, Guid? newDefinitionId)
    : SetValueEdit<Guid?>(oldDefinitionId, newDefinitionId)
{
    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public override string Description => "link device to module";
    /// <summary>
    /// Linking a device to a module definition opts out of coalescing.
    /// </summary>
    protected override bool Coalesces => false;
    protected override Guid? Read(Song song) => EditTargets.Device(song, ChannelId, DeviceId).SourceDefinitionId;
    protected override void Write(Song song, Guid? value) => EditTargets.Device(song, ChannelId, DeviceId).SourceDefinitionId = value;
    /// <summary>
    /// Matches on the device id alone.
    /// </summary>
    protected override bool SameTarget(SetValueEdit<Guid?> other) => other is SetChainDeviceSourceDefinitionEdit o && o.DeviceId == DeviceId;
}

/// <summary>Sets which editor a device's patterns open in.</summary>
public sealed class SetDevicePatternEditorEdit(Guid channelId, Guid deviceId, PatternEditorKind oldEditor, PatternEditorKind newEditor)
    : SetValueEdit<PatternEditorKind>(oldEditor, newEditor)
{
    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public override string Description => "switch pattern editor";
    /// <summary>
    /// Switching the pattern editor opts out of coalescing.
    /// </summary>
    protected override bool Coalesces => false;
    protected override PatternEditorKind Read(Song song) => EditTargets.Device(song, ChannelId, DeviceId).PatternEditor;
    protected override void Write(Song song, PatternEditorKind value) => EditTargets.Device(song, ChannelId, DeviceId).PatternEditor = value;
    protected override bool SameTarget(SetValueEdit<PatternEditorKind> other) => other is SetDevicePatternEditorEdit o && o.DeviceId == DeviceId;
}

/// <summary>Sets whether a store-module device follows new versions or stays on its own.</summary>
public sealed class SetModulePinPolicyEdit(Guid channelId, Guid deviceId, ModulePinPolicy policy) : IEdit
{
    /// <summary>
    /// The device's whole reference as it was before Do, restored unchanged by Undo.
    /// </summary>
    private ModuleRef? before;

    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public ModulePinPolicy Policy { get; } = policy;
    /// <summary>
    /// Any policy other than Follow is described as pinning.
    /// </summary>
    public string Description => Policy == ModulePinPolicy.Follow ? "follow module updates" : "pin module version";

    public void Do(Song song)
    {
        var device = EditTargets.Device(song, ChannelId, DeviceId);
        // Only a device that carries a reference can have a pin policy. Otherwise this throws
        // before anything changes.
        before = device.Ref ?? throw new InvalidOperationException("the device is not a store module");
        // The with expression makes a new record that differs only in PinPolicy, so the record in
        // before stays untouched for Undo.
        device.Ref = before with { PinPolicy = Policy };
    }

    /// <summary>
    /// Puts back the earlier reference object, including its old pin policy.
    /// </summary>
    public void Undo(Song song) => EditTargets.Device(song, ChannelId, DeviceId).Ref = before;
}

/// <summary>Sets a preset's values on a device's components (sub-devices' too), from the definition's values where the preset names a slot.</summary>
public sealed class ApplyPresetEdit(Guid channelId, Guid deviceId, Preset preset, ModuleDefinition? sourceDefinition) : IEdit
{
    /// <summary>
    /// Each component paired with a copy of its parameters from before the preset was applied.
    /// </summary>
    private readonly List<(ModuleInstance Component, Dictionary<string, float> Params)> before = [];

    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public Preset Preset { get; } = preset;
    public ModuleDefinition? SourceDefinition { get; } = sourceDefinition;
    public string Description => "apply preset \"" + Preset.Name + "\"";

    public void Do(Song song)
    {
        var device = EditTargets.Device(song, ChannelId, DeviceId);
        // Emptied first, so that running Do again after an Undo does not stack a second set of
        // snapshots.
        before.Clear();
        // Walks the nested components as well, and takes its copies before ApplyValues changes any
        // of them.
        foreach (var component in DeviceGraph.AllComponents(device))
            before.Add((component, new Dictionary<string, float>(component.Params, StringComparer.Ordinal)));
        // Runs only after every component has been snapshotted.
        PresetMath.ApplyValues(device, Preset, true, SourceDefinition);
    }

    public void Undo(Song song)
    {
        // SetParams replaces the whole dictionary, so a parameter that the preset added and that
        // did not exist before is removed again.
        foreach (var (component, values) in before) DeviceGraph.SetParams(component, values);
    }
}

/// <summary>
/// Installs a device's components, wires, sub-devices and component chains as they were after an operation that
/// rearranged them, or (undone) as they were before. The lists are the captured ones, so later changes to the
/// device's own don't reach them.
/// </summary>
public sealed class ReplaceDeviceGraphEdit(Guid channelId, Guid deviceId,
    List<ModuleInstance> components, List<Wire> wires, List<ChainDevice> subDevices,
    List<ModuleInstance> beforeComponents, List<Wire> beforeWires, List<ChainDevice> beforeSubDevices,
    string description,
    Dictionary<Guid, List<ChainDevice>> membership, Dictionary<Guid, List<ChainDevice>> beforeMembership) : IEdit
{
    /// <summary>
    /// Both before and after states come from the caller, so Do does not read the device in order
    /// to fill them.
    /// </summary>
    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public string Description { get; } = description;

    /// <summary>Each chain component's devices, by component id, as they are now.</summary>
    public static Dictionary<Guid, List<ChainDevice>> ChainMembership(IEnumerable<ModuleInstance> components) =>
        components.ToDictionary(c => c.Id, c => new List<ChainDevice>(c.Chain));

    /// <summary>
    /// Installs the after state that was given to the constructor.
    /// </summary>
    public void Do(Song song) => Install(EditTargets.Device(song, ChannelId, DeviceId), components, wires, subDevices, membership);

    /// <summary>
    /// Installs the before state with the same routine, so both directions go through one path.
    /// </summary>
    public void Undo(Song song) =>
        Install(EditTargets.Device(song, ChannelId, DeviceId), beforeComponents, beforeWires, beforeSubDevices, beforeMembership);

    /// <summary>
    /// The component chains are set last, against the newly installed components.
    /// </summary>
    private static void Install(ChainDevice device, List<ModuleInstance> components, List<Wire> wires, List<ChainDevice> subDevices,
        Dictionary<Guid, List<ChainDevice>> chains)
    {
        // Replaced before the chain loop below, so that loop walks the components just installed.
        Replace(device.Components, components);
        Replace(device.Wires, wires);
        Replace(device.SubDevices, subDevices);
        // A component with no entry in chains keeps the chain list it already has.
        foreach (var component in device.Components)
            if (chains.TryGetValue(component.Id, out var chain)) Replace(component.Chain, chain);
    }

    /// <summary>
    /// Clears the list and fills it with the given items.
    /// </summary>
    private static void Replace<T>(List<T> list, List<T> items)
    {
        // The copy is taken before Clear. Without it, passing the same list as both arguments
        // would clear the items before they were added back. It also means the device never holds
        // the edit's captured list itself.
        var copy = new List<T>(items);
        list.Clear();
        list.AddRange(copy);
    }
}

/// <summary>Lays a graph's components out at new canvas places.</summary>
public sealed class CleanUpLayoutEdit : IEdit
{
    /// <summary>
    /// The old and new canvas positions of each component that actually moves, captured when the
    /// edit is built.
    /// </summary>
    private readonly List<(Guid Id, float OldX, float OldY, float NewX, float NewY)> moves = [];

    /// <summary>
    /// Old positions are read here and not in Do, so the edit records the canvas as it was when it
    /// was built.
    /// </summary>
    public CleanUpLayoutEdit(Guid channelId, IEnumerable<ModuleInstance> components, IReadOnlyDictionary<Guid, System.Numerics.Vector2> laid, Guid? deviceId = null)
    {
        ChannelId = channelId;
        DeviceId = deviceId;
        // Only components that have a layout entry and move by more than half a unit on either
        // axis are kept. A move from (10, 10) to (10.3, 10.4) is left out.
        foreach (var component in components)
            if (laid.TryGetValue(component.Id, out var to) && (Math.Abs(to.X - component.EditorX) > 0.5f || Math.Abs(to.Y - component.EditorY) > 0.5f))
                moves.Add((component.Id, component.EditorX, component.EditorY, to.X, to.Y));
    }

    public Guid ChannelId { get; }
    public Guid? DeviceId { get; }
    /// <summary>False when every component already sits where the layout puts it.</summary>
    public bool HasMoves => moves.Count > 0;
    public string Description => "clean up layout";

    public void Do(Song song)
    {
        // The graph is the named device's, or the channel's own when DeviceId is null.
        var components = EditTargets.Graph(song, ChannelId, DeviceId).Components;
        // A component that can no longer be found by id is skipped and does not throw.
        foreach (var (id, _, _, x, y) in moves)
            if (components.Find(c => c.Id == id) is { } component) (component.EditorX, component.EditorY) = (x, y);
    }

    public void Undo(Song song)
    {
        var components = EditTargets.Graph(song, ChannelId, DeviceId).Components;
        // Writes back the positions captured by the constructor.
        foreach (var (id, x, y, _, _) in moves)
            if (components.Find(c => c.Id == id) is { } component) (component.EditorX, component.EditorY) = (x, y);
    }
}

/// <summary>Moves a component on the graph canvas; a drag of the same component coalesces.</summary>
public sealed class MoveComponentEdit(Guid channelId, Guid moduleId, float oldX, float oldY, float newX, float newY, Guid? deviceId = null)
    : SetValueEdit<(float X, float Y)>((oldX, oldY), (newX, newY))
{
    public Guid ChannelId { get; } = channelId;
    public Guid ModuleId { get; } = moduleId;
    /// <summary>
    /// A null DeviceId addresses the channel's own graph.
    /// </summary>
    public Guid? DeviceId { get; } = deviceId;
    public override string Description => "move component";

    protected override (float X, float Y) Read(Song song)
    {
        var component = EditTargets.Component(song, ChannelId, ModuleId, DeviceId);
        return (component.EditorX, component.EditorY);
    }

    protected override void Write(Song song, (float X, float Y) value)
    {
        var component = EditTargets.Component(song, ChannelId, ModuleId, DeviceId);
        (component.EditorX, component.EditorY) = value;
    }

    /// <summary>
    /// Matches on the channel, the device and the module, so two drags of the same component
    /// coalesce.
    /// </summary>
    protected override bool SameTarget(SetValueEdit<(float X, float Y)> other) =>
        other is MoveComponentEdit o && o.ModuleId == ModuleId && o.DeviceId == DeviceId && o.ChannelId == ChannelId;
}

/// <summary>
/// Renames a component; a null name is allowed on both sides.
/// </summary>
public sealed class RenameComponentEdit(Guid channelId, Guid moduleId, string? oldName, string? newName, Guid? deviceId = null)
    : SetValueEdit<string?>(oldName, newName)
{
    public Guid ChannelId { get; } = channelId;
    public Guid ModuleId { get; } = moduleId;
    public Guid? DeviceId { get; } = deviceId;
    public override string Description => "rename component";
    /// <summary>
    /// Renames opt out of coalescing.
    /// </summary>
    protected override bool Coalesces => false;
    protected override string? Read(Song song) => EditTargets.Component(song, ChannelId, ModuleId, DeviceId).Name;
    protected override void Write(Song song, string? value) => EditTargets.Component(song, ChannelId, ModuleId, DeviceId).Name = value;
    /// <summary>
    /// Matches on the module id alone.
    /// </summary>
    protected override bool SameTarget(SetValueEdit<string?> other) => other is RenameComponentEdit o && o.ModuleId == ModuleId;
}

/// <summary>Adds a component to a graph (a device's, or the channel's own), with any wires that come with it.</summary>
public sealed class AddComponentEdit(Guid channelId, ModuleInstance module, IEnumerable<Wire>? wires = null, Guid? deviceId = null) : IEdit
{
    /// <summary>
    /// The wires are copied into a list once, at construction, so an enumerable the caller passed
    /// is read only one time.
    /// </summary>
    private readonly List<Wire> wires = [.. wires ?? []];

    public Guid ChannelId { get; } = channelId;
    public ModuleInstance Module { get; } = module;
    public Guid? DeviceId { get; } = deviceId;
    public string Description => "add component";

    public void Do(Song song)
    {
        var graph = EditTargets.Graph(song, ChannelId, DeviceId);
        // The component goes in before its wires, so the wires never point at a component the
        // graph lacks.
        EditTargets.AddNew(graph.Components, Module, c => c.Id, "component");
        graph.Wires.AddRange(wires);
    }

    public void Undo(Song song)
    {
        var graph = EditTargets.Graph(song, ChannelId, DeviceId);
        // Takes out every wire in the graph that the captured list contains, and only then the
        // component.
        graph.Wires.RemoveAll(wires.Contains);
        graph.Components.Remove(Module);
    }
}

/// <summary>Deletes a component from a graph with every wire to or from it.</summary>
public sealed class DeleteComponentEdit(Guid channelId, Guid moduleId, Guid? deviceId = null) : IEdit
{
    private ModuleInstance? removed;
    private int index;
    /// <summary>
    /// Each wire that was taken is kept with the value TakeAll gave for it, for RestoreAll.
    /// </summary>
    private List<(int Index, Wire Item)> wires = [];

    public Guid ChannelId { get; } = channelId;
    public Guid ModuleId { get; } = moduleId;
    public Guid? DeviceId { get; } = deviceId;
    public string Description => "delete component";

    public void Do(Song song)
    {
        var graph = EditTargets.Graph(song, ChannelId, DeviceId);
        // Throws when the component is missing, before anything is removed.
        removed = graph.Components.Find(c => c.Id == ModuleId) ?? throw EditTargets.Missing("component", ModuleId);
        // The wires at either end of the component are taken first, then the component itself.
        wires = EditTargets.TakeAll(graph.Wires, w => w.FromModuleId == ModuleId || w.ToModuleId == ModuleId);
        index = EditTargets.Take(graph.Components, removed);
    }

    public void Undo(Song song)
    {
        var graph = EditTargets.Graph(song, ChannelId, DeviceId);
        // Undo runs in the reverse order of Do: the component comes back before its wires.
        EditTargets.Restore(graph.Components, removed!, index);
        EditTargets.RestoreAll(graph.Wires, wires);
    }
}

/// <summary>Adds a wire to a graph: a device's when one is named, else the channel's.</summary>
public sealed class AddWireEdit(Guid channelId, Wire wire, Guid? deviceId = null) : IEdit
{
    public Guid ChannelId { get; } = channelId;
    public Wire Wire { get; } = wire;
    public Guid? DeviceId { get; } = deviceId;
    public string Description => "connect";

    /// <summary>
    /// The wire goes to the named device's graph, or to the channel's own when DeviceId is null.
    /// </summary>
    public void Do(Song song) => EditTargets.AddNew(EditTargets.Graph(song, ChannelId, DeviceId).Wires, Wire, w => w.Id, "wire");

    public void Undo(Song song) => EditTargets.Graph(song, ChannelId, DeviceId).Wires.Remove(Wire);
}

/// <summary>
/// Removes a wire by id from a graph, keeping it and its place for Undo.
/// </summary>
public sealed class DeleteWireEdit(Guid channelId, Guid wireId, Guid? deviceId = null) : IEdit
{
    private Wire? removed;
    private int index;

    public Guid ChannelId { get; } = channelId;
    public Guid WireId { get; } = wireId;
    public Guid? DeviceId { get; } = deviceId;
    public string Description => "disconnect";

    public void Do(Song song)
    {
        var wires = EditTargets.Graph(song, ChannelId, DeviceId).Wires;
        // Throws when the id is not among the graph's wires.
        removed = wires.Find(w => w.Id == WireId) ?? throw EditTargets.Missing("wire", WireId);
        index = EditTargets.Take(wires, removed);
    }

    public void Undo(Song song) => EditTargets.Restore(EditTargets.Graph(song, ChannelId, DeviceId).Wires, removed!, index);
}

/// <summary>Sets the range a wire scales its source into; nulls pass the source as it is. A drag of the same wire coalesces.</summary>
public sealed class SetWireScaleEdit(Guid channelId, Guid wireId, float? oldMin, float? oldMax, float? newMin, float? newMax, Guid? deviceId = null)
    : SetValueEdit<(float? Min, float? Max)>((oldMin, oldMax), (newMin, newMax))
{
    public Guid ChannelId { get; } = channelId;
    public Guid WireId { get; } = wireId;
    public Guid? DeviceId { get; } = deviceId;
    /// <summary>
    /// Only when both new ends are null is the edit described as a reset.
    /// </summary>
    public override string Description => NewValue.Min is null && NewValue.Max is null ? "reset wire scale" : "scale wire";

    /// <summary>
    /// Shared by Read and Write, and throws when the wire is gone.
    /// </summary>
    private Wire Target(Song song) =>
        EditTargets.Graph(song, ChannelId, DeviceId).Wires.Find(w => w.Id == WireId) ?? throw EditTargets.Missing("wire", WireId);

    protected override (float? Min, float? Max) Read(Song song)
    {
        var wire = Target(song);
        return (wire.ScaleMin, wire.ScaleMax);
    }

    protected override void Write(Song song, (float? Min, float? Max) value)
    {
        var wire = Target(song);
        (wire.ScaleMin, wire.ScaleMax) = value;
    }

    /// <summary>
    /// Matches on the wire and the device; the channel id is not compared.
    /// </summary>
    protected override bool SameTarget(SetValueEdit<(float? Min, float? Max)> other) =>
        other is SetWireScaleEdit o && o.WireId == WireId && o.DeviceId == DeviceId;
}

/// <summary>
/// Sets one parameter of a component: in the named device, or (with none named) every component of that id on the
/// channel. <see cref="Companions"/> are set in the same step. A drag of the same parameter coalesces.
/// </summary>
public sealed class SetModuleParamEdit(Guid channelId, Guid moduleId, string paramId, float? fromValue, float toValue, Guid? deviceId = null)
    : ICoalescingEdit
{
    /// <summary>
    /// Each target component with its value from before Do, or null where the parameter had no
    /// entry.
    /// </summary>
    private readonly List<(ModuleInstance Component, float? Value)> before = [];

    public Guid ChannelId { get; } = channelId;
    public Guid ModuleId { get; } = moduleId;
    public string ParamId { get; } = paramId;
    /// <summary>The value before, as the caller saw it; null when the parameter was unset.</summary>
    public float? FromValue { get; } = fromValue;
    /// <summary>
    /// Settable so that coalescing can move it to the value of the latest drag step.
    /// </summary>
    public float ToValue { get; private set; } = toValue;
    public Guid? DeviceId { get; } = deviceId;
    /// <summary>Other parameters set together with this one, as one step.</summary>
    public IReadOnlyList<SetModuleParamEdit> Companions { get; init; } = [];
    public string Description => "change " + ParamId;

    public void Do(Song song)
    {
        // With a device named, the target is that one component. Without one, it is every
        // component with this id on the channel.
        var targets = DeviceId is { } device
            ? [EditTargets.Component(song, ChannelId, ModuleId, device)]
            : EditTargets.ComponentsEverywhere(EditTargets.Channel(song, ChannelId), ModuleId);
        // Throws before Companions run, so a missing target changes nothing.
        if (targets.Count == 0) throw EditTargets.Missing("component", ModuleId);
        // Companions are applied before this edit's own value.
        Companions.DoAll(song);
        // Emptied so that running Do again after an Undo does not add a second set of entries.
        before.Clear();
        foreach (var component in targets)
        {
            // Records, per target, whether the parameter had an entry at all, so that Undo can
            // tell a missing key from a stored value.
            before.Add((component, component.Params.TryGetValue(ParamId, out var was) ? was : null));
            component.Params[ParamId] = ToValue;
        }
    }

    public void Undo(Song song)
    {
        foreach (var (component, was) in before)
        {
            // A parameter that was unset before Do is removed again instead of being set to some
            // default.
            if (was is { } value) component.Params[ParamId] = value;
            else component.Params.Remove(ParamId);
        }
        // Companions are undone last and in reverse order, which mirrors Do.
        for (var i = Companions.Count - 1; i >= 0; i--) Companions[i].Undo(song);
    }

    public bool TryCoalesce(IEdit next)
    {
        // Only an edit of the same parameter with the same number of companions can merge into
        // this one.
        if (next is not SetModuleParamEdit other || !SameTarget(other) || other.Companions.Count != Companions.Count) return false;
        // Companions are compared pairwise in order, so the same set of companions given in
        // another order does not merge.
        for (var i = 0; i < Companions.Count; i++)
            if (!Companions[i].SameTarget(other.Companions[i])) return false;
        // Only the target values move. The before snapshot from the first Do stays, so if a drag
        // goes 0.2 to 0.5 and then to 0.8, the merged edit ends at 0.8 and still undoes to 0.2.
        ToValue = other.ToValue;
        for (var i = 0; i < Companions.Count; i++) Companions[i].ToValue = other.Companions[i].ToValue;
        return true;
    }

    /// <summary>
    /// A parameter is the same target when the channel, module, parameter and device all match.
    /// </summary>
    private bool SameTarget(SetModuleParamEdit other) =>
        other.ChannelId == ChannelId && other.ModuleId == ModuleId && other.ParamId == ParamId && other.DeviceId == DeviceId;
}

/// <summary>Whether a parameter edit is a step of a drag or the drag's last.</summary>
public enum ParamEditKind
{
    /// <summary>
    /// A drag step that leaves the drag open for more steps.
    /// </summary>
    Change = 0,
    /// <summary>The drag ends here: the next edit starts a step of its own.</summary>
    EndDrag = 1,
}

/// <summary>A parameter edit of a drag, which coalesces with the drag's earlier ones until its <see cref="ParamEditKind.EndDrag"/>.</summary>
public sealed class ParamEditEdit(Guid channelId, Guid moduleId, string paramId, float? fromValue, float toValue,
    ParamEditKind kind = ParamEditKind.Change, Guid? deviceId = null) : ICoalescingEdit
{
    /// <summary>
    /// The wrapped edit does the work, and its TryCoalesce is the one that decides whether values
    /// can merge.
    /// </summary>
    private readonly SetModuleParamEdit change = new(channelId, moduleId, paramId, fromValue, toValue, deviceId);
    /// <summary>
    /// Starts out closed when this edit is itself the end of a drag.
    /// </summary>
    private bool ended = kind == ParamEditKind.EndDrag;

    public string Description => change.Description;

    public void Do(Song song) => change.Do(song);
    public void Undo(Song song) => change.Undo(song);

    public bool TryCoalesce(IEdit next)
    {
        // A closed drag takes in nothing more, and an open one merges only where the wrapped edits
        // do.
        if (ended || next is not ParamEditEdit other || !change.TryCoalesce(other.change)) return false;
        // Takes over the merged step's state. Change, Change, EndDrag becomes one edit, and the
        // next Change starts a new one.
        ended = other.ended;
        return true;
    }
}

/// <summary>Moves a device's input or output bank on the graph canvas; a drag of the same bank coalesces.</summary>
public sealed class MoveBankEdit(Guid channelId, Guid deviceId, bool isInput, float oldX, float oldY, float newX, float newY)
    : SetValueEdit<(float? X, float? Y)>((oldX, oldY), (newX, newY))
{
    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public bool IsInput { get; } = isInput;
    public override string Description => IsInput ? "move input bank" : "move output bank";

    protected override (float? X, float? Y) Read(Song song)
    {
        var device = EditTargets.Device(song, ChannelId, DeviceId);
        // Chooses the input bank's pair or the output bank's pair.
        return IsInput ? (device.BankInX, device.BankInY) : (device.BankOutX, device.BankOutY);
    }

    protected override void Write(Song song, (float? X, float? Y) value)
    {
        var device = EditTargets.Device(song, ChannelId, DeviceId);
        // Writes only the pair of the bank that this edit is for.
        if (IsInput) (device.BankInX, device.BankInY) = value;
        else (device.BankOutX, device.BankOutY) = value;
    }

    /// <summary>
    /// Input and output banks of one device are separate targets, so dragging one never merges with
    /// the other.
    /// </summary>
    protected override bool SameTarget(SetValueEdit<(float? X, float? Y)> other) =>
        other is MoveBankEdit o && o.DeviceId == DeviceId && o.IsInput == IsInput;
}

/// <summary>Sets all of a component's parameters at once, from one set of values to another (a step grid, a drawn curve).</summary>
public sealed class SetComponentParamsEdit(Guid channelId, Guid moduleId, IReadOnlyDictionary<string, float> before,
    IReadOnlyDictionary<string, float> after, string description, Guid? deviceId = null) : IEdit
{
    /// <summary>
    /// Copies of the caller's dictionaries, so later changes to them do not reach this edit.
    /// </summary>
    private readonly Dictionary<string, float> before = new(before, StringComparer.Ordinal);
    private readonly Dictionary<string, float> after = new(after, StringComparer.Ordinal);

    public Guid ChannelId { get; } = channelId;
    public Guid ModuleId { get; } = moduleId;
    public Guid? DeviceId { get; } = deviceId;
    public string Description { get; } = description;

    /// <summary>
    /// SetParams clears the component's parameters first, so a key that is not in after is removed.
    /// </summary>
    public void Do(Song song) => DeviceGraph.SetParams(EditTargets.Component(song, ChannelId, ModuleId, DeviceId), after);
    public void Undo(Song song) => DeviceGraph.SetParams(EditTargets.Component(song, ChannelId, ModuleId, DeviceId), before);
}

/// <summary>Shows one of a component's ports on its device's panel face, or takes it off; the face counts as chosen from then on.</summary>
public sealed class SetComponentInPanelEdit(Guid channelId, Guid moduleId, string portId, bool inPanel, Guid? deviceId = null) : IEdit
{
    /// <summary>
    /// Whether the port was on the panel before Do, which Undo restores.
    /// </summary>
    private bool wasIn;
    private bool faceEditedBefore;

    public Guid ChannelId { get; } = channelId;
    public Guid ModuleId { get; } = moduleId;
    public string PortId { get; } = portId;
    public bool InPanel { get; } = inPanel;
    public Guid? DeviceId { get; } = deviceId;
    public string Description => InPanel ? "show on the panel" : "take off the panel";

    public void Do(Song song)
    {
        var component = EditTargets.Component(song, ChannelId, ModuleId, DeviceId);
        wasIn = component.InPanelPorts.Contains(PortId);
        // Adds the port only when it is not already there, so the list never holds it twice.
        if (InPanel && !wasIn) component.InPanelPorts.Add(PortId);
        if (!InPanel) component.InPanelPorts.Remove(PortId);
        // The panel face flag is set only when a device is named. For a channel's own component
        // only the port list changes.
        if (DeviceId is { } id)
        {
            var device = EditTargets.Device(song, ChannelId, id);
            faceEditedBefore = device.PanelFaceEdited;
            // Set even when the port list did not change.
            device.PanelFaceEdited = true;
        }
    }

    public void Undo(Song song)
    {
        var component = EditTargets.Component(song, ChannelId, ModuleId, DeviceId);
        // The port is added back only if it was there before and is now missing.
        if (wasIn && !component.InPanelPorts.Contains(PortId)) component.InPanelPorts.Add(PortId);
        // A port that was not there before Do is removed, whichever way Do went.
        if (!wasIn) component.InPanelPorts.Remove(PortId);
        if (DeviceId is { } id) EditTargets.Device(song, ChannelId, id).PanelFaceEdited = faceEditedBefore;
    }
}

/// <summary>Points a component at the content it plays: an item of a content pack, or a file its module carries (the module's id as the pack); nulls clear it.</summary>
public sealed class SetComponentContentEdit(Guid channelId, Guid deviceId, Guid moduleId, Guid? packId, Guid? itemId)
    : SetValueEdit<(Guid? Pack, Guid? Item)>((null, null), (packId, itemId))
{
    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public Guid ModuleId { get; } = moduleId;
    /// <summary>
    /// Described by the item alone; a cleared item counts as clearing the file.
    /// </summary>
    public override string Description => NewValue.Item is null ? "clear file" : "choose file";
    /// <summary>
    /// Choosing content opts out of coalescing.
    /// </summary>
    protected override bool Coalesces => false;

    protected override (Guid? Pack, Guid? Item) Read(Song song)
    {
        var component = EditTargets.Component(song, ChannelId, ModuleId, DeviceId);
        // The pack and the item are read and written as one pair.
        return (component.ContentPackId, component.ContentItemId);
    }

    protected override void Write(Song song, (Guid? Pack, Guid? Item) value)
    {
        var component = EditTargets.Component(song, ChannelId, ModuleId, DeviceId);
        (component.ContentPackId, component.ContentItemId) = value;
    }

    /// <summary>
    /// Matches on the module id alone.
    /// </summary>
    protected override bool SameTarget(SetValueEdit<(Guid? Pack, Guid? Item)> other) => other is SetComponentContentEdit o && o.ModuleId == ModuleId;
}

/// <summary>Sets a script component's source and the file it works on.</summary>
public sealed class SetLuaSourceEdit(Guid channelId, Guid deviceId, Guid moduleId, string? oldSource, string? newSource,
    LuaComponentFile? oldFile, LuaComponentFile? newFile, string description)
    : SetValueEdit<(string? Source, LuaComponentFile? File)>((oldSource, oldFile), (newSource, newFile))
{
    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public Guid ModuleId { get; } = moduleId;
    /// <summary>
    /// The description comes from the caller.
    /// </summary>
    public override string Description { get; } = description;
    /// <summary>
    /// Source edits opt out of coalescing.
    /// </summary>
    protected override bool Coalesces => false;

    protected override (string? Source, LuaComponentFile? File) Read(Song song)
    {
        var component = EditTargets.Component(song, ChannelId, ModuleId, DeviceId);
        // The source and the file are read and written as one pair.
        return (component.LuaSource, component.LuaFile);
    }

    protected override void Write(Song song, (string? Source, LuaComponentFile? File) value)
    {
        var component = EditTargets.Component(song, ChannelId, ModuleId, DeviceId);
        (component.LuaSource, component.LuaFile) = value;
    }

    /// <summary>
    /// Matches on the module id alone.
    /// </summary>
    protected override bool SameTarget(SetValueEdit<(string? Source, LuaComponentFile? File)> other) => other is SetLuaSourceEdit o && o.ModuleId == ModuleId;
}

/// <summary>Sets how many port units (blocks of inputs or outputs) a growable component has; wires on units that go are removed.</summary>
public sealed class ChangePortUnitsEdit(Guid channelId, Guid deviceId, Guid moduleId, int units) : IEdit
{
    /// <summary>
    /// Null when the count parameter had no entry before Do.
    /// </summary>
    private float? countBefore;
    /// <summary>
    /// The name of the count parameter, learned in Do and used by Undo.
    /// </summary>
    private string countParam = "";
    private List<(int Index, Wire Item)> wires = [];

    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public Guid ModuleId { get; } = moduleId;
    public int Units { get; } = units;
    public string Description => "change ports";

    public void Do(Song song)
    {
        var graph = EditTargets.Graph(song, ChannelId, DeviceId);
        var component = EditTargets.Component(song, ChannelId, ModuleId, DeviceId);
        // With no descriptor found, both growths are null and the next line throws.
        var descriptor = Audio.ModuleRegistry.Find(component.ModuleTypeId);
        // Picks the first growth, input before output, whose current count differs from Units and
        // whose range, from Declared to Max, holds Units. With input growth at count 4 and Units
        // 4, an output growth that fits is chosen instead.
        var growth = new[] { descriptor?.InputGrowth, descriptor?.OutputGrowth }
            .FirstOrDefault(g => g is not null && g.CountOf(component) != Units && Units >= g.Declared && Units <= g.Max)
            ?? throw new InvalidOperationException("the component can't have that many port units");
        // Saved with the old value so that Undo can put the count back.
        countParam = growth.CountParam;
        countBefore = component.Params.TryGetValue(countParam, out var was) ? was : null;
        // The unit numbers above the new count. Going from 6 units to 4 gives the range 5 to 6,
        // whose ports PortOf names. Growing gives an empty set, because Max clamps the count to 0.
        var gone = Enumerable.Range(Units + 1, Math.Max(0, growth.CountOf(component) - Units)).Select(growth.PortOf).ToHashSet();
        // On the input side it takes the wires that arrive at the lost ports; on the output side,
        // the wires that leave from them.
        wires = growth.Direction == Audio.PortDirection.Input
            ? EditTargets.TakeAll(graph.Wires, w => w.ToModuleId == ModuleId && gone.Contains(w.ToPortId))
            : EditTargets.TakeAll(graph.Wires, w => w.FromModuleId == ModuleId && gone.Contains(w.FromPortId));
        // The count is written only after the wires on the lost units have been taken.
        component.Params[countParam] = Units;
    }

    public void Undo(Song song)
    {
        var component = EditTargets.Component(song, ChannelId, ModuleId, DeviceId);
        // The count entry is removed again if it did not exist before Do.
        if (countBefore is { } count) component.Params[countParam] = count;
        else component.Params.Remove(countParam);
        // Restores the wires that were taken off the lost units.
        EditTargets.RestoreAll(EditTargets.Graph(song, ChannelId, DeviceId).Wires, wires);
    }
}

/// <summary>
/// Adds a custom port to a device's bank; Undo removes the same instance.
/// </summary>
public sealed class AddCustomPortEdit(Guid channelId, Guid deviceId, CustomPort port) : IEdit
{
    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public CustomPort Port { get; } = port;
    /// <summary>
    /// Whether the port is an input decides the description.
    /// </summary>
    public string Description => Port.IsInput ? "add input port" : "add output port";

    public void Do(Song song) => EditTargets.Device(song, ChannelId, DeviceId).CustomPorts.Add(Port);
    public void Undo(Song song) => EditTargets.Device(song, ChannelId, DeviceId).CustomPorts.Remove(Port);
}

/// <summary>Deletes a custom bank port with every wire on it.</summary>
public sealed class RemoveCustomPortEdit(Guid channelId, Guid deviceId, Guid portId) : IEdit
{
    private CustomPort? removed;
    private int index;
    private List<(int Index, Wire Item)> wires = [];

    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public Guid PortId { get; } = portId;
    public string Description => "delete port";

    public void Do(Song song)
    {
        var device = EditTargets.Device(song, ChannelId, DeviceId);
        removed = device.CustomPorts.Find(p => p.Id == PortId) ?? throw EditTargets.Missing("port", PortId);
        // Wires name a custom port by this derived id, not by the port's own id.
        var portKey = ChainMath.CustomPortId(PortId);
        // Only the device's own wires are searched, from either end.
        wires = EditTargets.TakeAll(device.Wires, w => w.FromPortId == portKey || w.ToPortId == portKey);
        // The port is taken out after its wires, and Undo restores it before them.
        index = EditTargets.Take(device.CustomPorts, removed);
    }

    public void Undo(Song song)
    {
        var device = EditTargets.Device(song, ChannelId, DeviceId);
        EditTargets.Restore(device.CustomPorts, removed!, index);
        EditTargets.RestoreAll(device.Wires, wires);
    }
}

/// <summary>
/// Renames a custom bank port.
/// </summary>
public sealed class RenameCustomPortEdit(Guid channelId, Guid deviceId, Guid portId, string oldName, string newName) : SetValueEdit<string>(oldName, newName)
{
    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public Guid PortId { get; } = portId;
    public override string Description => "rename port";
    /// <summary>
    /// Renames opt out of coalescing.
    /// </summary>
    protected override bool Coalesces => false;

    /// <summary>
    /// Throws when the port is gone.
    /// </summary>
    private CustomPort Target(Song song) =>
        EditTargets.Device(song, ChannelId, DeviceId).CustomPorts.Find(p => p.Id == PortId) ?? throw EditTargets.Missing("port", PortId);

    protected override string Read(Song song) => Target(song).Name;
    protected override void Write(Song song, string value) => Target(song).Name = value;
    /// <summary>
    /// Matches on the port id alone.
    /// </summary>
    protected override bool SameTarget(SetValueEdit<string> other) => other is RenameCustomPortEdit o && o.PortId == PortId;
}

/// <summary>What edits need of a device's graph as a whole.</summary>
internal static class DeviceGraph
{
    /// <summary>Every component in the device: its own, its sub-devices', and those of the devices its chain components run.</summary>
    public static List<ModuleInstance> AllComponents(ChainDevice device)
    {
        var all = new List<ModuleInstance>();
        // A depth-first walk: each component is added before the devices in its own chain, and
        // sub-devices come after all of a device's components.
        void Walk(ChainDevice at)
        {
            foreach (var component in at.Components)
            {
                all.Add(component);
                // Devices run by a chain component are walked, so their components are listed too.
                foreach (var inner in component.Chain) Walk(inner);
            }
            // Sub-devices are visited after all of this device's components and their chains.
            foreach (var sub in at.SubDevices) Walk(sub);
        }
        Walk(device);
        return all;
    }

    public static void SetParams(ModuleInstance component, IReadOnlyDictionary<string, float> values)
    {
        // Clears the component's parameters first, so the result holds exactly the given keys and
        // nothing left over.
        component.Params.Clear();
        foreach (var (key, value) in values) component.Params[key] = value;
    }
}
