using Selbevex.Audio.Kernels;

namespace Selbevex.Audio;

/// <summary>The channel matrix (fx.chmix): its four amounts, out L from L and R, then out R from L and R.</summary>
public static class ChannelMixerModule
{
    /// <summary>
    /// Names lines up with Amounts by index.
    /// </summary>
    public static readonly string[] Amounts = ["lToL", "rToL", "lToR", "rToR"];
    public static readonly string[] Names = ["L to L", "R to L", "L to R", "R to R"];
}

/// <summary>The gain module (fx.gain2)'s balance law.</summary>
public static class Gain2Module
{
    /// <summary>The left and right gains of a balance (-1..1): the far side falls, the near side stays at unity.</summary>
    public static (float Left, float Right) Balance(float pan)
    {
        var p = Math.Clamp(pan, -1, 1);
        // pan -1 gives (1, 0), 0 gives (1, 1) and 0.5 gives (0.5, 1).
        return (Math.Min(1, 1 - p), Math.Min(1, 1 + p));
    }
}

/// <summary>When the crusher (fx.crush) does anything.</summary>
public static class CrushModule
{
    /// <summary>Whether the rate is below the engine's, so samples are held.</summary>
    public static bool RateActive(float rate) => rate < 44099;

    /// <summary>Whether the depth is below 16 bits, so samples are quantised.</summary>
    public static bool BitsActive(float bits) => bits < 15.99f;
}

/// <summary>When phase distortion (fx.phasedist) bends anything.</summary>
public static class PhaseDistortionModule
{
    /// <summary>
    /// Each amount counts only above 0.001, so near-zero settings leave the signal untouched.
    /// </summary>
    public static bool Active(float drive, float bias, float spread) => drive > 1e-3f || Math.Abs(bias) > 1e-3f || Math.Abs(spread) > 1e-3f;
}

/// <summary>What the loudness analyser (fx.loudness) measures against, by the value of its "measurement" port.</summary>
public static class LoudnessAnalyserModule
{
    public const int Momentary = 0;
    public const int ShortTerm = 1;
    public const int R128Integrated = 2;
    public const int DefaultMeasurement = R128Integrated;

    /// <summary>
    /// Rounds, then clamps: 0.4 gives Momentary, 1.6 gives R128Integrated and -3 gives Momentary.
    /// </summary>
    public static int MeasurementValue(float raw) => Math.Clamp((int)MathF.Round(raw), Momentary, R128Integrated);
}

/// <summary>The LFO's basic shapes, for drawing them.</summary>
public static class ModulationModules
{
    /// <summary>The shape at phase <paramref name="x"/> (0..1), -1..1: sine, triangle, saw, square, or a fixed random step.</summary>
    public static float WaveformAt(int wave, float x)
    {
        // Wraps into 0..1, so x = -0.25 reads as 0.75.
        var p = x - MathF.Floor(x);
        // Every shape but the square starts at -1 at phase 0. The random step is seeded from the
        // unwrapped x, eight steps per unit, so the same x always gives the same value.
        return wave switch
        {
            1 => 1 - 4 * MathF.Abs(p - 0.5f),
            2 => 2 * p - 1,
            3 => p < 0.5f ? 1 : -1,
            4 => (float)(new Random((int)(x * 8)).NextDouble() * 2 - 1),
            _ => -MathF.Cos(2 * MathF.PI * p),
        };
    }
}

/// <summary>The material effect displays preview on, and what the effects make of it (one cycle of 256 points, or a spectrum).</summary>
public static class EffectPreview
{
    private const int Points = 256;
    private const float Rate = 44100;

    /// <summary>The partials of the test tone: frequency and level.</summary>
    public static IReadOnlyList<(float Hz, float Level)> TestPartials { get; } = [(440, 1f), (880, 0.5f), (1320, 0.33f)];

    /// <summary>A plain sine cycle.</summary>
    public static float[] Tone() => Cycle(p => MathF.Sin(2 * MathF.PI * p));

    /// <summary>The cosine the Hilbert pair starts from: the reference phase distortion bends.</summary>
    public static float[] HilbertReference() => Cycle(p => MathF.Cos(2 * MathF.PI * p));

    /// <summary>The reference cycle with its phase bent as phase distortion bends it.</summary>
    public static float[] PhaseDistortion(float drive, float normalize, float tone, float bias) => Cycle(p =>
    {
        // Bias is in degrees, 360 being a full cycle; normalize 1 cuts the bend to a third.
        var bend = drive * 0.45f / (1 + normalize * 2) * MathF.Sin(2 * MathF.PI * (p + bias / 360f));
        // The bend is scaled by 1000/tone, held to 0.2..4: tone 250 gives 4 and tone 5000 gives
        // 0.2.
        return MathF.Cos(2 * MathF.PI * (p + bend * Math.Clamp(1000 / Math.Max(20, tone), 0.2f, 4)));
    });

    /// <summary>The tone held at the rate and quantised to the bits.</summary>
    public static float[] Crush(float rate, float bits, bool antiAlias)
    {
        // bits 8 gives 128 levels on each side of zero.
        var levels = MathF.Pow(2, Math.Clamp(bits, 1, 16) - 1);
        // The 256 points stand for one 440 Hz cycle, so a rate leaves rate/440 samples per cycle.
        // At 11025 Hz each value is held for 10 points.
        var hold = CrushModule.RateActive(rate) ? Math.Max(1, (int)(Points * 440 / Math.Max(100, rate))) : 1;
        var tone = Tone();
        var y = new float[Points];
        for (var i = 0; i < Points; i++)
        {
            var x = tone[i / hold * hold];
            // The last group may be shorter than hold; Take simply stops at the end.
            if (antiAlias && hold > 1) x = tone.Skip(i / hold * hold).Take(hold).Average();
            y[i] = CrushModule.BitsActive(bits) ? MathF.Round(x * levels) / levels : x;
        }
        return y;
    }

    /// <summary>The test partials ring-modulated: each partial moves to its sum and difference with the carrier, over one cycle of the first.</summary>
    public static float[] RingMod(float frequency, float bias, float rectify)
    {
        var y = new float[Points];
        // Four periods of 440 Hz, about 9.1 ms, spread over the 256 points.
        var seconds = 4 / TestPartials[0].Hz;
        for (var i = 0; i < Points; i++)
        {
            var t = i / (float)Points * seconds;
            float dry = 0;
            foreach (var (hz, level) in TestPartials) dry += level * MathF.Sin(2 * MathF.PI * hz * t);
            var c = MathF.Sin(2 * MathF.PI * frequency * t);
            // A positive rectify blends toward |c| and a negative one toward -|c|; at 0 the
            // carrier is plain.
            var carrier = rectify >= 0 ? c * (1 - rectify) + MathF.Abs(c) * rectify : c * (1 + rectify) + MathF.Abs(c) * rectify;
            // Bias 1 passes the dry sum. 1.83 is the partial levels summed (1 + 0.5 + 0.33), so
            // the peak stays within ±1.
            y[i] = dry * (carrier * (1 - bias) + bias) / 1.83f;
        }
        return y;
    }

    /// <summary>A C major chord, a second of it.</summary>
    public static float[] Chord()
    {
        // 4096 samples at 44100 Hz is about 93 ms. Four notes at 0.25 each keep the sum within ±1.
        var y = new float[4096];
        foreach (var hz in new[] { 261.63f, 329.63f, 392f, 523.25f })
            for (var i = 0; i < y.Length; i++) y[i] += MathF.Sin(2 * MathF.PI * hz * i / Rate) * 0.25f;
        return y;
    }

    /// <summary>The samples' spectrum as 128 log-spaced levels in decibels, 20 Hz to 20 kHz.</summary>
    public static float[] Spectrum(float[] samples)
    {
        var levels = new float[128];
        SpectrumMath.Bars(samples, Rate, levels, -90, 20, 20000);
        // Turns each 0..1 bar into -90..0 dB.
        for (var i = 0; i < levels.Length; i++) levels[i] = -90 * (1 - levels[i]);
        return levels;
    }

    private static float[] Cycle(Func<float, float> f)
    {
        var y = new float[Points];
        // Dividing by Points, not Points - 1, leaves out phase 1, so the cycle joins its own
        // start.
        for (var i = 0; i < Points; i++) y[i] = f(i / (float)Points);
        return y;
    }
}
