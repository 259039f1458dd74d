using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>
/// The one tooltip: a small box of wrapped text near the pointer, shown by <see cref="Show"/> or by
/// hovering an element it was attached to, and hidden when the pointer leaves.
/// </summary>
public sealed class TooltipElement : Element
{
    private const float MaxWidth = 320f;
    private const float Pad = 8f;

    private static TooltipElement current;

    private readonly TextElement label;

    private TooltipElement(string text)
    {
        Depth = 999_999;
        label = new TextElement { WordWrap = true };
        label.Set<FontTrait>(StaticResources.Theme.UiFontSmall);
        label.Set<ForegroundColorTrait>(new TVColor(() => StaticResources.Theme.BodyText));
        label.Set<PositionTrait>(new TVVector(Pad, Pad));
        AddChild(label, "text");
        Text = text;
    }

    public string Text
    {
        get => label.Text;
        set
        {
            label.Set<SizeTrait>(new TVVector(MaxWidth, 20));
            label.Text = value ?? "";
            var size = label.CalculatedSize();
            label.Set<SizeTrait>(new TVVector(Math.Min(MaxWidth, size.X + 1), size.Y));
            Set<SizeTrait>(new TVVector(Math.Min(MaxWidth, size.X + 1) + Pad * 2, size.Y + Pad * 2));
        }
    }

    /// <summary>Where the tooltip was last drawn, in window pixels.</summary>
    public Rectangle DrawnBounds { get; private set; }

    /// <summary>Whether this is the tooltip on screen now.</summary>
    public bool IsShowing => ReferenceEquals(current, this) && !IsKilled && Parent != null;

    /// <summary>Shows <paramref name="text"/> beside <paramref name="at"/> (window coordinates), replacing any other tooltip.</summary>
    public static void Show(string text, Vector2 at)
    {
        var root = StaticResources.RootWindow;
        if (root == null || string.IsNullOrWhiteSpace(text)) return;
        if (current == null || current.IsKilled || current.Parent == null)
        {
            current = new TooltipElement(text);
            root.AddChild(current, "tooltip");
        }
        else
        {
            current.Text = text;
        }
        var size = current.GetSize();
        var window = root.GetSize();
        float x = Math.Clamp(at.X + 14, 0, Math.Max(0, window.X - size.X));
        float y = at.Y + 20 + size.Y > window.Y ? at.Y - size.Y - 6 : at.Y + 20;
        current.Set<PositionTrait>(new TVVector(x, Math.Max(0, y)));
    }

    public static void Hide()
    {
        current?.Kill();
        current = null;
    }

    /// <summary>Shows <paramref name="text"/> while the pointer is over <paramref name="element"/>.</summary>
    public static void Attach(Element element, string text) => Attach(element, () => text);

    /// <summary>Shows what <paramref name="text"/> gives, read each time the pointer comes over <paramref name="element"/>.</summary>
    public static void Attach(Element element, Func<string> text)
    {
        if (element == null) return;
        var enter = element.ElementTrait<OnEnterTrait>();
        var exit = element.ElementTrait<OnExitTrait>();
        var previousEnter = enter.Value();
        var previousExit = exit.Value();
        enter.Set(new TVEvent<ClickEventArgs>(args =>
        {
            previousEnter?.Invoke(args);
            Show(text?.Invoke(), args.GlobalMousePosition.AsXna);
        }));
        exit.Set(new TVEvent<ClickEventArgs>(args =>
        {
            previousExit?.Invoke(args);
            Hide();
        }));
    }

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        var b = Bounds;
        DrawnBounds = new Rectangle((int)b.X, (int)b.Y, (int)b.Width, (int)b.Height);
        draw.DrawRoundedRectangle(b, 4, StaticResources.Theme.SurfaceBorder);
        draw.DrawRoundedRectangle(new RectangleF(b.X + 1, b.Y + 1, b.Width - 2, b.Height - 2), 3, StaticResources.Theme.SurfaceRaised);
        DrawChildren();
    }
}
