using Selbevex.Core;

namespace RalriTor;

/// <summary>
/// The velocity new notes are drawn with, shared by the piano roll and the drum lanes: the velocity of the note last
/// touched, so a run of notes drawn after adjusting one comes out alike.
/// </summary>
public static class NewNoteVelocity
{
    /// <summary>The velocity a note drawn now gets.</summary>
    public static float Current { get; private set; } = new Note().Velocity;

    /// <summary>Makes a touched note's velocity the one new notes get.</summary>
    public static void Remember(float velocity) => Current = Math.Clamp(velocity, 0.01f, 1f);
}
