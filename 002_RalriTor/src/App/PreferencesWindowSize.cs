using System.Globalization;

namespace RalriTor;

/// <summary>The Preferences window's remembered size: how it is written in the preferences, and read back fitted to the screen.</summary>
public static class PreferencesWindowSize
{
    /// <summary>The size it opens at when none is remembered.</summary>
    private const float DefaultWidth = 900f, DefaultHeight = 640f;

    /// <summary>The smallest it opens at, screen room allowing.</summary>
    private const float MinWidth = 620f, MinHeight = 440f;

    /// <summary>A size as it is stored: "width x height" in whole pixels.</summary>
    public static string Format(float width, float height)
        => ((int)MathF.Round(width)).ToString(CultureInfo.InvariantCulture) + "x" + ((int)MathF.Round(height)).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The size to open at: the stored one (the default when there is none or it does not read), no smaller than
    /// the minimum and no larger than <paramref name="maxWidth"/> by <paramref name="maxHeight"/>.
    /// </summary>
    public static (float Width, float Height) Fit(string? stored, float maxWidth, float maxHeight)
    {
        float width = DefaultWidth, height = DefaultHeight;
        var parts = (stored ?? "").Split('x', StringSplitOptions.TrimEntries);
        if (parts.Length == 2
            && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float w) && w > 0
            && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float h) && h > 0)
        {
            width = w;
            height = h;
        }
        width = Math.Min(Math.Max(width, MinWidth), Math.Max(1f, maxWidth));
        height = Math.Min(Math.Max(height, MinHeight), Math.Max(1f, maxHeight));
        return (width, height);
    }
}
