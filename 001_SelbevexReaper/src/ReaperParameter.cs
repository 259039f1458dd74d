using System.Globalization;

namespace Selbevex.Reaper;

/// <summary>
/// A plug-in parameter as its spec and label name it: the index is the spec's first token,
/// the id its second token if there is one, else the first.
/// </summary>
public readonly record struct ReaperParameter(string Title, string Id, int Index)
{
    /// <summary>
    /// the title is the label up to its last " / ", trimmed; an index that is not a number
    /// is -1.
    /// </summary>
    public static ReaperParameter Parse(string spec, string label)
    {
        var title = label ?? "";
        // The last separator counts, so "A / B / C" gives "A / B".
        var sep = title.LastIndexOf(" / ", StringComparison.Ordinal);
        if (sep >= 0) title = title[..sep];
        title = title.Trim();
        // a spec written as "index:name" gives the index from its first half and the id
        // from its second
        var spec1 = (spec ?? "").Split(':');
        var index = int.TryParse(spec1[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : -1;
        // A spec without a colon uses the same token twice: "7" gives index 7 and id "7".
        var id = spec1.Length > 1 ? spec1[1] : spec1[0];
        return new ReaperParameter(title, id, index);
    }

    /// <summary>
    /// "Wet" by whichever half it is named in: the id or the title.
    /// </summary>
    public bool IsWet => string.Equals(Id, "wet", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(Title, "Wet", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// the id as a number, if it is one.
    /// </summary>
    public int? NumericId => int.TryParse(Id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;
}
