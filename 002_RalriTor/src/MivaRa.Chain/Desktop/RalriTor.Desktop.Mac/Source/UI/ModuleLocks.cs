using Selbevex.Core;
using RalriTor.Data;
using GustUI.Resources;

namespace RalriTor;

/// <summary>The single gate every surface goes through before acting on a module.</summary>
internal static class ModuleLocks
{
    /// <summary>Opening a graph (the module's own editor).</summary>
    internal static bool MayOpenGraph(Guid channelId, Guid deviceId) =>
        May(channelId, deviceId, d => d.CanOpenGraph, "graph-closed");

    /// <summary>Editing a module panel.</summary>
    internal static bool MayEditPanel(Guid channelId, Guid deviceId) =>
        May(channelId, deviceId, d => d.CanEditPanel, "panel-locked");

    /// <summary>Using a loaded module. A refusal opens the about window with the
    /// gate's reason.</summary>
    internal static bool MayUse(ChainDevice device)
    {
        // A null device or one without Ref passes without asking the gate.
        if (device?.Ref is null) return true;
        var decision = ModuleGate.For(device);
        if (decision.CanUse) return true;
        Refuse(device, decision.Reason);
        return false;
    }

    /// <summary>Installed-catalogue gate.</summary>
    internal static bool MayInstantiate(InstalledModuleEntry? entry)
    {
        // A null entry passes; there is nothing to gate.
        if (entry is null) return true;
        var decision = ModuleGate.For(entry);
        if (decision.CanUse) return true;
        ModuleAboutModal.ShowFor(
            StaticResources.RootWindow!, entry, refusalReasonKey: decision.Reason);
        return false;
    }

    /// <summary>Embedding needs both use and embed rights. A module that may be
    /// used but not embedded shows the about window with the embed reason.</summary>
    internal static bool MayEmbed(InstalledModuleEntry? entry)
    {
        if (entry is null) return true;
        var decision = ModuleGate.For(entry);
        if (decision.CanEmbed && decision.CanUse) return true;
        ModuleAboutModal.ShowFor(
            StaticResources.RootWindow!,
            entry,
            refusalReasonKey: decision.CanUse ? "embed-not-allowed" : decision.Reason);
        return false;
    }


    /// <summary>Opens the about window for the device with the given reason.</summary>
    internal static void Refuse(ChainDevice device, string reasonKey) =>
        ModuleAboutModal.ShowFor(StaticResources.RootWindow!, device, refusalReasonKey: reasonKey);

    /// <summary>Walks the channel's chain for a device by id.</summary>
    internal static ChainDevice? Device(Guid channelId, Guid deviceId)
    {
        var channel = SongRepository.Song?.Channels.Find(c => c.Id == channelId);
        if (channel is null) return null;

        foreach (var chainDevice in channel.Chain)
        {
            var hit = Find(chainDevice, deviceId);
            if (hit is not null) return hit;
        }
        return null;
    }

    private static bool May(Guid channelId, Guid deviceId,
        Func<ModuleAccessDecision, bool> allowed, string closedKey)
    {
        var device = Device(channelId, deviceId);
        // A missing device, including no song or unknown channel, is allowed rather than refused.
        if (device?.Ref is null) return true;   // not a module instance

        var decision = ModuleGate.For(device);
        if (allowed(decision)) return true;

        // When use is allowed but only this right is denied, the surface's own key is shown;
        // otherwise the gate's use reason wins, since that is the real cause.
        Refuse(device, decision.CanUse ? closedKey : decision.Reason);
        return false;
    }

    /// <summary>
    /// Depth-first: the device itself, then every component chain, then sub-devices; the first
    /// match wins if ids repeat.
    /// </summary>
    private static ChainDevice? Find(ChainDevice device, Guid id)
    {
        if (device.Id == id) return device;
        foreach (var component in device.Components)
            foreach (var step in component.Chain)
            {
                var fromGroup = Find(step, id);
                if (fromGroup is not null) return fromGroup;
            }
        foreach (var sub in device.SubDevices)
        {
            var fromSub = Find(sub, id);
            if (fromSub is not null) return fromSub;
        }
        return null;
    }
}
