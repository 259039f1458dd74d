namespace Selbevex.Reaper;

using System.Globalization;
using System.IO.Compression;
using System.Text;
using Selbevex.Audio;
using Selbevex.Core;

/// <summary>What a REAPER plugin is, and what stands in for it.</summary>
public static class ReaperEffectMap
{
    /// <summary>
    /// ReaEQ band types as read from its chunk. The Kind numbers that Cut passes to the stock
    /// filter are a separate set.
    /// </summary>
    const int LowShelf = 0;
    const int HighShelf = 1;
    const int LowPass = 3;
    const int HighPass = 4;
    /// <summary>
    /// At or below this, a shelf or bell is treated as a filter and not as gain. The three-band EQ
    /// only reaches ±18 dB.
    /// </summary>
    const double ShelfIsACutDb = -30;

    public enum Kind
    {
        None,
        Eq,
        Filter,
        Reverb,
        Delay,
        Chorus,
        Compressor,
        Limiter,
        Saturation,
        Multiband,
        Width,
        Gain,
        /// <summary>Dropped: nothing built in stands in for it.</summary>
        Refused,
    }

    /// <summary>
    /// The first match wins, so what must be refused comes before anything else
    /// could claim it.
    /// </summary>
    public static readonly IReadOnlyList<(string Needle, Kind Kind)> Kinds =
    [
        // These alter the sound in ways no built-in behaviour does, and a guess here
        // is worse than leaving the plugin out.
        ("melodyne", Kind.Refused), ("autotune", Kind.Refused), ("auto-tune", Kind.Refused),
        ("pitch", Kind.Refused), ("gate", Kind.Refused), ("glitch", Kind.Refused),
        ("frequency shift", Kind.Refused), ("phase distortion", Kind.Refused),
        ("vocoder", Kind.Refused), ("flux", Kind.Refused),

        // Before eq, so "OTT" is read as the multiband compressor it is.
        ("multipass", Kind.Multiband), ("multiband", Kind.Multiband), ("ott", Kind.Multiband),

        ("eq", Kind.Eq), ("equal", Kind.Eq), ("pro-q", Kind.Eq),
        ("filter", Kind.Filter),
        ("reverb", Kind.Reverb), ("verb", Kind.Reverb), ("valhalla", Kind.Reverb),
        ("hall", Kind.Reverb), ("plate", Kind.Reverb), ("room", Kind.Reverb),
        ("delay", Kind.Delay), ("echo", Kind.Delay),
        ("chorus", Kind.Chorus), ("ensemble", Kind.Chorus), ("dimension", Kind.Chorus),
        ("flanger", Kind.Chorus), ("phaser", Kind.Chorus),
        ("limit", Kind.Limiter), ("maximi", Kind.Limiter), ("pro-l", Kind.Limiter),
        ("comp", Kind.Compressor), ("glue", Kind.Compressor), ("pro-c", Kind.Compressor),
        ("1176", Kind.Compressor), ("la-2a", Kind.Compressor),
        ("distort", Kind.Saturation), ("satur", Kind.Saturation), ("fatur", Kind.Saturation),
        ("drive", Kind.Saturation), ("tube", Kind.Saturation), ("tape", Kind.Saturation),
        ("decapitator", Kind.Saturation), ("saturn", Kind.Saturation),
        ("trash", Kind.Saturation), ("crush", Kind.Saturation),
        ("width", Kind.Width), ("widen", Kind.Width), ("stereo", Kind.Width), ("imager", Kind.Width),
        ("utility", Kind.Gain), ("gain", Kind.Gain), ("trim", Kind.Gain), ("volume", Kind.Gain),
    ];

    /// <summary>
    /// Read the plugin's own name.
    /// It is searched, not split: <c>"VST3: ReaEQ (Cockos)"</c> and
    /// <c>"VST3i: ReaEQ (Cockos)"</c> are different prefixes for the same plugin.
    /// </summary>
    public static Kind Classify(string? pluginName)
    {
        // Spaces at both ends let the whole-word match on " ott " work at the start and end of a
        // name. The lowercase copy matches the lowercase needles.
        var l = " " + (pluginName ?? "").ToLowerInvariant() + " ";
        foreach (var (needle, kind) in Kinds)
        {
            // Shorter than this and it matches every name it sits inside.
            if (needle == "ott")
            {
                if (l.Contains(" ott ", StringComparison.Ordinal)) return kind;
                continue;
            }
            if (l.Contains(needle, StringComparison.Ordinal)) return kind;
        }
        return Kind.None;
    }

    /// <summary>
    /// What to put in the chain in place of this block.
    /// A plugin we cannot place is replaced by nothing, and the reason it is
    /// replaced by nothing is in the text.
    /// </summary>
    public static ReaperEffectReplacement Replace(ReaperVstBlock block, double bpm)
    {
        var name = block.ShortName;
        // A Kilohearts snap-in has settings that can be read, so it is tried before the name. When
        // it gives null, the block falls through to the guess by name.
        if (IsKilohearts(block) && ReplaceKilohearts(block, bpm) is { } kh) return kh;
        // Only ShortName is classified, never DisplayName.
        switch (Classify(block.ShortName))
        {
            case Kind.Eq:         return ReplaceEq(block);
            case Kind.Filter:
            {
                // A low-pass at 12 kHz, left wide open.
                var d = Stock("Filter");
                // Kind 0 is the same low-pass that Cut uses for "Low pass".
                StockEffects.SetControl(d, "Kind", 0);
                StockEffects.SetControl(d, "Cutoff", 12000);
                return Guess(name, d, "left wide open (low-pass at 12 kHz); its settings are not readable");
            }
            case Kind.Reverb:
            {
                // 20% wet sits it under the music instead of on top of it.
                var d = Stock("Reverb");
                StockEffects.SetControl(d, "Mix", 0.2f);
                return Guess(name, d, "mix 20%");
            }
            case Kind.Delay:
            {
                // Tempo-synced dotted eighth, which is the delay most plugins open on.
                var seconds = (float)Math.Clamp(60.0 * 0.75 / Math.Max(1, bpm), 0.001, 2.0);
                var d = Stock("Delay");
                StockEffects.SetControl(d, "Time", seconds);
                StockEffects.SetControl(d, "Feedback", 0.3f);
                StockEffects.SetControl(d, "Mix", 0.2f);
                return Guess(name, d, $"dotted eighth ({seconds.ToString("0.###", CultureInfo.InvariantCulture)} s), feedback 30%, mix 20%");
            }
            case Kind.Chorus:
            {
                var d = Stock("Chorus");
                StockEffects.SetControl(d, "Mix", 0.3f);
                return Guess(name, d, "mix 30%");
            }
            case Kind.Compressor:
            {
                var d = Stock("Compressor");
                StockEffects.SetControl(d, "Threshold", -18);
                StockEffects.SetControl(d, "Ratio", 2);
                StockEffects.SetControl(d, "Knee", 6);
                return Guess(name, d, "gentle: 2:1 from -18 dB, soft knee");
            }
            case Kind.Limiter:
                return Guess(name, Stock("Limiter"), "ceiling -0.3 dB");
            case Kind.Saturation:
            {
                // Drive low and mixed in half-way, because most saturation plugins
                // default to something that is obviously on.
                var d = Stock("Saturator");
                StockEffects.SetControl(d, "Drive", 0.2f);
                StockEffects.SetControl(d, "Mix", 0.5f);
                return Guess(name, d, "drive 20%, mix 50%");
            }
            case Kind.Multiband:
                // Flat bands mean no change until they are moved, which is the
                // least damaging starting point for a crossover this heavy.
                return Guess(name, KorbenModule.CreateDevice(null, null), "bands flat; what was inside it is not read");
            case Kind.Width:
                return Guess(name, Stock("Stereo"), "width 100% (unchanged)");
            case Kind.Gain:
                return Guess(name, Stock("Gain"), "unity");
            case Kind.Refused:
                return new ReaperEffectReplacement([], $"Dropped \"{name}\": nothing built in does what it does, and a guess at a pitch, a gate or a glitch pattern would be wrong in a way that is worse than leaving it out.", true);
            default:
                return new ReaperEffectReplacement([], $"Dropped \"{name}\": no built-in effect is close enough to stand in for it.", true);
        }
    }

    /// <summary>
    /// A Kilohearts block's snap-in name always carries the publisher, which "KHS" by
    /// itself does not.
    /// </summary>
    public static bool IsKilohearts(ReaperVstBlock block)
        => block.DisplayName.Contains("(Kilohearts)", StringComparison.OrdinalIgnoreCase)
        || block.ShortName.StartsWith("kHs ", StringComparison.Ordinal);

    /// <summary>
    /// Read the snap-in and convert what is there.
    /// Null when there is no snap-in to read, or it is one we said we would leave out.
    /// </summary>
    static ReaperEffectReplacement? ReplaceKilohearts(ReaperVstBlock block, double bpm)
    {
        var name = block.ShortName;
        var snapIn = KiloheartsSnapin.Read(block);
        if (snapIn is null) return null;

        // A host is its contents, not the host. A multiband whose bands are lookahead
        // limiters is a multiband compressor with limiters in two of the bands, and
        // putting an EQ in its place would lose them.
        if (KiloheartsContainers.IsHost(snapIn.Type))
        {
            var host = KiloheartsContainers.Convert(snapIn, bpm);
            // A host with nothing converted falls back to the guess by name instead of an empty
            // chain.
            if (host is null || host.Devices.Count == 0) return null;
            // Distinct names each device type once, so two limiters read as "Limiter".
            var hostBuilt = string.Join(" + ", host.Devices.Select(d => d.Name).Distinct());
            var preset = snapIn.PresetName.Length > 0 ? $" \"{snapIn.PresetName}\"" : "";
            var hostText = $"Replaced \"{name}\"{preset} with {hostBuilt}, from its own settings: {string.Join("; ", host.Carried)}.";
            if (host.LeftOut.Count > 0) hostText += " Left out: " + string.Join("; ", host.LeftOut) + ".";
            return new ReaperEffectReplacement(host.Devices, hostText, host.LeftOut.Count > 0)
            {
                Automation = host.Automation,
            };
        }

        var converted = KiloheartsEffects.Convert(snapIn, bpm);
        // A refused or empty conversion returns null, and the block is then classified by its name
        // like any other plugin.
        if (converted is null || converted.Refused || converted.Devices.Count == 0) return null;

        var built = string.Join(" + ", converted.Devices.Select(d => d.Name).Distinct());
        var text = $"Replaced \"{name}\" with {built}, from its own settings: {string.Join("; ", converted.Carried)}.";
        if (converted.LeftOut.Count > 0) text += " Left out: " + string.Join("; ", converted.LeftOut) + ".";
        return new ReaperEffectReplacement(converted.Devices, text, converted.LeftOut.Count > 0)
        {
            Automation = converted.Automation,
        };
    }

    static ReaperEffectReplacement Guess(string plugin, ChainDevice device, string settings)
        => new([device], $"Replaced \"{plugin}\" with {device.Name} (best guess: {settings}).", false);

    /// <summary>One of the built-in definitions, by the name it reports.</summary>
    static ChainDevice Stock(string name)
    {
        foreach (var (n, _, factory) in StockEffects.All)
            if (string.Equals(n, name, StringComparison.Ordinal))
            {
                var d = factory();
                // Each instance gets its own Id, so two copies of the same stock effect in one
                // chain never share one.
                d.Id = Guid.NewGuid();
                return d;
            }
        // Reached only when the name is not among StockEffects.All.
        throw new InvalidOperationException("No stock effect called " + name);
    }

    /// <summary>
    /// ReaEQ's bands. A header whose second int is the size of a band (33) and whose
    /// third is the count, then per band its type, whether it is on, and three doubles:
    /// frequency, gain and bandwidth in octaves. The header is searched for, and a
    /// match is kept only when every band's frequency and gain make sense.
    /// </summary>
    public static List<EqBand>? ReadReaEq(byte[]? chunk)
    {
        if (chunk is null) return null;
        // The header may sit at any 4-byte offset, so every one is tried. Its first int is never
        // read, and at + 12 <= Length keeps the two ints after it in range.
        for (int at = 0; at + 12 <= chunk.Length; at += 4)
        {
            int stride = BitConverter.ToInt32(chunk, at + 4);
            int count = BitConverter.ToInt32(chunk, at + 8);
            // The bound of 64 bands keeps count * stride at most 2112, so the size check cannot
            // overflow and no band reads past the end.
            if (stride != 33 || count < 1 || count > 64 || at + 12 + count * stride > chunk.Length) continue;

            var bands = new List<EqBand>(count);
            for (int i = 0; i < count; i++)
            {
                int p = at + 12 + i * stride;
                bands.Add(new EqBand(
                    BitConverter.ToInt32(chunk, p),
                    BitConverter.ToInt32(chunk, p + 4) != 0,
                    BitConverter.ToDouble(chunk, p + 8),
                    BitConverter.ToDouble(chunk, p + 16),
                    BitConverter.ToDouble(chunk, p + 24)));
            }
            // A header-shaped match with a bad frequency or a NaN gain is only a coincidence in
            // the bytes, so the search goes on from the next offset.
            if (bands.All(band => band.Hz > 1 && band.Hz < 48000 && !double.IsNaN(band.Gain))) return bands;
        }
        return null;
    }

    static bool IsBell(int type) => type == 2 || type == 8 || type == 9;

    /// <summary>A band at no gain, of a type that does nothing without gain.</summary>
    internal static bool IsOff(EqBand band)
        => Math.Abs(band.Db) < 0.05 && band.Type is >= 0 and <= 2 or 8 or 9;

    /// <summary>ReaEQ's bands, carried over into a three-band EQ and filters where they can be.</summary>
    static ReaperEffectReplacement ReplaceEq(ReaperVstBlock block)
    {
        var name = block.ShortName;
        var isReaEq = block.DisplayName.Contains("ReaEQ", StringComparison.OrdinalIgnoreCase);
        List<EqBand>? chunk = isReaEq
            ? ReadReaEq(block.State) ?? ReadReaEq(block.Blob)
            : null;
        if (chunk is null)
        {
            var flat = Eq3Module.CreateDevice();
            flat.Id = Guid.NewGuid();
            return Guess(name, flat, isReaEq ? "flat; its bands could not be read" : "flat; its settings are not readable");
        }

        var devices = new List<ChainDevice>();
        var said = new List<string>();
        var left = new List<string>();
        var eq = Eq3Module.CreateDevice();
        eq.Id = Guid.NewGuid();
        var module = eq.Components[0];
        bool usedTheEq = false;
        EqBand? mid = null;

        // IsOff drops only types that do nothing without gain. Low-pass and high-pass bands still
        // cut at 0 dB, so they always come through.
        foreach (var band in chunk.Where(b => b.Enabled && !IsOff(b)))
        {
            var hz = Hz(band.Hz);
            switch (band.Type)
            {
                // The guarded cases come before the plain shelf cases, so a shelf at -30 dB or
                // deeper becomes a filter rather than a shelf clamped to -18 dB. A low shelf cut
                // of that depth removes the lows, so it is a high-pass.
                case var type when IsBell(type) && band.Db <= ShelfIsACutDb:
                    devices.Add(Cut("Notch", 3, band.Hz)); said.Add($"notch at {hz}"); break;
                case LowShelf when band.Db <= ShelfIsACutDb:
                case HighPass:
                    devices.Add(Cut("High pass", 1, band.Hz)); said.Add($"high-pass at {hz}"); break;
                case HighShelf when band.Db <= ShelfIsACutDb:
                case LowPass:
                    devices.Add(Cut("Low pass", 0, band.Hz)); said.Add($"low-pass at {hz}"); break;
                case LowShelf:
                    module.Params["lowGain"] = ClampDb(band.Db, said, "low");
                    module.Params["lowFreq"] = (float)Math.Clamp(band.Hz, 40, 500);
                    said.Add($"low {Db(band.Db)} at {hz}"); usedTheEq = true; break;
                case HighShelf:
                    module.Params["highGain"] = ClampDb(band.Db, said, "high");
                    module.Params["highFreq"] = (float)Math.Clamp(band.Hz, 1500, 16000);
                    said.Add($"high {Db(band.Db)} at {hz}"); usedTheEq = true; break;
                default:
                    if (IsBell(band.Type))
                    {
                        // One mid band only. Keep the loudest.
                        if (mid is null || Math.Abs(band.Db) > Math.Abs(mid.Value.Db))
                        {
                            if (mid is not null) left.Add($"{Db(mid.Value.Db)} at {Hz(mid.Value.Hz)}");
                            mid = band;
                        }
                        else left.Add($"{Db(band.Db)} at {hz}");
                    }
                    else left.Add($"a band of type {band.Type} at {hz}");
                    break;
            }
        }

        if (mid is { } kept && Math.Abs(kept.Db) > 0.05)
        {
            module.Params["midGain"] = ClampDb(kept.Db, said, "mid");
            module.Params["midFreq"] = (float)Math.Clamp(kept.Hz, 150, 8000);
            module.Params["midQ"] = (float)Math.Clamp(QFromOctaves(kept.Octaves), 0.3f, 8);
            said.Add($"mid {Db(kept.Db)} at {Hz(kept.Hz)}");
            usedTheEq = true;
        }

        // The EQ is added only when it carries something, or when nothing else was built, so the
        // result is never empty. It always follows the filters.
        if (usedTheEq || devices.Count == 0) devices.Add(eq);

        var how = said.Count == 0 ? "flat" : string.Join(", ", said);
        if (left.Count > 0) how += "; left out " + string.Join(", ", left) + " (one mid band here)";
        var built = string.Join(" + ", devices.Select(d => d.Name).Distinct());
        return new ReaperEffectReplacement(devices,
            $"Replaced \"{name}\" with {built} (best guess, from its own bands: {how}).",
            left.Count > 0);
    }

    static ChainDevice Cut(string label, int kind, double hz)
    {
        var d = Stock("Filter");
        StockEffects.SetControl(d, "Kind", kind);
        // Anything above 12 kHz lands at 12 kHz, the same as the wide-open filter guess.
        StockEffects.SetControl(d, "Cutoff", (float)Math.Clamp(hz, 20, 12000));
        return d;
    }

    static float ClampDb(double db, List<string> said, string band)
    {
        var clamped = Math.Clamp(db, -18, 18);
        // A note is added only when clamping moved the value by more than 0.05 dB, so in-range
        // bands say nothing extra.
        if (Math.Abs(clamped - db) > 0.05) said.Add($"{band} clamped from {Db(db)} to {Db(clamped)}");
        return (float)clamped;
    }

    /// <summary>Q for a bandwidth given in octaves.</summary>
    static double QFromOctaves(double octaves)
    {
        // At zero octaves r - 1 would be zero, and a negative width would give a negative Q, so
        // both take a fixed middle Q.
        if (octaves <= 0) return 0.9f;
        var r = Math.Pow(2, octaves);
        // For example, 1 octave gives r = 2 and Q = 1.414, and 2 octaves gives r = 4 and Q =
        // 0.667.
        return Math.Sqrt(r) / (r - 1);
    }

    /// <summary>
    /// For example, 12500 gives "12.5 kHz" and 440.4 gives "440 Hz".
    /// </summary>
    static string Hz(double hz) => hz >= 1000 ? (hz / 1000).ToString("0.#", CultureInfo.InvariantCulture) + " kHz"
                                             : Math.Round(hz).ToString(CultureInfo.InvariantCulture) + " Hz";
    static string Db(double db) => (db >= 0 ? "+" : "") + db.ToString("0.#", CultureInfo.InvariantCulture) + " dB";

    /// <summary>One band of a ReaEQ.</summary>
    public readonly record struct EqBand(int Type, bool Enabled, double Hz, double Gain, double Octaves)
    {
        /// <summary>
        /// Gain is a linear amplitude: 0.5 gives about -6 dB and 2 about +6 dB. Zero or less gives
        /// -150, which is at or below ShelfIsACutDb, so such a band becomes a cut.
        /// </summary>
        public double Db => Gain > 0 ? 20 * Math.Log10(Gain) : -150;
    }
}
