using Selbevex.Core;

namespace Selbevex.Reaper;

/// <summary>The outcome of converting one Reaper project: the song plus the tally of what arrived.</summary>
public sealed class ReaperImportResult {
    public required Song Song { get; init; }
    public int Tracks { get; set; }
    public int AudioClips { get; set; }
    public int MidiClips { get; set; }
    public int Samples { get; set; }
    public int Plugins { get; set; }
    public int Lanes { get; set; }
    public int Sends { get; set; }
    public int Replaced { get; set; }
    public int Dropped { get; set; }
    public int MatchedInstruments { get; set; }
    /// <summary>Patterns recycled by content — clips that matched a pattern already built instead of making their own.</summary>
    public int SharedPatterns { get; set; }
    public List<ConversionNote> Notes { get; } = [];

    internal ReaperImportOptions Options { get; init; } = new();
    internal Dictionary<Guid, long> Frames { get; } = [];
    /// <summary>
    /// Content keys match only when exactly equal, case included.
    /// </summary>
    internal Dictionary<string, Pattern> PatternsByContent { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Names differing only in case resolve to the same Guid.
    /// </summary>
    internal Dictionary<string, Guid> Bank { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    internal string Folder { get; set; } = ".";
    internal HashSet<Guid> SpeedrumChannels { get; } = [];

    internal Dictionary<Guid, ReaperVstBlock> PendingInstruments { get; } = [];
    /// <summary>
    /// Keyed by node identity, so two nodes with identical content stay separate entries, and a
    /// lookup must pass the same node instance.
    /// </summary>
    internal Dictionary<RppNode, PluginAutomation> Automation { get; } =
        new(ReferenceEqualityComparer.Instance);
}

/// <summary>A pasted plugin's resolver and its replacement text.</summary>
/// <param name="Resolve">The chunk's resolver.</param>
/// <param name="ReplacedBy">Produces what takes over.</param>
internal sealed record PluginAutomation(ReaperAutomationResolver Resolve, Func<string> ReplacedBy)
{
    /// <summary>
    /// Calls ReplacedBy on every read, so the text is produced anew each time rather than cached.
    /// </summary>
    public string Replacement => ReplacedBy();
}
