namespace Selbevex.Services;

/// <summary>A service that offers waves (loops, one-shots, samples) to browse, search and fetch.</summary>
public interface IWaveSource
{
    /// <summary>Whether the source answers a typed search, or only lists what it has.</summary>
    WaveSearchType SearchType { get; }
    /// <summary>What sits under <see cref="WaveQuery.NodeId"/>: folders (nodes) and waves (items).</summary>
    Task<WaveResults> BrowseAsync(WaveQuery query, CancellationToken cancellationToken = default);
    /// <summary>The waves matching <see cref="WaveQuery.Text"/>.</summary>
    Task<WaveResults> SearchAsync(WaveQuery query, CancellationToken cancellationToken = default);
    /// <summary>Audio good enough to audition the item with; null when it can't be had.</summary>
    Task<WaveAudio?> GetPreviewAsync(WaveItem item, CancellationToken cancellationToken = default);
    /// <summary>The item's full audio, for a song; null when it can't be had.</summary>
    Task<WaveAudio?> GetAudioAsync(WaveItem item, CancellationToken cancellationToken = default);
}

/// <summary>How a wave source takes a search.</summary>
public enum WaveSearchType
{
    /// <summary>No search: everything is reached by browsing.</summary>
    All,
    /// <summary>A typed text search.</summary>
    Text,
}

/// <summary>What a browse or search asks a wave source.</summary>
public sealed class WaveQuery
{
    /// <summary>The typed search; empty when browsing.</summary>
    public string Text { get; init; } = "";
    /// <summary>The folder being browsed; null for the source's top.</summary>
    public string? NodeId { get; init; }
    /// <summary>The channel type the browser is filtered to, when it is.</summary>
    public string? ChannelType { get; init; }
    /// <summary>The open song's tempo, for sources that fit results to it.</summary>
    public int? SongBpm { get; init; }
}

/// <summary>What a wave source answered: folders and waves, or why there are none.</summary>
public sealed class WaveResults
{
    /// <summary>No folders, no waves, no error.</summary>
    public static WaveResults Empty => new();

    public IReadOnlyList<WaveBrowseNode> Nodes { get; init; } = [];
    public IReadOnlyList<WaveItem> Items { get; init; } = [];
    /// <summary>Why the source could not answer; null when it did.</summary>
    public string? Error { get; init; }
    /// <summary>True when the answer came from what was stored last time rather than the source itself.</summary>
    public bool FromCache { get; init; }
    /// <summary>Why the cached answer was used, when it was.</summary>
    public string? CacheReason { get; init; }
    /// <summary>How the folders are best shown.</summary>
    public ListingStyle PreferredListing { get; init; } = ListingStyle.List;
    /// <summary>An offer to show over the results (for instance a pack to get); null for none.</summary>
    public string? PurchasePrompt { get; init; }
    /// <summary>Where the offer is taken up.</summary>
    public string? PurchaseUrl { get; init; }
}

/// <summary>A folder of a wave source: a pack, a collection, a sub-folder.</summary>
public sealed class WaveBrowseNode
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Subtitle { get; init; }
    /// <summary>A tint for the row as 0xAARRGGBB; 0 for none.</summary>
    public uint ColorArgb { get; init; }
    /// <summary>The licence the folder's waves come under; null when it says nothing.</summary>
    public WaveLicence? Licence { get; init; }
    /// <summary>The product whose art stands for the folder; empty when there is none.</summary>
    public Guid ArtProductId { get; init; }
    /// <summary>What getting the folder costs, as shown; null when it isn't sold.</summary>
    public string? Price { get; init; }
}

/// <summary>One wave a source offers.</summary>
public sealed class WaveItem
{
    /// <summary>The source's own id for it, unique within the source.</summary>
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Author { get; init; } = "";
    /// <summary>The collection or pack it belongs to, for display.</summary>
    public string? Collection { get; init; }
    public WaveShape Shape { get; init; }
    /// <summary>Its declared tempo, when the source knows one.</summary>
    public float? Bpm { get; init; }
    /// <summary>Its declared length in bars, when the source knows one.</summary>
    public int? Bars { get; init; }
    /// <summary>Its musical key ("C", "F#m"), when known.</summary>
    public string? Key { get; init; }
    public float DurationSeconds { get; init; }
    public WaveLicence Licence { get; init; } = WaveLicence.Unknown;
    /// <summary>Where the item's own page is, when it has one.</summary>
    public string? PageUrl { get; init; }
    /// <summary>The source's own handle for fetching it back (a path, a pack loop, an id).</summary>
    public object? Handle { get; init; }
}

/// <summary>What kind of sound a wave is, which decides how it is fitted to a song.</summary>
public enum WaveShape
{
    /// <summary>Not said.</summary>
    Generic,
    /// <summary>A single hit, played once at its own length.</summary>
    OneShot,
    /// <summary>A tonal loop that repeats in whole bars.</summary>
    LoopingTone,
    /// <summary>A short phrase that ends on its own; it has no bars.</summary>
    Stinger,
    /// <summary>One stem of a bundle cut to a shared tempo.</summary>
    StemBundle,
    /// <summary>A piece cut out of a song, not a loop in itself.</summary>
    OutOfSongFragment,
}

/// <summary>Decoded 16-bit stereo audio as a wave source hands it over.</summary>
public sealed class WaveAudio
{
    public short[] Left { get; init; } = [];
    public short[] Right { get; init; } = [];
    public int SampleRate { get; init; }
    /// <summary>The tempo the file states of itself (a WAV's ACID chunk); null when it states none.</summary>
    public Core.SampleTempoTags? Acid { get; init; }
}

/// <summary>The terms a wave comes under.</summary>
public sealed class WaveLicence
{
    /// <summary>No terms were given.</summary>
    public static WaveLicence Unknown => new() { Tier = LicenceTier.Unknown, Name = "Unknown licence" };

    public LicenceTier Tier { get; init; }
    public string Name { get; init; } = "";
    /// <summary>The full terms; null when only the tier says them.</summary>
    public string? Details { get; init; }
    /// <summary>The credit the terms ask for, when they ask for one.</summary>
    public string? Attribution { get; init; }
    /// <summary>True when the licence is not held, so the wave may be looked at but not used.</summary>
    public bool Gated { get; init; }
}

/// <summary>
/// The kind of licence a sound or module comes under. The numbers are stored in songs' credits and sent by
/// selbevex central, so they never change.
/// </summary>
public enum LicenceTier
{
    /// <summary>No terms were given.</summary>
    Unknown = 0,
    /// <summary>The user's own work.</summary>
    Own = 1,
    /// <summary>Free to use in anything, for good.</summary>
    FreeForever = 6,
}

/// <summary>How a list of folders or songs is best laid out.</summary>
public enum ListingStyle
{
    /// <summary>Rows.</summary>
    List,
    /// <summary>A grid of tiles.</summary>
    Grid,
    /// <summary>Cards with art, one per folder.</summary>
    Cards,
}

/// <summary>
/// A wave source that draws its own browser (another program's window) into the wave browser's area,
/// handing frames over to be shown.
/// </summary>
public interface IWaveSourceSurface
{
    /// <summary>Whether the surface can be shown now.</summary>
    bool SurfaceAvailable { get; }
    /// <summary>The height of its whole content in device pixels, for scrolling.</summary>
    int SurfaceContentHeight { get; }
    /// <summary>How far down its content is scrolled, in device pixels.</summary>
    int SurfaceScrollOffset { get; set; }
    /// <summary>A line saying what the surface is doing.</summary>
    string SurfaceStatus { get; }
    /// <summary>Places the surface over the host window.</summary>
    void ShowSurface(SurfaceLayout layout);
    void HideSurface();
    /// <summary>Takes the newest frame as RGBA rows; false when there is no new one.</summary>
    bool TryTakeSurfaceFrame(ref byte[]? rgba, ref int width, ref int height);
}

/// <summary>Where a wave source's surface sits over the host window.</summary>
public sealed class SurfaceLayout
{
    /// <summary>The host window's native handle.</summary>
    public IntPtr HostWindow { get; init; }
    /// <summary>Device pixels per UI unit.</summary>
    public float HostScale { get; init; } = 1f;
    /// <summary>The area to fill, in device pixels from the window's corner.</summary>
    public SurfaceRect Bounds { get; init; }
    /// <summary>Whether the pointer is over the area.</summary>
    public bool PointerOver { get; init; }
    /// <summary>Parts of the area covered by the host's own popups, in the surface's pixels.</summary>
    public IReadOnlyList<SurfaceRect> Overlays { get; init; } = [];
}

/// <summary>A rectangle in device pixels.</summary>
public readonly record struct SurfaceRect(int X, int Y, int Width, int Height);

/// <summary>What each <see cref="LicenceTier"/> means, in words, and how they compare.</summary>
public static class LicenceInfo
{
    public static string ShortName(LicenceTier tier) => tier switch
    {
        LicenceTier.Own => "Your own work",
        LicenceTier.FreeForever => "Free forever",
        LicenceTier.Unknown => "Licence unknown",
        _ => "Licence " + (int)tier,
    };

    public static string FullText(LicenceTier tier) => tier switch
    {
        LicenceTier.Own => "You made this yourself. No one else's terms apply to it.",
        LicenceTier.FreeForever => "Free to use in anything, commercial work included, for good. No credit is required.",
        LicenceTier.Unknown => "Where this came from did not say on what terms it may be used. Check with its maker before you publish or sell a song that uses it.",
        _ => "Terms this version of the program does not know (licence " + (int)tier + "). Check them with the sound's source.",
    };

    /// <summary>How tight the terms are: larger is tighter. Terms that aren't known count as the tightest.</summary>
    public static int Restrictiveness(LicenceTier tier) => tier switch
    {
        LicenceTier.Own or LicenceTier.FreeForever => 0,
        LicenceTier.Unknown => 2,
        _ => 1,
    };

    /// <summary>Whether the terms allow a song that uses the sound to be sold or monetised.</summary>
    public static bool AllowsCommercialUse(LicenceTier tier) => tier is LicenceTier.Own or LicenceTier.FreeForever;
}
