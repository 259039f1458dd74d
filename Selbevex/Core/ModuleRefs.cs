namespace Selbevex.Core;

/// <summary>Which version of a store module a device plays as new versions come out.</summary>
public enum ModulePinPolicy
{
    /// <summary>No choice made: the version the song was saved with, until the user decides.</summary>
    None = 0,
    /// <summary>Moves to each new compatible version.</summary>
    Follow = 1,
    /// <summary>Stays on its version until the user upgrades it.</summary>
    Pinned = 2,
    /// <summary>Only this exact version; never offered another.</summary>
    ExactVersion = 3,
}

/// <summary>What the author of a store module lets others do with it.</summary>
public sealed record ModulePermissions
{
    /// <summary>Everything allowed, no royalties.</summary>
    public static ModulePermissions Open => new()
    {
        LicenceToHear = true,
        GraphOpen = true,
        PanelEditable = true,
        RemixAllowed = true,
        RemixSaleAllowed = true,
        EmbedAllowed = true,
        PresetPacksAllowed = true,
    };

    /// <summary>The licence tier (as <c>Selbevex.Services.LicenceTier</c> numbers it) using the module falls under.</summary>
    public int UsageTier { get; init; }
    /// <summary>A song that uses the module must credit its author.</summary>
    public bool AttributionRequired { get; init; }
    /// <summary>Anyone may hear a song that uses the module without owning it.</summary>
    public bool LicenceToHear { get; init; }
    /// <summary>The module's graph may be opened and looked at.</summary>
    public bool GraphOpen { get; init; }
    /// <summary>The module's panel may be rearranged.</summary>
    public bool PanelEditable { get; init; }
    public bool RemixAllowed { get; init; }
    public bool RemixSaleAllowed { get; init; }
    /// <summary>Percent of each sale of a remix that goes to the author.</summary>
    public int RemixRoyaltyPercent { get; init; }
    /// <summary>The module may be carried inside another module.</summary>
    public bool EmbedAllowed { get; init; }
    public int EmbedRoyaltyPercent { get; init; }
    public bool PresetPacksAllowed { get; init; }
    public int PresetPackRoyaltyPercent { get; init; }
}

/// <summary>A device's reference to a store module: which product, which version, and what it allows.</summary>
public sealed record ModuleRef
{
    /// <summary>The product's short code in the store.</summary>
    public string ProductCode { get; init; } = "";
    public Guid ProductId { get; init; }
    /// <summary>The module the product is, across its versions.</summary>
    public Guid ModuleId { get; init; }
    public int Version { get; init; }
    public string Name { get; init; } = "";
    public string AuthorName { get; init; } = "";
    public ChainDeviceKind Kind { get; init; }
    public ModulePermissions? Permissions { get; init; }
    public ModulePinPolicy PinPolicy { get; init; }
    /// <summary>The newest version the user has been asked to upgrade to; null when never asked.</summary>
    public int? UpdatePromptedVersion { get; init; }
}

/// <summary>Where a module definition came from in the store.</summary>
public sealed class ModuleOrigin
{
    /// <summary>The store product and version this definition is; null for one never published.</summary>
    public ModuleRef? PublishedAs { get; set; }
    /// <summary>The store module this one is a remix of; null for an original.</summary>
    public ModuleRef? RemixOf { get; set; }
    /// <summary>The definition was opened here by the author of its product, who may change it.</summary>
    public bool OpenedByAuthor { get; set; }
}

/// <summary>A store module a song uses, as the song's credits list it.</summary>
public sealed class ModuleCredit
{
    public string ProductCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string AuthorName { get; set; } = "";
    public int Version { get; set; }
    /// <summary>The licence tier (as <c>Selbevex.Services.LicenceTier</c> numbers it) the song uses it under.</summary>
    public int UsageTier { get; set; }
    public string LicenceName { get; set; } = "";
    public bool AttributionRequired { get; set; }
    /// <summary>The module's store page.</summary>
    public string PageUrl { get; set; } = "";
}
