using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>What plays over a clip besides its own content: its channel's trigger effects and automation.</summary>
public static class ClipEffects
{
    /// <summary>
    /// Whether the channel of the open song that holds the clip has a trigger-effect region, an automation point or
    /// an automation trick within the clip's span.
    /// </summary>
    public static bool HasAnyTriggerFxOrAutomation(this LoopClip clip)
    {
        var song = SongRepository.Song;
        var channel = clip == null ? null : song?.Channels.Find(c => c.Clips.Contains(clip));
        if (channel == null) return false;
        double beatsPerTick = SongTiming.BeatsPerBar(song) / (double)LoopClip.TicksPerBar;
        double start = ClipPlacementMath.EffectiveStartTick(clip!) * beatsPerTick;
        double end = ClipPlacementMath.EffectiveEndTick(clip!) * beatsPerTick;
        return channel.TfxLanes.Any(lane => lane.Regions.Any(r => r.StartBeats < end && start < r.EndBeats))
            || channel.AutomationLanes.Any(lane => lane.Points.Any(p => p.Beats >= start && p.Beats < end)
                || lane.TrickRegions.Any(r => r.StartBeats < end && start < r.EndBeats));
    }
}
