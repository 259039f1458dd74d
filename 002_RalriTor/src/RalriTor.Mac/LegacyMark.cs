using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Resources;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// The legacy selbevex mark: the magenta, white and green squares on a black
/// suit, drawn from the vector source, with no neon tube.
public sealed class LegacyMark : FilledRectangleElement
{
    /// The vector's black suit strokes at 1.8 of the 33.9 cell radius.
    private const float StrokeOfRadius = 1.8f / 33.9f;

    private static readonly Color White = new(255, 255, 255);
    private static readonly Color Magenta = new(255, 0, 225);
    private static readonly Color Green = new(0, 127, 14);

    /// Turns the squares onto their points.
    private const float QuarterTurn = (float)(Math.PI / 4);

    public LegacyMark(int size) : base(0, 0, size, size, new TVFillSolidColor(Color.Transparent))
    {
    }

    public override void Draw()
    {
        base.Draw();
        Vector2 extent = GetSize().AsXna;
        // The figure spans four cells across and three down, so the cell fits both: an 18-pixel
        // square gives min(4.5, 6) = 4.5. Under one pixel only the base fill draws.
        float cell = Math.Min(extent.X / 4, extent.Y / 3);
        if (cell < 1)
        {
            return;
        }
        Vector2 origin = GetActualXnaPosition();
        var centre = new Vector2(origin.X + extent.X * 0.5f, origin.Y + extent.Y * 0.5f);
        var top = new Vector2(centre.X, centre.Y - cell * 0.5f);

        DrawManager manager = StaticResources.DrawManager;
        // Back to front: the magenta and green squares first, white on top.
        Square(manager, new Vector2(top.X - cell, top.Y + cell), cell, Magenta);
        Square(manager, new Vector2(top.X + cell, top.Y + cell), cell, Green);
        Square(manager, top, cell, White);

        // The black strokes at each joint: clockwise from north, unit cells.
        scoped Span<Vector2> joints =
        [
            new(top.X, top.Y - cell),
            new(top.X + cell, top.Y),
            new(top.X + cell * 2, top.Y + cell),
            new(top.X + cell, top.Y + cell * 2),
            new(top.X, top.Y + cell),
            new(top.X - cell, top.Y + cell * 2),
            new(top.X - cell * 2, top.Y + cell),
            new(top.X - cell, top.Y),
        ];
        // The stroke is about 0.053 of a cell and never below 1: a cell of 4.5 rounds to 0 and is
        // held at 1.
        int width = Math.Max(1, (int)MathF.Round(cell * StrokeOfRadius));
        for (int index = 0; index < joints.Length; index++)
        {
            // The modulo joins the last joint back to the first, closing the eight-edge outline.
            manager.DrawThickLine(joints[index], joints[(index + 1) % joints.Length], Color.Black, width);
        }
    }

    private static void Square(DrawManager manager, Vector2 centre, float halfDiagonal, Color color)
    {
        // Rotated about its middle, so the square sits centred on the point.
        int diagonal = Math.Max(1, (int)MathF.Round(halfDiagonal * MathF.Sqrt(2)));
        var square = new Rectangle((int)centre.X, (int)centre.Y, diagonal, diagonal);
        manager.DrawRotatedFilledRectangle(square, color, QuarterTurn, new Vector2(diagonal * 0.5f, diagonal * 0.5f));
    }
}
