/*
 * Draws a texture into the element's bounds according to a scale mode, and sizes the element to
 * the texture when no size trait is set. Draw scales each axis by bounds over texture size: Fit
 * and AspectFit centre the whole texture, Cover crops a centred part of it to fill the box, and
 * other modes stretch it. Children draw after the image, over it.
 */
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GustUI.Elements;

/// <summary>How an image fills its box.</summary>
public enum ImageScaleMode
{
    Stretch,
    /// <summary>
    /// Fill has no case of its own, so it draws the same as Stretch.
    /// </summary>
    Fill,
    Fit,
    AspectFit,
    Cover,
}

/// <summary>A texture drawn into the element's box.</summary>
public class ImageElement : Element
{
    public ImageElement() { }

    public ImageElement(Texture2D texture) => Texture = texture;

    public ImageElement(Texture2D texture, ImageScaleMode scaleMode)
    {
        Texture = texture;
        ScaleMode = scaleMode;
    }

    /// <summary>An image placed at (<paramref name="x"/>, <paramref name="y"/>) in a box of the given size.</summary>
    public ImageElement(Texture2D texture, float x, float y, float width, float height, ImageScaleMode scaleMode = ImageScaleMode.Stretch)
        : this(texture, scaleMode)
    {
        Set<PositionTrait>(new TVVector(x, y));
        Set<SizeTrait>(new TVVector(width, height));
    }

    public Texture2D Texture { get; set; }

    public ImageScaleMode ScaleMode { get; set; } = ImageScaleMode.Stretch;

    public Color Tint { get; set; } = Color.White;

    public override TVVector GetSize()
    {
        // A set size trait wins over the texture's pixel size; with neither, the base size
        // applies.
        if (!HasTrait<SizeTrait>() && Texture != null) return new TVVector(Texture.Width, Texture.Height);
        return base.GetSize();
    }

    public override void Draw()
    {
        var texture = Texture;
        if (texture != null)
        {
            var b = Bounds;
            var draw = StaticResources.DrawManager;
            // Example: a 200x100 box and a 100x100 texture give sx = 2, sy = 1.
            float sx = b.Width / texture.Width, sy = b.Height / texture.Height;
            switch (ScaleMode)
            {
                case ImageScaleMode.Fit:
                case ImageScaleMode.AspectFit:
                {
                    // With the example, s = 1: a 100x100 image sits 50 in from the left, leaving
                    // bars either side.
                    float s = Math.Min(sx, sy);
                    float w = texture.Width * s, h = texture.Height * s;
                    draw.DrawTexture(texture, new RectangleF(b.X + (b.Width - w) / 2, b.Y + (b.Height - h) / 2, w, h), null, Tint);
                    break;
                }
                case ImageScaleMode.Cover:
                {
                    float s = Math.Max(sx, sy);
                    // With the example, s = 2: a 100x50 strip from (0, 25) of the texture is
                    // stretched over the whole box.
                    float w = b.Width / s, h = b.Height / s;
                    var source = new Rectangle((int)((texture.Width - w) / 2), (int)((texture.Height - h) / 2), (int)w, (int)h);
                    draw.DrawTexture(texture, b, source, Tint);
                    break;
                }
                default:
                    draw.DrawTexture(texture, b, null, Tint);
                    break;
            }
        }
        // Children still draw when there is no texture.
        DrawChildren();
    }
}
