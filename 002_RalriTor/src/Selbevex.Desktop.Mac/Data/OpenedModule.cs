using Selbevex.Core;

namespace RalriTor.Data;

// One sealed module, decrypted with the account key and opened with its artifacts, in memory.
public sealed class OpenedModule
{
    internal OpenedModule(InstalledModuleEntry entry, SealedHeader header, SealedBundle bundle,
        IReadOnlyDictionary<int, IReadOnlyList<ModuleDefinition>> definitions)
    {
        Entry = entry;
        Header = header;
        Bundle = bundle;
        DefinitionsByVersion = definitions;
    }

    public InstalledModuleEntry Entry { get; }
    public SealedHeader Header { get; }
    public SealedBundle Bundle { get; }
    public IReadOnlyDictionary<int, IReadOnlyList<ModuleDefinition>> DefinitionsByVersion { get; }

    /// <summary>The host definition for one version: the entry with the module's own id, or else the
    /// first definition of that version.</summary>
    public ModuleDefinition? Definition(int version)
    {
        // An unknown version gives null rather than throwing.
        if (!DefinitionsByVersion.TryGetValue(version, out var definitions))
        {
            return null;
        }
        foreach (var definition in definitions)
        {
            if (definition.Id == Entry.ModuleId)
            {
                return definition;
            }
        }
        // With no definition carrying the module's own id, the first one stands in as host. An
        // empty list gives null.
        return definitions.Count > 0 ? definitions[0] : null;
    }

    /// <summary>
    /// Holds every definition of that version, host included. An unknown version gives an empty
    /// list.
    /// </summary>
    public IReadOnlyList<ModuleDefinition> Closure(int version) =>
        DefinitionsByVersion.TryGetValue(version, out var definitions) ? definitions : Array.Empty<ModuleDefinition>();

    /// <summary>The author's chosen layout for one version, or null when they did not supply one.</summary>
    public ModuleUiLayout? Layout(int version) =>
        Bundle.FindVersion(version)?.Layout;

    /// <summary>The author's shipped presets for one version.</summary>
    public IReadOnlyList<Preset> Presets(int version) =>
        Bundle.FindVersion(version)?.Presets ?? Array.Empty<Preset>();
}
