namespace Selbevex.Audio.Dsp;

/// <summary>A note value a tempo-synced time snaps to, in beats (quarter notes).</summary>
public sealed record TempoDivision(string Label, double Beats)
{
    /// <summary>The divisions a synced control steps through, shortest first.</summary>
    public static readonly TempoDivision[] Standard =
    [
        new("1/64", 1.0 / 16), new("1/32T", 1.0 / 12), new("1/32", 1.0 / 8), new("1/16T", 1.0 / 6),
        new("1/16", 0.25), new("1/16D", 0.375), new("1/8T", 1.0 / 3), new("1/8", 0.5), new("1/8D", 0.75),
        new("1/4T", 2.0 / 3), new("1/4", 1), new("1/4D", 1.5), new("1/2T", 4.0 / 3), new("1/2", 2),
        new("1/2D", 3), new("1/1", 4), new("2/1", 8), new("4/1", 16),
    ];

    /// <summary>The division a control's stored index means, clamped to the table.</summary>
    public static TempoDivision FromIndex(float index) =>
        Standard[Math.Clamp((int)MathF.Round(index), 0, Standard.Length - 1)];

    public double Seconds(double bpm) => Beats * 60 / Math.Max(1e-6, bpm);
}
