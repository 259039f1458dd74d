using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace GustUI.Elements.InputElements;

/// <summary>
/// A one-line text box, or one of several lines when <see cref="Multiline"/>. A press focuses it; typing,
/// Backspace, Delete, the arrows, Home and End edit it; Enter submits (a new line when multiline) and Escape
/// cancels. The whole text can be selected so the next character replaces it.
/// </summary>
public class TextFieldElement : Element
{
    private string text = "";
    private int caret;
    private bool allSelected;
    private Vector2 origin;
    private readonly System.Diagnostics.Stopwatch blink = System.Diagnostics.Stopwatch.StartNew();

    public TextFieldElement()
    {
        Set<SizeTrait>(new TVVector(200, 28));
        SwallowsPointer = true;
    }

    public TextFieldElement(float x, float y, float width, float height) : this()
    {
        Set<PositionTrait>(new TVVector(x, y));
        Set<SizeTrait>(new TVVector(width, height));
    }

    /// <summary>A box painted with <paramref name="fill"/> and a border of <paramref name="borderSize"/> in <paramref name="borderColor"/>.</summary>
    public TextFieldElement(float x, float y, float width, float height, TVFill fill, int borderSize, TVColor borderColor)
        : this(x, y, width, height)
    {
        Fill = fill;
        BorderSize = borderSize;
        if (borderColor != null) BorderColour = borderColor.Value;
        // Draw reads this before BorderColour, so while unfocused this colour outranks a
        // BorderColour set later.
        borderSource = borderColor;
    }

    private TVColor borderSource;

    /// <summary>Paints the box instead of the theme's colours, when set.</summary>
    public TVFill Fill { get; set; }

    public int BorderSize { get; set; } = 1;

    /// <summary>The text's colour; the theme's when not set.</summary>
    public TVColor TextColor { get; set; }

    /// <summary>The text's colour, as a plain colour.</summary>
    public Color? Ink { get; set; }

    /// <summary>The box's colour, at rest and while it has the keyboard.</summary>
    public Color? Surface { get; set; }
    public Color? SurfaceFocused { get; set; }

    /// <summary>The border's colour, at rest and while it has the keyboard.</summary>
    public Color? BorderColour { get; set; }
    public Color? BorderFocusedColour { get; set; }

    public int MaxLength { get; set; } = 256;

    public string Placeholder { get; set; } = "";

    public bool Multiline { get; set; }

    public TVFont Font { get; set; }

    public Action<string> OnTextChanged { get; set; }
    public Action<string> OnSubmit { get; set; }
    /// <summary>Escape pressed: handed the text as it stands.</summary>
    public Action<string> OnCancel { get; set; }
    /// <summary>The field lost the keyboard: handed the text as it stands.</summary>
    public Action<string> OnBlur { get; set; }

    public string Text
    {
        get => text;
        set
        {
            text = Clip(value ?? "");
            // The caret goes to the end and the selection is dropped. OnTextChanged is not raised.
            caret = text.Length;
            allSelected = false;
        }
    }

    public bool HasFocus => ReferenceEquals(StaticResources.InputManager?.Focused, this);

    /// <summary>Selects everything, so what is typed next replaces it.</summary>
    public void SelectAll()
    {
        // Empty text never counts as selected.
        allSelected = text.Length > 0;
        caret = text.Length;
    }

    /// <summary>Sizes the font to the box's height.</summary>
    public void FitText()
    {
        float height = GetSize().Y;
        var baseFont = Font ?? StaticResources.Theme.UiFontSecondary;
        // The size is half the box height, at most the base size and at least the smaller of 10
        // and the base size. For example, height 28 with a base of 12 gives 14, clamped to 12.
        Font = new TVFont { Family = baseFont.Family, Size = Math.Clamp(MathF.Round(height * 0.5f), Math.Min(10f, baseFont.Size), baseFont.Size), Border = 0 };
    }

    internal void FocusChanged(bool focused)
    {
        blink.Restart();
        if (!focused)
        {
            allSelected = false;
            OnBlur?.Invoke(text);
        }
    }

    private string Clip(string value) => value.Length > MaxLength ? value[..MaxLength] : value;

    private void Changed() => OnTextChanged?.Invoke(text);

    /// <summary>Where the line holding <paramref name="at"/> starts and ends; the whole text on a one-line field.</summary>
    private int LineStart(int at) => Multiline && at > 0 ? text.LastIndexOf('\n', at - 1) + 1 : 0;

    /// <summary>
    /// This finds the next '\n' at or after at, else the text's end.
    /// </summary>
    private int LineEnd(int at) => Multiline && text.IndexOf('\n', at) is >= 0 and var end ? end : text.Length;

    /// <summary>The caret's place a line up (-1) or down (+1), in its column where that line is long enough.</summary>
    private int LineMove(int by)
    {
        int start = LineStart(caret);
        // On the first line Up, or on the last line Down, leaves the caret where it is.
        if (by < 0 ? start == 0 : LineEnd(caret) == text.Length) return caret;
        int other = by < 0 ? LineStart(start - 1) : LineEnd(caret) + 1;
        // The column is kept and clamped to the other line's end. In "ab\ncdef", caret 6 (column
        // 3) moved up gives min(0 + 3, 2) = 2.
        return Math.Min(other + caret - start, LineEnd(other));
    }

    /// <summary>A press on a multiline field puts the caret at the character nearest <paramref name="point"/>.</summary>
    internal void PlaceCaret(Vector2 point)
    {
        if (!Multiline) return;
        var font = Font ?? StaticResources.Theme.UiFontSecondary;
        int start = 0;
        // The row comes from the press's height below the last drawn origin. It skips that many
        // newlines and stops at the last line.
        for (int row = (int)((point.Y - origin.Y) / StaticResources.FontManager.LineHeight(font)); row > 0 && text.IndexOf('\n', start) is >= 0 and var end; row--)
            start = end + 1;
        float Width(int end) => StaticResources.FontManager.Measure(font, text[start..end]).X;
        allSelected = false;
        caret = start;
        while (caret < LineEnd(start) && (Width(caret) + Width(caret + 1)) / 2 < point.X - origin.X) caret++;
    }

    /// <summary>Puts <paramref name="c"/> at the caret, or in place of the selection.</summary>
    public void Type(char c)
    {
        if (allSelected)
        {
            // The selection is cleared before the length check, so a full, selected field can
            // still be retyped.
            text = "";
            caret = 0;
            allSelected = false;
        }
        // Once the field is full, further characters are dropped without notice.
        if (text.Length >= MaxLength) return;
        text = text.Insert(caret, c.ToString());
        caret++;
        blink.Restart();
        Changed();
    }

    /// <summary>An editing key went down; true when the field used it.</summary>
    public bool HandleKey(Keys key, bool shift, bool ctrl)
    {
        blink.Restart();
        switch (key)
        {
            case Keys.Back:
                if (allSelected) { text = ""; caret = 0; allSelected = false; Changed(); }
                else if (caret > 0) { text = text.Remove(caret - 1, 1); caret--; Changed(); }
                return true;
            case Keys.Delete:
                if (allSelected) { text = ""; caret = 0; allSelected = false; Changed(); }
                else if (caret < text.Length) { text = text.Remove(caret, 1); Changed(); }
                return true;
            case Keys.Left:
                allSelected = false;
                caret = Math.Max(0, caret - 1);
                return true;
            case Keys.Right:
                allSelected = false;
                caret = Math.Min(text.Length, caret + 1);
                return true;
            case Keys.Home:
                allSelected = false;
                caret = LineStart(caret);
                return true;
            case Keys.End:
                allSelected = false;
                caret = LineEnd(caret);
                return true;
            // On a one-line field, Up and Down fall through to the default case.
            case Keys.Up or Keys.Down when Multiline:
                allSelected = false;
                caret = LineMove(key == Keys.Up ? -1 : 1);
                return true;
            case Keys.Enter when Multiline:
                Type('\n');
                return true;
            case Keys.Enter:
                OnSubmit?.Invoke(text);
                return true;
            case Keys.Escape:
                OnCancel?.Invoke(text);
                StaticResources.InputManager?.ClearFocus();
                return true;
            case Keys.A when ctrl:
                SelectAll();
                return true;
            case Keys.V when ctrl:
                var pasted = Managers.ClipboardBridge.ReadText();
                if (!string.IsNullOrEmpty(pasted))
                    foreach (char c in pasted.Replace("\r", "").Replace("\n", Multiline ? "\n" : " ")) Type(c);
                return true;
            case Keys.C when ctrl:
                Managers.ClipboardBridge.SetText(text);
                return true;
            default:
                // Any other key is reported as used only when Ctrl is held.
                return ctrl;
        }
    }

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var b = Bounds;
        bool focused = HasFocus;
        var theme = StaticResources.Theme;
        var border = focused ? BorderFocusedColour ?? theme.AccentSelection : borderSource?.Value ?? BorderColour ?? theme.SurfaceBorder;
        float edge = Math.Max(0, BorderSize);
        var inner = new RectangleF(b.X + edge, b.Y + edge, b.Width - edge * 2, b.Height - edge * 2);
        if (Fill != null)
        {
            Fill.Draw(draw, b);
            if (edge > 0) draw.DrawRectangleOutline(b, edge, border);
        }
        else
        {
            if (edge > 0) draw.DrawRoundedRectangle(b, 4, border);
            draw.DrawRoundedRectangle(inner, 3, focused ? SurfaceFocused ?? Surface ?? theme.SurfaceBackdrop : Surface ?? theme.SurfaceBackdrop);
        }
        var ink = TextColor?.Value ?? Ink ?? theme.BodyText;

        var font = Font ?? StaticResources.Theme.UiFontSecondary;
        var sprite = StaticResources.FontManager.Get(font);
        if (sprite != null)
        {
            const float pad = 6f;
            float lineHeight = StaticResources.FontManager.LineHeight(font);
            // The caret's row is the number of newlines before it.
            int row = Multiline ? text.AsSpan(0, caret).Count('\n') : 0;
            // A multiline field's text starts at its top, scrolled up as far as keeps the caret's line in view.
            float y = MathF.Round(Multiline ? inner.Y + pad / 2 - Math.Max(0, (row + 1) * lineHeight - inner.Height + pad) : b.Y + (b.Height - lineHeight) / 2f);
            draw.PushClip(new RectangleF(inner.X + 2, inner.Y, inner.Width - 4, inner.Height));
            string before = text[LineStart(caret)..Math.Min(caret, text.Length)];
            float caretX = StaticResources.FontManager.Measure(font, before).X;
            // This scrolls left just far enough to keep the caret, measured from its line's start,
            // inside the padded width.
            float shift = Math.Max(0, caretX - (inner.Width - pad * 2 - 2));
            float x = inner.X + pad - shift;
            // Kept for PlaceCaret, which maps presses against the last frame drawn.
            origin = new Vector2(x, y);
            if (text.Length == 0 && !focused && !string.IsNullOrEmpty(Placeholder))
            {
                draw.DrawText(sprite, Placeholder, new Vector2(MathF.Round(x), y), StaticResources.Theme.SecondaryText);
            }
            else
            {
                if (allSelected)
                {
                    var size = StaticResources.FontManager.Measure(font, text);
                    draw.DrawFilledRectangle(new RectangleF(x, y, size.X, Multiline ? size.Y : lineHeight), StaticResources.Theme.AccentSelection * 0.45f);
                }
                draw.DrawText(sprite, text, new Vector2(MathF.Round(x), y), ink);
            }
            // The caret is shown 550 ms in every 1000. Each key or focus change restarts the clock
            // so the caret shows at once.
            if (focused && blink.Elapsed.TotalMilliseconds % 1000 < 550)
                draw.DrawFilledRectangle(new RectangleF(x + caretX, y + row * lineHeight + 1, 1, lineHeight - 2), ink);
            draw.PopClip();
        }
        DrawChildren();
    }
}
