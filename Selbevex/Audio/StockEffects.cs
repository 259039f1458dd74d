using Selbevex.Core;
using static Selbevex.Audio.EffectControl;

namespace Selbevex.Audio;

/// <summary>
/// The plain stock devices of the device browser. Each is its named controls, one "ctl.*" component per
/// control holding its position, in front of the stock primitive.
/// </summary>
public static class StockEffects
{
    private static readonly Dictionary<string, EffectDeclaration> Devices = new[]
    {
        Stock("Saturator", Knob("Drive", 0, 1, 0.2f, ValueUnit.Percent), Knob("Character", 0, 1, 0, ValueUnit.Percent), Knob("Mix", 0, 1, 1, ValueUnit.Percent)),
        Stock("Filter", Choice("Kind", ["Low pass", "High pass", "Band pass", "Notch"]),
            Knob("Cutoff", 20, 20000, 12000, ValueUnit.Hertz, ControlCurve.NaturalLog), Knob("Resonance", 0, 1, 0, ValueUnit.Percent)),
        Stock("Reverb", Knob("Size", 0, 1, 0.5f, ValueUnit.Percent), Knob("Decay", 0.1f, 20, 2, ValueUnit.Seconds, ControlCurve.NaturalLog),
            Knob("Mix", 0, 1, 0.3f, ValueUnit.Percent)),
        Stock("Delay", Knob("Time", 0.001f, 2, 0.375f, ValueUnit.Seconds, ControlCurve.NaturalLog), Knob("Feedback", 0, 0.95f, 0.3f, ValueUnit.Percent),
            Knob("Mix", 0, 1, 0.3f, ValueUnit.Percent)),
        Stock("Chorus", Knob("Rate", 0.05f, 10, 0.8f, ValueUnit.Hertz, ControlCurve.NaturalLog), Knob("Depth", 0, 1, 0.5f, ValueUnit.Percent),
            Knob("Mix", 0, 1, 0.5f, ValueUnit.Percent)),
        Stock("Compressor", Knob("Threshold", -60, 0, -12, ValueUnit.Decibels), Knob("Ratio", 1, 20, 4, ValueUnit.Ratio, ControlCurve.NaturalLog),
            Knob("Knee", 0, 24, 0, ValueUnit.Decibels), Knob("Attack", 0.0005f, 0.5f, 0.01f, ValueUnit.Seconds, ControlCurve.NaturalLog),
            Knob("Release", 0.005f, 2, 0.15f, ValueUnit.Seconds, ControlCurve.NaturalLog)),
        Stock("Limiter", Knob("Ceiling", -24, 0, -0.3f, ValueUnit.Decibels), Knob("Release", 0.001f, 1, 0.05f, ValueUnit.Seconds, ControlCurve.NaturalLog)),
        Stock("Stereo", Knob("Width", 0, 2, 1, ValueUnit.Percent), Knob("Pan", -1, 1, 0, ValueUnit.Percent)),
        Stock("Gain", Knob("Gain", 0, 4, 1, ValueUnit.Coefficient), Knob("Pan", -1, 1, 0, ValueUnit.Percent)),
    }.ToDictionary(d => d.Name, StringComparer.Ordinal);

    /// <summary>The stock devices' declarations.</summary>
    internal static IEnumerable<EffectDeclaration> Declarations => Devices.Values;

    /// <summary>Every stock device: its name, its browser category and how a fresh one is made.</summary>
    public static IReadOnlyList<(string Name, string Category, Func<ChainDevice> Create)> All { get; } =
        Devices.Values.Select(d => (d.Name, d.Category, (Func<ChainDevice>)(() => Create(d)))).ToList();

    /// <summary>The controls of the stock device with this name; none for any other name.</summary>
    public static IReadOnlyList<EffectControl> ControlsOf(string? name) =>
        name is not null && Devices.TryGetValue(name, out var d) ? d.Controls : [];

    /// <summary>Sets a stock device's control to a plain value, clamped; false when it has no such control.</summary>
    public static bool SetControl(ChainDevice device, string control, float value) =>
        Devices.TryGetValue(device.Name, out var d) && EffectTemplate.SetControl(d, device, control, value);

    /// <summary>A stock device's control as a plain value; 0 when it has no such control.</summary>
    public static float GetControl(ChainDevice device, string control) =>
        Devices.TryGetValue(device.Name, out var d) ? EffectTemplate.GetControl(d, device, control) ?? 0 : 0;

    private static int registered;

    internal static void EnsureRegistered()
    {
        if (Interlocked.Exchange(ref registered, 1) == 1) return;
        foreach (var d in Devices.Values) ModuleRegistry.Register(d.Descriptor());
    }

    private static ChainDevice Create(EffectDeclaration declaration)
    {
        var device = EffectTemplate.BuildDevice(declaration);
        // A stock device is known by its name, not by a definition.
        device.SourceDefinitionId = null;
        device.Kind = ChainDeviceKind.Effect;
        return device;
    }

    private static EffectDeclaration Stock(string name, params EffectControl[] controls) => new()
    {
        Id = BuiltInEffects.StableId("stock:" + name),
        Name = name,
        PrimitiveTypeId = "stock." + name.ToLowerInvariant(),
        Category = "Stock",
        Controls = controls,
    };
}
