using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor.Data;

public static partial class SongRepository
{
    /// <summary>A pattern face waiting for its pattern's audio: the pattern, the channel it plays on, and its keys.</summary>
    private sealed record FaceJob(Pattern Pattern, Channel Channel, Guid FaceKey, Guid TailKey);

    private const int FacesPerPump = 8;

    private static readonly Dictionary<Guid, FaceJob> pendingFaces = new();
    private static readonly Dictionary<Guid, (short[] Left, short[] Right)> bodies = new();
    private static readonly Dictionary<Guid, (short[] Left, short[] Right)> tails = new();
    private static readonly Dictionary<(Pattern, Channel), FaceJob> deferredFaces = new();
    private static readonly HashSet<object> editGestures = new(ReferenceEqualityComparer.Instance);
    private static readonly HashSet<(Guid Loop, int Slice)> loopSources = new();
    private static readonly Dictionary<Guid, Guid> packLoopSources = new();
    private static readonly Dictionary<Guid, HashSet<SampleClipSource>> sampleSources = new();
    private static readonly HashSet<Guid> bankSources = new();
    private static readonly Dictionary<WaveformSourceId, (NaiveSongRenderer Renderer, Guid PatternId)> externalFaces = new();
    private static HashSet<Guid> priorityPatterns = new();
    private static int patternRendersQueued, patternRendersDone;

    /// <summary>The renderer that plays the open song; null before a song is open.</summary>
    public static NaiveSongRenderer? Renderer { get; private set; }

    /// <summary>The waveform peaks of every source the views draw.</summary>
    public static WaveformPeaksCache PeaksCache { get; } = new();

    /// <summary>How many pattern faces have been asked for since the song opened.</summary>
    public static int PatternRendersQueued => patternRendersQueued;

    /// <summary>How many of those have their peaks.</summary>
    public static int PatternRendersDone => patternRendersDone;

    /// <summary>Whether no pattern face is still waiting for its audio.</summary>
    public static bool PatternRendersFinished => pendingFaces.Count == 0 && externalFaces.Count == 0;

    /// <summary>How many face rebuilds are held back until an edit gesture ends.</summary>
    public static int DeferredPatternFaceCount => deferredFaces.Count;

    /// <summary>Whether any pattern face is waiting for its audio.</summary>
    public static bool AnyPatternRendering() => pendingFaces.Count > 0 || externalFaces.Count > 0;

    /// <summary>Whether a face of a pattern one of <paramref name="clips"/> plays is waiting for its audio.</summary>
    public static bool AnyPatternRendering(IEnumerable<LoopClip> clips)
    {
        if (pendingFaces.Count == 0 || clips == null) return false;
        foreach (var clip in clips)
            if (clip.PatternId is { } id && pendingFaces.Values.Any(j => j.Pattern.Id == id)) return true;
        return false;
    }

    /// <summary>How far a pattern's face is: 0 while it waits for its audio, null when it is not waiting.</summary>
    public static float? PatternRenderProgress(Guid patternId)
        => pendingFaces.Values.Any(j => j.Pattern.Id == patternId) ? 0f : null;

    /// <summary>The patterns on screen: their faces are made before the others'.</summary>
    public static void SetRenderPriority(IEnumerable<Guid> patterns) => priorityPatterns = new HashSet<Guid>(patterns ?? []);

    /// <summary>
    /// The key of <paramref name="pattern"/>'s face on <paramref name="channel"/> as they are now; when no face
    /// is cached under it, one is queued. A pattern edit gives a new key, so the face follows the edit.
    /// </summary>
    public static Guid InvalidatePatternFace(Pattern pattern, Channel channel, LoopClip? clip = null)
    {
        var job = JobFor(pattern, channel);
        if (!PeaksCache.Has(new WaveformSourceId(job.FaceKey, 0)) && !pendingFaces.ContainsKey(job.FaceKey))
        {
            pendingFaces[job.FaceKey] = job;
            patternRendersQueued++;
        }
        return job.FaceKey;
    }

    /// <summary>The face key of a pattern tile in the pattern explorer, its face queued when missing.</summary>
    public static Guid EnsureExplorerPatternFace(Pattern pattern, Channel channel) => InvalidatePatternFace(pattern, channel);

    /// <summary>Rebuilds a pattern's face now, or when the edit gesture in progress ends.</summary>
    public static void SchedulePatternFace(Pattern pattern, Channel channel)
    {
        if (pattern == null || channel == null) return;
        if (editGestures.Count > 0) deferredFaces[(pattern, channel)] = JobFor(pattern, channel);
        else InvalidatePatternFace(pattern, channel);
    }

    /// <summary>An editor starts a gesture (a drag of notes): face rebuilds wait until it ends.</summary>
    public static void BeginPatternEditGesture(object owner)
    {
        if (owner != null) editGestures.Add(owner);
    }

    /// <summary>An editor's gesture ended.</summary>
    public static void EndPatternEditGesture(object owner)
    {
        if (owner != null) editGestures.Remove(owner);
    }

    /// <summary>Queues the face rebuilds held back during gestures, once no gesture is in progress.</summary>
    public static void FlushDeferredPatternFaces()
    {
        if (editGestures.Count > 0 || deferredFaces.Count == 0) return;
        var held = deferredFaces.Keys.ToList();
        deferredFaces.Clear();
        foreach (var (pattern, channel) in held) InvalidatePatternFace(pattern, channel);
    }

    /// <summary>Queues the face of every pattern clip in the open song that has none.</summary>
    public static void EnsureAllPatternFaces()
    {
        var song = Song;
        if (song == null) return;
        foreach (var channel in song.Channels)
            foreach (var clip in channel.Clips)
                if (clip.PatternId is { } id && song.Patterns.Find(p => p.Id == id) is { } pattern)
                    InvalidatePatternFace(pattern, channel, clip);
    }

    /// <summary>
    /// Once a frame: the waiting faces whose pattern audio the renderer now holds get their peaks worked out,
    /// the patterns on screen first.
    /// </summary>
    public static void PumpNeededPatternPcm()
    {
        int made = PumpExternalFaces();
        var renderer = Renderer;
        if (renderer == null || pendingFaces.Count == 0) return;
        foreach (var job in pendingFaces.Values.OrderByDescending(j => priorityPatterns.Contains(j.Pattern.Id)).ToList())
        {
            if (made >= FacesPerPump) break;
            if (!renderer.TryGetPatternBodyPcm(job.Pattern.Id, out var left, out var right) || left == null || left.Length == 0)
                continue;
            bodies[job.FaceKey] = (left, right);
            PeaksCache.Submit(new WaveformSourceId(job.FaceKey, 0), left, right);
            if (renderer.TryGetPatternTailPcm(job.Pattern.Id, out var tailLeft, out var tailRight) && tailLeft is { Length: > 0 })
            {
                tails[job.TailKey] = (tailLeft, tailRight);
                PeaksCache.Submit(PatternTailWaveformSource.TailId(job.TailKey), tailLeft, tailRight);
            }
            pendingFaces.Remove(job.FaceKey);
            patternRendersDone++;
            made++;
        }
    }

    /// <summary>
    /// Queues the face of a pattern of another song (a loop pack's), rendered by that song's own renderer, to be
    /// filed under <paramref name="id"/> once its audio is ready.
    /// </summary>
    internal static void QueueExternalFace(NaiveSongRenderer renderer, Guid patternId, WaveformSourceId id)
    {
        if (!externalFaces.ContainsKey(id))
        {
            externalFaces[id] = (renderer, patternId);
            patternRendersQueued++;
        }
        PumpExternalFaces();
    }

    /// <summary>Files the peaks of every queued outside face whose audio is ready; returns how many.</summary>
    private static int PumpExternalFaces()
    {
        int made = 0;
        foreach (var (id, (renderer, patternId)) in externalFaces.ToList())
        {
            if (made >= FacesPerPump) break;
            if (!renderer.TryGetPatternBodyPcm(patternId, out var left, out var right) || left == null || left.Length == 0) continue;
            PeaksCache.Submit(id, left, right);
            externalFaces.Remove(id);
            patternRendersDone++;
            made++;
        }
        return made;
    }

    /// <summary>
    /// The pattern audio the faces were made from, and the faces still waiting: bytes and entries of the
    /// bodies, bytes and entries of the tails, and the faces in flight.
    /// </summary>
    public static (long BodyBytes, int BodyEntries, long TailBytes, int TailEntries, int InFlight) CacheMemoryReport()
    {
        static long Bytes(Dictionary<Guid, (short[] Left, short[] Right)> held)
            => held.Values.Sum(p => ((long)p.Left.Length + (p.Right?.Length ?? 0)) * sizeof(short));
        return (Bytes(bodies), bodies.Count, Bytes(tails), tails.Count, pendingFaces.Count + externalFaces.Count);
    }

    private static FaceJob JobFor(Pattern pattern, Channel channel)
    {
        var channels = (IReadOnlyList<Channel>?)Song?.Channels ?? [channel];
        return new FaceJob(pattern, channel, PatternFaces.FaceKey(pattern, channel), PatternFaces.TailKey(channels, pattern.Id, channel));
    }

    /// <summary>Forgets every face and waveform source: a new song is open.</summary>
    private static void ClearFaces()
    {
        pendingFaces.Clear();
        externalFaces.Clear();
        deferredFaces.Clear();
        bodies.Clear();
        tails.Clear();
        editGestures.Clear();
        priorityPatterns = new HashSet<Guid>();
        patternRendersQueued = patternRendersDone = 0;
        lock (loopGate)
        {
            loopSources.Clear();
            packLoopSources.Clear();
        }
        sampleSources.Clear();
        bankSources.Clear();
    }

    // ---- loops ----

    /// <summary>
    /// The waveform of one bar-slice (0 to 3) of a loop: worked out from the loop's audio now when the renderer
    /// has it, and again whenever the loop's audio lands.
    /// </summary>
    public static void EnsureWaveformSource(Guid loopId, int slice)
    {
        slice = Math.Clamp(slice, 0, 3);
        lock (loopGate) loopSources.Add((loopId, slice));
        SubmitLoopSlice(loopId, slice);
    }

    /// <summary>The waveform of the whole loop a pack-loop pattern plays, filed under <see cref="PackLoopWaveformSource.IdFor"/>.</summary>
    public static void EnsurePackLoopWaveformSource(Guid patternId, Guid loopId)
    {
        lock (loopGate) packLoopSources[patternId] = loopId;
        if (!PeaksCache.Has(PackLoopWaveformSource.IdFor(patternId))) SubmitPackLoop(patternId, loopId);
    }

    /// <summary>Works a pack-loop pattern's waveform out again from its loop's audio.</summary>
    public static void InvalidatePackLoopWaveform(Guid patternId)
    {
        var id = PackLoopWaveformSource.IdFor(patternId);
        PeaksCache.Invalidate(id);
        Guid loopId;
        lock (loopGate)
            if (!packLoopSources.TryGetValue(patternId, out loopId)) return;
        SubmitPackLoop(patternId, loopId);
    }

    private static void SubmitLoopSlice(Guid loopId, int slice)
    {
        if (Renderer is not { } renderer || !renderer.TryGetLoopPcm(loopId, out var left, out var right) || left.Length == 0) return;
        long quarter = Math.Min(left.Length, right.Length) / 4;
        if (quarter <= 0) return;
        PeaksCache.Submit(new WaveformSourceId(loopId, slice), left, right, slice * quarter, quarter);
    }

    private static void SubmitPackLoop(Guid patternId, Guid loopId)
    {
        if (Renderer is not { } renderer || !renderer.TryGetLoopPcm(loopId, out var left, out var right) || left.Length == 0) return;
        PeaksCache.Submit(PackLoopWaveformSource.IdFor(patternId), left, right);
    }

    /// <summary>A loop's audio landed: its waveforms are worked out again from it.</summary>
    private static void RefreshLoopSources(Guid loopId)
    {
        List<int> slices;
        List<Guid> patterns;
        lock (loopGate)
        {
            slices = loopSources.Where(s => s.Loop == loopId).Select(s => s.Slice).ToList();
            patterns = packLoopSources.Where(p => p.Value == loopId).Select(p => p.Key).ToList();
        }
        foreach (int slice in slices) SubmitLoopSlice(loopId, slice);
        foreach (var patternId in patterns) SubmitPackLoop(patternId, loopId);
    }

    // ---- wave bank ----

    /// <summary>The waveform of a whole wave bank entry, filed under the entry's id.</summary>
    public static WaveformSourceId EnsureBankEntryWaveformSource(Guid entryId)
    {
        var id = new WaveformSourceId(entryId, 0);
        bankSources.Add(entryId);
        if (!PeaksCache.Has(id) && BankPcm(entryId) is { } pcm) PeaksCache.Submit(id, pcm.Left, pcm.Right);
        return id;
    }

    /// <summary>The waveform of the region a sample clip plays, reversed when the clip plays backwards.</summary>
    public static WaveformSourceId EnsureSampleClipWaveformSource(SampleClipSource sample)
    {
        var id = SampleClipId(sample);
        Track(sample);
        if (!PeaksCache.Has(id) && BankPcm(sample.EntryId) is { } pcm)
        {
            long end = Math.Min(SampleClipMath.EndFrame(sample.RegionEnd, pcm.Left.Length), pcm.Left.Length);
            long start = Math.Clamp(sample.RegionStart, 0, end);
            var (left, right) = sample.Reverse ? Reversed(pcm, start, end) : pcm;
            PeaksCache.Submit(id, left, right, sample.Reverse ? 0 : start, end - start);
        }
        return id;
    }

    /// <summary>The waveform of a sample clip's intro (the audio before its region that it plays in with); null when it has none.</summary>
    public static WaveformSourceId? EnsureSampleIntroWaveformSource(SampleClipSource sample)
    {
        if (SampleIntroId(sample) is not { } id || sample.IntroStart is not { } intro) return null;
        Track(sample);
        if (!PeaksCache.Has(id) && BankPcm(sample.EntryId) is { } pcm)
        {
            long start = Math.Clamp(intro, 0, pcm.Left.Length);
            long end = Math.Clamp(sample.RegionStart, start, pcm.Left.Length);
            PeaksCache.Submit(id, pcm.Left, pcm.Right, start, end - start);
        }
        return id;
    }

    /// <summary>A wave bank entry's audio changed: every waveform drawn from it is worked out again.</summary>
    public static void InvalidateBankEntryWaveform(Guid entryId)
    {
        PeaksCache.InvalidateAll(entryId);
        if (sampleSources.TryGetValue(entryId, out var samples))
        {
            sampleSources.Remove(entryId);
            foreach (var sample in samples)
            {
                PeaksCache.Invalidate(SampleClipId(sample));
                if (SampleIntroId(sample) is { } intro) PeaksCache.Invalidate(intro);
                EnsureSampleClipWaveformSource(sample);
                EnsureSampleIntroWaveformSource(sample);
            }
        }
        if (bankSources.Contains(entryId)) EnsureBankEntryWaveformSource(entryId);
    }

    private static WaveformSourceId SampleClipId(SampleClipSource sample)
        => new(PatternCacheChecksum.Of("sample-clip", sample.EntryId.ToString(), sample.RegionStart.ToString(),
            sample.RegionEnd.ToString(), sample.Reverse.ToString()), 0);

    private static WaveformSourceId? SampleIntroId(SampleClipSource sample)
        => sample.IntroStart is { } intro && intro < sample.RegionStart
            ? new WaveformSourceId(PatternCacheChecksum.Of("sample-intro", sample.EntryId.ToString(), intro.ToString(),
                sample.RegionStart.ToString()), 0)
            : null;

    private static void Track(SampleClipSource sample)
    {
        if (!sampleSources.TryGetValue(sample.EntryId, out var set))
            sampleSources[sample.EntryId] = set = new HashSet<SampleClipSource>(ReferenceEqualityComparer.Instance);
        set.Add(sample);
    }

    /// <summary>A wave bank entry's audio: the renderer's copy when it has one, else the entry's own PCM.</summary>
    private static (short[] Left, short[] Right)? BankPcm(Guid entryId)
    {
        if (Renderer is { } renderer && renderer.TryGetBankEntryPcm(entryId, out var left, out var right, out _) && left.Length > 0)
            return (left, right);
        var entry = Song?.WaveBank.Entries.Find(e => e.Id == entryId);
        return entry?.Pcm is { Length: >= 4 } pcm ? Deinterleave(pcm) : null;
    }

    /// <summary>16-bit stereo PCM, left and right interleaved per frame, as its two channels.</summary>
    private static (short[] Left, short[] Right) Deinterleave(byte[] pcm)
    {
        int frames = pcm.Length / 4;
        var left = new short[frames];
        var right = new short[frames];
        for (int i = 0; i < frames; i++)
        {
            left[i] = BitConverter.ToInt16(pcm, i * 4);
            right[i] = BitConverter.ToInt16(pcm, i * 4 + 2);
        }
        return (left, right);
    }

    private static (short[], short[]) Reversed((short[] Left, short[] Right) pcm, long start, long end)
    {
        int length = (int)(end - start);
        var left = new short[length];
        var right = new short[length];
        for (int i = 0; i < length; i++)
        {
            left[i] = pcm.Left[end - 1 - i];
            right[i] = pcm.Right[end - 1 - i];
        }
        return (left, right);
    }
}
