using System.Text.Json;

namespace RalriTor.Data;

/// <summary>
/// The songs opened or saved lately, newest first, which the welcome screen lists. Kept under the
/// program's data root through <see cref="DesktopStore"/>, so the list survives a restart.
/// </summary>
public static class RecentProjects
{
    private const string StoreKey = "recent-projects";
    private const int MaxEntries = 20;

    /// <summary>One recent song: where it lives and when it was last opened.</summary>
    public sealed class Entry
    {
        /// <summary>The song's name as it was when last opened.</summary>
        public string Name { get; set; } = "";

        /// <summary>Its address: the file's path, or its path inside the service that stores it.</summary>
        public string Path { get; set; } = "";

        /// <summary>The file on this computer holding it (a service song's cached copy); may be empty.</summary>
        public string LocalPath { get; set; } = "";

        /// <summary>The service that stores it; empty for a song on this computer.</summary>
        public string ServiceId { get; set; } = "";

        /// <summary>The service's display name; empty for a song on this computer.</summary>
        public string ServiceName { get; set; } = "";

        /// <summary>When it was last opened or saved, in UTC.</summary>
        public DateTime Opened { get; set; }
    }

    private static List<Entry>? entries;

    /// <summary>The recent songs, newest first.</summary>
    public static IReadOnlyList<Entry> All() => Load().ToList();

    /// <summary>
    /// Puts a song at the top of the list (moving it there when it is already listed) and saves the list.
    /// A song is the same entry when its service and path are.
    /// </summary>
    public static void Remember(Entry entry)
    {
        if (entry == null || (string.IsNullOrEmpty(entry.Path) && string.IsNullOrEmpty(entry.LocalPath))) return;
        if (entry.Opened == default) entry.Opened = DateTime.UtcNow;
        var list = Load();
        list.RemoveAll(e => SameSong(e, entry));
        list.Insert(0, entry);
        if (list.Count > MaxEntries) list.RemoveRange(MaxEntries, list.Count - MaxEntries);
        Persist(list);
    }

    private static bool SameSong(Entry a, Entry b) =>
        string.Equals(a.ServiceId, b.ServiceId, StringComparison.Ordinal)
        && string.Equals(KeyPath(a), KeyPath(b), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    private static string KeyPath(Entry e) => string.IsNullOrEmpty(e.Path) ? e.LocalPath : e.Path;

    private static List<Entry> Load()
    {
        if (entries != null) return entries;
        entries = new List<Entry>();
        try
        {
            string? json = DesktopStore.Get(StoreKey);
            if (!string.IsNullOrWhiteSpace(json))
                entries = JsonSerializer.Deserialize<List<Entry>>(json) ?? new List<Entry>();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[recent] could not read the recent list: " + ex.Message);
        }
        entries.Sort((a, b) => b.Opened.CompareTo(a.Opened));
        return entries;
    }

    private static void Persist(List<Entry> list)
    {
        try
        {
            DesktopStore.Set(StoreKey, JsonSerializer.Serialize(list));
        }
        catch (Exception ex)
        {
            Console.WriteLine("[recent] could not save the recent list: " + ex.Message);
        }
    }
}
