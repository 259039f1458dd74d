using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// The Stack faces of the code-authored modules: which controls each module's card shows, one per main control
/// of each of its components as the code graph has them. Authoring a face marks exactly those in a working copy.
/// </summary>
public static class StoreModuleFaces
{
    /// <summary>One control on a card: the component's preset slot and the port.</summary>
    public sealed record Control(string Component, string Port);

    /// <summary>A module's face.</summary>
    public sealed class Face
    {
        public required string Name { get; init; }
        public required Guid DefinitionId { get; init; }
        public required IReadOnlyList<Control> Controls { get; init; }
    }

    private static List<Face>? all;

    /// <summary>The faces of the code-authored modules that have controls to show, in the catalogue's order.</summary>
    public static IReadOnlyList<Face> All => all ??= StoreModuleSources.All.Select(source =>
    {
        var graph = source.BuildGraph();
        var controls = StoreModuleSources.BySlot(graph)
            .SelectMany(pair => (ModuleRegistry.Find(pair.Value, [graph])?.PrimaryPorts ?? []).Select(port => new Control(pair.Key, port)))
            .ToList();
        return new Face { Name = source.Name, DefinitionId = source.DefinitionId, Controls = controls };
    }).Where(face => face.Controls.Count > 0).ToList();

    /// <summary>The face of the module named (in any case), numbered from 1, or given by its definition id; null when none is.</summary>
    public static Face? Find(string? which)
    {
        var key = (which ?? "").Trim();
        if (key.Length == 0) return null;
        if (int.TryParse(key, out var number)) return number >= 1 && number <= All.Count ? All[number - 1] : null;
        if (Guid.TryParse(key, out var id)) return All.FirstOrDefault(f => f.DefinitionId == id);
        return All.FirstOrDefault(f => string.Equals(f.Name, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A copy of <paramref name="definition"/> whose panel marks are its face's controls and nothing else, with the
    /// controls it could not mark (a slot or port the copy lacks).
    /// </summary>
    public static (ModuleDefinition Marked, List<Control> Unresolved) MarkedCopy(ModuleDefinition definition)
    {
        var marked = SongSerializer.CloneValue(definition);
        var unresolved = new List<Control>();
        var face = All.FirstOrDefault(f => f.DefinitionId == definition.Id);
        if (face is null) return (marked, unresolved);
        var bySlot = StoreModuleSources.BySlot(marked);
        foreach (var component in marked.Components) component.InPanelPorts.Clear();
        foreach (var control in face.Controls)
        {
            if (bySlot.TryGetValue(control.Component, out var component)
                && ModuleRegistry.Find(component, [marked])?.Ports.Any(p => p.Id == control.Port) == true)
            {
                if (!component.InPanelPorts.Contains(control.Port)) component.InPanelPorts.Add(control.Port);
            }
            else unresolved.Add(control);
        }
        return (marked, unresolved);
    }
}
