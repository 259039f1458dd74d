namespace RalriTor.Data;

/// Where this instance keeps its data on disk. An override relocates all of it.
public static class AppDataRoot
{
    private static string overridden;

    /// The folder this instance reads and writes.
    public static string Path => overridden ?? Default;

    /// The folder before any override.
    public static string Default => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ralritor");

    public static bool IsOverridden => overridden != null;

    /// Relocates every disk store to `path`. Call this before anything reads a store.
    public static void Use(string path)
    {
        // A blank path is ignored and the default stays in force.
        if (string.IsNullOrWhiteSpace(path)) return;
        // A relative path is fixed against the current directory now, not at each later use.
        overridden = System.IO.Path.GetFullPath(path);
        Directory.CreateDirectory(overridden);
        Console.WriteLine("[data] this instance keeps its data in " + overridden);
    }

    /// A path under the active root, such as the recovery copy's folder. Kept here so
    /// one override moves everything that persists at once.
    public static string Folder(params string[] parts)
    {
        // Folder("recovery") gives Path/recovery; with no parts it returns Path itself.
        var all = new string[parts.Length + 1];
        all[0] = Path;
        Array.Copy(parts, 0, all, 1, parts.Length);
        return System.IO.Path.Combine(all);
    }
}
