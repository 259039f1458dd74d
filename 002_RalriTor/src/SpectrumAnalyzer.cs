using System;
using Selbevex.Audio;

namespace RalriTor.Audio;

/// <summary>
/// Real-time spectrum analysis for the DAW's level meter. Taps the song's own
/// mixed output (SongAudioBridge), so it cannot disagree with what you hear.
///
/// Per-frame pipeline: window → FFT → log band grouping → peak → decay.
/// Allocation-free per Update.
/// </summary>
public class SpectrumAnalyzer
{
    /// <summary>Log-spaced output bands, index 0 = lowest frequency.</summary>
    public const int BandCount = 32;

    private const int WindowSize = 1024;

    /// <summary>Per-60Hz-frame decay multiplier for a released band; scaled by the frame time in Update.</summary>
    private const float DecayPerFrame = 0.8f;

    private readonly float[] samples = new float[WindowSize];
    private readonly float[] windowed = new float[WindowSize];
    private readonly float[] fftRe = new float[WindowSize];
    private readonly float[] fftIm = new float[WindowSize];

    /// <summary>BandCount band levels, peak-held with decay. Read after Update.</summary>
    public float[] Bands { get; } = new float[BandCount];

    private readonly float[] hannWindow = BuildHannWindow(WindowSize);

    /// <summary>One frame's worth of spectrum.
    /// <paramref name="dt"/> scales the decay of released bands.</summary>
    public void Update(float dt)
    {
        SongAudioBridge.CopySpectrumSamples(samples);

        for (int i = 0; i < WindowSize; i++)
        {
            windowed[i] = samples[i] * hannWindow[i];
            // The imaginary part is zeroed every frame because Fft works in place on both arrays.
            fftRe[i] = windowed[i];
            fftIm[i] = 0;
        }
        SpectrumMath.Fft(fftRe, fftIm);

        // Coverage goes up to SampleRate/2. 44.1k only shifts log-band boundaries slightly.
        const int usableBins = WindowSize / 2;
        // Decay is normalised to 60 Hz frames: at dt = 1/30 s the factor is 0.8^2 = 0.64. A
        // negative dt is clamped to 0, giving factor 1 (no decay).
        float decay = MathF.Pow(DecayPerFrame, MathF.Max(dt, 0f) * 60f);

        for (int band = 0; band < BandCount; band++)
        {
            var (lo, hi) = LogBandRange(band, usableBins);
            float peak = 0;
            for (int i = lo; i < hi; i++)
            {
                float re = fftRe[i], im = fftIm[i];
                // Dividing by WindowSize keeps levels independent of the FFT length.
                float amp = MathF.Sqrt(re * re + im * im) / WindowSize;
                if (amp > peak) peak = amp;
            }
            // The square root compresses dynamic range before scaling. A peak of 0.01 gives level
            // 2.
            float level = MathF.Sqrt(peak) * 20f;
            // A band rises at once to a new level but falls only by the decay factor.
            Bands[band] = MathF.Max(level, Bands[band] * decay);
        }
    }

    private static (int lo, int hi) LogBandRange(int band, int usableBins)
    {
        double from = band / (double)BandCount;
        double to = (band + 1) / (double)BandCount;
        // Band edges grow as usableBins^(band/BandCount), starting at bin 1 so the DC bin is
        // skipped. With 512 bins, band 16 covers bins 22 to 26.
        int lo = 1 + (int)(Math.Pow(usableBins, from) - 1);
        int hi = 1 + (int)(Math.Pow(usableBins, to) - 1);
        // Low bands can round to the same bin, so each band is forced to cover at least one bin.
        if (hi <= lo) hi = lo + 1;
        if (hi > usableBins) hi = usableBins;
        return (lo, hi);
    }

    private static float[] BuildHannWindow(int size)
    {
        var w = new float[size];
        for (int i = 0; i < size; i++)
        {
            // Dividing by size-1 makes the window symmetric, with the first and last samples
            // weighted 0.
            w[i] = 0.5f - 0.5f * MathF.Cos(2f * MathF.PI * i / (size - 1));
        }
        return w;
    }
}
