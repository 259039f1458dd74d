namespace Selbevex.Core;

/// <summary>Where each store module a song uses stands: installed here, licensed, free, for sale, or out of reach.</summary>
public static class ModuleResolver
{
    /// <summary>Every module the song's devices refer to, once each at the newest version any of them uses.</summary>
    public static ModuleRequirementSet Resolve(Song song, Func<string, ModuleStoreFacts?> facts, bool signedIn, string appVersion)
    {
        var requirements = song.ReferencedDevices()
            .Select(d => d.Ref!)
            .Where(r => !string.IsNullOrWhiteSpace(r.ProductCode))
            .GroupBy(r => r.ProductCode, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.MaxBy(r => r.Version)!)
            .Select(r => Resolve(r, facts(r.ProductCode), signedIn, appVersion))
            .ToList();
        return new ModuleRequirementSet(requirements);
    }

    /// <summary>How one module reference resolves against what the store and this machine know of it.</summary>
    public static ModuleRequirement Resolve(ModuleRef reference, ModuleStoreFacts? facts, bool signedIn, string appVersion)
    {
        if (facts is null) return new(reference, ModuleResolutionState.Unavailable, null, false, "not-installed");
        if (facts.InstalledLatest > 0)
            return facts.InstalledLatest >= reference.Version
                ? new(reference, ModuleResolutionState.Satisfied, facts, false, "")
                : new(reference, ModuleResolutionState.PresentButStale, facts, true, "version-not-installed");
        if (!facts.InCatalogue) return new(reference, ModuleResolutionState.NotInStore, facts, false, "not-installed");
        if (ModuleStoreBrowse.ActionFor(facts, appVersion) == ModuleStoreAction.NeedsNewerApp)
            return new(reference, ModuleResolutionState.AppTooOld, facts, false, "needs-newer-studio");
        if (facts.Entitled) return new(reference, ModuleResolutionState.Owned, facts, true, "not-installed");
        if (facts.Price <= 0) return new(reference, ModuleResolutionState.Free, facts, true, "not-installed");
        if (!signedIn) return new(reference, ModuleResolutionState.SignInRequired, facts, false, "sign-in-to-verify");
        return reference.Permissions?.LicenceToHear == true
            ? new(reference, ModuleResolutionState.Audition, facts, false, "licence-required")
            : new(reference, ModuleResolutionState.NeedsPurchase, facts, false, "licence-required");
    }
}
