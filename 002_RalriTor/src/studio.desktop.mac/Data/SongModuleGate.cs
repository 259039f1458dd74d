/*
 * Decides, for each store module device a song references, whether it can play, and otherwise
 * clears it and records a bypass reason key that the badge and tooltip methods turn into text.
 * ResolveAsync reads store facts and resolves requirements, opening listen grants where a
 * requirement wants one and resolving again if any opened. Apply then materializes or bypasses
 * each device and records its credit. Failed listen fetches are remembered per product code for
 * fifteen minutes, and RenewListenGrantsAsync skips codes still inside that window.
 */
using Selbevex.Core;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Selbevex.Services;

namespace RalriTor.Data;

public static class SongModuleGate
{
    static readonly TimeSpan ListenRetry = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Keys are product codes compared case-insensitively; each value is the earliest time another
    /// listen fetch is allowed.
    /// </summary>
    static readonly Dictionary<string, DateTimeOffset> listenRetryAfter =
        new(StringComparer.OrdinalIgnoreCase);

    public static bool UsesStoreModules(Song song)
    {
        // Returns true as soon as one device is yielded, without enumerating the rest.
        foreach (var _ in SongModules.ReferencedDevices(song)) return true;
        return false;
    }

    public static async Task<ModuleRequirementSet> ResolveAsync(Song song,
        CancellationToken cancellationToken = default)
    {
        if (song is null || !UsesStoreModules(song)) return ModuleRequirementSet.Empty;

        await InstalledModules.Current.PrepareAsync();
        var facts = await ModuleStoreClient.FactsAsync(cancellationToken: cancellationToken);
        var resolved = ModuleResolver.Resolve(song, facts, ModuleStoreClient.SignedIn, AppVersion.Display);
        // The song is resolved a second time only when at least one grant opened, so the result
        // reflects the new listen sessions.
        if (await OpenListenGrantsAsync(resolved, cancellationToken))
            resolved = ModuleResolver.Resolve(song, facts, ModuleStoreClient.SignedIn, AppVersion.Display);
        return resolved;
    }

    static async Task<bool> OpenListenGrantsAsync(ModuleRequirementSet? requirements,
        CancellationToken cancellationToken)
    {
        bool opened = false;
        // A null set yields no work, and codes with an already open session are skipped; unlike
        // RenewListenGrantsAsync, the retry window is not checked here.
        foreach (var requirement in requirements?.Modules ?? [])
            if (requirement.WantsListenGrant && !ListenSessions.Current.IsOpen(requirement.Ref.ProductCode))
                opened |= await OpenListenGrantAsync(requirement.Ref.ProductCode, cancellationToken);
        return opened;
    }

    public static async Task<bool> OpenListenGrantAsync(string flc,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await OpenListenGrantCoreAsync(flc, cancellationToken);
            return true;
        }
        catch (Exception ex) when (ex is SealedPackageException or HttpRequestException
            or InvalidOperationException or OperationCanceledException)
        {
            // Only the four listed exception types are caught, and others reach the caller. A null
            // code is stored under the empty string.
            listenRetryAfter[flc ?? ""] = DateTimeOffset.UtcNow + ListenRetry;
            Console.WriteLine($"[modules] no listen copy of {flc}: {ex.Message}");
            return false;
        }
    }

    static async Task OpenListenGrantCoreAsync(string flc, CancellationToken cancellationToken)
    {
        var grant = await ListenPackages.FetchAsync(flc, cancellationToken);
        ListenSessions.Current.Open(grant.Package, grant.SessionId, grant.Expires);
        // A successful fetch clears any earlier retry window for that code.
        listenRetryAfter.Remove(flc ?? "");
    }

    static bool MayFetchListen(string flc)
    {
        // A failure at 10:00 sets the limit to 10:15, so a check at 10:14 returns false and one at
        // 10:15 returns true.
        return !listenRetryAfter.TryGetValue(flc ?? "", out var after)
            || DateTimeOffset.UtcNow >= after;
    }

    public static async Task<int> RenewListenGrantsAsync(Song song,
        CancellationToken cancellationToken = default)
    {
        if (song is null || !UsesStoreModules(song)) return 0;
        // Expired sessions are dropped first so IsOpen below treats them as closed.
        ListenSessions.Current.DropExpired();

        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var device in SongModules.ReferencedDevices(song))
        {
            var flc = device.Ref.ProductCode;
            var perms = device.Ref.Permissions ?? new ModulePermissions();
            // Devices already licensed to hear, installed, with an open session, or still inside
            // the retry window need no grant.
            if (perms.LicenceToHear || InstalledModules.Current.IsInstalled(flc)
                || ListenSessions.Current.IsOpen(flc) || !MayFetchListen(flc)) continue;
            wanted.Add(flc);
        }
        if (wanted.Count == 0) return 0;

        // Each code is tried once and the result is ignored; ApplyListenGrants then bypasses the
        // devices whose grant did not open.
        foreach (var flc in wanted)
            await OpenListenGrantAsync(flc, cancellationToken);
        return ApplyListenGrants(song, wanted);
    }

    public static int ApplyListenGrants(Song song, System.Collections.Generic.ICollection<string>? codes)
    {
        if (song is null || codes is null || codes.Count == 0) return 0;
        int changed = 0;
        foreach (var device in SongModules.ReferencedDevices(song))
        {
            bool wanted = false;
            // Case-insensitive linear scan of the requested codes.
            foreach (var code in codes)
                if (string.Equals(code, device.Ref.ProductCode, StringComparison.OrdinalIgnoreCase))
                { wanted = true; break; }
            if (!wanted) continue;

            string? was = device.BypassReason;
            if (ListenSessions.Current.TryMaterialize(device, out var listenFailure))
            {
                device.BypassReason = null;
            }
            else
            {
                Console.WriteLine($"[modules] {listenFailure}");
                // On failure the device's contents are cleared, so nothing of the module remains
                // in the chain.
                device.Components.Clear();
                device.Wires.Clear();
                device.SubDevices.Clear();
                device.BypassReason = "listen-unavailable";
            }
            // Counts devices whose reason changed in either direction, such as "not-installed"
            // becoming null.
            if (device.BypassReason != was) changed++;
        }
        return changed;
    }

    public static int Apply(Song song, ModuleRequirementSet requirements)
    {
        if (song is null) return 0;
        var byCode = new Dictionary<string, ModuleRequirement>(StringComparer.OrdinalIgnoreCase);
        // With duplicate product codes, the later requirement wins.
        foreach (var m in requirements?.Modules ?? [])
            byCode[m.Ref.ProductCode] = m;

        int bypassed = 0;
        foreach (var device in SongModules.ReferencedDevices(song))
        {
            var reference = device.Ref;
            // A device with no matching requirement gets null, which Materialize accepts.
            byCode.TryGetValue(reference.ProductCode, out var requirement);

            if (Materialize(device, requirement, out var reason))
                device.BypassReason = null;
            else
            {
                device.Components.Clear();
                device.Wires.Clear();
                device.SubDevices.Clear();
                // An unsatisfied requirement leaves reason null, so the requirement's own
                // ReasonKey is used, then "not-installed".
                device.BypassReason = reason ?? requirement?.ReasonKey ?? "not-installed";
                bypassed++;
            }
            // Credit is recorded for every device, bypassed or not, before modules are pruned from
            // the credits.
            RecordCredit(song, device.Ref);
        }
        SongCredits.PruneModules(song);
        return bypassed;
    }

    /// <summary>
    /// Checks in order: an open listen session for an uninstalled module, a requirement wanting a
    /// listen grant, an unsatisfied requirement, the installed entry, the access decision, and
    /// finally materializing the pinned version.
    /// </summary>
    static bool Materialize(ChainDevice device, ModuleRequirement requirement, out string? reasonKey)
    {
        reasonKey = null;
        var flc = device.Ref.ProductCode;

        if (!InstalledModules.Current.IsInstalled(flc) && ListenSessions.Current.IsOpen(flc))
        {
            if (ListenSessions.Current.TryMaterialize(device, out var listenFailure))
                return true;
            Console.WriteLine($"[modules] {flc}: {listenFailure}");
            reasonKey = "listen-unavailable";
            return false;
        }

        if (requirement is { WantsListenGrant: true })
        {
            reasonKey = "listen-unavailable";
            return false;
        }

        if (requirement != null && requirement.State != ModuleResolutionState.Satisfied)
            return false;

        var entry = InstalledModules.Current.Find(flc);
        if (entry is null) { reasonKey = "not-installed"; return false; }

        var decision = ModuleAccess.Decide(device.Ref, entry.Grant, ModuleStoreClient.SignedIn);
        if (!decision.CanHear) { reasonKey = decision.Reason; return false; }

        if (!InstalledModules.Current.TryMaterialize(device, out var failure))
        {
            Console.WriteLine($"[modules] {device.Ref.ProductCode}: {failure}");
            reasonKey = "version-not-installed";
            return false;
        }
        return true;
    }

    public static void RecordCredit(Song song, ModuleRef? reference)
    {
        if (song is null || reference is null || string.IsNullOrWhiteSpace(reference.ProductCode)) return;
        // Missing permissions fall back to the FreeForever tier.
        var tier = (LicenceTier)(reference.Permissions?.UsageTier ?? (int)LicenceTier.FreeForever);
        SongCredits.RecordModule(song, SongCredits.CreditFor(
            reference, LicenceInfo.ShortName(tier), ModuleStoreClient.PageUrl(reference.ProductCode)));
    }

    public static string? BadgeFor(ChainDevice device)
    {
        if (device?.BypassReason is null) return null;
        // Unknown keys map to a plain "bypassed", and a missing Ref shows version 0.
        return device.BypassReason switch
        {
            "not-installed"          => "not installed · bypassed",
            "version-not-installed"  => $"v{device.Ref?.Version ?? 0} missing · bypassed",
            "removed"                => "removed by selbevex central",
            "licence-required"       => "needs licence · bypassed",
            "sign-in-to-verify"      => "sign in to verify",
            "entitlement-expired"    => "licence unverified · bypassed",
            "needs-newer-studio"     => "needs a newer studio",
            "listen-unavailable"     => "no listen copy · bypassed",
            _                        => "bypassed",
        };
    }

    public static string? ListenBadgeFor(ChainDevice device)
    {
        // "listen only" shows only for a playing device whose module is not installed but has an
        // open listen session.
        if (device?.Ref is null || device.BypassReason is not null
            || InstalledModules.Current.IsInstalled(device.Ref.ProductCode)
            || !ListenSessions.Current.IsOpen(device.Ref.ProductCode)) return null;
        return "listen only";
    }

    public static string? ListenBadgeTooltipFor(ChainDevice device)
        => Selbevex.Core.ModuleWording.Reason(
            "listen-session", device?.Ref?.Name ?? device?.Name ?? "", device?.Ref?.AuthorName ?? "", 0);

    /// <summary>
    /// The grace period is passed as whole days, truncating any fraction.
    /// </summary>
    public static string? BadgeTooltipFor(ChainDevice device)
        => device?.BypassReason is { } reason
            ? ModuleWording.Reason(reason, device.Ref?.Name ?? device.Name,
                device.Ref?.AuthorName ?? "", (int)ModuleAccess.Grace.TotalDays)
            : null;

    public static ModuleVersionOffer OfferFor(ChainDevice device)
    {
        var reference = device?.Ref;
        if (reference is null) return ModuleVersionOffer.None;
        var entry = InstalledModules.Current.Find(reference.ProductCode);
        // Without an installed entry no version offer is made.
        return entry?.Offer(reference.Version, reference.PinPolicy) ?? ModuleVersionOffer.None;
    }

    public static string? UpgradeBadgeFor(ChainDevice device) => OfferFor(device).Badge;

    public static string? UpgradeTooltipFor(ChainDevice device) => OfferFor(device).Tooltip;
}
