/*
 * Keeps an in-memory list of named LFO shapes, loaded on first use, and writes the whole list back
 * to one store key after every change. All fills the cache. Points, Save and Delete all read or
 * edit that same cache, so Save and Delete call All first. Each shape is stored as a flat float
 * list of X,Y pairs, and its points pass through LfoShape.Legalise both when saved and when read
 * back.
 */
using System.Text.Json;
using Selbevex.Audio;

namespace RalriTor.Data;

/// Named LFO shapes the user has drawn, so a good one is kept. One flat JSON
/// list at one key — a library is small, hand-sized, and is saved as a whole,
/// never half-saved.
public static class LfoShapeLibrary
{
    const string Key = "selbevex.lfoShapes";

    static List<Entry>? cache;

    public static IReadOnlyList<Entry> All()
    {
        if (cache != null) return cache;

        // Set before the read, so a failed or empty read still leaves an empty, non-null cache and
        // the store is not read again.
        cache = [];
        try
        {
            var raw = BrowserStore.Get(Key);
            if (!string.IsNullOrEmpty(raw))
                cache = JsonSerializer.Deserialize<List<Entry>>(raw) ?? [];
        }
        catch (Exception e) { Console.WriteLine($"[lfo-shapes] read failed: {e.Message}"); }

        return cache;
    }

    public static List<LfoShape.Point>? Points(string name)
    {
        var points = new List<LfoShape.Point>();
        foreach (var entry in All())
            if (string.Equals(entry.Name, name, StringComparison.Ordinal))
            {
                // Stored values alternate X then Y; for example [0, 1, 0.5] gives the single point
                // (0, 1) and the unpaired trailing value is dropped.
                for (int i = 0; i + 1 < entry.Points.Count; i += 2)
                    points.Add(new LfoShape.Point(entry.Points[i], entry.Points[i + 1]));
                break;
            }

        return LfoShape.Legalise(points);
    }

    public static void Save(string name, IReadOnlyList<LfoShape.Point> points)
    {
        if (string.IsNullOrWhiteSpace(name) || points == null || points.Count < 2) return;

        // Loads the cache if it is not loaded yet; the cache! below relies on this call.
        All();
        cache!.RemoveAll(e => string.Equals(e.Name, name, StringComparison.Ordinal));

        var entry = new Entry { Name = name.Trim() };
        // Flattened to alternating X, Y so Points can pair them back up.
        foreach (var p in LfoShape.Legalise(points))
        {
            entry.Points.Add(p.X);
            entry.Points.Add(p.Y);
        }
        cache.Add(entry);

        Persist();
    }

    public static void Delete(string name)
    {
        All();
        // Writes to the store only when at least one entry was actually removed.
        if (cache!.RemoveAll(e => string.Equals(e.Name, name, StringComparison.Ordinal)) > 0)
            Persist();
    }

    static void Persist()
    {
        try
        {
            // The whole list is written in one call, never just the changed entry.
            BrowserStore.Set(Key, JsonSerializer.Serialize(cache));
            Console.WriteLine($"[lfo-shapes] saved; library now {cache!.Count}");
        }
        catch (Exception e) { Console.WriteLine($"[lfo-shapes] write failed: {e.Message}"); }
    }

    public sealed class Entry
    {
        public string Name { get; set; } = "";
        public List<float> Points { get; set; } = [];
    }

    static class BrowserStore
    {
        public static string? Get(string key) => DesktopStore.Get(key);
        public static void Set(string key, string value) => DesktopStore.Set(key, value);
    }
}
