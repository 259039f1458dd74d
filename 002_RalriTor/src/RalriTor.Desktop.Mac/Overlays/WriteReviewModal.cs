/*
 * Builds and shows a modal form for rating and reviewing a product keyed by flc, then posts or
 * deletes that review through ModuleStoreClient. Show lays out a fixed-height panel at absolute y
 * positions (stars, headline, body, status line) and keeps the open modal in the static live
 * field. It wires the buttons to Save, Delete or Close. The chosen rating lives in a local
 * captured by the star callback and is read by Save through a Func, so Save sees the latest pick.
 * Save and Delete report failures in the status line and leave the form open; on success they
 * close it, show a transient message and invoke onSaved.
 */
using RalriTor.Data;
using Selbevex.Core;
using Selbevex.Services;
using Selbevex.Services.Providers.SelbevexCentral;
using GustUI;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RalriTor;

internal static class WriteReviewModal
{
    private const float Width = 460f;
    private const float Pad = 4f;
    private const float StarPixels = 24f;

    private static readonly Color BadText = new Color(225, 120, 120);

    /// <summary>
    /// The one open review modal. Show closes any previous form before creating a new one and Close
    /// clears it, so forms never stack.
    /// </summary>
    private static ModalWindowElement? live;

    private static Color BodyText => StaticResources.Theme.BodyText;
    private static Color DimText => StaticResources.Theme.SecondaryText;

    /// <summary>
    /// Opens the review form for <paramref name="flc"/>, editing
    /// <paramref name="existing"/> when there is one.
    /// </summary>
    internal static void Show(WindowElement window, string flc, string productName,
        int? version, ProductReview? existing, Action onSaved)
    {
        // With no window to attach to or a blank product key nothing is built, and onSaved never
        // runs.
        if (window == null || string.IsNullOrWhiteSpace(flc)) return;

        FilledRectangleElement body = new(0, 0, (int)Width, 208, new TVFillSolidColor(Color.Transparent), 0);

        body.AddChild(Label("How is " + (string.IsNullOrWhiteSpace(productName) ? "it" : productName) + "?", () => DimText, 0,
            StaticResources.Theme.UiFontSecondary), "prompt");

        // Starts from the existing review's rating or 0, which RatingWord turns into "Pick a
        // rating". Because the lambdas below capture this local, it stays writable after Show
        // returns.
        int rating = existing?.Rating ?? 0;
        // Places the word right of the stars: the star row width for 24 px stars plus a 14 px gap.
        TextElement word = Label(RatingWord(rating), () => BodyText, 28,
            StaticResources.Theme.UiFontSecondary, x: StarRatingElement.WidthFor(StarPixels) + 14);

        StarRatingElement stars = new()
        {
            Interactive = true,
            Value = rating,
            StarPixels = StarPixels,
            OnValueChanged = (picked) =>
            {
                // Save reads this captured local through its Func<int>. The stars element's Value
                // is never read back, so this assignment is the only way a pick reaches the save.
                rating = picked;
                word.Set<TextTrait>(new TVText(RatingWord(picked)), nameof(Show));
            },
        };
        stars.Set<PositionTrait>(new TVVector(4, StarPixels), nameof(Show));
        stars.Set<SizeTrait>(new TVVector(StarRatingElement.WidthFor(StarPixels), 28), nameof(Show));
        body.AddChild(stars, "stars");
        body.AddChild(word, "ratingWord");

        body.AddChild(Label("Headline", () => DimText, 62), "titleLabel");
        TextFieldElement titleField = new()
        {
            MaxLength = 120,
            Text = existing?.Title ?? "",
            Placeholder = "Instant acid",
        };
        titleField.Set<PositionTrait>(new TVVector(Pad, 82), nameof(Show));
        titleField.Set<SizeTrait>(new TVVector(Width - Pad * 2, 30), nameof(Show));
        titleField.FitText();
        body.AddChild(titleField, "title");

        body.AddChild(Label("What you make of it", () => DimText, 120), "bodyLabel");
        TextFieldElement bodyField = new()
        {
            MaxLength = 4000,
            Text = existing?.Body ?? "",
            Placeholder = "What it is good at, and what it is not",
        };
        bodyField.Set<PositionTrait>(new TVVector(Pad, 140), nameof(Show));
        bodyField.Set<SizeTrait>(new TVVector(Width - Pad * 2, 30), nameof(Show));
        bodyField.FitText();
        body.AddChild(bodyField, "body");

        TextElement status = Label("", () => DimText, 176);
        body.AddChild(status, "status");

        List<BasicButtonElement> buttons = [];
        // Passing () => rating hands Save the variable, not its value at build time, so a pick
        // made after the buttons exist is still sent.
        buttons.Add(Button(existing == null ? "Post review" : "Save changes", true,
            () => Save(flc, () => rating, titleField, bodyField, version, status, onSaved)));

        // Delete appears only when editing a review that already exists.
        if (existing != null)
        {
            buttons.Add(Button("Delete", false,
                () => Delete(flc, status, onSaved)));
        }

        buttons.Add(Button("Cancel", false, Close));

        // Closes a form that is already open, for example when Show is called twice, so it is
        // replaced rather than stacked.
        Close();
        live = new ModalWindowElement(existing == null ? "Write a review" : "Your review", body, buttons,
            null, new TVVector(500, 320));
        live.OnCloseRequested = Close;
        window.AddChild(live, "writeReview");
        // Focus goes to the headline and its text is selected, so typing replaces an existing
        // title. If InputManager is null, no focus is set.
        StaticResources.InputManager?.SetFocus(titleField);
        titleField.SelectAll();
    }

    internal static void Close()
    {
        live?.Kill();
        live = null;
    }

    // ── Save / delete ──────────────────────────────────────────────────────────

    private static async void Save(string flc, Func<int> rating,
        TextFieldElement title, TextFieldElement body, int? version, TextElement status, Action onSaved)
    {
        // Validates locally first. A non-null result is the reason, shown in red, and no request
        // is sent. Before that check, an empty rating of 0 is passed as is.
        string? refusal = ProductReviews.Refuse(rating(), title.Text, body.Text);
        if (refusal != null)
        {
            SetStatus(status, refusal, BadText);
            return;
        }
        SetStatus(status, "Sending it to selbevex central…", () => DimText);

        try
        {
            // ConfigureAwait(true) resumes on the captured context, if there is one, so the status
            // and modal updates that follow run there.
            ProductReviewOutcome outcome = await ModuleStoreClient
                .SaveReviewAsync(flc, rating(), title.Text, body.Text, version)
                .ConfigureAwait(true);

            // The store refused it. Its error, or a fallback, goes in the status line and the form
            // stays open for another try.
            if (!outcome.Ok)
            {
                SetStatus(status, outcome.Error ?? "The store would not take it.", BadText);
                return;
            }
            // Closes first, then shows the message and calls onSaved, so callers refresh after the
            // modal is gone.
            Close();
            StatusBar.ShowTransient("Thanks — your review is up.");
            onSaved?.Invoke();
        }
        catch (Exception ex)
        {
            // The method is async void, so this catch is what keeps a network failure from
            // escaping. The trailing period is trimmed so the described error fits inside the
            // sentence.
            Console.WriteLine($"[reviews] save failed: {ex.Message}");
            SetStatus(status, $"Couldn't post it: {ServiceBase.Describe(ex).TrimEnd('.')}. Try again in a moment.", BadText);
        }
    }

    /// <summary>
    /// There is no confirmation step: one click on Delete sends the request.
    /// </summary>
    private static async void Delete(string flc, TextElement status, Action onSaved)
    {
        SetStatus(status, "Taking it down…", () => DimText);
        try
        {
            ProductReviewOutcome outcome = await ModuleStoreClient.DeleteReviewAsync(flc).ConfigureAwait(true);
            if (!outcome.Ok)
            {
                SetStatus(status, outcome.Error ?? "The store would not take it down.", BadText);
                return;
            }
            Close();
            StatusBar.ShowTransient("Your review is gone.");
            onSaved?.Invoke();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[reviews] delete failed: {ex.Message}");
            SetStatus(status, $"Couldn't take it down: {ServiceBase.Describe(ex).TrimEnd('.')}. Try again in a moment.", BadText);
        }
    }

    // ── Small helpers ──────────────────────────────────────────────────────────

    private static string RatingWord(int rating) => rating switch
    {
        1 => "Poor",
        2 => "Not for me",
        3 => "Fine",
        4 => "Good",
        5 => "Superb",
        _ => "Pick a rating",
    };

    /// <summary>
    /// A null status is a no-op. The colour is handed to TVColor as a delegate, so theme-based
    /// colours such as DimText go through the theme getter rather than a copied value.
    /// </summary>
    private static void SetStatus(TextElement? status, string text, Func<Color> colour)
    {
        if (status == null) return;
        status.Set<ForegroundColorTrait>(new TVColor(colour), nameof(SetStatus));
        status.Set<TextTrait>(new TVText(text ?? ""), nameof(SetStatus));
    }
    /// <summary>
    /// Wraps a fixed colour, such as BadText, in a constant delegate for the overload above.
    /// </summary>
    private static void SetStatus(TextElement? status, string text, Color colour)
        => SetStatus(status, text, () => colour);

    /// <summary>
    /// Width shrinks by x so an offset label still ends Pad short of the right edge. For example, x
    /// = 0 gives a label 452 px wide starting at 4.
    /// </summary>
    private static TextElement Label(string text, Func<Color> colour, float y,
        TVFont? font = null, float x = 0)
    {
        TextElement label = new() { WordWrap = false };
        label.Set<PositionTrait>(new TVVector(x + Pad, y), nameof(Label));
        label.Set<SizeTrait>(new TVVector(Width - Pad * 2 - x, 22), nameof(Label));
        label.Set<FontTrait>(font ?? StaticResources.Theme.UiFontSmall, nameof(Label));
        label.Set<ForegroundColorTrait>(new TVColor(colour), nameof(Label));
        label.Set<TextTrait>(new TVText(text ?? ""), nameof(Label));
        return label;
    }

    /// <summary>
    /// A primary button gets white text on the positive fill states; the others get body text on
    /// the neutral states.
    /// </summary>
    private static BasicButtonElement Button(string text, bool primary, Action onClick)
    {
        BasicButtonElement button = new(
            text,
            () => primary ? Color.White : BodyText,
            new TVSmartFill
            {
                States = primary
                    ? StaticResources.Theme.PositiveButtonStates
                    : StaticResources.Theme.NeutralButtonStates,
            },
            new TVVector(0, 0),
            ModalButtons.Footer,
            new TVEvent<ClickEventArgs>(_ => onClick()));
        button.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, nameof(Button));
        return button;
    }
}
