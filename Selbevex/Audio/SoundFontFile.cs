using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>One preset of a SoundFont: what a player picks by bank and number.</summary>
public sealed record SoundFontPreset(string Name, int Bank, int Number);

/// <summary>A parsed SF2 file: its name, credit and presets, and the font a player synthesizes from.</summary>
public sealed class SoundFontFile
{
    private static readonly ConditionalWeakTable<byte[], SoundFontFile> Parsed = new();

    private SoundFontFile(MeltySynth.SoundFont font)
    {
        Font = font;
        Name = font.Info.BankName ?? "";
        var info = new StringBuilder();
        void Line(string? label, string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            if (info.Length > 0) info.Append('\n');
            info.Append(label).Append(text!.Trim());
        }
        Line("", font.Info.Author);
        Line("", font.Info.Copyright);
        Line("", font.Info.Comments);
        Info = info.ToString();
        Presets = font.Presets.Select(p => new SoundFontPreset(p.Name, p.BankNumber, p.PatchNumber))
            .OrderBy(p => p.Bank).ThenBy(p => p.Number).ToList();
    }

    /// <summary>The font's own name (its INFO bank name).</summary>
    public string Name { get; }

    /// <summary>The author, copyright and comments the file carries, a line each.</summary>
    public string Info { get; }

    public IReadOnlyList<SoundFontPreset> Presets { get; }

    internal MeltySynth.SoundFont Font { get; }

    /// <summary>The font in these bytes; throws <see cref="InvalidDataException"/> when they are not an SF2 file.</summary>
    public static SoundFontFile Parse(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (Parsed.TryGetValue(bytes, out var known)) return known;
        if (bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "sfbk")
            throw new InvalidDataException("not a SoundFont (SF2) file");
        try
        {
            var file = new SoundFontFile(new MeltySynth.SoundFont(new MemoryStream(bytes, false)));
            Parsed.AddOrUpdate(bytes, file);
            return file;
        }
        catch (Exception ex) when (ex is not InvalidDataException)
        {
            throw new InvalidDataException("a SoundFont this cannot read: " + ex.Message, ex);
        }
    }
}

/// <summary>
/// The files content components point at: installed content-pack items (through the host's loader) and the files
/// modules carry, parsed once and kept.
/// </summary>
public static class ContentModules
{
    /// <summary>Reads an installed pack's item; the host installs it.</summary>
    public static Func<Guid, Guid, byte[]?>? InstalledLoader { get; set; }

    /// <summary>Whether an installed pack still has an item, without reading it.</summary>
    public static Func<Guid, Guid, bool>? InstalledProbe { get; set; }

    /// <summary>An installed pack's manifest, for the items that name others in their pack (an SFZ's samples); the host installs it.</summary>
    public static Func<Guid, ContentPackManifest?>? InstalledManifest { get; set; }

    /// <summary>SoundFonts parsed from content items, by item id.</summary>
    public static ConcurrentDictionary<Guid, SoundFontFile> LoadedFonts { get; } = new();

    /// <summary>Samples decoded from content items, by item id.</summary>
    public static ConcurrentDictionary<Guid, Legacy.Audio.DecodedAudio> LoadedWaves { get; } = new();

    /// <summary>The content a song's graphs read: the files its modules carry, then installed packs.</summary>
    public static IContentSource ForSong(Song song) => new SongContent(song);

    private sealed class SongContent(Song song) : IContentSource
    {
        public byte[]? Load(Guid? packId, Guid itemId)
        {
            foreach (var definition in song.ModuleDefinitions)
                if (definition.EmbeddedContent.Find(c => c.Id == itemId) is { Data: { } data }) return data;
            if (packId is { } pack && InstalledProbe?.Invoke(pack, itemId) != false)
                return InstalledLoader?.Invoke(pack, itemId);
            return null;
        }
    }
}
