namespace Selbevex.Core;

/// <summary>An installed preset pack as the preset browser lists it: whose it is, what it is for, and whether that is here.</summary>
public sealed class PresetPackListing
{
    /// <summary>The pack's product code.</summary>
    public string Flc { get; init; } = "";
    public string Name { get; init; } = "";
    public string AuthorName { get; init; } = "";
    /// <summary>The sound its presets are for (a module's type id, an interface id or a device format), and its name.</summary>
    public string TargetTypeId { get; init; } = "";
    public string TargetName { get; init; } = "";
    public int PresetCount { get; init; }
    /// <summary>True when what its presets are for is installed here.</summary>
    public bool TargetPresent { get; init; }
    /// <summary>Where it stands, in a word or two ("Ready", "Needs Selbevex FM").</summary>
    public string State { get; init; } = "";
    /// <summary>True when it was made against an older version of its target than the one here.</summary>
    public bool Stale { get; init; }
    /// <summary>The version of its target it was made against; 0 when it doesn't say.</summary>
    public int MadeForVersion { get; init; }
    /// <summary>What the person should know before using it; null when nothing.</summary>
    public string? Warning { get; init; }
}
