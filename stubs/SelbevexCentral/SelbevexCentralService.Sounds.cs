// Stand-in for: selbevex central as a wave source — the loops of the studio loop packs the account has on this
// computer, browsed by pack, searched by name and rendered for preview. See SelbevexCentralService.cs.
using Selbevex.Audio;
using Selbevex.Core;

namespace Selbevex.Services.Providers.SelbevexCentral;

public sealed partial class SelbevexCentralService : IWaveSource
{
    private const string PackNodePrefix = "pack:";

    public WaveSearchType SearchType => WaveSearchType.Text;

    /// <summary>The top lists the installed studio loop packs as cards; a pack lists its loops.</summary>
    public Task<WaveResults> BrowseAsync(WaveQuery query, CancellationToken cancellationToken = default)
    {
        if (query.NodeId is { } node && node.StartsWith(PackNodePrefix, StringComparison.Ordinal))
        {
            if (!Guid.TryParse(node[PackNodePrefix.Length..], out var packId) || OpenPack(packId) is not { } pack)
                return Task.FromResult(new WaveResults { Error = "That loop pack is no longer installed." });
            return Task.FromResult(new WaveResults { Items = LoopsOf(pack, _ => true) });
        }
        var nodes = InstalledPacks().Select(pack => new WaveBrowseNode
        {
            Id = PackNodePrefix + pack.Manifest.Id,
            Name = pack.Manifest.Name,
            Subtitle = Live(pack).Count() + " loops · " + pack.Manifest.Bpm + " BPM",
        }).ToList();
        return Task.FromResult(new WaveResults { Nodes = nodes, PreferredListing = ListingStyle.Cards });
    }

    /// <summary>The loops of every installed pack whose names hold every word typed.</summary>
    public Task<WaveResults> SearchAsync(WaveQuery query, CancellationToken cancellationToken = default)
    {
        var words = (query.Text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        bool Matches(LoopPackLoop loop) => words.All(w => loop.Name.Contains(w, StringComparison.OrdinalIgnoreCase));
        return Task.FromResult(new WaveResults { Items = InstalledPacks().SelectMany(pack => LoopsOf(pack, Matches)).ToList() });
    }

    public Task<WaveAudio?> GetPreviewAsync(WaveItem item, CancellationToken cancellationToken = default)
        => GetAudioAsync(item, cancellationToken);

    /// <summary>
    /// A pack loop's audio: the pack song's channel that plays it, playing its pattern alone from the first bar
    /// for the loop's length, rendered offline.
    /// </summary>
    public async Task<WaveAudio?> GetAudioAsync(WaveItem item, CancellationToken cancellationToken = default)
    {
        if (item?.Handle is not StudioLoopHandle handle)
        {
            LastError = "That isn't one of selbevex central's loops.";
            return null;
        }
        var pack = OpenPack(handle.PackId);
        var loop = pack?.Manifest.Loop(handle.LoopId);
        if (pack is null || loop is null || loop.Tombstone)
        {
            LastError = "\"" + item.Name + "\" is no longer in an installed loop pack.";
            return null;
        }
        var song = SongSerializer.DeepClone(pack.PackSong);
        if (song is null || song.Channels.Find(c => c.Id == loop.ChannelId) is not { } channel)
        {
            LastError = "The pack has no instrument for \"" + item.Name + "\".";
            return null;
        }
        int bars = Math.Max(1, (int)Math.Ceiling(loop.Bars));
        foreach (var other in song.Channels) other.Clips.Clear();
        channel.Clips.Add(new LoopClip { Bar = 0, LengthBars = bars, PatternId = loop.PatternId });
        song.LengthBars = bars;
        StudioLoopPacks.Rehydrate?.Invoke(song);
        var pcm = await SongRender.ToPcmAsync(song, cancel: cancellationToken).ConfigureAwait(false);
        return new WaveAudio { Left = pcm.Left, Right = pcm.Right, SampleRate = pcm.SampleRate };
    }

    private static IEnumerable<LoopPackContents> InstalledPacks()
    {
        if (StudioLoopPacks.Installed is not { } installed) yield break;
        foreach (var id in installed())
            if (OpenPack(id) is { } pack) yield return pack;
    }

    private static LoopPackContents? OpenPack(Guid id)
    {
        try
        {
            return StudioLoopPacks.Open?.Invoke(id);
        }
        catch (Exception e) when (e is IOException or InvalidDataException)
        {
            return null;
        }
    }

    private static IEnumerable<LoopPackLoop> Live(LoopPackContents pack) => pack.Manifest.Loops.Where(l => !l.Tombstone);

    private static List<WaveItem> LoopsOf(LoopPackContents pack, Func<LoopPackLoop, bool> keep)
    {
        var manifest = pack.Manifest;
        var licence = new WaveLicence { Tier = LicenceTier.Unknown, Name = "The terms of \"" + manifest.Name + "\"" };
        return Live(pack).Where(keep)
            .OrderBy(l => LoopPackGroup.Types.ToList().IndexOf(l.Group)).ThenBy(l => l.Ordinal)
            .Select(loop => new WaveItem
            {
                Id = manifest.Id.ToString("N") + "/" + loop.Id.ToString("N"),
                Name = loop.Name,
                Author = string.IsNullOrWhiteSpace(loop.Attribution) ? manifest.Author : loop.Attribution,
                Collection = manifest.Name + " · " + (manifest.Group(loop.Group)?.Name ?? LoopPackGroup.NameFor(loop.Group)),
                Shape = WaveShape.LoopingTone,
                Bpm = manifest.Bpm,
                Bars = loop.Bars > 0 ? (int)Math.Ceiling(loop.Bars) : null,
                DurationSeconds = manifest.Bpm > 0 ? (float)(loop.Bars * manifest.BeatsPerBar * 60.0 / manifest.Bpm) : 0f,
                Licence = licence,
                Handle = new StudioLoopHandle(manifest.Id, loop.Id),
            }).ToList();
    }
}
