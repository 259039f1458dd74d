namespace RalriTor;

/// <summary>
/// The categories modules are filed under: one spelling for each, the folders of the device pickers and the
/// order those folders come in, and the suggestions a category field offers.
/// </summary>
public static class ModuleCategories
{
    /// <summary>The folder of devices that take audio in from outside.</summary>
    private const string AudioInput = "Audio input";

    /// <summary>The folder of the legacy format's effects.</summary>
    private const string Legacy = "Legacy";

    /// <summary>The folder of modules filed under no category.</summary>
    private const string Other = "Other";

    /// <summary>The categories the program files its own modules under, in menu order.</summary>
    private static readonly IReadOnlyList<string> Known =
        ["Instruments", "Synth", "Drums", "Bass", "Keys", "Effects", "Filter", "EQ", "Dynamics", "Delay", "Reverb",
         "Distortion", "Modulation", "Utility"];

    /// <summary>Folders in menu order: the known categories first, then any others by name, then audio input, legacy and other.</summary>
    public static IComparer<string> MenuOrder { get; } = Comparer<string>.Create((a, b) =>
    {
        int rank = Rank(a).CompareTo(Rank(b));
        return rank != 0 ? rank : string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
    });

    /// <summary>
    /// A category as it is filed: a known one in its own spelling, any other trimmed, its spaces collapsed and its
    /// first letter upper case; empty for none.
    /// </summary>
    public static string Normalise(string? category)
    {
        string text = string.Join(' ', (category ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (text.Length == 0) return "";
        foreach (string known in Known.Append(AudioInput).Append(Legacy).Append(Other))
            if (string.Equals(known, text, StringComparison.OrdinalIgnoreCase)) return known;
        return char.ToUpperInvariant(text[0]) + text[1..];
    }

    /// <summary>The folder a module is filed in: audio input for one that takes outside audio, else its category, else other.</summary>
    public static string Of(string? category, bool audioInput)
    {
        if (audioInput) return AudioInput;
        string normal = Normalise(category);
        return normal.Length == 0 ? Other : normal;
    }

    /// <summary>The picker folders a device goes in: a legacy effect in the legacy folder, any other in its own.</summary>
    public static IReadOnlyList<string> FoldersFor(string? category, bool usesAudioInput, bool legacy)
        => legacy ? [Legacy] : [Of(category, usesAudioInput)];

    /// <summary>What a category field suggests: the known categories with those in use, each once, in menu order.</summary>
    public static List<string> Offer(IEnumerable<string> inUse, bool audioInput)
    {
        var offered = new List<string>(Known);
        if (audioInput) offered.Add(AudioInput);
        foreach (string category in inUse ?? [])
        {
            string normal = Normalise(category);
            if (normal.Length > 0 && !offered.Contains(normal, StringComparer.OrdinalIgnoreCase)) offered.Add(normal);
        }
        offered.Sort(MenuOrder);
        return offered;
    }

    /// <summary>The offered categories that hold what was typed, those starting with it first; all of them for nothing typed.</summary>
    public static List<string> Matching(IEnumerable<string> offered, string? typed)
    {
        string text = (typed ?? "").Trim();
        var list = (offered ?? []).ToList();
        if (text.Length == 0) return list;
        return list.Where(c => c.Contains(text, StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => c.StartsWith(text, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ToList();
    }

    private static int Rank(string folder)
    {
        for (int i = 0; i < Known.Count; i++)
            if (string.Equals(Known[i], folder, StringComparison.OrdinalIgnoreCase)) return i;
        if (string.Equals(folder, AudioInput, StringComparison.OrdinalIgnoreCase)) return Known.Count + 1;
        if (string.Equals(folder, Legacy, StringComparison.OrdinalIgnoreCase)) return Known.Count + 2;
        if (string.Equals(folder, Other, StringComparison.OrdinalIgnoreCase)) return Known.Count + 3;
        return Known.Count;
    }
}
