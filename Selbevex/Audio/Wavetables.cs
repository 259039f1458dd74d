using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>One setting of a wavetable family.</summary>
public sealed record WavetableParameter(string Name, float Min, float Max, float Default, string Unit = "");

/// <summary>A kind of wavetable the designer builds from a few settings.</summary>
public sealed class WavetableFamily
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Description { get; init; } = "";
    public required IReadOnlyList<WavetableParameter> Parameters { get; init; }
    internal Func<float[], int, int, float[]> Frame { get; init; } = (_, _, n) => new float[n];

    public float[] Defaults() => Parameters.Select(p => p.Default).ToArray();
}

/// <summary>A designed table: the family it comes from and its settings.</summary>
public readonly record struct WavetableRecipe(string Name, string FamilyId, float[] Parameters);

/// <summary>The wavetable families and the tables they make: frame after frame, each one cycle.</summary>
public static class WavetableGenerator
{
    public const int FrameLength = 2048;
    public const int FrameCount = 16;

    public static IReadOnlyList<WavetableFamily> Families { get; } =
    [
        new()
        {
            // Each family's Frame gets the fitted settings, the frame index and the frame length.
            // Here the shape index moves linearly from Start at frame 0 to End at frame 15: Start
            // 0 and End 3 put frame 5 at 1, a triangle. Max(1, …) avoids dividing by zero for a
            // single frame.
            Id = "morph", Name = "Shape morph", Description = "Sine to triangle to saw to square across the frames.",
            Parameters = [new("Start", 0, 3, 0), new("End", 0, 3, 3), new("Brightness", 0, 1, 1)],
            Frame = (p, f, n) => Shapes(p[0] + (p[1] - p[0]) * f / Math.Max(1f, FrameCount - 1), p[2], n),
        },
        new()
        {
            Id = "harmonics", Name = "Harmonics", Description = "Additive partials, tilting brighter or darker across the frames.",
            Parameters = [new("Partials", 1, 64, 16), new("Tilt", -1, 1, 0), new("Odd/even", -1, 1, 0), new("Sweep", 0, 1, 0.5f)],
            Frame = (p, f, n) => Additive((int)p[0], p[1] + p[3] * f / Math.Max(1f, FrameCount - 1), p[2], n),
        },
        new()
        {
            Id = "pwm", Name = "Pulse width", Description = "A pulse narrowing from Start to End width across the frames.",
            Parameters = [new("Start", 0.02f, 0.98f, 0.5f, "%"), new("End", 0.02f, 0.98f, 0.05f, "%")],
            Frame = (p, f, n) => Pulse(p[0] + (p[1] - p[0]) * f / Math.Max(1f, FrameCount - 1), n),
        },
        new()
        {
            Id = "fm", Name = "FM", Description = "A sine phase-modulated by another at Ratio, its index rising across the frames.",
            Parameters = [new("Ratio", 0.5f, 8, 2), new("Index", 0, 10, 4), new("Feedback", 0, 1, 0)],
            Frame = (p, f, n) => Fm(p[0], p[1] * f / Math.Max(1f, FrameCount - 1), p[2], n),
        },
    ];

    public static WavetableFamily? Find(string id) => Families.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.Ordinal));

    /// <summary>The values as the family takes them: one per parameter, each within its range, defaults for the missing.</summary>
    public static float[] Fit(WavetableFamily family, float[] values) =>
        family.Parameters.Select((p, i) => i < values.Length ? Math.Clamp(values[i], p.Min, p.Max) : p.Default).ToArray();

    /// <summary>The recipe's frames; none when its family is unknown.</summary>
    public static float[][] Generate(WavetableRecipe recipe)
    {
        // An unknown family gives no frames at all.
        if (Find(recipe.FamilyId) is not { } family) return [];
        // A recipe with null settings is generated at the defaults.
        var values = Fit(family, recipe.Parameters ?? []);
        var frames = new float[FrameCount][];
        // Every frame is centred and scaled to a peak of 1, whatever the family.
        for (var f = 0; f < FrameCount; f++) frames[f] = Normalise(family.Frame(values, f, FrameLength));
        return frames;
    }

    /// <summary>A key that changes whenever the recipe's frames would.</summary>
    public static string Key(WavetableRecipe recipe) =>
        recipe.FamilyId + ":" + string.Join(",", (recipe.Parameters ?? []).Select(v => v.ToString("R", CultureInfo.InvariantCulture)));

    private static float[] Shapes(float shape, float brightness, int n)
    {
        var y = new float[n];
        var s = Math.Clamp(shape, 0, 3);
        // Capped at 2 so a shape of exactly 3 is index 2 with mix 1, a pure square, and Shape
        // never gets index 4.
        var i0 = Math.Min(2, (int)s);
        var mix = s - i0;
        // Brightness 0 leaves one partial, 1 gives 128, and 0.5 gives 64.
        var partials = Math.Max(1, (int)(1 + brightness * 127));
        for (var k = 0; k < n; k++)
        {
            var p = k / (double)n;
            y[k] = (float)(Shape(i0, p, partials) * (1 - mix) + Shape(i0 + 1, p, partials) * mix);
        }
        return y;
    }

    /// <summary>Sine, triangle, saw and square as sums of sines, so the table stays band-limited.</summary>
    private static double Shape(int which, double p, int partials)
    {
        double sum = 0;
        switch (which)
        {
            case 0: return Math.Sin(2 * Math.PI * p);
            case 1:
                // Odd partials with alternating sign at 1/h²: h 1 adds, 3 subtracts, 5 adds. 8/π²
                // brings the peak to about 1.
                for (var h = 1; h <= partials; h += 2) sum += (((h - 1) / 2) % 2 == 0 ? 1 : -1) * Math.Sin(2 * Math.PI * h * p) / (h * h);
                return sum * 8 / (Math.PI * Math.PI);
            case 2:
                for (var h = 1; h <= partials; h++) sum += Math.Sin(2 * Math.PI * h * p) / h;
                // The scale factors follow the saw's and square's Fourier series. Normalise
                // rescales each frame afterwards in any case.
                return sum * 2 / Math.PI;
            default:
                for (var h = 1; h <= partials; h += 2) sum += Math.Sin(2 * Math.PI * h * p) / h;
                return sum * 4 / Math.PI;
        }
    }

    private static float[] Additive(int partials, float tilt, float oddEven, int n)
    {
        var y = new float[n];
        // Fit already holds partials to 1..64. This clamp covers any other caller.
        for (var h = 1; h <= Math.Clamp(partials, 1, 256); h++)
        {
            // Odd/even towards +1 keeps only the odd partials, towards -1 only the even ones (and the fundamental).
            var amp = Math.Pow(h, -1 + tilt);
            if (h % 2 == 0) amp *= 1 - Math.Max(0, oddEven);
            else if (h > 1) amp *= 1 + Math.Min(0, oddEven);
            for (var k = 0; k < n; k++) y[k] += (float)(amp * Math.Sin(2 * Math.PI * h * k / n));
        }
        return y;
    }

    private static float[] Pulse(float width, int n)
    {
        var y = new float[n];
        // A pulse of width w from its first 64 harmonics. Shifting the phase by w/2 puts the high
        // part at the start of the cycle.
        for (var h = 1; h <= 64; h++)
        {
            var amp = 2 / (h * Math.PI) * Math.Sin(Math.PI * h * width);
            for (var k = 0; k < n; k++) y[k] += (float)(amp * Math.Cos(2 * Math.PI * h * (k / (double)n - width / 2)));
        }
        return y;
    }

    private static float[] Fm(float ratio, float index, float feedback, int n)
    {
        var y = new float[n];
        double last = 0;
        for (var k = 0; k < n; k++)
        {
            var p = 2 * Math.PI * k / n;
            // Ratio is rounded to the nearest half: 2.2 plays as 2, 2.3 as 2.5. Feedback puts the
            // previous sample's modulator into the phase.
            var modulator = Math.Sin(p * Math.Round(ratio * 2) / 2 + feedback * last);
            last = modulator;
            y[k] = (float)Math.Sin(p + index * modulator);
        }
        return y;
    }

    private static float[] Normalise(float[] frame)
    {
        // The mean is removed and the largest deviation from it scaled to 1. A flat frame comes
        // back unchanged.
        var mean = frame.Average();
        var peak = frame.Max(v => Math.Abs(v - mean));
        if (peak < 1e-9) return frame;
        for (var k = 0; k < frame.Length; k++) frame[k] = (frame[k] - mean) / peak;
        return frame;
    }
}

/// <summary>
/// A designed table as an oscillator carries it: its family (by place in <see cref="WavetableGenerator.Families"/>)
/// and its settings, in the component's values.
/// </summary>
public static class WavetableDesign
{
    private const string FamilyKey = "design.family";
    /// <summary>
    /// One entry per family id, replaced whenever that family's key changes.
    /// </summary>
    private static readonly Dictionary<string, (string Key, float[][] Frames)> Previews = new();

    public static bool Has(ModuleInstance osc) => Read(osc) is not null;

    public static WavetableRecipe? Read(ModuleInstance osc)
    {
        // Stored as place + 1, so an absent key, read as 0, means no design.
        var index = (int)MathF.Round(osc.Params.GetValueOrDefault(FamilyKey)) - 1;
        if (index < 0 || index >= WavetableGenerator.Families.Count) return null;
        var family = WavetableGenerator.Families[index];
        var values = family.Parameters.Select((p, i) => osc.Params.GetValueOrDefault(ValueKey(i), p.Default)).ToArray();
        return new WavetableRecipe(family.Name, family.Id, values);
    }

    /// <summary>Stores the recipe on the oscillator and selects its designed table; null removes the design.</summary>
    public static void Write(ModuleInstance osc, WavetableRecipe? recipe)
    {
        // Every design key goes first, so values left by a family with more settings do not
        // linger.
        foreach (var key in osc.Params.Keys.Where(k => k.StartsWith("design.", StringComparison.Ordinal)).ToList()) osc.Params.Remove(key);
        if (recipe is not { } r || WavetableGenerator.Find(r.FamilyId) is not { } family) return;
        osc.Params[FamilyKey] = WavetableGenerator.Families.ToList().IndexOf(family) + 1;
        var values = WavetableGenerator.Fit(family, r.Parameters ?? []);
        for (var i = 0; i < values.Length; i++) osc.Params[ValueKey(i)] = values[i];
        osc.Params["wave"] = 4;
    }

    /// <summary>The frames the recipe makes, kept for the next ask.</summary>
    public static float[][] PreviewFrames(WavetableRecipe recipe)
    {
        // Lookup and store take the lock separately and generation runs outside it, so two callers
        // may both generate and the last store stays.
        var key = WavetableGenerator.Key(recipe);
        // A null family id is cached under "".
        var family = recipe.FamilyId ?? "";
        lock (Previews)
            if (Previews.TryGetValue(family, out var last) && string.Equals(last.Key, key, StringComparison.Ordinal)) return last.Frames;
        var frames = WavetableGenerator.Generate(recipe);
        lock (Previews) Previews[family] = (key, frames);
        return frames;
    }

    private static string ValueKey(int i) => "design.p" + i.ToString(CultureInfo.InvariantCulture);
}

/// <summary>Files a component carries, decoded for playing.</summary>
internal static class ComponentAudio
{
    /// <summary>
    /// Entries live as long as the file object does; nothing removes them.
    /// </summary>
    private static readonly ConditionalWeakTable<LuaComponentFile, Legacy.Audio.DecodedAudio> Decoded = new();

    /// <summary>The carried file as audio; null when it is not audio this reads.</summary>
    public static Legacy.Audio.DecodedAudio? Decode(LuaComponentFile file)
    {
        if (Decoded.TryGetValue(file, out var audio)) return audio;
        try
        {
            // Files whose format ends with the compressed suffix hold raw deflate data with no
            // zlib header.
            var data = file.Format.EndsWith(LuaComponentFiles.Compressed, StringComparison.Ordinal) ? Inflate(file.Data) : file.Data;
            audio = Legacy.Audio.ExternalAudioDecoder.Decode(data, file.Name);
        }
        catch (InvalidDataException) { audio = null; }
        // Failures are not stored, so an unreadable file is decoded again on every call.
        if (audio is not null) Decoded.AddOrUpdate(file, audio);
        return audio;
    }

    /// <summary>A content item as audio, decoded once and kept in <see cref="ContentModules.LoadedWaves"/>.</summary>
    public static Legacy.Audio.DecodedAudio? FromContent(IContentSource? content, Guid? pack, Guid item)
    {
        // Cached by item id alone, whatever the pack.
        if (ContentModules.LoadedWaves.TryGetValue(item, out var known)) return known;
        if (content?.Load(pack, item) is not { } bytes) return null;
        try
        {
            if (Legacy.Audio.ExternalAudioDecoder.Decode(bytes) is not { } audio) return null;
            return ContentModules.LoadedWaves[item] = audio;
        }
        catch (InvalidDataException) { return null; }
    }

    public static byte[] Inflate(byte[] data)
    {
        using var input = new DeflateStream(new MemoryStream(data, false), CompressionMode.Decompress);
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }
}

/// <summary>Wavetables pulled from the song's samples: each slot's sample cut into single-cycle frames, kept per slot and mode.</summary>
public sealed class WavetableExtractionCache(IWaveBankSampleSource? bank)
{
    private readonly Dictionary<(int Slot, int Mode), float[][]> tables = [];

    /// <summary>
    /// The sample in <paramref name="slot"/> as frames of <see cref="WavetableGenerator.FrameLength"/>: mode 0 takes
    /// consecutive stretches from its start, mode 1 spreads them evenly over the whole sample. None when the slot is empty.
    /// </summary>
    public float[][] Frames(int slot, int mode)
    {
        // Checked and stored under separate locks, so two misses on one slot may both extract.
        lock (tables)
            if (tables.TryGetValue((slot, mode), out var known)) return known;
        // A slot shorter than one frame gives no frames, and that result is not stored.
        if (bank is null || !bank.TryGetSlot(slot, out var left, out var right, out _) || left.Length < WavetableGenerator.FrameLength)
            return [];
        var length = WavetableGenerator.FrameLength;
        // At most 64 frames, and never more whole frames than the sample holds: 10000 samples give
        // 4.
        var count = Math.Min(WavetableGenerator.FrameCount * 4, left.Length / length);
        // Mode 1 spaces the starts so the last frame ends inside the sample. For example, 10000
        // samples and 4 frames give a step of 2650 and a last frame at 7950..9997.
        var step = mode == 1 && count > 1 ? (left.Length - length) / (count - 1) : length;
        var frames = new float[count][];
        for (var f = 0; f < count; f++)
        {
            var frame = new float[length];
            // The sum of left and right over 65536 is their mean, brought from 16-bit range to
            // about ±1.
            for (var i = 0; i < length; i++) frame[i] = (left[f * step + i] + right[f * step + i]) / 65536f;
            frames[f] = frame;
        }
        lock (tables) tables[(slot, mode)] = frames;
        return frames;
    }
}

/// <summary>Wavetables for drawing: the frames an oscillator would play, and one frame read through warp and morph.</summary>
public static class WavetableInspection
{
    /// <summary>An imported table's frames; null when there is none.</summary>
    public static float[][]? ImportedFrames(byte[]? imported) =>
        imported is null ? null : ImportedWavetableCodec.Decode(imported) is { Length: > 0 } frames ? frames : null;

    /// <summary>
    /// The frames of a table: a sample slot's frames when <paramref name="source"/> names one (0 up), else the factory
    /// table <paramref name="table"/> (a wavetable family at its defaults).
    /// </summary>
    public static float[][] Frames(int table, int source, WavetableExtractionCache cache, int mode)
    {
        // A slot with no frames falls back to a factory table.
        if (source >= 0 && cache.Frames(source, mode) is { Length: > 0 } extracted) return extracted;
        var families = WavetableGenerator.Families;
        // Wraps both ways: with four families, table 5 is family 1 and table -1 is family 3.
        var family = families[((table % families.Count) + families.Count) % families.Count];
        return WavetableDesign.PreviewFrames(new WavetableRecipe(family.Name, family.Id, family.Defaults()));
    }

    /// <summary>
    /// <paramref name="points"/> samples of one cycle at <paramref name="position"/> (0..1 across the frames), its
    /// phase warped (1 bend, 2 sync, 3 mirror) and its shape morphed (1 fold, 2 steps, 3 smooth) by their amounts.
    /// </summary>
    public static float[] Read(float[][] frames, float position, int warp, float warpAmount, int points, int morph, float morphAmount)
    {
        // Always at least one point, and silence when there are no frames.
        var y = new float[Math.Max(1, points)];
        if (frames.Length == 0) return y;
        // 16 frames at position 0.5 read 7.5, an even mix of frames 7 and 8.
        var at = Math.Clamp(position, 0, 1) * (frames.Length - 1);
        var i0 = (int)at;
        var i1 = Math.Min(frames.Length - 1, i0 + 1);
        var mix = at - i0;
        var amount = Math.Clamp(warpAmount, 0, 1);
        for (var k = 0; k < y.Length; k++)
        {
            var p = k / (float)y.Length;
            // Bend raises the phase to 4^(2a − 1): 0.25 at amount 0, unchanged at 0.5, 4 at 1.
            // Sync runs the cycle 1 to 8 times. Mirror at 0 reads the cycle forward then back, and
            // at 1 leaves the phase alone.
            p = warp switch
            {
                1 => MathF.Pow(p, MathF.Pow(4, amount * 2 - 1)),
                2 => p * (1 + amount * 7) % 1,
                3 => p < 0.5f ? p * 2 * (1 - amount) + p * amount : (1 - p) * 2 * (1 - amount) + p * amount,
                _ => p,
            };
            var v = Sample(frames[i0], p) * (1 - mix) + Sample(frames[i1], p) * mix;
            var m = Math.Clamp(morphAmount, 0, 1);
            // Fold drives up to 5×. Steps quantises to steps of 1/17 down to 1/2, with none at
            // amount 0. Smooth blends towards a sine at 0.8.
            v = morph switch
            {
                1 => Fold(v * (1 + m * 4)),
                2 => m > 0 ? MathF.Round(v * (17 - m * 15)) / (17 - m * 15) : v,
                3 => v * (1 - m) + MathF.Sin(2 * MathF.PI * p) * m * 0.8f,
                _ => v,
            };
            y[k] = Math.Clamp(v, -1, 1);
        }
        return y;
    }

    /// <summary>A triangle fold of anything past ±1 back inside.</summary>
    private static float Fold(float x)
    {
        // Period 4. C#'s % keeps the sign, hence the fix-up. So 1.5 maps to 0.5 and -1.5 to -0.5.
        var y = (x + 1) % 4;
        if (y < 0) y += 4;
        return y < 2 ? y - 1 : 3 - y;
    }

    private static float Sample(float[] frame, float phase)
    {
        if (frame.Length == 0) return 0;
        var x = phase * frame.Length;
        // The frame is cyclic: past the last sample it interpolates back towards the first.
        var i = (int)x % frame.Length;
        var f = x - MathF.Floor(x);
        return frame[i] + (frame[(i + 1) % frame.Length] - frame[i]) * f;
    }
}
