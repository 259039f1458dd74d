namespace Selbevex.Core;

/// <summary>
/// Which channel holds a clip the timeline shows on a row. A hoisted clip is drawn on a parent's row but belongs to
/// a channel below it, so the row alone does not say.
/// </summary>
public static class ClipOwnership
{
    /// <summary>
    /// The channel holding clip <paramref name="clipId"/>, looked for first among the channels whose clips row
    /// <paramref name="row"/> shows, then in the whole song; the row's own channel for no clip; null when none holds it.
    /// </summary>
    public static Channel? ChannelOf(Song? song, Guid clipId, int row)
    {
        if (song is null) return null;
        var rowChannel = row >= 0 && row < song.Channels.Count ? song.Channels[row] : null;
        if (clipId == Guid.Empty) return rowChannel;
        if (rowChannel is not null)
            foreach (var member in HoistMath.LaneMembersOf(song.Channels, rowChannel))
                if (member.Clips.Exists(c => c.Id == clipId)) return member;
        return song.Channels.Find(c => c.Clips.Exists(clip => clip.Id == clipId));
    }
}
