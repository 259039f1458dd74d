using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// Makes a device that names a module real: its components and wires are set from the module's definition.
/// A component the device already holds under the same id keeps its parameter values, so a song's settings
/// of a store module survive opening it again.
/// </summary>
public static class ModuleMaterializer
{
    public static void Materialize(ChainDevice device, ModuleDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(definition);
        var copy = SongSerializer.CloneValue(definition);
        foreach (var component in copy.Components)
        {
            var held = device.Components.Find(c => c.Id == component.Id && c.ModuleTypeId == component.ModuleTypeId);
            if (held == null) continue;
            foreach (var (param, value) in held.Params) component.Params[param] = value;
        }
        device.Components = copy.Components;
        device.Wires = copy.Wires;
        device.SourceDefinitionId ??= definition.Id;
        if (string.IsNullOrEmpty(device.Category)) device.Category = definition.Category;
        if (string.IsNullOrEmpty(device.Name)) device.Name = definition.Name;
    }
}
