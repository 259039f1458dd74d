/*
 * Builds and drives a modal progress card shown while a song opens. Show assembles a column with
 * the song name, a stage label and a track with a fill rectangle, adds the modal to the window,
 * and returns a card holding the stage label and fill. Callers then call Report repeatedly with
 * stage text, an optional fraction and a clock value in seconds, and finish with Close. Report
 * does nothing once the card is closed or the modal has no parent.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;

namespace RalriTor {

internal sealed class SongLoadCard {
    private const float Width = 460f;
    private const float BarHeight = 4f;
    private const float SegmentShare = 0.3f; // width of the travelling segment shown while indeterminate
    private const double SweepSeconds = 1.6;

    private readonly ModalWindowElement modal;
    private readonly TextElement stageText;
    private readonly FilledRectangleElement fill;

    private string shownText;
    private bool closed;
    /// <summary>
    /// A negative value means no sweep is running. Each determinate report resets it, so the next
    /// indeterminate report starts the sweep from phase zero.
    /// </summary>
    private double startedAt = -1d;

    private SongLoadCard(ModalWindowElement modal, TextElement stageText, FilledRectangleElement fill) {
        this.modal = modal;
        this.stageText = stageText;
        this.fill = fill;
    }

    public bool IsOpen => !closed && modal != null && modal.Parent != null;

    // Shows the progress card over the window. onCancel, when given, adds a Cancel button and an
    // X that both request the same.
    public static SongLoadCard Show(WindowElement window, string songName, Action onCancel) {
        var content = new VerticalStackElement { Spacing = 8f };
        content.Set<SizeTrait>(new TVVector(Width, 0f));

        content.AddChild(
            Label(songName ?? "", () => StaticResources.Theme.BodyText, StaticResources.Theme.UiFontSecondary),
            "song-name"
        );

        // Starts with a space instead of an empty string, as Report also does. This gives the
        // label a line of text when Label measures its height.
        var stage = Label(" ", () => StaticResources.Theme.SecondaryText, StaticResources.Theme.UiFontSmall);
        content.AddChild(stage, "song-load-stage");

        // The full-width translucent track. The accent fill is its child and starts at zero width.
        var bar = new FilledRectangleElement(0, 0, (int)Width, (int)BarHeight,
            new TVFillSolidColor(new Color(255, 255, 255, 30)), 0);
        var fill = new FilledRectangleElement(0, 0, 0, (int)BarHeight,
            new TVFillSolidColor(() => StaticResources.Theme.AccentSelection), 0);
        bar.AddChild(fill, "song-load-fill");
        content.AddChild(bar, "song-load-bar");

        var footerButtons = new List<BasicButtonElement>();
        if (onCancel != null) {
            var cancel = new BasicButtonElement(
                "Cancel",
                () => StaticResources.Theme.BodyText,
                new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
                new TVVector(0f, 0f),
                ModalButtons.Footer,
                new TVEvent<ClickEventArgs>(_ => onCancel())
            );
            cancel.Set<FontTrait>(StaticResources.Theme.UiFontSecondary);
            footerButtons.Add(cancel);
        }

        // The card is taller when the Cancel footer is present.
        var modal = new ModalWindowElement(
            "Opening song",
            content,
            footerButtons,
            size: new TVVector(500f, onCancel != null ? 190f : 140f)
        ) {
            IsModalQuestion = true,
            OnCloseRequested = () => onCancel?.Invoke(),
        };

        var card = new SongLoadCard(modal, stage, fill);
        window.AddChild(modal, "song-load-card");
        return card;
    }

    // fraction in [0, 1] is determinate; null is indeterminate and drives the sweep off seconds.
    public void Report(string text, float? fraction, double seconds) {
        if (!IsOpen) return;

        // The text trait is only set when the stage actually changes, not on every call.
        if (text != shownText) {
            shownText = text;
            stageText.Set<TextTrait>(new TVText(string.IsNullOrEmpty(text) ? " " : text));
        }

        if (fraction is float f) {
            startedAt = -1d;
            fill.Set<PositionTrait>(new TVVector(0f, 0f));
            // For example, 0.25 gives a fill 115 wide, and out-of-range values are pinned to the
            // ends.
            fill.Set<SizeTrait>(new TVVector(Width * Math.Clamp(f, 0f, 1f), BarHeight));
            return;
        }

        if (startedAt < 0d) startedAt = seconds;
        // Example: with startedAt 10 and seconds 10.4, phase is 0.25 and eased is 0.5. The
        // 138-wide segment then sits at x 161. Phase 0.5 reaches x 322 at the right end, and it
        // returns by phase 1.
        double phase = ((seconds - startedAt) % SweepSeconds) / SweepSeconds;
        // Ease so the segment decelerates at each end rather than sweeping linearly.
        double eased = 0.5 - 0.5 * Math.Cos(phase * 2d * Math.PI);
        float segment = Width * SegmentShare;
        fill.Set<PositionTrait>(new TVVector((float)((Width - segment) * eased), 0f));
        fill.Set<SizeTrait>(new TVVector(segment, BarHeight));
    }

    public string ShownText => shownText;

    public void Close() {
        // Close is idempotent. A modal already detached elsewhere is left alone.
        if (closed || modal == null || modal.Parent == null) return;
        closed = true;
        modal.Close();
    }

    /// <summary>
    /// A provisional width lets the text lay out at the card width. The height is then replaced by
    /// the measured text height.
    /// </summary>
    private static TextElement Label(string text, Func<Color> colour, TVFont font) {
        var label = new TextElement();
        label.Set<SizeTrait>(new TVVector(Width, 20f));
        label.Set<FontTrait>(font);
        label.Set<ForegroundColorTrait>(new TVColor(colour));
        label.Set<TextTrait>(new TVText(text));
        label.Set<SizeTrait>(new TVVector(Width, label.CalculatedSize().Y));
        return label;
    }
}

}
