using System;
using System.Collections.Generic;
using System.Linq;
using RalriTor.Data;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Legacy.Packs;
using Selbevex.Services;

namespace RalriTor.Data;

/// <summary>
/// The one place a sound from outside the studio becomes part of a song.
///
/// The wave bank gets the samples, the library gets loop metadata, the
/// tempo is stamped on the entry, the rendering engine has something to
/// play, and the song keeps an attribution record. Do not give a service
/// its own routes for any of that; if a step here does not fit a new
/// source, that step is the thing to extend.
/// </summary>
public static class ExternalWaveImport
{
    /// <summary>
    /// Marks a bank entry and a channel as coming from an external
    /// service. The rest of the system reads it as: synthesized pack,
    /// not bundled with the install.
    /// </summary>
    internal const string ImportMarkerPrefix = "svc:";

    /// <summary>
    /// Fixed seed XORed into every derived id. Entry, loop and pack ids are stored in songs, so
    /// changing it makes reuse checks and loop lookups miss everything saved before.
    /// </summary>
    private static readonly Guid Namespace = new Guid("7d2f4c58-9a31-4c0e-9f8d-2b6a1e5c7043");

    /// <summary>
    /// Keys ignore case, so channel types differing only in case share one synthesized type and one
    /// set of packs.
    /// </summary>
    private static readonly Dictionary<string, LegacyChannelType> syntheticTypes =
        new Dictionary<string, LegacyChannelType>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed by loop id. Filled by Import and Rehydrate, emptied each time a song is opened.
    /// </summary>
    private static readonly Dictionary<Guid, LegacyLoop> syntheticLoops = new Dictionary<Guid, LegacyLoop>();

    /// <summary>
    /// Reused is true only when the entry was already in the song. Loop and LoopPack are null for a
    /// sound that is not loop-shaped.
    /// </summary>
    public sealed class Imported
    {
        public WaveBankEntry Entry;
        public LegacyLoop Loop;
        public LegacyLoopPack LoopPack;
        public bool Reused;
    }

    /// <summary>
    /// Expects the samples already decoded.
    /// </summary>
    public static Imported Import(Song song, EditHistory history, IMuzeService service, WaveItem item,
        WaveAudio audio, string channelType, bool nativeRate = false, bool detectTempo = true)
    {
        // No song, item or audio, or zero left frames: nothing is added and callers get null.
        if (song == null || item == null || audio == null || audio.Left.Length == 0) return null;

        // The same remote item from the same service always maps to the same entry id.
        Guid entryId = DeriveGuid("entry", service.Id, item.Id);

        // Already imported once and still in the song: reuse it rather
        // than stacking the same sound into the wave bank again.
        var existing = song.WaveBank.Entries.Find(e => e.Id == entryId);
        if (existing != null)
        {
            // The pack comes from the channel type passed now, which may differ from the first
            // import's. Loop is null when the first import was not loopable.
            return new Imported
            {
                Entry = existing,
                Loop = syntheticLoops.TryGetValue(LoopIdFor(entryId), out var cachedLoop) ? cachedLoop : null,
                LoopPack = PackFor(channelType, service),
                Reused = true,
            };
        }

        // sourceBars is kept for fitting the PCM to the renderer further down.
        bool loopable = IsLoopShaped(item, audio, song.Bpm, out int sourceBars);

        // Pcm keeps only as many frames as the shorter channel has.
        var entry = new WaveBankEntry
        {
            Id = entryId,
            Name = item.Name,
            SampleRate = audio.SampleRate,
            SourceChannelType = ImportMarkerPrefix + service.Id,
            Pcm = Interleave(audio.Left, audio.Right),
        };

        // Only loop-shaped entries get a LoopId. Rehydrate skips entries without one, so the rest
        // never reach the library.
        if (loopable)
        {
            entry.LoopId = LoopIdFor(entryId);
            entry.PackId = PackIdFor(service.Id);
        }

        // The declared tempo goes in first; the result says whether
        // detection still has to run.
        bool needsDetection = StampDeclaredTempo(entry, item, audio);

        // The declared tempo is stamped first so it is part of this edit. Detection later amends
        // the edit, which only works once it is on the stack.
        history.Do(new AddWaveBankEntryEdit(entry));

        // Detection is a whole-buffer analysis on a background thread;
        // the add is already on the undo stack when it lands.
        if (needsDetection && detectTempo)
        {
            // These are captured as plain values so the background job uses the import-time
            // length, rate and song tempo, even if the song changes meanwhile.
            int frames = Math.Min(audio.Left.Length, audio.Right.Length);
            int rate = audio.SampleRate;
            double songBpm = song.Bpm;
            SampleTempoBackground.StampAfter(history, entry.Id, () => new SampleTempoInput(
                SampleTempo.MonoHead(audio.Left, audio.Right, frames, rate),
                rate, frames, songBpm));
        }

        LegacyLoopPack pack = null;
        LegacyLoop loop = null;
        if (loopable)
        {
            pack = PackFor(channelType, service);
            loop = RegisterSyntheticLoop(pack, entry, item, sourceBars, audio, song, nativeRate);
        }

        // A credit is recorded for every import, loop or not. ReplaceAudio and Rehydrate read
        // SourceBpm and NativeRate back from it.
        RecordCredit(song, service, item, entry, nativeRate);

        return new Imported { Entry = entry, Loop = loop, LoopPack = pack };
    }

    /// <summary>
    /// Replaces the samples of an imported entry with a better copy — a
    /// higher sample rate or a longer one. Returns false when the song has
    /// no such entry or the new audio is no upgrade.
    /// </summary>
    public static bool ReplaceAudio(Song song, IMuzeService service, WaveItem item, WaveAudio audio)
    {
        if (song == null || audio == null || audio.Left.Length == 0) return false;

        Guid entryId = DeriveGuid("entry", service.Id, item.Id);
        var entry = song.WaveBank.Entries.Find(e => e.Id == entryId);
        if (entry == null) return false;

        var (storedLeft, _) = Deinterleave(entry.Pcm);
        // Either test is enough. A longer copy at a lower sample rate still counts as an upgrade,
        // for example 22050 Hz with more frames replacing 44100 Hz.
        bool upgrade = audio.SampleRate > entry.SampleRate || audio.Left.Length > storedLeft.Length;
        if (!upgrade) return false;

        entry.Pcm = Interleave(audio.Left, audio.Right);
        entry.SampleRate = audio.SampleRate;

        // The cached waveform is for the old PCM; the entry's id is the
        // same either way, so the next draw would keep the first sample's
        // picture for the second one.
        SongRepository.InvalidateBankEntryWaveform(entry.Id);

        // Entries without a loop have nothing in the renderer to refresh.
        if (entry.LoopId is Guid loopId)
        {
            var credit = song.Credits.Find(c => c.WaveBankEntryId == entry.Id);
            // The tempo falls back from the credit, to the item, to 0. At 0, BarsFor uses the
            // song's tempo.
            int bars = BarsFor(credit?.SourceBpm ?? item.Bpm ?? 0f, audio.Left.Length,
                audio.SampleRate, song.Bpm);
            PushPcmDirect(loopId, audio, bars, song, credit?.NativeRate ?? false);
        }
        return true;
    }

    /// <summary>The channel type a synthesized loop belongs to.</summary>
    public static LegacyChannelType TypeFor(LegacyLoopPack pack)
    {
        if (pack == null) return null;
        // Linear scan over every synthesized type. A pack not made here gives null.
        foreach (var type in syntheticTypes.Values)
            if (type.Packs.Contains(pack)) return type;
        return null;
    }

    /// <summary>
    /// Puts synthesized packs and their PCM back after a song is opened.
    /// The packs and loops live only for the process; the entry id is
    /// what persists, and the loop id is derived from it the same way
    /// every time.
    /// </summary>
    public static void Rehydrate(Song song)
    {
        // The tables are process-wide. They are cleared even for a null song so packs from the
        // previous song never carry over.
        syntheticTypes.Clear();
        syntheticLoops.Clear();
        if (song == null) return;

        foreach (var entry in song.WaveBank.Entries)
        {
            if (entry.Pcm == null || !entry.LoopId.HasValue) continue;
            if (entry.SourceChannelType?.StartsWith(ImportMarkerPrefix, StringComparison.Ordinal) != true)
                continue;

            var loopId = entry.LoopId.Value;
            var credit = song.Credits.Find(c => c.WaveBankEntryId == entry.Id);
            // The service id is whatever follows the marker prefix.
            string serviceId = entry.SourceChannelType.Substring(ImportMarkerPrefix.Length);
            // The pack name falls back to the service id when the song has no credit for the
            // entry.
            var pack = PackFor(ChannelTypeForCredit(song, entry), serviceId, credit?.ServiceName ?? serviceId);

            var loop = MakeLoop(pack, entry, entry.Name, loopId);
            pack.Loops.Add(loop);
            syntheticLoops[loopId] = loop;
            SongRepository.RegisterExternalLoop(loop);

            PushPcm(song, entry, loopId, credit?.SourceBpm ?? 0f, credit?.NativeRate ?? false);
        }
    }

    /// <summary>
    /// Priority: the channel holding a clip of this loop, then the first non-master channel with a
    /// type, then "imported".
    /// </summary>
    private static string ChannelTypeForCredit(Song song, WaveBankEntry entry)
    {
        foreach (var ch in song.Channels)
            foreach (var clip in ch.Clips)
                if (clip.BetterLoopId == entry.LoopId) return ch.SourceChannelType;
        return song.Channels.FirstOrDefault(c => !c.IsMaster
            && !string.IsNullOrEmpty(c.SourceChannelType))?.SourceChannelType ?? "imported";
    }

    /// <summary>
    /// The synthesized pack and product id for a channel type.
    /// Created on first use and held until the next song is opened.
    /// </summary>
    private static LegacyLoopPack PackFor(string channelType, IMuzeService service) =>
        PackFor(channelType, service.Id, service.Name);

    private static LegacyLoopPack PackFor(string channelType, string serviceId, string serviceName)
    {
        // Blank types share the "imported" type. ChannelType is the text after the last
        // underscore, so "a_b" gives "b".
        string type = string.IsNullOrWhiteSpace(channelType) ? "imported" : channelType;
        if (!syntheticTypes.TryGetValue(type, out var channelType_))
        {
            channelType_ = new LegacyChannelType
            {
                PackName = "Imported",
                ProductId = PackIdFor("imported"),
                Name = type,
                ChannelType = type.Split('_').Last(),
                PrettyNameName = "Imported / " + type,
                ChannelTypeId = LegacyPackLibrary.ChannelTypeIdFor(type.Split('_').Last()),
                Color = LegacyColor.White,
            };
            syntheticTypes[type] = channelType_;
        }

        // One pack per service under each channel type. The pack id depends only on the service
        // id.
        var existing = channelType_.Packs.FirstOrDefault(p => p.PackId == PackIdFor(serviceId));
        if (existing == null)
        {
            existing = new LegacyLoopPack
            {
                Name = serviceName,
                Author = serviceName,
                PackNum = 0,
                PackId = PackIdFor(serviceId),
                BetterPackId = PackIdFor(serviceId),
            };
            channelType_.Packs.Add(existing);
        }
        return existing;
    }

    private static LegacyLoop RegisterSyntheticLoop(LegacyLoopPack pack, WaveBankEntry entry,
        WaveItem item, int sourceBars, WaveAudio audio, Song song, bool nativeRate)
    {
        // Only called for loop-shaped entries, so LoopId is set.
        var loop = MakeLoop(pack, entry, item.Name, entry.LoopId.Value);
        pack.Loops.Add(loop);
        syntheticLoops[loop.BetterId] = loop;
        SongRepository.RegisterExternalLoop(loop);

        // If the BPM is known the bar count is exact; if not, it is the
        // number of bars the sample fills at the song's tempo.
        PushPcmDirect(entry.LoopId.Value, audio, sourceBars, song, nativeRate);
        return loop;
    }

    private static LegacyLoop MakeLoop(LegacyLoopPack pack, WaveBankEntry entry, string name, Guid loopId) =>
        new LegacyLoop
        {
            Name = string.IsNullOrWhiteSpace(name) ? "Imported sample" : name,
            Author = pack.Author,
            PackName = pack.Name,
            Path = entry.Id + ".wav",
            Id = loopId,
            BetterId = loopId,
            LoopPackId = pack.PackId,
            // The bank holds the sample's own PCM, played at unit gain.
            VolumeBoost = 1f,
        };

    /// <summary>
    /// Rebuilds the audio from the stored PCM. sourceBpm 0 means the bar count is taken at the
    /// song's tempo.
    /// </summary>
    private static void PushPcm(Song song, WaveBankEntry entry, Guid loopId, float sourceBpm, bool nativeRate)
    {
        var (left, right) = Deinterleave(entry.Pcm);
        var audio = new WaveAudio { Left = left, Right = right, SampleRate = entry.SampleRate };
        int sourceBars = BarsFor(sourceBpm, left.Length, entry.SampleRate, song.Bpm);
        PushPcmDirect(loopId, audio, sourceBars, song, nativeRate);
    }

    // Fits the source PCM to four bars before it reaches the renderer.
    // A shorter source is tiled by a whole number of copies and then
    // cropped; a longer one is cropped at the bar boundary. With
    // sourceBars == 0 the PCM passes through as it is. When nativeRate is
    // true the sample keeps its own rate and is padded or cropped to the
    // frame span of four bars at the song's tempo.
    private static void PushPcmDirect(Guid loopId, WaveAudio audio, int sourceBars, Song song, bool nativeRate)
    {
        // Without a renderer nothing is pushed or drawn.
        if (SongRepository.Renderer == null) return;
        short[] left, right;
        if (nativeRate)
        {
            // At 120 BPM and 44100 Hz: 240/120 = 2, times 4 = 8 s, so 352800 frames.
            int targetFrames = TargetFrames(song, audio.SampleRate);
            left  = PadOrCrop(audio.Left,  targetFrames);
            right = PadOrCrop(audio.Right, targetFrames);
        }
        else
        {
            left  = TileOrCrop(audio.Left,  sourceBars, 4);
            right = TileOrCrop(audio.Right, sourceBars, 4);
        }
        SongRepository.Renderer.SetLoopPcm(loopId, left, right);
        SongRepository.EnsureWaveformSource(loopId, 0);
    }

    private static int TargetFrames(Song song, int sampleRate)
    {
        // One bar = 4 beats at song BPM.
        float beatsPerSec = 240f / Math.Max(1, song.Bpm);
        return Math.Max(1, (int)(beatsPerSec * 4f * sampleRate));
    }

    private static short[] TileOrCrop(short[] source, int sourceBars, int targetBars)
    {
        // These cases return the same array, not a copy.
        if (source.Length == 0 || sourceBars <= 0 || sourceBars == targetBars) return source;

        if (sourceBars > targetBars)
        {
            // Source is longer than the song — crop at the bar boundary.
            int targetFrames = (int)((long)source.Length * targetBars / sourceBars);
            return PadOrCrop(source, Math.Max(1, targetFrames));
        }

        // Source is shorter — tile by the ceiling integer count so whole bars
        // always cover the full song, then crop the last copy at the boundary.
        int blockCount = (int)Math.Ceiling((double)targetBars / sourceBars);
        var tiled = new short[source.Length * blockCount];
        for (int b = 0; b < blockCount; b++)
            Array.Copy(source, 0, tiled, b * source.Length, source.Length);

        int outFrames = (int)((long)source.Length * blockCount * targetBars / (sourceBars * blockCount));
        return PadOrCrop(tiled, Math.Max(1, outFrames));
    }

    private static short[] PadOrCrop(short[] source, int length)
    {
        // A matching length returns the input itself. Otherwise the result is cropped, or padded
        // with zeros (silence).
        if (source.Length == length) return source;
        var result = new short[length];
        Array.Copy(source, result, Math.Min(source.Length, length));
        return result;
    }

    /// <summary>
    /// What the service declared, before anyone guesses.
    ///
    /// A stem bundle only gets its declared tempo, if it has one. Anything
    /// else is resolved from its length, name and metadata. Returns whether
    /// tempo detection still has to happen.
    /// </summary>
    static bool StampDeclaredTempo(WaveBankEntry entry, WaveItem item, WaveAudio audio)
    {
        // A stem bundle never triggers detection, even without a declared tempo.
        if (item.Shape == WaveShape.StemBundle)
        {
            if (item.Bpm is > 0)
                SampleTempo.ApplyTo(entry, new SampleTempoResult(
                    item.Bpm.Value, 0, SampleTempoSource.Declared, 1));
            return false;
        }
        // Detection is needed only when the resolved tempo could not be applied.
        return !SampleTempo.ApplyTo(entry,
            SampleTempo.Resolve(new SampleTempoQuery
            {
                Frames = Math.Min(audio.Left.Length, audio.Right.Length),
                SampleRate = audio.SampleRate,
                FileName = item.Name,
                MetadataBpm = item.Bpm ?? 0f,
                MetadataBars = item.Bars ?? 0,
                Acid = audio.Acid,
            }));
    }

    /// <summary>
    /// The gate that decides whether a sound becomes a loop at all.
    /// Returns whether the sound goes into the library or just under a
    /// clip; <paramref name="sourceBars"/> is the source bar count.
    /// </summary>
    internal static bool IsLoopShaped(WaveItem item, WaveAudio audio, int songBpm, out int sourceBars)
    {
        sourceBars = item.Bars ?? 0;

        // A stem bundle is several sounds, never one loop.
        if (item.Shape == WaveShape.StemBundle)
            return false;

        // A zero or negative sample rate gives a zero duration, which fails the one-second test.
        float duration = audio.SampleRate > 0 ? (float)audio.Left.Length / audio.SampleRate : 0f;

        // A declared bar count is taken as it is.
        if (sourceBars > 0)
            return item.Shape != WaveShape.StemBundle;

        // A fragment keeps this computed count. The other branches reset it to 0 when they reject
        // the sound.
        sourceBars = BarsFor(item.Bpm ?? 0, audio.Left.Length, audio.SampleRate, songBpm);

        // A fragment cut out of a song is always a loop.
        if (item.Shape == WaveShape.OutOfSongFragment)
            return true;

        if (duration < 1f)
        {
            sourceBars = 0;
            return false;
        }

        if (!(item.Bpm > 0))
        {
            sourceBars = 0;
            return false;
        }

        // The number of 240/BPM spans the sound covers. For example, 8 s at 120 BPM gives 4.0,
        // within 0.06 of whole, so it is a loop.
        float beats = duration / (240f / item.Bpm.Value);
        bool loopable = Math.Abs(beats - MathF.Round(beats)) < 0.06f && beats >= 0.9f;
        if (!loopable)
            sourceBars = 0;
        return loopable;
    }

    /// <summary>
    /// How many bars the source occupied, rounded to the nearest whole
    /// bar and kept between 1 and 16.
    /// </summary>
    internal static int BarsFor(float sourceBpm, int frames, int sampleRate, int songBpm)
    {
        // The only case that returns 0. Any real length is clamped to at least 1.
        if (frames <= 0 || sampleRate <= 0) return 0;
        // The service's own tempo when it declared one, else the song's.
        float bpm = sourceBpm > 0 ? sourceBpm : songBpm;
        float seconds = frames / (float)sampleRate;
        // For example, 10 s at 120 BPM gives 10 / 2 = 5. A sound over 16 of these spans still
        // reports 16.
        float beats = seconds / (240f / Math.Max(1f, bpm));
        return Math.Clamp((int)MathF.Round(beats), 1, 16);
    }

    private static void RecordCredit(Song song, IMuzeService service, WaveItem item, WaveBankEntry entry, bool nativeRate) =>
        SongCredits.Record(song, new WaveCredit
        {
            ServiceId = service.Id,
            ServiceName = service.Name,
            RemoteId = item.Id,
            Title = item.Name,
            Author = item.Author,
            LicenceTier = (int)item.Licence.Tier,
            LicenceName = item.Licence.Name,
            LicenceDetails = item.Licence.Details ?? LicenceInfo.FullText(item.Licence.Tier),
            Attribution = item.Licence.Attribution ?? "",
            SourceUrl = item.PageUrl ?? "",
            WaveBankEntryId = entry.Id,
            SourceBpm = item.Bpm ?? 0f,
            NativeRate = nativeRate,
        });

    private static Guid LoopIdFor(Guid entryId) => DeriveGuid("loop", entryId.ToString(), "");
    private static Guid PackIdFor(string serviceId) => DeriveGuid("pack", serviceId, "");

    /// <summary>
    /// Deterministic ids: importing the same sound twice has to land on
    /// the same entry so the reuse check in Import works across separate
    /// calls.
    ///
    /// Not string.GetHashCode: the value is stored in every song that uses
    /// it and has to stay the same on every machine and every .NET version,
    /// which GetHashCode explicitly does not promise.
    /// </summary>
    static Guid DeriveGuid(string kind, string a, string b)
    {
        Span<byte> bytes = Namespace.ToByteArray();
        // The NUL separators keep ("ab","c") and ("a","bc") from hashing alike.
        String source = kind + "\0" + a + "\0" + b;

        ulong h1 = 14695981039346656037UL;
        foreach (char c in source) { h1 ^= c; h1 *= 1099511628211UL; }
        ulong h2 = 14695981039346656037UL;
        // The second hash rotates before mixing, so the two 64-bit halves differ for the same
        // input.
        foreach (char c in source) { h2 = (h2 << 7 | h2 >> 57) ^ c; h2 *= 1099511628211UL; }

        ReadOnlySpan<byte> digest = [
            ..BitConverter.GetBytes(h1), ..BitConverter.GetBytes(h2),
        ];
        // The 16 hash bytes are XORed over the seed, so ids differ from one seed to another.
        for (int i = 0; i < 16; i++) bytes[i] ^= digest[i];
        return new Guid(bytes);
    }

    // 16-bit little-endian stereo, left and right interleaved per frame.
    internal static byte[] Interleave(short[] left, short[] right)
    {
        int frames = Math.Min(left.Length, right.Length);
        var pcm = new byte[frames * 4];
        for (int i = 0; i < frames; i++)
        {
            // For example, a left sample 0x1234 is stored as bytes 0x34, 0x12.
            pcm[i * 4 + 0] = (byte)(left[i] & 0xFF);
            pcm[i * 4 + 1] = (byte)((left[i] >> 8) & 0xFF);
            pcm[i * 4 + 2] = (byte)(right[i] & 0xFF);
            pcm[i * 4 + 3] = (byte)((right[i] >> 8) & 0xFF);
        }
        return pcm;
    }

    internal static (short[] left, short[] right) Deinterleave(byte[] pcm)
    {
        // Trailing bytes short of a whole frame are dropped. The short cast restores the sign.
        int frames = pcm.Length / 4;
        var left = new short[frames];
        var right = new short[frames];
        for (int i = 0; i < frames; i++)
        {
            left[i] = (short)(pcm[i * 4] | (pcm[i * 4 + 1] << 8));
            right[i] = (short)(pcm[i * 4 + 2] | (pcm[i * 4 + 3] << 8));
        }
        return (left, right);
    }
}
