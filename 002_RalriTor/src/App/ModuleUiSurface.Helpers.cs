using System;
using System.Collections.Generic;
using System.Linq;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor;

public sealed partial class ModuleUiSurface
{
    /// <summary>A length of the authored panel in canvas pixels at the current <see cref="Scale"/>.</summary>
    private int S(float designPixels)
    {
        int scaled = (int)MathF.Round(designPixels * Scale);
        return designPixels > 0 ? Math.Max(1, scaled) : scaled;
    }

    /// <summary>A one-line text element of the given width, its height that of one row of the font.</summary>
    private static TextElement Text(string text, TVFont font, Func<Color> colour, float width)
    {
        var element = new TextElement();
        element.Set<FontTrait>(font);
        element.Set<ForegroundColorTrait>(new TVColor(colour));
        element.Set<TextTrait>(new TVText(text ?? ""));
        element.Set<SizeTrait>(new TVVector(Math.Max(1f, width), TextRowHeight(font)));
        return element;
    }

    /// <summary>A one-line text element in a fixed colour.</summary>
    private static TextElement Text(string text, TVFont font, Color colour, float width)
        => Text(text, font, () => colour, width);

    /// <summary>
    /// An authored colour: a theme token (the name of one of the theme's colours) or a hex literal;
    /// <paramref name="fallback"/> when the text is empty or reads as neither.
    /// </summary>
    private static Color Colour(string? text, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return fallback;
        }
        if (TryThemeToken(text, out var themed))
        {
            return themed;
        }
        return FromRgba(ModuleUiMath.ParseColor(text, ToRgba(fallback)));
    }

    /// <summary>The colour <paramref name="amount"/> of the way from <paramref name="from"/> to <paramref name="to"/>.</summary>
    private static Color Blend(Color from, Color to, float amount) => Color.Lerp(from, to, Math.Clamp(amount, 0f, 1f));

    /// <summary>A colour from its packed 0xRRGGBBAA form.</summary>
    internal static Color FromRgba(uint rgba)
        => new((int)(rgba >> 24) & 0xFF, (int)(rgba >> 16) & 0xFF, (int)(rgba >> 8) & 0xFF, (int)rgba & 0xFF);

    /// <summary>A colour packed as 0xRRGGBBAA.</summary>
    internal static uint ToRgba(Color colour)
        => ((uint)colour.R << 24) | ((uint)colour.G << 16) | ((uint)colour.B << 8) | colour.A;

    /// <summary>
    /// Reads a theme token: the name of one of the current theme's colours (for instance "SurfacePanel"),
    /// with or without a leading '$'. False for anything else, hex literals included.
    /// </summary>
    private static bool TryThemeToken(string? token, out Color colour)
    {
        colour = default;
        var theme = StaticResources.Theme;
        if (string.IsNullOrWhiteSpace(token) || theme is null)
        {
            return false;
        }
        string name = token.Trim().TrimStart('$');
        var property = theme.GetType().GetProperty(name,
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
        if (property is null || property.PropertyType != typeof(Color) || property.GetIndexParameters().Length > 0)
        {
            return false;
        }
        colour = (Color)property.GetValue(theme)!;
        return true;
    }

    /// <summary>
    /// Keeps a control on show but deaf to the pointer, for a panel that only previews: every pointer
    /// handler it and its children carry is replaced by one that does nothing.
    /// </summary>
    private static void MakeInert(Element element)
    {
        Silence<OnMousePress>(element);
        Silence<OnMouseRelease>(element);
        Silence<OnMouseButtonHeldDown>(element);
        Silence<OnDoubleClickTrait>(element);
        Silence<OnRightClickTrait>(element);
        Silence<OnRightMousePress>(element);
        Silence<OnRightMouseRelease>(element);
        Silence<OnScrollWheelChanged>(element);
        foreach (var child in element.Children.Items.ToList())
        {
            MakeInert(child);
        }
    }

    private static void Silence<T>(Element element) where T : Trait, new()
    {
        if (!element.HasTrait<T>())
        {
            return;
        }
        TraitValue nothing = typeof(T) == typeof(OnScrollWheelChanged)
            ? new TVEvent<ScrollEventArgs>(_ => { })
            : new TVEvent<ClickEventArgs>(_ => { });
        element.ElementTrait<T>().SetValue(nothing);
    }

    /// <summary>The author's tooltip when the spec has one, else the control's own.</summary>
    private static string Hint(UiElementSpec spec, string fallback)
        => string.IsNullOrWhiteSpace(spec.Tooltip) ? fallback : spec.Tooltip;

    /// <summary>For a control that shows no live value: the engine's report is dropped.</summary>
    private static void IgnoreLiveValue(float? live)
    {
    }

    /// <summary>
    /// A key that changes whenever a setting the module's display draws from changes: every port of the
    /// module's type, read through <paramref name="port"/> (which may answer with the live value).
    /// </summary>
    private static string SettingsKey(ModuleInstance core, Func<string, float> port)
    {
        var definition = ModuleRegistry.Find(core.ModuleTypeId);
        IEnumerable<string> ids = definition is not null
            ? definition.Ports.Select(p => p.Id)
            : core.Params.Keys.OrderBy(k => k, StringComparer.Ordinal);
        return core.ModuleTypeId + ":" + string.Join("|", ids.Select(id =>
            port(id).ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>A caption on <paramref name="parent"/> in the small font, placed and aligned (left unless told).</summary>
    private TextElement Caption(Element parent, string key, string text, Color colour, int x, int y, int width,
        HorizontalAlignment alignment = HorizontalAlignment.Left)
    {
        var caption = Text(text, fontSmall, colour, width);
        caption.Set<PositionTrait>(new TVVector(x, y));
        caption.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = alignment });
        parent.AddChild(caption, key);
        return caption;
    }

    /// <summary>
    /// The dark well a utility display (meter, scope, preview) draws in: the spec's fill, else the
    /// theme's meter well, edged in the theme's border, added to the canvas.
    /// </summary>
    private FilledRectangleElement UtilityWell(UiElementSpec spec, int x, int y, int w, int h, string key)
    {
        var theme = StaticResources.Theme;
        var plate = new FilledRectangleElement(x, y, w, h,
            new TVFillRoundedColor(Colour(spec.FillColor, theme.MeterWell), Math.Max(2, S(4)), theme.SurfaceBorder, 1));
        plate.ClipChildren = true;
        Canvas.AddChild(plate, key + "-" + spec.Id);
        return plate;
    }

    /// <summary>
    /// The pill that says a display has nothing live to show (transport stopped, taps not running). The
    /// caller hides it while live data arrives. At the top of <paramref name="parent"/>, else centred in it.
    /// </summary>
    private Element NotLivePill(Element parent, string text, int w, bool atTop)
    {
        var theme = StaticResources.Theme;
        int pillW = Math.Min(Math.Max(S(40), w - S(16)),
            (int)TextElement.Measure(text, fontSmall).X + S(16));
        int pillH = TextRowHeight(fontSmall) + S(4);
        float parentH = parent.GetSize().Y;
        int top = atTop ? S(6) : Math.Max(0, (int)(parentH - pillH) / 2);
        var pill = new FilledRectangleElement((w - pillW) / 2f, top, pillW, pillH,
            new TVFillRoundedColor(theme.SurfacePanel * 0.92f, pillH / 2f, theme.SurfaceBorder, 1));
        pill.Depth = 1000;
        var caption = Text(text, fontSmall, () => StaticResources.Theme.SecondaryText, pillW);
        caption.Set<PositionTrait>(new TVVector(0, S(2)));
        caption.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
        pill.AddChild(caption, "text");
        parent.AddChild(pill, "not-live");
        return pill;
    }

    /// <summary>
    /// Sends the next controls into <paramref name="spec"/>'s own scrolling viewport (made once per spec,
    /// placed at the spec's bounds, its content in local coordinates), or back onto the panel with null.
    /// </summary>
    private void EnterHost(UiElementSpec? spec)
    {
        if (spec is null || root is null)
        {
            currentHost = null;
            hostOriginX = 0;
            hostOriginY = 0;
            return;
        }
        if (!viewports.TryGetValue(spec.Id, out var viewport))
        {
            viewport = new VerticalScrollElement();
            viewport.Set<PositionTrait>(new TVVector(S(spec.X), S(spec.Y)));
            viewport.Set<SizeTrait>(new TVVector(Math.Max(1, S(spec.Width)), Math.Max(1, S(spec.Height))));
            root.AddChild(viewport, "viewport-" + spec.Id);
            viewports[spec.Id] = viewport;
        }
        currentHost = viewport;
        hostOriginX = S(spec.X);
        hostOriginY = S(spec.Y);
    }

    /// <summary>The fonts at the current <see cref="Scale"/>, never smaller than <see cref="MinFontSize"/>.</summary>
    private void ScaleFonts()
    {
        fontSmall = Scaled(baseFontSmall);
        fontBody = Scaled(baseFontBody);
        fontTitle = Scaled(baseFontTitle);
    }

    private TVFont Scaled(TVFont font) => new()
    {
        Family = font.Family,
        Size = Math.Max(MinFontSize, font.Size * Scale),
        Border = font.Border,
    };

    /// <summary>The body font shrunk until one row of it fits <paramref name="height"/> pixels.</summary>
    private TVFont FitFont(int height)
    {
        var font = fontBody;
        while (font.Size > MinFontSize && TextRowHeight(font) > height)
        {
            font = new TVFont { Family = font.Family, Size = Math.Max(MinFontSize, font.Size - 1f), Border = font.Border };
        }
        return font;
    }

    /// <summary>A knob turned to <paramref name="normalized"/>: writes the value it stands for (not while syncing).</summary>
    private void CommitKnob(ControlBinding binding, float span, float normalized)
    {
        if (syncing)
        {
            return;
        }
        binding.Write(binding.Desc.Min + normalized * span);
    }
}
