using System.Collections.Concurrent;
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Data;

namespace RalriTor.Audio;

/// <summary>
/// Renders the song ahead of the playhead on a background thread into per-bar WAVs
/// under the cache folder, so playback can read finished bars from disk instead of
/// rendering them live.
///
/// Threading: one worker, one owned <see cref="NaiveSongRenderer"/>, built with
/// <see cref="NaiveSongRenderer.SharingCachesWith"/> so it shares the live renderer's
/// caches while remaining its own instance. Loop PCM that decodes later is handed to
/// it under <see cref="rendererLock"/>.
/// </summary>
public sealed class BounceWorker : IDisposable
{
    private readonly Song song;
    private readonly string cacheDir;
    private readonly NaiveSongRenderer liveRenderer;
    /// <summary>The worker's own renderer; <c>null</c> while released.</summary>
    private NaiveSongRenderer? renderer;
    /// <summary>Tick count of the newest structural edit, <c>0</c> if none.</summary>
    private long lastEditMs;
    private int barFrames;
    /// <summary>When the cache was first seen complete; <c>null</c> while there is backlog.</summary>
    private long? completeSince;
    /// <summary>Content hash of the song the cached bars were rendered from.</summary>
    private long contentHash;
    private readonly System.Threading.Thread thread;
    /// <summary>
    /// Set by an edit and re-latched when the catch-up fails, so the next pass retries.
    /// </summary>
    private int reindexPending;
    /// <summary>Set by a watermark drop; the cache files past it are deleted off the lock.</summary>
    private int staleBarsPending;

    /// <summary>Number of leading bars currently valid in the cache.</summary>
    public int ValidThroughBar => watermark.ValidThroughBar;

    /// <summary>Raised after a watermark change, possibly off the UI thread.</summary>
    public event Action? Changed;

    /// <summary>
    /// Guards the renderer reference against loop-PCM arrivals from the decoder thread.
    /// </summary>
    private readonly object rendererLock = new();

    private readonly ConcurrentDictionary<Guid, (short[] L, short[] R)> loopPcm = new();

    /// <summary>
    /// A decode completing while no renderer exists cannot queue <c>SetLoopPcm</c>, so
    /// it is recorded here for the next build.
    /// </summary>
    private readonly ConcurrentQueue<Guid> loopsDecodedWhileReleased = new();

    /// <summary>
    /// The last released cache covered this many bars, so a worker whose backlog is
    /// still at / below it keeps the renderer released instead of reacquiring a pool
    /// for bars it will never render.
    /// </summary>
    private int releasedAtTarget = int.MaxValue;

    /// <summary>Guards contentHash and the manifest snapshot.</summary>
    private readonly object stateLock = new();

    /// <summary>Serialises manifest writes; never held together with <see cref="stateLock"/>.</summary>
    private readonly object manifestLock = new();
    private BounceWatermark watermark = new BounceWatermark(0);
    private volatile bool running = true;

    /// <summary>
    /// Cancelled by <see cref="Dispose"/>, so a bar in flight stops early.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();

    public BounceWorker(Song song, NaiveSongRenderer liveRenderer, string cacheRootDir)
    {
        this.song = song;
        this.liveRenderer = liveRenderer;
        cacheDir = cacheRootDir;

        // Snapshot of the loops the live renderer has already decoded. Anything the
        // decoder finishes after this reaches the worker through OnLoopPcmDecoded.
        foreach (var key in liveRenderer.NeededLoops)
        {
            // An empty left channel counts as not yet decoded. That loop reaches the worker later
            // through OnLoopPcmDecoded.
            if (liveRenderer.TryGetLoopPcm(key, out var loopL, out var loopR) && loopL.Length > 0)
                loopPcm[key] = (loopL, loopR);
        }

        // Bar length at the fixed 44.1 kHz cache rate. LoadManifest compares it, so this must be
        // set before LoadManifest runs.
        barFrames = SongTiming.BarFrames(song, 44_100);
        contentHash = BounceCacheManifest.ComputeSongContentHash(song);
        // LoadManifest checks barFrames and contentHash, so both must be assigned first.
        LoadManifest();

        thread = new System.Threading.Thread(Run)
        {
            IsBackground = true,
            Name = "BounceWorker",
            Priority = System.Threading.ThreadPriority.Lowest,
        };
        thread.Start();
    }

    /// <summary>
    /// Called from the decoder thread the instant a loop finishes. Updates the snapshot
    /// so a renderer built later sees the PCM, and — if the worker holds a renderer —
    /// hands it the PCM and invalidates the affected tail.
    /// </summary>
    public void OnLoopPcmDecoded(Guid loopKey, short[] left, short[] right)
    {
        loopPcm[loopKey] = (left, right);

        int firstBar;
        lock (rendererLock)
        {
            // Invalidation happens after the lock is released. Invalidate persists the manifest
            // and raises Changed, and neither belongs under rendererLock.
            if (renderer == null)
            {
                // The next build reads <see cref="loopPcm"/>; the queue only records
                // that a decode landed while the renderer was away.
                loopsDecodedWhileReleased.Enqueue(loopKey);
                return;
            }
            renderer.SetLoopPcm(loopKey, left, right);
            firstBar = renderer.FirstBarUsingLoop(loopKey);
        }

        // int.MaxValue means no bar uses the loop, so nothing needs re-rendering.
        if (firstBar != int.MaxValue) Invalidate(firstBar);
    }

    /// <summary>Catch up loops that decoded before the worker started.</summary>
    public void CatchUpLoops(NaiveSongRenderer liveRenderer)
    {
        foreach (var key in liveRenderer.NeededLoops.ToArray())
        {
            // Loops already in the snapshot are skipped, so a loop is handed over at most once
            // here.
            if (loopPcm.ContainsKey(key)) continue;
            if (liveRenderer.TryGetLoopPcm(key, out var loopL, out var loopR))
                OnLoopPcmDecoded(key, loopL, loopR);
        }
    }

    /// <summary>
    /// Reads one cached bar straight from disk, sparing the renderer entirely. Returns
    /// false for a missing or unreadable file, and the caller falls back to the
    /// live path — so a corrupt cache costs CPU, never correctness.
    /// </summary>
    public bool TryReadBarFromDisk(int bar, WavStereo16Reader reader, short[] left, short[] right, out int frames)
    {
        frames = 0;
        var path = BarPath(bar);
        if (!System.IO.File.Exists(path)) return false;
        try { return reader.TryReadInto(path, left, right, out frames); }
        catch (Exception e)
        {
            Console.WriteLine($"[bounce] bar {bar} unreadable, falling back to live render: {e.Message}");
            return false;
        }
    }

    /// <summary>Records a structural edit and latches the reindex flag.</summary>
    public void NotifySongEdited()
    {
        // Clamped to 1 so that 0 can keep meaning "no edit recorded".
        Interlocked.Exchange(ref lastEditMs, Math.Max(1, Environment.TickCount64));
        Interlocked.Exchange(ref reindexPending, 1);
    }

    /// <summary>
    /// Applies <see cref="NotifySongEdited"/>'s request on the worker thread: reindexes
    /// the renderer and restamps the content hash.
    /// </summary>
    private void CatchUpWithEdits()
    {
        // The flag is cleared before the work. An edit that arrives during Reindex sets it again
        // and is picked up on the next call.
        if (Interlocked.Exchange(ref reindexPending, 0) == 0) return;

        try
        {
            EnsureRenderer().Reindex();
            var hash = BounceCacheManifest.ComputeSongContentHash(song);
            lock (stateLock) contentHash = hash;
        }
        catch
        {
            // Re-latch so the next pass retries.
            Interlocked.Exchange(ref reindexPending, 1);
            throw;
        }
    }

    /// <summary>
    /// Drops every bar at or after <paramref name="earliestAffectedBar"/>. Call it after
    /// any edit the content hash does not cover.
    /// </summary>
    public void Invalidate(int earliestAffectedBar)
    {
        var first = Math.Max(0, earliestAffectedBar);
        // False means the watermark did not move. There is then nothing to delete, persist or
        // announce.
        if (!watermark.Invalidate(first))
            return;

        // The tail files are only flagged here; the worker thread deletes them before
        // its next pass.
        Interlocked.Exchange(ref staleBarsPending, 1);

        PersistManifest();
        Changed?.Invoke();
    }

    /// <summary>Removes the files an edit flagged, if any, off the state lock.</summary>
    private void DeleteStaleBars()
    {
        if (Interlocked.Exchange(ref staleBarsPending, 0) == 0) return;
        // Deletion starts at the current watermark, which may be lower than when the flag was set,
        // so several drops are covered by one sweep.
        DeleteBarsFrom(watermark.ValidThroughBar);
    }

    /// <summary>
    /// The worker's renderer, built on first use. It shares the live renderer's caches
    /// but is its own instance.
    /// </summary>
    private NaiveSongRenderer EnsureRenderer()
    {
        // Only the worker thread builds the renderer, so this unlocked read can only be raced by a
        // release on the same thread.
        var existing = renderer;
        if (existing != null) return existing;

        var aside = NaiveSongRenderer.SharingCachesWith(liveRenderer, song, 44_100);
        // The bounce is offline by definition: on miss it decodes and waits rather than
        // rendering silence and caching it.
        aside.BankStretchSynchronous = true;
        aside.SampleClipCacheSynchronous = true;

        lock (rendererLock)
        {
            foreach (var kv in loopPcm) aside.SetLoopPcm(kv.Key, kv.Value.L, kv.Value.R);
            renderer = aside;
        }
        RendererBuilds++;

        // A changed bar length makes every cached bar the wrong size, so the whole cache is
        // dropped.
        if (barFrames != 0 && aside.BarFrames != barFrames) Invalidate(0);
        barFrames = aside.BarFrames;

        // Drained after the renderer is published. Later decodes go through OnLoopPcmDecoded
        // directly, and these earlier ones only need their bars invalidated.
        while (loopsDecodedWhileReleased.TryDequeue(out var key))
        {
            var first = aside.FirstBarUsingLoop(key);
            if (first != int.MaxValue) Invalidate(first);
        }
        return aside;
    }

    /// <summary>Releases the worker's renderer so its pooled state goes with it.</summary>
    private void ReleaseRenderer()
    {
        lock (rendererLock)
        {
            if (renderer == null) return;
            renderer = null;
        }
        RendererReleases++;
    }

    /// <summary>Test counter: full pooled renderers built by the worker.</summary>
    internal int RendererBuilds { get; private set; }

    /// <summary>Test counter: full pooled renderers released after cache coverage.</summary>
    internal int RendererReleases { get; private set; }

    /// <summary>Test seam: whether the worker currently holds a full pooled renderer.</summary>
    internal bool HoldsRenderer => Volatile.Read(ref renderer) != null;

    /// <summary>
    /// Release timings passed to <see cref="BounceRendererRelease.ShouldRelease"/>.
    /// </summary>
    internal static TimeSpan IdleBeforeRelease { get; set; } = TimeSpan.FromSeconds(5);
    internal static TimeSpan HoldAfterEdit { get; set; } = TimeSpan.FromSeconds(120);

    // ------------------------------------------------------------------------ run

    private void Run()
    {
        while (running)
        {
            DeleteStaleBars();

            // Gated on the persisted preference rather than the transport.
            if (!UserPreferences.RenderAheadEnabled)
            {
                if (renderer != null)
                { ReleaseRenderer(); completeSince = null; releasedAtTarget = int.MaxValue; }
                System.Threading.Thread.Sleep(500);
                continue;
            }

            // Folding the pending edit into the pooled instance counts as work, so it
            // beats the release below and keeps the caches warm across back-to-back edits.
            try { CatchUpWithEdits(); }
            catch (Exception e)
            {
                Console.WriteLine($"[bounce] reindex failed; retrying: {e.Message}");
                System.Threading.Thread.Sleep(100);
                continue;
            }

            if (renderer == null)
            {
                // Stay released only while nothing is pending and the cache still covers
                // what it did at release.
                var caught = Volatile.Read(ref reindexPending) == 0
                             && loopsDecodedWhileReleased.IsEmpty
                             && watermark.ValidThroughBar >= releasedAtTarget;
                bool build = !caught;
                if (build)
                {
                    try { EnsureRenderer(); }
                    catch (Exception e)
                    {
                        Console.WriteLine($"[bounce] renderer rebuild failed; retrying: {e.Message}");
                        System.Threading.Thread.Sleep(500);
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(250);
                }
                continue;
            }

            var target = renderer.LengthBars;
            var through = watermark.ValidThroughBar;

            // Backlog clear (or no target to chase): release once the session has been
            // idle and the last edit is in the past.
            if (target <= 0 || through >= target)
            {
                // Set only on the first pass that sees the backlog clear, so ShouldRelease
                // measures how long it has stayed clear.
                completeSince ??= Environment.TickCount64;

                // Monotonic; 0 means "no edit recorded".
                var last = Interlocked.Read(ref lastEditMs);

                // Never release with a reindex pending; that edit still has to reach a renderer.
                if (target > 0 && Volatile.Read(ref reindexPending) == 0 &&
                    BounceRendererRelease.ShouldRelease(
                        Environment.TickCount64,
                        completeSince.Value,
                        last == 0 ? null : last,
                        (long)IdleBeforeRelease.TotalMilliseconds,
                        (long)HoldAfterEdit.TotalMilliseconds))
                {
                    // Remember the coverage at release. The released branch compares the watermark
                    // against it.
                    releasedAtTarget = target;
                    ReleaseRenderer();
                    completeSince = null;
                    continue;
                }
                System.Threading.Thread.Sleep(target <= 0 ? 500 : 100);
                continue;
            }
            completeSince = null;

            try { RenderPass(target); }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested)
            {
                // Dispose cancelled mid-backlog; what exists on disk is the cache, and the
                // manifest watermark is exactly what reading trusts.
                break;
            }
            catch (Exception e)
            {
                // Never let the thread die silently: the next read would miss and fall
                // back to live rendering, which is what this whole feature exists to avoid.
                Console.WriteLine($"[bounce] render failed; retrying: {e}");
                System.Threading.Thread.Sleep(500);
            }

            // A short yield keeps the worker from monopolising its core.
            System.Threading.Thread.Sleep(50);
        }
    }

    private void RenderPass(int target)
    {
        var aside = renderer!;
        // Engaged here rather than in the constructor.
        aside.Play(0);

        var length = aside.BarFrames;
        // Interleaved stereo, two floats per frame.
        var scratch = new float[length * 2];

        for (var bar = 0; bar < target && running; bar++)
        {
            // The ticket captures the watermark at this point. TryCommit fails if an Invalidate
            // moves it before the bar is written.
            var ticket = watermark.Begin();
            var through = ticket.ValidThroughBar;
            // The watermark fell below this bar. The current bar and everything after it must be
            // redone from a fresh pass.
            if (through < bar) return;   // an edit landed; the next pass redoes the tail

            // Fold any edit that landed during the last bar into the pooled
            // instance now, never mid-render.
            CatchUpWithEdits();

            // Prepare this bar and the look-ahead window first, so the bar is not
            // rendered, and cached, with samples still missing.
            var ahead = aside.LookaheadBarsAhead;
            for (var look = bar; look <= bar + ahead; look++)
                aside.PrepareSampleClipsAsync(look, stopping.Token).GetAwaiter().GetResult();
            aside.PrepareBankStretches();
            if (!running) return;

            aside.Render(scratch, length);

            // A short yield between bars.
            System.Threading.Thread.Sleep(1);

            // Already on disk and still valid: no need to write it again.
            if (bar < through) continue;

            WriteBar(bar, scratch, length);
            if (!watermark.TryCommit(bar, ticket))
                return;   // moved mid-write; next pass re-renders the tail

            PersistManifest();
            Changed?.Invoke();
        }
    }

    private void WriteBar(int bar, float[] interleaved, int frames)
    {
        var left = new short[frames];
        var right = new short[frames];
        for (var i = 0; i < frames; i++)
        {
            // 1.0 × 32768 = 32768, which does not fit a short, so full scale clamps to 32767. -1.0
            // maps to -32768.
            left[i] = (short)Math.Clamp(interleaved[i * 2] * 32768f, -32768f, 32767f);
            right[i] = (short)Math.Clamp(interleaved[i * 2 + 1] * 32768f, -32768f, 32767f);
        }

        // Written to a side file and moved into place, so a reader never sees a
        // half-written bar.
        System.IO.Directory.CreateDirectory(cacheDir);
        var path = BarPath(bar);
        var tmp = path + ".tmp";
        try
        {
            WavEncoder.WriteFile(tmp, left, right, 44_100);
            // The overwrite flag replaces an older copy of the same bar in place.
            System.IO.File.Move(tmp, path, true);
        }
        catch (System.IO.IOException) { TryDelete(tmp); }
        catch (System.UnauthorizedAccessException) { TryDelete(tmp); }
    }

    private void DeleteBarsFrom(int bar)
    {
        if (!System.IO.Directory.Exists(cacheDir)) return;
        // The sweep stops at the first missing file, on the basis that bars are numbered
        // contiguously.
        for (var i = bar; ; i++)
        {
            var path = BarPath(i);
            if (!System.IO.File.Exists(path)) break;
            try { System.IO.File.Delete(path); }
            catch (System.IO.IOException) { /* best effort */ }
            catch (System.UnauthorizedAccessException) { /* best effort */ }
        }
    }

    private string BarPath(int bar) => System.IO.Path.Combine(cacheDir, $"bar_{bar:D5}.wav");

    private static void TryDelete(string path)
    {
        try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); }
        catch (System.IO.IOException) { /* best effort */ }
        catch (System.UnauthorizedAccessException) { /* best effort */ }
    }

    private string ManifestPath => System.IO.Path.Combine(cacheDir, "manifest.txt");

    private void LoadManifest()
    {
        // With no manifest, nothing on disk is trusted and the cache starts empty.
        if (!System.IO.File.Exists(ManifestPath)) { watermark = new BounceWatermark(0); return; }

        string text;
        try { text = System.IO.File.ReadAllText(ManifestPath); }
        catch (System.IO.IOException) { watermark = new BounceWatermark(0); return; }

        // Any mismatch in format, rate, bar length or song content means the bars on disk are for
        // something else, so the whole folder is removed.
        if (!BounceCacheManifest.TryParse(text, out var m)
            || m.FormatVersion != 2
            || m.SampleRate != 44_100
            || m.BarFrames != barFrames
            || m.ContentHash != contentHash)
        {
            if (System.IO.Directory.Exists(cacheDir)) System.IO.Directory.Delete(cacheDir, true);
            watermark = new BounceWatermark(0);
            return;
        }

        watermark = new BounceWatermark(m.ValidThroughBar);
    }

    private void PersistManifest()
    {
        // Serialise persists end to end, so an older snapshot's watermark never lands last.
        lock (manifestLock)
        {
            BounceCacheManifest m;
            lock (stateLock)
            {
                m = new BounceCacheManifest
                {
                    SampleRate = 44_100,
                    BarFrames = barFrames,
                    ContentHash = contentHash,
                    ValidThroughBar = watermark.ValidThroughBar,
                };
            }
            try
            {
                System.IO.Directory.CreateDirectory(cacheDir);
                System.IO.File.WriteAllText(ManifestPath, BounceCacheManifest.Serialize(m));
            }
            catch (System.IO.IOException) { /* best effort; the next persist rewrites it */ }
        }
    }

    /// <summary>
    /// Stops the worker and waits; under a bound, because the thread can be inside a
    /// decode that ignores cancellation and Dispose must not hang shutdown on it. A
    /// worker still running past the bound only writes files the next session discards.
    /// </summary>
    public void Dispose()
    {
        running = false;
        // Before the join, so a bar in flight stops writing rather than the join waiting
        // the bar out; Run's catches absorb the cancellation.
        stopping.Cancel();
        // Bounded wait; a thread still running past it is abandoned as a background thread.
        thread.Join(500);
    }
}
