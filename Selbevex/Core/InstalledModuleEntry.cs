namespace Selbevex.Core;

/// <summary>A store module installed (or opened for listening) here: what it is, its versions and the grant it came with.</summary>
public sealed class InstalledModuleEntry
{
    /// <summary>The product's four-letter code.</summary>
    public string Flc { get; init; } = "";
    public Guid ProductId { get; init; }
    public Guid ModuleId { get; init; }
    public string Name { get; init; } = "";
    public string AuthorName { get; init; } = "";
    public string Category { get; init; } = "";
    public ChainDeviceKind Kind { get; init; }
    /// <summary>For a preset pack, the device type its presets fit.</summary>
    public string? TargetTypeId { get; init; }
    public bool IsPresetPack { get; init; }
    public bool IsContentPack { get; init; }
    /// <summary>The versions delivered, oldest first.</summary>
    public List<SealedHeaderVersion> Versions { get; init; } = [];
    public SealedGrant Grant { get; init; } = new();
    public DateTimeOffset InstalledAt { get; init; }
    /// <summary>The size of the package it came in.</summary>
    public long PackageBytes { get; init; }

    /// <summary>The account key version the package was sealed under; 0 when unknown.</summary>
    public int KeyVersion { get; set; }
    /// <summary>For a preset pack, the name of the module its presets are for, as its bundle names it.</summary>
    public string? TargetName { get; set; }

    /// <summary>What the grant allows: an install, or listening to one song.</summary>
    public string GrantKind => Grant.Kind;

    /// <summary>The newest version delivered; 0 when none is.</summary>
    public int LatestCompatible => Versions.Count == 0 ? 0 : Versions.Max(v => v.N);

    public SealedHeaderVersion? FindVersion(int n) => Versions.Find(v => v.N == n);

    /// <summary>
    /// The delivered version a device saved with <paramref name="version"/> plays: under <see cref="ModulePinPolicy.Follow"/>
    /// the newest one reached through compatible versions; otherwise that version itself (a device that never chose
    /// follows when its own version is not here). Null when none will do.
    /// </summary>
    public int? ResolveVersion(int version, ModulePinPolicy pinPolicy)
    {
        if (pinPolicy is ModulePinPolicy.Pinned or ModulePinPolicy.ExactVersion)
            return FindVersion(version) is null ? null : version;
        if (pinPolicy == ModulePinPolicy.None && FindVersion(version) is not null) return version;
        int? reached = FindVersion(version) is null ? null : version;
        foreach (var v in Versions.Where(v => v.N > version).OrderBy(v => v.N))
        {
            if (!v.Compatible && reached is not null) break;
            if (v.Compatible || reached is null) reached = v.N;
        }
        return reached;
    }

    /// <summary>
    /// The newer version a device on <paramref name="version"/> could be moved to by hand: none for an exact pin, nor
    /// when following already plays the newest.
    /// </summary>
    public ModuleVersionOffer Offer(int version, ModulePinPolicy pinPolicy)
    {
        if (pinPolicy == ModulePinPolicy.ExactVersion) return ModuleVersionOffer.None;
        var newest = LatestCompatible;
        var playing = ResolveVersion(version, pinPolicy) ?? version;
        if (newest <= playing) return ModuleVersionOffer.None;
        var changes = FindVersion(newest) is { Compatible: false } ? " It changes the interface: knobs move by slot." : "";
        return new ModuleVersionOffer(newest, $"v{newest} available",
            $"{Name} v{newest} is installed; this device plays v{playing}.{changes}");
    }

    /// <summary>The reference a device playing version <paramref name="version"/> carries, with that version's permissions.</summary>
    public ModuleRef ToRef(int version, ModulePinPolicy pinPolicy = ModulePinPolicy.None) => new()
    {
        ProductCode = Flc,
        ProductId = ProductId,
        ModuleId = ModuleId,
        Version = version,
        Name = Name,
        AuthorName = AuthorName,
        Kind = Kind,
        Permissions = FindVersion(version)?.Permissions,
        PinPolicy = pinPolicy,
    };

    /// <summary>The entry for a package's header, as installed at <paramref name="installedAt"/>.</summary>
    public static InstalledModuleEntry FromHeader(SealedHeader header, DateTimeOffset installedAt, long packageBytes) => new()
    {
        Flc = header.Flc,
        ProductId = header.ProductId,
        ModuleId = header.ModuleId,
        Name = header.Name,
        AuthorName = header.AuthorName,
        Category = header.Category,
        Kind = header.Kind,
        TargetTypeId = header.TargetTypeId,
        IsPresetPack = header.IsPresetPack,
        IsContentPack = header.IsContentPack,
        Versions = header.Versions.OrderBy(v => v.N).ToList(),
        Grant = header.Grant,
        InstalledAt = installedAt,
        PackageBytes = packageBytes,
    };
}
