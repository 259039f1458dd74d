namespace Selbevex.Core;

/// <summary>Several clips dragged as one group: how far the group may go, and where each clip lands.</summary>
public static class ClipGroupDrag
{
    /// <summary>A dragged clip: the row its block shows on, the row that holds it, and whether the block is hoisted onto a folder.</summary>
    public readonly record struct Member(LoopClip Clip, int Row, int OwnerRow, bool IsHoisted);

    /// <summary>Where one clip of the group lands.</summary>
    public readonly record struct Placement(LoopClip Clip, int FromRow, int ToRow, int ToStartTick);

    /// <summary>The tick moves that keep every clip's start between 0 and <paramref name="maxStartTick"/>.</summary>
    public static (int Min, int Max) TickDeltaRange(IEnumerable<LoopClip> clips, int maxStartTick)
    {
        int first = int.MaxValue, last = int.MinValue;
        foreach (var clip in clips)
        {
            var start = ClipPlacementMath.EffectiveStartTick(clip);
            first = Math.Min(first, start);
            last = Math.Max(last, start);
        }
        if (first == int.MaxValue) return (0, 0);
        var min = -first;
        return (min, Math.Max(min, maxStartTick - last));
    }

    /// <summary>The row moves that keep every block on a row of the song.</summary>
    public static (int Min, int Max) RowDeltaRange(IEnumerable<Member> members, int rowCount)
    {
        int top = int.MaxValue, bottom = int.MinValue;
        foreach (var m in members)
        {
            top = Math.Min(top, m.Row);
            bottom = Math.Max(bottom, m.Row);
        }
        if (top == int.MaxValue) return (0, 0);
        var min = -top;
        return (min, Math.Max(min, rowCount - 1 - bottom));
    }

    /// <summary>
    /// Where each clip lands when the group moves by <paramref name="rows"/> and <paramref name="ticks"/>. A hoisted
    /// block that keeps its row stays on the channel that holds it. Null when any clip would leave the song, land on
    /// a hidden row, or overlap a clip it doesn't move (or another of the group).
    /// </summary>
    public static List<Placement>? Plan(IReadOnlyList<Channel> channels, IReadOnlyList<Member> members, int rows, int ticks,
        bool copying, Func<int, bool> rowIsHidden)
    {
        var placements = new List<Placement>(members.Count);
        foreach (var m in members)
        {
            var toRow = m.IsHoisted && rows == 0 ? m.OwnerRow : m.Row + rows;
            if (toRow < 0 || toRow >= channels.Count) return null;
            if (toRow != m.OwnerRow && rowIsHidden(toRow)) return null;
            var toStart = ClipPlacementMath.EffectiveStartTick(m.Clip) + ticks;
            if (toStart < 0) return null;
            placements.Add(new Placement(m.Clip, m.OwnerRow, toRow, toStart));
        }

        var moved = copying ? new HashSet<Guid>() : members.Select(m => m.Clip.Id).ToHashSet();
        for (var i = 0; i < placements.Count; i++)
        {
            var p = placements[i];
            var end = p.ToStartTick + ClipPlacementMath.EffectiveLengthTicks(p.Clip);
            foreach (var other in channels[p.ToRow].Clips)
                if (!moved.Contains(other.Id) && Overlaps(p.ToStartTick, end, ClipPlacementMath.EffectiveStartTick(other), ClipPlacementMath.EffectiveEndTick(other)))
                    return null;
            for (var j = 0; j < i; j++)
            {
                var q = placements[j];
                if (q.ToRow == p.ToRow && Overlaps(p.ToStartTick, end, q.ToStartTick, q.ToStartTick + ClipPlacementMath.EffectiveLengthTicks(q.Clip)))
                    return null;
            }
        }
        return placements;
    }

    private static bool Overlaps(int aStart, int aEnd, int bStart, int bEnd) => aStart < bEnd && bStart < aEnd;
}
