namespace Selbevex.Audio;

/// <summary>
/// Meters shown on a device's card: a component's meter is on the card when the component's panel marks
/// (<c>InPanelPorts</c>) hold the meter's mark beside the marks of its ports.
/// </summary>
public static class CardMeters
{
    private const string Prefix = "meter:";

    /// <summary>The panel mark of the meter <paramref name="meterId"/>, kept apart from any port id.</summary>
    public static string MarkFor(string meterId) => Prefix + meterId;
}
