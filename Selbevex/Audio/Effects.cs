using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>When a control is shown: while another control of the device is at a value.</summary>
public sealed record EffectCondition(string Control, float Value);

/// <summary>
/// One control of an effect: its range and law. A device holds it as a "ctl.*" component of the same name
/// whose "value" is the control's position (0..1, or the choice's index), and the effect's primitive
/// holds the plain value on <see cref="Port"/>.
/// </summary>
public sealed record EffectControl
{
    public required string Name { get; init; }
    public string? PortId { get; init; }
    public float Min { get; init; }
    public float Max { get; init; } = 1;
    public float Default { get; init; }
    public ControlCurve Curve { get; init; }
    public ValueUnit Unit { get; init; }
    public string[]? Choices { get; init; }
    /// <summary>How many evenly spaced values a stepped control takes; 0 when it is continuous.</summary>
    public int Steps { get; init; }
    public EffectCondition? ShownWhen { get; init; }

    public string Port => PortId ?? Name.ToLowerInvariant().Replace(' ', '_').Replace('-', '_');
    public bool IsChoice => Choices is not null;
    public bool IsStepped => !IsChoice && Steps > 1;

    /// <summary>The 0..1 position of the step nearest to <paramref name="value"/>.</summary>
    public float StepPosition(float value)
    {
        if (Steps < 2 || !(Max > Min)) return 0;
        var step = MathF.Round((Math.Clamp(value, Min, Max) - Min) / (Max - Min) * (Steps - 1));
        return step / (Steps - 1);
    }

    /// <summary>The stored "value" for a plain value: the choice index, the step's position, or the curve's position.</summary>
    public float Position(float value) =>
        IsChoice ? Math.Clamp(MathF.Round(value), 0, Choices!.Length - 1)
        : IsStepped ? StepPosition(value)
        : ControlCurves.Unmap(value, Min, Max, Curve);

    /// <summary>The plain value a stored "value" means.</summary>
    public float Value(float position) =>
        IsChoice ? Math.Clamp(MathF.Round(position), 0, Choices!.Length - 1)
        : IsStepped ? Min + MathF.Round(Math.Clamp(position, 0, 1) * (Steps - 1)) / (Steps - 1) * (Max - Min)
        : ControlCurves.Map(position, Min, Max, Curve);

    /// <summary>A plain value brought inside the control's range.</summary>
    public float Clamp(float value) => IsChoice ? Math.Clamp(MathF.Round(value), 0, Choices!.Length - 1) : Math.Clamp(value, Min, Max);

    public PortDescriptor Descriptor() => new()
    {
        Id = Port,
        Name = Name,
        Min = IsChoice ? 0 : Min,
        Max = IsChoice ? Choices!.Length - 1 : Max,
        Default = Default,
        Kind = IsChoice ? (Choices!.Length == 2 && Choices[0] == "Off" ? PortKind.Switch : PortKind.Choice) : PortKind.Continuous,
        Choices = Choices,
    };

    internal static EffectControl Knob(string name, float min, float max, float @default, ValueUnit unit = ValueUnit.Plain,
        ControlCurve curve = ControlCurve.Linear) =>
        new() { Name = name, Min = min, Max = max, Default = @default, Unit = unit, Curve = curve };

    internal static EffectControl Choice(string name, string[] choices, int @default = 0) =>
        new() { Name = name, Choices = choices, Default = @default, Max = choices.Length - 1 };

    internal static EffectControl Switch(string name, bool on = false) => Choice(name, ["Off", "On"], on ? 1 : 0);

    internal static EffectControl Stepped(string name, int min, int max, int @default) =>
        new() { Name = name, Min = min, Max = max, Default = @default, Steps = max - min + 1 };
}

/// <summary>A built-in effect: the primitive module that does the work and the controls that set it.</summary>
public sealed class EffectDeclaration
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required string PrimitiveTypeId { get; init; }
    public string Category { get; init; } = "Effects";
    public required IReadOnlyList<EffectControl> Controls { get; init; }

    /// <summary>
    /// Which controls a device's card shows as the device is set now, while its face follows the declaration; null
    /// shows every control.
    /// </summary>
    public Func<ChainDevice, EffectControl, bool>? CardFilter { get; init; }

    /// <summary>The control with this name; throws when there is none.</summary>
    public EffectControl Control(string name) =>
        Controls.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.Ordinal))
        ?? throw new KeyNotFoundException($"{Name} has no control {name}");

    public ModuleDescriptor Descriptor() => new()
    {
        Id = PrimitiveTypeId,
        Name = Name,
        Ports = [new PortDescriptor { Id = ChainMath.AudioIn, Name = "In", Direction = PortDirection.Input },
                 new PortDescriptor { Id = ChainMath.AudioOut, Name = "Out", Direction = PortDirection.Output },
                 .. Controls.Select(c => c.Descriptor())],
    };
}

/// <summary>Devices built from effect declarations, and their controls read and set in plain values.</summary>
public static class EffectTemplate
{
    public const string ControlKnob = "ctl.knob";
    public const string ControlChoice = "ctl.choice";

    /// <summary>A device of the effect: its primitive, one control component per control, each wired to its port.</summary>
    public static ChainDevice BuildDevice(EffectDeclaration effect)
    {
        // Unnamed: a component is found by its control's name, and the primitive must not answer to one.
        var primitive = new ModuleInstance { ModuleTypeId = effect.PrimitiveTypeId };
        var device = new ChainDevice
        {
            Name = effect.Name,
            Kind = ChainDeviceKind.Effect,
            Category = effect.Category,
            SourceDefinitionId = effect.Id,
            Components = [primitive],
        };
        foreach (var control in effect.Controls)
        {
            var component = new ModuleInstance
            {
                ModuleTypeId = control.IsChoice ? ControlChoice : ControlKnob,
                Name = control.Name,
                DisplayMin = control.Min,
                DisplayMax = control.Max,
                DisplayCurve = control.Curve,
            };
            component.Params["value"] = control.Position(control.Default);
            primitive.Params[control.Port] = control.IsChoice ? control.Default : control.Clamp(control.Default);
            device.Components.Add(component);
            device.Wires.Add(new Wire { FromModuleId = component.Id, FromPortId = "value", ToModuleId = primitive.Id, ToPortId = control.Port });
        }
        return device;
    }

    /// <summary>Sets a control to a plain value, clamped to its range; false when the device has no such control.</summary>
    public static bool SetControl(EffectDeclaration effect, ChainDevice device, string name, float value)
    {
        var control = effect.Controls.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.Ordinal));
        var component = device.Components.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.Ordinal)
            && c.ModuleTypeId.StartsWith("ctl.", StringComparison.Ordinal));
        if (control is null || component is null) return false;
        var plain = control.Clamp(value);
        component.Params["value"] = control.Position(plain);
        if (device.Components.FirstOrDefault(c => c.ModuleTypeId == effect.PrimitiveTypeId) is { } primitive)
            primitive.Params[control.Port] = control.IsStepped ? control.Value(control.Position(plain)) : plain;
        return true;
    }

    /// <summary>A control's plain value on the device, or null when it has no such control.</summary>
    public static float? GetControl(EffectDeclaration effect, ChainDevice device, string name)
    {
        var control = effect.Controls.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.Ordinal));
        var component = device.Components.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.Ordinal)
            && c.ModuleTypeId.StartsWith("ctl.", StringComparison.Ordinal));
        return control is null || component is null ? null : control.Value(component.Params.GetValueOrDefault("value"));
    }

    /// <summary>
    /// A primitive port's plain value on the device: its control's position (as <paramref name="live"/> reads it
    /// while playing, else as stored) through the control's law; the primitive's own value for a port no control sets.
    /// </summary>
    public static float PortValue(EffectDeclaration effect, ChainDevice device, string port, Func<ModuleInstance, float?> live)
    {
        var control = effect.Controls.FirstOrDefault(c => string.Equals(c.Port, port, StringComparison.Ordinal));
        var component = control is null ? null : device.Components.FirstOrDefault(c => string.Equals(c.Name, control.Name, StringComparison.Ordinal)
            && c.ModuleTypeId.StartsWith("ctl.", StringComparison.Ordinal));
        if (control is not null && component is not null)
            return control.Value(live(component) ?? component.Params.GetValueOrDefault("value", control.Position(control.Default)));
        var primitive = device.Components.FirstOrDefault(c => c.ModuleTypeId == effect.PrimitiveTypeId);
        return primitive is not null && primitive.Params.TryGetValue(port, out var value) ? value : control?.Default ?? 0;
    }

    /// <summary>Whether the control shows on the device as it is set now.</summary>
    public static bool IsShown(EffectDeclaration effect, ChainDevice device, EffectControl control) =>
        control.ShownWhen is not { } when
        || (GetControl(effect, device, when.Control) is { } value && MathF.Abs(value - when.Value) < 1e-4f);
}
