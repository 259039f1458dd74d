using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>A device the program makes itself, offered in the device palette by name.</summary>
/// <param name="Name">The device's name in the palette.</param>
/// <param name="Category">The palette folder it is filed under.</param>
/// <param name="Legacy">Whether it is kept only for older songs, filed under Legacy.</param>
/// <param name="Create">Makes a fresh device.</param>
public sealed record FactoryDevice(string Name, string Category, bool Legacy, Func<ChainDevice> Create);

/// <summary>
/// The factory devices: a basic synth (one oscillator through an amplitude envelope) and every built-in effect.
/// The factory modules of the catalogue are offered through the module library instead.
/// </summary>
public static class FactoryDevices
{
    /// <summary>Every factory device, the basic synth first, then the effects in their order.</summary>
    public static IReadOnlyList<FactoryDevice> All { get; } =
    [
        new("Basic synth", "Synth", false, BasicSynth),
        .. BuiltInEffects.All.Select(effect => new FactoryDevice(effect.Name, effect.Category, false, () => EffectTemplate.BuildDevice(effect))),
    ];

    /// <summary>The factory device of that name, in any case; null when there is none.</summary>
    public static FactoryDevice? Find(string? name)
        => All.FirstOrDefault(d => string.Equals(d.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    // One wave oscillator, its level shaped by an envelope, into the output.
    private static ChainDevice BasicSynth()
    {
        var osc = Part("osc.wave", "Osc", ("on", 1), ("wave", 0), ("level", 0.8f), ("semitones", 0), ("cents", 0), ("pulse_width", 0.5f));
        var amp = Part("env.adsr", "Amp Env", ("attack", 0.005f), ("decay", 0.2f), ("sustain", 0.8f), ("release", 0.15f));
        var output = Part("util.gain", "Output", ("gain", 1), ("pan", 0));
        var voice = Part("voice.settings", "Voice", ("polyphony", 8), ("transpose", 0), ("glide", 0), ("glide_time", 0));
        return new ChainDevice
        {
            Name = "Basic synth",
            Kind = ChainDeviceKind.Instrument,
            Category = "Synth",
            MaxVoices = 8,
            Components = [osc, amp, output, voice],
            Wires =
            [
                new Wire { FromModuleId = osc.Id, FromPortId = ChainMath.AudioOut, ToModuleId = output.Id, ToPortId = ChainMath.AudioIn },
                new Wire { FromModuleId = amp.Id, FromPortId = "out", ToModuleId = output.Id, ToPortId = "gain.mod" },
            ],
        };
    }

    private static ModuleInstance Part(string type, string name, params (string Key, float Value)[] values)
    {
        var component = new ModuleInstance { ModuleTypeId = type, Name = name };
        foreach (var (key, value) in values) component.Params[key] = value;
        return component;
    }
}
