using System.Text;
using System.Text.RegularExpressions;
using Selbevex.Core;
using Selbevex.Legacy.Audio;

namespace Selbevex.Audio;

/// <summary>One region of an SFZ: the sample it plays, on which keys and velocities, and how.</summary>
public sealed class SfzRegion
{
    public string Sample { get; init; } = "";
    public DecodedAudio? Audio { get; init; }
    public int LoKey { get; init; }
    public int HiKey { get; init; } = 127;
    public int Root { get; init; } = 60;
    public int LoVel { get; init; } = 1;
    public int HiVel { get; init; } = 127;
    /// <summary>Cents, with the transpose folded in.</summary>
    public float Tune { get; init; }
    /// <summary>Decibels.</summary>
    public float Volume { get; init; }
    /// <summary>SFZ's loop_mode: no_loop, one_shot, loop_continuous or loop_sustain.</summary>
    public string LoopMode { get; init; } = "no_loop";
    public long LoopStart { get; init; }
    /// <summary>The last frame of the loop; -1 for the sample's end.</summary>
    public long LoopEnd { get; init; } = -1;
}

/// <summary>
/// A parsed SFZ file: its regions (sample, key and velocity range, root key, tuning, volume and loop) over samples
/// looked up by the names the file gives them. A region whose sample is not found stays silent, and its name is kept
/// in <see cref="Missing"/>.
/// </summary>
public sealed class SfzFile
{
    /// <summary>
    /// Group 1 is a header such as &lt;region&gt;. Otherwise it is an opcode plus a value that runs
    /// lazily up to the next "name=", the next '&lt;' or the line's end, so values keep their
    /// spaces. In "sample=my kick.wav lokey=36" the value is "my kick.wav".
    /// </summary>
    private static readonly Regex Token = new(@"<(\w+)>|(\w+)=(.*?)(?=\s+\w+=|\s*<|\s*$)", RegexOptions.Compiled);

    public IReadOnlyList<SfzRegion> Regions { get; private init; } = [];

    /// <summary>The samples the file names that were not found.</summary>
    public IReadOnlyList<string> Missing { get; private init; } = [];

    /// <summary>The regions of <paramref name="text"/>, their samples read through <paramref name="sample"/> (null when absent).</summary>
    public static SfzFile Parse(string text, Func<string, DecodedAudio?> sample)
    {
        var regions = new List<SfzRegion>();
        var missing = new List<string>();
        Dictionary<string, string> global = [], master = [], group = [];
        Dictionary<string, string>? region = null;
        var defaultPath = "";
        var header = "";

        void Close()
        {
            if (region is null) return;
            // Later levels override earlier ones: global, then master, then group, then the
            // region's own opcodes.
            var all = new Dictionary<string, string>(global);
            foreach (var level in new[] { master, group, region })
                foreach (var (opcode, value) in level) all[opcode] = value;
            // Cleared before the sample check, so a region without a sample is dropped and is not
            // closed again by the next header.
            region = null;
            if (!all.TryGetValue("sample", out var name)) return;
            name = (defaultPath + name).Replace('\\', '/');
            var audio = sample(name);
            // Each missing name is listed once, however many regions use it.
            if (audio is null && !missing.Contains(name)) missing.Add(name);
            int Key(string key, int fallback) => all.TryGetValue(key, out var v) ? NoteNumber(v, fallback) : fallback;
            float Number(string key, float fallback) =>
                all.TryGetValue(key, out var v) && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : fallback;
            // key sets lokey, hikey and pitch_keycenter together. Any of the three given
            // explicitly overrides it.
            var key = Key("key", -1);
            // transpose counts in semitones, so tune 25 with transpose -1 gives -75 cents. The
            // underscored loop opcodes are tried before the other spellings.
            regions.Add(new SfzRegion
            {
                Sample = name, Audio = audio,
                LoKey = Key("lokey", key < 0 ? 0 : key), HiKey = Key("hikey", key < 0 ? 127 : key),
                Root = Key("pitch_keycenter", key < 0 ? 60 : key),
                LoVel = Key("lovel", 1), HiVel = Key("hivel", 127),
                Tune = Number("tune", 0) + Number("transpose", 0) * 100, Volume = Number("volume", 0),
                LoopMode = all.TryGetValue("loop_mode", out var mode) ? mode : all.TryGetValue("loopmode", out mode) ? mode : "no_loop",
                LoopStart = (long)Number("loop_start", Number("loopstart", 0)), LoopEnd = (long)Number("loop_end", Number("loopend", -1)),
            });
        }

        foreach (var raw in text.Split('\n'))
        {
            // Anything after "//" on a line is dropped before tokenizing.
            var comment = raw.IndexOf("//", StringComparison.Ordinal);
            var line = comment < 0 ? raw : raw[..comment];
            foreach (Match match in Token.Matches(line))
            {
                if (match.Groups[1].Success)
                {
                    // Any header, not only <region>, ends the region being collected.
                    Close();
                    header = match.Groups[1].Value.ToLowerInvariant();
                    // A new group clears the group opcodes. A new master clears master and group
                    // alike. Repeated <global> headers add to the same set.
                    if (header == "group") group = [];
                    else if (header == "master") { master = []; group = []; }
                    else if (header == "region") region = [];
                    continue;
                }
                var opcode = match.Groups[2].Value.ToLowerInvariant();
                var value = match.Groups[3].Value.Trim();
                // Under <control> only default_path is kept, and it prefixes every later sample
                // name. Opcodes before any header, or under any other header, go to global.
                if (header == "control") { if (opcode == "default_path") defaultPath = value; continue; }
                (header switch { "region" => region, "group" => group, "master" => master, _ => global })?[opcode] = value;
            }
        }
        // The last region has no header after it to close it.
        Close();
        return new SfzFile { Regions = regions, Missing = missing };
    }

    /// <summary>
    /// An installed pack's SFZ item, its samples the WAVs the same pack carries: by the path the file gives, from the
    /// SFZ's own folder, else by the file name alone. Null when the item is no SFZ of an installed pack.
    /// </summary>
    public static SfzFile? FromContent(IContentSource? content, Guid? pack, Guid item)
    {
        if (pack is not { } packId || ContentModules.InstalledManifest?.Invoke(packId) is not { } manifest
            || manifest.FindItem(item) is not { } sfz || ContentFormats.Normalise(sfz.Format) != "sfz"
            || content?.Load(pack, item) is not { } bytes)
            return null;
        var folder = Path.GetDirectoryName(sfz.Path.Replace('\\', '/'))?.Replace('\\', '/') ?? "";
        var file = Parse(Encoding.UTF8.GetString(bytes), name =>
        {
            // Combining under the filesystem root and taking the full path resolves "..", then the
            // root is cut off again. Folder "Kit/sfz" with name "../wav/kick.wav" gives
            // "Kit/wav/kick.wav".
            var root = Path.GetFullPath("/");
            var wanted = Path.GetFullPath(Path.Combine(root, folder, name))[root.Length..].Replace('\\', '/');
            // The path match ignores case. Failing it, the first item with the same file name in
            // any folder is used.
            var found = manifest.Items.Find(i => string.Equals(i.Path.Replace('\\', '/'), wanted, StringComparison.OrdinalIgnoreCase))
                ?? manifest.Items.Find(i => string.Equals(Path.GetFileName(i.Path), Path.GetFileName(name), StringComparison.OrdinalIgnoreCase));
            return found is null ? null : ComponentAudio.FromContent(content, pack, found.Id);
        });
        foreach (var name in file.Missing)
            Console.WriteLine($"[sfz] \"{sfz.Name}\" names the sample \"{name}\", which its pack does not carry: those regions stay silent");
        return file;
    }

    // A key as SFZ writes it: a MIDI number, or a note name with its octave ("c4" is 60, "f#3", "eb5").
    private static int NoteNumber(string text, int fallback)
    {
        // Plain numbers are clamped into 0..127.
        if (int.TryParse(text, out var number)) return Math.Clamp(number, 0, 127);
        var note = Regex.Match(text.Trim().ToLowerInvariant(), @"^([a-g])([#b]?)(-?\d+)$");
        if (!note.Success) return fallback;
        // The gaps make the index a semitone: c 0, d 2, e 4, f 5, g 7, a 9, b 11.
        var step = "c d ef g a b".IndexOf(note.Groups[1].Value[0]);
        var accidental = note.Groups[2].Value switch { "#" => 1, "b" => -1, _ => 0 };
        // Octave -1 starts at 0: "c4" is (4 + 1) × 12 = 60, "f#3" is 54, "eb5" is 75.
        return Math.Clamp((int.Parse(note.Groups[3].Value) + 1) * 12 + step + accidental, 0, 127);
    }
}

/// <summary>Plays an <see cref="SfzFile"/>: each note starts every region its key and velocity fall in.</summary>
internal sealed class SfzPlayer(SfzFile file, double rate)
{
    private sealed class Voice
    {
        public required SfzRegion Region;
        public required DecodedAudio Audio;
        public int Key;
        public double Position, Ratio;
        public float Gain, Fade = 1;
        public bool Held = true;
    }

    // A released note fades out over this long, so it stops without a click.
    private const double ReleaseSeconds = 0.005;
    private readonly List<Voice> voices = [];

    public bool Sounding => voices.Count > 0;

    public void NoteOn(int key, float velocity)
    {
        // Velocity 0..1 becomes MIDI 1..127 to match lovel and hivel. For example, 0.5 rounds to
        // 64.
        var midiVelocity = Math.Clamp((int)MathF.Round(velocity * 127), 1, 127);
        // A region needs at least two frames, since rendering interpolates towards the next one.
        // Key 62 on root 60, a 44100 Hz sample and 48000 Hz output gives a ratio of 2^(2/12) ×
        // 44100 / 48000 ≈ 1.031. The 1/32768 in the gain brings 16-bit-range sample values to
        // about ±1.
        foreach (var region in file.Regions)
            if (region.Audio is { FrameCount: > 1 } audio && key >= region.LoKey && key <= region.HiKey
                && midiVelocity >= region.LoVel && midiVelocity <= region.HiVel)
                voices.Add(new Voice
                {
                    Region = region, Audio = audio, Key = key,
                    Ratio = Math.Pow(2, (key - region.Root + region.Tune / 100.0) / 12) * audio.SampleRate / rate,
                    Gain = MathF.Pow(10, region.Volume / 20) * velocity / 32768f,
                });
    }

    public void NoteOff(int key)
    {
        // one_shot voices ignore note off and play on to the sample's end.
        foreach (var voice in voices)
            if (voice.Key == key && voice.Region.LoopMode != "one_shot") voice.Held = false;
    }

    /// <summary>Adds the sounding voices into the buffers.</summary>
    public void Render(Span<float> left, Span<float> right)
    {
        // At 48000 Hz the fade lasts 240 samples, each taking 1/240 off.
        var fadeStep = (float)(1 / (ReleaseSeconds * rate));
        // Runs backwards so RemoveAt does not skip the next voice.
        for (var v = voices.Count - 1; v >= 0; v--)
        {
            var voice = voices[v];
            var audio = voice.Audio;
            var region = voice.Region;
            var last = audio.FrameCount - 1;
            var loopEnd = region.LoopEnd < 0 ? last : Math.Min(region.LoopEnd, last);
            // Worked out once per call, so releasing a loop_sustain voice stops its looping from
            // the next buffer.
            var loops = region.LoopMode == "loop_continuous" || region.LoopMode == "loop_sustain" && voice.Held;
            var done = false;
            for (var i = 0; i < left.Length; i++)
            {
                // Wrapping by the loop length keeps the fractional position. An empty or reversed
                // loop never wraps.
                if (loops && voice.Position >= loopEnd && loopEnd > region.LoopStart) voice.Position -= loopEnd - region.LoopStart;
                // at + 1 must stay inside the sample, so playback ends on reaching the last frame.
                if (voice.Position >= last || voice.Fade <= 0) { done = true; break; }
                var at = (int)voice.Position;
                var frac = (float)(voice.Position - at);
                var gain = voice.Gain * voice.Fade;
                left[i] += (audio.Left[at] + (audio.Left[at + 1] - audio.Left[at]) * frac) * gain;
                right[i] += (audio.Right[at] + (audio.Right[at + 1] - audio.Right[at]) * frac) * gain;
                voice.Position += voice.Ratio;
                if (!voice.Held) voice.Fade -= fadeStep;
            }
            if (done) voices.RemoveAt(v);
        }
    }

    public void Reset() => voices.Clear();
}
