using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Selbevex.Core;

namespace Selbevex.Legacy.Packs;

/// <summary>The legacy twin of a loop pack: the file, its checksum and what went wrong on the way.</summary>
public sealed class LegacyTwinResult
{
    /// <summary>Something the twin build met on the way: which loop, and what.</summary>
    public sealed record Problem(string Where, string Message);

    public bool Ok { get; init; }
    /// <summary>The twin as written: a zip of <c>toc.json</c> and the loops.</summary>
    public byte[] Toc { get; init; } = [];
    /// <summary>Hex SHA-256 of <see cref="Toc"/>, and the file names central finds the two under.</summary>
    public string Checksum { get; init; } = "";
    public string FileName { get; init; } = "";
    public string ChecksumFileName { get; init; } = "";
    /// <summary>The twin's entries.</summary>
    public List<string> Paths { get; init; } = [];
    public List<Problem> Problems { get; init; } = [];
}

/// <summary>
/// Builds the legacy studio's twin of a loop pack: each group becomes a legacy channel type with one loop pack, and
/// each loop a four-bar standard MIDI file of its notes (and a WAV render, when a renderer is handed in), indexed by
/// <c>toc.json</c>.
/// </summary>
public static class LegacyTwinBuild
{
    public const string TwinExtension = ".ez3pack";
    public const string TocEntry = LegacyPackToc.Entry;
    private const int LegacyBars = PackChannelBuild.LoopBars;
    private const int TicksPerBeat = 480;
    private static readonly Guid Namespace = new("3c9a5b1e-72d4-4f0b-a6e8-0d51c2f97a34");

    /// <summary>Gives the pack and every loop the ids the twin files them under; ids once given are kept.</summary>
    public static void StampLegacyIds(LoopPackManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        manifest.LegacyPackId ??= Derive(manifest.Id, Guid.Empty);
        foreach (var loop in manifest.Loops)
            loop.LegacyId ??= Derive(manifest.Id, loop.Id);
    }

    /// <param name="renderLoop">Renders one loop of the (rehydrated) pack song to WAV bytes; null writes notation only.</param>
    /// <param name="progress">Reports the share of loops done, 0..1.</param>
    /// <param name="rehydrate">Makes the pack song's store modules playable before a render.</param>
    public static LegacyTwinResult BuildFrom(LoopPackManifest manifest, Song packSong,
        Func<Song, Pattern, byte[]?>? renderLoop = null, IProgress<float>? progress = null,
        CancellationToken? cancellation = null, Action<Song>? rehydrate = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(packSong);
        var problems = new List<LegacyTwinResult.Problem>();
        StampLegacyIds(manifest);

        var song = packSong;
        if (renderLoop is not null)
        {
            song = SongSerializer.DeepClone(packSong)!;
            rehydrate?.Invoke(song);
        }

        var code = CodeFor(manifest.Name);
        var loops = manifest.Loops.Where(l => !l.Tombstone).ToList();
        var paths = new List<string>();
        var toc = new LegacyPackToc { PackId = manifest.LegacyPackId!.Value, Name = manifest.Name, Author = manifest.Author, Bpm = manifest.Bpm, Version = manifest.Version };
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            var done = 0;
            foreach (var group in manifest.Groups)
            {
                var pack = new LegacyPackToc.Pack { Id = Derive(manifest.Id, GroupKey(group.Type)), Num = 1, Name = manifest.Name, Author = manifest.Author };
                var type = new LegacyPackToc.Type
                {
                    Name = code + "_" + LoopPackGroup.NameFor(group.Type),
                    PrettyName = manifest.Name + " / " + LoopPackGroup.NameFor(group.Type),
                    ChannelTypeId = LegacyPackLibrary.ChannelTypeIdFor(group.Type),
                    Packs = [pack],
                };
                foreach (var loop in loops.Where(l => string.Equals(l.Group, group.Type, StringComparison.OrdinalIgnoreCase)).OrderBy(l => l.Ordinal))
                {
                    cancellation?.ThrowIfCancellationRequested();
                    var where = loop.Name.Length > 0 ? loop.Name : $"{group.Name} loop {loop.Ordinal}";
                    var pattern = song.Patterns.Find(p => p.Id == loop.PatternId);
                    if (pattern is null || pattern.Notes.Count == 0)
                    {
                        problems.Add(new(where, pattern is null ? "its pattern is not in the pack" : "it has no notes, so the twin leaves it out"));
                        continue;
                    }
                    if (pattern.LengthBars > LegacyBars)
                        problems.Add(new(where, $"it is {pattern.LengthBars:0.##} bars; the legacy studio plays {LegacyBars}, so it is cut there"));
                    var id = loop.LegacyId!.Value;
                    var midiPath = $"loops/{id:N}.mid";
                    Add(zip, midiPath, Midi(pattern, manifest.Bpm, manifest.BeatsPerBar));
                    paths.Add(midiPath);
                    string? audioPath = null;
                    if (renderLoop is not null)
                    {
                        var wav = renderLoop(song, pattern);
                        if (wav is { Length: > 0 })
                        {
                            audioPath = $"loops/{id:N}.wav";
                            Add(zip, audioPath, wav);
                            paths.Add(audioPath);
                        }
                        else problems.Add(new(where, "it rendered silent, so the twin carries its notes only"));
                    }
                    pack.Loops.Add(new LegacyPackToc.Loop { Id = id, Name = where, Author = loop.Attribution.Length > 0 ? loop.Attribution : manifest.Author, Notation = midiPath, Audio = audioPath });
                    progress?.Report(++done / (float)Math.Max(1, loops.Count));
                }
                if (pack.Loops.Count > 0) toc.Types.Add(type);
            }
            Add(zip, TocEntry, JsonSerializer.SerializeToUtf8Bytes(toc, PackJson.Indented));
            paths.Insert(0, TocEntry);
        }

        if (toc.Types.Count == 0)
            return new LegacyTwinResult { Ok = false, Problems = problems.Count > 0 ? problems : [new(manifest.Name, "the pack has no loop the legacy studio can play")] };

        var bytes = buffer.ToArray();
        var fileName = FileNameFor(manifest);
        return new LegacyTwinResult
        {
            Ok = true,
            Toc = bytes,
            Checksum = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            FileName = fileName,
            ChecksumFileName = fileName + ".sha256",
            Paths = paths,
            Problems = problems,
        };
    }

    /// <summary>The twin's file name: the legacy pack id, which is how central finds it.</summary>
    public static string FileNameFor(LoopPackManifest manifest) =>
        (manifest.LegacyPackId ?? Derive(manifest.Id, Guid.Empty)).ToString("N") + TwinExtension;

    /// <summary>The four-letter product code the legacy type names start with, from the pack's name.</summary>
    public static string CodeFor(string name)
    {
        var letters = new string((name ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        return (letters + "PACK")[..4];
    }

    /// <summary>A standard MIDI file (format 0) of the pattern, tiled or cut to the legacy loop length.</summary>
    internal static byte[] Midi(Pattern pattern, int bpm, int beatsPerBar)
    {
        var beatsPerBarOr4 = beatsPerBar > 0 ? beatsPerBar : 4;
        var loopBeats = LegacyBars * beatsPerBarOr4;
        var patternBeats = Math.Max(pattern.LengthBars, 1d / beatsPerBarOr4) * beatsPerBarOr4;
        var events = new List<(long Tick, byte[] Data)>();
        for (var offset = 0d; offset < loopBeats; offset += patternBeats)
            foreach (var note in pattern.Notes)
            {
                var start = offset + note.StartBeats;
                if (start >= loopBeats || note.StartBeats >= patternBeats) continue;
                var end = Math.Min(Math.Min(start + Math.Max(note.LengthBeats, 1d / 64), offset + patternBeats), loopBeats);
                var key = (byte)Math.Clamp((int)Math.Round(note.Pitch), 0, 127);
                var velocity = (byte)Math.Clamp((int)Math.Round(note.Velocity * 127), 1, 127);
                events.Add(((long)Math.Round(start * TicksPerBeat), [0x90, key, velocity]));
                events.Add(((long)Math.Round(end * TicksPerBeat), [0x80, key, 0]));
            }
        events.Sort((a, b) => a.Tick != b.Tick ? a.Tick.CompareTo(b.Tick) : a.Data[0].CompareTo(b.Data[0]));

        var track = new List<byte>();
        var tempo = 60_000_000 / Math.Max(1, bpm);
        track.AddRange([0x00, 0xFF, 0x51, 0x03, (byte)(tempo >> 16), (byte)(tempo >> 8), (byte)tempo]);
        track.AddRange([0x00, 0xFF, 0x58, 0x04, (byte)beatsPerBarOr4, 0x02, 0x18, 0x08]);
        long at = 0;
        foreach (var (tick, data) in events)
        {
            VarLength(track, tick - at);
            track.AddRange(data);
            at = tick;
        }
        VarLength(track, Math.Max(0, loopBeats * TicksPerBeat - at));
        track.AddRange([0xFF, 0x2F, 0x00]);

        var file = new List<byte>();
        file.AddRange("MThd"u8.ToArray());
        file.AddRange([0, 0, 0, 6, 0, 0, 0, 1, TicksPerBeat >> 8, TicksPerBeat & 0xFF]);
        file.AddRange("MTrk"u8.ToArray());
        file.AddRange([(byte)(track.Count >> 24), (byte)(track.Count >> 16), (byte)(track.Count >> 8), (byte)track.Count]);
        file.AddRange(track);
        return file.ToArray();
    }

    private static void VarLength(List<byte> to, long value)
    {
        var buffer = new Stack<byte>();
        buffer.Push((byte)(value & 0x7F));
        while ((value >>= 7) > 0) buffer.Push((byte)((value & 0x7F) | 0x80));
        to.AddRange(buffer);
    }

    private static void Add(ZipArchive zip, string name, byte[] bytes)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        stream.Write(bytes);
    }

    private static Guid GroupKey(string type) => new(MD5.HashData(Encoding.UTF8.GetBytes(type.ToLowerInvariant())));

    /// <summary>A stable id from a pack id and a member's id, the same on every machine.</summary>
    private static Guid Derive(Guid pack, Guid member)
    {
        var hash = SHA256.HashData([.. Namespace.ToByteArray(), .. pack.ToByteArray(), .. member.ToByteArray()]);
        hash[7] = (byte)((hash[7] & 0x0F) | 0x50);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new Guid(hash.AsSpan(0, 16));
    }
}
