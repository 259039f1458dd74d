using System.Text.Json;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// Newer versions of the loop packs a song was built with (the <see cref="PackBinding.Version"/> its pack channels
/// were placed from), what taking each would change, and taking them: the song's copies of the pack's patterns and
/// instruments that the user left as they came get the new version's, and the song is marked as built with it.
/// </summary>
public static class LoopPackUpdates
{
    /// <summary>
    /// The installed loop packs newer than the version the song's channels were placed from, each with the changes
    /// that matter to this song; a pack whose update changes nothing here is left out. The version a pack was built
    /// with is compared against when its file was kept; without it, every difference counts as the user's own.
    /// </summary>
    public static List<PackUpdate> Plan(Song song)
    {
        var updates = new List<PackUpdate>();
        if (song == null) return updates;
        var built = song.Channels
            .Where(c => c.Pack is { Version: > 0 } p && p.PackId != Guid.Empty && p.PackId != song.PackSource?.PackId)
            .GroupBy(c => c.Pack!.PackId, c => c.Pack!.Version);
        foreach (var pack in built)
        {
            int from = pack.Min();
            var installed = InstalledLoopPacks.Current.Find(pack.Key);
            if (installed == null || installed.Version <= from) continue;
            var now = InstalledLoopPacks.Current.Open(pack.Key, installed.Version);
            if (now == null) continue;
            var baseline = InstalledLoopPacks.Current.Open(pack.Key, from);
            var changes = Compare(song, pack.Key, now, baseline).Select(c => c.Change).ToList();
            if (changes.Count == 0) continue;
            updates.Add(new PackUpdate
            {
                PackId = pack.Key,
                PackName = now.Manifest.Name,
                FromVersion = from,
                ToVersion = installed.Version,
                BaselineKnown = baseline != null,
                Changes = changes,
            });
        }
        return updates;
    }

    /// <summary>
    /// What answering the update sheet does: taken, one undoable step brings every change of <paramref name="plan"/>
    /// the user did not touch into the song and marks its pack channels as built with the new versions; declined,
    /// the song stays as it is.
    /// </summary>
    public static Action<bool> AnswerFor(Song song, List<PackUpdate> plan) => take =>
    {
        if (!take || song == null || plan == null) return;
        var edits = new List<IEdit>();
        var rebuilt = new List<Guid>();
        foreach (var update in plan)
        {
            var now = InstalledLoopPacks.Current.Open(update.PackId, update.ToVersion);
            if (now == null) continue;
            var baseline = update.BaselineKnown ? InstalledLoopPacks.Current.Open(update.PackId, update.FromVersion) : null;
            foreach (var (change, apply, channelId) in Compare(song, update.PackId, now, baseline))
            {
                if (change.Touched || apply.Count == 0) continue;
                edits.AddRange(apply);
                if (channelId is { } id) rebuilt.Add(id);
            }
            foreach (var channel in song.Channels)
                if (channel.Pack is { } binding && binding.PackId == update.PackId && binding.Version != update.ToVersion)
                {
                    var stamped = binding.Copy();
                    stamped.Version = update.ToVersion;
                    edits.Add(new SetChannelPackEdit(channel.Id, binding, stamped, "update " + update.PackName));
                }
        }
        if (edits.Count == 0) return;
        SongRepository.GetOrCreateHistory(song).Do(new CompositeEdit(
            plan.Count == 1 ? "update " + plan[0].PackName : "update " + plan.Count + " packs", edits));
        foreach (var id in rebuilt)
            if (song.Channels.Find(c => c.Id == id) is { } channel)
                SongRehydration.Rehydrate(channel);
    };

    /// <summary>
    /// Every change the pack's version <paramref name="now"/> brings to the song, with the edits that take it and the
    /// instrument channel it rebuilds. <paramref name="baseline"/> is the version the song was built with, when here.
    /// </summary>
    private static IEnumerable<(PackChange Change, List<IEdit> Apply, Guid? ChannelId)> Compare(
        Song song, Guid packId, LoopPackContents now, LoopPackContents? baseline)
    {
        if (baseline != null)
            foreach (var loop in now.Manifest.Loops)
                if (!loop.Tombstone && baseline.Manifest.Loop(loop.Id) is not { Tombstone: false })
                    yield return (new PackChange(PackChangeKind.Added, loop.Name, false), [], null);

        foreach (var pattern in song.Patterns.Where(p => p.PackId == packId && p.LoopId != null).ToList())
        {
            var loop = now.Manifest.Loop(pattern.LoopId!.Value);
            if (loop is not { Tombstone: false })
            {
                if (baseline?.Manifest.Loop(pattern.LoopId.Value) is not { Tombstone: true })
                    yield return (new PackChange(PackChangeKind.Withdrawn, pattern.Name, false), [], null);
                continue;
            }
            var theirs = now.PackSong.Patterns.Find(p => p.Id == loop.PatternId);
            if (theirs == null) continue;
            var before = baseline?.PackSong.Patterns.Find(p => p.Id == loop.PatternId);
            if (Differs(Body(pattern), Body(theirs), before == null ? null : Body(before), baseline != null) is not { } touched)
                continue;
            var update = SongSerializer.CloneValue(theirs);
            update.Id = pattern.Id;
            yield return (new PackChange(PackChangeKind.PatternChanged, pattern.Name, touched),
                [new UpdatePackContentEdit([update], "update \"" + pattern.Name + "\"")], null);
        }

        foreach (var channel in song.Channels.Where(c => c.Pack is { } p && p.PackId == packId && p.SourceChannelId != Guid.Empty).ToList())
        {
            var source = channel.Pack!.SourceChannelId;
            var theirs = now.PackSong.Channels.Find(c => c.Id == source);
            if (theirs == null) continue;
            var before = baseline?.PackSong.Channels.Find(c => c.Id == source);
            if (Differs(channel.Chain, theirs.Chain, before?.Chain, baseline != null) is not { } touched)
                continue;
            var kind = Same(Modules(channel.Chain), Modules(theirs.Chain)) ? PackChangeKind.ContentChanged : PackChangeKind.ModuleChanged;
            var apply = new List<IEdit>();
            apply.AddRange(channel.Chain.Select(d => (IEdit)new RemoveChainDeviceEdit(channel.Id, d.Id)));
            apply.AddRange(theirs.Chain.Select((d, i) => (IEdit)new AddChainDeviceEdit(channel.Id, SongSerializer.CloneValue(d), i)));
            string name = string.IsNullOrEmpty(channel.CustomName) ? channel.Name : channel.CustomName;
            yield return (new PackChange(kind, name, touched), apply, channel.Id);
        }
    }

    /// <summary>
    /// Null when the song's copy needs nothing: it is the new version's already, or the pack did not change it since
    /// the version the song was built with. Otherwise whether the user edited the copy (always so without a baseline).
    /// </summary>
    private static bool? Differs(object mine, object theirs, object? before, bool baselineKnown)
    {
        if (Same(mine, theirs)) return null;
        if (!baselineKnown) return true;
        if (before != null && Same(before, theirs)) return null;
        return before == null || !Same(mine, before);
    }

    /// <summary>What an update of a pattern brings: its notes and its length.</summary>
    private static object Body(Pattern pattern) => new { pattern.Notes, pattern.LengthBars };

    /// <summary>The modules a chain is built on: each device's store module and source definition, sub-devices included.</summary>
    private static List<object> Modules(IEnumerable<ChainDevice> chain) =>
        chain.SelectMany(d => Modules(d.SubDevices).Prepend(new { d.Ref, d.SourceDefinitionId })).ToList();

    private static bool Same(object a, object b) => JsonSerializer.Serialize(a) == JsonSerializer.Serialize(b);
}
