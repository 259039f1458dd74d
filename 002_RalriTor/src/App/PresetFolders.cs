using Selbevex.Core;

namespace RalriTor;

/// <summary>
/// The folders of the preset library. A preset's folder is its category, a path of names joined by "/"
/// ("Bass/Sub"); "" is the top, which lists as "Unsorted". Folders whose top name begins with "Imported" hold
/// presets converted from elsewhere: they never ship with a module or go into a pack.
/// </summary>
public static class PresetFolders
{
    private const string UnsortedName = "Unsorted";
    private const string ImportPrefix = "Imported";

    /// <summary>A folder path with its names trimmed and empty names left out.</summary>
    public static string Normalise(string? folder)
        => string.Join('/', (folder ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>The folder a preset sits in.</summary>
    public static string FolderOf(Preset preset) => Normalise(preset?.Category);

    /// <summary>The folder <paramref name="child"/> inside <paramref name="parent"/>.</summary>
    public static string Join(string parent, string child)
    {
        parent = Normalise(parent);
        child = Normalise(child);
        return parent.Length == 0 ? child : child.Length == 0 ? parent : parent + "/" + child;
    }

    /// <summary>The folder a folder sits in; "" for a folder at the top.</summary>
    public static string Parent(string folder)
    {
        folder = Normalise(folder);
        int slash = folder.LastIndexOf('/');
        return slash < 0 ? "" : folder[..slash];
    }

    /// <summary>A folder's own name, the last of its path.</summary>
    public static string NameOf(string folder)
    {
        folder = Normalise(folder);
        return folder[(folder.LastIndexOf('/') + 1)..];
    }

    /// <summary>Whether <paramref name="path"/> is <paramref name="folder"/> or lies inside it; the top holds everything.</summary>
    public static bool Contains(string folder, string path)
    {
        folder = Normalise(folder);
        path = Normalise(path);
        return folder.Length == 0
            || string.Equals(folder, path, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A path moved with its folder: inside <paramref name="from"/> it goes to the same place inside <paramref name="to"/>; elsewhere it stays.</summary>
    public static string Relocate(string path, string from, string to)
    {
        path = Normalise(path);
        from = Normalise(from);
        if (from.Length == 0 || !Contains(from, path)) return path;
        return Join(to, path.Length == from.Length ? "" : path[(from.Length + 1)..]);
    }

    /// <summary>The presets directly in <paramref name="folder"/>, not in its sub-folders.</summary>
    public static List<Preset> PresetsIn(IEnumerable<Preset> library, string folder)
    {
        folder = Normalise(folder);
        return library.Where(p => string.Equals(FolderOf(p), folder, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>The names of the folders directly inside <paramref name="folder"/> that hold presets, each once.</summary>
    public static IEnumerable<string> ChildFolders(IEnumerable<Preset> library, string folder)
    {
        folder = Normalise(folder);
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var preset in library)
        {
            string path = FolderOf(preset);
            if (path.Length == 0 || string.Equals(path, folder, StringComparison.OrdinalIgnoreCase) || !Contains(folder, path)) continue;
            string rest = folder.Length == 0 ? path : path[(folder.Length + 1)..];
            names.Add(rest.Split('/')[0]);
        }
        return names;
    }

    /// <summary>Every folder that holds presets, with the folders above them, "Unsorted" (the top) first.</summary>
    public static List<string> AllFolders(IEnumerable<Preset> library)
    {
        var folders = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var preset in library)
            for (string path = FolderOf(preset); path.Length > 0; path = Parent(path))
                folders.Add(path);
        return folders.Prepend(UnsortedName).ToList();
    }

    /// <summary>The presets whose name, folder or author (or the author of the pack they come in) holds <paramref name="term"/>.</summary>
    public static List<Preset> Search(IEnumerable<Preset> presets, string term, string? packAuthor)
    {
        term = (term ?? "").Trim();
        if (term.Length == 0) return presets.ToList();
        bool packMatches = packAuthor?.Contains(term, StringComparison.OrdinalIgnoreCase) == true;
        return presets.Where(p => packMatches
            || p.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
            || FolderOf(p).Contains(term, StringComparison.OrdinalIgnoreCase)
            || p.Author.Contains(term, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>The presets picked: every ticked one and every one inside a ticked folder, that <paramref name="allowed"/> lets through.</summary>
    public static List<Preset> Selected(IEnumerable<Preset> library, ISet<Guid> ticked, ICollection<string> folders, Func<Preset, bool> allowed)
        => library.Where(p => (ticked.Contains(p.Id) || folders.Any(f => Contains(f, FolderOf(p)))) && allowed(p)).ToList();

    /// <summary>Whether <paramref name="folder"/> is an import folder or lies in one.</summary>
    public static bool IsImportFolder(string folder)
        => Normalise(folder).Split('/')[0].StartsWith(ImportPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a preset sits in an import folder.</summary>
    public static bool IsImported(Preset preset) => IsImportFolder(FolderOf(preset));

    /// <summary>Folder names inside <paramref name="folder"/>, the import folders moved to the end.</summary>
    public static List<string> ImportsLast(IEnumerable<string> names, string folder)
        => names.OrderBy(name => IsImportFolder(Join(folder, name)) ? 1 : 0).ToList();
}
