namespace Selbevex.Services;

/// <summary>
/// A service songs are opened from and saved to: it lists folders, reads and writes song files, and may
/// move, copy and delete them. Paths are the storage's own; an entry's <see cref="StorageEntry.Handle"/> is
/// what reads it back.
/// </summary>
public interface ISongStorage
{
    /// <summary>The file extensions (".ezproj") the storage can open.</summary>
    IReadOnlyList<string> ReadableExtensions { get; }
    /// <summary>True when every file it lists is a song, so the listing is not filtered by extension.</summary>
    bool ListsSongsOnly { get; }
    /// <summary>What the storage lets a person do.</summary>
    StorageCapabilities StorageCapabilities { get; }
    /// <summary>How its folders are best shown.</summary>
    ListingStyle PreferredListing => ListingStyle.List;
    /// <summary>Where saving starts; null or empty for the storage's top.</summary>
    string? SaveRoot => null;

    /// <summary>The folders and files in a folder; "" is the storage's top.</summary>
    Task<StorageListing> ListAsync(string path, CancellationToken cancellationToken = default);
    Task<byte[]> ReadAsync(StorageEntry entry, CancellationToken cancellationToken = default);

    /// <summary>Reads an entry, telling <paramref name="onBytes"/> the bytes read so far and the total.</summary>
    async Task<byte[]> ReadAsync(StorageEntry entry, Action<long, long> onBytes, CancellationToken cancellationToken = default)
    {
        var bytes = await ReadAsync(entry, cancellationToken).ConfigureAwait(false);
        onBytes?.Invoke(bytes.LongLength, bytes.LongLength);
        return bytes;
    }

    Task WriteAsync(string path, byte[] content, SongWriteMetadata metadata, CancellationToken cancellationToken = default);
    Task DeleteAsync(StorageEntry entry, CancellationToken cancellationToken = default);
    Task CreateFolderAsync(string path, CancellationToken cancellationToken = default);
    /// <summary>Whether a file is at the path.</summary>
    Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>Moves or renames an entry.</summary>
    Task MoveAsync(StorageEntry entry, string newPath, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Songs can't be moved here.");

    /// <summary>Copies a song to a new path: it is read and written again.</summary>
    async Task CopyAsync(StorageEntry entry, string newPath, CancellationToken cancellationToken = default)
    {
        if (entry.IsFolder) throw new NotSupportedException("Folders can't be duplicated here.");
        var bytes = await ReadAsync(entry, cancellationToken).ConfigureAwait(false);
        await WriteAsync(newPath, bytes, new SongWriteMetadata { SongName = entry.SongName, SongAuthor = entry.SongAuthor, Bpm = entry.Bpm },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Whether a person can type a path to go to.</summary>
    bool AcceptsTypedPaths => false;

    /// <summary>A path as the person would type it.</summary>
    string TypedPathFor(string path) => path ?? "";

    /// <summary>The folder (and file) a typed path names.</summary>
    TypedPathResolution ResolveTypedPath(string typed, string currentFolder)
        => TypedPathResolution.Fail("Paths can't be typed here; pick a folder from the list.");

    /// <summary>
    /// Where a name typed into the save box saves to. A name with folders in it ("Live/set") is taken from
    /// the current folder; the extension is added when it is missing.
    /// </summary>
    SaveNameResolution ResolveSaveName(string typed, string currentFolder, string extension)
        => TypedPath.ResolveRelativeSaveName(typed, currentFolder, extension);
}

/// <summary>What a storage lets a person do.</summary>
[Flags]
public enum StorageCapabilities
{
    None = 0,
    Browse = 1,
    Read = 2,
    Write = 4,
    Delete = 8,
    Move = 16,
    CreateFolder = 32,
}

/// <summary>One folder or file in a storage listing.</summary>
public sealed class StorageEntry
{
    /// <summary>The storage's path for it, which listing and saving use.</summary>
    public string Path { get; init; } = "";
    /// <summary>The name shown, a file's with its extension.</summary>
    public string Name { get; init; } = "";
    public bool IsFolder { get; init; }
    /// <summary>What reads it back (a real file, an id); null when <see cref="Path"/> does.</summary>
    public string? Handle { get; init; }
    /// <summary>Its size in bytes; -1 when unknown.</summary>
    public long Size { get; init; } = -1;
    public DateTime? LastModified { get; init; }
    /// <summary>The song's own name, when the storage knows it without opening the file.</summary>
    public string? SongName { get; init; }
    public string? SongAuthor { get; init; }
    public int? Bpm { get; init; }
    /// <summary>A line about it, shown under the name.</summary>
    public string? Description { get; init; }
    /// <summary>The product whose art stands for it; empty for none.</summary>
    public Guid ArtProductId { get; init; }
}

/// <summary>A folder's contents, or why they couldn't be listed.</summary>
public sealed class StorageListing
{
    public IReadOnlyList<StorageEntry> Entries { get; init; } = [];
    /// <summary>Why the folder couldn't be listed; null when it was.</summary>
    public string? Error { get; init; }
    /// <summary>True when the listing is what was stored last time, the storage itself being out of reach.</summary>
    public bool FromCache { get; init; }
    /// <summary>Why the stored listing was used.</summary>
    public string? CacheReason { get; init; }
}

/// <summary>What a song is, as known when it is saved: the storage may list it by these.</summary>
public sealed class SongWriteMetadata
{
    public string? SongName { get; init; }
    public string? SongAuthor { get; init; }
    public int? Bpm { get; init; }
}

/// <summary>Where a typed path leads: a folder, and a file in it when the path ended on one.</summary>
public sealed class TypedPathResolution
{
    public string? Folder { get; init; }
    public string? FileName { get; init; }
    /// <summary>Why the path leads nowhere; null when it leads somewhere.</summary>
    public string? Error { get; init; }

    public static TypedPathResolution Fail(string error) => new() { Error = error };
}

/// <summary>
/// Where a name typed into the save box leads: a file to save (its path, name and folder), a folder to go
/// to instead (only <see cref="Folder"/>), or why neither.
/// </summary>
public sealed class SaveNameResolution
{
    /// <summary>The path to save to; null when the name led to a folder, or nowhere.</summary>
    public string? SavePath { get; init; }
    public string? FileName { get; init; }
    public string? Folder { get; init; }
    public string? Error { get; init; }

    public static SaveNameResolution Fail(string error) => new() { Error = error };
}

/// <summary>Turns typed paths and save names into places, for storages on a file system and for ones with "/" paths.</summary>
public static class TypedPath
{
    /// <summary>
    /// A typed path made whole: quotes and spaces around it gone, "~" as the home folder, a relative path
    /// taken from <paramref name="currentFolder"/>. Null when nothing was typed, or it is relative with no
    /// folder to take it from.
    /// </summary>
    public static string? Clean(string? typed, string? currentFolder, string? home)
    {
        var text = (typed ?? "").Trim().Trim('"', '\'').Trim();
        if (text.Length == 0) return null;
        if (text == "~" || text.StartsWith("~/", StringComparison.Ordinal) || text.StartsWith("~\\", StringComparison.Ordinal))
        {
            if (string.IsNullOrEmpty(home)) return null;
            text = text.Length == 1 ? home : System.IO.Path.Combine(home, text[2..]);
        }
        if (System.IO.Path.IsPathRooted(text)) return text;
        if (string.IsNullOrEmpty(currentFolder) || !System.IO.Path.IsPathRooted(currentFolder)) return null;
        return System.IO.Path.Combine(currentFolder, text);
    }

    /// <summary>
    /// Where a save name typed on a file system leads. A name that is an existing folder (by
    /// <paramref name="isFolder"/>) leads there; otherwise it is a file, given <paramref name="extension"/>
    /// when it has none, in the current folder or the folder the name spells out.
    /// </summary>
    public static SaveNameResolution ResolveSaveName(string? typed, string? currentFolder, string? home,
        string extension, Func<string, bool> isFolder)
    {
        var text = (typed ?? "").Trim();
        if (text.Length == 0) return SaveNameResolution.Fail("Type a name for the song.");
        var full = Clean(text, currentFolder, home);
        if (full is null)
            return SaveNameResolution.Fail("Choose a folder to save into first.");
        if (isFolder(full)) return new SaveNameResolution { Folder = full };
        var folder = System.IO.Path.GetDirectoryName(full);
        var name = System.IO.Path.GetFileName(full);
        if (string.IsNullOrEmpty(folder)) return SaveNameResolution.Fail("Choose a folder to save into first.");
        if (!isFolder(folder)) return SaveNameResolution.Fail("There is no folder \"" + folder + "\".");
        return FileIn(folder, name, extension, (f, n) => System.IO.Path.Combine(f, n));
    }

    /// <summary>
    /// Where a save name leads in a storage whose paths are "/"-separated from its top: folders in the name
    /// are taken from the current folder, and the file gets <paramref name="extension"/> when it has none.
    /// </summary>
    public static SaveNameResolution ResolveRelativeSaveName(string? typed, string? currentFolder, string extension)
    {
        var text = (typed ?? "").Trim().Replace('\\', '/');
        if (text.Length == 0) return SaveNameResolution.Fail("Type a name for the song.");
        var parts = new List<string>((currentFolder ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries));
        if (text.StartsWith('/')) parts.Clear();
        foreach (var part in text.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".") continue;
            if (part == "..")
            {
                if (parts.Count == 0) return SaveNameResolution.Fail("That goes above the top folder.");
                parts.RemoveAt(parts.Count - 1);
                continue;
            }
            parts.Add(part);
        }
        if (parts.Count == 0 || text.EndsWith('/'))
            return new SaveNameResolution { Folder = string.Join("/", parts) };
        var name = parts[^1];
        parts.RemoveAt(parts.Count - 1);
        return FileIn(string.Join("/", parts), name, extension, (f, n) => f.Length == 0 ? n : f + "/" + n);
    }

    private static SaveNameResolution FileIn(string folder, string name, string extension, Func<string, string, string> join)
    {
        if (name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(['/', '\\', ':', '*', '?', '"', '<', '>', '|']) >= 0)
            return SaveNameResolution.Fail("A file name can't hold \\ / : * ? \" < > or |.");
        if (name.Trim('.').Length == 0) return SaveNameResolution.Fail("Type a name for the song.");
        if (!string.IsNullOrEmpty(extension) && !name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            name += extension;
        return new SaveNameResolution { SavePath = join(folder, name), FileName = name, Folder = folder };
    }
}
