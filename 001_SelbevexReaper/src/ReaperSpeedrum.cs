using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Selbevex.Audio;
using Selbevex.Core;

namespace Selbevex.Reaper;

/// <summary>
/// One Speedrum drum pad, with the block's pad grid merged into the pad definitions.
/// </summary>
public sealed class SpeedrumPad
{
    public int Index { get; init; }
    public string Name { get; init; } = "";

    /// <summary>First layer's sample path: the absolute path when saved, else the relative one, kept verbatim.</summary>
    public string SamplePath { get; init; } = "";

    public int Layers { get; init; }
    public int VoiceMode { get; init; }
    public int Cut { get; init; }
    public int CutBy { get; init; }
    public int Trigger { get; init; }

    /// <summary>This pad's parameters, as recorded: Speedrum's names (Volume, Pan, Pitch, Output, …), plus the pad's loop-section window and velocity response. Use <see cref="Param"/>.</summary>
    public Dictionary<string, double> Params { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// IDs match ordinally, so case must agree: "volume" does not find "Volume". An absent ID gives
    /// the fallback.
    /// </summary>
    public double Param(string id, double fallback) =>
        Params.TryGetValue(id, out double v) ? v : fallback;

    public double Volume => Param("Volume", 1);
    public double Pan => Param("Pan", 0);
    public double Pitch => Param("Pitch", 0);

    /// <summary>Start of the played sample, 0–1.</summary>
    public double Start => Math.Clamp(Param("LoopStart", 0), 0, 1);

    /// <summary>End of the played sample, 0–1.</summary>
    public double End => Math.Clamp(Param("LoopEnd", 1), 0, 1);

    /// <summary>How much velocity reaches this pad's gain, 0–1.</summary>
    public double VelToAmp => Math.Clamp(Param("VelToAmp", 1), 0, 1);

    /// <summary>The pad plays only part of its sample.</summary>
    public bool IsTrimmed => End > Start && (Start > 0.0005 || End < 0.9995);

    /// <summary>For report lines: the pad's name, else its sample's file name.</summary>
    public string Label => Name.Length > 0 ? Name
        : System.IO.Path.GetFileNameWithoutExtension(SamplePath.Replace('\\', '/'));
}

/// <summary>
/// A Speedrum drum kit, read from the plugin's saved state: its pads in index order.
/// </summary>
public sealed class SpeedrumKit
{
    /// <summary>
    /// After Read, pads are in ascending Index order.
    /// </summary>
    public List<SpeedrumPad> Pads { get; } = new();

    /// <summary>The kit's own custom note map is present and set. Its pitches are not applied; see
    /// <see cref="ReaperSpeedrum.Convert"/>.</summary>
    public bool HasCustomMapping { get; init; }
}

/// <summary>Reads Speedrum's saved state and converts a REAPER Speedrum track into a Capacitor
/// device.</summary>
public static class ReaperSpeedrum
{
    /// <summary>Speedrum's pad pitch range, in semitones.</summary>
    private const double MaxSemitones = 12;

    /// <summary>Whether a parsed VST block is Speedrum or Speedrum Lite.</summary>
    public static bool IsSpeedrum(ReaperVstBlock block) =>
        block.ShortName.Contains("Speedrum", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads Speedrum's settings out of a full state blob. Its settings are plain XML text in
    /// the byte stream, between <c>&lt;FullState</c> and <c>&lt;/FullState&gt;</c>, whatever
    /// binary surrounds them.
    ///
    /// Speedrum's parameter IDs end in the 0-based pad index ("Volume3" is pad 4's volume), which
    /// is how the per-pad rows are separated. Pan is -1..1, Pitch is -12..+12 semitones, Volume
    /// is gain. Pads are sorted by index. Null when no readable state is found.
    /// </summary>
    public static SpeedrumKit Read(byte[] blob)
    {
        // Null or blobs under 16 bytes give null, as does any later step that finds no readable
        // state.
        if (blob == null || blob.Length < 16) return null;
        // The tag is searched as raw UTF-8 bytes, so any binary before it is skipped.
        int start = blob.AsSpan().IndexOf("<FullState"u8);
        if (start < 0) return null;
        var end = "</FullState>"u8;
        // The search runs from start, so finish is relative to it. With start 100 and finish 50,
        // the 12-byte closing tag ends the chunk at byte 161.
        int finish = blob.AsSpan(start).IndexOf(end);
        if (finish < 0) return null;
        string chunk = Encoding.UTF8.GetString(blob, start, finish + end.Length);
        XElement root;
        try { root = XElement.Parse(chunk); }
        catch (XmlException) { return null; }   // binary bytes between the tags can break the XML

        var byPad = new Dictionary<int, Dictionary<string, double>>();
        foreach (var p in root.Element("PARAMETERS")?.Elements("PARAM") ?? Enumerable.Empty<XElement>())
        {
            // Lazy letters are followed by a trailing number: "Volume3" splits into "Volume" and
            // 3, and "LoopStart12" into "LoopStart" and 12. IDs without a trailing number, or with
            // other characters, are skipped.
            var m = Regex.Match((string)p.Attribute("id") ?? "", @"^([A-Za-z]+?)(\d+)$");
            if (m.Success && double.TryParse((string)p.Attribute("value"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
            {
                int pad = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                if (!byPad.TryGetValue(pad, out var row)) byPad[pad] = row = new(StringComparer.Ordinal);
                // A repeated ID for the same pad keeps its last value.
                row[m.Groups[1].Value] = v;
            }
        }

        // The kit's own custom note map: only noted, never applied.
        var kit = new SpeedrumKit
        {
            HasCustomMapping = root.Descendants().Any(e =>
                e.Name.LocalName is "Mapping" or "TriggerMap" && (e.HasElements || e.HasAttributes))
        };
        foreach (var el in root.Element("Pads")?.Elements("Pad") ?? Enumerable.Empty<XElement>())
        {
            // A missing or unreadable PadNum reads as 0, so such pads share index 0 and pad 0's
            // parameters.
            int index = Int(el, "PadNum");
            // Only the first layer supplies the path. Layers counts every layer naming either
            // path.
            var layers = el.Elements("Layer").ToList();
            var first = layers.FirstOrDefault();
            // The absolute path, when the saver wrote one, is preferred over the relative one.
            string absolute = (string)first?.Attribute("SampleFileAbsolute") ?? "";
            string relative = (string)first?.Attribute("SampleFile") ?? "";
            var pad = new SpeedrumPad
            {
                Index = index,
                Name = ((string)el.Attribute("PadName") ?? "").Trim(),
                SamplePath = absolute.Length > 0 ? absolute : relative,
                Layers = layers.Count(l => ((string)l.Attribute("SampleFileAbsolute") ?? "").Length > 0
                                        || ((string)l.Attribute("SampleFile") ?? "").Length > 0),
                VoiceMode = Int(el, "VoiceMode"), Cut = Int(el, "Cut"),
                CutBy = Int(el, "CutBy"), Trigger = Int(el, "Trigger"),
            };
            // Parameter rows are joined by PadNum, which must match the 0-based ID suffix. Rows
            // with no matching Pad element are dropped.
            if (byPad.TryGetValue(index, out var row))
                foreach (var kv in row) pad.Params[kv.Key] = kv.Value;
            kit.Pads.Add(pad);
        }
        // List.Sort is not stable, so pads sharing an index may come out in any order.
        kit.Pads.Sort((a, b) => a.Index.CompareTo(b.Index));
        return kit;
    }

    /// <summary>
    /// The decoded body is preferred; the extracted state is used only when the body is empty.
    /// </summary>
    public static SpeedrumKit Read(ReaperVstBlock block) =>
        Read(block.Blob.Length > 0 ? block.Blob : block.State);

    /// <summary>
    /// The media key recorded for a Speedrum pad — its sample path, plus its played window
    /// when trimmed. Importer and converter both need the same string, computed the same way,
    /// hence living here.
    /// </summary>
    public static string MediaKey(SpeedrumPad pad) => pad.IsTrimmed
        ? pad.SamplePath + "|" + pad.Start.ToString("R", CultureInfo.InvariantCulture)
                         + "|" + pad.End.ToString("R", CultureInfo.InvariantCulture)
        : pad.SamplePath;

    /// <summary>
    /// Builds a Capacitor device carrying the kit. Pads are loaded into Capacitor's first
    /// sixteen slots in index order, whose MIDI notes are Speedrum's own defaults (36 upward);
    /// <paramref name="slotOf"/> gives the song's sample slot for a pad's <see cref="MediaKey"/>.
    ///
    /// Each pad's level, pitch and sample are carried. What Capacitor cannot play is reported in
    /// <paramref name="notes"/> rather than dropped without a word: pads past its sixteen, layers
    /// past the first, a per-pad high-pass or low-pass, pans, envelopes, choke groups, voice modes,
    /// triggers, output routing, solo and a reduced velocity response.
    ///
    /// The kit's own note-to-pad map is not read; its presence is only reported.
    /// Returns null, with a note, when the kit could not be read.
    /// </summary>
    public static ChainDevice Convert(ReaperVstBlock block, List<ConversionNote> notes,
        string channel, Func<string, int?> slotOf)
    {
        // Any name containing "lite", in any case, is reported as Speedrum Lite.
        string speedrum = block.ShortName.Contains("lite", StringComparison.OrdinalIgnoreCase)
            ? "Speedrum Lite" : "Speedrum";
        var kit = Read(block);
        if (kit == null)
        {
            // A silent track would read as a track that was dropped: say what the
            // instrument was and that the kit could not be found.
            ReaperInstruments.Add(notes, channel,
                $"No instrument: this track played {speedrum}, but its kit could not be found "
                + "in the project. The patterns are all here; add an instrument to hear them.", true);
            return null;
        }
        var device = CapacitorModule.BuildDevice();
        // A fresh id is made per conversion, so each converted track gets its own device id.
        device.Id = Guid.NewGuid();
        device.Name = "Capacitor";
        device.Kind = ChainDeviceKind.Song;

        // Every pad starts silent; only the pads the kit fills are raised.
        for (int p = 0; p < 16; p++)
            Set(device, $"Drum {p + 1} Level", 0f);
        // Output level and velocity response start at 1; the pads then raise only their own Level.
        Set(device, "Output Level", 1f);
        Set(device, "Velocity", 1f);

        var placed = new List<string>();
        var dropped = new List<string>();
        foreach (var pad in kit.Pads)
        {
            // Pads without a sample are skipped without a note and are not counted as placed.
            if (pad.SamplePath.Length == 0) continue;
            string label = $"Pad {pad.Index + 1} \"{pad.Label}\"";
            // Indexes are 0-based, so only pads 0–15 fit Capacitor's sixteen.
            if (pad.Index >= 16)
            {
                dropped.Add($"{label} is silent: Capacitor has 16 pads.");
                continue;
            }
            // The key must match the importer's exactly, or the sample's slot is not found.
            int? slot = slotOf(MediaKey(pad));
            if (slot == null)
            {
                dropped.Add($"{label} is silent: its sample \"{pad.SamplePath}\" could not be loaded.");
                continue;
            }
            // Slots 0–31 fit the slider's 0–1 range in 31 steps.
            if (slot.Value > 31f)
            {
                // The drum-sample slider reaches only the song's first 32 samples.
                dropped.Add($"{label} is silent: a Capacitor pad reaches only the song's first {32} "
                    + "samples, and this project's drum samples run past that.");
                continue;
            }

            int n = pad.Index + 1;
            // The slider value is slot/31: slot 0 gives 0, slot 5 about 0.161, and slot 31 gives
            // 1.
            Set(device, $"Drum {n} Sample", slot.Value / 31f);
            var over = new List<string>();
            double volume = pad.Volume;
            // A small tolerance keeps a stored 1.0004 from being reported as clamped.
            if (volume > 1.0005) over.Add($"volume {volume:0.##} is above Capacitor's maximum of 1 and was clamped");
            bool muted = pad.Param("IsMute", 0) >= 0.5;
            // A muted pad is still placed with its sample and tune, only at Level 0.
            Set(device, $"Drum {n} Level", muted ? 0f : (float)Math.Clamp(volume, 0, 1));
            double semis = pad.Pitch;
            // The pitch is clamped to ±12 semitones; differences under 0.001 are not reported.
            double clamped = Math.Clamp(semis, -MaxSemitones, 12);
            if (Math.Abs(semis - clamped) > 0.001)
                over.Add($"pitch {semis:+0.##;-0.##} semitones is past Capacitor's one octave and was clamped");
            // Capacitor's Tune maps a playback rate of 0.5–2 onto 0–1.
            double ratio = Math.Pow(2, clamped / MaxSemitones);
            // 0 semitones gives rate 1 and Tune 0.333. +12 gives 2 and 1, -12 gives 0.5 and 0, and
            // +7 gives about 1.498 and 0.666.
            Set(device, $"Drum {n} Tune", (float)((ratio - 0.5) / 1.5));
            // Pans within ±0.005 count as centred and are not reported.
            if (Math.Abs(pad.Pan) > 0.005) over.Add($"pan {pad.Pan:+0.##;-0.##}");
            if (pad.Param("AmpEnvIsOn", 0) >= 0.5) over.Add("its attack-hold-decay envelope");
            // HP at 20 Hz and LP at 20000 Hz read as off. The half-hertz and one-hertz margins
            // absorb rounding in the stored value.
            if (pad.Param("HP", 20) > 20.5)
                over.Add($"its high-pass at {pad.Param("HP", 20):0} Hz");
            if (pad.Param("LP", 20000) < 19999)
                over.Add($"its low-pass at {pad.Param("LP", 20000):0} Hz");
            if (pad.Cut != 0 || pad.CutBy != 0) over.Add($"its choke group (cut group {pad.Cut}, cut by group {pad.CutBy})");
            if (pad.VoiceMode != 0) over.Add($"voice mode {pad.VoiceMode} (Capacitor pads are one-shots)");
            if (pad.Trigger != 0) over.Add($"trigger setting {pad.Trigger}");
            // Speedrum routes each pad to one of its own stereo outputs; this device has one.
            if (pad.Param("Output", 0) >= 0.5)
                over.Add($"its routing to output {(int)Math.Round(pad.Param("Output", 0)) + 1} (it plays on this channel)");
            if (pad.Param("IsSolo", 0) >= 0.5) over.Add("solo");
            if (pad.Layers > 1) over.Add($"layers 2 to {pad.Layers} (only the first is played)");
            if (over.Count > 0)
                dropped.Add($"{label}: not carried: {string.Join("; ", over)}.");
            // A velocity response under 0.995 is reported, and under 0.005 it is treated as none
            // at all.
            double vta = pad.VelToAmp;
            if (vta < 0.995)
                dropped.Add(vta < 0.005
                    ? $"{label} ignored velocity in Speedrum; its hits keep their recorded "
                      + "velocities here, so it plays quieter."
                    : $"{label} responded to velocity only {vta * 100:0}% in Speedrum; its hits keep their recorded "
                      + "velocities here, so soft hits play quieter.");
            // Muted pads are still listed among the placed pads.
            if (muted) dropped.Add($"{label} was muted in Speedrum, so its Level is 0.");
            // Every pad reaching here counts as placed, even with settings not carried.
            placed.Add($"{n} \"{pad.Label}\"");
        }

        // The summary is added before any per-pad line, so it leads the track's notes.
        ReaperInstruments.Add(notes, channel,
            $"Replaced {speedrum} with Capacitor: {placed.Count} pad{(placed.Count == 1 ? "" : "s")}"
            + (placed.Count > 0 ? " (" + string.Join(", ", placed) + ")" : "") + ".", false);
        // The map note follows the summary but comes before the per-pad lines.
        if (kit.HasCustomMapping)
            dropped.Add("Its custom note map was not read; pads are placed on notes 36 "
                + "upward, Speedrum's default.");
        foreach (var d in dropped)
            ReaperInstruments.Add(notes, channel, d, true);
        return device;
    }

    /// <summary>
    /// Deletes the pattern's notes that fall outside Capacitor's sixteen pad notes (36 upward),
    /// since no pad sounds on them. Returns how many notes were removed.
    /// </summary>
    public static int RemoveNotesWithNoPad(Pattern pattern)
    {
        // Notes 36 to 51, one per Capacitor pad.
        int low = 36,
            high = low + 16 - 1;
        // Returns the count removed; this is 0 when every note already falls on a pad.
        return pattern.Notes.RemoveAll(n => n.Pitch < low || n.Pitch > high);
    }

    /// <summary>
    /// A missing or non-integer attribute reads as 0, which the converter treats as the setting
    /// being off.
    /// </summary>
    private static int Int(XElement e, string attribute) =>
        int.TryParse((string)e.Attribute(attribute), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int i) ? i : 0;

    private static void Set(ChainDevice device, string name, float value)
    {
        // An unknown component name is ignored, leaving the device's value as it was. Only the
        // first match is set.
        var c = device.Components.FirstOrDefault(x => x.Name == name);
        if (c != null) c.Params["value"] = value;
    }
}
