using System.Runtime.CompilerServices;
using System.Text;
using RalriTor.Audio;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// The open song and everything that hangs on it: its edit history and unsaved state, where it was
/// opened from, the renderer that plays it, the loops it needs decoded and the waveform faces the
/// views draw. Every screen reaches the song through here.
/// </summary>
public static partial class SongRepository
{
    /// <summary>Where the repository is with the song.</summary>
    public enum LoadState
    {
        /// <summary>No song is open.</summary>
        None,
        /// <summary>A song is being read.</summary>
        Loading,
        /// <summary>A song is open and its renderer built.</summary>
        Ready,
        /// <summary>The last song could not be opened.</summary>
        Failed,
    }

    private static readonly ConditionalWeakTable<Song, EditHistory> histories = new();
    private static readonly SongSaveState saveState = new();

    /// <summary>The open song; null before one is opened.</summary>
    public static Song? Song { get; private set; }

    public static LoadState State { get; private set; }

    /// <summary>What the repository is doing, in words: the status line's text while no song plays.</summary>
    public static string StatusText { get; private set; } = "no song open";

    /// <summary>The file the song was opened from or last saved to; null for a new or service song.</summary>
    public static string? CurrentProjectPath { get; private set; }

    /// <summary>The service that stores the song; null for a song on this computer.</summary>
    public static string? CurrentServiceId { get; private set; }

    /// <summary>The song's path inside <see cref="CurrentServiceId"/>.</summary>
    public static string? CurrentServicePath { get; private set; }

    /// <summary>The open song's edit history; null with no song.</summary>
    public static EditHistory? CurrentHistory => Song == null ? null : GetOrCreateHistory(Song);

    /// <summary>Whether the open song has changes that have not been saved.</summary>
    public static bool IsSongDirty => saveState.IsDirty(Song, CurrentHistory);

    /// <summary>A value that changes whenever the unsaved state could have changed.</summary>
    public static object DirtyMarker => saveState.Marker(Song, CurrentHistory);

    /// <summary>Marks a change the edit history does not hold (settings, a conversion) as unsaved.</summary>
    public static void MarkSongDirty() => saveState.MarkDirty();

    /// <summary>
    /// Lets the open song's unsaved changes go, as Discard says: the song goes back to its last save through the
    /// history, and nothing asks about them again. When the history no longer holds the save, nothing is taken
    /// back and the song stays unsaved.
    /// </summary>
    public static void DiscardChanges()
    {
        if (saveState.Revert(CurrentHistory))
            saveState.MarkSaved(StampSave(), Song);
    }

    /// <summary>The edit history of <paramref name="song"/>, made the first time it is asked for.</summary>
    public static EditHistory GetOrCreateHistory(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        return histories.GetValue(song, s =>
        {
            var history = new EditHistory(s);
            saveState.Attach(history);
            return history;
        });
    }

    /// <summary>Says a song is being read, so the screens wait rather than showing the last one.</summary>
    public static void BeginLoading(string status)
    {
        State = LoadState.Loading;
        StatusText = string.IsNullOrWhiteSpace(status) ? "loading a song" : status;
    }

    /// <summary>Says the song being read could not be opened; the song open before stays open.</summary>
    public static void LoadFailed(string reason)
    {
        State = Song == null ? LoadState.Failed : LoadState.Ready;
        StatusText = "could not open the song: " + (string.IsNullOrWhiteSpace(reason) ? "unknown reason" : reason);
    }

    /// <summary>
    /// Opens <paramref name="song"/> as a freshly read song: it becomes the open song with nothing unsaved,
    /// remembers where it came from (a file, or a path inside a service), and joins the recent list.
    /// </summary>
    public static void Open(Song song, string? projectPath = null, string? serviceId = null,
        string? servicePath = null, string? serviceName = null)
    {
        ArgumentNullException.ThrowIfNull(song);
        SwitchToSong(song);
        CurrentProjectPath = string.IsNullOrEmpty(projectPath) ? null : projectPath;
        CurrentServiceId = string.IsNullOrEmpty(serviceId) ? null : serviceId;
        CurrentServicePath = string.IsNullOrEmpty(servicePath) ? null : servicePath;
        saveState.Reset();
        Remember(song, serviceName);
    }

    /// <summary>
    /// Makes <paramref name="song"/> the open song and builds its renderer from scratch: the way a new
    /// song comes in, and the way a song's tempo or timing change takes effect (the loops already decoded
    /// are kept). A different song than the one open starts with nothing unsaved and drops the last song's
    /// waveforms.
    /// </summary>
    public static void SwitchToSong(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        bool newSong = !ReferenceEquals(song, Song);
        if (newSong)
        {
            saveState.Reset();
            ClearFaces();
            PeaksCache.Clear();
            CurrentProjectPath = null;
            CurrentServiceId = null;
            CurrentServicePath = null;
        }
        Song = song;
        GetOrCreateHistory(song);
        SongRehydration.Rehydrate(song);

        var previous = Renderer;
        var renderer = new NaiveSongRenderer(song, SongAudioBridge.EngineRate);
        if (!newSong && previous != null)
            foreach (var key in renderer.NeededLoops)
                if (previous.TryGetLoopPcm(key, out var left, out var right) && left.Length > 0)
                    renderer.SetLoopPcm(key, left, right);
        Renderer = renderer;
        SongAudioBridge.AttachRenderer(renderer, song);
        ExternalWaveImport.Rehydrate(song);

        State = LoadState.Ready;
        StatusText = "\"" + (string.IsNullOrWhiteSpace(song.Name) ? "Untitled" : song.Name) + "\" open";
        StartLoopDecodes(renderer);
        EnsureAllPatternFaces();
    }

    /// <summary>
    /// Takes the song's saved state now, for a save about to be written; hand it to <see cref="MarkSaved"/>
    /// once the write has succeeded, so changes made meanwhile still count as unsaved.
    /// </summary>
    public static SaveStamp StampSave() => saveState.Stamp(Song, CurrentHistory);

    /// <summary>
    /// Records a finished save: the stamped state is what is on disk (or in the service) now, and the
    /// song lives at the given place from here on.
    /// </summary>
    public static void MarkSaved(SaveStamp stamp, string? projectPath, string? serviceId = null,
        string? servicePath = null, string? serviceName = null)
    {
        if (stamp.Song is null || !ReferenceEquals(stamp.Song, Song)) return;
        saveState.MarkSaved(stamp, Song);
        CurrentProjectPath = string.IsNullOrEmpty(projectPath) ? null : projectPath;
        CurrentServiceId = string.IsNullOrEmpty(serviceId) ? null : serviceId;
        CurrentServicePath = string.IsNullOrEmpty(servicePath) ? null : servicePath;
        Remember(stamp.Song, serviceName);
    }

    /// <summary>
    /// Saves the open song to <paramref name="path"/>: captured now on the calling thread, written in the
    /// background (beside the file, then moved over it), and marked saved once the write succeeds.
    /// </summary>
    public static async Task<bool> SaveToFileAsync(string path)
    {
        var song = Song;
        if (song == null || string.IsNullOrWhiteSpace(path)) return false;
        var stamp = StampSave();
        byte[] bytes = Encoding.UTF8.GetBytes(SongSerializer.Serialize(song));
        bool written = await SongSaves.Run(() => WriteWhole(path, bytes)).ConfigureAwait(true);
        if (!written) return false;
        MarkSaved(stamp, path);
        return true;
    }

    private static bool WriteWhole(string path, byte[] bytes)
    {
        try
        {
            AtomicFile.WriteAllBytesAsync(path, bytes, AtomicFile.IsProjectPath(path)).GetAwaiter().GetResult();
            Console.WriteLine($"[save] wrote {bytes.Length / 1024} KB to {path}");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[save] could not write {path}: {ex.Message}");
            return false;
        }
    }

    /// <summary>Puts the open song at the top of the recent list, when it lives somewhere it can be opened from again.</summary>
    private static void Remember(Song song, string? serviceName)
    {
        string path = CurrentServicePath ?? CurrentProjectPath ?? "";
        if (path.Length == 0) return;
        RecentProjects.Remember(new RecentProjects.Entry
        {
            Name = string.IsNullOrWhiteSpace(song.Name) ? Path.GetFileNameWithoutExtension(path) : song.Name,
            Path = path,
            LocalPath = CurrentProjectPath ?? "",
            ServiceId = CurrentServiceId ?? "",
            ServiceName = CurrentServiceId == null ? "" : serviceName ?? CurrentServiceId,
            Opened = DateTime.UtcNow,
        });
    }
}
