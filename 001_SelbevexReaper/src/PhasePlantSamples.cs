using Selbevex.Core;
using Selbevex.Legacy.Audio;

namespace Selbevex.Reaper;

/// <summary>
/// The WAV file a Phase Plant sampler plays, whether it is meant to loop, and its length in
/// seconds. The sampler's trims, loop points, loop mode and loop crossfade are read from the
/// patch and written into the file. A loop is written out as repeated passes, so the effect
/// of the mode shows through: forward, ping-pong or reverse. What the file cannot carry is
/// reported.
/// </summary>
public sealed record PhasePlantSampleFile(LuaComponentFile File, bool Loop, double Seconds);

public static class PhasePlantSamples
{
    /// <summary>
    /// how far a loop is repeated when a note can be held past its end.
    /// </summary>
    public const double UnrolledSeconds = 12;

    /// <summary>
    /// the ceiling on the written file's size, in bytes. A take shortened to fit is reported.
    /// </summary>
    public const int MaxFileBytes = 8 * 1024 * 1024;

    public const double MaxSeconds = 120;  // the longest take written

    /// <summary>
    /// Keyed by the byte array instance, not its contents, so each resource array is decoded at
    /// most once, and its entry goes away with the array.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<byte[], PhasePlantSample> Decoded = [];

    /// <summary>the resource key a Sample Library path is stored under.</summary>
    public static string LibraryKey(string libraryPath) => $"library:{libraryPath}";

    /// <summary>
    /// the sample the sampler plays: the file inside the patch if there is one, else the
    /// Sample Library file the sampler's Sample points at; null if neither is present.
    /// </summary>
    public static PhasePlantSample Read(PhasePlantPatch patch, PhasePlantModule sampler)
    {
        ArgumentNullException.ThrowIfNull(patch);
        ArgumentNullException.ThrowIfNull(sampler);
        var resource = sampler.Text("sampler.sample.data.resource.path", "");
        var library = false;
        if (resource.Length == 0 || !patch.Resources.ContainsKey(resource))
        {
            var path = LibraryPath(sampler);
            if (path.Length == 0) return null;
            resource = LibraryKey(path);
            library = true;
        }
        if (!patch.Resources.TryGetValue(resource, out var data)) return null;
        // Embedded and library reads that reach the same array share this one decode.
        var decoded = Decoded.GetValue(data, b =>
        {
            var pcm = ExternalAudioDecoder.Decode(b);
            if (pcm is null || pcm.FrameCount == 0) return null;
            // a file whose two channels never differ is kept as one channel
            var stereo = false;
            // Stops at the first frame where the channels differ, so a true stereo file is usually
            // settled early.
            for (var i = 0; i < pcm.FrameCount && !stereo; i++)
                stereo = pcm.Left[i] != pcm.Right[i];
            return new PhasePlantSample { Pcm = pcm, Channels = stereo ? 2 : 1 };
        });
        // Decoded is shared per patch resource, the library flag is never stored on it
        return decoded is null ? null : new PhasePlantSample { Pcm = decoded.Pcm, Channels = decoded.Channels, FromLibraryPath = library };
    }

    /// <summary>true while the json names a Sample Library path.</summary>
    public static bool Referenced(PhasePlantModule sampler) => LibraryPath(sampler).Length > 0;

    /// <summary>the Sample Library path the sampler's Sample points at, "" if it has none.</summary>
    public static string LibraryPath(PhasePlantModule sampler)
    {
        var path = PhasePlantPatch.At(sampler.Json, "sampler.sample.data.path");
        return path is { ValueKind: System.Text.Json.JsonValueKind.Array } p
            ? string.Join("/", p.EnumerateArray().Select(p => p.ValueKind == System.Text.Json.JsonValueKind.String ? p.GetString() : p.ToString()))
            : "";
    }

    /// <summary>build the file a sampler would play (<paramref name="name"/> is the file's name
    /// without its extension); anything the sampler does that the file version cannot is
    /// appended to <paramref name="leftOut"/>.</summary>
    public static PhasePlantSampleFile Build(PhasePlantSample sample, PhasePlantModule sampler,
        string name, List<string> leftOut)
    {
        ArgumentNullException.ThrowIfNull(sample);
        ArgumentNullException.ThrowIfNull(sampler);
        ArgumentNullException.ThrowIfNull(leftOut);
        var pcm = sample.Pcm;
        var n = pcm.FrameCount;
        var rate = pcm.SampleRate;
        var ch = sample.Channels;
        const int headroom = 44;  // the WAV header, within the ceiling
        // Frames are capped by whichever comes first, the byte ceiling or MaxSeconds. Stereo at
        // 48000 Hz: (8388608 - 44) / 4 = 2097141 frames (about 43.7 s), under 5760000. Mono at
        // 44100 Hz: 4194282 frames (about 95 s).
        var cap = (int)Math.Min((MaxFileBytes - headroom) / (2 * ch), (long)(MaxSeconds * rate));

        var loop = sampler.Flag("sampler.loop.enabled");
        var mode = sampler.Text("sampler.loop.mode", "infinite");

        var start = Frame(sampler.Num("sampler.start_pos"), n);
        var output = new Output(ch, cap);
        bool holdable;

        if (!loop)
        {
            // Append returns false once the cap stops it, so only a shortened take is reported.
            if (!output.Append(pcm, start, n)) leftOut.Add($"the sampler's sample past {Seconds((double)cap / rate)} (the Sample Player's limit)");
            holdable = false;
        }
        else
        {
            var ls = Frame(sampler.Num("sampler.loop.start"), n);
            // the loop's length is a fraction of the whole sample
            var loopLen = Math.Max(1, (int)Math.Round(Math.Clamp(sampler.Num("sampler.loop.length", 1), 0, 1) * n));
            // le can pass n. The frames past the sample's end read as silence through At.
            var le = ls + loopLen;
            // After this, start < le, so the mid-loop offset below stays within the body.
            if (start >= le) start = ls;  // a start past the loop plays from the loop's start

            // the crossfade is a fraction of the loop; only Infinite and Sustain use it
            var q = Math.Clamp(sampler.Num("sampler.loop.crossfade", 0), 0, 1);
            var fade = mode is "infinite" or "sustain" ? (int)Math.Round(q * loopLen) : 0;
            var body = LoopBody(pcm, ls, le, fade);
            // Reported only for the modes that ignore the crossfade.
            if (q > 0.001 && mode is "ping_pong" or "reverse") leftOut.Add($"the {Words(mode)} loop's crossfade");

            // the run-in up to the loop's start, then the rest of the first pass of the loop
            output.Append(pcm, start, Math.Min(ls, n));
            output.Append(body, Math.Max(0, start - ls), loopLen);

            // a take that starts at the loop's start is itself the loop
            var playsThrough = start == ls;
            // Never more than cap, so filling cannot run past the file ceiling.
            var fill = (int)Math.Min(cap, UnrolledSeconds * rate);

            switch (mode)
            {
                case "ping_pong":
                    // One forward pass then one backward pass makes a whole ping-pong cycle. The
                    // file itself then loops, and no restart is reported.
                    if (playsThrough)
                    {
                        output.Append(body, 0, loopLen, reverse: true);
                        break;
                    }
                    var reverse = true;
                    // Direction flips after each complete pass. A pass cut off by the cap ends the
                    // loop and keeps its partial frames.
                    while (output.Length < fill && output.Append(body, 0, loopLen, reverse))
                        reverse = !reverse;
                    break;
                case "reverse":
                    // The take opens with a forward pass, so the file is never the reverse loop by
                    // itself. The restart is therefore always reported.
                    do; while (output.Length < fill && output.Append(body, 0, loopLen, reverse: true));
                    playsThrough = false;
                    break;
                default:
                    // When playsThrough, the file is exactly one pass of the body and the player's
                    // own looping repeats it.
                    if (!playsThrough)
                    {
                        // Infinite and Sustain both loop on while the note is held
                        do; while (output.Length < fill && output.Append(body, 0, loopLen));
                    }
                    if (mode == "sustain")
                        leftOut.Add("the sampler's sustain loop playing on to the sample's end on release (it keeps looping)");
                    else if (mode != "infinite") leftOut.Add($"the sampler's {Words(mode)} loop (played as an ordinary loop)");
                    break;
            }
            if (!playsThrough)
                leftOut.Add($"a note held past {Seconds((double)output.Length / rate)} starts the sampler's sample again (its loop is written out that far)");
            holdable = true;
        }

        var data = output.Wav(rate);
        // Characters not allowed in file names become '_', and an empty name becomes "sample".
        var file = $"{string.Concat((name.Length > 0 ? name : "sample").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c))}.wav";
        return new PhasePlantSampleFile(new LuaComponentFile { Name = file, Format = "wav", Data = data }, holdable, (double)output.Length / rate);
    }

    /// <summary>the frames a loop runs, per channel; its last <paramref name="fade"/> frames
    /// are crossfaded with a raised cosine into the frames just before the loop's start, so
    /// the wrap back to the start is smooth.</summary>
    static float[][] LoopBody(DecodedAudio pcm, int ls, int le, int fade)
    {
        var len = le - ls;
        // Two channels are always built, even for mono. Wav then writes only the left one.
        var body = new float[2][];
        for (var c = 0; c < 2; c++)
        {
            var src = c == 0 ? pcm.Left : pcm.Right;
            var f = new float[len];
            for (var i = 0; i < len; i++) f[i] = At(src, ls + i);
            // With fade 0 this loop does not run, so there is no division by zero.
            for (var i = Math.Max(0, len - fade); i < len; i++)
            {
                // Weights sit at frame centres. With fade = 4 they are 0.125, 0.375, 0.625, 0.875.
                var w = ((i - (len - fade)) + 0.5) / fade;
                var mix = (1 - Math.Cos(Math.PI * w)) / 2;  // 0 where the fade begins, 1 at the wrap
                // Frames before index 0 read as silence, so a loop at the sample's very start
                // fades toward silence.
                f[i] = (float)(f[i] * (1 - mix) + At(src, ls - (len - i)) * mix);
            }
            body[c] = f;
        }
        return body;
    }

    /// <summary>
    /// Out-of-range reads are silence. Shorts scale into [-1, 1).
    /// </summary>
    static float At(short[] src, int i) => i < 0 || i >= src.Length ? 0 : src[i] / 32768f;

    /// <summary>
    /// A fraction of 1 gives n, one past the last frame.
    /// </summary>
    static int Frame(double fraction, int n) => (int)Math.Round(Math.Clamp(fraction, 0, 1) * n);

    static string Words(string s) => s.Replace('_', '-');

    static string Seconds(double s) => $"{s.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} s";

    /// <summary>what gets written: frames of the source, forwards or backwards, up to a cap in all.</summary>
    sealed class Output(int channels, int cap)
    {
        readonly List<float> left = [];
        readonly List<float> right = [];

        public int Length => left.Count;

        public bool Append(DecodedAudio pcm, int from, int to, bool reverse = false)
        {
            // A range with to <= from appends nothing and returns true.
            var len = Math.Max(0, to - from);
            float[][] body = [new float[len], new float[len]];
            for (var i = 0; i < len; i++)
            {
                body[0][i] = At(pcm.Left, from + i);
                body[1][i] = At(pcm.Right, from + i);
            }
            return Append(body, 0, len, reverse);
        }

        /// <summary>frames [<paramref name="from"/>, <paramref name="to"/>) of an in-memory body (a loop body).</summary>
        public bool Append(float[][] body, int from, int to, bool reverse = false)
        {
            for (var i = from; i < to; i++)
            {
                // The cap is checked per frame, so a pass that hits it is kept in part and false
                // is returned.
                if (left.Count >= cap) return false;
                // A reversed range walks backward from its end. With from 0 and to 4, j runs 3, 2,
                // 1, 0.
                var j = reverse ? to - 1 - (i - from) : i;
                left.Add(body[0][j]);
                right.Add(body[1][j]);
            }
            return true;
        }

        public byte[] Wav(int rate)
        {
            var frames = left.Count;
            var data = frames * 2 * channels;
            using var ms = new MemoryStream(44 + data);
            using var w = new BinaryWriter(ms);
            w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size excludes its own 8-byte tag and size field: the 44-byte header minus
            // 8, plus the data.
            w.Write(36 + data);
            w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);  // integer pcm
            w.Write((short)channels);
            w.Write(rate);
            w.Write(rate * 2 * channels);
            w.Write((short)(2 * channels));
            w.Write((short)16);
            w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            w.Write(data);
            for (var i = 0; i < frames; i++)
            {
                w.Write(Pcm16(left[i]));
                if (channels == 2) w.Write(Pcm16(right[i]));
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Scaled by 32767, so both 1 and -1 map inside the short range: 32767 and -32767.
        /// </summary>
        static short Pcm16(float v) => (short)Math.Round(Math.Clamp(v, -1, 1) * 32767);
    }
}
