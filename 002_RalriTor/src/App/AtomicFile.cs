namespace RalriTor.Data;

/// <summary>
/// Writes a file whole or not at all: the bytes go to a file beside it first, which is then moved over it, so
/// an interrupted write never leaves half a file behind.
/// </summary>
public static class AtomicFile
{
    private static readonly string[] ProjectExtensions = [".ezproj", ".eez", ".eee"];

    /// <summary>Whether <paramref name="path"/> names a song project file.</summary>
    public static bool IsProjectPath(string path)
        => ProjectExtensions.Contains(Path.GetExtension(path ?? ""), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Writes <paramref name="bytes"/> to <paramref name="path"/> (making its folder when missing) through a sibling
    /// temporary file and a rename.
    /// With <paramref name="flushToDisk"/> (a project's bytes) the temporary file reaches the disk before it replaces
    /// the old one.
    /// </summary>
    public static async Task WriteAllBytesAsync(string path, byte[] bytes, bool flushToDisk, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(bytes);
        string? folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920,
                FileOptions.Asynchronous | (flushToDisk ? FileOptions.WriteThrough : FileOptions.None));
            // Not back to the caller's context: a caller on the game thread waits for this whole write.
            await using (stream.ConfigureAwait(false))
            {
                await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                if (flushToDisk) stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            try { File.Delete(temp); } catch (Exception) { }
            throw;
        }
    }
}
