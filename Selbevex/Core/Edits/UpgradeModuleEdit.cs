namespace Selbevex.Core;

/// <summary>
/// Moves a device to a version of a store module (another version, or the module a copy of it is linked to): its
/// reference, and its components and wires as that version builds them (the settings carried over already in
/// <c>components</c>). Undone, the device is as it was.
/// </summary>
public sealed class UpgradeModuleEdit(Guid channelId, Guid deviceId, ModuleRef newRef, List<ModuleInstance> components, List<Wire> wires,
    int maxVoices, string? description = null) : IEdit
{
    private (ModuleRef? Ref, List<ModuleInstance> Components, List<Wire> Wires, int MaxVoices) before;

    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public ModuleRef NewRef { get; } = newRef;
    public string Description => description ?? "upgrade " + NewRef.Name + " to v" + NewRef.Version;

    public void Do(Song song)
    {
        var device = EditTargets.Device(song, ChannelId, DeviceId);
        before = (device.Ref, device.Components, device.Wires, device.MaxVoices);
        device.Ref = NewRef;
        device.Components = SongSerializer.CloneValue(components);
        device.Wires = SongSerializer.CloneValue(wires);
        device.MaxVoices = maxVoices;
    }

    public void Undo(Song song)
    {
        var device = EditTargets.Device(song, ChannelId, DeviceId);
        (device.Ref, device.Components, device.Wires, device.MaxVoices) = before;
    }
}
