using Selbevex.Core;

namespace RalriTor;

/// <summary>
/// The arithmetic of the piano roll's view: beats across from a first beat at a zoom in pixels per beat, pitches
/// down from a top pitch in rows of a height (pitch 127 at the very top, 0 at the bottom), snapping, and hit tests.
/// </summary>
public static class PianoRollViewMath
{
    /// <summary>The widest the grab margin at a note's right edge gets, in pixels.</summary>
    private const float ResizeHandleMax = 8f;

    /// <summary>The rows kept free above and below the sounding pitches when the view is fitted to them.</summary>
    private const int FitMarginRows = 2;

    /// <summary>The beat at an x measured from the grid's left edge.</summary>
    public static double BeatAtGridX(float gridX, double firstBeat, float pixelsPerBeat)
        => firstBeat + gridX / Math.Max(0.0001f, pixelsPerBeat);

    /// <summary>The x from the grid's left edge where a beat lies.</summary>
    public static double GridXForBeat(double beats, double firstBeat, float pixelsPerBeat)
        => (beats - firstBeat) * pixelsPerBeat;

    /// <summary>The pitch of the row under a y measured from the roll's top.</summary>
    public static int PitchAtY(float relY, int topPitch, float rowHeight)
        => topPitch - (int)Math.Floor(relY / Math.Max(1f, rowHeight));

    /// <summary>The y of the top of a (fractional) pitch's row, measured from the roll's top.</summary>
    public static double YTopForPitch(float pitch, int topPitch, float rowHeight)
        => (topPitch - (double)pitch) * rowHeight;

    /// <summary>The lowest top pitch that still keeps pitch 0 inside a roll this high.</summary>
    public static int MinTopPitch(float rollHeight, float rowHeight)
        => Math.Clamp((int)(rollHeight / Math.Max(1f, rowHeight)) - 1, 0, 127);

    /// <summary>The first beat kept between the start and the last screenful of the pattern.</summary>
    public static double ClampFirstBeat(double firstBeat, double totalBeats, float gridWidth, float pixelsPerBeat)
    {
        double visible = pixelsPerBeat > 0 ? gridWidth / pixelsPerBeat : totalBeats;
        return Math.Clamp(firstBeat, 0, Math.Max(0, totalBeats - visible));
    }

    /// <summary>
    /// The view zoomed by <paramref name="factor"/> about an x on the grid: the beat under it stays under it, the zoom
    /// stays between <paramref name="minPixelsPerBeat"/> and <paramref name="maxPixelsPerBeat"/>.
    /// </summary>
    public static (double FirstBeat, float PixelsPerBeat) ZoomAtX(double firstBeat, float pixelsPerBeat, double factor, float gridX,
        double totalBeats, float gridWidth, float minPixelsPerBeat, float maxPixelsPerBeat)
    {
        float zoomed = Math.Clamp((float)(pixelsPerBeat * factor), Math.Min(minPixelsPerBeat, maxPixelsPerBeat), maxPixelsPerBeat);
        double anchor = BeatAtGridX(gridX, firstBeat, pixelsPerBeat);
        double first = anchor - gridX / Math.Max(0.0001f, zoomed);
        return (ClampFirstBeat(first, totalBeats, gridWidth, zoomed), zoomed);
    }

    /// <summary>The lowest and highest pitch the notes reach with their bends; middle C's octave for no notes.</summary>
    public static (float Lowest, float Highest) SoundingPitchRange(IEnumerable<Note> notes)
    {
        float lowest = float.MaxValue, highest = float.MinValue;
        foreach (var note in notes)
        {
            float low = note.Pitch, high = note.Pitch;
            foreach (float offset in BendCurve.Sample(note.Bend, note.LengthBeats))
            {
                low = Math.Min(low, note.Pitch + offset);
                high = Math.Max(high, note.Pitch + offset);
            }
            lowest = Math.Min(lowest, low);
            highest = Math.Max(highest, high);
        }
        return lowest > highest ? (60f, 72f) : (Math.Clamp(lowest, 0f, 127f), Math.Clamp(highest, 0f, 127f));
    }

    /// <summary>
    /// The row height and top pitch that show the pitches from <paramref name="lowest"/> to <paramref name="highest"/>
    /// (with a little room either side) in a height, as big as the rows may get, centred.
    /// </summary>
    public static (float RowHeight, int TopPitch) FitPitchView(float lowest, float highest, float contentHeight, float minRowHeight, float maxRowHeight)
    {
        int low = (int)Math.Floor(Math.Min(lowest, highest));
        int high = (int)Math.Ceiling(Math.Max(lowest, highest));
        int rows = high - low + 1 + FitMarginRows * 2;
        float rowHeight = Math.Clamp(contentHeight / rows, minRowHeight, maxRowHeight);
        int visible = (int)(contentHeight / rowHeight);
        int top = (int)Math.Ceiling((low + high) / 2.0 + visible / 2.0);
        return (rowHeight, Math.Clamp(top, 0, 127));
    }

    /// <summary>Whether an x lies on the grab margin at the right edge of a note this wide.</summary>
    public static bool InResizeHandle(float noteWidth, float relX, float rightEdge)
    {
        float handle = Math.Clamp(noteWidth * 0.3f, 2f, ResizeHandleMax);
        return relX >= rightEdge - handle && relX <= rightEdge + 1;
    }

    /// <summary>A beat snapped down to the grid.</summary>
    public static double SnapFloor(double beats, double snap)
        => snap > 0 ? Math.Floor(beats / snap + 1e-9) * snap : beats;

    /// <summary>A beat snapped to the nearest grid line.</summary>
    public static double SnapRound(double beats, double snap)
        => snap > 0 ? Math.Round(beats / snap) * snap : beats;

    /// <summary>
    /// Whether a note (start and length in beats, on the row of its pitch) touches the box between two beats and two
    /// rows, taken in either order.
    /// </summary>
    public static bool NoteTouchesBox(double startBeats, double lengthBeats, float pitch, double beatA, double beatB, int rowA, int rowB)
    {
        int row = (int)Math.Floor(pitch);
        return startBeats <= Math.Max(beatA, beatB) && startBeats + lengthBeats >= Math.Min(beatA, beatB)
            && row >= Math.Min(rowA, rowB) && row <= Math.Max(rowA, rowB);
    }
}
