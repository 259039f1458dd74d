using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// A modular synth published to the storefront, kept on this device: what to show in the list, where
/// it was sent, and which version it is at.
/// </summary>
public sealed class PublishedModule
{
    public Guid ModuleId { get; set; }
    public string ProductCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public decimal Price { get; set; }
    public int CurrentVersion { get; set; }
    public int MaxVoices { get; set; }
    public ModulePermissions Permissions { get; set; } = new();
    public Guid? ArtAssetId { get; set; }
    public DateTimeOffset LastPublishedAt { get; set; }
}

/// <summary>
/// The modular synths published from this device. The next version of one is one more than the last
/// of it.
/// </summary>
public static class PublishedModuleRegistry
{
    /// <summary>
    /// Loaded from the store once. After that, Save and Remove replace this list and write it back.
    /// </summary>
    static List<PublishedModule>? cache;
    const string StoreKey = "selbevex.publishedModules";

    static readonly System.Text.Json.JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static IReadOnlyList<PublishedModule> All()
    {
        // Returns the same instance each time. Save and Remove build a new list instead of
        // mutating this one.
        if (cache is not null) return cache;

        cache = [];
        try
        {
            var text = BrowserStore.Get(StoreKey);
            if (!string.IsNullOrEmpty(text))
            {
                // A stored JSON null becomes an empty list.
                cache = System.Text.Json.JsonSerializer.Deserialize<List<PublishedModule>>(text, Options) ?? [];
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[publish] registry read failed: {ex.Message}");
            // An unreadable store reads as empty, and the next Save then writes only the entries
            // held in memory.
            cache = [];
        }
        return cache;
    }

    public static PublishedModule? Find(Guid moduleId)
    {
        foreach (var entry in All())
            if (entry.ModuleId == moduleId) return entry;
        return null;
    }

    /// <summary>
    /// One more than the last published version of the module, or 1 for one not published yet.
    /// </summary>
    public static int NextVersionFor(Guid moduleId) => (Find(moduleId)?.CurrentVersion ?? 0) + 1;

    public static void Save(PublishedModule entry)
    {
        // Entries without an id are ignored and nothing is written.
        if (entry is null || entry.ModuleId == Guid.Empty) return;

        var list = new List<PublishedModule>(All());
        // There is at most one entry per id, and a saved entry moves to the end of the list.
        list.RemoveAll(e => e.ModuleId == entry.ModuleId);

        list.Add(entry);
        cache = list;
        Flush();
    }

    public static void Remove(Guid moduleId)
    {
        var list = new List<PublishedModule>(All());
        // When nothing was removed, nothing is written.
        if (list.RemoveAll(e => e.ModuleId == moduleId) == 0) return;

        cache = list;
        Flush();
    }

    static void Flush()
    {
        // A failed write is only logged. The in-memory list keeps the change, so it can differ
        // from the store.
        try { BrowserStore.Set(StoreKey, System.Text.Json.JsonSerializer.Serialize(cache ?? [], Options)); }
        catch (Exception ex) { Console.WriteLine($"[publish] registry write failed: {ex.Message}"); }
    }

    static class BrowserStore
    {
        public static string Get(string key) => DesktopStore.Get(key);
        public static void Set(string key, string value) => DesktopStore.Set(key, value);
    }
}
