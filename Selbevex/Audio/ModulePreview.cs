using System.Globalization;
using Selbevex.Audio.Kernels;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// A module's sound as the store and the publish dialog audition it: the rendered audio, how loud it came out and
/// the gain that brought it to the preview level, what was played, and the encoded file when one could be made.
/// </summary>
public sealed class ModulePreview
{
    public short[] Left { get; init; } = [];
    public short[] Right { get; init; } = [];
    public int SampleRate { get; init; } = 44100;
    public double Seconds => Left.Length / (double)SampleRate;
    /// <summary>The render's loudest sample before the gain, 0..1 and over.</summary>
    public float RawPeak { get; init; }
    /// <summary>The gain that brought the render to the preview level.</summary>
    public float Gain { get; init; } = 1;
    /// <summary>What the preview plays ("a fixed phrase, 3 presets").</summary>
    public string Shape { get; init; } = "";
    public bool Silent => RawPeak < 1e-4f;
    /// <summary>The preview as the store takes it (Ogg Vorbis); null when it could not be encoded.</summary>
    public byte[]? Ogg { get; init; }
    public string FileName { get; init; } = "preview.ogg";
    public string Mime { get; init; } = "audio/ogg";
    /// <summary>Why the preview or its file is missing; null when nothing went wrong.</summary>
    public string? Error { get; init; }
}

/// <summary>A selection of the song that can stand as a module's preview: the module's channel, soloed, over the selected bars.</summary>
public sealed class SelectionPreviewSource
{
    public required Guid ChannelId { get; init; }
    public string ChannelName { get; init; } = "";
    public int StartTick { get; init; }
    public int EndTick { get; init; }
    /// <summary>How long the preview plays, capped at <see cref="SelectionPreview.MaxSeconds"/>.</summary>
    public double Seconds { get; init; }
    /// <summary>Whether the selection was longer than the preview plays.</summary>
    public bool Truncated { get; init; }
}

/// <summary>Finding, describing and preparing a selection preview.</summary>
public static class SelectionPreview
{
    public const double MaxSeconds = 60;

    /// <summary>
    /// The selection as a preview of the module: when the selected channel (or the one channel the selection covers)
    /// has a device built from the module, over the selection's bars; null otherwise.
    /// </summary>
    public static SelectionPreviewSource? Match(Song song, Guid? selectedChannelId, TimeSelection selection, Guid definitionId, int sampleRate)
    {
        if (selection.EndTick <= selection.StartTick) return null;
        var channel = song.Channels.FirstOrDefault(c => c.Id == selectedChannelId)
            ?? (selection.FirstRow == selection.LastRow ? song.Channels.ElementAtOrDefault(selection.FirstRow) : null);
        if (channel is null || !channel.Chain.Any(d => Uses(d, definitionId))) return null;
        var barSeconds = 1 / SongTiming.BarsPerSecond(song);
        var seconds = (selection.EndTick - selection.StartTick) / (double)LoopClip.TicksPerBar * barSeconds;
        return new SelectionPreviewSource
        {
            ChannelId = channel.Id,
            ChannelName = string.IsNullOrEmpty(channel.CustomName) ? channel.Name : channel.CustomName!,
            StartTick = selection.StartTick,
            EndTick = selection.StartTick + (int)Math.Round(Math.Min(seconds, MaxSeconds) / barSeconds * LoopClip.TicksPerBar),
            Seconds = Math.Min(seconds, MaxSeconds),
            Truncated = seconds > MaxSeconds,
        };
    }

    private static bool Uses(ChainDevice device, Guid definitionId) =>
        device.SourceDefinitionId == definitionId || device.Components.Any(c => c.ModuleTypeId == ModuleRegistry.UserPrefix + definitionId.ToString("N"))
        || device.SubDevices.Any(d => Uses(d, definitionId));

    /// <summary>"bars 3–6" (whole bars, counted from 1).</summary>
    public static string BarRange(SelectionPreviewSource source)
    {
        var first = source.StartTick / LoopClip.TicksPerBar + 1;
        var last = Math.Max(first, (source.EndTick - 1) / LoopClip.TicksPerBar + 1);
        return first == last ? "bar " + first.ToString(CultureInfo.InvariantCulture)
            : "bars " + first.ToString(CultureInfo.InvariantCulture) + "–" + last.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>"bars 3–6 of Lead, soloed".</summary>
    public static string Describe(SelectionPreviewSource source) => BarRange(source) + " of " + source.ChannelName + ", soloed";

    /// <summary>Readies a copy of the song for the render: the channel soloed, nothing else sounding.</summary>
    public static void Prepare(Song copy, SelectionPreviewSource source)
    {
        foreach (var channel in copy.Channels)
        {
            channel.IsSolo = channel.Id == source.ChannelId;
            if (channel.Id == source.ChannelId) channel.IsMuted = false;
        }
    }
}

/// <summary>Renders module previews: a fixed phrase through an instrument, test material through an effect, or a song selection.</summary>
public static class ModulePreviewRender
{
    private const int Rate = 44100;
    private const float TargetPeak = 0.891f;
    private const int MaxPresets = 5;
    /// <summary>An instrument plays two chords of the phrase for each preset.</summary>
    private const int InstrumentSecondsPerPreset = 4;
    /// <summary>An effect hears two seconds of each of its three test materials for each preset.</summary>
    private const int EffectSecondsPerPreset = 6;

    private static int SecondsPerPreset(bool effect) => effect ? EffectSecondsPerPreset : InstrumentSecondsPerPreset;

    /// <summary>
    /// The longest a module's preview plays, in seconds: a phrase (instruments) or the test material (effects) per
    /// preset, up to five presets.
    /// </summary>
    public static int SecondsFor(bool effect) => SecondsPerPreset(effect) * MaxPresets;

    /// <summary>The module's device played with up to five of its presets in turn (its own values when it has none).</summary>
    public static ModulePreview Render(ModuleDefinition definition, Song? song, int maxVoices, string title, IWaveBankSampleSource? bank,
        IReadOnlyList<Preset> presets, IReadOnlyList<ModuleDefinition> nested)
    {
        var definitions = nested.Concat(song?.ModuleDefinitions ?? []).Prepend(definition).DistinctBy(d => d.Id).ToList();
        var used = presets.Take(MaxPresets).ToList();
        var left = new List<short>();
        var right = new List<short>();
        var effect = ModuleRegistry.UsesAudioInputBank(definition);
        var raw = new List<(float[] L, float[] R)>();
        foreach (var preset in used.Count == 0 ? [null] : used.Cast<Preset?>())
        {
            var device = ModuleRegistry.DeviceFromDefinition(definition);
            device.MaxVoices = Math.Max(1, maxVoices);
            if (preset is not null)
            {
                ModMatrixMath.Apply(device, preset);
                PresetMath.ApplyValues(device, preset, true, definition);
            }
            raw.Add(Play(device, definitions, bank, effect, SecondsPerPreset(effect)));
        }
        var shape = (effect ? "a voice, a piano and a breakbeat through it" : "a fixed phrase")
            + (used.Count > 0 ? $", {used.Count} preset{(used.Count == 1 ? "" : "s")}" : "");
        return Finish(raw, shape);
    }

    /// <summary>One device as it stands, played the same way.</summary>
    public static ModulePreview RenderDevice(ChainDevice device, Song? song, IReadOnlyList<ModuleDefinition> definitions, string title,
        IWaveBankSampleSource? bank)
    {
        var effect = !device.Components.Any(c => ModuleTypes.Find(c.ModuleTypeId)?.Role is ModuleRole.Voice or ModuleRole.NoteConsumer)
            && device.Kind is not (ChainDeviceKind.Instrument or ChainDeviceKind.Sampler or ChainDeviceKind.Generator);
        return Finish([Play(device, definitions, bank, effect, SecondsPerPreset(effect) * 2)], effect ? "a voice, a piano and a breakbeat through it" : "a fixed phrase");
    }

    /// <summary>The selected bars of the prepared song copy, the channel soloed, with a tail.</summary>
    public static async Task<ModulePreview> RenderSelectionAsync(Song song, SelectionPreviewSource source, string title, IProgress<float>? progress)
    {
        var renderer = new NaiveSongRenderer(song, Rate) { SampleClipCacheSynchronous = true, BankStretchSynchronous = true, Loop = TransportLoop.Off };
        var startBar = source.StartTick / (double)LoopClip.TicksPerBar;
        var frames = (long)Math.Round((source.EndTick - source.StartTick) / (double)LoopClip.TicksPerBar * renderer.BarFrames);
        var l = new float[frames];
        var r = new float[frames];
        var buffer = new float[4096 * 2];
        renderer.Play(startBar);
        for (long done = 0; done < frames && renderer.Playing;)
        {
            var n = (int)Math.Min(4096, frames - done);
            renderer.Render(buffer, n);
            for (var i = 0; i < n; i++) { l[done + i] = buffer[i * 2]; r[done + i] = buffer[i * 2 + 1]; }
            done += n;
            progress?.Report(done / (float)frames);
            if ((done / 4096) % 16 == 0) await Task.Yield();
        }
        var tailL = new List<float>();
        var tailR = new List<float>();
        renderer.Stop();
        renderer.RingOut(buffer, 4096, Rate * 4, (b, n) => { for (var i = 0; i < n; i++) { tailL.Add(b[i * 2]); tailR.Add(b[i * 2 + 1]); } }, CancellationToken.None);
        progress?.Report(1);
        return Finish([([.. l, .. tailL], [.. r, .. tailR])], Describe(source));

        static string Describe(SelectionPreviewSource s) => SelectionPreview.Describe(s);
    }

    /// <summary>The device alone on a channel, fed the phrase's notes or the test material, for the given seconds.</summary>
    private static (float[] L, float[] R) Play(ChainDevice device, IReadOnlyList<ModuleDefinition> definitions, IWaveBankSampleSource? bank,
        bool effect, double seconds)
    {
        var channel = new Channel { Chain = [device] };
        const int bpm = 120;
        var barFrames = Rate * 2;
        var graph = new ChannelModuleGraph(channel, Rate, barFrames, definitions, new GraphServices { WaveBank = bank, TempoBarFrames = barFrames });
        graph.Context.Bpm = bpm;
        var frames = (int)(seconds * Rate);
        var l = new float[frames];
        var r = new float[frames];
        var source = effect ? TestMaterial(frames) : (null, null);
        var events = effect ? [] : Phrase(barFrames, frames);
        var next = 0;
        for (var done = 0; done < frames;)
        {
            while (next < events.Count && events[next].Frame <= done)
            {
                var e = events[next++];
                if (e.On) graph.NoteOn(e.Key, e.Pitch, e.Velocity); else graph.NoteOff(e.Key);
            }
            var n = Math.Min(frames - done, next < events.Count ? (int)events[next].Frame - done : frames - done);
            n = Math.Max(1, n);
            graph.Process(source.Item1, source.Item2, l, r, done, n, done);
            done += n;
        }
        return (l, r);
    }

    /// <summary>A four-chord phrase over two bars a chord: root, fifth and tenth, the top voice moving.</summary>
    private static List<NoteEvent> Phrase(int barFrames, int frames)
    {
        int[][] chords = [[48, 55, 64, 67], [45, 52, 60, 64], [41, 48, 57, 60], [43, 50, 59, 62]];
        var events = new List<NoteEvent>();
        var beat = barFrames / 4;
        for (var step = 0; step * beat * 2 < frames; step++)
        {
            var chord = chords[step / 2 % chords.Length];
            var at = step * beat * 2L;
            foreach (var pitch in step % 2 == 0 ? chord : chord.Skip(1).Take(2))
            {
                var key = NoteEvents.NewKey();
                events.Add(new NoteEvent(at, true, key, pitch, 0.8f));
                events.Add(new NoteEvent(at + beat * 2 - beat / 4, false, key, pitch, 0));
            }
        }
        events.Sort((a, b) => a.Frame != b.Frame ? a.Frame.CompareTo(b.Frame) : a.On.CompareTo(b.On));
        return events;
    }

    /// <summary>
    /// What an effect is heard on: a sung vowel (a buzz through two formants), a struck piano-like tone, then a
    /// breakbeat of synthesized kick, snare and hats, a third of the time each.
    /// </summary>
    private static (float[] L, float[] R) TestMaterial(int frames)
    {
        var l = new float[frames];
        var r = new float[frames];
        var random = new Random(1);
        var third = frames / 3;
        Biquad f1 = default, f2 = default;
        f1.Set(Biquad.Shape.BandPass, 700, 6, 0, Rate);
        f2.Set(Biquad.Shape.BandPass, 1200, 8, 0, Rate);
        for (var i = 0; i < frames; i++)
        {
            var t = i / (double)Rate;
            float x;
            if (i < third)
            {
                var vibrato = 1 + 0.01 * Math.Sin(2 * Math.PI * 5 * t);
                var buzz = (float)(2 * (t * 220 * vibrato % 1) - 1);
                x = (f1.Run(buzz) + 0.6f * f2.Run(buzz)) * 0.8f * (float)Math.Min(1, t * 8);
            }
            else if (i < 2 * third)
            {
                var u = (i - third) / (double)Rate % 1.0;
                var hz = new[] { 261.6, 329.6, 392.0, 523.3 }[(i - third) / Rate % 4];
                x = (float)((Math.Sin(2 * Math.PI * hz * u) + 0.4 * Math.Sin(4 * Math.PI * hz * u) + 0.2 * Math.Sin(6 * Math.PI * hz * u)) * Math.Exp(-u * 3) * 0.4);
            }
            else
            {
                var u = (i - 2 * third) / (double)Rate;
                var step = (int)(u / 0.125);
                var inStep = u - step * 0.125;
                x = 0;
                if (step % 8 is 0 or 3 or 5) x += (float)(Math.Sin(2 * Math.PI * (50 + 100 * Math.Exp(-inStep * 40)) * inStep) * Math.Exp(-inStep * 12) * 0.9);
                if (step % 8 is 2 or 6) x += (float)((random.NextDouble() * 2 - 1) * Math.Exp(-inStep * 25) * 0.5 + Math.Sin(2 * Math.PI * 190 * inStep) * Math.Exp(-inStep * 30) * 0.3);
                x += (float)((random.NextDouble() * 2 - 1) * Math.Exp(-inStep * 90) * 0.15);
            }
            l[i] = x;
            r[i] = x;
        }
        return (l, r);
    }

    /// <summary>The pieces joined, brought to the preview level; the file is left out when it cannot be encoded.</summary>
    private static ModulePreview Finish(List<(float[] L, float[] R)> pieces, string shape)
    {
        var frames = pieces.Sum(p => p.L.Length);
        var l = new short[frames];
        var r = new short[frames];
        var peak = pieces.SelectMany(p => p.L.Concat(p.R)).Select(MathF.Abs).DefaultIfEmpty(0).Max();
        var gain = peak > 1e-4f ? Math.Min(16, TargetPeak / peak) : 1;
        var at = 0;
        foreach (var (pl, pr) in pieces)
        {
            for (var i = 0; i < pl.Length; i++, at++)
            {
                l[at] = (short)Math.Clamp(MathF.Round(pl[i] * gain * 32767), -32767, 32767);
                r[at] = (short)Math.Clamp(MathF.Round(pr[i] * gain * 32767), -32767, 32767);
            }
        }
        string? error = null;
        byte[]? ogg = null;
        try { ogg = OggEncoder.EncodeStereo16(l, r, Rate, shape, ""); }
        catch (NotSupportedException ex) { error = ex.Message; }
        return new ModulePreview { Left = l, Right = r, RawPeak = peak, Gain = gain, Shape = shape, Ogg = ogg, Error = error };
    }
}
