namespace Selbevex.Audio;

/// <summary>
/// Reads a drum loop for chopping: where its hits are (onsets by spectral flux, each on its attack) and, for a set of
/// cuts, which hits are the same drum, so a kit of pads can play the loop back.
/// </summary>
public static class DrumLoopDecomposer
{
    /// <summary>Bands the hit fingerprint measures, log-spaced from 40 Hz up.</summary>
    private const int Bands = 24;
    /// <summary>Spectra a fingerprint takes, one after another from the attack.</summary>
    private const int FingerprintFrames = 4;
    private const int FingerprintSize = 1024;

    /// <summary>
    /// How the loop is cut and grouped: how strong a hit must be to get a marker (0..1 of the strongest), how close two
    /// markers may be (in sixteenths at the loop's tempo), how different two hits may be and share a pad (0..1 of the
    /// hit's energy left over), and how well two pads must explain a stacked hit to play it (0 keeps every stack).
    /// </summary>
    public sealed record Settings(double OnsetThreshold, double MinGapSixteenths, double DuplicateResidual, double LayerFoldCeiling)
    {
        public static Settings Default { get; } = new(0.12, 0.5, 0.35, 0.25);
    }

    /// <summary>
    /// What the loop holds, worked out once: its audio, its attack envelope and every onset it has with its strength.
    /// The chop's markers and grouping are read from this for any settings.
    /// </summary>
    public sealed class Analysis
    {
        internal Analysis(short[] left, short[] right, int sampleRate, float[] mono, float[] envelope, List<LoopDsp.Onset> onsets)
        {
            Left = left;
            Right = right;
            SampleRate = sampleRate;
            Mono = mono;
            Envelope = envelope;
            Onsets = onsets;
        }

        internal short[] Left { get; }
        internal short[] Right { get; }
        internal int SampleRate { get; }
        internal float[] Mono { get; }
        internal float[] Envelope { get; }
        internal List<LoopDsp.Onset> Onsets { get; }
        internal long Frames => Mono.Length;

        /// <summary>The attack within 8 ms of the frame (frames of the loop).</summary>
        internal long SnapToAttack(long frame) => LoopDsp.Attack(Envelope, frame, (int)(0.008 * SampleRate));
    }

    /// <summary>Reads the loop (its two sides, from its first frame) for chopping.</summary>
    public static Analysis Analyse(short[] left, short[] right, int sampleRate, CancellationToken token)
    {
        var rate = Math.Max(1, sampleRate);
        var mono = LoopDsp.Mono(left, right);
        var envelope = LoopDsp.Envelope(mono);
        token.ThrowIfCancellationRequested();
        var onsets = LoopDsp.Onsets(mono, rate, envelope, token);
        return new Analysis(left, right, rate, mono, envelope, onsets);
    }

    /// <summary>
    /// A hit's fingerprint: the magnitudes of log-spaced bands over the first few spectra from its start, up to the
    /// end of its slice. Its loudness is kept in <paramref name="energy"/>; the fingerprint compares shapes.
    /// </summary>
    internal static float[] Fingerprint(Analysis analysis, long start, long end, out double energy, out double centroidHz)
    {
        var vector = new float[Bands * FingerprintFrames];
        var window = LoopDsp.Hann(FingerprintSize);
        var re = new float[FingerprintSize];
        var im = new float[FingerprintSize];
        var rate = analysis.SampleRate;
        var edges = new int[Bands + 1];
        for (var b = 0; b <= Bands; b++)
            edges[b] = Math.Clamp((int)Math.Round(40 * Math.Pow(Math.Min(20000, rate / 2.0) / 40, b / (double)Bands) * FingerprintSize / rate), 1, FingerprintSize / 2);
        energy = 0;
        double weighted = 0, total = 0;
        for (var f = 0; f < FingerprintFrames; f++)
        {
            var from = start + f * (FingerprintSize / 2);
            for (var i = 0; i < FingerprintSize; i++)
            {
                var at = from + i;
                re[i] = at < end && at < analysis.Mono.Length ? analysis.Mono[at] * window[i] : 0;
                im[i] = 0;
            }
            SpectrumMath.Fft(re, im);
            for (var b = 0; b < Bands; b++)
            {
                double sum = 0;
                for (var k = edges[b]; k < Math.Max(edges[b] + 1, edges[b + 1]); k++)
                {
                    var power = re[k] * re[k] + im[k] * im[k];
                    sum += power;
                    weighted += power * k * rate / (double)FingerprintSize;
                    total += power;
                }
                vector[f * Bands + b] = (float)Math.Sqrt(sum);
                energy += sum;
            }
        }
        centroidHz = total <= 1e-12 ? 0 : weighted / total;
        return vector;
    }

    /// <summary>
    /// What is left of <paramref name="a"/> once <paramref name="b"/>, at its best level, is taken from it, as a share
    /// of <paramref name="a"/>'s energy: 0 when one is the other louder or quieter, 1 when they share nothing.
    /// </summary>
    internal static double Residual(float[] a, float[] b)
    {
        double ab = 0, aa = 0, bb = 0;
        for (var i = 0; i < a.Length; i++)
        {
            ab += a[i] * (double)b[i];
            aa += a[i] * (double)a[i];
            bb += b[i] * (double)b[i];
        }
        if (aa <= 1e-18 || bb <= 1e-18) return aa <= 1e-18 && bb <= 1e-18 ? 0 : 1;
        return Math.Clamp(1 - ab * ab / (aa * bb), 0, 1);
    }

    /// <summary>
    /// What is left of <paramref name="a"/> once the best non-negative mix of <paramref name="b"/> and
    /// <paramref name="c"/> is taken from it, as a share of its energy, and the two levels of that mix.
    /// </summary>
    internal static double LayerResidual(float[] a, float[] b, float[] c, out double gainB, out double gainC)
    {
        double ab = 0, ac = 0, bb = 0, cc = 0, bc = 0, aa = 0;
        for (var i = 0; i < a.Length; i++)
        {
            ab += a[i] * (double)b[i];
            ac += a[i] * (double)c[i];
            bb += b[i] * (double)b[i];
            cc += c[i] * (double)c[i];
            bc += b[i] * (double)c[i];
            aa += a[i] * (double)a[i];
        }
        gainB = gainC = 0;
        if (aa <= 1e-18) return 0;
        var det = bb * cc - bc * bc;
        if (det > 1e-18)
        {
            gainB = (ab * cc - ac * bc) / det;
            gainC = (ac * bb - ab * bc) / det;
        }
        if (gainB <= 0 || gainC <= 0)
        {
            // A negative level means one pad alone fits better: that is a plain match, not a layer.
            gainB = gainC = 0;
            return 1;
        }
        var left = aa - 2 * gainB * ab - 2 * gainC * ac + gainB * gainB * bb + gainC * gainC * cc + 2 * gainB * gainC * bc;
        return Math.Clamp(left / aa, 0, 1);
    }
}
