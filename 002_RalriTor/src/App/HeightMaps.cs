using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RalriTor.Data;
using Selbevex.Core;

namespace RalriTor;

/// <summary>
/// The height map a panel element follows (<see cref="UiElementSpec.HeightMapId"/>): an image asset read as heights
/// 0..1 from left to right, each its column's brightness.
/// </summary>
public static class HeightMapResolver
{
    /// <summary>The most heights a map is read into; wider images are averaged down.</summary>
    private const int MaxColumns = 256;

    /// <summary>The heights read from each decoded image, dropped with it when the library replaces it.</summary>
    private static readonly ConditionalWeakTable<Texture2D, float[]> read = new();

    /// <summary>
    /// The element's height map, left to right; empty when it names none or the image cannot be read. The map is the
    /// panel's own picture, so the hosted <paramref name="device"/> does not change it.
    /// </summary>
    public static float[] Resolve(ChainDevice? device, UiElementSpec spec)
    {
        if (spec.HeightMapId == Guid.Empty || ImageAssetLibrary.Texture(spec.HeightMapId) is not { } image)
            return [];
        return read.GetValue(image, Heights);
    }

    /// <summary>The curve an XY pad draws behind its handle: the element's height map, or null when it has none.</summary>
    public static float[]? ResolveCurve(ChainDevice device, UiElementSpec spec) =>
        Resolve(device, spec) is { Length: > 1 } map ? map : null;

    /// <summary>Each column band's mean brightness, weighted by how opaque it is.</summary>
    private static float[] Heights(Texture2D image)
    {
        int w = image.Width, h = image.Height;
        if (w <= 0 || h <= 0) return [];
        var pixels = new Color[w * h];
        image.GetData(pixels);
        int columns = Math.Min(w, MaxColumns);
        var heights = new float[columns];
        for (int c = 0; c < columns; c++)
        {
            int from = c * w / columns, to = Math.Max(from + 1, (c + 1) * w / columns);
            float sum = 0f;
            for (int x = from; x < to; x++)
                for (int y = 0; y < h; y++)
                {
                    Color p = pixels[y * w + x];
                    sum += (0.299f * p.R + 0.587f * p.G + 0.114f * p.B) / 255f * (p.A / 255f);
                }
            heights[c] = Math.Clamp(sum / ((to - from) * h), 0f, 1f);
        }
        return heights;
    }
}

/// <summary>Drawing a height map as a line.</summary>
public static class HeightMapMath
{
    /// <summary>
    /// <paramref name="count"/> points evenly across <paramref name="width"/> pixels, each at the height <paramref name="y"/>
    /// gives for the map's value there (read between its entries); none for an empty map.
    /// </summary>
    public static List<Vector2> SampleCurve(IReadOnlyList<float> map, int count, float width, Func<float, float> y)
    {
        var points = new List<Vector2>();
        if (map.Count == 0 || count < 2) return points;
        for (int i = 0; i < count; i++)
        {
            float t = i / (float)(count - 1);
            points.Add(new Vector2(t * width, y(ValueAt(map, t))));
        }
        return points;
    }

    /// <summary>The map's value at <paramref name="t"/> (0..1 across it), straight between its entries.</summary>
    private static float ValueAt(IReadOnlyList<float> map, float t)
    {
        if (map.Count == 1) return map[0];
        float at = Math.Clamp(t, 0f, 1f) * (map.Count - 1);
        int i = Math.Min((int)at, map.Count - 2);
        return MathHelper.Lerp(map[i], map[i + 1], at - i);
    }
}
