using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// The preset banks written in code that can be published as preset packs: each code-authored module's own preset
/// bank, with the device its presets are made for.
/// </summary>
public static class PublishablePresetBanks
{
    /// <summary>One bank: its name, the device it is for and its presets.</summary>
    public sealed class Bank
    {
        public required string Name { get; init; }
        public required Func<ChainDevice> BuildTarget { get; init; }
        public required Func<List<Preset>> BuildPresets { get; init; }
    }

    /// <summary>Every bank, one for each code-authored module that writes presets.</summary>
    public static IReadOnlyList<Bank> All => StoreModuleSources.All
        .Where(source => source.BuildPresets is not null)
        .Select(source => new Bank
        {
            Name = source.Name,
            BuildTarget = source.BuildDevice,
            BuildPresets = source.BuildPresets!,
        }).ToList();

    /// <summary>The bank of that name, in any case; null when there is none.</summary>
    public static Bank? Named(string? name)
        => All.FirstOrDefault(b => string.Equals(b.Name, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
}
