using System.Security.Cryptography;
using System.Text.Json;

namespace Selbevex.Core;

/// <summary>What kind of trouble a loop pack build found.</summary>
public enum PackProblemKind
{
    /// <summary>Nothing can be built at all.</summary>
    Error = 0,
    /// <summary>It builds, but the store would not admit it.</summary>
    WouldNotAdmit = 1,
    /// <summary>It cannot be exported until this is fixed.</summary>
    CannotExport = 2,
}

/// <summary>One problem a loop pack build found, its message naming the loop and the reason.</summary>
public sealed record PackProblem(PackProblemKind Kind, string Message)
{
    public override string ToString() => $"{Kind}: {Message}";
}

/// <summary>A pattern of a pack source song that would become a loop: where it is, and whether the author left it out.</summary>
public sealed class PackCandidate
{
    public Guid PatternId { get; init; }
    public Guid ChannelId { get; init; }
    public string Name { get; init; } = "";
    public string Group { get; init; } = "";
    public string GroupName { get; init; } = "";
    public string ChannelName { get; init; } = "";
    /// <summary>The first bar it plays at.</summary>
    public int Bar { get; init; }
    /// <summary>Its place in its group once published, from 1; 0 for a loop not yet published.</summary>
    public int Ordinal { get; init; }
    public bool Excluded { get; init; }
}

/// <summary>A loop pack build: the pack, what stands in its way, and the pattern-to-loop slots it was built with.</summary>
public sealed class PackBuildResult
{
    public bool Ok => Pack is not null && !Problems.Exists(p => p.Kind is PackProblemKind.Error or PackProblemKind.CannotExport);
    /// <summary>The pack as it would be written; null when nothing could be built.</summary>
    public LoopPackContents? Pack { get; init; }
    public List<PackProblem> Problems { get; init; } = [];
    /// <summary>Pattern id to loop id, for <see cref="PackSource.Slots"/> once the pack is written.</summary>
    public Dictionary<Guid, Guid> Slots { get; init; } = [];
}

/// <summary>
/// Builds a loop pack from its source song. The song's pack group channels (folders bound to the pack, one per group
/// type) hold the author's channels; every pattern their clips play is a loop, played by the channel it sits on.
/// </summary>
public static class LoopPackBuild
{
    /// <summary>The longest loop the store takes, in bars.</summary>
    public const double MaxLoopBars = 16;

    /// <summary>The song's pack group channels, in row order.</summary>
    public static List<Channel> GroupsOf(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        var packId = song.PackSource?.PackId;
        return song.Channels
            .Where(c => c.Pack is { } p && p.Group.Length > 0 && p.SourceChannelId == Guid.Empty
                && (packId is null || p.PackId == packId) && !c.IsMaster)
            .OrderBy(c => c.Position).ToList();
    }

    /// <summary>
    /// The edit that adds a pack group channel of <paramref name="type"/> to a song: a folder bound to the pack, for
    /// the author's channels to go in. The first group makes the song a pack source, named as the song is. Null, with
    /// <paramref name="error"/>, when the type is not a group type, or the song has that group already.
    /// </summary>
    public static IEdit? AddGroupEdit(Song song, string type, out string error)
    {
        ArgumentNullException.ThrowIfNull(song);
        error = "";
        var started = song.PackSource is null ? new PackSource { Name = song.Name, Author = song.Author } : null;
        var source = song.PackSource ?? started!;
        var wanted = (type ?? "").Trim().ToLowerInvariant();
        if (!LoopPackGroup.IsKnownType(wanted)) { error = $"\"{type}\" is not a group type; one of {string.Join(", ", LoopPackGroup.Types)}."; return null; }
        if (GroupsOf(song).Exists(g => string.Equals(g.Pack!.Group, wanted, StringComparison.OrdinalIgnoreCase)))
        { error = $"The pack has a {LoopPackGroup.NameFor(wanted)} group already."; return null; }
        var folder = new Channel
        {
            Name = LoopPackGroup.NameFor(wanted),
            Position = song.Channels.Count == 0 ? 0 : song.Channels.Max(c => c.Position) + 1,
            Pack = new PackBinding { PackId = source.PackId, Group = wanted },
        };
        var add = new AddChannelEdit(folder, "add a " + wanted + " pack group");
        return started is null ? add : new CompositeEdit(add.Description, [new StartPackSourceEdit(started), add]);
    }

    /// <summary>Every pattern the group channels' members play, group by group, each once, where it first plays.</summary>
    public static List<PackCandidate> Candidates(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        var excluded = new HashSet<Guid>(song.PackSource?.ExcludedPatterns ?? []);
        var slots = song.PackSource?.Slots ?? [];
        var seen = new HashSet<Guid>();
        var candidates = new List<PackCandidate>();
        foreach (var group in GroupsOf(song))
        {
            var type = group.Pack!.Group;
            var ordinal = 0;
            var members = song.Channels.Where(c => c.Id != group.Id && ChannelTreeMath.IsDescendantOf(song.Channels, c.Id, group.Id))
                .OrderBy(c => c.Position);
            var inGroup = new List<(LoopClip Clip, Channel Channel, Pattern Pattern)>();
            foreach (var channel in members)
                foreach (var clip in channel.Clips)
                    if (clip.PatternId is { } id && song.Patterns.Find(p => p.Id == id) is { } pattern)
                        inGroup.Add((clip, channel, pattern));
            foreach (var (clip, channel, pattern) in inGroup.OrderBy(x => x.Clip.EffectiveStartTick).ThenBy(x => x.Channel.Position))
            {
                if (!seen.Add(pattern.Id)) continue;
                var isExcluded = excluded.Contains(pattern.Id);
                if (!isExcluded) ordinal++;
                candidates.Add(new PackCandidate
                {
                    PatternId = pattern.Id,
                    ChannelId = channel.Id,
                    Name = pattern.Name,
                    Group = type,
                    GroupName = string.IsNullOrEmpty(group.CustomName) ? LoopPackGroup.NameFor(type) : group.CustomName,
                    ChannelName = string.IsNullOrEmpty(channel.CustomName) ? channel.Name : channel.CustomName,
                    Bar = clip.EffectiveStartTick / LoopClip.TicksPerBar + 1,
                    Ordinal = !isExcluded && slots.ContainsKey(pattern.Id) ? ordinal : 0,
                    Excluded = isExcluded,
                });
            }
        }
        return candidates;
    }

    /// <summary>Builds the pack the song would export now, with every problem found on the way.</summary>
    public static PackBuildResult Plan(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        var problems = new List<PackProblem>();
        var source = song.PackSource;
        if (source is null)
            return new PackBuildResult { Problems = [new(PackProblemKind.Error, "This song is not a loop pack source.")] };

        var groups = GroupsOf(song);
        if (groups.Count == 0)
            return new PackBuildResult { Problems = [new(PackProblemKind.Error, "The pack has no groups yet: add one with + Add channel ▸ Pack group.")] };

        var included = Candidates(song).FindAll(c => !c.Excluded);
        if (included.Count == 0)
            return new PackBuildResult { Problems = [new(PackProblemKind.Error, "The pack has no loops: drag channels into a pack group, or tick a loop back in.")] };

        if (source.Name.Trim().Length == 0)
            problems.Add(new(PackProblemKind.CannotExport, "The pack needs a name."));

        var packSong = new Song
        {
            Id = song.Id,
            Name = source.Name,
            Author = source.Author,
            Bpm = song.Bpm,
            BeatsPerBar = song.BeatsPerBar,
            BeatUnit = song.BeatUnit,
            TimeStretch = song.TimeStretch,
            PitchEngine = song.PitchEngine,
            ModuleDefinitions = SongSerializer.CloneValue(song.ModuleDefinitions),
            WaveBank = SongSerializer.CloneValue(song.WaveBank),
            SoundFonts = SongSerializer.CloneValue(song.SoundFonts),
        };
        var manifest = new LoopPackManifest
        {
            Id = source.PackId,
            Name = source.Name.Trim(),
            Author = source.Author.Trim(),
            Description = source.Description.Trim(),
            Version = source.Version + 1,
            Bpm = song.Bpm,
            BeatsPerBar = song.BeatsPerBar,
            BuildsTwin = source.BuildsTwin,
            AllowSampleExtraction = source.AllowSampleExtraction,
        };
        var slots = new Dictionary<Guid, Guid>(source.Slots);
        var copiedChannels = new Dictionary<Guid, Channel>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var candidate in included)
        {
            var pattern = song.Patterns.Find(p => p.Id == candidate.PatternId)!;
            var channel = song.Channels.Find(c => c.Id == candidate.ChannelId)!;
            var where = $"the loop on {candidate.ChannelName} at bar {candidate.Bar}";
            var name = candidate.Name.Trim();
            if (name.Length == 0)
                problems.Add(new(PackProblemKind.CannotExport, $"{Capital(where)} has no name: give it one, or tick it out."));
            else if (!names.Add(candidate.Group + "\0" + name))
                problems.Add(new(PackProblemKind.WouldNotAdmit, $"Two {candidate.GroupName} loops are called \"{name}\"; the store asks for names that tell them apart."));
            var label = name.Length > 0 ? $"\"{name}\"" : where;
            if (pattern.Notes.Count == 0)
                problems.Add(new(PackProblemKind.WouldNotAdmit, $"{Capital(label)} has no notes."));
            if (pattern.LengthBars > MaxLoopBars)
                problems.Add(new(PackProblemKind.WouldNotAdmit, $"{Capital(label)} is {pattern.LengthBars:0.##} bars; a loop is at most {MaxLoopBars} bars."));
            if (channel.Chain.Count == 0)
                problems.Add(new(PackProblemKind.WouldNotAdmit, $"{Capital(label)} is on {candidate.ChannelName}, which has no instrument, so it plays nothing."));
            foreach (var device in channel.Chain)
                if (device.Ref is { } reference && reference.Permissions is { LicenceToHear: false })
                    problems.Add(new(PackProblemKind.WouldNotAdmit, $"{Capital(label)} plays {reference.Name}, a store module buyers would have to own to hear it."));

            if (!copiedChannels.TryGetValue(channel.Id, out var copy))
            {
                copy = SongSerializer.CloneValue(channel);
                copy.Clips.Clear();
                copy.AutomationLanes.Clear();
                copy.Sends.Clear();
                copy.ParentId = null;
                copy.Position = copiedChannels.Count;
                copy.Pack = new PackBinding { PackId = source.PackId, Group = candidate.Group, SourceChannelId = channel.Id };
                copiedChannels[channel.Id] = copy;
                packSong.Channels.Add(copy);
            }
            var loopPattern = SongSerializer.CloneValue(pattern);
            loopPattern.PackId = source.PackId;
            if (!slots.TryGetValue(pattern.Id, out var loopId))
                slots[pattern.Id] = loopId = Guid.NewGuid();
            loopPattern.LoopId = loopId;
            packSong.Patterns.Add(loopPattern);

            if (manifest.Group(candidate.Group) is null)
                manifest.Groups.Add(new LoopPackGroup { Type = candidate.Group, Name = candidate.GroupName });
            manifest.Loops.Add(new LoopPackLoop
            {
                Id = loopId,
                Name = name,
                Group = candidate.Group,
                Ordinal = manifest.Loops.Count(l => l.Group == candidate.Group) + 1,
                Bars = pattern.LengthBars,
                PatternId = pattern.Id,
                ChannelId = copy.Id,
                PatternHash = Hash(pattern.Notes),
                InstrumentHash = Hash(channel.Chain),
            });
        }

        // A loop published before and gone now stays as a tombstone, so its id is never handed out again.
        foreach (var (patternId, loopId) in slots)
            if (!manifest.Loops.Exists(l => l.Id == loopId))
                manifest.Loops.Add(new LoopPackLoop
                {
                    Id = loopId,
                    Name = song.Patterns.Find(p => p.Id == patternId)?.Name ?? "",
                    PatternId = patternId,
                    Tombstone = true,
                });

        Song? demo = null;
        if (source.DemoSongJson.Length > 0)
        {
            try { demo = SongSerializer.Deserialize(source.DemoSongJson); }
            catch (JsonException ex) { problems.Add(new(PackProblemKind.CannotExport, "The attached demo song does not open: " + ex.Message)); }
            if (demo is not null && !DemoBelongsToPack(demo, source.PackId, out var why))
                problems.Add(new(PackProblemKind.CannotExport, why));
        }

        return new PackBuildResult
        {
            Pack = new LoopPackContents { Manifest = manifest, PackSong = packSong, DemoSong = demo },
            Problems = problems,
            Slots = slots,
        };
    }

    /// <summary>Whether <paramref name="demo"/> was made with the pack's own template: it plays the pack's loops, or has its group channels.</summary>
    public static bool DemoBelongsToPack(Song demo, Guid packId, out string reason)
    {
        ArgumentNullException.ThrowIfNull(demo);
        reason = "";
        if (demo.PackSource is not null)
        {
            reason = $"\"{demo.Name}\" is itself a loop pack's source, not a song made with one.";
            return false;
        }
        if (demo.Channels.Any(c => c.Pack?.PackId == packId) || demo.Patterns.Any(p => p.PackId == packId)
            || demo.Channels.Any(c => c.Clips.Any(clip => clip.PackId == packId)))
            return true;
        reason = $"\"{demo.Name}\" does not use this pack: a demo is a song made with the pack's own template.";
        return false;
    }

    private static string Capital(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>Hex SHA-256 of a value's saved form, so two builds can tell whether it changed.</summary>
    internal static string Hash<T>(T value) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, PackJson.Options)))[..16].ToLowerInvariant();
}
