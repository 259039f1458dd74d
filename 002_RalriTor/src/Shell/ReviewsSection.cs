/*
 * Builds a fixed-width review panel that is shown at once with a loading line and filled later.
 * Build returns the box and starts FillAsync without awaiting it. FillAsync fetches a page of up
 * to Shown reviews, clears the inner stack, and then adds a star summary, one row per review, an
 * optional see-all link, an optional write link and an optional reason paragraph, adding up their
 * heights as it goes. Fit then sizes the box and stack to that total. The write link hands
 * WriteReviewModal a callback that reruns FillAsync, which refills the same box in place.
 */
using System;
using System.Threading.Tasks;
using Selbevex.Core;
using Selbevex.Services.Providers.SelbevexCentral;
using RalriTor.Data;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using UIColor = Microsoft.Xna.Framework.Color;

namespace RalriTor;

internal static class ReviewsSection
{
    /// <summary>
    /// Starting height of the box and the upper limit in Fit: content that adds up to more than
    /// this still leaves the box at this height.
    /// </summary>
    internal const float BoxHeight = 152;

    /// <summary>
    /// Lower limit in Fit, so a short offline message still gets a usable box.
    /// </summary>
    private const float MinBoxHeight = 46;
    /// <summary>
    /// Number of reviews asked for in one page.
    /// </summary>
    internal const int Shown = 3;
    /// <summary>
    /// Star size in pixels for the summary strip. The strip's star width comes from WidthFor and
    /// its height is this plus 2.
    /// </summary>
    private const float AggregateStars = 13;
    private const float ReviewStars = 10;
    /// <summary>
    /// Padding on every side of the stack. Text widths are width minus twice this, and the height
    /// total starts at twice this.
    /// </summary>
    private const float Inset = 8;
    private const float Spacing = 3;

    /// <summary>
    /// Read from the current theme on each access rather than stored.
    /// </summary>
    private static UIColor BodyText => StaticResources.Theme.BodyText;

    private static UIColor DimText => StaticResources.Theme.SecondaryText;

    private static readonly UIColor BadText = new(225, 120, 120);

    /// <summary>
    /// The box goes up with a loading line and is filled in once the reviews are back.
    /// </summary>
    internal static Element Build(float width, string? flc, string productName, int? version,
        Func<WindowElement?> host)
    {
        // Starts at the full BoxHeight. FillAsync later resizes it through Fit.
        FilledRectangleElement box = new(0, 0, (int)width, (int)BoxHeight,
            new TVFillRoundedColor
            {
                // Black at 20 %, with a faint hairline border.
                Color = new UIColor(0, 0, 0, 52),
                Radius = 0,
                BorderColor = StaticResources.Theme.SurfaceBorder * 0.8f,
                BorderSize = 1
            });

        VerticalStackElement inner = new() { Spacing = Spacing, Padding = Inset };
        inner.Set<PositionTrait>(new TVVector(0, 0));
        // The stack covers the whole box. Fit resizes both together so they stay the same size.
        inner.Set<SizeTrait>(new TVVector(width, BoxHeight));
        box.AddChild(inner, "reviewsBody");

        inner.AddChild(Line("Asking selbevex central what people make of it…", () => DimText, width - Inset * 2), "loading");
        // The task is discarded, so Build returns before any reviews arrive. Fetch errors are
        // caught inside FillAsync.
        _ = FillAsync(box, inner, width, flc, productName, version, host);
        return box;
    }

    private static async Task FillAsync(Element box, VerticalStackElement inner, float width,
        string? flc, string productName, int? version, Func<WindowElement?> host)
    {
        // A null page after the call marks failure and leads to the offline message.
        ProductReviewPage? page = null;
        try { page = await ModuleStoreClient.ReviewsAsync(flc, Shown); }
        catch (Exception exception) { Console.WriteLine($"[reviews] {flc}: {exception.Message}"); }

        // Detached while it was out: there is nothing to fill.
        if (inner.Parent is null)
            return;

        // Removes the loading line, or the old contents when this runs again after a review is
        // written.
        inner.ClearChildren();
        float textWidth = width - Inset * 2;
        // Each element added below adds its height, and every one after the summary also adds
        // Spacing. For example, a 20-pixel summary and one 18-pixel row give 16 + 20 + 18 + 3 =
        // 57.
        float used = Inset * 2;

        if (page is null)
        {
            Element quiet = Line("selbevex central could not be asked about reviews right now.", () => DimText, textWidth);
            inner.AddChild(quiet, "offline");
            Fit(box, inner, width, used + quiet.GetSize().Y);
            return;
        }

        // A missing rating is shown as average 0 with count 0.
        Element aggregate = Aggregate(page.Rating?.Average ?? 0, page.Rating?.Count ?? 0, textWidth);
        inner.AddChild(aggregate, "aggregate");
        used += aggregate.GetSize().Y;

        // A null review list is treated as empty.
        foreach (ProductReview review in page.Reviews ?? [])
        {
            Element line = ReviewLine(review, textWidth);
            // The key joins the user id and creation ticks, so two reviews by one user get
            // different keys.
            inner.AddChild(line, $"review-{review.UserId}{review.CreatedOn.Ticks}");
            used += line.GetSize().Y + Spacing;
        }

        // A null result means no see-all link. The inputs are the total count and the number of
        // reviews on this page.
        string? seeAll = ProductReviews.SeeAll(page.Rating?.Count ?? 0, page.Reviews?.Count ?? 0);
        if (seeAll is not null)
        {
            // A click opens the product page address through ServicesTab.OpenUrl.
            Element more = Link(seeAll, textWidth, () =>
                ServicesTab.OpenUrl(SelbevexCentralHosting.ProductPage(flc!)));
            inner.AddChild(more, "seeAll");
            used += more.GetSize().Y + Spacing;
        }

        // With no viewer, this passes false, false, false and a null reason.
        ReviewInvitation invitation = ProductReviews.Decide(page.Viewer != null, page.Viewer?.CanReview ?? false,
            page.Viewer?.Reviewed ?? false, page.Viewer?.Reason);
        if (invitation.CanWrite)
        {
            // host is called at click time, so the window is looked up then. The last argument
            // reruns FillAsync on the same box so a new review shows up.
            Element write = Link(invitation.Label + " →", textWidth, () =>
                WriteReviewModal.Show(host?.Invoke(), flc!, productName, version, page.Mine, () =>
                    _ = FillAsync(box, inner, width, flc, productName, version, host)));
            inner.AddChild(write, "write");
            used += write.GetSize().Y + Spacing;
        }

        if (invitation.Reason is not null)
        {
            // Wraps, unlike Line, so a long reason can span several lines.
            Element reason = Paragraph(invitation.Reason, () => DimText, textWidth);
            inner.AddChild(reason, "whyNot");
            used += reason.GetSize().Y + Spacing;
        }

        Fit(box, inner, width, used);
    }

    /// <summary>
    /// Sizes the box to what is there, kept between the minimum and the full box height.
    /// </summary>
    private static void Fit(Element box, VerticalStackElement inner, float width, float used)
    {
        // For example, used 200 gives 152 and used 30 gives 46.
        float height = Math.Clamp(used, MinBoxHeight, BoxHeight);
        box.Set<SizeTrait>(new TVVector(width, height));
        inner.Set<SizeTrait>(new TVVector(width, height));
    }

    /// <summary>
    /// The average as stars, with the summary text beside it.
    /// </summary>
    private static Element Aggregate(double average, int count, float width)
    {
        // A transparent 20-pixel strip. The stars and label are placed inside it by position.
        Element strip = new FilledRectangleElement(0, 0, (int)width, 20, new TVFillSolidColor(UIColor.Transparent));

        float starsWidth = StarRatingElement.WidthFor(AggregateStars);
        StarRatingElement stars = new() { Value = ProductReviews.Stars(average), StarPixels = AggregateStars };
        stars.Set<PositionTrait>(new TVVector(0, 2));
        stars.Set<SizeTrait>(new TVVector(starsWidth, AggregateStars + 2));
        strip.AddChild(stars, "stars");

        // The label gets the width left over after the stars and one Inset gap.
        TextElement label = Line(ProductReviews.Summary(average, count), () => BodyText,
            width - starsWidth - Inset, StaticResources.Theme.UiFontSecondary);
        label.Set<PositionTrait>(new TVVector(starsWidth + Inset, 0));
        strip.AddChild(label, "label");
        return strip;
    }

    private static Element ReviewLine(ProductReview review, float width)
    {
        // A transparent 18-pixel row holding small stars and a one-line label.
        Element line = new FilledRectangleElement(0, 0, (int)width, 18, new TVFillSolidColor(UIColor.Transparent));

        float starsWidth = StarRatingElement.WidthFor(ReviewStars);
        StarRatingElement stars = new() { Value = review.Rating, StarPixels = ReviewStars };
        stars.Set<PositionTrait>(new TVVector(0, 3));
        stars.Set<SizeTrait>(new TVVector(starsWidth, ReviewStars + 2));
        line.AddChild(stars, "stars");

        // Removed reviews keep their row. An empty title falls back to "(taken down)" for these,
        // or "no headline" otherwise.
        bool taken = review.Removed;
        string headline = string.IsNullOrWhiteSpace(review.Title)
            ? (taken ? "(taken down)" : "no headline")
            : review.Title.Trim();
        // A taken-down one is drawn in the warning colour.
        TextElement text = Line($"{headline}  — {ProductReviews.Byline(review.UserName, review.VersionReviewed)}",
            () => taken ? BadText : BodyText, width - starsWidth - Inset);
        text.Set<PositionTrait>(new TVVector(starsWidth + Inset, 0));
        line.AddChild(text, "label");

        // The tooltip shows the headline, then a blank line and the trimmed body when the body is
        // not blank.
        TooltipElement.Attach(line, string.IsNullOrWhiteSpace(review.Body) ? headline : headline + "\n\n" + review.Body.Trim());
        return line;
    }

    private static Element Link(string text, float width, Action onClick)
    {
        // On hover the colour moves 45% toward white, and on exit it goes back to this colour.
        UIColor rest = StaticResources.Theme.AccentSelection;
        TextElement label = Line(text, rest, width);

        label.AddTrait<OnEnterTrait>().Set(new TVEvent<ClickEventArgs>(_ =>
            label.Set<ForegroundColorTrait>(new TVColor(UIColor.Lerp(rest, UIColor.White, 0.45f)))));
        label.AddTrait<OnExitTrait>().Set(new TVEvent<ClickEventArgs>(_ =>
            label.Set<ForegroundColorTrait>(new TVColor(rest))));
        // Fires when the mouse button is released over the label.
        label.AddTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => onClick()));
        return label;
    }

    /// <summary>
    /// The height is set to 20 first and then replaced by CalculatedSize after the font and text
    /// are set, because the measured size depends on both. Null text becomes an empty string.
    /// </summary>
    private static TextElement Line(string text, Func<UIColor> colour, float width, TVFont? font = null)
    {
        TextElement element = new() { WordWrap = false };
        element.Set<SizeTrait>(new TVVector(width, 20));
        element.Set<FontTrait>(font ?? StaticResources.Theme.UiFontSmall);
        element.Set<ForegroundColorTrait>(new TVColor(colour));
        element.Set<TextTrait>(new TVText(text ?? ""));
        element.Set<SizeTrait>(new TVVector(width, element.CalculatedSize().Y));
        return element;
    }

    /// <summary>
    /// Wraps a fixed colour in a lambda and passes it to the Func overload.
    /// </summary>
    private static TextElement Line(string text, UIColor colour, float width, TVFont? font = null) =>
        Line(text, () => colour, width, font);

    /// <summary>
    /// Same steps as Line but with word wrap, so the measured height grows with the number of
    /// wrapped lines.
    /// </summary>
    private static TextElement Paragraph(string text, Func<UIColor> colour, float width)
    {
        TextElement element = new() { WordWrap = true };
        element.Set<SizeTrait>(new TVVector(width, 20));
        element.Set<FontTrait>(StaticResources.Theme.UiFontSmall);
        element.Set<ForegroundColorTrait>(new TVColor(colour));
        element.Set<TextTrait>(new TVText(text ?? ""));
        element.Set<SizeTrait>(new TVVector(width, element.CalculatedSize().Y));
        return element;
    }
}
