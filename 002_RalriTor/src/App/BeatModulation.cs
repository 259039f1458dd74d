using RalriTor.Audio;
using RalriTor.Data;

namespace RalriTor;

/// <summary>The clock tempo-synced modulation runs on, as the displays that follow it read it.</summary>
public static class BeatModulation
{
    /// <summary>Where the transport's audio is, in beats of the playing song (four to the bar before one is loaded).</summary>
    public static float TempoBeat =>
        (float)(SongAudioBridge.PositionBars * (SongRepository.Renderer?.BeatsPerBar ?? 4));
}
