using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>
/// What a loop pack (.ezlp) holds: its groups and its loops. A loop is a pattern of the pack's own song
/// played by one of that song's channels; ids stay the same from one version of the pack to the next.
/// </summary>
public sealed class LoopPackManifest
{
    public const int CurrentFormat = 1;

    public int Format { get; set; } = CurrentFormat;
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>Counts up with every export of the pack.</summary>
    public int Version { get; set; } = 1;
    public int Bpm { get; set; } = 120;
    public int BeatsPerBar { get; set; } = 4;
    /// <summary>Whether the pack ships a twin for the legacy studio, and may have its samples taken out.</summary>
    public bool BuildsTwin { get; set; }
    public bool AllowSampleExtraction { get; set; }
    /// <summary>The id the legacy twin files the pack under; set by <c>LegacyTwinBuild.StampLegacyIds</c>.</summary>
    public Guid? LegacyPackId { get; set; }
    public List<LoopPackGroup> Groups { get; set; } = [];
    /// <summary>Every loop ever published, withdrawn ones kept as tombstones so their ids are never reused.</summary>
    public List<LoopPackLoop> Loops { get; set; } = [];

    public LoopPackLoop? Loop(Guid id) => Loops.Find(l => l.Id == id);

    public LoopPackGroup? Group(string type) => Groups.Find(g => string.Equals(g.Type, type, StringComparison.OrdinalIgnoreCase));
}

/// <summary>One group of a loop pack: the loops of one kind ("drums", "bass" ...).</summary>
public sealed class LoopPackGroup
{
    /// <summary>The group types a pack may have, in the order they are offered.</summary>
    public static readonly IReadOnlyList<string> Types = ["drums", "percussion", "bass", "chords", "keys", "lead", "pad", "fx", "vocals"];

    public string Type { get; set; } = "";
    public string Name { get; set; } = "";

    public static bool IsKnownType(string? type) =>
        type is not null && Types.Contains(type.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>The type as a name: "drums" is "Drums".</summary>
    public static string NameFor(string type) =>
        string.IsNullOrWhiteSpace(type) ? "" : char.ToUpperInvariant(type.Trim()[0]) + type.Trim()[1..].ToLowerInvariant();
}

/// <summary>One loop of a pack.</summary>
public sealed class LoopPackLoop
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>The type of the group it is in.</summary>
    public string Group { get; set; } = "";
    /// <summary>Its place in its group, from 1; kept from one version to the next.</summary>
    public int Ordinal { get; set; }
    public double Bars { get; set; }
    /// <summary>Who made it, where that is someone other than the pack's author.</summary>
    public string Attribution { get; set; } = "";
    /// <summary>The pattern of the pack song it plays, and the pack song channel that plays it.</summary>
    public Guid PatternId { get; set; }
    public Guid ChannelId { get; set; }
    /// <summary>Withdrawn: the loop is gone from the pack, its id stays taken.</summary>
    public bool Tombstone { get; set; }
    /// <summary>Hashes of its notes and of its instrument, so an update can tell what changed.</summary>
    public string PatternHash { get; set; } = "";
    public string InstrumentHash { get; set; } = "";
    /// <summary>The id the legacy twin files the loop under.</summary>
    public Guid? LegacyId { get; set; }
}

/// <summary>A loop pack opened: its manifest, the song its loops come from, and its demo song when it ships one.</summary>
public sealed class LoopPackContents
{
    public LoopPackManifest Manifest { get; set; } = new();
    /// <summary>The channels (with their instruments) and patterns the loops are made of.</summary>
    public Song PackSong { get; set; } = new();
    public Song? DemoSong { get; set; }
}

/// <summary>What ties a channel to a pack: the group it plays, whether it is locked to the pack, and the pack channel it was copied from.</summary>
public sealed class PackBinding
{
    public Guid PackId { get; set; }
    /// <summary>The group type ("drums") or legacy channel type the channel plays.</summary>
    public string Group { get; set; } = "";
    /// <summary>A locked channel takes only content of its pack.</summary>
    public bool Locked { get; set; }
    /// <summary>The pack song channel an instrument channel was copied from; empty for a group channel.</summary>
    public Guid SourceChannelId { get; set; }
    /// <summary>The version of the pack the channel was placed from (<see cref="LoopPackManifest.Version"/>); 0 when not known.</summary>
    public int Version { get; set; }

    public PackBinding Copy() => (PackBinding)MemberwiseClone();
}

/// <summary>Where a piece of content comes from: a pack, its channel type, and the loop; <see cref="None"/> for content of no pack.</summary>
public readonly record struct PackContentRef(Guid PackId, string Type, Guid LoopId)
{
    public static PackContentRef None => new(Guid.Empty, "", Guid.Empty);

    [JsonIgnore] public bool IsNone => PackId == Guid.Empty;
}

/// <summary>The rules of locked pack channels.</summary>
public static class PackBindingMath
{
    /// <summary>
    /// The lock in force on a channel: its own when it is locked, else that of the nearest locked folder above it;
    /// null when nothing locks it.
    /// </summary>
    public static PackBinding? LockOf(IReadOnlyList<Channel> channels, Channel channel)
    {
        var seen = new HashSet<Guid>();
        for (Channel? at = channel; at is not null && seen.Add(at.Id);)
        {
            if (at.Pack is { Locked: true, PackId: var id } binding && id != Guid.Empty)
                return binding;
            at = at.ParentId is { } parent ? channels.FirstOrDefault(c => c.Id == parent) : null;
        }
        return null;
    }

    /// <summary>
    /// Whether <paramref name="content"/> may go on <paramref name="channel"/>: a locked channel takes only its own
    /// pack's content, and of its own type where the lock names one.
    /// </summary>
    public static bool Accepts(IReadOnlyList<Channel> channels, Channel channel, PackContentRef content, out string reason)
    {
        reason = "";
        var binding = LockOf(channels, channel);
        if (binding is null) return true;
        var name = string.IsNullOrEmpty(channel.CustomName) ? channel.Name : channel.CustomName;
        if (content.IsNone || content.PackId != binding.PackId)
        {
            reason = $"\"{name}\" is locked to its pack: only that pack's loops go here";
            return false;
        }
        if (binding.Group.Length > 0 && content.Type.Length > 0 && !SameType(binding.Group, content.Type))
        {
            reason = $"\"{name}\" is locked to {binding.Group} loops";
            return false;
        }
        return true;
    }

    /// <summary>Two channel type names name the same type: whole, or by the short type after the product code.</summary>
    public static bool SameType(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
        || string.Equals(a.Split('_')[^1], b.Split('_')[^1], StringComparison.OrdinalIgnoreCase);
}

/// <summary>The loop pack file (.ezlp): a zip of <c>manifest.json</c>, the pack song (<c>song.json</c>) and, when it has one, the demo (<c>demo.json</c>).</summary>
public static class LoopPackFile
{
    public const string Extension = ".ezlp";
    public const string ManifestEntry = "manifest.json";
    public const string SongEntry = "song.json";
    public const string DemoEntry = "demo.json";

    public static void Write(Stream stream, LoopPackContents pack)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(pack);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
        PackJson.Write(zip, ManifestEntry, pack.Manifest);
        PackJson.WriteBytes(zip, SongEntry, SongSerializer.Capture(pack.PackSong).ToArray());
        if (pack.DemoSong is not null)
            PackJson.WriteBytes(zip, DemoEntry, SongSerializer.Capture(pack.DemoSong).ToArray());
    }

    /// <summary>The pack a file holds; throws <see cref="InvalidDataException"/> for one that is not a loop pack.</summary>
    public static LoopPackContents Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        try
        {
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
            var manifest = PackJson.Read<LoopPackManifest>(zip, ManifestEntry)
                ?? throw new InvalidDataException("That file is not a loop pack: it has no manifest.");
            if (manifest.Format > LoopPackManifest.CurrentFormat)
                throw new InvalidDataException($"That loop pack is in format {manifest.Format}; a newer studio reads it.");
            var song = ReadSong(zip, SongEntry) ?? throw new InvalidDataException("That loop pack has no song.");
            return new LoopPackContents { Manifest = manifest, PackSong = song, DemoSong = ReadSong(zip, DemoEntry) };
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("That loop pack is damaged: " + ex.Message, ex);
        }
    }

    public static LoopPackContents Read(byte[] bytes) => Read(new MemoryStream(bytes, writable: false));

    private static Song? ReadSong(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name);
        return entry is null ? null : SongSerializer.Deserialize(PackJson.Utf8(PackJson.ReadAll(entry)));
    }
}
