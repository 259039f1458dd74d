using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Finding and removing the waves of a song's wave bank that nothing plays. A wave no clip plays is unused, except
/// that a module picking waves by slot (the Capacitor drum pads) reads the bank's first
/// <see cref="SlotsPicked"/> waves by their places, so while one is in the song those places are kept.
/// </summary>
public static class WaveBankPruning
{
    /// <summary>How many of the bank's first waves a slot-picking module can reach.</summary>
    public const int SlotsPicked = 32;

    /// <summary>The module types that pick waves by their slot in the bank.</summary>
    internal static readonly HashSet<string> SlotPickers = new(StringComparer.Ordinal) { "drum.capacitor" };

    /// <summary>What pruning would do: the waves it removes, their bytes, and how many unused waves it keeps for slot pickers.</summary>
    public sealed record Report(IReadOnlyList<WaveBankEntry> Removable, long Bytes, int KeptForSlots);

    /// <summary>The song's unused waves.</summary>
    public static Report Find(Song song)
    {
        var played = song.Channels.SelectMany(c => c.Clips).Where(c => c.Sample is not null).Select(c => c.Sample!.EntryId).ToHashSet();
        bool slotsPicked = PicksSlots(song);
        var removable = new List<WaveBankEntry>();
        int kept = 0;
        for (int slot = 0; slot < song.WaveBank.Entries.Count; slot++)
        {
            var entry = song.WaveBank.Entries[slot];
            if (played.Contains(entry.Id)) continue;
            if (slotsPicked && slot < SlotsPicked) kept++;
            else removable.Add(entry);
        }
        return new Report(removable, removable.Sum(e => (long)(e.Pcm?.Length ?? e.PcmWv?.Length ?? 0)), kept);
    }

    /// <summary>One undoable edit removing every unused wave; null when there is none.</summary>
    public static IEdit? Edit(Song song)
    {
        var removable = Find(song).Removable;
        if (removable.Count == 0) return null;
        return new CompositeEdit($"remove {removable.Count} unused wave{(removable.Count == 1 ? "" : "s")}",
            removable.Select(e => (IEdit)new RemoveWaveBankEntryEdit(e.Id)).ToList());
    }

    // Whether a module anywhere in the song, or in a module it builds on, picks waves by slot.
    private static bool PicksSlots(Song song)
    {
        static IEnumerable<ModuleInstance> Components(IEnumerable<ChainDevice> chain) =>
            chain.SelectMany(d => d.Components.Concat(Components(d.SubDevices)).Concat(d.Components.SelectMany(c => Components(c.Chain))));
        return song.Channels.SelectMany(c => Components(c.Chain).Concat(c.Modules))
            .Concat(song.ModuleDefinitions.SelectMany(d => d.Components))
            .Any(m => SlotPickers.Contains(m.ModuleTypeId));
    }
}
