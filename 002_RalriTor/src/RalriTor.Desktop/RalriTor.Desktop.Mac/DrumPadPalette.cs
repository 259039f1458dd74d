using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>
/// The shared colours for the sixteen drum pads. Each pad gets its own hue,
/// spread around the colour wheel five steps at a time so that neighbouring
/// pads never sit next to each other on the wheel.
/// </summary>
public static class DrumPadPalette
{
    static readonly Color[] Colors = Build();

    /// <summary>
    /// Wraps any pad number onto the sixteen colours. Pad 17 and pad −1 both get colour 1.
    /// </summary>
    public static Color At(int pad) => Colors[System.Math.Abs(pad) % Colors.Length];

    static Color[] Build()
    {
        var colors = new Color[16];
        for (int i = 0; i < colors.Length; i++)
        {
            // 5 shares no factor with 16, so i*5%16 visits every slot exactly once. Pad 0 → 12°,
            // pad 1 → slot 5 → 124.5°.
            double hue = (i * 5 % 16) / 16.0 * 360.0;
            colors[i] = FromHsv(hue + 12, 0.55, 0.95);
        }
        return colors;
    }

    static Color FromHsv(double hue, double saturation, double value)
    {
        // Brings any hue, negative or above 360, into [0, 360) before picking a sector.
        hue = ((hue % 360) + 360) % 360;
        double c = value * saturation;
        double x = c * (1 - System.Math.Abs((hue / 60) % 2 - 1));
        double m = value - c;
        var (r, g, b) = hue switch
        {
            < 60 => (c, x, 0.0),
            < 120 => (x, c, 0.0),
            < 180 => (0.0, c, x),
            < 240 => (0.0, x, c),
            < 300 => (x, 0.0, c),
            _ => (c, 0.0, x),
        };
        return new Color((float)(r + m), (float)(g + m), (float)(b + m));
    }
}
