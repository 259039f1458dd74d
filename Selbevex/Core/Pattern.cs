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
}
