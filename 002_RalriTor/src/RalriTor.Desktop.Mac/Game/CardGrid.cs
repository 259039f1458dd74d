using System;
using System.Collections.Generic;
using System.Linq;
using GustUI;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RalriTor;

/// <summary>The shape of a grid's card grid — pure arithmetic, no GUI, so it's testable and identical everywhere.</summary>
internal readonly struct CardGridLayout
{
    /// <summary>Fixed width:height ratio of the art panel — 5:7.</summary>
    public const float ArtRatio = 5f / 7f;

    public CardGridLayout(float width, int columns, float pad = 24f, float gap = 12f, float rowGap = 10f,
        float captionHeight = 0f)
    {
        Width = width;
        // At least one column, so CardWidth and the row arithmetic never divide by zero.
        Columns = Math.Max(1, columns);
        Pad = pad;
        Gap = gap;
        RowGap = rowGap;
        // A caption band below the art panel; 0 keeps the name overlaid on the art.
        CaptionHeight = Math.Max(0f, captionHeight);
    }

    /// <summary>The layout whose cards come out about <paramref name="target"/> wide at this width, with at least
    /// two columns.</summary>
    public static CardGridLayout ForWidth(float width, float target = 150f, float pad = 12f, float gap = 12f,
        float captionHeight = 0f)
    {
        // Floor of how many target-wide cards fit between the pads, counting one gap fewer than
        // cards. For example, width 800, pad 12, gap 12, target 150 gives (800 - 24 + 12) / 162 =
        // 4.86, so 4 columns. Row gap keeps the constructor's default.
        int columns = (int)Math.Floor((width - pad * 2f + gap) / (target + gap));
        return new CardGridLayout(width, Math.Max(2, columns), pad, gap, captionHeight: captionHeight);
    }

    /// <summary>The art panel's height for a given card width, at <see cref="ArtRatio"/>.</summary>
    public static float HeightFor(float width) => width / ArtRatio;

    public float Width { get; }
    public int Columns { get; }
    public float Pad { get; }
    public float Gap { get; }
    public float RowGap { get; }

    /// <summary>The caption band under the art (0 = the name overlaid in a band at the art's bottom).</summary>
    public float CaptionHeight { get; }

    /// <summary>
    /// Pads on both sides plus one gap between each pair of columns. For example, width 800, pad
    /// 12, gap 12, 4 columns gives (800 - 24 - 36) / 4 = 185.
    /// </summary>
    public float CardWidth => (Width - Pad * 2f - Gap * (Columns - 1)) / Columns;

    /// <summary>The art panel — fixed at <see cref="ArtRatio"/> of the card width.</summary>
    public float ArtHeight => CardWidth / ArtRatio;

    /// <summary>A card's full height: art panel plus caption band.</summary>
    public float CardHeight => ArtHeight + CaptionHeight;
}

/// <summary>
/// A grid of item-art cards: an art panel in the item's stable tile colour, the name either in a band over the
/// art's foot or in a caption below it, a status badge, an optional star rating and preview button. Cards with
/// artwork (by product or by URL) show it once it is loaded; the rest show a drawn glyph on the same tile. Returns
/// one element holding a card per spec, placed from the top-left of a container of the returned height.
/// </summary>
internal static class CardGrid
{
    /// <summary>The scrim band at the art's bottom, with the name laid over it.</summary>
    public const float NameBand = 26f;

    public enum CardKind
    {
        Recent,
        Template,
        Demo,
        CloudDemo,
        Import,
    }

    public sealed class CardSpec
    {
        public string Key = "";
        public CardKind Kind;
        public Guid ProductId;

        /// <summary>An item artwork URL (catalog cards); empty = none.</summary>
        public string ArtUrl = "";

        public string Title = "";
        public string Subtitle = "";
        public string? Badge;
        public Color? BadgeTint;

        /// <summary>The average rating; shown with <see cref="RatingCount"/> when that is above zero.</summary>
        public double Rating;

        public int RatingCount;

        /// <summary>Dims the card (a locked tier — ghost, not missing).</summary>
        public float Opacity = 1f;

        public Action? OnClick;

        /// <summary>The preview's audio URL, played by the card's preview button.</summary>
        public Func<string>? PreviewUrl;

        /// <summary>Hover tooltip, beyond the title and subtitle already shown.</summary>
        public string? Note;
    }

    // Layering inside the art panel: art, then caption and badges, then the hover veil.
    private const int ArtDepth = 0;
    private const int CaptionDepth = 1;
    private const int VeilDepth = 2;

    // Built fresh on each use, so it follows the current theme's symbol font.
    private static TVFont GlyphFont => new TVFont
    {
        Family = StaticResources.Theme.SymbolFont.Family,
        Size = 34f,
        Border = 0,
    };
    private static Color HoverVeil => WelcomeScreen.Wash(36);

    public static Element Build(IEnumerable<CardSpec> specs, CardGridLayout layout)
    {
        // Materialised once, because the count and indexing both need it.
        var list = specs.ToList();
        // Ceiling division, e.g. 7 cards in 3 columns gives (7 + 2) / 3 = 3 rows.
        int rows = (list.Count + layout.Columns - 1) / layout.Columns;
        float cardHeight = layout.CardHeight;
        // No cards gives zero rows and a height of 0 rather than -RowGap. This must stay in step
        // with HeightFor.
        float height = rows == 0 ? 0f : rows * cardHeight + (rows - 1) * layout.RowGap;

        var grid = new FilledRectangleElement(0, 0, (int)layout.Width, (int)height, new TVFillSolidColor(Color.Transparent));
        for (int i = 0; i < list.Count; i++)
        {
            var card = Card(list[i], layout);
            // Card i goes to column i % Columns and row i / Columns, e.g. i = 5 in 3 columns is
            // column 2, row 1. Pad applies only horizontally; the first row starts at y = 0.
            card.Set<PositionTrait>(new TVVector(
                layout.Pad + (i % layout.Columns) * (layout.CardWidth + layout.Gap),
                (i / layout.Columns) * (cardHeight + layout.RowGap)), "Build");
            grid.AddChild(card, $"card-{list[i].Key}");
        }
        return grid;
    }

    /// <summary>The height <see cref="Build"/> gives a grid of <paramref name="cardCount"/> cards.</summary>
    public static float HeightFor(int cardCount, CardGridLayout layout)
    {
        // Same row arithmetic as Build; callers size containers from this, so the two must agree.
        int rows = (cardCount + layout.Columns - 1) / layout.Columns;
        return rows == 0 ? 0f : rows * layout.CardHeight + (rows - 1) * layout.RowGap;
    }

    private static Element Card(CardSpec spec, CardGridLayout layout)
    {
        // The glyph centres above the name band; there is none on the art when the caption sits below.
        float cardWidth = layout.CardWidth, artHeight = layout.ArtHeight, band = layout.CaptionHeight > 0 ? 0f : NameBand;

        // The card is a transparent, full-size parent that takes the mouse events; the art and everything else
        // are its children.
        var card = new FilledRectangleElement(0, 0, (int)cardWidth, (int)layout.CardHeight, new TVFillSolidColor(Color.Transparent));

        var color = Data.PackArt.TileColour(spec.Key, 0.42f);
        var art = new FilledRectangleElement(0, 0, (int)cardWidth, (int)artHeight, new TVFillSolidColor(color));
        card.AddChild(art, "art");

        // Until the artwork arrives: a drawn glyph, so every source still looks like the rest (the logomark for
        // recent projects).
        Element hint;
        if (spec.Kind == CardKind.Recent)
        {
            var mark = LogoMark.Still(40);
            mark.Depth = ArtDepth;
            // The 40px mark is centred horizontally and vertically within the art above the name
            // band.
            mark.Set<PositionTrait>(new TVVector((cardWidth - 40f) / 2f, (artHeight - band) / 2f - 20f), "Card");
            mark.Set<SizeTrait>(new TVVector(40f, 40f), "Card");
            hint = mark;
        }
        else
        {
            var glyph = new TextElement { WordWrap = false, Depth = ArtDepth };
            // Minus half the 38px height, so the glyph centres on the same point as the logomark.
            glyph.Set<PositionTrait>(new TVVector(0, (artHeight - band) / 2f - 19f), nameof(Card));
            glyph.Set<SizeTrait>(new TVVector(cardWidth, 38f), nameof(Card));
            glyph.Set<FontTrait>(GlyphFont, nameof(Card));
            glyph.Set<ForegroundColorTrait>(new TVColor(Color.White * 0.62f), nameof(Card));
            glyph.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center }, nameof(Card));
            glyph.Set<TextTrait>(new TVText(GlyphFor(spec.Kind)), nameof(Card));
            hint = glyph;
        }

        art.AddChild(hint, "glyph");

        // When a ProductId is set it takes precedence and ArtUrl is ignored.
        if (spec.ProductId != Guid.Empty || !string.IsNullOrWhiteSpace(spec.ArtUrl))
        {
            // A product cover, or a catalog ArtUrl — the hint is hidden when it lands.
            void ShowArt(Texture2D texture)
            {
                var image = new ImageElement(texture, ImageScaleMode.Fill) { Depth = ArtDepth };
                image.Set<PositionTrait>(new TVVector(0, 0), nameof(Card));
                image.Set<SizeTrait>(new TVVector(cardWidth, artHeight), nameof(Card));
                art.AddChild(image, "cover");
                // The hint is hidden rather than removed, so it stays in the tree under the cover.
                hint.Opacity = 0f;
            }

            if (spec.ProductId != Guid.Empty) Data.PackArt.Request(spec.ProductId, ShowArt);
            else Data.PackArt.RequestUrl(spec.ArtUrl, ShowArt);
        }

        // In caption-below mode the badge lives in the caption strip, so AddBadge is skipped.
        if (layout.CaptionHeight > 0) AddCaptionBelow(card, spec, cardWidth, artHeight, layout.CaptionHeight);
        else
        {
            AddCaption(art, spec, cardWidth, artHeight); // the name overlaid, on top of the scrim, at the foot
            AddBadge(art, spec, cardWidth);              // and the corner chip at the head
        }
        // band is 0 in caption-below mode, so the stars then sit at the art's bottom.
        AddStars(art, spec, cardWidth, artHeight, band);
        AddPreviewButton(art, spec, cardWidth, artHeight);

        var veil = new FilledRectangleElement(0, 0, (int)cardWidth, (int)artHeight, new TVFillSolidColor(Color.Transparent)) { Depth = VeilDepth };
        art.AddChild(veil, "veil");

        // The colour is read through a delegate, so a hovered veil follows theme changes.
        card.AddTrait<OnEnterTrait>().Set(new TVEvent<ClickEventArgs>(_ =>
            veil.Set<BackgroundFillTrait>(new TVFillSolidColor(() => HoverVeil), nameof(Card))));

        // A click needs both the press and the release inside the card. Leaving the card clears
        // the flag, so pressing, dragging out and releasing back inside does not fire OnClick.
        bool pressed = false;
        card.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => pressed = true));
        card.ElementTrait<OnExitTrait>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            pressed = false;
            veil.Set<BackgroundFillTrait>(new TVFillSolidColor(Color.Transparent), nameof(Card));
        }));
        card.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            if (!pressed) return;
            pressed = false;
            spec.OnClick?.Invoke();
        }));

        // The full name too — the band cannot fit every one.
        TooltipElement.Attach(card, spec.Title +
            (string.IsNullOrEmpty(spec.Subtitle) ? "" : " - " + spec.Subtitle) +
            (string.IsNullOrEmpty(spec.Note) ? "" : "\n" + spec.Note));

        // Only set below 1, so values of 1 or more leave the card's own opacity untouched.
        if (spec.Opacity < 1f) card.Opacity = spec.Opacity;
        return card;
    }

    // The caption-below variant: the name in a strip under the art, the badge on the strip's right.
    private static void AddCaptionBelow(Element card, CardSpec spec, float cardWidth, float artHeight, float captionHeight)
    {
        var band = new FilledRectangleElement(0, (int)artHeight, (int)cardWidth, (int)captionHeight, new TVFillSolidColor(() => StaticResources.Theme.SurfaceRaised));
        card.AddChild(band, "caption");

        float chip = 0f;
        if (!string.IsNullOrEmpty(spec.Badge))
        {
            // The chip is the badge text plus 8px; the title's width is reduced by it.
            chip = TextElement.Measure(spec.Badge, StaticResources.Theme.UiFontSmall).X + 8f;
            var tag = new TextElement { WordWrap = false };
            tag.Set<PositionTrait>(new TVVector(cardWidth - chip - 6f, 5f), nameof(AddCaptionBelow));
            tag.Set<SizeTrait>(new TVVector(chip, 16f), nameof(AddCaptionBelow));
            tag.Set<FontTrait>(StaticResources.Theme.UiFontSmall, nameof(AddCaptionBelow));
            tag.Set<ForegroundColorTrait>(new TVColor(() => spec.BadgeTint ?? StaticResources.Theme.SecondaryText), nameof(AddCaptionBelow));
            tag.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Right }, nameof(AddCaptionBelow));
            tag.Set<TextTrait>(new TVText(spec.Badge), nameof(AddCaptionBelow));
            band.AddChild(tag, "badge");
        }

        var font = StaticResources.Theme.UiFontSmall;

        // The title starts at x = 6 and the badge ends 6 from the right, so this leaves a 2px gap
        // before the badge. It never drops below 24. For example, card 185 wide with a 40px chip
        // gives 131.
        float titleMax = Math.Max(24f, cardWidth - chip - 14f);
        var title = new TextElement { WordWrap = false };
        title.Set<PositionTrait>(new TVVector(6f, 5f), nameof(AddCaptionBelow));
        title.Set<SizeTrait>(new TVVector(titleMax, 16f), nameof(AddCaptionBelow));
        title.Set<FontTrait>(font, nameof(AddCaptionBelow));
        title.Set<ForegroundColorTrait>(new TVColor(() => StaticResources.Theme.BodyText), nameof(AddCaptionBelow));
        title.Set<TextTrait>(new TVText(TextElement.Ellipsise(spec.Title, titleMax, font)), nameof(AddCaptionBelow));
        band.AddChild(title, "title");

        // The subtitle rides the caption's tooltip, beside the name.
        if (!string.IsNullOrWhiteSpace(spec.Subtitle))
            TooltipElement.Attach(band, spec.Title + " — " + spec.Subtitle + (string.IsNullOrEmpty(spec.Note) ? "" : "\n" + spec.Note));
    }

    // The bottom name-bar: a 26px scrim with the name on it.
    private static void AddCaption(Element art, CardSpec spec, float cardWidth, float artHeight)
    {
        var scrim = new FilledRectangleElement(0, (int)(artHeight - NameBand), (int)cardWidth, (int)NameBand,
            new TVFillSolidColor(Color.Black * 0.62f)) { Depth = CaptionDepth };
        art.AddChild(scrim, "scrim");

        // The name, four pixels below the scrim's top edge.
        var caption = new TextElement { WordWrap = false, Depth = CaptionDepth };
        caption.Set<PositionTrait>(new TVVector(6f, (artHeight - NameBand) + 4f), nameof(AddCaption));
        caption.Set<SizeTrait>(new TVVector(cardWidth - 12f, 18f), nameof(AddCaption));
        caption.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, nameof(AddCaption));
        caption.Set<ForegroundColorTrait>(new TVColor(Color.White), nameof(AddCaption));
        caption.Set<TextTrait>(new TVText(TextElement.Ellipsise(spec.Title, cardWidth - 12f, StaticResources.Theme.UiFont)), nameof(AddCaption));
        art.AddChild(caption, "title");
    }

    // The card's preview button: a square control on the art's bottom right, above the name band.
    private static void AddPreviewButton(Element art, CardSpec spec, float cardWidth, float artHeight)
    {
        if (spec.PreviewUrl == null) return;
        var button = PreviewPlayButton.Icon("card/" + spec.Key, spec.PreviewUrl, "Hear a preview of " + spec.Title, NameBand);
        // Depth 3 sits above the veil (2), so the hover veil never covers the preview button.
        button.Depth = ArtDepth + 3;
        // The button is NameBand square, placed one band above the name band with a 6px margin.
        // For example, art height 259 puts its top at 259 - 26 - 26 - 6 = 201. It keeps this spot
        // even when the caption sits below the art.
        button.Set<PositionTrait>(new TVVector(cardWidth - NameBand - 6f, artHeight - NameBand - NameBand - 6f), nameof(AddPreviewButton));
        art.AddChild(button, "preview");
    }

    // The star rating + count, bottom-left of the art above the name band — over the art, so a dark scrim behind it.
    private static void AddStars(Element art, CardSpec spec, float cardWidth, float artHeight, float band)
    {
        // Nothing is drawn, not even a scrim, for an unrated item.
        if (spec.RatingCount <= 0) return;
        const float star = 9f;
        float stars = StarRatingElement.WidthFor(star);
        float count = TextElement.Measure("(" + spec.RatingCount + ")", StaticResources.Theme.UiFontSmall).X;
        // The star row sits 6px above the name band, or above the art's bottom when there is no
        // band.
        float y = artHeight - band - star - 6f;

        // The scrim extends 2px past the stars and count on each side: from x = 2 to 12px beyond
        // their combined width, and 15px tall.
        var scrim = new FilledRectangleElement(2, (int)(y - 2f), (int)(stars + count + 12f), (int)(star + 6f),
            new TVFillSolidColor(Color.Black * 0.55f)) { Depth = CaptionDepth };
        art.AddChild(scrim, "starsScrim");

        var stack = new StarRatingElement { Value = Selbevex.Core.ProductReviews.Stars(spec.Rating), StarPixels = star, Depth = CaptionDepth,
            EmptyColor = new Color(255, 255, 255, 70) };
        stack.Set<PositionTrait>(new TVVector(5f, y), nameof(AddStars));
        stack.Set<SizeTrait>(new TVVector(stars, star), nameof(AddStars));
        art.AddChild(stack, "stars");

        var number = new TextElement { WordWrap = false, Depth = CaptionDepth };
        // The count starts 4px after the star row, which begins at x = 5, and is raised 3px to
        // line up with the stars.
        number.Set<PositionTrait>(new TVVector(stars + star, y - 3f), nameof(AddStars));
        number.Set<SizeTrait>(new TVVector(count + 4f, 16f), nameof(AddStars));
        number.Set<FontTrait>(StaticResources.Theme.UiFontSmall, nameof(AddStars));
        number.Set<ForegroundColorTrait>(new TVColor(Color.White * 0.85f), nameof(AddStars));
        number.Set<TextTrait>(new TVText("(" + spec.RatingCount + ")"), nameof(AddStars));
        art.AddChild(number, "starsCount");
    }

    // The status badge on its backing colour (black at 0.72 unless tinted, its edge at 45% of the tint).
    private static void AddBadge(Element art, CardSpec spec, float cardWidth)
    {
        if (string.IsNullOrEmpty(spec.Badge))
        {
            return;
        }
        var font = StaticResources.Theme.UiFontSmall;
        // Clamped to card width minus 8 so the chip, drawn 4px from the right, never passes the
        // left edge.
        float chip = Math.Min(cardWidth - 8f, TextElement.Measure(spec.Badge, font).X + 12f);
        var tint = spec.BadgeTint ?? Color.Black * 0.72f;
        art.AddChild(new FilledRectangleElement((int)(cardWidth - chip - 4f), 4, (int)chip, 18,
            new TVFillRoundedColor { Color = tint, Radius = 0, BorderColor = Edge(tint), BorderSize = 1 }) { Depth = CaptionDepth }, "badgeChip");

        var chipText = new TextElement { WordWrap = false, Depth = CaptionDepth };
        chipText.Set<PositionTrait>(new TVVector(cardWidth - chip - 4f, 5f), nameof(AddBadge));
        chipText.Set<SizeTrait>(new TVVector(chip, 16f), nameof(AddBadge));
        chipText.Set<FontTrait>(font, nameof(AddBadge));
        chipText.Set<ForegroundColorTrait>(new TVColor(Color.White), nameof(AddBadge));
        chipText.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center }, nameof(AddBadge));
        chipText.Set<TextTrait>(new TVText(spec.Badge), nameof(AddBadge));
        art.AddChild(chipText, "badge");
    }

    /// <summary>
    /// Darkens each colour channel to 45%, truncating, and keeps alpha. For example, (200, 100, 0)
    /// becomes (90, 45, 0).
    /// </summary>
    private static Color Edge(Color tint) => new Color((byte)(tint.R * 0.45f), (byte)(tint.G * 0.45f), (byte)(tint.B * 0.45f), tint.A);

    /// <summary>
    /// Demo and any unlisted kind fall to the play glyph.
    /// </summary>
    private static string GlyphFor(CardKind kind) => kind switch
    {
        CardKind.Recent => UIFont.Icon(UIFont.Symbol.Bookmark1),
        CardKind.Template => UIFont.Icon(UIFont.Symbol.Add),
        CardKind.CloudDemo => UIFont.Icon(UIFont.Symbol.Download1),
        CardKind.Import => UIFont.Icon(UIFont.Symbol.Music),
        _ => UIFont.Icon(UIFont.Symbol.Play),
    };
}
