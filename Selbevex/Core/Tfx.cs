using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>Where a channel's trigger-effect lane acts on its sound.</summary>
public enum TfxPlacement
{
    /// <summary>After the channel's chain.</summary>
    PostTfx = 0,
    /// <summary>Before the channel's chain.</summary>
    PreTfx = 1,
    PreTFX = PreTfx,
    /// <summary>Rendered ahead of time: an effect whose length is part of what it does (a reverse over two bars).</summary>
    NrtTfx = 2,
    NRT = NrtTfx,
    /// <summary>On the samples the channel plays, before they reach the chain.</summary>
    Sample = 3,
}

/// <summary>A lane of trigger effects on a channel: the effects it holds and where on the timeline each plays.</summary>
public sealed class TfxLane
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public TfxPlacement Placement { get; set; }
    /// <summary>The effects the lane can place.</summary>
    public List<TfxSlot> Slots { get; set; } = [];
    /// <summary>Where they play, in beat order; regions over one another stack, the first lowest.</summary>
    public List<TfxRegion> Regions { get; set; } = [];
}

/// <summary>One effect a trigger-effect lane holds, made from a trigger-effect preset.</summary>
public sealed class TfxSlot
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string PresetName { get; set; } = "";
    /// <summary>The module type the effect runs.</summary>
    public string ModuleTypeId { get; set; } = "";
    /// <summary>The preset's trigger code.</summary>
    public string? Code { get; set; }
    public Dictionary<string, float> Params { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>A stretch of a trigger-effect lane where one of its effects plays.</summary>
public sealed class TfxRegion
{
    public double StartBeats { get; set; }
    public double LengthBeats { get; set; }
    public Guid SlotId { get; set; }

    [JsonIgnore] public double EndBeats => StartBeats + LengthBeats;
}
