using GustUI.Managers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GustUI.TraitValues;

/// <summary>A frosted copy of what lies behind the UI: a blurred, downsampled backdrop texture.</summary>
public sealed class AcrylicLayer
{
    public AcrylicLayer(Texture2D frosted) => Texture = frosted;

    /// <summary>The frosted backdrop, stretched over the whole window.</summary>
    public Texture2D Texture { get; set; }
}

/// <summary>Paints an area with the part of an <see cref="AcrylicLayer"/> behind it, darkened and tinted.</summary>
public sealed class TVAcrylicFill : TVFill
{
    private readonly AcrylicLayer layer;

    public TVAcrylicFill(AcrylicLayer layer) => this.layer = layer;

    public float Grain { get; set; }
    public Func<float> Darken { get; set; } = () => 0f;
    public Func<Color> Tint { get; set; } = () => Color.Transparent;
    public Func<float> TintAmount { get; set; } = () => 0f;

    public override void Draw(DrawManager draw, RectangleF area)
    {
        var texture = layer?.Texture;
        if (texture != null)
        {
            var window = draw.LogicalSize;
            var source = new Rectangle(
                (int)(area.X / window.X * texture.Width), (int)(area.Y / window.Y * texture.Height),
                Math.Max(1, (int)(area.Width / window.X * texture.Width)), Math.Max(1, (int)(area.Height / window.Y * texture.Height)));
            draw.DrawTexture(texture, area, source, Color.White);
        }
        float darken = Math.Clamp(Darken?.Invoke() ?? 0f, 0f, 1f);
        if (darken > 0) draw.DrawFilledRectangle(area, Color.Black * darken);
        float tint = Math.Clamp(TintAmount?.Invoke() ?? 0f, 0f, 1f);
        if (tint > 0) draw.DrawFilledRectangle(area, (Tint?.Invoke() ?? Color.Transparent) * tint);
    }
}
