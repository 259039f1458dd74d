namespace Selbevex.Audio;

/// <summary>
/// How the reverb's tail falls, as its display draws it: the pre-delay, the time the whole tail takes to fall 60 dB,
/// the (shorter) time its highs take under the damping, and a window of time that shows the longer of them.
/// </summary>
public readonly record struct ReverbDecayShape(float PredelaySeconds, float Rt60Seconds, float HighRt60Seconds, float WindowSeconds)
{
    /// <summary>The frequency the highs' fall is read at.</summary>
    private const double HighHz = 4000;
    private const double Rate = 44100;

    /// <summary>
    /// The shape from the reverb's face values: pre-delay (seconds), decay (its RT60, seconds), size (0..1) and damping
    /// (0..1). The highs fall faster by what the combs' damping low-pass takes from them on each pass round the loop.
    /// </summary>
    public static ReverbDecayShape FromFace(float predelay, float rt60, float size, float damping)
    {
        var pre = Math.Max(0, predelay);
        var decay = Math.Max(0.1f, rt60);
        // As the reverb runs: the combs' mean loop at this size, and the damping its low-pass applies.
        var loop = 0.036 * BuiltInEffects.PlateSizeFor(Math.Clamp(size, 0, 1));
        var d = Math.Clamp(damping, 0, 1) * 0.7;
        var w = 2 * Math.PI * HighHz / Rate;
        var lowPass = (1 - d) / Math.Sqrt(1 - 2 * d * Math.Cos(w) + d * d);
        var lossPerLoopDb = 60 * loop / decay - 20 * Math.Log10(Math.Max(1e-6, lowPass));
        var high = (float)Math.Min(decay, 60 * loop / Math.Max(1e-6, lossPerLoopDb));
        return new ReverbDecayShape(pre, decay, high, NiceWindow(pre + decay * 1.2f));
    }

    /// <summary>The window rounded up to a length the ticks read well at: halves of a second, then seconds, then fives.</summary>
    private static float NiceWindow(float seconds)
    {
        var step = seconds <= 2 ? 0.5f : seconds <= 10 ? 1 : 5;
        return Math.Max(0.5f, MathF.Ceiling(seconds / step) * step);
    }
}

/// <summary>The trigger effects that work on the samples a channel plays (its sample lane) rather than on its sound.</summary>
public static class TfxSampleEffects
{
    /// <summary>The tape stop slows the sample down to a halt. The reverser reads rendered audio, as an NRT lane gives it.</summary>
    private static readonly HashSet<string> OnSamples = new(StringComparer.Ordinal) { "fx.tapestop" };

    /// <summary>True when an effect of this module type belongs on a sample lane.</summary>
    public static bool IsSampleEffect(string? moduleTypeId) => moduleTypeId is not null && OnSamples.Contains(moduleTypeId);

    /// <summary>True when the effect plays audio from another place in time (the reverser), so it has a reach to set.</summary>
    public static bool Rearranges(string? moduleTypeId) => string.Equals(moduleTypeId, "fx.reverser", StringComparison.Ordinal);
}
