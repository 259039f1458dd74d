/*
 * Builds the animated logo as one element sized to hold the mark and both wordmark runs. It fades
 * the runs in, and slides the first, by reading the clock from the wrapped LogoMark. That makes
 * the mark the single source of timing for the whole lockup. The constructor measures the text and
 * fixes every offset once, and Draw only updates colour and the sliding position.
 */
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// The wordmark lockup drawn as one element, centred as a unit so progressive
/// layout can centre it per container width; the runs are laid out in the same
/// local coordinates as the mark, never inside separate full-width cells.
public sealed class LogoLockup : FilledRectangleElement
{
    /// Mirrors LogoMark's 52/124 wordmark scale.
    private const float WordmarkScale = 0.42f;

    /// Mirrors LogoMark's 20/124 gap.
    private const float GapScale = 0.16f;

    /// The resolve timing, kept in step with LogoMark's cue.
    private const float SelbevexStart = 0f;
    /// <summary>
    /// These are the fade windows in the mark's seconds: "selbevex" from 0 to 0.9, then "studio"
    /// from 2.15 to 2.95.
    /// </summary>
    private const float SelbevexEnd = 0.9f;
    private const float StudioStart = 2.15f;
    private const float StudioEnd = 2.95f;

    /// Mirrors LogoMark's slide travel.
    private const float SlideScale = 0.22f;

    private static readonly Color BrandMagenta = new(249, 0, 183);

    private readonly LogoMark mark;
    private readonly TextElement selbevex;
    private readonly TextElement studio;
    /// <summary>
    /// These are kept from the constructor so that Draw can recompute the sliding run's position
    /// each frame without measuring again.
    /// </summary>
    private readonly float selbevexRestX;
    private readonly float selbevexY;
    private readonly float slide;

    /// <summary>
    /// The initial 10×10 size is replaced by the measured size at SizeTrait below.
    /// </summary>
    private LogoLockup(LogoMark mark, int markWidth, bool neon) : base(0, 0, 10, 10, new TVFillSolidColor(Color.Transparent))
    {
        this.mark = mark;
        float markHeight = mark.GetSize().Y;
        // The text size follows the mark height, with a floor of 8. For example, a mark 124 high
        // gives 124 × 0.42 = 52.08, which rounds to 52, and the gap is 19.84.
        int wordmarkSize = Math.Max(8, (int)Math.Round(markHeight * WordmarkScale));
        selbevex = MakeRun("selbevex", StaticResources.Theme.WordmarkFont, wordmarkSize);
        studio = MakeRun("studio", StaticResources.Theme.WordmarkLightFont, wordmarkSize);

        Vector2 selbevexSize = TextElement.Measure("selbevex", FontFor(StaticResources.Theme.WordmarkFont, wordmarkSize));
        Vector2 studioSize = TextElement.Measure("studio", FontFor(StaticResources.Theme.WordmarkLightFont, wordmarkSize));
        float gap = markHeight * GapScale;
        float selbevexX = markWidth + gap;
        // The two runs sit directly against each other with no gap between them, so the total
        // width is the mark, the gap and both text widths.
        float width = selbevexX + selbevexSize.X + studioSize.X;
        // The box is as tall as the tallest of the three parts, and each part is centred
        // vertically within it.
        float height = Math.Max(markHeight, Math.Max(selbevexSize.Y, studioSize.Y));
        Set<SizeTrait>(new TVVector(width, height));

        TVVector markPosition = new(0, (height - markHeight) / 2);
        mark.Set<PositionTrait>(markPosition);
        (NeonLogo smoke, NeonLogo sign)? neonSigns = neon ? NeonLogo.For(mark) : null;
        if (neonSigns is { } signs)
        {
            signs.smoke.Set<PositionTrait>(markPosition);
            AddChild(signs.smoke, "neon-smoke");
        }
        AddChild(mark, "logo");
        if (neonSigns is { } light)
        {
            light.sign.Set<PositionTrait>(markPosition);
            AddChild(light.sign, "neon-sign");
        }

        selbevexRestX = selbevexX;
        selbevexY = (height - selbevexSize.Y) / 2;
        slide = markHeight * SlideScale;
        // The first run starts one slide to the right of its rest place and moves back as it fades
        // in. A mark 124 high slides it by 27.28.
        selbevex.Set<PositionTrait>(new TVVector(selbevexX + slide, selbevexY));
        // The extra width keeps the run from wrapping.
        selbevex.Set<SizeTrait>(new TVVector(selbevexSize.X + 4, selbevexSize.Y));
        AddChild(selbevex, "wordmark-selbevex");

        // "studio" is placed after the rest position of "selbevex", not the slid position, so it
        // does not move.
        studio.Set<PositionTrait>(new TVVector(selbevexX + selbevexSize.X, (height - studioSize.Y) / 2));
        studio.Set<SizeTrait>(new TVVector(studioSize.X + 4, studioSize.Y));
        AddChild(studio, "wordmark-studio");
    }

    public static LogoLockup TryCreate(int markWidth, bool neon = false)
        => new(new LogoMark(markWidth), markWidth, neon);

    /// <summary>
    /// This restarts the mark's clock, which also replays both fades, because Draw derives them
    /// from mark.Seconds.
    /// </summary>
    public void Restart() => mark.Restart();

    /// Once the cue has finished the scene stops redrawing, as with LogoMark.
    public bool Settled => mark.Settled;

    public override void Draw()
    {
        // The whole lockup is driven by the mark's elapsed time, so it needs no timer of its own.
        float seconds = mark.Seconds;
        float selbevexAlpha = Ease.OutCubic(Ease.Phase(seconds, SelbevexStart, SelbevexEnd));
        float studioAlpha = Ease.OutCubic(Ease.Phase(seconds, StudioStart, StudioEnd));
        Tint(selbevex, StaticResources.Theme.BodyText, selbevexAlpha);
        Tint(studio, BrandMagenta, studioAlpha);
        // The offset is slide × (1 − alpha); at alpha 0.5 with a slide of 27.28 the run sits 13.64
        // right of rest.
        if (selbevexAlpha < 1)
        {
            selbevex.Set<PositionTrait>(new TVVector(selbevexRestX + slide * (1 - selbevexAlpha), selbevexY));
        }
        base.Draw();
    }

    /// <summary>
    /// Multiplying the colour scales every channel, alpha included, so the text fades from fully
    /// transparent.
    /// </summary>
    private static void Tint(TextElement element, Color colour, float alpha)
        => element.Set<ForegroundColorTrait>(new TVColor(colour * alpha));

    private static TVFont FontFor(TVFont family, int size) => new() { Family = family.Family, Size = size, Border = 0 };

    private static TextElement MakeRun(string text, TVFont family, int size)
    {
        var element = new TextElement();
        element.Set<FontTrait>(FontFor(family, size));
        element.Set<TextTrait>(new TVText(text));
        element.Set<VerticalAlignmentTrait>(new TVVerticalAlignment { Alignment = VerticalAlignment.Center });
        return element;
    }
}
