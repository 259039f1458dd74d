/*
 * Draws the metronome with thick lines inside the largest square that fits the element, centred in
 * it. Both the casing and the pendulum scale with that square's side. The colour is read through a
 * callback on every Draw, so a change in the returned colour shows on the next frame.
 */
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Resources;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// The metronome glyph, drawn by the renderer rather than from a font: the
/// outlined trapezoid casing and the pendulum.
internal sealed class MetronomeIcon : FilledRectangleElement
{
    /// <summary>
    /// This is evaluated on every frame, not stored as a fixed colour.
    /// </summary>
    private readonly Func<Color> color;

    public MetronomeIcon(int size, Func<Color> color)
        : base(0, 0, size, size, new TVFillSolidColor(Color.Transparent))
    {
        this.color = color;
    }

    public override void Draw()
    {
        base.Draw();
        Vector2 cell = GetSize().AsXna;
        float extent = Math.Min(cell.X, cell.Y);
        // Below 6 pixels the shape would be unreadable, so only the transparent base is drawn.
        if (extent < 6)
        {
            return;
        }
        Vector2 origin = GetActualXnaPosition();
        // These offsets centre the square drawing area in a cell that is not square.
        origin.X += (cell.X - extent) * 0.5f;
        origin.Y += (cell.Y - extent) * 0.5f;
        Color drawColor = color();
        DrawManager manager = StaticResources.DrawManager;
        // The stroke width is about one eleventh of the side, with a minimum of 1. For example, a
        // side of 22 gives a stroke of 2.
        int width = Math.Max(1, (int)MathF.Round(extent / 11f));

        // The trapezoid casing, narrower at the top as on a real metronome.
        Vector2 apexLeft = new(origin.X + extent * 0.38f, origin.Y + extent * 0.08f);
        Vector2 apexRight = new(origin.X + extent * 0.62f, origin.Y + extent * 0.08f);
        Vector2 footRight = new(origin.X + extent * 0.86f, origin.Y + extent * 0.92f);
        Vector2 footLeft = new(origin.X + extent * 0.14f, origin.Y + extent * 0.92f);
        // These four lines close the outline, from top left to top right, down to the right foot,
        // across, and back up.
        manager.DrawThickLine(apexLeft, apexRight, drawColor, width);
        manager.DrawThickLine(apexRight, footRight, drawColor, width);
        manager.DrawThickLine(footRight, footLeft, drawColor, width);
        manager.DrawThickLine(footLeft, apexLeft, drawColor, width);

        // The pendulum, swung to one side, with its bob drawn across it.
        var pivot = new Vector2(origin.X + extent * 0.5f, origin.Y + extent * 0.74f);
        var tip = new Vector2(origin.X + extent * 0.92f, origin.Y + extent * 0.12f);
        manager.DrawThickLine(pivot, tip, drawColor, width);
        // The direction perpendicular to the pendulum is used to draw the bob across it.
        Vector2 axis = Vector2.Normalize(tip - pivot);
        var across = new Vector2(-axis.Y, axis.X);
        Vector2 bobCentre = Vector2.Lerp(pivot, tip, 0.55f);
        float bob = extent * 0.10f;
        // The bob extends 0.10 × extent on each side of a point 55% of the way up the arm. With a
        // side of 22 it is 4.4 long, drawn one pixel thicker than the other strokes.
        manager.DrawThickLine(bobCentre - across * bob, bobCentre + across * bob, drawColor, width + 1);
    }
}
