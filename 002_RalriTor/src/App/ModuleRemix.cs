using RalriTor.Data;
using Selbevex.Core;

namespace RalriTor;

/// <summary>
/// The lineage of module definitions: which store module a definition is a remix of, what an edit to a store
/// module's graph becomes (an edit as it is, a fork into your own remix, an edit of your own published module, or
/// nothing), the definitions those prepare, and the lines the editor and About panel say about them.
/// </summary>
public static class ModuleRemix
{
    /// <summary>The store module a definition is a remix of; null for an original or no definition.</summary>
    public static ModuleRef? ParentOf(ModuleDefinition? definition) => definition?.Origin?.RemixOf;

    /// <summary>Whether a definition is a remix of a store module.</summary>
    public static bool IsRemix(ModuleDefinition? definition) => ParentOf(definition) is not null;

    /// <summary>Whether a store module was published from this device by this account.</summary>
    public static bool IsOwn(ModuleRef? reference)
        => reference is not null && PublishedModuleRegistry.All().Any(p => p.ModuleId == reference.ModuleId
            || (!string.IsNullOrWhiteSpace(reference.ProductCode) && string.Equals(p.ProductCode, reference.ProductCode, StringComparison.OrdinalIgnoreCase)));

    /// <summary>A remix's title in the editor: what it was made from.</summary>
    public static string Title(ModuleRef parent) => $"Remix of {parent.Name}";

    /// <summary>
    /// What an edit to the graph of the store module <paramref name="reference"/> becomes, given what its holder may
    /// do with it: no reference edits as it is, your own module is edited to publish again, a module whose author
    /// allows remixes is forked, any other refuses.
    /// </summary>
    public static ForkVerdict Verdict(ModuleRef? reference, ModuleAccessDecision? access)
    {
        if (reference is null) return ForkVerdict.NoFork;
        if (IsOwn(reference)) return ForkVerdict.OwnEdit;
        return access is { CanRemix: true, CanUse: true } ? ForkVerdict.Fork : ForkVerdict.NotAllowed;
    }

    /// <summary>A device's snapshot made a remix of <paramref name="origin"/>: a module of its own that remembers its parent.</summary>
    public static ModuleDefinition Prepare(ModuleDefinition snapshot, ModuleRef origin)
    {
        snapshot.Name = $"{origin.Name} remix";
        snapshot.Origin = new ModuleOrigin { RemixOf = origin };
        return snapshot;
    }

    /// <summary>A device's snapshot made the next version of your own published module: the same module (id and name), opened by its author.</summary>
    public static ModuleDefinition PrepareOwnEdit(ModuleDefinition snapshot, ModuleRef own)
    {
        if (own.ModuleId != Guid.Empty) snapshot.Id = own.ModuleId;
        snapshot.Name = string.IsNullOrWhiteSpace(own.Name) ? snapshot.Name : own.Name;
        snapshot.Origin = new ModuleOrigin { PublishedAs = own, OpenedByAuthor = true };
        return snapshot;
    }

    /// <summary>
    /// A remix of your own module taken as that module's next version: a copy with the module's id and name, filed as
    /// published under it and no longer a remix.
    /// </summary>
    public static ModuleDefinition AsVersionOf(ModuleDefinition remix, ModuleRef own)
        => PrepareOwnEdit(SongSerializer.CloneValue(remix), own);

    /// <summary>The question asked before a copy of your own module is made a separate remix.</summary>
    public static string ConfirmRemix(ModuleRef parent)
        => $"The copy becomes a module of its own, a remix of {parent.Name}: it is published as a separate listing, "
           + $"and {parent.Name} stays as it is. Ctrl+Z undoes it.";

    /// <summary>The banner over a store module whose next graph edit makes your own remix.</summary>
    public static string AboutToFork(ModuleRef parent)
        => $"{parent.Name} by {AuthorOf(parent)} — changing the graph makes it your own remix. {Terms(parent)}";

    /// <summary>The banner over your own published module, whose next graph edit becomes its next version.</summary>
    public static string AboutToEditOwn(ModuleRef parent)
        => $"Your module {parent.Name} v{parent.Version} — changing the graph makes v{parent.Version + 1}, to publish when you are ready.";

    /// <summary>The banner over a store module whose graph may not be changed.</summary>
    public static string ReadOnly(ModuleRef parent)
        => $"{parent.Name} by {AuthorOf(parent)} — its author does not allow remixes, so the graph is read-only.";

    /// <summary>The banner over a remix already made.</summary>
    public static string Forked(ModuleRef parent)
        => $"Your remix of {parent.Name} by {AuthorOf(parent)} — the graph is yours. {Terms(parent)}";

    /// <summary>What the author of <paramref name="parent"/> lets a remix of it do, in a sentence or two.</summary>
    public static string Terms(ModuleRef parent)
    {
        var terms = parent.Permissions ?? new ModulePermissions();
        if (!terms.RemixAllowed) return "Its author does not allow remixes.";
        var sale = !terms.RemixSaleAllowed
            ? "A remix may be shared for free only."
            : terms.RemixRoyaltyPercent > 0
                ? $"A remix may be sold; {terms.RemixRoyaltyPercent}% of each sale goes to its author."
                : "A remix may be shared or sold.";
        return terms.AttributionRequired ? sale + " Songs using it credit the author." : sale;
    }

    private static string AuthorOf(ModuleRef reference)
        => string.IsNullOrWhiteSpace(reference.AuthorName) ? "its author" : reference.AuthorName;
}
