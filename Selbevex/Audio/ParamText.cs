using System.Globalization;
using Selbevex.Audio.Kernels;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>A parameter's value as text, and text typed back into a value, in the parameter's own unit and law.</summary>
public static class ParamText
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// How a value reads: its unit, the law a 0..1 travel maps it by, its range, its choices, and how many evenly
    /// spaced values a stepped control stops on (0 when it is continuous).
    /// </summary>
    public sealed record ValueScale(ValueUnit Unit, ControlCurve Curve, float Min, float Max, string[]? Choices = null, int Steps = 0);

    /// <summary>
    /// The scale a component's input reads in. A control reads in the unit of what it is wired to, over its own
    /// display range; any other input in its own type's unit.
    /// </summary>
    public static ValueScale? ScaleFor(ModuleInstance component, PortDescriptor desc, IReadOnlyList<ModuleInstance> components,
        IReadOnlyList<Wire> wires, IReadOnlyList<ModuleDefinition>? definitions)
    {
        if (ModuleTypes.Find(component.ModuleTypeId)?.Role == ModuleRole.Control)
        {
            // Only the first wire leaving the control decides the scale. An unwired control, or
            // one whose target or port is not found, has no scale.
            var wire = wires.FirstOrDefault(w => w.FromModuleId == component.Id);
            var target = wire is null ? null : components.FirstOrDefault(c => c.Id == wire.ToModuleId);
            if (target is not null && ModuleRegistry.Find(target, definitions)?.FindPort(wire!.ToPortId) is { } port)
            {
                var (unit, curve) = UnitOf(target.ModuleTypeId, port);
                // A display range counts only when its max is above its min. Otherwise the target
                // port's own range and law are used.
                var min = component.DisplayMax > component.DisplayMin ? component.DisplayMin : port.Min;
                var max = component.DisplayMax > component.DisplayMin ? component.DisplayMax : port.Max;
                return new ValueScale(unit, component.DisplayMax > component.DisplayMin ? component.DisplayCurve : curve, min, max, port.Choices,
                    Declared(target.ModuleTypeId, port.Id)?.Steps ?? 0);
            }
            return null;
        }
        // Inputs of components that are not controls never report steps.
        var (u, c) = UnitOf(component.ModuleTypeId, desc);
        return new ValueScale(u, c, desc.Min, desc.Max, desc.Choices);
    }

    /// <summary>The names of a choice input's options, first to last.</summary>
    public static IReadOnlyList<string> ChoiceLabels(ModuleInstance component, PortDescriptor desc)
    {
        if (desc.Choices is { Length: > 0 } choices) return choices;
        if (desc.Kind == PortKind.Switch) return ["Off", "On"];
        // With no names, a choice lists its whole numbers from Min to Max: Min 0 and Max 3 give
        // "0" to "3". There is always at least one label and at most 128.
        var count = Math.Max(1, (int)MathF.Round(desc.Max - desc.Min) + 1);
        return Enumerable.Range(0, Math.Min(count, 128)).Select(i => (desc.Min + i).ToString("0", Inv)).ToList();
    }

    /// <summary>Which option a stored value picks.</summary>
    public static int ChoiceIndex(ModuleInstance component, PortDescriptor desc, float value) =>
        Math.Clamp((int)MathF.Round(value - desc.Min), 0, Math.Max(0, ChoiceLabels(component, desc).Count - 1));

    /// <summary>The stored value of an option.</summary>
    public static float ChoiceValue(ModuleInstance component, PortDescriptor desc, int index) =>
        desc.Min + Math.Clamp(index, 0, Math.Max(0, ChoiceLabels(component, desc).Count - 1));

    /// <summary>The value at a 0..1 travel along the input's law.</summary>
    public static float FromNormalized(ModuleInstance component, PortDescriptor desc, float normalized)
    {
        var (_, curve) = UnitOf(component?.ModuleTypeId, desc);
        var value = ControlCurves.Map(normalized, desc.Min, desc.Max, curve);
        // Stepped kinds land on whole values, because their stored value is Min plus an option
        // index.
        return desc.Kind is PortKind.Choice or PortKind.Enum or PortKind.Switch ? MathF.Round(value) : value;
    }

    public static string Format(PortDescriptor desc, float value)
    {
        // Without a component, only the port's name and range decide the unit; a built-in effect's
        // declared unit is not consulted here.
        if (desc.Choices is { Length: > 0 } choices) return choices[Math.Clamp((int)MathF.Round(value - desc.Min), 0, choices.Length - 1)];
        return ValueUnits.Format(Guess(desc.Id, desc.Min, desc.Max).Unit, value);
    }

    public static string Format(ModuleInstance component, PortDescriptor desc, float value, ValueScale? scale = null)
    {
        // A position-holding control stores 0..1. It is snapped to the scale's steps and mapped
        // through the display range and law first, so the text shows the plain value the control
        // really stops on.
        if (scale is not null && HoldsPosition(component)) value = ControlCurves.Map(Snap(scale, value), scale.Min, scale.Max, scale.Curve);
        if ((scale?.Choices ?? desc.Choices) is { Length: > 0 } choices)
            return choices[Math.Clamp((int)MathF.Round(value - (scale?.Min ?? desc.Min)), 0, choices.Length - 1)];
        if (desc.Kind == PortKind.Switch) return value >= 0.5f ? "On" : "Off";
        var unit = scale?.Unit ?? UnitOf(component?.ModuleTypeId, desc).Unit;
        // The sample oscillator's root input reads as a note name rather than a number.
        if (component?.ModuleTypeId == "osc.sample" && desc.Id == "root") return ValueUnits.NoteName((int)MathF.Round(value));
        return ValueUnits.Format(unit, value);
    }

    /// <summary>
    /// Reads typed text as a value in the input's unit: "440", "1.2k", "250 ms", "-6 dB", "50%", or an option's name.
    /// False when the text is none of these; the value is clamped to the range.
    /// </summary>
    public static bool TryParse(ModuleInstance component, PortDescriptor desc, string text, float current, out float value, ValueScale? scale = null)
    {
        value = current;
        var t = (text ?? "").Trim();
        if (t.Length == 0) return false;
        var min = scale?.Min ?? desc.Min;
        var max = scale?.Max ?? desc.Max;
        // An option's name, matched ignoring case, wins over reading the text as a number. Text
        // that names no option falls through to the numeric reading.
        if ((scale?.Choices ?? desc.Choices) is { Length: > 0 } choices)
        {
            var i = Array.FindIndex(choices, c => string.Equals(c, t, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) { value = Stored(component, scale, min + i); return true; }
        }
        var unit = scale?.Unit ?? UnitOf(component?.ModuleTypeId, desc).Unit;
        var lower = t.ToLowerInvariant().Replace(" ", "");
        double factor = 1;
        // Longer suffixes are listed before the shorter ones they end with ("khz" before "hz",
        // "ms" before "s"), because the first match wins. Otherwise "250ms" would be read as
        // seconds with "250m" left over.
        string[] suffixes = ["khz", "hz", "ms", "s", "db", "%", "st", "°", "x", "×"];
        var suffix = suffixes.FirstOrDefault(s => lower.EndsWith(s, StringComparison.Ordinal));
        if (suffix is not null) lower = lower[..^suffix.Length];
        // A k still left once the suffix is gone multiplies by 1000, so "1.2k" reads 1200 and
        // "1.2k%" reads 12.
        if (lower.EndsWith('k')) { factor = 1000; lower = lower[..^1]; }
        // The invariant culture goes first so "1.5" always reads. The current culture is the
        // fallback for text such as "1,5" where the comma is the decimal mark.
        if (!double.TryParse(lower, NumberStyles.Float, Inv, out var number)
            && !double.TryParse(lower, NumberStyles.Float, CultureInfo.CurrentCulture, out number))
            return false;
        number *= factor;
        // The result is in the unit's own stored measure. "250 ms" on a seconds input gives 0.25
        // and on a milliseconds input gives 250. "50%" and a bare "50" on a percent input both
        // give 0.5, and "1.2khz" gives 1200.
        switch (suffix)
        {
            case "khz": number *= 1000; break;
            case "ms": if (unit != ValueUnit.Milliseconds) number /= 1000; break;
            case "%": number /= 100; break;
            default:
                if (suffix is null && unit == ValueUnit.Percent) number /= 100;
                if (suffix is null && unit == ValueUnit.Milliseconds) number /= 1;
                break;
        }
        // On a milliseconds input, text in seconds scales up by 1000: "0.3 s" stores 300.
        if (unit == ValueUnit.Milliseconds && suffix is "s") number *= 1000;
        // The clamp takes the lower and higher bound whichever way round the range is given. A
        // control that holds a position gets the clamped plain value turned back into a snapped
        // 0..1 position.
        value = Stored(component, scale, (float)Math.Clamp(number, Math.Min(min, max), Math.Max(min, max)));
        return true;
    }

    /// <summary>
    /// Whether a control stores its value as a 0..1 position that its display range and law turn into the plain value
    /// (a knob, dial, slider or pad), rather than the plain value itself (a choice, selector or toggle).
    /// </summary>
    internal static bool HoldsPosition(ModuleInstance? component) =>
        component is { ModuleTypeId: not ("ctl.choice" or "ctl.selector" or "ctl.toggle") } && component.DisplayMax > component.DisplayMin
        && ModuleTypes.Find(component.ModuleTypeId)?.Role == ModuleRole.Control;

    /// <summary>A plain value as the input stores it: a control's position along the scale, else the value itself.</summary>
    private static float Stored(ModuleInstance? component, ValueScale? scale, float plain) =>
        scale is not null && HoldsPosition(component) ? Snap(scale, ControlCurves.Unmap(plain, scale.Min, scale.Max, scale.Curve)) : plain;

    /// <summary>A position on the nearest of a stepped scale's steps.</summary>
    private static float Snap(ValueScale scale, float position) =>
        scale.Steps > 1 ? MathF.Round(Math.Clamp(position, 0, 1) * (scale.Steps - 1)) / (scale.Steps - 1) : position;

    /// <summary>The unit and law of a type's input: a built-in effect's control as declared, else by what the input is.</summary>
    internal static (ValueUnit Unit, ControlCurve Curve) UnitOf(string typeId, PortDescriptor port) =>
        Declared(typeId, port.Id) is { } control ? (control.Unit, control.Curve) : Guess(port.Id, port.Min, port.Max);

    /// <summary>The built-in effect's control that sets this port of its primitive; null for any other input.</summary>
    private static EffectControl? Declared(string typeId, string portId) =>
        BuiltInEffects.All.Concat(StockEffects.Declarations).Where(e => e.PrimitiveTypeId == typeId)
            .Select(e => e.Controls.FirstOrDefault(c => c.Port == portId)).FirstOrDefault(c => c is not null);

    /// <summary>
    /// The unit and law come from the input's name and range alone. The first rule that fits wins,
    /// so the order of the checks matters.
    /// </summary>
    private static (ValueUnit Unit, ControlCurve Curve) Guess(string id, float min, float max)
    {
        var name = id.ToLowerInvariant();
        // A log law needs a range above zero, so a range starting at or below 0 falls back to
        // linear.
        if (name.Contains("cutoff") || name.Contains("freq") || name == "rate" && max > 20) return (ValueUnit.Hertz, min > 0 ? ControlCurve.NaturalLog : ControlCurve.Linear);
        if (name is "rate") return (ValueUnit.Hertz, min > 0 ? ControlCurve.NaturalLog : ControlCurve.Linear);
        if (name is "attack" or "decay" or "release" or "time" or "glide_time" or "hold") return (ValueUnit.Seconds, ControlCurve.Squared);
        if (name.Contains("semitone") || name is "transpose" or "pitch" or "shift") return (ValueUnit.Semitones, ControlCurve.Linear);
        // A gain that can go negative is in decibels; one that cannot is a plain multiplier.
        if (name.Contains("gain") && min < 0) return (ValueUnit.Decibels, ControlCurve.Linear);
        if (name.Contains("gain") || name is "ratio") return (ValueUnit.Coefficient, ControlCurve.Linear);
        // Any other range inside -1..1 reads as a percentage, except for an input named "value".
        if (name is "pan" or "level" or "sustain" or "depth" or "mix" or "detune" or "spread" or "drive" or "width" or "feedback"
            || (min >= -1 && max <= 1 && max > min && name != "value")) return (ValueUnit.Percent, ControlCurve.Linear);
        return (ValueUnit.Plain, ControlCurve.Linear);
    }
}

/// <summary>Frequency and spectrum helpers for the analysers and curves.</summary>
public static class SpectrumMath
{
    /// <summary>Where <paramref name="hz"/> lies between two frequencies on a log axis, 0..1.</summary>
    public static float PositionOf(float hz, float lowHz, float highHz) =>
        (float)(Math.Log(Math.Max(1e-3, hz) / lowHz) / Math.Log(highHz / lowHz));

    /// <summary>The frequency at a 0..1 position on a log axis.</summary>
    public static float FrequencyAt(float position, float lowHz, float highHz) =>
        (float)(lowHz * Math.Pow(highHz / lowHz, position));

    /// <summary>An in-place radix-2 FFT of the complex signal (re, im); the length must be a power of two.</summary>
    public static void Fft(float[] re, float[] im)
    {
        // This loop puts the samples in bit-reversed index order, with j carrying the reversed
        // counterpart of i. For n = 8, index 1 swaps with 4 and 3 swaps with 6.
        var n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        // Each pass merges blocks of len/2 into blocks of len. The twiddle factor (cr, ci) turns
        // by -2π/len per butterfly through complex multiplication, so no fresh cos or sin is
        // computed.
        for (var len = 2; len <= n; len <<= 1)
        {
            var angle = -2 * Math.PI / len;
            float wr = (float)Math.Cos(angle), wi = (float)Math.Sin(angle);
            for (var i = 0; i < n; i += len)
            {
                float cr = 1, ci = 0;
                for (var k = 0; k < len / 2; k++)
                {
                    var a = i + k;
                    var b = a + len / 2;
                    var tr = re[b] * cr - im[b] * ci;
                    var ti = re[b] * ci + im[b] * cr;
                    re[b] = re[a] - tr; im[b] = im[a] - ti;
                    re[a] += tr; im[a] += ti;
                    var next = cr * wr - ci * wi;
                    ci = cr * wi + ci * wr;
                    cr = next;
                }
            }
        }
    }

    /// <summary>
    /// The samples' spectrum as <paramref name="levels"/>.Length bars spaced on a log axis from
    /// <paramref name="lowHz"/> to <paramref name="highHz"/>, Hann-windowed: each its loudest bin as a height 0..1,
    /// 0 at <paramref name="floorDb"/> and 1 at full scale (the analyser draws it straight as the curve's height).
    /// </summary>
    public static void Bars(float[] samples, float sampleRate, float[] levels, float floorDb, float lowHz, float highHz)
    {
        // This is the largest power of two that fits in the samples, and the most recent n samples
        // are the ones analysed: 1000 samples give n = 512.
        var n = 1;
        while (n * 2 <= samples.Length) n *= 2;
        var re = new float[n];
        var im = new float[n];
        // A Hann window, zero at both ends.
        for (var i = 0; i < n; i++) re[i] = samples[samples.Length - n + i] * (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (n - 1)));
        Fft(re, im);
        for (var b = 0; b < levels.Length; b++)
        {
            var f0 = FrequencyAt(b / (float)levels.Length, lowHz, highHz);
            var f1 = FrequencyAt((b + 1) / (float)levels.Length, lowHz, highHz);
            // Bins start at 1 so the DC bin is never shown. Every bar covers at least one bin, up
            // to bin n/2 - 1.
            var k0 = Math.Clamp((int)(f0 * n / sampleRate), 1, n / 2 - 1);
            var k1 = Math.Clamp((int)Math.Ceiling(f1 * n / sampleRate), k0 + 1, n / 2);
            float peak = 0;
            for (var k = k0; k < k1; k++) peak = Math.Max(peak, MathF.Sqrt(re[k] * re[k] + im[k] * im[k]));
            // A full-scale sine peaks at n/4 through a Hann window.
            var db = 20 * MathF.Log10(Math.Max(1e-9f, peak / (n / 4f)));
            // A floor of 0 dB or more leaves no range, so every bar is full. With floorDb at -60,
            // a bar at -30 dB has height 0.5.
            levels[b] = floorDb >= 0 ? 1 : Math.Clamp(1 - db / floorDb, 0, 1);
        }
    }
}

/// <summary>The song's time-stretch engines, kept by the names the old song format used.</summary>
public static class LegacyPitchEngines
{
    /// <summary>
    /// Keys are what songs store. An unmatched lookup yields a tuple with a null key, which is what
    /// sends unknown or empty names to the first entry.
    /// </summary>
    private static readonly (string Key, string Name)[] Engines =
    [
        ("signalsmith-lite", "Standard (WSOLA)"),
        ("signalsmith", "High quality"),
        ("resample", "Resample (pitch follows speed)"),
    ];

    /// <summary>The engines a song or clip can choose, by key.</summary>
    public static IReadOnlyList<string> Selectable { get; } = Engines.Select(e => e.Key).ToList();

    /// <summary>A stored engine name as one of <see cref="Selectable"/>; an unknown or empty one is the default.</summary>
    public static string Normalize(string? engine) =>
        Engines.FirstOrDefault(e => string.Equals(e.Key, engine?.Trim(), StringComparison.OrdinalIgnoreCase)).Key ?? Engines[0].Key;

    /// <summary>
    /// Normalize always returns one of the keys, so First always finds an entry.
    /// </summary>
    public static string DisplayName(string? engine) => Engines.First(e => e.Key == Normalize(engine)).Name;
}

/// <summary>The old format's trick shapes, as the trick lanes and the explorer list them; type 0 is none.</summary>
public static class LegacyTricks
{
    /// <summary>A trick: its stored type, its name, and what it does.</summary>
    public sealed record Trick(int Type, string Name, string Description);

    /// <summary>
    /// Each trick sits at the index equal to its Type, which Get relies on. Type 0 and anything
    /// past the table read as no trick.
    /// </summary>
    public static IReadOnlyList<Trick> Table { get; } =
    [
        new(0, "None", "No trick."),
        new(1, "Sine", "A smooth swell up and down each cycle."),
        new(2, "Triangle", "Straight up and straight down each cycle."),
        new(3, "Ramp up", "Rises through the cycle and drops back."),
        new(4, "Ramp down", "Drops at once and falls through the cycle."),
        new(5, "Square", "On for the first half of each cycle, off for the second."),
        new(6, "Steps", "A new random level each cycle."),
        new(7, "Stutter", "Short bursts at four times the rate."),
    ];

    /// <summary>The trick of a stored type; null for none or an unknown type.</summary>
    public static Trick? Get(int type) => type > 0 && type < Table.Count ? Table[type] : null;
}

/// <summary>One factory instrument or effect the program can add.</summary>
public sealed class CatalogEntry
{
    public required string Name { get; init; }
    /// <summary>The browser category it files under.</summary>
    public string Category { get; init; } = "Instruments";
    public bool IsEffect { get; init; }
    /// <summary>Whether it plays the song's own samples or fonts, and so builds only inside a song.</summary>
    public bool RequiresSongResources { get; init; }
    /// <summary>The channel art file the entry's channels show; null for none.</summary>
    public string? ChannelArt { get; init; }
    /// <summary>
    /// Called afresh on every build, so each definition built is a new object.
    /// </summary>
    internal Func<ModuleDefinition> Definition { get; init; } = () => new ModuleDefinition();

    public ModuleDefinition BuildDefinition() => Definition();

    /// <summary>A device of the entry, ready for a channel.</summary>
    public ChainDevice BuildDevice()
    {
        var device = ModuleRegistry.DeviceFromDefinition(BuildDefinition());
        device.Kind = IsEffect ? ChainDeviceKind.Effect : ChainDeviceKind.Instrument;
        return device;
    }
}

/// <summary>The factory instruments and effects.</summary>
public static class InstrumentCatalog
{
    /// <summary>
    /// Ids from fixed keys are read once per run, so every definition built from the same entry
    /// carries the same Id.
    /// </summary>
    private static readonly Guid KorbenId = BuiltInEffects.StableId("factory:korben");
    private static readonly Guid EqId = BuiltInEffects.StableId("factory:eq3");
    private static readonly Guid SoundFontId = BuiltInEffects.StableId("factory:soundfont-player");

    public static IReadOnlyList<CatalogEntry> All { get; } =
    [
        new() { Name = "Bifrost", Category = "Synth", ChannelArt = "bifrost.png", Definition = BifrostModule.BuildDefinition },
        new() { Name = "Capacitor", Category = "Drums", RequiresSongResources = true, ChannelArt = "capacitor.png", Definition = () => FromDevice(CapacitorModule.BuildDevice(), CapacitorModule.DefinitionId, "Drums") },
        new() { Name = "SoundFont Player", RequiresSongResources = true, ChannelArt = "soundfont.png", Definition = () => FromDevice(new ChainDevice { Name = "SoundFont Player", Category = "Instruments", Components = [ModuleRegistry.NewComponent("gen.soundfont")] }, SoundFontId, "Instruments") },
        new() { Name = "Korben", Category = "Dynamics", IsEffect = true, Definition = () => FromDevice(KorbenModule.CreateDevice(), KorbenId, "Dynamics") },
        new() { Name = "EQ", Category = "EQ", IsEffect = true, Definition = () => FromDevice(Eq3Module.CreateDevice(), EqId, "EQ") },
    ];

    /// <summary>The channel art of the factory instrument a device was built from; null for any other device.</summary>
    public static string? ChannelArtFor(Guid? definitionId)
    {
        if (definitionId is not { } id) return null;
        // This builds each art-bearing entry's definition to compare ids, so every call constructs
        // those definitions again.
        return All.FirstOrDefault(e => e.ChannelArt is not null && e.BuildDefinition().Id == id)?.ChannelArt;
    }

    private static ModuleDefinition FromDevice(ChainDevice device, Guid id, string category)
    {
        var definition = ModuleRegistry.SnapshotDevice(device, device.Name);
        // The snapshot's own id is replaced so the definition can be recognised by its fixed id.
        definition.Id = id;
        definition.Category = category;
        return definition;
    }
}

/// <summary>A device's modulation routings: which source moves which input, and by how much.</summary>
public static class ModMatrixMath
{
    /// <summary>One routing: the wire, what it comes from, the component and input it moves, and its depth.</summary>
    public sealed record Slot(Wire Wire, string SourceLabel, ModuleInstance? Owner, PortDescriptor? Destination, float Depth);

    private const string MatrixKey = "modmatrix";

    /// <summary>The routings among the components: every wire from a modulation source into an input.</summary>
    public static List<Slot> Slots(IReadOnlyList<ModuleInstance> components, IReadOnlyList<Wire> wires)
    {
        var slots = new List<Slot>();
        foreach (var wire in wires)
        {
            var from = components.FirstOrDefault(c => c.Id == wire.FromModuleId);
            var to = components.FirstOrDefault(c => c.Id == wire.ToModuleId);
            // Only wires that leave a modulator or voice component from a modulation output count.
            // The destination port may be null when the receiving component's type does not list
            // it.
            if (from is null || to is null || ModuleTypes.Find(from.ModuleTypeId)?.Role is not (ModuleRole.Modulator or ModuleRole.Voice)) continue;
            if (ModuleRegistry.Find(from)?.FindPort(wire.FromPortId) is not { Kind: PortKind.Modulation }) continue;
            var port = ModuleRegistry.Find(to)?.FindPort(wire.ToPortId);
            slots.Add(new Slot(wire, ModuleRegistry.ComponentLabel(from, null), to, port, Depth(wire)));
        }
        return slots;
    }

    /// <summary>The routings inside the last device of a path of nested devices.</summary>
    public static IEnumerable<Slot> NestedSlots(IReadOnlyList<ChainDevice> path) =>
        path.Count == 0 ? [] : Slots(path[^1].Components, path[^1].Wires);

    /// <summary>Writes the device's routings into the preset, by component slot, so another device of the type can take them.</summary>
    public static void Capture(ChainDevice device, Preset preset)
    {
        var slots = PresetMath.ComponentSlots(device.Components);
        var matrix = new Dictionary<string, float>(StringComparer.Ordinal);
        foreach (var slot in Slots(device.Components, device.Wires))
            if (slots.TryGetValue(slot.Wire.FromModuleId ?? Guid.Empty, out var from) && slots.TryGetValue(slot.Wire.ToModuleId ?? Guid.Empty, out var to))
                matrix[$"{from}|{slot.Wire.FromPortId}|{to}|{slot.Wire.ToPortId}"] = slot.Depth;
        // An empty matrix removes the key, so a preset never keeps routings from an earlier
        // capture.
        if (matrix.Count > 0) preset.Values[MatrixKey] = matrix;
        else preset.Values.Remove(MatrixKey);
    }

    /// <summary>Sets the device's routings to the preset's: matching wires take its depths, missing ones are made.</summary>
    public static void Apply(ChainDevice device, Preset preset)
    {
        if (!preset.Values.TryGetValue(MatrixKey, out var matrix)) return;
        var byKey = PresetMath.ComponentSlots(device.Components).ToDictionary(p => p.Value, p => p.Key, StringComparer.Ordinal);
        foreach (var (key, depth) in matrix)
        {
            var parts = key.Split('|');
            // Keys that do not split into four parts, or that name a slot the device lacks, are
            // skipped.
            if (parts.Length != 4 || !byKey.TryGetValue(parts[0], out var from) || !byKey.TryGetValue(parts[2], out var to)) continue;
            var wire = device.Wires.FirstOrDefault(w => w.FromModuleId == from && w.FromPortId == parts[1] && w.ToModuleId == to && w.ToPortId == parts[3]);
            if (wire is null) device.Wires.Add(wire = new Wire { FromModuleId = from, FromPortId = parts[1], ToModuleId = to, ToPortId = parts[3] });
            // Depth is stored as a range from 0, so Depth reads back what was captured. Wires the
            // preset does not mention keep their own scale.
            wire.ScaleMin = 0;
            wire.ScaleMax = depth;
        }
    }

    /// <summary>
    /// A wire with no scale set has depth 1.
    /// </summary>
    private static float Depth(Wire wire) => (wire.ScaleMax ?? 1) - (wire.ScaleMin ?? 0);
}

/// <summary>Sample-picking controls: a 0..1 control spread over a run of the wave bank's slots.</summary>
public static class SampleSlotMath
{
    /// <summary>Slots a Capacitor pad's sample control covers: the song's first 32 samples.</summary>
    public const int CapacitorSlots = 32;

    /// <summary>The slot a control's value points at, over the slots <paramref name="start"/> to <paramref name="end"/>.</summary>
    public static int? SlotForValue(float value, float min, float max, float start, float end)
    {
        // Written as a negation so that a NaN bound also gives null.
        if (!(max > min) || !(end > start)) return null;
        var fraction = Math.Clamp((value - min) / (max - min), 0, 1);
        // The top of the range would land on end itself, so it is pulled back to end - 1. Over
        // slots 0..32, a value at max picks slot 31 and a value halfway picks slot 16.
        return (int)Math.Min(end - 1, Math.Floor(start + fraction * (end - start)));
    }

    /// <summary>
    /// The slots a component picks among: a control wired into a pad's sample input covers the bank's first
    /// <see cref="CapacitorSlots"/>; null for anything that picks no sample.
    /// </summary>
    public static (float Start, float End)? SlotSpan(ModuleInstance component, IReadOnlyList<ModuleInstance> components, IReadOnlyList<Wire> wires)
    {
        // Only the first wire into a Capacitor pad input whose id ends in "_sample" counts.
        var target = wires.Where(w => w.FromModuleId == component.Id)
            .Select(w => (Wire: w, To: components.FirstOrDefault(c => c.Id == w.ToModuleId)))
            .FirstOrDefault(t => t.To?.ModuleTypeId == "drum.capacitor" && t.Wire.ToPortId.EndsWith("_sample", StringComparison.Ordinal));
        return target.To is null ? null : (0, CapacitorSlots);
    }
}
