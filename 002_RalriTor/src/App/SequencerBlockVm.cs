using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor;

/// <summary>
/// One block on the sequencer's timeline: a clip on its row, a hoisted copy of a clip on its hoist
/// target's row, or a ghost that shows a descendant's clips on an ancestor row. Holds what the view
/// draws it from: its place, its name, and the waveform sources of its face.
/// </summary>
public sealed class SequencerBlockVm
{
    /// <summary>The row it is drawn on.</summary>
    public int Channel { get; set; }

    /// <summary>The bar it starts at.</summary>
    public int Bar { get; set; }

    /// <summary>How many bars it spans, at least 1.</summary>
    public int LengthBars { get; set; } = 1;

    /// <summary>The clip it shows; null for a ghost run.</summary>
    public LoopClip? Clip { get; set; }

    /// <summary>The name drawn on it; null for ghosts.</summary>
    public string? Name { get; set; }

    /// <summary>The renderer's loop key for a loop clip.</summary>
    public Guid? LoopKey { get; set; }

    public bool Selected { get; set; }

    /// <summary>A copy drawn on the row its clip's channel hoists into.</summary>
    public bool IsHoisted { get; set; }

    /// <summary>For a hoisted block, the row whose clip it copies.</summary>
    public int HoistSourceRow { get; set; } = -1;

    /// <summary>A render-only shadow of a descendant row's clips on an ancestor row.</summary>
    public bool IsGhost { get; set; }

    /// <summary>A ghost covering a run of descendant clips rather than one whole clip.</summary>
    public bool IsGhostRun { get; set; }

    /// <summary>For a ghost, the row its clips come from; -1 otherwise.</summary>
    public int GhostSourceRow { get; set; } = -1;

    /// <summary>For a ghost, the tick it starts at; -1 otherwise, when the block starts at <see cref="Bar"/>.</summary>
    public int GhostStartTick { get; set; } = -1;

    /// <summary>For a ghost, how many ticks it covers.</summary>
    public int GhostLengthTicks { get; set; }

    /// <summary>For a whole-clip ghost, the clip it shadows.</summary>
    public LoopClip? GhostSourceClip { get; set; }

    /// <summary>The waveform drawn across the block's face.</summary>
    public WaveformSourceId? WaveSource { get; set; }

    /// <summary>How many bars one repeat of the face covers; null when it does not tile.</summary>
    public double? TileLengthBars { get; set; }

    /// <summary>The waveform of a pattern's tail, drawn past its body.</summary>
    public WaveformSourceId? TailWaveSource { get; set; }

    /// <summary>The waveform of a sample clip's intro, drawn before its region.</summary>
    public WaveformSourceId? IntroWaveSource { get; set; }

    /// <summary>The row whose channel owns the clip: the source row for a hoisted copy, else its own row.</summary>
    public int OwnerRow => IsHoisted && HoistSourceRow >= 0 ? HoistSourceRow : Channel;
}
