using Selbevex.Audio.Kernels;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// A shaping stage's law as its kernel runs it: the curve taking an input in -1..1 to the output, made for a
/// component from its drive, shape and bias values (each in its port's own unit).
/// </summary>
public delegate Func<float, float> TransferShape(ModuleInstance component, float drive, float shape, float bias);

/// <summary>The waveshaping stages a transfer curve draws as a shape, by module type, with the law each runs.</summary>
public static class TransferShapes
{
    private static readonly Dictionary<string, TransferShape> Laws = new(StringComparer.Ordinal)
    {
        ["fx.distortion"] = Distortion,
        ["stock.saturator"] = Saturator,
        ["fx.shaper"] = Drawn,
    };

    /// <summary>The law of a module type that shapes its input; false for any other type.</summary>
    public static bool TryGet(string? moduleTypeId, out TransferShape shape)
    {
        shape = Distortion;
        return moduleTypeId is not null && Laws.TryGetValue(moduleTypeId, out shape!);
    }

    /// <summary>An input past -1..1 brought back the way the drawn shaper's overflow says: held, mirrored or repeated.</summary>
    internal static float Overflow(float x, int overflow) => x is > 1 or < -1
        ? overflow switch
        {
            1 => DistortionKernel.Fold(x),
            2 => ((x + 1) % 2 + 2) % 2 - 1,
            _ => Math.Clamp(x, -1, 1),
        }
        : x;

    /// <summary>The distortion: its chosen curve of the driven, biased input, less the bias's own output, evened out by the drive.</summary>
    private static Func<float, float> Distortion(ModuleInstance component, float drive, float shape, float bias)
    {
        var type = (int)MathF.Round(shape);
        var gain = Db.ToGain(drive);
        var rest = DistortionKernel.Shape(type, bias);
        var level = MathF.Sqrt(Math.Max(1, gain));
        return x => (DistortionKernel.Shape(type, x * gain + bias) - rest) / level;
    }

    /// <summary>The saturator: its character picks the curve and leans it, mixed with the dry input.</summary>
    private static Func<float, float> Saturator(ModuleInstance component, float drive, float shape, float bias)
    {
        var type = shape > 0.5f ? 6 : 1;
        var gain = Db.ToGain(drive * 30);
        var lean = shape * 0.2f;
        var rest = DistortionKernel.Shape(type, lean);
        var level = MathF.Sqrt(Math.Max(1, gain));
        var mix = Value(component, "mix", 1f);
        return x => x * (1 - mix) + (DistortionKernel.Shape(type, x * gain + lean) - rest) / level * mix;
    }

    /// <summary>The drawn shaper: its curve through the stored points, of the driven input its overflow brings back.</summary>
    private static Func<float, float> Drawn(ModuleInstance component, float drive, float shape, float bias)
    {
        var points = ShaperCurve.Read(component);
        var tangents = ShaperCurve.Tangents(points);
        var gain = Db.ToGain(drive);
        var overflow = (int)MathF.Round(Value(component, "overflow", 0f));
        return x =>
        {
            var y = Overflow(x * gain, overflow);
            return points.Count < 2 ? y : ShaperCurve.Evaluate(points, tangents, y);
        };
    }

    /// <summary>A parameter of the component: its stored value, else its port's default, else <paramref name="fallback"/>.</summary>
    private static float Value(ModuleInstance component, string portId, float fallback) =>
        component.Params.TryGetValue(portId, out var value) ? value
            : ModuleRegistry.Find(component)?.FindPort(portId)?.Default ?? fallback;
}

/// <summary>
/// What a transfer-curve element draws from its device: the value behind each of its roles (its target there, else
/// its own component's port for the role), a waveshaper's law, and the meters that place its live dot.
/// </summary>
public static class TransferCurveBinding
{
    /// <summary>The meter a dynamics stage reports the level coming in on.</summary>
    private const string InputMeter = "in";

    /// <summary>The port a role reads on the types that name it otherwise; every other type reads the port named as the role.</summary>
    private static readonly Dictionary<string, Dictionary<string, string>> OwnPorts = new(StringComparer.Ordinal)
    {
        ["fx.dynamics"] = new(StringComparer.Ordinal)
        {
            ["threshold"] = "high", ["ratio"] = "high_ratio", ["lowThreshold"] = "low", ["lowRatio"] = "low_ratio",
        },
        ["stock.limiter"] = new(StringComparer.Ordinal) { ["threshold"] = "ceiling" },
        ["fx.distortion"] = new(StringComparer.Ordinal) { ["shape"] = "type" },
        ["stock.saturator"] = new(StringComparer.Ordinal) { ["shape"] = "character" },
    };

    /// <summary>
    /// The value behind a role, as shown: what its target holds when the element names one for the role, else what
    /// the port for the role on the element's own component holds. False when neither is there.
    /// </summary>
    public static bool TryPlace(ChainDevice? device, UiElementSpec spec, string role, out float value)
    {
        value = 0f;
        if (device is null) return false;
        ModuleInstance? component;
        string portId;
        if (ModuleUiMath.TargetFor(spec, role) is { } target)
        {
            component = ModuleUiMath.ResolveComponent(device, target.ComponentSlot);
            portId = target.ParamId;
        }
        else
        {
            component = ModuleUiMath.ResolveComponent(device, spec.ComponentSlot);
            portId = component is not null && OwnPorts.TryGetValue(component.ModuleTypeId, out var ports)
                && ports.TryGetValue(role, out var own) ? own : role;
        }
        if (component is null || ModuleRegistry.Find(component)?.FindPort(portId) is not { } port) return false;
        value = ModuleUiMath.ResolveInput(device, component, portId, port.Default);
        if (StackMath.IsControlType(component.ModuleTypeId) && component.DisplayMax > component.DisplayMin)
            value = ControlCurves.Map(Math.Clamp(value, 0f, 1f), component.DisplayMin, component.DisplayMax, component.DisplayCurve);
        return true;
    }

    /// <summary>The dynamics law's settings: each from its role where that is placed, else the law's default.</summary>
    public static TransferSettings Settings(ChainDevice? device, UiElementSpec spec)
    {
        var settings = new TransferSettings();
        if (TryPlace(device, spec, "threshold", out var threshold)) settings.ThresholdDb = threshold;
        if (TryPlace(device, spec, "ratio", out var ratio)) settings.Ratio = ratio;
        if (TryPlace(device, spec, "knee", out var knee)) settings.KneeDb = knee;
        if (TryPlace(device, spec, "range", out var range)) settings.RangeDb = Math.Abs(range);
        if (TryPlace(device, spec, "lowThreshold", out var low)) settings.LowThresholdDb = low;
        if (TryPlace(device, spec, "lowRatio", out var lowRatio)) settings.LowRatio = lowRatio;
        if (TryPlace(device, spec, "tolerance", out var tolerance)) settings.ToleranceDb = tolerance;
        return settings;
    }

    /// <summary>
    /// The curve of the element's component when it is a waveshaper, input -1..1 to output; false (and the input
    /// unchanged) for any other component.
    /// </summary>
    public static bool TryShape(ChainDevice? device, UiElementSpec spec, out Func<float, float> shape)
    {
        shape = x => x;
        if (device is null || ModuleUiMath.ResolveComponent(device, spec.ComponentSlot) is not { } component
            || !TransferShapes.TryGet(component.ModuleTypeId, out var law))
            return false;
        shape = law(component, Role(device, spec, "drive"), Role(device, spec, "shape"), Role(device, spec, "bias"));
        return true;
    }

    /// <summary>
    /// Where on a drawn shaper's curve a live input lands: the input's share of full scale (0..1) driven, then
    /// brought back into -1..1 by the shaper's overflow.
    /// </summary>
    public static Func<float, float> Domain(ChainDevice? device, UiElementSpec spec)
    {
        var gain = Db.ToGain(Role(device, spec, "drive"));
        var component = device is null ? null : ModuleUiMath.ResolveComponent(device, spec.ComponentSlot);
        var overflow = component is null ? 0 : (int)MathF.Round(component.Params.GetValueOrDefault("overflow"));
        return share => TransferShapes.Overflow(share * gain, overflow);
    }

    /// <summary>
    /// The meters of a component's type that place a transfer curve's live dot: the level coming in and the gain
    /// taken off (its reduction meter). False when the type reports neither.
    /// </summary>
    public static bool TryDotMeters(ModuleInstance component, out string? inId, out string? grId)
    {
        inId = grId = null;
        if (ModuleRegistry.Find(component) is not { } type) return false;
        foreach (var meter in type.Meters)
        {
            if (inId is null && string.Equals(meter.Id, InputMeter, StringComparison.Ordinal)) inId = meter.Id;
            else if (grId is null && meter.Kind == MeterKind.Peak) grId = meter.Id;
        }
        return inId is not null || grId is not null;
    }

    private static float Role(ChainDevice? device, UiElementSpec spec, string role) =>
        TryPlace(device, spec, role, out var value) ? value : 0f;
}
