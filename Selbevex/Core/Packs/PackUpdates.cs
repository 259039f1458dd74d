namespace Selbevex.Core;

/// <summary>What changed about one item of a pack between the version a song was built with and the one installed.</summary>
public enum PackChangeKind
{
    /// <summary>A new loop.</summary>
    Added = 0,
    /// <summary>A loop the author took out.</summary>
    Withdrawn = 1,
    /// <summary>An instrument's settings changed.</summary>
    ContentChanged = 2,
    /// <summary>A pattern's notes changed.</summary>
    PatternChanged = 3,
    /// <summary>The module an instrument is built on changed.</summary>
    ModuleChanged = 4,
}

/// <summary>One change an update brings; <see cref="Touched"/> when the song's own copy was edited, so it is kept.</summary>
public sealed record PackChange(PackChangeKind Kind, string Name, bool Touched);

/// <summary>A newer version of a pack a song uses, and what taking it would change.</summary>
public sealed class PackUpdate
{
    public Guid PackId { get; init; }
    public string PackName { get; init; } = "";
    public int FromVersion { get; init; }
    public int ToVersion { get; init; }
    /// <summary>Whether the version the song was built with is still here to compare against.</summary>
    public bool BaselineKnown { get; init; }
    public List<PackChange> Changes { get; init; } = [];
}

/// <summary>How one line of a module upgrade reads: something lost, something gained, or the same.</summary>
public enum ModuleUpgradeMark
{
    Unchanged = 0,
    Gain = 1,
    Loss = 2,
}

/// <summary>One line of what a module upgrade changes.</summary>
public sealed record ModuleUpgradeLine(ModuleUpgradeMark Mark, string Text);

/// <summary>Moving a device to a newer version of its store module: what it changes and what it costs.</summary>
public sealed class ModuleUpgradePlan
{
    public string Name { get; init; } = "";
    public int FromVersion { get; init; }
    public int ToVersion { get; init; }
    /// <summary>Whether the new version keeps every control of the old.</summary>
    public bool Compatible { get; init; }
    /// <summary>The author's note on the new version; null when they wrote none.</summary>
    public string? Changelog { get; init; }
    public List<ModuleUpgradeLine> Lines { get; init; } = [];
    /// <summary>What the upgrade loses, in a few words ("2 settings reset"); null when nothing.</summary>
    public string? Cost { get; init; }
}

/// <summary>A store module in a song that listeners may not hear, in a sentence for the share dialog.</summary>
public sealed record ModuleShareWarning(string ProductCode, string Sentence);
