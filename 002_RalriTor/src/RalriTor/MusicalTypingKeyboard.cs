using Selbevex.Core;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;

namespace RalriTor;

/// <summary>
/// Computer-keyboard playing: the lower letter row from Z plays white keys with the row above
/// as its sharps, and the Q row plays the next octave with the number row as its sharps.
/// </summary>
public static class MusicalTypingKeyboard
{
  /// <summary>The key that shifts the typing keyboard an octave down.</summary>
  public const Keys OctaveDownKey = Keys.Divide;
  /// <summary>The key that shifts it an octave up.</summary>
  public const Keys OctaveUpKey = Keys.Multiply;

  /// <summary>The lowest octave shift.</summary>
  public const int MinOctave = -4;
  /// <summary>The highest octave shift.</summary>
  public const int MaxOctave = 3;

  /// <summary>The current octave, read from the shared octave state.</summary>
  public static int Octave => MusicalTypingOctave.Octave;

  /// <summary>The current transpose in semitones.</summary>
  public static float Transpose => MusicalTypingOctave.Transpose;

  /// <summary>
  /// Maps a key to its pitch at the current transpose; false for keys that play no note.
  /// </summary>
  public static bool TryPitch(Keys key, out float pitch)
  {
    // A key with no note reports pitch 0 and false.
    if (!KeyPitches.TryGetValue(key, out float natural))
    {
      pitch = 0;
      return false;
    }
    // Transpose is added to the table value, e.g. Z (60) with a transpose of -12 gives 48.
    pitch = natural + Transpose;
    return true;
  }

  /// <summary>
  /// Shifts the octave on the press edge of the octave keys, tracking them in
  /// <paramref name="heldKeys"/>. Returns whether the octave changed and hands back the
  /// transpose from before the shift.
  /// </summary>
  public static bool PollOctaveShift(HashSet<Keys> heldKeys, KeyboardState keyboard, out float previousTranspose)
  {
    // A null set throws here, before any octave state changes.
    ArgumentNullException.ThrowIfNull(heldKeys);

    // This is taken before either shift in this poll, so it is always the value the poll started
    // from.
    previousTranspose = Transpose;
    bool changed = false;

    if (keyboard.IsKeyDown(OctaveDownKey))
    {
      // Add fails while the key is still held, so holding it shifts only once. Releasing it
      // removes it and re-arms it. changed follows Shift's result.
      if (heldKeys.Add(OctaveDownKey) && MusicalTypingOctave.Shift(-1))
        changed = true;
    }
    else
    {
      heldKeys.Remove(OctaveDownKey);
    }

    // If both keys are pressed in the same poll, both shifts run.
    if (keyboard.IsKeyDown(OctaveUpKey))
    {
      if (heldKeys.Add(OctaveUpKey) && MusicalTypingOctave.Shift(1))
        changed = true;
    }
    else
    {
      heldKeys.Remove(OctaveUpKey);
    }

    return changed;
  }

  /// <summary>The current octave as text.</summary>
  public static string OctaveDescription() => MusicalTypingOctave.Description();

  /// <summary>
  /// The rows overlap. The Q row starts at 72, the same pitch as comma, so the pitches 72 to 76 can
  /// be played from either row. Keys where no sharp falls have no entry.
  /// </summary>
  public static readonly IReadOnlyDictionary<Keys, float> KeyPitches =
    new Dictionary<Keys, float>
    {
      [Keys.Z] = 60,
      [Keys.S] = 61,
      [Keys.X] = 62,
      [Keys.D] = 63,
      [Keys.C] = 64,
      [Keys.V] = 65,
      [Keys.G] = 66,
      [Keys.B] = 67,
      [Keys.H] = 68,
      [Keys.N] = 69,
      [Keys.J] = 70,
      [Keys.M] = 71,
      [Keys.OemComma] = 72,
      [Keys.L] = 73,
      [Keys.OemPeriod] = 74,
      [Keys.OemSemicolon] = 75,
      [Keys.OemQuestion] = 76,
      [Keys.Q] = 72,
      [Keys.D2] = 73,
      [Keys.W] = 74,
      [Keys.D3] = 75,
      [Keys.E] = 76,
      [Keys.R] = 77,
      [Keys.D5] = 78,
      [Keys.T] = 79,
      [Keys.D6] = 80,
      [Keys.Y] = 81,
      [Keys.D7] = 82,
      [Keys.U] = 83,
      [Keys.I] = 84,
      [Keys.D9] = 85,
      [Keys.O] = 86,
      [Keys.D0] = 87,
      [Keys.P] = 88,
    };
}
