namespace Selbevex.Audio;

/// <summary>
/// An oscilloscope's trigger: where in a block of samples a steady picture starts and how much of it to show. A
/// pitched signal is shown from a rising zero crossing over whole periods, so the wave stands still from one block to
/// the next; anything else is shown whole.
/// </summary>
public static class ScopeTrigger
{
    /// <summary>The lowest and highest pitch the trigger locks to.</summary>
    private const double MinHz = 20, MaxHz = 5000;

    /// <summary>How unperiodic a block may be and still be locked to.</summary>
    private const double MaxAperiodicity = 0.5;

    /// <summary>The most periods the picture shows.</summary>
    private const int MaxPeriods = 4;

    /// <summary>The samples to show: from <see cref="Start"/>, <see cref="Length"/> of them; the period they were locked to, in samples.</summary>
    public readonly record struct Window(int Start, int Length, bool Triggered, float PeriodSamples);

    /// <summary>The window of <paramref name="samples"/> to draw.</summary>
    public static Window Find(float[] samples, int sampleRate)
    {
        var whole = new Window(0, samples.Length, false, 0f);
        if (samples.Length < 8 || sampleRate <= 0) return whole;
        var pitch = LoopDsp.Autocorrelation(samples, 0, samples.Length, sampleRate, MinHz, MaxHz);
        if (pitch.Hz <= 0 || pitch.Aperiodicity > MaxAperiodicity) return whole;
        var period = (float)(sampleRate / pitch.Hz);
        var periods = Math.Clamp((int)(samples.Length / 2 / period), 1, MaxPeriods);
        var length = Math.Clamp((int)MathF.Round(periods * period), 2, samples.Length);
        // The first rising zero crossing that leaves the whole window inside the block.
        for (var i = 1; i <= samples.Length - length; i++)
            if (samples[i - 1] < 0 && samples[i] >= 0)
                return new Window(i, length, true, period);
        return whole;
    }
}
