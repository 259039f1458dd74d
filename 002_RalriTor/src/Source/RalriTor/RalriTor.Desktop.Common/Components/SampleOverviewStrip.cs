using Selbevex.Core;
using GustUI;
using GustUI.Attributes;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace RalriTor;

/// <summary>The whole sample at a glance: the full wave, the loop region, the cue/cursor/selection/preview
/// ticks, and the current zoom window. Drag the window to pan, drag its edges to zoom, drag elsewhere to
/// jump, scroll to pan, Ctrl+scroll to zoom about the middle, double-click to fit.</summary>
[ElementTraits(
    typeof(PositionTrait),
    typeof(SizeTrait),
    typeof(OnMousePress),
    typeof(OnMouseButtonHeldDown),
    typeof(OnMouseRelease),
    typeof(OnScrollWheelChanged)
)]
public sealed class SampleOverviewStrip : Element
{
    public const int StripHeight = 16;

    /// <summary>A grab this close to a window edge picks that edge; anywhere inside is a pan.</summary>
    private const int EdgeGrabPx = 4;

    /// <summary>Narrower windows have no room for the two resize zones — they are pan-only.</summary>
    private const int MinWindowForEdgesPx = 14;

    private readonly SampleWaveView view;
    private float[] columns;

    private Gesture gesture = Gesture.None;
    private long grabOffset;
    private string shownCursor;
    private (SampleAudio audio, int width) columnsKey;

    public SampleOverviewStrip(SampleWaveView view)
    {
        this.view = view;
        columns = Array.Empty<float>();

        ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(OnPress));
        ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(OnHeld));
        ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => gesture = Gesture.None));
        ElementTrait<OnScrollWheelChanged>().Set(new TVEvent<ScrollEventArgs>(OnWheel));
        AddTrait<CursorTrait>().Set(new TVText("PointingHand"));
        // This matches the cursor set just above, so the first UpdateCursor that asks for
        // "PointingHand" pushes nothing.
        shownCursor = "PointingHand";
    }

    private float Width => GetSize().AsXna.X;

    /// <summary>Frames per pixel of the strip. Every x↔frame conversion goes through this one pair, so the wave, the
    /// window, hit-testing and tick placement can never disagree by sub-pixel amounts.</summary>
    private double FramesPerPixel => Math.Max(1e-6, Frames / Math.Max(1.0, (double)Width));

    private long Frames => view.Frames;

    /// <summary>
    /// The result is always within 0..Frames, even when the pointer is dragged past either end of
    /// the strip.
    /// </summary>
    private long FrameAtX(float x) => Math.Clamp((long)Math.Round(x * FramesPerPixel), 0L, Frames);

    private float XOf(long frame) => (float)(frame / FramesPerPixel);

    // ---------------------------------------------------------------- input

    private (float left, float right) WindowX() => (XOf(view.ViewStart), XOf(view.ViewEnd));

    private Gesture ZoneAt(float x)
    {
        var (left, right) = WindowX();
        // Edges are only offered when the window is wide enough. At 14 px, the two 4 px grab zones
        // cannot overlap, so the left edge wins only at its own side.
        if (right - left >= MinWindowForEdgesPx)
            if (Math.Abs(x - left) <= EdgeGrabPx)
                return Gesture.Start;
            else if (Math.Abs(x - right) <= EdgeGrabPx)
                return Gesture.End;
        return Gesture.Move;
    }

    private void OnPress(ClickEventArgs args)
    {
        if (view.Audio is null || Frames == 0)
            return;

        var mx = args.MouseState.X - GetActualXnaPosition().X;
        // A double-click fits the view without capturing the pointer and leaves no gesture active,
        // so held events after it do nothing.
        if (args.ClickCount >= 2)
        {
            gesture = Gesture.None;
            view.ZoomToFit();
            return;
        }
        CapturePointer();
        gesture = ZoneAt(mx);
        var frame = FrameAtX(mx);
        var windowLength = view.ViewEnd - view.ViewStart;
        var (left, right) = WindowX();
        if (gesture == Gesture.Move && (mx < left || mx > right))
            // Jump: the click lands at the window's middle.
            view.SetView(frame - windowLength / 2, frame - windowLength / 2 + windowLength);

        // This runs after the jump, so the offset is measured from the window's new start. The
        // drag that follows then keeps the grabbed frame under the pointer.
        grabOffset = frame - view.ViewStart; // Where inside the window the grab landed.
    }

    private void OnHeld(ClickEventArgs args)
    {
        if (gesture == Gesture.None || view.Audio is null)
            return;

        var frame = FrameAtX(args.MouseState.X - GetActualXnaPosition().X);
        var windowLength = view.ViewEnd - view.ViewStart;
        switch (gesture)
        {
            case Gesture.Move:
                view.SetView(frame - grabOffset, frame - grabOffset + windowLength);
                break;
            case Gesture.Start:
                // The start stays at least 32 frames before the end, so dragging an edge can never
                // invert or collapse the window.
                view.SetView(Math.Min(frame, view.ViewEnd - 32), view.ViewEnd);
                break;
            case Gesture.End:
                // Mirror of Start: the end stays at least 32 frames after the start.
                view.SetView(view.ViewStart, Math.Max(frame, view.ViewStart + 32));
                break;
        }
    }

    private void OnWheel(ScrollEventArgs args)
    {
        if (view.Audio is null || args.ScrollWheelDelta == 0)
            return;

        // One notch is 120 wheel units. A delta of 240 is two notches, which zooms by 1.25² =
        // 1.5625 or scrolls by 2.
        var notches = args.ScrollWheelDelta / 120f;
        // Falls back to the raw keyboard state when no input manager is present.
        var keyboard = StaticResources.InputManager?.CurrentKeyboardState ?? Keyboard.GetState();
        if (keyboard.IsKeyDown(Keys.LeftControl) || keyboard.IsKeyDown(Keys.RightControl))
        {
            // A strip wheel step is a mouse notch: zoom by 1.25 per notch.
            view.ZoomAround((view.ViewStart + view.ViewEnd) / 2, Math.Pow(1.25, notches));
            return;
        }
        view.ScrollBy(notches);
    }

    // ---------------------------------------------------------------- drawing

    public override void Draw()
    {
        var drawer = StaticResources.DrawManager;
        var pos = GetActualXnaPosition();
        var width = (int)Width;
        var height = (int)GetSize().AsXna.Y;
        if (width < 2 || height < 4)
        {
            base.Draw();
            return;
        }
        var theme = StaticResources.Theme;
        var left = (int)pos.X;
        var top = (int)pos.Y;
        drawer.DrawFilledRectangle(new Rectangle(left, top, width, height), theme.SurfaceHeader);

        var audio = view.Audio;
        if (audio is not null && audio.Frames > 0)
        {
            DrawWave(drawer, audio, left, top, width, height);

            var loopLeft = (int)Math.Clamp(Math.Round(XOf(view.LoopStart)), 0, width);
            var loopRight = (int)Math.Clamp(Math.Round(XOf(view.LoopEnd)), 0, width);
            var shade = theme.SurfaceHeader * 0.62f;
            drawer.DrawFilledRectangle(new Rectangle(left, top, loopLeft, height), shade);
            // Everything outside the loop region is darkened. Loop bounds are clamped to the strip
            // so that neither rectangle gets a negative width.
            drawer.DrawFilledRectangle(new Rectangle(left + loopRight, top, width - loopRight, height), shade);

            if (view.HasSelection)
            {
                var sLeft = (int)Math.Clamp(Math.Round(XOf(view.SelectionStart)), 0, width);
                var sRight = (int)Math.Clamp(Math.Round(XOf(view.SelectionEnd)), 0, width);
                // A selection shorter than one pixel is still drawn one pixel wide.
                drawer.DrawFilledRectangle(new Rectangle(left + sLeft, top, Math.Max(1, sRight - sLeft), height), theme.AccentSelection * 0.4f);
            }
            foreach (var cue in view.Cues)
                Tick(drawer, left, top, width, height, cue, theme.AccentLiveAutomation * 0.9f);
            Tick(drawer, left, top, width, height, view.Cursor, theme.BodyText * 0.7f);
            if (view.PreviewFrame >= 0)
                Tick(drawer, left, top, width, height, view.PreviewFrame, theme.AccentPlayhead);

            DrawWindow(drawer, theme, pos, left, top, width, height);
        }

        drawer.DrawFilledRectangle(new Rectangle(left, top, width, 1), theme.SurfaceBorder);

        base.Draw();
    }

    /// <summary>The zoom window: a tinted, framed rectangle over its slice, drawn stronger while the strip is hovered
    /// or a drag is in progress.</summary>
    private void DrawWindow(DrawManager manager, Theme theme, Microsoft.Xna.Framework.Vector2 pos, int left, int top, int width, int height)
    {
        var (x0, x1) = WindowX();
        var winLeft = (int)Math.Clamp(Math.Floor(x0), 0, width - 2);
        // winRight is at least winLeft + 2, so a window narrower than a pixel still shows as a
        // visible frame. Draw has already returned for widths under 2, so width - 2 is never below
        // the lower clamp bound.
        var winRight = (int)Math.Clamp(Math.Ceiling(x1), winLeft + 2, width);

        var mouse = StaticResources.InputManager.CurrentMouseState;
        var localX = mouse.X - pos.X;
        var localY = mouse.Y - pos.Y;
        var hovered = localX >= 0 && localX < width && localY >= 0 && localY < height;
        var strong = hovered || gesture != Gesture.None;

        // Cursor choice happens during drawing. An active drag keeps its own zone, and an
        // unhovered strip falls back to the pointing hand.
        UpdateCursor(hovered ? gesture != Gesture.None ? gesture : ZoneAt(localX) : Gesture.None);

        manager.DrawFilledRectangle(new Rectangle(left + winLeft, top, winRight - winLeft, height),
            theme.BodyText * (strong ? 0.16f : 0.11f));
        var line = theme.BodyText * (strong ? 0.95f : 0.75f);
        manager.DrawFilledRectangle(new Rectangle(left + winLeft, top, winRight - winLeft, 1), line);
        manager.DrawFilledRectangle(new Rectangle(left + winLeft, top + height - 1, winRight - winLeft, 1), line);
        manager.DrawFilledRectangle(new Rectangle(left + winLeft, top, 1, height), line);
        manager.DrawFilledRectangle(new Rectangle(left + winRight - 1, top, 1, height), line);
    }

    /// <summary>The OS cursor the zones promise: a grab hand over a pannable window, a horizontal resize over an edge.
    /// Only pushed when it changes.</summary>
    private void UpdateCursor(Gesture zone)
    {
        var desired = zone switch
        {
            Gesture.Start or Gesture.End => "ResizeHorizontal",
            Gesture.Move when IsOverWindow() => "GrabHand",
            _ => "PointingHand"
        };
        if (desired == shownCursor)
            return;

        shownCursor = desired;
        ElementTrait<CursorTrait>().Set(new TVText(desired));
    }

    private bool IsOverWindow()
    {
        // During a pan the grab hand stays even if the pointer leaves the window.
        if (gesture == Gesture.Move)
            return true;
        var x = StaticResources.InputManager.CurrentMouseState.X - GetActualXnaPosition().X;
        var (left, right) = WindowX();
        return x >= left && x <= right;
    }

    private void Tick(DrawManager manager, int left, int top, int width, int height, long frame, Color color)
    {
        var x = (int)Math.Round(XOf(frame));
        // Ticks outside the strip, such as cues beyond the end, are skipped rather than clamped to
        // an edge.
        if (x >= 0 && x < width)
            manager.DrawFilledRectangle(new Rectangle(left + x, top, 1, height), color);
    }

    private void DrawWave(DrawManager manager, SampleAudio audio, int left, int top, int width, int height)
    {
        EnsureColumns(audio, width);

        // One pixel is kept free at the top and bottom. With a height of 16, amplitude is 7 and
        // mid is top + 8.
        var amplitude = (height - 2) / 2f;
        var mid = top + 1 + amplitude;
        var tint = view.Tint * 0.7f;
        for (var i = 0; i < width; i++)
        {
            // Columns hold a min/max pair per pixel, so index i reads entries 2i and 2i + 1.
            var min = columns[i * 2];
            var max = columns[i * 2 + 1];
            var yMin = (int)(mid - max * amplitude);
            // A flat column (min == max) still draws a one-pixel line.
            var yMax = Math.Max(yMin + 1, (int)Math.Ceiling(mid - min * amplitude));
            manager.DrawFilledRectangle(new Rectangle(left + i, yMin, 1, yMax - yMin), tint);
        }
    }

    /// <summary>1:1 columns for the whole sample, only redone when a new sample loads or the strip is resized.</summary>
    private void EnsureColumns(SampleAudio audio, int width)
    {
        var (keyAudio, keyWidth) = columnsKey;
        // The cache is keyed by audio instance and width. The length check also rebuilds it if the
        // stored array does not hold exactly two entries per pixel.
        if (ReferenceEquals(keyAudio, audio) && keyWidth == width && columns.Length == width * 2)
            return;
        columnsKey = (audio, width);
        columns = SampleWaveView.PeakColumns(audio, 0, audio.Frames, width);
    }

    private enum Gesture
    {
        None,
        /// <summary>Grabbed inside the window: pan it.</summary>
        Move,
        /// <summary>Grabbed on the left edge: move the window start.</summary>
        Start,
        /// <summary>Grabbed on the right edge: move the window end.</summary>
        End
    }
}
