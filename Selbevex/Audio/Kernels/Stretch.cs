namespace Selbevex.Audio.Kernels;

/// <summary>Fitting audio to a length: by resampling (pitch follows) or by WSOLA time-stretching (pitch kept).</summary>
internal static class Stretch
{
    /// <summary>The audio resampled to <paramref name="length"/> frames, cubic-interpolated.</summary>
    public static float[] Resample(float[] x, int length)
    {
        var y = new float[Math.Max(0, length)];
        if (x.Length == 0 || length <= 0) return y;
        var step = length > 1 ? (x.Length - 1) / (double)(length - 1) : 0;
        for (var i = 0; i < length; i++)
        {
            var p = i * step;
            var k = (int)p;
            var t = (float)(p - k);
            float xm = x[Math.Max(0, k - 1)], x0 = x[k], x1 = x[Math.Min(x.Length - 1, k + 1)], x2 = x[Math.Min(x.Length - 1, k + 2)];
            y[i] = x0 + 0.5f * t * (x1 - xm + t * (2 * xm - 5 * x0 + 4 * x1 - x2 + t * (3 * (x0 - x1) + x2 - xm)));
        }
        return y;
    }

    /// <summary>
    /// Stretches a stereo pair to <paramref name="length"/> frames keeping its pitch: Hann grains overlap-added at a
    /// fixed hop, each taken from where the input best continues the last one (WSOLA).
    /// </summary>
    public static (float[] L, float[] R) TimeStretch(float[] l, float[] r, int length, int rate, CancellationToken cancel = default)
    {
        var outL = new float[Math.Max(0, length)];
        var outR = new float[outL.Length];
        var n = l.Length;
        if (n == 0 || length <= 0) return (outL, outR);
        if (Math.Abs(n - length) <= 1) { Array.Copy(l, outL, Math.Min(n, length)); Array.Copy(r, outR, Math.Min(n, length)); return (outL, outR); }
        var window = Math.Clamp(rate / 22, 256, 4096) & ~1;
        var hop = window / 2;
        var tolerance = window / 4;
        var ratio = n / (double)length;
        var hann = new float[window];
        for (var i = 0; i < window; i++) hann[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / window));
        var weight = new float[length + window];
        var previous = -1L;
        for (long outAt = 0; outAt < length; outAt += hop)
        {
            if (((outAt / hop) & 63) == 0) cancel.ThrowIfCancellationRequested();
            var nominal = (long)(outAt * ratio);
            var best = nominal;
            if (previous >= 0)
            {
                // The input right after the last grain is what would continue it seamlessly.
                var natural = previous + hop;
                var bestScore = double.NegativeInfinity;
                for (var delta = -tolerance; delta <= tolerance; delta += 2)
                {
                    var candidate = nominal + delta;
                    if (candidate < 0 || candidate + hop >= n) continue;
                    double score = 0;
                    for (var k = 0; k < hop; k += 4)
                    {
                        var a = natural + k;
                        if (a >= n) break;
                        score += (l[candidate + k] + r[candidate + k]) * (l[a] + r[a]);
                    }
                    if (score > bestScore) { bestScore = score; best = candidate; }
                }
            }
            best = Math.Clamp(best, 0, Math.Max(0, n - 1));
            for (var k = 0; k < window; k++)
            {
                var o = outAt + k;
                var src = best + k;
                if (o >= length) break;
                if (src >= n) break;
                outL[o] += l[src] * hann[k];
                outR[o] += r[src] * hann[k];
                weight[o] += hann[k];
            }
            previous = best;
        }
        for (var i = 0; i < length; i++)
        {
            if (weight[i] > 1e-3f) { outL[i] /= weight[i]; outR[i] /= weight[i]; }
        }
        return (outL, outR);
    }

    /// <summary>
    /// A lap: the source pair fitted to <paramref name="length"/> frames, its pitch kept (<paramref name="keepPitch"/>)
    /// or following the speed, then moved by <paramref name="cents"/>.
    /// </summary>
    public static (float[] L, float[] R) Fit(float[] l, float[] r, int length, bool keepPitch, float cents, int rate, CancellationToken cancel)
    {
        var shift = Math.Pow(2, cents / 1200.0);
        if (!keepPitch && Math.Abs(cents) < 0.5f) return (Resample(l, length), Resample(r, length));
        if (!keepPitch)
        {
            // The speed sets the pitch; the cents move it on without moving the length.
            var sped = (Resample(l, length), Resample(r, length));
            var raised = (int)Math.Max(1, Math.Round(length / shift));
            var (sl, sr) = TimeStretch(Resample(sped.Item1, raised), Resample(sped.Item2, raised), length, rate, cancel);
            return (sl, sr);
        }
        // Resample by the shift, then stretch back out to the length.
        var pitched = (int)Math.Max(1, Math.Round(l.Length / shift));
        return TimeStretch(Math.Abs(shift - 1) < 1e-6 ? l : Resample(l, pitched), Math.Abs(shift - 1) < 1e-6 ? r : Resample(r, pitched), length, rate, cancel);
    }
}
