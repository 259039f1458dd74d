using Selbevex.Core;

namespace Selbevex.Audio;

public enum PortDirection
{
    Input = 0,
    Output = 1,
    /// <summary>An input that a control sets rather than a signal drives.</summary>
    InControl = 2,
}

public enum PortKind
{
    Continuous = 0,
    Switch = 1,
    Choice = 2,
    Enum = 3,
    Modulation = 4,
    Content = 5,
}

public enum PortRate
{
    Control = 0,
    Scalar = 1,
    /// <summary>A stereo signal, a sample at a time.</summary>
    Audio = 2,
}

/// <summary>One port of a module type: its range and how it is set.</summary>
public sealed class PortDescriptor
{
    public required string Id { get; init; }
    public string Name { get; init; } = "";
    public float Min { get; init; }
    public float Max { get; init; } = 1;
    public float Default { get; init; }
    public PortKind Kind { get; init; }
    public PortDirection Direction { get; init; } = PortDirection.InControl;
    public PortRate Rate { get; init; }
    public string[]? Choices { get; init; }
    /// <summary>For a content port, the file formats it takes ("wav", "sf2"); null takes none.</summary>
    public string[]? Formats { get; init; }
}

/// <summary>How a meter of a module type is drawn.</summary>
public enum MeterKind
{
    /// <summary>A peak level in decibels (dBFS), rising from the meter's floor.</summary>
    Peak = 0,
    /// <summary>A level in decibels marked by a line (a threshold).</summary>
    Marker = 1,
    /// <summary>A bipolar reading leaning left (negative) or right.</summary>
    LevelLeft = 2,
    LevelRight = 3,
    /// <summary>On or off: a gate open.</summary>
    Lamp = 4,
    /// <summary>A level in decibels rising from the bottom.</summary>
    StepLamp = 5,
    /// <summary>A parameter's value, named as an indicator rather than drawn as a gauge.</summary>
    Parameter = 6,
    Toggle = 7,
    /// <summary>A gain reduction in decibels (positive), hanging from the top.</summary>
    Reduction = 8,
}

/// <summary>A reading a module type's audio gives the UI while it plays.</summary>
public sealed class MeterDescriptor
{
    public required string Id { get; init; }
    public string Name { get; init; } = "";
    public MeterKind Kind { get; init; }
    /// <summary>The bottom of the scale in decibels (negative).</summary>
    public float FloorDb { get; init; } = -48;
    /// <summary>Whether the meter hangs off the previous meter's track rather than taking its own.</summary>
    public bool SharesTrack { get; init; }
}

/// <summary>
/// How a module type adds port units: blocks of inputs or outputs beyond the ones it declares, counted in the
/// component's <see cref="CountParam"/>.
/// </summary>
public sealed class PortGrowth
{
    public required PortDirection Direction { get; init; }
    /// <summary>Units the type always has.</summary>
    public int Declared { get; init; } = 1;
    public int Max { get; init; } = 8;
    public required string CountParam { get; init; }
    /// <summary>The unit's name, "Input" for "Input 3".</summary>
    public required string Unit { get; init; }
    /// <summary>A unit's port id from its number.</summary>
    public required Func<int, string> PortOf { get; init; }

    public string AddLabel => "Add " + Unit.ToLowerInvariant();

    public int CountOf(ModuleInstance module) =>
        Math.Clamp((int)MathF.Round(module.Params.GetValueOrDefault(CountParam, Declared)), Declared, Max);

    public bool CanAdd(ModuleInstance module) => CountOf(module) < Max;

    /// <summary>The unit count after adding one.</summary>
    public int Add(ModuleInstance module) => Math.Min(Max, CountOf(module) + 1);

    /// <summary>The unit count after removing one; units after it move down.</summary>
    public int Remove(ModuleInstance module, int unit) => Math.Max(Declared, CountOf(module) - (unit > Declared ? 1 : 0));

    public string UnitLabel(int unit) => Unit + " " + unit;

    /// <summary>The added unit a port belongs to; 0 for a declared unit or another port.</summary>
    public int RemovableUnit(ModuleInstance module, string portId)
    {
        for (var unit = Declared + 1; unit <= CountOf(module); unit++)
            if (string.Equals(PortOf(unit), portId, StringComparison.Ordinal)) return unit;
        return 0;
    }
}

/// <summary>A module type's ports, meters and the editor it opens.</summary>
public sealed class ModuleDescriptor
{
    public required string Id { get; init; }
    public string Name { get; init; } = "";
    public IReadOnlyList<PortDescriptor> Ports { get; init; } = [];
    public MeterDescriptor[] Meters { get; init; } = [];
    /// <summary>The ports a face shows first, in order.</summary>
    public string[] PrimaryPorts { get; init; } = [];
    /// <summary>The dedicated editor the type opens in a module UI, if any.</summary>
    public UiElementKind? EditorKind { get; init; }
    public PortGrowth? InputGrowth { get; init; }
    public PortGrowth? OutputGrowth { get; init; }

    public PortDescriptor? FindPort(string id) => Ports.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal));

    public PortGrowth? Growth(PortDirection direction) => direction == PortDirection.Output ? OutputGrowth : InputGrowth;
}
