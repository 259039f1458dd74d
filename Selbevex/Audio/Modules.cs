using Selbevex.Core;

namespace Selbevex.Audio;

// The in-house instrument modules, by the definition id a device made from each carries.
public static class BifrostModule
{
    public static readonly Guid DefinitionId = new("5b1f0a3e-6c2d-4e11-9a0b-b1f705000001");
    public const int Oscillators = 3;

    /// <summary>
    /// Bifrost's fixed voice: three oscillators, a sample player and noise into one filter, an amplitude and a
    /// filter envelope, and the output. Every component's values are its defaults; a conversion sets them.
    /// </summary>
    public static ModuleDefinition BuildDefinition()
    {
        // MaxVoices matches the Voice component's polyphony of 8 set below.
        var definition = new ModuleDefinition { Id = DefinitionId, Name = "Bifrost", Category = "Synth", MaxVoices = 8 };
        var sources = new List<ModuleInstance>();
        // Only Osc 1 starts on; the other two carry the same values but are silent.
        for (var i = 1; i <= Oscillators; i++)
            sources.Add(Part(definition, "osc.wave", "Osc " + i, ("on", i == 1 ? 1 : 0), ("wave", 0), ("level", 0.8f), ("semitones", 0),
                ("cents", 0), ("pulse_width", 0.5f), ("frame", 0), ("unison", 1), ("detune", 0), ("spread", 0)));
        sources.Add(Part(definition, "osc.sample", "Sample Player", ("on", 0), ("level", 0.8f), ("root", 60), ("loop", 0), ("semitones", 0)));
        sources.Add(Part(definition, "osc.noise", "Noise", ("on", 0), ("level", 0.5f), ("color", 0)));
        // The filter starts off, fully open at 20 kHz with a resonance of 0.707, the Butterworth
        // value.
        var filter = Part(definition, "filter.svf", "Filter", ("on", 0), ("type", 0), ("cutoff", 20000), ("resonance", 0.707f),
            ("drive", 0), ("env_amount", 0), ("keytrack", 0));
        var amp = Part(definition, "env.adsr", "Amp Env", ("attack", 0.005f), ("decay", 0.2f), ("sustain", 1), ("release", 0.1f));
        // Sustain 0, so the filter envelope falls back to zero after its decay, unlike the amp
        // envelope's sustain of 1.
        var filterEnv = Part(definition, "env.adsr", "Filter Env", ("attack", 0.005f), ("decay", 0.3f), ("sustain", 0), ("release", 0.1f));
        var output = Part(definition, "util.gain", "Output", ("gain", 1), ("pan", 0));
        // Added to the components but given no wires.
        Part(definition, "voice.settings", "Voice", ("polyphony", 8), ("transpose", 0), ("glide", 0), ("glide_time", 0));
        foreach (var source in sources) Connect(definition, source, ChainMath.AudioOut, filter, ChainMath.AudioIn);
        Connect(definition, filter, ChainMath.AudioOut, output, ChainMath.AudioIn);
        // The amp envelope drives the output's gain input; there is no separate amplifier
        // component.
        Connect(definition, amp, "out", output, "gain.mod");
        Connect(definition, filterEnv, "out", filter, "cutoff.mod");
        return definition;
    }

    private static ModuleInstance Part(ModuleDefinition definition, string type, string name, params (string Key, float Value)[] values)
    {
        var component = new ModuleInstance { ModuleTypeId = type, Name = name };
        // A key given twice keeps its last value.
        foreach (var (key, value) in values) component.Params[key] = value;
        definition.Components.Add(component);
        return component;
    }

    /// <summary>
    /// Both ends should already be in the definition's components, as Part adds them.
    /// </summary>
    private static void Connect(ModuleDefinition definition, ModuleInstance from, string fromPort, ModuleInstance to, string toPort) =>
        definition.Wires.Add(new Wire { FromModuleId = from.Id, FromPortId = fromPort, ToModuleId = to.Id, ToPortId = toPort });
}

public static class FreyjaModule { public static readonly Guid DefinitionId = new("5b1f0a3e-6c2d-4e11-9a0b-b1f705000002"); }
public static class KenobiModule { public static readonly Guid DefinitionId = new("5b1f0a3e-6c2d-4e11-9a0b-b1f705000003"); }
public static class LaufeysonModule { public static readonly Guid DefinitionId = new("5b1f0a3e-6c2d-4e11-9a0b-b1f705000004"); }
public static class ModysseyModule { public static readonly Guid DefinitionId = new("5b1f0a3e-6c2d-4e11-9a0b-b1f705000005"); }
public static class LadderOneModule { public static readonly Guid DefinitionId = new("5b1f0a3e-6c2d-4e11-9a0b-b1f705000006"); }
public static class Rat030Module { public static readonly Guid DefinitionId = new("5b1f0a3e-6c2d-4e11-9a0b-b1f705000007"); }
public static class RhodineModule { public static readonly Guid DefinitionId = new("5b1f0a3e-6c2d-4e11-9a0b-b1f705000008"); }
public static class BuellerModule { public static readonly Guid DefinitionId = new("5b1f0a3e-6c2d-4e11-9a0b-b1f705000009"); }
public static class CloudformModule { public static readonly Guid DefinitionId = new("5b1f0a3e-6c2d-4e11-9a0b-b1f70500000a"); }
public static class PlucktopusModule { public static readonly Guid DefinitionId = new("5b1f0a3e-6c2d-4e11-9a0b-b1f70500000b"); }
public static class BankManagerModule { public static readonly Guid DefinitionId = new("5b1f0a3e-6c2d-4e11-9a0b-b1f70500000c"); }
public static class ChipModule { public static readonly Guid DefinitionId = new("5b1f0a3e-6c2d-4e11-9a0b-b1f70500000d"); }
public static class SynthDrumKitModule { public static readonly Guid DefinitionId = new("5b1f0a3e-6c2d-4e11-9a0b-b1f70500000e"); }

/// <summary>Capacitor: sixteen sample pads on notes 36 upward, each playing one of the song's samples.</summary>
public static class CapacitorModule
{
    public static readonly Guid DefinitionId = new("5b1f0a3e-6c2d-4e11-9a0b-b1f70500000f");
    public const int Pads = 16;
    /// <summary>
    /// Pad n plays note 35 + n: pad 1 is note 36 and pad 16 is note 51.
    /// </summary>
    public const int FirstNote = 36;

    /// <summary>
    /// A Capacitor device: per pad a Level, a Sample (0..1 over the song's first 32 samples) and a Tune (a rate of
    /// 0.5 to 2 over 0..1), then the output level and the velocity response.
    /// </summary>
    public static ChainDevice BuildDevice()
    {
        var kit = new ModuleInstance { ModuleTypeId = "drum.capacitor", Name = "Capacitor" };
        var device = new ChainDevice { Name = "Capacitor", Kind = ChainDeviceKind.Song, SourceDefinitionId = DefinitionId, Components = [kit] };
        void Control(string name, float value)
        {
            var control = new ModuleInstance { ModuleTypeId = EffectTemplate.ControlKnob, Name = name, DisplayMax = 1 };
            control.Params["value"] = value;
            device.Components.Add(control);
            // The port id comes from the control's name, "Drum 3 Level" becoming "drum_3_level",
            // so renaming a control changes the kit port it drives.
            device.Wires.Add(new Wire { FromModuleId = control.Id, FromPortId = "value", ToModuleId = kit.Id, ToPortId = name.ToLowerInvariant().Replace(' ', '_') });
        }
        for (var pad = 1; pad <= Pads; pad++)
        {
            Control($"Drum {pad} Level", 0.8f);
            // 0 picks the first of the 32 samples.
            Control($"Drum {pad} Sample", 0);
            // Tune maps 0..1 linearly onto a rate of 0.5..2, so a rate of 1 sits at (1 − 0.5) /
            // 1.5 = 1/3.
            Control($"Drum {pad} Tune", (1 - 0.5f) / 1.5f);
        }
        Control("Output Level", 0.8f);
        Control("Velocity", 1);
        return device;
    }
}

/// <summary>The three-band EQ device: low and high shelves and one mid bell.</summary>
public static class Eq3Module
{
    public static ChainDevice CreateDevice()
    {
        var eq = new ModuleInstance { ModuleTypeId = "fx.eq3", Name = "EQ" };
        foreach (var (key, value) in new[] { ("lowGain", 0f), ("lowFreq", 120f), ("midGain", 0f), ("midFreq", 1000f), ("midQ", 0.9f), ("highGain", 0f), ("highFreq", 6000f) })
            eq.Params[key] = value;
        return new ChainDevice { Name = "EQ", Kind = ChainDeviceKind.Effect, Category = "EQ", Components = [eq] };
    }
}

/// <summary>
/// Korben, the multiband device: a crossover of four splits into five bands, each band a gain and its own chain of
/// devices, and a sixth chain after the bands are summed.
/// </summary>
public static class KorbenModule
{
    public const int Bands = 5;

    /// <summary>
    /// A new array on each call, so callers may change it without touching the defaults.
    /// </summary>
    public static float[] DefaultSplits() => [120, 800, 3000, 9000];

    public static ChainDevice CreateDevice(IReadOnlyList<float>? splits = null, bool[]? bands = null)
    {
        var crossover = new ModuleInstance { ModuleTypeId = "fx.crossover", Name = "Crossover" };
        var split = splits ?? DefaultSplits();
        for (var i = 0; i < 4; i++)
            crossover.Params[$"split{i + 1}"] = i < split.Count ? split[i] : DefaultSplits()[i];
        for (var b = 0; b < Bands; b++)
            crossover.Params[$"band{b + 1}"] = bands is null || (b < bands.Length && bands[b]) ? 1 : 0;
        var device = new ChainDevice { Name = "Korben", Kind = ChainDeviceKind.Effect, Category = "Dynamics", Components = [crossover] };
        // Added in band order after the crossover. BandGains returns them in component order, so
        // index 0 is the low band.
        for (var b = 0; b < Bands; b++)
        {
            var gain = new ModuleInstance { ModuleTypeId = "util.bandgain", Name = $"Band {b + 1} Gain" };
            gain.Params["gain"] = 1;
            gain.Params["mute"] = 0;
            gain.Params["solo"] = 0;
            device.Components.Add(gain);
        }
        // Six chains, where c equal to Bands is the post chain. BandChainComponent finds them by
        // their order among the fx.chain components, so this order must hold.
        for (var c = 0; c <= Bands; c++)
            device.Components.Add(new ModuleInstance { ModuleTypeId = "fx.chain", Name = c < Bands ? $"Band {c + 1} Chain" : "Post Chain" });
        return device;
    }

    /// <summary>The five band gains, low band first.</summary>
    public static List<ModuleInstance> BandGains(ChainDevice device) =>
        device.Components.Where(c => c.ModuleTypeId == "util.bandgain").ToList();

    /// <summary>Band <paramref name="band"/>'s chain (0..4), or the chain after the bands (5).</summary>
    public static ModuleInstance? BandChainComponent(ChainDevice device, int band) =>
        device.Components.Where(c => c.ModuleTypeId == "fx.chain").ElementAtOrDefault(band);

    /// <summary>
    /// Sets the device to a preset: its splits, which bands play, and each band's and the post chain's devices
    /// (stock devices by name, through <paramref name="resolveStock"/>, with their controls set).
    /// </summary>
    public static void ApplyPreset(ChainDevice device, KorbenPreset preset, Func<string, ChainDevice?> resolveStock)
    {
        // Without a crossover the splits are left alone, but the chains are still set.
        if (device.Components.FirstOrDefault(c => c.ModuleTypeId == "fx.crossover") is { } crossover)
            for (var i = 0; i < Bands; i++)
            {
                // There are five bands but only four splits, so the last pass sets only the band
                // switch.
                if (i < 4) crossover.Params[$"split{i + 1}"] = i < preset.Splits.Count ? preset.Splits[i] : DefaultSplits()[i];
                // A preset always turns every band on.
                crossover.Params[$"band{i + 1}"] = 1;
            }
        for (var band = 0; band <= Bands; band++)
        {
            if (BandChainComponent(device, band) is not { } chain) continue;
            // Cleared first, so the preset replaces the chain rather than appending to it.
            chain.Chain.Clear();
            // A preset with fewer than six chains clears the remaining ones, since a missing entry
            // reads as empty.
            foreach (var (name, controls) in preset.Chains.ElementAtOrDefault(band) ?? [])
            {
                // Names the resolver doesn't know are dropped. Each entry gets its own fresh
                // device, so a name listed twice gives two devices.
                if (resolveStock(name) is not { } stock) continue;
                foreach (var (control, value) in controls) StockEffects.SetControl(stock, control, value);
                chain.Chain.Add(stock);
            }
        }
        device.Name = "Korben: " + preset.Name;
    }

    /// <summary>A fresh stock device by its name; null for a name that is none.</summary>
    public static ChainDevice? ResolveStock(string name) =>
        StockEffects.All.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.Ordinal)).Create?.Invoke();

    public static void SetBandMute(ChainDevice device, int band, bool on)
    {
        // A band outside the list is ignored.
        if (BandGains(device).ElementAtOrDefault(band) is { } gain) gain.Params["mute"] = on ? 1 : 0;
    }

    public static void SetBandSolo(ChainDevice device, int band, bool on)
    {
        if (BandGains(device).ElementAtOrDefault(band) is { } gain) gain.Params["solo"] = on ? 1 : 0;
    }
}

/// <summary>
/// A Korben preset: its four splits and, per band then for the post chain, the stock devices by name with the
/// controls to set on them.
/// </summary>
public sealed record KorbenPreset(string Name, IReadOnlyList<float> Splits,
    IReadOnlyList<IReadOnlyList<(string Device, IReadOnlyList<(string Control, float Value)> Controls)>> Chains);

/// <summary>Korben's factory presets.</summary>
public static class KorbenPresets
{
    /// <summary>Mastering glue: the lows tightened, the highs eased, a gentle bus compressor and a limiter after the bands.</summary>
    public static KorbenPreset Glue() => new("Glue", [120, 800, 3000, 9000],
    [
        [("Compressor", [("Threshold", -18), ("Ratio", 2.5f), ("Attack", 0.02f), ("Release", 0.2f)])],
        [],
        [],
        [],
        [("Compressor", [("Threshold", -22), ("Ratio", 1.8f), ("Attack", 0.005f), ("Release", 0.1f)])],
        [("Compressor", [("Threshold", -12), ("Ratio", 2), ("Knee", 6), ("Attack", 0.03f), ("Release", 0.25f)]),
         ("Limiter", [("Ceiling", -0.3f), ("Release", 0.05f)])],
    ]);
}

/// <summary>The Trance Gate's rates and its factory patterns.</summary>
public static class TranceGateModule
{
    public static readonly string[] ResolutionLabels = ["1/8", "1/8T", "1/16", "1/16T", "1/32", "1/32T", "1/64"];

    private static readonly string[] Defaults =
    [
        "x.x.x.x.x.x.x.x.", "xx.xx.xx.xx.xx.x", "x-x-x-x-x-x-x-x-", "x..x..x..x..x.x.",
        "xxxxxxxxxxxxxxxx", "x.xx.xx.x.xx.xx.", "x---x---x---x---", "xx..xx..xx..xx..",
    ];

    /// <summary>Factory pattern <paramref name="index"/> (0..7), for a slot nothing was stored in.</summary>
    public static StepPattern DefaultPattern(int index)
    {
        // An index out of range takes the nearest pattern: −1 gives pattern 0 and 9 gives pattern
        // 7.
        var text = Defaults[Math.Clamp(index, 0, Defaults.Length - 1)];
        // The length comes from the text, 16 steps for every factory pattern.
        var pattern = new StepPattern { Length = text.Length };
        for (var i = 0; i < text.Length; i++)
            pattern[i] = text[i] switch { 'x' => StepState.On, '-' => StepState.Tie, _ => StepState.Off };
        return pattern.Normalise();
    }
}

/// <summary>The Formant Filter's vowels and the two formants that make each.</summary>
public static class FormantVowels
{
    /// <summary>A, E, I, O, U at vowel positions 0, ¼, ½, ¾ and 1, with their first and second formants in Hz.</summary>
    public static readonly (string Vowel, float F1, float F2)[] Table =
        [("A", 730, 1090), ("E", 530, 1840), ("I", 270, 2290), ("O", 570, 840), ("U", 300, 870)];

    /// <summary>The two formants at a vowel position (0..1) shifted by semitones.</summary>
    public static (float F1, float F2) At(float vowel, float shift)
    {
        var x = Math.Clamp(vowel, 0, 1) * (Table.Length - 1);
        // The Min keeps position 1 in range: x = 4 gives i = 3 and f = 1, which is exactly U
        // rather than an index past the table.
        var i = Math.Min((int)x, Table.Length - 2);
        var f = x - i;
        var scale = MathF.Pow(2, shift / 12);
        // Interpolates in log frequency, so the midpoint is geometric: halfway from A's 730 Hz to
        // E's 530 Hz gives about 622 Hz, not 630. Table values must stay above zero for the logs.
        float Lerp(float a, float b) => MathF.Exp(MathF.Log(a) + (MathF.Log(b) - MathF.Log(a)) * f) * scale;
        return (Lerp(Table[i].F1, Table[i + 1].F1), Lerp(Table[i].F2, Table[i + 1].F2));
    }

    /// <summary>
    /// The vowel position and shift (semitones, ±12) whose two formants come nearest to the given ones, measured
    /// in octaves: the shift is the one that best fits each candidate vowel, then the best vowel wins.
    /// </summary>
    public static (float Vowel, float Shift) Fit(float formant1, float formant2)
    {
        // The 20 Hz floor keeps Log2 finite for zero or negative input.
        var l1 = MathF.Log2(Math.Max(20, formant1));
        var l2 = MathF.Log2(Math.Max(20, formant2));
        (float Vowel, float Shift, float Error) best = (0, 0, float.MaxValue);
        // 101 positions in steps of 0.01, so the fitted vowel is always a multiple of 0.01.
        for (var step = 0; step <= 100; step++)
        {
            var vowel = step / 100f;
            var (f1, f2) = At(vowel, 0);
            var d1 = l1 - MathF.Log2(f1);
            var d2 = l2 - MathF.Log2(f2);
            // The shift that minimises the summed squared error is the mean of the two octave
            // differences, in semitones. Once clamped to ±12, the error below uses the clamped
            // value.
            var shift = Math.Clamp((d1 + d2) / 2 * 12, -12, 12);
            var e1 = d1 - shift / 12;
            var e2 = d2 - shift / 12;
            var error = e1 * e1 + e2 * e2;
            // Strict less-than keeps the lowest vowel position on a tie.
            if (error < best.Error) best = (vowel, shift, error);
        }
        return (best.Vowel, best.Shift);
    }
}
