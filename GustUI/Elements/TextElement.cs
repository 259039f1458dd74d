using FontStashSharp;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>
/// Text in a box: one line, or wrapped to the box's width with <see cref="WordWrap"/>, aligned
/// by its alignment traits. Without a size of its own it takes the room its text needs.
/// </summary>
public class TextElement : Element
{
    /// <summary>Whether the text wraps to the box's width; on unless a caller turns it off.</summary>
    public bool WordWrap { get; set; } = true;

    /// <summary>The text shown.</summary>
    public string Text
    {
        get => FindTrait<TextTrait>()?.Value()?.Text ?? "";
        set => Set<TextTrait>(new TVText(value ?? ""));
    }

    public void SetText(string text) => Text = text;

    /// <summary>A clip to use instead of the box, in window coordinates.</summary>
    public RectangleF? ClipRectOverride { get; set; }

    public bool IsVisible => Visible;

    private TVFont Font => FindTrait<FontTrait>()?.Value() ?? StaticResources.Theme.UiFontSmall;

    private Color Colour => FindTrait<ForegroundColorTrait>()?.Value()?.Value ?? StaticResources.Theme.BodyText;

    /// <summary>How much room <paramref name="text"/> takes on one line in <paramref name="font"/>.</summary>
    public static Vector2 Measure(string text, TVFont font) => StaticResources.FontManager.Measure(font, text ?? "");

    /// <summary><paramref name="text"/> cut with an ellipsis to fit <paramref name="width"/>.</summary>
    public static string Ellipsise(string text, float width, TVFont font)
    {
        text ??= "";
        if (Measure(text, font).X <= width) return text;
        const string dots = "…";
        int low = 0, high = text.Length;
        while (low < high)
        {
            int mid = (low + high + 1) / 2;
            if (Measure(text[..mid].TrimEnd() + dots, font).X <= width) low = mid;
            else high = mid - 1;
        }
        return low == 0 ? dots : text[..low].TrimEnd() + dots;
    }

    /// <summary>The same as <see cref="Ellipsise"/>, its arguments in another order.</summary>
    public static string Truncate(string text, TVFont font, float width) => Ellipsise(text, width, font);

    /// <summary>The lines the text breaks into at this element's width.</summary>
    public List<string> Lines()
    {
        string text = Text;
        var font = Font;
        var lines = new List<string>();
        float width = base.GetSize().X;
        foreach (var paragraph in text.Replace("\r\n", "\n").Split('\n'))
        {
            if (!WordWrap || width <= 0)
            {
                lines.Add(paragraph);
                continue;
            }
            var words = paragraph.Split(' ');
            string line = "";
            foreach (var word in words)
            {
                string attempt = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && Measure(attempt, font).X > width)
                {
                    lines.Add(line);
                    line = word;
                }
                else
                {
                    line = attempt;
                }
            }
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>The room the text takes, wrapped to the element's width when it wraps.</summary>
    public Vector2 CalculatedSize()
    {
        var font = Font;
        float lineHeight = StaticResources.FontManager.LineHeight(font);
        float width = 0;
        var lines = Lines();
        foreach (var line in lines) width = Math.Max(width, Measure(line, font).X);
        return new Vector2(width, lineHeight * lines.Count);
    }

    public override TVVector GetSize()
    {
        if (!HasTrait<SizeTrait>()) return new TVVector(CalculatedSize());
        var size = base.GetSize();
        // Given a width and no height, wrapped text takes the height of its lines.
        return WordWrap && size.X > 0 && size.Y <= 0 ? new TVVector(size.X, CalculatedSize().Y) : size;
    }

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var font = Font;
        var sprite = StaticResources.FontManager.Get(font);
        var bounds = Bounds;
        if (sprite != null && Text.Length > 0)
        {
            var lines = Lines();
            float lineHeight = StaticResources.FontManager.LineHeight(font);
            float total = lineHeight * lines.Count;
            var vertical = FindTrait<VerticalAlignmentTrait>()?.Value()?.Alignment ?? VerticalAlignment.Top;
            var horizontal = FindTrait<HorizontalAlignmentTrait>()?.Value()?.Alignment ?? HorizontalAlignment.Left;
            float y = vertical switch
            {
                VerticalAlignment.Center => bounds.Y + (bounds.Height - total) / 2f,
                VerticalAlignment.Bottom => bounds.Bottom - total,
                _ => bounds.Y,
            };
            var colour = Colour;
            bool clip = ClipRectOverride.HasValue;
            if (clip) draw.PushClip(ClipRectOverride.Value);
            foreach (var line in lines)
            {
                float w = Measure(line, font).X;
                float x = horizontal switch
                {
                    HorizontalAlignment.Center => bounds.X + (bounds.Width - w) / 2f,
                    HorizontalAlignment.Right => bounds.Right - w,
                    _ => bounds.X,
                };
                draw.DrawText(sprite, UIFont.WithoutIcons(line), new Vector2(MathF.Round(x * draw.RenderScale) / draw.RenderScale, MathF.Round(y * draw.RenderScale) / draw.RenderScale), colour);
                y += lineHeight;
            }
            if (clip) draw.PopClip();
        }
        DrawChildren();
    }
}
