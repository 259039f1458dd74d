namespace Selbevex.Core;

/// <summary>The channels as a tree: each one's parent is the folder it sits in, the master at the root.</summary>
public static class ChannelTreeMath
{
    /// <summary>The master channel, or null when the song has none.</summary>
    public static Channel? Master(IEnumerable<Channel> channels) => channels.FirstOrDefault(c => c.IsMaster);

    /// <summary>The channels directly inside <paramref name="parentId"/>, in row order.</summary>
    public static List<Channel> ChildrenOf(IEnumerable<Channel> channels, Guid parentId) =>
        channels.Where(c => c.ParentId == parentId && c.Id != parentId).ToList();

    /// <summary>The folders the channel sits in, nearest first.</summary>
    public static IEnumerable<Channel> AncestorsOf(IReadOnlyList<Channel> channels, Channel channel)
    {
        var seen = new HashSet<Guid> { channel.Id };
        var parentId = channel.ParentId;
        while (parentId is { } id && seen.Add(id))
        {
            Channel? parent = null;
            foreach (var c in channels)
                if (c.Id == id) { parent = c; break; }
            if (parent is null) yield break;
            yield return parent;
            parentId = parent.ParentId;
        }
    }

    /// <summary>How many folders the channel sits in; 0 for the master and top-level channels without a parent.</summary>
    public static int DepthOf(IReadOnlyList<Channel> channels, Channel channel) => AncestorsOf(channels, channel).Count();

    /// <summary>True when the channel <paramref name="channelId"/> sits somewhere inside <paramref name="ancestorId"/>.</summary>
    public static bool IsDescendantOf(IReadOnlyList<Channel> channels, Guid channelId, Guid ancestorId)
    {
        var channel = channels.FirstOrDefault(c => c.Id == channelId);
        return channel is not null && AncestorsOf(channels, channel).Any(a => a.Id == ancestorId);
    }
}

/// <summary>
/// Hoisting: a collapsed folder that hoists its descendants' clips shows them on its own row, one lane for all.
/// </summary>
public static class HoistMath
{
    /// <summary>The row the channel's clips show on: its outermost collapsed hoisting folder, else the channel itself.</summary>
    public static Channel HoistTargetOf(IReadOnlyList<Channel> channels, Channel channel)
    {
        var target = channel;
        foreach (var ancestor in ChannelTreeMath.AncestorsOf(channels, channel))
            if (!ancestor.IsMaster && ancestor.HoistsDescendantClips && ancestor.IsCollapsed)
                target = ancestor;
        return target;
    }

    /// <summary>Every channel whose clips share the channel's lane: those hoisted onto the same row.</summary>
    public static IEnumerable<Channel> LaneMembersOf(IReadOnlyList<Channel> channels, Channel channel)
    {
        var target = HoistTargetOf(channels, channel);
        return channels.Where(c => ReferenceEquals(HoistTargetOf(channels, c), target)).ToList();
    }

    /// <summary>True when a clip of the channel's lane, other than <paramref name="except"/>, overlaps the ticks <paramref name="startTick"/> to <paramref name="endTick"/>.</summary>
    public static bool LaneOccupied(IReadOnlyList<Channel> channels, Channel channel, int startTick, int endTick, LoopClip? except = null) =>
        LaneMembersOf(channels, channel).SelectMany(c => c.Clips).Any(clip =>
            !ReferenceEquals(clip, except) && (except is null || clip.Id != except.Id)
            && ClipPlacementMath.EffectiveStartTick(clip) < endTick && startTick < ClipPlacementMath.EffectiveEndTick(clip));

    /// <summary>Where clips hoisted onto the folder's row overlap each other, as merged tick spans in time order.</summary>
    public static IEnumerable<(int StartTick, int EndTick)> OverlapsIn(IReadOnlyList<Channel> channels, Channel folder)
    {
        var clips = channels.Where(c => ReferenceEquals(HoistTargetOf(channels, c), folder))
            .SelectMany(c => c.Clips)
            .Select(c => (Start: ClipPlacementMath.EffectiveStartTick(c), End: ClipPlacementMath.EffectiveEndTick(c)))
            .OrderBy(s => s.Start).ToList();
        var spans = new List<(int StartTick, int EndTick)>();
        var reach = int.MinValue;
        foreach (var (start, end) in clips)
        {
            if (start < reach)
            {
                var overlapEnd = Math.Min(end, reach);
                if (spans.Count > 0 && spans[^1].EndTick >= start)
                    spans[^1] = (spans[^1].StartTick, Math.Max(spans[^1].EndTick, overlapEnd));
                else
                    spans.Add((start, overlapEnd));
            }
            reach = Math.Max(reach, end);
        }
        return spans;
    }
}
