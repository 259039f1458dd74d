using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selbevex.Core;

/// <summary>How a publishing check came out: fine, worth a look, or in the way of publishing.</summary>
public enum ModuleCheckState
{
    Ok = 0,
    Warns = 1,
    Blocks = 2,
}

/// <summary>One line of the publishing checks.</summary>
public sealed record ModuleCheck(string Key, string Label, string Detail, ModuleCheckState State);

/// <summary>A module the published one embeds, as the store knows it.</summary>
/// <param name="Published">Whether the embedded module is itself published, so the store can pay it its royalty.</param>
public sealed record ModulePublishEmbed(Guid ModuleId, string Name, bool Published, int RoyaltyPercent, bool Paid);

/// <summary>What the publish form says about the listing.</summary>
public sealed class ModulePublishListing
{
    public string? Name { get; init; }
    public string? Description { get; init; }
    public string? Category { get; init; }
    public decimal Price { get; init; }
    public ModulePermissions? Permissions { get; init; }
    public string? Changelog { get; init; }
    /// <summary>A pack of presets for a module: it is listed under its module, so it has no category of its own.</summary>
    public bool IsPresetPack { get; init; }
}

/// <summary>A bundle built for publishing, with its checks; <see cref="Error"/> says why there is no bundle.</summary>
public sealed record ModulePublishBuild(byte[]? Bundle, ModuleBundleContent? Content, ModuleBundle.Failure? Error,
    IReadOnlyList<ModuleCheck> Checks, List<ModulePublishEmbed> Embeds);

/// <summary>The store's rules for a module before it is published: what blocks it, and what is worth a warning.</summary>
public static class ModulePublish
{
    /// <summary>The biggest bundle the store takes, and the size past which it warns.</summary>
    public const long MaxBundleBytes = 16L * 1024 * 1024;
    public const long LargeBundleBytes = 8L * 1024 * 1024;
    public const long MaxArtBytes = 2L * 1024 * 1024;
    public const int MaxNestingDepth = 8;
    public const int MaxComponents = 1024;
    public const int MaxNameLength = 60;
    public const int MaxDescriptionLength = 2000;
    public const decimal MaxPrice = 1000m;
    /// <summary>The most of a sale that royalties to embedded modules may take.</summary>
    public const int MaxEmbedRoyaltyPercent = 90;

    /// <summary>Where a module's voice count came from.</summary>
    public enum VoiceCountSource
    {
        /// <summary>Nothing said: the default was taken.</summary>
        Default = 0,
        /// <summary>The definition says it.</summary>
        Definition = 1,
        /// <summary>A device built from it in the song says it.</summary>
        Device = 2,
    }

    /// <summary>The checks on a built bundle, in the order the form lists them.</summary>
    public static List<ModuleCheck> Checks(ModuleBundleManifest manifest, long bundleBytes, IReadOnlyList<ModulePublishEmbed> embeds,
        decimal price, int componentCount, int nestingDepth, long artBytes, int wavebankComponents, string appVersion,
        ModuleCreditPolicy.Result? credits)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var checks = new List<ModuleCheck>();

        checks.Add(bundleBytes > MaxBundleBytes
            ? new ModuleCheck("size", "Size", $"{Bytes(bundleBytes)} — the store takes up to {Bytes(MaxBundleBytes)}. Trim the samples it carries.", ModuleCheckState.Blocks)
            : bundleBytes > LargeBundleBytes
                ? new ModuleCheck("size", "Size", $"{Bytes(bundleBytes)} — large; every buyer downloads all of it.", ModuleCheckState.Warns)
                : new ModuleCheck("size", "Size", Bytes(bundleBytes), ModuleCheckState.Ok));

        checks.Add(componentCount == 0
            ? new ModuleCheck("components", "Components", "The module is empty.", ModuleCheckState.Blocks)
            : componentCount > MaxComponents
                ? new ModuleCheck("components", "Components", $"{componentCount} components — the store takes up to {MaxComponents}.", ModuleCheckState.Blocks)
                : new ModuleCheck("components", "Components", $"{componentCount} component{(componentCount == 1 ? "" : "s")}", ModuleCheckState.Ok));

        if (nestingDepth > MaxNestingDepth)
            checks.Add(new ModuleCheck("nesting", "Nesting", $"Modules nest {nestingDepth} deep — the store takes up to {MaxNestingDepth}.", ModuleCheckState.Blocks));

        checks.Add(artBytes > MaxArtBytes
            ? new ModuleCheck("art", "Art", $"{Bytes(artBytes)} — box art is capped at {Bytes(MaxArtBytes)}.", ModuleCheckState.Blocks)
            : artBytes == 0
                ? new ModuleCheck("art", "Art", "No box art: the store shows a plain tile.", ModuleCheckState.Warns)
                : new ModuleCheck("art", "Art", Bytes(artBytes), ModuleCheckState.Ok));

        if (string.IsNullOrWhiteSpace(manifest.Description))
            checks.Add(new ModuleCheck("description", "Description", "No description: say what it does and how it sounds.", ModuleCheckState.Warns));

        var royalty = 0;
        foreach (var embed in embeds)
        {
            if (!embed.Published)
                checks.Add(new ModuleCheck("embed", "Embeds", $"\"{embed.Name}\" is not a published module, so its author cannot be paid or credited: publish it first, or take it out.", ModuleCheckState.Blocks));
            else royalty += Math.Max(0, embed.RoyaltyPercent);
        }
        if (royalty > MaxEmbedRoyaltyPercent)
            checks.Add(new ModuleCheck("royalty", "Royalties", $"The modules it embeds ask {royalty}% of each sale together; the store allows up to {MaxEmbedRoyaltyPercent}%.", ModuleCheckState.Blocks));
        else if (royalty > 0)
            checks.Add(new ModuleCheck("royalty", "Royalties", price > 0
                ? $"{royalty}% of each sale goes to the modules it embeds."
                : $"The modules it embeds ask {royalty}% of a sale; as a free module it owes nothing.", ModuleCheckState.Ok));

        if (wavebankComponents > 0)
            checks.Add(new ModuleCheck("wavebank", "Samples", $"{wavebankComponents} component{(wavebankComponents == 1 ? " reads" : "s read")} the song's wave bank rather than carrying samples: in a buyer's song it plays their samples.", ModuleCheckState.Warns));

        if (credits is null)
            checks.Add(new ModuleCheck("credits", "Credits", "The credits of what it carries could not be read.", ModuleCheckState.Warns));
        else if (!credits.Ok)
            foreach (var problem in credits.Problems)
                checks.Add(new ModuleCheck("credits", "Credits", problem, ModuleCheckState.Blocks));
        else if (credits.Credits > 0)
            checks.Add(new ModuleCheck("credits", "Credits", $"{credits.Credits} credited file{(credits.Credits == 1 ? "" : "s")}, all under licences the store may redistribute.", ModuleCheckState.Ok));

        if (RemixCheck(manifest.RemixOf, price) is { } remix)
            checks.Add(remix);

        if (!string.IsNullOrWhiteSpace(appVersion))
            checks.Add(new ModuleCheck("studio", "Studio", "Needs studio " + appVersion + " or newer.", ModuleCheckState.Ok));
        return checks;
    }

    /// <summary>Whether nothing in <paramref name="checks"/> blocks publishing.</summary>
    public static bool CanPublish(IReadOnlyList<ModuleCheck>? checks) =>
        checks is not null && !checks.Any(c => c.State == ModuleCheckState.Blocks);

    /// <summary>The terms of the module a remix was made from, as a check; null for a module that is no remix.</summary>
    public static ModuleCheck? RemixCheck(ModuleRef? remixOf, decimal price)
    {
        if (remixOf is null) return null;
        var terms = remixOf.Permissions ?? ModulePermissions.Open;
        var of = $"\"{remixOf.Name}\" by {(string.IsNullOrWhiteSpace(remixOf.AuthorName) ? "its author" : remixOf.AuthorName)}";
        if (!terms.RemixAllowed)
            return new ModuleCheck("remix", "Remix", $"A remix of {of}, whose author does not allow remixes.", ModuleCheckState.Blocks);
        if (price > 0 && !terms.RemixSaleAllowed)
            return new ModuleCheck("remix", "Remix", $"A remix of {of}, whose author allows remixes only for free: set the price to 0.", ModuleCheckState.Blocks);
        return new ModuleCheck("remix", "Remix", terms.RemixRoyaltyPercent > 0 && price > 0
            ? $"A remix of {of}: {terms.RemixRoyaltyPercent}% of each sale goes to it, and the page credits it."
            : $"A remix of {of}: the page credits it.", ModuleCheckState.Ok);
    }

    /// <summary>What the listing's own fields break, one line each; empty when nothing.</summary>
    public static List<string> ListingRefusals(ModulePublishListing listing)
    {
        ArgumentNullException.ThrowIfNull(listing);
        var refusals = new List<string>();
        var name = (listing.Name ?? "").Trim();
        if (name.Length == 0) refusals.Add("Give it a name.");
        else if (name.Length > MaxNameLength) refusals.Add($"The name is {name.Length} characters; keep it to {MaxNameLength}.");
        if ((listing.Description ?? "").Length > MaxDescriptionLength)
            refusals.Add($"The description is {listing.Description!.Length} characters; keep it to {MaxDescriptionLength}.");
        if (!listing.IsPresetPack && string.IsNullOrWhiteSpace(listing.Category)) refusals.Add("Pick a category.");
        if (listing.Price < 0) refusals.Add("The price cannot be below 0.");
        else if (listing.Price > MaxPrice) refusals.Add($"The price is capped at {MaxPrice.ToString("0", CultureInfo.InvariantCulture)}.");
        else if (decimal.Round(listing.Price, 2) != listing.Price) refusals.Add("The price has at most two decimals.");
        if (listing.Permissions is { } p)
        {
            if (p.EmbedRoyaltyPercent is < 0 or > 100 || p.RemixRoyaltyPercent is < 0 or > 100 || p.PresetPackRoyaltyPercent is < 0 or > 100)
                refusals.Add("A royalty is a percentage between 0 and 100.");
        }
        return refusals;
    }

    /// <summary>The listing as the store's create and update calls take it.</summary>
    public static string PayloadJson(ModulePublishListing listing)
    {
        ArgumentNullException.ThrowIfNull(listing);
        var payload = new JsonObject
        {
            ["name"] = (listing.Name ?? "").Trim(),
            ["description"] = (listing.Description ?? "").Trim(),
            ["category"] = listing.Category ?? "",
            ["price"] = listing.Price,
            ["changelog"] = listing.Changelog ?? "",
            ["permissions"] = JsonSerializer.SerializeToNode(listing.Permissions ?? ModulePermissions.Open, PackJson.Options),
        };
        return payload.ToJsonString();
    }

    /// <summary>The store's verdict on a new version, in words.</summary>
    public static string VersionVerdict(int version, bool compatibleWithPrevious) => compatibleWithPrevious
        ? $"v{version} keeps every parameter and port of the previous version: songs that use it move up and sound the same."
        : $"v{version} changes the module's interface: songs stay on the version they were made with until their owner upgrades.";

    /// <summary>A size in words: bytes, KB or MB.</summary>
    public static string Bytes(long bytes) => bytes switch
    {
        < 1024 => bytes.ToString(CultureInfo.InvariantCulture) + " B",
        < 1024 * 1024 => (bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB",
        _ => (bytes / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture) + " MB",
    };

    /// <summary>
    /// How the factory bank compares with the one version <paramref name="previousVersion"/> shipped: presets it drops warn,
    /// since banks and songs lean on them. Null when the banks are the same and nothing is kept back.
    /// </summary>
    public static ModuleCheck? FactoryBankCheck(IReadOnlyList<Preset> ships, IReadOnlyList<Preset> previous, int previousVersion, int keptBack)
    {
        var shipped = new HashSet<Guid>(ships.Select(p => p.Id));
        var names = new HashSet<string>(ships.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
        var dropped = previous.Where(p => !shipped.Contains(p.Id) && !names.Contains(p.Name)).Select(p => p.Name).ToList();
        var before = new HashSet<Guid>(previous.Select(p => p.Id));
        var added = ships.Count(p => !before.Contains(p.Id));
        var kept = keptBack > 0 ? $" {keptBack} in import folders, not shipped." : "";
        if (dropped.Count > 0)
            return new ModuleCheck("factory", "Factory bank",
                $"Drops {dropped.Count} preset{(dropped.Count == 1 ? "" : "s")} v{previousVersion} shipped: {string.Join(", ", dropped.Take(5))}{(dropped.Count > 5 ? " …" : "")}.{kept}",
                ModuleCheckState.Warns);
        if (added == 0 && keptBack == 0) return null;
        return new ModuleCheck("factory", "Factory bank",
            $"{ships.Count} preset{(ships.Count == 1 ? "" : "s")} ship{(added > 0 ? $", {added} new since v{previousVersion}" : "")}.{kept}", ModuleCheckState.Ok);
    }
}

/// <summary>The store's rules for the files a module carries: which licences it may redistribute.</summary>
public static class ModuleCreditPolicy
{
    /// <summary>What a bundle's credits come to: whether every one may be redistributed, and why not.</summary>
    public sealed record Result(bool Ok, int Credits, List<string> Problems);

    /// <summary>Whether the store may redistribute a file under this credit; <paramref name="why"/> says why not.</summary>
    public static bool IsRedistributable(WaveCredit credit, out string why)
    {
        ArgumentNullException.ThrowIfNull(credit);
        why = "";
        var tier = credit.LicenceTier != 0 ? credit.LicenceTier : EmbeddedLicences.TierFor(credit.LicenceName);
        switch (tier)
        {
            case EmbeddedLicences.Cc0:
            case EmbeddedLicences.OwnRecording:
                return true;
            case EmbeddedLicences.CcBy:
            case EmbeddedLicences.CcBySa:
                if (!string.IsNullOrWhiteSpace(credit.Author)) return true;
                why = $"{credit.LicenceName} asks for the author's name, and \"{credit.Title}\" has none.";
                return false;
            case 0:
                why = $"\"{credit.Title}\" has no licence.";
                return false;
            default:
                why = $"\"{credit.Title}\" is under {(string.IsNullOrWhiteSpace(credit.LicenceName) ? "a licence" : credit.LicenceName)}, which does not allow passing it on.";
                return false;
        }
    }

    /// <summary>Reads a bundle and judges every credit in its manifest and every file its definitions carry.</summary>
    public static Result ValidateBundle(byte[] bundle)
    {
        var content = ModuleBundle.Read(bundle);
        var problems = new List<string>();
        var count = 0;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var credit in content.Manifest.Credits)
        {
            count++;
            seen.Add(credit.RemoteId);
            if (!IsRedistributable(credit, out var why)) problems.Add(why);
        }
        foreach (var definition in content.Nested.Prepend(content.Definition))
            foreach (var item in definition.EmbeddedContent)
            {
                if (!seen.Add(item.Id.ToString())) continue;
                count++;
                if (!IsRedistributable(EmbeddedLicences.CreditFor(item, definition.Name), out var why)) problems.Add(why);
            }
        return new Result(problems.Count == 0, count, problems);
    }
}

/// <summary>The licences a file packed into a module can be given, and the credit each makes.</summary>
public static class EmbeddedLicences
{
    public const int Cc0 = 100;
    public const int CcBy = 101;
    public const int CcBySa = 102;
    public const int NonCommercial = 103;
    public const int OwnRecording = 104;
    public const int AllRightsReserved = 105;

    /// <summary>The licences offered, those the store may redistribute first.</summary>
    public static readonly IReadOnlyList<string> Choices =
        ["CC0", "CC BY 4.0", "CC BY-SA 4.0", "Own recording", "CC BY-NC 4.0", "All rights reserved"];

    /// <summary>The tier of a licence name; 0 for none or one not known.</summary>
    public static int TierFor(string? licence)
    {
        var l = (licence ?? "").Trim().ToUpperInvariant();
        if (l.Length == 0) return 0;
        if (l.StartsWith("CC0", StringComparison.Ordinal) || l.Contains("PUBLIC DOMAIN")) return Cc0;
        if (l.StartsWith("CC BY", StringComparison.Ordinal) || l.StartsWith("CC-BY", StringComparison.Ordinal))
        {
            if (l.Contains("NC") || l.Contains("ND")) return NonCommercial;
            return l.Contains("SA") ? CcBySa : CcBy;
        }
        if (l.Contains("OWN") || l.Contains("ORIGINAL")) return OwnRecording;
        if (l.Contains("RIGHTS RESERVED")) return AllRightsReserved;
        return 0;
    }

    /// <summary>The credit a packed file makes, filed under the module that carries it.</summary>
    public static WaveCredit CreditFor(EmbeddedContentItem item, string moduleName) => new()
    {
        Title = item.Name,
        Author = item.Author ?? "",
        LicenceName = item.Licence ?? "",
        LicenceTier = TierFor(item.Licence),
        Attribution = item.Attribution ?? "",
        SourceUrl = item.SourceUrl ?? "",
        ServiceName = moduleName,
        RemoteId = item.Id.ToString(),
    };
}
