namespace GustUI;

/// <summary>
/// A waveform ready to draw: one (min, max) pair a column, each -1 to 1. Two switches shared by
/// every waveform shape how it reads: <see cref="PronouncedPeaks"/> lifts quiet material so it
/// does not read as a flat line, and <see cref="PeakBrightWaveform"/> dims quiet stretches so loud
/// hits stand out.
/// </summary>
public sealed class WaveformData
{
    private WaveformData(float[] min, float[] max, float scrollSeconds)
    {
        Min = min;
        Max = max;
        ScrollSeconds = scrollSeconds;
        float peak = 0;
        for (int i = 0; i < min.Length; i++) peak = Math.Max(peak, Math.Max(Math.Abs(min[i]), Math.Abs(max[i])));
        Peak = peak;
    }

    /// <summary>Lift quiet material (a square-root curve on the amplitude).</summary>
    public static bool PronouncedPeaks { get; set; }

    /// <summary>Dim the quiet columns toward the background, leaving loud ones at full brightness.</summary>
    public static bool PeakBrightWaveform { get; set; }

    /// <summary>Each column's lowest value.</summary>
    public float[] Min { get; }

    /// <summary>Each column's highest value.</summary>
    public float[] Max { get; }

    public int Columns => Min.Length;

    /// <summary>The loudest value anywhere.</summary>
    public float Peak { get; }

    /// <summary>How long a waveform takes to sweep in when it first shows.</summary>
    public float ScrollSeconds { get; }

    /// <summary>About how much memory it holds.</summary>
    public long ApproximateBytes => 64 + (Min.Length + Max.Length) * (long)sizeof(float);

    /// <summary>
    /// A waveform from (min, max) pairs, one pair a column. With <paramref name="interleaved"/>
    /// the pairs alternate between two channels, which are folded into one. Values are scaled by
    /// <paramref name="amplification"/> and kept within -1 to 1.
    /// </summary>
    public static WaveformData FromMinMax(float[] minMax, bool interleaved, float scrollSeconds, float amplification)
    {
        minMax ??= Array.Empty<float>();
        int stride = interleaved ? 4 : 2;
        int columns = minMax.Length / stride;
        var min = new float[columns];
        var max = new float[columns];
        for (int c = 0; c < columns; c++)
        {
            int at = c * stride;
            float lo = minMax[at], hi = minMax[at + 1];
            if (interleaved)
            {
                lo = Math.Min(lo, minMax[at + 2]);
                hi = Math.Max(hi, minMax[at + 3]);
            }
            min[c] = Math.Clamp(Math.Min(lo, hi) * amplification, -1f, 1f);
            max[c] = Math.Clamp(Math.Max(lo, hi) * amplification, -1f, 1f);
        }
        return new WaveformData(min, max, scrollSeconds);
    }

    /// <summary>A value as drawn: lifted when <see cref="PronouncedPeaks"/> is on.</summary>
    public static float Shape(float value) => PronouncedPeaks ? MathF.Sign(value) * MathF.Sqrt(Math.Abs(value)) : value;

    /// <summary>How bright a column of amplitude <paramref name="amplitude"/> is drawn, 0 to 1.</summary>
    public float Brightness(float amplitude)
        => PeakBrightWaveform && Peak > 0 ? 0.35f + 0.65f * Math.Clamp(amplitude / Peak, 0f, 1f) : 1f;
}
