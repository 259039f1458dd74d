/*
 * Declares each built-in effect once, as an EffectDeclaration holding its name, its primitive type
 * id and an ordered list of controls built with the EffectControl helpers. All gathers the
 * declarations, and EnsureRegistered hands each one's descriptor to ModuleRegistry on its first
 * call only. A device finds its declaration again through For and Find, which match the device's
 * SourceDefinitionId against ids hashed from the primitive strings, so those ids stay the same on
 * every machine. The Parametric EQ adds a card filter that hides a band's controls while that
 * band's switch is off. Static initializers run in textual order, so everything a declaration
 * reads must be declared above it.
 */
using System.Security.Cryptography;
using System.Text;
using Selbevex.Audio.Dsp;
using Selbevex.Core;
using static Selbevex.Audio.EffectControl;

namespace Selbevex.Audio;

/// <summary>The effects built into the app, each declared once with its controls.</summary>
public static class BuiltInEffects
{
    /// <summary>
    /// Sits above Filter, which reads it: a static field initialized after its reader would still
    /// be null when the reader's initializer runs.
    /// </summary>
    private static readonly string[] FilterTypes = ["Low-pass", "Band-pass", "High-pass", "Notch", "Low shelf", "Bell", "High shelf"];
    /// <summary>
    /// Shared by the Filter's Slope and every Parametric EQ band's Slope, so a change here changes
    /// both.
    /// </summary>
    private static readonly string[] Slopes = ["12 dB/oct", "24 dB/oct", "36 dB/oct", "48 dB/oct"];
    /// <summary>
    /// Built from TempoDivision.Standard when the class initializes; the Delay, Dual Delay and
    /// Reverser all pass 7 with it, an index into this list.
    /// </summary>
    private static readonly string[] Notes = TempoDivision.Standard.Select(d => d.Label).ToArray();

    /// <summary>
    /// Cutoff and Resonance use a natural-log curve, so equal knob travel covers equal frequency
    /// ratios across 20 to 20000 Hz rather than equal hertz.
    /// </summary>
    public static EffectDeclaration Filter { get; } = Declare("Filter", "fx.filter",
        Choice("Type", FilterTypes), Knob("Cutoff", 20, 20000, 1000, ValueUnit.Hertz, ControlCurve.NaturalLog),
        Knob("Resonance", 0.1f, 24, 0.707f, ValueUnit.Plain, ControlCurve.NaturalLog), Knob("Gain", -24, 24, 0, ValueUnit.Decibels),
        Choice("Slope", Slopes), Knob("Drive", 0, 1, 0, ValueUnit.Percent));

    /// <summary>
    /// Resonance here is a 0 to 1 Percent knob, unlike the Filter's 0.1 to 24 value, so the two
    /// effects' Resonance controls do not share a scale.
    /// </summary>
    public static EffectDeclaration Ladder { get; } = Declare("Ladder Filter", "fx.ladder",
        Knob("Cutoff", 20, 20000, 1000, ValueUnit.Hertz, ControlCurve.NaturalLog), Knob("Resonance", 0, 1, 0, ValueUnit.Percent),
        Knob("Drive", 0, 1, 0, ValueUnit.Percent), Choice("Topology", ["Diode", "Transistor"], 1));

    /// <summary>
    /// Polarity is a two-entry choice, and Stereo is measured in semitones from -12 to 12.
    /// </summary>
    public static EffectDeclaration Comb { get; } = Declare("Comb Filter", "fx.comb",
        Knob("Pitch", 20, 20000, 440, ValueUnit.Hertz, ControlCurve.NaturalLog), Choice("Polarity", ["Plus", "Minus"]),
        Knob("Stereo", -12, 12, 0, ValueUnit.Semitones));

    /// <summary>
    /// Lows and Highs are switches passed true, unlike the bare Switch calls elsewhere.
    /// </summary>
    public static EffectDeclaration Formant { get; } = Declare("Formant Filter", "fx.formant",
        Knob("Vowel", 0, 1, 0, ValueUnit.Percent), Knob("Shift", -12, 12, 0, ValueUnit.Semitones), Knob("Q", 1, 20, 4),
        Switch("Lows", true), Switch("Highs", true));

    /// <summary>
    /// Attack spans 0.0001 to 1 s on a natural-log law, four decades, which keeps the short times
    /// usable on the knob.
    /// </summary>
    public static EffectDeclaration Compressor { get; } = Declare("Compressor", "fx.compressor",
        Knob("Threshold", -60, 0, -12, ValueUnit.Decibels), Knob("Ratio", 1, 20, 2, ValueUnit.Ratio, ControlCurve.NaturalLog),
        Knob("Attack", 0.0001f, 1, 0.01f, ValueUnit.Seconds, ControlCurve.NaturalLog),
        Knob("Release", 0.001f, 2, 0.1f, ValueUnit.Seconds, ControlCurve.NaturalLog), Knob("Knee", 0, 24, 6, ValueUnit.Decibels),
        Switch("RMS"), Switch("Auto makeup"));

    /// <summary>
    /// Attack, Hold and Release use the Squared curve with a lower bound of 0, where a log law
    /// could not start.
    /// </summary>
    public static EffectDeclaration Gate { get; } = Declare("Gate", "fx.gate",
        Knob("Threshold", -80, 0, -30, ValueUnit.Decibels), Knob("Tolerance", 0, 24, 6, ValueUnit.Decibels),
        Knob("Attack", 0, 0.25f, 0.005f, ValueUnit.Seconds, ControlCurve.Squared), Knob("Hold", 0, 1.5f, 0.025f, ValueUnit.Seconds, ControlCurve.Squared),
        Knob("Release", 0, 1.5f, 0.025f, ValueUnit.Seconds, ControlCurve.Squared), Knob("Range", -90, 0, -90, ValueUnit.Decibels),
        Switch("Flip"), Knob("Lookahead", 0, 0.01f, 0, ValueUnit.Seconds));

    /// <summary>
    /// Both ratio knobs start below 1 (0.05) and reach 20, each on a natural-log law.
    /// </summary>
    public static EffectDeclaration Dynamics { get; } = Declare("Dynamics", "fx.dynamics",
        Knob("Low", -60, 0, -30, ValueUnit.Decibels), Knob("High", -60, 0, -20, ValueUnit.Decibels),
        Knob("Low ratio", 0.05f, 20, 1, ValueUnit.Ratio, ControlCurve.NaturalLog), Knob("High ratio", 0.05f, 20, 1, ValueUnit.Ratio, ControlCurve.NaturalLog),
        Knob("Attack", 0.0001f, 1, 0.01f, ValueUnit.Seconds, ControlCurve.NaturalLog), Knob("Release", 0.001f, 2, 0.1f, ValueUnit.Seconds, ControlCurve.NaturalLog),
        Knob("Input", -24, 24, 0, ValueUnit.Decibels), Knob("Output", -24, 24, 0, ValueUnit.Decibels), Knob("Knee", 0, 25, 2.5f, ValueUnit.Decibels));

    /// <summary>
    /// Threshold tops out at 0 dB, which is also its starting value.
    /// </summary>
    public static EffectDeclaration Limiter { get; } = Declare("Limiter", "fx.limiter",
        Knob("Input", -24, 24, 0, ValueUnit.Decibels), Knob("Output", -24, 24, 0, ValueUnit.Decibels),
        Knob("Threshold", -30, 0, 0, ValueUnit.Decibels), Knob("Release", 0.001f, 1, 0.023f, ValueUnit.Seconds, ControlCurve.NaturalLog));

    /// <summary>
    /// Attack and Sustain are bipolar Percent knobs from -1 to 1.
    /// </summary>
    public static EffectDeclaration TransientShaper { get; } = Declare("Transient Shaper", "fx.transient",
        Knob("Attack", -1, 1, 0, ValueUnit.Percent), Knob("Sustain", -1, 1, 0, ValueUnit.Percent), Knob("Speed", 0, 1, 0.5f, ValueUnit.Percent),
        Switch("Clip"));

    /// <summary>
    /// Mode offers three entries; Range runs 0 to 48 dB and starts at 48.
    /// </summary>
    public static EffectDeclaration Compactor { get; } = Declare("Compactor", "fx.compactor",
        Knob("Threshold", -60, 0, 0, ValueUnit.Decibels), Knob("Attack", 0, 0.005f, 0.001f, ValueUnit.Seconds),
        Knob("Hold", 0, 0.05f, 0, ValueUnit.Seconds), Knob("Release", 0.001f, 1, 0.005f, ValueUnit.Seconds, ControlCurve.NaturalLog),
        Knob("Range", 0, 48, 48, ValueUnit.Decibels), Choice("Mode", ["Peak", "RMS", "ISP"]));

    /// <summary>
    /// The Note choice is copied with ShownWhen set to ("Sync", 1), so it is shown only while the
    /// Sync switch is at 1, that is, on.
    /// </summary>
    public static EffectDeclaration Delay { get; } = Declare("Delay", "fx.delay",
        Knob("Time", 0.001f, 5, 0.25f, ValueUnit.Seconds, ControlCurve.NaturalLog), Switch("Sync"),
        Choice("Note", Notes, 7) with { ShownWhen = new("Sync", 1) }, Knob("Feedback", 0, 1, 0.4f, ValueUnit.Percent),
        Knob("Tone", -1, 1, 0, ValueUnit.Percent), Knob("Duck", 0, 1, 0, ValueUnit.Percent), Switch("Ping-pong"));

    /// <summary>
    /// Same Sync and Note pair as the Delay, but Time ends at 2.56 s rather than 5.
    /// </summary>
    public static EffectDeclaration DualDelay { get; } = Declare("Dual Delay", "fx.dualdelay",
        Knob("Time", 0.001f, 2.56f, 0.25f, ValueUnit.Seconds, ControlCurve.NaturalLog), Switch("Sync"),
        Choice("Note", Notes, 7) with { ShownWhen = new("Sync", 1) }, Knob("Ratio", 0.2f, 2, 1.618034f, ValueUnit.Ratio, ControlCurve.NaturalLog),
        Knob("Feedback", 0, 1, 0.5f, ValueUnit.Percent), Knob("Crosstalk", 0, 1, 0.5f, ValueUnit.Percent), Knob("Spread", 0, 1, 0.5f, ValueUnit.Percent),
        Knob("Tone", -1, 1, 0, ValueUnit.Percent), Knob("Duck", 0, 1, 0, ValueUnit.Percent));

    /// <summary>
    /// Decay runs 0.1 to 30 s on a log law; the Size knob's position maps to a plate size through
    /// PlateSizeFor.
    /// </summary>
    public static EffectDeclaration Reverb { get; } = Declare("Reverb", "fx.reverb",
        Knob("Decay", 0.1f, 30, 3, ValueUnit.Seconds, ControlCurve.NaturalLog), Knob("Size", 0, 1, 0.5f, ValueUnit.Percent),
        Knob("Damping", 0, 1, 0.24f, ValueUnit.Percent), Knob("Width", 0, 1, 1, ValueUnit.Percent));

    /// <summary>
    /// Voices is the Stepped control here, running 1 to 4; Feedback stops at 0.95.
    /// </summary>
    public static EffectDeclaration Chorus { get; } = Declare("Chorus", "fx.chorus",
        Knob("Delay", 0.0005f, 0.05f, 0.004f, ValueUnit.Seconds, ControlCurve.NaturalLog), Knob("Rate", 0.01f, 10, 0.6f, ValueUnit.Hertz, ControlCurve.NaturalLog),
        Knob("Depth", 0, 1, 0.5f, ValueUnit.Percent), Knob("Spread", 0, 1, 1, ValueUnit.Percent), Stepped("Voices", 1, 4, 1),
        Knob("Feedback", 0, 0.95f, 0, ValueUnit.Percent));

    /// <summary>
    /// Feedback runs from -0.98 to 0.98, so its sign can be flipped.
    /// </summary>
    public static EffectDeclaration Flanger { get; } = Declare("Flanger", "fx.flanger",
        Knob("Delay", 0.0001f, 0.01f, 0.001f, ValueUnit.Seconds, ControlCurve.NaturalLog), Knob("Depth", 0, 1, 0.3f, ValueUnit.Percent),
        Knob("Rate", 0.01f, 10, 0.3f, ValueUnit.Hertz, ControlCurve.NaturalLog), Knob("Feedback", -0.98f, 0.98f, 0, ValueUnit.Percent),
        Knob("Stereo", 0, 1, 0.25f, ValueUnit.Percent), Choice("Scroll", ["Off", "Up", "Down"]));

    /// <summary>
    /// Order is a six-entry choice and Feedback is bipolar from -0.95 to 0.95.
    /// </summary>
    public static EffectDeclaration Phaser { get; } = Declare("Phaser", "fx.phaser",
        Choice("Order", ["2 stages", "4 stages", "6 stages", "8 stages", "10 stages", "12 stages"], 2),
        Knob("Centre", 20, 20000, 500, ValueUnit.Hertz, ControlCurve.NaturalLog), Knob("Depth", 0, 1, 0.5f, ValueUnit.Percent),
        Knob("Rate", 0.01f, 10, 0.6f, ValueUnit.Hertz, ControlCurve.NaturalLog), Knob("Spread", 0, 1, 0.5f, ValueUnit.Percent),
        Knob("Feedback", -0.95f, 0.95f, 0, ValueUnit.Percent));

    public static EffectDeclaration Ensemble { get; } = Declare("Ensemble", "fx.ensemble",
        Knob("Detune", 0, 1, 0.25f, ValueUnit.Percent), Knob("Spread", 0, 1, 0.5f, ValueUnit.Percent));

    /// <summary>
    /// Resolution takes its labels from TranceGateModule, so that list's order decides what its
    /// stored choice refers to.
    /// </summary>
    public static EffectDeclaration TranceGate { get; } = Declare("Trance Gate", "fx.trancegate",
        Knob("Attack", 0.001f, 1, 0.02f, ValueUnit.Seconds, ControlCurve.NaturalLog), Knob("Decay", 0.001f, 1, 0.1f, ValueUnit.Seconds, ControlCurve.NaturalLog),
        Knob("Sustain", 0, 1, 0.5f, ValueUnit.Percent), Knob("Release", 0.001f, 1, 0.02f, ValueUnit.Seconds, ControlCurve.NaturalLog),
        Knob("Depth", 0, 1, 1, ValueUnit.Percent), Knob("Swing", 0.1f, 0.9f, 0.5f, ValueUnit.Percent),
        Choice("Resolution", TranceGateModule.ResolutionLabels, 4), Choice("Pattern", ["1", "2", "3", "4", "5", "6", "7", "8"]));

    /// <summary>
    /// Drive's range starts just below -6 dB and runs to 36 dB.
    /// </summary>
    public static EffectDeclaration Distortion { get; } = Declare("Distortion", "fx.distortion",
        Choice("Type", ["Overdrive", "Saturate", "Foldback", "Sine", "Hard clip", "Quantize", "Asymmetric"]),
        Knob("Drive", -6.0206f, 36, 6, ValueUnit.Decibels), Knob("Bias", -1, 1, 0, ValueUnit.Percent),
        Knob("Spread", 0, 1, 0, ValueUnit.Percent), Knob("Dynamics", 0, 1, 0, ValueUnit.Percent));

    public static EffectDeclaration FrequencyShifter { get; } = Declare("Frequency Shifter", "fx.freqshift",
        Knob("Shift", -5000, 5000, 0, ValueUnit.Hertz));

    public static EffectDeclaration RingMod { get; } = Declare("Ring Mod", "fx.ringmod",
        Knob("Frequency", 1, 20000, 440, ValueUnit.Hertz, ControlCurve.NaturalLog), Knob("Bias", 0, 1, 0, ValueUnit.Percent),
        Knob("Rectify", -1, 1, 0, ValueUnit.Percent), Knob("Spread", 0, 1, 0, ValueUnit.Percent));

    /// <summary>
    /// Grain spans 0.01 to 0.2 s on a natural-log law.
    /// </summary>
    public static EffectDeclaration PitchShifter { get; } = Declare("Pitch Shifter", "fx.pitchshift",
        Knob("Pitch", -24, 24, 0, ValueUnit.Semitones), Knob("Jitter", 0, 1, 0, ValueUnit.Percent),
        Knob("Grain", 0.01f, 0.2f, 0.08f, ValueUnit.Seconds, ControlCurve.NaturalLog));

    public static EffectDeclaration Resonator { get; } = Declare("Resonator", "fx.resonator",
        Knob("Pitch", 0, 127, 69, ValueUnit.Semitones), Knob("Decay", 0.005f, 10, 0.1f, ValueUnit.Seconds, ControlCurve.NaturalLog),
        Knob("Intensity", 0, 1, 0.5f, ValueUnit.Percent), Switch("Keytrack"));

    /// <summary>
    /// Unlike the Delay, Sync is passed true here, so the Note choice it gates goes with it.
    /// </summary>
    public static EffectDeclaration Reverser { get; } = Declare("Reverser", "fx.reverser",
        Knob("Time", 0.01f, 5, 0.25f, ValueUnit.Seconds, ControlCurve.NaturalLog), Switch("Sync", true),
        Choice("Note", Notes, 7) with { ShownWhen = new("Sync", 1) }, Knob("Crossfade", 0, 1, 0.1f, ValueUnit.Percent));

    /// <summary>
    /// Play is passed true; both stop and start times use the Squared curve from 0.
    /// </summary>
    public static EffectDeclaration TapeStop { get; } = Declare("Tape Stop", "fx.tapestop",
        Switch("Play", true), Knob("Stop time", 0, 2, 0.2f, ValueUnit.Seconds, ControlCurve.Squared),
        Knob("Start time", 0, 2, 0.2f, ValueUnit.Seconds, ControlCurve.Squared), Knob("Curve", -1, 1, 0));

    public static EffectDeclaration Gain { get; } = Declare("Gain", "fx.gain",
        Knob("Gain", -60, 30, 0, ValueUnit.Decibels));

    /// <summary>
    /// Width runs 0 to 6 even though its unit is Percent.
    /// </summary>
    public static EffectDeclaration Stereo { get; } = Declare("Stereo", "fx.stereo",
        Knob("Width", 0, 6, 1, ValueUnit.Percent), Knob("Mid", 0, 1, 1, ValueUnit.Percent), Knob("Pan", -1, 1, 0, ValueUnit.Percent));

    public static EffectDeclaration Haas { get; } = Declare("Haas", "fx.haas",
        Knob("Delay", 0.0001f, 0.1f, 0.005f, ValueUnit.Seconds, ControlCurve.NaturalLog), Choice("Channel", ["Left", "Right"], 1));

    /// <summary>
    /// Four Percent knobs from -1 to 1; L to L and R to R start at 1 and the cross terms at 0.
    /// </summary>
    public static EffectDeclaration ChannelMixer { get; } = Declare("Channel Mixer", "fx.channelmixer",
        Knob("L to L", -1, 1, 1, ValueUnit.Percent), Knob("R to L", -1, 1, 0, ValueUnit.Percent),
        Knob("L to R", -1, 1, 0, ValueUnit.Percent), Knob("R to R", -1, 1, 1, ValueUnit.Percent));

    /// <summary>
    /// The two split knobs' ranges overlap between 500 and 1000 Hz.
    /// </summary>
    public static EffectDeclaration ThreeBandEq { get; } = Declare("3-Band EQ", "fx.threeband",
        Knob("Low", -24, 24, 0, ValueUnit.Decibels), Knob("Mid", -24, 24, 0, ValueUnit.Decibels), Knob("High", -24, 24, 0, ValueUnit.Decibels),
        Knob("Low split", 20, 1000, 220, ValueUnit.Hertz, ControlCurve.NaturalLog), Knob("High split", 500, 16000, 2200, ValueUnit.Hertz, ControlCurve.NaturalLog));

    /// <summary>
    /// Eight bands of seven controls each, 56 in all, each name ending in a space and its band
    /// number; BandIsOn reads that trailing number to find the band's switch, so a renamed control
    /// must keep the number as its last word.
    /// </summary>
    public static EffectDeclaration ParametricEq { get; } = Declare("Parametric EQ", "fx.parametriceq", BandIsOn,
        Enumerable.Range(1, 8).SelectMany(b => new[]
        {
            Switch("On " + b), Choice("Type " + b, ["Bell", "Low shelf", "High shelf", "High-pass", "Low-pass", "Notch"]),
            Knob("Freq " + b, 20, 20000, 1000, ValueUnit.Hertz, ControlCurve.NaturalLog), Knob("Gain " + b, -30, 30, 0, ValueUnit.Decibels),
            Knob("Q " + b, 0.1f, 10, 0.707f, ValueUnit.Plain, ControlCurve.NaturalLog), Choice("Slope " + b, Slopes),
            Choice("Channels " + b, ["Stereo", "Mid", "Side"]),
        }).ToArray());

    /// <summary>
    /// Drive runs from just below -6 dB to 20 dB; DC filter is passed true.
    /// </summary>
    public static EffectDeclaration Shaper { get; } = Declare("Shaper", "fx.shaper",
        Knob("Drive", -6.0206f, 20, 0, ValueUnit.Decibels), Choice("Overflow", ["Hold", "Mirror", "Repeat"]), Switch("DC filter", true));

    /// <summary>
    /// Rate runs 100 to 44100 Hz on a natural-log law, and Anti-alias is passed true.
    /// </summary>
    public static EffectDeclaration Bitcrush { get; } = Declare("Bitcrush", "fx.bitcrush",
        Knob("Rate", 100, 44100, 6000, ValueUnit.Hertz, ControlCurve.NaturalLog), Knob("Bits", 1, 16, 16),
        Knob("Dither", 0, 1, 0, ValueUnit.Percent), Switch("Anti-alias", true));

    /// <summary>
    /// Bias and Spread are in degrees, Bias from -180 to 180 and Spread from 0 to 90.
    /// </summary>
    public static EffectDeclaration PhaseDistortion { get; } = Declare("Phase Distortion", "fx.phasedistortion",
        Knob("Drive", 0, 1, 0.5f, ValueUnit.Percent), Knob("Normalise", 0, 1, 0.5f, ValueUnit.Percent),
        Knob("Tone", 20, 20000, 640, ValueUnit.Hertz, ControlCurve.NaturalLog), Knob("Bias", -180, 180, 0, ValueUnit.Degrees),
        Knob("Spread", 0, 90, 0, ValueUnit.Degrees));

    /// <summary>
    /// Must stay below every declaration it lists, or it would capture nulls. Its order is the
    /// order EnsureRegistered registers in and the order Find searches.
    /// </summary>
    public static IReadOnlyList<EffectDeclaration> All { get; } =
    [
        Filter, Ladder, Comb, Formant, Compressor, Gate, Dynamics, Limiter, TransientShaper, Compactor, Delay, DualDelay,
        Reverb, Chorus, Flanger, Phaser, Ensemble, TranceGate, Distortion, FrequencyShifter, RingMod, PitchShifter, Resonator,
        Reverser, TapeStop, Gain, Stereo, Haas, ChannelMixer, ThreeBandEq, ParametricEq, Shaper, Bitcrush, PhaseDistortion,
    ];

    /// <summary>The declaration a device was built from, or null for any other device.</summary>
    public static EffectDeclaration? For(ChainDevice? device) =>
        device?.SourceDefinitionId is { } id ? Find(id) : null;

    /// <summary>
    /// A linear search over the 34 entries in All that returns the first match or null. Two
    /// declarations sharing a primitive string would share an id, and only the earlier one could be
    /// found.
    /// </summary>
    public static EffectDeclaration? Find(Guid id) => All.FirstOrDefault(e => e.Id == id);

    /// <summary>
    /// The plate's size at a Size position: the Reverb's Size runs a size factor of 0.3 to 3 on a natural-log law,
    /// so the centre is a little under 1.
    /// </summary>
    public static float PlateSizeFor(float position) => ControlCurves.Map(position, 0.3f, 3f, ControlCurve.NaturalLog);

    /// <summary>
    /// An int rather than a bool so that Interlocked.Exchange can flip it atomically.
    /// </summary>
    private static int registered;

    internal static void EnsureRegistered()
    {
        // Exchange stores 1 and returns the old value, so only the caller that saw 0 registers;
        // every later or concurrent caller returns straight away without waiting.
        if (Interlocked.Exchange(ref registered, 1) == 1) return;
        // Each declaration turns itself into a module descriptor; registration follows the order
        // of All.
        foreach (var effect in All) ModuleRegistry.Register(effect.Descriptor());
    }

    /// <summary>
    /// The id hashes only "builtin-effect:" plus the primitive string, so renaming the shown Name
    /// keeps the id, while changing the primitive string changes it and Find no longer matches
    /// devices saved with the old one.
    /// </summary>
    private static EffectDeclaration Declare(string name, string primitive, params EffectControl[] controls) =>
        new() { Id = StableId("builtin-effect:" + primitive), Name = name, PrimitiveTypeId = primitive, Controls = controls };

    /// <summary>
    /// The overload with a card filter; ParametricEq is the only declaration here that passes one.
    /// </summary>
    private static EffectDeclaration Declare(string name, string primitive, Func<ChainDevice, EffectControl, bool> cardFilter,
        params EffectControl[] controls) =>
        new() { Id = StableId("builtin-effect:" + primitive), Name = name, PrimitiveTypeId = primitive, Controls = controls, CardFilter = cardFilter };

    /// <summary>The Parametric EQ's card: every band's switch, and the rest of a band's controls while it is on.</summary>
    private static bool BandIsOn(ChainDevice device, EffectControl control)
    {
        // The band number is whatever follows the last space: "Gain 3" has its space at index 4,
        // so the suffix is "3".
        var space = control.Name.LastIndexOf(' ');
        // A name with no space, and every "On n" switch, is always shown, so a band can be
        // switched back on from the card.
        if (space < 0 || control.Name.StartsWith("On ", StringComparison.Ordinal)) return true;
        // Reads the matching switch on this device: "Q 3" is shown only while "On 3" is at 0.5 or
        // more, and a lower value hides it.
        return EffectTemplate.GetControl(ParametricEq, device, "On " + control.Name[(space + 1)..]) is >= 0.5f;
    }

    /// <summary>A fixed id made from a name, the same on every machine.</summary>
    internal static Guid StableId(string name) => new(MD5.HashData(Encoding.UTF8.GetBytes(name)));
}
