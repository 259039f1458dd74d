using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selbevex.Legacy;

/// <summary>
/// A song of the legacy studio (.eez): JSON text of its tempo and its channels, each channel of a legacy channel
/// format ("HPHP_Bass": a product's four-letter code and the short type, optionally followed by '@' and the product's id)
/// with the loops it places.
/// </summary>
public sealed class LegacySongData
{
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
    public int Bpm { get; set; } = 120;
    public List<LegacySongChannel> Channels { get; set; } = [];
}

/// <summary>One channel of a legacy song.</summary>
public sealed class LegacySongChannel
{
    public string Name { get; set; } = "";
    /// <summary>The channel's legacy format; empty for a channel of no product.</summary>
    public string Format { get; set; } = "";
    public float Volume { get; set; } = 1f;
    public bool Muted { get; set; }
    public List<LegacySongLoop> Loops { get; set; } = [];
}

/// <summary>A loop placed on a legacy channel.</summary>
public sealed class LegacySongLoop
{
    public int Bar { get; set; }
    public Guid LoopId { get; set; }
    public Guid PackId { get; set; }
    /// <summary>Which quarter of the loop plays, 0..3; -1 for all of it.</summary>
    public int Quarter { get; set; } = -1;
}

/// <summary>Reads legacy song text and the product codes and ids its channel formats carry.</summary>
public static class LegacySongReader
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>The song the text holds; throws <see cref="JsonException"/> or <see cref="InvalidDataException"/> for text that is not one.</summary>
    public static LegacySongData Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Text decoded with its byte-order mark keeps it, and the JSON reader takes it for a bad first character.
        var song = JsonSerializer.Deserialize<LegacySongData>(text.TrimStart('\uFEFF'), Options)
            ?? throw new InvalidDataException("The text is not a legacy song.");
        song.Channels ??= [];
        return song;
    }

    /// <summary>The four-letter product code a channel type or format starts with; empty when it names no product.</summary>
    public static string GetProductCode(string? typeOrFormat)
    {
        var text = (typeOrFormat ?? "").Trim();
        var at = text.IndexOf('@');
        if (at >= 0) text = text[..at];
        var cut = text.IndexOf('_');
        return cut > 0 ? text[..cut].Trim().ToUpperInvariant() : "";
    }

    /// <summary>The product id a format carries after its '@'; empty when it carries none.</summary>
    public static Guid GetPackProductId(string? format)
    {
        var text = format ?? "";
        var at = text.IndexOf('@');
        return at >= 0 && Guid.TryParse(text.AsSpan(at + 1).Trim(), out var id) ? id : Guid.Empty;
    }

    /// <summary>The formats of the song's channels that come from a product, each once.</summary>
    public static List<string> GetRequiredChannelFormats(LegacySongData song)
    {
        ArgumentNullException.ThrowIfNull(song);
        return song.Channels.Select(c => (c.Format ?? "").Trim())
            .Where(f => GetProductCode(f).Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}

/// <summary>What a legacy song needs licences for, and taking out what cannot be licensed.</summary>
public static class LegacyPackRequirements
{
    /// <summary>The product codes of the song's channels, each once.</summary>
    public static List<string> RequiredProductCodes(LegacySongData song) =>
        LegacySongReader.GetRequiredChannelFormats(song).Select(LegacySongReader.GetProductCode)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>The channel formats of the song whose product code is one of <paramref name="codes"/>.</summary>
    public static HashSet<string> FormatsForCodes(LegacySongData song, IReadOnlySet<string> codes) =>
        new(LegacySongReader.GetRequiredChannelFormats(song).Where(f => codes.Contains(LegacySongReader.GetProductCode(f))),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>Takes the channels of those formats out of the song; returns how many went.</summary>
    public static int RemoveChannels(LegacySongData song, IReadOnlySet<string> formats)
    {
        if (song is null || formats is null || formats.Count == 0) return 0;
        return song.Channels.RemoveAll(c => formats.Contains((c.Format ?? "").Trim()));
    }
}
