using System;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor;

/// <summary>
/// A panel target's value against a control's 0..1 travel: positions over the port's range, and the value a touch
/// lands on. A value committed to a component is legalised for it: kept in range and, for a stepped parameter, on a step.
/// </summary>
public static class TargetMath
{
    /// <summary>The share of the way a fine (Shift) move goes from the value held towards the one touched.</summary>
    private const float FineShare = 0.1f;

    /// <summary>Where <paramref name="value"/> sits on the port's range, 0..1; legalised for <paramref name="committedTo"/> first when given.</summary>
    public static float Normalize(float value, PortDescriptor desc, ModuleInstance? committedTo)
    {
        if (committedTo is not null) value = Legalise(value, desc, committedTo);
        float span = desc.Max - desc.Min;
        return span <= 0f ? 0f : Math.Clamp((value - desc.Min) / span, 0f, 1f);
    }

    /// <summary>The value at <paramref name="position"/> (0..1) of the port's range; legalised for <paramref name="committedTo"/> when given.</summary>
    public static float Denormalize(float position, PortDescriptor desc, ModuleInstance? committedTo)
    {
        float value = desc.Min + Math.Clamp(position, 0f, 1f) * (desc.Max - desc.Min);
        return committedTo is null ? value : Legalise(value, desc, committedTo);
    }

    /// <summary>
    /// The value a move of <paramref name="component"/>'s parameter to <paramref name="value"/> lands on, from the value
    /// it holds now: with <see cref="ModuleStudio.Shift"/> in <paramref name="modifiers"/> it goes a tenth of the way,
    /// otherwise all of it. Legalised for <paramref name="committedTo"/> when given.
    /// </summary>
    public static float ModifierProjectedFromCurrent(ModuleInstance component, PortDescriptor desc, float value,
        ModuleInstance? committedTo, int modifiers = 0)
    {
        float current = component.Params.TryGetValue(desc.Id, out float held) ? held : desc.Default;
        float projected = (modifiers & ModuleStudio.Shift) != 0 ? current + (value - current) * FineShare : value;
        return committedTo is null ? projected : Legalise(projected, desc, committedTo);
    }

    /// <summary>The value in the port's range and, when the parameter steps (a choice, a switch, named values), on a step.</summary>
    private static float Legalise(float value, PortDescriptor desc, ModuleInstance component)
    {
        float low = Math.Min(desc.Min, desc.Max), high = Math.Max(desc.Min, desc.Max);
        bool stepped = desc.Kind is PortKind.Choice or PortKind.Enum or PortKind.Switch
            || desc.Choices is { Length: > 0 } || component.DisplayChoices.Count > 0;
        return Math.Clamp(stepped ? desc.Min + MathF.Round(value - desc.Min) : value, low, high);
    }
}
