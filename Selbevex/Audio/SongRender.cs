using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>A whole song rendered offline, for export and measuring.</summary>
public static class SongRender
{
    /// <summary>Seconds rendered past the song's end at most, while its tails ring out.</summary>
    private const int MaxTailSeconds = 10;

    /// <summary>The rendered song: 16-bit left and right at its rate.</summary>
    public sealed class Pcm
    {
        public required short[] Left { get; init; }
        public required short[] Right { get; init; }
        public int SampleRate { get; init; } = 44100;
        public int Frames => Left.Length;
    }

    /// <summary>
    /// Renders the song from its start to its end and on while its tails ring out, every sample clip fitted first
    /// (an offline render waits rather than leave one silent). Progress runs 0..1.
    /// </summary>
    public static Task<Pcm> ToPcmAsync(Song song, IProgress<float>? progress = null, CancellationToken cancel = default) =>
        Task.Run(() => Render(song, 44100, progress, cancel), cancel);

    private static Pcm Render(Song song, int rate, IProgress<float>? progress, CancellationToken cancel)
    {
        var renderer = new NaiveSongRenderer(song, rate) { SampleClipCacheSynchronous = true, BankStretchSynchronous = true, Loop = TransportLoop.Off };
        var total = Math.Max(1L, (long)renderer.LengthBars * renderer.BarFrames);
        var left = new List<short>((int)Math.Min(int.MaxValue / 4, total + rate));
        var right = new List<short>(left.Capacity);
        const int block = 4096;
        var buffer = new float[block * 2];
        renderer.Play(0);
        long done = 0;
        var lastReport = -1;
        while (renderer.Playing)
        {
            cancel.ThrowIfCancellationRequested();
            renderer.Render(buffer, block);
            var n = (int)Math.Min(block, total - done);
            Append(buffer, n, left, right);
            done += n;
            var percent = (int)(done * 100 / total);
            if (percent != lastReport)
            {
                lastReport = percent;
                progress?.Report(Math.Min(1f, done / (float)total));
            }
            if (done >= total) break;
        }
        // The tails: the renderer has stopped at the end, so the graphs ring out on their own.
        renderer.RingOut(buffer, block, MaxTailSeconds * rate, (b, n) => Append(b, n, left, right), cancel);
        progress?.Report(1f);
        return new Pcm { Left = [.. left], Right = [.. right], SampleRate = rate };
    }

    private static void Append(float[] buffer, int frames, List<short> left, List<short> right)
    {
        for (var i = 0; i < frames; i++)
        {
            left.Add((short)Math.Clamp(MathF.Round(buffer[i * 2] * 32767f), -32768f, 32767f));
            right.Add((short)Math.Clamp(MathF.Round(buffer[i * 2 + 1] * 32767f), -32768f, 32767f));
        }
    }
}

/// <summary>
/// Loudness as EBU R 128 / ITU-R BS.1770-4 measures it: K-weighted mean square in 400 ms blocks (momentary) and 3 s
/// (short-term); integrated over the blocks above -70 LUFS and within 10 LU of their mean; the loudness range from
/// the short-term values' 10th to 95th percentile; the true peak at four times the rate.
/// </summary>
public sealed class LoudnessMeter
{
    private readonly int rate;
    private readonly List<double> blockPowers = [];
    private readonly List<double> shortTermPowers = [];

    public LoudnessMeter(int sampleRate) => rate = Math.Max(8000, sampleRate);

    public float IntegratedLufs { get; private set; } = -150;
    public float LoudnessRangeLu { get; private set; }
    public float TruePeakDb { get; private set; } = -150;
    public float MaxMomentaryLufs { get; private set; } = -150;
    public float MaxShortTermLufs { get; private set; } = -150;

    /// <summary>Measures the whole programme (call once per song).</summary>
    public void Process(short[] left, short[] right)
    {
        var frames = Math.Min(left.Length, right.Length);
        var weightedL = KWeight(left, frames);
        var weightedR = KWeight(right, frames);
        var squares = new double[frames + 1];
        for (var i = 0; i < frames; i++) squares[i + 1] = squares[i] + weightedL[i] * weightedL[i] + weightedR[i] * weightedR[i];
        double Power(long from, long length) => (squares[Math.Min(frames, from + length)] - squares[from]) / length;
        var block = (int)(0.4 * rate);
        var hop = block / 4;
        for (long start = 0; start + block <= frames; start += hop) blockPowers.Add(Power(start, block));
        var shortTerm = 3 * rate;
        var stHop = rate / 10;
        for (long start = 0; start + shortTerm <= frames; start += stHop) shortTermPowers.Add(Power(start, shortTerm));
        MaxMomentaryLufs = blockPowers.Count == 0 ? -150 : (float)Lufs(blockPowers.Max());
        MaxShortTermLufs = shortTermPowers.Count == 0 ? -150 : (float)Lufs(shortTermPowers.Max());
        IntegratedLufs = (float)Integrated(blockPowers);
        LoudnessRangeLu = (float)Range(shortTermPowers);
        TruePeakDb = (float)(20 * Math.Log10(Math.Max(1e-8, Math.Max(TruePeak(left, frames), TruePeak(right, frames)))));
    }

    private static double Lufs(double meanSquare) => meanSquare <= 1e-15 ? -150 : -0.691 + 10 * Math.Log10(meanSquare);

    private static double Integrated(List<double> powers)
    {
        var gated = powers.Where(p => Lufs(p) > -70).ToList();
        if (gated.Count == 0) return -150;
        var relative = Lufs(gated.Average()) - 10;
        var kept = gated.Where(p => Lufs(p) > relative).ToList();
        return kept.Count == 0 ? -150 : Lufs(kept.Average());
    }

    private static double Range(List<double> powers)
    {
        var gated = powers.Where(p => Lufs(p) > -70).ToList();
        if (gated.Count == 0) return 0;
        var relative = Lufs(gated.Average()) - 20;
        var levels = gated.Select(Lufs).Where(l => l > relative).OrderBy(l => l).ToList();
        if (levels.Count < 2) return 0;
        double Percentile(double q) => levels[(int)Math.Round(q * (levels.Count - 1))];
        return Percentile(0.95) - Percentile(0.10);
    }

    /// <summary>
    /// The K-weighting: the head's high shelf (+4 dB above about 1.5 kHz), then the RLB high-pass (about 38 Hz), from
    /// the analogue prototypes by the bilinear transform so any rate gets the standard's response.
    /// </summary>
    private double[] KWeight(short[] x, int frames)
    {
        var y = new double[frames];
        var (sb0, sb1, sb2, sa1, sa2) = Shelf(rate);
        var (hb0, hb1, hb2, ha1, ha2) = HighPass(rate);
        double sx1 = 0, sx2 = 0, sy1 = 0, sy2 = 0, hx1 = 0, hx2 = 0, hy1 = 0, hy2 = 0;
        for (var i = 0; i < frames; i++)
        {
            var v = x[i] / 32768.0;
            var s = sb0 * v + sb1 * sx1 + sb2 * sx2 - sa1 * sy1 - sa2 * sy2;
            sx2 = sx1; sx1 = v; sy2 = sy1; sy1 = s;
            var h = hb0 * s + hb1 * hx1 + hb2 * hx2 - ha1 * hy1 - ha2 * hy2;
            hx2 = hx1; hx1 = s; hy2 = hy1; hy1 = h;
            y[i] = h;
        }
        return y;
    }

    private static (double, double, double, double, double) Shelf(int rate)
    {
        const double f0 = 1681.974450955533, g = 3.999843853973347, q = 0.7071752369554196;
        var k = Math.Tan(Math.PI * f0 / rate);
        var vh = Math.Pow(10, g / 20);
        var vb = Math.Pow(vh, 0.4996667741545416);
        var a0 = 1 + k / q + k * k;
        return ((vh + vb * k / q + k * k) / a0, 2 * (k * k - vh) / a0, (vh - vb * k / q + k * k) / a0,
            2 * (k * k - 1) / a0, (1 - k / q + k * k) / a0);
    }

    private static (double, double, double, double, double) HighPass(int rate)
    {
        const double f0 = 38.13547087602444, q = 0.5003270373238773;
        var k = Math.Tan(Math.PI * f0 / rate);
        var a0 = 1 + k / q + k * k;
        return (1, -2, 1, 2 * (k * k - 1) / a0, (1 - k / q + k * k) / a0);
    }

    /// <summary>The highest peak between the samples too, read at four times the rate.</summary>
    private static double TruePeak(short[] x, int frames)
    {
        double peak = 0;
        for (var i = 0; i < frames; i++)
        {
            double a = x[Math.Max(0, i - 1)] / 32768.0, b = x[i] / 32768.0, c = x[Math.Min(frames - 1, i + 1)] / 32768.0, d = x[Math.Min(frames - 1, i + 2)] / 32768.0;
            for (var p = 0; p < 4; p++)
            {
                var t = p / 4.0;
                var v = b + 0.5 * t * (c - a + t * (2 * a - 5 * b + 4 * c - d + t * (3 * (b - c) + d - a)));
                peak = Math.Max(peak, Math.Abs(v));
            }
        }
        return peak;
    }
}

/// <summary>How a loudness reads against a target, for the loudness report and the loudness module.</summary>
public static class LoudnessModule
{
    /// <summary>"2.3 LU under the -14 LUFS streaming target", or over, or on it.</summary>
    public static string Verdict(float integratedLufs, float targetLufs)
    {
        var name = targetLufs switch { -14f => "streaming", -23f => "broadcast (EBU R 128)", _ => "" };
        var target = $"the {targetLufs:0} LUFS{(name.Length > 0 ? " " + name : "")} target";
        if (integratedLufs <= -120) return "Silent, so nowhere near " + target;
        var difference = integratedLufs - targetLufs;
        if (Math.Abs(difference) < 0.5f) return "On " + target;
        return $"{Math.Abs(difference):0.0} LU {(difference > 0 ? "over" : "under")} {target}";
    }
}
