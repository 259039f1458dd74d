namespace Selbevex.Core;

/// <summary>A channel's pattern bank: its tabs and the patterns they hold.</summary>
public static class PatternBank
{
    /// <summary>The tab of the channel that holds the pattern, or null.</summary>
    public static PatternFolder? FolderOf(Channel channel, Guid patternId) =>
        channel.PatternFolders.Find(f => f.PatternIds.Contains(patternId));

    /// <summary>The channels other than <paramref name="channel"/> with a clip that plays the pattern.</summary>
    public static List<Channel> OtherChannelsPlaying(Song song, Guid patternId, Channel channel) =>
        song.Channels.Where(c => c.Id != channel.Id && c.Clips.Exists(clip => clip.PatternId == patternId)).ToList();

    /// <summary>The name, trimmed, or with the first free number after it when a tab of the channel has it already.</summary>
    public static string UniqueFolderName(Channel channel, string wanted)
    {
        var name = string.IsNullOrWhiteSpace(wanted) ? "Tab" : wanted.Trim();
        bool Taken(string n) => channel.PatternFolders.Exists(f => string.Equals(f.Name, n, StringComparison.OrdinalIgnoreCase));
        if (!Taken(name)) return name;
        for (var n = 2; ; n++)
            if (!Taken(name + " " + n)) return name + " " + n;
    }
}
