using System.Globalization;
using System.Text.RegularExpressions;

namespace Selbevex.Core;

/// <summary>Where a sample's tempo came from.</summary>
public enum SampleTempoSource
{
    None = 0,
    /// <summary>The service or pack it came from stated it.</summary>
    Declared = 1,
    /// <summary>The file's own tags (a WAV's ACID chunk).</summary>
    Header = 2,
    /// <summary>Its file name says it ("loop_128bpm.wav").</summary>
    FileName = 3,
    /// <summary>Heard in the audio.</summary>
    Detected = 4,
}

/// <summary>What is known about a sample before anyone listens to it.</summary>
public sealed class SampleTempoQuery
{
    public long Frames { get; init; }
    public int SampleRate { get; init; }
    public string? FileName { get; init; }
    /// <summary>A tempo its source stated; 0 when none.</summary>
    public double MetadataBpm { get; init; }
    /// <summary>A length in bars its source stated; 0 when none.</summary>
    public int MetadataBars { get; init; }
    public SampleTempoTags? Acid { get; init; }
}

/// <summary>The audio tempo detection listens to: the sample's start, mono, and the song's tempo as a hint.</summary>
public sealed record SampleTempoInput(float[] Mono, int SampleRate, long Frames, double SongBpm);

/// <summary>A sample's tempo and length in bars (0 when unknown), where they came from and how sure it is (0..1).</summary>
public sealed record SampleTempoResult(double Bpm, double Bars, SampleTempoSource Source, double Confidence)
{
    public static SampleTempoResult None { get; } = new(0, 0, SampleTempoSource.None, 0);

    public bool HasTempo => Bpm > 0 && Source != SampleTempoSource.None;
}

/// <summary>A sample's tempo: from what it states, or heard in it.</summary>
public static partial class SampleTempo
{
    private const int MaxHeadSeconds = 30;
    /// <summary>A rise of energy under 1 dB (ln 10^0.1) is no onset one hears: a steady tone's frames differ by less.</summary>
    private const double OnsetFloor = 0.2303;

    /// <summary>The tempo from what is stated: the source's tempo or bars, the file's tags, its name; none when nothing says.</summary>
    public static SampleTempoResult Resolve(SampleTempoQuery query)
    {
        var seconds = query.SampleRate > 0 ? query.Frames / (double)query.SampleRate : 0;
        if (seconds <= 0) return SampleTempoResult.None;
        if (query.MetadataBpm > 0)
            return new SampleTempoResult(query.MetadataBpm, query.MetadataBars > 0 ? query.MetadataBars : BarsAt(seconds, query.MetadataBpm), SampleTempoSource.Declared, 1);
        if (query.MetadataBars > 0)
            return new SampleTempoResult(query.MetadataBars * 4 * 60 / seconds, query.MetadataBars, SampleTempoSource.Declared, 1);
        if (query.Acid is { OneShot: false, Bpm: > 0 } acid)
        {
            var beatsPerBar = acid.MeterNumerator > 0 ? acid.MeterNumerator : 4;
            var bars = acid.Beats > 0 ? acid.Beats / (double)beatsPerBar : BarsAt(seconds, acid.Bpm);
            return new SampleTempoResult(acid.Bpm, bars, SampleTempoSource.Header, 1);
        }
        if (query.FileName is { } name && BpmInName().Match(name) is { Success: true } match
            && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var named) && named is >= 40 and <= 300)
            return new SampleTempoResult(named, BarsAt(seconds, named), SampleTempoSource.FileName, 0.8);
        return SampleTempoResult.None;
    }

    /// <summary>Writes a result onto a bank sample; false when it holds no tempo.</summary>
    public static bool ApplyTo(WaveBankEntry entry, SampleTempoResult result)
    {
        if (!result.HasTempo) return false;
        entry.SourceBpm = result.Bpm;
        entry.DeclaredBars = result.Bars > 0 ? result.Bars : null;
        entry.BpmSource = result.Source switch
        {
            SampleTempoSource.Header => BpmSource.Header,
            SampleTempoSource.Detected => BpmSource.Detected,
            _ => BpmSource.Known,
        };
        return true;
    }

    /// <summary>The sample's first half minute as one channel, for detection.</summary>
    public static float[] MonoHead(short[] left, short[] right, int frames, int sampleRate)
    {
        var n = Math.Min(Math.Min(frames, Math.Min(left.Length, right.Length)), MaxHeadSeconds * Math.Max(1, sampleRate));
        var mono = new float[Math.Max(0, n)];
        for (var i = 0; i < mono.Length; i++) mono[i] = (left[i] + right[i]) / 65536f;
        return mono;
    }

    /// <summary>
    /// Hears the tempo: the onset strength (rises of energy over 1 dB in 10 ms frames) is autocorrelated over 60..200 BPM, the
    /// song's tempo and its halves and doubles favoured; the length then fixes the bars, and the tempo is trimmed so a
    /// loop of whole bars fits exactly.
    /// </summary>
    public static SampleTempoResult Detect(SampleTempoInput input)
    {
        var rate = input.SampleRate;
        if (rate <= 0 || input.Mono.Length < rate) return SampleTempoResult.None;
        var hop = rate / 100;
        var frames = input.Mono.Length / hop;
        var energy = new double[frames];
        for (var f = 0; f < frames; f++)
        {
            double sum = 0;
            for (var i = 0; i < hop; i++) { var x = input.Mono[f * hop + i]; sum += x * x; }
            energy[f] = Math.Log(1e-9 + sum);
        }
        var onset = new double[frames];
        for (var f = 1; f < frames; f++) onset[f] = Math.Max(0, energy[f] - energy[f - 1] - OnsetFloor);
        var mean = onset.Average();
        for (var f = 0; f < frames; f++) onset[f] -= mean;
        (double Bpm, double Score) best = (0, double.NegativeInfinity);
        var scores = new List<double>();
        for (var bpm = 60.0; bpm <= 200; bpm += 0.5)
        {
            var lag = 60.0 * 100 / bpm;
            var score = Correlation(onset, lag) + 0.5 * Correlation(onset, lag * 2) + 0.25 * Correlation(onset, lag * 4);
            if (input.SongBpm > 0)
            {
                var ratio = bpm / input.SongBpm;
                foreach (var k in new[] { 0.5, 1, 2 })
                    if (Math.Abs(ratio - k) < 0.02) score *= 1.15;
            }
            scores.Add(score);
            if (score > best.Score) best = (bpm, score);
        }
        if (best.Bpm <= 0 || best.Score <= 0) return SampleTempoResult.None;
        var spread = scores.Where(s => s > 0).DefaultIfEmpty(0).Average();
        var confidence = Math.Clamp(1 - spread / best.Score, 0, 1);
        var seconds = input.Frames / (double)rate;
        var bars = BarsAt(seconds, best.Bpm);
        var whole = Math.Round(bars);
        var bpmOut = best.Bpm;
        // A loop of whole bars: the tempo that makes it exactly that many.
        if (whole >= 1 && Math.Abs(bars - whole) < 0.15)
        {
            bpmOut = whole * 4 * 60 / seconds;
            bars = whole;
        }
        return new SampleTempoResult(Math.Round(bpmOut, 2), bars, SampleTempoSource.Detected, confidence);
    }

    private static double BarsAt(double seconds, double bpm) => seconds * bpm / 60 / 4;

    /// <summary>How the onsets repeat at a lag; 0 where the sample holds the lag less than twice, as a few frame pairs are no tempo.</summary>
    private static double Correlation(double[] x, double lag)
    {
        var whole = (int)lag;
        if (x.Length < 2 * lag) return 0;
        var frac = lag - whole;
        double sum = 0;
        for (var i = 0; i + whole + 1 < x.Length; i++) sum += x[i] * (x[i + whole] * (1 - frac) + x[i + whole + 1] * frac);
        return sum / Math.Max(1, x.Length - whole);
    }

    [GeneratedRegex(@"(?<![0-9])([0-9]{2,3}(?:\.[0-9]+)?)\s*-?\s*bpm", RegexOptions.IgnoreCase)]
    private static partial Regex BpmInName();
}
