using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The factory effect modules the built-in effects replaced (the catalogue's own dynamics and EQ modules): still
/// played by older songs, filed in the palette under Legacy and named so.
/// </summary>
public static class LegacyEffects
{
    private static HashSet<Guid>? ids;

    /// <summary>Whether a definition is one of the replaced factory effects.</summary>
    public static bool IsLegacy(Guid definitionId)
    {
        ids ??= InstrumentCatalog.All.Where(e => e.IsEffect).Select(e => e.BuildDefinition().Id).ToHashSet();
        return ids.Contains(definitionId);
    }

    /// <summary>A definition's name in the device palette: its own, marked for a replaced factory effect.</summary>
    public static string PickerName(ModuleDefinition definition)
        => IsLegacy(definition.Id) ? definition.Name + " (legacy)" : definition.Name;
}
