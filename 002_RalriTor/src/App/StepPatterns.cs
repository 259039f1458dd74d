using System;
using System.Collections.Generic;
using Selbevex.Audio;
using Selbevex.Audio.Dsp;
using Selbevex.Core;

namespace RalriTor;

/// <summary>
/// How a module that plays a step pattern is shown on a step grid: which port picks its pattern, which sets its step
/// length and swing, its factory patterns, and the tap where the engine reports the playing step.
/// </summary>
/// <param name="PatternPort">The choice port naming the pattern slot that plays.</param>
/// <param name="Divisions">The step lengths the division port chooses between, in its order.</param>
/// <param name="DivisionPort">The choice port setting the step length.</param>
/// <param name="SwingPort">The port that delays every second step (0.5 is straight).</param>
/// <param name="DefaultPattern">The factory pattern of a slot nothing was stored in.</param>
/// <param name="PositionPort">The tap the engine writes the playing position to (0..1 across the 32 slots), or empty.</param>
/// <param name="LevelAt">The module's output level at a step position, or null to draw the gates alone.</param>
public sealed record StepLayout(
    string PatternPort,
    IReadOnlyList<TempoDivision> Divisions,
    string DivisionPort,
    string SwingPort,
    Func<int, StepPattern> DefaultPattern,
    string PositionPort,
    Func<Func<string, float>, StepPattern, double, double, float>? LevelAt = null);

/// <summary>The step-grid layouts of the modules that play step patterns.</summary>
public static class StepPatterns
{
    private static readonly Dictionary<string, StepLayout> Layouts = new(StringComparer.Ordinal)
    {
        ["fx.trancegate"] = new StepLayout(
            PatternPort: "pattern",
            // The gate's resolutions, in the order of TranceGateModule.ResolutionLabels.
            Divisions:
            [
                new("1/8", 0.5), new("1/8T", 1.0 / 3), new("1/16", 0.25), new("1/16T", 1.0 / 6),
                new("1/32", 0.125), new("1/32T", 1.0 / 12), new("1/64", 0.0625),
            ],
            DivisionPort: "resolution",
            SwingPort: "swing",
            DefaultPattern: TranceGateModule.DefaultPattern,
            PositionPort: "position"),
    };

    /// <summary>The layout of a module type, or null when it plays no step pattern.</summary>
    public static StepLayout? For(string? moduleTypeId)
        => moduleTypeId is not null && Layouts.TryGetValue(moduleTypeId, out var layout) ? layout : null;
}
