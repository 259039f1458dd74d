using Selbevex.Audio.Kernels;

namespace Selbevex.Audio;

/// <summary>
/// Ports a component grows by units (a mixer's inputs): how many it has is a parameter of its own, which says the
/// component's shape rather than a setting, so presets leave it alone.
/// </summary>
public static class PortUnits
{
    private static readonly Lazy<HashSet<string>> CountParams = new(() => ModuleTypes.Every
        .SelectMany(t => new[] { t.Descriptor.InputGrowth?.CountParam, t.Descriptor.OutputGrowth?.CountParam })
        .OfType<string>()
        .ToHashSet(StringComparer.Ordinal));

    /// <summary>Whether a parameter is the unit count of some module type's growing ports.</summary>
    public static bool IsCountParam(string paramId) => CountParams.Value.Contains(paramId);
}
