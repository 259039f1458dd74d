using Microsoft.Xna.Framework;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using Selbevex.Core;
using GustUI.TraitValues;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using RalriTor.Data;

using Selbevex.Services;
using Selbevex.Services.Providers.SelbevexCentral;
using Traits = GustUI.Traits;

namespace RalriTor
{
    /// <summary>
    /// The first tab, a launchpad rather than a place to land. The recent songs come first because most
    /// visits are to carry on where you were; the templates and the bundled demos follow for someone
    /// starting out or wanting to see what the app does.
    ///
    /// Every card grid here is one <see cref="CardGrid"/>, the same five-wide grid Song Packs uses, so the
    /// welcome page and the packs page cannot show different layouts.
    /// </summary>
    internal static class WelcomeScreen
    {
        const float Width = 700;
        const float Pad = 24;
        const int Columns = 5;
        const float Gap = 12;
        const float RowGap = 10;

        /// <summary>The height of the sign-in banner.</summary>
        const float SignInBannerHeight = 84;

        /// <summary>The size of the "Don't show again" box on the sign-in banner.</summary>
        const float DismissBoxSize = 24;

        /// <summary>
        /// What the box says when you hover it, so it does not look decorative.
        /// </summary>
        const string DismissTooltip = "Dismiss — don't show this again";

        /// <summary>The room a heading or a title line takes above what follows it.</summary>
        const float UpdateHeadlineHeight = 26;

        /// <summary>
        /// The pitch of one banner text line. It is also the height of inline text and link runs.
        /// </summary>
        const float UpdateLineHeight = 20;

        /// <summary>The width of the toned side strip at the left of a "What's new" row.</summary>
        const float WhatsNewTabWidth = 3;

        /// <summary>
        /// Two lines: the title and the tag under it.
        /// </summary>
        const float WhatsNewRowHeight = 44;

        /// <summary>
        /// The size of the Dismiss button under "What's new".
        /// </summary>
        const float DismissWidth = 130;

        /// <summary>
        /// Also the height of the update banner's download button.
        /// </summary>
        const float DismissHeight = 36;

        /// <summary>Where a grid starts under its heading, which is the heading's height.</summary>
        const float TemplateGridTop = 22;

        /// <summary>The gap under the templates grid.</summary>
        const float TemplateTail = 14;

        static int RecentRows => 8;

        /// <summary>Text on the studio background.</summary>
        static Color BodyText => StaticResources.Theme.BodyText;

        /// <summary>The signature accent.</summary>
        static Color Accent => StaticResources.Theme.AccentSelection;

        /// <summary>Secondary text, hints and captions.</summary>
        static Color DimText => StaticResources.Theme.SecondaryText;

        /// <summary>
        /// A new layout on every access, always with these same five values.
        /// </summary>
        static CardGridLayout Layout => new CardGridLayout(Width, Columns, Pad, Gap, RowGap);

        internal static Element Build(RalriTorGame game)
        {
            VerticalStackElement column = new VerticalStackElement { Spacing = 6 };
            column.Set<SizeTrait>(new TVVector(Width, 0), nameof(Build));

            // Each call appends to the column, so this order is the page's top-to-bottom order.
            AddSignInBanner(column, game);
            AddUpdateBanner(column);
            AddWhatsNew(column);
            AddRecent(column, game);
            AddTemplates(column, game);
            AddDemos(column, game);
            return column;
        }

        /// <summary>
        /// The Central service, or null when this install has none.
        /// </summary>
        static SelbevexCentralService Central => PackLicensing.Central;

        static ServiceConnectionState? CentralState()
        {
            var central = Central;
            // A disabled service, a missing registry and no service at all all give null, so
            // callers treat them alike.
            return central != null && (ServiceHost.Registry?.IsEnabled(central.Id) ?? false)
                ? central.State : (ServiceConnectionState?)null;
        }

        /// <summary>
        /// Rebuilds a section whenever Central's connection state changes, so the user sees the banner
        /// go away on its own once they are in. Stops listening once the section is gone.
        /// </summary>
        static void OnCentralChanged(Element host, System.Action refill)
        {
            var central = Central;
            if (central == null)
                return;

            var context = System.Threading.SynchronizationContext.Current;
            central.StateChanged += Changed;

            void Changed(IMuzeService service)
            {
                // StateChanged can be raised off the thread that built the page. The handler posts
                // back to the context captured at subscription, so refill only touches elements
                // there. With no captured context, or when already on it, it runs inline.
                if (context != null && System.Threading.SynchronizationContext.Current != context)
                    context.Post(_ => Go(), null);
                else
                    Go();
            }

            void Go()
            {
                // A section that has left the tree unsubscribes here, on the first event after it
                // was removed. Until that event arrives, the static event keeps this closure and
                // the detached host alive.
                if (host.Parent == null)
                {
                    central.StateChanged -= Changed;
                    return;
                }

                refill();
            }
        }

        // ------------------------------------------------------------------ sign in

        /// <summary>
        /// Everything on this page is local, which is why someone who has used it offline is the wrong
        /// person to chase. It is worth saying once, in a way they can dismiss. And only to someone
        /// not signed in, so signing in is the thing that makes it go away rather than a line that
        /// stays as your reward.
        /// </summary>
        static void AddSignInBanner(VerticalStackElement stack, RalriTorGame game)
        {
            var host = new FilledRectangleElement(0, 0, (int)Width, 0, new TVFillSolidColor(Color.Transparent));
            stack.AddChild(host, "signInHost");

            // Rebuilds the banner from the current state; run again on every change.
            void Refill()
            {
            host.ClearChildren();

            // When hidden, the host stays in the stack at zero height, so a later refill can grow
            // it in place without reordering the page.
            if (!WelcomeSignIn.ShowBanner(UserPreferences.SignInNudgeDismissed, CentralState()))
            {
                host.Set<SizeTrait>(new TVVector(Width, 0), nameof(AddSignInBanner));
                return;
            }

            // 700 - 24 - 24 = 652.
            float bannerWidth = Width - Pad - Pad;
            var card = new FilledRectangleElement(0, 0, (int)bannerWidth, 84, new TVFillSolidColor(() => WhatsNewTint));
            card.Set<PositionTrait>(new TVVector(Pad, 0), nameof(AddSignInBanner));
            host.AddChild(card, "signInBanner");

            card.AddChild(new FilledRectangleElement(0, 0, 3, 84, new TVFillSolidColor(() => Accent)), "tab");

            // 3 + 12 = 15, just clear of the accent strip.
            float copyX = WhatsNewTabWidth + Gap;
            // 652 - 15 - 24 - 20 = 593.
            float copyWidth = bannerWidth - copyX - Pad - UpdateLineHeight;
            var secondary = StaticResources.Theme.UiFontSmall;

            card.AddChild(BannerText("Welcome to ralritor.", copyX, 6, copyWidth, () => BodyText, StaticResources.Theme.UiFontSecondary), "signInTitle");
            card.AddChild(BannerText("While not required, ralritor works better when you use an selbevex central account.", copyX, 32, copyWidth, () => DimText, secondary), "signInBody");

            float lineY = 56;
            float x = copyX;

            // Each call returns its own width, so x walks along the line and the runs sit end to
            // end.
            x += InlineLink(card, "Click here to sign in", x, lineY, secondary, "signInLink", game.RequestCentralSignIn);
            x += InlineText(card, ", or ", x, lineY, secondary, "signInOr");
            x += InlineLink(card, "click here to sign up", x, lineY, secondary, "signUpLink", () => ServicesTab.OpenUrl("https://www.studio-accounts.example/signup"), "https://www.studio-accounts.example/signup");
            InlineText(card, ".", x, lineY, secondary, "signInEnd");

            // Dismiss, with the same hover feedback the other small controls give.
            Element dismissButton = IconButton.Build(
                card,
                (int)(bannerWidth - DismissBoxSize - 8),
                8,
                (int)DismissBoxSize,
                (int)DismissBoxSize,
                UIFont.Icon(UIFont.Symbol.Close),
                () => DimText,
                new TVFillSolidColor(Color.Transparent),
                "signInDismiss",
                DismissTooltip,
                () =>
                {
                    // Saved immediately, so the choice sticks whatever happens next.
                    UserPreferences.SignInNudgeDismissed = true;
                    // Refill clears the dismiss button away. Its exit handler may never run to
                    // hide the tooltip, so it is hidden here first.
                    GustUI.Elements.TooltipElement.Hide();
                    Refill();
                });

            FilledRectangleElement dismissVeil = new FilledRectangleElement(0, 0, (int)DismissBoxSize, (int)DismissBoxSize, new TVFillSolidColor(Color.Transparent));
            dismissButton.AddChild(dismissVeil, "veil");

            dismissButton.ElementTrait<Traits.OnEnterTrait>().Set(new TVEvent<ClickEventArgs>(args =>
            {
                dismissVeil.Set<Traits.BackgroundFillTrait>(new TVFillSolidColor(() => WhatsNewHover));
                GustUI.Elements.TooltipElement.Show(DismissTooltip, args.GlobalMousePosition.AsXna);
            }));

            dismissButton.ElementTrait<Traits.OnExitTrait>().Set(new TVEvent<ClickEventArgs>(_ =>
            {
                dismissVeil.Set<Traits.BackgroundFillTrait>(new TVFillSolidColor(Color.Transparent));
                GustUI.Elements.TooltipElement.Hide();
            }));

            // The 84-high card plus a 10-pixel gap under it.
            host.Set<SizeTrait>(new TVVector(Width, 84 + 10), nameof(AddSignInBanner));
            }

            Refill();

            OnCentralChanged(host, Refill);
        }

        /// <summary>
        /// A run of plain text the caller positions, in the dim colour, so the link after it stands
        /// out. Returns its width.
        /// </summary>
        static float InlineText(Element parent, string text, float x, float y, GustUI.TraitValues.TVFont font, string name)
        {
            float width = TextElement.Measure(text, font).X;

            TextElement line = new TextElement { WordWrap = false };
            line.Set<PositionTrait>(new TVVector(x, y), nameof(InlineText));
            // Sized two wider than measured but returns the measured width. The next run starts
            // where the text ends, not at the slack.
            line.Set<SizeTrait>(new TVVector(width + 2, UpdateLineHeight), nameof(InlineText));
            line.Set<FontTrait>(font, nameof(InlineText));
            line.Set<ForegroundColorTrait>(new TVColor(() => DimText), nameof(InlineText));
            line.Set<TextTrait>(new TVText(text), nameof(InlineText));
            parent.AddChild(line, name);
            return width;
        }

        /// <summary>
        /// Studio's "this opens something" idiom: an accent-coloured word, underlined while the pointer
        /// is on it, acting on a press and release inside it. Returns its width.
        /// </summary>
        internal static float InlineLink(Element parent, string text, float x, float y, GustUI.TraitValues.TVFont font, string name, System.Action onClick, string tooltip = null)
        {
            float width = TextElement.Measure(text, font).X;

            // Ceiling rather than a plain cast, so the hit area covers the whole measured text. A
            // width of 120.6 gives 121, not 120.
            FilledRectangleElement host = new FilledRectangleElement(
                0, 0, (int)System.Math.Ceiling(width), (int)UpdateLineHeight,
                new TVFillSolidColor(Color.Transparent));
            host.Set<PositionTrait>(new TVVector(x, y), nameof(InlineLink));
            parent.AddChild(host, name);

            TextElement label = new TextElement { WordWrap = false };
            label.Set<PositionTrait>(new TVVector(0, 0), nameof(InlineLink));
            label.Set<SizeTrait>(new TVVector(width + 2, UpdateLineHeight), nameof(InlineLink));
            label.Set<FontTrait>(font, nameof(InlineLink));
            label.Set<ForegroundColorTrait>(new TVColor(() => Accent), nameof(InlineLink));
            label.Set<TextTrait>(new TVText(text), nameof(InlineLink));
            host.AddChild(label, "label");

            // Sits at UpdateLineHeight - 3, which is 17 down a 20-high line. It stays invisible
            // until the pointer enters.
            FilledRectangleElement underline = new FilledRectangleElement(
                0, (int)UpdateLineHeight - 3, (int)System.Math.Ceiling(width), 1,
                new TVFillSolidColor(() => Accent)) { Opacity = 0 };
            host.AddChild(underline, "underline");

            bool pressed = false;
            host.AddTrait<Traits.OnEnterTrait>().Set(new TVEvent<ClickEventArgs>(_ => underline.Opacity = 1));
            host.ElementTrait<Traits.OnExitTrait>().Set(new TVEvent<ClickEventArgs>(_ => { pressed = false; underline.Opacity = 0; }));
            host.ElementTrait<Traits.OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => pressed = true));
            host.ElementTrait<Traits.OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
            {
                // Fires only when the press also landed inside. Leaving resets the flag, so
                // pressing, dragging out and back, then releasing does nothing.
                if (!pressed)
                    return;
                pressed = false;
                onClick();
            }));

            if (!string.IsNullOrEmpty(tooltip))
                GustUI.Elements.TooltipElement.Attach(host, tooltip);

            return width;
        }

        // ------------------------------------------------------------------ selbevex update

        /// <summary>
        /// Says so, and names what the new version has, before the download bar appears. Refilled from
        /// UpdateService.Updated so it lands when the check returns rather than when the page is opened.
        /// </summary>
        static void AddUpdateBanner(VerticalStackElement stack)
        {
            FilledRectangleElement host = new FilledRectangleElement(0, 0, (int)Width, 0, new TVFillSolidColor(Color.Transparent));
            stack.AddChild(host, "updateHost");

            void Refill()
            {
            host.ClearChildren();

            if (!UpdateService.UpdateAvailable)
            {
                host.Set<SizeTrait>(new TVVector(Width, 0), nameof(AddUpdateBanner));
                return;
            }

            float bannerWidth = Width - Pad - Pad;

            // "And what you'd get", from our own release notes: the first three, with a count of the
            // rest under them.
            List<ChangelogEntry> changes = System.Linq.Enumerable.ToList(UpdateService.WhatYouWouldGet);
            // For seven changes: three bullets, then "…and 4 more changes".
            int shown = System.Math.Min(3, changes.Count);

            const float Top = 6;

            // Top, 40 for the title and date lines, one line per bullet, one for the "more" line
            // if any, and one of bottom room. Seven changes give 6 + 40 + 60 + 20 + 20 = 146.
            float height = Top + 40 + shown * UpdateLineHeight
                + (changes.Count > shown ? UpdateLineHeight : 0)
                + UpdateLineHeight;
            var card = new FilledRectangleElement(0, 0, (int)bannerWidth, (int)height,
                new TVFillSolidColor(() => WhatsNewTint));
            card.Set<PositionTrait>(new TVVector(Pad, 0), nameof(AddUpdateBanner));
            host.AddChild(card, "updateBanner");

            card.AddChild(new FilledRectangleElement(0, 0, 3, (int)height,
                new TVFillSolidColor(() => Accent)), "tab");

            float contentX = WhatsNewTabWidth + Gap;
            // Leaves room at the right for the download button plus 32 of margin.
            float textWidth = bannerWidth - contentX - UpdateButton.Width - 32;

            // "ralritor 2026.3.11" rather than 2026.3.11 alone. The number says nothing about
            // which program was meant.
            card.AddChild(BannerText(
                "ralritor " + UpdateService.AvailableLabel + " is available",
                contentX, Top, textWidth,
                () => BodyText, StaticResources.Theme.UiFontSecondary), "updateTitle");

            // What it came to and when, with the stream it is on. All three from UpdateService's
            // snapshot at check time, so the line reads the same for the whole visit.
            string when = UpdateService.ReleasedOn.HasValue
                ? "Released " + UpdateService.ReleasedOn.Value.ToString("d MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture) + "  ·  you have " + AppVersion.Display
                : "You have " + AppVersion.Display;

            if (UpdateService.OfferIsBeta)
                when = "Beta, may be less stable  ·  " + when;

            card.AddChild(BannerText(when,
                contentX, 32, textWidth,
                () => DimText, StaticResources.Theme.UiFontSmall), "updateWhen");

            // Bullets start under the date line, which sits at 32.
            float lineY = 52;
            for (int i = 0; i < shown; i++)
            {
                card.AddChild(BannerText("•  " + changes[i].Title,
                    contentX, lineY, bannerWidth - contentX - Gap,
                    () => DimText, StaticResources.Theme.UiFontSmall), "updateItem-" + i);
                lineY += UpdateLineHeight;
            }

            if (changes.Count > shown)
            {
                int more = changes.Count - shown;
                card.AddChild(BannerText("…and " + more + " more change" + (more == 1 ? "" : "s"),
                    contentX, lineY, bannerWidth - contentX - Gap,
                    () => DimText, StaticResources.Theme.UiFontSmall), "updateMore");
                lineY += UpdateLineHeight;
            }

            BasicButtonElement download = UpdateButton.Create(
                new TVVector(bannerWidth - UpdateButton.Width - Gap, RowGap),
                DismissHeight,
                PreferencesModal.Body
            );
            card.AddChild(download, "updateDownload");

            // Card height plus the same 10-pixel gap the sign-in banner leaves.
            host.Set<SizeTrait>(new TVVector(Width, height + 10), nameof(AddUpdateBanner));
            }

            Refill();

            // Same pattern as OnCentralChanged: a removed section unsubscribes on the next event.
            // Nothing here posts back to a captured context.
            void OnUpdated()
            {
                if (host.Parent == null)
                {
                    UpdateService.Updated -= OnUpdated;
                    return;
                }

                Refill();
            }

            UpdateService.Updated += OnUpdated;
        }

        /// <summary>
        /// A caption, under whatever it sits under. Studio's own tones rather than the notice palette,
        /// there being no notification to show here.
        /// </summary>
        static TextElement BannerText(string text, float x, float y, float width, Func<Color> colour, GustUI.TraitValues.TVFont font)
        {
            TextElement caption = new TextElement { WordWrap = false };
            caption.Set<PositionTrait>(new TVVector(x, y), nameof(BannerText));
            caption.Set<SizeTrait>(new TVVector(width, UpdateLineHeight), nameof(BannerText));
            caption.Set<FontTrait>(font, nameof(BannerText));
            caption.Set<ForegroundColorTrait>(new TVColor(colour), nameof(BannerText));
            // Ellipsised to the width actually laid out, because WordWrap = false otherwise
            // spills a long line's tail under the next one.
            caption.Set<TextTrait>(new TVText(TextElement.Ellipsise(text ?? "", width, font)), nameof(BannerText));
            return caption;
        }

        /// <summary>
        /// Nearly clear, so the welcome page's cards stand out against what it sits on.
        /// </summary>
        static Color WhatsNewTint => Wash(12);

        /// <summary>The alternating shade, fainter again.</summary>
        static Color WhatsNewTintAlt => Wash(5);

        /// <summary>The wash of the app's own text colour. Tints a surface one notch toward its ink.</summary>
        static Color WhatsNewHover => Wash(28);

        /// <summary>The app's text colour, washed over whatever it sits on.</summary>
        internal static Color Wash(byte alpha)
        {
            var ink = StaticResources.Theme.BodyText;
            return new Color(ink.R, ink.G, ink.B, alpha);
        }

        // ------------------------------------------------------------------ what's new

        /// <summary>
        /// Every change since the version the user last saw, dismissible, and not shown when there is
        /// nothing to catch up on.
        /// </summary>
        static void AddWhatsNew(VerticalStackElement stack)
        {
            FilledRectangleElement host = new FilledRectangleElement(0, 0, (int)Width, 0, new TVFillSolidColor(Color.Transparent));
            stack.AddChild(host, "whatsNewHost");

            void Refill()
            {
            host.ClearChildren();

            List<ChangelogEntry> entries = System.Linq.Enumerable.ToList(ChangelogService.WhatsNew);

            if (entries.Count == 0)
            {
                host.Set<SizeTrait>(new TVVector(Width, 0), nameof(AddWhatsNew));
                return;
            }

            TextElement heading = (TextElement)WelcomeScreen.Heading("What's new");
            heading.Set<PositionTrait>(new TVVector(Pad, 0), nameof(AddWhatsNew));
            host.AddChild(heading, "whatsNewHeading");

            float width = Width - Pad - Pad;
            float y = UpdateHeadlineHeight;

            // Rows stack 44 apart below the 26-high heading. With two entries, y ends at 26 + 88 =
            // 114.
            for (int i = 0; i < entries.Count; i++)
            {
                Element row = WhatsNewRow(entries[i], width, i);
                row.Set<PositionTrait>(new TVVector(Pad, y), nameof(AddWhatsNew));
                host.AddChild(row, "whatsNew-" + i);
                y += WhatsNewRowHeight;
            }

            BasicButtonElement dismiss = new BasicButtonElement(
                "Dismiss",
                () => StaticResources.Theme.BodyText,
                new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
                new TVVector(Pad + width - DismissWidth, y + 6),
                new TVVector(DismissWidth, DismissHeight),
                new TVEvent<GustUI.TraitValues.ClickEventArgs>(_ =>
                {
                    // Recorded as seen, so coming back tomorrow does not start the same list again;
                    // and taken off the screen, or the next frame would still be drawing it.
                    ChangelogService.Dismiss();
                    Refill();
                })
            );

            // The app face, not XNA's content font: a control standing next to in-app copy reads as
            // part of the app only when it is set in the app's own face.
            dismiss.Set<FontTrait>(PreferencesModal.Body, nameof(AddWhatsNew));
            host.AddChild(dismiss, "whatsNewDismiss");

            // The 36-high button at y + 6 takes 42. The extra 6, plus the 8 added to the height
            // below, is room under it. Two entries give a height of 114 + 48 + 8 = 170.
            y += 48;

            host.Set<SizeTrait>(new TVVector(Width, y + 8), nameof(AddWhatsNew));
            }

            Refill();

            // The notes can land after the page was built, so without this they would only appear on
            // the next visit.
            void OnLoaded()
            {
                if (host.Parent == null)
                {
                    ChangelogService.Loaded -= OnLoaded;
                    return;
                }

                Refill();
            }

            ChangelogService.Loaded += OnLoaded;
        }

        /// <summary>
        /// The title over a tag naming the area and type of the change. The strip and the tag are toned
        /// by the type, so the list says which changes were additions at a glance.
        /// </summary>
        static Element WhatsNewRow(ChangelogEntry entry, float width, int index)
        {
            // Read once per build. The strip and tag keep this colour until the row is rebuilt,
            // while the row background follows the theme through its lambda.
            Color tab = WhatsNewTypeColor(entry.Type);

            FilledRectangleElement row = new FilledRectangleElement(
                0, 0, (int)width, (int)WhatsNewRowHeight,
                new TVFillSolidColor(() => (index & 1) == 0 ? WhatsNewTint : WhatsNewTintAlt));

            row.AddChild(new FilledRectangleElement(
                0, 0, (int)WhatsNewTabWidth, (int)WhatsNewRowHeight,
                new TVFillSolidColor(tab)), "tab");

            // A little in from the tab, so the text does not run under it.
            const float Left = WhatsNewTabWidth + Gap;
            float textWidth = width - Left - Gap;

            // Two lines, not a line and a span on the end of it: a title is proportionally wide, so
            // sharing the line would take the room the type needed.
            TextElement title = new TextElement { WordWrap = false };
            // Set in the app face rather than the XNA one.
            title.Set<PositionTrait>(new TVVector(Left, 5), nameof(WhatsNewRow));
            title.Set<SizeTrait>(new TVVector(textWidth, 24), nameof(WhatsNewRow));
            title.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, nameof(WhatsNewRow));
            title.Set<ForegroundColorTrait>(new TVColor(() => BodyText), nameof(WhatsNewRow));
            title.Set<TextTrait>(new TVText(TextElement.Ellipsise(entry.Title, textWidth, StaticResources.Theme.UiFontSecondary)), nameof(WhatsNewRow));
            row.AddChild(title, "title");

            // The area means nothing without one, and a line that says which type it was is what tells
            // a new feature from a fix to a setting at a glance.
            string tag = string.IsNullOrEmpty(entry.Area) ? entry.Type
                : string.IsNullOrEmpty(entry.Type) ? entry.Area
                : entry.Area + "  ·  " + entry.Type;

            TextElement area = new TextElement { WordWrap = false };
            area.Set<PositionTrait>(new TVVector(Left, UpdateHeadlineHeight), nameof(WhatsNewRow));
            area.Set<SizeTrait>(new TVVector(textWidth, 16), nameof(WhatsNewRow));
            area.Set<FontTrait>(StaticResources.Theme.UiFontSmall, nameof(WhatsNewRow));
            area.Set<ForegroundColorTrait>(new TVColor(() => tab), nameof(WhatsNewRow));
            area.Set<TextTrait>(new TVText(tag), nameof(WhatsNewRow));
            row.AddChild(area, "tag");

            // Depth 10 puts the hover wash over the title and tag as well as the background.
            FilledRectangleElement veil = new FilledRectangleElement(0, 0, (int)width, (int)WhatsNewRowHeight, new TVFillSolidColor(Color.Transparent)) { Depth = 10 };
            row.AddChild(veil, "veil");

            row.AddTrait<Traits.OnEnterTrait>().Set(new TVEvent<ClickEventArgs>(_ => veil.Set<Traits.BackgroundFillTrait>(new TVFillSolidColor(() => WhatsNewHover))));
            row.ElementTrait<Traits.OnExitTrait>().Set(new TVEvent<ClickEventArgs>(_ => veil.Set<Traits.BackgroundFillTrait>(new TVFillSolidColor(Color.Transparent))));

            // The notes themselves, on hover, since they are clipped to what fits and the copy is
            // hand-written precisely so it explains on its own. Attach rather than a second pair of
            // enter and leave handlers on the row.
            if (!string.IsNullOrWhiteSpace(entry.Details))
                GustUI.Elements.TooltipElement.Attach(row, entry.Details);

            return row;
        }

        /// <summary>
        /// One colour per kind of change, so the toned tab and the type label work as one. Anything else
        /// gets a neutral grey rather than inventing a new palette for one label.
        /// </summary>
        static Color WhatsNewTypeColor(string type)
        {
            GustUI.Theme t = StaticResources.Theme;

            // Trimmed and lower-cased first, so " Bug Fix" matches. Null is treated as empty and
            // gets the grey.
            return (type ?? "").Trim().ToLowerInvariant() switch
            {
                "new feature" => t.AccentModPositive,
                "bug fix"     => t.AccentPlayhead,
                "improvement" => t.AccentSelection,
                "performance" => t.AccentWarning,
                _ => new Color(120, 132, 150)
            };
        }

        // ------------------------------------------------------------------ recent

        /// <summary>
        /// The recent songs, one per row and newest first, which is the order RecentProjects keeps them
        /// in. Flat rows rather than tiles: a tile grid says "choose one of these" and a list says
        /// "open this one", which is what a recent list is.
        /// </summary>
        static void AddRecent(VerticalStackElement stack, RalriTorGame game)
        {
            // At most RecentRows (8) entries, in the order RecentProjects returns them.
            List<RalriTor.Data.RecentProjects.Entry> entries = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(RalriTor.Data.RecentProjects.All(), RecentRows));

            if (entries.Count == 0)
                return;

            stack.AddChild(Heading("Recent"), "recentHeading");

            // The row's content is inset from the two edges by Pad on each side.
            float rowWidth = Width - Pad - Pad;

            const float rowSpace = 24;

            // A list needs a wrapper to hold its rows.
            FilledRectangleElement list = new FilledRectangleElement(0, 0, (int)Width, (int)(entries.Count * rowSpace), new TVFillSolidColor(Color.Transparent));

            for (int i = 0; i < entries.Count; i++)
                list.AddChild(RecentRow(entries[i], game, i * rowSpace, rowWidth), "recent-" + i);

            stack.AddChild(list, "recentList");
            stack.AddChild(Spacer(8), "recentGap");
        }

        static Element RecentRow(RalriTor.Data.RecentProjects.Entry entry, RalriTorGame game, float y, float width)
        {
            // Prefers the local copy's path. The caption below still reads LocalPath, so an entry
            // with only Path and no service name is captioned "This computer".
            string path = string.IsNullOrEmpty(entry.LocalPath) ? entry.Path : entry.LocalPath;

            // A store-backed file shows the service it belongs to rather than whatever cache folder it
            // is sitting in, which would be gibberish.
            string caption = string.IsNullOrEmpty(entry.ServiceName) ? ShortPath(entry.LocalPath) : entry.ServiceName;

            // The shared row (FileRow) names the date too. Quiet, and only when there is one.
            string date = entry.Opened == default ? null : FileRow.FormatDate(entry.Opened.ToLocalTime());

            Element row = FileRow.Build(y, width, path, false, true, entry.Name, caption, false, date);
            row.Set<PositionTrait>(new TVVector(Pad, y), nameof(RecentRow));

            // One row, one highlight: the hover washes the whole band rather than just the name, so
            // reaching for it takes in the date the same as the title.
            FilledRectangleElement veil = new FilledRectangleElement(0, 0, (int)width, 22, new TVFillSolidColor(Color.Transparent)) { Depth = 10 };
            row.AddChild(veil, "veil");

            row.AddTrait<Traits.OnEnterTrait>().Set(new TVEvent<ClickEventArgs>(_ => veil.Set<Traits.BackgroundFillTrait>(new TVFillSolidColor(() => WhatsNewHover))));
            row.ElementTrait<Traits.OnExitTrait>().Set(new TVEvent<ClickEventArgs>(_ => veil.Set<Traits.BackgroundFillTrait>(new TVFillSolidColor(Color.Transparent))));

            row.ElementTrait<Traits.OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => game.RequestOpenRecent(entry)));

            return row;
        }

        /// <summary>
        /// The name of the song's own folder, where one exists, so C:\Songs\hello.ez says where
        /// hello.ez is.
        /// </summary>
        static string ShortPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "This computer";

            // Only a path with no folder to name falls back.
            string folder = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(path) ?? "");
            return string.IsNullOrEmpty(folder) ? "This computer" : folder;
        }

        // ------------------------------------------------------------------ templates

        /// <summary>
        /// Starting points: each card opens a fresh song from a template.
        ///
        /// Rebuilt when Song Packs has downloaded something new, because what the page was built from
        /// is what it shows: otherwise a new template would appear only after a restart.
        /// </summary>
        static void AddTemplates(VerticalStackElement stack, RalriTorGame game)
        {
            FilledRectangleElement host = new FilledRectangleElement(0, 0, (int)Width, 0, new TVFillSolidColor(Color.Transparent));
            stack.AddChild(host, "templateHost");

            void Refill()
            {
            // Read before the old grid is cleared, so if this throws, the previous cards stay.
            List<RalriTor.Data.SongTemplates.Template> templates = RalriTor.Data.SongTemplates.Available();

            host.ClearChildren();

            if (templates.Count == 0)
            {
                host.Set<SizeTrait>(new TVVector(Width, 0), nameof(AddTemplates));
                return;
            }

            host.AddChild(WelcomeScreen.Heading("Start from a pack"), "templateHeading");

            // A demo template and a product template are different kinds of card.
            Element grid = CardGrid.Build(templates.Select(template => new CardGrid.CardSpec
            {
                Key = "template/" + template.ProductId + (template.IsDemo ? "/demo" : ""),
                Title = template.Name,
                Subtitle = template.Summary,
                Kind = template.IsDemo ? CardGrid.CardKind.Demo : CardGrid.CardKind.Template,
                ProductId = template.ProductId,
                OnClick = () => game.RequestNewFromTemplate(template)
            }), Layout);

            // Placed under the heading; the horizontal offset is whatever the grid's centring left.
            grid.Set<PositionTrait>(new TVVector(grid.GetRelativePosition().X, TemplateGridTop), nameof(AddTemplates));
            host.AddChild(grid, "grid");

            // Heading room 22, plus the grid, plus a 14 gap. A 100-high grid gives 136.
            host.Set<SizeTrait>(new TVVector(Width, TemplateGridTop + grid.GetSize().Y + TemplateTail), nameof(AddTemplates));
            }

            Refill();

            void OnPacksChanged()
            {
                if (host.Parent == null) { RalriTor.Data.SongRepository.PacksChanged -= OnPacksChanged; return; }
                Refill();
            }

            RalriTor.Data.SongRepository.PacksChanged += OnPacksChanged;
        }

        // ------------------------------------------------------------------ demos

        /// <summary>
        /// The bundled song files, each named and captioned. Clicking opens the installed copy. A demo
        /// that needs an account is dimmed until the user is signed in.
        /// </summary>
        static void AddDemos(VerticalStackElement stack, RalriTorGame game)
        {
            // The section heading is built once, the grid below it is rebuilt so a sign-in or a sign-out
            // changes which demos are dimmed without needing a restart.
            stack.AddChild(Heading("Demos"), "demoHeading");

            FilledRectangleElement host = new FilledRectangleElement(0, 0, (int)Width, 0, new TVFillSolidColor(Color.Transparent));
            stack.AddChild(host, "demoHost");

            void Refill()
            {
            host.ClearChildren();

            // Read once per refill, so every card in one fill is judged against the same state.
            var state = CentralState();

            Element grid = CardGrid.Build(DemoLibraryService.Bundled.Select(demo =>
            {
                // Until detection has published its map, DemoNeedsSignIn is false for every key.
                // The first fill therefore dims nothing, and the refill after detection applies
                // the dimming.
                bool dim = WelcomeSignIn.DimDemo(DemoNeedsSignIn(demo.Key), state);

                return new CardGrid.CardSpec
                {
                    Key = "demo/" + demo.Name,
                    Title = demo.Name,
                    Subtitle = demo.Description,
                    Kind = CardGrid.CardKind.Demo,
                    ProductId = demo.ArtProductId,
                    Opacity = dim ? 0.5f : 1,
                    Note = dim ? "Needs an selbevex central account — sign in to play this demo's sounds" : null,
                    OnClick = () => game.RequestOpenDemo(demo.Key)
                };
            }), Layout);

            host.AddChild(grid, "demoGrid");
            host.Set<SizeTrait>(new TVVector(Width, grid.GetSize().Y), nameof(AddDemos));
            }

            Refill();
            OnCentralChanged(host, Refill);

            // Which demos need a sign-in, read once and remembered: the song file does not change, so
            // there is no point reading all of them again each time the sign-in state does, which is
            // what the refresh on that change is for
            if (demoSignInNeeds == null)
                _ = DetectDemoSignInAsync(host, Refill);

            // The cloud songs, listed from the Demos folder once the service answers.
            FilledRectangleElement cloudHost = new FilledRectangleElement(0, 0, (int)Width, 0, new TVFillSolidColor(Color.Transparent));
            stack.AddChild(cloudHost, "cloudDemos");
            // Not awaited. The cloud grid lands after Build has returned, and a failed listing
            // leaves the host at zero height.
            _ = LoadCloudDemosAsync(cloudHost, game);
        }

        /// <summary>Which bundled demos need a sign-in, filled in the once.</summary>
        static Dictionary<string, bool> demoSignInNeeds;
        static Task demoSignInDetection;

        static bool DemoNeedsSignIn(string key) =>
            demoSignInNeeds != null && demoSignInNeeds.TryGetValue(key, out bool needed) && needed;

        static async Task DetectDemoSignInAsync(Element host, System.Action refill)
        {
            // Every build that arrives before detection finishes awaits this one shared task, so
            // the bundled demos are read once per process.
            demoSignInDetection ??= DetectDemoSignIn();
            await demoSignInDetection;

            // The page may have been torn down while the files were read. Then there is nothing to
            // refill.
            if (host.Parent != null)
                refill();
        }

        /// <summary>
        /// Up to five songs from the Demos folder of the Central service, shown only when that service
        /// is enabled and in a state to list it.
        /// </summary>
        static async Task LoadCloudDemosAsync(FilledRectangleElement host, RalriTorGame game)
        {
            IMuzeService central = RalriTor.Data.ServiceHost.Registry?.Find("selbevex-central");
            ISongStorage bank = central as ISongStorage;

            // The same two conditions the bundled demos' banner reads. A "Couldn't load" under a service
            // that was never on is worse than nothing: it says something is wrong about a cloud setup
            // the user never wanted
            if (bank is not { } || !(RalriTor.Data.ServiceHost.Registry?.IsEnabled(central.Id) ?? false)
                || central.State is not ServiceConnectionState.SignedIn and not ServiceConnectionState.NeedsSignIn)
                return;

            StorageListing listing;

            try
            {
                listing = await bank.ListAsync("Demos");
            }
            catch (Exception)
            {
                // Nothing is shown when the folder cannot be read.
                return;
            }

            // The first five non-folder entries, in listing order.
            List<StorageEntry> songs = System.Linq.Enumerable.Take(System.Linq.Enumerable.Where(listing.Entries, e => !e.IsFolder), 5).ToList();

            if (songs.Count == 0)
                return;

            // Title falls back to the file name without its extension. Subtitle is the author, or
            // the service's name, with "  -  120 BPM" appended when a BPM is known.
            Element grid = CardGrid.Build(songs.Select(entry => new CardGrid.CardSpec
            {
                Key = "cloud/" + entry.Path,
                Title = entry.SongName ?? System.IO.Path.GetFileNameWithoutExtension(entry.Name),
                Subtitle = (entry.SongAuthor ?? central.Name) + (entry.Bpm == null ? "" : "  -  " + entry.Bpm + " BPM"),
                Kind = CardGrid.CardKind.CloudDemo,
                OnClick = () => game.RequestOpenServiceSong(central, bank, entry)
            }), Layout);

            // The grid sits 4 down, and the host height adds the same 4.
            grid.Set<PositionTrait>(new TVVector(0, 4), nameof(LoadCloudDemosAsync));
            host.AddChild(grid, "cloudGrid");
            host.Set<SizeTrait>(new TVVector(Width, grid.GetSize().Y + 4), nameof(LoadCloudDemosAsync));
        }

        /// <summary>
        /// One small section heading, in the theme's caption colour, used above each welcome-page list.
        /// </summary>
        static Element Heading(string text)
        {
            // Its height is TemplateGridTop, which is why grids start 22 below their heading.
            TextElement heading = new TextElement { WordWrap = false };
            heading.Set<PositionTrait>(new TVVector(Pad, 0), nameof(Heading));
            heading.Set<SizeTrait>(new TVVector(Width - Pad - Pad, TemplateGridTop), nameof(Heading));
            // The app face, like the rest of the section copy around it.
            heading.Set<FontTrait>(StaticResources.Theme.UiFontSmall, nameof(Heading));
            heading.Set<ForegroundColorTrait>(new TVColor(() => DimText), nameof(Heading));
            heading.Set<TextTrait>(new TVText(text), nameof(Heading));
            return heading;
        }

        static Element Spacer(float height) =>
            new FilledRectangleElement(0, 0, (int)Width, (int)height, new TVFillSolidColor(Color.Transparent));

        /// <summary>
        /// Reads each bundled demo once to see whether it needs a sign-in to play.
        /// </summary>
        internal static async Task DetectDemoSignIn()
        {
            // Ordinal keys, so lookups are case-sensitive and culture-independent.
            Dictionary<string, bool> needs = new(StringComparer.Ordinal);

            // Only the first and fifth members of each bundled entry are used: the dictionary key
            // and the song file name.
            foreach (var (name, _, _, _, songName) in DemoLibraryService.Bundled)
            {
                // Anything but a .eez is decided without reading it.
                if (!songName.EndsWith(".eez", StringComparison.OrdinalIgnoreCase))
                {
                    needs[name] = WelcomeSignIn.DemoNeedsSignIn(songName, null);
                    continue;
                }

                try
                {
                    // The song, fetched as itself, so that it is read with the same rules the demos
                    // are opened with rather than a second reader made to agree with them.
                    byte[] file = await SongRepository.FetchContentAsync(songName);
                    // A null fetch result is treated as an empty file. The bytes are decoded as
                    // UTF-8.
                    string fileLabel = Encoding.UTF8.GetString(file ?? Array.Empty<byte>());
                    string fileName = songName;
                    needs[name] = await Task.Run(() => WelcomeSignIn.DemoNeedsSignIn(fileName, () => { return fileLabel; }));
                }
                catch (Exception error)
                {
                    Console.WriteLine("[welcome] couldn't read the " + name + " demo to see what it needs: " + error.Message);
                    // A demo that could not be read counts as not needing a sign-in, so it shows
                    // at full opacity.
                    needs[name] = false;
                }
            }

            // Published only after the whole loop, so readers see either null or the complete map,
            // never a half-filled one.
            demoSignInNeeds = needs;
        }
    }
}
