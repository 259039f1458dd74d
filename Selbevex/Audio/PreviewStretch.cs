using Selbevex.Audio.Kernels;

namespace Selbevex.Audio;

/// <summary>The time-stretch engines as a clip or the song names them, with what each can do.</summary>
public static class StretchAlgorithms
{
    /// <summary>An engine: its key and name, whether it keeps the pitch when the tempo moves, and whether it keeps a voice's formants when the pitch moves.</summary>
    public sealed record Algorithm(string Key, string Name, bool KeepsPitch, bool PreservesFormants);

    /// <summary>The engine a clip plays with: its own when it names one, else the song's.</summary>
    public static Algorithm Resolve(string? clipAlgorithm, string? songEngine)
    {
        var key = LegacyPitchEngines.Normalize(string.IsNullOrWhiteSpace(clipAlgorithm) ? songEngine : clipAlgorithm);
        // Both stretching engines are WSOLA over the resampled sound: the pitch is kept, the formants move with it.
        return new Algorithm(key, LegacyPitchEngines.DisplayName(key), key != "resample", false);
    }
}

/// <summary>Fitting a loop preview to the song's tempo before it plays, and a rough read of its pitch to check the fit.</summary>
public static class PreviewStretch
{
    /// <summary>
    /// <paramref name="count"/> frames from <paramref name="from"/> (at <paramref name="sampleRate"/>) brought to the
    /// engine's <paramref name="rate"/> and fitted to <paramref name="target"/> frames: time-stretched with its pitch
    /// kept, or resampled so the pitch follows the speed (as the "resample" engine always does).
    /// </summary>
    public static (short[] Left, short[] Right) Fit(short[] left, short[] right, int from, int count, int sampleRate, int rate,
        int target, bool keepPitch, string algorithm)
    {
        var start = Math.Clamp(from, 0, Math.Min(left.Length, right.Length));
        var length = Math.Clamp(count, 0, Math.Min(left.Length, right.Length) - start);
        if (length < 2 || target <= 0) return ([], []);
        var l = new float[length];
        var r = new float[length];
        for (var i = 0; i < length; i++)
        {
            l[i] = left[start + i] / 32768f;
            r[i] = right[start + i] / 32768f;
        }
        var keep = keepPitch && StretchAlgorithms.Resolve(algorithm, null).KeepsPitch;
        if (keep && sampleRate > 0 && sampleRate != rate)
        {
            // At the engine's rate first, so the stretch moves only the length.
            var native = (int)Math.Max(2, Math.Round(length * (double)rate / sampleRate));
            l = Stretch.Resample(l, native);
            r = Stretch.Resample(r, native);
        }
        var (fl, fr) = Stretch.Fit(l, r, target, keep, 0, rate, CancellationToken.None);
        return (fl.Select(v => LoopDsp.ToShort(v * 32768)).ToArray(), fr.Select(v => LoopDsp.ToShort(v * 32768)).ToArray());
    }

    /// <summary>
    /// The frequency the samples' zero crossings imply (two a cycle), over <paramref name="count"/> frames from
    /// <paramref name="from"/> (all of them when -1); 0 when there are none.
    /// </summary>
    public static double ZeroCrossingHz(short[] samples, int sampleRate, int from = 0, int count = -1)
    {
        var start = Math.Clamp(from, 0, samples.Length);
        var end = count < 0 ? samples.Length : Math.Min(samples.Length, start + count);
        if (end - start < 2 || sampleRate <= 0) return 0;
        var crossings = 0;
        for (var i = start + 1; i < end; i++)
            if ((samples[i - 1] < 0) != (samples[i] < 0)) crossings++;
        return crossings / 2.0 * sampleRate / (end - start);
    }
}
