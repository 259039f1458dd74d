using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>
/// A content pack's <c>manifest.json</c>: the sound files it carries (SoundFonts, samples), who made it and under what
/// licence, and its artwork.
/// </summary>
public sealed class ContentPackManifest
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
    public string Description { get; set; } = "";
    public string Licence { get; set; } = "";
    public int Version { get; set; } = 1;
    /// <summary>The path of the pack's cover picture in the archive; empty for none.</summary>
    public string Art { get; set; } = "";
    public List<ContentItem> Items { get; set; } = [];

    /// <summary>The formats its items come in, each once, in the order first met.</summary>
    [JsonIgnore]
    public List<string> Formats => Items.Select(i => ContentFormats.Normalise(i.Format)).Where(f => f.Length > 0).Distinct().ToList();

    public ContentItem? FindItem(Guid id) => Items.Find(i => i.Id == id);
}

/// <summary>One file going into a content pack being built: the item as the manifest will list it, and its bytes.</summary>
public sealed class ContentPackEntry
{
    public ContentItem Item { get; set; } = new();
    public byte[] Bytes { get; set; } = [];
}

/// <summary>Writes a content pack: a zip of <c>manifest.json</c> at the root and the items under <c>items/</c>.</summary>
public static class ContentPackWriter
{
    public const string ManifestFileName = "manifest.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Writes the pack to <paramref name="stream"/> and returns the manifest as written: every item with its path, size
    /// and SHA-256, names made unique within the pack. Throws <see cref="InvalidDataException"/> for an item of a format
    /// a pack cannot carry, or an empty pack.
    /// </summary>
    public static ContentPackManifest Write(Stream stream, ContentPackManifest manifest, IReadOnlyList<ContentPackEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(entries);
        if (entries.Count == 0) throw new InvalidDataException("The pack has nothing in it.");

        var written = new ContentPackManifest
        {
            Id = manifest.Id == Guid.Empty ? Guid.NewGuid() : manifest.Id,
            Name = manifest.Name.Trim(), Author = manifest.Author.Trim(), Description = manifest.Description.Trim(),
            Licence = manifest.Licence.Trim(), Version = Math.Max(1, manifest.Version),
        };
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
        foreach (var entry in entries)
        {
            var format = ContentFormats.Normalise(entry.Item.Format);
            if (!ContentFormats.Carried.Contains(format))
                throw new InvalidDataException($"\"{entry.Item.Name}\" is a {entry.Item.Format}; a pack carries {string.Join(", ", ContentFormats.Carried)}.");
            var stem = SafeName(entry.Item.Name);
            var path = $"items/{stem}.{format}";
            for (var n = 2; !paths.Add(path); n++) path = $"items/{stem} {n}.{format}";
            var item = new ContentItem
            {
                Id = entry.Item.Id == Guid.Empty ? Guid.NewGuid() : entry.Item.Id,
                Name = entry.Item.Name.Trim(),
                Format = format,
                Path = path,
                Bytes = entry.Bytes.LongLength,
                Sha256 = Convert.ToHexString(SHA256.HashData(entry.Bytes)).ToLowerInvariant(),
                Attribution = entry.Item.Attribution,
            };
            PackJson.WriteBytes(zip, path, entry.Bytes);
            written.Items.Add(item);
        }
        using (var manifestStream = zip.CreateEntry(ManifestFileName, CompressionLevel.Optimal).Open())
            JsonSerializer.Serialize(manifestStream, written, Json);
        return written;
    }

    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string((name ?? "").Where(c => !invalid.Contains(c) && c != '/' && c != '\\').ToArray()).Trim();
        return clean.Length > 0 ? clean : "item";
    }
}

/// <summary>The file formats content packs carry and modules read, by their short names ("wav", "sf2").</summary>
public static class ContentFormats
{
    /// <summary>The formats a content pack can carry.</summary>
    public static readonly IReadOnlyList<string> Carried = ["wav", "sf2", "ezsf", "sfz"];

    /// <summary>A format's short name: lower case, no dot, its aliases folded ("wave" is "wav", "soundfont" is "sf2").</summary>
    public static string Normalise(string? format)
    {
        var f = (format ?? "").Trim().TrimStart('.').ToLowerInvariant();
        return f switch
        {
            "wave" => "wav",
            "soundfont" or "soundfont2" or "sf" => "sf2",
            _ => f,
        };
    }

    /// <summary>The pack format of a file by its extension; empty for a file a pack cannot carry.</summary>
    public static string FromExtension(string? fileName)
    {
        var format = Normalise(Path.GetExtension(fileName ?? ""));
        return Carried.Contains(format) ? format : "";
    }

    /// <summary>Whether a module that reads <paramref name="formats"/> can use a file of <paramref name="format"/>; no formats takes any.</summary>
    public static bool Accepts(IEnumerable<string>? formats, string? format)
    {
        var wanted = Normalise(format);
        if (wanted.Length == 0) return false;
        var any = false;
        foreach (var f in formats ?? [])
        {
            any = true;
            if (Normalise(f) == wanted) return true;
        }
        return !any;
    }

    /// <summary>Whether a file is a picture a pack may carry as art: PNG or JPEG.</summary>
    public static bool IsImage(string? fileName) =>
        Path.GetExtension(fileName ?? "").ToLowerInvariant() is ".png" or ".jpg" or ".jpeg";
}
