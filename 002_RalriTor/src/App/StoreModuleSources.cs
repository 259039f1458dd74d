using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// The modules whose graphs are written in code: the catalogue's factory instruments and effects. Each can be
/// authored into the working library again from its code (its graph; its panel and preset bank where it declares
/// them), which is how the control plane's author actions keep the library's copies true to the code.
/// </summary>
public static class StoreModuleSources
{
    /// <summary>One code-authored module.</summary>
    public sealed class Source
    {
        public required string Name { get; init; }
        public required Guid DefinitionId { get; init; }
        /// <summary>Builds the module's graph from its code.</summary>
        public required Func<ModuleDefinition> BuildGraph { get; init; }
        /// <summary>Builds a device of the module.</summary>
        public required Func<ChainDevice> BuildDevice { get; init; }
        /// <summary>Builds the module's declared panel; null when its code declares none.</summary>
        public Func<ModuleUiLayout>? BuildPanel { get; init; }
        /// <summary>Builds the module's code-authored preset bank; null when its code has none.</summary>
        public Func<List<Preset>>? BuildPresets { get; init; }
        /// <summary>The pictures its declared panel shows.</summary>
        public IReadOnlyList<PackageImage> Images { get; init; } = [];

        /// <summary>The type the module's presets and panel are filed under.</summary>
        public string TargetTypeId => "user." + DefinitionId.ToString("N");

        /// <summary>The module's declared panel; throws when its code declares none.</summary>
        public ModuleUiLayout BuildUi()
            => BuildPanel?.Invoke() ?? throw new InvalidOperationException(Name + "'s code declares no panel.");
    }

    private static List<Source>? all;

    /// <summary>Every code-authored module, in the catalogue's order.</summary>
    public static IReadOnlyList<Source> All => all ??= InstrumentCatalog.All.Select(entry =>
    {
        var id = entry.BuildDefinition().Id;
        return new Source { Name = entry.Name, DefinitionId = id, BuildGraph = entry.BuildDefinition, BuildDevice = entry.BuildDevice };
    }).ToList();

    /// <summary>The module named (in any case), numbered from 1, or given by its definition id; null when none is.</summary>
    public static Source? Find(string? which)
    {
        var key = (which ?? "").Trim();
        if (key.Length == 0) return null;
        if (int.TryParse(key, out var number)) return number >= 1 && number <= All.Count ? All[number - 1] : null;
        if (Guid.TryParse(key, out var id)) return All.FirstOrDefault(s => s.DefinitionId == id);
        return All.FirstOrDefault(s => string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase))
            ?? All.FirstOrDefault(s => string.Equals(s.TargetTypeId, key, StringComparison.Ordinal));
    }

    /// <summary>The declared panel of the module filed under <paramref name="targetTypeId"/>; null when none declares one.</summary>
    public static ModuleUiLayout? PanelFallback(string? targetTypeId)
    {
        var source = All.FirstOrDefault(s => string.Equals(s.TargetTypeId, targetTypeId, StringComparison.Ordinal));
        try { return source?.BuildPanel?.Invoke(); }
        catch (Exception ex)
        {
            Console.WriteLine($"[module-ui] {source!.Name}'s declared panel did not build: {ex.Message}");
            return null;
        }
    }

    /// <summary>A picture a code-authored panel carries, by id: its name and bytes; null when none carries it.</summary>
    public static (string Name, byte[] Bytes)? Image(Guid id)
        => All.SelectMany(s => s.Images).FirstOrDefault(i => i.Id == id) is { } image ? (image.Name, image.Bytes) : null;

    /// <summary>
    /// Copies the code graph's choice names onto the components of <paramref name="marked"/> in the same slots that
    /// hold none; returns the slots named.
    /// </summary>
    public static List<string> CopyChoiceNames(ModuleDefinition marked, ModuleDefinition graph)
    {
        var bySlot = BySlot(graph);
        var named = new List<string>();
        foreach (var (slot, component) in BySlot(marked))
        {
            if (component.DisplayChoices.Count > 0 || !bySlot.TryGetValue(slot, out var authored) || authored.DisplayChoices.Count == 0) continue;
            component.DisplayChoices = [.. authored.DisplayChoices];
            named.Add(slot);
        }
        return named;
    }

    /// <summary>
    /// <paramref name="working"/> rebuilt to the code graph: the graph's components and wires, each component in a
    /// slot the working copy also has keeping that one's id and settings (so presets and automation still find it).
    /// <paramref name="additions"/> names the slots the code adds, <paramref name="unplaced"/> those of the working
    /// copy the code no longer has.
    /// </summary>
    public static ModuleDefinition AuthoredGraph(ModuleDefinition working, ModuleDefinition graph, out List<string> additions, out List<string> unplaced)
    {
        var held = BySlot(working);
        var code = SongSerializer.CloneValue(graph);
        var ids = new Dictionary<Guid, Guid>();
        additions = [];
        foreach (var (slot, component) in BySlot(code))
        {
            if (held.TryGetValue(slot, out var kept))
            {
                ids[component.Id] = kept.Id;
                component.Id = kept.Id;
                foreach (var (param, value) in kept.Params) component.Params[param] = value;
                component.InPanelPorts = [.. kept.InPanelPorts];
                component.EditorX = kept.EditorX;
                component.EditorY = kept.EditorY;
            }
            else additions.Add(slot);
        }
        var codeSlots = BySlot(code).Keys.ToHashSet(StringComparer.Ordinal);
        unplaced = held.Keys.Where(slot => !codeSlots.Contains(slot)).ToList();
        foreach (var wire in code.Wires)
        {
            if (wire.FromModuleId is { } from && ids.TryGetValue(from, out var newFrom)) wire.FromModuleId = newFrom;
            if (wire.ToModuleId is { } to && ids.TryGetValue(to, out var newTo)) wire.ToModuleId = newTo;
        }
        var authored = SongSerializer.CloneValue(working);
        authored.Components = code.Components;
        authored.Wires = code.Wires;
        return authored;
    }

    /// <summary>A definition's components by their preset slots.</summary>
    internal static Dictionary<string, ModuleInstance> BySlot(ModuleDefinition definition)
    {
        var slots = PresetMath.ComponentSlots(definition.Components);
        return definition.Components.ToDictionary(c => slots[c.Id], StringComparer.Ordinal);
    }
}
