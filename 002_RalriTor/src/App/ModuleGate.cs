using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// Where a store module's rights are read here: the grant it came with (an install, or a listen grant for one
/// song) decided by <see cref="ModuleAccess"/> against the module's permissions and whether someone is signed in.
/// </summary>
public static class ModuleGate
{
    /// <summary>What may be done with the module a device plays; a device of no store module may do everything.</summary>
    public static ModuleAccessDecision For(ChainDevice device)
        => device?.Ref is { } reference ? For(reference) : Unrestricted;

    /// <summary>What may be done with the module a reference names.</summary>
    public static ModuleAccessDecision For(ModuleRef reference)
        => ModuleAccess.Decide(reference, EntryFor(reference)?.Grant, ModuleStoreClient.SignedIn);

    /// <summary>What may be done with an installed module, at its newest version.</summary>
    public static ModuleAccessDecision For(InstalledModuleEntry entry)
        => ModuleAccess.Decide(entry.ToRef(entry.LatestCompatible), entry.Grant, ModuleStoreClient.SignedIn);

    /// <summary>The installed copy of a module, else the listen copy open for it; null when there is neither.</summary>
    public static InstalledModuleEntry? EntryFor(ModuleRef? reference)
    {
        if (reference is null || string.IsNullOrWhiteSpace(reference.ProductCode)) return null;
        return InstalledModules.Current.Find(reference.ProductCode) ?? ListenSessions.Current.Find(reference.ProductCode)?.Entry;
    }

    /// <summary>The kind of grant a module is held under here: "install", "listen", or "none".</summary>
    public static string GrantFor(ModuleRef? reference) => EntryFor(reference)?.Grant.Kind ?? "none";

    /// <summary>
    /// The store reference of a module this account published from the definition <paramref name="definitionId"/>;
    /// null when it published none.
    /// </summary>
    public static ModuleRef? OwnProductFor(Guid definitionId)
    {
        if (PublishedModuleRegistry.Find(definitionId) is not { } published || string.IsNullOrWhiteSpace(published.ProductCode))
            return null;
        return new ModuleRef
        {
            ProductCode = published.ProductCode,
            ModuleId = published.ModuleId,
            Version = published.CurrentVersion,
            Name = published.Name,
            AuthorName = ModuleStoreClient.Central?.Account?.DisplayName ?? "",
            Permissions = published.Permissions,
        };
    }

    private static readonly ModuleAccessDecision Unrestricted = new()
    {
        CanHear = true,
        CanUse = true,
        CanOpenGraph = true,
        CanEditPanel = true,
        CanEmbed = true,
        CanRemix = true,
    };
}
