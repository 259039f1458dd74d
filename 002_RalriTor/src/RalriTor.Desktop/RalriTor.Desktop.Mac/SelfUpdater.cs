using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Selbevex.Core;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace RalriTor.Data;

/// <summary>
/// Updates this build in place through Velopack.
///
/// Velopack stages the next version, and on exit starts its updater, which
/// swaps the files and relaunches this process.
///
/// The download and install are separate steps: the build is staged first
/// and only applied once this process exits.
/// </summary>
public static class SelfUpdater
{
    public enum Stage { Idle, Downloading, Ready, Failed }

    public static Stage State { get; private set; } = Stage.Idle;
    public static int Percent { get; private set; }
    public static string Error { get; private set; }
    public static string ReadyVersion { get; private set; }
    public static event Action Changed;

    static UpdateManager manager;
    static VelopackAsset pending;
    /// <summary>
    /// Nullable so the check runs once per process. The cached answer is kept, including false
    /// after an exception.
    /// </summary>
    static bool? installed;
    static bool pendingIsSwitch;

    /// <summary>
    /// Whether this copy runs where Velopack can replace it: Velopack must say
    /// it installed this copy, and the app must not be running from a
    /// translocated path that could not be resolved.
    /// </summary>
    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types",
        Justification = "Velopack throws varied exceptions when it is not installed. Treat them all as not installed.")]
    public static bool CanSelfUpdate
    {
        get
        {
            if (installed == null)
            {
                try
                {
                    // This manager only answers IsInstalled and is then dropped; downloads build
                    // their own from the chosen feed.
                    installed = new UpdateManager(new SimpleWebSource("https://cdn.studio-updates.example/"))
                        .IsInstalled
                        && !MacTranslocation.Unresolved;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[update] could not tell whether Velopack installed this copy: " + ex.Message);
                    installed = false;
                }
            }
            return installed.Value;
        }
    }

    /// <summary>
    /// Fetches the newest build into Velopack's staging directory. Applying on
    /// the following exit is what actually replaces the files.
    /// </summary>
    public static Task DownloadAsync(string version)
    {
        // Once a build is staged, further calls do nothing until the process exits. An empty
        // version also does nothing.
        if (string.IsNullOrEmpty(version) || State == Stage.Ready)
            return Task.CompletedTask;

        return DownloadFromAsync(UpdateService.PackageFeed, version, options: null, isSwitch: false);
    }

    /// <summary>One download routine for every way of ending up on a new build: the
    /// version the update check found, and the release a beta moves back to. The
    /// status and the manager are shared, since only one build can be staged at a
    /// time.</summary>
    static async Task DownloadFromAsync(string feed, string what,
        UpdateOptions options, bool isSwitch)
    {
        // Only one download runs at a time. A switch may replace a build that is already staged;
        // an ordinary download may not.
        if (!CanSelfUpdate || State == Stage.Downloading || (State == Stage.Ready && !isSwitch))
            return;

        // Velopack reports progress from its own task, so progress changes are
        // posted back to the context this download was started on.
        var context = SynchronizationContext.Current;
        // With no context, the change and Changed run on whichever thread Velopack reports
        // progress from.
        void Do(Action change)
        {
            if (context == null)
            {
                change();
                Changed?.Invoke();
                return;
            }
            context.Post(_ => { change(); Changed?.Invoke(); }, null);
        }

        // The previously staged build is cleared before anything is fetched. A failed or empty
        // check therefore leaves nothing to apply, and ApplyOnExit returns false.
        manager = null;
        pending = null;
        pendingIsSwitch = false;
        Set(Stage.Downloading, 0, null);

        Console.WriteLine("[update] downloading " + what + " from " + feed);

        try
        {
            var candidate = new UpdateManager(new SimpleWebSource(feed), options);
            // ConfigureAwait(true) keeps the code after each await on the starting context when
            // there is one. The Set calls below rely on that, since they raise Changed directly.
            var info = await candidate.CheckForUpdatesAsync().ConfigureAwait(true);
            // A null result means the feed offered nothing to move to. It is reported as Failed,
            // not Idle, so the user sees a message.
            if (info == null)
            {
                Set(Stage.Failed, 0, isSwitch
                    ? "The release isn't available to download right now. Try again in a few minutes."
                    : "The update for " + what + " isn't available yet. Try again in a few minutes.");
                return;
            }

            // last starts at -1 so the first report, even 0, is posted. A repeated percentage is
            // dropped so the context is not flooded with identical posts.
            var last = -1;
            await candidate.DownloadUpdatesAsync(info, percent =>
            {
                if (percent == last)
                    return;
                last = percent;
                Do(() => Percent = percent);
            }).ConfigureAwait(true);

            // manager and pending are set only after the download has finished, so ApplyOnExit
            // never receives an asset that is still being fetched.
            manager = candidate;
            pending = info.TargetFullRelease;
            pendingIsSwitch = isSwitch;

            ReadyVersion = info.TargetFullRelease.Version.ToString();
            Console.WriteLine("[update] " + ReadyVersion + " downloaded; installs on restart");

            Set(Stage.Ready, 100, null);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[update] download failed: " + ex);
            Set(Stage.Failed, 0, "The update could not be downloaded (" + ex.Message + ").");
        }
    }

    /// <summary>
    /// Changes which release a copy updates from by staging the full release.
    /// <para>
    /// The release may be numbered lower than this build, so the manager is
    /// told a downgrade is allowed. It happens only because the user asked for it.
    /// </para>
    /// </summary>
    public static Task SwitchToReleaseAsync()
        => DownloadFromAsync(UpdateService.ReleasePackageFeed, "the release",
            new UpdateOptions { AllowVersionDowngrade = true }, isSwitch: true);

    /// <summary>
    /// Hands the downloaded build to Velopack. It starts its updater once the
    /// process has exited, swaps the files, and launches us again.
    /// </summary>
    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types",
        Justification = "Applying is best-effort and must leave this running build untouched.")]
    public static bool ApplyOnExit()
    {
        // All three are set together only by a completed download, so any other state has nothing
        // to hand over.
        if (State != Stage.Ready || manager is null || pending is null)
            return false;

        try
        {
            // Only a switch deletes local packages; an ordinary update leaves the directory as it
            // is.
            if (pendingIsSwitch)
                RemoveNewerPackages(pending.Version.ToString());

            var args = Environment.GetCommandLineArgs();
            // The first element is the executable itself, so only the user's arguments are passed
            // on. For example, ["/app/RalriTor", "--x"] relaunches with ["--x"].
            var relaunchArgs = args.Length > 1 ? args[1..] : Array.Empty<string>();

            manager.WaitExitThenApplyUpdates(pending, false, true, relaunchArgs);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[update] could not start the updater: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Deletes the local packages that a switch to <paramref name="target"/>
    /// leaves behind, so they cannot be re-applied over it.
    /// </summary>
    static void RemoveNewerPackages(string target)
    {
        try
        {
            var locator = VelopackLocator.Current;
            var packagesDir = locator.PackagesDir;
            if (string.IsNullOrEmpty(packagesDir))
                return;

            var local = new List<(string, string)>();
            foreach (var asset in locator.GetLocalPackages())
                local.Add((asset.FileName, asset.Version.ToString()));

            foreach (var file in ReleaseSwitch.PackagesToRemove(local, target))
            {
                // Each file is deleted on its own, so one file that cannot be removed does not
                // stop the rest.
                try
                {
                    File.Delete(Path.Combine(packagesDir, file));
                    Console.WriteLine("[update] removed " + file + " so it cannot be re-applied over " + target);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[update] could not remove " + file + ": " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[update] could not tidy the packages directory: " + ex.Message);
        }
    }

    /// <summary>
    /// Raises Changed on the calling thread directly, unlike progress, which goes through Do.
    /// </summary>
    static void Set(Stage stage, int percent, string error)
    {
        State = stage;
        Percent = percent;
        Error = error;
        Changed?.Invoke();
    }
}
