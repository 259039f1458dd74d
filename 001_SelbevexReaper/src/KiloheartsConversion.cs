using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Legacy;

namespace Selbevex.Reaper;

/// <summary>What a converted Kilohearts-engine snapin comes to, and what it gives up on the way.</summary>
public sealed class KiloheartsConversion
{
    /// <summary>The stock devices standing in for the snapin, in the order they run.</summary>
    public List<ChainDevice> Devices { get; } = new();

    /// <summary>What carried over, as the person would recognise it.</summary>
    public List<string> Carried { get; } = new();

    /// <summary>What has no stock-device equivalent and was left out.</summary>
    public List<string> LeftOut { get; } = new();

    /// <summary>The snapin's own name for itself.</summary>
    public string Kind { get; init; } = "";

    /// <summary>The snapin's own automation, in its own units.</summary>
    public ReaperAutomationResolver Automation { get; set; } =
        p => ReaperAutomation.None;

    /// <summary>True when the snapin cannot be converted at all - a vocoder, which needs a carrier signal.</summary>
    public bool Refused { get; init; }
}

/// <summary>Converting a Kilohearts snapin into the stock devices doing the same job.</summary>
public static class KiloheartsEffects
{
    /// <summary>The names shown for what the devices stand for.</summary>
    public static string KindName(string type) => type switch
    {
        "filter" => "Filter",
        "reverb" => "Reverb",
        "delay" => "Delay",
        "dualdelay" => "Dual Delay",
        "chorus" => "Chorus",
        "unison" => "Ensemble",
        "phaser" => "Phaser",
        "flanger" => "Flanger",
        "compressor" => "Compressor",
        "limiter" => "Limiter",
        "distortion" => "Distortion",
        "faturator" => "Faturator",
        "gain" => "Gain",
        "stereo" => "Stereo",
        "quick_eq" => "3-Band EQ",
        "ladder" => "Ladder Filter",
        "dirty_filter" => "Nonlinear Filter",
        "bitcrush" => "Bitcrush",
        "pitch_shift" => "Pitch Shifter",
        "trance_gate" => "Trance Gate",
        "phase_distortion" => "Phase Distortion",
        "frequency_shifter" => "Frequency Shifter",
        "ring_mod" => "Ring Mod",
        "comb_filter" => "Comb Filter",
        "convolver" => "Convolver",
        "disperser" => "Disperser",
        "shaper" => "Shaper",
        "transient_shaper" => "Transient Shaper",
        "haas" => "Haas",
        "dynamics" => "Dynamics",
        "graphic_eq" => "Carve EQ",
        "equalizer" => "Slice EQ",
        "vocal_filter" => "Formant Filter",
        "resonator" => "Resonator",
        "reverser" => "Reverser",
        "tape_stop" => "Tape Stop",
        "clipper" => "Clipper",
        "compactor" => "Compactor",
        "matrix" => "Channel Mixer",
        "multipass" => "Multipass",
        "micropass" => "Snap Heap",
        "" => "an unknown snapin",
        { } => type,
    };

    /// <summary>Which of them have no stock equivalent and are refused rather than guessed at.</summary>
    private static readonly HashSet<string> RefusedTypes = new(StringComparer.Ordinal)
    {
        // Needs a carrier signal.
        "vocoder",
    };

    /// <summary>Convert one snapin, at the project's tempo for anything tempo-synced.</summary>
    public static KiloheartsConversion? Convert(KiloheartsSnapin snapin, double bpm)
    {
        ArgumentNullException.ThrowIfNull(snapin);
        // The name is worked out before refusal so a refused snapin still carries one. A type
        // missing from KindName, such as "vocoder" or "gate", keeps its raw type as its name.
        string kind = KindName(snapin.Type);
        // Refusal is checked before the switch, so a refused snapin comes back as a conversion
        // with no devices and Refused set, not as null.
        if (RefusedTypes.Contains(snapin.Type))
            return new KiloheartsConversion { Refused = true, Kind = kind };
        // A type with no case here returns null, even when KindName has a name for it, as with
        // "convolver". Callers can tell an unconverted snapin (null) from a refused one.
        return snapin.Type switch
        {
            "filter" => KiloheartsBuiltIn.Filter(snapin, kind),
            "ladder" => KiloheartsBuiltIn.Ladder(snapin, kind),
            "dirty_filter" => KiloheartsBuiltIn.Nonlinear(snapin, kind),
            "comb_filter" => KiloheartsBuiltIn.Comb(snapin, kind),
            "vocal_filter" => KiloheartsBuiltIn.Formant(snapin, kind),
            "reverb" => KiloheartsBuiltIn.Reverb(snapin, kind),
            "delay" => KiloheartsBuiltIn.Delay(snapin, kind, bpm),
            "dualdelay" => KiloheartsBuiltIn.DualDelay(snapin, kind, bpm),
            "chorus" => KiloheartsBuiltIn.Chorus(snapin, kind),
            "flanger" => KiloheartsBuiltIn.Flanger(snapin, kind),
            "phaser" => KiloheartsBuiltIn.Phaser(snapin, kind),
            "unison" => KiloheartsBuiltIn.Ensemble(snapin, kind),
            "compressor" => KiloheartsBuiltIn.Compressor(snapin, kind),
            "gate" => KiloheartsBuiltIn.Gate(snapin, kind),
            "dynamics" => KiloheartsBuiltIn.Dynamics(snapin, kind),
            "limiter" => KiloheartsBuiltIn.Limiter(snapin, kind),
            "transient_shaper" => KiloheartsBuiltIn.TransientShaper(snapin, kind),
            "compactor" => KiloheartsBuiltIn.Compactor(snapin, kind),
            "trance_gate" => KiloheartsBuiltIn.TranceGate(snapin, kind),
            "distortion" => KiloheartsBuiltIn.Distortion(snapin, kind),
            "shaper" => KiloheartsBuiltIn.Shaper(snapin, kind),
            "faturator" => Faturator(snapin, kind),
            "bitcrush" => KiloheartsBuiltIn.Bitcrush(snapin, kind),
            "phase_distortion" => KiloheartsBuiltIn.PhaseDistortion(snapin, kind),
            "ring_mod" => KiloheartsBuiltIn.RingMod(snapin, kind),
            "frequency_shifter" => KiloheartsBuiltIn.FrequencyShifter(snapin, kind),
            "pitch_shift" => KiloheartsBuiltIn.PitchShifter(snapin, kind),
            "resonator" => KiloheartsBuiltIn.Resonator(snapin, kind),
            "reverser" => KiloheartsBuiltIn.Reverser(snapin, kind, bpm),
            "tape_stop" => KiloheartsBuiltIn.TapeStop(snapin, kind),
            "gain" => KiloheartsBuiltIn.Gain(snapin, kind),
            "stereo" => KiloheartsBuiltIn.Stereo(snapin, kind),
            "haas" => KiloheartsBuiltIn.Haas(snapin, kind),
            "matrix" => KiloheartsBuiltIn.ChannelMixer(snapin, kind),
            "quick_eq" => KiloheartsBuiltIn.ThreeBand(snapin, kind),
            "equalizer" => KiloheartsBuiltIn.SliceEq(snapin, kind),
            _ => null,
        };
    }

    /// <summary>Beats from a tempo sync, where the division is a numerator over a denominator.</summary>
    public static double SyncedBeats(double numerator, string denominator)
    {
        // Only the "denominator_" prefix is removed, matched exactly; anything else in the string
        // is left for the parse.
        var den = denominator.Replace("denominator_", "", StringComparison.Ordinal);
        // The triplet mark is found and dropped before parsing, so "8t" parses as 8.
        bool triplet = den.EndsWith('t');
        if (triplet)
            den = den[..^1];   // Drop the triplet mark.
        // A denominator that doesn't parse, or isn't above zero, falls back to a quarter of a beat
        // (4 / 16). "denominator_16" gives the same 0.25 by parsing.
        double unit = double.TryParse(den, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d) && d > 0
            ? 4.0 / d                                          // A quarter note is one beat.
            : 0.25;
        // A numerator below one counts as one. Example: 3 over "denominator_8t" gives 3 × (4 / 8)
        // × 2/3 = 1 beat.
        return Math.Max(1, numerator) * unit * (triplet ? 2.0 / 3.0 : 1.0);
    }

    /// <summary>Faturator - saturation whose depth you feel without flooring the drive. Stock:
    /// Saturator, which has the same two-knob character.</summary>
    private static KiloheartsConversion Faturator(KiloheartsSnapin s, string kind)
    {
        double drive = s.Number("drive", 0.52), mix = s.Number("mix", 1.0);
        var c = new KiloheartsConversion { Kind = kind };
        var sat = Stock("Saturator");
        // Clamped to 0 to 1 here, and again to the control's own range inside Set.
        Set(sat, "Drive", (float)Math.Clamp(drive, 0, 1));
        // Character is always set to 0; the snapin gives nothing to carry into it.
        Set(sat, "Character", 0);
        Set(sat, "Mix", (float)Math.Clamp(mix, 0, 1));
        c.Devices.Add(sat);
        // The report uses the unclamped values, so a drive of 1.2 reads "120%" although the
        // control gets at most 1.
        c.Carried.Add($"drive {Percent(drive)}, mix {Percent(mix)}");
        // Fuzz at or below 0.01 counts as off and is not reported.
        if (s.Number("fuzz", 0) > 0.01) c.LeftOut.Add($"fuzz {Percent(s.Number("fuzz", 0))}");

        // The snapin's Drive and Mix lanes go to the Saturator's controls of the same name.
        c.Automation = ReaperAutomation.ByTitle(c.Devices,
            new Dictionary<string, Func<IReadOnlyList<ReaperLaneTarget>>>(StringComparer.OrdinalIgnoreCase)
            {
                ["Drive"] = () => One(ReaperAutomation.Control(sat, "Drive", v => v)),
                ["Mix"] = () => One(ReaperAutomation.Control(sat, "Mix", v => v)),
            });
        return c;
    }

    /// <summary>
    /// How wide the stereo imager gets. The knob is 0 to 1 and reaches 600% at the far end;
    /// a power curve puts unity at the knob's centre.
    /// </summary>
    public static double StereoWidth(double v) => 6 * Math.Pow(Math.Clamp(v, 0, 1), Math.Log2(6));

    /// <summary>Drive a stock device's named control, clamped to its range.</summary>
    internal static void Set(ChainDevice device, string control, double value)
    {
        // First throws if the device has no control of that exact, case-sensitive name. A misspelt
        // control fails loudly instead of being skipped.
        var def = StockEffects.ControlsOf(device.Name).First(c => c.Name == control);
        // The value is clamped to the control's declared Min and Max before it is stored.
        StockEffects.SetControl(device, control, (float)Math.Clamp(value, def.Min, def.Max));
    }

    /// <summary>
    /// A null target becomes an empty list, so that lane drives nothing instead of failing.
    /// </summary>
    private static IReadOnlyList<ReaperLaneTarget> One(ReaperLaneTarget? target) =>
        target is null ? ReaperAutomation.None : new[] { target };

    /// <summary>A fresh stock device, by its own name in the device browser.</summary>
    internal static ChainDevice Stock(string name)
    {
        // Names are matched exactly and case-sensitively against the first element of each entry
        // in StockEffects.All.
        foreach (var (candidate, _, factory) in StockEffects.All)
            if (string.Equals(candidate, name, StringComparison.Ordinal))
            {
                var device = factory();
                // Each call gets a new Id, so two devices of the same kind in one chain stay
                // distinct.
                device.Id = Guid.NewGuid();
                return device;
            }
        // An unknown name throws instead of returning null, so every caller of Stock either gets a
        // device or stops.
        throw new InvalidOperationException("No stock effect called " + name);
    }

    /// <summary>A linear gain in decibels.</summary>
    public static double LinearToDb(double gain) => gain > 0 ? 20 * Math.Log10(gain) : -150;

    /// <summary>Decibels to a linear gain.</summary>
    public static double DbToLinear(double db) => Math.Pow(10, db / 20);

    /// <summary>
    /// Underscores become spaces before matching. "peak" is spoken as "bell", and types not listed
    /// pass through with only that change.
    /// </summary>
    private static string Words(string type) => type.Replace('_', ' ') switch
    {
        "low pass" => "low-pass",
        "high pass" => "high-pass",
        "band pass" => "band-pass",
        "low shelf" => "low shelf",
        "high shelf" => "high shelf",
        "peak" => "bell",
        var x => x,
    };

    /// <summary>A frequency, in the unit it is spoken in.</summary>
    internal static string Hz(double hz) => hz < 1000
        ? Math.Round(hz).ToString(System.Globalization.CultureInfo.InvariantCulture) + " Hz"
        : (hz / 1000).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " kHz";

    /// <summary>A gain as a person would say it.</summary>
    internal static string Db(double db) =>
        (db >= 0 ? "+" : "") + db.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " dB";

    /// <summary>A fraction as a percentage.</summary>
    internal static string Percent(double fraction) =>
        Math.Round(fraction * 100).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>A time in seconds, in the larger unit where it has one.</summary>
    internal static string Seconds(double seconds) => seconds >= 1
        ? seconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " s"
        : Math.Round(seconds * 1000, seconds < 0.01 ? 1 : 0)
              .ToString(System.Globalization.CultureInfo.InvariantCulture) + " ms";
}
