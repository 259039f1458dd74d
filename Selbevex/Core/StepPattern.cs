using System.Globalization;
using System.Text;

namespace Selbevex.Core;

/// <summary>One step of a step pattern: silent, struck, or held on from the step before.</summary>
public enum StepState
{
    Off = 0,
    On = 1,
    Tie = 2,
}

/// <summary>
/// Up to 32 steps and how many of them play. Stored on a step component's parameters as
/// "p{slot}.len" and "p{slot}.s{step}", so one component holds several patterns.
/// </summary>
public sealed class StepPattern
{
    public const int MaxSteps = 32;

    private readonly StepState[] steps = new StepState[MaxSteps];

    public int Length { get; set; } = 16;

    public StepState this[int index]
    {
        get => index >= 0 && index < MaxSteps ? steps[index] : StepState.Off;
        set { if (index >= 0 && index < MaxSteps) steps[index] = value; }
    }

    /// <summary>Length within 1..32; a tie with nothing sounding before it strikes instead.</summary>
    public StepPattern Normalise()
    {
        Length = Math.Clamp(Length, 1, MaxSteps);
        for (var i = 0; i < MaxSteps; i++)
            if (steps[i] == StepState.Tie && (i == 0 || steps[i - 1] == StepState.Off))
                steps[i] = StepState.On;
        return this;
    }

    public void Write(ModuleInstance component, int slot)
    {
        component.Params[Key(slot, "len")] = Length;
        for (var i = 0; i < MaxSteps; i++)
            component.Params[Key(slot, "s" + i.ToString(CultureInfo.InvariantCulture))] = (float)steps[i];
    }

    public static bool IsStored(ModuleInstance component, int slot) => component.Params.ContainsKey(Key(slot, "len"));

    /// <summary>The pattern stored in the slot, or <paramref name="fallback"/> when none is.</summary>
    public static StepPattern Read(ModuleInstance component, int slot, StepPattern fallback)
    {
        if (!IsStored(component, slot)) return fallback;
        var pattern = new StepPattern { Length = (int)component.Params[Key(slot, "len")] };
        for (var i = 0; i < MaxSteps; i++)
            pattern[i] = (StepState)(int)component.Params.GetValueOrDefault(Key(slot, "s" + i.ToString(CultureInfo.InvariantCulture)));
        return pattern.Normalise();
    }

    private static string Key(int slot, string what) => "p" + slot.ToString(CultureInfo.InvariantCulture) + "." + what;

    /// <summary>The playing steps: x struck, - held, . silent.</summary>
    public override string ToString()
    {
        var text = new StringBuilder(Length);
        for (var i = 0; i < Math.Clamp(Length, 0, MaxSteps); i++)
            text.Append(steps[i] switch { StepState.On => 'x', StepState.Tie => '-', _ => '.' });
        return text.ToString();
    }
}
