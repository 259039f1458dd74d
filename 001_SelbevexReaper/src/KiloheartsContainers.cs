using System.Globalization;
using System.Text.Json;
using Selbevex.Audio;
using Selbevex.Core;

namespace Selbevex.Reaper;

/// <summary>
/// The Kilohearts containers that host other effects: Multipass, Micropass and Phase Plant. Each
/// carries ITS OWN effects and its own modulation, so unlike the simple hosts they are worth the
/// detour.
/// </summary>
public static class KiloheartsContainers
{
    /// <summary>
    /// Multipass has five bands: four splits and a fifth that takes what falls above the highest one.
    /// A lane feeds the band the highest of its split frequencies falls within.
    /// </summary>
    private const int MultipassPreLane = 5;

    /// <summary>
    /// Lane index 6 is the lane after the bands, read only when the array holds at least seven
    /// lanes.
    /// </summary>
    private const int MultipassPostLane = 6;

    /// <summary>
    /// Where a band ends when the splits fall short of that many: the top of the audible range, so the
    /// device's own pass-through top band covers everything above the highest split.
    /// </summary>
    private const float SplitTop = 18000;

    /// <summary>Is this a container this converts inline, rather than as its own track?</summary>
    public static bool IsHost(string type) => type is "multipass" or "micropass" or "phase_plant";

    /// <summary>
    /// Replay a container's own signal network in REAPER.
    /// </summary>
    public static KiloheartsHostConversion? Convert(KiloheartsSnapin host, double bpm) =>
        host.Model is not { } model
            ? null
            : host.Type switch
            {
                "multipass" => Multipass(host, model, bpm),
                "micropass" => SnapHeap(host, model, bpm),
                "phase_plant" => PhasePlant(host, model, bpm),
                _ => null
            };

    // -----------------------------------------------------------------
    // Multipass
    // -----------------------------------------------------------------

    private sealed record Lane(
        int Index,
        bool Enabled,
        bool Mute,
        bool Solo,
        double Gain,
        double Mix,
        double Pan,
        string Target,
        JsonElement Snapins);

    private static List<Lane> Lanes(JsonElement model)
    {
        List<Lane> lanes = [];
        if (!model.TryGetProperty("lanes", out JsonElement array) || array.ValueKind != JsonValueKind.Array)
        {
            return lanes;
        }

        // Index counts every entry in the array, enabled or not, so "lane n" and "band n" messages
        // match the stored order.
        int index = 0;
        foreach (JsonElement lane in array.EnumerateArray())
        {
            // Flags are read as strings: a lane is enabled unless it holds exactly "false", and
            // muted or soloed only when it holds exactly "true". Without a snapin array, Snapins
            // keeps the default element, whose kind is Undefined.
            lanes.Add(new(
                index++,
                Str(lane, "enabled") != "false",
                Str(lane, "mute") == "true",
                Str(lane, "solo") == "true",
                Num(lane, "gain", 1.0),
                Num(lane, "mix", 1.0),
                Num(lane, "pan", 0.0),
                Str(lane, "target"),
                lane.TryGetProperty("snapins", out JsonElement heap) && heap.ValueKind == JsonValueKind.Object && heap.TryGetProperty("snapins", out JsonElement snapins) && snapins.ValueKind == JsonValueKind.Array
                    ? snapins
                    : default));
        }

        return lanes;
    }

    /// <summary>
    /// The effects one lane carries, in their own order - the one order they are heard in.
    /// </summary>
    private static List<ChainDevice> ConvertLane(Lane lane, double bpm, KiloheartsHostConversion into, string where)
    {
        List<ChainDevice> devices = [];
        if (lane.Snapins.ValueKind != JsonValueKind.Array)
        {
            return devices;
        }

        foreach (JsonElement item in lane.Snapins.EnumerateArray())
        {
            // A snapin's own settings live one level down: the HEAP entry holds a `state`, which
            // holds the `model`.
            KiloheartsSnapin? nested = item.TryGetProperty("state", out JsonElement state) &&
                                     state.TryGetProperty("model", out JsonElement model)
                ? KiloheartsSnapin.FromModel(model, state)
                : null;
            // A heap entry without state.model cannot be read as a Kilohearts effect and is
            // reported by its type_id.
            if (nested is null)
            {
                into.LeftOut.Add($"{where}: a plugin hosted inside it ({Str(item, "type_id")})");
                continue;
            }

            // A disabled snapin is dropped without a note, as it is not heard.
            if (!nested.Enabled)
            {
                continue;
            }

            KiloheartsConversion converted = KiloheartsEffects.Convert(nested, bpm);
            string name = KiloheartsEffects.KindName(nested.Type);

            if (converted is null || converted.Refused)
            {
                into.LeftOut.Add($"{where}: {name}" + (converted?.Refused == true
                    ? " (a pitch, gate or glitch effect is not guessed at)"
                    : " (no built-in stand-in)"));
                continue;
            }

            foreach (ChainDevice device in converted.Devices)
            {
                // Lane mix is folded into each device's own mix: a lane at 0.5 over a device at
                // 0.8 gives 0.4. A mix of 0.999 or above counts as full and is left alone.
                if (lane.Mix < 0.999)
                {
                    device.Mix = (float)Math.Clamp(device.Mix * lane.Mix, 0, 1);
                }

                devices.Add(device);
            }

            into.Carried.Add($"{name} ({string.Join(", ", converted.Carried)})");
            if (nested.Flag("legacy_settings_unread", false))
            {
                into.LeftOut.Add($"{where} {name}'s own settings (an older format this does not read; it starts from defaults)");
            }

            foreach (string reason in converted.LeftOut)
            {
                into.LeftOut.Add($"{where} {name}: {reason}");
            }
        }

        // Reported once per lane, and only if the lane produced a device to carry the mix.
        if (devices.Count > 0 && lane.Mix < 0.999)
        {
            into.Carried.Add($"{where} at {KiloheartsEffects.Percent(lane.Mix)} mix, as each device's own mix");
        }

        if (Math.Abs(lane.Pan) > 0.01)
        {
            // A TRACK's pan would pan EVERYTHING the lane does - so it is left here rather than
            // guessed at.
            into.LeftOut.Add($"{where}'s pan");
        }

        return devices;
    }

    private static KiloheartsHostConversion Multipass(KiloheartsSnapin host, JsonElement model, double bpm)
    {
        KiloheartsHostConversion conversion = new() { PresetName = host.PresetName, Author = host.Author };
        List<Lane> lanes = Lanes(model);

        // Only the enabled lanes become bands - the band count is what is heard, not what is
        // configured.
        const int preLane = MultipassPreLane;
        const int postLane = MultipassPostLane;
        List<int> filled = Enumerable.Range(0, Math.Min(preLane, lanes.Count))
            .Where(i => lanes[i].Enabled)
            .ToList();
        // With no enabled band lane, lane 0 still stands in so the device keeps one band. The loop
        // below skips it if it is disabled or absent, leaving that band empty.
        if (filled.Count == 0)
        {
            filled.Add(0);
        }

        // Ascending, because REAPER's bands are what lies between successive splits and a crossover
        // given out of order makes a band that ends where it begins.
        List<float> splits = [];
        // Split k is read from the lane that starts band k, so k starts at 1 and filled[k] is
        // never below 1. With lanes 0, 2 and 3 enabled, split_2 and split_3 are read, falling back
        // to DefaultSplits()[1] and [2], and each is clamped to 20-18000 Hz.
        for (int k = 1; k < filled.Count; k++)
        {
            splits.Add((float)Math.Clamp(host.Number($"split_{filled[k]}_frequency", KorbenModule.DefaultSplits()[filled[k] - 1]), 20, 18000));
        }

        splits.Sort();
        // Copied before padding, so the report lists only the splits the lanes actually set.
        List<float> shown = splits.ToList();

        // The splits the filled lanes leave over sit at the top of the range.
        while (splits.Count < 4)
        {
            splits.Add(SplitTop);
        }

        // Bands are switched on by position, from the bottom: three filled lanes turn on bands 0-2
        // whatever their lane indices.
        bool[] bands = new bool[5];
        for (int k = 0; k < filled.Count; k++)
        {
            bands[k] = true;
        }

        ChainDevice device = KorbenModule.CreateDevice(splits, bands);
        device.Id = Guid.NewGuid();
        conversion.Carried.Add(filled.Count == 1 ? "one band" : $"{filled.Count} bands split at {string.Join(", ", shown.Select(f => KiloheartsEffects.Hz(f)))}");

        // The lane BEFORE the splits is heard by every band, so it runs ahead of the split.
        if (lanes.Count > preLane && lanes[preLane].Enabled && !lanes[preLane].Mute)
        {
            conversion.Devices.AddRange(ConvertLane(lanes[preLane], bpm, conversion, "before the split"));
            Gain(lanes[preLane], conversion.Devices, conversion, "before the split");
        }

        // Added after the pre-split lane and its gain, so those devices are heard before the
        // split.
        conversion.Devices.Add(device);

        List<ModuleInstance> heaps = KorbenModule.BandGains(device);
        for (int k = 0; k < filled.Count; k++)
        {
            if (filled[k] >= lanes.Count || !lanes[filled[k]].Enabled)
            {
                continue;
            }

            Lane lane = lanes[filled[k]];
            string where = $"band {filled[k] + 1}";
            // Bands are addressed by their position among the filled lanes, but named by lane:
            // with lanes 0 and 2 enabled, lane 2 fills band position 1 yet is reported as "band
            // 3".
            KorbenModule.BandChainComponent(device, k)?.Chain.AddRange(ConvertLane(lane, bpm, conversion, where));
            if (k < heaps.Count && Math.Abs(lane.Gain - 1) > 0.001)
            {
                // The band gain module takes linear gain, clamped to 0-4. Gains within 0.001 of
                // unity leave the module untouched.
                heaps[k].Params["gain"] = (float)Math.Clamp(lane.Gain, 0, 4);
                conversion.Carried.Add($"{where} at {KiloheartsEffects.Db(KiloheartsEffects.LinearToDb(lane.Gain))}");
            }

            if (lane.Mute)
            {
                KorbenModule.SetBandMute(device, k, true);
            }

            if (lane.Solo)
            {
                // Carried the original's way: a container soloing one band bypasses every other.
                KorbenModule.SetBandSolo(device, k, true);
            }
        }

        // The lane AFTER the bands is chained into band 5's own chain rather than appended as a
        // sibling of the device, so it hears the whole split before it acts.
        if (lanes.Count > postLane && lanes[postLane].Enabled && !lanes[postLane].Mute)
        {
            List<ChainDevice> post = ConvertLane(lanes[postLane], bpm, conversion, "after the bands");
            KorbenModule.BandChainComponent(device, 5)?.Chain.AddRange(post);
            if (Math.Abs(lanes[postLane].Gain - 1) > 0.001)
            {
                // The lane after the bands has no gain device of its own, so a non-unity gain is
                // reported, not applied.
                conversion.LeftOut.Add($"its output gain of {KiloheartsEffects.Db(KiloheartsEffects.LinearToDb(lanes[postLane].Gain))}");
            }
        }

        Modulation(model, conversion);

        // Multipass gets wet-only automation over no devices, while Micropass and Phase Plant pass
        // their whole device list.
        conversion.Automation = ReaperAutomation.WetOnly(Array.Empty<ChainDevice>());
        return conversion;
    }

    /// <summary>
    /// A lane's gain, placed in REAPER - only where it does something.
    /// </summary>
    private static void Gain(Lane lane, List<ChainDevice> into, KiloheartsHostConversion c, string where)
    {
        // Within 0.001 of unity no Gain device is added, so the chain gains nothing for a lane at
        // 1.0.
        if (Math.Abs(lane.Gain - 1) <= 0.001)
        {
            return;
        }

        ChainDevice device = KiloheartsEffects.Stock("Gain");
        KiloheartsEffects.Set(device, "Gain", lane.Gain);
        into.Add(device);
        c.Carried.Add($"{where} at {KiloheartsEffects.Db(KiloheartsEffects.LinearToDb(lane.Gain))}");
    }

    // -----------------------------------------------------------------
    // Micropass
    // -----------------------------------------------------------------

    /// <summary>
    /// Micropass's lanes are not parallel: each carries the one it is ROUTED to, so a lane that is
    /// routed into the one before it is heard IN it.
    /// </summary>
    private static KiloheartsHostConversion SnapHeap(KiloheartsSnapin host, JsonElement model, double bpm)
    {
        KiloheartsHostConversion conversion = new() { PresetName = host.PresetName, Author = host.Author };
        List<Lane> lanes = Lanes(model);

        // Groups of lanes, one per run of lanes chained by `routing_{n}` - read from THIS device, whose
        // own flags are what say where its audio goes.
        List<List<Lane>> runs = [];
        foreach (Lane lane in lanes)
        {
            // Lane 0 always opens a run, and routing_n joins lane n to the run before it. With
            // routing_1 on and routing_2 off, the runs are [0, 1] and [2].
            if (lane.Index > 0 && host.Flag("routing_" + lane.Index.ToString(CultureInfo.InvariantCulture), false) && runs.Count > 0)
            {
                runs[^1].Add(lane);
            }
            else
            {
                runs.Add([lane]);
            }
        }

        foreach (List<Lane> run in runs)
        {
            // A lane counts as live only if it is enabled, unmuted and holds at least one snapin.
            // An empty run adds nothing.
            List<Lane> live = run.Where(l => l.Enabled && !l.Mute && l.Snapins.ValueKind == JsonValueKind.Array && l.Snapins.GetArrayLength() > 0).ToList();
            if (live.Count == 0)
            {
                continue;
            }

            // One REAPER track can carry only one serial chain of effects: the first live lane of a run
            // is converted, and every other live lane of it is named as left out.
            Lane lane = live[0];
            string where = "lane " + (lane.Index + 1).ToString(CultureInfo.InvariantCulture);
            List<ChainDevice> effects = ConvertLane(lane, bpm, conversion, where);
            conversion.Devices.AddRange(effects);
            // The gain device is appended after the lane's effects, matching a lane whose output
            // level follows its chain.
            Gain(lane, conversion.Devices, conversion, where);

            foreach (Lane extra in live.Skip(1))
            {
                conversion.LeftOut.Add($"lane {extra.Index + 1} ({Names(extra)}), which ran in parallel with lane {lane.Index + 1}");
            }
        }

        // Micropass modulates what IT CONTAINS, which here are the devices it turned into.
        Modulation(model, conversion);
        conversion.Automation = ReaperAutomation.WetOnly(conversion.Devices);
        return conversion;
    }

    // -----------------------------------------------------------------
    // Phase Plant's container voice
    // -----------------------------------------------------------------

    /// <summary>
    /// A Phase Plant file IS one patch, so its own container is the whole preset rather than a device
    /// inside one: everything the voice's modules say is read, and what can be said directly is said.
    /// </summary>
    private static KiloheartsHostConversion PhasePlant(KiloheartsSnapin host, JsonElement model, double bpm)
    {
        KiloheartsHostConversion conversion = new() { PresetName = host.PresetName, Author = host.Author };
        List<Lane> lanes = Lanes(model);

        SortedSet<int> used = [];
        List<string> generators = [];
        if (model.TryGetProperty("voice", out JsonElement voice) && voice.TryGetProperty("modules", out JsonElement modules) && modules.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement module in modules.EnumerateArray())
            {
                string type = Str(module, "type");
                if (Str(module, "enabled") == "false")
                {
                    continue;
                }

                // A generator is what MAKES what the voice carries; there is no effect behind it.
                if (type.EndsWith("_generator", StringComparison.Ordinal))
                {
                    generators.Add(type.Replace("_generator", "", StringComparison.Ordinal));
                }

                // Only modules whose type ends in "output" and whose output target parses as
                // "lane_N" mark a lane as fed by the voice.
                if (module.TryGetProperty("output", out JsonElement output) && output.ValueKind == JsonValueKind.Object && type.EndsWith("output", StringComparison.Ordinal) && LaneIndex(Str(output, "target")) is int index)
                {
                    used.Add(index);
                }
            }
        }

        // The chain from the voice's first lane along each lane's OWN target.
        List<Lane> path = [];
        // SortedSet makes Min the lowest lane any output module targets. With no such target the
        // path is empty, and every live lane is reported as parallel.
        int? next = used.Count > 0 ? used.Min : null;
        HashSet<int> seen = [];
        // seen.Add stops the walk at the first repeated lane, so lanes targeting each other (1 to
        // 2, 2 to 1) give the path 1, 2 and end. An index outside the lane list also ends it.
        while (next is int step && step >= 0 && step < lanes.Count && seen.Add(step))
        {
            path.Add(lanes[step]);
            next = LaneIndex(lanes[step].Target);
        }

        // Lanes that the voice never chains into its one path are named as parallel rather than
        // silently folded into the one serial chain a single REAPER track can carry.
        foreach (Lane lane in path)
        {
            if (lane.Enabled && !lane.Mute)
            {
                string where = "lane " + (lane.Index + 1).ToString(CultureInfo.InvariantCulture);
                conversion.Devices.AddRange(ConvertLane(lane, bpm, conversion, where));
                Gain(lane, conversion.Devices, conversion, where);
            }
        }

        foreach (Lane lane in lanes.Where(l => !path.Contains(l) && l.Enabled && !l.Mute && l.Snapins.ValueKind == JsonValueKind.Array && l.Snapins.GetArrayLength() > 0))
        {
            conversion.LeftOut.Add($"lane {lane.Index + 1} ({Names(lane)}), which the voice reaches in parallel");
        }

        if (generators.Count > 0)
        {
            // Repeated generator types are counted: two modules of type "x_y_generator" read as "2
            // x y generators".
            conversion.VoiceLeftOut.Add("the voice itself: " + string.Join(", ", generators.GroupBy(g => g).Select(g => $"{(g.Count() > 1 ? g.Count().ToString(CultureInfo.InvariantCulture) + " " : "")}{g.Key.Replace('_', ' ')}{(g.Count() > 1 ? " generators" : " generator")}")));
        }

        // Transpose is a PROPERTY OF THE VOICE, not of a lane, and has no per-lane home - so it is
        // left out here rather than guessed at.
        double semitones = voice.ValueKind == JsonValueKind.Object ? Num(voice, "pitch", 0) : 0;
        // Pitch comes from the voice only when it is an object; offsets within 0.01 semitone are
        // ignored.
        if (Math.Abs(semitones) > 0.01)
        {
            conversion.VoiceLeftOut.Add($"a transpose of {(semitones > 0 ? "+" : "")}{semitones.ToString("0.##", CultureInfo.InvariantCulture)} semitones on the whole voice");
        }

        // The voice's own modulation - read the same way as any container's, and reported with the
        // voice.
        KiloheartsHostConversion mod = new();
        Modulation(model, mod);
        conversion.VoiceLeftOut.AddRange(mod.LeftOut);

        // Every device above is chained INSIDE the one REAPER track, in the same serial order.
        conversion.Automation = ReaperAutomation.WetOnly(conversion.Devices);

        return conversion;
    }

    /// <summary>"lane_3" in, 3 out - anything else is null.</summary>
    private static int? LaneIndex(string target) =>
        target.StartsWith("lane_", StringComparison.Ordinal) && int.TryParse(target.AsSpan(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out int index)
            ? index
            : null;

    // -----------------------------------------------------------------
    // Modulation, macros and the rest
    // -----------------------------------------------------------------

    /// <summary>
    /// What a container's modulation could not be said in, reported once rather than per lane.
    /// </summary>
    private static void Modulation(JsonElement model, KiloheartsHostConversion c)
    {
        // numModulations counts only when it is stored as a string of digits; otherwise routings
        // is 0.
        int routings = model.TryGetProperty("globals", out JsonElement globals) && int.TryParse(Str(globals, "numModulations"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0;
        // Modulator slots of type "none", or with no string type, are not counted.
        int modulators = model.TryGetProperty("modulators", out JsonElement list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Count(m => Str(m, "type") is not ("none" or ""))
            : 0;

        if (routings > 0 || modulators > 0)
        {
            c.LeftOut.Add($"its modulation ({modulators} modulator{(modulators == 1 ? "" : "s")}, {routings} routing{(routings == 1 ? "" : "s")}) and macros");
        }
    }

    /// <summary>
    /// A snapin without state.model contributes an empty type, passed to KindName as it is.
    /// </summary>
    private static string Names(Lane lane) =>
        string.Join(", ", lane.Snapins.EnumerateArray().Select(i =>
            i.TryGetProperty("state", out JsonElement state) && state.TryGetProperty("model", out JsonElement model)
                ? Str(model, "$type")
                : "").Select(KiloheartsEffects.KindName));

    /// <summary>
    /// Anything but a string property on an object reads as "", so callers compare against string
    /// values only.
    /// </summary>
    private static string Str(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    /// <summary>
    /// Numbers are stored as strings; unparsable, infinite or NaN values give the fallback.
    /// </summary>
    private static double Num(JsonElement e, string key, double fallback) =>
        double.TryParse(Str(e, key), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && double.IsFinite(v)
            ? v
            : fallback;
}
