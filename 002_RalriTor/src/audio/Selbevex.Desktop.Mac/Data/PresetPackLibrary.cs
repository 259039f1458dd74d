using Selbevex.Core;
using Selbevex.Audio;

namespace RalriTor.Data;

/// <summary>
/// Keeps preset packs bound to the sound they are written for (§26.6).
///
/// <para>A pack is fit for a <b>shape</b>, not a place in a chain — its platform
/// coordinates say where each setting lives in the machine it was built against.
/// So this names the sound a pool holds: the target's own id for a module
/// (because a pack riding the <b>interface</b> fits every build of it), or the
/// format for a device today and an engine once that step has sealed.</para>
/// </summary>
public static class PresetPackLibrary
{
    /// <summary>Whether anything is installed that a pack could be for.</summary>
    public static bool AnyInstalled => InstalledModules.Current.PresetPacks().Count > 0;

    /// <summary>
    /// Every pack that fits <paramref name="targetTypeId"/>.
    ///
    /// <paramref name="device"/> and <paramref name="song"/> only sharpen the
    /// picture — an installed entry says which build a pack was tuned against,
    /// which beats anything this machine happens to be running.
    /// </summary>
    public static List<PresetPackListing> ListingsFor(string targetTypeId, ChainDevice device, Song song)
    {
        var listings = new List<PresetPackListing>();
        // A null target id is read as an empty one, so lookups and the target are built from the
        // same key.
        var pools = InstalledModules.Current.PresetPacksFor(targetTypeId ?? "");
        // With no pools the result is empty and TargetFor is never reached, so nothing is resolved
        // for a sound with no packs.
        if (pools.Count == 0) return listings;

        // The displayed target names the module by its own name when one is
        // installed, so "Selbevex FM (Interface)" reads as what it is.
        var named = pools.Select(p => p.TargetName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
        // The first pool with a non-blank TargetName supplies the recorded name. TargetFor falls
        // back to it only when nothing installed or running names the module.
        var target = TargetFor(targetTypeId ?? "", device, song, named);
        foreach (var entry in pools) listings.Add(PresetPackMath.Describe(entry, target));

        // The order follows the current culture and ignores case, so it can differ between
        // machines with different locales.
        listings.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        return listings;
    }

    /// <summary>
    /// <paramref name="targetTypeId"/> identifies it — an engine's id, an
    /// interface's <c>iface:</c> id, else a device's format. <paramref name="recordedName"/>
    /// is the name last said for it (the pool's own <c>Target.Name</c>), so
    /// naming a sound with no package behind it yet still gets said properly.
    ///
    /// The platform the reader holds for a sound — needed to place whatever a
    /// pack offers before anything is installed behind it (comparison, §26.6).
    ///
    /// <para>Every fact here comes off a package already on this machine, so
    /// resolving a preset never waits on a network. When nothing is installed
    /// behind <paramref name="targetTypeId"/> yet, the device that is actually
    /// running the sound stands in for the reader.</para>
    /// </summary>
    public static PresetPackTarget TargetFor(string targetTypeId, ChainDevice device, Song song,
                                             string recordedName = null)
    {
        var id = (targetTypeId ?? "").Trim();
        // Without a recorded name the trimmed id itself is what gets displayed.
        var name = string.IsNullOrWhiteSpace(recordedName) ? id : recordedName.Trim();

        if (PresetPackMath.Classify(id, out var moduleId) == PresetPackTargetKind.Module)
        {
            // Whatever is installed for this target names the version now in use.
            var installed = InstalledModules.Current.Entries.FirstOrDefault(
                e => !e.IsPresetPack && e.ModuleId == moduleId);
            if (installed != null)
            {
                // Prefers the latest compatible version and falls back to the last listed one.
                // With no versions at all this is null, giving no hash and a version of 0.
                var sealed_ = installed.FindVersion(installed.LatestCompatible) ?? installed.Versions.LastOrDefault();
                var shapes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var v in installed.Versions)
                {
                    var h = (v.InterfaceHash ?? "").Trim();
                    // Maps each interface hash to a version number. Blank hashes are skipped,
                    // hashes match regardless of case, and a later version with the same hash
                    // replaces an earlier one.
                    if (h.Length > 0) shapes[h] = v.N;
                }
                return new PresetPackTarget(
                    id,
                    string.IsNullOrWhiteSpace(installed.Name) ? name : installed.Name,
                    true,
                    sealed_?.InterfaceHash,
                    sealed_?.N ?? 0,
                    shapes);
            }

            // Not installed: only the running instance can stand in for it.
            var definitions = ModuleLibrary.AllDefinitions(song);
            var module = definitions.Find(d => d.Id == moduleId);
            if (module != null)
            {
                var closure = ModuleRegistry.CollectClosure(module, definitions);
                // Never below 1, so a missing device or a zero voice count still hashes as a
                // single voice.
                var voices = Math.Max(1, device?.MaxVoices ?? 1);
                // The first closure entry is passed apart from the rest.
                var hash = InterfaceHash.Compute(closure[0], closure.Skip(1).ToList(), voices);
                return new PresetPackTarget(
                    id,
                    string.IsNullOrWhiteSpace(module.Name) ? name : module.Name,
                    true, hash, 0, null);
            }
            // An unknown module is still returned, marked false and without a hash, so a listing
            // can be described anyway.
            return new PresetPackTarget(id, name, false, null, 0, null);
        }

        // Uses only the running device, and only when its resolved id matches the trimmed id
        // exactly and with case.
        if (device != null && string.Equals(PresetMath.ResolveTargetTypeId(device), id, StringComparison.Ordinal))
            return new PresetPackTarget(id,
                ModuleRegistry.DeviceDisplayName(device, song?.ModuleDefinitions),
                true,
                PresetPackExport.ShapeHash(id, device.MaxVoices), 0, null);

        var kind = PresetPackMath.Classify(id, out _);
        // The last fallback is marked true only when the id classifies as a device.
        return new PresetPackTarget(id, name, kind == PresetPackTargetKind.Device, null, 0, null);
    }

    /// <summary>
    /// <paramref name="presets"/>, grouped by where they originally came from —
    /// the owning package first, then any module pack, then by kind and name —
    /// so a loaded file separates "Selbevex Core presets" from "SelbeVex FM
    /// Interface presets" (§26.6). The split falls out of the facts each preset
    /// already carries. No intermediary projects those facts into a parallel
    /// model: the ownership read «PackageSeeds.Presets.OwnerOf» and the kind read
    /// «PresetLibrary.IsPackageOwned» are the one place each is said, and the
    /// grouping is the projector. The target names what was untagged (§26.1).
    /// </summary>
    public static List<PresetGroup> Grouped(IReadOnlyList<Preset> presets, string targetTypeId, ChainDevice device, Song song)
    {
        var listings = ListingsFor(targetTypeId, device, song);
        var byFlc = new Dictionary<string, PresetPackListing>(StringComparer.OrdinalIgnoreCase);
        // Listings sharing an Flc, ignoring case, keep the last one.
        foreach (var p in listings) byFlc[p.Flc] = p;
        var byId = new Dictionary<Guid, Preset>(presets.Count);
        // TryAdd keeps the first preset for a repeated Id rather than throwing.
        foreach (var p in presets) byId.TryAdd(p.Id, p);
        return PresetPackMath.Group(presets, id => PackageSeeds.Presets.OwnerOf(id),
                                    flc => byFlc.TryGetValue(flc, out var l) ? l : null,
                                    id => !PresetLibrary.IsPackageOwned(byId.TryGetValue(id, out var p) ? p : new Preset { Id = id }));
    }

    /// <summary>Remote packs fit for <paramref name="target"/>, via Selbevex Central.</summary>
    public static async Task<IReadOnlyList<Selbevex.Services.Providers.SelbevexCentral.PresetPackProduct>>
        PacksForAsync(string target, CancellationToken cancellationToken = default)
    {
        var central = ServiceHost.Registry?.Find("selbevex-central")
            as Selbevex.Services.Providers.SelbevexCentral.SelbevexCentralService;
        // Returns an empty list when there is no registry or the service is absent or of another
        // type.
        if (central == null) return Array.Empty<Selbevex.Services.Providers.SelbevexCentral.PresetPackProduct>();
        try
        {
            return await central.GetPresetPacksAsync(target, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Every failure, cancellation included, is logged and turned into an empty list, so
            // callers never see an exception here.
            Console.WriteLine($"[preset-packs] could not list packs for {target}: {e.Message}");
            return Array.Empty<Selbevex.Services.Providers.SelbevexCentral.PresetPackProduct>();
        }
    }
}
