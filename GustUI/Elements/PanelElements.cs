using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace GustUI.Elements;

/// <summary>What floating panels (popovers, popup menus) share.</summary>
internal static class FloatingPanel
{
    /// <summary>Whether the left or right button went down this frame.</summary>
    public static bool PressBegan(Managers.InputManager input)
        => (input.CurrentMouseState.LeftButton == ButtonState.Pressed && input.PreviousMouseState.LeftButton == ButtonState.Released)
           || (input.CurrentMouseState.RightButton == ButtonState.Pressed && input.PreviousMouseState.RightButton == ButtonState.Released);

    /// <summary>The panel's shadow, border and face.</summary>
    public static void DrawFrame(RectangleF b, float radius)
    {
        var draw = StaticResources.DrawManager;
        var theme = StaticResources.Theme;
        draw.DrawRoundedRectangle(new RectangleF(b.X + 1, b.Y + 3, b.Width, b.Height), radius + 1, Color.Black * 0.25f);
        draw.DrawRoundedRectangle(b, radius, theme.SurfaceBorder);
        draw.DrawRoundedRectangle(new RectangleF(b.X + 1, b.Y + 1, b.Width - 2, b.Height - 2), radius - 1, theme.SurfaceRaised);
    }
}

/// <summary>
/// A small floating panel opened by an element (its anchor), holding whatever is added to it. A
/// press outside it (other than on the anchor) or Escape closes it; <see cref="OnClosed"/> then runs.
/// </summary>
public class PopoverElement : Element
{
    private readonly Element anchor;
    private bool settled;

    public PopoverElement(TVVector size, Element anchor)
    {
        this.anchor = anchor;
        Set<SizeTrait>(size ?? new TVVector(200, 100));
        Depth = 940_000;
        SwallowsPointer = true;
    }

    public Action OnClosed { get; set; }

    public override void Kill()
    {
        bool wasOpen = !IsKilled;
        base.Kill();
        if (!wasOpen) return;
        var closed = OnClosed;
        OnClosed = null;
        closed?.Invoke();
    }

    public override void Update(Element parent = null)
    {
        var input = StaticResources.InputManager;
        if (input != null)
        {
            bool pressed = FloatingPanel.PressBegan(input);
            var point = input.MousePosition;
            bool onAnchor = anchor != null && anchor.IsShown && anchor.Contains(point);
            bool onMenu = input.Hovered is FruitPopupMenu;
            if (settled && ((pressed && !Contains(point) && !onAnchor && !onMenu) || (input.WasPressed(Keys.Escape) && !input.IsTyping)))
            {
                Kill();
                return;
            }
            settled = true;
        }
        base.Update(parent);
    }

    public override void Draw()
    {
        FloatingPanel.DrawFrame(Bounds, 6);
        DrawChildren();
    }
}

/// <summary>
/// A level meter: a bar for each of two channels, filled to the level and coloured green to red
/// toward the top, with a peak tick that holds for a moment and then falls.
/// </summary>
public class VuMeterElement : Element
{
    private const float HoldSeconds = 1.2f;
    private readonly float[] level = new float[2];
    private readonly float[] peak = new float[2];
    private readonly double[] peakAt = new double[2];
    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

    /// <summary>Takes the channels' levels now, 0 to 1 (full scale).</summary>
    public void SetLevels(float left, float right)
    {
        double now = clock.Elapsed.TotalSeconds;
        Take(0, left, now);
        Take(1, right, now);
    }

    private void Take(int channel, float value, double now)
    {
        value = Math.Clamp(float.IsNaN(value) ? 0 : value, 0f, 1f);
        // Rise at once, fall back smoothly.
        level[channel] = value >= level[channel] ? value : level[channel] + (value - level[channel]) * 0.25f;
        if (value >= peak[channel] || now - peakAt[channel] > HoldSeconds)
        {
            peak[channel] = Math.Max(value, peak[channel] * 0.9f);
            peakAt[channel] = now;
        }
    }

    private static Color At(float f) => f < 0.7f ? new Color(70, 200, 110) : f < 0.9f ? new Color(230, 200, 60) : new Color(230, 70, 60);

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var b = Bounds;
        bool vertical = b.Height >= b.Width;
        draw.DrawFilledRectangle(b, StaticResources.Theme.MeterWell);
        for (int c = 0; c < 2; c++)
        {
            float f = level[c];
            RectangleF lane = vertical
                ? new RectangleF(b.X + 1 + c * (b.Width - 2) / 2f, b.Y + 1, (b.Width - 2) / 2f - 1, b.Height - 2)
                : new RectangleF(b.X + 1, b.Y + 1 + c * (b.Height - 2) / 2f, b.Width - 2, (b.Height - 2) / 2f - 1);
            var filled = vertical
                ? new RectangleF(lane.X, lane.Bottom - lane.Height * f, lane.Width, lane.Height * f)
                : new RectangleF(lane.X, lane.Y, lane.Width * f, lane.Height);
            draw.DrawFilledRectangle(filled, At(f));
            float p = peak[c];
            if (p > 0.01f)
            {
                var tick = vertical
                    ? new RectangleF(lane.X, lane.Bottom - lane.Height * p, lane.Width, 1.5f)
                    : new RectangleF(lane.X + lane.Width * p - 1.5f, lane.Y, 1.5f, lane.Height);
                draw.DrawFilledRectangle(tick, At(p));
            }
        }
        DrawChildren();
    }
}

/// <summary>
/// A moving picture for the background of a playing song: soft bars swaying and glowing in the
/// theme's accents, on its own clock.
/// </summary>
public class VisPanelElement : Element
{
    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

    public VisPanelElement(int width, int height) => Resize(width, height);

    public void Resize(int width, int height) => Set<SizeTrait>(new TVVector(Math.Max(1, width), Math.Max(1, height)));

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var theme = StaticResources.Theme;
        var b = Bounds;
        float t = (float)clock.Elapsed.TotalSeconds;
        if (VisRenderer.Draw(b, t))
        {
            DrawChildren();
            return;
        }
        int bars = Math.Clamp((int)(b.Width / 14f), 8, 96);
        float w = b.Width / bars;
        for (int i = 0; i < bars; i++)
        {
            float x = i / (float)bars;
            float h = 0.15f + 0.35f * (0.5f + 0.5f * MathF.Sin(t * 1.7f + x * 9f))
                             + 0.25f * (0.5f + 0.5f * MathF.Sin(t * 2.9f - x * 17f + MathF.Sin(t * 0.6f) * 3f))
                             + 0.15f * (0.5f + 0.5f * MathF.Sin(t * 5.3f + x * 31f));
            var colour = Color.Lerp(theme.AccentSelection, theme.AccentModPositive, 0.5f + 0.5f * MathF.Sin(t * 0.4f + x * 4f));
            float height = b.Height * Math.Clamp(h, 0f, 1f);
            var bar = new RectangleF(b.X + i * w + 1, b.Bottom - height, Math.Max(1, w - 2), height);
            draw.DrawGradientRectangle(bar, colour * 0.9f, colour * 0.9f, colour * 0.15f, colour * 0.15f);
        }
        DrawChildren();
    }
}
