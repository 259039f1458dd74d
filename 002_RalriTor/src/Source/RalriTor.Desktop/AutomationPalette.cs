using Microsoft.Xna.Framework;
using Selbevex.Core;

namespace RalriTor;

/// <summary>
/// The automation colour each lane shows in every performance control - one place, so the knob
/// ring, the parameter-grid cell, and the value lane itself can never disagree.
///
/// Deterministic by the lane's position in the channel's own list, so it is STABLE while the
/// project is open. Colours by lane INDEX only.
/// </summary>
public static class AutomationPalette
{
    /// <summary>Five hues, ordered so that any ADJACENT pair stays clearly apart.</summary>
    private static readonly Color[] Colors =
    {
        new(0x78, 0xDC, 0xA0), // green
        new(0x78, 0xBE, 0xFF), // blue
        new(0xFF, 0xB4, 0x64), // amber
        new(0xE6, 0x82, 0xDC), // pink
        new(0xF0, 0xDC, 0x78), // yellow
    };

    /// <summary>The colour of lane <paramref name="index"/>, wrapping past the last.</summary>
    public static Color At(int index) => Colors[Math.Abs(index) % Colors.Length];

    /// <summary>
    /// The lane a control's target names, or null. Null guards: a device can carry an EMPTY
    /// module instance id, whose control targets reference no lane.
    /// </summary>
    public static AutomationLane Find(Channel channel, Guid moduleInstanceId, string paramId)
    {
        // Any of these means no lane can match, so the answer is null without searching.
        if (channel == null || moduleInstanceId == Guid.Empty || paramId == null)
        {
            return null;
        }

        return channel.AutomationLanes.Find(l =>
            l.ModuleInstanceId == moduleInstanceId
            && string.Equals(l.ParamId, paramId, StringComparison.Ordinal));
    }

    /// <summary>The colour of the lane a control's target names, or null.</summary>
    public static Color? ColorFor(Channel channel, Guid moduleInstanceId, string paramId)
    {
        if (channel == null)
        {
            return null;
        }

        // The colour follows the lane's position in the list, so removing an earlier lane shifts
        // every later lane's colour. Lane 6 wraps to 6 % 5 = 1, which is blue.
        int index = channel.AutomationLanes.FindIndex(l =>
            l.ModuleInstanceId == moduleInstanceId
            && string.Equals(l.ParamId, paramId, StringComparison.Ordinal));
        // FindIndex gives -1 when no lane matches, and that maps to no colour.
        return index < 0 ? null : At(index);
    }
}
