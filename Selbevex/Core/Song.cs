using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>A song: its channels, the patterns and samples they play, and its tempo.</summary>
public sealed class Song
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
    public int Bpm { get; set; } = 120;
    public int BeatsPerBar { get; set; } = 4;
    /// <summary>The note value one beat is: 4 is a quarter note.</summary>
    public int BeatUnit { get; set; } = 4;
    public int LengthBars { get; set; }
    /// <summary>Whether samples keep their pitch when the tempo stretches them.</summary>
    public bool TimeStretch { get; set; } = true;
    public string PitchEngine { get; set; } = "signalsmith-lite";
    public List<Channel> Channels { get; set; } = [];
    public List<Pattern> Patterns { get; set; } = [];
    public WaveBank WaveBank { get; set; } = new();
    public List<SongMarker> Markers { get; set; } = [];
    public List<ModuleDefinition> ModuleDefinitions { get; set; } = [];
    /// <summary>What the last conversion into this format carried and what it lost.</summary>
    public List<ConversionNote>? ConversionNotes { get; set; }
    /// <summary>Set by a conversion until its report has been shown; never saved.</summary>
    [JsonIgnore] public bool ConversionJustHappened { get; set; }
    /// <summary>Where the sounds the song uses came from, one credit a sample.</summary>
    public List<WaveCredit> Credits { get; set; } = [];
    /// <summary>The store modules the song uses, one credit a module.</summary>
    public List<ModuleCredit> ModuleCredits { get; set; } = [];
    /// <summary>The song's own SoundFonts, which its SoundFont players play.</summary>
    public List<SoundFontEntry> SoundFonts { get; set; } = [];
    /// <summary>The content-pack items the song's components play.</summary>
    public List<ContentRef> Content { get; set; } = [];
    /// <summary>Set when the song is the source of a loop pack: what the pack is published as.</summary>
    public PackSource? PackSource { get; set; }
    /// <summary>How the song came to be open; never saved, so a song read from a file is <see cref="SongOrigin.Loaded"/>.</summary>
    [JsonIgnore] public SongOrigin Origin { get; set; }
}

/// <summary>How the open song came to be.</summary>
public enum SongOrigin
{
    /// <summary>Read from a file or a service.</summary>
    Loaded = 0,
    /// <summary>Made new, from nothing or a template.</summary>
    New = 1,
}

/// <summary>Where a sample's tempo came from.</summary>
public enum BpmSource
{
    /// <summary>No tempo is known.</summary>
    None = 0,
    /// <summary>The file's own header declared it.</summary>
    Header = 1,
    /// <summary>Its source (a pack, a service) stated it.</summary>
    Known = 2,
    /// <summary>Detected from the audio.</summary>
    Detected = 3,
}

/// <summary>The song's own samples.</summary>
public sealed class WaveBank
{
    public List<WaveBankEntry> Entries { get; set; } = [];
}

/// <summary>One sample of the wave bank: 16-bit little-endian stereo, left and right interleaved per frame.</summary>
public sealed class WaveBankEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public byte[]? Pcm { get; set; }
    /// <summary>The same audio compressed; null while it is held as <see cref="Pcm"/>.</summary>
    public byte[]? PcmWv { get; set; }
    public int SampleRate { get; set; } = 44100;
    public Guid? LoopId { get; set; }
    public Guid? PackId { get; set; }
    public string? SourceChannelType { get; set; }
    public double? DeclaredBars { get; set; }
    public double? SourceBpm { get; set; }
    public BpmSource BpmSource { get; set; }
    /// <summary>The entry this one was made from (a rendered or edited copy); null for an original.</summary>
    public Guid? DerivedFrom { get; set; }
    /// <summary>The sample's length in frames as its source had it, before any trim; 0 when unknown.</summary>
    public long SourceLengthFrames { get; set; }

    /// <summary>Frames held in <see cref="Pcm"/>.</summary>
    [JsonIgnore] public long Frames => (Pcm?.Length ?? 0) / 4;
}

/// <summary>A named point on the timeline; one with a length is a section.</summary>
public sealed class SongMarker
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public int Tick { get; set; }
    public int LengthTicks { get; set; }
    public uint ColorArgb { get; set; }
    [JsonIgnore] public bool IsSection => LengthTicks > 0;
    [JsonIgnore] public int EndTick => Tick + Math.Max(0, LengthTicks);
}

/// <summary>One line of a conversion's report: what happened to a channel, and whether something was lost.</summary>
public sealed class ConversionNote
{
    public DateTime At { get; set; }
    public string Channel { get; set; } = "";
    public string Text { get; set; } = "";
    public bool Lost { get; set; }
    public override string ToString() => $"{Channel}: {Text}";
}
