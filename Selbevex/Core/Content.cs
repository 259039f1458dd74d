namespace Selbevex.Core;

/// <summary>One member of a content pack: a sound file the pack carries, as its manifest lists it.</summary>
public sealed class ContentItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>The file's kind, as its extension says it ("wav", "sf2").</summary>
    public string Format { get; set; } = "";
    /// <summary>Where the file sits in the pack.</summary>
    public string Path { get; set; } = "";
    /// <summary>The file's size.</summary>
    public long Bytes { get; set; }
    /// <summary>Hex SHA-256 of the file, as the pack that carries it recorded it.</summary>
    public string Sha256 { get; set; } = "";
    /// <summary>The path of the picture that hangs on the item; empty for none.</summary>
    public string Art { get; set; } = "";
    /// <summary>The credit the item's author asks for; empty for none.</summary>
    public string Attribution { get; set; } = "";
    /// <summary>The licence's name ("CC BY 4.0"); empty when the pack states none.</summary>
    public string Licence { get; set; } = "";
}

/// <summary>A content-pack item a song plays, recorded in the song so it can be found again.</summary>
public sealed class ContentRef
{
    public Guid PackId { get; set; }
    public Guid ItemId { get; set; }
    public string Format { get; set; } = "";
    public string Name { get; set; } = "";
    public string PackName { get; set; } = "";
}

/// <summary>A file a module carries inside itself, with its credit and licence.</summary>
public sealed class EmbeddedContentItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>The file's kind, as its extension says it ("wav", "sf2").</summary>
    public string Format { get; set; } = "";
    public byte[]? Data { get; set; }
    /// <summary>The licence's name ("CC BY 4.0"); empty when not set.</summary>
    public string Licence { get; set; } = "";
    public string Author { get; set; } = "";
    public string? SourceUrl { get; set; }
    /// <summary>The credit line the store prints for the file.</summary>
    public string Attribution { get; set; } = "";
}

/// <summary>A SoundFont a song or a module holds: its bytes, or the key of a factory font, with its credit.</summary>
public sealed class SoundFontEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public byte[]? Data { get; set; }
    /// <summary>The factory font the entry stands for; null or empty for an imported font.</summary>
    public string? BuiltInKey { get; set; }
    public string? Licence { get; set; }
    public string? Author { get; set; }
    public string? SourceUrl { get; set; }
    public string? Attribution { get; set; }
}

/// <summary>The credit and licence of a SoundFont, to be written onto every copy of it.</summary>
public sealed record SoundFontCredit(string Licence, string Author, string? SourceUrl, string Attribution)
{
    /// <summary>The credit as <paramref name="font"/> has it now.</summary>
    public static SoundFontCredit Of(SoundFontEntry font) =>
        new(font.Licence ?? "", font.Author ?? "", font.SourceUrl, font.Attribution ?? "");

    public void WriteTo(SoundFontEntry font)
    {
        font.Licence = Licence;
        font.Author = Author;
        font.SourceUrl = SourceUrl;
        font.Attribution = Attribution;
    }
}

/// <summary>The SoundFonts a song's SoundFont players read: the song's own, by id.</summary>
public sealed class SongSoundFontSource(Song song)
{
    /// <summary>The song's font with this id, or null.</summary>
    public SoundFontEntry? Find(Guid id) => song.SoundFonts.Find(f => f.Id == id);
}

/// <summary>Where a sample of the song came from and under what licence.</summary>
public sealed class WaveCredit
{
    /// <summary>The wave bank entry the credit is for.</summary>
    public Guid WaveBankEntryId { get; set; }
    /// <summary>The service the sound was taken from.</summary>
    public string ServiceId { get; set; } = "";
    public string ServiceName { get; set; } = "";
    /// <summary>The sound's id at that service.</summary>
    public string RemoteId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Author { get; set; } = "";
    /// <summary>The licence tier, as <c>Selbevex.Services.LicenceTier</c> numbers it.</summary>
    public int LicenceTier { get; set; }
    public string LicenceName { get; set; } = "";
    public string LicenceDetails { get; set; } = "";
    /// <summary>The credit line the licence asks for; empty when it asks for none.</summary>
    public string Attribution { get; set; } = "";
    /// <summary>The sound's page at the service.</summary>
    public string SourceUrl { get; set; } = "";
    /// <summary>The tempo the service stated; 0 when unknown.</summary>
    public float SourceBpm { get; set; }
    /// <summary>The sound keeps its own rate: padded or cropped to whole bars of the song rather than stretched to them.</summary>
    public bool NativeRate { get; set; }
}

/// <summary>What a song published as a loop pack is published as.</summary>
public sealed class PackSource
{
    public Guid PackId { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
    public string Description { get; set; } = "";
    public decimal Price { get; set; }
    /// <summary>The version last published; 0 before the first.</summary>
    public int Version { get; set; }
    /// <summary>Also build the pack in the old pack format.</summary>
    public bool BuildsTwin { get; set; }
    /// <summary>Buyers may take the samples out of the pack.</summary>
    public bool AllowSampleExtraction { get; set; }
    public ModulePermissions Permissions { get; set; } = new();
    /// <summary>A demo song shipped with the pack, as saved text; empty for none.</summary>
    public string DemoSongJson { get; set; } = "";
    /// <summary>Patterns the author left out of the pack.</summary>
    public List<Guid> ExcludedPatterns { get; set; } = [];
    /// <summary>Pattern id to the loop id it was published as, so each loop keeps its id from one version to the next.</summary>
    public Dictionary<Guid, Guid> Slots { get; set; } = [];
}
