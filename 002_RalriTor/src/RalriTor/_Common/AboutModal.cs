using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalriTor;

public static class AboutModal
{

    /// <summary>
    /// Read through a property each time, so the lambdas below pick up whatever theme is current
    /// when they run.
    /// </summary>
    private static Color WelcomeText => StaticResources.Theme.BodyText;
    /// <summary>
    /// The body text colour moved 40% of the way towards the surface border colour, giving a muted
    /// shade.
    /// </summary>
    private static Color VersionText => Color.Lerp(StaticResources.Theme.BodyText, StaticResources.Theme.SurfaceBorder, 0.4f);
    /// <summary>
    /// Returns a new window on every call. The welcome flag sets the logo padding, adds the lists
    /// panel, turns on acrylic and chooses between starting and cancelling the reveal.
    /// </summary>
    public static ModalWindowElement GetAbout(WindowElement _window, ContentManager content, RalriTorGame game, bool welcome = false)
    {
        VerticalStackElement stack = new VerticalStackElement();
        stack.Set<SizeTrait>(new TVVector(700, 650));

        // A null result means no logo, so the plain heading layout is used instead.
        LogoLockup? logo = LogoLockup.TryCreate(132, welcome);
        Element? motionTarget = null;
        if (logo != null)
        {
            logo.Restart();
            float logoHeight = logo.GetSize().Y;
            float logoTopPadding = welcome ? 24 : 0;
            float logoBottomPadding = welcome ? 24 : 0;
            float logoWidth = logo.GetSize().X;
            // The row is taller than the logo by 12 plus both paddings. A 132-high logo in welcome
            // mode gives 132 + 12 + 24 + 24 = 192.
            FilledRectangleElement logoRow = new FilledRectangleElement(
                0,
                0,
                700,
                (int)(logoHeight + 12 + logoTopPadding + logoBottomPadding),
                new TVFillSolidColor(Color.Transparent),
                0);
            // Centres the logo horizontally. A 300-wide logo is placed at x = (700 − 300) / 2 =
            // 200.
            logo.Set<PositionTrait>(new TVVector((700 - logoWidth) / 2f, logoTopPadding));
            logoRow.AddChild(logo, "logo-lockup");
            stack.AddChild(logoRow, "welcome logo");
        }

        // When there is no build date, the date part is empty and is left out by the two layouts
        // below.
        string dateText = AppVersion.BuiltOn?.ToString("d MMMM yyyy") is string builtOn
            ? $"Built on {builtOn}"
            : "";
        string year = $"© Copyright Alex Sample {AppVersion.CopyrightYear}";
        // A multi-line block used only by the layout without a logo. The date line and its line
        // break are dropped when there is no build date.
        string versionText = "Version " + AppVersion.Display
            + "\r\n" + (dateText.Length > 0 ? dateText + "\r\n" : "") + year;

        // Filtering out empty parts keeps the separator from doubling when there is no build date.
        string line = string.Join("  ·  ", new[] { "Version " + AppVersion.Display, dateText, year }
            .Where(part => part.Length > 0));

        if (logo != null)
        {

            // With the logo shown, a single muted version line sits under it.
            FilledRectangleElement versionRow = new FilledRectangleElement(
                0, 0, 700, 34, new TVFillSolidColor(Color.Transparent), 0);

            TextElement versionText2 = new TextElement();
            versionText2.Set<SizeTrait>(new TVVector(700, 24));
            versionText2.Set<FontTrait>(StaticResources.Theme.UiFontSmall);
            versionText2.Set<ForegroundColorTrait>(new TVColor(() => VersionText));
            versionText2.Set<TextTrait>(new TVText(line));
            versionText2.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment() { Alignment = HorizontalAlignment.Center });
            versionRow.AddChild(versionText2, "version");

            stack.AddChild(versionRow, "welcome text2");
            // The version row becomes the reveal's motion target, so it is non-null whenever a
            // reveal is started.
            motionTarget = versionRow;
        }
        else
        {

            TextElement welcomeText = new TextElement();
            welcomeText.Set<SizeTrait>(new TVVector(700, 50));
            welcomeText.Set<FontTrait>(StaticResources.Theme.UiFontLarge);
            welcomeText.Set<ForegroundColorTrait>(new TVColor(() => WelcomeText));
            welcomeText.Set<TextTrait>(new TVText("Welcome to ralritor"));
            welcomeText.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment() { Alignment = HorizontalAlignment.Center });

            TextElement versionText2 = new TextElement();
            versionText2.Set<SizeTrait>(new TVVector(700, 50));
            versionText2.Set<FontTrait>(StaticResources.Theme.UiFontSmall);
            versionText2.Set<ForegroundColorTrait>(new TVColor(() => VersionText));
            versionText2.Set<TextTrait>(new TVText(versionText));
            versionText2.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment() { Alignment = HorizontalAlignment.Center });

            stack.AddChild(welcomeText, "welcome text");
            stack.AddChild(versionText2, "welcome text2");
        }

        FilledRectangleElement? listsHost = null;
        if (welcome)
        {
            // It starts with zero height and grows to fit the lists added to it.
            listsHost = new FilledRectangleElement(
                0, 0, 700, 0, new TVFillSolidColor(Color.Transparent), 0)
            { SizeFitsChildren = true };
            listsHost.AddChild(WelcomeScreen.Build(game), "welcome lists");
            stack.AddChild(listsHost, "welcome lists host");
        }

        List<BasicButtonElement> buttons = new List<BasicButtonElement>()
        {
            new BasicButtonElement("Close", Color.White,
                new TVSmartFill() { States = StaticResources.Theme.PositiveButtonStates },
                new TVVector(0, 0),
                new TVVector(150, 40),
                new TVEvent<ClickEventArgs>(x => { game.RequestCloseAbout(); }))
        };

        // The names buy and ctx below refer to this same list. The final button order is therefore
        // Close, New project, Open project.
        List<BasicButtonElement> buy = buttons;

        void Add(string cmd, Func<Color> crc, int toggleWidth = 32)
        {
            // The main part of the split button starts a new project directly. The toggle part
            // opens the new-project menu under the button's parent, or under the button itself
            // when it has no parent.
            buy.Add(new SplitButtonElement(
            cmd, crc,
            new TVSmartFill() { States = StaticResources.Theme.NeutralButtonStates },
            new TVVector(0, 0),
            new TVVector(190, 40),
            new TVEvent<ClickEventArgs>(x => { game.RequestNewProjectFromAbout(); }),
            new TVEvent<ClickEventArgs>(x =>
            {
                NewProjectMenu.PopUnder(x.Element.Parent ?? x.Element, game);
            }), null, toggleWidth));
        }

        Add("New project", () => StaticResources.Theme.BodyText);

        List<BasicButtonElement> ctx = buttons;
        ctx.Add(new BasicButtonElement("Open project", () => StaticResources.Theme.BodyText,
            new TVSmartFill() { States = StaticResources.Theme.NeutralButtonStates },
            new TVVector(0, 0),
            new TVVector(150, 40),
            new TVEvent<ClickEventArgs>(
            x => { game.RequestOpenProjectFromAbout(); })));

        ModalWindowElement element = new ModalWindowElement("ralritor", stack,
            buttons,
            null,
            new TVVector(1200, 1200), closeable: true);

        if (welcome && game.AppAcrylic != null)
        {
            // Two fills with darkening of 0.7 and 0.78. That darkening only takes effect in light
            // mode.
            element.UseAcrylic(
                WelcomeAcrylic(game.AppAcrylic, 0.7f),
                WelcomeAcrylic(game.AppAcrylic, 0.78f));
        }

        // The reveal waits on the logo's Settled flag. In every other case, Cancel stops any
        // reveal that may still be running.
        if (welcome && logo != null)
        {
            WelcomeReveal.Begin(element, () => logo.Settled, listsHost, motionTarget);
        }
        else
        {
            WelcomeReveal.Cancel();
        }

        return element;
    }

    /// <summary>The welcome window's acrylic fill: darkened only in light
    /// mode and tinted with the raised surface colour.</summary>
    private static TVAcrylicFill WelcomeAcrylic(AcrylicLayer layer, float darken) =>
        new TVAcrylicFill(layer)
        {
            Grain = 0.1f,
            Darken = () => StaticResources.Theme.Mode == ThemeMode.Dark ? 0 : darken,
            Tint = () => StaticResources.Theme.SurfaceRaised,
            TintAmount = () => StaticResources.Theme.Mode == ThemeMode.Dark ? 0.82f : 0.22f
        };

}
