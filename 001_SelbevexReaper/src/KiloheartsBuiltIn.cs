/*
 * Rebuilds Kilohearts snapins as built-in chain devices, one converter per effect family. Each
 * converter reads the snapin's stored values through `Number`, `Text` and `Flag`, with a default
 * for every key. It builds one device from a declaration and writes controls by name through
 * `Set`. It records what was carried and what was left out on a `KiloheartsConversion`. Last, it
 * binds the plugin's automation-lane titles to deferred factories that map a lane value onto a
 * device control. Public helpers hold the curve laws (gate range, transient speed, tape times,
 * shaper fitting, trance patterns) that both the stored values and the lanes go through.
 */
using System.Globalization;
using System.Text.Json;
using Selbevex.Audio;
using Selbevex.Audio.Dsp;
using Selbevex.Core;

namespace Selbevex.Reaper;

/// <summary>
/// The built-in device families: each Kilohearts snapin is rebuilt as the matching built-in
/// effect, its settings carried onto the device, what cannot be carried reported as left out,
/// and the plugin's automation lanes mapped onto the device's controls.
/// </summary>
public static class KiloheartsBuiltIn
{
    /// <summary>The gate's look-ahead when the plugin's <c>look_ahead</c> is on, in seconds (5 ms).</summary>
    internal const double GateLookAhead = 0.005f;

    /// <summary>RT60 seconds per unit of the plugin's decay.</summary>
    public const double ResonatorRt60PerDecay = 9.4;

    // Shared scaffolding ----------------------------------------------------------

    internal static ChainDevice Device(EffectDeclaration effect)
    {
        // Every converter calls this once, so each conversion yields exactly one device, built
        // fresh from the declaration's template.
        var device = EffectTemplate.BuildDevice(effect);
        // Each built device gets a new id, so two devices built from the same declaration in one
        // chain are never confused.
        device.Id = Guid.NewGuid();
        return device;
    }

    /// <summary>
    /// Every control write in this class passes through here by display name. A name the
    /// declaration lacks makes `SetControl` return false and the conversion throws, so a renamed
    /// control fails loudly instead of silently keeping its default. The value is narrowed to float
    /// on the way in.
    /// </summary>
    internal static void Set(EffectDeclaration effect, ChainDevice device, string control, double value)
    {
        if (!EffectTemplate.SetControl(effect, device, control, (float)value))
        {
            throw new InvalidOperationException($"{effect.Name} has no control {control}");
        }
    }

    /// <summary>
    /// Writes the device's own wet/dry field rather than a declared control. A stored 1.2 becomes 1
    /// and −0.1 becomes 0.
    /// </summary>
    internal static void Mix(ChainDevice device, double mix) =>
        device.Mix = (float)Math.Clamp(mix, 0, 1);

    /// <summary>
    /// The lane value goes onto the device mix unchanged, under the label "&lt;declaration name&gt;
    /// Mix".
    /// </summary>
    private static IReadOnlyList<ReaperLaneTarget> MixLane(EffectDeclaration effect, ChainDevice device) =>
        [ReaperAutomation.DeviceMix(device, v => v, effect.Name + " Mix")];

    /// <summary>A value outside the declaration's own range — clamped on the device, reported as
    /// a left-out value.</summary>
    private static bool Outside(EffectDeclaration effect, string control, double value)
    {
        // The 1e-6 slack keeps a value sitting on a bound after the float round trip from being
        // reported as outside.
        var knob = effect.Control(control);
        return value < knob.Min - 1e-6 || value > knob.Max + 1e-6;
    }

    // Lanes ------------------------------------------------------------------------

    internal static readonly Func<double, double> CutoffLaw = ReaperAutomation.Exponential(20, 20480);

    /// <summary>
    /// When `ReaperAutomation.Effect` finds nothing to bind it gives null, and this turns that into
    /// the shared `None` list, so a resolver never sees a null list.
    /// </summary>
    private static IReadOnlyList<ReaperLaneTarget> One(ReaperLaneTarget target) =>
        target is null ? ReaperAutomation.None : [target];

    /// <summary>
    /// `plain` turns the lane's value into the control's own value. Each converter supplies its law
    /// here, from a pass-through `v =&gt; v` to a table or a curve.
    /// </summary>
    private static IReadOnlyList<ReaperLaneTarget> Lane(
        EffectDeclaration effect, ChainDevice device, string control, Func<double, double> plain) =>
        One(ReaperAutomation.Effect(effect, device, control, plain));

    /// <summary>
    /// The resolver works over the single device just built, and looks lane titles up in `byTitle`.
    /// The factories are closures, so a lane is bound only when its title is actually resolved.
    /// </summary>
    private static ReaperAutomationResolver Lanes(
        ChainDevice device, IReadOnlyDictionary<string, Func<IReadOnlyList<ReaperLaneTarget>>> byTitle) =>
        ReaperAutomation.ByTitle([device], byTitle);

    /// <summary>
    /// Titles match without regard to case, so "mix" finds "Mix". Punctuation still counts, which
    /// is why the gate registers both "Look-ahead" and "Lookahead".
    /// </summary>
    private static Dictionary<string, Func<IReadOnlyList<ReaperLaneTarget>>> Table() =>
        new(StringComparer.OrdinalIgnoreCase);

    // Formatters -------------------------------------------------------------------

    private static string Hz(double v) => KiloheartsEffects.Hz(v);

    private static string Db(double v) => KiloheartsEffects.Db(v);

    private static string Percent(double v) => KiloheartsEffects.Percent(v);

    private static string Seconds(double v) => KiloheartsEffects.Seconds(v);

    /// <summary>
    /// Prints up to two decimals with invariant culture, so the decimal point never follows the
    /// machine's locale. For example 0.707 gives "0.71", 2 gives "2" and 1.5 gives "1.5".
    /// </summary>
    private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Several callers floor the linear gain before calling: Ladder, Distortion and Shaper at 1e-6,
    /// Gain at 1e-9, and the gate's tolerance at 1.
    /// </summary>
    private static double ToDb(double gain) => KiloheartsEffects.LinearToDb(gain);

    private static void Range(
        KiloheartsConversion c, EffectDeclaration e, string control, double value, string words)
    {
        // This only adds to the report and writes nothing on the device. The message names the
        // control's bounds, formatted in its own unit.
        if (Outside(e, control, value))
        {
            var knob = e.Control(control);
            c.LeftOut.Add(
                $"{words} (the {e.Name}'s {control} runs " +
                $"{ValueUnits.Format(knob.Unit, knob.Min, false)} to " +
                $"{ValueUnits.Format(knob.Unit, knob.Max, false)})");
        }
    }

    // FILTER ----------------------------------------------------------------------

    /// <summary>The plugin's <c>type</c> — low_pass..high_shelf — onto the Filter's Type
    /// (its order differs).</summary>
    private static int FilterType(string type) => type switch
    {
        "band_pass" => 1,
        "high_pass" => 2,
        "notch" => 3,
        "low_shelf" => 4,
        "peak" => 5,
        "high_shelf" => 6,
        _ => 0, // low_pass; all-pass cannot be set and is passed as low_pass
    };

    /// <summary>
    /// Reads the stored type, cutoff, Q, gain and slope, then writes all five onto one Filter
    /// device. The report shows gain only for bell and shelf types and shows the slope for the
    /// rest.
    /// </summary>
    internal static KiloheartsConversion Filter(KiloheartsSnapin s, string kind)
    {
        var declaration = BuiltInEffects.Filter;
        var type = s.Text("type", "low_pass");
        var cutoff = s.Number("cutoff", 640);
        var q = s.Number("q", 0.707);
        var gain = s.Number("gain", 0);
        // The slope is stored as a multiple and rounded to a whole number, so 2.4 reads as ×2.
        var slopeMultiple = (int)Math.Round(s.Number("slope", 1));

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        // The Filter's Type order differs from the plugin's, so the name is mapped: for example
        // "high_pass" becomes 2, and an unknown name becomes 0 (low-pass).
        Set(declaration, device, "Type", FilterType(type));
        Set(declaration, device, "Cutoff", cutoff);
        Set(declaration, device, "Resonance", q);
        Set(declaration, device, "Gain", gain);
        // Clamping to 1…4 and subtracting 1 gives a Slope index of 0…3. For example ×3 gives 2,
        // and ×6 gives 3, which is then reported below; ×0 gives 0 and is not reported.
        Set(declaration, device, "Slope", Math.Clamp(slopeMultiple, 1, 4) - 1);
        c.Devices.Add(device);
        // Gain matters only for shelves and the peak, so only those types print their dB in the
        // carried text.
        var bell = type is "low_shelf" or "high_shelf" or "peak";
        c.Carried.Add($"{Words(type)} at {Hz(cutoff)}, Q {Num(q)}{(bell ? ", " + Db(gain) : $", ×{slopeMultiple} slope")}");

        // Only slopes above ×4 are reported; the clamp above has already pinned the device to its
        // last index.
        if (slopeMultiple > 4)
        {
            c.LeftOut.Add($"its slope of ×{slopeMultiple} (the Filter stops at 48 dB/octave)");
        }

        // The keys are the plugin's lane titles. Note that the plugin's "Q" lane drives the
        // Filter's Resonance control.
        var lanes = Table();
        lanes["Cutoff"] = () => Lane(declaration, device, "Cutoff", CutoffLaw);
        lanes["Q"] = () => Lane(declaration, device, "Resonance", ReaperAutomation.Exponential(0.1, 12));
        lanes["Gain"] = () => Lane(declaration, device, "Gain", ReaperAutomation.Linear(-12, 12));
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // LADDER ----------------------------------------------------------------------

    internal static KiloheartsConversion Ladder(KiloheartsSnapin s, string kind)
    {
        var declaration = BuiltInEffects.Ladder;
        var cutoff = s.Number("cutoff", 440);
        var resonance = s.Number("resonance", 0);
        // Drive is stored as linear gain. It is floored at 1e-6 before the dB conversion, so zero
        // or a negative stored drive still yields a finite figure.
        var driveDb = ToDb(Math.Max(1e-6, s.Number("drive", 1)));
        var diode = s.Text("topology", "transistor") == "diode";

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Cutoff", cutoff);
        Set(declaration, device, "Resonance", resonance);
        // The Ladder's Drive is a fraction of 45 dB. For example 9 dB gives 0.2, anything from 45
        // dB up gives 1, and negative dB gives 0.
        Set(declaration, device, "Drive", Math.Clamp(driveDb / 45, 0, 1));
        // Only "diode" selects 0; "transistor", a missing value or any other name builds the
        // transistor topology (1).
        Set(declaration, device, "Topology", diode ? 0 : 1);
        c.Devices.Add(device);
        c.Carried.Add($"{(diode ? "diode" : "transistor")} ladder at {Hz(cutoff)}, resonance {Percent(resonance)}, drive {Db(driveDb)}");
        // Cutoff is the only Ladder setting checked against the declaration's range.
        Range(c, declaration, "Cutoff", cutoff, "its cutoff of " + Hz(cutoff));

        // A bias within ±0.01 counts as none and is not reported.
        if (Math.Abs(s.Number("bias", 0)) > 0.01)
        {
            c.LeftOut.Add("its bias of " + Percent(s.Number("bias", 0)));
        }

        if (s.Flag("saturate", false))
        {
            c.LeftOut.Add("its saturation stage");
        }

        // Unlike the Filter, the Resonance and Drive lanes pass the lane value onto the control
        // unchanged.
        var lanes = Table();
        lanes["Cutoff"] = () => Lane(declaration, device, "Cutoff", CutoffLaw);
        lanes["Resonance"] = () => Lane(declaration, device, "Resonance", v => v);
        lanes["Drive"] = () => Lane(declaration, device, "Drive", v => v);
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // NONLINEAR FILTER ------------------------------------------------------------

    internal static KiloheartsConversion Nonlinear(KiloheartsSnapin s, string kind)
    {
        // The nonlinear filter reuses the same Filter declaration as `Filter`, and adds the stored
        // drive as read, with no conversion.
        var declaration = BuiltInEffects.Filter;
        var type = s.Text("filter_type", "low_pass");
        var cutoff = s.Number("cutoff", 440);
        var q = s.Number("q", 0.707);
        var drive = s.Number("drive", 0.25);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        // "all_pass" has no entry in `FilterType`, so it lands on 0 (low-pass); the check below
        // reports it.
        Set(declaration, device, "Type", FilterType(type));
        Set(declaration, device, "Cutoff", cutoff);
        Set(declaration, device, "Resonance", q);
        Set(declaration, device, "Drive", drive);
        c.Devices.Add(device);
        c.Carried.Add($"{Words(type)} at {Hz(cutoff)}, Q {Num(q)}, drive {Percent(drive)}");
        if (type == "all_pass")
        {
            c.LeftOut.Add("its all-pass mode (built as a low-pass)");
        }

        // Only Q is checked against the declaration's range; cutoff is not.
        Range(c, declaration, "Resonance", q, "its Q of " + Num(q));
        // An empty or missing `dirt_type`, or "clean", is silent. Any other character name is
        // quoted in the report.
        if (s.Text("dirt_type", "") is { Length: > 0 } dirt && dirt != "clean")
        {
            c.LeftOut.Add("its \"" + dirt + "\" character (the Filter's drive is one clean-to-warm stage)");
        }

        var lanes = Table();
        lanes["Cutoff"] = () => Lane(declaration, device, "Cutoff", CutoffLaw);
        // This Q lane spans 0.5…24, unlike the Filter's 0.1…12, because the two plugins' lanes
        // differ.
        lanes["Q"] = () => Lane(declaration, device, "Resonance", ReaperAutomation.Exponential(0.5, 24));
        lanes["Drive"] = () => Lane(declaration, device, "Drive", v => v);
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // COMB FILTER -----------------------------------------------------------------

    internal static KiloheartsConversion Comb(KiloheartsSnapin s, string kind)
    {
        // The comb's stored cutoff, in Hz, goes onto the Comb's Pitch control, and the Pitch lane
        // uses the same cutoff law.
        var declaration = BuiltInEffects.Comb;
        var cutoff = s.Number("cutoff", 440);
        var polarity = s.Flag("polarity", false);
        var mix = s.Number("mix", 1);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Pitch", cutoff);
        Set(declaration, device, "Polarity", polarity ? 1 : 0);
        // The stored mix goes onto the device mix and is clamped to 0…1.
        Mix(device, mix);
        c.Devices.Add(device);
        c.Carried.Add($"tuned to {Hz(cutoff)}, {(polarity ? "minus" : "plus")} polarity, mix {Percent(mix)}");
        // The stereo flag is only reported; the Comb's Stereo control keeps its template value.
        if (s.Flag("stereo", false))
        {
            c.LeftOut.Add("its stereo offset (the Comb filter's Stereo is a pitch offset, left at 0)");
        }

        var lanes = Table();
        lanes["Cutoff"] = () => Lane(declaration, device, "Pitch", CutoffLaw);
        // Polarity is a switch: lane values of 0.5 and above select minus (1).
        lanes["Polarity"] = () => Lane(declaration, device, "Polarity", v => v >= 0.5 ? 1 : 0);
        lanes["Mix"] = () => MixLane(declaration, device);
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // FORMANT FILTER --------------------------------------------------------------

    internal static KiloheartsConversion Formant(KiloheartsSnapin s, string kind)
    {
        // Reads the two formant cutoffs and the Q, fits them to a vowel position plus a shift, and
        // writes those with the Q and the two band flags.
        var declaration = BuiltInEffects.Formant;
        var c1 = s.Number("cutoff_1", 550);
        var c2 = s.Number("cutoff_2", 1500);
        var q = s.Number("q", 4);

        var c = new KiloheartsConversion { Kind = kind };
        // The two frequencies are narrowed to float and reduced to the Formant device's vowel and
        // shift. The report then shows the vowel as a percent and the shift in semitones.
        var (vowel, shift) = FormantVowels.Fit((float)c1, (float)c2);
        var device = Device(declaration);
        Set(declaration, device, "Vowel", vowel);
        Set(declaration, device, "Shift", shift);
        Set(declaration, device, "Q", q);
        // The Lows and Highs flags default to on when the snapin does not store them.
        Set(declaration, device, "Lows", s.Flag("lows", true) ? 1 : 0);
        Set(declaration, device, "Highs", s.Flag("highs", true) ? 1 : 0);
        // The mix is fixed at full wet; no mix value is read from this snapin.
        Mix(device, 1);
        c.Devices.Add(device);
        c.Carried.Add($"formants at {Hz(c1)} and {Hz(c2)} (vowel {Percent(vowel)}, shift {Num(shift)} st), Q {Num(q)}");
        Range(c, declaration, "Q", q, "its Q of " + Num(q));

        var lanes = Table();
        // Only the Q lane is mapped, so lanes for the two cutoffs find no title and bind to
        // nothing.
        lanes["Q"] = () => Lane(declaration, device, "Q", ReaperAutomation.Linear(2, 16));
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // COMPRESSOR ------------------------------------------------------------------

    internal static KiloheartsConversion Compressor(KiloheartsSnapin s, string kind)
    {
        var declaration = BuiltInEffects.Compressor;
        // The threshold is stored as linear gain and becomes dB for the device, the report and the
        // range check.
        var thresholdDb = ToDb(s.Number("threshold", 0.5011872));
        var ratio = s.Number("ratio", 2);
        var attack = s.Number("attack", 0.023);
        var release = s.Number("release", 0.023);
        var makeup = s.Number("makeup", 0);
        var mode = s.Text("mode", "peak");

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Threshold", thresholdDb);
        Set(declaration, device, "Ratio", ratio);
        Set(declaration, device, "Attack", attack);
        Set(declaration, device, "Release", release);
        // Knee is always 0 here; no knee is read from the snapin.
        Set(declaration, device, "Knee", 0);
        // Only "rms" switches RMS on. "peak", "fast" and any other mode build peak detection, and
        // only "fast" is reported below.
        Set(declaration, device, "RMS", mode == "rms" ? 1 : 0);
        // The stored makeup is continuous, but the device has an on/off switch set at 0.5. For
        // example 0.7 turns it on, and that value is also reported below as a partial makeup.
        Set(declaration, device, "Auto makeup", makeup >= 0.5 ? 1 : 0);
        c.Devices.Add(device);
        // Ratios of 30 and above print as ∞:1. Other ratios print through `Num`, so 4 prints as
        // "4:1".
        c.Carried.Add($"{(ratio >= 30 ? "∞" : Num(ratio))}:1 from {Db(thresholdDb)}, attack {Seconds(attack)}, release {Seconds(release)}"
                     + (mode == "rms" ? ", RMS" : "") + (makeup >= 0.5 ? ", automatic makeup" : ""));
        Range(c, declaration, "Threshold", thresholdDb, "its threshold of " + Db(thresholdDb));
        // The ratio is not checked through `Range`; it uses a fixed 20:1 limit instead.
        if (ratio > 20)
        {
            c.LeftOut.Add("its ratio above 20:1");
        }

        // Release is checked against the declaration's range; attack is not.
        Range(c, declaration, "Release", release, "its release of " + Seconds(release));
        if (mode == "fast")
        {
            c.LeftOut.Add("its fast detector (built as peak)");
        }

        // Makeup counts as fully off below 0.01 and fully on above 0.99, so only values in between
        // are reported.
        if (makeup > 0.01 && makeup < 0.99)
        {
            c.LeftOut.Add("makeup at " + Percent(makeup)
                         + " (the Compressor's automatic makeup is on or off)");
        }

        var lanes = Table();
        lanes["Threshold"] = () => Lane(declaration, device, "Threshold", ReaperAutomation.Linear(-40, 6));
        // The ratio lane is 30^v with v clamped to 0…1. For example v = 0 gives 1:1, v = 0.5 gives
        // about 5.48:1 and v = 1 gives 30:1.
        lanes["Ratio"] = () => Lane(declaration, device, "Ratio",
            v => Math.Pow(30, Math.Clamp(v, 0, 1)));
        lanes["Attack"] = () => Lane(declaration, device, "Attack", ReaperAutomation.Exponential(0.001, 0.5));
        lanes["Release"] = () => Lane(declaration, device, "Release", ReaperAutomation.Exponential(0.001, 0.5));
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // GATE ------------------------------------------------------------------------

    internal static readonly double[] GateAttackMs =
        [0, 0.32, 0.74, 1.29, 2.02, 2.98, 4.25, 5.92, 8.12, 11, 14.8,
         19.9, 26.5, 35.3, 46.8, 62.1, 82.1, 109, 143, 189, 250];

    /// <summary>
    /// Together with `GateAttackMs` above, these are the values the gate's Attack and Release lanes
    /// step through, 21 each. Both start at 0 ms; attack runs to 250 ms and release to 1500 ms.
    /// Both are divided by 1000 before being handed to `ReaperAutomation.Table`, because the device
    /// works in seconds.
    /// </summary>
    internal static readonly double[] GateReleaseMs =
        [0, 0.44, 1.08, 2, 3.32, 5.22, 7.97, 11.9, 17.6, 25.9, 37.7,
         54.8, 79.5, 115, 166, 240, 347, 500, 721, 1040, 1500];

    /// <summary>
    /// Converts threshold and tolerance from linear to dB and the stored range through
    /// `GateRangeDb`, then writes them with the times, flip and look-ahead.
    /// </summary>
    internal static KiloheartsConversion Gate(KiloheartsSnapin s, string kind)
    {
        var declaration = BuiltInEffects.Gate;
        var thresholdDb = ToDb(s.Number("threshold", 0.031622775));
        // Tolerance is floored at 1 in linear terms before conversion, so a stored tolerance below
        // 1 is read as 1.
        var toleranceDb = ToDb(Math.Max(1, s.Number("tolerance", 2)));
        var attack = s.Number("attack", 0.005);
        var hold = s.Number("hold", 0.025);
        var release = s.Number("release", 0.025);
        // The stored range (0…1) becomes dB through `GateRangeDb`; for example 0.9 becomes −20 dB.
        var rangeDb = GateRangeDb(s.Number("range", 1));
        var flip = s.Flag("flip", false);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Threshold", thresholdDb);
        Set(declaration, device, "Tolerance", toleranceDb);
        Set(declaration, device, "Attack", attack);
        Set(declaration, device, "Hold", hold);
        Set(declaration, device, "Release", release);
        Set(declaration, device, "Range", rangeDb);
        Set(declaration, device, "Flip", flip ? 1 : 0);
        // look_ahead is on or off; on is the plugin's 5 ms.
        var lookAhead = s.Flag("look_ahead", false);
        // Only the on/off state of look-ahead is read. On writes the fixed `GateLookAhead`, off
        // writes 0.
        Set(declaration, device, "Lookahead", lookAhead ? GateLookAhead : 0);
        c.Devices.Add(device);
        // A range at the −90 dB floor, which `GateRangeDb` gives for a full range, prints as
        // "closing fully". Otherwise the depth is printed as a positive number, so −20 dB prints
        // as "closing by 20 dB".
        c.Carried.Add($"opens above {Db(thresholdDb)} (tolerance {Db(toleranceDb)}), attack {Seconds(attack)}, hold {Seconds(hold)}, release {Seconds(release)}, "
                     + (double.IsNegativeInfinity(rangeDb) || rangeDb <= -90 ? "closing fully" : "closing by " + Num(-rangeDb) + " dB")
                     + (flip ? ", flipped" : "") + (lookAhead ? ", looking " + Seconds(GateLookAhead) + " ahead" : ""));
        // Threshold, hold and attack are checked against the declaration's ranges; release,
        // tolerance and range are not.
        Range(c, declaration, "Threshold", thresholdDb, "its threshold of " + Db(thresholdDb));
        Range(c, declaration, "Hold", hold, "its hold of " + Seconds(hold));
        Range(c, declaration, "Attack", attack, "its attack of " + Seconds(attack));

        var lanes = Table();
        lanes["Threshold"] = () => Lane(declaration, device, "Threshold", ReaperAutomation.Linear(-60, 6));
        lanes["Tolerance"] = () => Lane(declaration, device, "Tolerance", ReaperAutomation.Linear(0, 20));
        // Attack and Release sweep the plugin's own value tables.
        lanes["Attack"] = () => Lane(declaration, device, "Attack",
            ReaperAutomation.Table(GateAttackMs.Select(ms => ms / 1000).ToArray()));
        lanes["Hold"] = () => Lane(declaration, device, "Hold", ReaperAutomation.Exponential(0.001, 1.5));
        lanes["Release"] = () => Lane(declaration, device, "Release",
            ReaperAutomation.Table(GateReleaseMs.Select(ms => ms / 1000).ToArray()));
        // The Range lane squares the lane value before `GateRangeDb`. For example v = 0.5 gives a
        // stored 0.25, about −2.5 dB, and v = 1 gives −90 dB.
        lanes["Range"] = () => Lane(declaration, device, "Range", v => GateRangeDb(v * v));
        lanes["Flip"] = () => Lane(declaration, device, "Flip", v => v >= 0.5 ? 1 : 0);
        lanes["Look-ahead"] = () => Lane(declaration, device, "Lookahead",
            v => v >= 0.5 ? GateLookAhead : 0);
        // Both spellings map to the same factory. The table ignores only case, so the hyphenated
        // title needs its own key.
        lanes["Lookahead"] = lanes["Look-ahead"];
        c.Automation = Lanes(device, lanes);
        return c;
    }

    /// <summary>The plugin's stored range (0..1) to the gate's dB: 20·log₁₀(1 − n), floored at
    /// −90 dB. A full range (n = 1) is the floor.</summary>
    public static double GateRangeDb(double stored)
    {
        // Values at or above 0.999999 return the floor directly instead of taking the logarithm of
        // a number at or near zero.
        if (stored >= 0.999999)
        {
            return -90;
        }

        // The stored value is clamped to 0…1 first, so negatives read as 0 dB. For example 0.5
        // gives −6.02 dB, 0.9 gives −20 dB and 0.99 gives −40 dB; deeper results stop at −90 dB.
        return Math.Max(-90, 20 * Math.Log10(1 - Math.Clamp(stored, 0, 1)));
    }

    // DYNAMICS --------------------------------------------------------------------

    internal static KiloheartsConversion Dynamics(KiloheartsSnapin s, string kind)
    {
        // Writes both thresholds, inverted ratios, scaled times, input and output gain, knee and
        // mix onto one Dynamics device.
        var declaration = BuiltInEffects.Dynamics;
        var lowDb = s.Number("low_threshold", -30);
        var highDb = s.Number("high_threshold", -20);
        // The stored ratios are inverted for the device: 0.5 becomes 2:1 and 0.25 becomes 4:1. The
        // 0.001 floor keeps the division finite and caps the result at 1000:1.
        var lowRatio = 1 / Math.Max(0.001, s.Number("low_ratio", 1));
        var highRatio = 1 / Math.Max(0.001, s.Number("high_ratio", 1));
        // Attack and release are stored as multiples rather than times.
        var attackMul = s.Number("attack", 1);
        var releaseMul = s.Number("release", 1);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Low", lowDb);
        Set(declaration, device, "High", highDb);
        Set(declaration, device, "Low ratio", lowRatio);
        Set(declaration, device, "High ratio", highRatio);
        // Each multiple scales the declaration's own default, so a stored 2 sets twice the default
        // attack.
        Set(declaration, device, "Attack", declaration.Control("Attack").Default * attackMul);
        Set(declaration, device, "Release", declaration.Control("Release").Default * releaseMul);
        // Input, output and knee are written as stored, with no conversion.
        Set(declaration, device, "Input", s.Number("in_gain", 0));
        Set(declaration, device, "Output", s.Number("out_gain", 0));
        Set(declaration, device, "Knee", s.Number("knee", 2.5));
        Mix(device, s.Number("mix", 1));
        c.Devices.Add(device);
        c.Carried.Add($"low {Db(lowDb)} at {Num(lowRatio)}:1, high {Db(highDb)} at {Num(highRatio)}:1, attack and release {Percent(attackMul)} and {Percent(releaseMul)} of the defaults");
        // Only the two ratios are checked against the declaration's ranges.
        Range(c, declaration, "Low ratio", lowRatio, "its low ratio of " + Num(lowRatio) + ":1");
        Range(c, declaration, "High ratio", highRatio, "its high ratio of " + Num(highRatio) + ":1");

        var lanes = Table();
        lanes["In Gain"] = () => Lane(declaration, device, "Input", ReaperAutomation.Linear(-24, 24));
        lanes["Out Gain"] = () => Lane(declaration, device, "Output", ReaperAutomation.Linear(-24, 24));
        lanes["Low Threshold"] = () => Lane(declaration, device, "Low", ReaperAutomation.Linear(-50, 0));
        lanes["High Threshold"] = () => Lane(declaration, device, "High", ReaperAutomation.Linear(-50, 0));
        // The Low Ratio lane is 30^(2v−1) with v clamped: v = 0 gives 1/30, v = 0.5 gives 1 and v
        // = 1 gives 30.
        lanes["Low Ratio"] = () => Lane(declaration, device, "Low ratio",
            v => Math.Pow(30, 2 * Math.Clamp(v, 0, 1) - 1));
        // The High Ratio lane is 0.5·60^v with v clamped: v = 0 gives 0.5, v = 0.5 gives about
        // 3.87 and v = 1 gives 30.
        lanes["High Ratio"] = () => Lane(declaration, device, "High ratio",
            v => 0.5 * Math.Pow(60, Math.Clamp(v, 0, 1)));
        lanes["Knee"] = () => Lane(declaration, device, "Knee", ReaperAutomation.Linear(0, 25));
        lanes["Mix"] = () => MixLane(declaration, device);
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // LIMITER ---------------------------------------------------------------------

    /// <summary>Read the snapin's <c>sidechain</c> reference: an object whose id is anything but
    /// <c>none</c> is a side-chain in use.</summary>
    private static bool HasSidechain(KiloheartsSnapin s)
    {
        // A snapin with no stored model has no side-chain.
        if (s.Model is not { } model)
        {
            return false;
        }

        // Counts as a side-chain only when `sidechain` is an object whose `id` is a string other
        // than "none". A missing id, a null id or a non-object reference all read as none.
        return model.TryGetProperty("sidechain", out var reference)
            && reference.ValueKind == JsonValueKind.Object
            && reference.TryGetProperty("id", out var id)
            && id.GetString() is { } value
            && value != "none";
    }

    /// <summary>
    /// Converts the input, output and ceiling gains from linear to dB, then writes them with the
    /// release onto one Limiter device.
    /// </summary>
    internal static KiloheartsConversion Limiter(KiloheartsSnapin s, string kind)
    {
        var declaration = BuiltInEffects.Limiter;
        // All three gains are stored linear, and unlike the Ladder or Gain paths they are not
        // floored before conversion.
        var inDb = ToDb(s.Number("pre_gain", 1));
        var outDb = ToDb(s.Number("post_gain", 1));
        var thresholdDb = ToDb(s.Number("threshold", 1));
        var release = s.Number("release", 0.023);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Input", inDb);
        Set(declaration, device, "Output", outDb);
        Set(declaration, device, "Threshold", thresholdDb);
        Set(declaration, device, "Release", release);
        c.Devices.Add(device);
        c.Carried.Add($"input {Db(inDb)}, ceiling {Db(thresholdDb)}, output {Db(outDb)}, release {Seconds(release)}");
        // All three gains are checked against the declaration's ranges; release is not.
        Range(c, declaration, "Input", inDb, "its input gain of " + Db(inDb));
        Range(c, declaration, "Output", outDb, "its output gain of " + Db(outDb));
        Range(c, declaration, "Threshold", thresholdDb, "its threshold of " + Db(thresholdDb));

        var lanes = Table();
        lanes["Input gain"] = () => Lane(declaration, device, "Input", ReaperAutomation.Linear(-20, 20));
        lanes["Output gain"] = () => Lane(declaration, device, "Output", ReaperAutomation.Linear(-20, 20));
        lanes["Threshold"] = () => Lane(declaration, device, "Threshold", ReaperAutomation.Linear(-20, 6));
        lanes["Release"] = () => Lane(declaration, device, "Release", ReaperAutomation.Exponential(0.001, 0.5));
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // TRANSIENT SHAPER ------------------------------------------------------------

    public static double TransientSpeed(double multiplier) =>
        0.5 + Math.Log10(Math.Max(1e-6, multiplier));

    /// <summary>
    /// Writes attack, sustain, converted speed and clip onto the Transient Shaper. Pump and a
    /// side-chain cannot be carried and are reported.
    /// </summary>
    internal static KiloheartsConversion TransientShaper(KiloheartsSnapin s, string kind)
    {
        var declaration = BuiltInEffects.TransientShaper;
        var attack = s.Number("attack", 0);
        var sustain = s.Number("sustain", 0);
        var speed = s.Number("speed", 1);
        var pump = s.Number("pump", 0);
        var clip = s.Flag("clip", false);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Attack", attack);
        Set(declaration, device, "Sustain", sustain);
        // The speed multiple becomes 0.5 + log₁₀(multiple), with the multiple floored at 1e-6. For
        // example 1 gives 0.5, 0.316 gives about 0, and 3.16 gives about 1; that is the "32 % to
        // 316 %" in the range message below.
        Set(declaration, device, "Speed", TransientSpeed(speed));
        Set(declaration, device, "Clip", clip ? 1 : 0);
        c.Devices.Add(device);
        c.Carried.Add($"attack {Percent(attack)}, sustain {Percent(sustain)}, speed {Percent(speed)}" + (clip ? ", clipped" : ""));
        // The range check uses the converted speed, so the message quotes the plugin's percent
        // while the test applies to the device's value.
        Range(c, declaration, "Speed", TransientSpeed(speed), "its speed of " + Percent(speed) + " (32 % to 316 % fit)");
        // Pump up to 0.005 counts as none.
        if (pump > 0.005)
        {
            c.LeftOut.Add("its pump of " + Percent(pump));
        }

        if (HasSidechain(s))
        {
            c.LeftOut.Add("its side-chain input (it listens to its own input)");
        }

        var lanes = Table();
        lanes["Attack"] = () => Lane(declaration, device, "Attack", ReaperAutomation.Linear(-1, 1));
        lanes["Sustain"] = () => Lane(declaration, device, "Sustain", ReaperAutomation.Linear(-1, 1));
        // The Speed lane goes through 0.2·25^v before `TransientSpeed`. For example v = 0 gives
        // 0.2 and then about −0.199; v = 0.5 gives 1 and then 0.5; v = 1 gives 5 and then about
        // 1.199.
        lanes["Speed"] = () => Lane(declaration, device, "Speed",
            v => TransientSpeed(0.2 * Math.Pow(25, Math.Clamp(v, 0, 1))));
        lanes["Clip"] = () => Lane(declaration, device, "Clip", v => v >= 0.5 ? 1 : 0);
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // COMPACTOR -------------------------------------------------------------------

    /// <summary>The plugin's release lane in seconds: (101^n − 1) ÷ 100, n 0…1.</summary>
    public static double CompactorRelease(double v) =>
        (Math.Pow(101, Math.Clamp(v, 0, 1)) - 1) / 100;

    /// <summary>
    /// Maps "rms" to 1 and "isp" to 2; "peak" and any unknown mode give 0.
    /// </summary>
    private static int CompactorMode(string mode) => mode switch
    {
        "rms" => 1,
        "isp" => 2,
        _ => 0, // peak
    };

    /// <summary>
    /// Writes threshold, envelope times, mode and mix onto a Compactor. Range is pinned to 48; the
    /// plugin's range, stereo and side-chain are only reported.
    /// </summary>
    internal static KiloheartsConversion Compactor(KiloheartsSnapin s, string kind)
    {
        var declaration = BuiltInEffects.Compactor;
        var thresholdDb = ToDb(s.Number("threshold", 1));
        // Range and stereo are read only so the report can name them; neither reaches the device.
        var range = s.Number("range", 1);
        var stereo = s.Number("stereo", 0);
        var mode = s.Text("mode", "peak");
        var attack = s.Number("env_attack", 0.005);
        var hold = s.Number("env_hold", 0);
        var release = s.Number("env_release", 0.005);
        var mix = s.Number("mix", 1);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Threshold", thresholdDb);
        Set(declaration, device, "Attack", attack);
        Set(declaration, device, "Hold", hold);
        Set(declaration, device, "Release", release);
        // Range is always 48, whatever the snapin stores.
        Set(declaration, device, "Range", 48);
        Set(declaration, device, "Mode", CompactorMode(mode));
        Mix(device, mix);
        c.Devices.Add(device);
        c.Carried.Add($"held to {Db(thresholdDb)}, attack {Seconds(attack)}, hold {Seconds(hold)}, release {Seconds(release)}, " +
                     (mode == "rms" ? "RMS" : mode == "isp" ? "ISP" : "peak") + " detection");
        Range(c, declaration, "Threshold", thresholdDb, "its threshold of " + Db(thresholdDb));
        // Attack is checked only against its upper bound and release only against its lower bound,
        // each with its own wording instead of `Range`.
        if (attack > declaration.Control("Attack").Max + 1e-6)
        {
            c.LeftOut.Add($"its attack of {Seconds(attack)} (the Compactor's attack runs to 5 ms)");
        }

        if (release < declaration.Control("Release").Min - 1e-6)
        {
            c.LeftOut.Add($"its release of {Seconds(release)} (the Compactor's release starts at 1 ms)");
        }

        // A range within 0.005 of full counts as full and is not reported.
        if (Math.Abs(range - 1) > 0.005)
        {
            c.LeftOut.Add("its range of " + Percent(range) + " (the Compactor holds fully to the threshold)");
        }

        if (stereo > 0.005)
        {
            c.LeftOut.Add("its stereo of " + Percent(stereo) + " (the Compactor reacts to the louder side)");
        }

        if (HasSidechain(s))
        {
            c.LeftOut.Add("its side-chain input (it listens to its own input)");
        }

        var lanes = Table();
        lanes["Threshold"] = () => Lane(declaration, device, "Threshold", ReaperAutomation.Linear(-60, 6));
        lanes["Attack"] = () => Lane(declaration, device, "Attack", ReaperAutomation.Linear(0, 0.01));
        lanes["Hold"] = () => Lane(declaration, device, "Hold", ReaperAutomation.Linear(0, 0.01));
        // `CompactorRelease` gives (101^v − 1) ÷ 100 seconds: v = 0 gives 0 s, v = 0.5 gives about
        // 0.0905 s and v = 1 gives 1 s.
        lanes["Release"] = () => Lane(declaration, device, "Release", CompactorRelease);
        // The lane is split into three bands: below 0.25 gives peak (0), 0.25 up to 0.75 gives isp
        // (2), and 0.75 or more gives rms (1). The middle of the lane therefore selects the device
        // index 2.
        lanes["Mode"] = () => Lane(declaration, device, "Mode",
            v => v < 0.25 ? 0 : v < 0.75 ? 2 : 1);
        lanes["Mix"] = () => MixLane(declaration, device);
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // DELAY -------------------------------------------------------------------------

    internal static KiloheartsConversion Delay(KiloheartsSnapin s, string kind, double bpm)
    {
        // Builds the Delay either from free time or from a tempo-synced note value. The time is
        // derived either way, and the Sync and Note controls are set only when synced.
        var declaration = BuiltInEffects.Delay;
        // Only "sync" counts as synced. The default "ms", or any other mode, reads `delay_time` in
        // seconds.
        var synced = s.Text("sync_mode", "ms") == "sync";
        var beats = KiloheartsEffects.SyncedBeats(
            s.Number("delay_numerator", 3), s.Text("delay_denominator", "denominator_16"));
        // Beats become seconds at the given tempo, with bpm floored at 1 so a zero tempo does not
        // divide by zero. For example 0.75 beats at 120 bpm gives 0.375 s.
        var seconds = synced ? beats * 60 / Math.Max(1, bpm) : s.Number("delay_time", 0.2);
        var feedback = s.Number("feedback", 0.5);
        var mix = s.Number("mix", 0.5);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        // Time is written even when synced, so the device also holds the tempo-derived length
        // alongside the note.
        Set(declaration, device, "Time", seconds);
        if (synced)
        {
            Set(declaration, device, "Sync", 1);
            // Note receives the index of the standard division nearest in ratio to the synced
            // beats.
            Set(declaration, device, "Note", NearestDivision(beats));
        }
        Set(declaration, device, "Feedback", feedback);
        Set(declaration, device, "Tone", s.Number("tone", 0));
        Set(declaration, device, "Duck", s.Number("duck", 0));
        Set(declaration, device, "Ping-pong", s.Flag("ping_pong", false) ? 1 : 0);
        Mix(device, mix);
        c.Devices.Add(device);
        // The synced label strips the "denominator_" prefix, so numerator 3 with "denominator_16"
        // prints as "3/16", followed by the chosen division's label.
        var length = synced
            ? $"{Num(s.Number("delay_numerator", 3))}/{s.Text("delay_denominator", "denominator_16").Replace("denominator_", "", StringComparison.Ordinal)} " +
              $"(synced as {TempoDivision.FromIndex((float)NearestDivision(beats)).Label})"
            : Seconds(seconds);
        c.Carried.Add($"{length}, feedback {Percent(feedback)}, mix {Percent(mix)}"
                     + (s.Flag("ping_pong", false) ? ", ping-pong" : ""));
        // When the nearest division's beats differ from the exact length by more than 0.001 beats,
        // the exact length is reported.
        if (synced)
        {
            var division = TempoDivision.FromIndex((float)NearestDivision(beats));
            if (Math.Abs(division.Beats - beats) > 0.001)
            {
                c.LeftOut.Add("its exact " + Num(beats)
                             + "-beat length (the nearest note value is used)");
            }
        }
        // Pan within ±0.01 counts as none; anything larger is reported.
        if (Math.Abs(s.Number("pan", 0)) > 0.01)
        {
            c.LeftOut.Add("its pan of " + Percent(s.Number("pan", 0)));
        }

        var timeLaw = ReaperAutomation.Exponential(0.01, 5);
        var lanes = Table();
        lanes["Feedback"] = () => Lane(declaration, device, "Feedback", v => v);
        lanes["Tone"] = () => Lane(declaration, device, "Tone", ReaperAutomation.Linear(-1, 1));
        lanes["Duck"] = () => Lane(declaration, device, "Duck", v => v);
        // When synced, the Time lane resolves to no target, so recorded time automation is dropped
        // rather than overriding the note value.
        lanes["Delay Time (seconds)"] = () => synced ? ReaperAutomation.None : Lane(declaration, device, "Time", timeLaw);
        // The plugin's "Bounce" lane drives Ping-pong as a switch at 0.5.
        lanes["Bounce"] = () => Lane(declaration, device, "Ping-pong", v => v >= 0.5 ? 1 : 0);
        lanes["Mix"] = () => MixLane(declaration, device);
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // DUAL DELAY -----------------------------------------------------------------------

    internal static KiloheartsConversion DualDelay(KiloheartsSnapin s, string kind, double bpm)
    {
        // Same sync handling as `Delay`, except the unsynced mode's default text is "time". Adds
        // the second line's ratio and the crosstalk and spread controls.
        var declaration = BuiltInEffects.DualDelay;
        var synced = s.Text("sync_mode", "time") == "sync";
        var beats = KiloheartsEffects.SyncedBeats(
            s.Number("delay_numerator", 3), s.Text("delay_denominator", "denominator_16"));
        var seconds = synced ? beats * 60 / Math.Max(1, bpm) : s.Number("delay_time", 0.2);
        // The ratio sets the second line's time as a multiple of the first.
        var ratio = s.Number("ratio", 1.618034);
        var feedback = s.Number("feedback", 0.5);
        var crosstalk = s.Number("crosstalk", 0.5);
        var spread = s.Number("spread", 0.5);
        var mix = s.Number("mix", 1.0 / 3);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Time", seconds);
        if (synced)
        {
            Set(declaration, device, "Sync", 1);
            Set(declaration, device, "Note", NearestDivision(beats));
        }

        Set(declaration, device, "Ratio", ratio);
        Set(declaration, device, "Feedback", feedback);
        Set(declaration, device, "Crosstalk", crosstalk);
        Set(declaration, device, "Spread", spread);
        Set(declaration, device, "Tone", s.Number("tone", 0));
        Set(declaration, device, "Duck", s.Number("duck", 0));
        Mix(device, mix);
        c.Devices.Add(device);
        var length = synced
            ? $"{Num(s.Number("delay_numerator", 3))}/{s.Text("delay_denominator", "denominator_16").Replace("denominator_", "", StringComparison.Ordinal)} " +
              $"(synced as {TempoDivision.FromIndex((float)NearestDivision(beats)).Label})"
            : Seconds(seconds);
        c.Carried.Add($"{length} and ×{Num(ratio)} on the second line, feedback {Percent(feedback)}, crosstalk {Percent(crosstalk)}, " +
                     $"spread {Percent(spread)}, mix {Percent(mix)}");
        // Time is checked against the declaration's range whether or not the delay is synced;
        // Ratio is checked too.
        Range(c, declaration, "Time", seconds, "its time of " + Seconds(seconds));
        Range(c, declaration, "Ratio", ratio, "its ratio of ×" + Num(ratio));
        if (synced)
        {
            var division = TempoDivision.FromIndex((float)NearestDivision(beats));
            if (Math.Abs(division.Beats - beats) > 0.001)
            {
                c.LeftOut.Add("its exact " + Num(beats)
                             + "-beat length (the nearest note value is used)");
            }
        }

        var lanes = Table();
        // As in `Delay`, a synced delay drops Time automation; unsynced, it follows a law over
        // 0.01…2.56 s.
        lanes["Delay Time (seconds)"] = () => synced
            ? ReaperAutomation.None
            : Lane(declaration, device, "Time", ReaperAutomation.Exponential(0.01, 2.56));
        lanes["Ratio"] = () => Lane(declaration, device, "Ratio", ReaperAutomation.Exponential(0.2, 2));
        lanes["Feedback"] = () => Lane(declaration, device, "Feedback", v => v);
        lanes["Crosstalk"] = () => Lane(declaration, device, "Crosstalk", v => v);
        lanes["Spread"] = () => Lane(declaration, device, "Spread", v => v);
        lanes["Tone"] = () => Lane(declaration, device, "Tone", ReaperAutomation.Linear(-1, 1));
        lanes["Duck"] = () => Lane(declaration, device, "Duck", v => v);
        lanes["Mix"] = () => MixLane(declaration, device);
        c.Automation = Lanes(device, lanes);
        return c;
    }

    /// <summary>
    /// Picks the `TempoDivision.Standard` index whose beats are closest in ratio, not in
    /// difference. For example 0.75 beats is 0.405 from 0.5 but 0.288 from 1, so 1 wins. Ties keep
    /// the earlier index because of the strict `&lt;`, and an empty table returns 0.
    /// </summary>
    internal static int NearestDivision(double beats)
    {
        var best = 0;
        var bestDistance = double.MaxValue;
        for (var i = 0; i < TempoDivision.Standard.Length; i++)
        {
            // The beats are floored at 1e-6 so the ratio and its log stay finite for zero or
            // negative lengths.
            var distance = Math.Abs(Math.Log(TempoDivision.Standard[i].Beats / Math.Max(1e-6, beats)));
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }

        return best;
    }

    // REVERB ------------------------------------------------------------------------

    /// <summary>The plugin's size factor onto the Reverb's stored size.</summary>
    internal static double ReverbSize(double factor) =>
        ControlCurves.Unmap(
            (float)(BuiltInEffects.PlateSizeFor(0.5f) * factor), 0.3f, 3f, ControlCurve.NaturalLog);

    /// <summary>
    /// Writes decay, mapped size, scaled damping, width and mix onto a Reverb. Width above 100 %
    /// and early reflections cannot be carried and are reported.
    /// </summary>
    internal static KiloheartsConversion Reverb(KiloheartsSnapin s, string kind)
    {
        var declaration = BuiltInEffects.Reverb;
        var decay = s.Number("decay", 3);
        var size = s.Number("size", 1);
        var damping = s.Number("damping", 24);
        var width = s.Number("width", 1);
        var mix = s.Number("mix", 0.25);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Decay", decay);
        // `ReverbSize` scales the Reverb's plate size for 0.5 by the plugin's factor, then maps
        // the result back to a stored value over 0.3…3 with the natural-log curve. A factor of 1
        // therefore lands where a stored 0.5 would.
        Set(declaration, device, "Size", ReverbSize(size));
        Set(declaration, device, "Damping", damping / 100); // dB/s → stored 0…1
        Set(declaration, device, "Width", width);
        Mix(device, mix);
        c.Devices.Add(device);
        c.Carried.Add($"mix {Percent(mix)}, a {Seconds(decay)} decay, size {Percent(size)}, damping {Num(damping)} dB/s");
        // Only decay is range-checked. Width is reported past 1.01, and early reflections above
        // 0.05.
        Range(c, declaration, "Decay", decay, "its " + Seconds(decay) + " decay");

        if (width > 1.01)
        {
            c.LeftOut.Add("width above 100% (" + Percent(width) + ")");
        }

        if (s.Number("early", 0) > 0.05)
        {
            c.LeftOut.Add("early reflections at " + Percent(s.Number("early", 0)));
        }

        var lanes = Table();
        lanes["Decay"] = () => Lane(declaration, device, "Decay", ReaperAutomation.Exponential(0.5, 30));
        // The Size lane first becomes a factor over 0.5…2, then goes through the same `ReverbSize`
        // mapping as the stored value.
        lanes["Size"] = () => Lane(declaration, device, "Size",
            v => ReverbSize(ReaperAutomation.Exponential(0.5, 2)(v)));
        // The Dampen lane is passed through unchanged onto the 0…1 damping, without the ÷100 used
        // for the stored value.
        lanes["Dampen"] = () => Lane(declaration, device, "Damping", v => v);
        lanes["Width"] = () => Lane(declaration, device, "Width", ReaperAutomation.Linear(0, 2));
        lanes["Mix"] = () => MixLane(declaration, device);
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // CHORUS ------------------------------------------------------------------------

    internal static KiloheartsConversion Chorus(KiloheartsSnapin s, string kind)
    {
        // Writes delay, rate, normalised depth, spread, voices and mix onto a Chorus, with
        // feedback forced to 0.
        var declaration = BuiltInEffects.Chorus;
        var delay = s.Number("delay", 0.004);
        var depth = s.Number("depth", 0.004);
        var rate = s.Number("rate", 0.6);
        var spread = s.Number("spread", 1);
        var mix = s.Number("mix", 1);
        var tap = s.Flag("multiTap", false);

        var c = new KiloheartsConversion { Kind = kind };
        // The delay is clamped into the Delay control's own range. Depth is then normalised
        // against this clamped delay, both here and in the Depth lane.
        var shownDelay = Math.Clamp(delay,
            declaration.Control("Delay").Min, declaration.Control("Delay").Max);
        var device = Device(declaration);
        Set(declaration, device, "Delay", delay);
        Set(declaration, device, "Rate", rate);
        // `ChorusDepth` divides depth by 95 % of the delay and clamps to 0…1. For example 2 ms
        // depth over a 4 ms delay gives 0.002 ÷ 0.0038 ≈ 0.526; 3.8 ms or more gives 1.
        Set(declaration, device, "Depth", ChorusDepth(depth, shownDelay));
        Set(declaration, device, "Spread", spread);
        // Voices is 2 when `multiTap` is on and 1 otherwise.
        Set(declaration, device, "Voices", tap ? 2 : 1);
        Set(declaration, device, "Feedback", 0);
        Mix(device, mix);
        c.Devices.Add(device);
        c.Carried.Add($"delay {Seconds(delay)}, depth {Seconds(depth)}, rate {Num(rate)} Hz, {(tap ? 3 : 2)} voices, mix {Percent(mix)}");
        Range(c, declaration, "Delay", delay, "its " + Seconds(delay) + " delay");
        // Depth beyond 95 % of the delay is where `ChorusDepth` hits its clamp at 1, so that
        // excess is reported.
        if (depth > delay * 0.95f)
        {
            c.LeftOut.Add("depth beyond " + Percent(0.95f) + " of the delay");
        }

        var lanes = Table();
        lanes["Delay"] = () => Lane(declaration, device, "Delay", ReaperAutomation.Exponential(0.0005, 0.1));
        lanes["Rate"] = () => Lane(declaration, device, "Rate", ReaperAutomation.Exponential(0.05, 10));
        // The Depth lane normalises by the delay captured at conversion time, so automating Delay
        // does not change how depth is scaled.
        lanes["Depth"] = () => Lane(declaration, device, "Depth",
            v => ChorusDepth(ReaperAutomation.Exponential(0.0005, 0.1)(v), shownDelay));
        lanes["Spread"] = () => Lane(declaration, device, "Spread", v => v);
        lanes["Mix"] = () => MixLane(declaration, device);
        c.Automation = Lanes(device, lanes);
        return c;
    }

    /// <summary>Depth as a fraction of the delay: Depth = depth ÷ (0.95 × delay), so the
    /// lane normalises by the delay in force.</summary>
    internal static double ChorusDepth(double seconds, double delay) =>
        Math.Clamp(seconds / (0.95f * Math.Max(1e-5, delay)), 0, 1);

    // FLANGER ---------------------------------------------------------------------

    /// <summary>The plugin's depth values in milliseconds, swept in order by the Depth lane.</summary>
    internal static readonly double[] FlangerDepthMs =
        [0, 0.03, 0.06, 0.1, 0.15, 0.22, 0.30, 0.40, 0.53, 0.70, 0.90,
         1.17, 1.49, 1.91, 2.43, 3.09, 3.91, 4.95, 6.27, 7.92, 10];

    /// <summary>
    /// Writes delay, log-mapped depth, rate, feedback, spread and scroll onto a Flanger; the LFO
    /// phase offset is only reported.
    /// </summary>
    internal static KiloheartsConversion Flanger(KiloheartsSnapin s, string kind)
    {
        var declaration = BuiltInEffects.Flanger;
        var delay = s.Number("delay", 0.001);
        var depth = s.Number("mod_depth", 0.001);
        var rate = s.Number("mod_rate", 0.3);
        var feedback = s.Number("feedback", 0);
        var spread = s.Number("spread", 0.25);
        var mix = s.Number("mix", 1);
        var scroll = s.Flag("barberpole", false);
        var direction = s.Number("scroll", 0.5);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Delay", delay);
        // `FlangerDepth` is log₂(1 + depth ÷ delay) ÷ 3, clamped to 0…1. Depth equal to the delay
        // gives 1/3, three times the delay gives 2/3, and seven times gives 1. A negative depth
        // counts as 0.
        Set(declaration, device, "Depth", FlangerDepth(depth, delay));
        Set(declaration, device, "Rate", rate);
        Set(declaration, device, "Feedback", feedback);
        Set(declaration, device, "Stereo", spread);
        // Scroll is 0 when barberpole is off. When it is on, a direction below 0 gives 2, and the
        // default 0.5 or any other value gives 1.
        Set(declaration, device, "Scroll", scroll ? (direction < 0 ? 2 : 1) : 0);
        Mix(device, mix);
        c.Devices.Add(device);
        c.Carried.Add($"delay {Seconds(delay)} ± {Seconds(depth)}, rate {Num(rate)} Hz, feedback {Percent(feedback)}, mix {Percent(mix)}" + (scroll ? ", scrolling" : ""));
        // A phase within ±0.01 counts as none.
        if (Math.Abs(s.Number("phase", 0)) > 0.01)
        {
            c.LeftOut.Add("its LFO offset");
        }

        var lanes = Table();
        lanes["Delay"] = () => Lane(declaration, device, "Delay", ReaperAutomation.Exponential(0.0001, 0.01));
        lanes["Depth"] = () => Lane(declaration, device, "Depth",
            v => FlangerDepth(ReaperAutomation.Table(FlangerDepthMs.Select(ms => ms / 1000).ToArray())(v), delay));
        lanes["Rate"] = () => Lane(declaration, device, "Rate", ReaperAutomation.Exponential(0.1, 10));
        lanes["Feedback"] = () => Lane(declaration, device, "Feedback", FlangerFeedback);
        lanes["Spread"] = () => Lane(declaration, device, "Stereo", v => v);
        lanes["Mix"] = () => MixLane(declaration, device);
        c.Automation = Lanes(device, lanes);
        return c;
    }

    /// <summary>Depth (±seconds) onto the Flanger's 0..1 depth: log₂(1 + depth ÷ delay) ÷ 3,
    /// clamped.</summary>
    internal static double FlangerDepth(double seconds, double delay) =>
        Math.Clamp(Math.Log2(
            (Math.Max(1e-6, delay) + Math.Max(0, seconds)) / Math.Max(1e-6, delay)) / 3, 0, 1);

    /// <summary>The feedback lane: 0.98 × sign × √|2n − 1|.</summary>
    internal static double FlangerFeedback(double v)
    {
        // The lane value is moved to −1…1 and given a square-root curve, keeping its sign: v = 0
        // gives −0.98, v = 0.5 gives 0, v = 0.75 gives about 0.693 and v = 1 gives 0.98.
        var signed = 2 * Math.Clamp(v, 0, 1) - 1;
        return 0.98 * Math.Sign(signed) * Math.Sqrt(Math.Abs(signed));
    }

    // PHASER -----------------------------------------------------------------------

    internal static KiloheartsConversion Phaser(KiloheartsSnapin s, string kind)
    {
        // Writes order, centre, depth, rate, spread and mix onto a Phaser, with feedback forced to
        // 0.
        var declaration = BuiltInEffects.Phaser;
        var order = (int)Math.Round(s.Number("order", 3));
        var cutoff = s.Number("cutoff", 500);
        var depth = s.Number("depth", 0.5);
        var rate = s.Number("rate", 0.6);
        var spread = s.Number("spread", 0.5);
        var mix = s.Number("mix", 1);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        // The order is clamped to 1…6 and then lowered by one: 3 gives index 2, 0 gives 0, and 9
        // gives 5, which is also reported below.
        Set(declaration, device, "Order", Math.Clamp(order, 1, 6) - 1);
        Set(declaration, device, "Centre", cutoff);
        Set(declaration, device, "Depth", depth);
        Set(declaration, device, "Rate", rate);
        Set(declaration, device, "Spread", spread);
        Set(declaration, device, "Feedback", 0);
        Mix(device, mix);
        c.Devices.Add(device);
        // The stage count printed is twice the clamped order, so order 3 shows 6 stages.
        c.Carried.Add($"order {order} ({Math.Clamp(order, 1, 6) * 2} stages) about {Hz(cutoff)}, depth {Percent(depth)}, rate {Num(rate)} Hz, mix {Percent(mix)}");
        if (order > 6)
        {
            c.LeftOut.Add($"its order of {order} (the Phaser stops at 12 stages)");
        }

        var lanes = Table();
        lanes["Cutoff"] = () => Lane(declaration, device, "Centre", ReaperAutomation.Exponential(40, 10000));
        lanes["Depth"] = () => Lane(declaration, device, "Depth", v => v);
        lanes["Rate"] = () => Lane(declaration, device, "Rate", ReaperAutomation.Exponential(0.05, 6));
        lanes["Spread"] = () => Lane(declaration, device, "Spread", v => v);
        lanes["Mix"] = () => MixLane(declaration, device);
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // ENSEMBLE (CHORUS II) ---------------------------------------------------------

    internal static KiloheartsConversion Ensemble(KiloheartsSnapin s, string kind)
    {
        // Only detune, spread and mix reach the Ensemble.
        var declaration = BuiltInEffects.Ensemble;
        var detune = s.Number("detune", 0.25);
        var spread = s.Number("spread", 0.5);
        var mix = s.Number("mix", 1);
        var voices = (int)Math.Round(s.Number("voices", 6));

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Detune", detune);
        Set(declaration, device, "Spread", spread);
        Mix(device, mix);
        c.Devices.Add(device);
        c.Carried.Add($"detune {Percent(detune)}, spread {Percent(spread)}, mix {Percent(mix)}");
        // This is reported on every conversion, whatever voice count or motion is stored.
        c.LeftOut.Add($"its {voices} voices and {s.Text("motion", "symmetric")} motion (the Ensemble is three voices)");

        var lanes = Table();
        lanes["Detune"] = () => Lane(declaration, device, "Detune", v => v);
        lanes["Spread"] = () => Lane(declaration, device, "Spread", v => v);
        lanes["Mix"] = () => MixLane(declaration, device);
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // TRANCE GATE ------------------------------------------------------------------

    /// <summary>A stored pattern in the gate's own step vocabulary (StepState): off/on/tie,
    /// up to 32 cells. A step that is "on" is On, or Tie when the step before it was on and
    /// tied; everything else is Off.</summary>
    public static StepPattern TrancePattern(JsonElement pattern)
    {
        // Fills a step pattern from the stored `steps` array and length. If `steps` is missing or
        // not an array, only the length is set before `Normalise`.
        var result = new StepPattern();
        if (pattern.TryGetProperty("steps", out var steps) && steps.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            var previousTied = false;
            foreach (var step in steps.EnumerateArray())
            {
                // Steps past the 32nd are ignored.
                if (index >= 32)
                {
                    break;
                }

                var on = StepFlag(step, "on");
                // A step is Tie only when it is on and the previous step was on and tied. For
                // example [on+tie, on, off, on] gives On, Tie, Off, On.
                result[index++] = on
                    ? (previousTied ? StepState.Tie : StepState.On)
                    : StepState.Off;
                // Only an on step can pass a tie forward, so an off step always breaks the chain.
                previousTied = on && StepFlag(step, "tie");
            }
        }

        // The length is read through its text, so both a number 12 and a string "12" parse, and
        // 12.6 rounds to 13. A missing or unparsable length gives 16.
        result.Length = pattern.TryGetProperty("length", out var length) && double.TryParse(length.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var l)
            ? (int)Math.Round(l)
            : 16;
        return result.Normalise();
    }

    /// <summary>
    /// True for a JSON true or the exact string "true"; "True", 1, or a missing key read as false.
    /// </summary>
    private static bool StepFlag(JsonElement step, string key) =>
        step.TryGetProperty(key, out var v)
        && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.String && v.GetString() == "true"));

    /// <summary>
    /// The position in this array is the Resolution index, 0…6.
    /// </summary>
    private static readonly string[] TranceRates =
        ["one_8th", "one_8th_t", "one_16th", "one_16th_t", "one_32th", "one_32th_t", "one_64th"];

    /// <summary>
    /// Writes the envelope, depth, swing, resolution and pattern number. Up to eight stored
    /// patterns are then written into the step component, and the active one is read back for the
    /// report.
    /// </summary>
    internal static KiloheartsConversion TranceGate(KiloheartsSnapin s, string kind)
    {
        var declaration = BuiltInEffects.TranceGate;
        var attack = s.Number("attack", 0.02);
        var decay = s.Number("decay", 0.1);
        var sustain = s.Number("sustain", 0.5);
        var release = s.Number("release", 0.02);
        var depth = s.Number("depth", 1);
        var swing = s.Number("swing", 0.5);
        var rate = s.Text("rate", "one_32th");
        // An unknown rate gives −1 from `IndexOf` and becomes 0, the first entry. It is reported
        // below as built as 1/8 unless the rate text is empty.
        var resolution = Math.Max(0, Array.IndexOf(TranceRates, rate));
        // The stored pattern number is 1-based and the device's is 0…7: 1 gives 0, 9 gives 7 and 0
        // gives 0.
        var pattern = Math.Clamp((int)Math.Round(s.Number("pattern", 1)) - 1, 0, 7);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Attack", attack);
        Set(declaration, device, "Decay", decay);
        Set(declaration, device, "Sustain", sustain);
        Set(declaration, device, "Release", release);
        Set(declaration, device, "Depth", depth);
        Set(declaration, device, "Swing", swing);
        Set(declaration, device, "Resolution", resolution);
        Set(declaration, device, "Pattern", pattern);

        // The stored patterns onto the gate's eight step documents.
        var stored = 0;
        // Patterns are written only when the model holds a `patterns` array; otherwise the step
        // component keeps its template patterns.
        if (s.Model is { } model
            && model.TryGetProperty("patterns", out var patterns)
            && patterns.ValueKind == JsonValueKind.Array)
        {
            // `First` throws if the device has no component of the declaration's primitive type,
            // so the template must include one.
            var step = device.Components.First(x => x.ModuleTypeId == declaration.PrimitiveTypeId);
            foreach (var entry in patterns.EnumerateArray())
            {
                // Only eight pattern slots exist; later entries are ignored.
                if (stored >= 8)
                {
                    break;
                }

                // Each entry is parsed by `TrancePattern` and written to the next slot, from 0
                // upward.
                TrancePattern(entry).Write(step, stored++);
            }
        }

        c.Devices.Add(device);
        // The active pattern is read back from the device, so the report shows what was actually
        // written, or the module's default when that slot was not stored.
        var active = StepPattern.Read(device.Components.First(x => x.ModuleTypeId == declaration.PrimitiveTypeId), pattern, TranceGateModule.DefaultPattern(pattern));
        c.Carried.Add($"pattern {pattern + 1} ({active}) in {TranceGateModule.ResolutionLabels[resolution]}"
                     + (stored > 0 ? $" with all {stored} patterns" : "")
                     + $", depth {Percent(depth)}, attack {Seconds(attack)}, decay {Seconds(decay)} to {Percent(sustain)}, release {Seconds(release)}"
                     + (Math.Abs(swing - 0.5) > 0.005 ? ", swing " + Percent(swing) : ""));

        if (rate.Length > 0 && Array.IndexOf(TranceRates, rate) < 0)
        {
            c.LeftOut.Add("its resolution " + rate + " (built as 1/8)");
        }

        var lanes = Table();
        lanes["Attack"] = () => Lane(declaration, device, "Attack", ReaperAutomation.Exponential(0.005, 0.6));
        lanes["Decay"] = () => Lane(declaration, device, "Decay", ReaperAutomation.Exponential(0.005, 0.6));
        lanes["Sustain"] = () => Lane(declaration, device, "Sustain", v => v);
        lanes["Release"] = () => Lane(declaration, device, "Release", ReaperAutomation.Exponential(0.005, 0.6));
        // The plugin's "Mix" lane drives the gate's Depth control, not the device mix.
        lanes["Mix"] = () => Lane(declaration, device, "Depth", v => v);
        lanes["Swing"] = () => Lane(declaration, device, "Swing", ReaperAutomation.Linear(0.1, 0.9));
        // The lane value times 6 is rounded half up to an index: v = 0.5 gives 3, 0.09 gives 1,
        // and 0.08 gives 0.
        lanes["Resolution"] = () => Lane(declaration, device, "Resolution",
            v => Math.Floor(Math.Clamp(v, 0, 1) * 6 + 0.5));
        // Same rounding over 0…7: v = 0.5 gives floor(4.0) = 4, and v = 1 gives 7.
        lanes["Pattern"] = () => Lane(declaration, device, "Pattern",
            v => Math.Floor(Math.Clamp(v, 0, 1) * 7 + 0.5));
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // DISTORTION -------------------------------------------------------------------

    private static int DistortionType(string type) => type switch
    {
        "saturate" => 1,
        "foldback" => 2,
        "sine" => 3,
        "hardclip" or "hard_clip" => 4,
        "quantize" => 5,
        "asymmetric" => 6,
        _ => 0, // overdrive
    };

    /// <summary>
    /// Writes the mapped type, drive in dB, bias, spread, dynamics and mix onto a Distortion.
    /// </summary>
    internal static KiloheartsConversion Distortion(KiloheartsSnapin s, string kind)
    {
        var declaration = BuiltInEffects.Distortion;
        var type = s.Text("type", "overdrive");
        // Drive is linear and floored at 1e-6 before the dB conversion.
        var driveDb = ToDb(Math.Max(1e-6, s.Number("drive", 2)));
        var mix = s.Number("mix", 1);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        // Both "hardclip" and "hard_clip" give 4; an unknown type gives 0 (overdrive) and is not
        // reported.
        Set(declaration, device, "Type", DistortionType(type));
        Set(declaration, device, "Drive", driveDb);
        Set(declaration, device, "Bias", s.Number("bias", 0));
        Set(declaration, device, "Spread", s.Number("spread", 0));
        Set(declaration, device, "Dynamics", s.Number("dynamics", 0));
        Mix(device, mix);
        c.Devices.Add(device);
        c.Carried.Add($"{Words(type)} at {Db(driveDb)}, mix {Percent(mix)}");
        // `dc_filter` defaults to on, and only an explicit off is reported.
        if (!s.Flag("dc_filter", true))
        {
            c.LeftOut.Add("its DC filter being off (the Distortion always removes DC)");
        }

        var lanes = Table();
        lanes["Drive"] = () => Lane(declaration, device, "Drive", ReaperAutomation.Linear(-6.0206, 20));
        lanes["Bias"] = () => Lane(declaration, device, "Bias", ReaperAutomation.Linear(-1, 1));
        lanes["Spread"] = () => Lane(declaration, device, "Spread", v => v);
        lanes["Dynamics"] = () => Lane(declaration, device, "Dynamics", v => v);
        lanes["Mix"] = () => MixLane(declaration, device);
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // FREQUENCY SHIFTER -------------------------------------------------------------

    internal static KiloheartsConversion FrequencyShifter(KiloheartsSnapin s, string kind)
    {
        // Writes the shift in Hz as stored; only the Shift lane is mapped.
        var declaration = BuiltInEffects.FrequencyShifter;
        var shift = s.Number("shift", 0);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Shift", shift);
        c.Devices.Add(device);
        // A "+" is added for zero and positive shifts; a negative shift carries its own minus sign
        // from `Num`.
        c.Carried.Add("a shift of " + (shift >= 0 ? "+" : "") + Num(shift) + " Hz");
        var lanes = Table();
        lanes["Shift"] = () => Lane(declaration, device, "Shift", ReaperAutomation.Linear(-5000, 5000));
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // RING MODULATOR ----------------------------------------------------------------

    /// <summary>The built ring modulator uses its internal sine; any other modulator the
    /// plugin names is reported as left out.</summary>
    internal static KiloheartsConversion RingMod(KiloheartsSnapin s, string kind)
    {
        var declaration = BuiltInEffects.RingMod;
        var frequency = s.Number("frequency", 440);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Frequency", frequency);
        Set(declaration, device, "Bias", s.Number("bias", 0));
        Set(declaration, device, "Rectify", s.Number("rectify", 0));
        Set(declaration, device, "Spread", s.Number("spread", 0));
        Mix(device, s.Number("mix", 1));
        c.Devices.Add(device);
        c.Carried.Add("a " + Hz(frequency) + " carrier, bias " + Percent(s.Number("bias", 0)));
        // Only a modulator object with a string id other than "sine" is reported. A missing
        // modulator or id reads as the internal sine.
        if (s.Model is { } model
            && model.TryGetProperty("modulator", out var modulator)
            && modulator.ValueKind == JsonValueKind.Object
            && modulator.TryGetProperty("id", out var id)
            && id.GetString() is { } name
            && name != "sine")
        {
            c.LeftOut.Add("its \"" + name + "\" modulator (built with the internal sine)");
        }

        var lanes = Table();
        lanes["Frequency"] = () => Lane(declaration, device, "Frequency", ReaperAutomation.Exponential(10, 10 * 1024));
        lanes["Bias"] = () => Lane(declaration, device, "Bias", v => v);
        lanes["Rectify"] = () => Lane(declaration, device, "Rectify", ReaperAutomation.Linear(-1, 1));
        lanes["Spread"] = () => Lane(declaration, device, "Spread", v => v);
        lanes["Mix"] = () => MixLane(declaration, device);
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // PITCH SHIFTER ------------------------------------------------------------------

    internal static KiloheartsConversion PitchShifter(KiloheartsSnapin s, string kind)
    {
        // Writes pitch, jitter, grain size and mix onto a Pitch Shifter.
        var declaration = BuiltInEffects.PitchShifter;
        var pitch = s.Number("pitch", 0);
        var jitter = s.Number("jitter", 0);
        var grain = s.Number("grain_size", 0.08);
        var mix = s.Number("mix", 1);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Pitch", pitch);
        Set(declaration, device, "Jitter", jitter);
        Set(declaration, device, "Grain", grain);
        Mix(device, mix);
        c.Devices.Add(device);
        c.Carried.Add($"{(pitch >= 0 ? "+" : "")}{Num(pitch)} st, jitter {Percent(jitter)}, {Seconds(grain)} grains, mix {Percent(mix)}");
        Range(c, declaration, "Grain", grain, "its " + Seconds(grain) + " grains");
        // Any algorithm other than "grains" is reported, including a missing one, whose default is
        // "correlated".
        if (s.Text("algorithm", "correlated") != "grains")
        {
            c.LeftOut.Add("its Correlated algorithm (grains lined up with the waveform; built with plain grains)");
        }

        var lanes = Table();
        lanes["Pitch"] = () => Lane(declaration, device, "Pitch", ReaperAutomation.Linear(-24, 24));
        lanes["Jitter"] = () => Lane(declaration, device, "Jitter", v => v);
        lanes["Grain Size"] = () => Lane(declaration, device, "Grain", ReaperAutomation.Exponential(0.02, 0.2));
        lanes["Mix"] = () => MixLane(declaration, device);
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // RESONATOR ----------------------------------------------------------------------

    internal static KiloheartsConversion Resonator(KiloheartsSnapin s, string kind)
    {
        // Writes pitch, decay converted to seconds, intensity and mix, with Keytrack held at 0.
        var declaration = BuiltInEffects.Resonator;
        var pitch = s.Number("pitch", 69);
        // The decay is scaled by `ResonatorRt60PerDecay`: the default 0.01 gives 0.094 s, and 1
        // gives 9.4 s.
        var decayUnits = s.Number("decay", 0.01);
        var decay = decayUnits * ResonatorRt60PerDecay; // decay units → seconds
        var intensity = s.Number("intensity", 0.5);
        var mix = s.Number("mix", 1);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Pitch", pitch);
        Set(declaration, device, "Decay", decay);
        Set(declaration, device, "Intensity", intensity);
        Set(declaration, device, "Keytrack", 0);   // static conversion
        Mix(device, mix);
        c.Devices.Add(device);
        c.Carried.Add($"note {Num(pitch)}, a {Seconds(decay)} ring, intensity {Percent(intensity)}, mix {Percent(mix)}");
        Range(c, declaration, "Pitch", pitch, "its note " + Num(pitch));
        Range(c, declaration, "Decay", decay, "its " + Seconds(decay) + " ring");
        if (s.Flag("harmonics", false))
        {
            c.LeftOut.Add("its Sqr timbre (odd harmonics only; the ring keeps every harmonic)");
        }

        var lanes = Table();
        lanes["Pitch"] = () => Lane(declaration, device, "Pitch", ReaperAutomation.Linear(0, 120));
        // The Decay lane is taken over 0.001…1 decay units and then scaled by the same 9.4, so the
        // lane and the stored value share units.
        lanes["Decay"] = () => Lane(declaration, device, "Decay",
            v => ResonatorRt60PerDecay * ReaperAutomation.Exponential(0.001, 1)(v));
        lanes["Intensity"] = () => Lane(declaration, device, "Intensity", v => v);
        lanes["Mix"] = () => MixLane(declaration, device);
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // REVERSER -----------------------------------------------------------------------

    internal static KiloheartsConversion Reverser(KiloheartsSnapin s, string kind, double bpm)
    {
        // Same sync handling as `Delay`, but here synced is the default and the default numerator
        // is 4.
        var declaration = BuiltInEffects.Reverser;
        var synced = s.Text("sync_mode", "sync") == "sync";
        var beats = KiloheartsEffects.SyncedBeats(
            s.Number("delay_numerator", 4), s.Text("delay_denominator", "denominator_16"));
        var seconds = synced ? beats * 60 / Math.Max(1, bpm) : s.Number("delay_time", 0.2);
        var crossfade = s.Number("crossfade", 0.1);
        var mix = s.Number("mix", 0.5);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Time", seconds);
        if (synced)
        {
            Set(declaration, device, "Sync", 1);
            Set(declaration, device, "Note", NearestDivision(beats));
        }
        Set(declaration, device, "Crossfade", crossfade);
        Mix(device, mix);
        c.Devices.Add(device);
        var length = synced
            ? $"{Num(s.Number("delay_numerator", 4))}/{s.Text("delay_denominator", "denominator_16").Replace("denominator_", "", StringComparison.Ordinal)} " +
              $"(synced as {TempoDivision.FromIndex((float)NearestDivision(beats)).Label})"
            : Seconds(seconds);
        c.Carried.Add($"segments of {length}, crossfade {Percent(crossfade)}, mix {Percent(mix)}");
        if (synced)
        {
            var division = TempoDivision.FromIndex((float)NearestDivision(beats));
            if (Math.Abs(division.Beats - beats) > 0.001)
            {
                c.LeftOut.Add("its exact " + Num(beats)
                             + "-beat segments (the nearest note value is used)");
            }
        }
        // Time is range-checked only when not synced; a synced length is covered by the
        // nearest-division report.
        if (!synced)
        {
            Range(c, declaration, "Time", seconds, "its " + Seconds(seconds) + " segments");
        }

        var lanes = Table();
        // As in the delays, a synced conversion drops Time automation. The Sync Mode lane can
        // still toggle Sync, but the Time binding is fixed at conversion time.
        lanes["Delay Time (ms)"] = () => synced
            ? ReaperAutomation.None
            : Lane(declaration, device, "Time", ReaperAutomation.Exponential(0.01, 5));
        lanes["Sync Mode"] = () => Lane(declaration, device, "Sync", v => v >= 0.5 ? 1 : 0);
        lanes["Crossfade"] = () => Lane(declaration, device, "Crossfade", v => v);
        lanes["Mix"] = () => MixLane(declaration, device);
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // TAPE STOP --------------------------------------------------------------------

    /// <summary>The stop and start times share one per-unit law: 0.1·(21^n − 1) seconds, n 0…1.</summary>
    public static double TapeTime(double v) => 0.1 * (Math.Pow(21, Math.Clamp(v, 0, 1)) - 1);

    /// <summary>The curve from the plugin's exponent: −log₄(exponent), clamped to ±1 — the
    /// lane's exponent runs 0.25…4.</summary>
    public static double TapeCurve(double exponent) =>
        Math.Clamp(-Math.Log(Math.Max(1e-6, exponent), 4), -1, 1);

    internal static KiloheartsConversion TapeStop(KiloheartsSnapin s, string kind)
    {
        var declaration = BuiltInEffects.TapeStop;
        // Play defaults to on.
        var play = s.Flag("play", true);
        var stopTime = s.Number("stop_time", 0.2);
        var startTime = s.Number("start_time", 0.2);
        var curve = s.Number("curve", 1);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Play", play ? 1 : 0);
        Set(declaration, device, "Stop time", stopTime);
        Set(declaration, device, "Start time", startTime);
        // `TapeCurve` is −log₄(exponent), clamped to ±1: an exponent of 1 gives 0, 2 gives −0.5, 4
        // gives −1 and 0.25 gives 1.
        Set(declaration, device, "Curve", TapeCurve(curve));
        c.Devices.Add(device);
        c.Carried.Add($"{(play ? "playing" : "stopped")}, stop {Seconds(stopTime)}, start {Seconds(startTime)}, curve {Num(curve)}");
        // Both times are checked against the declaration's ranges; the curve is not.
        Range(c, declaration, "Stop time", stopTime, "its " + Seconds(stopTime) + " stop");
        Range(c, declaration, "Start time", startTime, "its " + Seconds(startTime) + " start");

        var lanes = Table();
        lanes["Play"] = () => Lane(declaration, device, "Play", v => v >= 0.5 ? 1 : 0);
        // `TapeTime` gives 0.1·(21^v − 1) seconds: v = 0 gives 0 s, v = 0.5 gives about 0.358 s
        // and v = 1 gives 2 s.
        lanes["Stop Time"] = () => Lane(declaration, device, "Stop time", TapeTime);
        lanes["Start Time"] = () => Lane(declaration, device, "Start time", TapeTime);
        // The Curve lane builds an exponent of 0.25 + 3.75·v: v = 0 gives 0.25 and a curve of 1, v
        // = 0.2 gives 1 and a curve of 0, and v = 1 gives 4 and a curve of −1.
        lanes["Curve"] = () => Lane(declaration, device, "Curve", v => TapeCurve(0.25 + 3.75 * v));
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // GAIN --------------------------------------------------------------------------

    internal static KiloheartsConversion Gain(KiloheartsSnapin s, string kind)
    {
        var declaration = BuiltInEffects.Gain;
        // The linear gain is floored at 1e-9 before the dB conversion, so silence still yields a
        // finite, very low figure.
        var gain = ToDb(Math.Max(1e-9, s.Number("gain", 1)));

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Gain", gain);
        c.Devices.Add(device);
        c.Carried.Add(Db(gain));
        Range(c, declaration, "Gain", gain, "its gain of " + Db(gain));
        var lanes = Table();
        lanes["Gain"] = () => Lane(declaration, device, "Gain", ReaperAutomation.Linear(-30, 30));
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // STEREO TOOL -------------------------------------------------------------------

    internal static KiloheartsConversion Stereo(KiloheartsSnapin s, string kind)
    {
        // Width, mid and pan are written as stored; the lanes map through
        // `KiloheartsEffects.StereoWidth`.
        var declaration = BuiltInEffects.Stereo;
        var width = s.Number("width", 1);
        var mid = s.Number("mid", 1);
        var pan = s.Number("pan", 0);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        // The Width, Mid and Pan values apply directly.
        Set(declaration, device, "Width", width);
        Set(declaration, device, "Mid", mid);
        Set(declaration, device, "Pan", pan);
        c.Devices.Add(device);
        c.Carried.Add("width " + Percent(width) + ", mid " + Percent(mid) + (Math.Abs(pan) > 0.005 ? ", pan " + Percent(pan) : ""));
        var lanes = Table();
        lanes["Width"] = () => Lane(declaration, device, "Width", KiloheartsEffects.StereoWidth);
        // The Mid lane uses the same width law, divided by 6.
        lanes["Mid"] = () => Lane(declaration, device, "Mid", v => KiloheartsEffects.StereoWidth(v) / 6);
        lanes["Pan"] = () => Lane(declaration, device, "Pan", ReaperAutomation.Linear(-1, 1));
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // HAAS --------------------------------------------------------------------------

    internal static KiloheartsConversion Haas(KiloheartsSnapin s, string kind)
    {
        var declaration = BuiltInEffects.Haas;
        var delay = s.Number("delay", 0.005);
        // The channel flag defaults to true, which selects the right channel (1) as the late one.
        var channel = s.Flag("channel", true);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Delay", delay);
        Set(declaration, device, "Channel", channel ? 1 : 0);
        c.Devices.Add(device);
        c.Carried.Add((channel ? "right" : "left") + " " + Seconds(delay) + " late");
        var lanes = Table();
        lanes["Delay"] = () => Lane(declaration, device, "Delay", ReaperAutomation.Exponential(0.0001, 0.1));
        lanes["Channel"] = () => Lane(declaration, device, "Channel", v => v >= 0.5 ? 1 : 0);
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // CHANNEL MIXER ---------------------------------------------------------------

    internal static KiloheartsConversion ChannelMixer(KiloheartsSnapin s, string kind)
    {
        // Writes the four routing gains of a two-in, two-out matrix, each with a lane of the same
        // name.
        var declaration = BuiltInEffects.ChannelMixer;
        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);

        (string Name, string Control, double Default)[] cells =
        [
            ("l2l", "L to L", 1), ("r2l", "R to L", 0),
            ("l2r", "L to R", 0), ("r2r", "R to R", 1),
        ];
        // The defaults form the identity routing: L to L and R to R at 1, and the crossfeeds at 0.
        foreach (var (name, control, @default) in cells)
        {
            Set(declaration, device, control, s.Number(name, @default));
        }

        c.Devices.Add(device);
        c.Carried.Add(string.Join(", ", cells.Select(cell =>
            cell.Control + " " + Percent(s.Number(cell.Name, cell.Default)))));
        var lanes = Table();
        // Each foreach pass has its own `control` variable, so every lambda binds its own cell
        // rather than the last one.
        foreach (var (_, control, _) in cells)
        {
            lanes[control] = () => Lane(declaration, device, control, ReaperAutomation.Linear(-1, 1));
        }
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // THREE BAND ---------------------------------------------------------------------

    internal static KiloheartsConversion ThreeBand(KiloheartsSnapin s, string kind)
    {
        // Writes three band gains and two split frequencies; only the splits are range-checked.
        var declaration = BuiltInEffects.ThreeBandEq;
        var low = s.Number("low_gain", 0);
        var mid = s.Number("mid_gain", 0);
        var high = s.Number("high_gain", 0);
        var lowSplit = s.Number("low_split", 220);
        var highSplit = s.Number("high_split", 2200);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Low", low);
        Set(declaration, device, "Mid", mid);
        Set(declaration, device, "High", high);
        Set(declaration, device, "Low split", lowSplit);
        Set(declaration, device, "High split", highSplit);
        c.Devices.Add(device);
        c.Carried.Add($"low {Db(low)} below {Hz(lowSplit)}, mid {Db(mid)}, high {Db(high)} above {Hz(highSplit)}");
        Range(c, declaration, "Low split", lowSplit, "its low split at " + Hz(lowSplit));
        Range(c, declaration, "High split", highSplit, "its high split at " + Hz(highSplit));

        var lanes = Table();
        lanes["Low"] = () => Lane(declaration, device, "Low", ReaperAutomation.Linear(-16, 16));
        lanes["Mid"] = () => Lane(declaration, device, "Mid", ReaperAutomation.Linear(-16, 16));
        lanes["High"] = () => Lane(declaration, device, "High", ReaperAutomation.Linear(-16, 16));
        lanes["Low Split"] = () => Lane(declaration, device, "Low split", ReaperAutomation.Exponential(25, 600));
        lanes["High Split"] = () => Lane(declaration, device, "High split", ReaperAutomation.Exponential(700, 15000));
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // The eight-band slice chain: filter{i}_* read while "active"/"enabled" are true;
    // more than eight active bands declines the rest.
    internal static KiloheartsConversion SliceEq(KiloheartsSnapin s, string kind)
    {
        var declaration = BuiltInEffects.ParametricEq;
        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        // All eight bands are switched off first, so any band not filled below stays off on the
        // device.
        for (var band = 1; band <= 8; band++)
        {
            Set(declaration, device, "On " + band, 0);
        }

        var placed = new List<string>();
        var overflow = 0;
        if (s.Model is { } model && model.TryGetProperty("current_state", out var state)
            && state.TryGetProperty("filters", out var filters)
            && filters.ValueKind == JsonValueKind.Array)
        {
            // The local readers below read `element`, which the loop sets to the current filter
            // before any call.
            JsonElement element;
            string Text(string key, string fallback)
            {
                // Only string values are read; a JSON number or boolean under the key gives the
                // fallback.
                return element.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
                    ? v.GetString() ?? fallback : fallback;
            }

            double Number(string key, double fallback)
            {
                // `Number` parses the string form only, so a value stored as a JSON number also
                // gives the fallback.
                return double.TryParse(Text(key, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                    ? n : fallback;
            }

            var band = 0;
            foreach (var filter in filters.EnumerateArray())
            {
                element = filter;
                // `active` must be the string "true". A missing `enabled` counts as "true", but
                // any other value skips the filter.
                if (Text("active", "false") != "true" || Text("enabled", "true") != "true")
                {
                    continue;
                }

                // Once eight bands are placed, further active filters are only counted for the
                // report.
                if (band == 8)
                {
                    overflow++;
                    continue;
                }

                band++;
                var type = Text("type", "peak");
                var cutoff = Number("cutoff", 1000);
                var gain = Number("gain", 0);
                // `q_percent` maps to a Q of 0.1·100^p: 0 gives 0.1, 0.5 gives 1 and 1 gives 10.
                var q = 0.1 * Math.Pow(100, Math.Clamp(Number("q_percent", 0.5), 0, 1));
                var multiple = (int)Math.Round(Number("order", 2));
                // When the order text starts with a digit, that digit replaces the parsed number;
                // for example "4th" gives 4.
                var order = Text("order", "2nd");
                if (order is { Length: > 0 } && char.IsDigit(order[0]))
                {
                    multiple = order[0] - '0';
                }

                Set(declaration, device, "On " + band, 1);
                Set(declaration, device, "Type " + band, SliceType(type));
                Set(declaration, device, "Freq " + band, cutoff);
                Set(declaration, device, "Gain " + band, gain);
                Set(declaration, device, "Q " + band, q);
                // The slope index is order ÷ 2 − 1 in integer division, clamped to 0…3: 2 gives 0,
                // 4 gives 1, 8 gives 3, and 1 gives −1, clamped to 0.
                Set(declaration, device, "Slope " + band, Math.Clamp(multiple / 2 - 1, 0, 3));
                // "mid" gives 1 and "side" gives 2; "stereo" or anything else gives 0.
                Set(declaration, device, "Channels " + band,
                    Text("mode", "stereo") switch { "mid" => 1, "side" => 2, _ => 0 });
                // Only peak and shelf types (`SliceType` 0…2) print their gain in the report.
                placed.Add((Words(type) + " " + (SliceType(type) <= 2 ? Db(gain) + " " : "")
                           + "at " + Hz(cutoff)));
            }
        }

        c.Devices.Add(device);
        c.Carried.Add(placed.Count == 0 ? "no active bands" : string.Join(", ", placed));
        if (overflow > 0)
        {
            c.LeftOut.Add($"{overflow} more band{(overflow == 1 ? "" : "s")} past the eighth");
        }

        var lanes = Table();
        for (var band = 1; band <= 8; band++)
        {
            // A `for` variable is shared across iterations, so the band is copied; otherwise every
            // lambda would see 9.
            var b = band;
            lanes["Filter " + b + " Cutoff"] = () => Lane(declaration, device,
                "Freq " + b, CutoffLaw);
            lanes["Filter " + b + " Gain"] = () => Lane(declaration, device,
                "Gain " + b, ReaperAutomation.Linear(-30, 30));
            // The Q lane uses the same 0.1·100^v law as `q_percent`.
            lanes["Filter " + b + " Q"] = () => Lane(declaration, device,
                "Q " + b, v => 0.1 * Math.Pow(100, Math.Clamp(v, 0, 1)));
        }
        c.Automation = Lanes(device, lanes);
        return c;
    }

    /// <summary>The slice band's <c>type</c> onto the parametric EQ's band Type.</summary>
    private static int SliceType(string type) => type switch
    {
        "low_shelf" => 1,
        "high_shelf" => 2,
        "high_pass" or "low_cut" => 3,
        "low_pass" or "high_cut" => 4,
        "band_stop" or "notch" => 5,
        _ => 0, // peak
    };

    /// <summary>A plugin type name as words for the report.</summary>
    private static string Words(string type) => type.Replace('_', ' ') switch
    {
        "low pass" => "low-pass",
        "high pass" => "high-pass",
        "band pass" => "band-pass",
        "peak" => "bell",
        "hardclip" => "hard clip",
        var words => words,
    };

    // SHAPER -------------------------------------------------------------------------

    /// <summary>One anchor of the plugin's stored Shaper curve: x, y and its start and end
    /// slopes.</summary>
    public readonly record struct KhShaperPoint(double X, double Y, double StartSlope, double EndSlope);

    /// <summary>The plugin's stored curve: "model": { "curve": { "data": { "segments": [...] } } },
    /// sorted by x. Null when absent or when fewer than two points can be read.</summary>
    public static List<KhShaperPoint>? KhShaperPoints(JsonElement? model)
    {
        // The value is read through its text, so numbers and numeric strings both parse;
        // unparsable or non-finite values give the fallback.
        double Read(JsonElement m, string key, double fallback)
        {
            return m.TryGetProperty(key, out var v)
                && double.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                && double.IsFinite(n)
                    ? n
                    : fallback;
        }

        // Any missing or wrongly typed level on the path returns null, which the caller treats as
        // the default curve.
        if (model is not { } root
            || !root.TryGetProperty("curve", out var curve)
            || curve.ValueKind != JsonValueKind.Object
            || !curve.TryGetProperty("data", out var data)
            || data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("segments", out var segments)
            || segments.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var points = new List<KhShaperPoint>();
        foreach (var segment in segments.EnumerateArray())
        {
            // Entries that are not objects are skipped, not read as zero points.
            if (segment.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // x clamps to the plugin's −1…1 range; y, st and et are stored as read.
            points.Add(new KhShaperPoint(
                Math.Clamp(Read(segment, "x", 0), -1, 1),
                Read(segment, "y", 0),
                Read(segment, "st", 1),
                Read(segment, "et", 1)));
        }

        // Points are sorted by x. `List.Sort` is not stable, so the order of points with equal x
        // is not kept.
        points.Sort((a, b) => a.X.CompareTo(b.X));
        // Fewer than two readable points return null, so one lone point never replaces the
        // default.
        return points.Count >= 2 ? points : null;
    }

    /// <summary>The plugin's default curve: three points,
    /// (-1,-1,1,0.96875) (0,0,0.96875,1) (1,1,1,1).</summary>
    public static readonly IReadOnlyList<KhShaperPoint> KhShaperDefault =
    [
        new(-1, -1, 1, 0.96875),
        new(0, 0, 0.96875, 1),
        new(1, 1, 1, 1),
    ];

    /// <summary>Piecewise cubic hermite through the points —
    /// p0·(2t³−3t²+1) + m0·(t³−2t²+t) + p1·(−2t³+3t²) + m1·(t³−t²), m = slope·(p1−p0) — holding
    /// the end values outside the points.</summary>
    public static double KhShaperCurve(IReadOnlyList<KhShaperPoint> points, double x)
    {
        // With no points the curve is the identity.
        if (points.Count == 0)
        {
            return x;
        }

        // Outside the points the end values hold flat, on both sides.
        if (x <= points[0].X)
        {
            return points[0].Y;
        }

        if (x >= points[^1].X)
        {
            return points[^1].Y;
        }

        var i = 0;
        // Walks to the segment containing x, stopping at the last segment.
        while (i < points.Count - 2 && x > points[i + 1].X)
        {
            i++;
        }

        var a = points[i];
        var b = points[i + 1];
        var span = b.X - a.X;
        // Two points at the same x would divide by zero, so the later point's y is returned
        // instead.
        if (span <= 1e-9)
        {
            return b.Y;
        }

        var t = (x - a.X) / span;
        var rise = b.Y - a.Y;
        var t2 = t * t;
        var t3 = t2 * t;
        // Both tangents are the segment's rise times a slope taken from the start point. For
        // example, on the default curve at x = 0.5 the segment is (0,0)…(1,1) with t = 0.5, giving
        // 0.125·0.96875 + 0.5 − 0.125 ≈ 0.496.
        return (2 * t3 - 3 * t2 + 1) * a.Y + (t3 - 2 * t2 + t) * rise * a.StartSlope +
            (-2 * t3 + 3 * t2) * b.Y + (t3 - t2) * rise * a.EndSlope;
    }

    /// <summary>Fit the curve into the Shaper's sixteen points by greedy worst-error insertion:
    /// the ends and the plugin's own abscissae, then the worst-served of 401 samples repeatedly,
    /// until every sample lies within 0.002 of the plugin's curve or all sixteen points are
    /// used.</summary>
    public static (List<ShaperCurve.Point> Points, double Error) FitKhShaper(IReadOnlyList<KhShaperPoint> kh)
    {
        // 400 intervals give 401 samples over −1…1, 0.005 apart.
        const int grid = 400;
        var xs = new double[grid + 1];
        var ys = new double[grid + 1];
        for (var i = 0; i <= grid; i++)
        {
            xs[i] = -1 + 2 * i / (double)grid;
            // The target samples are clamped to ±1, as are the candidate points below.
            ys[i] = Math.Clamp(KhShaperCurve(kh, xs[i]), -1, 1);
        }

        // The ends are always chosen. The plugin's own x values are added up to the 16-point cap,
        // and duplicates collapse in the set.
        var chosen = new SortedSet<double> { -1, 1 };
        foreach (var point in kh)
        {
            if (chosen.Count >= 16)
            {
                break;
            }

            chosen.Add(Math.Clamp(point.X, -1, 1));
        }

        while (true)
        {
            // Each pass rebuilds the points from every chosen x, then legalises them and takes
            // tangents before measuring the error against the targets.
            var points = ShaperCurve.Legalise(chosen
                .Select(x => new ShaperCurve.Point((float)x, (float)Math.Clamp(KhShaperCurve(kh, x), -1, 1)))
                .ToList());
            var tangent = ShaperCurve.Tangents(points);
            var worst = 0.0;
            var worstAt = -1;
            for (var i = 0; i <= grid; i++)
            {
                var error = Math.Abs(ShaperCurve.Evaluate(points, tangent, (float)xs[i]) - ys[i]);
                // Samples already chosen are skipped, so every added x is new and the set grows by
                // one each pass.
                if (error > worst && !chosen.Contains(xs[i]))
                {
                    worst = error;
                    worstAt = i;
                }
            }

            // The loop ends at 0.002 error, when no unchosen sample has any error, or at 16
            // points. It therefore runs at most 14 more passes.
            if (worst <= 0.002 || worstAt < 0 || chosen.Count >= 16)
            {
                // The error returned is the worst over unchosen samples from the last pass, which
                // `Shaper` prints when above 0.01.
                return (points, worst);
            }

            chosen.Add(xs[worstAt]);
        }
    }

    /// <summary>
    /// Maps "mirror" to 1 and "repeat" to 2; "hold" and any unknown mode give 0.
    /// </summary>
    private static int ShaperOverflow(string loop) => loop switch
    {
        "mirror" => 1,
        "repeat" => 2,
        _ => 0, // hold
    };

    /// <summary>
    /// Writes drive in dB, overflow, DC filter and mix, then redraws the plugin's curve, or its
    /// default, into the Shaper's points.
    /// </summary>
    internal static KiloheartsConversion Shaper(KiloheartsSnapin s, string kind)
    {
        var declaration = BuiltInEffects.Shaper;
        var driveDb = ToDb(Math.Max(1e-6, s.Number("drive", 1))); // linear → dB
        var loop = s.Text("loop", "hold");
        var dcFilter = s.Flag("dcFilter", true);
        var mix = s.Number("mix", 1);

        var parsed = KhShaperPoints(s.Model);
        // With no readable curve the plugin's three-point default is fitted instead, and the
        // report says "its default curve".
        var kh = parsed ?? KhShaperDefault;
        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Drive", driveDb);
        Set(declaration, device, "Overflow", ShaperOverflow(loop));
        Set(declaration, device, "DC filter", dcFilter ? 1 : 0);
        Mix(device, mix);

        // The plugin's Hermite curve, greedily fitted into the declaration's sixteen points.
        var (points, fit) = FitKhShaper(kh);
        // The fitted points go into the device's component of type "fx.shaper"; `First` throws if
        // the template has none.
        ShaperCurve.Write(device.Components.First(x => x.ModuleTypeId == "fx.shaper"), points);
        c.Devices.Add(device);
        // The fit error is shown only above 0.01; a closer fit prints just the two point counts.
        var curve = parsed is not null
            ? $"its curve ({kh.Count} points, redrawn on {points.Count}"
              + (fit > 0.01 ? ", within " + fit.ToString("0.00", CultureInfo.InvariantCulture) + " of the plugin's)" : ")")
            : "its default curve";
        c.Carried.Add(curve + $", drive {Db(driveDb)}, overflow {Words(loop)}"
                     + (dcFilter ? "" : ", DC filter off") + ", mix " + Percent(mix));

        // Drive outside −6.05…20.05 dB is reported.
        if (driveDb is < -6.05 or > 20.05)
        {
            c.LeftOut.Add("drive " + Db(driveDb) + " (clamped to the Shaper's range)");
        }

        // An empty loop text is silent; any name other than the three known ones is reported as
        // built as hold.
        if (loop.Length > 0 && loop is not ("hold" or "mirror" or "repeat"))
        {
            c.LeftOut.Add("its loop mode " + loop + " (built as hold)");
        }

        var lanes = Table();
        lanes["Drive"] = () => Lane(declaration, device, "Drive", ReaperAutomation.Linear(-6.0206, 20));
        // The lane value is rounded to an overflow index: v = 0.2 gives 0 (hold), 0.3 gives 1
        // (mirror) and 0.8 gives 2 (repeat).
        lanes["Loop mode"] = () => Lane(declaration, device, "Overflow",
            v => Math.Floor(Math.Clamp(v, 0, 1) * 2 + 0.5));
        lanes["DC Filter"] = () => Lane(declaration, device, "DC filter", v => v >= 0.5 ? 1 : 0);
        lanes["Mix"] = () => MixLane(declaration, device);
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // BITCRUSH -----------------------------------------------------------------------

    internal static KiloheartsConversion Bitcrush(KiloheartsSnapin s, string kind)
    {
        // Writes rate, bits, dither, an anti-alias switch and mix; DAC smoothing and partial
        // quantize are only reported.
        var declaration = BuiltInEffects.Bitcrush;
        var sampleRate = s.Number("sample_rate", 6000);
        var bitDepth = s.Number("bit_depth", 16);
        var adcQuality = s.Number("adc_quality", 1);

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Rate", sampleRate);
        Set(declaration, device, "Bits", bitDepth);
        Set(declaration, device, "Dither", s.Number("dither_amount", 0));
        // The continuous ADC quality becomes an on/off switch at 0.5.
        Set(declaration, device, "Anti-alias", adcQuality >= 0.5 ? 1 : 0);
        // The mix is read from the `mix2` key.
        Mix(device, s.Number("mix2", 1));
        c.Devices.Add(device);
        c.Carried.Add(Hz(sampleRate) + ", " + Num(bitDepth) + " bits" + (adcQuality >= 0.5 ? ", anti-aliased" : ""));
        // A DAC quality up to 0.05 counts as none.
        if (s.Number("dac_quality", 0) > 0.05)
        {
            c.LeftOut.Add("its DAC smoothing at " + Percent(s.Number("dac_quality", 0)));
        }

        // A quantize of 0.95 or more counts as full and is not reported.
        if (s.Number("quantize", 1) < 0.95)
        {
            c.LeftOut.Add("quantize at " + Percent(s.Number("quantize", 1)));
        }

        var lanes = Table();
        // The Rate lane is 44100·256^(v−1): v = 1 gives 44100 Hz, v = 0.5 gives 2756.25 Hz and v =
        // 0 gives about 172 Hz.
        lanes["Rate"] = () => Lane(declaration, device, "Rate", v => 44100 * Math.Pow(256, Math.Clamp(v, 0, 1) - 1));
        lanes["Bits"] = () => Lane(declaration, device, "Bits", ReaperAutomation.Linear(1, 16));
        lanes["Dither"] = () => Lane(declaration, device, "Dither", v => v);
        lanes["Mix"] = () => MixLane(declaration, device);
        c.Automation = Lanes(device, lanes);
        return c;
    }

    // PHASE DISTORTION ----------------------------------------------------------------

    internal static KiloheartsConversion PhaseDistortion(KiloheartsSnapin s, string kind)
    {
        // Writes drive, normalise, tone, bias and spread in degrees, and mix, onto a Phase
        // Distortion.
        var declaration = BuiltInEffects.PhaseDistortion;
        var drive = s.Number("drive", 0.5);
        var tone = s.Number("tone", 640);
        var bias = s.Number("bias", 0) * 360;   // n·360°
        // Spread uses the same turns-to-degrees scaling as bias: 0.25 gives 90° and 0.1 gives 36°.
        var spread = s.Number("spread", 0) * 360;

        var c = new KiloheartsConversion { Kind = kind };
        var device = Device(declaration);
        Set(declaration, device, "Drive", drive);
        // The plugin's "normalize" key feeds the device's "Normalise" control; the lane title
        // below keeps the plugin's spelling.
        Set(declaration, device, "Normalise", s.Number("normalize", 0.5));
        Set(declaration, device, "Tone", tone);
        Set(declaration, device, "Bias", bias);
        Set(declaration, device, "Spread", spread);
        Mix(device, s.Number("mix", 1));
        c.Devices.Add(device);
        // Bias is printed only when more than half a degree away from 0.
        c.Carried.Add("drive " + Percent(drive) + " from below " + Hz(tone)
                     + (Math.Abs(bias) > 0.5 ? ", bias " + Num(bias) + "°" : ""));
        if (HasSidechain(s))
        {
            c.LeftOut.Add("its side-chain modulator (the input modulates itself)");
        }

        var lanes = Table();
        lanes["Drive"] = () => Lane(declaration, device, "Drive", v => v);
        lanes["Normalize"] = () => Lane(declaration, device, "Normalise", v => v);
        lanes["Tone"] = () => Lane(declaration, device, "Tone", ReaperAutomation.Exponential(20, 10000));
        // The Bias lane spans ±180° and the Spread lane 0…90°, as direct degree values.
        lanes["Bias"] = () => Lane(declaration, device, "Bias", ReaperAutomation.Linear(-180, 180));
        lanes["Spread"] = () => Lane(declaration, device, "Spread", ReaperAutomation.Linear(0, 90));
        lanes["Mix"] = () => MixLane(declaration, device);
        c.Automation = Lanes(device, lanes);
        return c;
    }
}
