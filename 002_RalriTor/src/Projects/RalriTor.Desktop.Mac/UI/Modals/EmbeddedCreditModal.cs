using System;
using System.Collections.Generic;
using System.Linq;

using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;

using Microsoft.Xna.Framework;

using Selbevex.Core;

namespace RalriTor;

/// <summary>
/// Edits a loop's or preset's credit and licence while it is packed into the open module: the licence picked from
/// a fixed list, and the author and source fields a CC BY licence asks for, which the store prints on the page.
/// </summary>
internal static class EmbeddedCreditModal
{
    /// <summary>The last row of the licence list; choosing it clears the licence rather than setting it.</summary>
    const string NotSet = "Not set";

    const float FieldHeight = 26;

    static float Width => PreferencesModal.RowWidth;

    static Color BadText => new(225, 110, 110);

    internal static void Show(WindowElement window, EmbeddedContentItem item, Action saved)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(item);

        // A null or blank licence reads as no licence, so the dialogue opens on "Not set" instead
        // of an empty row.
        var startLicence = (item.Licence ?? "").Trim();
        var choices = new List<string>(EmbeddedLicences.Choices);

        // A licence this list does not carry must still be chosen and kept as-is, not overwritten just by opening the dialogue.
        if (startLicence.Length > 0 && !choices.Contains(startLicence, StringComparer.OrdinalIgnoreCase))
            choices.Insert(0, startLicence);

        choices.Add(NotSet);

        // Takes the list's own spelling of the licence so the cycle row can find it. First cannot
        // fail here: a non-empty licence either matches a listed one ignoring case or was inserted
        // above.
        var pendingLicence = startLicence.Length == 0
            ? NotSet
            : choices.First(c => string.Equals(c, startLicence, StringComparison.OrdinalIgnoreCase));

        var content = new VerticalStackElement { Spacing = 10 };
        content.Set(new SizeTrait(Width, 0), "Show");

        var verdict = Caption("", () => StaticResources.Theme.SecondaryText);

        // Judged by the store's redistribution policy.
        void RefreshVerdict()
        {
            // Judges a throwaway copy carrying the pending choice, so the verdict follows the
            // cycle row while the real item stays untouched until Okay.
            bool redistributable = ModuleCreditPolicy.IsRedistributable(
                EmbeddedLicences.CreditFor(new EmbeddedContentItem { Name = item.Name, Licence = pendingLicence == NotSet ? "" : pendingLicence }, ""),
                out string why);

            verdict.Set(
                new TextTrait(redistributable
                    ? "The store accepts this: the module can be published with it."
                    : "The store will refuse this module until this file has a licence it can redistribute. " + why),
                "Show");
            verdict.Set(new ForegroundColorTrait(new TVColor(redistributable ? StaticResources.Theme.SecondaryText : BadText)), "Show");
            // The verdict wraps, so its height is measured after the text is set and never drops
            // below 18.
            verdict.Set(new SizeTrait(new TVVector(Width, Math.Max(18, verdict.CalculatedSize().Y))), "Show");
        }

        content.AddChild(
            PreferencesModal.CycleRow(
                "Licence",
                "CC0 and CC BY / BY-SA sounds and your own recordings can be published inside a module; anything else cannot.",
                choices.ToArray(),
                choice => choice,
                pendingLicence,
                choice =>
                {
                    pendingLicence = choice;
                    RefreshVerdict();
                }),
            "licenceRow");

        var author = Field(item.Author, 80);
        var source = Field(item.SourceUrl ?? "", 300);

        content.AddChild(Labelled("Author", author), "authorRow");
        content.AddChild(Labelled("Source URL", source), "sourceRow");

        content.AddChild(
            Caption(
                "Who made the sound, and where it came from (a Freesound page, a pack's site). CC BY asks for both; they are printed on the store page.",
                () => StaticResources.Theme.SecondaryText),
            "hint");

        content.AddChild(verdict, "verdict");
        // Shows the verdict for the starting licence before anything is changed.
        RefreshVerdict();

        var cancel = new BasicButtonElement(
            "Cancel",
            () => StaticResources.Theme.BodyText,
            new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
            new TVVector(0, 0),
            ModalButtons.Footer,
            new TVEvent<ClickEventArgs>(x => x.Element.Parent.Parent.Kill()));
        cancel.Set(PreferencesModal.Body, "Show");

        var okay = new BasicButtonElement(
            "Okay",
            Color.White,
            new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
            new TVVector(0, 0),
            ModalButtons.Footer,
            new TVEvent<ClickEventArgs>(args =>
            {
                // The dialogue is closed before the item is written and saved is called.
                args.Element.Parent.Parent.Kill();

                // "Not set" is stored as an empty licence. Author and source are trimmed, so
                // fields holding only spaces store as empty.
                Apply(item, pendingLicence == NotSet ? "" : pendingLicence, (author.Text ?? "").Trim(), (source.Text ?? "").Trim());

                saved?.Invoke();
            }));
        okay.Set(PreferencesModal.Body, "Show");

        var inner = new ModalWindowElement(
            "Credit and licence - " + item.Name,
            content,
            new() { okay, cancel },
            null,
            new TVVector(Width + 40, content.GetSize().Y + 120));

        window.AddChild(inner, "embeddedCredit");
    }

    /// <summary>
    /// Edits a soundfont's credit in the same dialogue. The chosen licence and details are handed back through apply.
    /// </summary>
    internal static void Show(WindowElement window, SoundFontEntry font, Action<SoundFontCredit> apply)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(apply);

        // The dialogue edits an EmbeddedContentItem, so the font's fields are copied into one. The
        // font itself is never changed here, and apply runs only on Okay.
        var proxy = new EmbeddedContentItem
        {
            Name = font.Name,
            Licence = font.Licence ?? "",
            Author = font.Author ?? "",
            Attribution = font.Attribution ?? "",
            SourceUrl = font.SourceUrl
        };

        // Kept aside because Apply clears the attribution for a licence that asks for no credit.
        // The font's earlier attribution is then handed back in its place.
        string imported = font.Attribution ?? "";

        Show(window, proxy, () => apply(new SoundFontCredit(
            proxy.Licence,
            proxy.Author,
            proxy.SourceUrl,
            proxy.Attribution.Length > 0 ? proxy.Attribution : imported)));
    }

    /// <summary>
    /// Stores the licence, author and source, and the attribution the store prints for them. A licence that does not
    /// ask for credit drops the attribution; a changed author or licence, or an empty attribution, re-composes it.
    /// </summary>
    internal static void Apply(EmbeddedContentItem item, string licence, string author, string sourceUrl)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Compared before the item is overwritten. The comparison is ordinal, so a change of case
        // alone counts as a change.
        bool changed = !string.Equals(item.Licence ?? "", licence, StringComparison.Ordinal)
            || !string.Equals(item.Author ?? "", author, StringComparison.Ordinal);

        item.Licence = licence;
        item.Author = author;
        // An empty source is stored as null rather than as an empty string.
        item.SourceUrl = sourceUrl.Length == 0 ? null : sourceUrl;

        int tier = EmbeddedLicences.TierFor(licence);

        // Only tiers 101 and 102 keep an attribution. Every other tier clears it and stops here.
        if (tier is not 101 and not 102)
        {
            item.Attribution = "";
            return;
        }

        // An attribution edited by hand survives as long as neither the licence nor the author
        // changed.
        if (changed || string.IsNullOrWhiteSpace(item.Attribution))
            item.Attribution = SongCredits.FormatAttribution(item.Name, author, "", licence);
    }

    /// <summary>
    /// A caption beside a text field, the two together as wide as a row.
    /// </summary>
    static Element Labelled(string label, TextFieldElement field)
    {
        // 28 high leaves room for the 26-high field.
        var row = new FilledRectangleElement(0, 0, (int)Width, 28, new TVFillSolidColor(Color.Transparent));

        var caption = Caption(label, () => StaticResources.Theme.BodyText);
        caption.Set(new PositionTrait(new TVVector(0, 5)), "Labelled");
        caption.Set(new SizeTrait(new TVVector(110, 18)), "Labelled");

        row.AddChild(caption, "label");

        // The caption takes 110 and a 4 gap follows, so the field starts at 114. Its width of
        // Width - 114 keeps the row exactly Width wide.
        field.Set(new PositionTrait(new TVVector(114, 0)), "Labelled");
        field.Set(new SizeTrait(new TVVector(Width - 114, FieldHeight)), "Labelled");
        field.FitText();

        row.AddChild(field, "field");
        return row;
    }

    static TextFieldElement Field(string initial, int maxLength)
    {
        return new TextFieldElement { MaxLength = maxLength, Text = initial ?? "" };
    }

    static TextElement Caption(string text, Func<Color> colour)
    {
        var element = new TextElement { WordWrap = true };
        element.Set(new SizeTrait(Width, 18), "Caption");
        element.Set(new FontTrait(StaticResources.Theme.UiFontSmall), "Caption");
        element.Set(new ForegroundColorTrait(new TVColor(colour)), "Caption");
        element.Set(new TextTrait(text ?? ""), "Caption");

        // Sized again after the text is set so wrapped text gets its measured height, with 18 as
        // the minimum.
        element.Set(new SizeTrait(new TVVector(Width, Math.Max(18, element.CalculatedSize().Y))), "Caption");

        return element;
    }
}
