using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace Selbevex.Reaper;

/// <summary>What we know about one kHs snap-in.</summary>
public sealed class KiloheartsSnapin
{
    /// <summary>
    /// The snap-in's model object as read from the state; the values dictionary
    /// below is the plain-data view of its string and number properties.
    /// </summary>
    public JsonElement? Model { get; init; }
    public string Type { get; init; } = "";
    public IReadOnlyDictionary<string, string> Values { get; init; } = new Dictionary<string, string>();
    public string PresetName { get; init; } = "";
    public string Author { get; init; } = "";

    /// <summary>Read from a legacy binary record rather than JSON state.</summary>
    public bool Legacy { get; init; }

    /// <summary>The record's kind is known but its settings layout is not, so no values were read.</summary>
    public bool SettingsUnread { get; init; }

    /// <summary>kHs's enabler — {"$ref":1} is ON in factory presets; only an explicit false means off.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>From the state container: the .kshs's files dictionary, which holds
    /// stacked IR data as plain base64 keys. Empty for everything else.</summary>
    public IReadOnlyDictionary<string, byte[]> Resources { get; init; } = new Dictionary<string, byte[]>();

    /// <summary>
    /// Missing, unparsable or non-finite text gives the fallback. For example, "NaN" parses but
    /// returns the fallback, while "2.5e1" gives 25 in any culture.
    /// </summary>
    public double Number(string key, double fallback)
        => Values.TryGetValue(key, out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
           && double.IsFinite(value) ? value : fallback;
    public string Text(string key, string fallback = "") => Values.TryGetValue(key, out var s) ? s : fallback;
    /// <summary>
    /// Only the exact texts "true" and "1" count as set. "True", "yes" and "0" all give false, and
    /// only a missing key gives the fallback.
    /// </summary>
    public bool Flag(string key, bool fallback = false)
        => Values.TryGetValue(key, out var s) ? s is "true" or "1" : fallback;


    /// <summary>
    /// Build one from a ready "model" object — the snap-in JSON used inline
    /// inside a kHs state container ("state":{"model":{…}}). Takes the model's
    /// string and number properties as values and its "$type" as the kind.
    /// </summary>
    /// <param name="model">The "model" sub-object: a JSON object.</param>
    /// <param name="state">The enclosing state object — located from the document, not searched.</param>
    public static KiloheartsSnapin? FromModel(JsonElement model, JsonElement? state = null)
    {
        if (model.ValueKind != JsonValueKind.Object) return null;
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        string type = "";
        bool enabled = true;
        foreach (var prop in model.EnumerateObject())
        {
            // A "$type" whose value is not a string falls through and is stored as an ordinary
            // value.
            if (prop.Name == "$type" && prop.Value.ValueKind == JsonValueKind.String)
            {
                type = prop.Value.GetString() ?? "";
                continue;
            }
            // Booleans, objects, arrays and null are dropped. A repeated property name keeps its
            // last value. Numbers keep their raw JSON text, for example "1e3", for Number to
            // parse.
            if (prop.Value.ValueKind == JsonValueKind.String) values[prop.Name] = prop.Value.GetString() ?? "";
            else if (prop.Value.ValueKind == JsonValueKind.Number) values[prop.Name] = prop.Value.GetRawText();
        }

        // kHs's own enabler: "defaults":{"enabled":{"$ref":1}} is ON in factory
        // presets, and only an explicit false means the snap-in is off.
        if (model.TryGetProperty("defaults", out var defaultsObject)
            && defaultsObject.ValueKind == JsonValueKind.Object
            && defaultsObject.TryGetProperty("enabled", out var enabledValue)
            && enabledValue.ValueKind == JsonValueKind.String)
            enabled = enabledValue.GetString() != "false";

        // The kHs container's own layer over the model: state.preset carries the
        // user's name, state.meta the author. The state is handed in by the
        // container, never found by scanning for a property that happens to be
        // called "state" (a parameter named state would shadow it).
        string presetName = "", author = "";
        if (state is { ValueKind: JsonValueKind.Object } s)
        {
            if (s.TryGetProperty("preset", out var preset) && preset.ValueKind == JsonValueKind.Object
                && preset.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                presetName = n.GetString() ?? "";
            if (s.TryGetProperty("meta", out var meta) && meta.ValueKind == JsonValueKind.Object
                && meta.TryGetProperty("author", out var a) && a.ValueKind == JsonValueKind.String)
                author = a.GetString() ?? "";
        }

        return new KiloheartsSnapin { Type = type, Values = values, Model = model, Enabled = enabled, PresetName = presetName, Author = author };
    }

    /// <summary>
    /// A kHs container is JSON state: the model inside it is the same $type
    /// shape FromModel flattens. Falls back to the legacy binary readers.
    /// </summary>
    public static KiloheartsSnapin? Read(ReaperVstBlock block)
    {
        ArgumentNullException.ThrowIfNull(block);
        // A kHs container is JSON state even when the block's only bytes are
        // in Blob with State empty.
        foreach (var candidate in new[] { block.State, block.Blob })
        {
            // Blob is tried only when State yields no JSON with a "model" property. Once a model
            // is found, a non-object model returns null outright, without trying Blob or the
            // legacy readers.
            var document = StateJson(candidate);
            if (document is null) continue;
            var state = document.Value;
            if (!state.TryGetProperty("model", out var model)) continue;
            // The container carries the user's preset name and author —
            // without them every persisted Live FX is an anonymous "Custom".
            var flattened = FromModel(model, state);
            // Properties are init-only, so Resources is attached by copying into a new instance.
            // The resources come from the same bytes the state was read from.
            return flattened is null ? null : new KiloheartsSnapin
            {
                Type = flattened.Type, Values = flattened.Values, Model = flattened.Model,
                PresetName = flattened.PresetName, Author = flattened.Author, Enabled = flattened.Enabled,
                Resources = StateResources(candidate)
            };
        }
        return KiloheartsLegacy.ReadContainer(block) ?? ReadLegacy(block);
    }

    /// <summary>
    /// Pull the kHs state container's JSON out of a state (or preset-file)
    /// byte array: kHs 2 is a zip with state.json inside — parsed from the
    /// ENTRY, nothing searched for in the bytes.
    /// Null when the bytes are not kHs state.
    /// </summary>
    public static JsonElement? StateJson(byte[]? state)
    {
        // Under 30 bytes there is no room for even one fixed-size zip local file header, so
        // nothing is scanned. Only the first signature found is parsed: if that archive fails, the
        // result is null and no later offset is tried.
        if (state is null || state.Length < 30) return null;
        // A kHs state is a zip: find the first local file header by its fixed
        // signature and parse the container there.
        for (int i = 0; i + 4 <= state.Length; i++)
        {
            if (state[i] != 0x50 || state[i + 1] != 0x4B || state[i + 2] != 0x03 || state[i + 3] != 0x04) continue;
            try
            {
                using var archive = new ZipArchive(new MemoryStream(state, i, state.Length - i, writable: false), ZipArchiveMode.Read);
                var entry = archive.GetEntry("state.json");
                // The 64 MiB cap is checked against the entry's declared uncompressed length
                // before anything is inflated.
                if (entry is null || entry.Length > 64L * 1024 * 1024) return null;
                using var stream = entry.Open();
                using var document = JsonDocument.Parse(stream, new JsonDocumentOptions { MaxDepth = 256 });
                // Clone is required because the document is disposed when this scope ends, and its
                // elements would become unusable.
                return document.RootElement.Clone();
            }
            catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException or NotSupportedException) { return null; }
        }
        return null;
    }

    /// <summary>
    /// Shortname → discriminator. kHs writes the shortname with the product as
    /// a prefix ("kHs Stack"); persisted layers carry the bare name, and the
    /// prefix is not part of the shortname. Everything else is the discriminator
    /// lowercased with spaces as underscores — enough for the shipped roster.
    /// </summary>
    public static string TypeOfPlugin(string shortName)
    {
        // The explicit arms are the irregular spellings, and the `_` arm is the
        // mechanical lowercase+underscores rule.
        var name = (shortName ?? "").Trim();
        // The prefix is stripped once, case-insensitively, and only with its trailing space. "kHs
        // Trance Gate" becomes "trance_gate", but a bare "kHs" stays "khs".
        if (name.StartsWith("kHs ", StringComparison.OrdinalIgnoreCase)) name = name[4..];
        var n = name.ToLowerInvariant();
        return n switch
        {
            "dual delay" => "dualdelay",
            "3-band eq" => "quick_eq",
            "ladder filter" => "ladder",
            "nonlinear filter" => "dirty_filter",
            "ensemble" => "unison",
            "pitch shifter" => "pitch_shift",
            "frequency shifter" => "frequency_shifter",
            "phase distortion" => "phase_distortion",
            "trance gate" => "trance_gate",
            "transient shaper" => "transient_shaper",
            "ring mod" => "ring_mod",
            "comb filter" => "comb_filter",
            "formant filter" => "vocal_filter",
            "tape stop" => "tape_stop",
            "channel mixer" => "matrix",
            "snap heap" => "micropass",
            "phase plant" => "phase_plant",
            "slice eq" => "equalizer",
            "carve eq" => "graphic_eq",

            _ => n.Replace(' ', '_'),
        };
    }

    /// <summary>
    /// The resources dictionary of a kHs state container (or a preset file):
    /// every zip entry other than state.json, keyed by its full name. Stacked-IR
    /// convolver IRs live here.
    /// </summary>
    public static IReadOnlyDictionary<string, byte[]> StateResources(byte[]? state)
    {
        var result = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        if (state is null || state.Length < 30) return result;
        // As in StateJson, only the first local header is used (the loop always breaks). Any read
        // failure clears the result, so callers get all entries or none.
        for (int i = 0; i + 4 <= state.Length; i++)
        {
            if (state[i] != 0x50 || state[i + 1] != 0x4B || state[i + 2] != 0x03 || state[i + 3] != 0x04) continue;
            try
            {
                using var archive = new System.IO.Compression.ZipArchive(
                    new MemoryStream(state, i, state.Length - i, writable: false), System.IO.Compression.ZipArchiveMode.Read);
                foreach (var entry in archive.Entries)
                {
                    // Oversized entries are skipped individually rather than failing the whole
                    // archive.
                    if (entry.Name == "state.json" || entry.Length > 64L * 1024 * 1024) continue;
                    using var stream = entry.Open();
                    using var buffer = new MemoryStream();
                    stream.CopyTo(buffer);
                    result[entry.FullName] = buffer.ToArray();
                }
            }
            catch (Exception ex) when (ex is System.IO.InvalidDataException or IOException or NotSupportedException) { result.Clear(); }
            break;
        }
        return result;
    }

    /// <summary>
    /// kHs 2 delay denominators in production order. Delay, Dual Delay
    /// and Transient Shaper store the tempo-sync rate as an index into this
    /// list.
    /// </summary>
    public static string[] DelayDenominators => ["denominator_4", "denominator_4t", "denominator_8", "denominator_8t", "denominator_16", "denominator_16t", "denominator_32"];



    /// <summary>
    /// A non-versioned kHs layer record: the prefix (i32 6, i32 settings
    /// version 1000..1100, i32 1), the preset name string, a string count
    /// (0..16) and that many strings, start(i8), a mode string from settings
    /// version 1048 on, an enabled int unless the kind carries none, then the
    /// parameters of the kind's layout. A record of unknown layout keeps its
    /// kind with its settings unread.
    /// </summary>
    public static KiloheartsSnapin? ReadLegacyRecord(byte[] s, int start, int length, string type)
    {
        ArgumentNullException.ThrowIfNull(s);
        // The end is clamped to the array, and a negative length counts as zero, which then fails
        // the 16-byte minimum. Reads past the array throw ArgumentOutOfRangeException, which the
        // ArgumentException handler below also catches.
        int end = Math.Min(s.Length, start + Math.Max(0, length));
        try
        {
            if (end - start < 16 || BitConverter.ToInt32(s, start) != 6) return null;
            int settings = BitConverter.ToInt32(s, start + 4);
            if (settings < 1000 || settings > 1100 || BitConverter.ToInt32(s, start + 8) != 1) return null;
            int at = start + 12;
            string preset = LegacyString(s, ref at, end);
            int strings = BitConverter.ToInt32(s, at);
            at += 4;
            if (strings < 0 || strings > 16) return null;
            for (int i = 0; i < strings; i++) LegacyString(s, ref at, end);
            at += 1; // start
            if (settings >= 1048) LegacyString(s, ref at, end); // mode
            bool enabled = true;
            if (!NoEnabledFlag.Contains(type))
            {
                if (at + 4 > end) return null;
                // Before settings version 1048 the enabled int is still consumed but not
                // interpreted, so the record reads as enabled.
                if (settings >= 1048) enabled = BitConverter.ToInt32(s, at) != 0;
                at += 4;
            }
            // A kind we have no layout for keeps its KIND, so the route builds
            // honest bypass instead of remapping it to a throwaway stand-in.
            if (!LegacyLayouts.TryGetValue(type, out var layout))
                return new KiloheartsSnapin { Type = type, PresetName = preset, Legacy = true, Enabled = enabled, SettingsUnread = true };
            // Any bytes after the layout's last entry are ignored.
            var values = DecodeSettings(s, at, end, type, layout);
            return values is null ? null : new KiloheartsSnapin { Type = type, Values = values, PresetName = preset, Legacy = true, Enabled = enabled };
        }
        catch (ArgumentException) { return null; }
    }

    /// <summary>Decode a settings block: four bytes per layout entry, 'x' entries skipped.</summary>
    static Dictionary<string, string>? DecodeSettings(byte[] s, int at, int end, string type, (string Name, char Kind)[] layout)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, kind) in layout)
        {
            int need = 4;
            // Every entry, including skipped 'x' entries, consumes exactly four bytes. The filter
            // layout therefore needs 32 bytes and reads slope at offset 28.
            if (at + need > end) return null;
            switch (kind)
            {
                case 'i':
                {
                    int v = BitConverter.ToInt32(s, at);
                    // An index outside the choice list is kept as its number. For example, filter
                    // type 3 becomes "notch" but type 9 stays "9".
                    values[name] = LegacyChoices.TryGetValue(type + "." + name, out var choices) && v >= 0 && v < choices.Length ? choices[v] : v.ToString(CultureInfo.InvariantCulture);
                    break;
                }
                case 'f':
                {
                    float v = BitConverter.ToSingle(s, at);
                    // A single NaN or infinite float rejects the whole record, not just that
                    // value.
                    if (!float.IsFinite(v)) return null;
                    // "R" keeps enough digits for the float to parse back to the same value.
                    values[name] = v.ToString("R", CultureInfo.InvariantCulture);
                    break;
                }
            }
            at += need;
        }
        return values;
    }

    static KiloheartsSnapin? ReadLegacy(ReaperVstBlock block)
    {
        string type = TypeOfPlugin(block.ShortName);
        // Only kinds that are both top-level and have a layout are read. Anything else returns
        // null instead of an empty snap-in.
        if (!TopLevelTypes.Contains(type) || !LegacyLayouts.TryGetValue(type, out var layout)) return null;
        var s = block.State.Length != 0 ? block.State : block.Blob;
        int magic = -1;
        // The device record may sit behind a short prefix.
        foreach (int at in new[] { 8, 4, 0 })
        {
            // Offsets are tried as 8, 4, 0, so a 6 at offset 8 wins even when offset 0 also holds
            // one.
            if (s.Length >= at + 16 && BitConverter.ToInt32(s, at) == 6) { magic = at; break; }
        }
        if (magic < 0) return null;
        try
        {
            int settings = BitConverter.ToInt32(s, magic + 4);
            if (settings < 1000 || settings > 1100 || BitConverter.ToInt32(s, magic + 8) != 1) return null;
            int at = magic + 12;
            string preset = LegacyString(s, ref at, s.Length);
            int strings = BitConverter.ToInt32(s, at);
            at += 4;
            if (strings < 0 || strings > 16) return null;
            for (int i = 0; i < strings; i++) LegacyString(s, ref at, s.Length);
            at += 1; // start
            if (settings >= 1048) LegacyString(s, ref at, s.Length);
            // This path reads no enabled int, so these snap-ins keep the default Enabled = true.
            return DecodeSettings(s, at, s.Length, type, layout) is { } decoded
                ? new KiloheartsSnapin { Type = type, Values = decoded, PresetName = preset, Legacy = true }
                : null;
        }
        catch (ArgumentException) { return null; }
    }
    static string LegacyString(byte[] s, ref int at, int end)
    {
        if (at + 4 > end) throw new ArgumentException("not a string");
        int length = BitConverter.ToInt32(s, at);
        at += 4;
        // The length is an int32 byte count of UTF-8 text, capped at 1 MiB, and zero is allowed.
        // Throwing ArgumentException lets both record readers turn a bad string into null.
        if (length < 0 || length > 1 << 20 || at + length > end) throw new ArgumentException("not a string");
        var text = System.Text.Encoding.UTF8.GetString(s, at, length);
        at += length;
        return text;
    }

    /// <summary>
    /// kHs 2 device names → clean-room kinds for the Live-FX kinds that exist.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> SnapinTypes = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["kdsp"] = "disperser", ["kfat"] = "faturator", ["kpeq"] = "equalizer", ["ksbc"] = "bitcrush", ["kscf"] = "comb_filter", ["ksch"] = "chorus", ["ksco"] = "convolver", ["kscp"] = "compressor",
        ["ksdd"] = "dualdelay", ["ksdf"] = "dirty_filter", ["ksdl"] = "delay", ["ksdt"] = "distortion", ["ksfi"] = "filter", ["ksfl"] = "flanger", ["ksfs"] = "frequency_shifter", ["ksge"] = "graphic_eq", ["ksgn"] = "gain", ["ksgt"] = "gate", ["ksha"] = "haas",
        ["ksla"] = "ladder", ["kslt"] = "limiter", ["ksot"] = "dynamics", ["kspd"] = "phase_distortion", ["ksph"] = "phaser", ["ksps"] = "pitch_shift", ["ksqe"] = "quick_eq", ["ksre"] = "resonator", ["ksrm"] = "ring_mod",
        ["ksrr"] = "reverser", ["ksrv"] = "reverb", ["ksst"] = "stereo", ["kstg"] = "trance_gate", ["kstr"] = "transient_shaper", ["ksts"] = "tape_stop", ["ksun"] = "unison", ["ksvf"] = "vocal_filter",
    };

    /// <summary>The legacy kHs settings layouts, by kind.</summary>
    public static readonly IReadOnlyDictionary<string, (string Name, char Kind)[]> LegacyLayouts = new Dictionary<string, (string, char)[]>(StringComparer.Ordinal)
    {
        ["filter"] = [("type", 'i'), ("cutoff", 'f'), ("q", 'f'), ("gain", 'f'), ("", 'x'), ("", 'x'), ("", 'x'), ("slope", 'i')],
        ["reverb"] = [("size", 'f'), ("decay", 'f'), ("damping", 'f'), ("width", 'f'), ("mix", 'f'), ("early", 'f')],
        ["compressor"] = [("attack", 'f'), ("release", 'f'), ("mode", 'i'), ("ratio", 'f'), ("threshold", 'f'), ("makeup", 'f')],
        ["chorus"] = [("delay", 'f'), ("rate", 'f'), ("depth", 'f'), ("spread", 'f'), ("mix", 'f')],
        ["distortion"] = [("drive", 'f'), ("bias", 'f'), ("spread", 'f'), ("type", 'i'), ("dynamics", 'f'), ("mix", 'f')],
        ["delay"] = [("delay_time", 'f'), ("delay_numerator", 'i'), ("delay_denominator", 'i'), ("sync_mode", 'i'), ("feedback", 'f'), ("pan", 'f'), ("ping_pong", 'i'), ("duck", 'f'), ("mix", 'f'), ("tone", 'f')],
        ["dualdelay"] = [("delay_time", 'f'), ("ratio", 'f'), ("feedback", 'f'), ("crosstalk", 'f'), ("spread", 'f'), ("tone", 'f'), ("mix", 'f')],
        ["limiter"] = [("pre_gain", 'f'), ("post_gain", 'f'), ("threshold", 'f'), ("release", 'f')],
        ["gain"] = [("gain", 'f')],
        ["stereo"] = [("width", 'f'), ("pan", 'f'), ("mid", 'f')],
        ["ladder"] = [("cutoff", 'f'), ("resonance", 'f'), ("drive", 'f'), ("bias", 'f'), ("topology", 'i'), ("saturate", 'i')],
        ["dirty_filter"] = [("filter_type", 'i'), ("dirt_type", 'i'), ("cutoff", 'f'), ("q", 'f'), ("drive", 'f')],
        ["phaser"] = [("order", 'i'), ("cutoff", 'f'), ("depth", 'f'), ("rate", 'f'), ("spread", 'f'), ("mix", 'f')],
        ["flanger"] = [("delay", 'f'), ("mod_depth", 'f'), ("mod_rate", 'f'), ("phase", 'f'), ("scroll", 'f'), ("feedback", 'f'), ("spread", 'f'), ("mix", 'f')],
        ["quick_eq"] = [("low_gain", 'f'), ("mid_gain", 'f'), ("high_gain", 'f'), ("low_split", 'f'), ("high_split", 'f')],
        ["unison"] = [("voices", 'i'), ("detune", 'f'), ("spread", 'f'), ("mix", 'f')],
        ["faturator"] = [("drive", 'f'), ("fuzz", 'f'), ("width", 'f'), ("color", 'f'), ("mix", 'f')],
    };

    /// <summary>
    /// Records of these kinds carry no enabled int, so nothing is consumed for it and they always
    /// read as enabled.
    /// </summary>
    static readonly HashSet<string> NoEnabledFlag = new(StringComparer.Ordinal) { "faturator", "disperser" };

    /// <summary>
    /// Keys are kind + "." + parameter name, matching the lookup in DecodeSettings. The stored int
    /// is an index into the array.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string[]> LegacyChoices = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["filter.type"] = ["low_pass", "band_pass", "high_pass", "notch", "low_shelf", "peak", "high_shelf"],
        ["distortion.type"] = ["overdrive", "saturate", "foldback", "sine", "hardclip", "quantize"],
        ["compressor.mode"] = ["rms", "peak", "fast"],
        ["delay.delay_denominator"] = DelayDenominators,
        ["delay.sync_mode"] = ["ms", "sync"],
        ["delay.ping_pong"] = ["false", "true"],
        ["ladder.topology"] = ["transistor", "diode"],
        ["ladder.saturate"] = ["false", "true"],
        ["dirty_filter.filter_type"] = ["low_pass", "band_pass", "high_pass"],
        ["dirty_filter.dirt_type"] = ["clean", "saturated", "tubular", "clipped", "warm", "biased", "fuzzy", "metallic", "digital"],
    };

    /// <summary>The set kHs 1.x wrote into its kserialized TreeState files.</summary>
    static readonly HashSet<string> TopLevelTypes = new(StringComparer.Ordinal)
    {
        "filter", "reverb", "compressor", "chorus", "distortion", "delay", "dualdelay", "limiter"
    };
}
