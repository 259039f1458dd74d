using System;
using System.Collections.Generic;
using RalriTor.Data;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

// The shared save/discard confirm for anything that would move away from the song.
//
// Guard decides whether to ask at all: a song that has nothing unsaved proceeds
// silently, because asking when there is nothing to save is noise.
internal static class UnsavedChangesModal
{
    internal enum Choice { Cancel, Save, Discard }

    private const float Width = 560f;

    private static Color BodyText => StaticResources.Theme.BodyText;
    private static Color DimText => StaticResources.Theme.SecondaryText;

    // Proceeds immediately when there is nothing unsaved. Otherwise it asks first,
    // then saves or discards and proceeds.
    //
    // `save` is what the Save button calls: the handler's own save path, so the
    // changes are saved by the same route the program already takes everywhere else.
    internal static void Guard(WindowElement window, string what, Action save, Action proceed)
    {
        // With nothing to proceed to there is nothing to guard, and no question is asked.
        if (proceed == null) return;
        // Without a window there is nowhere to ask, so the move goes ahead whether or not there
        // are unsaved changes.
        if (window == null || !SongRepository.IsSongDirty)
        {
            proceed();
            return;
        }

        Show(window, what, chosen =>
        {
            switch (chosen)
            {
                // In this overload proceed runs as soon as save returns, whatever the save did.
                case Choice.Save: save?.Invoke(); proceed(); break;
                case Choice.Discard: SongRepository.DiscardChanges(); proceed(); break;
                // Cancel proceeds nowhere: the song is where it was.
            }
        });
    }

    // The same, for a save that finishes later (File › Save answers a task): the move
    // waits for the song to be written, and stays put when it was not saved.
    internal static void Guard(WindowElement window, string what, Func<Task<bool>> save, Action proceed)
    {
        // Set inside the save action. Guard calls save before proceed, so the proceed below
        // already sees it. It stays null on Discard and when nothing was unsaved, and then the
        // move happens at once.
        Task<bool> saving = null;
        Guard(window, what, () => { saving = save?.Invoke(); }, () =>
        {
            if (saving == null) { proceed?.Invoke(); return; }
            // Proceeds only when the task completed and returned true. A fault, a cancel or false
            // leaves the song where it is. The continuation runs on the caller's synchronization
            // context.
            saving.ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion && t.Result) proceed?.Invoke(); },
                TaskScheduler.FromCurrentSynchronizationContext());
        });
    }

    internal static void Show(WindowElement window, string what, Action<Choice> onChosen)
    {
        // A caller of Show with no window gets Cancel straight away.
        if (window == null) { onChosen?.Invoke(Choice.Cancel); return; }

        string name = SongRepository.Song?.Name;
        // A blank name, no name or no song at all reads as "this song".
        string subject = string.IsNullOrWhiteSpace(name) ? "this song" : $"\"{name}\"";

        VerticalStackElement stack = new VerticalStackElement { Spacing = 8f };
        stack.Set(new TVVector(Width, 0f));
        stack.AddChild(Text($"Save {subject} first?", () => BodyText, StaticResources.Theme.UiFontSecondary), "headline");
        stack.AddChild(Text($"It has changes that have not been saved. If you {what} without saving, those changes are gone.",
            () => BodyText), "body");
        stack.AddChild(Spacer(4), "gap");
        stack.AddChild(Text("Enter saves; Escape stays where you are.", () => DimText), "hint");

        // Save comes first; closing the window without a button goes through
        // OnCloseRequested and counts as Cancel.
        List<BasicButtonElement> buttons = new()
        {
            Button("Save", StaticResources.Theme.PositiveButtonStates, Choice.Save, onChosen),
            Button("Discard", StaticResources.Theme.NeutralButtonStates, Choice.Discard, onChosen),
            Button("Cancel", StaticResources.Theme.NeutralButtonStates, Choice.Cancel, onChosen),
        };

        GustUI.Elements.ModalWindowElement modal = new GustUI.Elements.ModalWindowElement(
            "Unsaved changes", stack, buttons,
            null, new TVVector(600f, stack.GetSize().Y + 130f),
            true, false, true, null, false, true);
        modal.IsModalQuestion = true;

        modal.OnCloseRequested = () =>
        {
            modal.Kill();
            onChosen?.Invoke(Choice.Cancel);
        };

        window.AddChild(modal, "unsavedChanges");
    }

    // Each button answers and closes the question. `args.Element` is whichever
    // button was pressed, so the modal is taken from that rather than captured.
    private static BasicButtonElement Button(string label, ButtonStates states,
        Choice choice, Action<Choice> onChosen)
    {
        BasicButtonElement b = new BasicButtonElement(label, Color.White, new TVSmartFill
        {
            States = states,
        }, new TVVector(0f, 0f), ModalButtons.Footer,
            new TVEvent<ClickEventArgs>(args =>
            {
                // The question is killed before onChosen runs, so it is already gone when the
                // choice acts.
                args.Element.Parent.Parent.Kill();
                onChosen?.Invoke(choice);
            }));
        b.Set(StaticResources.Theme.UiFontSecondary);
        return b;
    }

    private static TextElement Text(string text, Func<Color> colour, TVFont font = null)
    {
        TextElement t = new();
        t.Set(new TVVector(Width, 20f));
        t.Set(font ?? StaticResources.Theme.UiFontSmall);
        t.Set(new TVColor(colour));
        t.Set(new TVText(text ?? ""));
        t.Set(new TVVector(Width, t.CalculatedSize().Y));
        return t;
    }

    private static Element Spacer(int height)
        => new FilledRectangleElement(0, 0, (int)Width, height, new TVFillSolidColor(Color.Transparent), 0);
}
