using System.IO.Compression;
using System.Text.Json;
using Selbevex.Core;

namespace Selbevex.Legacy.Packs;

/// <summary>A colour of the legacy format: channel types carry one for their rows.</summary>
public readonly record struct LegacyColor(byte R, byte G, byte B)
{
    public static LegacyColor White => new(255, 255, 255);
}

/// <summary>
/// A legacy channel type ("HPHP_Bass"): one kind of loop a legacy product ships, with the loop packs
/// that fill it.
/// </summary>
public sealed class LegacyChannelType
{
    /// <summary>The full type name, the product code and the short type joined by '_'.</summary>
    public string Name { get; set; } = "";
    /// <summary>The short type ("Bass"); empty where the name's last part is it.</summary>
    public string ChannelType { get; set; } = "";
    /// <summary>The name shown in lists ("Hip Hop / Bass").</summary>
    public string PrettyNameName { get; set; } = "";
    /// <summary>The product the type belongs to, and its name.</summary>
    public Guid ProductId { get; set; }
    public string PackName { get; set; } = "";
    /// <summary>The legacy format's number for the short type (<see cref="LegacyPackLibrary.ChannelTypeIdFor"/>).</summary>
    public int ChannelTypeId { get; set; }
    public LegacyColor Color { get; set; } = LegacyColor.White;
    public List<LegacyLoopPack> Packs { get; set; } = [];
}

/// <summary>One loop pack of a legacy channel type: a numbered set of loops.</summary>
public sealed class LegacyLoopPack
{
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
    /// <summary>The pack's number within its channel type.</summary>
    public int PackNum { get; set; }
    /// <summary>The legacy pack id, and the id this studio files the pack under.</summary>
    public Guid PackId { get; set; }
    public Guid BetterPackId { get; set; }
    public List<LegacyLoop> Loops { get; set; } = [];
}

/// <summary>One legacy loop: a four-bar audio loop in a pack's folder.</summary>
public sealed class LegacyLoop
{
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
    public string PackName { get; set; } = "";
    /// <summary>The loop's audio file, relative to its pack.</summary>
    public string Path { get; set; } = "";
    /// <summary>The legacy loop id, and the id this studio's patterns and wave bank refer to it by.</summary>
    public Guid Id { get; set; }
    public Guid BetterId { get; set; }
    public Guid LoopPackId { get; set; }
    /// <summary>The gain the loop's audio is played at; 1 is as recorded.</summary>
    public float VolumeBoost { get; set; } = 1f;
}

/// <summary>
/// A legacy pack file: a zip whose <c>toc.json</c> (this) lists the product's channel types, their loop packs and
/// loops, each loop's audio (and notation, for a pack built as a studio pack's twin) being an entry of the zip.
/// </summary>
public sealed class LegacyPackToc
{
    public const string Entry = "toc.json";

    public int Format { get; set; } = 1;
    public Guid PackId { get; set; }
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
    public int Bpm { get; set; }
    public int Version { get; set; }
    public List<Type> Types { get; set; } = [];

    /// <summary>One channel type of the product.</summary>
    public sealed class Type
    {
        public string Name { get; set; } = "";
        public string PrettyName { get; set; } = "";
        public int ChannelTypeId { get; set; }
        /// <summary>"#RRGGBB"; empty for white.</summary>
        public string Color { get; set; } = "";
        public List<Pack> Packs { get; set; } = [];
    }

    /// <summary>One loop pack of a type.</summary>
    public sealed class Pack
    {
        public Guid Id { get; set; }
        public int Num { get; set; }
        public string Name { get; set; } = "";
        public string Author { get; set; } = "";
        public List<Loop> Loops { get; set; } = [];
    }

    /// <summary>One loop: its audio entry, and its notation entry where it has one.</summary>
    public sealed class Loop
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string Author { get; set; } = "";
        public string? Audio { get; set; }
        public string? Notation { get; set; }
        public float VolumeBoost { get; set; } = 1f;
    }
}

/// <summary>What the legacy format knows about its channel types, and the reading of legacy pack files.</summary>
public static class LegacyPackLibrary
{
    /// <summary>
    /// The channel types a legacy pack file of <paramref name="productId"/> holds, with their packs and loops. Throws
    /// <see cref="InvalidDataException"/> for a file that is not a legacy pack.
    /// </summary>
    public static IReadOnlyList<LegacyChannelType> ReadChannelTypes(byte[] packBytes, Guid productId)
    {
        ArgumentNullException.ThrowIfNull(packBytes);
        LegacyPackToc toc;
        try
        {
            using var zip = new ZipArchive(new MemoryStream(packBytes, writable: false), ZipArchiveMode.Read);
            toc = PackJson.Read<LegacyPackToc>(zip, LegacyPackToc.Entry)
                ?? throw new InvalidDataException("That file is not a legacy pack: it has no table of contents.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The legacy pack's table of contents is damaged: " + ex.Message, ex);
        }
        var types = new List<LegacyChannelType>();
        foreach (var t in toc.Types)
        {
            var shortType = t.Name.Split('_')[^1];
            var type = new LegacyChannelType
            {
                Name = t.Name,
                ChannelType = shortType,
                PrettyNameName = t.PrettyName.Length > 0 ? t.PrettyName : (toc.Name.Length > 0 ? toc.Name + " / " : "") + shortType,
                ProductId = productId,
                PackName = toc.Name,
                ChannelTypeId = t.ChannelTypeId,
                Color = ParseColor(t.Color),
            };
            foreach (var p in t.Packs)
            {
                var pack = new LegacyLoopPack { Name = p.Name, Author = p.Author, PackNum = p.Num, PackId = p.Id, BetterPackId = p.Id };
                foreach (var l in p.Loops)
                    pack.Loops.Add(new LegacyLoop
                    {
                        Name = l.Name,
                        Author = l.Author.Length > 0 ? l.Author : p.Author,
                        PackName = p.Name,
                        Path = l.Audio ?? l.Notation ?? "",
                        Id = l.Id,
                        BetterId = l.Id,
                        LoopPackId = p.Id,
                        VolumeBoost = l.VolumeBoost > 0 ? l.VolumeBoost : 1f,
                    });
                type.Packs.Add(pack);
            }
            types.Add(type);
        }
        return types;
    }

    /// <summary>The bytes of a loop's audio entry in its pack file; null when the file has no such entry or will not read.</summary>
    public static byte[]? ReadLoopAudio(byte[] packBytes, LegacyLoop loop)
    {
        ArgumentNullException.ThrowIfNull(loop);
        if (packBytes is null || loop.Path.Length == 0) return null;
        try
        {
            using var zip = new ZipArchive(new MemoryStream(packBytes, writable: false), ZipArchiveMode.Read);
            return zip.GetEntry(loop.Path.Replace('\\', '/')) is { } entry ? PackJson.ReadAll(entry) : null;
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    private static LegacyColor ParseColor(string? hex)
    {
        var h = (hex ?? "").Trim().TrimStart('#');
        return h.Length == 6 && uint.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out var rgb)
            ? new LegacyColor((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)
            : LegacyColor.White;
    }

    /// <summary>The short channel types the legacy format numbers, in its order.</summary>
    public static readonly IReadOnlyList<string> ChannelTypes =
        ["Drums", "Percussion", "Bass", "Chords", "Keys", "Synth", "Lead", "Pad", "Strings", "Guitar", "Vocals", "FX"];

    /// <summary>The legacy number of a short channel type, matched without case; -1 for a type it does not know.</summary>
    public static int ChannelTypeIdFor(string shortType)
    {
        for (var i = 0; i < ChannelTypes.Count; i++)
            if (string.Equals(ChannelTypes[i], shortType?.Trim(), StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }
}
