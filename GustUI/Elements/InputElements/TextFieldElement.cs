using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace GustUI.Elements.InputElements;

/// <summary>
/// A one-line text box. A press focuses it; typing, Backspace, Delete, the arrows, Home and End
/// edit it; Enter submits and Escape cancels. The whole text can be selected so the next
/// character replaces it.
/// </summary>
public class TextFieldElement : Element
{
    private string text = "";
    private int caret;
    private bool allSelected;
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
            caret = text.Length;
            allSelected = false;
        }
    }

    public bool HasFocus => ReferenceEquals(StaticResources.InputManager?.Focused, this);

    /// <summary>Selects everything, so what is typed next replaces it.</summary>
    public void SelectAll()
    {
        allSelected = text.Length > 0;
        caret = text.Length;
    }

    /// <summary>Sizes the font to the box's height.</summary>
    public void FitText()
    {
        float height = GetSize().Y;
        var baseFont = Font ?? StaticResources.Theme.UiFontSecondary;
        Font = new TVFont { Family = baseFont.Family, Size = Math.Clamp(MathF.Round(height * 0.5f), 10f, baseFont.Size), Border = 0 };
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

    /// <summary>Puts <paramref name="c"/> at the caret, or in place of the selection.</summary>
    public void Type(char c)
    {
        if (allSelected)
        {
            text = "";
            caret = 0;
            allSelected = false;
        }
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
                caret = 0;
                return true;
            case Keys.End:
                allSelected = false;
                caret = text.Length;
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
                    foreach (char c in pasted.Replace("\r", "").Replace("\n", " ")) Type(c);
                return true;
            case Keys.C when ctrl:
                Managers.ClipboardBridge.SetText(text);
                return true;
            default:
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
            float y = MathF.Round(b.Y + (b.Height - lineHeight) / 2f);
            draw.PushClip(new RectangleF(inner.X + 2, inner.Y, inner.Width - 4, inner.Height));
            string before = text[..Math.Min(caret, text.Length)];
            float caretX = StaticResources.FontManager.Measure(font, before).X;
            float shift = Math.Max(0, caretX - (inner.Width - pad * 2 - 2));
            float x = inner.X + pad - shift;
            if (text.Length == 0 && !focused && !string.IsNullOrEmpty(Placeholder))
            {
                draw.DrawText(sprite, Placeholder, new Vector2(MathF.Round(x), y), StaticResources.Theme.SecondaryText);
            }
            else
            {
                if (allSelected)
                {
                    float w = StaticResources.FontManager.Measure(font, text).X;
                    draw.DrawFilledRectangle(new RectangleF(x, y, w, lineHeight), StaticResources.Theme.AccentSelection * 0.45f);
                }
                draw.DrawText(sprite, text, new Vector2(MathF.Round(x), y), ink);
            }
            if (focused && blink.Elapsed.TotalMilliseconds % 1000 < 550)
                draw.DrawFilledRectangle(new RectangleF(x + caretX, y + 1, 1, lineHeight - 2), ink);
            draw.PopClip();
        }
        DrawChildren();
    }
}
