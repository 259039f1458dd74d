namespace Selbevex.Audio.Metrics;

/// <summary>Linear gain and decibels.</summary>
public static class Level
{
    /// <summary>The floor a silent gain is reported at.</summary>
    public const double FloorDb = -150;

    public static double ToDb(double gain) => gain > 0 ? Math.Max(FloorDb, 20 * Math.Log10(gain)) : FloorDb;

    public static double FromDb(double db) => db <= FloorDb ? 0 : Math.Pow(10, db / 20);
}
