using GustUI.Resources;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>A bend anchor on a note: where along it, how far it bends, and how the curve to it leans.</summary>
public sealed class PianoRollBendPointView
{
    public double Beats { get; set; }
    public float Semitones { get; set; }
    public float Curvature { get; set; }
}

/// <summary>A note as a piano roll draws it.</summary>
public sealed class PianoRollNoteView
{
    public Guid Id { get; set; }
    /// <summary>The note's pitch in semitones; a fraction sits between rows.</summary>
    public float Pitch { get; set; }
    public double StartBeats { get; set; }
    public double LengthBeats { get; set; }

    /// <summary>0 to 1.</summary>
    public float Velocity { get; set; } = 1f;

    public bool Selected { get; set; }

    /// <summary>(min, max) pairs of the sound the note makes, drawn inside it; null for none.</summary>
    public float[] Waveform { get; set; }

    /// <summary>Where the waveform's first column sits, in the pattern's beats.</summary>
    public double WaveformStartBeats { get; set; }

    /// <summary>How many beats one waveform column spans.</summary>
    public double WaveformColumnBeats { get; set; }

    /// <summary>The pitch bend, in semitones, sampled evenly along the note; null for none.</summary>
    public IReadOnlyList<float> BendOffsets { get; set; }

    /// <summary>The bend's anchors, drawn as handles in bend editing.</summary>
    public List<PianoRollBendPointView> BendPoints { get; set; }
}

/// <summary>
/// A piano roll's drawing: a keyboard down the left, a row per pitch (<see cref="TopPitch"/> at
/// the top), bar and grid lines from <see cref="FirstBeat"/>, the notes (their velocity as their
/// height, their bend as a line through them), a ghost note being drawn, and the playhead. What
/// the pointer does is up to its owner.
/// </summary>
public class PianoRollElement : Element
{
    public double BeatsVisible { get; set; } = 16;
    public int BeatsPerBar { get; set; } = 4;
    public double GridBeats { get; set; } = 0.25;
    public int TopPitch { get; set; } = 84;
    public float KeyboardWidth { get; set; } = 56f;
    public float RowHeight { get; set; } = 14f;
    public double FirstBeat { get; set; }

    /// <summary>Horizontal zoom; 0 fits <see cref="BeatsVisible"/> to the width.</summary>
    public float PixelsPerBeat { get; set; }

    /// <summary>Where the playhead is, in beats; below 0 for none.</summary>
    public double PlayheadBeats { get; set; } = -1;

    public List<PianoRollNoteView> Notes { get; set; } = new();
    public PianoRollNoteView GhostNote { get; set; }

    /// <summary>Pitches lit on the keyboard (the notes held now).</summary>
    public ICollection<int> HighlightedPitches { get; set; } = new HashSet<int>();

    /// <summary>Whether bends are being edited: their anchors show as handles.</summary>
    public bool BendEditMode { get; set; }

    /// <summary>A note's drawn height in a row of <paramref name="fullHeight"/> for its velocity: never less than a third.</summary>
    public static int VelocityHeight(int fullHeight, float velocity)
        => Math.Max(2, (int)MathF.Round(fullHeight * (0.35f + 0.65f * Math.Clamp(velocity, 0f, 1f))));

    private float BeatWidth(RectangleF b) => PixelsPerBeat > 0 ? PixelsPerBeat : (float)((b.Width - KeyboardWidth) / Math.Max(0.0001, BeatsVisible));

    private static bool IsBlack(int pitch) => (pitch % 12) is 1 or 3 or 6 or 8 or 10;

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var theme = StaticResources.Theme;
        var b = Bounds;
        float bw = BeatWidth(b);
        var grid = new RectangleF(b.X + KeyboardWidth, b.Y, Math.Max(0, b.Width - KeyboardWidth), b.Height);
        int rows = (int)MathF.Ceiling(b.Height / Math.Max(1f, RowHeight));
        draw.PushClip(b);
        for (int r = 0; r < rows; r++)
        {
            int pitch = TopPitch - r;
            float y = b.Y + r * RowHeight;
            draw.DrawFilledRectangle(new RectangleF(grid.X, y, grid.Width, RowHeight), IsBlack(pitch) ? theme.SurfaceBackdrop : theme.SurfacePanel);
            if (pitch % 12 == 0) draw.DrawFilledRectangle(new RectangleF(grid.X, y + RowHeight - 1, grid.Width, 1), theme.SurfaceBorder);
            bool lit = HighlightedPitches?.Contains(pitch) ?? false;
            var key = lit ? theme.AccentSelection : IsBlack(pitch) ? new Color(30, 30, 34) : new Color(226, 228, 232);
            draw.DrawFilledRectangle(new RectangleF(b.X, y, KeyboardWidth - 1, RowHeight - 1), key);
        }
        draw.PushClip(grid);
        double step = GridBeats > 0 ? GridBeats : 0.25;
        double first = Math.Floor(FirstBeat / step) * step;
        for (double beat = first; beat <= FirstBeat + grid.Width / Math.Max(0.01f, bw); beat += step)
        {
            float x = grid.X + (float)((beat - FirstBeat) * bw);
            bool bar = BeatsPerBar > 0 && Math.Abs(beat / BeatsPerBar - Math.Round(beat / BeatsPerBar)) < 1e-6;
            bool whole = Math.Abs(beat - Math.Round(beat)) < 1e-6;
            draw.DrawFilledRectangle(new RectangleF(x, grid.Y, 1, grid.Height), theme.SurfaceBorder * (bar ? 1f : whole ? 0.55f : 0.25f));
        }
        foreach (var note in Notes ?? new List<PianoRollNoteView>()) DrawNote(draw, grid, bw, note, false);
        if (GhostNote != null) DrawNote(draw, grid, bw, GhostNote, true);
        if (PlayheadBeats >= 0)
            draw.DrawFilledRectangle(new RectangleF(grid.X + (float)((PlayheadBeats - FirstBeat) * bw), grid.Y, 1.5f, grid.Height), theme.AccentPlayhead);
        draw.PopClip();
        draw.PopClip();
        DrawChildren();
    }

    private void DrawNote(Managers.DrawManager draw, RectangleF grid, float bw, PianoRollNoteView note, bool ghost)
    {
        var theme = StaticResources.Theme;
        float x = grid.X + (float)((note.StartBeats - FirstBeat) * bw);
        float w = Math.Max(2f, (float)(note.LengthBeats * bw) - 1);
        float rowTop = grid.Y + (TopPitch - note.Pitch) * RowHeight;
        float h = VelocityHeight((int)RowHeight, note.Velocity);
        var box = new RectangleF(x, rowTop + (RowHeight - h) / 2f, w, h);
        if (box.Right < grid.X || box.X > grid.Right || box.Bottom < grid.Y || box.Y > grid.Bottom) return;
        var fill = note.Selected ? theme.AccentWarning : theme.AccentSelection;
        draw.DrawRoundedRectangle(box, 2, ghost ? fill * 0.45f : fill);
        if (note.Waveform is { Length: >= 2 } wave && note.WaveformColumnBeats > 0)
        {
            float mid = box.Y + box.Height / 2f, half = box.Height / 2f;
            for (int c = 0; c + 1 < wave.Length; c += 2)
            {
                float cx = grid.X + (float)((note.WaveformStartBeats + c / 2 * note.WaveformColumnBeats - FirstBeat) * bw);
                if (cx < box.X || cx > box.Right) continue;
                draw.DrawFilledRectangle(new RectangleF(cx, mid - Math.Clamp(wave[c + 1], -1, 1) * half, Math.Max(1, (float)(note.WaveformColumnBeats * bw)),
                    (Math.Clamp(wave[c + 1], -1, 1) - Math.Clamp(wave[c], -1, 1)) * half), Color.Black * 0.3f);
            }
        }
        if (note.BendOffsets is { Count: > 1 } bend)
        {
            for (int i = 0; i < bend.Count - 1; i++)
            {
                var a = new Vector2(box.X + w * i / (bend.Count - 1), rowTop + RowHeight / 2f - bend[i] * RowHeight);
                var c = new Vector2(box.X + w * (i + 1) / (bend.Count - 1), rowTop + RowHeight / 2f - bend[i + 1] * RowHeight);
                draw.DrawThickLine(a, c, 1.5f, Color.White * 0.85f);
            }
        }
        if (BendEditMode && note.BendPoints != null)
            foreach (var p in note.BendPoints)
                draw.DrawFilledCircle(new Vector2(x + (float)(p.Beats * bw), rowTop + RowHeight / 2f - p.Semitones * RowHeight), 3.5f, Color.White);
        if (note.Selected) draw.DrawRectangleOutline(box, 1, Color.White * 0.8f);
    }
}

/// <summary>The bar ruler over a piano roll: bar numbers and beat ticks from <see cref="FirstBeat"/>, and the playhead.</summary>
public class PianoRollRulerElement : Element
{
    public int BeatsPerBar { get; set; } = 4;
    public double BeatsVisible { get; set; } = 16;
    public float KeyboardWidth { get; set; } = 56f;
    public int FirstBarNumber { get; set; } = 1;
    public double FirstBeat { get; set; }
    public float PixelsPerBeat { get; set; }
    public double PlayheadBeats { get; set; } = -1;

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var theme = StaticResources.Theme;
        var b = Bounds;
        draw.DrawFilledRectangle(b, theme.SurfaceHeader);
        var area = new RectangleF(b.X + KeyboardWidth, b.Y, Math.Max(0, b.Width - KeyboardWidth), b.Height);
        float bw = PixelsPerBeat > 0 ? PixelsPerBeat : (float)(area.Width / Math.Max(0.0001, BeatsVisible));
        var font = theme.UiFontSmall;
        var sprite = StaticResources.FontManager.Get(font);
        draw.PushClip(area);
        for (int beat = (int)Math.Floor(FirstBeat); beat <= FirstBeat + area.Width / Math.Max(0.01f, bw); beat++)
        {
            float x = area.X + (float)((beat - FirstBeat) * bw);
            bool bar = BeatsPerBar > 0 && beat % BeatsPerBar == 0;
            draw.DrawFilledRectangle(new RectangleF(x, bar ? b.Y : b.Bottom - b.Height / 3f, 1, bar ? b.Height : b.Height / 3f), theme.SecondaryText * (bar ? 0.8f : 0.4f));
            if (bar) draw.DrawText(sprite, (FirstBarNumber + beat / BeatsPerBar).ToString(), new Vector2(MathF.Round(x + 4), b.Y + 1), theme.SecondaryText);
        }
        if (PlayheadBeats >= 0)
            draw.DrawFilledRectangle(new RectangleF(area.X + (float)((PlayheadBeats - FirstBeat) * bw), b.Y, 1.5f, b.Height), theme.AccentPlayhead);
        draw.PopClip();
        DrawChildren();
    }
}

/// <summary>A note in a <see cref="MiniPianoRollElement"/>.</summary>
public sealed class MiniRollNote
{
    public float Pitch { get; set; }
    public double StartBeats { get; set; }
    public double LengthBeats { get; set; }
    public float Velocity { get; set; } = 1f;
    public IReadOnlyList<float> BendOffsets { get; set; }
}

/// <summary>A pattern's notes in miniature: pitch <see cref="MinPitch"/> to <see cref="MaxPitch"/> bottom to top, <see cref="BeatsVisible"/> across.</summary>
public class MiniPianoRollElement : Element
{
    public float MinPitch { get; set; } = 48;
    public float MaxPitch { get; set; } = 72;
    public double BeatsVisible { get; set; } = 16;
    public Color NoteColor { get; set; } = Color.White;
    public List<MiniRollNote> Notes { get; } = new();

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var b = Bounds;
        float span = Math.Max(1f, MaxPitch - MinPitch + 1);
        float row = b.Height / span;
        float bw = (float)(b.Width / Math.Max(0.0001, BeatsVisible));
        foreach (var note in Notes)
        {
            float y = b.Y + (MaxPitch - note.Pitch) * row;
            var box = new RectangleF(b.X + (float)(note.StartBeats * bw), y, Math.Max(1f, (float)(note.LengthBeats * bw) - 0.5f), Math.Max(1f, row - 0.5f));
            draw.DrawFilledRectangle(box, NoteColor * (0.45f + 0.55f * Math.Clamp(note.Velocity, 0f, 1f)));
            if (note.BendOffsets is { Count: > 1 } bend)
                for (int i = 0; i < bend.Count - 1; i++)
                    draw.DrawThickLine(new Vector2(box.X + box.Width * i / (bend.Count - 1), y + row / 2f - bend[i] * row),
                        new Vector2(box.X + box.Width * (i + 1) / (bend.Count - 1), y + row / 2f - bend[i + 1] * row), 1f, NoteColor);
        }
        DrawChildren();
    }
}
