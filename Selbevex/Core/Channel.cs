using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>How a channel's automation lanes play and record.</summary>
public enum AutomationMode
{
    Read = 0,
    None = 1,
    Touch = 2,
    Latch = 3,
    Write = 4,
}

/// <summary>One row of the song: its device chain, its clips and its automation.</summary>
public sealed class Channel
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string? CustomName { get; set; }
    /// <summary>The folder channel this one sits in; null at the top level.</summary>
    public Guid? ParentId { get; set; }
    public int Position { get; set; }
    public bool IsMaster { get; set; }
    public bool IsReturn { get; set; }
    public bool IsMuted { get; set; }
    public bool IsSolo { get; set; }
    public bool IsCollapsed { get; set; }
    public bool HoistsDescendantClips { get; set; }
    public float MixerVolume { get; set; } = 0.75f;
    /// <summary>-1 left to 1 right.</summary>
    public float Pan { get; set; }
    public uint ColorArgb { get; set; }
    public Guid? KeySourceChannelId { get; set; }
    public string? SourceChannelType { get; set; }
    /// <summary>The pack the channel is bound to; null for a channel of no pack.</summary>
    public PackBinding? Pack { get; set; }
    public AutomationMode AutomationMode { get; set; }
    public List<ChainDevice> Chain { get; set; } = [];
    public List<Wire> Wires { get; set; } = [];
    public List<ModuleInstance> Modules { get; set; } = [];
    public List<LoopClip> Clips { get; set; } = [];
    public List<AutomationLane> AutomationLanes { get; set; } = [];
    public List<ChannelSend> Sends { get; set; } = [];
    /// <summary>The tabs of the channel's pattern bank, in tab order.</summary>
    public List<PatternFolder> PatternFolders { get; set; } = [];
    /// <summary>The channel's trigger-effect lanes, at most one per placement.</summary>
    public List<TfxLane> TfxLanes { get; set; } = [];
}

/// <summary>Part of a channel's signal sent on to a return channel.</summary>
public sealed class ChannelSend
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TargetChannelId { get; set; }
    /// <summary>0..1, where 1 is unity.</summary>
    public float Level { get; set; } = 0.5f;
    public bool PreFader { get; set; }
}

/// <summary>
/// A clip on a channel: a pattern or a sample placed on the timeline. Positions are bars, or ticks
/// (192 a bar) where the clip does not sit on a bar line; -1 in a tick field means "the bar value".
/// </summary>
public sealed class LoopClip
{
    public const int TicksPerBar = 192;

    public Guid Id { get; set; } = Guid.NewGuid();
    public int Bar { get; set; }
    public int LengthBars { get; set; } = 1;
    public int StartTick { get; set; } = -1;
    public int LengthTicks { get; set; } = -1;
    /// <summary>Where in its content the clip starts playing.</summary>
    public int ContentOffsetTicks { get; set; }
    /// <summary>Content ticks played per timeline tick when the clip is stretched; null plays at 1.</summary>
    public double? TempoRatio { get; set; }
    public int Slice { get; set; } = -1;
    public Guid? PatternId { get; set; }
    public Guid? LoopId { get; set; }
    public Guid? BetterLoopId { get; set; }
    public Guid? SampleDefinitionId { get; set; }
    /// <summary>The pack the clip's loop comes from; null for content of no pack.</summary>
    public Guid? PackId { get; set; }
    public SampleClipSource? Sample { get; set; }

    [JsonIgnore] public int EffectiveStartTick => StartTick >= 0 ? StartTick : Bar * TicksPerBar;
    [JsonIgnore] public int EffectiveLengthTicks => LengthTicks >= 0 ? LengthTicks : LengthBars * TicksPerBar;
}

/// <summary>What a sample clip plays: a region of a wave bank entry, stretched over its ticks.</summary>
public sealed class SampleClipSource
{
    public Guid EntryId { get; set; }
    /// <summary>The region, in frames of the entry; an end of 0 is the entry's end.</summary>
    public long RegionStart { get; set; }
    public long RegionEnd { get; set; }
    /// <summary>How many ticks the region lasts at the song's tempo.</summary>
    public double RegionTicks { get; set; }
    public float GainDb { get; set; }
    public float Pan { get; set; }
    public float PitchCents { get; set; }
    public bool Reverse { get; set; }
    public int FadeInTicks { get; set; }
    public int FadeOutTicks { get; set; }
    /// <summary>Null follows the song's time-stretch setting.</summary>
    public bool? PitchCorrection { get; set; }
    /// <summary>Whether a voice keeps its formants when its pitch moves, rather than following the pitch.</summary>
    public bool PreserveFormants { get; set; }
    public string? Algorithm { get; set; }
    public long? IntroStart { get; set; }
    /// <summary>The region as fractions 0..1 of the entry, kept beside the frames so the region survives a change of the entry's rate.</summary>
    public double? RegionStartFraction { get; set; }
    public double? RegionEndFraction { get; set; }
    public SampleFadeShape FadeInShape { get; set; }
    public SampleFadeShape FadeOutShape { get; set; }
    /// <summary>Named points in the entry, in frames, in frame order; null when there are none.</summary>
    public List<SampleCue>? Cues { get; set; }

    /// <summary>A copy of the source, cues included, sharing nothing with it.</summary>
    public SampleClipSource Clone() => SongSerializer.CloneValue(this);

    /// <summary>True when both sources hold the same cues (a missing list is the same as an empty one).</summary>
    public static bool SameCues(SampleClipSource? a, SampleClipSource? b)
    {
        var x = a?.Cues ?? [];
        var y = b?.Cues ?? [];
        if (x.Count != y.Count) return false;
        for (var i = 0; i < x.Count; i++)
            if (x[i].Frame != y[i].Frame || !string.Equals(x[i].Name ?? "", y[i].Name ?? "", StringComparison.Ordinal)) return false;
        return true;
    }
}

/// <summary>How a sample clip's fade runs from silence to full level.</summary>
public enum SampleFadeShape
{
    Linear = 0,
    FastStart = 1,
    FastEnd = 2,
    FastStartSteep = 3,
    FastEndSteep = 4,
    SlowStartEnd = 5,
    SlowStartEndSteep = 6,
}

/// <summary>A named point in a sample, in frames of its wave bank entry.</summary>
public sealed class SampleCue
{
    public SampleCue() { }

    public SampleCue(long frame, string? name)
    {
        Frame = frame;
        Name = name;
    }

    public long Frame { get; set; }
    public string? Name { get; set; }
}

/// <summary>A tab of a channel's pattern bank: a named, ordered set of the song's patterns.</summary>
public sealed class PatternFolder
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public List<Guid> PatternIds { get; set; } = [];
}
