using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>What a preset pack's target type id names.</summary>
public enum PresetPackTargetKind
{
    /// <summary>No target named.</summary>
    None,
    /// <summary>A user or store module, "user." and its definition id.</summary>
    Module,
    /// <summary>A module interface shared by builds, "iface:" and its hash.</summary>
    Interface,
    /// <summary>A device of the program's own, by its format ("device.name" or a built-in module type).</summary>
    Device,
}

/// <summary>Presets shown together in the preset browser: a pack's, a package's own, or yours.</summary>
public sealed class PresetGroup
{
    public string Name { get; init; } = "";
    public List<Preset> Presets { get; init; } = [];
    /// <summary>The preset pack the presets came in; null for presets of no pack.</summary>
    public PresetPackListing? Pack { get; init; }
    /// <summary>Whether the presets came in a preset pack.</summary>
    public bool IsPack => Pack is not null;
    /// <summary>Whether the presets came with a package, so they are applied but never packed again as your own.</summary>
    public bool IsLent { get; init; }
}

/// <summary>
/// Preset packs as the browser shows them: what a pack's target id names, a pack described against the target as it
/// is here (ready, made for an older build, or missing its module), and presets grouped by where they came from.
/// </summary>
public static class PresetPackMath
{
    private const string ModulePrefix = "user.";
    private const string InterfacePrefix = "iface:";

    /// <summary>What a target id names; for a module, its definition id.</summary>
    public static PresetPackTargetKind Classify(string? targetTypeId, out Guid moduleId)
    {
        moduleId = Guid.Empty;
        var id = (targetTypeId ?? "").Trim();
        if (id.Length == 0) return PresetPackTargetKind.None;
        if (id.StartsWith(ModulePrefix, StringComparison.Ordinal))
            return Guid.TryParse(id[ModulePrefix.Length..], out moduleId) ? PresetPackTargetKind.Module : PresetPackTargetKind.Device;
        return id.StartsWith(InterfacePrefix, StringComparison.Ordinal) ? PresetPackTargetKind.Interface : PresetPackTargetKind.Device;
    }

    /// <summary>An installed pack described against its target as resolved here.</summary>
    public static PresetPackListing Describe(InstalledModuleEntry entry, PresetPackTarget target)
    {
        var madeAgainst = entry.FindVersion(entry.LatestCompatible)?.InterfaceHash?.Trim() ?? "";
        int madeFor = 0;
        if (madeAgainst.Length > 0 && target.VersionsByInterface?.TryGetValue(madeAgainst, out var version) == true) madeFor = version;
        bool sameBuild = madeAgainst.Length == 0 || target.InterfaceHash is null
                         || string.Equals(madeAgainst, target.InterfaceHash, StringComparison.OrdinalIgnoreCase);
        bool stale = target.Resolved && !sameBuild && madeFor > 0 && madeFor < target.Version;
        var targetName = target.Name.Length > 0 ? target.Name : entry.TargetName ?? target.TypeId;
        string? warning = !target.Resolved ? $"Install {targetName} to use these presets."
            : stale ? $"Made for v{madeFor} of {targetName}; this is v{target.Version}. Controls added since keep their values."
            : !sameBuild ? $"Made for another build of {targetName}: some values may not find their controls."
            : null;
        return new PresetPackListing
        {
            Flc = entry.Flc,
            Name = entry.Name,
            AuthorName = entry.AuthorName,
            TargetTypeId = string.IsNullOrWhiteSpace(entry.TargetTypeId) ? target.TypeId : entry.TargetTypeId,
            TargetName = targetName,
            PresetCount = PresetCountOf(entry),
            TargetPresent = target.Resolved,
            State = !target.Resolved ? "Needs " + targetName : stale ? "Older build" : !sameBuild ? "Other build" : "Ready",
            Stale = stale,
            MadeForVersion = madeFor,
            Warning = warning,
        };
    }

    /// <summary>
    /// The presets in groups: each package's own presets first, then each preset pack's, then yours, each kind by
    /// name. <paramref name="ownerOf"/> names the package a preset came with (null for none),
    /// <paramref name="packFor"/> the pack listing of a package (null when it is no preset pack), and
    /// <paramref name="isYours"/> whether a preset is kept as your own.
    /// </summary>
    public static List<PresetGroup> Group(IReadOnlyList<Preset> presets, Func<Guid, string?> ownerOf,
        Func<string, PresetPackListing?> packFor, Func<Guid, bool> isYours)
    {
        var owned = new Dictionary<string, List<Preset>>(StringComparer.OrdinalIgnoreCase);
        var yours = new List<Preset>();
        foreach (var preset in presets)
        {
            if (ownerOf(preset.Id) is { Length: > 0 } owner && !isYours(preset.Id))
            {
                if (!owned.TryGetValue(owner, out var list)) owned[owner] = list = [];
                list.Add(preset);
            }
            else yours.Add(preset);
        }

        var groups = new List<PresetGroup>();
        var packages = owned.Select(o => (Owner: o.Key, Presets: o.Value, Pack: packFor(o.Key))).ToList();
        foreach (var (owner, list, _) in packages.Where(p => p.Pack is null).OrderBy(p => p.Owner, StringComparer.CurrentCultureIgnoreCase))
            groups.Add(new PresetGroup { Name = owner + " presets", Presets = list, IsLent = true });
        foreach (var (_, list, pack) in packages.Where(p => p.Pack is not null).OrderBy(p => p.Pack!.Name, StringComparer.CurrentCultureIgnoreCase))
            groups.Add(new PresetGroup { Name = pack!.Name, Presets = list, Pack = pack, IsLent = true });
        if (yours.Count > 0 || groups.Count == 0) groups.Add(new PresetGroup { Name = "Your presets", Presets = yours });
        return groups;
    }

    // The presets of an opened pack's newest version; 0 when it is not open here.
    private static int PresetCountOf(InstalledModuleEntry entry)
    {
        if (!InstalledModules.Current.IsOpen(entry.Flc)) return 0;
        try { return InstalledModules.Current.Open(entry.Flc).Presets(entry.LatestCompatible).Count; }
        catch (InvalidOperationException) { return 0; }
    }
}
