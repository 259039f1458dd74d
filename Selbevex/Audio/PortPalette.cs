namespace Selbevex.Audio;

/// <summary>
/// The colours of port dots and the wires from them, by what a port carries: audio, notes, modulation, a switch or
/// choice, or a plain control. Colours are "#RRGGBB" text, as module UI themes write them.
/// </summary>
public static class PortPalette
{
    public const string Audio = "#5AB4F0";
    public const string Notes = "#7CCB7A";
    public const string Modulation = "#C58AE6";
    public const string Switch = "#E6C25A";
    public const string Control = "#E89A5A";

    /// <summary>The colour of a port's dot.</summary>
    public static string ForDot(PortDescriptor port)
    {
        if (port.Rate == PortRate.Audio) return Audio;
        if (port.Id.StartsWith("notes.", StringComparison.Ordinal)) return Notes;
        return port.Kind switch
        {
            PortKind.Modulation => Modulation,
            PortKind.Switch or PortKind.Choice or PortKind.Enum => Switch,
            _ => Control,
        };
    }
}
