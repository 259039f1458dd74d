using System.Globalization;

namespace Selbevex.Core;

/// <summary>
/// Previewing a loop in time with the song: how long the fitted loop lasts, how far it stretches, and where
/// it starts so its top falls on a bar line of the transport.
/// </summary>
public static class PreviewTiming
{
    /// <summary>The lengths a preview may be fitted to, as multiples of the loop's own bars.</summary>
    public static IReadOnlyList<double> Multipliers { get; } = [0.25, 0.5, 1, 2, 4];

    /// <summary>The multipliers as the length menu shows them.</summary>
    public static IReadOnlyList<string> MultiplierLabels { get; } =
        Multipliers.Select(m => m.ToString("0.##", CultureInfo.InvariantCulture) + "x").ToArray();

    /// <summary>The preset nearest a multiplier (by ratio); 1 for anything not a positive number.</summary>
    public static double NormaliseMultiplier(double multiplier)
    {
        if (!(multiplier > 0) || double.IsInfinity(multiplier)) return 1;
        return Multipliers.MinBy(m => Math.Abs(Math.Log(m / multiplier)));
    }

    /// <summary>The preset's place in <see cref="Multipliers"/>, or -1 when the multiplier is none of them.</summary>
    public static int MultiplierIndex(double multiplier)
    {
        for (var i = 0; i < Multipliers.Count; i++)
            if (Math.Abs(Multipliers[i] - multiplier) < 1e-9) return i;
        return -1;
    }

    /// <summary>Frames the fitted loop lasts: its bars times the multiplier, at the song's bar length.</summary>
    public static int TargetFrames(double sourceBars, double multiplier, int barFrames) =>
        Math.Max(1, (int)Math.Round(Math.Max(0, sourceBars) * NormaliseMultiplier(multiplier) * barFrames));

    /// <summary>How far the loop is stretched: its fitted length over its own (both at the engine rate).</summary>
    public static double StretchRatio(int sourceFrames, int targetFrames) =>
        sourceFrames <= 0 ? 1 : (double)targetFrames / sourceFrames;

    /// <summary>The tempo (quarter notes a minute) the loop was played at, from its length and bars.</summary>
    public static double SourceBpm(int frames, int sampleRate, double bars, double quarterNotesPerBar)
    {
        if (frames <= 0 || sampleRate <= 0 || bars <= 0) return 0;
        var seconds = (double)frames / sampleRate;
        return bars * quarterNotesPerBar * 60 / seconds;
    }

    /// <summary>The bar line most recently heard.</summary>
    public static double PreviousBar(double heardBars) => Math.Floor(heardBars);

    /// <summary>
    /// Where in the fitted loop to start so its top sits on the last bar line: as far in as the transport is past
    /// that line. From the top while the transport is stopped.
    /// </summary>
    public static int PhaseOffsetFrames(double heardBars, int barFrames, int loopFrames, bool transportPlaying)
    {
        if (!transportPlaying || loopFrames <= 0 || barFrames <= 0 || double.IsNaN(heardBars)) return 0;
        var into = (int)Math.Round((heardBars - PreviousBar(heardBars)) * barFrames);
        return ((into % loopFrames) + loopFrames) % loopFrames;
    }

    /// <summary>
    /// How far (in bars, late positive) the loop's top was heard from the nearest whole cycle after the bar it was
    /// anchored to.
    /// </summary>
    public static double PhaseErrorBars(double heardBars, double anchorBar, double cycleBars)
    {
        var since = heardBars - anchorBar;
        if (!(cycleBars > 0)) return since;
        return since - Math.Round(since / cycleBars) * cycleBars;
    }

    /// <summary>0..1 through a looping preview started <paramref name="offsetSeconds"/> in; -1 when it has no length.</summary>
    public static double LoopProgress(double elapsedSeconds, double offsetSeconds, double loopSeconds)
    {
        if (!(loopSeconds > 0) || elapsedSeconds < 0) return -1;
        var at = (elapsedSeconds + offsetSeconds) % loopSeconds;
        return at / loopSeconds;
    }
}
