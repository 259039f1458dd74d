using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Selbevex.Core;
using Selbevex.Services;
using Selbevex.Services.Providers.SelbevexCentral;

namespace RalriTor.Data;

/// <summary>
/// Brings a signed-in studio in step with the user's missing / stale / revoked modules at
/// launch (spec 023 — "in-app module updates"), so a returning learner no longer clicks
/// Install ten times.
///
/// Every call here is deliberately quiet: no dialogs, no progress UI. It refuses to run at
/// all unless it can PROVE it is talking to the central store over a real session — a LAN
/// install server or an anonymous launch must never install anything (spec 020, item 5).
/// Call it from the Designer BEFORE FLC enforcement so a revoked module is never punished
/// for something it is about to be uninstalled for.
/// </summary>
public static class ModuleSync
{
    public enum ModuleState
    {
        /// <summary>Latest compatible version installed and up to date.</summary>
        Current,
        /// <summary>Entitled, but not installed.</summary>
        Missing,
        /// <summary>Installed, but behind the latest compatible version — or its encrypted copy
        /// is stamped with an older key version than the one the store is issuing now
        /// (spec 020, item 3: "keys need to be reminted"). The explode chokepoint refuses such
        /// a library; the only remedy is to download a freshly minted copy.</summary>
        Stale,
        /// <summary>The entitlement was revoked — uninstall the local copy.</summary>
        Revoked
    }

    public sealed class ModuleJob
    {
        public string Flc { get; init; } = "";
        public string Name { get; init; } = "";
        public ModuleState State { get; set; }
        public int Progress { get; set; }
        public bool Done { get; set; }
        public string? Error { get; set; }
        public bool NeedsWork => State is ModuleState.Missing or ModuleState.Stale or ModuleState.Revoked;
    }

    /// <summary>Work out what needs to happen. Empty (and silent) unless the store is
    /// reachable and this user has sign-in credentials; a transient failure also returns
    /// empty rather than guessing that something should be uninstalled (spec 019, item 11).</summary>
    public static async Task<List<ModuleJob>> Plan(CancellationToken cancellationToken = default)
    {
        var jobs = new List<ModuleJob>();
        var central = ModuleStoreClient.Central;
        // Connecting counts as not proven, the same as Disconnected or Failed, so a launch that
        // races the sign-in plans nothing rather than installing early.
        if (central is null || central.State is ServiceConnectionState.Disconnected or ServiceConnectionState.Connecting or ServiceConnectionState.Failed)
        {
            return jobs;
        }

        // Spec 020, item 3: entitlements now carry signing keys, so the session key must be
        // fresh before the module list is read — a locally held copy is only written when
        // its key is later than the one already on disk.
        await ModuleStoreClient.RefreshKeyAsync(cancellationToken).ConfigureAwait(true);

        ModuleEntitlements entitlements;
        try
        {
            entitlements = await central.GetModuleEntitlementsAsync(forceRefresh: true, cancellationToken)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // No cache to fall back to (a real error overrides it — spec 019 item 11).
            System.Console.WriteLine("[modules] could not read your module licences: " + ex.Message);
            return jobs;
        }
        // Only an empty list that also carries an error is treated as a failed read; rows returned
        // alongside an error are still planned.
        if (entitlements.Rows.Count == 0 && entitlements.Error is not null)
        {
            return jobs;
        }

        foreach (var entry in entitlements.Rows)
        {
            var installed = InstalledModules.Current.Find(entry.Flc);
            ModuleState state;
            if (entry.Revoked)
            {
                // A revoked entitlement with no local copy needs no work, so it is reported as
                // Current; only an installed copy turns into an uninstall.
                state = installed is null ? ModuleState.Current : ModuleState.Revoked;
            }
            else if (installed is null)
            {
                // The user's own Uninstall is final (spec 015): a module removed on purpose
                // is never pulled straight back down by an entitlement.
                if (InstalledModules.Current.WasRemovedOnPurpose(entry.Flc))
                {
                    // No job at all is added here, not even a Current one, so Run never sees a
                    // module the user removed.
                    continue;
                }
                state = ModuleState.Missing;
            }
            else
            {
                // Spec 020, item 3: a library whose cached encrypted copy is stamped with an
                // older key version than the store is issuing is Stale too — InstallAsync
                // re-downloads it with the floor from this same session and refuses a lesser
                // one ("keys need to be reminted").
                var libraryOutdated = entry.KeyVersion > 0 && installed.KeyVersion != entry.KeyVersion;
                state = installed.LatestCompatible < entry.LatestVersion || libraryOutdated
                    ? ModuleState.Stale
                    : ModuleState.Current;
            }
            // A module that is not installed yet has no local name, so its Flc stands in as the
            // display name.
            jobs.Add(new ModuleJob { Flc = entry.Flc, Name = installed?.Name ?? entry.Flc, State = state });
        }
        return jobs;
    }

    /// <summary>Run the jobs one at a time. Installing re-validates the session on the
    /// spot (the centre stays affirmative) and re-checks the entitlement live; a module
    /// that fails to download is left alone and retried next launch. <paramref name="changed"/>
    /// fires after every step so a running Building Catalog can refresh its buttons.</summary>
    public static async Task Run(
        IReadOnlyList<ModuleJob> jobs,
        Action? changed = null,
        CancellationToken cancellationToken = default)
    {
        if (jobs is null)
        {
            return;
        }
        foreach (var job in jobs)
        {
            // Cancellation is only checked between jobs; an install already running gets the token
            // itself.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            if (!job.NeedsWork)
            {
                continue;
            }
            // An uninstall is purely local, so it finishes at once and jumps straight to 100.
            if (job.State == ModuleState.Revoked)
            {
                InstalledModules.Current.Uninstall(job.Flc);
                job.Done = true;
                job.Progress = 100;
                changed?.Invoke();
                continue;
            }

            var progress = new Progress<float>(f =>
            {
                // The cast truncates, so 0.427 shows as 42, and anything reported outside 0–1 is
                // pinned to 0 or 100.
                job.Progress = (int)Math.Clamp(f * 100f, 0f, 100f);
                changed?.Invoke();
            });
            // Stale jobs are also described as not installed, so a stale copy goes through the
            // same download path as a missing one.
            var requirement = new ModuleRequirement(
                new ModuleRef { ProductCode = job.Flc, Name = job.Name },
                ModuleResolutionState.NotInstalled,
                new ModuleStoreFacts { Flc = job.Flc, Entitled = true },
                WantsDownload: true,
                Reason: "not-installed");
            // A null error means success. A failed job keeps its Missing or Stale state, so it
            // still counts as needing work on the next Plan.
            job.Error = await ModuleStoreClient.InstallAsync(requirement, progress, cancellationToken).ConfigureAwait(true);
            if (job.Error is null)
            {
                job.State = ModuleState.Current;
            }
            // Done is set whether or not the install failed; callers must check Error to tell the
            // two apart.
            job.Done = true;
            job.Progress = 100;
            changed?.Invoke();
        }
        // Final tick so a panel that finished its last job repaints Ready.
        changed?.Invoke();
    }

    /// <summary>Plans and runs the launch sync quietly, logging each module that failed and
    /// reloading the installed list afterwards. Any failure returns an empty list.</summary>
    public static async Task<List<ModuleJob>> SyncAsync(CancellationToken cancellationToken = default)
    {
        var none = new List<ModuleJob>();
        try
        {
            // ConfigureAwait(true) resumes on the captured context, which is the game thread when
            // GameThreadSyncContext is installed.
            var jobs = await Plan(cancellationToken).ConfigureAwait(true);
            // Spec 020, item 1 — clean-build migration: modules an older build installed but
            // never recorded in its own sidecar baseline are stamped NOW, before the user can
            // remove or unsubscribe one of them, so they fall back to Missing instead of
            // vanishing through "unknown provenance" (ModuleUpdateCheck.BaselineInstalled).
            ModuleUpdateCheck.BaselineInstalled();

            var needs = jobs.Count(j => j.NeedsWork);
            if (needs == 0)
            {
                return jobs;
            }
            System.Console.WriteLine($"[modules] sync: {needs} of {jobs.Count} module(s) need work");
            await Run(jobs, cancellationToken: cancellationToken).ConfigureAwait(true);
            foreach (var job in jobs)
            {
                if (job.Error is not null)
                {
                    System.Console.WriteLine($"[modules] sync: {job.Name} ({job.Flc}) failed: {job.Error}");
                }
            }
            // The installed list is reloaded only after work ran; a sync with nothing to do leaves
            // it as it was.
            InstalledModules.Current.Reload();
            return jobs;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine("[modules] sync failed: " + ex.Message);
            // A fresh empty list looks the same as an unreachable store, so an empty result never
            // means "all current".
            return none;
        }
    }
}
