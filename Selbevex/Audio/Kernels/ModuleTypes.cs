/*
 * Describes the built-in module types and the registry that looks them up by id. ModuleTypes
 * builds the whole table once, on first use of Every or Find. It draws on direct declarations, the
 * built-in and stock effect declarations, and ModulePrimitives.Types(), and keys the result by id
 * with ordinal comparison. Each ModuleType pairs an optional kernel factory with a
 * ModuleDescriptor listing ports, meters, editor kind and primary ports. It answers questions
 * about default values and audio ports from that descriptor.
 */
using Selbevex.Core;

namespace Selbevex.Audio.Kernels;

/// <summary>How a module type takes part in a device's graph.</summary>
internal enum ModuleRole
{
    /// <summary>Made per note: an oscillator, a noise source, an envelope.</summary>
    Voice,
    /// <summary>Audio in to audio out; per note when a per-note source feeds it.</summary>
    Processor,
    /// <summary>Audio in to audio out, always once for the device.</summary>
    Effect,
    /// <summary>Takes the device's notes itself and keeps its own voices.</summary>
    NoteConsumer,
    /// <summary>A control's value, read by the ports it is wired to.</summary>
    Control,
    /// <summary>A free-running modulation source.</summary>
    Modulator,
    /// <summary>Settings other kernels read; no processing of its own.</summary>
    Passive,
}

/// <summary>A built-in module type: what the registry shows of it and what the engine runs for it.</summary>
internal sealed class ModuleType
{
    /// <summary>
    /// The key in the registry; Build fails if two types from any of its sources share one.
    /// </summary>
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Category { get; init; }
    public required ModuleRole Role { get; init; }
    public required ModuleDescriptor Descriptor { get; init; }
    /// <summary>
    /// Null for the Passive types that only hold settings or content.
    /// </summary>
    public Func<Kernel>? Create { get; init; }
    /// <summary>Hidden from the add menu: a part only built devices use.</summary>
    public bool Internal { get; init; }

    /// <summary>
    /// Port defaults by id, built on the first Default call and reused afterwards.
    /// </summary>
    private Dictionary<string, float>? defaults;

    public float Default(string id)
    {
        // When two ports share an id, as the XY pad's knob and control output x do, the first in
        // the list gives the default, so the knob's 0.5 wins; an id with no port gives 0.
        defaults ??= Descriptor.Ports.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First().Default, StringComparer.Ordinal);
        return defaults.GetValueOrDefault(id);
    }

    /// <summary>
    /// True when any port is an audio-rate input; HasAudioOut checks for outputs the same way.
    /// </summary>
    public bool HasAudioIn => Descriptor.Ports.Any(p => p.Rate == PortRate.Audio && p.Direction == PortDirection.Input);

    public bool HasAudioOut => Descriptor.Ports.Any(p => p.Rate == PortRate.Audio && p.Direction == PortDirection.Output);
}

/// <summary>The module types built into this program, by type id.</summary>
internal static class ModuleTypes
{
    /// <summary>
    /// The factory runs Build once and every caller shares the result; Lazy's default mode lets
    /// only one thread run it, and an exception from Build is cached and rethrown on each later
    /// access.
    /// </summary>
    private static readonly Lazy<Dictionary<string, ModuleType>> All = new(Build);

    public static IEnumerable<ModuleType> Every => All.Value.Values;

    /// <summary>
    /// A null or unknown id gives null rather than an exception.
    /// </summary>
    public static ModuleType? Find(string? id) => id is not null && All.Value.TryGetValue(id, out var type) ? type : null;

    private static PortDescriptor AudioIn(string id = ChainMath.AudioIn, string name = "In") =>
        new() { Id = id, Name = name, Direction = PortDirection.Input, Rate = PortRate.Audio };

    private static PortDescriptor AudioOut(string id = ChainMath.AudioOut, string name = "Out") =>
        new() { Id = id, Name = name, Direction = PortDirection.Output, Rate = PortRate.Audio };

    /// <summary>
    /// Modulation inputs span −1 to 1 at control rate.
    /// </summary>
    private static PortDescriptor ModIn(string id, string name) =>
        new() { Id = id, Name = name, Direction = PortDirection.Input, Kind = PortKind.Modulation, Rate = PortRate.Control, Min = -1, Max = 1 };

    /// <summary>
    /// Control outputs default to a 0 to 1 range.
    /// </summary>
    private static PortDescriptor ControlOut(string id, string name, float min = 0, float max = 1) =>
        new() { Id = id, Name = name, Direction = PortDirection.Output, Kind = PortKind.Modulation, Rate = PortRate.Control, Min = min, Max = max };

    private static PortDescriptor Knob(string id, string name, float min, float max, float def) =>
        new() { Id = id, Name = name, Min = min, Max = max, Default = def, Rate = PortRate.Scalar };

    private static PortDescriptor Toggle(string id, string name, bool on) =>
        new() { Id = id, Name = name, Min = 0, Max = 1, Default = on ? 1 : 0, Kind = PortKind.Switch, Choices = ["Off", "On"], Rate = PortRate.Scalar };

    /// <summary>
    /// Max is the last index into choices, so the stored value and def both pick a label.
    /// </summary>
    private static PortDescriptor Pick(string id, string name, string[] choices, int def = 0) =>
        new() { Id = id, Name = name, Min = 0, Max = choices.Length - 1, Default = def, Kind = PortKind.Choice, Choices = choices, Rate = PortRate.Scalar };

    /// <summary>
    /// Gain-reduction meter with a −24 dB floor; every call site here uses the default id "gr".
    /// </summary>
    private static MeterDescriptor Reduction(string id = "gr", string name = "Gain reduction") =>
        new() { Id = id, Name = name, Kind = MeterKind.Reduction, FloorDb = -24 };

    /// <summary>
    /// Add order matters only for enumeration. ToDictionary throws on a duplicate id, so one
    /// repeated id in any source makes every lookup fail.
    /// </summary>
    private static Dictionary<string, ModuleType> Build()
    {
        var types = new List<ModuleType>();
        // Add gives the type and its descriptor the same id and title and copies the ports into a
        // list.
        void Add(string id, string title, string category, ModuleRole role, Func<Kernel>? create, IEnumerable<PortDescriptor> ports,
            MeterDescriptor[]? meters = null, UiElementKind? editor = null, bool hidden = false, string[]? primary = null,
            PortGrowth? inputs = null) =>
            types.Add(new ModuleType
            {
                Id = id, Title = title, Category = category, Role = role, Create = create, Internal = hidden,
                Descriptor = new ModuleDescriptor
                {
                    Id = id, Name = title, Ports = ports.ToList(), Meters = meters ?? [], EditorKind = editor,
                    PrimaryPorts = primary ?? [], InputGrowth = inputs,
                },
            });

        // primary names ports by id; each entry here refers to a port declared in the same list.
        Add("osc.wave", "Oscillator", "Sources", ModuleRole.Voice, () => new OscillatorKernel(),
        [
            Toggle("on", "On", true), Pick("wave", "Wave", ["Saw", "Pulse", "Triangle", "Sine", "Designed table", "Imported table"]),
            Knob("level", "Level", 0, 1, 0.8f), Knob("semitones", "Semitones", -48, 48, 0), Knob("cents", "Cents", -100, 100, 0),
            Knob("pulse_width", "Pulse width", 0, 1, 0.5f), Knob("frame", "Frame", 0, 1, 0),
            Knob("unison", "Unison", 1, 16, 1), Knob("detune", "Detune", 0, 1, 0), Knob("spread", "Spread", 0, 1, 0),
            ModIn("pitch.mod", "Pitch mod"), ModIn("level.mod", "Level mod"), AudioOut(),
        ], editor: UiElementKind.WavetableDisplay, primary: ["wave", "level", "semitones"]);
        // A content port in InControl direction that takes a file in one of the listed formats.
        Add("osc.sample", "Sample player", "Sources", ModuleRole.Voice, () => new SamplePlayerKernel(),
        [
            Toggle("on", "On", true), Knob("level", "Level", 0, 1, 0.8f), Knob("root", "Root note", 0, 127, 60),
            Toggle("loop", "Loop", false), Knob("semitones", "Semitones", -48, 48, 0),
            new PortDescriptor { Id = "content", Name = "Sample", Kind = PortKind.Content, Direction = PortDirection.InControl, Formats = ["wav", "flac", "ogg", "mp3"] },
            AudioOut(),
        ], editor: UiElementKind.SamplePicker, primary: ["level", "root"]);
        Add("osc.noise", "Noise", "Sources", ModuleRole.Voice, () => new NoiseKernel(),
            [Toggle("on", "On", true), Knob("level", "Level", 0, 1, 0.5f), Knob("color", "Colour", -1, 1, 0), AudioOut()]);
        Add("env.adsr", "Envelope", "Modulation", ModuleRole.Voice, () => new AdsrKernel(),
        [
            Knob("attack", "Attack", 0, 10, 0.005f), Knob("decay", "Decay", 0, 10, 0.2f), Knob("sustain", "Sustain", 0, 1, 1),
            Knob("release", "Release", 0, 20, 0.1f), ControlOut("out", "Out"),
        ], editor: UiElementKind.Envelope, primary: ["attack", "decay", "sustain", "release"]);
        // Division stores an index into the tempo-division labels, default 10; tick spans 0 to
        // LfoDivision.Count.
        Add("mod.lfo", "LFO", "Modulation", ModuleRole.Modulator, () => new LfoKernel(),
        [
            Knob("rate", "Rate", 0.01f, 40, 1), Pick("wave", "Wave", ["Sine", "Triangle", "Saw", "Square", "Random", "Drawn"]),
            Toggle("sync", "Sync", false), Pick("division", "Division", Dsp.TempoDivision.Standard.Select(d => d.Label).ToArray(), 10),
            Knob("tick", "Synced rate", 0, LfoDivision.Count, 0), Pick("mode", "Mode", LfoParams.ModeNames.ToArray(), LfoParams.Infinite),
            Knob("phase", "Phase", 0, 1, 0), Knob("depth", "Depth", 0, 1, 1), ControlOut("out", "Out"),
        ], editor: UiElementKind.LfoEditor, primary: ["rate", "depth"]);
        // No factory: this type only carries settings that other parts read.
        Add("voice.settings", "Voice", "Utility", ModuleRole.Passive, null,
        [
            Knob("polyphony", "Polyphony", 1, 32, 8), Knob("transpose", "Transpose", -48, 48, 0), Toggle("glide", "Glide", false),
            Knob("glide_time", "Glide time", 0, 2, 0),
        ]);
        Add("filter.svf", "Filter", "Filters", ModuleRole.Processor, () => new SvfKernel(),
        [
            AudioIn(), Toggle("on", "On", true), Pick("type", "Type", ["Low-pass", "Band-pass", "High-pass", "Notch"]),
            Knob("cutoff", "Cutoff", 20, 20000, 20000), Knob("resonance", "Resonance", 0.1f, 24, 0.707f), Knob("drive", "Drive", 0, 1, 0),
            Knob("env_amount", "Envelope amount", -1, 1, 0), Knob("keytrack", "Key tracking", 0, 1, 0), ModIn("cutoff.mod", "Cutoff mod"), AudioOut(),
        ], primary: ["cutoff", "resonance"]);
        Add("util.gain", "Gain", "Utility", ModuleRole.Processor, () => new GainKernel(),
            [AudioIn(), Knob("gain", "Gain", 0, 4, 1), Knob("pan", "Pan", -1, 1, 0), ModIn("gain.mod", "Gain mod"), AudioOut()], primary: ["gain", "pan"]);
        // Two inputs are declared to match the two AudioIn ports. The count can grow to 8 through
        // the "inputs" parameter, with MixerKernel.PortOf giving each added port.
        Add("util.mixer", "Mixer", "Utility", ModuleRole.Processor, () => new MixerKernel(),
            [AudioIn(), AudioIn("audio.in.2", "In 2"), Knob("gain", "Gain", 0, 4, 1), AudioOut()],
            inputs: new PortGrowth { Direction = PortDirection.Input, Declared = 2, Max = 8, CountParam = "inputs", Unit = "Input", PortOf = MixerKernel.PortOf });
        // The XY pad declares knobs and control outputs under the same ids, x and y; the other
        // controls each have one value knob and one value output, and all run ControlKernel.
        foreach (var (id, title, xy) in new[] { ("ctl.knob", "Knob", false), ("ctl.dial", "Dial", false), ("ctl.slider", "Slider", false),
                     ("ctl.toggle", "Toggle", false), ("ctl.choice", "Choice", false), ("ctl.selector", "Selector", false), ("ctl.xy", "XY pad", true) })
        {
            Add(id, title, "Controls", ModuleRole.Control, () => new ControlKernel(), xy
                ? [Knob("x", "X", 0, 1, 0.5f), Knob("y", "Y", 0, 1, 0.5f), ControlOut("x", "X"), ControlOut("y", "Y")]
                : [Knob("value", "Value", 0, 1, 0), ControlOut("value", "Value")]);
        }
        Add("gen.soundfont", "SoundFont player", "Instruments", ModuleRole.NoteConsumer, () => new SoundFontKernel(),
        [
            Knob("bank", "Bank", 0, 128, 0), Knob("preset", "Preset", 0, 127, 0), Knob("gain", "Gain", 0, 4, 1),
            new PortDescriptor { Id = "content", Name = "SoundFont", Kind = PortKind.Content, Direction = PortDirection.InControl, Formats = ["sf2", "sfz"] },
            AudioOut(),
        ], primary: ["preset"]);
        // Three knobs per pad; pad 2, for example, gets drum_2_level, drum_2_sample and
        // drum_2_tune.
        var pads = new List<PortDescriptor>();
        for (var pad = 1; pad <= CapacitorModule.Pads; pad++)
            pads.AddRange([Knob($"drum_{pad}_level", $"Drum {pad} Level", 0, 1, 0.8f), Knob($"drum_{pad}_sample", $"Drum {pad} Sample", 0, 1, 0),
                Knob($"drum_{pad}_tune", $"Drum {pad} Tune", 0, 1, 1 / 3f)]);
        Add("drum.capacitor", "Drum pads", "Instruments", ModuleRole.NoteConsumer, () => new CapacitorKernel(),
            [.. pads, Knob("output_level", "Output Level", 0, 1, 0.8f), Knob("velocity", "Velocity", 0, 1, 1), AudioOut()]);
        // Content holders with one output content port and no kernel.
        foreach (var (id, title) in new[] { ("content.item", "Pack item"), ("content.embedded", "Carried file") })
            Add(id, title, "Content", ModuleRole.Passive, null,
                [new PortDescriptor { Id = "content", Name = "File", Kind = PortKind.Content, Direction = PortDirection.Output }]);
        // hidden sets Internal, so the type is kept out of the add menu.
        Add("util.bandgain", "Band gain", "Utility", ModuleRole.Passive, null,
            [Knob("gain", "Gain", 0, 4, 1), Toggle("mute", "Mute", false), Toggle("solo", "Solo", false)], hidden: true);
        Add("fx.chain", "Chain", "Utility", ModuleRole.Effect, () => new ChainKernel(), [AudioIn(), AudioOut()], hidden: true);
        // The four split knobs take their defaults from KorbenModule.DefaultSplits by position,
        // and each band gets an on-by-default toggle.
        Add("fx.crossover", "Crossover", "Effects", ModuleRole.Effect, () => new CrossoverKernel(),
        [
            AudioIn(), .. Enumerable.Range(1, 4).Select(i => Knob("split" + i, "Split " + i, 20, 20000, KorbenModule.DefaultSplits()[i - 1])),
            .. Enumerable.Range(1, KorbenModule.Bands).Select(i => Toggle("band" + i, "Band " + i, true)), AudioOut(),
        ], hidden: true, editor: UiElementKind.BandSplits);
        Add("fx.eq3", "EQ", "Effects", ModuleRole.Effect, () => new EqKernel(),
        [
            AudioIn(), Knob("lowGain", "Low gain", -24, 24, 0), Knob("lowFreq", "Low freq", 20, 1000, 120), Knob("midGain", "Mid gain", -24, 24, 0),
            Knob("midFreq", "Mid freq", 100, 10000, 1000), Knob("midQ", "Mid Q", 0.1f, 10, 0.9f), Knob("highGain", "High gain", -24, 24, 0),
            Knob("highFreq", "High freq", 1000, 20000, 6000), AudioOut(),
        ], editor: UiElementKind.EqCurve);

        // Each declared effect keeps its descriptor's ports. Audio in and out ports are rebuilt
        // with only id, name, direction and audio rate. A "Stock" category is kept and every other
        // category becomes Effects; the first three controls' ports become primary.
        foreach (var effect in BuiltInEffects.All.Concat(StockEffects.Declarations))
        {
            var descriptor = effect.Descriptor();
            Add(effect.PrimitiveTypeId, effect.Name, effect.Category == "Stock" ? "Stock" : "Effects", ModuleRole.Effect,
                EffectKernel(effect.PrimitiveTypeId),
                descriptor.Ports.Select(p => p.Id is ChainMath.AudioIn or ChainMath.AudioOut
                    ? new PortDescriptor { Id = p.Id, Name = p.Name, Direction = p.Direction, Rate = PortRate.Audio }
                    : p),
                meters: EffectMeters(effect.PrimitiveTypeId), editor: EffectEditor(effect.PrimitiveTypeId),
                primary: effect.Controls.Take(3).Select(c => c.Port).ToArray());
        }
        // The primitive types are added as built, bypassing Add and its primary and growth
        // settings.
        types.AddRange(ModulePrimitives.Types());
        // One 0 to 1 knob per Lua parameter, named p1 up to pN, and a content port with an empty
        // format list.
        Add("script.lua", "Lua script", "Script", ModuleRole.NoteConsumer, () => new LuaKernel(),
        [
            AudioIn(), .. Enumerable.Range(1, LuaComponent.Parameters).Select(i => Knob("p" + i, "P" + i, 0, 1, 0)),
            new PortDescriptor { Id = "content", Name = "File", Kind = PortKind.Content, Direction = PortDirection.InControl, Formats = [] },
            ControlOut("out", "Control out"), AudioOut(),
        ]);
        // Ordinal keys mean an id matches only with exact case.
        return types.ToDictionary(t => t.Id, StringComparer.Ordinal);
    }

    /// <summary>
    /// Ids not listed fall back to UtilityKernel. Several ids share one kernel class, and each
    /// factory call makes a new instance.
    /// </summary>
    private static Func<Kernel> EffectKernel(string id) => id switch
    {
        "fx.filter" => () => new FilterKernel(),
        "fx.ladder" => () => new LadderKernel(),
        "fx.comb" => () => new CombKernel(),
        "fx.formant" => () => new FormantKernel(),
        "fx.compressor" => () => new CompressorKernel(),
        "stock.compressor" => () => new StockCompressorKernel(),
        "fx.gate" => () => new GateKernel(),
        "fx.dynamics" => () => new DynamicsKernel(),
        "fx.limiter" or "stock.limiter" => () => new LimiterKernel(),
        "fx.transient" => () => new TransientKernel(),
        "fx.compactor" => () => new CompactorKernel(),
        "fx.delay" or "stock.delay" => () => new DelayKernel(),
        "fx.dualdelay" => () => new DualDelayKernel(),
        "fx.reverb" or "stock.reverb" => () => new ReverbKernel(),
        "fx.chorus" or "fx.flanger" or "fx.ensemble" or "stock.chorus" => () => new ChorusKernel(),
        "fx.phaser" => () => new PhaserKernel(),
        "fx.trancegate" => () => new TranceGateKernel(),
        "fx.distortion" or "fx.shaper" or "stock.saturator" => () => new DistortionKernel(),
        "fx.freqshift" => () => new FrequencyShiftKernel(),
        "fx.ringmod" => () => new RingModKernel(),
        "fx.pitchshift" => () => new PitchShiftKernel(),
        "fx.resonator" => () => new ResonatorKernel(),
        "fx.reverser" => () => new ReverserKernel(),
        "fx.tapestop" => () => new TapeStopKernel(),
        "fx.threeband" or "fx.parametriceq" or "stock.filter" => () => new EqKernel(),
        "fx.bitcrush" => () => new BitcrushKernel(),
        "fx.phasedistortion" => () => new PhaseDistortionKernel(),
        _ => () => new UtilityKernel(),
    };

    /// <summary>
    /// Only the listed ids get meters; every other id gets an empty array.
    /// </summary>
    private static MeterDescriptor[] EffectMeters(string id) => id switch
    {
        "fx.compressor" or "stock.compressor" =>
        [
            new MeterDescriptor { Id = "in", Name = "Input level", Kind = MeterKind.StepLamp, FloorDb = -60 },
            new MeterDescriptor { Id = "threshold", Name = "Threshold", Kind = MeterKind.Marker, FloorDb = -60, SharesTrack = true },
            Reduction(),
        ],
        "fx.limiter" or "stock.limiter" or "fx.dynamics" or "fx.compactor" => [Reduction()],
        "fx.gate" => [new MeterDescriptor { Id = "open", Name = "Gate open", Kind = MeterKind.Lamp }],
        "fx.trancegate" => [new MeterDescriptor { Id = "gate", Name = "Gate", Kind = MeterKind.StepLamp }],
        "fx.stereo" or "stock.stereo" =>
        [
            new MeterDescriptor { Id = "correlation", Name = "Correlation", Kind = MeterKind.LevelRight },
            new MeterDescriptor { Id = "balance", Name = "Balance", Kind = MeterKind.LevelLeft },
        ],
        _ => [],
    };

    /// <summary>
    /// A null result means the id has no dedicated editor.
    /// </summary>
    private static UiElementKind? EffectEditor(string id) => id switch
    {
        "fx.parametriceq" or "fx.threeband" => UiElementKind.EqCurve,
        "fx.compressor" or "fx.dynamics" or "fx.limiter" or "stock.compressor" => UiElementKind.TransferCurve,
        "fx.trancegate" => UiElementKind.StepGrid,
        "fx.delay" or "fx.dualdelay" => UiElementKind.DelayTaps,
        "fx.stereo" => UiElementKind.StereoField,
        "fx.haas" => UiElementKind.HaasLanes,
        "fx.channelmixer" => UiElementKind.ChannelMatrix,
        _ => null,
    };
}
