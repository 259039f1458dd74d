/*
 * Holds the UI's look: two fixed palettes, one per mode, and a Theme that forwards each colour
 * from whichever palette its Mode picks. Because every read goes through the current palette,
 * screens that read colours each frame follow SetMode at once. Button fills are built once as
 * colour lambdas that look up the shared theme in StaticResources when called. Hover and press
 * shades for positive and negative buttons are mixed from the base colour rather than stored.
 * ReadableOn picks black or white ink for a given fill.
 */
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace GustUI;

/// <summary>
/// Only Light selects the light palette; Dark and SkinDark both read the dark one, since Palette
/// tests for Light alone.
/// </summary>
public enum ThemeMode
{
    Dark,
    Light,
    SkinDark,
}

/// <summary>The colours of one theme mode.</summary>
public sealed class Palette
{
    /// <summary>
    /// Init-only, so a palette cannot change once built; switching mode changes which palette is
    /// read, not the colours inside it.
    /// </summary>
    public Color SurfaceBackdrop { get; init; }
    public Color SurfacePanel { get; init; }
    public Color SurfaceRaised { get; init; }
    public Color SurfaceHeader { get; init; }
    public Color SurfaceBorder { get; init; }
    public Color BodyText { get; init; }
    public Color SecondaryText { get; init; }
    public Color AccentSelection { get; init; }
    public Color AccentWarning { get; init; }
    public Color AccentModPositive { get; init; }
    public Color AccentPlayhead { get; init; }
    public Color NeutralButton { get; init; }
    public Color NeutralButtonHover { get; init; }
    public Color NeutralButtonPressed { get; init; }
    public Color PositiveButton { get; init; }
    public Color NegativeButton { get; init; }
    public Color AccentModNegative { get; init; }
    public Color AccentLiveAutomation { get; init; }
    public Color AccentMuteOn { get; init; }
    public Color AccentMuteOff { get; init; }
    public Color MeterWell { get; init; }
    public Color NeutralBase { get; init; }
    public Color Label { get; init; }
    public Color MenuHighlight { get; init; }
    public Color MenuHighlightInk { get; init; }
    public Color CategoryEffects { get; init; }
    public Color CategorySource { get; init; }
    public Color CategoryModulation { get; init; }
    public Color CategoryUtility { get; init; }
    public Color CategoryComposite { get; init; }
}

/// <summary>
/// The look every screen reads from: surface and text colours, accents, button fills and
/// fonts. Colours follow <see cref="Mode"/>, so a screen that reads them each frame follows a
/// switch between dark and light without being rebuilt.
/// </summary>
public sealed class Theme
{
    /// <summary>
    /// Static and shared by every Theme instance; Palette returns one of these two objects, never a
    /// copy.
    /// </summary>
    public static readonly Palette DarkPalette = new()
    {
        SurfaceBackdrop = new Color(18, 19, 23),
        SurfacePanel = new Color(30, 32, 38),
        SurfaceRaised = new Color(42, 45, 53),
        SurfaceHeader = new Color(36, 38, 45),
        SurfaceBorder = new Color(64, 68, 79),
        BodyText = new Color(228, 230, 235),
        SecondaryText = new Color(150, 155, 166),
        AccentSelection = new Color(90, 170, 255),
        AccentWarning = new Color(240, 170, 60),
        AccentModPositive = new Color(110, 215, 140),
        AccentPlayhead = new Color(255, 214, 90),
        NeutralButton = new Color(56, 60, 70),
        NeutralButtonHover = new Color(70, 75, 88),
        NeutralButtonPressed = new Color(46, 49, 58),
        PositiveButton = new Color(46, 125, 220),
        NegativeButton = new Color(200, 64, 64),
        AccentModNegative = new Color(235, 110, 110),
        AccentLiveAutomation = new Color(80, 220, 200),
        AccentMuteOn = new Color(226, 150, 40),
        AccentMuteOff = new Color(52, 55, 64),
        MeterWell = new Color(14, 15, 18),
        NeutralBase = new Color(46, 49, 58),
        Label = new Color(196, 200, 210),
        MenuHighlight = new Color(46, 112, 200),
        MenuHighlightInk = Color.White,
        CategoryEffects = new Color(96, 160, 240),
        CategorySource = new Color(120, 200, 120),
        CategoryModulation = new Color(210, 130, 230),
        CategoryUtility = new Color(160, 165, 176),
        CategoryComposite = new Color(236, 180, 80),
    };

    public static readonly Palette LightPalette = new()
    {
        SurfaceBackdrop = new Color(226, 228, 233),
        SurfacePanel = new Color(244, 245, 248),
        SurfaceRaised = new Color(255, 255, 255),
        SurfaceHeader = new Color(233, 235, 240),
        SurfaceBorder = new Color(196, 200, 210),
        BodyText = new Color(28, 30, 36),
        SecondaryText = new Color(100, 106, 118),
        AccentSelection = new Color(30, 120, 225),
        AccentWarning = new Color(205, 125, 20),
        AccentModPositive = new Color(40, 160, 80),
        AccentPlayhead = new Color(215, 150, 0),
        NeutralButton = new Color(222, 225, 232),
        NeutralButtonHover = new Color(208, 212, 222),
        NeutralButtonPressed = new Color(196, 200, 210),
        PositiveButton = new Color(30, 120, 225),
        NegativeButton = new Color(205, 60, 60),
        AccentModNegative = new Color(200, 60, 60),
        AccentLiveAutomation = new Color(0, 150, 135),
        AccentMuteOn = new Color(214, 130, 20),
        AccentMuteOff = new Color(214, 217, 224),
        MeterWell = new Color(226, 228, 233),
        NeutralBase = new Color(222, 225, 232),
        Label = new Color(60, 64, 74),
        MenuHighlight = new Color(30, 120, 225),
        MenuHighlightInk = Color.White,
        CategoryEffects = new Color(40, 110, 210),
        CategorySource = new Color(40, 150, 60),
        CategoryModulation = new Color(160, 70, 190),
        CategoryUtility = new Color(110, 116, 128),
        CategoryComposite = new Color(200, 130, 20),
    };

    /// <summary>
    /// Starts dark and changes only through SetMode.
    /// </summary>
    public ThemeMode Mode { get; private set; } = ThemeMode.Dark;

    /// <summary>
    /// Evaluated on every read, so each forwarding property below costs one comparison and picks up
    /// a mode change on its next call.
    /// </summary>
    public Palette Palette => Mode == ThemeMode.Light ? LightPalette : DarkPalette;

    /// <summary>Switches every colour the theme hands out.</summary>
    public void SetMode(ThemeMode mode) => Mode = mode;

    /// <summary>
    /// Each forwards to the current palette; the five button colours are left out here because they
    /// reach screens only through the button states below.
    /// </summary>
    public Color SurfaceBackdrop => Palette.SurfaceBackdrop;
    public Color SurfacePanel => Palette.SurfacePanel;
    public Color SurfaceRaised => Palette.SurfaceRaised;
    public Color SurfaceHeader => Palette.SurfaceHeader;
    public Color SurfaceBorder => Palette.SurfaceBorder;
    public Color BodyText => Palette.BodyText;
    public Color SecondaryText => Palette.SecondaryText;
    public Color AccentSelection => Palette.AccentSelection;
    public Color AccentWarning => Palette.AccentWarning;
    public Color AccentModPositive => Palette.AccentModPositive;
    public Color AccentPlayhead => Palette.AccentPlayhead;
    public Color AccentModNegative => Palette.AccentModNegative;
    public Color AccentLiveAutomation => Palette.AccentLiveAutomation;
    public Color AccentMuteOn => Palette.AccentMuteOn;
    public Color AccentMuteOff => Palette.AccentMuteOff;
    public Color MeterWell => Palette.MeterWell;
    public Color NeutralBase => Palette.NeutralBase;
    public Color Label => Palette.Label;
    public Color MenuHighlight => Palette.MenuHighlight;
    public Color MenuHighlightInk => Palette.MenuHighlightInk;
    public Color CategoryEffects => Palette.CategoryEffects;
    public Color CategorySource => Palette.CategorySource;
    public Color CategoryModulation => Palette.CategoryModulation;
    public Color CategoryUtility => Palette.CategoryUtility;
    public Color CategoryComposite => Palette.CategoryComposite;

    /// <summary>
    /// Built once when the theme is made, yet the colours are chosen only when the fill calls its
    /// lambda, so a mode switch needs no rebuild.
    /// </summary>
    public ButtonStates NeutralButtonStates { get; } = States(p => p.NeutralButton, p => p.NeutralButtonHover, p => p.NeutralButtonPressed);
    /// <summary>
    /// Hover and press shades are mixed from the base colour, 15% toward white or black. For the
    /// dark PositiveButton (46, 125, 220) that gives roughly (77, 144, 225) hovered and (39, 106,
    /// 187) pressed.
    /// </summary>
    public ButtonStates PositiveButtonStates { get; } = States(p => p.PositiveButton, p => Lighter(p.PositiveButton), p => Darker(p.PositiveButton));
    public ButtonStates NegativeButtonStates { get; } = States(p => p.NegativeButton, p => Lighter(p.NegativeButton), p => Darker(p.NegativeButton));

    /// <summary>The UI's font file; DejaVu Sans, from Debian's fonts-dejavu-core.</summary>
    public const string SansFamily = "DejaVuSans.ttf";
    /// <summary>
    /// The regular and bold faces of one family; the fonts below take their weight from one of
    /// these two files and differ otherwise only in size.
    /// </summary>
    public const string BoldFamily = "DejaVuSans-Bold.ttf";

    /// <summary>
    /// Regular for the small and secondary text, bold from the main 15-point face upwards; the
    /// wordmark comes in a bold and a regular form at the same size.
    /// </summary>
    public TVFont UiFontSmall { get; } = new() { Family = SansFamily, Size = 13 };
    public TVFont UiFontSecondary { get; } = new() { Family = SansFamily, Size = 15 };
    public TVFont UiFont { get; } = new() { Family = BoldFamily, Size = 15 };
    public TVFont UiFontSubtitle { get; } = new() { Family = BoldFamily, Size = 18 };
    public TVFont UiFontLarge { get; } = new() { Family = BoldFamily, Size = 26 };
    public TVFont WordmarkFont { get; } = new() { Family = BoldFamily, Size = 40 };
    public TVFont WordmarkLightFont { get; } = new() { Family = SansFamily, Size = 40 };

    /// <summary>The icon font. Its art is not part of this build, so its glyphs draw blank.</summary>
    public TVFont SymbolFont { get; } = new() { Family = UIFont.SymbolFamily, Size = 16 };

    /// <summary>The second icon font, Fluent's. Blank like the first.</summary>
    public TVFont AltSymbolFont { get; } = new() { Family = UIFont.AltSymbolFamily, Size = 16 };

    /// <summary>Black or white, whichever reads better on <paramref name="background"/>.</summary>
    public static Color ReadableOn(Color background)
    {
        // Weights the channels by the Rec. 709 luminance coefficients applied straight to the
        // 0–255 bytes, without undoing gamma, then scales the sum to 0–1; alpha plays no part.
        float luminance = (0.2126f * background.R + 0.7152f * background.G + 0.0722f * background.B) / 255f;
        // Example: dark AccentSelection (90, 170, 255) scores about 0.62, above 0.55, so black;
        // dark MenuHighlight (46, 112, 200) scores about 0.41, so white.
        return luminance > 0.55f ? Color.Black : Color.White;
    }

    private static ButtonStates States(Func<Palette, Color> normal, Func<Palette, Color> hovered, Func<Palette, Color> pressed)
    {
        // Looks up StaticResources.Theme when called rather than this instance, so the fills
        // follow whichever theme is installed there; the cast lets the lambda be stored in a local
        // and called as theme().
        var theme = (Func<Palette>)(() => Resources.StaticResources.Theme.Palette);
        return new ButtonStates
        {
            NormalFill = new TVFillRoundedColor(() => normal(theme()), 4),
            HoveredFill = new TVFillRoundedColor(() => hovered(theme()), 4),
            PressedFill = new TVFillRoundedColor(() => pressed(theme()), 4),
        };
    }

    /// <summary>
    /// Color.Lerp blends each channel 0.15 of the way toward the other colour; a channel already at
    /// 255 stays 255 under Lighter, and one at 0 stays 0 under Darker.
    /// </summary>
    private static Color Lighter(Color c) => Color.Lerp(c, Color.White, 0.15f);
    private static Color Darker(Color c) => Color.Lerp(c, Color.Black, 0.15f);
}
