using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>Notes that clips play; a pattern can be played by many clips.</summary>
public sealed class Pattern
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public double LengthBars { get; set; } = 1;
    public List<Note> Notes { get; set; } = [];
    public Guid? LoopId { get; set; }
    public Guid? PackId { get; set; }

    [JsonIgnore] public int LengthTicks => (int)Math.Round(LengthBars * LoopClip.TicksPerBar);
}

/// <summary>One note: its pitch in MIDI semitones and its place in beats from the pattern's start.</summary>
public sealed class Note
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public float Pitch { get; set; } = 60;
    public double StartBeats { get; set; }
    public double LengthBeats { get; set; } = 1;
    /// <summary>0..1.</summary>
    public float Velocity { get; set; } = 0.8f;
    /// <summary>The pitch bend over the note, in beat order from its start; null when the note holds its pitch.</summary>
    public List<BendVertex>? Bend { get; set; }
}

/// <summary>One point of a note's pitch bend: semitones off the note's pitch, beats from its start.</summary>
public sealed class BendVertex
{
    public double Beats { get; set; }
    public float Semitones { get; set; }
    /// <summary>-1..1: how the stretch to the next point bends; 0 is straight.</summary>
    public float Curvature { get; set; }
}
