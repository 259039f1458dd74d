using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Selbevex.Audio;
using RalriTor.Data;
using Selbevex.Legacy.Audio;
using Selbevex.Services;

namespace RalriTor.Data;

/// The service behind audio that reaches selbevex from outside the app: a file dropped
/// on the window, or a Splice sample handed over by id.
public sealed class DroppedFileService : ServiceBase
{
    public const string ServiceId = "dropped-file";

    public override string Id => ServiceId;
    public override string Name => "Dropped file";
    public override string Description => "Audio dragged into selbevex from outside the app.";
    public override string Website => null;
    public override ServiceCapabilities Capabilities => ServiceCapabilities.Audio;

    public override Task ConnectAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}

/// One dropped file, waiting to be decoded. Created when the drop is recognised, so
/// the ghost can say what it is; the decode happens when the audio is asked for.
public sealed class DroppedFileWaveSource : IWaveSource
{
    private readonly string path;

    /// "splice-asset:<id>": a sample dragged out of Splice. The id alone decodes to
    /// nothing here; AssetResolver has to turn it into a file first.
    public const string AssetPrefix = "splice-asset:";
    public static Func<string, CancellationToken, Task<string>> AssetResolver { get; set; }

    public DroppedFileWaveSource(string path)
    {
        this.path = path;
    }

    public WaveItem Item { get; private set; }

    /// Names the waveform ghost before the bytes arrive.
    public static DroppedFileWaveSource For(string path)
    {
        var source = new DroppedFileWaveSource(path);
        // Ordinal match on the prefix. The name lookup uses the whole "splice-asset:<id>" string
        // as its key.
        var name = path.StartsWith(AssetPrefix, StringComparison.Ordinal)
            // A Splice asset's name comes from the names recorded this session.
            ? (AssetNames.TryGetValue(path, out var assetName) ? StripExtension(assetName) : "Splice sample")
            : Path.GetFileNameWithoutExtension(path) ?? "dropped sample";
        source.Item = new WaveItem
        {
            Id = "file:" + path,
            Name = name,
            Author = "",
            Shape = WaveShape.Generic,
            // A tempo spelt in the name wins; otherwise the one recorded for the asset.
            Bpm = ParseTrailingBpm(name) ?? (AssetBpm.TryGetValue(path, out var assetBpm) ? (float?)assetBpm : null),
            Key = ParseKey(name),
            Licence = WaveLicence.Unknown,
            Handle = path,
        };
        return source;
    }

    /// The last number in the name marked as a BPM, when it is a plausible one -- a
    /// "2-bar" or "808" in a name must not become a tempo.
    private static float? ParseTrailingBpm(string name)
    {
        // Last match: packs name bars and hits ("2bar_... 120bpm"), and the tempo is
        // the number the marker is attached to.
        var matches = Regex.Matches(name, @"(\d{2,3})bpm", RegexOptions.IgnoreCase);
        // Bounds are exclusive: 20 and 400 themselves are rejected.
        return matches.Count > 0 && float.TryParse(matches[^1].Groups[1].Value, out var bpm) && bpm > 20 && bpm < 400
            ? bpm
            : null;
    }

    private static string StripExtension(string name) => string.IsNullOrEmpty(name) ? "Splice sample" : Path.GetFileNameWithoutExtension(name);

    /// A key spelt as "_<Key><maj|min>_" in the name; "min" becomes an "m" suffix,
    /// "maj" none. A name without it has no key.
    private static string ParseKey(string name)
    {
        // Underscores are needed on both sides, so "Loop_Amin" at the end of a name gives no key.
        // The letter keeps its case from the name.
        var match = Regex.Match(name, @"_([A-G][#b]?)(min|maj)_", RegexOptions.IgnoreCase);
        // "_Amin_" gives "Am", "_C#MAJ_" gives "C#".
        return match.Success ? match.Groups[1].Value + (match.Groups[2].Value.ToLowerInvariant() == "min" ? "m" : "") : null;
    }

    public WaveSearchType SearchType => WaveSearchType.All;
    public bool SupportsBrowse => false;

    public Task<WaveResults> BrowseAsync(WaveQuery query, CancellationToken cancellationToken = default)
        => Task.FromResult(new WaveResults());

    public Task<WaveResults> SearchAsync(WaveQuery query, CancellationToken cancellationToken = default)
        => Task.FromResult(new WaveResults());

    /// <summary>
    /// A preview is the full decode, and every call reads and decodes the file again.
    /// </summary>
    public Task<WaveAudio> GetPreviewAsync(WaveItem item, CancellationToken cancellationToken = default) => GetAudioAsync(item, cancellationToken);

    public Task<WaveAudio> GetAudioAsync(WaveItem item, CancellationToken cancellationToken = default) => LoadAsync(cancellationToken);

    private async Task<WaveAudio> LoadAsync(CancellationToken cancellationToken)
    {
        try
        {
            var file = this.path;
            if (file.StartsWith(AssetPrefix, StringComparison.Ordinal))
            {
                // The deferred drag: only the id arrived, and Splice has to be asked
                // for the file before there is anything to decode.
                var resolve = AssetResolver;
                // With no resolver set, an asset cannot load and null comes back without a
                // message.
                if (resolve == null) return null;
                // The resolver gets the id without its prefix and answers with a file path or
                // null.
                file = await resolve(file[AssetPrefix.Length..], cancellationToken).ConfigureAwait(false);
                if (file == null)
                {
                    Console.WriteLine("[drag] Splice sample never arrived: " + this.path);
                    return null;
                }
            }
            // Copied to a local so the worker lambda captures the resolved path.
            var decodeFrom = file;
            var (bytes, decoded) = await Task.Run(() =>
            {
                var raw = File.ReadAllBytes(decodeFrom);
                // The raw bytes are returned alongside the decode because the tempo tags are read
                // from them.
                return (raw, ExternalAudioDecoder.Decode(raw, Path.GetFileName(decodeFrom)));
            }, cancellationToken);
            if (decoded == null)
            {
                // An unreadable file is told to the user, not only to the console.
                Console.WriteLine("[drag] decoder returned null (container not recognised)");
                Toasts.Keep("Could not read \"" + Path.GetFileName(file) + "\" — that file format is not one selbevex recognises.", ToastKind.Problem, null);
                return null;
            }
            Console.WriteLine($"[drag] decoded \"{Path.GetFileName(file)}\": {decoded.Left.Length} frames @ {decoded.SampleRate} ({decoded.DurationSeconds.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture)}s)");
            return new WaveAudio
            {
                Left = decoded.Left,
                Right = decoded.Right,
                SampleRate = decoded.SampleRate,
                // The tempo tags the file itself carries, if any.
                Acid = Selbevex.Core.SampleTempoTags.FromWavFile(bytes),
            };
        }
        catch (Exception ex)
        {
            // Any failure, cancellation included, ends as null.
            Console.WriteLine("[drag] decode failed for " + this.path + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// One shared instance for all dropped files.
    /// </summary>
    public static readonly DroppedFileService Service = new();

    // File names of Splice assets this session, keyed by the asset path: the ghost is
    // named before the file has been delivered.
    public static readonly ConcurrentDictionary<string, string> AssetNames = new();

    // Tempos of Splice assets this session, keyed the same way.
    public static readonly ConcurrentDictionary<string, float> AssetBpm = new();
}
