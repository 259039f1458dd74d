using Selbevex.Core;

namespace Selbevex.Reaper;

/// <summary>
/// The single value object every Phase Plant conversion path returns.
/// </summary>
public sealed class PhasePlantConversion
{
    /// <summary>
    /// Definition is still a required member, so every construction must set it in an object
    /// initialiser.
    /// </summary>
    public PhasePlantConversion() { }

    /// <summary>The converted card — the ModuleDefinition every caller needs.</summary>
    public required ModuleDefinition Definition { get; init; }

    /// <summary>How many signal routings were carried over.</summary>
    public int RoutingsCarried { get; set; }

    /// <summary>Near-exact controls, named.</summary>
    public List<string> Carried { get; } = [];

    /// <summary>Plant wiring or behaviour this module does not reproduce.</summary>
    public List<string> LeftOut { get; } = [];

    /// <summary>The part of LeftOut that is SIGNAL WIRING (modulators, blends,
    /// note distributors) rather than controls or behaviour.</summary>
    public List<string> RoutingsDropped { get; } = [];

    /// <summary>Parameter tables decoded from the preset (collection rows, keyframe tables).</summary>
    public List<string> Tables { get; } = [];

    /// <summary>The preset's own output level where decoded (1.0 = unknown/unity).</summary>
    public double OutputGain { get; set; } = 1.0;
}
