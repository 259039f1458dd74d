namespace Selbevex.Core;

/// <summary>What one element of a module's panel is and draws.</summary>
public enum UiElementKind
{
    Knob = 0,
    Slider = 1,
    Fader = 2,
    Toggle = 3,
    Switch = 4,
    Selector = 5,
    Value = 6,
    Label = 7,
    Panel = 8,
    Image = 9,
    GroupToggle = 10,
    PageButton = GroupToggle,
    XYPad = 12,
    Meter = 13,
    LevelBars = 14,
    Loudness = 15,
    GainTrace = 16,
    TransferCurve = 17,
    Oscilloscope = 18,
    Spectrogram = SpectrumAnalyser,
    SpectrumAnalyser = 20,
    SpectrumPreview = 21,
    StereoField = 22,
    HaasLanes = 23,
    ChannelMatrix = 24,
    WavePreview = 25,
    WavetableDisplay = 26,
    TableDesigner = 27,
    Envelope = 28,
    SliderMultiEnvGraph = Envelope,
    LfoEditor = 30,
    MotionCurve = 31,
    StepGrid = 32,
    StepSequencer = 33,
    EqCurve = 34,
    BandSplits = 35,
    SweepNotches = 36,
    Decayer = 37,
    DelayTaps = 38,
    ChorusVoices = 39,
    ModMatrixList = 40,
    ModSourceList = 41,
    ModSources = 42,
    InsertChain = 43,
    DeviceChain = 44,
    DeviceCard = 45,
    SamplePicker = 46,
    SampleSlotPicker = SamplePicker,
    SampleName = 48,
    SampleNameDisplay = SampleName,
    PackPicker = 50,
    PackItemName = 51,
}

/// <summary>How a two-state control is drawn.</summary>
public enum ToggleStyle
{
    Switch = 0,
    /// <summary>A sliding lever.</summary>
    Lever = 1,
    /// <summary>A button showing its caption.</summary>
    Button = 2,
    /// <summary>A button showing a glyph.</summary>
    ButtonIcon = 3,
    Checkbox = 4,
    Check = 5,
    Chip = 6,
    Symbol = 7,
}

/// <summary>The law a transfer-curve element draws.</summary>
public enum TransferCurveMode
{
    Compressor = 0,
    Limiter = 1,
    /// <summary>A downward expander below the threshold.</summary>
    Gate = 2,
    /// <summary>Downward compression above the threshold, upward below the low threshold.</summary>
    Both = 3,
    /// <summary>A waveshaper's curve.</summary>
    Shape = 4,
    /// <summary>A hard gate: below the threshold the range is taken off.</summary>
    Threshold = 5,
    /// <summary>A gate that closes over a tolerance below the threshold.</summary>
    SoftGate = 6,
    /// <summary>A compressor whose knee lies wholly below the threshold.</summary>
    SoftKnee = 7,
}

/// <summary>The face controls of a panel are drawn with.</summary>
public enum UiControlSkin
{
    Default = 0,
    Flat = 1,
    Vintage = 2,
    Metal = 3,
    Glass = 4,
    Neon = 5,
    Minimal = 6,
}

/// <summary>One parameter an element drives in one of its roles (an XY pad's "x", a curve's "threshold").</summary>
public sealed class UiTarget
{
    public string Role { get; set; } = "";
    public string ComponentSlot { get; set; } = "";
    public string ParamId { get; set; } = "";
}

/// <summary>One element of a module's panel: where it sits, what it draws and which parameter it drives.</summary>
public sealed class UiElementSpec
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public UiElementKind Kind { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; } = 64;
    public float Height { get; set; } = 64;
    public string Label { get; set; } = "";
    public string Tooltip { get; set; } = "";
    /// <summary>The component the element drives (<see cref="PresetMath.SlotKey"/>); empty when unbound.</summary>
    public string ComponentSlot { get; set; } = "";
    public string ParamId { get; set; } = "";
    /// <summary>Further parameters by role, for elements that drive several.</summary>
    public List<UiTarget> Targets { get; set; } = [];
    /// <summary>Colours as "#RRGGBB" or "#RRGGBBAA"; empty follows the theme.</summary>
    public string AccentColor { get; set; } = "";
    public string FillColor { get; set; } = "";
    /// <summary>Colours an element cycles through for its bands or voices.</summary>
    public List<string> Palette { get; set; } = [];
    /// <summary>The point size of the caption; 0 uses the panel's own.</summary>
    public float TextSize { get; set; }
    public bool ShowLabel { get; set; } = true;
    public bool ShowValue { get; set; } = true;
    public bool Vertical { get; set; }
    public bool Bipolar { get; set; }
    /// <summary>A selector drawn as a drop-down list rather than buttons.</summary>
    public bool Dropdown { get; set; }
    public bool Compact { get; set; }
    public ToggleStyle ToggleStyle { get; set; }
    /// <summary>The caption or glyph a button shows while on; empty keeps the off one.</summary>
    public string OnLabel { get; set; } = "";
    public float OffValue { get; set; }
    public float OnValue { get; set; } = 1;
    /// <summary>Steps per axis a pad's handle stops on; 0 moves freely.</summary>
    public int Snap { get; set; }
    public Guid? ImageAssetId { get; set; }
    /// <summary>The height map a pad's handle follows; empty for none.</summary>
    public Guid HeightMapId { get; set; }
    /// <summary>The group the element belongs to, shown and hidden together.</summary>
    public string GroupId { get; set; } = "";
    /// <summary>The group a toggle or page button shows and hides.</summary>
    public string? TargetGroupId { get; set; }
    /// <summary>A page button: showing its group hides the others of its button row.</summary>
    public bool Exclusive { get; set; }
    /// <summary>A toggle's group is hidden when the panel opens.</summary>
    public bool StartsHidden { get; set; }
    /// <summary>Where a meter or analyser listens: empty for the master, "device", "device-input" or a component slot.</summary>
    public string TapSource { get; set; } = "";
    public TransferCurveMode TransferMode { get; set; }
    /// <summary>The response curve a display draws, by its module type; null for the element's own.</summary>
    public string? Response { get; set; }
    /// <summary>The module type a repeated element is drawn once for; empty for every component.</summary>
    public string RepeatFilter { get; set; } = "";
    /// <summary>The element shows only while this component's parameter has <see cref="ShownWhenValue"/>.</summary>
    public string? ShownWhenSlot { get; set; }
    public string? ShownWhenParam { get; set; }
    public float ShownWhenValue { get; set; }

    /// <summary>A deep copy, id kept.</summary>
    public UiElementSpec Copy() => SongSerializer.CloneValue(this);
}

/// <summary>The look of a panel: its colours, control face and type.</summary>
public sealed class ModuleUiTheme
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>The app's own look: every colour empty.</summary>
    public bool IsDefault { get; set; }
    /// <summary>Colours as "#RRGGBB"; empty keeps the app's own.</summary>
    public string Background { get; set; } = "";
    public string Background2 { get; set; } = "";
    public string PanelFill { get; set; } = "";
    public string Accent { get; set; } = "";
    public string ControlFace { get; set; } = "";
    public string ControlTrack { get; set; } = "";
    public string Text { get; set; } = "";
    public string DimText { get; set; } = "";
    public string FontFamily { get; set; } = "";
    public UiControlSkin Skin { get; set; }
    public bool UppercaseLabels { get; set; }
    /// <summary>Base64 images: the panel's backdrop and the controls' face.</summary>
    public string? BackgroundImage { get; set; }
    public string? ControlFaceImage { get; set; }
}

/// <summary>A module's panel: its size, its look and its elements, drawn in list order.</summary>
public sealed class ModuleUiLayout
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>The device type the panel is for (<see cref="PresetMath.ResolveTargetTypeId"/>).</summary>
    public string TargetTypeId { get; set; } = "";
    /// <summary>The version of the panel's author format.</summary>
    public int Revision { get; set; }
    public int Width { get; set; } = 640;
    public int Height { get; set; } = 360;
    public string BackgroundColor { get; set; } = "";
    public string BackgroundColor2 { get; set; } = "";
    public Guid? BackgroundImageAssetId { get; set; }
    /// <summary>A theme of the shelf by id; empty for the default.</summary>
    public string ThemeId { get; set; } = "";
    /// <summary>An imported theme carried by the panel itself; it wins over <see cref="ThemeId"/>.</summary>
    public ModuleUiTheme? EmbeddedTheme { get; set; }
    /// <summary>The user changed the panel since its package seeded it.</summary>
    public bool UserEdited { get; set; }
    public List<UiElementSpec> Elements { get; set; } = [];

    /// <summary>A deep copy, ids kept.</summary>
    public ModuleUiLayout Clone() => SongSerializer.CloneValue(this);
}
