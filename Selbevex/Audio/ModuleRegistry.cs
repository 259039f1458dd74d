using Selbevex.Audio.Kernels;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>The module types this build knows, and devices made from definitions.</summary>
public static partial class ModuleRegistry
{
    /// <summary>The prefix of a user module type: "user." and its definition's id.</summary>
    public const string UserPrefix = "user.";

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
        if (ModuleTypes.Find(moduleTypeId) is { } type) return type.Descriptor;
        BuiltInEffects.EnsureRegistered();
        StockEffects.EnsureRegistered();
        lock (Gate) return Types.GetValueOrDefault(moduleTypeId);
    }

    /// <summary>A component's type: a built-in one, or its user module's definition among <paramref name="definitions"/>.</summary>
    public static ModuleDescriptor? Find(ModuleInstance? component, IReadOnlyList<ModuleDefinition>? definitions = null)
    {
        if (component is null) return null;
        if (IsUserType(component.ModuleTypeId))
            return FindDefinition(component.ModuleTypeId, definitions) is { } definition ? DefinitionDescriptor(definition, definitions) : null;
        if (component.ModuleTypeId == "script.lua") return LuaComponent.For(component);
        return Find(component.ModuleTypeId);
    }

    /// <summary>Whether a type id names a user module (a definition) rather than a built-in type.</summary>
    public static bool IsUserType(string? typeId) => typeId is not null && typeId.StartsWith(UserPrefix, StringComparison.Ordinal);

    /// <summary>The definition a user type id names.</summary>
    public static ModuleDefinition? FindDefinition(string? typeId, IReadOnlyList<ModuleDefinition>? definitions)
    {
        if (!IsUserType(typeId) || definitions is null || !Guid.TryParse(typeId.AsSpan(UserPrefix.Length), out var id)) return null;
        return definitions.FirstOrDefault(d => d.Id == id);
    }

    /// <summary>
    /// A user module's ports: audio in and out, and each inner parameter it exposes, addressed as
    /// <see cref="ChainMath.ParamPortId"/>.
    /// </summary>
    public static ModuleDescriptor DefinitionDescriptor(ModuleDefinition definition, IReadOnlyList<ModuleDefinition>? definitions)
    {
        var ports = new List<PortDescriptor>
        {
            new() { Id = ChainMath.AudioIn, Name = "In", Direction = PortDirection.Input, Rate = PortRate.Audio },
            new() { Id = ChainMath.AudioOut, Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Audio },
        };
        foreach (var component in definition.Components)
        {
            if (IsUserType(component.ModuleTypeId)) continue;
            if (Find(component.ModuleTypeId) is not { } inner) continue;
            foreach (var port in inner.Ports.Where(p => p.Direction == PortDirection.InControl))
                ports.Add(new PortDescriptor
                {
                    Id = ChainMath.ParamPortId(component.Id, port.Id), Name = (string.IsNullOrEmpty(component.Name) ? inner.Name : component.Name) + " " + port.Name,
                    Min = port.Min, Max = port.Max, Default = component.Params.GetValueOrDefault(port.Id, port.Default), Kind = port.Kind,
                    Direction = PortDirection.InControl, Rate = port.Rate, Choices = port.Choices, Formats = port.Formats,
                });
        }
        return new ModuleDescriptor { Id = UserPrefix + definition.Id.ToString("N"), Name = definition.Name, Ports = ports };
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
            wire.FromModuleId = wire.FromModuleId is { } from ? ids.GetValueOrDefault(from, from) : null;
            wire.ToModuleId = wire.ToModuleId is { } to ? ids.GetValueOrDefault(to, to) : null;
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
