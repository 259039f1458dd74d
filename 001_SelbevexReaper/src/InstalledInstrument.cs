using Selbevex.Core;

namespace Selbevex.Reaper;

/// <summary>One instrument module with everything needed to instantiate it: its definitions to add to
/// the song and a factory for a fresh device.</summary>
public sealed class InstalledInstrument
{
    public string Name { get; init; } = "";
    /// <summary>
    /// Null when the module has no id; Has never matches such a module.
    /// </summary>
    public Guid? ModuleId { get; init; }
    /// <summary>What this module plays as.</summary>
    public string Category { get; init; } = "";
    /// <summary>Modules built out of several device kinds declare the lot here.</summary>
    public IReadOnlyList<ModuleDefinition> Definitions { get; init; } = Array.Empty<ModuleDefinition>();
    public IReadOnlyList<Preset> Presets { get; init; } = Array.Empty<Preset>();
    /// <summary>
    /// Called once per instance, so each device comes out of the factory rather than being shared.
    /// </summary>
    public required Func<ChainDevice> Create { get; init; }

    /// <summary>The reason the given (possibly preset-applied) device would sound like nothing.
    /// Null means the device plays, or that the module can't say.</summary>
    public Func<ChainDevice, string?>? Unplayable { get; init; }

    /// <summary>
    /// Example: "Name (Category, 3 presets)".
    /// </summary>
    public override string ToString() => $"{Name} ({Category}, {Presets.Count} presets)";
}
