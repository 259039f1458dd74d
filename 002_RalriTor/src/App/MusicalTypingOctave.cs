namespace RalriTor;

/// <summary>
/// The octave shift of computer-keyboard playing, one for the whole program so every view that plays from the
/// keyboard plays at the same height.
/// </summary>
public static class MusicalTypingOctave
{
    /// <summary>The octave shift from the typing keyboard's home octave (Z is middle C at 0).</summary>
    public static int Octave { get; private set; }

    /// <summary>The shift in semitones.</summary>
    public static float Transpose => Octave * 12f;

    /// <summary>Shifts the octave by <paramref name="delta"/>, kept in its range; whether it moved.</summary>
    public static bool Shift(int delta)
    {
        int shifted = Math.Clamp(Octave + delta, MusicalTypingKeyboard.MinOctave, MusicalTypingKeyboard.MaxOctave);
        if (shifted == Octave) return false;
        Octave = shifted;
        return true;
    }

    /// <summary>The octave as the status line shows it: the C the Z key plays.</summary>
    public static string Description()
        => $"Keyboard octave: C{4 + Octave}" + (Octave == 0 ? "" : $" ({(Octave > 0 ? "+" : "")}{Octave})");
}
