using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Legacy.Audio;
using Selbevex.Legacy.Packs;

namespace RalriTor.Data;

public static partial class SongRepository
{
    private static readonly List<LegacyChannelType> channelTypes = new();
    private static readonly Dictionary<Guid, LegacyLoop> loopsByBetterId = new();
    private static readonly Dictionary<Guid, byte[]> packBytesByProduct = new();
    private static readonly Dictionary<Guid, Guid> productOfLoopPack = new();
    private static readonly Dictionary<Guid, Task<bool>> decodesInFlight = new();
    private static readonly object loopGate = new();
    private static int loopsNeeded, loopsDecoded, loopsFailed, loopDecodeGeneration;

    /// <summary>The legacy pack of no product that ships in the data folder: the loops of a song's plain channels.</summary>
    public const string ShippedLoopPack = "packs/sample-loops.ez3pack";

    /// <summary>The channel types of the legacy packs this computer has, each with its packs and loops.</summary>
    public static IReadOnlyList<LegacyChannelType> ChannelTypes => channelTypes;

    /// <summary>Every known loop by its id: the legacy packs' loops and the loops imported from outside.</summary>
    public static IReadOnlyDictionary<Guid, LegacyLoop> LoopsByBetterId => loopsByBetterId;

    /// <summary>Raised on the decoding thread the moment a loop's audio reaches the renderer: the loop's id and its PCM.</summary>
    public static event Action<Guid, short[], short[]>? LoopPcmDecoded;

    /// <summary>Raised when the packs on this computer change (a legacy pack arrived, a loop pack was installed).</summary>
    public static event Action? PacksChanged;

    /// <summary>How many loops the open song's renderer needs.</summary>
    public static int LoopsNeeded => Volatile.Read(ref loopsNeeded);

    /// <summary>How many of those are decoded and in the renderer.</summary>
    public static int LoopsDecoded => Volatile.Read(ref loopsDecoded);

    /// <summary>How many of those could not be decoded (their pack is missing, their audio unreadable).</summary>
    public static int LoopsFailed => Volatile.Read(ref loopsFailed);

    /// <summary>Whether every loop the song needs has been decoded or given up on.</summary>
    public static bool DecodeFinished => LoopsDecoded + LoopsFailed >= LoopsNeeded;

    /// <summary>Moves each time a loop's audio lands, so views that draw from it know to look again.</summary>
    public static int LoopDecodeGeneration => Volatile.Read(ref loopDecodeGeneration);

    /// <summary>Tells the screens that list packs that the packs on this computer changed.</summary>
    internal static void NotifyPacksChanged() => PacksChanged?.Invoke();

    /// <summary>Makes a loop from outside the packs (an imported sample) known by its id, for this session.</summary>
    public static void RegisterExternalLoop(LegacyLoop loop)
    {
        if (loop == null) return;
        lock (loopGate) loopsByBetterId[loop.BetterId] = loop;
    }

    /// <summary>
    /// The loop a clip plays: by its loop id among the known loops, else by its legacy loop id among the
    /// packs of the channel's type. Null when no installed pack has it.
    /// </summary>
    public static LegacyLoop? ResolveLoop(LoopClip clip, string? sourceChannelType)
    {
        if (clip == null) return null;
        lock (loopGate)
        {
            if (clip.BetterLoopId is { } better && loopsByBetterId.TryGetValue(better, out var known)) return known;
            if (clip.LoopId is not { } legacyId) return null;
            foreach (var type in channelTypes)
            {
                if (sourceChannelType != null && !string.Equals(type.Name, sourceChannelType, StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (var pack in type.Packs)
                    foreach (var loop in pack.Loops)
                        if (loop.Id == legacyId || loop.BetterId == legacyId) return loop;
            }
        }
        return null;
    }

    /// <summary>
    /// Makes sure the legacy pack <paramref name="productId"/> is on this computer and its channel types and
    /// loops are known, fetching it from selbevex central when it is not. A pack central will not serve (no
    /// sign-in, no licence) stays missing; the reason is logged.
    /// </summary>
    public static async Task EnsurePackAsync(Guid productId, CancellationToken cancellationToken = default, IProgress<int>? progress = null)
    {
        lock (loopGate)
            if (packBytesByProduct.ContainsKey(productId)) { progress?.Report(100); return; }

        var central = PackLicensing.Central;
        if (central == null && productId != Guid.Empty)
        {
            Console.WriteLine($"[packs] pack {productId} is not here and selbevex central is not connected");
            return;
        }
        // The loops of no product (a song's plain channels) ship with the program; a product's pack comes from central.
        byte[]? bytes = productId == Guid.Empty
            ? await FetchContentAsync(ShippedLoopPack, cancellationToken: cancellationToken).ConfigureAwait(true)
            : await central!.DownloadPackAsync(productId, progress, cancellationToken).ConfigureAwait(true);
        if (bytes == null || bytes.Length == 0)
        {
            Console.WriteLine($"[packs] pack {productId} is unavailable: {central?.LastError ?? "no bytes"}");
            return;
        }
        IReadOnlyList<LegacyChannelType> types;
        try
        {
            types = LegacyPackLibrary.ReadChannelTypes(bytes, productId);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[packs] pack {productId} could not be read: {ex.Message}");
            return;
        }
        lock (loopGate)
        {
            packBytesByProduct[productId] = bytes;
            channelTypes.RemoveAll(t => t.ProductId == productId);
            foreach (var type in types)
            {
                channelTypes.Add(type);
                foreach (var pack in type.Packs)
                {
                    productOfLoopPack[pack.PackId] = productId;
                    foreach (var loop in pack.Loops)
                        loopsByBetterId[loop.BetterId] = loop;
                }
            }
        }
        progress?.Report(100);
        Console.WriteLine($"[packs] pack {productId}: {types.Count} channel type(s)");
        NotifyPacksChanged();
        if (Renderer is { } renderer) StartLoopDecodes(renderer);
    }

    /// <summary>
    /// Makes sure <paramref name="loop"/>'s audio is in the renderer, decoding it from its pack (or, for an
    /// imported loop, from the song's wave bank) when it is not. False when there is no audio to be had.
    /// </summary>
    public static Task<bool> EnsureLoopDecodedAsync(LegacyLoop loop)
    {
        if (loop == null) return Task.FromResult(false);
        var renderer = Renderer;
        if (renderer == null) return Task.FromResult(false);
        if (renderer.TryGetLoopPcm(loop.BetterId, out var have, out _) && have.Length > 0) return Task.FromResult(true);
        lock (loopGate)
        {
            if (decodesInFlight.TryGetValue(loop.BetterId, out var running)) return running;
            var song = Song;
            var task = Task.Run(() => Decode(loop, song, renderer));
            decodesInFlight[loop.BetterId] = task;
            task.ContinueWith(_ => { lock (loopGate) decodesInFlight.Remove(loop.BetterId); }, TaskScheduler.Default);
            return task;
        }
    }

    /// <summary>Reads and decodes a loop's audio off the game thread and hands it to the renderer.</summary>
    private static bool Decode(LegacyLoop loop, Song? song, NaiveSongRenderer renderer)
    {
        try
        {
            (short[] Left, short[] Right)? pcm = FromWaveBank(loop, song) ?? FromPack(loop);
            if (pcm is not { } audio || audio.Left.Length == 0) return false;
            short[] left = audio.Left, right = audio.Right;
            if (Math.Abs(loop.VolumeBoost - 1f) > 0.0001f)
            {
                left = Boost(left, loop.VolumeBoost);
                right = Boost(right, loop.VolumeBoost);
            }
            renderer.SetLoopPcm(loop.BetterId, left, right);
            Interlocked.Increment(ref loopDecodeGeneration);
            if (!ReferenceEquals(renderer, Renderer)) return true;
            LoopPcmDecoded?.Invoke(loop.BetterId, left, right);
            RefreshLoopSources(loop.BetterId);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[loops] \"{loop.Name}\" did not decode: {ex.Message}");
            return false;
        }
    }

    /// <summary>An imported loop's audio: the wave bank entry that carries it, 16-bit stereo interleaved.</summary>
    private static (short[], short[])? FromWaveBank(LegacyLoop loop, Song? song)
    {
        var entry = song?.WaveBank.Entries.Find(e => e.LoopId == loop.BetterId && e.Pcm is { Length: >= 4 });
        return entry?.Pcm is { } pcm ? Deinterleave(pcm) : null;
    }

    /// <summary>A pack loop's audio, read from the pack it came in and decoded.</summary>
    private static (short[], short[])? FromPack(LegacyLoop loop)
    {
        byte[]? pack;
        lock (loopGate)
        {
            if (!productOfLoopPack.TryGetValue(loop.LoopPackId, out var product)
                || !packBytesByProduct.TryGetValue(product, out pack))
                return null;
        }
        byte[]? encoded = LegacyPackLibrary.ReadLoopAudio(pack, loop);
        if (encoded == null) return null;
        DecodedAudio? decoded = ExternalAudioDecoder.Decode(encoded, loop.Path);
        return decoded == null ? null : (decoded.Left, decoded.Right);
    }

    private static short[] Boost(short[] samples, float gain)
    {
        var boosted = new short[samples.Length];
        for (int i = 0; i < samples.Length; i++)
            boosted[i] = (short)Math.Clamp((int)MathF.Round(samples[i] * gain), short.MinValue, short.MaxValue);
        return boosted;
    }

    /// <summary>
    /// Starts decoding every loop <paramref name="renderer"/> needs, and resets the counts the progress
    /// readers show. A loop no pack knows counts as failed.
    /// </summary>
    private static void StartLoopDecodes(NaiveSongRenderer renderer)
    {
        var needed = renderer.NeededLoops.ToList();
        Volatile.Write(ref loopsNeeded, needed.Count);
        Volatile.Write(ref loopsDecoded, 0);
        Volatile.Write(ref loopsFailed, 0);
        foreach (var key in needed)
        {
            LegacyLoop? loop;
            lock (loopGate) loopsByBetterId.TryGetValue(key, out loop);
            if (loop == null)
            {
                if (renderer.TryGetLoopPcm(key, out var have, out _) && have.Length > 0) Interlocked.Increment(ref loopsDecoded);
                else Interlocked.Increment(ref loopsFailed);
                continue;
            }
            EnsureLoopDecodedAsync(loop).ContinueWith(t =>
            {
                if (!ReferenceEquals(renderer, Renderer)) return;
                if (t.IsCompletedSuccessfully && t.Result) Interlocked.Increment(ref loopsDecoded);
                else Interlocked.Increment(ref loopsFailed);
            }, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// The bytes of a file that ships with the program (a demo song), from its data folder, reporting
    /// the bytes read so far and the total through <paramref name="onBytes"/>.
    /// </summary>
    public static async Task<byte[]> FetchContentAsync(string resource, Action<long, long>? onBytes = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(resource)) throw new ArgumentException("No content was named.", nameof(resource));
        string root = LocalContentHandler.FindContentRoot(AppContext.BaseDirectory);
        string path = Path.GetFullPath(Path.Combine(root, resource.Replace('\\', '/').TrimStart('/')));
        if (!path.StartsWith(Path.GetFullPath(root), StringComparison.Ordinal))
            throw new ArgumentException("Content lies outside the data folder: " + resource, nameof(resource));
        if (!File.Exists(path)) throw new FileNotFoundException("This build does not ship " + resource + ".", path);

        await using var stream = File.OpenRead(path);
        long total = stream.Length;
        var bytes = new byte[total];
        long done = 0;
        onBytes?.Invoke(0, total);
        while (done < total)
        {
            int read = await stream.ReadAsync(bytes.AsMemory((int)done, (int)Math.Min(1 << 20, total - done)), cancellationToken).ConfigureAwait(false);
            if (read == 0) throw new EndOfStreamException(resource + " ended early.");
            done += read;
            onBytes?.Invoke(done, total);
        }
        return bytes;
    }

    /// <summary>
    /// Detects a sample's tempo in the background: <paramref name="start"/> gathers what is analysed (off the
    /// game thread), and the analysis gives the sample's tempo and length in bars, or
    /// <see cref="SampleTempoResult.None"/> when there is nothing to analyse.
    /// </summary>
    public static Task<SampleTempoResult> DetectTempoAsync(Func<SampleTempoInput?> start)
    {
        if (start == null) return Task.FromResult(SampleTempoResult.None);
        return Task.Run(() => start() is { } input ? SampleTempo.Detect(input) : SampleTempoResult.None);
    }

    /// <summary>
    /// Puts every factory module panel that the layout library lacks into it, so a factory module always has
    /// its panel to open and edit. Returns how many were added.
    /// </summary>
    public static int ReseedFactoryLayouts()
    {
        int seeded = 0;
        foreach (var source in StoreModuleSources.All)
        {
            if (ModuleUiLibrary.StoredLayoutFor(source.TargetTypeId) != null) continue;
            ModuleUiLayout layout;
            try
            {
                layout = source.BuildUi();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[module-ui] {source.Name}'s panel did not build: {ex.Message}");
                continue;
            }
            if (!string.Equals(layout.TargetTypeId, source.TargetTypeId, StringComparison.Ordinal)) continue;
            ModuleUiLibrary.Save(layout);
            seeded++;
        }
        return seeded;
    }
}
