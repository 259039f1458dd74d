using GustUI.Resources;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>How a <see cref="WaveformElement"/> draws its data.</summary>
public enum WaveformRenderMode
{
    /// <summary>A filled shape between the high and low edges, smooth at any size.</summary>
    WaveformGeometry,
    /// <summary>One bar a column.</summary>
    ColumnMask,
    /// <summary>Bars whose brightness follows their loudness.</summary>
    Modulate,
    /// <summary>The loudness drawn the same above and below the centre line.</summary>
    Mirrored,
}

/// <summary>
/// A waveform in a box, tinted. The data can be laid out as tiles (a loop's repeats): the first
/// tile starts <see cref="FirstTileStartFraction"/> into the data, the last shows
/// <see cref="LastTileFraction"/> of it, the ones between all of it. A playhead, when
/// <see cref="PlayheadFraction"/> is 0 or more, is drawn with a scrim over what is still to play.
/// </summary>
public class WaveformElement : Element
{
    private WaveformData data;
    private readonly System.Diagnostics.Stopwatch since = System.Diagnostics.Stopwatch.StartNew();

    public WaveformData Data
    {
        get => data;
        set
        {
            if (ReferenceEquals(value, data)) return;
            bool first = data == null;
            data = value;
            if (first) since.Restart();
        }
    }

    public WaveformRenderMode RenderMode { get; set; } = WaveformRenderMode.WaveformGeometry;
    public Color Tint { get; set; } = Color.White;
    public bool ShowCenterLine { get; set; }
    public Color CenterLineColor { get; set; } = Color.White * 0.15f;
    public int TileCount { get; set; } = 1;
    public float FirstTileStartFraction { get; set; }
    public float LastTileFraction { get; set; } = 1f;

    /// <summary>Where the playhead is, 0 to 1 across the element; below 0 for none.</summary>
    public float PlayheadFraction { get; set; } = -1f;
    public Color PlayheadColor { get; set; } = Color.White;
    public Color UnplayedScrim { get; set; } = Color.Transparent;

    /// <summary>The (start, end) data fractions of each tile.</summary>
    private List<(float start, float end)> Tiles()
    {
        int count = Math.Max(1, TileCount);
        var tiles = new List<(float, float)>(count);
        for (int i = 0; i < count; i++)
        {
            float start = i == 0 ? Math.Clamp(FirstTileStartFraction, 0f, 1f) : 0f;
            float end = i == count - 1 ? Math.Clamp(start + LastTileFraction, start, 1f) : 1f;
            if (i == count - 1 && count > 1) end = Math.Clamp(LastTileFraction, 0f, 1f);
            tiles.Add((start, end));
        }
        return tiles;
    }

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var b = Bounds;
        float mid = b.Y + b.Height / 2f;
        if (ShowCenterLine) draw.DrawFilledRectangle(new RectangleF(b.X, mid, b.Width, 1), CenterLineColor);
        if (data != null && data.Columns > 0 && b.Width >= 1)
        {
            float reveal = data.ScrollSeconds > 0 ? Math.Clamp((float)since.Elapsed.TotalSeconds / data.ScrollSeconds, 0f, 1f) : 1f;
            var tiles = Tiles();
            float total = tiles.Sum(t => t.end - t.start);
            float x = b.X;
            draw.PushClip(new RectangleF(b.X, b.Y, b.Width * reveal, b.Height));
            foreach (var (start, end) in tiles)
            {
                float w = total <= 0 ? 0 : b.Width * (end - start) / total;
                if (w >= 0.5f) DrawSpan(draw, new RectangleF(x, b.Y, w, b.Height), start, end);
                x += w;
            }
            draw.PopClip();
        }
        if (PlayheadFraction >= 0)
        {
            float px = b.X + b.Width * Math.Clamp(PlayheadFraction, 0f, 1f);
            draw.DrawFilledRectangle(new RectangleF(px, b.Y, b.Right - px, b.Height), UnplayedScrim);
            draw.DrawFilledRectangle(new RectangleF(px - 0.5f, b.Y, 1.5f, b.Height), PlayheadColor);
        }
        DrawChildren();
    }

    /// <summary>Draws data fractions <paramref name="start"/> to <paramref name="end"/> across <paramref name="area"/>.</summary>
    private void DrawSpan(Managers.DrawManager draw, RectangleF area, float start, float end)
    {
        int columns = Math.Max(2, (int)MathF.Ceiling(area.Width * Math.Max(1f, draw.RenderScale)));
        float half = area.Height / 2f, mid = area.Y + half;
        var upper = new Vector2[columns];
        var lower = new Vector2[columns];
        var amplitude = new float[columns];
        for (int i = 0; i < columns; i++)
        {
            float f = start + (end - start) * i / (columns - 1);
            float from = f * data.Columns, to = (start + (end - start) * (i + 1) / (columns - 1)) * data.Columns;
            int a = Math.Clamp((int)from, 0, data.Columns - 1), z = Math.Clamp((int)MathF.Ceiling(to), a + 1, data.Columns);
            float lo = 0, hi = 0;
            for (int c = a; c < z; c++)
            {
                lo = Math.Min(lo, data.Min[c]);
                hi = Math.Max(hi, data.Max[c]);
            }
            lo = WaveformData.Shape(lo);
            hi = WaveformData.Shape(hi);
            amplitude[i] = Math.Max(-lo, hi);
            if (RenderMode == WaveformRenderMode.Mirrored) { hi = amplitude[i]; lo = -amplitude[i]; }
            float x = area.X + area.Width * i / (columns - 1);
            upper[i] = new Vector2(x, mid - hi * half);
            lower[i] = new Vector2(x, mid - lo * half + 1f / Math.Max(1f, draw.RenderScale));
        }
        switch (RenderMode)
        {
            case WaveformRenderMode.ColumnMask:
            case WaveformRenderMode.Modulate:
                float step = area.Width / columns;
                for (int i = 0; i < columns; i++)
                {
                    float bright = RenderMode == WaveformRenderMode.Modulate ? data.Brightness(amplitude[i]) * (0.4f + 0.6f * amplitude[i]) : data.Brightness(amplitude[i]);
                    draw.DrawFilledRectangle(new RectangleF(upper[i].X, upper[i].Y, Math.Max(step, 1f / draw.RenderScale), lower[i].Y - upper[i].Y), Tint * bright);
                }
                break;
            default:
                if (WaveformData.PeakBrightWaveform)
                {
                    // Each stretch at its own brightness.
                    for (int i = 0; i < columns - 1; i++)
                        draw.DrawMonotoneRegion(new[] { upper[i], upper[i + 1] }, new[] { lower[i], lower[i + 1] }, null, null, Tint * data.Brightness(amplitude[i]));
                }
                else
                {
                    draw.DrawMonotoneRegion(upper, lower, null, null, Tint);
                }
                break;
        }
    }
}
