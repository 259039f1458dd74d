using System.Text.Json;
using Selbevex.Audio;

namespace Selbevex.Core;

/// <summary>Vital patches (their JSON documents) as Bifrost devices and presets.</summary>
public static class VitalBankConverter
{
    private static readonly string[] Effects = ["chorus", "compressor", "delay", "distortion", "eq", "flanger", "phaser", "reverb", "filter_fx"];

    /// <summary>
    /// A Bifrost device set from the patch, and the preset it makes. With <paramref name="resample"/> each
    /// oscillator's wavetable is carried as an imported table (Vital's frames are 2048 samples, as Bifrost's are);
    /// without it the oscillators play their basic wave. Throws <see cref="JsonException"/> for text that is not a patch.
    /// </summary>
    public static (ChainDevice Device, Preset Preset) ConvertDevice(byte[] json, string bankName, string author, bool resample)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (!root.TryGetProperty("settings", out var settings) || settings.ValueKind != JsonValueKind.Object)
            throw new JsonException("a Vital patch has a settings object");
        double S(string key, double fallback) =>
            settings.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : fallback;

        var device = ModuleRegistry.DeviceFromDefinition(BifrostModule.BuildDefinition());
        device.Name = "Bifrost";
        device.Kind = ChainDeviceKind.Instrument;
        var notes = new List<string>();
        ModuleInstance Part(string name) => device.Components.First(c => c.Name == name);

        for (var i = 1; i <= BifrostModule.Oscillators; i++)
        {
            var osc = Part("Osc " + i);
            osc.Params["on"] = S($"osc_{i}_on", i == 1 ? 1 : 0) >= 0.5 ? 1 : 0;
            osc.Params["level"] = (float)Math.Clamp(S($"osc_{i}_level", 0.7), 0, 1);
            osc.Params["semitones"] = (float)S($"osc_{i}_transpose", 0);
            osc.Params["cents"] = (float)(S($"osc_{i}_tune", 0) * 100);
            osc.Params["unison"] = (float)Math.Clamp(Math.Round(S($"osc_{i}_unison_voices", 1)), 1, 16);
            osc.Params["detune"] = (float)Math.Clamp(S($"osc_{i}_unison_detune", 0) / 10, 0, 1);
            osc.Params["frame"] = (float)Math.Clamp(S($"osc_{i}_wave_frame", 0) / 256, 0, 1);
            if (osc.Params["on"] < 0.5f) continue;
            if (resample && Frames(root, i - 1) is { Count: > 0 } frames)
            {
                osc.Params["wave"] = 5;
                osc.ImportedWavetable = ImportedWavetableCodec.Encode(frames);
            }
            else
                notes.Add($"oscillator {i}'s wavetable (played as a saw)");
        }

        var filter = Part("Filter");
        filter.Params["on"] = S("filter_1_on", 0) >= 0.5 ? 1 : 0;
        // Vital keeps the cutoff as a MIDI note.
        filter.Params["cutoff"] = (float)Math.Clamp(440 * Math.Pow(2, (S("filter_1_cutoff", 60) - 69) / 12), 20, 20000);
        filter.Params["resonance"] = (float)(0.5 + 11.5 * Math.Clamp(S("filter_1_resonance", 0), 0, 1));
        filter.Params["drive"] = (float)Math.Clamp(S("filter_1_drive", 0) / 20, 0, 1);
        if (S("filter_2_on", 0) >= 0.5) notes.Add("the second filter");

        var amp = Part("Amp Env");
        amp.Params["attack"] = (float)Math.Clamp(S("env_1_attack", 0.005), 0, 30);
        amp.Params["decay"] = (float)Math.Clamp(S("env_1_decay", 0.5), 0, 30);
        amp.Params["sustain"] = (float)Math.Clamp(S("env_1_sustain", 1), 0, 1);
        amp.Params["release"] = (float)Math.Clamp(S("env_1_release", 0.1), 0, 30);
        Part("Output").Params["gain"] = (float)Math.Clamp(S("volume", 5473) / 5473, 0, 4);
        device.MaxVoices = (int)Math.Clamp(Math.Round(S("polyphony", 8)), 1, 32);
        Part("Voice").Params["polyphony"] = device.MaxVoices;

        foreach (var effect in Effects)
            if (S(effect + "_on", 0) >= 0.5) notes.Add($"its {effect.Replace('_', ' ')} effect");
        if (root.TryGetProperty("settings", out _) && settings.TryGetProperty("modulations", out var mods) && mods.ValueKind == JsonValueKind.Array)
        {
            var used = mods.EnumerateArray().Count(m => m.TryGetProperty("source", out var s) && s.GetString() is { Length: > 0 });
            if (used > 0) notes.Add($"{used} modulation{(used == 1 ? "" : "s")}");
        }

        var preset = new Preset
        {
            Name = Text(root, "preset_name") is { Length: > 0 } name ? name : bankName,
            Author = Text(root, "author") is { Length: > 0 } who ? who : author,
            // Imports are filed under an "Imported" top folder of their own, the bank's, by style within it.
            Category = "Imported " + bankName + (Text(root, "preset_style") is { Length: > 0 } style ? "/" + style : ""),
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Values = PresetMath.CaptureValues(device),
            ImportNotes = notes,
        };
        return (device, preset);
    }

    /// <summary>What a bank's conversion made: how many presets, and why each one that failed did.</summary>
    public sealed record Summary(int Converted, IReadOnlyList<string> Failures);

    /// <summary>One Vital patch (a .vital file) as a Bifrost preset, its wavetables carried.</summary>
    public static Preset ConvertPreset(byte[] json, string bankName, string author) =>
        ConvertDevice(json, bankName, author, resample: true).Preset;

    /// <summary>
    /// Every patch in a Vital bank (a .vitalbank, a zip of .vital files) as a preset, handed to
    /// <paramref name="add"/> one by one; <paramref name="progress"/> hears (done, total) after each.
    /// </summary>
    public static Summary ConvertBank(Stream bank, string bankName, Action<Preset> add, Action<int, int>? progress = null)
    {
        using var zip = new System.IO.Compression.ZipArchive(bank, System.IO.Compression.ZipArchiveMode.Read, leaveOpen: true);
        var patches = zip.Entries.Where(e => e.FullName.EndsWith(".vital", StringComparison.OrdinalIgnoreCase)).ToList();
        var failures = new List<string>();
        var converted = 0;
        for (var i = 0; i < patches.Count; i++)
        {
            try
            {
                using var stream = patches[i].Open();
                using var copy = new MemoryStream();
                stream.CopyTo(copy);
                add(ConvertPreset(copy.ToArray(), bankName, bankName));
                converted++;
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException)
            {
                failures.Add($"{patches[i].Name}: {ex.Message}");
            }
            progress?.Invoke(i + 1, patches.Count);
        }
        return new Summary(converted, failures);
    }

    private static string Text(JsonElement root, string key) =>
        root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>The first component's keyframes of a wavetable, each a 2048-sample frame of base64 floats.</summary>
    private static List<float[]>? Frames(JsonElement root, int index)
    {
        if (!root.TryGetProperty("settings", out var settings) || !settings.TryGetProperty("wavetables", out var tables)
            || tables.ValueKind != JsonValueKind.Array || index >= tables.GetArrayLength())
            return null;
        var frames = new List<float[]>();
        try
        {
            foreach (var group in tables[index].GetProperty("groups").EnumerateArray())
            foreach (var component in group.GetProperty("components").EnumerateArray())
            {
                foreach (var key in component.GetProperty("keyframes").EnumerateArray())
                    if (key.TryGetProperty("wave_data", out var wave) && wave.GetString() is { } data)
                    {
                        var bytes = Convert.FromBase64String(data);
                        var frame = new float[bytes.Length / 4];
                        Buffer.BlockCopy(bytes, 0, frame, 0, frame.Length * 4);
                        if (frame.Length > 0) frames.Add(frame);
                    }
                return frames;
            }
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException) { }
        return frames.Count > 0 ? frames : null;
    }
}
