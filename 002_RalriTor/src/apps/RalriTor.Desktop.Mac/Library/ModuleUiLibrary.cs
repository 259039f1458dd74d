using System;
using System.Collections.Generic;
using System.Text.Json;
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Services;

namespace RalriTor.Data;

/// <summary>
/// The library of saved module UI layouts.
///
/// It lives in <see cref="DesktopStore"/> behind one index of
/// (id, target type id, name) triples. Layout entries are written BEFORE
/// the index that references them.
///
/// Reads are synchronous and serve a cache loaded once.
/// </summary>
public static class ModuleUiLibrary
{
    /// <summary>
    /// The index key shares EntryPrefix, but entry keys always end in a Guid, so the two never
    /// collide.
    /// </summary>
    private const string IndexKey = "selbevex.moduleUiLibrary.index";
    private const string EntryPrefix = "selbevex.moduleUiLibrary.";

    private static List<ModuleUiLayout>? cache;

    /// All saved layouts. Loaded once per session.
    public static IReadOnlyList<ModuleUiLayout> AllLayouts()
    {
        if (cache is not null) return cache;
        // The cache is set before reading, so a failed or partial read still leaves a list, and it
        // is not retried this session.
        cache = new List<ModuleUiLayout>();
        try
        {
            var index = BrowserStore.Get(IndexKey);
            if (string.IsNullOrEmpty(index)) return cache;
            // A stored JSON "null" deserializes to null and is treated as an empty index.
            var entries = JsonSerializer.Deserialize<List<IndexEntry>>(index) ?? new();
            foreach (var entry in entries)
            {
                var json = BrowserStore.Get(EntryPrefix + entry.Id);
                // An id listed in the index with no stored entry is skipped.
                if (string.IsNullOrEmpty(json)) continue;
                try
                {
                    cache.Add(SongSerializer.DeserializeUiLayout(json));
                }
                catch (Exception ex)
                {
                    // One unreadable layout is logged and dropped, and the rest still load.
                    Console.WriteLine($"[module-ui] layout {entry.Id} read failed: {ex.Message}");
                }
            }
            Console.WriteLine($"[module-ui] library loaded: {cache.Count} saved layout(s)");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[module-ui] library read failed: {ex.Message}");
        }
        return cache;
    }

    /// <summary>
    /// The layout the device panel uses: the USER's saved layout for this
    /// module type when they have one, and otherwise the package's own
    /// layout seed entry, as chosen by <see cref="PackageSeeds.PickLayout"/>.
    /// </summary>
    public static ModuleUiLayout? LayoutFor(string targetTypeId)
    {
        var stored = StoredLayoutFor(targetTypeId);
        return PackageSeeds.PickLayout(stored, PackageSeeds.Layouts.Find(targetTypeId));
    }

    /// <summary>
    /// The USER's own saved layout for <paramref name="targetTypeId"/> and
    /// nothing else — the library read with no package fallback.
    /// <see cref="LayoutFor"/> answers "what does the device render";
    /// this one answers "does the user have a layout of their own".
    /// </summary>
    public static ModuleUiLayout? StoredLayoutFor(string targetTypeId)
    {
        // The first match wins. Save keeps at most one layout per target type, so for a library
        // written through Save this is the only match.
        foreach (var l in AllLayouts())
            if (string.Equals(l.TargetTypeId, targetTypeId, StringComparison.Ordinal)) return l;
        return null;
    }

    /// <summary>
    /// Whether <paramref name="layout"/> exists because its package seeded
    /// it — id under the package's prefix AND not edited since by the user.
    /// </summary>
    public static bool IsPackageOwned(ModuleUiLayout? layout)
        => layout is not null && PackageSeeds.Layouts.Owns(layout.Id) && !layout.UserEdited;

    public static ModuleUiLayout? LayoutFor(ChainDevice? device)
        => device is null ? null : LayoutFor(PresetMath.ResolveTargetTypeId(device));

    /// <summary>
    /// The layout the device panel actually SHOWS — the
    /// <see cref="LayoutFor"/> answer, or the panel's declared default for
    /// the device's own source when there is none. A saved panel always wins.
    /// </summary>
    public static ModuleUiLayout? ShownLayoutFor(ChainDevice? device)
    {
        if (device is null) return null;
        var id = PresetMath.ResolveTargetTypeId(device);
        // The panel default is used only when there is neither a saved layout nor a package seed.
        return LayoutFor(id) ?? StoreModuleSources.PanelFallback(id);
    }

    public static void Save(ModuleUiLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // Loads the cache so that cache is non-null and the rewrite below keeps every stored
        // layout, not just this one.
        AllLayouts();
        // One module type holds one panel: replace whatever was stored for
        // it rather than accumulating competing layouts.
        cache!.RemoveAll(l => l.Id == layout.Id || string.Equals(l.TargetTypeId, layout.TargetTypeId, StringComparison.Ordinal));
        cache.Add(layout);
        Persist();
        Console.WriteLine($"[module-ui] saved \"{layout.Name}\" for {layout.TargetTypeId}; library now {cache.Count}");
    }

    /// <summary>
    /// Author a source's DECLARED panel as a library layout, without
    /// starting it. A panel whose target type differs from the module's own
    /// throws here. The layout is marked
    /// <see cref="ModuleUiLayout.UserEdited"/> and saved through
    /// <see cref="Save"/>.
    /// </summary>
    public static ModuleUiLayout AuthorFromCode(StoreModuleSources.Source source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var layout = source.BuildUi();
        if (!string.Equals(layout.TargetTypeId, source.TargetTypeId, StringComparison.Ordinal))
            throw new InvalidOperationException($"{source.Name}'s panel targets {layout.TargetTypeId}, not the module's own {source.TargetTypeId}.");
        // Marking it edited makes IsPackageOwned false even when the id falls under a package
        // prefix.
        layout.UserEdited = true;
        Save(layout);
        return layout;
    }

    /// <summary>
    /// Bank the 4-tap echo panel under its renamed module's identity and
    /// forget its old one. Nothing is written unless the rekey changed
    /// anything.
    /// </summary>
    /// <returns>true when anything changed and the library was rewritten.</returns>
    public static bool RekeyFourTapEcho()
    {
        AllLayouts();
        // RekeyLayouts reports whether it changed the cache; when it didn't, nothing is written.
        if (!FourTapEchoIdentity.RekeyLayouts(cache!)) return false;
        Persist();
        Console.WriteLine("[module-ui] moved the 4-tap echo panel to " + FourTapEchoIdentity.TargetTypeId);
        return true;
    }

    public static void Delete(string targetTypeId)
    {
        AllLayouts();
        // Nothing is removed, so there is nothing to write.
        if (cache!.RemoveAll(l => string.Equals(l.TargetTypeId, targetTypeId, StringComparison.Ordinal)) == 0) return;
        Persist();
    }

    // Entries first, index last: a reader of the index has to find every id
    // it lists.
    private static void Persist()
    {
        try
        {
            var entries = new List<IndexEntry>();
            foreach (var l in cache!)
            {
                entries.Add(new IndexEntry { Id = l.Id, Name = l.Name, TargetTypeId = l.TargetTypeId });
                BrowserStore.Set(EntryPrefix + l.Id, SongSerializer.SerializeUiLayout(l));
            }
            BrowserStore.Set(IndexKey, JsonSerializer.Serialize(entries));
        }
        catch (Exception ex)
        {
            // The cache already holds the change, so reads this session can differ from what the
            // store holds.
            Console.WriteLine($"[module-ui] library write failed: {ex.Message}");
        }
    }

    private sealed class IndexEntry
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string TargetTypeId { get; set; } = "";
    }

    /// <summary>
    /// The synchronous, local reads and writes of the store.
    /// </summary>
    private static class BrowserStore
    {
        public static string Get(string key) => DesktopStore.Get(key);
        public static void Set(string key, string value) => DesktopStore.Set(key, value);
    }

}
