namespace Selbevex.Core;

/// <summary>The settings a transfer curve is drawn from, read off the component it shows.</summary>
public struct TransferSettings
{
    public TransferSettings() { }

    public float ThresholdDb = -18f;
    /// <summary>Input decibels over output decibels beyond the threshold; 1 leaves the level alone.</summary>
    public float Ratio = 4f;
    public float KneeDb = 6f;
    /// <summary>The most a gate or expander takes off.</summary>
    public float RangeDb = 60f;
    public float LowThresholdDb = -40f;
    public float LowRatio = 2f;
    /// <summary>How far below the threshold a soft gate takes to close.</summary>
    public float ToleranceDb = 6f;
}

/// <summary>Level in to level out for the dynamics laws a panel's transfer curve draws.</summary>
public static class TransferCurveMath
{
    /// <summary>The parameters each law is drawn from, by role.</summary>
    public static IReadOnlyList<string> RolesFor(TransferCurveMode mode) => mode switch
    {
        TransferCurveMode.Compressor or TransferCurveMode.SoftKnee => ["threshold", "ratio", "knee"],
        TransferCurveMode.Limiter => ["threshold", "knee"],
        TransferCurveMode.Gate => ["threshold", "ratio", "range"],
        TransferCurveMode.Both => ["threshold", "ratio", "lowThreshold", "lowRatio", "knee"],
        TransferCurveMode.Shape => ["drive", "shape", "bias"],
        TransferCurveMode.Threshold => ["threshold", "range"],
        TransferCurveMode.SoftGate => ["threshold", "tolerance", "range"],
        _ => [],
    };

    /// <summary>Where a level lies on a 0..1 axis from <paramref name="floorDb"/> to 0 dB.</summary>
    public static float Position(float db, float floorDb) =>
        floorDb >= 0 ? 0 : Math.Clamp((db - floorDb) / -floorDb, 0f, 1f);

    /// <summary>The level at a 0..1 position of the axis from <paramref name="floorDb"/> to 0 dB.</summary>
    public static float LevelAt(float position, float floorDb) => floorDb + Math.Clamp(position, 0f, 1f) * -floorDb;

    /// <summary>
    /// The output level for <paramref name="inDb"/> under the law. Settings out of their range (a ratio
    /// below 1, a negative knee, range or tolerance) are brought into it first.
    /// </summary>
    public static float OutputDb(TransferCurveMode mode, ref TransferSettings s, float inDb)
    {
        if (!(s.Ratio >= 1)) s.Ratio = 1;
        if (!(s.LowRatio >= 1)) s.LowRatio = 1;
        if (!(s.KneeDb >= 0)) s.KneeDb = 0;
        if (!(s.RangeDb >= 0)) s.RangeDb = 0;
        if (!(s.ToleranceDb >= 0)) s.ToleranceDb = 0;
        switch (mode)
        {
            case TransferCurveMode.Compressor:
                return Compress(inDb, s.ThresholdDb, s.Ratio, s.KneeDb);
            case TransferCurveMode.SoftKnee:
                return Compress(inDb, s.ThresholdDb - s.KneeDb / 2, s.Ratio, s.KneeDb);
            case TransferCurveMode.Limiter:
                return Compress(inDb, s.ThresholdDb, float.PositiveInfinity, s.KneeDb);
            case TransferCurveMode.Both:
            {
                var down = Compress(inDb, s.ThresholdDb, s.Ratio, s.KneeDb);
                return inDb < s.LowThresholdDb ? s.LowThresholdDb + (inDb - s.LowThresholdDb) / s.LowRatio : down;
            }
            case TransferCurveMode.Gate:
                return inDb >= s.ThresholdDb
                    ? inDb
                    : Math.Max(s.ThresholdDb + (inDb - s.ThresholdDb) * s.Ratio, inDb - s.RangeDb);
            case TransferCurveMode.Threshold:
                return inDb >= s.ThresholdDb ? inDb : inDb - s.RangeDb;
            case TransferCurveMode.SoftGate:
            {
                if (inDb >= s.ThresholdDb) return inDb;
                var closed = s.ToleranceDb <= 0 ? 1f : Math.Clamp((s.ThresholdDb - inDb) / s.ToleranceDb, 0f, 1f);
                return inDb - s.RangeDb * closed;
            }
            default:
                return inDb;
        }
    }

    /// <summary>Downward compression above the threshold, the knee's quadratic blend across it.</summary>
    private static float Compress(float x, float threshold, float ratio, float knee)
    {
        var slope = float.IsPositiveInfinity(ratio) ? 0f : 1f / ratio;
        var over = x - threshold;
        if (knee > 0 && Math.Abs(over) <= knee / 2)
        {
            var into = over + knee / 2;
            return x + (slope - 1) * into * into / (2 * knee);
        }
        return over <= 0 ? x : threshold + over * slope;
    }
}
