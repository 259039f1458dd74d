using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Selbevex.Core;
using Selbevex.Services;

namespace RalriTor.Data;

/// <summary>
/// Finds songs selbevex 3 left behind on this computer.
/// 
/// Two things are worth knowing before you decide this is missing: selbevex 3.0 never saved a song you
/// did not ask it to, and it was never comfortable with a long path after it unpacked an update.
/// Both mean a song the user swears they made may be sitting somewhere this app has never looked.
/// 
/// Found songs become ordinary songs — they are loaded, and the user saves them like any other. They
/// are never written back to selbevex 3's folder.
/// 
/// It is a storage service as well as an importer: the unified dialog lists selbevex 3's own songs
/// folder, reads selbevex 3 natively, and refuses to write (there is nothing there for the app to save
/// to). Recognising an existing .eez stays, because a DRAGGED eez does not know its folder.
/// </summary>
public sealed class LegacySongImportService : ServiceBase, ISongImporter, ISongStorage
{
    public const string ServiceId = "import-selbevex3";

    private readonly string root;
    private readonly bool hasInstall;
    public LegacySongImportService()
    {
        // If there is no LocalApplicationData, root is null. Every later step reads a null root as
        // "no install": no folders, no entries, and every read refused.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        root = string.IsNullOrEmpty(appData) ? null : Path.Combine(appData, "selbevex3");
        // Probe ONCE: this is a catalog surface and the picker re-reads these every frame.
        hasInstall = root != null && SafeSongFolders().Any();
    }

    /// <summary>
    /// selbevex 3 left songs on this computer. Drives the picker sections: the storage one appears ONLY
    /// when this is true, so the common case gains no clutter.
    /// </summary>
    public bool HasInstall => hasInstall;

    /// <summary>Hands an import intent to the app, which owns the file dialog and the Game loop.</summary>
    public static Action<SongImportRequest> Open { get; set; }

    public override string Id => ServiceId;
    public override string Name => "selbevex 3 songs";
    public override string Description => HasInstall
        ? "Import selbevex 3.0 songs (.eez), including the ones selbevex 3 kept on this computer."
        : "Import selbevex 3.0 songs (.eez).";
    public override string Website => null;
    public override ServiceCapabilities Capabilities => HasInstall
        ? ServiceCapabilities.Import | ServiceCapabilities.Storage
        : ServiceCapabilities.Import;
    public override IServiceAuthenticator Authenticator => null;

    public override Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        State = ServiceConnectionState.Connected;
        LastError = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// selbevex 3 makes two file formats that are easy to mix up: .eez projects and selbevex 3.0's other
    /// one (.eee). Both are accepted here.
    /// </summary>
    public string ImportLabel => "selbevex 3 song...";
    public IReadOnlyList<string> ImportExtensions => new[] { ".eez", ".eee" };
    public string UnavailableReason => null;

    public bool NeedsLocalFile => false;

    public bool Recognises(string fileName, byte[] bytes) => RalriTorGame.LooksLegacy(fileName, bytes);

    /// <summary>
    /// Loading needs the wide-open game and its menus, which this does not have. It opens the dialog
    /// and returns null: the app carries the request across a frame of its own, so the user still
    /// lands on a loaded song.
    /// </summary>
    public Task<Song> ImportAsync(SongImportRequest request, CancellationToken cancellationToken = default)
    {
        // Open must be wired up before any import. Without it the request has nowhere to go.
        if (Open == null) throw new InvalidOperationException("The app has not started its legacy import path yet.");
        Open(request);
        // The song arrives through Open, not through this task. The null result is expected.
        return Task.FromResult<Song>(null);
    }

    // --- ISongStorage ------------------------------------------------------
    //
    // One row in the service catalog, two jobs. WHEN is a fact, not configuration: it exists because
    // selbevex 3 was installed and left songs here, so no preference about it belongs anywhere.

    public StorageCapabilities StorageCapabilities => StorageCapabilities.Browse;

    public IReadOnlyList<string> ReadableExtensions => ImportExtensions;
    public bool ListsSongsOnly => true;

    public Task<StorageListing> ListAsync(string path, CancellationToken cancellationToken = default)
    {
        // A null path means the top of the listing, the same as "".
        path ??= "";
        var entries = new List<StorageEntry>();
        // This stops several songs in one sub-folder from each adding the same folder row.
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in AllSongs())
        {
            var dir = ParentOf(entry.Path);
            // Songs whose friendly Path sits directly in this folder. AllSongs builds those paths
            // with '/', so splitting on '/' is enough.
            if (string.Equals(dir, path, StringComparison.OrdinalIgnoreCase))
            {
                entries.Add(entry);
                continue;
            }
            // A library file inside a sub-folder shows its folder as one entry — selbevex 3.0 files songs
            // per project, and burying folders would hide real structure.
            if (path.Length == 0 || dir.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase))
            {
                // Example: path "A" and dir "A/B/C" give "B/C", so next is "B" and folderPath is
                // "A/B". At the top, dir "B/C" gives "B".
                var next = (path.Length == 0 ? dir : dir.Substring(path.Length + 1)).Split('/')[0];
                var folderPath = path.Length == 0 ? next : path + "/" + next;
                if (next.Length > 0 && folders.Add(folderPath))
                {
                    entries.Add(new StorageEntry { Path = folderPath, Name = next, IsFolder = true });
                }
            }
        }
        // Folders come first, then entries by song name (or name), ignoring case. With no root,
        // the entries are empty and Error explains why.
        return Task.FromResult(new StorageListing
        {
            Entries = entries.OrderByDescending(e => e.IsFolder).ThenBy(e => e.SongName ?? e.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            Error = root == null ? "selbevex 3's song folder is only reachable from the desktop app." : null,
        });
    }

    public Task<byte[]> ReadAsync(StorageEntry entry, CancellationToken cancellationToken = default)
    {
        // Only selbevex 3's own file either way: a path from anywhere else arriving here must fail.
        var file = entry?.Handle;
        // Handle is the real UID-named file on disk, not the friendly Path. The file must resolve
        // under root's full path, compared ignoring case.
        if (string.IsNullOrEmpty(file) || !IsInsideRoot(file)) throw new FileNotFoundException("That song is not in selbevex 3's song folder.");
        return File.ReadAllBytesAsync(file, cancellationToken);
    }

    public Task WriteAsync(string path, byte[] content, SongWriteMetadata metadata, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("selbevex 3's own song folder is read-only here.");

    public Task DeleteAsync(StorageEntry entry, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("selbevex 3's own song folder is read-only here.");

    public Task CreateFolderAsync(string path, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("selbevex 3's own song folder is read-only here.");

    /// <summary>
    /// This matches the friendly Path that AllSongs builds, not the file on disk.
    /// </summary>
    public Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default)
        => Task.FromResult(AllSongs().Any(s => string.Equals(s.Path, path, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Every selbevex 3.0 songs folder still on disk. The storage listing and the import availability
    /// check must agree on what exists, so this is the one place that looks.
    /// </summary>
    private IEnumerable<string> SafeSongFolders()
    {
        if (root == null) return System.Array.Empty<string>();
        try
        {
            // ToList runs the enumeration inside the try, so a folder that fails mid-listing
            // counts as no folders. Only folders ending in "_Songs" count.
            return Directory.Exists(root) ? Directory.EnumerateDirectories(root, "*_Songs").ToList() : System.Array.Empty<string>();
        }
        catch (Exception)
        {
            return System.Array.Empty<string>();
        }
    }

    private bool IsInsideRoot(string file)
    {
        try
        {
            var full = Path.GetFullPath(file);
            // Both sides go through GetFullPath, so ".." segments in file collapse before the
            // prefix check.
            return root != null && full.StartsWith(Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Every song in the songs folders, named from its library row where there is one. The .eez on
    /// disk is UID-named, so the real file stays in Handle while Path is the friendly listing key.
    /// </summary>
    private List<StorageEntry> AllSongs()
    {
        var results = new List<StorageEntry>();
        foreach (var songsFolder in SafeSongFolders())
        {
            // A missing or unreadable toc.dat gives an empty map, and every file falls back to its
            // UID stem as its name.
            var toc = ReadToc(Path.Combine(songsFolder, "toc.dat"));
            IEnumerable<string> files;
            // A songs folder that can't be enumerated is skipped, and the others still list.
            try { files = Directory.EnumerateFiles(songsFolder, "*.eez").ToList(); }
            catch (Exception) { continue; }
            foreach (var file in files)
            {
                var stem = Path.GetFileNameWithoutExtension(file);
                // row is null when the stem has no toc entry. The lookup ignores case.
                toc.TryGetValue(stem, out var row);
                // A blank library name falls back to the file stem. Otherwise the name is trimmed.
                var name = string.IsNullOrWhiteSpace(row?.Name) ? stem : row!.Name!.Trim();
                // Example: "\\Proj\\" becomes "Proj". An empty or missing Folder puts the song at
                // the top.
                var folder = (row?.Folder ?? "").Replace('\\', '/').Trim('/');
                // A size of -1 marks a file whose length could not be read.
                long size = -1;
                try { size = new FileInfo(file).Length; } catch (Exception) {}
                // Friendly Path example: folder "Proj" and name "Song" give "Proj/Song.eez". A BPM
                // of zero or less becomes null.
                results.Add(new StorageEntry
                {
                    Path = (folder.Length > 0 ? folder + "/" : "") + name + ".eez",
                    Name = name + ".eez",
                    SongName = name,
                    SongAuthor = row?.Author,
                    Bpm = (row?.BPM ?? 0) > 0 ? row!.BPM : null,
                    LastModified = row?.LastModified,
                    Size = size,
                    Handle = file,
                });
            }
        }
        return results;
    }

    private static string ParentOf(string path)
    {
        var slash = path.LastIndexOf('/');
        // "A/B/c.eez" gives "A/B". A path with no slash belongs to the top, "".
        return slash >= 0 ? path.Substring(0, slash) : "";
    }

    private static Dictionary<string, TocRow> ReadToc(string path)
    {
        var result = new Dictionary<string, TocRow>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(path)) return result;
            // A JSON null document gives an empty list, not an exception.
            var rows = JsonSerializer.Deserialize<List<TocRow>>(File.ReadAllText(path)) ?? new List<TocRow>();
            foreach (var row in rows)
            {
                // Rows without a UID are dropped. A repeated UID keeps the last row.
                if (!string.IsNullOrEmpty(row?.UID)) result[row.UID!] = row;
            }
        }
        catch (Exception ex)
        {
            // An unreadable toc only costs the friendly names. Listing still goes on.
            Console.WriteLine("[import-selbevex3] toc.dat unreadable (" + path + "): " + ex.Message);
        }
        return result;
    }

    /// <summary>selbevex 3.0 toc.dat row — only the fields the picker and storage listing display.</summary>
    private sealed class TocRow
    {
        public string? UID { get; set; }
        public string? Name { get; set; }
        public string? Author { get; set; }
        public string? Folder { get; set; }
        /// <summary>
        /// When BPM is missing from the JSON it stays 0, which the listing turns into no BPM.
        /// </summary>
        public int BPM { get; set; }
        public DateTime? LastModified { get; set; }
    }
}
