using Selbevex.Core;

namespace Selbevex.Legacy.Packs;

/// <summary>
/// A channel built from a legacy channel type: one pattern tab per loop pack of the type, holding a pattern for each
/// of the pack's loops (the loop's audio plays where the pattern is placed).
/// </summary>
public static class PackChannelBuild
{
    /// <summary>The bars a legacy loop lasts.</summary>
    public const int LoopBars = 4;

    /// <summary>A built channel, and its patterns with the tab each goes in; the tabs are empty until the patterns are added.</summary>
    public sealed class Built
    {
        public required Channel Channel { get; init; }
        public List<(Guid FolderId, Pattern Pattern)> Patterns { get; } = [];
        public int FolderCount => Channel.PatternFolders.Count;
    }

    /// <summary>
    /// Builds a channel of <paramref name="type"/>, or returns null when none of its packs has a loop. The patterns
    /// made for a pack are kept in <paramref name="buildCache"/>, so several channels of one type share them.
    /// </summary>
    public static Built? Build(LegacyChannelType type, string typeName, int position,
        Dictionary<LegacyLoopPack, List<Pattern>>? buildCache = null)
    {
        ArgumentNullException.ThrowIfNull(type);
        if (!type.Packs.Exists(p => p.Loops.Count > 0)) return null;

        var channel = new Channel
        {
            Name = typeName,
            SourceChannelType = type.Name,
            Position = position,
            ColorArgb = 0xFF000000u | ((uint)type.Color.R << 16) | ((uint)type.Color.G << 8) | type.Color.B,
            Pack = new PackBinding { PackId = type.ProductId, Group = type.Name },
        };
        var built = new Built { Channel = channel };
        foreach (var pack in type.Packs.OrderBy(p => p.PackNum))
        {
            if (pack.Loops.Count == 0) continue;
            var folder = new PatternFolder { Name = pack.Name.Length > 0 ? pack.Name : $"Pack {pack.PackNum}" };
            channel.PatternFolders.Add(folder);
            if (buildCache is null || !buildCache.TryGetValue(pack, out var patterns))
            {
                patterns = pack.Loops.Select(loop => new Pattern
                {
                    Name = loop.Name,
                    LengthBars = LoopBars,
                    LoopId = loop.BetterId,
                    PackId = pack.BetterPackId,
                }).ToList();
                if (buildCache is not null) buildCache[pack] = patterns;
            }
            foreach (var pattern in patterns)
                built.Patterns.Add((folder.Id, pattern));
        }
        return built;
    }
}
