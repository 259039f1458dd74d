// Stand-in for: selbevex central's online song storage and song sharing. The account's songs are a folder
// ("songs", then the account's id) under the stand-in's state folder; a shared song is kept in its "Shared"
// folder with its audio.
// See SelbevexCentralService.cs.
namespace Selbevex.Services.Providers.SelbevexCentral;

public sealed partial class SelbevexCentralService : ISongStorage, IPublishTarget
{
    private const string SharedFolder = "Shared";

    // ---- songs kept online --------------------------------------------------------------------------

    public IReadOnlyList<string> ReadableExtensions { get; } = [".ezproj"];
    public bool ListsSongsOnly => false;
    public StorageCapabilities StorageCapabilities => StorageCapabilities.Browse | StorageCapabilities.Read
        | StorageCapabilities.Write | StorageCapabilities.Delete | StorageCapabilities.Move | StorageCapabilities.CreateFolder;

    public Task<StorageListing> ListAsync(string path, CancellationToken cancellationToken = default)
    {
        if (Me is null) return Task.FromResult(new StorageListing { Error = "Sign in to selbevex central to see your songs." });
        var folder = SongPath(path);
        if (!Directory.Exists(folder))
            return Task.FromResult(string.IsNullOrEmpty(path) || string.Equals(path.Trim('/'), "Demos", StringComparison.OrdinalIgnoreCase)
                ? new StorageListing()
                : new StorageListing { Error = "There is no folder \"" + path + "\" in your songs." });
        var entries = new List<StorageEntry>();
        foreach (var directory in Directory.EnumerateDirectories(folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            entries.Add(new StorageEntry
            {
                Path = SongRelative(directory), Name = Path.GetFileName(directory), IsFolder = true,
                Handle = SongRelative(directory), LastModified = Directory.GetLastWriteTime(directory),
            });
        foreach (var file in Directory.EnumerateFiles(folder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var info = new FileInfo(file);
            entries.Add(new StorageEntry
            {
                Path = SongRelative(file), Name = info.Name, Handle = SongRelative(file),
                Size = info.Length, LastModified = info.LastWriteTime,
            });
        }
        return Task.FromResult(new StorageListing { Entries = entries });
    }

    public Task<byte[]> ReadAsync(StorageEntry entry, CancellationToken cancellationToken = default)
    {
        RequireAccount();
        var file = SongPath(entry.Handle ?? entry.Path);
        if (!File.Exists(file)) throw new FileNotFoundException("That song is not in your selbevex central songs.");
        return File.ReadAllBytesAsync(file, cancellationToken);
    }

    public async Task WriteAsync(string path, byte[] content, SongWriteMetadata metadata, CancellationToken cancellationToken = default)
    {
        RequireAccount();
        var file = SongPath(path);
        if (file == SongPath("")) throw new IOException("Name the song to save it.");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temporary = file + ".tmp";
        await File.WriteAllBytesAsync(temporary, content, cancellationToken).ConfigureAwait(false);
        File.Move(temporary, file, overwrite: true);
    }

    public Task DeleteAsync(StorageEntry entry, CancellationToken cancellationToken = default)
    {
        RequireAccount();
        var target = SongPath(entry.Handle ?? entry.Path);
        if (target == SongPath("")) throw new IOException("Your songs folder itself can't be deleted.");
        if (entry.IsFolder) Directory.Delete(target, recursive: true);
        else File.Delete(target);
        return Task.CompletedTask;
    }

    public Task MoveAsync(StorageEntry entry, string newPath, CancellationToken cancellationToken = default)
    {
        RequireAccount();
        var from = SongPath(entry.Handle ?? entry.Path);
        var to = SongPath(newPath);
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        if (entry.IsFolder) Directory.Move(from, to);
        else File.Move(from, to);
        return Task.CompletedTask;
    }

    public Task CreateFolderAsync(string path, CancellationToken cancellationToken = default)
    {
        RequireAccount();
        Directory.CreateDirectory(SongPath(path));
        return Task.CompletedTask;
    }

    public Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default)
        => Task.FromResult(Me is not null && File.Exists(SongPath(path)));

    /// <summary>The file or folder a "/"-separated song path names, kept inside the songs folder.</summary>
    private string SongPath(string? path)
    {
        var root = Path.GetFullPath(Path.Combine(PathIn("songs"), RequireAccount().Id));
        Directory.CreateDirectory(root);
        var full = Path.GetFullPath(Path.Combine(root, (path ?? "").Replace('\\', '/').TrimStart('/')));
        if (full != root && !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new IOException("That path leads out of your songs.");
        return full;
    }

    private string SongRelative(string full) => Path.GetRelativePath(SongPath(""), full).Replace('\\', '/');

    // ---- sharing a song -----------------------------------------------------------------------------

    public string PublishLabel => "Share on selbevex central";
    public bool NeedsRenderedAudio => true;
    public IReadOnlyList<AudioFormat> AudioFormats { get; } = [AudioFormat.Mp3, AudioFormat.OggVorbis];

    /// <summary>
    /// Shares a song: its file and its audio are kept in the account's "Shared" song folder, where the song
    /// lists, with the credits it was sent with.
    /// </summary>
    public async Task<PublishResult> PublishAsync(PublishRequest request, IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (Me is null) return new PublishResult { Success = false, Message = "Sign in to selbevex central to share a song." };
        if (request?.RenderedAudio is not { Length: > 0 } audio)
            return new PublishResult { Success = false, Message = "Nothing was rendered, so there is nothing to share." };
        var stem = FileStem(request.SongName);
        var folder = SongPath(SharedFolder);
        Directory.CreateDirectory(folder);
        var name = stem;
        for (int n = 2; File.Exists(Path.Combine(folder, name + ".ezproj")) || File.Exists(Path.Combine(folder, name + AudioExtension(request.Format))); n++)
            name = stem + " " + n;
        progress?.Report(10);
        await File.WriteAllBytesAsync(Path.Combine(folder, name + AudioExtension(request.Format)), audio, cancellationToken).ConfigureAwait(false);
        progress?.Report(70);
        if (request.Project is { Length: > 0 } project)
            await File.WriteAllBytesAsync(Path.Combine(folder, name + ".ezproj"), project, cancellationToken).ConfigureAwait(false);
        if (request.Attributions.Count > 0)
            await File.WriteAllLinesAsync(Path.Combine(folder, name + ".credits.txt"), request.Attributions, cancellationToken).ConfigureAwait(false);
        progress?.Report(100);
        return new PublishResult
        {
            Success = true,
            Message = "Shared \"" + (string.IsNullOrWhiteSpace(request.SongName) ? name : request.SongName.Trim())
                      + "\" — it is in your selbevex central songs under " + SharedFolder + ".",
        };
    }

    private static string AudioExtension(AudioFormat format) => format switch
    {
        AudioFormat.OggVorbis => ".ogg",
        AudioFormat.Mp3 => ".mp3",
        AudioFormat.Flac => ".flac",
        _ => ".wav",
    };

    private static string FileStem(string? songName)
    {
        var stem = string.IsNullOrWhiteSpace(songName) ? "song" : songName.Trim();
        foreach (char c in Path.GetInvalidFileNameChars()) stem = stem.Replace(c, '-');
        return stem;
    }
}
