namespace RalriTor.Data;

/// <summary>
/// Small settings on the desktop, one file per key under the app's data folder.
/// </summary>
internal static class DesktopStore
{
    private static string Dir => AppDataRoot.Folder("store");

    /// <summary>The stored value, or null when nothing has been stored under the key.</summary>
    public static string? Get(string key)
    {
        var file = PathFor(key);
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    public static void Set(string key, string? value)
    {
        Directory.CreateDirectory(Dir);

        /*
         * Write beside it and rename over the top, so a process that dies mid-write
         * leaves the old value whole.
         */
        var file = PathFor(key);
        // A fresh name per call, so two writes to the same key never share a temporary file.
        var temp = $"{file}.{Guid.NewGuid():N}.tmp";

        try
        {
            // A null value is stored as an empty file, so Get afterwards returns "" rather than
            // null.
            File.WriteAllText(temp, value ?? "");
            File.Move(temp, file, overwrite: true);
        }
        catch (Exception)
        {
            try { File.Delete(temp); } catch (Exception) { }
            throw;
        }
    }

    private static string PathFor(string key)
    {
        // Keys that differ only in characters invalid in file names end up sharing one file.
        foreach (var c in Path.GetInvalidFileNameChars())
            key = key.Replace(c, '_');

        return Path.Combine(Dir, $"{key}.txt");
    }
}
