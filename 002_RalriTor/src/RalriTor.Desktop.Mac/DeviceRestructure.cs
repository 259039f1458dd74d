using Selbevex.Core;
using System;
using System.Collections.Generic;

namespace RalriTor;

/// <summary>
/// Builds a device-restructure edit: a single undoable step that swaps a device's whole
/// component graph between its before and after arrangements, each captured up-front so
/// both round-trip through the generic rebuild.
/// </summary>
public static class DeviceRestructure
{
    /// <summary>
    /// Applies one device-restructure edit and pushes it so Cmd+Z undoes/redoes it.
    /// </summary>
    public static bool Apply(
        Channel? channel,
        ChainDevice? device,
        EditHistory? history,
        string description,
        Func<ChainDevice, bool> operation,
        IEdit? followUp = null)
    {
        // A fixed follow-up becomes a factory that ignores the device; a null follow-up stays
        // null, so nothing extra is pushed.
        return Apply(channel, device, history, description, operation,
            followUp == null ? null : (ChainDevice _) => followUp);
    }

    /// <summary>
    /// Applies one device-restructure edit and pushes it so Cmd+Z undoes/redoes it.
    /// A factory reads the result of the graph operation and supplies an inner edit
    /// that is pushed together with the graph edit.
    /// </summary>
    /// <param name="afterOperation">
    /// Called after the graph operation runs. On success the returned edit is pushed
    /// together with the graph edit; on failure it is pushed on its own.
    /// </param>
    public static bool Apply(
        Channel? channel,
        ChainDevice? device,
        EditHistory? history,
        string description,
        Func<ChainDevice, bool> operation,
        Func<ChainDevice, IEdit?>? afterOperation)
    {
        // Missing inputs return false before anything is captured or pushed to history.
        if (channel == null || device == null || history == null || operation == null)
            return false;
        // Snapshot both arrangements before the operation runs; the edit round-trips
        // between them by installing the captured lists.
        var beforeComponents = new List<ModuleInstance>(device.Components);
        var beforeWires = new List<Wire>(device.Wires);
        var beforeSubDevices = new List<ChainDevice>(device.SubDevices);
        // Chain membership is read here because the operation below changes the device's
        // components.
        var beforeStructure = ReplaceDeviceGraphEdit.ChainMembership(device.Components);
        if (!operation(device))
        {
            // On failure no graph edit is recorded, but the factory still runs and any edit it
            // returns is pushed alone.
            var failedTransactionEdit = afterOperation?.Invoke(device);
            if (failedTransactionEdit != null)
                history.Do(failedTransactionEdit);
            return false;
        }

        // The factory runs only after the operation, so it sees the new graph.
        IEdit? innerEdit = afterOperation?.Invoke(device);

        // The after-state lists are fresh copies, so later changes to the device do not alter the
        // recorded edit.
        var outerEdit = new ReplaceDeviceGraphEdit(channel.Id, device.Id,
            new List<ModuleInstance>(device.Components), new List<Wire>(device.Wires), new List<ChainDevice>(device.SubDevices),
            beforeComponents, beforeWires, beforeSubDevices, description,
            ReplaceDeviceGraphEdit.ChainMembership(device.Components), beforeStructure);
        var edit = innerEdit == null
            ? (IEdit)outerEdit
            : new CompositeEdit(description, [outerEdit, innerEdit]);
        history.Do(edit);
        return true;
    }
}
