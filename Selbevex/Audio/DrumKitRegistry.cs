namespace Selbevex.Audio;

/// <summary>
/// The drums of the drum instruments, as lanes: each drum's name and the note that plays it, in lane order. The drum
/// lane editor draws exactly these rows, so what is on screen is what the instrument plays.
/// </summary>
public static class DrumKitRegistry
{
    /// <summary>The General MIDI drums a synth drum kit answers to.</summary>
    private static readonly (string name, int pitch)[] GeneralMidiKit =
    [
        ("Kick", 36), ("Side stick", 37), ("Snare", 38), ("Clap", 39), ("Snare 2", 40), ("Low floor tom", 41),
        ("Closed hat", 42), ("High floor tom", 43), ("Pedal hat", 44), ("Low tom", 45), ("Open hat", 46),
        ("Low-mid tom", 47), ("High-mid tom", 48), ("Crash", 49), ("High tom", 50), ("Ride", 51),
    ];

    /// <summary>Capacitor's sixteen pads, from its first note up.</summary>
    private static readonly (string name, int pitch)[] CapacitorPads =
        Enumerable.Range(0, CapacitorModule.Pads).Select(pad => ("Pad " + (pad + 1), CapacitorModule.FirstNote + pad)).ToArray();

    /// <summary>The lanes of the drum instrument built from <paramref name="definitionId"/>; null for any other.</summary>
    public static (string name, int pitch)[]? Lookup(Guid? definitionId)
    {
        if (definitionId == CapacitorModule.DefinitionId) return CapacitorPads;
        if (definitionId == SynthDrumKitModule.DefinitionId) return GeneralMidiKit;
        return null;
    }
}
