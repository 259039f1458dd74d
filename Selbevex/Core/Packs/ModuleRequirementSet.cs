namespace Selbevex.Core;

/// <summary>
/// The store modules a song needs, each as it resolves here: which are missing, which of those can be installed at
/// once, and whether signing in would settle any.
/// </summary>
public sealed class ModuleRequirementSet(IReadOnlyList<ModuleRequirement> modules)
{
    public static ModuleRequirementSet Empty { get; } = new([]);

    public IReadOnlyList<ModuleRequirement> Modules { get; } = modules;

    /// <summary>The modules not installed and usable here.</summary>
    public IReadOnlyList<ModuleRequirement> Missing { get; } =
        modules.Where(m => m.State != ModuleResolutionState.Satisfied).ToList();

    /// <summary>The missing modules that install without a purchase: licensed, free to claim, or a newer version of one here.</summary>
    public IReadOnlyList<ModuleRequirement> Installable { get; } =
        modules.Where(m => m.State != ModuleResolutionState.Satisfied
            && (m.CanInstallNow || m.CanClaim || m.State is ModuleResolutionState.PresentButStale or ModuleResolutionState.NeedsDownload)).ToList();

    /// <summary>Whether a module waits on a sign-in to tell whether it is licensed.</summary>
    public bool NeedsSignIn { get; } =
        modules.Any(m => m.State is ModuleResolutionState.SignInRequired or ModuleResolutionState.NeedsAccount);
}
