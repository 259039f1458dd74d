using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Selbevex.Core;
using Selbevex.Services.Providers.SelbevexCentral;

namespace RalriTor.Data;

/// <summary>
/// Checks whether a newer build is out.
///
/// There is a feed per channel. A copy that includes betas reads both the
/// release and the beta feed and the offer is chosen from the two. A release
/// that does not include betas never reads the beta feed.
/// </summary>
public static class UpdateService
{
    /// <summary>The CDN carrying the build artefacts and the changelogs.</summary>
    const string CdnRoot = "https://cdn.studio-updates.example/studio/";
    const string ReleaseFeedUrl = CdnRoot + "changelog.json";
    const string BetaFeedUrl = CdnRoot + "beta/changelog.json";
    const string BetaAccessOverrideVariable = "SELBEVEX_UPDATE_BETA_ACCESS";

    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Whether this copy follows the beta channel: a beta, or a build whose
    /// version is not a plain release number.
    /// </summary>
    static bool TracksBetaChannel => AppVersion.IsBeta || !Changelog.TryParseVersion(AppVersion.Display, out _);

    /// <summary>
    /// The changes from this build up to <see cref="Offer"/>, newest first.
    /// </summary>
    public static IReadOnlyList<ChangelogEntry> WhatYouWouldGet { get; private set; } = Array.Empty<ChangelogEntry>();

    public static UpdateOffer? Offer { get; private set; }

    /// <summary>The version that is waiting, or null.</summary>
    public static string Available => Offer?.Version;

    /// <summary>Whether the waiting build is a beta, so the overlay can say so.</summary>
    public static bool OfferIsBeta => Offer?.IsBeta == true;

    /// <summary>
    /// The label of the waiting build, or "" when there is nothing to announce.
    /// Derived from the same <see cref="Offer"/> as <see cref="Available"/>.
    /// </summary>
    public static string AvailableLabel => Offer?.Label ?? "";

    /// <summary>Whether the last check included betas.</summary>
    public static bool BetasIncluded { get; private set; }

    /// <summary>When the waiting build was made. Null until a check has run.</summary>
    public static DateTime? ReleasedOn { get; private set; }

    /// <summary>True once a check against the server has completed.</summary>
    public static bool Checked { get; private set; }

    /// <summary>Why the last check failed, or null.</summary>
    public static string Failed { get; private set; }

    /// <summary>True when the offered version is an update for this one.</summary>
    public static bool UpdateAvailable => UpdateChannels.IsUpdate(Offer, AppVersion.Display);

    /// <summary>Whether this copy came off the beta channel.</summary>
    public static bool OnBetaChannel => AppVersion.IsBeta;

    /// <summary>"release" or "beta" about the waiting offer.</summary>
    public static string AvailableKind => !OfferIsBeta ? "release" : "beta";

    /// <summary>
    /// The newest build on the release feed, whether or not <see cref="Offer"/> is
    /// one.
    /// </summary>
    public static string NewestRelease { get; private set; }

    /// <summary>True while the request is in flight.</summary>
    public static bool Checking { get; private set; }

    /// <summary>Raised after a check completes, on success or failure.</summary>
    public static event Action Updated;

    static bool started;

    public static void EnsureChecked()
    {
        // Only the first call starts checking; CheckNowAsync checks again regardless.
        if (started)
            return;
        started = true;
        WatchSignIn();
        _ = CheckAsync();
    }

    public static Task CheckNowAsync() => CheckAsync();

    static SelbevexCentralService Central => ServiceHost.Started
        ? ServiceHost.Registry?.Find("selbevex-central") as SelbevexCentralService
        : null;

    /// <summary>
    /// Re-checks whenever the account's sign-in state changes, so a sign-in that
    /// arrives after the first check is still taken into account.
    /// </summary>
    static void WatchSignIn()
    {
        var central = Central;
        // If services are not up when this runs, sign-in changes are never watched for this
        // process.
        if (central == null)
            return;
        // signedIn lives in the closure, so only a real change in HasSignIn triggers a check.
        // Other state notifications are ignored.
        var signedIn = central.HasSignIn;
        central.StateChanged += service =>
        {
            var now = central.HasSignIn;
            if (now == signedIn)
                return;
            signedIn = now;
            _ = CheckAsync();
        };
    }

    /// <summary>
    /// Whether to offer betas. A copy on the beta channel always does. Otherwise
    /// an environment override decides, and failing that the account.
    /// </summary>
    static async Task<bool> IncludeBetasAsync()
    {
        if (TracksBetaChannel)
            return true;

        var over = Environment.GetEnvironmentVariable(BetaAccessOverrideVariable);
        // Only exactly "1" or "0" decides. Any other value falls through to the account.
        if (over == "1" || over == "0")
            return over == "1";

        var central = Central;
        if (central == null)
            return false;
        try
        {
            return await central.HasBetaAccessAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed lookup offers no betas; a later sign-in change re-checks.
            Console.WriteLine("[update] could not tell whether this account has beta access: " + ex.Message);
            return false;
        }
    }

    static async Task CheckAsync()
    {
        Exception failure = null;
        Checking = true;
        try
        {
            var betas = await IncludeBetasAsync().ConfigureAwait(false);

            // Each check uses its own client with the 20-second timeout.
            using var http = new HttpClient { Timeout = Timeout };

            async Task<string> Fetch(string url)
            {
                try
                {
                    return await http.GetStringAsync(url).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // One source failing is not fatal on its own. The first
                    // failure is kept in case nothing can be offered without it.
                    failure ??= ex;
                    Console.WriteLine("[update] " + url + ": " + ex.Message);
                    return null;
                }
            }

            // The requests run together. Fetch turns a failure into null instead of throwing, so
            // WhenAll completes and each missing source is handled below.
            var releaseFeed = Fetch(ReleasePackageFeed + PackageIndex);
            // A copy without betas does not look for them, so that request is never made.
            var betaFeed = betas ? Fetch(PackageFeedFor(true) + PackageIndex) : Task.FromResult<string>(null);
            // A copy that includes betas reads its changelog from the beta feed only.
            var changelog = Fetch(betas ? BetaFeedUrl : ReleaseFeedUrl);

            await Task.WhenAll(releaseFeed, betaFeed, changelog).ConfigureAwait(false);

            var entries = Changelog.Parse(changelog.Result);
            var release = UpdateChannels.NewestInPackageFeed(releaseFeed.Result);
            var beta = UpdateChannels.NewestInPackageFeed(betaFeed.Result);

            // Recorded before the fallback, so it stays null when the release package feed did not
            // answer.
            NewestRelease = release;
            // Tried first with true, then with the one-argument overload.
            if (release == null && !betas)
            {
                // The release package feed did not answer; fall back to the changelog.
                release = Changelog.Newest(entries, true) ?? Changelog.Newest(entries);
            }
            if (beta == null && betas)
            {
                // The beta package feed did not answer; fall back to the changelog.
                beta = Changelog.Newest(entries, false);
            }

            var choice = UpdateChannels.Choose(release, beta, betas);
            // An error surfaces only when nothing can be offered. If one source fails but an offer
            // is still chosen, Failed is cleared.
            if (choice == null && failure != null)
                throw failure;

            // After the ConfigureAwait(false) awaits above, these properties and Updated may be
            // set on a thread-pool thread rather than the caller's.
            Offer = choice;
            BetasIncluded = betas;
            // The overlay lists what the user gets by updating, newest first.
            WhatYouWouldGet = UpdateChannels.WhatYouWouldGet(entries,
                AppVersion.Display, Offer, true);
            ReleasedOn = DateOf(entries, Available);
            Failed = null;
        }
        catch (Exception ex)
        {
            Offer = null;
            WhatYouWouldGet = Array.Empty<ChangelogEntry>();
            Failed = ServiceBaseMessage(ex);
            Console.WriteLine("[update] " + ex.Message);
        }
        finally
        {
            // Checked becomes true on failure too, so it means a check finished, not that it
            // succeeded.
            Checking = false;
            Checked = true;
            Updated?.Invoke();
        }
    }

    static DateTime? DateOf(IEnumerable<ChangelogEntry> entries, string version)
    {
        if (version == null)
            return null;
        foreach (var entry in entries)
        {
            // The version must match exactly, and the date must parse invariantly; otherwise the
            // entry is skipped.
            if (entry.Version == version
                && DateTime.TryParse(entry.Date, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var d))
                return d;
        }
        return null;
    }

    /// <summary>
    /// The innermost exception's message, unwrapping what HttpClient and the
    /// services stack up around it, so that a refusal does not read the same as
    /// a server that is down.
    /// </summary>
    static string ServiceBaseMessage(Exception ex)
    {
        while (ex.InnerException != null)
            ex = ex.InnerException;
        return ex.Message;
    }

    /// <summary>The platform folder and installer suffix of this build's artefacts.</summary>
    static (string folder, string suffix) Artefact => ("osx-arm64-gl", ".dmg");

    /// <summary>
    /// Where the files for <paramref name="version"/> come from, in the order to
    /// try them. The beta folder comes first only when the offered build of
    /// that version is a beta.
    /// </summary>
    public static IReadOnlyList<string> DownloadCandidates(string version)
        => DownloadCandidates(version, Offer.HasValue && Offer.Value.Version == version && Offer.Value.IsBeta);

    /// <summary>
    /// Exact file in each channel, then each version folder, then the root. For example, "1.2.0"
    /// with a release first gives release/1.2.0/osx-arm64-gl/ralritor-1.2.0-osx-arm64-gl.dmg, then
    /// beta/…, release/1.2.0/, beta/1.2.0/, CdnRoot.
    /// </summary>
    static IReadOnlyList<string> DownloadCandidates(string version, bool betaFirst)
    {
        // Without a version, only the CDN root is left to open.
        if (string.IsNullOrEmpty(version))
            return new[] { CdnRoot };

        var (folder, suffix) = Artefact;
        var build = "ralritor-" + version + "-" + folder + suffix;
        var first = betaFirst ? "beta/" : "release/";
        var second = betaFirst ? "release/" : "beta/";

        return new[]
        {
            CdnRoot + first + version + "/" + folder + "/" + build,
            CdnRoot + second + version + "/" + folder + "/" + build,
            CdnRoot + first + version + "/",
            CdnRoot + second + version + "/",
            CdnRoot,
        };
    }

    const string FeedOverrideVariable = "SELBEVEX_UPDATE_FEED";

    /// <summary>
    /// Where Velopack looks for a newer build: the offer's channel, or this
    /// copy's own when nothing is offered. The feed override variable wins.
    /// </summary>
    public static string PackageFeed
    {
        get
        {
            var over = Environment.GetEnvironmentVariable(FeedOverrideVariable);
            return string.IsNullOrEmpty(over)
                ? PackageFeedFor(Offer?.IsBeta ?? TracksBetaChannel)
                : over;
        }
    }

    /// <summary>The release feed, for a copy that is on a beta right now.</summary>
    public static string ReleasePackageFeed
    {
        get
        {
            var over = Environment.GetEnvironmentVariable(FeedOverrideVariable);
            // The override also replaces the release feed, so with it set a switch reads the same
            // feed as an update.
            return string.IsNullOrEmpty(over) ? PackageFeedFor(false) : over;
        }
    }

    static string PackageFeedFor(bool beta)
        => CdnRoot + (beta ? "beta/" : "release/") + "feed/" + Artefact.folder + "/";

    /// <summary>
    /// For example, "releases.osx-arm64-gl.json".
    /// </summary>
    static string PackageIndex => "releases." + Artefact.folder + ".json";

    /// <summary>Opens the download of the waiting version.</summary>
    public static Task OpenDownloadAsync()
        => OpenDownloadAsync(DownloadCandidates(Available));

    /// <summary>
    /// Opens a release build even from a beta.
    /// </summary>
    public static Task OpenReleaseDownloadAsync(string version)
        => OpenDownloadAsync(DownloadCandidates(version, betaFirst: false));

    static async Task OpenDownloadAsync(IReadOnlyList<string> candidates)
    {
        // A short timeout: these are HEAD checks, and the last candidate is
        // opened without one.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        // Stops one short: the last candidate is opened unprobed. DownloadCandidates always
        // returns at least one entry.
        for (var i = 0; i < candidates.Count - 1; i++)
        {
            try
            {
                // HEAD confirms a file is deployed without downloading it here.
                using var request = new HttpRequestMessage(HttpMethod.Head, candidates[i]);
                using var response = await http.SendAsync(request).ConfigureAwait(true);
                if (response.IsSuccessStatusCode)
                {
                    ServicesTabOpen(candidates[i]);
                    return;
                }
                // Not there under this name. Move on.
            }
            catch (Exception)
            {
                // Unreachable by that route; try the next.
            }
        }

        ServicesTabOpen(candidates[candidates.Count - 1]);
    }

    static void ServicesTabOpen(string url)
        => ServicesTab.OpenUrl(url);
}
