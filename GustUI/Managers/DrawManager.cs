using FontStashSharp;
using FontStashSharp.Interfaces;
using GustUI.Rendering;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GustUI.Managers;

/// <summary>
/// Draws everything the UI shows: one batch of textured, coloured triangles in logical pixels,
/// scaled by <see cref="RenderScale"/>. Shapes use a white texel, text comes in through
/// FontStashSharp's quad renderer, images as quads of their own texture. Opacity and clipping
/// are stacks the element tree pushes while it draws.
/// </summary>
public sealed class DrawManager : IFontStashRenderer2
{
    /// <summary>Adds premultiplied colour onto what is there: glows and light.</summary>
    public static readonly BlendState PremultipliedAdditive = new()
    {
        Name = "PremultipliedAdditive",
        ColorSourceBlend = Blend.One,
        AlphaSourceBlend = Blend.One,
        ColorDestinationBlend = Blend.One,
        AlphaDestinationBlend = Blend.One,
    };

    private static readonly RasterizerState Scissored = new()
    {
        CullMode = CullMode.None,
        ScissorTestEnable = true,
    };

    private readonly BasicEffect effect;
    private readonly Texture2D white;
    private VertexPositionColorTexture[] vertices = new VertexPositionColorTexture[6 * 2048];
    private int vertexCount;
    private Texture2D texture;
    private BlendState blend = BlendState.AlphaBlend;
    private readonly Stack<float> opacity = new();
    private readonly Stack<Rectangle> clips = new();
    private bool drawing;

    public DrawManager(GraphicsDevice device)
    {
        GraphicsDevice = device;
        effect = new BasicEffect(device)
        {
            VertexColorEnabled = true,
            TextureEnabled = true,
            LightingEnabled = false,
        };
        white = new Texture2D(device, 1, 1);
        white.SetData(new[] { Color.White });
        GeometryAtlas = new GeometryAtlas(white);
    }

    /// <summary>The texture plain shapes come from, for callers building their own textured geometry.</summary>
    public GeometryAtlas GeometryAtlas { get; }

    public GraphicsDevice GraphicsDevice { get; }

    /// <summary>Device pixels per logical pixel: the UI scale.</summary>
    public float RenderScale { get; set; } = 1f;

    /// <summary>The window's size in logical pixels.</summary>
    public Vector2 LogicalSize => new(GraphicsDevice.PresentationParameters.BackBufferWidth / RenderScale,
        GraphicsDevice.PresentationParameters.BackBufferHeight / RenderScale);

    /// <summary>The opacity everything drawn now is multiplied by.</summary>
    public float Opacity => opacity.Count == 0 ? 1f : opacity.Peek();

    /// <summary>Triangles drawn since the frame began, for the profiler.</summary>
    public int TrianglesThisFrame { get; private set; }

    public void Begin()
    {
        drawing = true;
        opacity.Clear();
        clips.Clear();
        vertexCount = 0;
        texture = null;
        blend = BlendState.AlphaBlend;
        TrianglesThisFrame = 0;
        GeometryBatch.SegmentsThisFrame = 0;
        FrameProfiler.DrawBegan();
        var pp = GraphicsDevice.PresentationParameters;
        effect.World = Matrix.Identity;
        effect.View = Matrix.CreateScale(RenderScale, RenderScale, 1f);
        effect.Projection = Matrix.CreateOrthographicOffCenter(0, pp.BackBufferWidth, pp.BackBufferHeight, 0, 0, 1);
        GraphicsDevice.ScissorRectangle = new Rectangle(0, 0, pp.BackBufferWidth, pp.BackBufferHeight);
    }

    public void End()
    {
        Flush();
        drawing = false;
        FrameProfiler.DrawEnded(TrianglesThisFrame);
    }

    // ---- state ----

    public void PushOpacity(float value) => opacity.Push(Math.Clamp(Opacity * value, 0f, 1f));

    public void PopOpacity()
    {
        if (opacity.Count > 0) opacity.Pop();
    }

    /// <summary>Cuts what follows to <paramref name="area"/> (logical pixels), within any clip already set.</summary>
    public void PushClip(RectangleF area)
    {
        Flush();
        var device = ToDevice(area);
        if (clips.Count > 0) device = Rectangle.Intersect(device, clips.Peek());
        clips.Push(device);
        GraphicsDevice.ScissorRectangle = device;
    }

    public void PopClip()
    {
        Flush();
        if (clips.Count > 0) clips.Pop();
        var pp = GraphicsDevice.PresentationParameters;
        GraphicsDevice.ScissorRectangle = clips.Count > 0 ? clips.Peek() : new Rectangle(0, 0, pp.BackBufferWidth, pp.BackBufferHeight);
    }

    /// <summary>Whether the clip leaves nothing of <paramref name="area"/> to draw.</summary>
    public bool IsClippedOut(RectangleF area)
        => clips.Count > 0 && !ToDevice(area).Intersects(clips.Peek());

    /// <summary>Switches the blend for what follows; returns the one it replaced.</summary>
    public BlendState SetBlend(BlendState state)
    {
        var previous = blend;
        if (!ReferenceEquals(state ?? BlendState.AlphaBlend, blend))
        {
            Flush();
            blend = state ?? BlendState.AlphaBlend;
        }
        return previous;
    }

    private Rectangle ToDevice(RectangleF area)
    {
        int x = (int)MathF.Floor(area.X * RenderScale), y = (int)MathF.Floor(area.Y * RenderScale);
        int r = (int)MathF.Ceiling(area.Right * RenderScale), b = (int)MathF.Ceiling(area.Bottom * RenderScale);
        return new Rectangle(x, y, Math.Max(0, r - x), Math.Max(0, b - y));
    }

    // The batch blends premultiplied; a colour whose channels exceed its alpha can only be meant
    // straight (a faint white wash, say), so it is premultiplied here.
    private Color Fade(Color c)
    {
        if (c.R > c.A || c.G > c.A || c.B > c.A) c = Color.FromNonPremultiplied(c.R, c.G, c.B, c.A);
        return opacity.Count == 0 ? c : c * opacity.Peek();
    }

    // ---- the batch ----

    private void Use(Texture2D tex)
    {
        tex ??= white;
        if (!ReferenceEquals(tex, texture))
        {
            Flush();
            texture = tex;
        }
    }

    private void Reserve(int count)
    {
        if (vertexCount + count > vertices.Length)
        {
            Flush();
            if (count > vertices.Length) Array.Resize(ref vertices, count);
        }
    }

    private void Vertex(Vector2 p, Color c, Vector2 uv)
        => vertices[vertexCount++] = new VertexPositionColorTexture(new Vector3(p, 0), c, uv);

    /// <summary>Sends what is batched to the device.</summary>
    public void Flush()
    {
        if (vertexCount == 0) return;
        var device = GraphicsDevice;
        device.BlendState = blend;
        device.DepthStencilState = DepthStencilState.None;
        device.RasterizerState = Scissored;
        device.SamplerStates[0] = SamplerState.LinearClamp;
        effect.Texture = texture ?? white;
        foreach (var pass in effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            device.DrawUserPrimitives(PrimitiveType.TriangleList, vertices, 0, vertexCount / 3);
        }
        TrianglesThisFrame += vertexCount / 3;
        vertexCount = 0;
    }

    private void Triangle(Vector2 a, Color ca, Vector2 b, Color cb, Vector2 c, Color cc)
    {
        Reserve(3);
        Vertex(a, ca, Vector2.Zero);
        Vertex(b, cb, Vector2.Zero);
        Vertex(c, cc, Vector2.Zero);
    }

    private void Quad(Vector2 tl, Vector2 tr, Vector2 br, Vector2 bl, Color ctl, Color ctr, Color cbr, Color cbl)
    {
        Reserve(6);
        Vertex(tl, ctl, Vector2.Zero);
        Vertex(tr, ctr, Vector2.Zero);
        Vertex(br, cbr, Vector2.Zero);
        Vertex(tl, ctl, Vector2.Zero);
        Vertex(br, cbr, Vector2.Zero);
        Vertex(bl, cbl, Vector2.Zero);
    }

    // ---- shapes ----

    public void DrawFilledRectangle(RectangleF area, Color colour)
    {
        if (area.Width <= 0 || area.Height <= 0) return;
        colour = Fade(colour);
        if (colour.A == 0 && colour.R == 0 && colour.G == 0 && colour.B == 0) return;
        Use(white);
        Quad(new Vector2(area.X, area.Y), new Vector2(area.Right, area.Y),
            new Vector2(area.Right, area.Bottom), new Vector2(area.X, area.Bottom),
            colour, colour, colour, colour);
    }

    public void DrawFilledRectangle(Rectangle area, Color colour)
        => DrawFilledRectangle(new RectangleF(area.X, area.Y, area.Width, area.Height), colour);

    public void DrawFilledRectangle(Vector2 position, Vector2 size, Color colour)
        => DrawFilledRectangle(new RectangleF(position.X, position.Y, size.X, size.Y), colour);

    /// <summary>A rectangle turned by <paramref name="radians"/> about its centre.</summary>
    public void DrawRotatedFilledRectangle(Vector2 centre, Vector2 size, float radians, Color colour)
    {
        colour = Fade(colour);
        Use(white);
        var (sin, cos) = MathF.SinCos(radians);
        Vector2 ax = new Vector2(cos, sin) * (size.X / 2), ay = new Vector2(-sin, cos) * (size.Y / 2);
        Quad(centre - ax - ay, centre + ax - ay, centre + ax + ay, centre - ax + ay, colour, colour, colour, colour);
    }

    /// <summary>
    /// <paramref name="area"/>'s size turned by <paramref name="radians"/> about <paramref name="origin"/> (a point
    /// of the rectangle, from its top-left), with that point placed at <paramref name="area"/>'s top-left.
    /// </summary>
    public void DrawRotatedFilledRectangle(Rectangle area, Color colour, float radians, Vector2 origin)
    {
        var size = new Vector2(area.Width, area.Height);
        var (sin, cos) = MathF.SinCos(radians);
        var offset = size / 2f - origin;
        var centre = new Vector2(area.X + offset.X * cos - offset.Y * sin, area.Y + offset.X * sin + offset.Y * cos);
        DrawRotatedFilledRectangle(centre, size, radians, colour);
    }

    /// <summary>A filled rectangle with rounded corners.</summary>
    public void DrawRoundedRectangle(RectangleF area, float radius, Color colour)
    {
        if (area.Width <= 0 || area.Height <= 0) return;
        radius = Math.Min(radius, Math.Min(area.Width, area.Height) / 2f);
        if (radius < 0.5f)
        {
            DrawFilledRectangle(area, colour);
            return;
        }
        colour = Fade(colour);
        Use(white);
        // The middle cross, then a fan in each corner.
        Quad(new Vector2(area.X + radius, area.Y), new Vector2(area.Right - radius, area.Y),
            new Vector2(area.Right - radius, area.Bottom), new Vector2(area.X + radius, area.Bottom), colour, colour, colour, colour);
        Quad(new Vector2(area.X, area.Y + radius), new Vector2(area.X + radius, area.Y + radius),
            new Vector2(area.X + radius, area.Bottom - radius), new Vector2(area.X, area.Bottom - radius), colour, colour, colour, colour);
        Quad(new Vector2(area.Right - radius, area.Y + radius), new Vector2(area.Right, area.Y + radius),
            new Vector2(area.Right, area.Bottom - radius), new Vector2(area.Right - radius, area.Bottom - radius), colour, colour, colour, colour);
        int steps = Math.Clamp((int)(radius * RenderScale / 2f) + 3, 3, 16);
        Corner(new Vector2(area.X + radius, area.Y + radius), radius, MathF.PI, steps, colour);
        Corner(new Vector2(area.Right - radius, area.Y + radius), radius, MathF.PI * 1.5f, steps, colour);
        Corner(new Vector2(area.Right - radius, area.Bottom - radius), radius, 0f, steps, colour);
        Corner(new Vector2(area.X + radius, area.Bottom - radius), radius, MathF.PI * 0.5f, steps, colour);
    }

    private void Corner(Vector2 centre, float radius, float start, int steps, Color colour)
    {
        for (int i = 0; i < steps; i++)
        {
            float a0 = start + MathF.PI / 2 * i / steps, a1 = start + MathF.PI / 2 * (i + 1) / steps;
            Triangle(centre, colour,
                centre + new Vector2(MathF.Cos(a0), MathF.Sin(a0)) * radius, colour,
                centre + new Vector2(MathF.Cos(a1), MathF.Sin(a1)) * radius, colour);
        }
    }

    /// <summary>A rectangle's outline, <paramref name="thickness"/> wide, inside its bounds.</summary>
    public void DrawRectangleOutline(RectangleF area, float thickness, Color colour)
    {
        if (thickness <= 0) return;
        DrawFilledRectangle(new RectangleF(area.X, area.Y, area.Width, thickness), colour);
        DrawFilledRectangle(new RectangleF(area.X, area.Bottom - thickness, area.Width, thickness), colour);
        DrawFilledRectangle(new RectangleF(area.X, area.Y + thickness, thickness, area.Height - thickness * 2), colour);
        DrawFilledRectangle(new RectangleF(area.Right - thickness, area.Y + thickness, thickness, area.Height - thickness * 2), colour);
    }

    /// <summary>A straight line <paramref name="thickness"/> wide from <paramref name="from"/> to <paramref name="to"/>.</summary>
    public void DrawThickLine(Vector2 from, Vector2 to, float thickness, Color colour)
    {
        var along = to - from;
        float length = along.Length();
        if (length < 0.0001f) return;
        colour = Fade(colour);
        Use(white);
        GeometryBatch.SegmentsThisFrame++;
        var across = new Vector2(-along.Y, along.X) / length * (thickness / 2f);
        Quad(from + across, to + across, to - across, from - across, colour, colour, colour, colour);
    }

    /// <summary>A straight line <paramref name="thickness"/> whole pixels wide from <paramref name="from"/> to <paramref name="to"/>.</summary>
    public void DrawThickLine(Vector2 from, Vector2 to, Color colour, int thickness)
        => DrawThickLine(from, to, (float)thickness, colour);

    /// <summary>A rectangle whose corners take their own colours, blended across it.</summary>
    public void DrawGradientRectangle(RectangleF area, Color topLeft, Color topRight, Color bottomRight, Color bottomLeft)
    {
        if (area.Width <= 0 || area.Height <= 0) return;
        Use(white);
        Quad(new Vector2(area.X, area.Y), new Vector2(area.Right, area.Y), new Vector2(area.Right, area.Bottom), new Vector2(area.X, area.Bottom),
            Fade(topLeft), Fade(topRight), Fade(bottomRight), Fade(bottomLeft));
    }

    /// <summary>A filled circle.</summary>
    public void DrawFilledCircle(Vector2 centre, float radius, Color colour)
    {
        if (radius <= 0) return;
        colour = Fade(colour);
        Use(white);
        int steps = Math.Clamp((int)(radius * RenderScale) + 8, 12, 64);
        for (int i = 0; i < steps; i++)
        {
            float a0 = MathF.Tau * i / steps, a1 = MathF.Tau * (i + 1) / steps;
            Triangle(centre, colour, centre + new Vector2(MathF.Cos(a0), MathF.Sin(a0)) * radius, colour,
                centre + new Vector2(MathF.Cos(a1), MathF.Sin(a1)) * radius, colour);
        }
    }

    /// <summary>An arc of a circle, <paramref name="thickness"/> wide, from angle <paramref name="from"/> to <paramref name="to"/> (radians, clockwise from +X).</summary>
    public void DrawArc(Vector2 centre, float radius, float from, float to, float thickness, Color colour)
    {
        if (radius <= 0 || thickness <= 0 || to <= from) return;
        colour = Fade(colour);
        Use(white);
        int steps = Math.Clamp((int)((to - from) * radius * RenderScale / 3f) + 4, 4, 96);
        float inner = Math.Max(0, radius - thickness / 2f), outer = radius + thickness / 2f;
        for (int i = 0; i < steps; i++)
        {
            float a0 = from + (to - from) * i / steps, a1 = from + (to - from) * (i + 1) / steps;
            var d0 = new Vector2(MathF.Cos(a0), MathF.Sin(a0));
            var d1 = new Vector2(MathF.Cos(a1), MathF.Sin(a1));
            Quad(centre + d0 * inner, centre + d0 * outer, centre + d1 * outer, centre + d1 * inner, colour, colour, colour, colour);
        }
    }

    /// <summary>A shape every point of whose rim <paramref name="centre"/> can see (a star, a circle), filled as a fan.</summary>
    public void DrawFan(Vector2 centre, Vector2[] rim, Color colour)
    {
        if (rim == null || rim.Length < 2) return;
        colour = Fade(colour);
        Use(white);
        for (int i = 0; i < rim.Length; i++)
            Triangle(centre, colour, rim[i], colour, rim[(i + 1) % rim.Length], colour);
    }

    /// <summary>
    /// Indexed triangles of <paramref name="tex"/> (the white atlas when null): <paramref name="triangleCount"/>
    /// triangles from <paramref name="indices"/> into the first <paramref name="geometryCount"/> vertices of
    /// <paramref name="geometry"/>, in <paramref name="blend"/>.
    /// </summary>
    public void DrawTexturedTriangles(Texture2D tex, GeometryVertex[] geometry, int geometryCount, short[] indices, int triangleCount, BlendState blend)
    {
        if (geometry == null || indices == null || triangleCount <= 0) return;
        int n = Math.Min(triangleCount * 3, indices.Length);
        n -= n % 3;
        var previous = SetBlend(blend);
        Use(tex);
        Reserve(n);
        int limit = Math.Min(geometryCount, geometry.Length);
        for (int i = 0; i < n; i++)
        {
            int index = indices[i];
            var v = geometry[index >= 0 && index < limit ? index : 0];
            vertices[vertexCount++] = v.ToXna(Fade(v.Color));
        }
        SetBlend(previous);
    }

    /// <summary>Coloured triangles with their own texture coordinates, three vertices a triangle.</summary>
    public void DrawTexturedTriangles(Texture2D tex, VertexPositionColorTexture[] triangles, int count = -1)
    {
        if (triangles == null) return;
        int n = count < 0 ? triangles.Length : count;
        n -= n % 3;
        Use(tex);
        Reserve(n);
        for (int i = 0; i < n; i++)
        {
            var v = triangles[i];
            v.Color = Fade(v.Color);
            vertices[vertexCount++] = v;
        }
    }

    /// <summary>
    /// Fills the area between two x-monotone edges sampled at the same columns. The normals point
    /// out of the area and are used to feather each edge over about one device pixel, so the fill
    /// reads smooth. The colour runs from <paramref name="from"/> (at <paramref name="fromPoint"/>)
    /// to <paramref name="to"/> (at <paramref name="toPoint"/>); equal points give a flat fill.
    /// </summary>
    public void DrawMonotoneRegion(Vector2[] upper, Vector2[] lower, Vector2[] upperNormals, Vector2[] lowerNormals,
        int count, Color from, Color to, Vector2 fromPoint, Vector2 toPoint)
    {
        if (upper == null || lower == null) return;
        count = Math.Min(count, Math.Min(upper.Length, lower.Length));
        if (count < 2) return;
        from = Fade(from);
        to = Fade(to);
        Use(white);
        var axis = toPoint - fromPoint;
        float axisLength = axis.LengthSquared();
        Color At(Vector2 p) => axisLength < 0.0001f ? from
            : Color.Lerp(from, to, Math.Clamp(Vector2.Dot(p - fromPoint, axis) / axisLength, 0f, 1f));
        float feather = 1f / Math.Max(0.25f, RenderScale);
        for (int i = 0; i < count - 1; i++)
        {
            Vector2 u0 = upper[i], u1 = upper[i + 1], l0 = lower[i], l1 = lower[i + 1];
            Color cu0 = At(u0), cu1 = At(u1), cl0 = At(l0), cl1 = At(l1);
            Quad(u0, u1, l1, l0, cu0, cu1, cl1, cl0);
            if (upperNormals != null && upperNormals.Length > i + 1)
                Quad(u0 + upperNormals[i] * feather, u1 + upperNormals[i + 1] * feather, u1, u0,
                    Color.Transparent, Color.Transparent, cu1, cu0);
            if (lowerNormals != null && lowerNormals.Length > i + 1)
                Quad(l0, l1, l1 + lowerNormals[i + 1] * feather, l0 + lowerNormals[i] * feather,
                    cl0, cl1, Color.Transparent, Color.Transparent);
        }
    }

    public void DrawMonotoneRegion(Vector2[] upper, Vector2[] lower, Vector2[] upperNormals, Vector2[] lowerNormals, Color colour)
        => DrawMonotoneRegion(upper, lower, upperNormals, lowerNormals, Math.Min(upper?.Length ?? 0, lower?.Length ?? 0),
            colour, colour, Vector2.Zero, Vector2.Zero);

    public void DrawMonotoneRegion(Vector2[] upper, Vector2[] lower, Vector2[] upperNormals, Vector2[] lowerNormals,
        Color from, Color to, Vector2 fromPoint, Vector2 toPoint)
        => DrawMonotoneRegion(upper, lower, upperNormals, lowerNormals, Math.Min(upper?.Length ?? 0, lower?.Length ?? 0),
            from, to, fromPoint, toPoint);

    // ---- images and text ----

    /// <summary>Draws <paramref name="image"/> (or its <paramref name="source"/> part) into <paramref name="area"/>.</summary>
    public void DrawTexture(Texture2D image, RectangleF area, Rectangle? source, Color tint)
    {
        if (image == null || area.Width <= 0 || area.Height <= 0) return;
        tint = Fade(tint);
        Use(image);
        var s = source ?? new Rectangle(0, 0, image.Width, image.Height);
        float u0 = s.X / (float)image.Width, v0 = s.Y / (float)image.Height;
        float u1 = s.Right / (float)image.Width, v1 = s.Bottom / (float)image.Height;
        Reserve(6);
        var tl = new VertexPositionColorTexture(new Vector3(area.X, area.Y, 0), tint, new Vector2(u0, v0));
        var tr = new VertexPositionColorTexture(new Vector3(area.Right, area.Y, 0), tint, new Vector2(u1, v0));
        var br = new VertexPositionColorTexture(new Vector3(area.Right, area.Bottom, 0), tint, new Vector2(u1, v1));
        var bl = new VertexPositionColorTexture(new Vector3(area.X, area.Bottom, 0), tint, new Vector2(u0, v1));
        vertices[vertexCount++] = tl;
        vertices[vertexCount++] = tr;
        vertices[vertexCount++] = br;
        vertices[vertexCount++] = tl;
        vertices[vertexCount++] = br;
        vertices[vertexCount++] = bl;
    }

    /// <summary>Draws one line of text with its top-left at <paramref name="position"/>.</summary>
    public void DrawText(SpriteFontBase font, string text, Vector2 position, Color colour)
    {
        if (font == null || string.IsNullOrEmpty(text)) return;
        colour = Fade(colour);
        if (colour.A == 0) return;
        font.DrawText(this, text, position, colour);
    }

    void IFontStashRenderer2.DrawQuad(Texture2D tex, ref VertexPositionColorTexture topLeft, ref VertexPositionColorTexture topRight,
        ref VertexPositionColorTexture bottomLeft, ref VertexPositionColorTexture bottomRight)
    {
        Use(tex);
        Reserve(6);
        vertices[vertexCount++] = topLeft;
        vertices[vertexCount++] = topRight;
        vertices[vertexCount++] = bottomRight;
        vertices[vertexCount++] = topLeft;
        vertices[vertexCount++] = bottomRight;
        vertices[vertexCount++] = bottomLeft;
    }
}
