using Selbevex.Audio.Kernels;
using Selbevex.Core;

namespace Selbevex.Audio;

public sealed partial class NaiveSongRenderer
{
    private readonly float[] lapL = new float[Chunk], lapR = new float[Chunk];
    private int nrtLanesWaited;
    private long masterNrtUncoveredFrames;

    /// <summary>The fitted sample-clip audio ("laps") the renderer plays from; shared with renderers of the same song.</summary>
    public SampleClipCache SampleClipCache => caches.Laps;

    /// <summary>On a lap not yet made, make it before rendering rather than play the clip silent (for bounces).</summary>
    public bool SampleClipCacheSynchronous { get; set; }

    /// <summary>On a bank sample not yet fitted to the song, fit it before rendering (for bounces).</summary>
    public bool BankStretchSynchronous { get; set; }

    /// <summary>Clips that reached the playhead before their lap was made, and so played silent.</summary>
    public int NrtLanesWaited => Volatile.Read(ref nrtLanesWaited);

    /// <summary>Output frames rendered with some clip's lap still missing.</summary>
    public long MasterNrtUncoveredFrames => Interlocked.Read(ref masterNrtUncoveredFrames);

    /// <summary>The pack loop a clip plays, if it plays one (its better version first); null for any other clip.</summary>
    public static Guid? LoopKey(LoopClip clip) => ChannelIndex.LoopKeyOf(clip);

    /// <summary>Whether the channel's last block played clip audio from the cache of fitted clips.</summary>
    public bool ChannelUsedCachedPcm(Guid channelId) => ChannelOf(channelId)?.PlayedCached ?? false;

    /// <summary>Adds the sample and loop clips playing at the channel's cursor into its input.</summary>
    private void AddClipAudio(ChannelState channel, long cursor, int offset, int m, State st)
    {
        var missing = false;
        // Cleared only when the block begins at offset 0, so a later part of the same block adds
        // to it rather than wiping it.
        if (offset == 0) channel.PlayedCached = false;
        foreach (var placement in channel.Index.Audio)
        {
            // Placements must be ordered by start for this break to be right.
            if (placement.Start >= cursor + m) break;
            if (placement.End <= cursor) continue;
            var lap = caches.Laps.Find(placement.Key);
            if (lap is null)
            {
                // Built on the rendering thread. Build can still return null when the source has
                // no audio, and the clip is then skipped.
                if (SampleClipCacheSynchronous || BankStretchSynchronous) lap = caches.Laps.Build(placement.Key, LapSource, SampleRate, CancellationToken.None);
                else
                {
                    caches.Laps.Request(placement.Key, LapSource, SampleRate);
                    // Waiting holds the cursor at which the lap was last found missing, or −1 when
                    // it isn't. The counter rises only on the step from −1, so a clip missing
                    // across many blocks counts once.
                    if (placement.Waiting != channel.Cursor)
                    {
                        if (placement.Waiting < 0) Interlocked.Increment(ref nrtLanesWaited);
                        placement.Waiting = channel.Cursor;
                    }
                    missing = true;
                    continue;
                }
            }
            if (lap is null) continue;
            // Back to −1, so a later miss counts again.
            placement.Waiting = -1;
            channel.PlayedCached = true;
            var from = Math.Max(cursor, placement.Start);
            var to = Math.Min(cursor + m, placement.End);
            for (var f = from; f < to;)
            {
                var c = f - placement.Start;
                // Looping content wraps: with ContentOffset 100, ContentFrames 1000 and c = 950,
                // reading starts at content 50.
                var content = placement.ContentFrames > 0 ? (placement.ContentOffset + c) % placement.ContentFrames : placement.ContentOffset + c;
                // A run stops at the loop's end, so the next one starts again at content 0.
                // Non-looping content runs to the end of the span.
                var run = (int)Math.Min(to - f, placement.ContentFrames > 0 ? placement.ContentFrames - content : to - f);
                // lapL and lapR hold Chunk frames, so no run may be longer.
                run = Math.Min(run, Chunk);
                // Waits for the lap's data only when reading synchronously.
                lap.Read(content, run, lapL, lapR, 0, waits: SampleClipCacheSynchronous);
                for (var i = 0; i < run; i++)
                {
                    var at = f + i;
                    var g = 1f;
                    // Fades are linear: with FadeIn 100, the frame 25 in plays at 0.25. The last
                    // frame before End gets 1/FadeOut, never zero.
                    if (placement.FadeIn > 0 && at - placement.Start < placement.FadeIn) g *= (at - placement.Start) / (float)placement.FadeIn;
                    if (placement.FadeOut > 0 && placement.End - at < placement.FadeOut) g *= (placement.End - at) / (float)placement.FadeOut;
                    var d = offset + (int)(at - cursor);
                    channel.InL[d] += lapL[i] * g * placement.GainL;
                    channel.InR[d] += lapR[i] * g * placement.GainR;
                }
                // At least one frame per pass, so the loop always ends.
                f += Math.Max(1, run);
            }
        }
        // The whole block counts as uncovered when any clip in it was missing.
        if (missing) Interlocked.Add(ref masterNrtUncoveredFrames, m);
    }

    /// <summary>A lap's source audio, whole, as floats at its own rate: a bank sample or a pack loop.</summary>
    private (float[] L, float[] R, int Rate)? LapSource(LapKey key)
    {
        short[] left, right;
        int rate;
        if (key.Loop)
        {
            if (!TryGetLoopPcm(key.Source, out left, out right)) return null;
            // Pack loop audio is held at the engine's rate.
            rate = SampleRate;
        }
        else if (!TryGetBankEntryPcm(key.Source, out left, out right, out rate)) return null;
        return (ToFloats(left), ToFloats(right), rate);
    }

    private static float[] ToFloats(short[] x)
    {
        var y = new float[x.Length];
        // Dividing by 32768 maps −32768 to exactly −1 and 32767 to just under 1.
        for (var i = 0; i < x.Length; i++) y[i] = x[i] / 32768f;
        return y;
    }

    /// <summary>Makes the laps of the clips playing in <paramref name="bar"/> and waits for them.</summary>
    public Task PrepareSampleClipsAsync(int bar, CancellationToken cancellationToken = default)
    {
        // One snapshot of the state, so the bar length and the channels agree.
        var st = state;
        // Cast to long before multiplying, so a late bar times its frames can't overflow int.
        var from = (long)bar * st.BarFrames;
        var to = from + st.BarFrames;
        // Distinct, so a lap used by several clips is made once.
        var keys = st.Channels.SelectMany(c => c.Index.Audio).Where(p => p.Start < to && p.End > from).Select(p => p.Key).Distinct().ToList();
        return Task.Run(() =>
        {
            foreach (var key in keys)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Laps made in the meantime are skipped; cancellation is checked before each lap.
                if (caches.Laps.Find(key) is null) caches.Laps.Build(key, LapSource, SampleRate, cancellationToken);
            }
        }, cancellationToken);
    }

    internal void QueueLap(LapKey key) => caches.Laps.Request(key, LapSource, SampleRate);

    /// <summary>Makes, on this thread, every lap asked for and not made yet.</summary>
    public void PrepareBankStretches() => caches.Laps.Drain(LapSource, SampleRate);

    // --------------------------------------------------------------- the song's samples and pack loops

    /// <summary>A wave-bank sample as 16-bit left and right at its own rate: its own audio, or its pack loop's.</summary>
    public bool TryGetBankEntryPcm(Guid entryId, out short[] left, out short[] right, out int sampleRate)
    {
        // The outs are set before any early return, so a false result always leaves empty arrays.
        left = right = [];
        sampleRate = SampleRate;
        var entry = Song.WaveBank.Entries.Find(e => e.Id == entryId);
        if (entry is null) return false;
        // An entry with neither form of audio stands for a pack loop and plays at the engine's
        // rate.
        if (entry.Pcm is null && entry.PcmWv is null)
        {
            if (entry.LoopId is not { } loopId || !TryGetLoopPcm(loopId, out left, out right)) return false;
            sampleRate = SampleRate;
            return true;
        }
        var clip = caches.Bank(entry);
        if (clip is null) return false;
        (left, right) = SharedCaches.Arrays(clip);
        sampleRate = clip.SampleRate;
        // Empty decoded audio counts as absent.
        return left.Length > 0;
    }

    /// <summary>Hands the renderer a pack loop's decoded audio; clips playing it are fitted afresh.</summary>
    public void SetLoopPcm(Guid loopKey, short[] left, short[] right)
    {
        // Setting the loop drops the laps made from it; the reindex then asks for them again.
        caches.SetLoop(loopKey, PcmClip.From(left, right, SampleRate, PcmReadKind.Loop));
        Reindex();
    }

    public bool TryGetLoopPcm(Guid loopKey, out short[] left, out short[] right)
    {
        left = right = [];
        if (caches.Loop(loopKey) is not { } clip) return false;
        (left, right) = SharedCaches.Arrays(clip);
        return true;
    }

    /// <summary>The pack loops the song plays: its loop clips' and its samples that stand for a loop.</summary>
    public IReadOnlyCollection<Guid> NeededLoops
    {
        get
        {
            var needed = new HashSet<Guid>();
            foreach (var clip in Song.Channels.SelectMany(c => c.Clips))
            {
                if (LoopKey(clip) is { } key) needed.Add(key);
                // Same rule as TryGetBankEntryPcm: a sample with no audio of its own and a loop id
                // plays that loop.
                if (clip.Sample is { } sample && Song.WaveBank.Entries.Find(e => e.Id == sample.EntryId) is { Pcm: null, PcmWv: null, LoopId: { } loopId })
                    needed.Add(loopId);
            }
            return needed;
        }
    }

    /// <summary>How many of the needed loops have their audio.</summary>
    public int LoopsReady => NeededLoops.Count(k => caches.Loop(k) is not null);

    /// <summary>The first bar any clip plays the loop in; <see cref="int.MaxValue"/> when none does.</summary>
    public int FirstBarUsingLoop(Guid loopKey)
    {
        var first = int.MaxValue;
        foreach (var clip in Song.Channels.SelectMany(c => c.Clips))
        {
            var uses = LoopKey(clip) == loopKey
                || (clip.Sample is { } sample && Song.WaveBank.Entries.Find(e => e.Id == sample.EntryId)?.LoopId == loopKey);
            // Integer division, so a clip starting two and a half bars in counts as bar 2.
            if (uses) first = Math.Min(first, clip.EffectiveStartTick / LoopClip.TicksPerBar);
        }
        return first;
    }

    /// <summary>How many bars a pack loop lasts: as its bank sample declares, else four.</summary>
    private double LoopBars(Guid loopKey) =>
        Song.WaveBank.Entries.Find(e => e.LoopId == loopKey)?.DeclaredBars is double bars && bars > 0 ? bars : 4;

    /// <summary>The wave bank read through the renderer, for graphs.</summary>
    private sealed class BankSource(NaiveSongRenderer renderer) : IWaveBankSampleSource
    {
        public bool TryGetEntry(Guid entryId, out short[] left, out short[] right, out int sampleRate) =>
            renderer.TryGetBankEntryPcm(entryId, out left, out right, out sampleRate);

        public bool TryGetSlot(int slot, out short[] left, out short[] right, out int sampleRate)
        {
            left = right = [];
            sampleRate = renderer.SampleRate;
            var entries = renderer.Song.WaveBank.Entries;
            // The slot is a position in the bank's entries; one out of range gives false with
            // empty arrays.
            return slot >= 0 && slot < entries.Count && TryGetEntry(entries[slot].Id, out left, out right, out sampleRate);
        }
    }

    // --------------------------------------------------------------- memory

    /// <summary>Each store the renderer holds: its name, its bytes and its entries.</summary>
    public IEnumerable<(string Store, long Bytes, int Count)> MemoryReport() => caches.Report();

    /// <summary>The held audio's bytes as held, and as they would be uncompressed.</summary>
    public (long Held, long Raw) CompressionTotals() => caches.Totals();
}

/// <summary>
/// Sample clips fitted to the song ("laps"): each clip's region, reversed and pitched as the clip says, stretched or
/// resampled to the frames it lasts at the song's tempo. Made on a background thread; the renderer plays what is
/// ready.
/// </summary>
public sealed class SampleClipCache
{
    /// <summary>
    /// A key is in at most one of queued, building and laps at a time, and each move between them
    /// is made under gate.
    /// </summary>
    private readonly Dictionary<LapKey, PcmClip> laps = [];
    private readonly Dictionary<LapKey, (Func<LapKey, (float[] L, float[] R, int Rate)?> Source, int Rate)> queued = [];
    private readonly HashSet<LapKey> building = [];
    private readonly object gate = new();
    private Task? worker;

    /// <summary>Laps held.</summary>
    public int Count
    {
        get { lock (gate) return laps.Count; }
    }

    public long Bytes
    {
        get { lock (gate) return laps.Values.Sum(l => l.HeldBytes); }
    }

    /// <summary>Whether laps are waiting to be made or being made.</summary>
    public bool HasWork
    {
        get { lock (gate) return queued.Count > 0 || building.Count > 0; }
    }

    internal IEnumerable<PcmClip> Held
    {
        // A copy, so callers iterate without holding the lock.
        get { lock (gate) return laps.Values.ToList(); }
    }

    internal PcmClip? Find(LapKey key)
    {
        lock (gate) return laps.GetValueOrDefault(key);
    }

    /// <summary>Asks for a lap; the background worker makes it.</summary>
    internal void Request(LapKey key, Func<LapKey, (float[] L, float[] R, int Rate)?> source, int rate)
    {
        lock (gate)
        {
            // A repeat request while the key is queued keeps the first source and rate.
            if (laps.ContainsKey(key) || building.Contains(key) || queued.ContainsKey(key)) return;
            queued[key] = (source, rate);
            // At most one worker runs; a finished one is replaced.
            if (worker is null || worker.IsCompleted) worker = Task.Run(Work);
        }
    }

    /// <summary>Makes a lap now, on this thread.</summary>
    internal PcmClip? Build(LapKey key, Func<LapKey, (float[] L, float[] R, int Rate)?> source, int rate, CancellationToken cancel)
    {
        lock (gate)
        {
            if (laps.TryGetValue(key, out var ready)) return ready;
            // Taken off the queue so the worker doesn't make it a second time.
            queued.Remove(key);
            building.Add(key);
        }
        PcmClip? lap = null;
        // Made outside the lock, so Find and Request don't wait on a long stretch.
        try { lap = Make(key, source, rate, cancel); }
        finally
        {
            lock (gate)
            {
                building.Remove(key);
                // A null lap isn't stored, so a later request queues it again.
                if (lap is not null) laps[key] = lap;
            }
        }
        return lap;
    }

    /// <summary>Makes every queued lap on this thread.</summary>
    internal void Drain(Func<LapKey, (float[] L, float[] R, int Rate)?> source, int rate)
    {
        while (true)
        {
            LapKey key;
            lock (gate)
            {
                if (queued.Count == 0) return;
                key = queued.Keys.First();
            }
            // Build removes the key from the queue even when it returns null, so the loop moves
            // on. An exception from Make ends the drain.
            Build(key, source, rate, CancellationToken.None);
        }
    }

    /// <summary>Drops the laps made from a source whose audio changed.</summary>
    internal void Forget(Guid source)
    {
        lock (gate)
            foreach (var key in laps.Keys.Where(k => k.Source == source).ToList()) laps.Remove(key);
    }

    /// <summary>Keeps only the laps the song still plays.</summary>
    internal void Keep(IEnumerable<LapKey> wanted)
    {
        // Materialised before the lock, so enumerating the caller's sequence never runs under
        // gate.
        var keep = wanted.ToHashSet();
        lock (gate)
            foreach (var key in laps.Keys.Where(k => !keep.Contains(k)).ToList()) laps.Remove(key);
    }

    private void Work()
    {
        while (true)
        {
            LapKey key;
            (Func<LapKey, (float[] L, float[] R, int Rate)?> Source, int Rate) job;
            lock (gate)
            {
                // Cleared under the same lock Request checks, so a request arriving after this
                // sees no worker and starts one.
                if (queued.Count == 0) { worker = null; return; }
                (key, job) = queued.First();
            }
            // The key has already left the queue, so a failure is logged once and not retried
            // here.
            try { Build(key, job.Source, job.Rate, CancellationToken.None); }
            catch (Exception ex) { Console.WriteLine("[audio] a sample clip could not be fitted to the song: " + ex.Message); }
        }
    }

    private static PcmClip? Make(LapKey key, Func<LapKey, (float[] L, float[] R, int Rate)?> source, int rate, CancellationToken cancel)
    {
        if (source(key) is not { } audio || audio.L.Length == 0) return null;
        var frames = audio.L.Length;
        // The region bounds clamp into the audio, and the end never comes before the start.
        var start = (int)Math.Clamp(key.RegionStart, 0, frames);
        var end = (int)Math.Clamp(SampleClipMath.EndFrame(key.RegionEnd, frames), start, frames);
        // Fewer than two frames makes no lap.
        if (end - start < 2) return null;
        // Range slicing copies, so reversing below leaves the source arrays untouched.
        var l = audio.L[start..end];
        var r = audio.R[start..end];
        if (key.Reverse) { Array.Reverse(l); Array.Reverse(r); }
        var target = (int)Math.Clamp(key.TargetFrames, 1, int.MaxValue / 8);
        if (audio.Rate != rate && key.KeepPitch)
        {
            // At the engine's rate first, so keeping the pitch keeps the sample's own.
            var native = (int)Math.Max(2, Math.Round(l.Length * (double)rate / audio.Rate));
            l = Stretch.Resample(l, native);
            r = Stretch.Resample(r, native);
        }
        var (fl, fr) = Stretch.Fit(l, r, target, key.KeepPitch, key.PitchCents, rate, cancel);
        return PcmClip.From(fl, fr, rate, PcmReadKind.Lap);
    }
}

/// <summary>What renderers of one song share: decoded samples, loops, laps and rendered patterns.</summary>
internal sealed class SharedCaches
{
    private readonly object gate = new();
    private readonly Dictionary<Guid, (object Source, PcmClip Clip)> bank = [];
    private readonly Dictionary<Guid, PcmClip> loops = [];
    public readonly SampleClipCache Laps = new();
    public readonly PatternRenders Patterns = new();

    public void Attach(NaiveSongRenderer renderer) => Patterns.Attach(renderer);

    /// <summary>A sample's audio, decoded once per version of its bytes.</summary>
    public PcmClip? Bank(WaveBankEntry entry)
    {
        object? source = (object?)entry.Pcm ?? entry.PcmWv;
        if (source is null) return null;
        lock (gate)
            if (bank.TryGetValue(entry.Id, out var known) && ReferenceEquals(known.Source, source)) return known.Clip;
        // Decoded outside the lock. Two threads asking at once may both decode, and the last to
        // store wins.
        short[] l, r;
        if (entry.Pcm is { } pcm)
        {
            // Four bytes per frame, interleaved 16-bit left then right. A trailing partial frame
            // is dropped, so 10 bytes give 2 frames.
            var frames = pcm.Length / 4;
            l = new short[frames];
            r = new short[frames];
            for (var i = 0; i < frames; i++)
            {
                // Little-endian: the low byte, then the high byte shifted up. The cast to short
                // restores the sign, so 0xFF 0xFF gives −1.
                l[i] = (short)(pcm[i * 4] | pcm[i * 4 + 1] << 8);
                r[i] = (short)(pcm[i * 4 + 2] | pcm[i * 4 + 3] << 8);
            }
        }
        else
        {
            // Undecodable data returns null without being cached, so it is tried again on the next
            // ask.
            try { (l, r) = WaveBankCodec.Decode(entry.PcmWv!); }
            catch (InvalidDataException) { return null; }
        }
        var clip = PcmClip.From(l, r, entry.SampleRate, PcmReadKind.Bank);
        lock (gate)
        {
            bank[entry.Id] = (source, clip);
        }
        // Laps made from the entry's earlier audio no longer match it.
        Laps.Forget(entry.Id);
        return clip;
    }

    /// <summary>
    /// Weakly keyed: the arrays live as long as the clip does and go with it.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PcmClip, Tuple<short[], short[]>> Materialized = new();

    /// <summary>A held clip as plain arrays, the same arrays on every ask while anything holds them.</summary>
    public static (short[] Left, short[] Right) Arrays(PcmClip clip)
    {
        // The factory may run more than once under contention, but only one pair is kept and
        // returned to every caller.
        var pair = Materialized.GetValue(clip, c => { var (l, r) = c.ToArrays(); return Tuple.Create(l, r); });
        return (pair.Item1, pair.Item2);
    }

    public void SetLoop(Guid key, PcmClip clip)
    {
        lock (gate) loops[key] = clip;
        Laps.Forget(key);
    }

    public PcmClip? Loop(Guid key)
    {
        lock (gate) return loops.GetValueOrDefault(key);
    }

    /// <summary>After a compile: laps the song no longer plays go, the ones it does get made in the background.</summary>
    public void NoteIndexed(NaiveSongRenderer renderer, IEnumerable<AudioPlacement> placements)
    {
        // Keep gets the full list. Each key is queued once, and Request skips keys already made.
        var keys = placements.Select(p => p.Key).ToList();
        Laps.Keep(keys);
        foreach (var key in keys.Distinct()) renderer.QueueLap(key);
    }

    public IEnumerable<(string Store, long Bytes, int Count)> Report()
    {
        List<PcmClip> bankClips, loopClips;
        // Copied under the lock and summed outside it. As an iterator, none of this runs until the
        // report is enumerated.
        lock (gate)
        {
            bankClips = bank.Values.Select(v => v.Clip).ToList();
            loopClips = loops.Values.ToList();
        }
        var laps = Laps.Held.ToList();
        yield return ("bankSamples", bankClips.Sum(c => c.HeldBytes), bankClips.Count);
        yield return ("packLoops", loopClips.Sum(c => c.HeldBytes), loopClips.Count);
        yield return ("sampleClipLaps", laps.Sum(c => c.HeldBytes), laps.Count);
        var (bodies, tails) = Patterns.Held();
        yield return ("patternBodies", bodies.Sum(c => c.HeldBytes), bodies.Count);
        yield return ("patternTails", tails.Sum(c => c.HeldBytes), tails.Count);
    }

    public (long Held, long Raw) Totals()
    {
        List<PcmClip> all;
        // Laps.Held takes the lap cache's own lock after gate is released.
        lock (gate) all = bank.Values.Select(v => v.Clip).Concat(loops.Values).ToList();
        all.AddRange(Laps.Held);
        var (bodies, tails) = Patterns.Held();
        all.AddRange(bodies);
        all.AddRange(tails);
        return (all.Sum(c => c.HeldBytes), all.Sum(c => c.RawBytes));
    }
}
