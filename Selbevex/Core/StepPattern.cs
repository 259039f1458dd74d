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
    public override string ToString() => ToString(Length);

    /// <summary>The first <paramref name="count"/> steps, playing or not: x struck, - held, . silent.</summary>
    public string ToString(int count)
    {
        var text = new StringBuilder(count);
        for (var i = 0; i < Math.Clamp(count, 0, MaxSteps); i++)
            text.Append(steps[i] switch { StepState.On => 'x', StepState.Tie => '-', _ => '.' });
        return text.ToString();
    }

    /// <summary>A copy sharing nothing with this pattern.</summary>
    public StepPattern Copy()
    {
        var copy = new StepPattern { Length = Length };
        Array.Copy(steps, copy.steps, MaxSteps);
        return copy;
    }

    /// <summary>The gates that sound within the first <paramref name="count"/> playing steps: each struck step with the ties that hold it.</summary>
    public List<StepGate> Gates(int count = MaxSteps)
    {
        var end = Math.Min(Math.Clamp(Length, 0, MaxSteps), count);
        var gates = new List<StepGate>();
        for (var i = 0; i < end; i++)
        {
            if (steps[i] != StepState.On) continue;
            var stop = i + 1;
            while (stop < end && steps[stop] == StepState.Tie) stop++;
            gates.Add(new StepGate(i, stop));
        }
        return gates;
    }

    /// <summary>The gate sounding at <paramref name="step"/> when the pattern plays <paramref name="length"/> steps; null at a silent step.</summary>
    public StepGate? GateAt(int step, int length)
    {
        foreach (var gate in Gates(length))
            if (step >= gate.Start && step < gate.End) return gate;
        return null;
    }

    public override bool Equals(object? obj) =>
        obj is StepPattern other && other.Length == Length && steps.AsSpan().SequenceEqual(other.steps);

    public override int GetHashCode() => HashCode.Combine(Length, ToString(MaxSteps));
}

/// <summary>One sounding gate of a step pattern: from its struck step to the step after its last tie.</summary>
public readonly record struct StepGate(int Start, int End);

/// <summary>What a press on a step grid does as the pointer moves.</summary>
public enum StepGridGesture
{
    /// <summary>Strikes every step passed, from a silent step.</summary>
    Paint = 0,
    /// <summary>From a sounding step: holds its gate on (with ties) up to the step under the pointer, or silences it when not dragged.</summary>
    Hold = 1,
    /// <summary>Sets how many steps play.</summary>
    Length = 2,
}

/// <summary>A drag on a step grid: the pattern as it was, the gesture the press began, and the pattern it makes so far.</summary>
public sealed class StepGridEdit
{
    private readonly StepPattern from;
    private readonly int pressed;
    private bool moved;

    private StepGridEdit(StepPattern from, StepGridGesture gesture, int pressed)
    {
        this.from = from.Copy();
        this.pressed = pressed;
        Gesture = gesture;
        Result = from.Copy();
    }

    public StepGridGesture Gesture { get; private set; }

    /// <summary>The pattern the drag has made so far.</summary>
    public StepPattern Result { get; private set; }

    /// <summary>
    /// A press at <paramref name="position"/> (0..1 across all 32 steps). On a silent step it paints; on a sounding
    /// step it holds that gate, and lifted without moving it silences the gate instead.
    /// </summary>
    public static StepGridEdit Press(StepPattern pattern, float position)
    {
        var step = StepOf(position);
        var gesture = pattern[step] == StepState.Off ? StepGridGesture.Paint : StepGridGesture.Hold;
        var edit = new StepGridEdit(pattern, gesture, step);
        if (gesture == StepGridGesture.Paint)
            edit.Result[step] = StepState.On;
        else
            edit.Result = Erase(edit.from, step, step);
        edit.Result.Normalise();
        return edit;
    }

    /// <summary>A press on the length tab, standing at <paramref name="position"/> (0..1 of 32 steps).</summary>
    public static StepGridEdit PressLength(StepPattern pattern, float position)
    {
        var edit = new StepGridEdit(pattern, StepGridGesture.Length, StepOf(position));
        edit.MoveTo(position);
        return edit;
    }

    /// <summary>Follows the pointer to <paramref name="position"/> (0..1 across all 32 steps).</summary>
    public void MoveTo(float position)
    {
        var step = StepOf(position);
        switch (Gesture)
        {
            case StepGridGesture.Length:
                Result = from.Copy();
                Result.Length = Math.Clamp((int)MathF.Round(Math.Clamp(position, 0, 1) * StepPattern.MaxSteps), 1, StepPattern.MaxSteps);
                break;
            case StepGridGesture.Paint:
                for (var i = Math.Min(pressed, step); i <= Math.Max(pressed, step); i++)
                    if (Result[i] == StepState.Off) Result[i] = StepState.On;
                break;
            case StepGridGesture.Hold:
                if (step == pressed && !moved) return;
                moved = true;
                Result = from.Copy();
                var start = pressed;
                while (start > 0 && Result[start] == StepState.Tie) start--;
                var end = start + 1;
                while (end < StepPattern.MaxSteps && Result[end] == StepState.Tie) end++;
                for (var i = start + 1; i < end; i++) Result[i] = StepState.Off;
                for (var i = start + 1; i <= step; i++) Result[i] = StepState.Tie;
                break;
        }
        Result.Normalise();
    }

    private static int StepOf(float position) =>
        Math.Clamp((int)(Math.Clamp(position, 0, 1) * StepPattern.MaxSteps), 0, StepPattern.MaxSteps - 1);

    // The pattern with the gate sounding at the step silenced.
    private static StepPattern Erase(StepPattern pattern, int fromStep, int toStep)
    {
        var result = pattern.Copy();
        var start = fromStep;
        while (start > 0 && result[start] == StepState.Tie) start--;
        var end = toStep + 1;
        while (end < StepPattern.MaxSteps && result[end] == StepState.Tie) end++;
        for (var i = start; i < end; i++) result[i] = StepState.Off;
        return result;
    }
}
