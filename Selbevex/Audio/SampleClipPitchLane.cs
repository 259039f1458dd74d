using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// A channel's "Sample pitch" lane: an automation lane on no component whose value, in cents, is added to the pitch of
/// every sample clip on the channel.
/// </summary>
public static class SampleClipPitchLane
{
    /// <summary>The parameter the lane names.</summary>
    public const string ParamId = "sample.pitch";

    /// <summary>The widest the lane moves the clips, in cents either way.</summary>
    public const float RangeCents = 1200f;

    /// <summary>Whether a lane is the sample pitch lane.</summary>
    public static bool Is(AutomationLane lane) => lane.ModuleInstanceId is null && lane.ParamId == ParamId;

    /// <summary>The lane's value as a port: cents, from an octave down to an octave up, 0 by default.</summary>
    public static PortDescriptor Descriptor { get; } = new()
    {
        Id = ParamId,
        Name = "Sample pitch (cents)",
        Min = -RangeCents,
        Max = RangeCents,
        Default = 0,
        Direction = PortDirection.InControl,
        Rate = PortRate.Control,
    };
}
