namespace Selbevex.Legacy.Expression;

/// <summary>
/// The mixer fader's law, kept from the old song format: the fader's 0..1 travel is gain along a cube, with unity
/// at three quarters of the travel (+7.5 dB at the top).
/// </summary>
public static class FaderLaw
{
    public const float Unity = 0.75f;

    public static float ToGain(float fader) => MathF.Pow(Math.Max(0, fader) / Unity, 3);

    public static float FromGain(double gain) => (float)Math.Clamp(Unity * Math.Cbrt(Math.Max(0, gain)), 0, 1);
}
