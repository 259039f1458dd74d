using GustUI.Resources;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>
/// The pictures a <see cref="VisPanelElement"/> can show, one at a time for every panel: swaying bars (the first),
/// bars mirrored about the middle, and a glowing wave line. <see cref="Step"/> moves to the previous or next one.
/// </summary>
public static class VisRenderer
{
    /// <summary>How many pictures there are.</summary>
    public const int Count = 3;

    /// <summary>The picture every panel shows, 0 being the swaying bars.</summary>
    public static int Current { get; private set; }

    /// <summary>Moves <paramref name="delta"/> pictures on, round the list.</summary>
    public static void Step(int delta) => Current = ((Current + delta) % Count + Count) % Count;

    /// <summary>Draws the current picture, when it is not the panel's own bars, into an area at a time in seconds; false for the bars.</summary>
    internal static bool Draw(RectangleF area, float t)
    {
        switch (Current)
        {
            case 1: DrawMirrored(area, t); return true;
            case 2: DrawWave(area, t); return true;
            default: return false;
        }
    }

    private static float Sway(float t, float x)
        => 0.15f + 0.35f * (0.5f + 0.5f * MathF.Sin(t * 1.7f + x * 9f))
                 + 0.25f * (0.5f + 0.5f * MathF.Sin(t * 2.9f - x * 17f + MathF.Sin(t * 0.6f) * 3f))
                 + 0.15f * (0.5f + 0.5f * MathF.Sin(t * 5.3f + x * 31f));

    private static Color Tint(float t, float x)
    {
        var theme = StaticResources.Theme;
        return Color.Lerp(theme.AccentSelection, theme.AccentModPositive, 0.5f + 0.5f * MathF.Sin(t * 0.4f + x * 4f));
    }

    private static void DrawMirrored(RectangleF b, float t)
    {
        var draw = StaticResources.DrawManager;
        int bars = Math.Clamp((int)(b.Width / 10f), 8, 128);
        float w = b.Width / bars, middle = b.Y + b.Height / 2f;
        for (int i = 0; i < bars; i++)
        {
            float x = i / (float)bars;
            float half = b.Height / 2f * Math.Clamp(Sway(t, x), 0f, 1f);
            var colour = Tint(t, x);
            draw.DrawGradientRectangle(new RectangleF(b.X + i * w + 1, middle - half, Math.Max(1, w - 2), half), colour * 0.15f, colour * 0.15f, colour * 0.9f, colour * 0.9f);
            draw.DrawGradientRectangle(new RectangleF(b.X + i * w + 1, middle, Math.Max(1, w - 2), half), colour * 0.9f, colour * 0.9f, colour * 0.15f, colour * 0.15f);
        }
    }

    private static void DrawWave(RectangleF b, float t)
    {
        var draw = StaticResources.DrawManager;
        int points = Math.Clamp((int)(b.Width / 6f), 16, 256);
        Vector2 Point(int i)
        {
            float x = i / (float)points;
            float y = (Sway(t, x) - 0.5f) * MathF.Sin(t * 1.3f + x * 12f);
            return new Vector2(b.X + x * b.Width, b.Y + b.Height / 2f - y * b.Height * 0.8f);
        }
        for (int i = 0; i < points; i++)
        {
            var colour = Tint(t, i / (float)points);
            draw.DrawThickLine(Point(i), Point(i + 1), 5f, colour * 0.2f);
            draw.DrawThickLine(Point(i), Point(i + 1), 2f, colour);
        }
    }
}
