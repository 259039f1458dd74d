/*
 * Builds the modals that report what a song's format conversion or import carried over, reading
 * the song's ConversionNotes list. ShowNoticeIfDue and ShowImportNotice each give a short notice
 * whose "View report" button calls Show. Show builds the full report grouped by channel and shows
 * lost notes in amber. AsText writes the same groups as plain text for the report's Copy button.
 * Both notices clear Song.ConversionJustHappened, so a song that has had either notice does not
 * get the conversion notice again until something sets the flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Selbevex.Audio;
using Selbevex.Core;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Rendering;
using GustUI.Resources;
using GustUI.Resources.Colors;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>
/// What the last format conversion (Song.ConversionNotes) carried over and
/// what it could not — offered once, right after a song is converted or
/// imported, and reachable any time after that as a full report.
/// </summary>
internal static class ConversionReportModal
{
    /// <summary>
    /// The tallest the report body is shown before the modal scrolls rather
    /// than run off the screen.
    /// </summary>
    const float MaxBodyHeight = 440f;

    /// <summary>
    /// Shown once for a song a conversion just brought forward — and only
    /// when something could not be carried over.
    /// </summary>
    internal static void ShowNoticeIfDue(WindowElement window, Song song)
    {
        if (window == null || song == null || !song.ConversionJustHappened)
        {
            return;
        }
        // The flag is cleared before lost notes are counted, so this notice is considered only
        // once per conversion, even when nothing turns out lost and no modal appears.
        song.ConversionJustHappened = false;

        // When ConversionNotes is null, the count is zero and no notice is shown.
        int lost = song.ConversionNotes?.Count(n => n.Lost) ?? 0;
        if (lost == 0)
        {
            return;
        }

        // With lost = 1 the message reads "1 thing could not be carried over"; with lost = 3 it
        // reads "3 things could not be carried over".
        var body = MakeText(
            "This song was updated to sample clips — samples now sit on the timeline as clips of their own. "
                + lost + (lost == 1 ? " thing" : " things") + " could not be carried over. The file itself is unchanged until you save.",
            PreferencesModal.RowWidth, bold: false);
        var viewButton = Button("View report", true, args =>
        {
            // Kills the element two levels above the clicked button before Show adds the report to
            // the same window.
            args.Element.Parent.Parent.Kill();
            Show(window, song);
        });
        var dismissButton = Button("Dismiss", false, args => args.Element.Parent.Parent.Kill());

        // The height is the wrapped text's measured height plus 130 for the title and button row,
        // and the width is RowWidth plus 40.
        var modal = new ModalWindowElement(
            "Song updated",
            body,
            new List<BasicButtonElement> { viewButton, dismissButton },
            modalSize: new TVVector(PreferencesModal.RowWidth + 40f, body.GetSize().Y + 130f));
        window.AddChild(modal, "conversionNotice");
    }

    /// <summary>
    /// The same notice as <see cref="ShowNoticeIfDue"/>, for a song brought
    /// in from a project file in another format (Import). Shown whenever the
    /// import left any notes, not only when something was lost.
    /// </summary>
    internal static void ShowImportNotice(WindowElement window, Song song, string fromWhat)
    {
        if (window == null || song == null)
        {
            return;
        }
        // Clears the flag even when there are no notes, so a later ShowNoticeIfDue call for this
        // song returns at once.
        song.ConversionJustHappened = false;

        var notes = song.ConversionNotes ?? new List<ConversionNote>();
        if (notes.Count == 0)
        {
            return;
        }
        int lost = notes.Count(n => n.Lost);
        // With 4 notes, 1 of them lost, the message reads "4 notes on how it was carried over, 1
        // of them about something that could not be. Nothing is saved until you save."
        string message = "\"" + song.Name + "\" was imported from " + fromWhat + ". "
            + notes.Count + (notes.Count == 1 ? " note" : " notes")
            + " on how it was carried over" + (lost > 0 ? ", " + lost + " of them about something that could not be" : "")
            + ". Nothing is saved until you save.";
        var body = MakeText(message, PreferencesModal.RowWidth, bold: false);
        var viewButton = Button("View report", true, args =>
        {
            args.Element.Parent.Parent.Kill();
            Show(window, song);
        });
        var dismissButton = Button("Dismiss", false, args => args.Element.Parent.Parent.Kill());

        var modal = new ModalWindowElement(
            "Song imported",
            body,
            new List<BasicButtonElement> { viewButton, dismissButton },
            modalSize: new TVVector(PreferencesModal.RowWidth + 40f, body.GetSize().Y + 130f));
        window.AddChild(modal, "importNotice");
    }

    internal static void Show(WindowElement window, Song song)
    {
        // A null song or null notes gives an empty list, so only the "nothing needed converting"
        // line is shown.
        var notes = song?.ConversionNotes ?? new List<ConversionNote>();
        var body = new VerticalStackElement { Spacing = 6f };
        body.Set<SizeTrait>(new TVVector(PreferencesModal.RowWidth, 0f), "Show");

        if (notes.Count == 0)
        {
            body.AddChild(MakeText("Nothing in this song needed converting.", PreferencesModal.RowWidth, bold: false), "none");
        }
        // GroupBy keeps channels in the order they first appear, and keeps each channel's notes in
        // their list order.
        foreach (var group in notes.GroupBy(n => n.Channel))
        {
            body.AddChild(MakeText(group.Key, PreferencesModal.RowWidth, bold: true), "ch-" + group.Key);
            foreach (var note in group)
            {
                var line = MakeText("   " + note.Text, PreferencesModal.RowWidth, bold: false);
                if (note.Lost)
                {
                    // Amber for what could not be carried over.
                    line.Set<ForegroundColorTrait>(new TVColor(new Color(240, 170, 110)), "Show");
                }
                body.AddChild(line, "note");
            }
        }

        // Copy takes its text from AsText, not from the shown elements, so lost notes carry no
        // amber marking in the copied text.
        var copyButton = Button("Copy", false, _ => ClipboardBridge.SetText(AsText(song)));
        var closeButton = Button("Close", true, args => args.Element.Parent.Parent.Kill());

        Element content = body;
        float contentHeight = body.GetSize().Y;
        // A 600-high body is wrapped in a 440-high scroll element, giving a modal 560 high; a
        // 300-high body is used directly, giving a modal 420 high.
        if (contentHeight > MaxBodyHeight)
        {
            var scroll = new VerticalScrollElement();
            scroll.Set<SizeTrait>(new TVVector(PreferencesModal.RowWidth + 16f, MaxBodyHeight), "Show");
            scroll.AddChild(body, "notes");
            content = scroll;
            contentHeight = MaxBodyHeight;
        }
        float height = contentHeight + 120f;
        var modal = new ModalWindowElement(
            "Conversion report",
            content,
            new List<BasicButtonElement> { closeButton, copyButton },
            modalSize: new TVVector(PreferencesModal.RowWidth + 40f, height));
        window.AddChild(modal, "conversionReport");
    }

    internal static string AsText(Song song)
    {
        var text = new StringBuilder();
        // A null song still yields the header line, ending after the colon, with no groups below
        // it.
        text.AppendLine("Conversion report: " + song?.Name);
        foreach (var group in (song?.ConversionNotes ?? new List<ConversionNote>()).GroupBy(n => n.Channel))
        {
            text.AppendLine(group.Key);
            foreach (var note in group)
            {
                // Lines are indented two spaces here, against three on screen, and lost notes are
                // not marked.
                text.AppendLine("  " + note.Text);
            }
        }
        return text.ToString();
    }

    static TextElement MakeText(string text, float width, bool bold = false)
    {
        var element = new TextElement { WordWrap = true };
        element.Set<TextTrait>(new TVText(text), "MakeText");
        element.Set<FontTrait>(PreferencesModal.Body, "MakeText");
        // A function is passed rather than a colour, so bold text follows the current theme's
        // BodyText; lost lines override this in Show.
        element.Set<ForegroundColorTrait>(new TVColor(() => bold ? StaticResources.Theme.BodyText : new Color(200, 200, 210)), "MakeText");
        element.Set<SizeTrait>(new TVVector(width, 0f), "MakeText");
        return element;
    }

    static BasicButtonElement Button(string label, bool primary, Action<ClickEventArgs> onClick)
    {
        // Primary buttons get white text and the theme's positive fill states; other buttons get
        // BodyText and the neutral states.
        var button = new BasicButtonElement(label,
            () => primary ? Color.White : StaticResources.Theme.BodyText,
            new TVSmartFill { States = primary ? StaticResources.Theme.PositiveButtonStates : StaticResources.Theme.NeutralButtonStates },
            new TVVector(), ModalButtons.Footer, new TVEvent<ClickEventArgs>(onClick));
        button.Set<FontTrait>(PreferencesModal.Body, "Button");
        return button;
    }
}
