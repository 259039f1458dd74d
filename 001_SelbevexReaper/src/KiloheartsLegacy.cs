/*
 * Turns a legacy Kilohearts plugin state (Multipass or Phase Plant) from a REAPER VST block into a
 * JSON model, then has KiloheartsSnapin.FromModel build the semantic object from it. ReadContainer
 * picks the byte array, Header finds the preset header and the absolute offset where settings
 * start, and Multipass or PhasePlant read fixed offsets from that start. After the fixed settings
 * they walk the snapin lists one after another, and Phase Plant then reads a tail of
 * length-prefixed items. Wrap assembles the result. Decoding failures show up as ArgumentException
 * from I32, Str or SnapinList, and ReadContainer, Header, TailItems and DataSlot catch them and
 * fall back to null or empty data.
 */
using System.Text.Json.Nodes;

namespace Selbevex.Reaper;

/// <summary>A Kilohearts state from the 1.3-era VST3 representation, promoted to the current
/// semantic model. Multipass 1058 and Phase Plant representations 1038, 1040 and 1042 are
/// read; other versions stay opaque.
/// Null means the bytes are not a layout this reader understands; the caller keeps the opaque
/// blob.</summary>
public static class KiloheartsLegacy
{
    // ----- layout probed from old Kilohearts.dll across representations -----

    // Multipass.
    const int MpSplits = 0, MpSnakeFps = 16, MpLanes = 20, MpLaneStride = 28, MpLaneCount = 7;
    /// <summary>
    /// Eight macro floats at settings + 216 + 4k, with k from 0 to 7.
    /// </summary>
    const int MpMacros = 216; // 8 f32s
    const int MpNumModulations = 436;
    const int MpModulatorTypes = 2516; // 0x9D4
    const int MpModulatorStride = 188;
    /// <summary>
    /// Settings-relative offset where the seven per-lane snapin lists begin, one after another.
    /// </summary>
    const int MpSnapinLists = 10464;

    // Phase Plant.
    const int PpModulations = 0, PpModulationStride = 12; // u32 source, u32 target, f32 amount
    /// <summary>
    /// The lanes are read at 1216, 1232 and 1248; the target u32 is the fourth word, read at lane +
    /// 12.
    /// </summary>
    const int PpLanes = 1216, PpLaneStride = 16; // u32 enabled, f32 gain, f32 mix, u32 target
    const int PpMacros = 1264;
    const int PpModulators = 1296, PpModulatorStride = 112;
    /// <summary>
    /// Voice block: pitch f32 at +0, polyphony i32 at +4, monophonic mode at +8, glide enabled at
    /// +12, glide auto at +16, glide time at +20.
    /// </summary>
    const int PpModWheel = 4880, PpVoice = 4884, PpModules = 4908, PpModuleStride = 200;
    /// <summary>
    /// Settings-relative length of the fixed container per Phase Plant version. The snapin lists
    /// start right after it, and a version missing here makes PhasePlant return null.
    /// </summary>
    static readonly IReadOnlyDictionary<int, int> PpSnapinLists = new Dictionary<int, int>
    {
        [1038] = 19_636,
        [1040] = 22_836,
        [1042] = 23_476,
    };
    /// <summary>
    /// Number of modulators, modules and skipped tail records; Header also uses it as the minimum
    /// byte count from a probe offset.
    /// </summary>
    const int Slots = 32;

    /// <summary>The state's one settings container (null for other plugins).</summary>
    public static KiloheartsSnapin? ReadContainer(ReaperVstBlock block)
    {
        // Plugins other than these two give null before any bytes are touched.
        ArgumentNullException.ThrowIfNull(block);
        if (KiloheartsSnapin.TypeOfPlugin(block.ShortName) is not "multipass" and not "phase_plant")
            return null;
        // The State bytes are preferred when non-empty; otherwise the Blob is decoded.
        var s = block.State.Length > 0 ? block.State : block.Blob;
        if (Header(s) is not { } h) return null;
        try
        {
            // Any read past the end, including BitConverter's ArgumentOutOfRangeException (an
            // ArgumentException) and SnapinList's rejection, is caught below so that the caller
            // gets null.
            return KiloheartsSnapin.TypeOfPlugin(block.ShortName) == "multipass"
                ? Multipass(s, h) : PhasePlant(s, h);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Version, metadata and the container's start, probed at offsets 8, 4 and 0.</summary>
    internal static LegacyHeader? Header(byte[] s)
    {
        // Offsets are tried in the order 8, 4, 0, and the first one whose words at +0 and +8 read
        // 6 and 1 and whose rest decodes wins. The layout from there is: version i32 at +4,
        // metadata string at +12, name string, path count, path strings, one flag byte, and a
        // container kind i32 that must equal 1.
        foreach (var at in new[] { 8, 4, 0 })
        {
            if (s.Length < at + Slots || BitConverter.ToInt32(s, at) != 6
                || BitConverter.ToInt32(s, at + 8) != 1) continue;
            try
            {
                var version = BitConverter.ToInt32(s, at + 4);
                // PpModulationStride is 12 here, which is the metadata string's offset past the
                // three leading i32 words.
                var o = at + PpModulationStride;
                var meta = Str(s, ref o);
                var name = Str(s, ref o);
                var count = I32(s, o);
                o += 4;
                // A path count outside 0-16 moves on to the next probe offset instead of failing
                // the whole read.
                if (count is < 0 or > 16) continue;
                var path = new string[count];
                for (var i = 0; i < count; i++) path[i] = Str(s, ref o);
                o++; // factory flag
                if (I32(s, o) != 1) continue;
                o += 4; // container kind
                var (author, desc) = Meta(meta);
                // Settings is the absolute index just past the container kind; every layout
                // constant below is relative to it.
                return new LegacyHeader(version, author, desc, name, path, o);
            }
            catch (ArgumentException)
            {
                // An overrun while reading strings rejects only this probe offset.
                continue;
            }
        }
        return null;
    }

    static (string Author, string Description) Meta(string meta)
    {
        // JSON starts at the first '{' and any prefix is ignored. With no brace, a parse error or
        // non-string values, the author and description fall back to "".
        var json = meta.IndexOf('{');
        if (json < 0) return ("", "");
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(meta[json..]);
            string Get(string key) => doc.RootElement.TryGetProperty(key, out var v)
                && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : "";
            return (Get("author"), Get("description"));
        }
        catch (System.Text.Json.JsonException)
        {
            return ("", "");
        }
    }

    // ----- Multipass -----

    static KiloheartsSnapin? Multipass(byte[] s, LegacyHeader h)
    {
        // Only version 1058 is understood; other versions stay opaque.
        if (h.Version != 1058) return null;
        var s0 = h.Settings;
        // This checks the bytes up to the start of the snapin lists plus one lane stride.
        // SnapinList checks the lists themselves as it walks them.
        if (s.Length < s0 + MpSnapinLists + MpLaneStride) return null;
        var model = new JsonObject { ["$type"] = "multipass" };
        // Four split frequencies are read as floats at settings + 0, 4, 8 and 12.
        for (var i = 0; i < 4; i++)
            model[$"split_{i + 1}_frequency"] = F(s, s0 + 4 * i);
        model["snake_fps"] = F(s, s0 + 16);
        // at advances through the seven lane snapin lists in lane order, so each lane's list
        // starts where the previous lane's list ended.
        var at = s0 + MpSnapinLists;
        var lanes = new JsonArray();
        for (var l = 0; l < MpLaneCount; l++)
        {
            // 28-byte lane: enabled i32, gain at +4, pan at +8, mix at +12, post at +16, mute at
            // +20, solo at +24. For example, lane 2 starts at settings + 20 + 56 = settings + 76.
            var o = s0 + MpLanes + l * MpLaneStride;
            var post = Lane(I32(s, o) != 0, F(s, o + 4), F(s, o + 8), F(s, o + 12),
                I32(s, o + 20) != 0, I32(s, o + 24) != 0, "");
            post["post"] = F(s, o + 16);
            post["snapins"] = SnapinList(s, ref at);
            lanes.Add(post);
        }
        model["lanes"] = lanes;
        var macros = new JsonArray();
        for (var k = 0; k < 8; k++)
            macros.Add(new JsonObject { ["value"] = F(s, s0 + MpMacros + 4 * k), ["name"] = $"Macro {k + 1}" });
        model["macros"] = macros;
        model["globals"] = new JsonObject
        {
            ["numModulations"] = Num(I32(s, s0 + MpNumModulations)),
        };
        var modulators = new JsonArray();
        for (var i = 0; i < Slots; i++)
        {
            // Only the type word of each 188-byte modulator is read; for example, slot 1 is at
            // settings + 2704, and type 5 becomes "modulator_5" while 0 becomes "none".
            var k = I32(s, s0 + MpModulatorTypes + i * MpModulatorStride);
            modulators.Add(new JsonObject
            {
                ["type"] = k == 0 ? "none" : "modulator_" + k.ToString(System.Globalization.CultureInfo.InvariantCulture),
            });
        }
        model["modulators"] = modulators;
        // Multipass carries no embedded resources, so the dictionary is empty.
        return Wrap(model, h, new Dictionary<string, byte[]>());
    }

    // ----- target paths -----

    /// <summary>1.3 modulation target path for a global parameter id; null where the id is not
    /// resolved.</summary>
    public static JsonArray? TargetPath(int id)
    {
        // A negative id with bit 15 set encodes a module and a member in its low 15 bits as module
        // * 16 + member. For example, low bits 0x23 = 35 give module 2 and member 3, so the path
        // is voice/modules/2/oscillator/level.
        if (id < 0 && (id & 0x8000) != 0)
        {
            var g = System.Math.DivRem(id & 0x7FFF, 16, out var c);
            string[]? leaf = c switch
            {
                0 => ["oscillator", "frequency"],
                1 => ["oscillator", "pitch"],
                2 => ["oscillator", "phase_offset"],
                3 => ["oscillator", "level"],
                4 => ["filter", "cutoff"],
                6 => ["distortion", "drive"],
                7 => ["mix", "input_dummy"],
                _ => null,
            };
            // Members 5 and 8-15 have no mapping, so they give null.
            if (leaf is null) return null;
            return new JsonArray(["voice", "modules", Num(g), .. leaf]);
        }
        // Per-module member targets: module g owns 52-id group globals 1343+52g+(0..37,39..46).
        if (id >= 1343 && id < 3007)
        {
            // Member c below 38 maps to record offset 12 + 4c, and members 39-46 shift down by
            // one. For example, id 1539 gives module 3 and c = 40, which maps to offset 168,
            // output.envelope attack. Offsets 0-8 (type, index, enabled) are never reached.
            var g = System.Math.DivRem(id - 1343, 52, out var c);
            if (c == 38 || c > 46) return null; // unmeasured members
            var offset = PpModulationStride + 4 * (c < 38 ? c : c - 1);
            // FirstOrDefault yields a default Field whose Name is null when no field sits at that
            // offset; the pattern turns that case into null.
            if (ModuleFields.FirstOrDefault(x => x.Offset == offset) is not { Name: not null } field) return null;
            return FieldPath("voice", "modules", Num(g), field);
        }
        // Each of the 32 modulators occupies 28 consecutive global ids, one per 4-byte field
        // of its record.
        if (id >= 435 && id < 1331)
        {
            // For example, id 471 gives modulator 1 and r = 8, so offset 32 maps to
            // modulators/1/rate/rate. r = 23 and r = 24 (offsets 92 and 96) have no field and give
            // null.
            var g = System.Math.DivRem(id - 435, 28, out var r);
            if (ModulatorFields.FirstOrDefault(x => x.Offset == 4 * r) is not { Name: not null } field) return null;
            return FieldPath("modulators", Num(g), null, field);
        }
        if (id >= 427 && id < 435)
            return new JsonArray(["macros", Num(id - 427), "value"]);
        // Ids 413-426 come in groups of five per lane, and only the first two of each group
        // resolve. For example, 419 gives lane 1, remainder 1, so the path is lanes/1/mix.
        if (id >= 413 && id < 427)
        {
            var l = System.Math.DivRem(id - 413, 5, out var fth);
            return fth switch
            {
                0 => new JsonArray(["lanes", Num(l), "gain"]),
                1 => new JsonArray(["lanes", Num(l), "mix"]),
                _ => null,
            };
        }
        return id switch
        {
            1333 => new JsonArray("voice", "pitch"),
            1338 => new JsonArray("voice", "glide_time"),
            _ => null,
        };
    }

    /// <summary>1.3 modulation source path: 0-7 macros, 8-39 modulators, 40 the mod wheel, and
    /// module sources in the high-bit ordinal block; null otherwise.</summary>
    public static JsonArray? SourcePath(int id)
    {
        if (id >= 0 && id < 8) return new JsonArray("macros", Num(id), "modulation_source");
        if (id >= 8 && id < 40) return new JsonArray("modulators", Num(id - 8), "modulation_source");
        if (id == 40) return new JsonArray("midi", "midi_mod_wheel_modulation_source", "modulation_source");
        // Only the low 16 bits are used for module sources. Bit 15 must be set and bits 0-3 must
        // be zero, and bits 4-14 give the module; for example, 0x8030 gives module 3.
        var low = id & 0xFFFF;
        if ((low & 0x8000) != 0 && (low & 15) == 0)
            return new JsonArray("voice", "modules", Num((low & 0x7FFF) >> 4), "modulation_source");
        return null;
    }

    // ----- Phase Plant -----

    static KiloheartsSnapin? PhasePlant(byte[] s, LegacyHeader h)
    {
        // Unmeasured Phase Plant layouts do not enter this path.
        if (!PpSnapinLists.TryGetValue(h.Version, out var listBytes)) return null;
        var s0 = h.Settings;
        // For example, version 1040 puts the container end at settings + 22836. The first lane's
        // snapin list begins there.
        var containerEnd = s0 + listBytes;
        if (s.Length < containerEnd + PpModulationStride) return null; // at least one modulation row
        var m = new JsonObject { ["$type"] = "phase_plant" };
        var at = containerEnd;
        // Three lanes.
        var lanes = new JsonArray();
        // Three 16-byte lanes. Phase Plant stores no pan, mute or solo, so these are fixed at "0",
        // false and false. The target word indexes lane.target, so 0 gives lane_2, 1 gives master
        // and 2 gives lane_1.
        foreach (var o in new[] { s0 + PpLanes, s0 + PpLanes + 16, s0 + PpLanes + 32 })
        {
            var l = Lane(I32(s, o) != 0, F(s, o + 4), "0", F(s, o + 8), false, false,
                Choice("lane.target", I32(s, o + PpModulationStride)));
            // After the third list, at points at the tail that TailItems decodes.
            l["snapins"] = SnapinList(s, ref at);
            lanes.Add(l);
        }
        m["lanes"] = lanes;
        // items is null when the tail does not decode as exactly 520 items. Then names become ""
        // and the curve, sample and wavetable data are left empty or unset.
        var items = TailItems(s, at);
        string Name(int item) => items is not null && item < items.Count
            ? System.Text.Encoding.UTF8.GetString(items[item]) : "";
        // Macro names live at items 96-103.
        var macros = new JsonArray();
        for (var k = 0; k < 8; k++)
            macros.Add(new JsonObject
            {
                ["value"] = F(s, s0 + PpMacros + 4 * k),
                ["name"] = Name(96 + k),
                ["range_mode"] = "unipolar",
            });
        m["macros"] = macros;
        // Only the mod-wheel source amount is read.
        m["midi"] = new JsonObject
        {
            ["midi_mod_wheel_modulation_source"] = new JsonObject { ["value"] = F(s, s0 + PpModWheel) },
        };
        var modulators = new JsonArray();
        for (var i = 0; i < Slots; i++)
        {
            var o = s0 + PpModulators + i * PpModulatorStride;
            // Passing containerEnd as the bound keeps a field from reading bytes that belong to
            // the snapin lists.
            var j = Record(s, o, ModulatorFields, "modulator", containerEnd);
            // The preset name comes from tail item 32+i and the path from item 136+i.
            j["preset_name"] = Name(Slots + i);
            j["preset_path"] = Name(136 + i);
            // Child reuses the "lfo" object that Record may already have made for lfo.phase_offset
            // and lfo.one_shot.
            var lfo = Child(j, "lfo");
            lfo["curve"] = new JsonObject
            {
                ["$type"] = "data_slot",
                ["data"] = items is null ? new JsonObject() : Curve(items[264 + 2 * i]),
            };
            modulators.Add(j);
        }
        m["modulators"] = modulators;
        var voice = new JsonObject
        {
            ["pitch"] = F(s, s0 + PpVoice),
            ["polyphony_voices"] = Num(I32(s, s0 + PpVoice + 4)),
            ["monophonic_mode"] = Choice("voice.monophonic_mode", I32(s, s0 + PpVoice + 8)),
            ["glide_enabled"] = Flag(I32(s, s0 + PpVoice + 12)),
            ["glide_auto"] = Flag(I32(s, s0 + PpVoice + 16)),
            ["glide_time"] = F(s, s0 + PpVoice + 20),
        };
        var resources = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var modules = new JsonArray();
        for (var i = 0; i < Slots; i++)
        {
            var o = s0 + PpModules + i * PpModuleStride;
            // Module i's 200-byte record starts at settings + 4908 + 200i; for example, module 31
            // spans settings + 11108 to settings + 11308.
            var j = Record(s, o, ModuleFields, "module", containerEnd);
            // Module i owns cell i of each extension table. Set only when its four bytes lie
            // inside this representation.
            foreach (var x in ModuleExtensions)
            {
                // For example, filter slope for module 5 is at settings + 12516 + 20 = settings +
                // 12536.
                var cell = s0 + x.Offset + 4 * i;
                if (cell + 4 <= containerEnd) Set(j, x, s, cell, "module");
            }
            // The names come from tail items i, 64+i and 104+i, or "" when there is no tail.
            Child(j, "sampler")["sample_name"] = Name(i);
            Child(j, "group")["group_name"] = Name(64 + i);
            Child(j, "wavetable")["wavetable_name"] = Name(104 + i);
            if (items is not null)
            {
                // The sample and wavetable slots are tail items 328 + 2i and 329 + 2i. Embedded
                // bytes are stored under the name given here, such as legacy_sample_0.flac.
                Child(j, "sampler")["sample"] = DataSlot(items[328 + 2 * i],
                    $"legacy_sample_{i}.flac", "sample_reference", resources);
                Child(j, "wavetable")["wavetable"] = DataSlot(items[329 + 2 * i],
                    $"legacy_wavetable_{i}.flac", "wavetable_reference", resources);
            }
            modules.Add(j);
        }
        voice["modules"] = modules;
        m["voice"] = voice;
        var numModulations = I32(s, s0); // globals leads the settings: count, then 12-byte rows
        var routes = new JsonArray();
        // A count outside 0-256 leaves the routing list empty instead of rejecting the state.
        if (numModulations is >= 0 and <= 256)
        {
            for (var i = 0; i < numModulations; i++)
            {
                // Row i starts at settings + 4 + 12i; for example, row 2 starts at settings + 28.
                var o = s0 + 4 + i * PpModulationStride;
                // Rows that would cross the container end stop the loop, and numModulations then
                // reports the number of rows actually read.
                if (o + PpModulationStride > containerEnd) break;
                var source = I32(s, o);
                var target = I32(s, o + 4);
                // The amount is read with BitConverter instead of F, so a non-finite value is not
                // replaced by "0".
                routes.Add(Routing(source, target, BitConverter.ToSingle(s, o + 8)));
            }
        }
        m["globals"] = new JsonObject
        {
            ["numModulations"] = Num(routes.Count),
            ["modulations"] = routes,
        };
        return Wrap(m, h, resources);
    }

    static JsonObject Routing(int source, int target, float amount)
    {
        // The arithmetic shift keeps the sign of the high half. Member 0xFFFF makes the high half
        // a global id for TargetPath, with module "local". 0xFFFD makes it a modulation index. Any
        // other member gives path parameter_<high> with the member as module; for example,
        // 0x00050002 gives parameter_5 and module "2".
        var lane = target >> 16;
        var member = target & 0xFFFF;
        var destination = member == 0xFFFF ? Ref(TargetPath(lane), "local")
            : member == 0xFFFD
                ? new JsonObject { ["module"] = "modulation", ["index"] = Num(lane) }
                : Ref(new JsonArray("parameter_" + lane.ToString(System.Globalization.CultureInfo.InvariantCulture)), Num(member));
        return new JsonObject
        {
            ["target"] = destination,
            ["source"] = Ref(SourcePath(source >> 16), null),
            ["amount"] = amount.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            ["curve"] = "0",
            ["enabled"] = "true",
        };
    }

    // 32 skipped records, then exactly 520 length-prefixed items filling the rest:
    //   0+i     sampler sample name
    //   32+i    modulator preset name
    //   64+i    module group name
    //   96+k    macro name
    //   104+i   wavetable name
    //   136+i   modulator preset path
    //   264+2i  lfo curve data slot
    //   328+2i  sampler sample data slot
    //   329+2i  wavetable data slot
    static List<byte[]>? TailItems(byte[] s, int at)
    {
        try
        {
            // Each of the 32 skipped records is an i32 followed by a length-prefixed string.
            for (var i = 0; i < Slots; i++) { at += 4; Str(s, ref at); }
            var items = new List<byte[]>(520);
            while (at + 4 <= s.Length)
            {
                var n = I32(s, at);
                // The long arithmetic keeps a huge length from wrapping past the bounds check.
                if (n < 0 || at + 4L + n > s.Length) return null;
                items.Add(s.AsSpan(at + 4, n).ToArray());
                at += 4 + n;
            }
            // Leftover bytes, even one to three of them, or any count other than 520 make the
            // whole tail null.
            return items.Count == 520 && at == s.Length ? items : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Curve data slot: state byte 1, a point count at 5, then 20-byte points
    /// (x, y, st, et, and a type where 1 is sharp).</summary>
    static JsonObject Curve(byte[] item)
    {
        // Bytes 1-4 are not read. For example, two points need 9 + 40 = 49 bytes, and point i
        // starts at byte 9 + 20i.
        if (item.Length < 9 || item[0] != 1) return new JsonObject();
        var n = I32(item, 5);
        if (n < 0 || 9L + 20L * n > item.Length) return new JsonObject();
        var points = new JsonArray();
        for (var i = 0; i < n; i++)
        {
            var o = 9 + 20 * i;
            var point = new JsonObject
            {
                ["x"] = F(item, o), ["y"] = F(item, o + 4), ["st"] = F(item, o + 8), ["et"] = F(item, o + 12),
            };
            // Any type other than 1 leaves the point without a mode key.
            if (I32(item, o + 16) == 1) point["mode"] = "sharp";
            points.Add(point);
        }
        return new JsonObject { ["$type"] = "segmented_curve", ["segments"] = points };
    }

    static JsonObject DataSlot(byte[] item, string resourceName, string kind,
        Dictionary<string, byte[]> resources)
    {
        var slot = new JsonObject { ["$type"] = "data_slot" };
        if (item.Length < 9 || item[0] != 1)
        {
            slot["data"] = new JsonObject();
            return slot;
        }
        try
        {
            // Layout: state byte 0, version i32 at 1, path string at 5, one extra byte when the
            // version is 3 or more, then an optional length-prefixed payload.
            var version = I32(item, 1);
            var o = 5;
            var path = Str(item, ref o);
            if (version >= 3) o++;
            var data = new JsonObject { ["$type"] = kind, ["edited"] = "false" };
            // A non-empty path is split on '/' into path entries, and any embedded payload is then
            // not read.
            if (path.Length > 0)
                data["path"] = new JsonArray(path.Split('/').Select(p => (JsonNode)p).ToArray());
            else if (o + 4 <= item.Length)
            {
                var n = I32(item, o);
                // Only a positive length that fits in the item produces a resource; otherwise data
                // carries only its type and edited flag.
                if (n > 0 && o + 4L + n <= item.Length)
                {
                    resources[resourceName] = item.AsSpan(o + 4, n).ToArray();
                    data["resource"] = new JsonObject
                    {
                        ["$type"] = "resource_reference",
                        ["path"] = resourceName,
                    };
                }
            }
            slot["data"] = data;
        }
        catch (ArgumentException)
        {
            // A string overrun keeps the slot but clears its data.
            slot["data"] = new JsonObject();
        }
        return slot;
    }

    // ----- shared -----

    /// <summary>A count, then per snapin a reversed four-character type id and pad, a path
    /// string, an i16 instance id, a u32 record size and the record.
    /// Advances <paramref name="at"/> past the list; throws if it does not decode.</summary>
    static JsonObject SnapinList(byte[] s, ref int at)
    {
        var count = I32(s, at);
        at += 4;
        // Counts outside 0-64 reject the whole list, which rejects the whole state through
        // ReadContainer.
        if (count is < 0 or > 64) throw new ArgumentException("not a snapin list");
        var snapins = new JsonArray();
        for (var k = 0; k < count; k++)
        {
            if (at + 8 > s.Length) throw new ArgumentException("not a snapin");
            // The four ASCII bytes are reversed (for example, "abcd" becomes "dcba") and a further
            // four bytes are skipped with them.
            var typeId = new string(System.Text.Encoding.ASCII.GetString(s, at, 4).Reverse().ToArray());
            at += 8;
            // The path string is read only to step past it.
            Str(s, ref at);
            if (at + 6 > s.Length) throw new ArgumentException("not a snapin");
            var instance = BitConverter.ToInt16(s, at);
            var size = I32(s, at + 2);
            at += 6;
            if (size < 0 || at + (long)size > s.Length) throw new ArgumentException("not a snapin");
            var j = new JsonObject
            {
                ["type_id"] = typeId,
                ["$type"] = "snapin_instance",
                ["instance_id"] = Num(instance),
            };
            // A snapin keeps its state only when its type id is known and its record decodes;
            // otherwise only the id and instance are kept.
            if (KiloheartsSnapin.SnapinTypes.TryGetValue(typeId, out var type)
                && KiloheartsSnapin.ReadLegacyRecord(s, at, size, type) is { } settings)
            {
                var model = new JsonObject { ["$type"] = type };
                foreach (var (key, value) in settings.Values) model[key] = value;
                model["defaults"] = new JsonObject
                {
                    ["enabled"] = settings.Enabled ? "true" : "false",
                    ["$type"] = "defaults",
                };
                if (settings.SettingsUnread) model["legacy_settings_unread"] = "true";
                j["state"] = new JsonObject
                {
                    ["preset"] = new JsonObject { ["name"] = settings.PresetName },
                    ["model"] = model,
                };
            }
            snapins.Add(j);
            // at moves by the declared size whether or not the record decoded, so the next snapin
            // stays aligned.
            at += size;
        }
        return new JsonObject { ["$type"] = "snapin_list", ["snapins"] = snapins };
    }

    static JsonObject Lane(bool enabled, string gain, string pan, string mix, bool mute, bool solo,
        string target)
    {
        // All values are strings, matching what F, Num and Flag produce.
        var j = new JsonObject
        {
            ["gain"] = gain, ["enabled"] = enabled ? "true" : "false", ["mute"] = mute ? "true" : "false",
            ["pan"] = pan, ["mix"] = mix, ["solo"] = solo ? "true" : "false",
            ["$type"] = "lane",
        };
        // Only Phase Plant lanes carry a target.
        if (target.Length > 0) j["target"] = target;
        return j;
    }

    /// <summary>Decodes each field whose four bytes end at or before <paramref name="end"/>.</summary>
    static JsonObject Record(byte[] s, int o, Field[] fields, string owner, int end)
    {
        // A field is skipped, not defaulted, when its bytes pass end.
        var record = new JsonObject();
        foreach (var field in fields)
            if (o + field.Offset + 4 <= end) Set(record, field, s, o + field.Offset, owner);
        return record;
    }

    static void Set(JsonObject record, Field field, byte[] s, int o, string owner)
    {
        var target = record;
        // A dotted block nests objects; for example, "sampler.loop" writes
        // record.sampler.loop.mode.
        if (field.Block.Length > 0)
            foreach (var part in field.Block.Split('.')) target = Child(target, part);
        // Kinds f, i and b are float, integer and flag. Any other kind (the tables use 'e') is
        // looked up in Choices under block.name, or owner.name when the block is empty, such as
        // "module.type".
        target[field.Name] = field.Kind switch
        {
            'f' => F(s, o),
            'i' => Num(I32(s, o)),
            'b' => Flag(I32(s, o)),
            _ => Choice(field.Block.Length > 0 ? field.Block + "." + field.Name : owner + "." + field.Name, I32(s, o)),
        };
    }

    static JsonObject Child(JsonObject parent, string name)
    {
        // Returns the existing object, so fields from several table entries share one block. A
        // non-object value under that name is replaced.
        if (parent[name] is JsonObject x) return x;
        var node = new JsonObject();
        parent[name] = node;
        return node;
    }

    static KiloheartsSnapin? Wrap(JsonObject model, LegacyHeader h,
        IReadOnlyDictionary<string, byte[]> resources)
    {
        // The model is serialized and parsed again because FromModel takes a JsonElement. Clone
        // keeps the element valid after the document is disposed.
        var content = new JsonObject
        {
            ["meta"] = new JsonObject { ["author"] = h.Author, ["description"] = h.Description },
            ["preset"] = new JsonObject { ["name"] = h.Name, ["path"] = string.Join("/", h.Path) },
            ["model"] = model,
        }.ToJsonString();
        using var doc = System.Text.Json.JsonDocument.Parse(content);
        var root = doc.RootElement.Clone();
        var semanticModel = KiloheartsSnapin.FromModel(root.GetProperty("model"), root);
        // A model that FromModel rejects makes the whole read null.
        if (semanticModel is null) return null;
        return new KiloheartsSnapin
        {
            Type = semanticModel.Type,
            Values = semanticModel.Values,
            Model = semanticModel.Model,
            PresetName = h.Name,
            Author = h.Author,
            Legacy = true,
            Resources = resources,
        };
    }

    /// <summary>
    /// Unknown keys and out-of-range indexes give "unknown_&lt;index&gt;"; for example, lane.target
    /// 5 gives "unknown_5".
    /// </summary>
    static string Choice(string key, int index) =>
        Choices.TryGetValue(key, out var values) && index >= 0 && index < values.Length
            ? values[index] : "unknown_" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);

    static string F(byte[] s, int o)
    {
        // Non-finite floats become "0", and finite ones use round-trip formatting so the value
        // parses back exactly.
        var v = BitConverter.ToSingle(s, o);
        return float.IsFinite(v) ? v.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "0";
    }

    static string Num(int v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
    static string Flag(int v) => v == 0 ? "false" : "true";

    static int I32(byte[] s, int o)
    {
        // The explicit check turns overruns into ArgumentException, which each decoding path
        // catches.
        if (o < 0 || o + 4 > s.Length) throw new ArgumentException("past the end");
        return BitConverter.ToInt32(s, o);
    }

    /// <summary>u32 length + UTF-8 (<c>TriviallySerialisedString</c>).</summary>
    static string Str(byte[] s, ref int at)
    {
        var n = I32(s, at);
        // Lengths above 1 MiB (1 << 20 bytes) are rejected as not being a string.
        if (n < 0 || n > 1 << 20 || at + 4L + n > s.Length) throw new ArgumentException("not a string");
        var v = System.Text.Encoding.UTF8.GetString(s, at + 4, n);
        at += 4 + n;
        return v;
    }

    /// <summary>
    /// Settings is an absolute index into the state bytes, not an offset from the header.
    /// </summary>
    internal sealed record LegacyHeader(int Version, string Author, string Description,
        string Name, string[] Path, int Settings);

    /// <summary>
    /// Block is a dotted path of nested objects, and may be empty. Offset is relative to the record
    /// or table start. Kind selects how Set decodes the four bytes.
    /// </summary>
    internal readonly record struct Field(string Block, string Name, int Offset, char Kind);

    // Phase Plant module record fields, by offset within the 200-byte record.
    internal static readonly Field[] ModuleFields =
    [
        new("", "type", 0, 'e'),
        new("", "index", 4, 'i'),
        new("", "enabled", 8, 'b'),
        new("oscillator", "pitch", 12, 'f'), // semitones
        new("oscillator", "harmonic", 16, 'f'),
        new("oscillator", "frequency", 20, 'f'),
        new("oscillator", "level", 24, 'f'),
        new("oscillator", "phase_offset", 28, 'f'),
        new("oscillator", "phase_jitter", 32, 'f'),
        new("unison", "voices", 36, 'i'),
        new("unison", "detune", 40, 'f'),
        new("unison", "spread", 44, 'f'),
        new("unison", "blend", 48, 'f'),
        new("sampler", "base_pitch", 52, 'f'),
        new("sampler", "start_pos", 56, 'f'),
        new("sampler.loop", "mode", 60, 'e'),
        new("sampler.loop", "start", 64, 'f'),
        new("sampler.loop", "length", 68, 'f'),
        new("sampler.loop", "crossfade", 72, 'f'),
        new("wavetable", "frame", 76, 'f'),
        new("wavetable", "bandlimit", 80, 'f'),
        new("analog", "waveform", 84, 'e'),
        new("analog", "sync", 88, 'f'),
        new("analog", "pulse_width", 92, 'f'),
        new("noise", "type", 96, 'e'),
        new("noise", "slope", 100, 'f'),
        new("noise", "stereo", 104, 'f'),
        new("noise", "seed", 108, 'e'),
        new("filter", "type", 112, 'e'),
        new("filter", "cutoff", 116, 'f'),
        new("filter", "q", 120, 'f'),
        new("filter", "gain", 124, 'f'),
        new("distortion", "type", 128, 'e'),
        new("distortion", "drive", 132, 'f'),
        new("distortion", "bias", 136, 'f'),
        new("distortion", "mix", 140, 'f'),
        new("mix", "invert", 144, 'b'),
        new("mix", "level", 148, 'f'),
        new("output", "gain", 152, 'f'),
        new("output", "pan", 156, 'f'),
        new("output", "target", 160, 'e'),
        new("output.envelope", "delay", 164, 'f'),
        new("output.envelope", "attack", 168, 'f'),
        new("output.envelope", "attack_curve", 172, 'f'),
        new("output.envelope", "hold", 176, 'f'),
        new("output.envelope", "decay", 180, 'f'),
        new("output.envelope", "decay_falloff", 184, 'f'),
        new("output.envelope", "sustain", 188, 'f'),
        new("output.envelope", "release", 192, 'f'),
        new("output.envelope", "release_falloff", 196, 'f'),
    ];

    // Per-module tables after the settings start: module i's cell lies at offset + 4i
    // (each Set checks its own bounds).
    internal static readonly Field[] ModuleExtensions =
    [
        new("filter", "slope", 12516, 'i'),
        new("unison", "enabled", 13292, 'b'),
        new("unison", "mode", 13028, 'e'),
        new("sampler.loop", "enabled", 13424, 'b'),
        new("distortion", "spread", 12644, 'f'),
    ];

    // Phase Plant modulator record fields, by offset within the 112-byte record. "curve" is a
    // data slot, set separately.
    internal static readonly Field[] ModulatorFields =
    [
        new("", "type", 0, 'e'),
        new("", "index", 4, 'i'),
        new("", "enabled", 8, 'b'),
        new("", "input_a", 12, 'f'),
        new("", "input_b", 16, 'f'),
        new("", "depth", 20, 'f'),
        new("", "retrigger", 24, 'b'),
        new("", "range_mode", 28, 'e'),
        new("rate", "rate", 32, 'f'),
        new("rate", "rate_numerator", 36, 'i'),
        new("rate", "rate_denominator", 40, 'e'),
        new("rate", "sync_mode", 44, 'e'),
        new("envelope", "delay", 48, 'f'),
        new("envelope", "attack", 52, 'f'),
        new("envelope", "attack_curve", 56, 'f'),
        new("envelope", "hold", 60, 'f'),
        new("envelope", "decay", 64, 'f'),
        new("envelope", "decay_falloff", 68, 'f'),
        new("envelope", "sustain", 72, 'f'),
        new("envelope", "release", 76, 'f'),
        new("envelope", "release_falloff", 80, 'f'),
        new("lfo", "phase_offset", 84, 'f'), // 0-1
        new("lfo", "one_shot", 88, 'b'),
        new("random", "smoothness", 100, 'f'),
        new("random", "jitter", 104, 'f'),
        new("random", "chaos", 108, 'f'),
    ];

    // 1.3 enum value orders, keyed by block and field name.
    internal static readonly IReadOnlyDictionary<string, string[]> Choices = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["module.type"] = new[] { "none", "group", "analog_generator", "noise_generator",
            "sampler_generator", "wavetable_generator", "distortion_fx", "filter_fx",
            "aux_util", "mix_util", "env_output", "curve_output", "granular_generator",
            "nonlinear_filter_fx" },
        ["sampler.loop.mode"] = new[] { "off", "infinite", "sustain", "ping_pong", "reverse" },
        ["analog.waveform"] = new[] { "saw", "pulse", "triangle", "sine" },
        ["noise.type"] = new[] { "sloped", "sample_and_hold", "smooth" },
        ["noise.seed"] = new[] { "stable", "random" },
        ["filter.type"] = new[] { "low_pass", "band_pass", "high_pass", "notch", "low_shelf", "peak", "high_shelf" },
        ["distortion.type"] = new[] { "overdrive", "saturate", "foldback", "sine", "hardclip", "quantize" },
        ["output.target"] = new[] { "none_legacy", "lane_0", "lane_1", "lane_2", "master", "sideband" },
        ["unison.mode"] = new[] { "zap", "balanced", "even", "chord_octave", "chord_fifth", "chord_minor", "chord_major", "chord_7", "chord_m7", "chord_maj7", "chord_sus2", "chord_sus4", "chord_aug", "chord_dim", "chord_power", "linear", "exponential", "shepard" },
        ["modulator.type"] = new[] { "none", "envelope", "lfo", "midi_note", "midi_velocity", "midi_pressure", "midi_after_touch", "utility_multiply", "random", "utility_max", "utility_min", "curve", "audio_follower", "midi_cc", "pitch_tracker", "slew_limiter", "trigger", "utility_remap", "mpe_timbre", "utility_sample_hold", "lfo_table" },
        ["modulator.range_mode"] = new[] { "unipolar", "bipolar", "inverted" },
        ["rate.rate_denominator"] = KiloheartsSnapin.DelayDenominators,
        ["rate.sync_mode"] = new[] { "free", "sync" },
        ["voice.monophonic_mode"] = new[] { "legato", "retrig" },
        ["lane.target"] = new[] { "lane_2", "master", "lane_1" },
    };

    /// <summary>
    /// For example, modulators, 1, null and rate.rate give the path modulators/1/rate/rate.
    /// </summary>
    internal static JsonArray FieldPath(string a, string b, string? c, Field field)
    {
        var path = new JsonArray(a, b);
        if (c is not null) path.Add(c);
        if (field.Block.Length > 0)
            foreach (var part in field.Block.Split('.')) path.Add(part);
        path.Add(field.Name);
        return path;
    }

    internal static JsonObject Ref(JsonArray? path, string? module)
    {
        var reference = new JsonObject();
        if (module is not null) reference["module"] = module;
        // A null path becomes an empty entries array, so every reference carries a path object.
        reference["path"] = new JsonObject { ["$type"] = "item_path", ["entries"] = path ?? new JsonArray() };
        return reference;
    }
}
