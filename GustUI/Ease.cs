namespace GustUI;

/// <summary>Easing curves and steps for animations, over 0 to 1.</summary>
public static class Ease
{
    /// <summary>How far <paramref name="t"/> is from <paramref name="start"/> to <paramref name="end"/>, kept to 0 to 1.</summary>
    public static float Phase(float t, float start, float end)
        => end <= start ? (t >= end ? 1f : 0f) : Math.Clamp((t - start) / (end - start), 0f, 1f);

    /// <summary>Slow at both ends, fast in the middle.</summary>
    public static float InOutCubic(float t) => t < 0.5f ? 4f * t * t * t : 1f - MathF.Pow(-2f * t + 2f, 3f) / 2f;

    /// <summary>Fast at first, settling at the end.</summary>
    public static float OutCubic(float t) => 1f - MathF.Pow(1f - Math.Clamp(t, 0f, 1f), 3f);

    /// <summary>
    /// <paramref name="current"/> moved toward <paramref name="target"/> over a step of
    /// <paramref name="dt"/> seconds, closing most of the gap in about <paramref name="seconds"/>.
    /// </summary>
    public static float Toward(float current, float target, float dt, float seconds)
    {
        if (seconds <= 0 || dt <= 0) return seconds <= 0 ? target : current;
        float next = current + (target - current) * (1f - MathF.Exp(-dt * 3f / seconds));
        return Math.Abs(target - next) < 0.0005f ? target : next;
    }
}
