using Selbevex.Audio;
using Selbevex.Core;

namespace Selbevex.Reaper;

/// <summary>What's installed here which could stand in for REAPER's missing instruments.</summary>
public sealed class InstalledInstruments
{
    /// <summary>
    /// An empty list makes Has false for every id, as does a list of modules without ids.
    /// </summary>
    public IReadOnlyList<InstalledInstrument> Modules { get; init; } = Array.Empty<InstalledInstrument>();

    /// <summary>True when an installed module has this id.</summary>
    public bool Has(Guid moduleId) => Modules.Any(m => m.ModuleId == moduleId);
}
