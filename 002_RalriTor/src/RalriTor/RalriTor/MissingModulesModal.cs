/*
 * Builds the prompt shown when a song needs modules that are missing, out of date or unlicensed,
 * and reports the user's answers back through callbacks. Show reads the requirement set and writes
 * a headline. For each missing module it adds a coloured status line, a detail line and, when one
 * applies, a Get or Buy button. A bottom row of answers follows, and its first button depends on
 * whether anything is installable or a sign-in is needed. The Get and Buy buttons call onGet or
 * onBuy and leave the prompt open. The bottom buttons and the window's close request remove it and
 * then call onChosen. The private helpers only format text and build elements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selbevex.Core;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>
/// The same decision as <see cref="MissingPacksModal"/> for the modules a song depends
/// on. The prompt reports, per module, what will change when the song opens without it.
/// </summary>
internal static class MissingModulesModal
{
    /// <summary>
    /// Column width for every text line; Spacer hard-codes the same 620, so both have to change
    /// together.
    /// </summary>
    private const float Width = 620f;
    private static readonly Color WarnText = new(235, 180, 90);
    private static readonly Color OkText = new(120, 200, 140);
    private static readonly Color BuyText = new(230, 130, 130);

    private static Color BodyText => StaticResources.Theme.BodyText;
    private static Color DimText => StaticResources.Theme.SecondaryText;

    /// <summary>
    /// The answers passed to onChosen; closing the window also reports Cancel.
    /// </summary>
    internal enum Choice { Cancel, OpenWithout, InstallAndOpen, SignIn }

    /// <summary>
    /// <paramref name="onGet"/> claims one named module and <paramref name="onBuy"/> sends
    /// the user to the store for one, each leaving the prompt open, so a song that needs
    /// several modules can be sorted one at a time rather than one decision covering them
    /// all.
    /// </summary>
    internal static void Show(WindowElement window, string songName,
        ModuleRequirementSet requirements, Action<Choice> onChosen,
        Action<ModuleRequirement> onGet, Action<ModuleRequirement> onBuy)
    {
        VerticalStackElement Context = new() { Spacing = 8f };
        Context.Set<SizeTrait>(new TVVector(Width, 0f), nameof(Show));

        IReadOnlyList<ModuleRequirement> missing = requirements.Missing;
        // Starts true only when something is missing, so an empty list never reads as "all need a
        // refresh"; any module in another state clears it. Two PresentButStale modules keep it
        // true, and adding one Unowned module makes it false.
        bool allNeedARefresh = missing.Count > 0;
        foreach (ModuleRequirement module in missing)
        {
            if (module.State != ModuleResolutionState.PresentButStale)
                allNeedARefresh = false;
        }

        // When every missing module is only out of date, the prompt asks for a refresh
        // rather than reporting modules the machine lacks.
        Context.AddChild(Text(
            allNeedARefresh
                ? $"\"{songName}\" uses a newer version of {Count(missing.Count, "module")} than this machine has."
                : $"\"{songName}\" uses {Count(missing.Count, "module")} you don't have.",
            Width, WarnText, StaticResources.Theme.UiFontSecondary), "headline");

        List<BasicButtonElement> getButtons = [];
        foreach (ModuleRequirement module in missing)
        {
            // The product code suffixes the child element names of each module's lines and button.
            string key = module.Ref.ProductCode;
            // Name, a version suffix, then the state label. The colour is passed as a lambda, so
            // StateColor is evaluated whenever the colour is read rather than fixed here.
            Context.AddChild(Text($"• {module.Name}{Version(module)}  —  {StateLabel(module)}",
                                  Width, () => StateColor(module)), "mod-" + key);
            Context.AddChild(Text($"    by {Author(module)} · {Detail(module)}",
                                  Width, () => DimText), "note-" + key);

            // Modules that can be neither claimed nor bought get no button; when both flags are
            // set, Buy wins.
            if (module.CanClaim || module.CanBuy)
            {
                // buy is fixed when the button is built, so the button's label and the callback it
                // fires always agree.
                bool buy = module.CanBuy;
                ModuleRequirement captured = module;
                BasicButtonElement get = new(
                    buy ? $"Buy {Price(module)}" : $"Get {module.Name}",
                    Color.White, new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
                    new TVVector(8f, 0f), new TVVector(160f, 22f),
                    new TVEvent<ClickEventArgs>(_ =>
                    {
                        // Neither callback closes the prompt, so other modules can be sorted
                        // before an answer below is chosen.
                        if (buy) onBuy(captured);
                        else onGet(captured);
                    }));
                get.Set<FontTrait>(StaticResources.Theme.UiFontSmall, nameof(Show));
                Context.AddChild(get, "action-" + key);

                getButtons.Add(get);
            }
        }

        Context.AddChild(Spacer(), "gap");
        Context.AddChild(Text(
            "Nothing is removed. Open without them keeps every channel, pattern and automation lane "
                + "— the device waits, bypassed, and getting the module later restores the sound.",
            Width, () => DimText), "promise");

        List<BasicButtonElement> answers = [];
        // Install and sign-in are exclusive: sign-in is offered only when nothing is installable.
        // "Open without them" and "Cancel" are always added, so the row holds two or three
        // buttons.
        if (requirements.Installable.Count > 0)
        {
            answers.Add(Button(allNeedARefresh ? "Refresh and open" : "Install and open",
                               StaticResources.Theme.PositiveButtonStates, Choice.InstallAndOpen, onChosen));
        }
        else if (requirements.NeedsSignIn)
        {
            answers.Add(Button("Log in and open", StaticResources.Theme.PositiveButtonStates,
                               Choice.SignIn, onChosen));
        }
        answers.Add(Button("Open without them", StaticResources.Theme.NeutralButtonStates,
                           Choice.OpenWithout, onChosen));
        answers.Add(Button("Cancel", StaticResources.Theme.NeutralButtonStates,
                           Choice.Cancel, onChosen));

        // The height is the content height measured after every child is added, plus a fixed 130.
        // Children added after this line would not grow the window.
        ModalWindowElement modal = new("Missing modules", Context, answers, null,
                                       new TVVector(660f, Context.GetSize().Y + 130f),
                                       true, false, true, null, false, true)
        {
            IsModalQuestion = true
        };
        // Closing the window counts as Cancel: the modal is killed first, then onChosen receives
        // Cancel.
        modal.OnCloseRequested = () =>
        {
            modal.Kill();
            onChosen(Choice.Cancel);
        };
        window.AddChild(modal, "missingModules");
    }

    /// <summary>
    /// A short label for how a module's requirement resolves.
    /// </summary>
    private static string StateLabel(ModuleRequirement module) => module.State switch
    {
        ModuleResolutionState.Owned => "owned",
        ModuleResolutionState.PresentButStale => "needs refresh",
        ModuleResolutionState.Introductory => "free",
        ModuleResolutionState.Unowned => "not licensed",
        ModuleResolutionState.Audition => "free to hear",
        ModuleResolutionState.NeedsAccount => "sign in to check",
        ModuleResolutionState.Retired => "removed by selbevex central",
        ModuleResolutionState.NeedsNewerRuntime => "needs a newer ralritor",
        ModuleResolutionState.NotInStore => "not in the store",
        _ => ""
    };

    /// <summary>
    /// States not listed here, such as NeedsAccount, NeedsNewerRuntime and NotInStore, fall to the
    /// warning colour.
    /// </summary>
    private static Color StateColor(ModuleRequirement module) => module.State switch
    {
        ModuleResolutionState.Owned => OkText,
        ModuleResolutionState.PresentButStale => OkText,
        ModuleResolutionState.Introductory => OkText,
        ModuleResolutionState.Audition => BodyText,
        ModuleResolutionState.Retired => BuyText,
        ModuleResolutionState.Unowned => BuyText,
        _ => WarnText
    };

    /// <summary>
    /// Gives the second line under each module; NotInStore and any other unlisted state take the
    /// default text.
    /// </summary>
    private static string Detail(ModuleRequirement module)
    {
        switch (module.State)
        {
            case ModuleResolutionState.Owned:
                return "will install" + Size(module);
            case ModuleResolutionState.PresentButStale:
                // Compares the version the song references with Facts.InstalledLatest.
                return $"this song uses v{module.Ref.Version}; this machine has " +
                       $"v{module.Facts.InstalledLatest} — one sync fetches it";
            case ModuleResolutionState.Introductory:
                return module.CanHear ? "you can hear it now; get it to use it yourself"
                                      : "claim it and it installs";
            case ModuleResolutionState.Unowned:
                return "this device will play bypassed until you have it";
            case ModuleResolutionState.Audition:
                return "you can hear it, but not use it in your own songs";
            case ModuleResolutionState.NeedsAccount:
                return "signed out, the app can't tell whether you own it";
            case ModuleResolutionState.Retired:
                return "this device will play bypassed";
            case ModuleResolutionState.NeedsNewerRuntime:
                return "update ralritor to open it";
            default:
                return "nothing here knows about this module";
        }
    }

    private static string Author(ModuleRequirement module) =>
        string.IsNullOrWhiteSpace(module.AuthorName) ? "an unknown author" : module.AuthorName;

    /// <summary>
    /// Version 3 gives " v3", with a leading space so it can follow the name directly; 0 or below
    /// adds nothing.
    /// </summary>
    private static string Version(ModuleRequirement module) =>
        module.Ref.Version > 0 ? $" v{module.Ref.Version}" : "";

    /// <summary>
    /// Invariant culture keeps a dot as the separator whatever the locale, so 4.5 prints as 4.50
    /// after the sign. A price of 0 or below yields an empty string and leaves the label as "Buy ".
    /// </summary>
    private static string Price(ModuleRequirement module) =>
        module.Facts.Price > 0
            ? "Ʃ" + module.Facts.Price.ToString("0.00", CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// Integer division truncates: 2,560 bytes shows " (2 KB)" and 1,000 bytes " (0 KB)". A size of
    /// 0 or below adds nothing, leaving "will install".
    /// </summary>
    private static string Size(ModuleRequirement module) =>
        module.Facts.PackageBytes > 0 ? $" ({module.Facts.PackageBytes / 1024} KB)" : "";

    private static BasicButtonElement Button(string label, ButtonStates states,
        Choice choice, Action<Choice> onChosen)
    {
        BasicButtonElement b = new(label, Color.White,
            new TVSmartFill { States = states }, new TVVector(0, 0), ModalButtons.Wide,
            new TVEvent<ClickEventArgs>(args =>
            {
                // Kills the element two levels above the clicked button before onChosen runs.
                args.Element.Parent.Parent.Kill();
                onChosen(choice);
            }));

        b.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, nameof(Button));
        return b;
    }

    /// <summary>
    /// 1 gives "1 module"; 0 or 3 give "0 modules" or "3 modules", the plural being only an added
    /// "s".
    /// </summary>
    private static string Count(int n, string noun) =>
        n == 1 ? "1 " + noun : n + " " + noun + "s";

    /// <summary>
    /// A zero-height transparent rectangle; the visible gap comes from the stack's 8-pixel spacing
    /// on either side of it.
    /// </summary>
    private static Element Spacer() =>
        new FilledRectangleElement(0, 0, 620, 0,
                                   new TVFillSolidColor(Color.Transparent));

    /// <summary>
    /// Height starts at a provisional 20 and is remeasured once font and text are set, so wrapped
    /// text at this width gets its full height. Null text becomes empty.
    /// </summary>
    private static TextElement Text(string text, float width, Func<Color> color, TVFont? font = null)
    {
        TextElement t = new();
        t.Set<SizeTrait>(new TVVector(width, 20f), nameof(Text));
        t.Set<FontTrait>(font ?? StaticResources.Theme.UiFontSmall, nameof(Text));
        t.Set<ForegroundColorTrait>(new TVColor(color), nameof(Text));
        t.Set<TextTrait>(new TVText(text ?? ""), nameof(Text));
        t.Set<SizeTrait>(new TVVector(width, t.CalculatedSize().Y), nameof(Text));
        return t;
    }

    /// <summary>
    /// Wraps the fixed colour in a lambda that returns the value passed at call time.
    /// </summary>
    private static TextElement Text(string text, float width, Color color, TVFont? font = null) =>
        Text(text, width, () => color, font);
}
