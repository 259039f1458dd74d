using Selbevex.Core;

namespace RalriTor;

/// <summary>
/// Sample clips that share one sample definition are linked: a change to the sample's settings reaches every
/// one of them until one is made unique.
/// </summary>
public static class SampleClipLinks
{
    /// <summary>How many clips of the song share <paramref name="clip"/>'s sample definition, itself included; 1 for an unlinked clip.</summary>
    public static int InstanceCount(Song song, LoopClip clip)
    {
        if (song == null || clip?.Sample == null || clip.SampleDefinitionId is not { } definition) return 1;
        int count = 0;
        foreach (var channel in song.Channels)
            foreach (var other in channel.Clips)
                if (other.Sample != null && other.SampleDefinitionId == definition) count++;
        return Math.Max(1, count);
    }
}
