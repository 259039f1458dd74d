/*
 * Offers a folder of audio files on this computer as a wave source. ConnectAsync picks the stored
 * folder setting, or the music folder when none is stored, and sets Root; browsing and searching
 * then run on a worker thread through Task.Run, and fetching decodes a file on request. Browse
 * lists one folder's visible sub-folders and its audio files, while Search walks every sub-folder
 * and matches words against file names. Each item's id is its path relative to Root and its handle
 * is its full path. FolderFor, Inside and IsUnder keep every folder and file that is reached under
 * Root.
 */
using Selbevex.Legacy.Audio;

namespace Selbevex.Services.Providers.LocalFolder;

/// <summary>
/// A folder of the person's own samples on this computer, offered as a wave source: its sub-folders are
/// browsed, its audio files (WAV, FLAC, Ogg Vorbis, MP3) listed, searched by name and decoded on request.
/// Item ids are paths relative to the folder; an item's handle is the file's full path.
/// </summary>
public sealed class LocalFolderService : ServiceBase, IWaveSource
{
    public const string ServiceId = "local-folder";
    /// <summary>The setting the folder is stored under.</summary>
    public const string FolderSetting = "folder";

    /// <summary>
    /// Search stops walking once this many files match, so the cut follows enumeration order and
    /// the kept matches are only sorted by name afterwards.
    /// </summary>
    private const int MaxSearchResults = 500;
    /// <summary>
    /// A file counts as audio by its extension alone, compared case-insensitively; whether it
    /// really decodes is only found out in GetAudioAsync.
    /// </summary>
    private static readonly string[] AudioExtensions = [".wav", ".flac", ".ogg", ".mp3"];

    public override string Id => ServiceId;
    public override string Name => "Samples folder";
    public override string Description => "Loops and samples from a folder on this computer.";
    public override string? Website => null;
    public override ServiceCapabilities Capabilities => ServiceCapabilities.AudioLibrary;

    public override IReadOnlyList<ServiceSettingDescriptor> Settings { get; } =
    [
        new ServiceSettingDescriptor
        {
            Key = FolderSetting,
            Label = "Folder",
            Kind = ServiceSettingKind.Folder,
            Hint = "The folder your samples are in. Its sub-folders are browsed too.",
            DefaultValue = DefaultFolder(),
            RequiredToConnect = true,
        },
    ];

    /// <summary>The folder in use; null until connected to one that exists.</summary>
    public string? Root { get; private set; }

    public override Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // A missing host or an empty stored value falls back to the music folder, but a stored
        // value of only spaces is kept and then fails the whitespace check below.
        var folder = HostEnvironment?.GetSetting(Id, FolderSetting) is { Length: > 0 } stored ? stored : DefaultFolder();
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            Root = null;
            LastError = string.IsNullOrWhiteSpace(folder)
                ? "Choose the folder your samples are in."
                : "There is no folder \"" + folder + "\" — choose the one your samples are in.";
            State = ServiceConnectionState.Error;
            return Task.CompletedTask;
        }
        // Root is made absolute so that IsUnder can compare it by prefix with other paths resolved
        // by Path.GetFullPath.
        Root = Path.GetFullPath(folder);
        LastError = null;
        State = ServiceConnectionState.Connected;
        return Task.CompletedTask;
    }

    public override Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // With Root cleared, browse and search answer with an error and GetAudioAsync refuses
        // every handle.
        Root = null;
        return base.DisconnectAsync(cancellationToken);
    }

    public WaveSearchType SearchType => WaveSearchType.Text;

    public Task<WaveResults> BrowseAsync(WaveQuery query, CancellationToken cancellationToken = default)
        => Task.Run(() => Browse(query, cancellationToken), cancellationToken);

    public Task<WaveResults> SearchAsync(WaveQuery query, CancellationToken cancellationToken = default)
        => Task.Run(() => Search(query, cancellationToken), cancellationToken);

    public Task<WaveAudio?> GetPreviewAsync(WaveItem item, CancellationToken cancellationToken = default)
        => GetAudioAsync(item, cancellationToken);

    public async Task<WaveAudio?> GetAudioAsync(WaveItem item, CancellationToken cancellationToken = default)
    {
        // The handle is a file path, so it is checked against Root again before the file is read.
        if (item?.Handle is not string path || !Inside(path))
        {
            LastError = "That sample is not in the samples folder.";
            return null;
        }
        try
        {
            var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            var decoded = ExternalAudioDecoder.Decode(bytes, Path.GetFileName(path));
            if (decoded is null)
            {
                LastError = "\"" + Path.GetFileName(path) + "\" is not audio this program reads.";
                return null;
            }
            return new WaveAudio
            {
                Left = decoded.Left, Right = decoded.Right, SampleRate = decoded.SampleRate,
                Acid = Core.SampleTempoTags.FromWavFile(bytes),
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            LastError = "Couldn't read \"" + Path.GetFileName(path) + "\": " + Describe(e);
            return null;
        }
    }

    private WaveResults Browse(WaveQuery query, CancellationToken cancellationToken)
    {
        // The message from a failed connect is reused when there is one.
        if (Root is not { } root) return new WaveResults { Error = LastError ?? "Choose the folder your samples are in." };
        var folder = FolderFor(root, query.NodeId);
        if (folder is null) return new WaveResults { Error = "That folder is not in the samples folder." };
        try
        {
            var nodes = new List<WaveBrowseNode>();
            foreach (var directory in Directory.EnumerateDirectories(folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var info = new DirectoryInfo(directory);
                // Hidden, system and dot-named folders are left out; files in the folder are not
                // filtered by these attributes.
                if ((info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0 || info.Name.StartsWith('.')) continue;
                nodes.Add(new WaveBrowseNode { Id = Relative(root, directory), Name = info.Name });
            }
            // Only the folder's own files are listed here; files in sub-folders appear when their
            // node is browsed.
            var items = Directory.EnumerateFiles(folder)
                .Where(IsAudio)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .Select(f => ItemFor(root, f))
                .ToList();
            return new WaveResults { Nodes = nodes, Items = items };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new WaveResults { Error = "Couldn't read the folder: " + Describe(e) };
        }
    }

    private WaveResults Search(WaveQuery query, CancellationToken cancellationToken)
    {
        if (Root is not { } root) return new WaveResults { Error = LastError ?? "Choose the folder your samples are in." };
        // Every word must appear somewhere in the name without its extension; empty text gives no
        // words, so every audio file matches until the cap.
        var words = (query.Text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Unlike Browse, a node id that is missing, or that leads outside Root, does not give an
        // error: the search falls back to the whole root.
        var folder = FolderFor(root, query.NodeId) ?? root;
        var items = new List<WaveItem>();
        try
        {
            // IgnoreInaccessible makes unreadable sub-folders get skipped instead of ending the
            // search with an exception.
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            foreach (var file in Directory.EnumerateFiles(folder, "*", options))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsAudio(file)) continue;
                var name = Path.GetFileNameWithoutExtension(file);
                if (!words.All(w => name.Contains(w, StringComparison.OrdinalIgnoreCase))) continue;
                items.Add(ItemFor(root, file));
                if (items.Count >= MaxSearchResults) break;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new WaveResults { Error = "Couldn't search the folder: " + Describe(e) };
        }
        return new WaveResults { Items = items.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList() };
    }

    /// <summary>
    /// Collection is the name of the file's own parent folder; Handle keeps the full path for
    /// GetAudioAsync.
    /// </summary>
    private static WaveItem ItemFor(string root, string file) => new()
    {
        Id = Relative(root, file),
        Name = Path.GetFileNameWithoutExtension(file),
        Collection = Path.GetFileName(Path.GetDirectoryName(file)),
        Licence = WaveLicence.Unknown,
        Handle = file,
    };

    /// <summary>The folder a node id names, or null when it would lead out of the root.</summary>
    private static string? FolderFor(string root, string? nodeId)
    {
        if (string.IsNullOrEmpty(nodeId)) return root;
        // GetFullPath resolves "..", so with root "/m" the node "../x" becomes "/x", which is not
        // under the root and gives null; an absolute node id replaces the root in Combine and is
        // caught the same way.
        var full = Path.GetFullPath(Path.Combine(root, nodeId));
        return IsUnder(root, full) && Directory.Exists(full) ? full : null;
    }

    private bool Inside(string path) => Root is { } root && IsUnder(root, Path.GetFullPath(path));

    private static bool IsUnder(string root, string full)
    {
        // Paths are compared case-insensitively on Windows and macOS, and exactly elsewhere.
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // The separator is added so that "/music2/a" is not taken as lying under "/music"; the
        // root itself matches through the equality test.
        var withSeparator = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        return string.Equals(full, root, comparison) || full.StartsWith(withSeparator, comparison);
    }

    /// <summary>
    /// Ids use forward slashes on every platform; FolderFor later combines them back onto the root.
    /// </summary>
    private static string Relative(string root, string path) => Path.GetRelativePath(root, path).Replace('\\', '/');

    private static bool IsAudio(string file) => AudioExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase);

    /// <summary>The folder used until one is chosen: the person's music folder.</summary>
    private static string DefaultFolder() => Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
}
