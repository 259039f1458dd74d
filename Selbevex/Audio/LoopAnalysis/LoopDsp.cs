namespace Selbevex.Audio;

/// <summary>
/// The plain signal analysis the loop decomposers share: onsets by spectral flux, attack points from a fine energy
/// envelope, pitch by YIN and by normalised autocorrelation, and how far a rebuilt loop is from the original.
/// </summary>
internal static class LoopDsp
{
    /// <summary>Frames a spectral-flux frame spans, and the hop between frames.</summary>
    public const int FluxFrame = 1024;
    public const int FluxHop = 256;
    /// <summary>Frames one block of the attack envelope spans.</summary>
    public const int EnvelopeBlock = 32;

    /// <summary>A place where the sound gets suddenly louder: its frame and its strength (0..1 of the loop's strongest).</summary>
    public readonly record struct Onset(long Frame, double Strength);

    /// <summary>A pitch reading: the frequency (0 when none) and how aperiodic the frame is (0 a pure tone, 1 noise).</summary>
    public readonly record struct PitchReading(double Hz, double Aperiodicity);

    /// <summary>The two sides mixed to one, -1..1.</summary>
    public static float[] Mono(short[] left, short[] right)
    {
        var n = Math.Min(left.Length, right.Length);
        var mono = new float[n];
        for (var i = 0; i < n; i++) mono[i] = (left[i] + right[i]) / 65536f;
        return mono;
    }

    /// <summary>
    /// The onsets of the signal: each local peak of the log-compressed positive spectral flux, its strength how far it
    /// stands above the flux around it, scaled so the strongest is 1. Each frame lands on the attack the envelope shows.
    /// </summary>
    public static List<Onset> Onsets(float[] mono, int sampleRate, float[] envelope, CancellationToken token)
    {
        var hops = mono.Length / FluxHop + 1;
        var flux = new double[hops];
        var window = Hann(FluxFrame);
        var previous = new float[FluxFrame / 2 + 1];
        var current = new float[FluxFrame / 2 + 1];
        var re = new float[FluxFrame];
        var im = new float[FluxFrame];
        // The loop plays round: before its start is its end, so its first attack and its last frames read as they sound.
        for (var h = -1; h < hops; h++)
        {
            if ((h & 63) == 0) token.ThrowIfCancellationRequested();
            var start = h * FluxHop - FluxFrame / 2;
            for (var i = 0; i < FluxFrame; i++)
            {
                var at = mono.Length == 0 ? 0 : ((start + i) % mono.Length + mono.Length) % mono.Length;
                re[i] = mono.Length == 0 ? 0 : mono[at] * window[i];
                im[i] = 0;
            }
            SpectrumMath.Fft(re, im);
            double sum = 0;
            for (var k = 1; k <= FluxFrame / 2; k++)
            {
                current[k] = MathF.Log(1 + 100 * MathF.Sqrt(re[k] * re[k] + im[k] * im[k]));
                var rise = current[k] - previous[k];
                if (rise > 0) sum += rise;
            }
            if (h >= 0) flux[h] = sum;
            (previous, current) = (current, previous);
        }

        // A peak counts by how far it rises above the mean flux of the ~60 ms around it.
        var reach = Math.Max(2, (int)Math.Round(0.06 * sampleRate / FluxHop));
        var prefix = new double[hops + 1];
        for (var h = 0; h < hops; h++) prefix[h + 1] = prefix[h] + flux[h];
        var peaks = new List<(int Hop, double Height)>();
        for (var h = 0; h < hops - 1; h++)
        {
            if (flux[h] <= 0 || (h > 0 && flux[h] < flux[h - 1]) || flux[h] < flux[h + 1]) continue;
            var isPeak = true;
            for (var k = Math.Max(0, h - 3); k <= Math.Min(hops - 1, h + 3) && isPeak; k++)
                if (flux[k] > flux[h] || (flux[k] == flux[h] && k < h)) isPeak = false;
            // A frame whose window runs past the end reads the loop's start again: that attack is the one at frame 0.
            if (!isPeak || h * FluxHop + FluxFrame / 2 > mono.Length) continue;
            int a = Math.Max(0, h - reach), b = Math.Min(hops, h + reach + 1);
            var mean = (prefix[b] - prefix[a]) / (b - a);
            var height = flux[h] - mean;
            if (height > 0) peaks.Add((h, height));
        }
        var strongest = peaks.Count == 0 ? 1 : peaks.Max(p => p.Height);
        // The log spectrum rises as soon as the hit enters a frame's window, so the attack lies at or after the frame's centre.
        return peaks
            .Select(p => new Onset(AttackBetween(envelope, p.Hop * (long)FluxHop - FluxHop, p.Hop * (long)FluxHop + FluxFrame / 2) is var at && at >= 0 ? at : p.Hop * (long)FluxHop, p.Height / strongest))
            .Where(o => o.Strength >= 0.005)
            .ToList();
    }

    /// <summary>
    /// The signal's transient level per block of <see cref="EnvelopeBlock"/> frames: the RMS of its first difference,
    /// which a hit's attack raises at once while a low tone's own swing barely moves it.
    /// </summary>
    public static float[] Envelope(float[] mono)
    {
        var blocks = (mono.Length + EnvelopeBlock - 1) / EnvelopeBlock;
        var envelope = new float[blocks];
        for (var b = 0; b < blocks; b++)
        {
            double sum = 0;
            var end = Math.Min(mono.Length, (b + 1) * EnvelopeBlock);
            for (var i = Math.Max(1, b * EnvelopeBlock); i < end; i++)
            {
                var d = mono[i] - mono[i - 1];
                sum += d * d;
            }
            envelope[b] = (float)Math.Sqrt(sum / EnvelopeBlock);
        }
        return envelope;
    }

    /// <summary>The attack within <paramref name="reach"/> frames either side of <paramref name="frame"/>.</summary>
    public static long Attack(float[] envelope, long frame, int reach) => AttackBetween(envelope, frame - reach, frame + reach) is var at && at >= 0 ? at : frame;

    /// <summary>
    /// The attack between two frames: the start of the block where the transient level rises most over two blocks,
    /// moved back over a block still rising into it; -1 when nothing rises there.
    /// </summary>
    public static long AttackBetween(float[] envelope, long from, long to)
    {
        if (envelope.Length < 3) return -1;
        var first = (int)Math.Clamp(from / EnvelopeBlock, 2, envelope.Length - 1);
        var last = (int)Math.Clamp(to / EnvelopeBlock, 2, envelope.Length - 1);
        var best = -1;
        float rise = 0;
        for (var b = first; b <= last; b++)
        {
            var r = envelope[b] - envelope[b - 2];
            if (r > rise) { rise = r; best = b; }
        }
        if (best < 0) return -1;
        if (envelope[best - 1] - envelope[best - 2] > rise * 0.3f) best--;
        return (long)best * EnvelopeBlock;
    }

    /// <summary>A Hann window of <paramref name="n"/> points.</summary>
    public static float[] Hann(int n)
    {
        var w = new float[n];
        for (var i = 0; i < n; i++) w[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / n));
        return w;
    }

    /// <summary>
    /// The pitch of <paramref name="length"/> frames from <paramref name="start"/> by YIN: the cumulative mean normalised
    /// difference, its first dip under 0.15 (else its lowest point) between the two frequencies, refined by a parabola.
    /// </summary>
    public static PitchReading Yin(float[] x, int start, int length, int sampleRate, double minHz, double maxHz)
    {
        var maxLag = Math.Min(length / 2, (int)(sampleRate / minHz) + 1);
        var minLag = Math.Max(2, (int)(sampleRate / maxHz));
        if (maxLag <= minLag + 2) return new PitchReading(0, 1);
        var (r, e1, e2) = Correlate(x, start, length, maxLag + 1);
        var d = new double[maxLag + 1];
        for (var t = 1; t <= maxLag; t++) d[t] = Math.Max(0, e1[t] + e2[t] - 2 * r[t]);
        var cmnd = new double[maxLag + 1];
        cmnd[0] = 1;
        double running = 0;
        for (var t = 1; t <= maxLag; t++)
        {
            running += d[t];
            cmnd[t] = running <= 1e-12 ? 1 : d[t] * t / running;
        }
        var lag = -1;
        for (var t = minLag; t < maxLag; t++)
        {
            if (cmnd[t] >= 0.15) continue;
            while (t + 1 < maxLag && cmnd[t + 1] < cmnd[t]) t++;
            lag = t;
            break;
        }
        if (lag < 0)
        {
            lag = minLag;
            for (var t = minLag; t < maxLag; t++) if (cmnd[t] < cmnd[lag]) lag = t;
        }
        if (e1[0] <= 1e-9) return new PitchReading(0, 1);
        var refined = Parabola(cmnd, lag);
        return new PitchReading(sampleRate / refined, Math.Clamp(cmnd[lag], 0, 1));
    }

    /// <summary>
    /// The pitch of the frames by normalised autocorrelation: the first peak within a tenth of the highest between
    /// the two frequencies, so a lower octave does not win; its aperiodicity is one less the correlation there.
    /// </summary>
    public static PitchReading Autocorrelation(float[] x, int start, int length, int sampleRate, double minHz, double maxHz)
    {
        var maxLag = Math.Min(length / 2, (int)(sampleRate / minHz) + 1);
        var minLag = Math.Max(2, (int)(sampleRate / maxHz));
        if (maxLag <= minLag + 2) return new PitchReading(0, 1);
        var (r, e1, e2) = Correlate(x, start, length, maxLag + 2);
        if (e1[0] <= 1e-9) return new PitchReading(0, 1);
        var n = new double[maxLag + 2];
        for (var t = 0; t <= maxLag + 1; t++)
        {
            var energy = Math.Sqrt(e1[t] * e2[t]);
            n[t] = energy <= 1e-12 ? 0 : r[t] / energy;
        }
        double highest = 0;
        for (var t = minLag; t <= maxLag; t++) highest = Math.Max(highest, n[t]);
        if (highest <= 0.1) return new PitchReading(0, 1);
        for (var t = minLag; t <= maxLag; t++)
        {
            if (n[t] < highest * 0.9 || n[t] < n[t - 1] || n[t] < n[t + 1]) continue;
            var peak = Vertex(n[t - 1], n[t], n[t + 1], t);
            return new PitchReading(sampleRate / Math.Max(1, peak), Math.Clamp(1 - n[t], 0, 1));
        }
        return new PitchReading(0, 1);
    }

    /// <summary>A frequency as a MIDI note number (69 is A 440 Hz).</summary>
    public static double Midi(double hz) => 69 + 12 * Math.Log2(hz / 440);

    /// <summary>How far the rebuilt signal is from the reference, in dB of the reference's energy; 0 is as far as silence.</summary>
    public static double ResidualDb(float[] reference, float[] rebuilt)
    {
        double error = 0, energy = 0;
        for (var i = 0; i < reference.Length; i++)
        {
            var y = i < rebuilt.Length ? rebuilt[i] : 0;
            error += (reference[i] - y) * (reference[i] - y);
            energy += reference[i] * reference[i];
        }
        return energy <= 1e-12 ? 0 : Math.Max(-99, 10 * Math.Log10(Math.Max(1e-12, error / energy)));
    }

    /// <summary>
    /// How far the rebuilt signal's spectrogram is from the reference's (magnitudes only, so a note played again at
    /// another phase still counts as the same), in dB of the reference's; 0 is as far as silence.
    /// </summary>
    public static double SpectralResidualDb(float[] reference, float[] rebuilt, CancellationToken token)
    {
        const int Size = 2048;
        var window = Hann(Size);
        var a = new float[Size];
        var ai = new float[Size];
        var b = new float[Size];
        var bi = new float[Size];
        double error = 0, energy = 0;
        for (var start = 0; start < reference.Length; start += Size / 2)
        {
            token.ThrowIfCancellationRequested();
            for (var i = 0; i < Size; i++)
            {
                var at = start + i;
                a[i] = at < reference.Length ? reference[at] * window[i] : 0;
                b[i] = at < rebuilt.Length ? rebuilt[at] * window[i] : 0;
                ai[i] = bi[i] = 0;
            }
            SpectrumMath.Fft(a, ai);
            SpectrumMath.Fft(b, bi);
            for (var k = 1; k <= Size / 2; k++)
            {
                var x = Math.Sqrt(a[k] * a[k] + ai[k] * ai[k]);
                var y = Math.Sqrt(b[k] * b[k] + bi[k] * bi[k]);
                error += (x - y) * (x - y);
                energy += x * x;
            }
        }
        return energy <= 1e-12 ? 0 : Math.Max(-99, 10 * Math.Log10(Math.Max(1e-12, error / energy)));
    }

    /// <summary>Clamps a float sample into 16 bits.</summary>
    public static short ToShort(double v) => (short)Math.Clamp(Math.Round(v), short.MinValue, short.MaxValue);

    /// <summary>
    /// The frames' autocorrelation up to <paramref name="lags"/> by FFT, and the energies of the two overlapping parts
    /// at each lag (the head, the tail).
    /// </summary>
    private static (double[] R, double[] Head, double[] Tail) Correlate(float[] x, int start, int length, int lags)
    {
        var size = 1;
        while (size < length * 2) size <<= 1;
        var re = new float[size];
        var im = new float[size];
        var squares = new double[length + 1];
        for (var i = 0; i < length; i++)
        {
            var v = start + i >= 0 && start + i < x.Length ? x[start + i] : 0;
            re[i] = v;
            squares[i + 1] = squares[i] + v * (double)v;
        }
        SpectrumMath.Fft(re, im);
        for (var k = 0; k < size; k++)
        {
            re[k] = re[k] * re[k] + im[k] * im[k];
            im[k] = 0;
        }
        SpectrumMath.Fft(re, im);
        var r = new double[lags];
        var head = new double[lags];
        var tail = new double[lags];
        for (var t = 0; t < lags && t < length; t++)
        {
            r[t] = re[t] / size;
            head[t] = squares[length - t];
            tail[t] = squares[length] - squares[t];
        }
        return (r, head, tail);
    }

    /// <summary>Where the parabola through the point and its neighbours turns.</summary>
    private static double Parabola(double[] y, int at) =>
        at <= 0 || at >= y.Length - 1 ? at : Vertex(y[at - 1], y[at], y[at + 1], at);

    private static double Vertex(double a, double b, double c, int at)
    {
        var divisor = a - 2 * b + c;
        return Math.Abs(divisor) < 1e-12 ? at : at + 0.5 * (a - c) / divisor;
    }
}
