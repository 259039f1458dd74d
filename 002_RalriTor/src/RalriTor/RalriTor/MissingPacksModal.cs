/*
 * Builds the two prompts shown when a legacy song needs loop packs. One is for a signed-in account
 * that lacks licences: it lists each missing pack and names the packs already held. The other is
 * for a signed-out user, whose ownership can't be checked. Both stack text lines in a fixed-width
 * column and size the modal from that column. Both end with answer buttons that remove the prompt
 * and report a Choice through onChosen, and closing the window reports Cancel.
 */
using System;
using System.Collections.Generic;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using RalriTor.Data;
using System.Linq;

namespace RalriTor;

/// <summary>
/// What to do when a song needs loop packs the signed-in account has no
/// licence for. The prompt lists each missing pack and whether the store
/// offers it, names the licensed packs that import normally, and lets the
/// user get the missing packs, import without them or cancel.
/// </summary>
internal static class MissingPacksModal
{
    private const float Width = 620f;
    private static readonly Color WarnText = new(235, 180, 90);

    private static Color BodyText => StaticResources.Theme.BodyText;
    private static Color DimText => StaticResources.Theme.SecondaryText;

    /// <summary>
    /// How the prompt was answered; acting on it is left to the caller.
    /// </summary>
    internal enum Choice { Cancel, ImportWithoutUnlicensed, GetPacks, SignIn }

    internal static void Show(WindowElement window, string songName,
        RalriTor.Data.PackLicensing.Requirement requirement,
        Action<Choice> onChosen)
    {
        VerticalStackElement Context = new() { Spacing = 8f };
        Context.Set<SizeTrait>(new TVVector(Width, 0f), nameof(Show));

        // Materialised once, so the headline count and the loop below read the same items.
        List<RalriTor.Data.PackLicensing.RequiredPack> missing =
            requirement.Missing.ToList();
        // One pack listed in the store catalogue is enough to offer the download button further
        // down.
        bool anyKnown = missing.Any(p => p.Known);

        Context.AddChild(Text($"\"{songName}\" uses {Count(missing.Count, "pack")} "
                            + "you don't have a licence for.", Width, WarnText,
                              StaticResources.Theme.UiFontSecondary), "headline");
        Context.AddChild(Text(
            "Legacy songs are built out of licensed loop packs. The channels that use "
            + "these will have nothing to play.",
            Width, () => BodyText), "explain");

        Context.AddChild(Spacer(), "gap1");

        foreach (RalriTor.Data.PackLicensing.RequiredPack pack in missing)
        {
            // pack.Code suffixes the child names of each pack's two lines.
            Context.AddChild(Text("• " + pack.Name, Width, () => BodyText), "pack-" + pack.Code);
            Context.AddChild(Text(
                pack.Known
                    ? "    Available from the selbevex central store."
                    : "    Not in the selbevex central catalogue — this one can't be bought.",
                Width, () => DimText), "note-" + pack.Code);
        }

        // The packs the account is licensed for, which import normally.
        List<RalriTor.Data.PackLicensing.RequiredPack> held =
            requirement.Packs.Where(p => p.Licensed).ToList();
        // Held packs come from requirement.Packs filtered on Licensed, not from Missing. With none
        // held, both the gap and the paragraph are left out. Two held packs named A and B read
        // "The other 2 packs — A, B — ...".
        if (held.Count > 0)
        {
            Context.AddChild(Spacer(), "gap2");
            // Uses the Color overload, so DimText is read once here rather than through a lambda
            // as on the other lines.
            Context.AddChild(Text(
                $"The other {Count(held.Count, "pack")} — {string.Join(", ", held.Select(p => p.Name))} "
                    + "— you already own, and will import normally.",
                Width, DimText), "held");
        }

        List<BasicButtonElement> answers = [];
        // The download is offered only when at least one missing pack is in the store catalogue.
        if (anyKnown)
        {
            answers.Add(Button("Get missing packs", StaticResources.Theme.PositiveButtonStates,
                               Choice.GetPacks, onChosen));
        }
        // Importing without and Cancel are always added, so the row holds two or three buttons.
        answers.Add(Button("Import without them", StaticResources.Theme.NeutralButtonStates,
                           Choice.ImportWithoutUnlicensed, onChosen));
        answers.Add(Button("Cancel", StaticResources.Theme.NeutralButtonStates,
                           Choice.Cancel, onChosen));

        // The height is the column measured after all children are added, plus a fixed 130.
        ModalWindowElement modal = new("Missing packs", Context, answers, null,
                                       new TVVector(660f, Context.GetSize().Y + 130f),
                                       true, false, true, null, false, true)
        {
            IsModalQuestion = true
        };
        // Closing the window counts as Cancel: the modal is killed, then onChosen receives Cancel.
        modal.OnCloseRequested = () =>
        {
            modal.Kill();
            onChosen(Choice.Cancel);
        };
        window.AddChild(modal, "missingPacks");
    }

    /// <summary>
    /// The same decision, for a song asked for while signed out, so the
    /// account cannot be asked which packs it owns.
    /// </summary>
    internal static void ShowSignedOut(WindowElement window, string songName,
        Action<Choice> onChosen)
    {
        // No requirement is passed here, so there is no pack list. The three answers are fixed,
        // and ImportWithoutUnlicensed is labelled "Import without loops".
        VerticalStackElement Context = new() { Spacing = 8f };
        Context.Set<SizeTrait>(new TVVector(Width, 0f), nameof(ShowSignedOut));

        Context.AddChild(Text(
            "Log in to selbevex central to open this song.",
            Width, WarnText, StaticResources.Theme.UiFontSecondary), "headline");
        Context.AddChild(Text(
            $"\"{songName}\" is a legacy song, so it is built out of licensed loop packs. "
                + "selbevex central is where those packs come from and what says which ones are "
                + "yours — signed out, the app has no way to know.",
            Width, () => BodyText), "explain");

        Context.AddChild(Spacer(), "gap1");
        Context.AddChild(Text(
            "Log in and the song opens straight away — you won't have to find it again.",
            Width, () => DimText), "how");

        List<BasicButtonElement> answers =
        [
            Button("Log in and open", StaticResources.Theme.PositiveButtonStates,
                   Choice.SignIn, onChosen),
            Button("Import without loops", StaticResources.Theme.NeutralButtonStates,
                   Choice.ImportWithoutUnlicensed, onChosen),
            Button("Cancel", StaticResources.Theme.NeutralButtonStates,
                   Choice.Cancel, onChosen)
        ];

        ModalWindowElement modal = new("Missing packs", Context, answers, null,
                                       new TVVector(660f, Context.GetSize().Y + 130f),
                                       true, false, true, null, false, true)
        {
            IsModalQuestion = true
        };
        modal.OnCloseRequested = () =>
        {
            modal.Kill();
            onChosen(Choice.Cancel);
        };
        // Added under the same child name as the signed-in prompt.
        window.AddChild(modal, "missingPacks");
    }

    private static BasicButtonElement Button(string label, ButtonStates states,
        Choice choice, Action<Choice> onChosen)
    {
        BasicButtonElement b = new(label, Color.White,
            new TVSmartFill { States = states }, new TVVector(0, 0), ModalButtons.Wide,
            new TVEvent<ClickEventArgs>(args =>
            {
                // Kills the element two levels above the clicked button, then reports the choice.
                args.Element.Parent.Parent.Kill();
                onChosen(choice);
            }));

        b.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, nameof(Button));
        return b;
    }

    /// <summary>
    /// 1 gives "1 pack"; any other count gets an added "s", as in "0 packs".
    /// </summary>
    private static string Count(int n, string noun) =>
        n == 1 ? "1 " + noun : n + " " + noun + "s";

    /// <summary>
    /// Zero-height transparent rectangle; the stack's 8-pixel spacing around it makes the gap.
    /// </summary>
    private static Element Spacer() =>
        new FilledRectangleElement(0, 0, 620, 0,
                                   new TVFillSolidColor(Color.Transparent));

    /// <summary>
    /// Height starts at a provisional 20 and is remeasured after font and text are set, so wrapped
    /// text gets its full height; null text becomes empty.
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
    /// Wraps the fixed colour in a lambda returning the value passed at call time.
    /// </summary>
    private static TextElement Text(string text, float width, Color color, TVFont? font = null) =>
        Text(text, width, () => color, font);
}
