using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Selbevex.Services;

namespace RalriTor.Data;

/// <summary>
/// The computer's own file system - selbevex's oldest save target, and for many people still the only
/// one. It sits in the catalog so every picker is one listing a folder rather than three surfaces
/// growing a shared mode the cloud services have no opinion on.
/// 
/// Paths are what the rest of the app already keys on, so nothing caching a song moves to any other
/// storage (the legacy library rows, the recent-files list).
/// </summary>
public sealed class LocalDiskService : ServiceBase, ISongStorage
{
    public const string ServiceId = "local-disk";

    public override string Id => ServiceId;
    public override string Name => "This computer";
    public override string Description => "Songs saved on this machine.";
    public override string Website => null;
    public override ServiceCapabilities Capabilities => ServiceCapabilities.Storage;
    public override IServiceAuthenticator Authenticator => null;

    public override Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        State = ServiceConnectionState.Connected;
        LastError = null;
        return Task.CompletedTask;
    }

    // ===== Catalog storage =====

    public IReadOnlyList<string> ReadableExtensions => new[] { ".ezproj", ".eez", ".eee" };
    public bool ListsSongsOnly => false;

    public StorageCapabilities StorageCapabilities => StorageCapabilities.Browse
        | StorageCapabilities.Read | StorageCapabilities.Write | StorageCapabilities.Delete
        | StorageCapabilities.Move | StorageCapabilities.CreateFolder;

    private static IEnumerable<StorageEntry> RootEntries()
    {
        // Where people actually save: not `/`. Special folders come first and only ones that exist.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        (string, Environment.SpecialFolder)[] wanted =
        {
            ("Documents", Environment.SpecialFolder.MyDocuments),
            ("Desktop", Environment.SpecialFolder.Desktop),
            ("Music", Environment.SpecialFolder.MyMusic),
        };
        // seen stops a path from showing twice, for example two special folders resolving to the
        // same place, or a drive root equal to one of them.
        foreach (var (label, special) in wanted)
        {
            var path = Environment.GetFolderPath(special);
            // An empty path means the platform has no such folder. Folders that don't exist are
            // skipped rather than listed dead.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path) || !seen.Add(path)) continue;
            yield return new StorageEntry { Path = path, Name = label, IsFolder = true, Handle = path };
        }
        // Every drive, so a second disk or a USB stick is reachable without typing.
        foreach (var drive in SafeDrives())
        {
            var path = drive.RootDirectory.FullName;
            if (!seen.Add(path)) continue;
            // Example: label "Backup" with root "D:\" shows "Backup (D:)". A drive with no label
            // shows its root path.
            var label = string.IsNullOrWhiteSpace(drive.VolumeLabel)
                ? path
                : drive.VolumeLabel + " (" + path.TrimEnd('\\') + ")";
            yield return new StorageEntry { Path = path, Name = label, IsFolder = true, Handle = path };
        }
    }

    private static IEnumerable<DriveInfo> SafeDrives()
    {
        DriveInfo[] drives;
        // If drives can't be read, the top list still shows the special folders.
        try { drives = DriveInfo.GetDrives(); }
        catch (Exception) { yield break; }
        foreach (var drive in drives)
        {
            bool ready;
            // IsReady can throw. Such a drive counts as not ready and is left out, like an empty
            // card reader.
            try { ready = drive.IsReady; }
            catch (Exception) { ready = false; }
            if (ready) yield return drive;
        }
    }

    /// <summary>
    /// "C:" is the drive's current DIRECTORY, not its root - GetFullPath("C:") has handed back
    /// "C:\Users\...\currently-open-folder" since .NET Core 2.1, which is how a project opened off the
    /// disk listed its own contents instead of folder names. Normalise to the root before any of it.
    /// </summary>
    private static string AtDriveRoot(string path)
    {
        // Only the exact form letter plus colon changes: "C:" becomes "C:" plus the separator.
        // "C:foo" and longer paths pass through untouched.
        return path != null && path.Length == 2 && path[1] == ':' && char.IsLetter(path[0])
            ? path + Path.DirectorySeparatorChar
            : path;
    }

    public Task<StorageListing> ListAsync(string path, CancellationToken cancellationToken = default)
    {
        // Blocking file IO must leave the game loop: every other service puts its round trip on a
        // task, and a friend's project on a USB stick must not be the one thing that stutters.
        return Task.Run(() => List(path, cancellationToken), cancellationToken);
    }

    private static StorageListing List(string path, CancellationToken cancellationToken)
    {
        // No path means the list of places, not a real folder.
        if (string.IsNullOrEmpty(path))
        {
            return new StorageListing { Entries = RootEntries().ToList() };
        }
        path = AtDriveRoot(path);
        try
        {
            var entries = new List<StorageEntry>();
            // EnumerateDirectories is lazy: the first item is what pays for the OS call, so this whole
            // block runs on whichever thread iterates. Callers must be off the game loop.
            foreach (var dir in Directory.EnumerateDirectories(path))
            {
                // Checked for every item, so a cancel stops a long folder partway and propagates
                // instead of becoming Error.
                cancellationToken.ThrowIfCancellationRequested();
                var info = new DirectoryInfo(dir);
                // Hidden/system folders are noise in a save dialog; they are still reachable by typing.
                if ((info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                entries.Add(new StorageEntry
                {
                    Path = dir,
                    Name = info.Name,
                    IsFolder = true,
                    LastModified = info.LastWriteTime,
                    Handle = dir,
                });
            }
            foreach (var file in Directory.EnumerateFiles(path))
            {
                cancellationToken.ThrowIfCancellationRequested();
                StorageEntry entry;
                try
                {
                    var info = new FileInfo(file);
                    entry = new StorageEntry
                    {
                        Path = file,
                        Name = info.Name,
                        IsFolder = false,
                        Size = info.Length,
                        LastModified = info.LastWriteTime,
                        Handle = file,
                    };
                }
                catch (Exception)
                {
                    continue; // vanished between listing and stat
                }
                entries.Add(entry);
            }
            // Entries are not sorted here: folders come first, then files, each in the order the
            // OS returns them.
            return new StorageListing { Entries = entries };
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // A folder that can't be read reports why, rather than listing as empty.
            return new StorageListing { Error = ex.Message };
        }
    }

    public async Task<byte[]> ReadAsync(StorageEntry entry, CancellationToken cancellationToken = default)
    {
        // Handle wins when it is set. Path is the fallback for entries built without one.
        return await File.ReadAllBytesAsync(entry.Handle ?? entry.Path, cancellationToken).ConfigureAwait(false);
    }

    public async Task WriteAsync(string path, byte[] content, SongWriteMetadata metadata, CancellationToken cancellationToken = default)
    {
        // "This computer" lists the places songs live - it is not itself a place. Without a drive or a
        // Documents/Desktop/Music to start from, GetDirectoryName("Music") is "", Directory.CreateDirectory("")
        // is a silent no-op, and the whole file falls through to the CURRENT WORKING DIRECTORY - on a
        // bundled app that is "/", i.e. "/Music/x.ezproj", read-only on a Mac, and the user is handed
        // the raw kernel error "Read-only file system /Music". A save into no folder is a save nowhere;
        // say that, in English.
        if (!Path.IsPathRooted(path))
        {
            throw new IOException("Choose a folder to save into first — \"This computer\" is a list of places, not a folder.");
        }
        path = AtDriveRoot(path);
        // For a drive root GetDirectoryName is null, so there is no parent to create.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        try
        {
            // Project bytes go to a sibling .tmp then an atomic rename, so an interrupted write can't
            // leave a half-file behind.
            await AtomicFile.WriteAllBytesAsync(
                path, content, AtomicFile.IsProjectPath(path), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // Name the folder that refused, in words, instead of the raw framework message.
            throw new IOException(
                "Windows won't let anything be written to \"" + (directory ?? path) + "\". " +
                "Try Documents, or another folder of your own.", ex);
        }
    }

    public Task DeleteAsync(StorageEntry entry, CancellationToken cancellationToken = default)
    {
        var path = entry.Handle ?? entry.Path;
        // recursive: true also removes everything inside the folder.
        if (entry.IsFolder) Directory.Delete(path, recursive: true);
        else File.Delete(path);
        return Task.CompletedTask;
    }

    public Task MoveAsync(StorageEntry entry, string newPath, CancellationToken cancellationToken = default)
    {
        var from = entry.Handle ?? entry.Path;
        var to = AtDriveRoot(newPath);
        var directory = Path.GetDirectoryName(to);
        // The destination's parent folders are created first, so a move into a new folder does not
        // fail for lack of one.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        try
        {
            if (entry.IsFolder) Directory.Move(from, to);
            else File.Move(from, to);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // Keep the entry and the destination folder in the message, not just the raw failure.
            throw new IOException(
                "Couldn't move \"" + entry.Name + "\" to \"" + (directory ?? to) + "\": " + ex.Message, ex);
        }
        return Task.CompletedTask;
    }

    public Task CreateFolderAsync(string path, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(AtDriveRoot(path));
        return Task.CompletedTask;
    }

    public Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default)
    {
        // Only files count. A path to an existing folder gives false.
        return Task.FromResult(File.Exists(AtDriveRoot(path)));
    }

    public bool AcceptsTypedPaths => true;

    public string TypedPathFor(string path)
    {
        // Both separators become the platform's own. On a Mac, for example, "a\\b" becomes "a/b".
        return string.IsNullOrEmpty(path) ? "" : AtDriveRoot(path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar));
    }

    public TypedPathResolution ResolveTypedPath(string typed, string currentFolder)
    {
        var cleaned = TypedPath.Clean(typed, AtDriveRoot(currentFolder),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        // null from Clean means the text could not be turned into a full path. The message depends
        // on whether anything was typed at all.
        if (cleaned == null)
        {
            return TypedPathResolution.Fail(string.IsNullOrWhiteSpace(typed)
                ? "Type or paste a folder or file path."
                : "Type the whole path, starting from a drive or /.");
        }
        string full;
        try
        {
            // GetFullPath throws on malformed input, which is reported as "not a path" instead of
            // escaping.
            full = Path.GetFullPath(AtDriveRoot(cleaned));
        }
        catch (Exception)
        {
            return TypedPathResolution.Fail("That isn't a path: " + typed.Trim());
        }
        // An existing folder wins. An existing file is split into its containing folder and its
        // file name.
        if (Directory.Exists(full)) return new TypedPathResolution { Folder = full };
        if (File.Exists(full))
        {
            return new TypedPathResolution { Folder = Path.GetDirectoryName(full), FileName = Path.GetFileName(full) };
        }
        // The message shows the resolved full path, not the raw typed text.
        return TypedPathResolution.Fail("Can't find \"" + full + "\".");
    }

    public SaveNameResolution ResolveSaveName(string typed, string currentFolder, string extension)
    {
        return TypedPath.ResolveSaveName(
            typed, string.IsNullOrEmpty(currentFolder) ? "" : AtDriveRoot(currentFolder),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), extension,
            path => Directory.Exists(AtDriveRoot(path)));
    }

    private static class BrowserStore
    {
        public static string Get(string key) => DesktopStore.Get(key);

        public static void Set(string key, string value) => DesktopStore.Set(key, value);
    }
}
