using Selbevex.Core;
using Selbevex.Services;
using Selbevex.Services.Providers.SelbevexCentral;

namespace RalriTor.Data;

/// <summary>
/// The program's side of selbevex central's module store: what the store lists, what this account is licensed
/// for, ratings and reviews, and installing a module the account may have. Every call goes to the central
/// service the service host runs; with no such service, the store is empty and installs are refused.
/// </summary>
public static class ModuleStoreClient
{
    /// <summary>The central service, when the service host runs one.</summary>
    public static SelbevexCentralService? Central
        => ServiceHost.Started ? ServiceHost.Registry?.Find(SelbevexCentralService.ServiceId) as SelbevexCentralService : null;

    /// <summary>Whether someone is signed in to selbevex central.</summary>
    public static bool SignedIn => Central?.HasSignIn == true;

    /// <summary>A product's page on selbevex central's site.</summary>
    public static string PageUrl(string? flc) => SelbevexCentralHosting.ProductPage(flc ?? "");

    /// <summary>The store's catalogue; empty when central is not running.</summary>
    public static async Task<IReadOnlyList<ModuleProductInfo>> CatalogueAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
        => Central is { } central ? await central.GetModuleCatalogueAsync(forceRefresh, cancellationToken).ConfigureAwait(false) : [];

    /// <summary>The account's module licences, or why they could not be read.</summary>
    public static async Task<ModuleEntitlements> EntitlementsAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
        => Central is { } central
            ? await central.GetModuleEntitlementsAsync(forceRefresh, cancellationToken).ConfigureAwait(false)
            : new ModuleEntitlements { Error = "selbevex central is not turned on." };

    /// <summary>Every product's ratings, by product code.</summary>
    public static async Task<IReadOnlyDictionary<string, ModuleRatingRow>> RatingsAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
        => Central is { } central
            ? await central.GetModuleRatingsAsync(forceRefresh, cancellationToken).ConfigureAwait(false)
            : new Dictionary<string, ModuleRatingRow>();

    /// <summary>A product's reviews, at most <paramref name="take"/> of them; null when central is not running.</summary>
    public static async Task<ProductReviewPage?> ReviewsAsync(string? flc, int take, CancellationToken cancellationToken = default)
        => Central is { } central && !string.IsNullOrWhiteSpace(flc)
            ? await central.GetReviewsAsync(flc, take, cancellationToken).ConfigureAwait(false)
            : null;

    /// <summary>Posts the viewer's review of a product.</summary>
    public static Task<ProductReviewOutcome> SaveReviewAsync(string flc, int rating, string title, string body, int? version,
        CancellationToken cancellationToken = default)
        => Central is { } central
            ? central.SaveReviewAsync(flc, rating, title, body, version, cancellationToken)
            : Task.FromResult(new ProductReviewOutcome(false, "selbevex central is not turned on."));

    /// <summary>Takes the viewer's review of a product down.</summary>
    public static Task<ProductReviewOutcome> DeleteReviewAsync(string flc, CancellationToken cancellationToken = default)
        => Central is { } central
            ? central.DeleteReviewAsync(flc, cancellationToken)
            : Task.FromResult(new ProductReviewOutcome(false, "selbevex central is not turned on."));

    /// <summary>
    /// Makes sure the account key is the one stored now: the sign-in writes it to the secret store, so the
    /// key store reads it again. A key older than the one the store seals under is stale until it does.
    /// </summary>
    public static async Task RefreshKeyAsync(CancellationToken cancellationToken = default)
    {
        ModuleKeyStore.Current.Invalidate();
        if (Central is not { HasSignIn: true } central) return;
        var entitlements = await central.GetModuleEntitlementsAsync(false, cancellationToken).ConfigureAwait(true);
        int issued = entitlements.Rows.Count == 0 ? 0 : entitlements.Rows.Max(r => r.KeyVersion);
        if (issued > 0 && ModuleKeyStore.Current.Get() is { } key && key.KeyVersion < issued)
            Console.WriteLine($"[modules] the account key is version {key.KeyVersion}; the store seals under {issued} — sign in again to renew it");
    }

    /// <summary>What the store says about every product, as a lookup by product code (never null: an unknown code gets empty facts).</summary>
    public static async Task<Func<string, ModuleStoreFacts>> FactsAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<ModuleProductInfo> catalogue = [];
        var entitlements = new ModuleEntitlements();
        try
        {
            catalogue = await CatalogueAsync(forceRefresh, cancellationToken).ConfigureAwait(true);
            entitlements = await EntitlementsAsync(forceRefresh, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[modules] the store could not be asked: " + ServiceBase.Describe(ex));
        }
        var byFlc = new Dictionary<string, ModuleProductInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in catalogue)
            if (!string.IsNullOrWhiteSpace(row.Flc)) byFlc[row.Flc!] = row;
        return flc => Facts(flc, entitlements, byFlc);
    }

    /// <summary>What the store and the account's licences say about one product.</summary>
    public static ModuleStoreFacts Facts(string? flc, ModuleEntitlements entitlements,
        IReadOnlyDictionary<string, ModuleProductInfo> catalogueByFlc)
    {
        flc ??= "";
        catalogueByFlc.TryGetValue(flc, out var row);
        var licence = entitlements?.Rows.FirstOrDefault(r => string.Equals(r.Flc, row?.LicenceFlc ?? flc, StringComparison.OrdinalIgnoreCase));
        var installed = InstalledModules.Current.Find(flc);
        return new ModuleStoreFacts
        {
            Flc = flc,
            InCatalogue = row != null,
            Entitled = licence is { Revoked: false },
            Price = row?.Price ?? 0,
            LicenceFlc = row?.LicenceFlc,
            LatestVersion = Math.Max(row?.Versions?.Current ?? 0, licence?.LatestVersion ?? 0),
            InstalledLatest = installed?.LatestCompatible ?? 0,
            DemoUrl = row?.Product?.DemoMp3Url,
        };
    }

    /// <summary>
    /// Downloads and installs the module a requirement names, at the newest version the store offers. Null when it
    /// installed, else why not in words.
    /// </summary>
    public static async Task<string?> InstallAsync(ModuleRequirement requirement, IProgress<float>? progress = null,
        CancellationToken cancellationToken = default)
        => (await InstallWithOutcomeAsync(requirement, progress, cancellationToken).ConfigureAwait(true)).Failure;

    /// <summary>The same install, its outcome saying whether a sign-in is what is missing.</summary>
    public static async Task<ModuleInstallOutcome> InstallWithOutcomeAsync(ModuleRequirement requirement, IProgress<float>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(requirement);
        var central = Central;
        if (central is null) return ModuleInstallOutcome.Failed("selbevex central isn't turned on — see Preferences ▸ Services.");
        if (!central.HasSignIn)
            return ModuleInstallOutcome.Failed("Sign in to selbevex central to install " + requirement.Name + ".", needsSignIn: true);
        string flc = requirement.Ref.ProductCode;
        int version = requirement.Facts is { LatestVersion: > 0 } facts ? facts.LatestVersion : requirement.Ref.Version;
        try
        {
            progress?.Report(0f);
            // The package is sealed to the account signed in now, whose key the sign-in stored.
            await RefreshKeyAsync(cancellationToken).ConfigureAwait(true);
            byte[] package = await central.DownloadModuleAsync(flc, version, cancellationToken).ConfigureAwait(true);
            progress?.Report(0.5f);
            var entry = await InstalledModules.Current.InstallAsync(package).ConfigureAwait(true);
            progress?.Report(1f);
            Console.WriteLine($"[modules] installed {entry.Name} ({entry.Flc}) v{entry.LatestCompatible} from the store");
            return ModuleInstallOutcome.Succeeded;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return ModuleInstallOutcome.Failed("Could not install " + requirement.Name + ": " + ServiceBase.Describe(ex));
        }
    }
}
