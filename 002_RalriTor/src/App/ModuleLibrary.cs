using System.Text.Json;
using System.Text.Json.Serialization;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// The library of module definitions kept on this computer: the factory modules (seeded from the
/// instrument catalogue, and retired when the catalogue stops shipping them) and the user's own saved
/// modules. With the open song's definitions and those the installed packages bring, it is every
/// definition a device can be built from.
/// </summary>
public static class ModuleLibrary
{
    private const string IndexKey = "selbevex.moduleLibrary.index";
    private const string EntryPrefix = "selbevex.moduleLibrary.";
    private const string SeenKey = "selbevex.moduleLibrary.factorySeen";
    private const string SeededKey = "selbevex.moduleLibrary.factorySeeded";

    /// <summary>
    /// Enums are written as names, nulls are omitted, and property names are read without regard to
    /// case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
        PropertyNameCaseInsensitive = true,
    };

    private static List<ModuleDefinition>? library;
    private static FactoryProvenance? provenance;
    private static Dictionary<Guid, CatalogEntry>? factory;

    /// <summary>The definitions an Add menu offers, split by where they come from.</summary>
    public sealed class Sources
    {
        /// <summary>Factory instruments.</summary>
        public List<ModuleDefinition> Instruments { get; } = new();

        /// <summary>Factory effects.</summary>
        public List<ModuleDefinition> Processors { get; } = new();

        /// <summary>Definitions the song carries that are not in the library.</summary>
        public List<ModuleDefinition> InSong { get; } = new();

        /// <summary>The user's own saved modules.</summary>
        public List<ModuleDefinition> Mine { get; } = new();

        /// <summary>The installed store modules, by author.</summary>
        public List<InstalledModuleGroup> Installed { get; init; } = new();
    }

    /// <summary>The library's definitions: the seeded factory modules and the user's own.</summary>
    public static IReadOnlyList<ModuleDefinition> LibraryDefinitions() => Library;

    /// <summary>Whether <paramref name="id"/> is a factory module the user has not saved over.</summary>
    public static bool IsFactory(Guid id)
    {
        // Reading Library sets provenance, which is why the null-forgiving access below holds.
        _ = Library;
        return provenance!.Seeded.Contains(id);
    }

    /// <summary>
    /// Every definition a device may be built from: the song's own first, then the library's, then the ones the
    /// open packages bring, each id once.
    /// </summary>
    public static List<ModuleDefinition> AllDefinitions(Song? song)
    {
        var all = new List<ModuleDefinition>();
        var seen = new HashSet<Guid>();
        // The song comes first, then the library, then the packages. The first definition with a
        // given id wins, so a song's copy shadows the library's.
        foreach (var definition in (song?.ModuleDefinitions ?? []).Concat(Library).Concat(PackageSeeds.Definitions.All))
            if (seen.Add(definition.Id)) all.Add(definition);
        return all;
    }

    /// <summary>The definitions split as the Add menus show them.</summary>
    public static Sources SplitDefinitions(Song? song)
    {
        var sources = new Sources
        {
            Installed = InstalledModuleGroup.ByAuthor(InstalledModules.Current.Entries
                .Where(e => !e.IsPresetPack && !e.IsContentPack && e.LatestCompatible > 0)),
        };
        var inLibrary = new HashSet<Guid>();
        foreach (var definition in Library)
        {
            inLibrary.Add(definition.Id);
            if (!IsFactory(definition.Id)) sources.Mine.Add(definition);
            else if (Factory.TryGetValue(definition.Id, out var entry) && entry.IsEffect) sources.Processors.Add(definition);
            else sources.Instruments.Add(definition);
        }
        foreach (var definition in song?.ModuleDefinitions ?? [])
            if (!inLibrary.Contains(definition.Id) && !PackageSeeds.Definitions.Owns(definition.Id))
                sources.InSong.Add(definition);
        return sources;
    }

    /// <summary>The categories the library's and the song's modules are filed under, each once, sorted.</summary>
    public static List<string> CategoriesInUse(Song? song)
        => AllDefinitions(song).Select(d => (d.Category ?? "").Trim()).Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>The definition <paramref name="device"/> was built from, or null.</summary>
    public static ModuleDefinition? SourceDefinitionOf(ChainDevice device, Song? song)
        => device?.SourceDefinitionId is { } id ? AllDefinitions(song).Find(d => d.Id == id) : null;

    /// <summary>
    /// Puts <paramref name="definition"/> and the definitions it nests into the song's catalogue, as one undoable
    /// edit each, when the song does not hold them yet.
    /// </summary>
    public static void EnsureDefinitionInSong(Song song, ModuleDefinition definition, EditHistory? history)
    {
        ArgumentNullException.ThrowIfNull(song);
        ArgumentNullException.ThrowIfNull(definition);
        foreach (var needed in ModuleRegistry.CollectClosure(definition, AllDefinitions(song)))
        {
            // Ids the song already holds are skipped. The rest go in as clones, so later edits to
            // the song do not reach the library.
            if (song.ModuleDefinitions.Exists(d => d.Id == needed.Id)) continue;
            var copy = SongSerializer.CloneValue(needed);
            // With a history, each addition is its own undoable edit.
            if (history != null) history.Do(new AddModuleDefinitionEdit(copy));
            else song.ModuleDefinitions.Add(copy);
        }
    }

    /// <summary>
    /// Saves <paramref name="definition"/> and the definitions it nests (found among <paramref name="available"/>)
    /// into the library as the user's own, replacing what it held under the same ids.
    /// </summary>
    public static void SaveToLibrary(ModuleDefinition definition, IReadOnlyList<ModuleDefinition> available, Song? song)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var pool = (available ?? []).Concat(song?.ModuleDefinitions ?? []).Concat(Library).ToList();
        var saving = ModuleRegistry.CollectClosure(definition, pool).Select(SongSerializer.CloneValue).ToList();
        // The closure may be empty or may not start with the definition, so the definition is put
        // first.
        if (saving.Count == 0 || saving[0].Id != definition.Id) saving.Insert(0, SongSerializer.CloneValue(definition));
        var list = Library;
        foreach (var copy in saving)
        {
            // A definition already in the library is replaced in place and keeps its position.
            int at = list.FindIndex(d => d.Id == copy.Id);
            if (at >= 0) list[at] = copy;
            else list.Add(copy);
        }
        // Library was read above, so provenance is set here.
        provenance!.NoteUserSave(saving.Select(d => d.Id));
        Persist();
        Console.WriteLine($"[modules] saved \"{definition.Name}\" to the library ({saving.Count} definition(s)); library now {list.Count}");
    }

    /// <summary>The catalogue's factory modules that build without a song, by definition id.</summary>
    private static Dictionary<Guid, CatalogEntry> Factory
    {
        get
        {
            if (factory != null) return factory;
            // The lookup and its list of definitions are filled together. Entries that need song
            // resources are skipped. The first entry for an id wins, and an entry that throws is
            // logged and left out.
            factory = new Dictionary<Guid, CatalogEntry>();
            factoryDefinitions = new List<ModuleDefinition>();
            foreach (var entry in InstrumentCatalog.All)
            {
                if (entry.RequiresSongResources) continue;
                try
                {
                    var definition = entry.BuildDefinition();
                    if (factory.TryAdd(definition.Id, entry)) factoryDefinitions.Add(definition);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[modules] factory module {entry.Name} did not build: {ex.Message}");
                }
            }
            return factory;
        }
    }

    private static List<ModuleDefinition> factoryDefinitions = new();

    /// <summary>The library, read once; factory modules the catalogue no longer ships are retired and new ones seeded.</summary>
    private static List<ModuleDefinition> Library
    {
        get
        {
            if (library != null) return library;
            library = new List<ModuleDefinition>();
            try
            {
                string? index = BrowserStore.Get(IndexKey);
                // An empty or missing index reads as no definitions.
                foreach (var id in string.IsNullOrEmpty(index) ? [] : JsonSerializer.Deserialize<List<Guid>>(index) ?? [])
                {
                    // Each entry has its own try, so one unreadable definition does not lose the
                    // rest.
                    try
                    {
                        string? json = BrowserStore.Get(EntryPrefix + id);
                        if (!string.IsNullOrEmpty(json) && JsonSerializer.Deserialize<ModuleDefinition>(json, Json) is { } definition)
                            library.Add(definition);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[modules] library entry {id} read failed: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[modules] library read failed: " + ex.Message);
            }

            // A missing seen or seeded record loads as empty.
            provenance = FactoryProvenance.Load(BrowserStore.Get(SeenKey) ?? "", BrowserStore.Get(SeededKey) ?? "", []);
            var current = Factory.Keys.ToList();
            // Ids the provenance retires are removed, given the factory ids the catalogue still
            // builds.
            var retire = provenance.Retire(library.Select(d => d.Id), current);
            int retired = library.RemoveAll(d => retire.Contains(d.Id));
            // Factory definitions missing from the library are seeded again.
            var seeding = factoryDefinitions.Where(d => !library.Exists(l => l.Id == d.Id)).ToList();
            library.AddRange(seeding);
            provenance.NoteFactorySeed(seeding.Select(d => d.Id));
            // The library is written whole only when it changed. Otherwise only the provenance is
            // saved.
            if (retired > 0 || seeding.Count > 0) Persist();
            else PersistProvenance();
            Console.WriteLine($"[modules] library loaded: {library.Count} definition(s), {seeding.Count} factory seeded, {retired} retired");
            return library;
        }
    }

    // Entries first, index last: a reader of the index finds every id it lists.
    private static void Persist()
    {
        try
        {
            foreach (var definition in library!)
                BrowserStore.Set(EntryPrefix + definition.Id, JsonSerializer.Serialize(definition, Json));
            // The index is only a list of ids and is written with the default options.
            BrowserStore.Set(IndexKey, JsonSerializer.Serialize(library!.Select(d => d.Id).ToList()));
            PersistProvenance();
        }
        catch (Exception ex)
        {
            // A failed write is only logged, and the list in memory stands.
            Console.WriteLine("[modules] library write failed: " + ex.Message);
        }
    }

    private static void PersistProvenance()
    {
        BrowserStore.Set(SeenKey, FactoryProvenance.Format(provenance!.Seen));
        BrowserStore.Set(SeededKey, FactoryProvenance.Format(provenance.Seeded));
    }

    /// <summary>The synchronous, local reads and writes of the store.</summary>
    private static class BrowserStore
    {
        /// <summary>
        /// These reads and writes go straight to DesktopStore.
        /// </summary>
        public static string? Get(string key) => DesktopStore.Get(key);
        public static void Set(string key, string value) => DesktopStore.Set(key, value);
    }
}
