namespace Selbevex.Audio;

/// <summary>
/// How a meter's live reading becomes the share of its track a gauge fills: decibel levels between the meter's floor
/// and 0 dB, reductions down from the top, bipolar readings either side of the centre, lamps lit or dark.
/// </summary>
public static class MeterReadout
{
    /// <summary>The floor a meter without one of its own reads down to.</summary>
    public const float DefaultFloorDb = -48f;

    /// <summary>
    /// The share (0..1; -1..1 for a bipolar reading) a gauge of <paramref name="kind"/> shows for
    /// <paramref name="amount"/>; 0 when there is no reading (<paramref name="has"/> false), so a gauge falls back,
    /// and null for a marker without a reading and for kinds that are not gauges.
    /// </summary>
    public static float? Target(MeterKind kind, bool has, float amount, float floorDb)
    {
        var floor = floorDb < 0 ? floorDb : DefaultFloorDb;
        switch (kind)
        {
            case MeterKind.Parameter:
            case MeterKind.Toggle:
                return null;
            case MeterKind.Marker:
                return has ? LevelShare(amount, floor) : null;
            case MeterKind.Peak:
            case MeterKind.StepLamp:
                return has ? LevelShare(amount, floor) : 0f;
            case MeterKind.Reduction:
                return has && float.IsFinite(amount) ? Math.Clamp(Math.Abs(amount) / -floor, 0f, 1f) : 0f;
            case MeterKind.LevelLeft:
            case MeterKind.LevelRight:
                return has && float.IsFinite(amount) ? Math.Clamp(amount, -1f, 1f) : 0f;
            case MeterKind.Lamp:
                return has && amount >= 0.5f ? 1f : 0f;
            default:
                return has ? LevelShare(amount, floor) : 0f;
        }
    }

    /// <summary>The loudest sample's level in dBFS; -160 for silence.</summary>
    public static float PeakDb(ReadOnlySpan<float> samples)
    {
        var peak = 0f;
        foreach (var sample in samples)
        {
            var magnitude = Math.Abs(sample);
            if (magnitude > peak && float.IsFinite(magnitude)) peak = magnitude;
        }
        return peak <= 1e-8f ? -160f : 20f * MathF.Log10(peak);
    }

    private static float LevelShare(float db, float floor) =>
        float.IsNaN(db) ? 0f : Math.Clamp((db - floor) / -floor, 0f, 1f);
}
