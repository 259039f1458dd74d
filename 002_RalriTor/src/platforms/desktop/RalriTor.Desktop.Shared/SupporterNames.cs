namespace RalriTor.Data;

/// Which supporter names may be shown: not blank, and not an e-mail address.
public static class SupporterNames
{
    /// <summary>
    /// Any name containing '@' is withheld, not only full addresses.
    /// </summary>
    public static bool IsDisplayable(string name) => !string.IsNullOrWhiteSpace(name) && name.IndexOf('@') < 0;

    public static List<T> Displayable<T>(IEnumerable<T> items, Func<T, string> name)
    {
        var shown = new List<T>();
        if (items == null) return shown;
        foreach (var item in items)
        {
            // Null items are skipped, so the name selector only sees non-null items.
            if (item != null && IsDisplayable(name(item)))
                shown.Add(item);
        }
        return shown;
    }
}
