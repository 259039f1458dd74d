// Stand-in for: the data selbevex central (the online store, account and publishing service) answers with.
// The real service is not rebuilt; these are the shapes the program reads, filled by SelbevexCentralService's
// local stand-in.
using Selbevex.Core;

namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>The addresses of selbevex central's own pages.</summary>
public static class SelbevexCentralHosting
{
    /// <summary>The site's address.</summary>
    public const string Site = "https://www.studio-central.example/";

    /// <summary>A product's page on the site.</summary>
    public static string ProductPage(string flc) => Site + "product/" + Uri.EscapeDataString((flc ?? "").Trim().ToUpperInvariant());
}

/// <summary>The store refused a request, with its reason in words, which is shown as it is.</summary>
public sealed class ModuleStoreRefusedException : Exception
{
    public ModuleStoreRefusedException(string message) : base(message) { }
}

/// <summary>A module (or content or preset pack) in the store's catalogue.</summary>
public sealed class ModuleProductInfo
{
    /// <summary>Its four-letter product code.</summary>
    public string? Flc { get; init; }
    public string? Name { get; init; }
    public ModuleAuthor? Author { get; init; }
    public ModuleProductDetails? Product { get; init; }
    public ModuleVersions? Versions { get; init; }
    /// <summary>What buyers may do with it; null when the store says nothing.</summary>
    public ModulePermissions? Permissions { get; init; }
    public decimal Price { get; init; }
    /// <summary>True for a library of files (or presets) rather than a module.</summary>
    public bool IsContentPack { get; init; }
    /// <summary>For a preset pack: what it holds and what for.</summary>
    public PresetPackFacts? PresetPack { get; init; }
    public bool IsRemix { get; init; }
    public ModuleLineage? Lineage { get; init; }
    public ModuleRatingRow? Rating { get; init; }
    /// <summary>The product whose licence covers this one, when another's does.</summary>
    public string? LicenceFlc { get; init; }
}

/// <summary>Who made a product.</summary>
public sealed record ModuleAuthor(string Name);

/// <summary>A catalogue product's own facts.</summary>
public sealed class ModuleProductDetails
{
    public Guid Id { get; init; }
    /// <summary>The module's own id, for a module.</summary>
    public Guid? ModuleId { get; init; }
    /// <summary>"instrument", "effect" or "generator".</summary>
    public string? Kind { get; init; }
    /// <summary>"module", "preset-pack" or "content-pack".</summary>
    public string? ProductKind { get; init; }
    public string? Description { get; init; }
    public string? DemoMp3Url { get; init; }
    public IReadOnlyList<string> ArtUrls { get; init; } = [];
}

/// <summary>A product's versions: the newest one offered.</summary>
public sealed record ModuleVersions(int Current);

/// <summary>A preset pack's contents, as the catalogue lists them.</summary>
public sealed record PresetPackFacts(int PresetCount, string TargetTypeId);

/// <summary>Where a remix came from.</summary>
public sealed record ModuleLineage(ModuleRef? RemixOf);

/// <summary>A product's ratings: the average of its stars and how many gave them.</summary>
public sealed record ModuleRatingRow(string Flc, double Average, int Count);

/// <summary>The account's module licences, or why they couldn't be read.</summary>
public sealed class ModuleEntitlements
{
    public IReadOnlyList<ModuleEntitlement> Rows { get; init; } = [];
    /// <summary>Why the licences couldn't be read; null when they were.</summary>
    public string? Error { get; init; }
}

/// <summary>One module licence the account holds.</summary>
public sealed class ModuleEntitlement
{
    public string Flc { get; init; } = "";
    /// <summary>The store took the licence back; an installed copy is to go.</summary>
    public bool Revoked { get; init; }
    /// <summary>The newest version the licence covers.</summary>
    public int LatestVersion { get; init; }
    /// <summary>The key version copies are sealed under now; 0 when the store doesn't say.</summary>
    public int KeyVersion { get; init; }
}

/// <summary>A module the signed-in account published.</summary>
public sealed class ModuleProduct
{
    public string Flc { get; init; } = "";
    /// <summary>The module's own id as the bundle carried it ("N" form).</summary>
    public string? ModuleId { get; init; }
    public string Name { get; init; } = "";
    public int CurrentVersion { get; init; }
    /// <summary>True once it shows in the store.</summary>
    public bool Listed { get; init; }
}

/// <summary>What the store says about a new version of a module, checked or uploaded.</summary>
public sealed class VersionOutcome
{
    /// <summary>The version number it is, or would be.</summary>
    public int Version { get; init; }
    /// <summary>False when the version breaks what songs using the last one rely on.</summary>
    public bool CompatibleWithPrevious { get; init; }
    /// <summary>What changed that matters to songs, a line each.</summary>
    public IReadOnlyList<string> Diff { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

/// <summary>A content pack the signed-in account published.</summary>
public sealed class ContentPackProduct
{
    public string Flc { get; init; } = "";
    /// <summary>The pack's own id from its manifest.</summary>
    public Guid PackId { get; init; }
    public string Name { get; init; } = "";
    public int CurrentVersion { get; init; }
    /// <summary>"draft" or "published".</summary>
    public string Status { get; init; } = "draft";
}

/// <summary>How a content pack upload or publish went.</summary>
public sealed record ContentPackOutcome(bool Ok, string? Flc, string? Error, int Version = 0,
    bool CompatibleWithPrevious = true, string? Warning = null);

/// <summary>A preset pack in the store.</summary>
public sealed class PresetPackProduct
{
    public string Flc { get; init; } = "";
    public string Name { get; init; } = "";
    public string AuthorName { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>The module its presets are for, and that module's name.</summary>
    public string TargetTypeId { get; init; } = "";
    public string TargetName { get; init; } = "";
    public int PresetCount { get; init; }
    public int CurrentVersion { get; init; }
    public decimal Price { get; init; }
    /// <summary>The price as shown: "Free" or the amount.</summary>
    public string PriceLabel { get; init; } = "";
    /// <summary>Its art's address; null when it has none.</summary>
    public string? Art { get; init; }
    /// <summary>True when the signed-in account holds it.</summary>
    public bool Owned { get; init; }
    /// <summary>True when the module it is for is not in the store for this account to get.</summary>
    public bool NeedsTarget { get; init; }
    /// <summary>True when it was made against an older version of its module than the newest.</summary>
    public bool TargetStale { get; init; }
}

/// <summary>A studio loop pack in the store.</summary>
public sealed class LoopPackProduct
{
    public string Flc { get; init; } = "";
    /// <summary>The store product it belongs to.</summary>
    public Guid ProductId { get; init; }
    public string Name { get; init; } = "";
    public decimal Price { get; init; }
    public int Loops { get; init; }
    public int Bpm { get; init; }
    /// <summary>Its group types, comma-separated ("drums,bass").</summary>
    public string? Groups { get; init; }
    /// <summary>True when it also ships a pack for the legacy studio.</summary>
    public bool ServesLegacy { get; init; }
    /// <summary>True once the store has checked the upload opens.</summary>
    public bool Validated { get; init; }
}

/// <summary>How a loop pack upload went.</summary>
/// <param name="Ok">True when it was taken.</param>
/// <param name="Flc">The product code it was filed under.</param>
/// <param name="Dual">True when the legacy pack went up with it.</param>
/// <param name="Error">Why it wasn't taken.</param>
public sealed record LoopPackOutcome(bool Ok, string? Flc, bool Dual, string? Error);

/// <summary>One review of a product.</summary>
public sealed class ProductReview
{
    public string UserId { get; init; } = "";
    public string UserName { get; init; } = "";
    /// <summary>Stars, 1 to 5.</summary>
    public int Rating { get; init; }
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    public DateTime CreatedOn { get; init; }
    /// <summary>The version reviewed; null when not known.</summary>
    public int? VersionReviewed { get; init; }
    /// <summary>True when the store took it down.</summary>
    public bool Removed { get; init; }
}

/// <summary>A product's reviews as its page shows them, with what the viewer may do.</summary>
public sealed class ProductReviewPage
{
    public ModuleRatingRow? Rating { get; init; }
    public IReadOnlyList<ProductReview>? Reviews { get; init; }
    /// <summary>The viewer's standing; null when nobody is signed in.</summary>
    public ReviewViewer? Viewer { get; init; }
    /// <summary>The viewer's own review; null when they haven't written one.</summary>
    public ProductReview? Mine { get; init; }
}

/// <summary>Whether the signed-in viewer may review a product, and why not when they may not.</summary>
public sealed record ReviewViewer(bool CanReview, bool Reviewed, string? Reason);

/// <summary>How saving or taking down a review went.</summary>
public sealed record ProductReviewOutcome(bool Ok, string? Error);
