namespace Selbevex.Core;

/// <summary>What a device in a channel's chain is.</summary>
public enum ChainDeviceKind
{
    Effect = 0,
    Instrument = 1,
    Generator = 2,
    Sampler = 3,
    Audio = 4,
    AudioInput = 5,
    EffectsAudio = 6,
    Graph = 7,
    /// <summary>A device built from one of the app's own stock definitions.</summary>
    Stock = 8,
    /// <summary>A device that plays the song's own samples.</summary>
    Song = 9,
}

/// <summary>One device of a channel's chain: a graph of module components and the wires between them.</summary>
public sealed class ChainDevice
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public ChainDeviceKind Kind { get; set; }
    public string Category { get; set; } = "";
    /// <summary>0..1 dry/wet.</summary>
    public float Mix { get; set; } = 1f;
    public int MaxVoices { get; set; } = 8;
    /// <summary>The definition the device was built from, when it was.</summary>
    public Guid? SourceDefinitionId { get; set; }
    /// <summary>Why the device is bypassed; null while it plays.</summary>
    public string? BypassReason { get; set; }
    public bool PanelFaceEdited { get; set; }
    /// <summary>The picture the device gives its channel's row; null for the catalogue's own.</summary>
    public Guid? ChannelArtAssetId { get; set; }
    /// <summary>What the module is, in its maker's words; null when none was written.</summary>
    public string? Description { get; set; }
    /// <summary>Which editor the device's patterns open in.</summary>
    public PatternEditorKind PatternEditor { get; set; }
    public List<ModuleInstance> Components { get; set; } = [];
    public List<Wire> Wires { get; set; } = [];
    public List<ChainDevice> SubDevices { get; set; } = [];
    /// <summary>The ports the user added to the device's banks, beyond the ones its kind gives it.</summary>
    public List<CustomPort> CustomPorts { get; set; } = [];
    /// <summary>The store module the device is an instance of; null for a device of the song's own.</summary>
    public ModuleRef? Ref { get; set; }
    public float? BankInX { get; set; }
    public float? BankInY { get; set; }
    public float? BankOutX { get; set; }
    public float? BankOutY { get; set; }
}

/// <summary>One module inside a device: its type, its parameter values and what it carries.</summary>
public sealed class ModuleInstance
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string ModuleTypeId { get; set; } = "";
    public string? Name { get; set; }
    public Dictionary<string, float> Params { get; set; } = new(StringComparer.Ordinal);
    public float EditorX { get; set; }
    public float EditorY { get; set; }
    public float DisplayMin { get; set; }
    public float DisplayMax { get; set; }
    public ControlCurve DisplayCurve { get; set; }
    /// <summary>The file a Lua or sample-playing component works on.</summary>
    public LuaComponentFile? LuaFile { get; set; }
    public string? LuaSource { get; set; }
    /// <summary>An imported wavetable's frames, as <see cref="Audio.ImportedWavetableCodec"/> stores them.</summary>
    public byte[]? ImportedWavetable { get; set; }
    public Guid? ContentItemId { get; set; }
    public Guid? ContentPackId { get; set; }
    public Guid? SoundFontId { get; set; }
    /// <summary>How a readout shows the value: decimals, a unit after it, a format with "{v}" for the value, and whether a plus sign leads positive values.</summary>
    public int DisplayDecimals { get; set; } = 2;
    public string DisplayUnit { get; set; } = "";
    public string DisplayFormat { get; set; } = "";
    public bool DisplaySigned { get; set; }
    /// <summary>Names for the values 0, 1, 2...; when given they are shown instead of the number.</summary>
    public List<string> DisplayChoices { get; set; } = [];
    /// <summary>The parameter's value; null when it is unset.</summary>
    public float? GetCurrent(string paramId) => Params.TryGetValue(paramId, out var value) ? value : null;

    /// <summary>The ports the user chose to show on the device's panel face.</summary>
    public List<string> InPanelPorts { get; set; } = [];
    /// <summary>The devices a chain component runs, in order.</summary>
    public List<ChainDevice> Chain { get; set; } = [];
    public List<Wire> Wires { get; set; } = [];
}

/// <summary>A module type made of other modules, which devices are built from.</summary>
public sealed class ModuleDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public int MaxVoices { get; set; } = 8;
    public Guid? ChannelArtAssetId { get; set; }
    /// <summary>What the module is, in its maker's words; null when none was written.</summary>
    public string? Description { get; set; }
    public List<ModuleInstance> Components { get; set; } = [];
    public List<Wire> Wires { get; set; } = [];
    /// <summary>The files the module carries, which its components play.</summary>
    public List<EmbeddedContentItem> EmbeddedContent { get; set; } = [];
    /// <summary>The SoundFonts the module carries.</summary>
    public List<SoundFontEntry> SoundFonts { get; set; } = [];
    /// <summary>Where the module came from: the store product it was published as or remixed from; null for one made here.</summary>
    public ModuleOrigin? Origin { get; set; }
}

/// <summary>A port added to a device's bank: an input or an output, carrying audio or values.</summary>
public sealed class CustomPort
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public bool IsInput { get; set; }
    public bool IsAudio { get; set; }
}

/// <summary>A connection from one module's output port to another's input port.</summary>
public sealed class Wire
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>The module the wire leaves; null for the device's (or the channel's) own input bank.</summary>
    public Guid? FromModuleId { get; set; }
    public string FromPortId { get; set; } = "";
    /// <summary>The module the wire reaches; null for the device's (or the channel's) own output bank.</summary>
    public Guid? ToModuleId { get; set; }
    public string ToPortId { get; set; } = "";
    /// <summary>The range the source is scaled into at the destination; null passes it as it is.</summary>
    public float? ScaleMin { get; set; }
    public float? ScaleMax { get; set; }
}

/// <summary>A file a component carries: a script, a sample or a table.</summary>
public sealed class LuaComponentFile
{
    public string Name { get; set; } = "";
    /// <summary>The file's kind, as its extension says it ("wav", "lua"); a trailing ".deflate" marks it compressed.</summary>
    public string Format { get; set; } = "";
    public byte[] Data { get; set; } = [];
}

/// <summary>Saved values for a device type, and the sub-devices it brings.</summary>
public sealed class Preset
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
    public string Category { get; set; } = "";
    /// <summary>The device type the preset fits (<see cref="PresetMath.ResolveTargetTypeId"/>).</summary>
    public string TargetTypeId { get; set; } = "";
    /// <summary>Component slot (<see cref="PresetMath.SlotKey"/>) to parameter values.</summary>
    public Dictionary<string, Dictionary<string, float>> Values { get; set; } = new(StringComparer.Ordinal);
    /// <summary>The sub-devices the preset puts in the device, run before its values are set.</summary>
    public List<ChainDevice> Devices { get; set; } = [];
    /// <summary>What a conversion into the preset left out or approximated.</summary>
    public List<string> ImportNotes { get; set; } = [];
    public bool IsTfx { get; set; }
    public string? Code { get; set; }
    /// <summary>Component slot to what the component holds beyond its parameters (a script, a drawn table), as text.</summary>
    public Dictionary<string, string> ComponentState { get; set; } = new(StringComparer.Ordinal);
    /// <summary>The modulation sources (envelopes, LFOs) the preset puts in the device.</summary>
    public List<ModuleInstance> ModSources { get; set; } = [];
    /// <summary>The modulation routes: wires from the sources to parameter ports, their scale the depth.</summary>
    public List<Wire> Modulation { get; set; } = [];
}
