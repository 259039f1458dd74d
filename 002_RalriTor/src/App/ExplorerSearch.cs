namespace RalriTor;

/// <summary>The explorer's search box: the items whose text holds every word typed, in any of their fields, in any case.</summary>
public static class ExplorerSearch
{
    /// <summary>
    /// The items matching <paramref name="query"/> in their order, each with its index in <paramref name="items"/>;
    /// all of them for an empty query.
    /// </summary>
    public static List<(int Index, T Item)> Filter<T>(IEnumerable<T> items, string? query, Func<T, IEnumerable<string?>> fields)
    {
        var words = (query ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return items.Select((item, index) => (index, item)).Where(pair =>
        {
            if (words.Length == 0) return true;
            var texts = fields(pair.item).Where(t => !string.IsNullOrEmpty(t)).ToList();
            return words.All(word => texts.Exists(t => t!.Contains(word, StringComparison.OrdinalIgnoreCase)));
        }).ToList();
    }
}
