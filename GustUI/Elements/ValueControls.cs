/*
 * Five pointer-driven value controls (slider, on/off switch, rotary knob, two-axis pad and star
 * rating), plus a helper that paints their round faces in a chosen skin. Each control hooks its
 * press, held and release events in its constructor, keeps its value in a private field or
 * property, and reports through callbacks. For the slider, knob and pad, a press starts a drag,
 * held events move the value only while that drag is on, and release ends it with a completion
 * callback. Values run from 0 to 1, except the star rating's 0 to 5. Drawing reads the shared draw
 * manager and theme each frame.
 */
using GustUI.Managers;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GustUI.Elements;

/// <summary>How a control's face is finished.</summary>
public enum ControlSkin
{
    Default,
    Flat,
    Glass,
    Metal,
    Minimal,
    Neon,
    Vintage,
}

/// <summary>Paints the round parts of controls (knob faces, slider thumbs) in a skin.</summary>
internal static class SkinPainter
{
    /// <summary>
    /// Layers filled circles and arcs for the chosen skin; any skin not handled below falls to the
    /// default two-circle face.
    /// </summary>
    public static void Disc(DrawManager draw, Vector2 centre, float radius, Color face, ControlSkin skin)
    {
        switch (skin)
        {
            case ControlSkin.Flat:
                draw.DrawFilledCircle(centre, radius, face);
                break;
            case ControlSkin.Minimal:
                draw.DrawArc(centre, radius - 0.75f, 0, MathF.Tau, 1.5f, face);
                break;
            case ControlSkin.Glass:
                // Multiplying an XNA colour by a float scales all four channels, alpha included,
                // so this face is both darker and see-through.
                draw.DrawFilledCircle(centre, radius, face * 0.55f);
                draw.DrawFilledCircle(centre - new Vector2(0, radius * 0.3f), radius * 0.55f, Color.White * 0.18f);
                draw.DrawArc(centre, radius - 0.5f, 0, MathF.Tau, 1f, Color.White * 0.35f);
                break;
            case ControlSkin.Metal:
                // Three stacked circles: a darkened rim, a lighter ring at 86% of the radius, then
                // the face itself at 70%, nudged down by a tenth of the radius.
                draw.DrawFilledCircle(centre, radius, Color.Lerp(face, Color.Black, 0.25f));
                draw.DrawFilledCircle(centre, radius * 0.86f, Color.Lerp(face, Color.White, 0.18f));
                draw.DrawFilledCircle(centre + new Vector2(0, radius * 0.1f), radius * 0.7f, face);
                break;
            case ControlSkin.Neon:
                // The faint halo is 2 px wider than the radius, so a neon disc draws past its
                // nominal size.
                draw.DrawFilledCircle(centre, radius + 2f, face * 0.25f);
                draw.DrawFilledCircle(centre, radius, Color.Lerp(face, Color.Black, 0.55f));
                draw.DrawArc(centre, radius - 1f, 0, MathF.Tau, 2f, face);
                break;
            case ControlSkin.Vintage:
                draw.DrawFilledCircle(centre, radius, Color.Lerp(face, new Color(120, 90, 50), 0.35f));
                draw.DrawArc(centre, radius - 1f, 0, MathF.Tau, 2f, new Color(60, 44, 28));
                break;
            default:
                // A rim darkened 30% toward black shows as a 1.5 px band around the plain face.
                draw.DrawFilledCircle(centre, radius, Color.Lerp(face, Color.Black, 0.3f));
                draw.DrawFilledCircle(centre, radius - 1.5f, face);
                break;
        }
    }
}

/// <summary>
/// A horizontal (or <see cref="Vertical"/>) slider over 0 to 1: press anywhere on the track to
/// jump there and drag. Setting <see cref="Value"/> to something new reports it through
/// <see cref="OnValueChanged"/>, as a drag does; letting go reports <see cref="OnDragCompleted"/>.
/// A bipolar slider fills from its middle.
/// </summary>
public class SliderElement : Element
{
    /// <summary>
    /// Always between 0 and 1; written only through the Value setter.
    /// </summary>
    private float value;
    /// <summary>
    /// Set by a press that is not a handled double-click, cleared on release; held events move the
    /// value only while it is set.
    /// </summary>
    private bool dragging;

    public SliderElement()
    {
        Set<SizeTrait>(new TVVector(160, 20));
        ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(Pressed));
        ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(args => { if (dragging) SetFromPointer(args); }));
        ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => Released()));
    }

    public float Value
    {
        get => value;
        set
        {
            // NaN becomes 0 and the rest is clamped, so setting 1.4 stores 1; an equal value
            // returns early and OnValueChanged fires only on a real change.
            float v = Math.Clamp(float.IsNaN(value) ? 0f : value, 0f, 1f);
            if (v == this.value) return;
            this.value = v;
            OnValueChanged?.Invoke(v);
        }
    }

    /// <summary>Where the value is playing now (automation, modulation), shown as a marker; null for none.</summary>
    public float? LiveValue { get; set; }

    public Action<float> OnValueChanged { get; set; }
    public Action<float> OnDragCompleted { get; set; }
    public Action<ClickEventArgs> OnDoubleClick { get; set; }

    public bool Vertical { get; set; }
    public bool Bipolar { get; set; }
    public float TrackThickness { get; set; } = 4f;
    public float ThumbDiameter { get; set; } = 14f;
    public ControlSkin Skin { get; set; }

    private Color? trackColor, fillColor, thumbColor;
    public Color TrackColor { get => trackColor ?? StaticResources.Theme.SurfaceBorder; set => trackColor = value; }
    public Color FillColor { get => fillColor ?? StaticResources.Theme.AccentSelection; set => fillColor = value; }
    public Color ThumbColor { get => thumbColor ?? StaticResources.Theme.BodyText; set => thumbColor = value; }
    public Color? CenterMarkColor { get; set; }
    public Color LiveColor { get; set; } = new(80, 220, 200);

    private void Pressed(ClickEventArgs args)
    {
        // A double-click with a handler goes only to that handler and starts no drag; without one
        // the second press acts as a normal press.
        if (args.ClickCount == 2 && OnDoubleClick != null)
        {
            OnDoubleClick(args);
            return;
        }
        dragging = true;
        CapturePointer();
        // The press itself moves the value, so a click without any drag jumps the thumb to the
        // pointer.
        SetFromPointer(args);
    }

    private void Released()
    {
        // Guards the release after a double-click, which never set dragging, so it reports
        // nothing.
        if (!dragging) return;
        dragging = false;
        OnDragCompleted?.Invoke(value);
    }

    /// <summary>
    /// The thumb centre travels from r inside one end to r inside the other, so the usable length
    /// is the length minus the diameter. With X at 0, width 160 and a 14 px thumb, pointer x 7
    /// gives 0, 80 gives 73/146 = 0.5 and 153 gives 1; a vertical slider reads upward.
    /// </summary>
    private void SetFromPointer(ClickEventArgs args)
    {
        var b = Bounds;
        float r = ThumbDiameter / 2f;
        var p = args.GlobalMousePosition.AsXna;
        // The Max(1, …) keeps the division sane when the slider is no longer than its thumb;
        // out-of-range results are clamped by the setter.
        Value = Vertical
            ? 1f - (p.Y - b.Y - r) / Math.Max(1f, b.Height - ThumbDiameter)
            : (p.X - b.X - r) / Math.Max(1f, b.Width - ThumbDiameter);
    }

    /// <summary>
    /// The inverse of SetFromPointer: turns a value into the thumb centre on the same travel.
    /// </summary>
    private Vector2 At(RectangleF b, float v)
    {
        float r = ThumbDiameter / 2f;
        return Vertical
            ? new Vector2(b.X + b.Width / 2f, b.Bottom - r - v * (b.Height - ThumbDiameter))
            : new Vector2(b.X + r + v * (b.Width - ThumbDiameter), b.Y + b.Height / 2f);
    }

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var b = Bounds;
        float t = TrackThickness;
        // A bipolar slider fills from its midpoint, so the fill grows either way from the middle.
        Vector2 start = At(b, 0), end = At(b, 1), thumb = At(b, value), from = At(b, Bipolar ? 0.5f : 0f);
        draw.DrawThickLine(start, end, t, TrackColor);
        // Circles of the track's thickness round off both ends.
        draw.DrawFilledCircle(start, t / 2f, TrackColor);
        draw.DrawFilledCircle(end, t / 2f, TrackColor);
        // No fill is drawn while the thumb sits within 0.1 px of its starting point.
        if (Vector2.DistanceSquared(from, thumb) > 0.01f) draw.DrawThickLine(from, thumb, t, FillColor);
        if (Bipolar)
        {
            var mid = At(b, 0.5f);
            // The centre mark runs across the track, t + 3 px to each side.
            var across = Vertical ? new Vector2(t + 3, 0) : new Vector2(0, t + 3);
            draw.DrawThickLine(mid - across, mid + across, 1.5f, CenterMarkColor ?? TrackColor);
        }
        if (LiveValue is float live)
            draw.DrawFilledCircle(At(b, Math.Clamp(live, 0f, 1f)), Math.Max(2f, t * 0.75f), LiveColor);
        // The thumb is painted after the fill and markers so it covers them.
        SkinPainter.Disc(draw, thumb, ThumbDiameter / 2f, ThumbColor, Skin);
        DrawChildren();
    }
}

/// <summary>An on/off switch: a click flips it. A disabled switch is drawn faded and ignores clicks.</summary>
public class ToggleSwitchElement : Element
{
    /// <summary>
    /// The switch's state; knob below is its animated position from 0 (off) to 1 (on), trailing
    /// this value.
    /// </summary>
    private bool value;
    private float knob;
    /// <summary>
    /// Times the gap between draws so the knob moves at the same speed whatever the frame rate.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    private double lastTick;

    public ToggleSwitchElement()
    {
        Set<SizeTrait>(new TVVector(48, 24));
        ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            if (!Enabled) return;
            // Goes through the setter, so OnValueChanged fires before OnDragCompleted.
            Value = !Value;
            OnDragCompleted?.Invoke(Value);
        }));
    }

    public bool Value
    {
        get => value;
        set
        {
            if (value == this.value) return;
            this.value = value;
            OnValueChanged?.Invoke(value);
        }
    }

    public bool Enabled { get; set; } = true;
    public Action<bool> OnValueChanged { get; set; }

    /// <summary>Fires when a click has finished flipping the switch, with the value it left; the place to commit it.</summary>
    public Action<bool> OnDragCompleted { get; set; }

    public ControlSkin Skin { get; set; }

    /// <summary>
    /// Setting a colour replaces its source with a function returning that fixed colour; a null
    /// source reads as white (on) or gray (off).
    /// </summary>
    public Color OnColor { get => OnColorSource?.Invoke() ?? Color.White; set => OnColorSource = () => value; }
    public Color OffColor { get => OffColorSource?.Invoke() ?? Color.Gray; set => OffColorSource = () => value; }
    public Func<Color> OnColorSource { get; set; } = () => StaticResources.Theme.AccentSelection;
    public Func<Color> OffColorSource { get; set; } = () => StaticResources.Theme.SurfaceBorder;

    public override void Draw()
    {
        double now = clock.Elapsed.TotalSeconds;
        // Frame time is capped at 0.1 s. Each frame the knob covers dt × 18 of the remaining gap,
        // at most all of it: about 0.3 of it at 60 fps. Within 0.01 of the target it snaps there,
        // so it settles exactly.
        float dt = (float)Math.Min(0.1, now - lastTick);
        lastTick = now;
        float target = value ? 1f : 0f;
        knob = Math.Abs(target - knob) < 0.01f ? target : knob + (target - knob) * Math.Min(1f, dt * 18f);

        var draw = StaticResources.DrawManager;
        var b = Bounds;
        // Fades a disabled switch to 40%; paired with the PopOpacity below.
        draw.PushOpacity(Enabled ? 1f : 0.4f);
        // The track blends from the off to the on colour by the knob's position, so it shifts
        // colour as the knob slides.
        var track = Color.Lerp(OffColorSource?.Invoke() ?? Color.Gray, OnColorSource?.Invoke() ?? Color.White, knob);
        float radius = b.Height / 2f;
        if (Skin == ControlSkin.Minimal)
        {
            draw.DrawRoundedRectangle(b, radius, track * 0.35f);
            draw.DrawRoundedRectangle(new RectangleF(b.X + 1, b.Y + 1, b.Width - 2, b.Height - 2), radius - 1, track * 0.2f);
        }
        else
        {
            draw.DrawRoundedRectangle(b, radius, track);
        }
        // The knob disc is 3 px inside the track on each side. For 48 × 24 its diameter is 18 and
        // its centre runs from X + 12 to X + 36.
        float d = b.Height - 6f;
        var centre = new Vector2(b.X + 3 + d / 2f + knob * (b.Width - 6 - d), b.Y + b.Height / 2f);
        // Minimal's disc is only an outline, so a minimal switch paints its knob flat instead.
        SkinPainter.Disc(draw, centre, d / 2f, Color.White, Skin == ControlSkin.Minimal ? ControlSkin.Flat : Skin);
        draw.PopOpacity();
        DrawChildren();
    }
}

/// <summary>
/// A round knob over 0 to 1, turned by dragging up and down (<see cref="DragRangePixels"/> for the
/// whole range; Shift for fine steps). With <see cref="Steps"/> it stops on that many values. When
/// it has a modulation depth, Alt-dragging sets that depth instead, shown as an arc.
/// </summary>
public class KnobElement : Element
{
    /// <summary>
    /// With screen y pointing down, angles grow clockwise: the dial starts at lower left (135°) and
    /// sweeps 270° over the top to lower right.
    /// </summary>
    private const float Start = MathF.PI * 0.75f;
    private const float Sweep = MathF.PI * 1.5f;

    private float value;
    /// <summary>
    /// At most one of these is set; a press picks which from the Alt key.
    /// </summary>
    private bool dragging, draggingDepth;
    /// <summary>
    /// raw gathers unsnapped movement, so small drags add up to the next step even while Snap
    /// rounds Value back.
    /// </summary>
    private float lastY, raw;

    public KnobElement()
    {
        Set<SizeTrait>(new TVVector(40, 40));
        ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(Pressed));
        ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(Dragged));
        ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => Released()));
    }

    public float Value
    {
        get => value;
        set
        {
            // Clamped, then snapped. With 5 steps the stops are 0, 0.25, 0.5, 0.75 and 1, and 0.6
            // becomes round(2.4) / 4 = 0.5.
            float v = Snap(Math.Clamp(float.IsNaN(value) ? 0f : value, 0f, 1f));
            if (v == this.value) return;
            this.value = v;
            OnValueChanged?.Invoke(v);
        }
    }

    public float? LiveValue { get; set; }

    /// <summary>How far modulation moves the value, -1 to 1; null when the knob is not modulated.</summary>
    public float? ModDepth { get; set; }

    /// <summary>Where modulation has the value now, 0 to 1; null when not known.</summary>
    public float? ModValue { get; set; }

    public int Steps { get; set; }
    public float DragRangePixels { get; set; } = 200f;
    public ControlSkin Skin { get; set; }
    public Texture2D FaceTexture { get; set; }

    private Color? faceColor, pointerColor, ringColor;
    public Color FaceColor { get => faceColor ?? StaticResources.Theme.SurfaceRaised; set => faceColor = value; }
    public Color PointerColor { get => pointerColor ?? StaticResources.Theme.BodyText; set => pointerColor = value; }
    public Color RingColor { get => ringColor ?? StaticResources.Theme.AccentSelection; set => ringColor = value; }
    public Color LiveColor { get; set; } = new(80, 220, 200);

    public Action<float> OnValueChanged { get; set; }
    public Action<float> OnDragCompleted { get; set; }
    public Action<ClickEventArgs> OnDoubleClick { get; set; }
    public Action<float> OnModDepthChanged { get; set; }
    public Action<float> OnModDepthDragCompleted { get; set; }

    /// <summary>
    /// Steps of 0 or 1 leave the knob continuous.
    /// </summary>
    private float Snap(float v) => Steps > 1 ? MathF.Round(v * (Steps - 1)) / (Steps - 1) : v;

    private void Pressed(ClickEventArgs args)
    {
        if (args.ClickCount == 2 && OnDoubleClick != null)
        {
            OnDoubleClick(args);
            return;
        }
        CapturePointer();
        lastY = args.GlobalMousePosition.Y;
        // Alt picks depth only when the knob has a depth; raw then starts from that depth, or else
        // from the current value.
        draggingDepth = ModDepth.HasValue && InputManager.IsModifierHeld(InputManager.KeyboardModifiers.Alt);
        dragging = !draggingDepth;
        raw = draggingDepth ? ModDepth.Value : value;
    }

    private void Dragged(ClickEventArgs args)
    {
        if (!dragging && !draggingDepth) return;
        // Moving up gives a positive dy, so dragging up turns the knob up.
        float dy = lastY - args.GlobalMousePosition.Y;
        lastY = args.GlobalMousePosition.Y;
        // At least 10 px for the full range; Shift makes it eight times longer, so the default 200
        // px becomes 1600.
        float range = Math.Max(10f, DragRangePixels) * (InputManager.IsModifierHeld(InputManager.KeyboardModifiers.Shift) ? 8f : 1f);
        if (draggingDepth)
        {
            // Depth spans −2 wide (−1 to 1), so dy is doubled to cover it over the same distance.
            // Unlike Value, every held event reports depth, changed or not.
            raw = Math.Clamp(raw + dy / range * 2f, -1f, 1f);
            ModDepth = raw;
            OnModDepthChanged?.Invoke(raw);
        }
        else
        {
            // The setter snaps and reports only on change.
            raw = Math.Clamp(raw + dy / range, 0f, 1f);
            Value = raw;
        }
    }

    private void Released()
    {
        // Only the gesture the press chose is reported.
        if (draggingDepth) OnModDepthDragCompleted?.Invoke(ModDepth ?? 0f);
        else if (dragging) OnDragCompleted?.Invoke(value);
        dragging = draggingDepth = false;
    }

    private static Vector2 Direction(float v) => new(MathF.Cos(Start + v * Sweep), MathF.Sin(Start + v * Sweep));

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var b = Bounds;
        var centre = new Vector2(b.X + b.Width / 2f, b.Y + b.Height / 2f);
        float radius = Math.Min(b.Width, b.Height) / 2f;
        // The ring is 14% of the radius, at least 2 px thick; arcRadius puts its stroke centre
        // half a thickness inside the edge.
        float ring = Math.Max(2f, radius * 0.14f);
        float arcRadius = radius - ring / 2f;
        // The whole dial is drawn dimmed first, then the value's part at full colour over it.
        draw.DrawArc(centre, arcRadius, Start, Start + Sweep, ring, RingColor * 0.3f);
        if (value > 0) draw.DrawArc(centre, arcRadius, Start, Start + value * Sweep, ring, RingColor);
        if (ModDepth is float depth && depth != 0)
        {
            // The depth arc runs on an inner track from the value to value + depth, clamped to the
            // dial: value 0.8 with depth 0.5 draws 0.8 to 1.
            float to = Math.Clamp(value + depth, 0f, 1f);
            var colour = depth > 0 ? StaticResources.Theme.AccentModPositive : StaticResources.Theme.AccentModNegative;
            draw.DrawArc(centre, arcRadius - ring, Start + Math.Min(value, to) * Sweep, Start + Math.Max(value, to) * Sweep, ring * 0.6f, colour);
        }
        // The face sits inside both rings.
        float faceRadius = radius - ring * 1.8f;
        if (FaceTexture != null)
            draw.DrawTexture(FaceTexture, new RectangleF(centre.X - faceRadius, centre.Y - faceRadius, faceRadius * 2, faceRadius * 2), null, Color.White);
        else
            SkinPainter.Disc(draw, centre, faceRadius, FaceColor, Skin);
        var dir = Direction(value);
        // The pointer runs from a quarter to nine tenths of the face radius.
        draw.DrawThickLine(centre + dir * faceRadius * 0.25f, centre + dir * faceRadius * 0.9f, Math.Max(1.5f, radius * 0.1f), PointerColor);
        if (ModValue is float mod)
            draw.DrawFilledCircle(centre + Direction(Math.Clamp(mod, 0f, 1f)) * arcRadius, ring * 0.7f, StaticResources.Theme.AccentModPositive);
        if (LiveValue is float live)
            draw.DrawFilledCircle(centre + Direction(Math.Clamp(live, 0f, 1f)) * arcRadius, ring * 0.8f, LiveColor);
        DrawChildren();
    }
}

/// <summary>
/// A square pad whose handle sets two values at once, X across (0 at the left) and Y up (0 at
/// the bottom). With <see cref="Quantize"/> the handle stops on that many steps per axis.
/// </summary>
public class XYPadElement : Element
{
    /// <summary>
    /// Set by any press; held events only act while it is set.
    /// </summary>
    private bool dragging;

    public XYPadElement()
    {
        Set<SizeTrait>(new TVVector(120, 120));
        ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(args => { dragging = true; CapturePointer(); FromPointer(args); }));
        ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(args => { if (dragging) FromPointer(args); }));
        ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            if (!dragging) return;
            dragging = false;
            OnDragCompleted?.Invoke(X, Y);
        }));
    }

    /// <summary>
    /// These setters neither clamp nor report; SetValueSilent clamps.
    /// </summary>
    public float X { get; set; } = 0.5f;
    public float Y { get; set; } = 0.5f;
    public string XLabel { get; set; } = "X";
    public string YLabel { get; set; } = "Y";

    /// <summary>Steps per axis the handle stops on; 0 or 1 for none.</summary>
    public int Quantize { get; set; }

    /// <summary>A curve (heights 0 to 1, left to right) drawn across the pad behind the handle; null for none.</summary>
    public float[] HandleShape { get; set; }

    public float? LiveX { get; set; }
    public float? LiveY { get; set; }

    public Color PadColor { get; set; } = new(30, 32, 40);
    public Color BorderColor { get; set; } = new(90, 94, 110);
    public Color HandleColor { get; set; } = new(90, 170, 255);
    public Color LiveColor { get; set; } = new(80, 220, 200);

    public Action<float, float> OnValueChanged { get; set; }
    public Action<float, float> OnDragCompleted { get; set; }

    /// <summary>Moves the handle without reporting it.</summary>
    public void SetValueSilent(float x, float y)
    {
        X = Math.Clamp(x, 0f, 1f);
        Y = Math.Clamp(y, 0f, 1f);
    }

    /// <summary>
    /// Same rounding as the knob's Snap: Quantize 5 stops on 0, 0.25, 0.5, 0.75 and 1.
    /// </summary>
    private float Step(float v) => Quantize > 1 ? MathF.Round(v * (Quantize - 1)) / (Quantize - 1) : v;

    private void FromPointer(ClickEventArgs args)
    {
        var b = Bounds;
        var p = args.GlobalMousePosition.AsXna;
        // The pad reads Y upward, so on a 120 px pad the top edge gives 1 and the bottom 0.
        float x = Step(Math.Clamp((p.X - b.X) / Math.Max(1f, b.Width), 0f, 1f));
        float y = Step(Math.Clamp(1f - (p.Y - b.Y) / Math.Max(1f, b.Height), 0f, 1f));
        // Reports only when a step actually changes.
        if (x == X && y == Y) return;
        X = x;
        Y = y;
        OnValueChanged?.Invoke(x, y);
    }

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var b = Bounds;
        draw.DrawFilledRectangle(b, PadColor);
        // Grid lines mark the inner stops only: Quantize 5 draws three each way, at 0.25, 0.5 and
        // 0.75, and 2 draws none.
        if (Quantize > 2)
            for (int i = 1; i < Quantize - 1; i++)
            {
                float f = i / (float)(Quantize - 1);
                draw.DrawFilledRectangle(new RectangleF(b.X + f * b.Width, b.Y, 1, b.Height), BorderColor * 0.3f);
                draw.DrawFilledRectangle(new RectangleF(b.X, b.Y + f * b.Height, b.Width, 1), BorderColor * 0.3f);
            }
        if (HandleShape is { Length: > 1 } shape)
            for (int i = 0; i < shape.Length - 1; i++)
            {
                // Samples are spread evenly from left to right edge and drawn up from the bottom,
                // clamped to the pad.
                var a = new Vector2(b.X + b.Width * i / (shape.Length - 1), b.Bottom - Math.Clamp(shape[i], 0f, 1f) * b.Height);
                var c = new Vector2(b.X + b.Width * (i + 1) / (shape.Length - 1), b.Bottom - Math.Clamp(shape[i + 1], 0f, 1f) * b.Height);
                draw.DrawThickLine(a, c, 1.5f, HandleColor * 0.5f);
            }
        draw.DrawRectangleOutline(b, 1, BorderColor);
        var small = StaticResources.Theme.UiFontSmall;
        var sprite = StaticResources.FontManager.Get(small);
        // The X label sits bottom-left and the Y label top-left.
        draw.DrawText(sprite, XLabel, new Vector2(b.X + 4, b.Bottom - StaticResources.FontManager.LineHeight(small) - 2), BorderColor);
        draw.DrawText(sprite, YLabel, new Vector2(b.X + 4, b.Y + 2), BorderColor);
        var handle = new Vector2(b.X + X * b.Width, b.Bottom - Y * b.Height);
        // Faint crosshair lines through the handle along both axes.
        draw.DrawFilledRectangle(new RectangleF(handle.X, b.Y, 1, b.Height), HandleColor * 0.35f);
        draw.DrawFilledRectangle(new RectangleF(b.X, handle.Y, b.Width, 1), HandleColor * 0.35f);
        // The live marker needs both coordinates.
        if (LiveX is float lx && LiveY is float ly)
            draw.DrawFilledCircle(new Vector2(b.X + lx * b.Width, b.Bottom - ly * b.Height), 4, LiveColor);
        draw.DrawFilledCircle(handle, 7, HandleColor);
        // A smaller pad-coloured circle hollows the handle into a ring.
        draw.DrawFilledCircle(handle, 3, PadColor);
        DrawChildren();
    }
}

/// <summary>Up to five stars, filled to <see cref="Value"/>; an interactive one is set by a click.</summary>
public class StarRatingElement : Element
{
    private const int Count = 5;

    public StarRatingElement()
    {
        ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            if (!Interactive) return;
            // Each star has a slot of StarPixels plus a gap. With 12 px stars the slot is 14.4,
            // and a click at x 30 gives (int)2.08 + 1 = 3 stars. The clamp means a click always
            // sets at least one star.
            int stars = Math.Clamp((int)(args.RelativeMousePosition.X / (StarPixels + Gap(StarPixels))) + 1, 1, Count);
            Value = stars;
            OnValueChanged?.Invoke(stars);
        }));
    }

    /// <summary>0 to 5; halves and other fractions fill part of a star.</summary>
    public double Value { get; set; }

    /// <summary>Each star's size.</summary>
    public float StarPixels { get; set; } = 12f;

    public bool Interactive { get; set; }
    public Action<int> OnValueChanged { get; set; }
    public Color FilledColor { get; set; } = new(245, 190, 60);
    public Color EmptyColor { get; set; } = new(110, 112, 122);

    /// <summary>
    /// A fifth of the star size, never under 1 px.
    /// </summary>
    private static float Gap(float starPixels) => Math.Max(1f, starPixels * 0.2f);

    /// <summary>The width <paramref name="count"/> stars of <paramref name="starPixels"/> take.</summary>
    public static float WidthFor(float starPixels, int count = Count) => count * starPixels + (count - 1) * Gap(starPixels);

    /// <summary>
    /// Without a size of its own it takes exactly five stars: at 12 px, 5 × 12 + 4 × 2.4 = 69.6 by
    /// 12.
    /// </summary>
    public override TVVector GetSize() => HasTrait<SizeTrait>() ? base.GetSize() : new TVVector(WidthFor(StarPixels), StarPixels);

    /// <summary>
    /// An interactive rating takes the pointer so its clicks arrive.
    /// </summary>
    public override bool TakesPointer => Interactive || base.TakesPointer;

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var b = Bounds;
        float s = StarPixels;
        // Stars are centred vertically in the box.
        float y = b.Y + (b.Height - s) / 2f;
        for (int i = 0; i < Count; i++)
        {
            // Centres are nudged down by 4% of the star size.
            var centre = new Vector2(b.X + i * (s + Gap(s)) + s / 2f, y + s / 2f + s * 0.04f);
            var rim = StarRim(centre, s / 2f);
            // Every star is drawn empty first, then filled over it.
            draw.DrawFan(centre, rim, EmptyColor);
            // Value 3.5 fills stars 0 to 2 whole, star 3 half and leaves star 4 empty.
            float fill = (float)Math.Clamp(Value - i, 0, 1);
            if (fill <= 0) continue;
            if (fill >= 1)
            {
                draw.DrawFan(centre, rim, FilledColor);
                continue;
            }
            // A part-filled star is clipped to its left fraction, 1 px taller than the star at top
            // and bottom.
            draw.PushClip(new RectangleF(centre.X - s / 2f, y - 1, s * fill, s + 2));
            draw.DrawFan(centre, rim, FilledColor);
            draw.PopClip();
        }
        DrawChildren();
    }

    /// <summary>
    /// Ten rim points alternate between the full radius and 45% of it, starting straight up and 36°
    /// apart, which gives a five-pointed star.
    /// </summary>
    private static Vector2[] StarRim(Vector2 centre, float radius)
    {
        var rim = new Vector2[10];
        for (int p = 0; p < 10; p++)
        {
            float r = p % 2 == 0 ? radius : radius * 0.45f;
            float a = -MathF.PI / 2 + p * MathF.PI / 5;
            rim[p] = centre + new Vector2(MathF.Cos(a), MathF.Sin(a)) * r;
        }
        return rim;
    }
}
