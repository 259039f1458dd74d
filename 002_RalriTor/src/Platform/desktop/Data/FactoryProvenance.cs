/*
 * Keeps two persisted id sets, those seen live and those whose current copy came from factory
 * seeding, plus a fixed set retired before tracking began. Load parses comma-separated text,
 * seeding adds ids, user saves remove them, and Retire picks vanished ids that are still
 * factory-seeded.
 */
namespace RalriTor.Data;

/// <summary>
/// Tracks which factory library ids have been seen and seeded, and decides which of them may be retired.
/// </summary>
internal sealed class FactoryProvenance
{
    private readonly HashSet<Guid> retiredBeforeHistory;

    public HashSet<Guid> Seen { get; }
    public HashSet<Guid> Seeded { get; }

    private FactoryProvenance(
        HashSet<Guid> seen,
        HashSet<Guid> seeded,
        HashSet<Guid> retiredBeforeHistory)
    {
        Seen = seen;
        Seeded = seeded;
        this.retiredBeforeHistory = retiredBeforeHistory;
    }

    public static FactoryProvenance Load(
        string seenText, string seededText, IEnumerable<Guid> retiredBeforeHistory)
    {
        var retired = new HashSet<Guid>(retiredBeforeHistory);
        // With no stored seeded text, the retired-before-history ids count as seeded so Retire can
        // still select them.
        var seeded = string.IsNullOrWhiteSpace(seededText)
            ? new HashSet<Guid>(retired)
            : Parse(seededText);
        return new FactoryProvenance(Parse(seenText), seeded, retired);
    }

    public bool NoteFactorySeed(IEnumerable<Guid> ids)
    {
        var changed = false;
        foreach (var id in ids) changed |= Seeded.Add(id);
        return changed;
    }

    public bool NoteUserSave(IEnumerable<Guid> ids)
    {
        var changed = false;
        foreach (var id in ids) changed |= Seeded.Remove(id);
        return changed;
    }

    public HashSet<Guid> Retire(IEnumerable<Guid> libraryIds, IReadOnlyCollection<Guid> current)
    {
        var live = new HashSet<Guid>(current);
        var retire = new HashSet<Guid>();
        // Example: A is seeded and seen but absent from current, so it is retired; a user save of
        // A removes it from Seeded, and A is then kept.
        foreach (var id in libraryIds)
            if (!live.Contains(id)
                && Seeded.Contains(id)
                && (Seen.Contains(id) || retiredBeforeHistory.Contains(id)))
                retire.Add(id);
        // Updating after the loop keeps the checks on the pre-call sets.
        Seen.UnionWith(live);
        Seeded.IntersectWith(live);
        return retire;
    }

    public static string Format(HashSet<Guid> ids) => string.Join(",", ids);

    private static HashSet<Guid> Parse(string text)
    {
        var ids = new HashSet<Guid>();
        if (string.IsNullOrWhiteSpace(text)) return ids;
        foreach (var item in text.Split(',', StringSplitOptions.RemoveEmptyEntries))
            if (Guid.TryParse(item.Trim(), out var id)) ids.Add(id);
        return ids;
    }
}
