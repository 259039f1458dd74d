using GustUI.Attributes;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Selbevex.Core;

namespace RalriTor;

/// <summary>
/// The sample editor's waveform: a zoomable view of one sample with its loop region (the shaded outside), the intro
/// it plays once before the loop, its cues, the selection, the cursor and the preview playhead. Drag on the wave to
/// select, drag the loop edges, the intro and the cues to move them, double-click to add a cue (or rename the one
/// under the pointer), right-click for the menu, scroll to pan and Ctrl+scroll to zoom. In chop mode it shows the
/// chop markers (and a melody's notes) instead, with their own gestures: click a slice to hear it, double-click to
/// add a marker, drag one to move it, Ctrl+click to remove it, Shift+click to unpin it.
/// </summary>
[ElementTraits(
    typeof(PositionTrait),
    typeof(SizeTrait),
    typeof(OnMousePress),
    typeof(OnMouseButtonHeldDown),
    typeof(OnMouseRelease),
    typeof(OnRightMouseRelease),
    typeof(OnScrollWheelChanged)
)]
public sealed class SampleWaveView : Element
{
    /// <summary>A chop marker: where a slice starts, and whether the user placed it (drawn solid) or the detection did.</summary>
    public record struct ChopMarkerView(long Frame, bool Pinned);

    /// <summary>A melody note drawn from its marker: where it ends and its pitch.</summary>
    public readonly record struct MelodyNoteView(long End, float Midi);

    private const float GrabPx = 5f;
    private const float LabelHeight = 16f;
    private const long MinViewFrames = 32;
    private const int ZeroSearchFrames = 2048;

    private static readonly string[] NoteNames = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];

    private SampleAudio? audio;
    private float[] columns = [];
    private (SampleAudio? Audio, long Start, long End, int Width) columnsKey;
    private Drag drag;
    private int dragIndex = -1;
    private long selectionAnchor;

    public SampleWaveView()
    {
        ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(OnPress));
        ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(OnHeld));
        ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(OnRelease));
        ElementTrait<OnRightMouseRelease>().Set(new TVEvent<ClickEventArgs>(OnRightRelease));
        ElementTrait<OnScrollWheelChanged>().Set(new TVEvent<ScrollEventArgs>(OnWheel));
    }

    /// <summary>The sample shown; a different sample shows whole.</summary>
    public SampleAudio? Audio
    {
        get => audio;
        set
        {
            if (ReferenceEquals(audio, value)) return;
            bool sameLength = audio is not null && value is not null && audio.Frames == value.Frames;
            audio = value;
            if (!sameLength) ZoomToFit();
        }
    }

    /// <summary>Frames in the sample shown; 0 for none.</summary>
    public long Frames => audio?.Frames ?? 0;

    public long SelectionStart { get; set; }
    public long SelectionEnd { get; set; }
    public bool HasSelection => SelectionEnd > SelectionStart;
    public long Cursor { get; set; }

    public long LoopStart { get; set; }
    public long LoopEnd { get; set; }
    /// <summary>Where the intro played once before the loop starts; -1 for none.</summary>
    public long IntroStart { get; set; } = -1;
    public IReadOnlyList<long> Cues { get; set; } = [];
    public IReadOnlyList<string> CueNames { get; set; } = [];
    /// <summary>The frame the preview is playing; -1 while it is not.</summary>
    public long PreviewFrame { get; set; } = -1;
    public Color Tint { get; set; } = Color.White;
    public TVFont? LabelFont { get; set; }
    /// <summary>Whether edges placed by hand move to the nearest zero crossing.</summary>
    public bool SnapToZero { get; set; }

    public bool ChopMode { get; set; }
    public IReadOnlyList<ChopMarkerView> ChopMarkers { get; set; } = [];
    /// <summary>The pad each slice plays on (the slice before the first marker first): a pad number, -1 for none, -2 for one over the kit's pads, int.MinValue for nothing to say.</summary>
    public IReadOnlyList<int> ChopSlicePads { get; set; } = [];
    /// <summary>A melody's notes, one per chop marker (which is where each starts); null outside a melody.</summary>
    public IReadOnlyList<MelodyNoteView>? MelodyNotes { get; set; }

    /// <summary>The frames shown, from <see cref="ViewStart"/> to <see cref="ViewEnd"/>.</summary>
    public long ViewStart { get; private set; }
    public long ViewEnd { get; private set; }

    public Action? OnSelectionChanged { get; set; }
    /// <summary>The loop edges moved: start, end, and whether the drag ended.</summary>
    public Action<long, long, bool>? OnLoopChanged { get; set; }
    /// <summary>A cue moved: its index, its frame, and whether the drag ended.</summary>
    public Action<int, long, bool>? OnCueMoved { get; set; }
    public Action<long>? OnAddCue { get; set; }
    public Action<int>? OnRenameCue { get; set; }
    /// <summary>The intro moved: its frame, and whether the drag ended.</summary>
    public Action<long, bool>? OnIntroChanged { get; set; }
    /// <summary>The menu is asked for: where on screen, the frame, and the cue under the pointer (-1 for none).</summary>
    public Action<Vector2, long, int>? OnContextMenu { get; set; }
    public Action<long>? OnChopAdd { get; set; }
    /// <summary>A chop marker (a melody note's start) moved: its index, its frame, and whether the drag ended.</summary>
    public Action<int, long, bool>? OnChopMove { get; set; }
    /// <summary>A melody note's end moved: its index, its frame, and whether the drag ended.</summary>
    public Action<int, long, bool>? OnChopMoveEnd { get; set; }
    public Action<int>? OnChopRemove { get; set; }
    public Action<int>? OnChopUnpin { get; set; }
    /// <summary>A slice is to be heard: the frame clicked in it.</summary>
    public Action<long>? OnChopAudition { get; set; }
    /// <summary>The chop menu is asked for: where on screen, the frame, and the marker under the pointer (-1 for none).</summary>
    public Action<Vector2, long, int>? OnChopContextMenu { get; set; }

    private enum Drag { None, Select, LoopStart, LoopEnd, Intro, Cue, ChopMarker, NoteEnd }

    // ---------------------------------------------------------------- the view

    /// <summary>Shows the whole sample.</summary>
    public void ZoomToFit() => SetView(0, Frames);

    /// <summary>Shows the frames from <paramref name="start"/> to <paramref name="end"/>, kept inside the sample and at least a few frames wide.</summary>
    public void SetView(long start, long end)
    {
        long frames = Frames;
        long length = Math.Clamp(end - start, Math.Min(MinViewFrames, Math.Max(1, frames)), Math.Max(1, frames));
        start = Math.Clamp(start, 0, Math.Max(0, frames - length));
        ViewStart = start;
        ViewEnd = start + length;
    }

    /// <summary>Scales the view's length by <paramref name="factor"/> (above 1 shows more), <paramref name="anchor"/> staying where it is on screen.</summary>
    public void ZoomAround(long anchor, double factor)
    {
        long length = Math.Max(1, ViewEnd - ViewStart);
        double at = (anchor - ViewStart) / (double)length;
        long zoomed = (long)Math.Round(length * Math.Max(0.01, factor));
        long start = anchor - (long)Math.Round(at * zoomed);
        SetView(start, start + zoomed);
    }

    /// <summary>Pans by wheel notches, a tenth of the view a notch; a notch away from the user moves earlier.</summary>
    public void ScrollBy(float notches)
    {
        long length = ViewEnd - ViewStart;
        long step = (long)Math.Round(-notches * Math.Max(1, length / 10.0));
        SetView(ViewStart + step, ViewEnd + step);
    }

    /// <summary>
    /// The peaks of <paramref name="audio"/> from frame <paramref name="from"/> to <paramref name="to"/> in
    /// <paramref name="width"/> columns: a minimum and a maximum a column, -1 to 1, both sides together.
    /// </summary>
    public static float[] PeakColumns(SampleAudio audio, long from, long to, int width)
    {
        width = Math.Max(0, width);
        var peaks = new float[width * 2];
        long frames = audio.Frames;
        double perColumn = Math.Max(1e-9, (to - from) / (double)Math.Max(1, width));
        for (int column = 0; column < width; column++)
        {
            long start = Math.Clamp(from + (long)Math.Floor(column * perColumn), 0, frames);
            long end = Math.Clamp(from + (long)Math.Floor((column + 1) * perColumn), start + 1, frames);
            float min = 0, max = 0;
            bool any = false;
            // Very wide columns read a bounded number of evenly spaced frames.
            long stride = Math.Max(1, (end - start) / 4096);
            for (long i = start; i < end; i += stride)
            {
                float l = audio.Left[i] / 32768f, r = audio.Right[i] / 32768f;
                float low = Math.Min(l, r), high = Math.Max(l, r);
                if (!any) { min = low; max = high; any = true; }
                else { min = Math.Min(min, low); max = Math.Max(max, high); }
            }
            peaks[column * 2] = min;
            peaks[column * 2 + 1] = max;
        }
        return peaks;
    }

    // ---------------------------------------------------------------- geometry

    private float Width => GetSize().AsXna.X;
    private float Height => GetSize().AsXna.Y;
    private double FramesPerPixel => Math.Max(1e-9, (ViewEnd - ViewStart) / Math.Max(1.0, Width));
    private float XOf(long frame) => (float)((frame - ViewStart) / FramesPerPixel);
    private long FrameAt(float x) => Math.Clamp(ViewStart + (long)Math.Round(x * FramesPerPixel), 0, Frames);
    private float LocalX(ClickEventArgs args) => args.MouseState.X - GetActualXnaPosition().X;
    private float LocalY(ClickEventArgs args) => args.MouseState.Y - GetActualXnaPosition().Y;

    private static bool Held(Keys left, Keys right)
    {
        var keys = StaticResources.InputManager?.CurrentKeyboardState ?? Keyboard.GetState();
        return keys.IsKeyDown(left) || keys.IsKeyDown(right);
    }

    private int Nearest(IReadOnlyList<long> frames, float x)
    {
        int best = -1;
        float bestDistance = GrabPx;
        for (int i = 0; i < frames.Count; i++)
        {
            float distance = Math.Abs(XOf(frames[i]) - x);
            if (distance <= bestDistance) { best = i; bestDistance = distance; }
        }
        return best;
    }

    private int ChopMarkerAt(float x) => Nearest(ChopMarkers.Select(m => m.Frame).ToList(), x);

    private int NoteEndAt(float x) => MelodyNotes is { } notes ? Nearest(notes.Select(n => n.End).ToList(), x) : -1;

    /// <summary>The frame itself, or with snapping on the nearest zero crossing of either side close by.</summary>
    private long Snapped(long frame)
    {
        if (!SnapToZero || audio is null || Frames < 2) return frame;
        long best = frame, bestDistance = long.MaxValue;
        long from = Math.Max(1, frame - ZeroSearchFrames), to = Math.Min(Frames - 1, frame + ZeroSearchFrames);
        for (long i = from; i <= to; i++)
        {
            bool crosses = Math.Sign(audio.Left[i - 1]) != Math.Sign(audio.Left[i]) || audio.Left[i] == 0;
            if (crosses && Math.Abs(i - frame) < bestDistance) { best = i; bestDistance = Math.Abs(i - frame); }
        }
        return best;
    }

    // ---------------------------------------------------------------- input

    private void OnPress(ClickEventArgs args)
    {
        if (audio is null || Frames == 0) return;
        float x = LocalX(args);
        long frame = FrameAt(x);
        drag = Drag.None;
        dragIndex = -1;
        if (ChopMode) { ChopPress(args, x, frame); return; }

        int cue = Nearest(Cues, x);
        if (args.ClickCount >= 2)
        {
            if (cue >= 0) OnRenameCue?.Invoke(cue);
            else OnAddCue?.Invoke(Snapped(frame));
            return;
        }
        CapturePointer();
        if (Math.Abs(XOf(LoopStart) - x) <= GrabPx) drag = Drag.LoopStart;
        else if (Math.Abs(XOf(LoopEnd) - x) <= GrabPx) drag = Drag.LoopEnd;
        else if (IntroStart >= 0 && Math.Abs(XOf(IntroStart) - x) <= GrabPx) drag = Drag.Intro;
        else if (cue >= 0 && LocalY(args) <= LabelHeight + GrabPx) { drag = Drag.Cue; dragIndex = cue; }
        else
        {
            drag = Drag.Select;
            long at = Snapped(frame);
            if (Held(Keys.LeftShift, Keys.RightShift))
                selectionAnchor = Math.Abs(at - SelectionStart) > Math.Abs(at - SelectionEnd) ? SelectionStart : SelectionEnd;
            else selectionAnchor = at;
            SetSelection(selectionAnchor, at);
            Cursor = at;
        }
    }

    private void ChopPress(ClickEventArgs args, float x, long frame)
    {
        int marker = ChopMarkerAt(x);
        int noteEnd = NoteEndAt(x);
        if (args.ClickCount >= 2)
        {
            if (marker < 0) OnChopAdd?.Invoke(frame);
            return;
        }
        if (marker >= 0 && Held(Keys.LeftControl, Keys.RightControl)) { OnChopRemove?.Invoke(marker); return; }
        if (marker >= 0 && Held(Keys.LeftShift, Keys.RightShift))
        {
            if (ChopMarkers[marker].Pinned) OnChopUnpin?.Invoke(marker);
            return;
        }
        CapturePointer();
        if (noteEnd >= 0 && (marker < 0 || Math.Abs(XOf(MelodyNotes![noteEnd].End) - x) < Math.Abs(XOf(ChopMarkers[marker].Frame) - x)))
        {
            drag = Drag.NoteEnd;
            dragIndex = noteEnd;
        }
        else if (marker >= 0)
        {
            drag = Drag.ChopMarker;
            dragIndex = marker;
        }
        else OnChopAudition?.Invoke(frame);
    }

    private void OnHeld(ClickEventArgs args)
    {
        if (audio is null || drag == Drag.None) return;
        long frame = FrameAt(Math.Clamp(LocalX(args), 0, Width));
        switch (drag)
        {
            case Drag.Select:
                long at = Snapped(frame);
                SetSelection(selectionAnchor, at);
                Cursor = at;
                break;
            case Drag.LoopStart:
                LoopStart = Math.Min(Snapped(frame), LoopEnd - 1);
                OnLoopChanged?.Invoke(LoopStart, LoopEnd, false);
                break;
            case Drag.LoopEnd:
                LoopEnd = Math.Max(Snapped(frame), LoopStart + 1);
                OnLoopChanged?.Invoke(LoopStart, LoopEnd, false);
                break;
            case Drag.Intro:
                IntroStart = Math.Min(Snapped(frame), LoopStart);
                OnIntroChanged?.Invoke(IntroStart, false);
                break;
            case Drag.Cue:
                OnCueMoved?.Invoke(dragIndex, Snapped(frame), false);
                break;
            case Drag.ChopMarker:
                OnChopMove?.Invoke(dragIndex, frame, false);
                break;
            case Drag.NoteEnd:
                OnChopMoveEnd?.Invoke(dragIndex, frame, false);
                break;
        }
    }

    private void OnRelease(ClickEventArgs args)
    {
        if (audio is null || drag == Drag.None) return;
        long frame = FrameAt(Math.Clamp(LocalX(args), 0, Width));
        var ended = drag;
        drag = Drag.None;
        switch (ended)
        {
            case Drag.LoopStart:
            case Drag.LoopEnd:
                OnLoopChanged?.Invoke(LoopStart, LoopEnd, true);
                break;
            case Drag.Intro:
                OnIntroChanged?.Invoke(IntroStart, true);
                break;
            case Drag.Cue:
                OnCueMoved?.Invoke(dragIndex, Snapped(frame), true);
                break;
            case Drag.ChopMarker:
                OnChopMove?.Invoke(dragIndex, frame, true);
                break;
            case Drag.NoteEnd:
                OnChopMoveEnd?.Invoke(dragIndex, frame, true);
                break;
        }
        dragIndex = -1;
    }

    private void OnRightRelease(ClickEventArgs args)
    {
        if (audio is null) return;
        float x = LocalX(args);
        long frame = FrameAt(x);
        var at = args.GlobalMousePosition.AsXna;
        if (ChopMode) OnChopContextMenu?.Invoke(at, frame, ChopMarkerAt(x));
        else OnContextMenu?.Invoke(at, frame, Nearest(Cues, x));
    }

    private void OnWheel(ScrollEventArgs args)
    {
        if (audio is null || args.ScrollWheelDelta == 0) return;
        float notches = args.ScrollWheelDelta / 120f;
        if (Held(Keys.LeftControl, Keys.RightControl)) ZoomAround(FrameAt(LocalX(args)), Math.Pow(1.25, -notches));
        else ScrollBy(notches);
    }

    private void SetSelection(long a, long b)
    {
        long start = Math.Min(a, b), end = Math.Max(a, b);
        if (start == SelectionStart && end == SelectionEnd) return;
        SelectionStart = start;
        SelectionEnd = end;
        OnSelectionChanged?.Invoke();
    }

    // ---------------------------------------------------------------- drawing

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var theme = StaticResources.Theme;
        var pos = GetActualXnaPosition();
        float width = Width, height = Height;
        if (width < 2 || height < 4)
        {
            DrawChildren();
            return;
        }
        var area = new RectangleF(pos.X, pos.Y, width, height);
        draw.DrawFilledRectangle(area, theme.SurfaceBackdrop);
        if (audio is not null && Frames > 0)
        {
            if (ViewEnd <= ViewStart || ViewEnd > Frames) ZoomToFit();
            DrawWave(draw, pos, (int)width, height);
            if (ChopMode) DrawChop(draw, theme, pos, width, height);
            else DrawMarks(draw, theme, pos, width, height);
            Line(draw, pos, width, height, Cursor, theme.BodyText * 0.8f, 1);
            if (PreviewFrame >= 0) Line(draw, pos, width, height, PreviewFrame, theme.AccentPlayhead, 2);
        }
        draw.DrawRectangleOutline(area, 1, theme.SurfaceBorder);
        DrawChildren();
    }

    private void DrawWave(GustUI.Managers.DrawManager draw, Vector2 pos, int width, float height)
    {
        var key = (audio, ViewStart, ViewEnd, width);
        if (columnsKey != key)
        {
            columnsKey = key;
            columns = PeakColumns(audio!, ViewStart, ViewEnd, width);
        }
        float top = pos.Y + LabelHeight, amplitude = (height - LabelHeight - 2) / 2f, mid = top + amplitude;
        for (int i = 0; i < width; i++)
        {
            float yMax = mid - columns[i * 2 + 1] * amplitude, yMin = mid - columns[i * 2] * amplitude;
            draw.DrawFilledRectangle(new RectangleF(pos.X + i, yMax, 1, Math.Max(1, yMin - yMax)), Tint);
        }
    }

    private void DrawMarks(GustUI.Managers.DrawManager draw, GustUI.Theme theme, Vector2 pos, float width, float height)
    {
        // Outside the loop is shaded; the intro, played once before it, less so.
        float loopLeft = Math.Clamp(XOf(LoopStart), 0, width), loopRight = Math.Clamp(XOf(LoopEnd), 0, width);
        var shade = theme.SurfaceBackdrop * 0.6f;
        float introLeft = IntroStart >= 0 ? Math.Clamp(XOf(IntroStart), 0, loopLeft) : loopLeft;
        draw.DrawFilledRectangle(new RectangleF(pos.X, pos.Y, introLeft, height), shade);
        if (introLeft < loopLeft) draw.DrawFilledRectangle(new RectangleF(pos.X + introLeft, pos.Y, loopLeft - introLeft, height), shade * 0.5f);
        draw.DrawFilledRectangle(new RectangleF(pos.X + loopRight, pos.Y, width - loopRight, height), shade);
        Line(draw, pos, width, height, LoopStart, theme.AccentModPositive, 2);
        Line(draw, pos, width, height, LoopEnd, theme.AccentModPositive, 2);
        if (IntroStart >= 0) Line(draw, pos, width, height, IntroStart, theme.AccentWarning, 2);

        if (HasSelection)
        {
            float left = Math.Clamp(XOf(SelectionStart), 0, width), right = Math.Clamp(XOf(SelectionEnd), 0, width);
            draw.DrawFilledRectangle(new RectangleF(pos.X + left, pos.Y, Math.Max(1, right - left), height), theme.AccentSelection * 0.3f);
        }
        for (int i = 0; i < Cues.Count; i++)
        {
            Line(draw, pos, width, height, Cues[i], theme.AccentLiveAutomation, 1);
            string name = i < CueNames.Count && !string.IsNullOrEmpty(CueNames[i]) ? CueNames[i] : (i + 1).ToString();
            Label(draw, pos, width, XOf(Cues[i]) + 3, name, theme.AccentLiveAutomation);
        }
    }

    private void DrawChop(GustUI.Managers.DrawManager draw, GustUI.Theme theme, Vector2 pos, float width, float height)
    {
        var notes = MelodyNotes;
        for (int i = 0; i < ChopMarkers.Count; i++)
        {
            var marker = ChopMarkers[i];
            Line(draw, pos, width, height, marker.Frame, marker.Pinned ? theme.AccentWarning : theme.AccentWarning * 0.55f, marker.Pinned ? 2 : 1);
            if (notes is not null && i < notes.Count)
            {
                float left = Math.Clamp(XOf(marker.Frame), 0, width), right = Math.Clamp(XOf(notes[i].End), 0, width);
                draw.DrawFilledRectangle(new RectangleF(pos.X + left, pos.Y + LabelHeight, Math.Max(1, right - left), 4), theme.AccentModPositive * 0.8f);
                Line(draw, pos, width, height, notes[i].End, theme.AccentModPositive * 0.6f, 1);
                Label(draw, pos, width, left + 3, NoteName(notes[i].Midi), theme.AccentModPositive);
            }
        }
        if (notes is not null) return;
        // Each slice's pad, over the slice: the one before the first marker first.
        for (int slice = 0; slice < ChopSlicePads.Count; slice++)
        {
            int pad = ChopSlicePads[slice];
            if (pad == int.MinValue) continue;
            long start = slice == 0 ? 0 : slice - 1 < ChopMarkers.Count ? ChopMarkers[slice - 1].Frame : Frames;
            string text = pad >= 0 ? "Pad " + (pad + 1) : pad == -1 ? "—" : "over";
            Label(draw, pos, width, XOf(start) + 3, text, pad >= 0 ? theme.BodyText : theme.SecondaryText);
        }
    }

    private void Line(GustUI.Managers.DrawManager draw, Vector2 pos, float width, float height, long frame, Color colour, float thickness)
    {
        float x = XOf(frame);
        if (x < -thickness || x > width) return;
        draw.DrawFilledRectangle(new RectangleF(pos.X + x, pos.Y, thickness, height), colour);
    }

    private void Label(GustUI.Managers.DrawManager draw, Vector2 pos, float width, float x, string text, Color colour)
    {
        if (x < 0 || x > width - 4 || string.IsNullOrEmpty(text)) return;
        var font = StaticResources.FontManager.Get(LabelFont ?? StaticResources.Theme.UiFontSmall);
        if (font is not null) draw.DrawText(font, text, new Vector2(pos.X + x, pos.Y + 1), colour);
    }

    private static string NoteName(float midi)
    {
        int key = (int)MathF.Round(midi);
        return NoteNames[((key % 12) + 12) % 12] + (key / 12 - 1);
    }
}
