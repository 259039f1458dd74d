using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Legacy.Packs;

namespace RalriTor.Data;

/// <summary>
/// The blank songs on offer when one is made: the catalogue's packs and the installed loop packs,
/// each built with the stock mastering on its master channel.
/// </summary>
public static class SongTemplates
{
    /// <summary>
    /// Each channel type or loop pack group opens as this many channels. For example, a pack with 3
    /// groups gives 6 channels besides the master.
    /// </summary>
    private const int ChannelsPerType = 2;

    /// <summary>
    /// One template per catalogue product that has channel types, then the installed loop packs and
    /// their demo songs, merged and sorted by name.
    /// </summary>
    public static List<Template> Available()
    {
        // Types without a product or without packs are left out. The template takes its name from
        // the first type of its product.
        var all = SongRepository.ChannelTypes
            .Where(t => t.ProductId != Guid.Empty && t.Packs.Count > 0)
            .GroupBy(t => t.ProductId)
            .Select(group => new Template
            {
                ProductId = group.Key,
                Name = group.First().PackName,
                Types = group.OrderBy(t => t.PrettyNameName, StringComparer.OrdinalIgnoreCase).ToList(),
            })
            .Where(t => t.Types.Count > 0)
            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The installed loop packs, and their demo songs where they ship one.
        foreach (var installed in InstalledLoopPacks.Current.All)
        {
            // A pack that fails to open, or has no groups, offers no template.
            var contents = InstalledLoopPacks.Current.Open(installed.Id);

            if (contents is null || contents.Manifest.Groups.Count == 0)
                continue;

            var name = installed.Name.Length > 0 ? installed.Name : "Loop pack";

            all.Add(new Template
            {
                ProductId = installed.Id,
                Name = name,
                Pack = contents.Manifest,
                Bpm = contents.Manifest.Bpm,
            });

            // The demo's own tempo where it has one, otherwise the pack's.
            if (contents.DemoSong is not null)
                all.Add(new Template
                {
                    ProductId = installed.Id,
                    Name = $"{name} demo",
                    Pack = contents.Manifest,
                    Demo = contents.DemoSong,
                    Bpm = contents.DemoSong.Bpm > 0 ? contents.DemoSong.Bpm : contents.Manifest.Bpm,
                });
        }

        // Sorted again, because the loop packs were appended after the catalogue list was sorted.
        return Merge(all).OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// One entry for a pack you own in both forms: a catalogue template whose product is also installed
    /// as a loop pack is dropped, and the loop pack carries it as its Legacy entry instead.
    /// </summary>
    private static List<Template> Merge(List<Template> all)
    {
        // The first non-demo loop pack per product. TryAdd keeps the first when the same id is
        // installed twice.
        var paid = new Dictionary<Guid, Template>();

        foreach (var template in all)
        {
            if (template.IsLoopPack && !template.IsDemo && template.ProductId != Guid.Empty)
                paid.TryAdd(template.ProductId, template);
        }

        var merged = new List<Template>();

        foreach (var template in all)
        {
            if (IsLegacy(template) && paid.ContainsKey(template.ProductId))
                continue;

            // Only the loop pack chosen above carries the catalogue entry. Demos and later
            // installs of the same id get none.
            var pass = paid.TryGetValue(template.ProductId, out var chosen) && ReferenceEquals(chosen, template)
                ? all.Find(t => IsLegacy(t) && t.ProductId == template.ProductId)
                : null;

            merged.Add(pass is null
                ? template
                : new Template
                {
                    ProductId = template.ProductId,
                    Name = template.Name,
                    Pack = template.Pack,
                    Bpm = template.Bpm,
                    Legacy = pass,
                });
        }

        return merged;
    }

    /// <summary>Puts the stock glue compressor on a master channel.</summary>
    public static void AddMastering(Channel master)
    {
        var device = KorbenModule.CreateDevice();

        KorbenModule.ApplyPreset(device, KorbenPresets.Glue(), KorbenModule.ResolveStock);

        master.Chain.Add(device);
        master.Wires = ChainMath.DefaultFlowWires(master.Chain);
    }

    public static Song Build(Template template)
    {
        var song = new Song
        {
            Name = $"{template.Name} template",
            Bpm = template.Bpm > 0 ? template.Bpm : 120,
            LengthBars = 16,
            Origin = SongOrigin.New,
            Channels =
            {
                new Channel { IsMaster = true, Name = "Master", MixerVolume = .75f, Position = -1 },
            },
        };

        // For a demo, the clone below is returned in place of this song, master included.
        AddMastering(song.Channels[0]);

        /*
         * A pack's own demo is already a song: its channels, its patterns and its arrangement,
         * so it is copied whole rather than built.
         */
        if (template.IsDemo)
        {
            // Only the clone's name changes; its channels, patterns and tempo are the demo's own.
            var demo = Selbevex.Core.SongSerializer.DeepClone(template.Demo!)!;
            demo.Name = template.Name;
            return demo;
        }

        // Channel positions count from 1 across all copies, after the master's -1.
        var position = 0;

        // An installed loop pack: two channels for each of its groups.
        if (template.IsLoopPack)
        {
            foreach (var group in template.Pack!.Groups)
            {
                for (var copy = 0; copy < ChannelsPerType; copy++)
                {
                    position++;

                    // Every group folder is made against the master channel's id.
                    var folder = LoopPackImport.NewGroupFolder(template.Pack, group.Type, song.Channels[0].Id);

                    folder.Position = position;
                    song.Channels.Add(folder);
                }
            }

            return song;
        }

        foreach (var type in template.Types)
        {
            // The loaded loops are cached per type; each copy is built into a channel of its own.
            var buildCache = new Dictionary<LegacyLoopPack, List<Pattern>>();

            for (var copy = 0; copy < ChannelsPerType; copy++)
            {
                position++;

                var built = PackChannelBuild.Build(type, ShortTypeName(type), position, buildCache);

                // When the pack build gives nothing, a plain channel of the type still takes this
                // position.
                if (built is null)
                {
                    song.Channels.Add(ChannelOfType(type, position));
                    continue;
                }

                song.Channels.Add(built.Channel);

                foreach (var (folderId, pattern) in built.Patterns)
                {
                    // A pattern whose folder is not in the channel is neither listed nor added to
                    // the song.
                    var folder = built.Channel.PatternFolders.Find(f => f.Id == folderId);

                    if (folder is null)
                        continue;

                    folder.PatternIds.Add(pattern.Id);

                    // A pattern handed back for more than one copy is added to the song only once.
                    if (!song.Patterns.Contains(pattern))
                        song.Patterns.Add(pattern);
                }
            }
        }

        return song;
    }

    /// <summary>A channel of an exact type, with that type's default patterns.</summary>
    public static Channel ChannelOfType(LegacyChannelType type, int position) =>
        ChannelFactory.OfType(ShortTypeName(type), type.Name, position);

    /// <summary>A blank channel with the given name.</summary>
    public static Channel Blank(string name, int position) => ChannelFactory.Blank(name, position);

    /// <summary>
    /// The type's short name: its ChannelType where it has one, otherwise the last
    /// underscore-separated part of its name.
    /// </summary>
    internal static string ShortTypeName(LegacyChannelType type) =>
        string.IsNullOrWhiteSpace(type.ChannelType) ? type.Name.Split('_').Last() : type.ChannelType;

    /// <summary>A template from the server catalogue rather than an installed loop pack or its demo.</summary>
    internal static bool IsLegacy(Template t) => !t.IsLoopPack && !t.IsDemo;

    public sealed class Template
    {
        public string Name { get; init; } = "";
        public IReadOnlyList<LegacyChannelType> Types { get; init; } = [];

        public Guid ProductId { get; init; }

        /// <summary>The installed loop pack this template builds from, if any.</summary>
        public LoopPackManifest? Pack { get; init; }

        public bool IsLoopPack => Pack is not null;

        /// <summary>
        /// The catalogue template for the same product, carried along by the loop pack rather than listed twice.
        /// </summary>
        public Template? Legacy { get; init; }

        /// <summary>
        /// The pack's own song: its channels, its patterns and its arrangement.
        /// </summary>
        public Song? Demo { get; init; }

        public bool IsDemo => Demo is not null;

        /// <summary>How many channels the song would open with, besides the master.</summary>
        public int ChannelCount => IsDemo
            ? Demo!.Channels.Count(c => !c.IsMaster)
            : (IsLoopPack ? Pack!.Groups.Count : Types.Count) * ChannelsPerType;

        /// <summary>What the song would open with, for the shelf entry.</summary>
        public string Summary => IsDemo
            ? $"a track made with this pack, {ChannelCount} {(ChannelCount == 1 ? "channel" : "channels")}"
            : (Types.Count == 0 && !IsLoopPack)
                ? "no channel types"
                : $"{ChannelsPerType} each of " + string.Join(", ", IsLoopPack
                    ? Pack!.Groups.Select(g => g.Name.Length > 0 ? g.Name : g.Type)
                    : Types.Select(SongTemplates.ShortTypeName).Distinct());

        /// <summary>The tempo the song opens at, if it has one of its own.</summary>
        public int Bpm { get; init; }
    }
}

/// <summary>
/// The effect return channels the studio adds to a song.
/// </summary>
public static class ReturnChannels
{
    /// <summary>A new return channel with a reverb, named after the song's existing returns.</summary>
    public static Channel Build(Song song, int position)
    {
        var channel = SongTemplates.Blank(NextName(song), position);

        channel.IsReturn = true;
        var reverb = EffectTemplate.BuildDevice(BuiltInEffects.Reverb);

        // A return is fed by sends, so its reverb runs fully wet.
        reverb.Mix = 1f;

        channel.Chain.Add(reverb);

        channel.Wires = ChainMath.DefaultFlowWires(channel.Chain);
        return channel;
    }

    /// <summary>The first name not already taken by one of the song's channels.</summary>
    public static string NextName(Song song)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var channel in song.Channels)
        {
            // Both the name and the custom name block a candidate, compared without regard to
            // case.
            names.Add(channel.Name ?? "");
            names.Add(channel.CustomName ?? "");
        }

        // Return A to Return Z first. After that, numbering goes on from 27, as if Z were the
        // 26th.
        for (var letter = 'A'; letter <= 'Z'; letter++)
        {
            var candidate = $"Return {letter}";

            if (!names.Contains(candidate))
                return candidate;
        }

        var n = 27;
        for (; names.Contains($"Return {n}"); n++) { }
        return $"Return {n}";
    }

    /// <summary>One after the highest position the song already has.</summary>
    public static int NextPosition(Song song)
    {
        // Starts at 0, so a song with only the master gets position 1; the master's own position
        // is ignored.
        var position = 0;

        foreach (var channel in song.Channels)
            if (!channel.IsMaster)
                position = Math.Max(position, channel.Position);

        return position + 1;
    }
}
