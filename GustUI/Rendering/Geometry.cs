using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GustUI.Rendering;

/// <summary>One corner of a triangle the draw manager batches: where it is, its colour, and where it samples its texture.</summary>
public struct GeometryVertex
{
    public Vector2 Position;
    public Color Color;
    public Vector2 TextureCoordinate;

    public GeometryVertex(Vector2 position, Color color, Vector2 textureCoordinate)
    {
        Position = position;
        Color = color;
        TextureCoordinate = textureCoordinate;
    }

    internal VertexPositionColorTexture ToXna(Color colour) => new(new Vector3(Position, 0), colour, TextureCoordinate);
}

/// <summary>A part of a texture, in its pixels.</summary>
public readonly record struct AtlasRegion(Texture2D Texture, Rectangle Pixels);

/// <summary>The texture plain shapes are drawn from: a white texel, so shapes and textured geometry can share one batch.</summary>
public sealed class GeometryAtlas
{
    internal GeometryAtlas(Texture2D white) => WhiteRegion = new AtlasRegion(white, new Rectangle(0, 0, white.Width, white.Height));

    /// <summary>A region of pure white: sample its middle for a flat colour.</summary>
    public AtlasRegion WhiteRegion { get; }
}

/// <summary>Counts of the line geometry drawn, for the profiler.</summary>
public static class GeometryBatch
{
    /// <summary>Line segments drawn since the frame began.</summary>
    public static int SegmentsThisFrame { get; internal set; }
}
