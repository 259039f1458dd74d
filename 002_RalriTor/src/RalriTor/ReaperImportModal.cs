/*
 * Builds and shows a modal that asks how a REAPER project should be handed over, then closes
 * itself and runs whichever caller action was chosen. Each text block is wrapped and measured at
 * the fixed content width, so the modal's height comes from the text rather than from a fixed
 * guess. Each footer button removes the modal before it runs its action.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;

namespace RalriTor;

/// <summary>
/// Asks the user how to hand over a REAPER project. There are two ways: the folder that holds
/// the project, or the .rpp file together with its audio files.
///
/// <para>Choosing does not open a picker directly. It closes the modal and hands control back
/// to the caller, which opens the picker.</para>
/// </summary>
internal static class ReaperImportModal
{
    /// <summary>
    /// The content column width. The modal is 600 wide, which leaves 40 beyond this column.
    /// </summary>
    private const float Width = 560f;

    private static Color BodyText => StaticResources.Theme.BodyText;
    private static Color DimText => StaticResources.Theme.SecondaryText;

    internal static void Show(WindowElement window, Action chooseFolder, Action chooseFiles)
    {
        // Without a window nothing is shown, and neither callback ever runs.
        if (window == null) return;

        var content = new VerticalStackElement { Spacing = 8f };
        content.Set<SizeTrait>(new TVVector(Width, 0), nameof(Show));

        content.AddChild(Text("Choose the project together with its audio",
            () => BodyText, StaticResources.Theme.UiFontSecondary),
            "headline");

        content.AddChild(Text("A REAPER project keeps its audio in separate files, and a "
            + "browser can only read the files you choose. Choose the project's folder "
            + "and the audio the project uses is found inside it, in any subfolder. Or "
            + "choose the .rpp and its audio files together.",
            () => BodyText), "body");

        // The stack adds 8 between each pair of children, so the body and the hint end up 8 + 4 +
        // 8 = 20 apart.
        content.AddChild(Spacer(4), "gap");
        content.AddChild(Text("You can also drop the project's folder onto the window. "
            + "Only the files the project plays are read, and nothing leaves this computer. "
            + "Audio that is not found is listed in the import report.",
            () => DimText),
            "hint");

        var buttons = new List<BasicButtonElement>
        {
            Button("Choose folder...", StaticResources.Theme.PositiveButtonStates,
                chooseFolder),
            Button("Choose files...", StaticResources.Theme.NeutralButtonStates,
                chooseFiles),
            Button("Cancel", StaticResources.Theme.NeutralButtonStates, null),
        };

        var modal = new ModalWindowElement(
            "Import REAPER project",
            content,
            buttons,
            size: new TVVector(600, content.GetSize().Y + 130f));

        modal.IsModalQuestion = true;
        // Closing the window this way only removes the modal, and neither choice runs.
        modal.OnCloseRequested = () => modal.Kill();

        window.AddChild(modal, "reaperImport");
    }

    private static BasicButtonElement Button(string label, ButtonStates states,
                                             Action? onChosen)
    {
        var button = new BasicButtonElement(
            text: label,
            textColor: Color.White,
            fill: new TVSmartFill { States = states },
            position: new TVVector(0f, 0f),
            size: ModalButtons.Footer,
            onClick: new TVEvent<ClickEventArgs>(args =>
            {
                // This kills the element two levels above the button, the modal that holds the
                // footer, before the choice runs, so the caller's picker opens with the modal
                // already gone. Cancel passes null, so it only closes.
                args.Element.Parent!.Parent!.Kill();
                onChosen?.Invoke();
            }));

        button.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, nameof(Button));
        return button;
    }

    private static TextElement Text(string text, Func<Color> colour,
                                    TVFont? font = null)
    {
        var element = new TextElement { WordWrap = true };
        // The element gets a provisional 20 height so that wrapping is worked out against Width.
        element.Set<SizeTrait>(new TVVector(Width, 20f), nameof(Text));
        element.Set<FontTrait>(font ?? StaticResources.Theme.UiFontSmall, nameof(Text));
        element.Set<ForegroundColorTrait>(new TVColor(colour), nameof(Text));
        element.Set<TextTrait>(new TVText(text ?? ""), nameof(Text));
        // The element is then resized to the height it measured, so a paragraph that wraps onto
        // three lines keeps all three lines instead of 20.
        element.Set<SizeTrait>(new TVVector(Width, element.CalculatedSize().Y), nameof(Text));
        return element;
    }

    private static Element Spacer(int height) =>
        new FilledRectangleElement(0, 0, (int)Width, height,
            new TVFillSolidColor(Color.Transparent));
}
