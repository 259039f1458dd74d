/*
 * Builds and shows a modal that lists, for one song, each pack with a newer version and what the
 * update would do to each item. Show stacks text rows (a headline, then per pack a version line,
 * an optional missing-baseline note and one line per change) and tallies changes into those the
 * update would take and those kept because the user edited them. The tallies drive the closing
 * promise text and the buttons. Either a button click or a close request removes the modal and
 * reports the choice through onChosen.
 */
using System;
using System.Collections.Generic;
using Selbevex.Core;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor
{
    /// <summary>
    /// Shown when the song being opened was built against an older copy of a pack than the
    /// one this build ships (see <see cref="Selbevex.Core.PackUpdate"/>).
    /// </summary>
    internal static class PackUpdateModal
    {
        /// <summary>
        /// Shared width for the stack, every text row and every spacer; the modal itself is 40
        /// wider.
        /// </summary>
        const float Width = 620f;

        static Color BodyText => StaticResources.Theme.BodyText;
        static Color DimText => StaticResources.Theme.SecondaryText;
        static readonly Color WarnText = new Color(235, 180, 90);
        static readonly Color OkText = new Color(120, 200, 140);

        /// <param name="onChosen"><c>true</c> to take the update (and everything it offers);
        /// <c>false</c> to leave this song built against what it was.</param>
        internal static void Show(WindowElement window, string songName,
            List<PackUpdate> updates, Action<bool> onChosen)
        {
            // With nothing to show, it returns without ever calling onChosen, so the caller gets
            // no answer in that case.
            if (window == null || updates == null || updates.Count == 0) return;

            var stack = new VerticalStackElement { Spacing = 6 };
            // Height starts at 0; the modal's height is later taken from this stack's measured
            // size.
            stack.Set<SizeTrait>(new TVVector(Width, 0), "Show");

            stack.AddChild(Text(updates.Count == 1
                    ? $"\"{updates[0].PackName}\" has a newer version than \"{songName}\" was built with."
                    : $"{updates.Count} packs \"{songName}\" uses have newer versions.",
                WarnText, StaticResources.Theme.UiFontSecondary), "headline");

            // Example: a pack with one Added loop, one untouched ContentChanged and one touched
            // PatternChanged gives taken 1 and kept 1.
            int taken = 0, kept = 0;
            foreach (var update in updates)
            {
                // Child names carry the PackId, and n numbers the changes within a pack, so every
                // row in the stack gets a distinct name.
                stack.AddChild(Spacer(4), $"gap-{update.PackId}");
                stack.AddChild(Text(
                    $"{update.PackName}  ·  v{update.FromVersion} → v{update.ToVersion}",
                    () => BodyText, StaticResources.Theme.UiFontSecondary), $"pack-{update.PackId}");

                if (!update.BaselineKnown)
                    stack.AddChild(Text(
                        $"    v{update.FromVersion} is not on this machine any more, "
                        + "so anything that differs is treated as yours and kept.",
                        () => DimText), $"nobaseline-{update.PackId}");

                int n = 0;
                foreach (var change in update.Changes)
                {
                    stack.AddChild(Text($"    {Line(change)}", () => Colour(change)),
                        $"c-{update.PackId}-{n++}");

                    // Added and Withdrawn items are listed but counted in neither total, since
                    // their lines promise no change to the song's own items.
                    if (change.Kind == PackChangeKind.Added || change.Kind == PackChangeKind.Withdrawn)
                        continue;
                    if (change.Touched) kept++;
                    else taken++;
                }
            }

            stack.AddChild(Spacer(8), "gap");
            stack.AddChild(Text(Promise(taken, kept), () => DimText), "promise");

            var buttons = new List<BasicButtonElement>();
            // The Update button appears only when something would be taken; otherwise the single
            // OK button answers false.
            if (taken > 0)
                buttons.Add(Button($"Update {taken} item{(taken == 1 ? "" : "s")}",
                    StaticResources.Theme.PositiveButtonStates, take: true, onChosen));
            buttons.Add(Button(taken > 0 ? "Not now" : "OK",
                StaticResources.Theme.NeutralButtonStates, take: false, onChosen));

            // The height uses the stack's size after every row is added, so this must stay after
            // the loop.
            var modal = new ModalWindowElement("Pack update", stack, buttons, null,
                new TVVector(Width + 40, stack.GetSize().Y + 130),
                true, false, true, null, false, true);
            modal.IsModalQuestion = true;
            // Closing the window counts as declining the update.
            modal.OnCloseRequested = () =>
            {
                modal.Kill();
                onChosen(false);
            };

            window.AddChild(modal, "packUpdate");
        }

        static string Line(PackChange change)
        {
            // For the three changed kinds, a touched item gets the same "kept" line, and an
            // untouched one says what it receives; any other kind shows just its name.
            return change.Kind switch
            {
                PackChangeKind.Added =>
                    $"+ {change.Name} — a new loop, already in the explorer",
                PackChangeKind.Withdrawn =>
                    $"· {change.Name} — withdrawn by the author; your copy stays",
                PackChangeKind.ContentChanged =>
                    change.Touched
                        ? $"· {change.Name} — changed in the pack, but you edited yours; kept"
                        : $"→ {change.Name} — the instrument gets the author's new version",
                PackChangeKind.PatternChanged =>
                    change.Touched
                        ? $"· {change.Name} — changed in the pack, but you edited yours; kept"
                        : $"→ {change.Name} — the pattern gets the author's new notes",
                PackChangeKind.ModuleChanged =>
                    change.Touched
                        ? $"· {change.Name} — changed in the pack, but you edited yours; kept"
                        : $"→ {change.Name} — the instrument's module gets the author's new version",
                _ => change.Name
            };
        }

        /// <summary>
        /// Added items are green, while withdrawn and kept items are dimmed, leaving incoming
        /// changes in body text.
        /// </summary>
        static Color Colour(PackChange change)
        {
            if (change.Kind == PackChangeKind.Added) return OkText;
            if (change.Kind == PackChangeKind.Withdrawn) return DimText;
            return change.Touched ? DimText : BodyText;
        }

        static string Promise(int taken, int kept)
        {
            // Example: Promise(2, 1) returns the arrangement sentence plus "The 1 item you edited
            // is kept, and can be reverted per item later."
            if (taken == 0)
                return "Nothing here changes your song. Your clips, and anything you edited, stay as they are.";

            const string rest = "Your arrangement is untouched either way — clips, where they sit, "
                                + "and the fold of every row stay yours.";

            return kept > 0
                ? $"{rest} The {kept} item{(kept == 1 ? "" : "s")} you edited "
                  + $"{(kept == 1 ? "is" : "are")} kept, and can be reverted per item later."
                : rest;
        }

        static BasicButtonElement Button(string label, GustUI.ButtonStates states, bool take, Action<bool> onChosen)
        {
            var button = new BasicButtonElement(label, Color.White,
                new TVSmartFill { States = states }, new TVVector(0f, 0f),
                ModalButtons.Wide,
                new TVEvent<ClickEventArgs>(args =>
                {
                    // Parent.Parent is taken to be the modal holding the button row; it is killed
                    // before the choice is reported.
                    args.Element.Parent.Parent.Kill();
                    onChosen(take);
                }));
            button.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "Button");
            return button;
        }

        static Element Spacer(int height) => new FilledRectangleElement(
            0, 0, (int)Width, height,
            new TVFillSolidColor(Color.Transparent), 0);

        /// <summary>
        /// Font and text are set before measuring, so that the last SizeTrait gives the row the
        /// height its text needs at this width.
        /// </summary>
        static TextElement Text(string text, Func<Color> color, TVFont font = null)
        {
            var element = new TextElement();
            element.Set<SizeTrait>(new TVVector(Width, 20), "Text");
            element.Set<FontTrait>(font ?? StaticResources.Theme.UiFontSmall, "Text");
            element.Set<ForegroundColorTrait>(new TVColor(color), "Text");
            element.Set<TextTrait>(new TVText(text ?? ""), "Text");
            element.Set<SizeTrait>(new TVVector(Width, element.CalculatedSize().Y), "Text");
            return element;
        }

        /// <summary>
        /// Wraps a fixed colour in a lambda for the main overload.
        /// </summary>
        static TextElement Text(string text, Color color, TVFont font = null) =>
            Text(text, () => color, font);
    }
}
