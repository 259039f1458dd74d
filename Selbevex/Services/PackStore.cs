using Selbevex.Core;

namespace Selbevex.Services;

/// <summary>A service that sells packs: its catalogue, and which of the packs the signed-in account holds.</summary>
public interface IPackStore
{
    /// <summary>The store's packs; <paramref name="forceRefresh"/> asks again rather than using the last answer.</summary>
    Task<IReadOnlyList<PackProduct>> GetProductsAsync(bool forceRefresh = false, CancellationToken cancellationToken = default);
    /// <summary>The packs the account holds a licence for; the catalogue's licensed flags follow it.</summary>
    Task<IReadOnlyList<PackProduct>> GetLicensedProductsAsync(bool forceRefresh = false, CancellationToken cancellationToken = default);
}

/// <summary>A pack a store sells.</summary>
public sealed class PackProduct
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    /// <summary>The pack's four-letter product code, as songs name it.</summary>
    public string FourLetterCode { get; init; } = "";
    public string CreatorName { get; init; } = "";
    /// <summary>One line about it.</summary>
    public string? Pitch { get; init; }
    /// <summary>The longer description.</summary>
    public string? PitchExtended { get; init; }
    /// <summary>The price as the store shows it; null when it gives none.</summary>
    public string? Price { get; init; }
    /// <summary>Its page on the store.</summary>
    public string? PageUrl { get; init; }
    /// <summary>A demo to listen to.</summary>
    public string? DemoMp3Url { get; init; }
    /// <summary>Its art, the main image first.</summary>
    public IReadOnlyList<string> ImageUrls { get; init; } = [];
    /// <summary>True when the signed-in account holds a licence for it.</summary>
    public bool Licensed { get; init; }
}

/// <summary>
/// The program's installed studio loop packs, reached by the services that offer or fetch them. The program
/// sets each hook when it starts its services.
/// </summary>
public static class StudioLoopPacks
{
    /// <summary>The ids of the installed packs.</summary>
    public static Func<IReadOnlyList<Guid>>? Installed { get; set; }
    /// <summary>An installed pack opened; null when it isn't installed or can't be read.</summary>
    public static Func<Guid, LoopPackContents?>? Open { get; set; }
    /// <summary>Rebuilds what a song loaded from a pack needs before it plays (its instruments' state).</summary>
    public static Action<Song>? Rehydrate { get; set; }
    /// <summary>Installs a pack from its file name, bytes and product code, giving back the pack's id.</summary>
    public static Func<string, byte[], string?, Guid>? Install { get; set; }
}
