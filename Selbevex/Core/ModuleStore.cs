using System.Globalization;

namespace Selbevex.Core;

/// <summary>What a store product is, as the shelf sorts it.</summary>
public enum ModuleStoreKind
{
    Effect = 0,
    Instrument = 1,
    /// <summary>A library of files (SoundFonts, SFZ, waves) that modules read.</summary>
    ContentPack = 2,
}

/// <summary>What a store tile's button does for the person looking at it.</summary>
public enum ModuleStoreAction
{
    /// <summary>Free, or already paid for: installs it.</summary>
    Install = 0,
    Buy = 1,
    /// <summary>Installed, with a newer version in the store.</summary>
    Update = 2,
    Installed = 3,
    /// <summary>The newest version needs a newer app than this one.</summary>
    NeedsNewerApp = 4,
    /// <summary>The store can't offer it now.</summary>
    Unavailable = 5,
}

/// <summary>The filter chips over the module shelf.</summary>
[Flags]
public enum ModuleStoreChips
{
    None = 0,
    Synths = 1,
    Effects = 2,
    Free = 4,
    Remixes = 8,
}

/// <summary>What the store and this machine know about one product, for the person signed in.</summary>
public sealed class ModuleStoreFacts
{
    /// <summary>The product's four-letter code.</summary>
    public string Flc { get; set; } = "";
    /// <summary>The store lists it.</summary>
    public bool InCatalogue { get; set; }
    /// <summary>The person holds a licence for it.</summary>
    public bool Entitled { get; set; }
    public decimal Price { get; set; }
    /// <summary>The product whose licence covers it, when another's does.</summary>
    public string? LicenceFlc { get; set; }
    /// <summary>The newest version the store offers; 0 when unknown.</summary>
    public int LatestVersion { get; set; }
    /// <summary>The newest version installed here; 0 when none is.</summary>
    public int InstalledLatest { get; set; }
    /// <summary>The oldest app version the newest version runs in; empty for any.</summary>
    public string MinAppVersion { get; set; } = "";
    public long PackageBytes { get; set; }
    public string? DemoUrl { get; set; }
}

/// <summary>One store product as the shelf shows it.</summary>
public sealed class ModuleStoreListing
{
    public string Flc { get; set; } = "";
    public string Name { get; set; } = "";
    public string AuthorName { get; set; } = "";
    public ModuleStoreKind Kind { get; set; }
    /// <summary>More about the kind: a content pack's item count and the module it is for.</summary>
    public string? KindDetail { get; set; }
    public decimal Price { get; set; }
    public bool IsRemix { get; set; }
    public string? RemixOfName { get; set; }
    public string? RemixOfAuthorName { get; set; }
    /// <summary>The average rating, 0..5.</summary>
    public double Stars { get; set; }
    /// <summary>How many ratings it has.</summary>
    public int Reviews { get; set; }
    public string? LicenceFlc { get; set; }
    public string? DemoUrl { get; set; }
    public string? ArtUrl { get; set; }
    public string? Description { get; set; }
    public ModuleStoreAction Action { get; set; }

    /// <summary>Installed here, current or not.</summary>
    public bool Owned => Action is ModuleStoreAction.Installed or ModuleStoreAction.Update;

    /// <summary>Who made it, and what it remixes.</summary>
    public string ByLine
    {
        get
        {
            var by = "by " + (string.IsNullOrWhiteSpace(AuthorName) ? "an unknown author" : AuthorName);
            if (!IsRemix) return by;
            var of = string.IsNullOrWhiteSpace(RemixOfName) ? "another module" : RemixOfName;
            return by + ", a remix of " + of + (string.IsNullOrWhiteSpace(RemixOfAuthorName) ? "" : " by " + RemixOfAuthorName);
        }
    }

    /// <summary>The kind in words, with its detail.</summary>
    public string KindLabel => Kind switch
    {
        ModuleStoreKind.Instrument => "Instrument",
        ModuleStoreKind.ContentPack => "Content pack",
        _ => "Effect",
    } + (string.IsNullOrWhiteSpace(KindDetail) ? "" : " · " + KindDetail);
}

/// <summary>Sorting, filtering and labelling the store's shelf.</summary>
public static class ModuleStoreBrowse
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The shelf kind of a catalogue row, from its module kind and its product kind.</summary>
    public static ModuleStoreKind KindOf(string? moduleKind, string? productKind)
    {
        var product = (productKind ?? "").Replace("-", "").Replace("_", "").Replace(" ", "").ToLowerInvariant();
        if (product is "contentpack" or "content") return ModuleStoreKind.ContentPack;
        var kind = (moduleKind ?? "").ToLowerInvariant();
        return kind is "instrument" or "synth" or "generator" or "sampler"
            ? ModuleStoreKind.Instrument
            : ModuleStoreKind.Effect;
    }

    /// <summary>What the product's button does, from what is known of it and this app's version.</summary>
    public static ModuleStoreAction ActionFor(ModuleStoreFacts? facts, string appVersion)
    {
        if (facts is null || !facts.InCatalogue) return ModuleStoreAction.Unavailable;
        if (facts.InstalledLatest > 0)
            return facts.LatestVersion > facts.InstalledLatest
                ? NeedsNewer(facts, appVersion) ? ModuleStoreAction.NeedsNewerApp : ModuleStoreAction.Update
                : ModuleStoreAction.Installed;
        if (NeedsNewer(facts, appVersion)) return ModuleStoreAction.NeedsNewerApp;
        return facts.Entitled || facts.Price <= 0 ? ModuleStoreAction.Install : ModuleStoreAction.Buy;
    }

    /// <summary>The button's caption.</summary>
    public static string ActionLabel(ModuleStoreAction action) => action switch
    {
        ModuleStoreAction.Install => "Get",
        ModuleStoreAction.Buy => "Buy",
        ModuleStoreAction.Update => "Update",
        ModuleStoreAction.Installed => "Installed",
        ModuleStoreAction.NeedsNewerApp => "Needs a newer app",
        _ => "Unavailable",
    };

    /// <summary>The words beside the button: the price to pay, or that it is free or already yours.</summary>
    public static string AsideLabel(ModuleStoreAction action, decimal price) => action switch
    {
        ModuleStoreAction.Buy => Money(price),
        ModuleStoreAction.Install => price > 0 ? "Yours" : "Free",
        ModuleStoreAction.Update => "Yours · newer version",
        ModuleStoreAction.Installed => "Yours",
        _ => price > 0 ? Money(price) : "",
    };

    /// <summary>The average and the count beside the stars: "4.5 (12)".</summary>
    public static string RatingLabel(double stars, int reviews) =>
        reviews <= 0 ? "" : ProductReviews.Stars(stars).ToString("0.#", Inv) + " (" + reviews.ToString(Inv) + ")";

    /// <summary>The modules the chips let through, content packs aside. Kind chips add up; Free and Remixes narrow.</summary>
    public static List<ModuleStoreListing> Filter(IEnumerable<ModuleStoreListing> listings, ModuleStoreChips chips)
    {
        var kinds = chips & (ModuleStoreChips.Synths | ModuleStoreChips.Effects);
        return listings.Where(l => l.Kind != ModuleStoreKind.ContentPack
            && (kinds == ModuleStoreChips.None
                || (chips.HasFlag(ModuleStoreChips.Synths) && l.Kind == ModuleStoreKind.Instrument)
                || (chips.HasFlag(ModuleStoreChips.Effects) && l.Kind == ModuleStoreKind.Effect))
            && (!chips.HasFlag(ModuleStoreChips.Free) || l.Price <= 0)
            && (!chips.HasFlag(ModuleStoreChips.Remixes) || l.IsRemix)).ToList();
    }

    /// <summary>The content packs of the shelf.</summary>
    public static List<ModuleStoreListing> ContentPacks(IEnumerable<ModuleStoreListing> listings) =>
        listings.Where(l => l.Kind == ModuleStoreKind.ContentPack).ToList();

    private static string Money(decimal price) => "Ʃ" + price.ToString("0.00", Inv);

    private static bool NeedsNewer(ModuleStoreFacts facts, string appVersion)
    {
        if (string.IsNullOrWhiteSpace(facts.MinAppVersion)) return false;
        var need = Numbers(facts.MinAppVersion);
        var have = Numbers(appVersion);
        if (have.Length == 0) return false;
        for (var i = 0; i < Math.Max(need.Length, have.Length); i++)
        {
            var n = i < need.Length ? need[i] : 0;
            var h = i < have.Length ? have[i] : 0;
            if (n != h) return n > h;
        }
        return false;
    }

    private static long[] Numbers(string version)
    {
        var core = (version ?? "").Split('+', '-')[0].Trim();
        if (core.Length == 0) return [];
        var parts = core.Split('.');
        var numbers = new long[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            if (!long.TryParse(parts[i], NumberStyles.None, Inv, out numbers[i])) return [];
        return numbers;
    }
}
