using System.Numerics;

namespace Selbevex.Core;

/// <summary>
/// Clean Up for a device's module graph: modules in columns by their place in the signal flow, left to right,
/// each column stacked top to bottom in the order of what feeds it, so wires run as straight as they can.
/// </summary>
public static class ModuleLayoutMath
{
    /// <summary>
    /// Where each module goes (its top-left). Columns spread over <paramref name="columnWidth"/>, never closer than
    /// <paramref name="widest"/> plus <paramref name="columnGap"/>, starting <paramref name="margin"/> in; a column fuller
    /// than <paramref name="columnHeight"/> wraps into the next.
    /// Modules stack <paramref name="rowGap"/> apart below <paramref name="topInset"/>. <paramref name="portOffsetY"/> says
    /// how far down a module a port sits (NaN when it has none), so a module lines up with the port that feeds it.
    /// </summary>
    public static Dictionary<Guid, Vector2> ComputeLayout(IReadOnlyList<ModuleInstance> components, IReadOnlyList<Wire> wires,
        float columnWidth, float columnHeight, float columnGap, float rowGap, float widest, float tallest, float topInset,
        float margin, IReadOnlyDictionary<Guid, Vector2> sizes, CleanUpMethod method, Func<Guid, string, bool, float> portOffsetY)
    {
        var ids = components.Select(c => c.Id).ToList();
        var known = ids.ToHashSet();
        var edges = wires.Where(w => known.Contains(w.FromModuleId ?? Guid.Empty) && known.Contains(w.ToModuleId ?? Guid.Empty) && w.FromModuleId != w.ToModuleId).ToList();
        var feeds = ids.ToDictionary(id => id, _ => new List<Wire>());
        var fedBy = ids.ToDictionary(id => id, _ => new List<Wire>());
        foreach (var w in edges) { feeds[w.FromModuleId!.Value].Add(w); fedBy[w.ToModuleId!.Value].Add(w); }

        var forward = Depths(ids, fedBy, w => w.FromModuleId!.Value);
        var layer = new Dictionary<Guid, int>(forward);
        if (method != CleanUpMethod.Forward)
        {
            var backward = Depths(ids, feeds, w => w.ToModuleId!.Value);
            var deepest = layer.Values.DefaultIfEmpty(0).Max();
            foreach (var id in ids)
            {
                var late = deepest - backward[id];
                if (method == CleanUpMethod.Backward) layer[id] = late;
                else if (fedBy[id].Count == 0 && feeds[id].Count > 0)
                    layer[id] = Math.Max(forward[id], feeds[id].Min(w => forward[w.ToModuleId!.Value]) - 1);   // feeders sit just before
            }
        }

        // Columns spread over the width given, never closer than the widest module and the gap.
        var layers = layer.Values.Distinct().Count();
        var step = Math.Max(Math.Max(1f, widest) + Math.Max(0, columnGap),
            layers > 1 ? (columnWidth - 2 * margin - widest) / (layers - 1) : 0);
        var positions = new Dictionary<Guid, Vector2>();
        var column = 0;
        var order = ids.Select((id, index) => (id, index)).ToDictionary(p => p.id, p => p.index);
        foreach (var group in ids.GroupBy(id => layer[id]).OrderBy(g => g.Key))
        {
            // Stack by where what feeds each module sits, then by the module's own order.
            var stacked = group.OrderBy(id => FeedY(id, fedBy, positions, portOffsetY)).ThenBy(id => order[id]).ToList();
            var y = topInset + margin;
            foreach (var id in stacked)
            {
                var height = sizes.TryGetValue(id, out var size) ? size.Y : tallest;
                if (y > topInset + margin && y + height > Math.Max(columnHeight, tallest + topInset + margin))
                {
                    column++;
                    y = topInset + margin;
                }
                positions[id] = new Vector2(margin + column * step, y);
                y += height + Math.Max(0, rowGap);
            }
            column++;
        }
        return positions;
    }

    /// <summary>Each module's longest chain of wires back along <paramref name="toward"/>; a cycle's wires count once.</summary>
    private static Dictionary<Guid, int> Depths(List<Guid> ids, Dictionary<Guid, List<Wire>> incoming, Func<Wire, Guid> toward)
    {
        var depth = new Dictionary<Guid, int>();
        var visiting = new HashSet<Guid>();
        int Visit(Guid id)
        {
            if (depth.TryGetValue(id, out var known)) return known;
            if (!visiting.Add(id)) return 0;
            var d = 0;
            foreach (var w in incoming[id]) d = Math.Max(d, Visit(toward(w)) + 1);
            visiting.Remove(id);
            return depth[id] = d;
        }
        foreach (var id in ids) Visit(id);
        return depth;
    }

    /// <summary>The mean height of the ports feeding a module, on the modules already placed; infinity when none is.</summary>
    private static float FeedY(Guid id, Dictionary<Guid, List<Wire>> fedBy, Dictionary<Guid, Vector2> placed, Func<Guid, string, bool, float> portOffsetY)
    {
        var sum = 0f;
        var count = 0;
        foreach (var w in fedBy[id])
        {
            if (w.FromModuleId is not { } from || !placed.TryGetValue(from, out var at)) continue;
            var offset = portOffsetY(from, w.FromPortId, true);
            sum += at.Y + (float.IsNaN(offset) ? 0 : offset);
            count++;
        }
        return count == 0 ? float.PositiveInfinity : sum / count;
    }
}
