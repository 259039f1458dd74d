using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// What a new version of a module does to the controls of the one before: the controls (each component's preset slot
/// and its control ports) it drops, which presets and songs that set them lose, and those it adds.
/// </summary>
public static class ModuleUpgrade
{
    /// <summary>Each component slot of a definition with the ids of its control ports.</summary>
    public static Dictionary<string, HashSet<string>> Controls(ModuleDefinition definition, IReadOnlyList<ModuleDefinition>? definitions)
    {
        var slots = PresetMath.ComponentSlots(definition.Components);
        var controls = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var component in definition.Components)
            controls[slots[component.Id]] = (ModuleRegistry.FindWithGrowth(component, definitions)?.Ports ?? [])
                .Where(p => p.Direction == PortDirection.InControl).Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        return controls;
    }

    /// <summary>The controls <paramref name="before"/> has and <paramref name="after"/> lacks, as "slot.port".</summary>
    public static List<string> Removed(Dictionary<string, HashSet<string>> before, Dictionary<string, HashSet<string>> after)
        => before.SelectMany(slot => slot.Value
                .Where(port => !after.TryGetValue(slot.Key, out var kept) || !kept.Contains(port))
                .Select(port => slot.Key + "." + port))
            .Order(StringComparer.Ordinal).ToList();

    /// <summary>
    /// The warnings for publishing <paramref name="next"/> as the version after <paramref name="current"/>: one for
    /// each control it removes, and one more when the open song uses the module (<paramref name="referencedCount"/>
    /// not null). Empty when it removes nothing.
    /// </summary>
    public static List<string> RemovalWarnings(ModuleDefinition current, ModuleDefinition next, IReadOnlyList<ModuleDefinition> closure,
        int? referencedCount)
    {
        var removed = Removed(Controls(current, closure), Controls(next, closure));
        var warnings = removed.Select(control => $"Removes {control}: presets and songs that set it lose that setting.").ToList();
        if (removed.Count > 0 && referencedCount is not null)
            warnings.Add("The open song uses this module: its devices lose those settings when they move to the new version.");
        return warnings;
    }
}
