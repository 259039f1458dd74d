namespace Selbevex.Core;

/// <summary>What the holder of a store module may do with it, and the reason key (<c>ModuleWording</c>) when they may not use it.</summary>
public sealed record ModuleAccessDecision
{
    /// <summary>Nothing allowed, for the given reason.</summary>
    public static ModuleAccessDecision Refused(string reason) => new() { Reason = reason };

    /// <summary>The module plays in a song.</summary>
    public bool CanHear { get; init; }
    /// <summary>The module may be added, played and changed like any device.</summary>
    public bool CanUse { get; init; }
    public bool CanOpenGraph { get; init; }
    public bool CanEditPanel { get; init; }
    public bool CanEmbed { get; init; }
    public bool CanRemix { get; init; }
    /// <summary>Why it may not be used; null when it may.</summary>
    public string? Reason { get; init; }
}

/// <summary>
/// The licence rules of store modules: an installed module the grant still covers is yours; a grant with an end that
/// has passed keeps working for <see cref="Grace"/> while it cannot be checked; a listen grant plays, and no more.
/// What you may then do with the module is what its author's permissions say.
/// </summary>
public static class ModuleAccess
{
    /// <summary>How long a licence that has run out keeps playing while it cannot be renewed.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromDays(14);

    public static ModuleAccessDecision Decide(ModuleRef? reference, SealedGrant? grant, bool signedIn) =>
        Decide(reference, grant, signedIn, DateTimeOffset.UtcNow);

    public static ModuleAccessDecision Decide(ModuleRef? reference, SealedGrant? grant, bool signedIn, DateTimeOffset now)
    {
        if (reference is null) return ModuleAccessDecision.Refused("not-installed");
        var permissions = reference.Permissions ?? new ModulePermissions();
        if (grant is null)
            return permissions.LicenceToHear
                ? new ModuleAccessDecision { CanHear = true, Reason = "licence-required" }
                : ModuleAccessDecision.Refused("not-installed");
        if (grant.IsListen)
            return grant.IsExpiredAt(now)
                ? ModuleAccessDecision.Refused("listen-unavailable")
                : new ModuleAccessDecision { CanHear = true, Reason = "listen-session" };
        if (grant.Expires is { } expires && now >= expires)
        {
            if (signedIn || now >= expires + Grace)
                return permissions.LicenceToHear
                    ? new ModuleAccessDecision { CanHear = true, Reason = signedIn ? "entitlement-expired" : "sign-in-to-verify" }
                    : ModuleAccessDecision.Refused(signedIn ? "entitlement-expired" : "sign-in-to-verify");
        }
        return new ModuleAccessDecision
        {
            CanHear = true,
            CanUse = true,
            CanOpenGraph = permissions.GraphOpen,
            CanEditPanel = permissions.PanelEditable,
            CanEmbed = permissions.EmbedAllowed,
            CanRemix = permissions.RemixAllowed && permissions.GraphOpen,
        };
    }
}

/// <summary>How a badge reads: good news, a caution, or trouble.</summary>
public enum ModuleBadgeTone
{
    Neutral = 0,
    Good = 1,
    Warn = 2,
    Bad = 3,
}

/// <summary>A short chip about a module ("v3", "listen only", "needs licence").</summary>
public sealed record ModuleBadge(string Text, ModuleBadgeTone Tone);

/// <summary>The newer version a device could move to, with its badge and tooltip; <see cref="None"/> when there is none.</summary>
public sealed record ModuleVersionOffer(int? Offered, string? Badge, string? Tooltip)
{
    public static ModuleVersionOffer None { get; } = new(null, null, null);
}

/// <summary>What an edit to a store module's graph becomes.</summary>
public enum ForkVerdict
{
    /// <summary>No store module: the edit is made as it is.</summary>
    NoFork = 0,
    /// <summary>The module is copied into a remix of your own, and the edit made there.</summary>
    Fork = 1,
    /// <summary>Your own published module: the edit is made to it, to publish as a new version.</summary>
    OwnEdit = 2,
    /// <summary>The author does not allow it.</summary>
    NotAllowed = 3,
}
