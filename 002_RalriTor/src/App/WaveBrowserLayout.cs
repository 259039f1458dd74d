namespace RalriTor;

/// <summary>The wave browser's list-row arithmetic: where a row's text and waveform go, and how a loop's length reads.</summary>
public static class WaveBrowserLayout
{
    /// <summary>Where the text starts, right of the row's play button.</summary>
    private const float TextLeft = 28f;
    private const float Gap = 8f;

    /// <summary>A list row's columns: the name and detail text on the left, the waveform on the right.</summary>
    public static (float TextLeft, float TextWidth, float WaveLeft, float WaveWidth) Row(float rowWidth)
    {
        float waveWidth = Math.Clamp(rowWidth * 0.4f, 60f, 280f);
        float waveLeft = Math.Max(TextLeft + Gap, rowWidth - waveWidth - Gap);
        waveWidth = Math.Max(8f, Math.Min(waveWidth, rowWidth - waveLeft - Gap));
        return (TextLeft, Math.Max(8f, waveLeft - TextLeft - Gap), waveLeft, waveWidth);
    }

    /// <summary>A loop's length in bars as its listing gives it: the bars it declares, else its length at its tempo in 4/4; 0 when neither is known.</summary>
    public static double DeclaredBars(int? bars, float? bpm, float durationSeconds)
    {
        if (bars is > 0) return bars.Value;
        if (bpm is not > 0 || durationSeconds <= 0) return 0;
        double measured = durationSeconds * bpm.Value / 60.0 / 4.0;
        double whole = Math.Round(measured);
        return whole > 0 && Math.Abs(measured - whole) < 0.05 ? whole : Math.Round(measured, 2);
    }

    /// <summary>A length in bars as the detail line shows it ("1 bar", "2.5 bars"); empty when unknown.</summary>
    public static string BarsText(double bars)
    {
        if (bars <= 0) return "";
        string number = bars.ToString(bars == Math.Floor(bars) ? "0" : "0.##", System.Globalization.CultureInfo.CurrentCulture);
        return number + (bars == 1 ? " bar" : " bars");
    }

    /// <summary>
    /// The playhead on one quarter's waveform, from the playhead across the whole loop (0..1, negative when not
    /// playing): the fraction into that quarter, or -1 while the playhead is in another.
    /// </summary>
    public static float QuarterProgress(float wholeFraction, int quarter)
    {
        if (wholeFraction < 0) return -1f;
        float into = wholeFraction * 4f - quarter;
        return into is >= 0f and <= 1f ? into : -1f;
    }
}
