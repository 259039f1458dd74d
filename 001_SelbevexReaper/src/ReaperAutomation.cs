namespace Selbevex.Reaper;

using System.Text.Json;
using Selbevex.Audio;
using Selbevex.Core;

/// <summary>
/// The approved translation table: one stored Selbevex envelope becomes the lane type and value
/// mapping Reaper should use when a known device has a direct native home.
/// </summary>
public static class ReaperAutomation
{
    public static readonly IReadOnlyList<ReaperLaneTarget> None = [];

    /// <summary>A native Reaper control has an exact equivalent: position maps to value.</summary>
    public static ReaperLaneTarget? Control(
        ChainDevice device, string control, Func<double, double> plain)
    {
        var stock = StockEffects.ControlsOf(device.Name)
            .FirstOrDefault(c => string.Equals(c.Name, control, StringComparison.Ordinal));
        var component = device.Components.FirstOrDefault(c =>
            string.Equals(c.Name, control, StringComparison.Ordinal));
        // Names match ordinally and case-sensitively in both lists, or no lane is made.
        if (stock is null || component is null) return null;
        float min = stock.Min, max = stock.Max;
        bool choice = stock.Choices is not null;
        return new ReaperLaneTarget(
            component.Id, "value",
            v =>
            {
                double value = Math.Clamp(plain(v), min, max);
                // The max > min guard avoids dividing by zero. With min -24, max 24 and value 6,
                // the result is 30/48 = 0.625.
                if (!choice) return (float)(max > min ? (value - min) / (max - min) : 0);
                // Reaper stores a discrete control at its integer choice.
                return (float)Math.Round(value);
            },
            $"{device.Name} {control}");
    }

    /// <summary>A built-in Selbevex effect's numeric/list/switch control is a component instance.</summary>
    public static ReaperLaneTarget? Effect(
        EffectDeclaration effect, ChainDevice device, string control, Func<double, double> plain)
    {
        var knob = effect.Controls.FirstOrDefault(k =>
            string.Equals(k.Name, control, StringComparison.Ordinal));
        var component = device.Components.FirstOrDefault(c =>
            string.Equals(c.Name, control, StringComparison.Ordinal)
          && (c.ModuleTypeId ?? "").StartsWith("ctl.", StringComparison.Ordinal));
        if (knob is null || component is null) return null;
        return new ReaperLaneTarget(
            component.Id, "value",
            v =>
            {
                double plainValue = plain(v);
                if (knob.IsChoice)
                    return (float)Math.Clamp(Math.Round(plainValue), 0, knob.Choices!.Length - 1);
                if (knob.IsStepped) return knob.StepPosition((float)plainValue);
                return ControlCurves.Unmap(
                    (float)Math.Clamp(plainValue, knob.Min, knob.Max),
                    knob.Min, knob.Max, knob.Curve);
            },
            $"{effect.Name} {control}");
    }

    /// <summary>A stock device has a parameter/port rather than a knob component.</summary>
    public static ReaperLaneTarget? Port(
        ChainDevice device, ModuleInstance component, string port,
        Func<double, double> plain, string name)
    {
        var descriptor = ModuleRegistry.Find(component.ModuleTypeId)?.FindPort(port);
        // Without a descriptor the bounds are the float extremes, so values pass through
        // unclamped.
        float min = descriptor?.Min ?? float.MinValue, max = descriptor?.Max ?? float.MaxValue;
        return new ReaperLaneTarget(
            component.Id, port,
            v => (float)Math.Clamp(plain(v), min, max), name);
    }

    public static ReaperLaneTarget DeviceMix(
        ChainDevice device, Func<double, double> plain, string name) =>
        new(device.Id, "device.mix",
            v => (float)Math.Clamp(plain(v), 0, 1), name);

    /// <summary>
    /// A whole-device Wet lane follows every device together, each scaled from
    /// its own current mix level.
    /// </summary>
    public static IReadOnlyList<ReaperLaneTarget> Wet(IReadOnlyList<ChainDevice> devices)
    {
        var lanes = new List<ReaperLaneTarget>();
        foreach (var device in devices)
        {
            if (BuiltInEffects.For(device) is { } effect)
            {
                // The mix is read once here, so v = 1 restores the mix the device had when Wet was
                // called.
                float level = device.Mix;
                lanes.Add(DeviceMix(device, v => level * v, $"{effect.Name} Mix"));
            }
            else if (StockEffects.ControlsOf(device.Name).Any(c => c.Name is "Mix")
                     && StockEffects.GetControl(device, "Mix") is var mix)
            {
                // A null result drops this device's lane without error.
                if (Control(device, "Mix", v => mix * v) is { } lane) lanes.Add(lane);
            }
        }
        return lanes;
    }

    /// <summary>
    /// The default exporter answer: a wet parameter follows every device, any other
    /// parameter is looked up by its title.
    /// </summary>
    public static ReaperAutomationResolver ByTitle(
        IReadOnlyList<ChainDevice> devices,
        IReadOnlyDictionary<string, Func<IReadOnlyList<ReaperLaneTarget>>> byTitle) =>
        new(parameter => parameter.IsWet
            ? Wet(devices)
            : byTitle.TryGetValue(parameter.Title, out var many) ? many() : None);

    public static ReaperAutomationResolver WetOnly(IReadOnlyList<ChainDevice> devices) =>
        new(parameter => parameter.IsWet ? Wet(devices) : None);

    /// <summary>A baked curve sampled at N+1 equally spaced positions in unit time.</summary>
    public static Func<double, double> Table(params double[] samples) => u =>
    {
        // No samples yield a constant 0 and one sample yields that sample for every u.
        if (samples.Length < 2) return samples.Length == 1 ? samples[0] : 0;
        double x = Math.Clamp(u, 0, 1) * (samples.Length - 1);
        // Math.Min keeps i at most Length-2 so u = 1 lands on the last segment with f = 1. With 5
        // samples, u = 0.6 gives x = 2.4, i = 2, f = 0.4.
        int i = Math.Min((int)x, samples.Length - 2);
        double f = x - i;
        return samples[i] + (samples[i + 1] - samples[i]) * f;
    };

    /// <summary>
    /// From must be nonzero and share a sign with to, or Pow produces NaN or infinity. For 100 to
    /// 1000, u = 0.5 gives about 316.2.
    /// </summary>
    public static Func<double, double> Exponential(double from, double to) =>
        u => from * Math.Pow(to / from, Math.Clamp(u, 0, 1));

    public static Func<double, double> Linear(double from, double to) =>
        u => from + (to - from) * Math.Clamp(u, 0, 1);
}

public sealed record ReaperEffectReplacement(
    IReadOnlyList<ChainDevice> Devices, string Note, bool Lost)
{
    /// <summary>
    /// By default only wet parameters get lanes.
    /// </summary>
    public ReaperAutomationResolver Automation { get; init; } =
        ReaperAutomation.WetOnly(Devices);
}
