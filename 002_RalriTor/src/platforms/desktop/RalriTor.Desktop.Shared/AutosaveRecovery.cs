using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using RalriTor.Data;
using Selbevex.Core;

namespace RalriTor.Data;

/// Keeps a recovery copy of the unsaved song, so the work can be offered back after a
/// crash. The song is captured on the game thread; the disk write happens off it.
public static class AutosaveRecovery
{
    private static RecoveryCopyWriter writer;

    /// <summary>
    /// Created on first use, so the folder is fixed by the root active then; a later
    /// AppDataRoot.Use does not move it.
    /// </summary>
    private static RecoveryCopyWriter Writer =>
        writer ??= new RecoveryCopyWriter(AppDataRoot.Folder("recovery"));

    private static string SongFile => Writer.SongFile;
    private static string MetaFile => Writer.MetaFile;

    /// DirtyMarker of the state already copied out, so an unchanged song is not
    /// rewritten every time. A write that fails leaves the marker in place, so the same
    /// state is retried on the next call.
    private static object lastMarker;

    /// The write in flight, and the marker it is writing. The marker is recorded only
    /// once that write has succeeded.
    private static Task<bool> pending;
    private static object pendingMarker;

    /// Called by the autosave loop. Returns after the capture, not the write.
    public static void WriteIfChanged()
    {
        try
        {
            // A clean song needs no recovery copy: drop the one this instance wrote.
            if (!SongRepository.IsSongDirty && Writer.Owned)
            {
                Clear();
                Console.WriteLine("[recovery] song is clean again; removed its recovery copy");
                return;
            }

            // Settle the last write: true wrote the copy, false left nothing behind.
            if (pending is { IsCompleted: true })
            {
                // Reading Result does not block once IsCompleted is true. Write catches its own
                // exceptions and returns false rather than faulting.
                if (pending.Result) lastMarker = pendingMarker;
                pending = null;
                pendingMarker = null;
            }

            // At most one write is in flight. An edit made meanwhile is caught on a later call,
            // because its marker differs from lastMarker.
            if (pending != null) return; // last round's write is still in flight; don't stack them

            var song = SongRepository.Song;
            if (song == null || !SongRepository.IsSongDirty) return;

            var marker = SongRepository.DirtyMarker;
            if (object.Equals(marker, lastMarker)) return; // unchanged since the last copy

            // The one cost paid on the game thread.
            var captureStarted = Stopwatch.GetTimestamp();
            var capture = SongSerializer.Capture(song);
            var captured = Stopwatch.GetElapsedTime(captureStarted).TotalMilliseconds;

            var info = new Info
            {
                Name = string.IsNullOrWhiteSpace(song.Name) ? "Untitled" : song.Name,
                ProjectPath = SongRepository.CurrentProjectPath ?? "",
                ServiceId = SongRepository.CurrentServiceId ?? "",
                ServicePath = SongRepository.CurrentServicePath ?? "",
                SavedAtUtc = DateTime.UtcNow.ToString("o"),
            };

            // TryStart returns null while the writer is still busy, for instance with a write
            // started before a Clear. No marker is then pending and a later call retries.
            pending = Writer.TryStart(capture, JsonSerializer.Serialize(info));
            pendingMarker = pending != null ? marker : null;
            Console.WriteLine($"[recovery] captured in {captured.ToString("0.0", CultureInfo.InvariantCulture)} ms on the game thread " +
                $"({capture.SkeletonBytes / 1024} KB now, {capture.DeferredArrays} arrays left to the worker)");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[recovery] write failed: " + ex.Message);
        }
    }

    public static void Clear() => Clear(TimeSpan.Zero);

    /// Clears the recovery copy and waits up to `settle` for a write still in flight.
    public static void Clear(TimeSpan settle)
    {
        // With lastMarker reset, the next dirty state is written even if its marker matches the
        // one copied before.
        lastMarker = null;
        // The in-flight task is dropped, not awaited; the writer's generation check stops it from
        // committing.
        pending = null;
        pendingMarker = null;
        Writer.Clear(settle);
    }

    /// What the launcher offers. Null when there is nothing to recover.
    public static Info Pending()
    {
        try
        {
            if (!File.Exists(SongFile)) return null;
            if (File.Exists(MetaFile))
            {
                // A file holding JSON null deserialises to null and falls through to the generic
                // entry.
                var info = JsonSerializer.Deserialize<Info>(File.ReadAllText(MetaFile));
                if (info != null) return info;
            }
            // A song file with no metadata is still worth offering.
            return new Info { Name = "Recovered song" };
        }
        catch (Exception ex)
        {
            Console.WriteLine("[recovery] read failed: " + ex.Message);
            return null;
        }
    }

    /// The recovered song's bytes, or null when there are none.
    public static byte[] ReadBytes()
    {
        // Any read failure is treated as nothing to recover.
        try { return File.Exists(SongFile) ? File.ReadAllBytes(SongFile) : null; }
        catch { return null; }
    }

    public sealed class Info
    {
        /// <summary>
        /// Defaults are empty strings, so properties missing from the JSON read as "" rather than
        /// null.
        /// </summary>
        public string Name { get; set; } = "";
        public string ProjectPath { get; set; } = "";
        public string ServiceId { get; set; } = "";
        public string ServicePath { get; set; } = "";
        public string SavedAtUtc { get; set; } = "";
    }
}

/// One recovery destination, with its write off the thread that asked.
///
/// Only one write runs at a time. A write goes to temporary files first and is moved
/// into place only if no Clear() came in meanwhile; a song and its metadata travel
/// together or not at all.
public sealed class RecoveryCopyWriter
{
    private int generation;
    private Task<bool> running;

    /// Whether the folder holds a copy this instance started writing and has not
    /// cleared since.
    private volatile bool owned;
    private readonly object gate = new();

    /// The folder holds both files.
    public RecoveryCopyWriter(string directory) => Directory = directory ?? throw new ArgumentNullException(nameof(directory));

    public string Directory { get; }
    public string SongFile => Path.Combine(Directory, "recovery.ezproj");
    public string MetaFile => Path.Combine(Directory, "recovery.json");

    public bool Owned => owned;

    public bool Busy => running is { IsCompleted: false };

    /// Starts the write off the calling thread, or returns null when one is already in
    /// flight.
    public Task<bool> TryStart(SongCapture capture, string metaJson, Action beforeCommit = null)
    {
        ArgumentNullException.ThrowIfNull(capture);
        // Busy and running are read and set outside the gate, so TryStart expects one calling
        // thread at a time.
        if (Busy) return null;

        int startedUnder;
        // The generation is captured under the gate. A Clear after this point bumps it, and this
        // write then discards itself.
        lock (gate) startedUnder = generation;
        // Owned turns true when the write starts, not when it commits.
        owned = true;
        var task = Task.Run(() => Write(capture, metaJson ?? "", startedUnder, beforeCommit));
        running = task;
        return task;
    }

    private bool Write(SongCapture capture, string metaJson, int startedUnder, Action beforeCommit)
    {
        var songTmp = SongFile + ".tmp";
        var metaTmp = MetaFile + ".tmp";
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            using (var file = new FileStream(songTmp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
            {
                capture.WriteTo(file);
                // The song bytes reach the disk before the rename that publishes them.
                file.Flush(flushToDisk: true);
            }
            File.WriteAllText(metaTmp, metaJson);
            // Runs just before the files are moved into place.
            beforeCommit?.Invoke();
            // The check and both moves share Clear's lock. Either both files land before a Clear
            // deletes them, or neither lands.
            lock (gate)
            {
                // A Clear() landed while this was writing: the copy is no longer wanted.
                if (generation != startedUnder)
                {
                    TryDelete(songTmp);
                    TryDelete(metaTmp);
                    return false;
                }
                File.Move(songTmp, SongFile, overwrite: true);
                File.Move(metaTmp, MetaFile, overwrite: true);
            }
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[recovery] write failed: " + ex.Message);
            TryDelete(songTmp);
            TryDelete(metaTmp);
            return false;
        }
    }

    /// Removes the recovery copy. A write that races this is discarded rather than
    /// committed. Waiting for it happens outside the lock.
    public void Clear(TimeSpan settle = default)
    {
        lock (gate)
        {
            // Bumped before deleting, so every write started earlier finds a different generation
            // and does not commit.
            generation++;
            owned = false;

            try
            {
                if (File.Exists(SongFile)) File.Delete(SongFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[recovery] could not remove the recovery copy: " + ex.Message);
            }
            try
            {
                if (File.Exists(MetaFile)) File.Delete(MetaFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[recovery] could not remove the recovery metadata: " + ex.Message);
            }
        }
        if (settle > TimeSpan.Zero)
        {
            // Waiting inside the gate would hold a finishing write at its commit lock until settle
            // ran out. A task exception is ignored here.
            try { running?.Wait(settle); }
            catch (Exception) { }
        }
    }

    private static void TryDelete(string path)
    {
        // Best effort. A leftover .tmp is overwritten by FileMode.Create on the next write.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception) { }
    }
}
