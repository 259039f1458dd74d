using System.Globalization;
using System.Text.RegularExpressions;

namespace Selbevex.Core;

/// <summary>Channel names as rows, status lines and new channels use them.</summary>
public static partial class ChannelNaming
{
    private const int ShortLength = 24;

    /// <summary>The first free "stem n" name, one past the highest number already used.</summary>
    public static string NextNumbered(IEnumerable<Channel> channels, string stem)
    {
        var highest = 0;
        var pattern = new Regex("^" + Regex.Escape(stem) + @"\s+(\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        foreach (var channel in channels)
            foreach (var name in new[] { channel.Name, channel.CustomName })
                if (name is not null && pattern.Match(name.Trim()) is { Success: true } m
                    && int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var n))
                    highest = Math.Max(highest, n);
        return stem + " " + (highest + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>A channel's own name for a narrow row: spaces tidied, cut to a short length.</summary>
    public static string ShortName(string name)
    {
        var tidy = Spaces().Replace(name ?? "", " ").Trim();
        return tidy.Length <= ShortLength ? tidy : tidy[..(ShortLength - 1)].TrimEnd() + "…";
    }

    /// <summary>How a status line names a channel: the name the user gave it, else its own.</summary>
    public static string Spoken(Channel? channel)
    {
        if (channel is null) return "the channel";
        if (!string.IsNullOrWhiteSpace(channel.CustomName)) return channel.CustomName.Trim();
        if (!string.IsNullOrWhiteSpace(channel.Name)) return channel.Name.Trim();
        return channel.IsMaster ? "the master" : "an unnamed channel";
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}

/// <summary>The beats of a bar as patterns count them: the open song's meter, set when a song opens or its meter changes.</summary>
public static class PatternBeats
{
    private static int perBar = 4;

    /// <summary>Beats in a bar; 4 until a song says otherwise.</summary>
    public static int PerBar
    {
        get => perBar;
        set => perBar = Math.Clamp(value, 1, 32);
    }
}

/// <summary>Sends between channels: who feeds whom, which returns a channel may send to, and their level lanes.</summary>
public static class SendMath
{
    /// <summary>The parameter an automation lane of a send's level drives.</summary>
    public const string LevelParamId = "send.level";

    /// <summary>The channels that send to one channel, with their sends.</summary>
    public static List<(Channel, ChannelSend)> SendsTo(Song song, Guid channelId) =>
        song.Channels.SelectMany(c => c.Sends.Where(s => s.TargetChannelId == channelId).Select(s => (c, s))).ToList();

    /// <summary>A send anywhere in the song and the channel it belongs to; nulls when there is none.</summary>
    public static (Channel?, ChannelSend?) Find(Song song, Guid? sendId)
    {
        foreach (var channel in song.Channels)
            if (channel.Sends.Find(s => s.Id == sendId) is { } send) return (channel, send);
        return (null, null);
    }

    /// <summary>The return channels this channel may send to: not itself, not one it already sends to, none that would feed it back.</summary>
    public static List<Channel> Targets(Song song, Channel channel) =>
        song.Channels.Where(c => c.IsReturn && c.Id != channel.Id && !c.IsMaster
            && !channel.Sends.Exists(s => s.TargetChannelId == c.Id)
            && !WouldCycle(song, channel.Id, c.Id)).ToList();

    /// <summary>True when a send from one channel to the other would bring the other's audio back into the first.</summary>
    public static bool WouldCycle(Song song, Guid fromId, Guid toId)
    {
        if (fromId == toId) return true;
        var seen = new HashSet<Guid>();
        var pending = new Stack<Guid>([toId]);
        while (pending.Count > 0)
        {
            var at = pending.Pop();
            if (at == fromId) return true;
            if (!seen.Add(at)) continue;
            var channel = song.Channels.Find(c => c.Id == at);
            if (channel is null) continue;
            foreach (var send in channel.Sends) pending.Push(send.TargetChannelId);
        }
        return false;
    }

    public static string NameOf(Channel channel) => ChannelNaming.Spoken(channel);

    /// <summary>A send level (1 is unity) in decibels.</summary>
    public static string LevelText(float level) =>
        level <= 0.00003f ? "-inf dB" : ValueUnits.Db(20f * MathF.Log10(level));

    public static bool IsLevelLane(AutomationLane lane) => lane.ParamId == LevelParamId;

    /// <summary>The channel's lane for one of its sends' levels, or null.</summary>
    public static AutomationLane? LevelLane(Channel channel, Guid sendId) =>
        channel.AutomationLanes.Find(l => IsLevelLane(l) && l.ModuleInstanceId == sendId);

    /// <summary>A new, empty lane for a send's level.</summary>
    public static AutomationLane CreateLevelLane(Guid sendId) => new() { ModuleInstanceId = sendId, ParamId = LevelParamId };
}
