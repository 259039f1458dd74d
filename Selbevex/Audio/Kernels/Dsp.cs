/*
 * Supplies the per-sample DSP building blocks that kernels use: biquad and state-variable filters,
 * a fractional delay line, one-pole smoothers, level followers, dB conversions, a stereo reverb
 * and oscillator waveforms. Each stateful type keeps its own history, so one instance serves one
 * channel. Callers set or pass coefficients and then call Run once per sample, in order. Reset or
 * Clear wipes the history but leaves the coefficients as they are. The biquad and state-variable
 * filters replace non-finite results with zero, so a single bad sample cannot keep feeding back.
 */
namespace Selbevex.Audio.Kernels;

/// <summary>A biquad section (RBJ cookbook), direct form I, one per channel.</summary>
internal struct Biquad
{
    /// <summary>
    /// Coefficients are already divided by d0, so the leading denominator term is an implicit 1.
    /// </summary>
    private float b0, b1, b2, a1, a2;
    private float x1, x2, y1, y2;

    public enum Shape { LowPass, HighPass, BandPass, Notch, Peak, LowShelf, HighShelf, AllPass }

    public void Set(Shape shape, double hz, double q, double gainDb, double rate)
    {
        // Clamping to 10 Hz up to 0.49 of the rate keeps w below pi; for example, 1000 Hz at 48000
        // gives w ≈ 0.1309.
        var w = 2 * Math.PI * Math.Clamp(hz, 10, rate * 0.49) / rate;
        var cos = Math.Cos(w);
        // Flooring q at 0.05 prevents a division by zero and an unbounded alpha.
        var alpha = Math.Sin(w) / (2 * Math.Max(0.05, q));
        // Amplitude from gainDb/40, the square root of the linear gain, as the peak and shelf
        // formulas expect; 6 dB gives a ≈ 1.413. Other shapes ignore it.
        var a = Math.Pow(10, gainDb / 40);
        double n0, n1, n2, d0, d1, d2;
        switch (shape)
        {
            case Shape.HighPass: n0 = (1 + cos) / 2; n1 = -(1 + cos); n2 = n0; d0 = 1 + alpha; d1 = -2 * cos; d2 = 1 - alpha; break;
            case Shape.BandPass: n0 = alpha; n1 = 0; n2 = -alpha; d0 = 1 + alpha; d1 = -2 * cos; d2 = 1 - alpha; break;
            case Shape.Notch: n0 = 1; n1 = -2 * cos; n2 = 1; d0 = 1 + alpha; d1 = -2 * cos; d2 = 1 - alpha; break;
            case Shape.AllPass: n0 = 1 - alpha; n1 = -2 * cos; n2 = 1 + alpha; d0 = 1 + alpha; d1 = -2 * cos; d2 = 1 - alpha; break;
            case Shape.Peak: n0 = 1 + alpha * a; n1 = -2 * cos; n2 = 1 - alpha * a; d0 = 1 + alpha / a; d1 = -2 * cos; d2 = 1 - alpha / a; break;
            case Shape.LowShelf:
            {
                var s = 2 * Math.Sqrt(a) * alpha;
                n0 = a * ((a + 1) - (a - 1) * cos + s); n1 = 2 * a * ((a - 1) - (a + 1) * cos); n2 = a * ((a + 1) - (a - 1) * cos - s);
                d0 = (a + 1) + (a - 1) * cos + s; d1 = -2 * ((a - 1) + (a + 1) * cos); d2 = (a + 1) + (a - 1) * cos - s;
                break;
            }
            case Shape.HighShelf:
            {
                var s = 2 * Math.Sqrt(a) * alpha;
                n0 = a * ((a + 1) + (a - 1) * cos + s); n1 = -2 * a * ((a - 1) + (a + 1) * cos); n2 = a * ((a + 1) + (a - 1) * cos - s);
                d0 = (a + 1) - (a - 1) * cos + s; d1 = 2 * ((a - 1) - (a + 1) * cos); d2 = (a + 1) - (a - 1) * cos - s;
                break;
            }
            // Low-pass, and also any shape value not matched above.
            default: n0 = (1 - cos) / 2; n1 = 1 - cos; n2 = n0; d0 = 1 + alpha; d1 = -2 * cos; d2 = 1 - alpha; break;
        }
        b0 = (float)(n0 / d0); b1 = (float)(n1 / d0); b2 = (float)(n2 / d0); a1 = (float)(d1 / d0); a2 = (float)(d2 / d0);
    }

    public float Run(float x)
    {
        var y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
        // A non-finite output is stored as zero in y1, so the feedback history recovers on later
        // samples.
        if (float.IsNaN(y) || float.IsInfinity(y)) y = 0;
        x2 = x1; x1 = x; y2 = y1; y1 = y;
        return y;
    }

    public void Reset() => x1 = x2 = y1 = y2 = 0;
}

/// <summary>A state-variable filter (Chamberlin, trapezoidal), with every response at once.</summary>
internal struct Svf
{
    private float ic1, ic2;

    /// <summary>Runs one sample; <paramref name="g"/> is tan(pi f / rate), <paramref name="k"/> 1/Q.</summary>
    public (float Low, float Band, float High) Run(float x, float g, float k)
    {
        // Trapezoidal integration: ic1 and ic2 are the integrator states, each advanced as 2v
        // minus its old value.
        var a1 = 1 / (1 + g * (g + k));
        var v3 = x - ic2;
        var v1 = a1 * ic1 + g * a1 * v3;
        var v2 = ic2 + g * v1;
        ic1 = 2 * v1 - ic1;
        ic2 = 2 * v2 - ic2;
        if (float.IsNaN(ic1) || float.IsInfinity(ic1) || float.IsNaN(ic2) || float.IsInfinity(ic2)) ic1 = ic2 = 0;
        // Low is the second integrator, band the first, and high is what remains: x minus k times
        // band minus low.
        return (v2, v1, x - k * v1 - v2);
    }

    /// <summary>
    /// The 0.48 cap keeps the angle below pi/2, so tan stays finite.
    /// </summary>
    public static float G(double hz, double rate) => (float)Math.Tan(Math.PI * Math.Clamp(hz, 10, rate * 0.48) / rate);

    public void Reset() => ic1 = ic2 = 0;
}

/// <summary>A circular delay line read at fractional delays.</summary>
internal sealed class DelayLine(int capacity)
{
    /// <summary>
    /// At least 4 slots, so the clamp range in Read, 1 to length minus 2, is never empty.
    /// </summary>
    private readonly float[] buffer = new float[Math.Max(4, capacity)];
    private int write;

    public int Capacity => buffer.Length;

    public void Push(float x)
    {
        buffer[write] = x;
        // After a push, write points at the oldest sample, which the next push overwrites.
        write = (write + 1) % buffer.Length;
    }

    /// <summary>The sample pushed <paramref name="delay"/> samples ago (1 is the last one), interpolated.</summary>
    public float Read(double delay)
    {
        // Delay 1 reads the last push. For 2.25, whole is 2 and frac is 0.25, so the result is 75%
        // of the sample two pushes ago plus 25% of the one three pushes ago.
        var d = Math.Clamp(delay, 1, buffer.Length - 2);
        var whole = (int)d;
        var frac = (float)(d - whole);
        var i0 = (write - whole + buffer.Length * 2) % buffer.Length;
        var i1 = (i0 - 1 + buffer.Length) % buffer.Length;
        return buffer[i0] + (buffer[i1] - buffer[i0]) * frac;
    }

    public void Clear() => Array.Clear(buffer);
}

/// <summary>A one-pole smoother or low-pass.</summary>
internal struct OnePole
{
    public float State;

    /// <summary>
    /// Moves the coefficient's fraction of the gap each sample; a coefficient of 1 jumps straight
    /// to x.
    /// </summary>
    public float Run(float x, float coefficient) => State += (x - State) * coefficient;

    /// <summary>The coefficient that moves 63% of the way in <paramref name="seconds"/>.</summary>
    public static float For(double seconds, double rate) => seconds <= 0 ? 1 : (float)(1 - Math.Exp(-1 / (seconds * rate)));

    /// <summary>The coefficient of a low-pass at <paramref name="hz"/>.</summary>
    public static float ForHz(double hz, double rate) => (float)(1 - Math.Exp(-2 * Math.PI * Math.Clamp(hz, 1, rate / 2) / rate));
}

/// <summary>A level follower: attack and release in seconds, peak or RMS.</summary>
internal struct Follower
{
    private float level;

    public float Run(float x, float attack, float release, bool rms)
    {
        // RMS mode follows x squared, so level tracks mean power and is square-rooted on the way
        // out.
        var v = rms ? x * x : MathF.Abs(x);
        // Uses the attack coefficient while the input rises above the level, and the release
        // coefficient while it falls.
        level += (v - level) * (v > level ? attack : release);
        return rms ? MathF.Sqrt(Math.Max(0, level)) : level;
    }

    public void Reset() => level = 0;
}

/// <summary>Plain conversions.</summary>
internal static class Db
{
    /// <summary>
    /// Anything at or below -150 dB gives exact zero. FromGain reports -160 for near-silence, which
    /// lies below this cutoff, so silence stays silent on a round trip.
    /// </summary>
    public static float ToGain(float db) => db <= -150 ? 0 : MathF.Pow(10, db / 20);

    public static float FromGain(float gain) => gain <= 1e-8f ? -160 : 20 * MathF.Log10(gain);
}

/// <summary>A Freeverb-style reverb: eight combs and four all-passes per side.</summary>
internal sealed class Reverb
{
    private static readonly int[] CombTunings = [1116, 1188, 1277, 1356, 1422, 1491, 1557, 1617];
    private static readonly int[] AllPassTunings = [556, 441, 341, 225];
    /// <summary>
    /// Right-side combs (8 to 15) and all-passes (4 to 7) are Spread samples longer than the left
    /// ones, which decorrelates the two sides.
    /// </summary>
    private const int Spread = 23;
    private readonly float[][] combs = new float[16][];
    private readonly int[] combAt = new int[16];
    private readonly float[] combStore = new float[16];
    private readonly float[][] allPasses = new float[8][];
    private readonly int[] allPassAt = new int[8];
    private readonly double scale;

    public Reverb(double rate)
    {
        scale = rate / 44100.0;
        // Comb buffers get three times their scaled tuning, so sizes up to 3 fit without
        // reallocating; at 44100, comb 0 holds 3349 floats.
        for (var i = 0; i < 16; i++) combs[i] = new float[(int)((CombTunings[i % 8] + (i >= 8 ? Spread : 0)) * scale * 3) + 1];
        for (var i = 0; i < 8; i++) allPasses[i] = new float[(int)((AllPassTunings[i % 4] + (i >= 4 ? Spread : 0)) * scale) + 1];
    }

    /// <summary>
    /// One stereo sample of the wet signal. <paramref name="feedback"/> sets the tail (0..0.99), <paramref name="damp"/>
    /// the high-frequency loss, <paramref name="size"/> stretches the combs (0.3..3).
    /// </summary>
    public (float L, float R) Run(float inL, float inR, float feedback, float damp, float size)
    {
        // The inputs are summed to mono and attenuated, because eight combs are added per side.
        var input = (inL + inR) * 0.015f;
        float outL = 0, outR = 0;
        for (var i = 0; i < 16; i++)
        {
            var line = combs[i];
            // The active length is recomputed from size on every sample; at 44100 with size 1,
            // comb 0 uses 1116 of its 3349 slots.
            var length = Math.Clamp((int)((CombTunings[i % 8] + (i >= 8 ? Spread : 0)) * scale * size), 8, line.Length);
            // After size shrinks, the position may lie past the new length, so it restarts at
            // zero.
            if (combAt[i] >= length) combAt[i] = 0;
            var y = line[combAt[i]];
            // A one-pole low-pass in the feedback path: damp 0 loses nothing, and higher values
            // dull the tail faster.
            combStore[i] = y * (1 - damp) + combStore[i] * damp;
            line[combAt[i]] = input + combStore[i] * feedback;
            combAt[i] = (combAt[i] + 1) % length;
            if (i < 8) outL += y; else outR += y;
        }
        for (var i = 0; i < 8; i++)
        {
            var line = allPasses[i];
            ref var at = ref allPassAt[i];
            var buffered = line[at];
            var x = i < 4 ? outL : outR;
            // Each side runs its four all-passes in series with a fixed 0.5 gain, each feeding the
            // next.
            var y = -x + buffered;
            line[at] = x + buffered * 0.5f;
            at = (at + 1) % line.Length;
            if (i < 4) outL = y; else outR = y;
        }
        return (outL, outR);
    }

    public void Clear()
    {
        foreach (var line in combs) Array.Clear(line);
        foreach (var line in allPasses) Array.Clear(line);
        Array.Clear(combStore);
    }
}

/// <summary>Basic oscillator shapes by phase (0..1).</summary>
internal static class Waves
{
    public static float Sample(int wave, double phase, double pulseWidth, double dt)
    {
        // Wraps any phase, negative ones included, into [0, 1).
        var p = phase - Math.Floor(phase);
        switch (wave)
        {
            // Wave 1 is a saw, 2 a pulse, 3 a triangle, and any other value a sine; dt is the
            // phase step per sample.
            case 1: return (float)(2 * p - 1 - PolyBlep(p, dt));
            case 2:
            {
                var pw = Math.Clamp(pulseWidth, 0.02, 0.98);
                var v = p < pw ? 1.0 : -1.0;
                v += PolyBlep(p, dt);
                // Corrects the falling edge at pw; shifting the phase puts that edge at zero for
                // PolyBlep.
                v -= PolyBlep((p - pw + 1) % 1, dt);
                return (float)v;
            }
            case 3: return (float)(1 - 4 * Math.Abs(p - 0.5));
            default: return (float)Math.Sin(2 * Math.PI * p);
        }
    }

    /// <summary>The band-limiting step correction at a discontinuity (PolyBLEP).</summary>
    private static double PolyBlep(double t, double dt)
    {
        if (dt <= 0) return 0;
        // Polynomial correction just after the wrap; the branch below handles the samples just
        // before it.
        if (t < dt) { t /= dt; return t + t - t * t - 1; }
        if (t > 1 - dt) { t = (t - 1) / dt; return t * t + t + t + 1; }
        return 0;
    }

    /// <summary>
    /// MIDI note 69 is 440 Hz, and note 60 gives about 261.63 Hz.
    /// </summary>
    public static double NoteHz(double midi) => 440 * Math.Pow(2, (midi - 69) / 12);
}
