using System.Text.Json;

namespace Selbevex.Core;

/// <summary>
/// Which version of each installed store module the user has been told about, so an update is announced once: the
/// newest version known per product code, kept as JSON in the preferences.
/// </summary>
public sealed class ModuleUpdateLedger
{
    /// <summary>Product code to the newest version the user knows of.</summary>
    public Dictionary<string, int> Known { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether <paramref name="version"/> of the product is news to the user.</summary>
    public bool IsNew(string flc, int version) => !Known.TryGetValue(flc, out var known) || version > known;

    /// <summary>Notes that the user knows of <paramref name="version"/>; an older version never lowers what is known.</summary>
    public void Record(string flc, int version)
    {
        if (string.IsNullOrWhiteSpace(flc)) return;
        if (IsNew(flc, version)) Known[flc] = version;
    }

    /// <summary>The ledger as the preference keeps it: JSON of product codes to versions.</summary>
    public string Format() => JsonSerializer.Serialize(Known);

    /// <summary>The ledger a preference holds; an empty ledger for no text or text that is not one.</summary>
    public static ModuleUpdateLedger Parse(string? json)
    {
        var ledger = new ModuleUpdateLedger();
        if (string.IsNullOrWhiteSpace(json)) return ledger;
        try
        {
            foreach (var (flc, version) in JsonSerializer.Deserialize<Dictionary<string, int>>(json) ?? [])
                ledger.Known[flc] = version;
        }
        catch (JsonException) { }
        return ledger;
    }
}
