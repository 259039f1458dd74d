/*
 * Builds and runs a modal colour picker whose single State object holds the current colour and
 * every widget that shows it. Open builds a body panel, lets BuildWheel, BuildPresets and
 * BuildFields add the wheel, brightness slider, swatches and typed fields, wraps the panel in a
 * modal with OK and Cancel, then calls Sync. Each input handler writes State.Current and calls
 * Sync to push the colour to the other widgets. The Syncing flag stops those widgets' own change
 * callbacks from feeding back. Conversions between Color, hex text and HSV come last, and the hex
 * ones are public.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Globalization;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;

namespace RalriTor;

/// <summary>
/// The widget's colour picker.
///
/// One modal, one deliberately simple picker: a hue-saturation wheel, a
/// brightness bar, the typed hex/RGB fields, and a grid of preset colours.
/// </summary>
internal static class ColourPicker
{
    private const int WheelSize = 180;
    private const int Pad = 14;
    private const int RowHeight = 26;

    private const int Width = 460;
    /// <summary>
    /// The layout stacks downward: brightness at 180 + 14 + 8 = 202, fields at 242, and the body
    /// ends at 314.
    /// </summary>
    private const int BrightnessTop = WheelSize + Pad + 8;
    private const int FieldsTop = BrightnessTop + 40;
    private const int BodyHeight = FieldsTop + 72;

    /// <summary>Open a picker; <paramref name="accept"/> is called once with
    /// the chosen colour as <c>#rrggbb</c>, and only on OK.</summary>
    public static void Open(WindowElement window, string startingHex, Action<string> accept)
    {
        // With no window or no callback, nothing is built and the call returns silently.
        if (window == null || accept == null)
            return;

        // An unparsable starting hex falls back to this dark colour. An eight-digit hex keeps its
        // alpha here, but ToHex drops it on OK.
        State state = new State
        {
            Current = FromHex(startingHex, new Color(20, 20, 26)),
            Accept = accept
        };

        FilledRectangleElement body = new FilledRectangleElement(
            0, 0, Width, BodyHeight,
            new TVFillSolidColor(() => StaticResources.Theme.SurfacePanel),
            0, null);

        // The builders only create widgets and store them on state. Sync runs last, once every
        // widget it writes exists.
        BuildWheel(state, body);
        BuildPresets(state, body);
        BuildFields(state, body);

        BasicButtonElement ok = new BasicButtonElement(
            "OK",
            Color.White,
            new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
            new TVVector(0, 0),
            ModalButtons.Footer,
            new TVEvent<ClickEventArgs>(_ =>
            {
                // The callback runs before Close, so the colour is handed over while the modal is
                // still alive. Only the RGB part reaches the caller.
                state.Accept?.Invoke(ToHex(state.Current));

                Close(state);
            }),
            null,
            null);

        BasicButtonElement cancel = new BasicButtonElement(
            "Cancel",
            new Func<Color>(() => StaticResources.Theme.BodyText),
            new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
            new TVVector(0, 0),
            ModalButtons.Footer,
            new TVEvent<ClickEventArgs>(_ => Close(state)),
            null,
            null);

        state.Modal = new ModalWindowElement(
            "Colour",
            body,
            new List<BasicButtonElement> { ok, cancel },
            null,
            new TVVector(500, 424),
            true,
            false,
            true,
            null,
            false,
            true);

        state.Modal.IsModalQuestion = true;
        // Closing the window by other means also goes through Close, so the wheel texture is
        // disposed on every exit path.
        state.Modal.OnCloseRequested = () => Close(state);

        window.AddChild(state.Modal, "colour-picker");

        // The hex and channel fields start empty, so this first Sync is what fills them with the
        // starting colour.
        Sync(state);
    }

    /// <summary>Close the modal and dispose the wheel texture.</summary>
    private static void Close(State state)
    {
        // Fields are nulled after use, so a second Close does nothing.
        state.Wheel?.Dispose();

        state.Wheel = null;

        state.Modal?.Kill();

        state.Modal = null;
    }

    #region The wheel

    /// <summary>
    /// A hue-saturation disc, painted once into a texture. Clicking or
    /// dragging maps the pointer angle to hue and the distance-from-centre
    /// to saturation; the value (brightness) is the slider's job.
    /// </summary>
    private static void BuildWheel(State state, Element body)
    {
        // This texture belongs to state and is released only in Close.
        state.Wheel = new Texture2D(StaticResources.GraphicsDevice, WheelSize, WheelSize);

        Color[] pixels = new Color[WheelSize * WheelSize];

        float centre = WheelSize / 2f;

        for (int y = 0; y < WheelSize; y++)
            for (int x = 0; x < WheelSize; x++)
            {
                // Each pixel is normalised to [-1, 1] around the centre. For example, pixel (0,
                // 90) gives dx = -1, dy = 0 and radius 1, which is on the rim.
                float dx = (x - centre) / centre;
                float dy = (y - centre) / centre;

                float radius = MathF.Sqrt(dx * dx + dy * dy);

                if (radius > 1f)
                {
                    pixels[y * WheelSize + x] = Color.Transparent;

                    continue;
                }

                // Atan2 returns [-π, π], which is shifted to turns in [0, 1]. Right of centre (dx
                // = 1, dy = 0) gives 0.5, which is cyan. Left of centre gives 1.0, which FromHsv's
                // last sector maps back to red.
                float hue = ((MathF.Atan2(dy, dx) + MathF.PI) / (2f * MathF.PI));

                // The disc is painted at full value. The slider's brightness is applied to the
                // picked colour, not to this texture.
                pixels[y * WheelSize + x] = FromHsv(hue, Math.Clamp(radius, 0f, 1f), 1f);
            }

        state.Wheel.SetData(pixels);

        var image = new ImageElement(state.Wheel, Pad, Pad, WheelSize, WheelSize, default(ImageScaleMode));

        // Both press and hold route to the same handler, so dragging keeps updating the colour.
        image.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(args => PickFromWheel(state, image, args)));

        image.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(args => PickFromWheel(state, image, args)));

        body.AddChild(image, "wheel");

        var brightness = new SliderElement
        {
            Value = ValueOf(state.Current),
            TrackThickness = 6,
            ThumbDiameter = 14,
            FillColor = StaticResources.Theme.AccentSelection,
            TrackColor = new Color(52, 52, 66)
        };

        brightness.ElementTrait<PositionTrait>().Set(new TVVector(Pad, BrightnessTop));

        brightness.ElementTrait<SizeTrait>().Set(new TVVector(WheelSize, 20));

        // Keeps hue and saturation and replaces only value. From black, ToHsv yields h = 0 and s =
        // 0, so raising brightness gives greys until a hue is picked.
        brightness.OnValueChanged = v =>
        {
            if (state.Syncing)
                return;

            var (h, s, _) = ToHsv(state.Current);

            state.Current = FromHsv(h, s, v);

            Sync(state);
        };

        state.Brightness = brightness;

        body.AddChild(brightness, "value");
    }

    private static void PickFromWheel(State state, Element image, ClickEventArgs args)
    {
        // The pointer is made relative to the image's top-left, then normalised exactly as the
        // painted pixels were.
        var p = image.GetActualXnaPosition();

        float centre = WheelSize / 2f;

        float dx = (args.GlobalMousePosition.AsXna.X - p.X - centre) / centre;

        float dy = (args.GlobalMousePosition.AsXna.Y - p.Y - centre) / centre;

        float radius = MathF.Sqrt(dx * dx + dy * dy);

        // A point outside the disc is pulled onto the rim along the same angle, so dragging past
        // the edge gives full saturation at that hue.
        if (radius > 1f)
        {
            dx /= radius;

            dy /= radius;

            radius = 1f;
        }

        float hue = (MathF.Atan2(dy, dx) + MathF.PI) / (2f * MathF.PI);

        // The current brightness is carried over, so picking on the wheel does not reset the
        // slider.
        state.Current = FromHsv(hue, radius, ValueOf(state.Current));

        Sync(state);
    }

    #endregion

    #region Presets

    /// <summary>
    /// There are sixteen swatches, laid out four per row.
    /// </summary>
    private static readonly string[] Presets = new[]
    {
        "#000000", "#131319", "#1c1c24", "#2a2a35", "#4a4a58", "#8a8a99", "#c8c8d4", "#ffffff",
        "#e05a5a", "#e0a34a", "#e8e05a", "#5ad07a", "#7fe3ea", "#6aa9ff", "#c4a0f6", "#f08caa"
    };

    private static void BuildPresets(State state, Element body)
    {
        // Swatches start right of the wheel at x = 218. Swatch 5 is column 1, row 1, which places
        // it at (246, 42).
        int x = Pad + WheelSize + 24;

        for (int i = 0; i < Presets.Length; i++)
        {
            string hex = Presets[i];

            var swatch = new FilledRectangleElement(
                x + (i % 4) * 28,
                Pad + (i / 4) * 28,
                24,
                24,
                new TVFillSolidColor(FromHex(hex, Color.Black)),
                1,
                new Color(70, 70, 84));

            // The swatch acts on mouse release, not press.
            swatch.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
            {
                state.Current = FromHex(hex, state.Current);

                Sync(state);
            }));

            body.AddChild(swatch, "preset-" + i);
        }
    }

    #endregion

    #region Direct entry

    private static void BuildFields(State state, Element body)
    {
        int top = FieldsTop;

        // The preview is created with the starting colour, and Sync replaces its fill on every
        // change.
        state.Preview = new FilledRectangleElement(
            Pad,
            top,
            54,
            56,
            new TVFillSolidColor(state.Current),
            1,
            new Color(70, 70, 84));

        body.AddChild(state.Preview, "preview");

        // One per channel, hex last: typing "255" in R recolours the
        // preview and the hex readout rather than nothing at all, which is
        // what makes these feel live instead of like a form.
        state.R = ChannelField(state, body, "R", 80, top);
        state.G = ChannelField(state, body, "G", 200, top);
        state.B = ChannelField(state, body, "B", 320, top);

        Label(body, "Hex", 80, top + RowHeight + 6);

        // Nine characters leave room for a '#' plus eight hex digits.
        state.Hex = new TextFieldElement { MaxLength = 9 };
        state.Hex.ElementTrait<PositionTrait>().Set(new TVVector(114, top + RowHeight + 4));
        state.Hex.ElementTrait<SizeTrait>().Set(new TVVector(140, 22));
        state.Hex.Font = StaticResources.Theme.UiFontSmall;
        state.Hex.FitText();

        state.Hex.OnTextChanged = text =>
        {
            if (state.Syncing)
                return;

            // Partial text such as "#12" fails to parse and leaves the colour unchanged, so typing
            // can pass through invalid states.
            if (TryFromHex(text, out Color c))
            {
                state.Current = c;

                // The hex field is skipped so the user's own text, such as "ABCDEF", is not
                // rewritten to lower case while they type.
                Sync(state, exceptHex: true);
            }
        };

        body.AddChild(state.Hex, "hex");
    }

    private static TextFieldElement ChannelField(State state, Element body, string name, int x, int y)
    {
        Label(body, name, x, y + 2);

        var field = new TextFieldElement { MaxLength = 3 };

        field.ElementTrait<PositionTrait>().Set(new TVVector(x + 20, y));

        field.ElementTrait<SizeTrait>().Set(new TVVector(60, 22));

        field.Font = StaticResources.Theme.UiFontSmall;

        field.FitText();

        field.OnTextChanged = text =>
        {
            // byte.TryParse rejects empty text and values above 255, such as "300", so those
            // keystrokes leave the colour as it was.
            if (state.Syncing || !byte.TryParse(text, out byte v))
                return;

            Color c = state.Current;

            switch (name)
            {
                case "R":
                    c = new Color(v, c.G, c.B);
                    break;

                case "G":
                    c = new Color(c.R, v, c.B);
                    break;

                // Any name other than R or G sets blue. Each branch builds a fresh three-channel
                // Color, so alpha becomes opaque.
                default:
                    c = new Color(c.R, c.G, v);

                    break;
            }

            state.Current = c;

            // All three channel fields are skipped, not just this one. The other two already show
            // the right values.
            Sync(state, exceptChannels: true);
        };

        body.AddChild(field, "chan-" + name);

        return field;
    }

    private static void Label(Element body, string text, int x, int y)
    {
        var label = new TextElement { WordWrap = false };

        label.Set<TextTrait>(new TVText(text), "Label");

        label.Set<FontTrait>(StaticResources.Theme.UiFontSmall, "Label");

        label.Set<ForegroundColorTrait>(new TVColor(() => StaticResources.Theme.BodyText), "Label");

        label.Set<PositionTrait>(new TVVector(x, y), "Label");

        label.Set<SizeTrait>(new TVVector(30, 18), "Label");

        // Adding y to the child name keeps labels with the same text on different rows distinct.
        body.AddChild(label, "lbl-" + text + "-" + y);
    }

    /// <summary>Push the current colour back out to every widget showing
    /// it. The flags stop a widget that just made the change being
    /// rewritten under the user's feet (which would move the caret).</summary>
    private static void Sync(State state, bool exceptHex = false, bool exceptChannels = false)
    {
        // While this is true, the change callbacks fired by setting Value or Text return early
        // instead of recursing into another Sync.
        state.Syncing = true;

        state.Preview?.ElementTrait<BackgroundFillTrait>().Set(
            new TVFillSolidColor(state.Current));

        if (state.Brightness != null)
            state.Brightness.Value = ValueOf(state.Current);

        if (!exceptHex && state.Hex != null)
            state.Hex.Text = ToHex(state.Current);

        if (!exceptChannels)
        {
            if (state.R != null) state.R.Text = state.Current.R.ToString(CultureInfo.InvariantCulture);
            if (state.G != null) state.G.Text = state.Current.G.ToString(CultureInfo.InvariantCulture);
            if (state.B != null) state.B.Text = state.Current.B.ToString(CultureInfo.InvariantCulture);
        }

        state.Syncing = false;
    }

    #endregion

    #region Conversions

    /// <summary>Parse <c>#rrggbb</c> or <c>#rrggbbaa</c>, the <c>#</c>
    /// optional; <paramref name="fallback"/> on anything else.</summary>
    public static Color FromHex(string hex, Color fallback)
    {
        return TryFromHex(hex, out Color c) ? c : fallback;
    }

    /// <summary>See <see cref="FromHex"/>.</summary>
    public static bool TryFromHex(string hex, out Color colour)
    {
        colour = Color.Black;

        if (string.IsNullOrWhiteSpace(hex))
            return false;

        // Whitespace is trimmed first, then at most one leading '#' is removed.
        ReadOnlySpan<char> span = hex.Trim();

        if (span.Length > 0 && span[0] == '#')
            span = span[1..];

        // The length is checked before parsing. "#1a2b3c" gives 0x1a2b3c, which is shifted to
        // 0x1a2b3cff, so R = 0x1a, G = 0x2b, B = 0x3c and A = 0xff.
        if ((span.Length != 6 && span.Length != 8)
            || !uint.TryParse(span, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
            return false;

        if (span.Length == 6)
            value = (value << 8) | 0xff;

        colour = new Color(
            (byte)(value >> 24),
            (byte)(value >> 16),
            (byte)(value >> 8),
            (byte)value);

        return true;
    }

    /// <summary>Lower-case <c>#rrggbb</c>.</summary>
    public static string ToHex(Color colour)
    {
        // "x2" zero-pads each channel, so 10 becomes "0a". Alpha is not written.
        return "#"
            + colour.R.ToString("x2", CultureInfo.InvariantCulture)
            + colour.G.ToString("x2", CultureInfo.InvariantCulture)
            + colour.B.ToString("x2", CultureInfo.InvariantCulture);
    }

    private static float ValueOf(Color colour)
    {
        var (_, _, v) = ToHsv(colour);

        return v;
    }

    /// <summary>Hue in turns [0,1], saturation and value in [0,1].</summary>
    private static (float h, float s, float v) ToHsv(Color colour)
    {
        // Channels are scaled to [0, 1], and hue is computed in sixths of a turn before dividing
        // by 6.
        float r = colour.R / 255f, g = colour.G / 255f, b = colour.B / 255f;

        float max = Math.Max(r, Math.Max(g, b));

        float min = Math.Min(r, Math.Min(g, b));

        float delta = max - min;

        float h = 0;

        if (delta > 0.00001f)
        {
            // Red is tested first, so ties go to it. Magenta (255, 0, 255) gives (0 - 1) % 6 = -1,
            // then -1/6, and adding 1 gives 0.833. C#'s remainder keeps the sign, hence the
            // correction below.
            if (max == r)
                h = ((g - b) / delta) % 6f;
            else if (max == g)
                h = ((b - r) / delta) + 2f;
            else
                h = ((r - g) / delta) + 4f;

            h /= 6f;

            if (h < 0)
                h += 1f;
        }

        // For black, max is 0, so saturation is set to 0 instead of dividing by zero.
        return (h, max <= 0 ? 0 : delta / max, max);
    }

    private static Color FromHsv(float hue, float saturation, float value)
    {
        float c = value * saturation;

        // c is the largest component before the offset m, and x is the middle one, which rises and
        // falls within each sixth of the hue.
        float x = c * (1f - Math.Abs((hue * 6f) % 2f - 1f));

        float m = value - c;

        // The sector is hue × 6. Hue 1.0 gives exactly 6, falls to the default arm and becomes red
        // again, matching hue 0.
        var (r, g, b) = (hue * 6f) switch
        {
            < 1 => (c, x, 0f),
            < 2 => (x, c, 0f),
            < 3 => (0f, c, x),
            < 4 => (0f, x, c),
            < 5 => (x, 0f, c),
            _ => (c, 0f, x)
        };

        // The float-to-byte cast truncates, so 0.5 × 255 = 127.5 becomes 127. Because of this,
        // round trips through HSV can drift by one.
        return new Color(
            (int)(byte)((r + m) * 255f),
            (int)(byte)((g + m) * 255f),
            (int)(byte)((b + m) * 255f));
    }

    #endregion

    /// <summary>
    /// A new State is made for each Open call, and every handler lambda captures that instance.
    /// </summary>
    private sealed class State
    {
        public ModalWindowElement Modal;
        public Texture2D Wheel;
        public Color Current;
        public Action<string> Accept;
        public FilledRectangleElement Preview;
        public SliderElement Brightness;
        public TextFieldElement Hex;
        public TextFieldElement R;
        public TextFieldElement G;
        public TextFieldElement B;
        public bool Syncing;
    }
}
