using Selbevex.Core;

namespace Selbevex.Audio;

public enum PortDirection
{
    Input = 0,
    Output = 1,
    /// <summary>An input that a control sets rather than a signal drives.</summary>
    InControl = 2,
}

public enum PortKind
{
    Continuous = 0,
    Switch = 1,
    Choice = 2,
    Enum = 3,
    Modulation = 4,
    Content = 5,
}

public enum PortRate
{
    Control = 0,
    Scalar = 1,
}

/// <summary>One port of a module type: its range and how it is set.</summary>
public sealed class PortDescriptor
{
    public required string Id { get; init; }
    public string Name { get; init; } = "";
    public float Min { get; init; }
    public float Max { get; init; } = 1;
    public float Default { get; init; }
    public PortKind Kind { get; init; }
    public PortDirection Direction { get; init; } = PortDirection.InControl;
    public PortRate Rate { get; init; }
    public string[]? Choices { get; init; }
}

/// <summary>A module type's ports.</summary>
public sealed class ModuleDescriptor
{
    public required string Id { get; init; }
    public string Name { get; init; } = "";
    public IReadOnlyList<PortDescriptor> Ports { get; init; } = [];

    public PortDescriptor? FindPort(string id) => Ports.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal));
}

/// <summary>The module types this build knows, and devices made from definitions.</summary>
public static class ModuleRegistry
{
    private static readonly Dictionary<string, ModuleDescriptor> Types = new(StringComparer.Ordinal);
    private static readonly object Gate = new();

    /// <summary>Makes a module type known; a second registration of the same id replaces the first.</summary>
    public static void Register(ModuleDescriptor descriptor)
    {
        lock (Gate) Types[descriptor.Id] = descriptor;
    }

    public static ModuleDescriptor? Find(string? moduleTypeId)
    {
        if (moduleTypeId is null) return null;
        BuiltInEffects.EnsureRegistered();
        StockEffects.EnsureRegistered();
        lock (Gate) return Types.GetValueOrDefault(moduleTypeId);
    }

    /// <summary>A device holding a fresh copy of the definition's components and wires, new ids throughout.</summary>
    public static ChainDevice DeviceFromDefinition(ModuleDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var copy = SongSerializer.CloneValue(definition);
        var ids = new Dictionary<Guid, Guid>();
        foreach (var component in copy.Components)
        {
            var fresh = Guid.NewGuid();
            ids[component.Id] = fresh;
            component.Id = fresh;
        }
        foreach (var wire in copy.Wires)
        {
            wire.Id = Guid.NewGuid();
            wire.FromModuleId = ids.GetValueOrDefault(wire.FromModuleId, wire.FromModuleId);
            wire.ToModuleId = ids.GetValueOrDefault(wire.ToModuleId, wire.ToModuleId);
        }
        return new ChainDevice
        {
            Name = definition.Name,
            Category = definition.Category,
            MaxVoices = definition.MaxVoices,
            SourceDefinitionId = definition.Id,
            Components = copy.Components,
            Wires = copy.Wires,
        };
    }
}
