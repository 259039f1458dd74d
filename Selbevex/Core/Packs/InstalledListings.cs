namespace Selbevex.Core;

/// <summary>One author's installed store modules, as the device pickers file them.</summary>
public sealed class InstalledModuleGroup
{
    public string AuthorName { get; init; } = "";
    public IReadOnlyList<InstalledModuleEntry> Modules { get; init; } = [];

    /// <summary>The entries grouped by author, authors and modules by name.</summary>
    public static List<InstalledModuleGroup> ByAuthor(IEnumerable<InstalledModuleEntry> entries) =>
        entries.GroupBy(e => e.AuthorName ?? "", StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new InstalledModuleGroup
            {
                AuthorName = g.First().AuthorName ?? "",
                Modules = g.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
            }).ToList();
}

/// <summary>One installed package as the Installed tab lists it: what it is, how big, by whom, and whether the open song uses it.</summary>
public sealed class InstalledListing
{
    public string Flc { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>"Instrument", "Effect", "Preset pack" or "Content pack".</summary>
    public string Kind { get; init; } = "";
    /// <summary>Its version, or what a preset pack is for; may be empty.</summary>
    public string Detail { get; init; } = "";
    public long Bytes { get; init; }
    public string SizeLabel => ModulePublish.Bytes(Bytes);
    public string ByLine { get; init; } = "";
    public bool UsedByThisSong { get; init; }
}

/// <summary>The rules of the Installed tab: what it lists, in which order, and what it says before a removal.</summary>
public static class InstalledContentBrowse
{
    /// <summary>Every installed package, biggest first.</summary>
    public static List<InstalledListing> All(IEnumerable<InstalledModuleEntry> entries, Func<InstalledModuleEntry, bool> usedByOpenSong)
    {
        ArgumentNullException.ThrowIfNull(entries);
        return entries.Select(e => new InstalledListing
            {
                Flc = e.Flc,
                Name = string.IsNullOrWhiteSpace(e.Name) ? e.Flc : e.Name,
                Kind = e.IsContentPack ? "Content pack" : e.IsPresetPack ? "Preset pack"
                    : e.Kind is ChainDeviceKind.Effect or ChainDeviceKind.EffectsAudio ? "Effect" : "Instrument",
                Detail = e.IsPresetPack ? (string.IsNullOrEmpty(e.TargetTypeId) ? "" : "for " + e.TargetTypeId)
                    : e.LatestCompatible > 0 ? "v" + e.LatestCompatible : "",
                Bytes = e.PackageBytes,
                ByLine = string.IsNullOrWhiteSpace(e.AuthorName) ? "author unknown" : "by " + e.AuthorName,
                UsedByThisSong = usedByOpenSong?.Invoke(e) ?? false,
            })
            .OrderByDescending(l => l.Bytes).ThenBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>The line above the list: how much is installed.</summary>
    public static string Summary(IReadOnlyList<InstalledListing> rows) => rows.Count == 0
        ? "Nothing from the store is installed."
        : $"{rows.Count} package{(rows.Count == 1 ? "" : "s")} installed, {ModulePublish.Bytes(rows.Sum(r => r.Bytes))} in all.";

    /// <summary>What removing a package does, said before it is removed.</summary>
    public static string RemoveWarning(InstalledListing listing) =>
        $"That frees {listing.SizeLabel}. The licence stays yours, and the store installs it again for nothing."
        + (listing.UsedByThisSong
            ? $" The open song uses {listing.Name}: its {(listing.Kind == "Content pack" ? "sounds fall back" : "devices play bypassed")} until it is back."
            : "");
}
