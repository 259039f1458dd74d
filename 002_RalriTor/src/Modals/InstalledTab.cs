/*
 * Lists the modules installed on this machine as a vertical stack of cards, each with a Remove
 * button. Build makes a stack at the given width and hands it to Fill. Fill clears the stack and
 * rebuilds it from InstalledContentBrowse.All, passing UsedByOpenSong to flag rows the open song
 * relies on. Remove goes through Ask, which confirms, uninstalls, reports on the status bar and
 * then calls Fill again on the same stack. Every path through Fill ends by invoking
 * onHeightChanged, so the host can lay out again after each rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Core;
using RalriTor.Data;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.Resources.StaticAccessors;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor
{
    /// <summary>The Installed tab: every studio module on this machine with its size, who made it,
    /// whether the open song uses it, and one Remove apiece.</summary>
    internal static class InstalledTab
    {
        /// <summary>
        /// Row layout in pixels: the title sits at y 8 with height 20 and the caption at y 28 with
        /// height 18, so both end at 46, inside the 56-high card.
        /// </summary>
        private const float RowGap = 8f;
        private const float RowHeight = 56f;
        private const float Pad = 10f;
        private const float RemoveWidth = 78f;

        internal static Element Build(WindowElement window, float width, System.Action onHeightChanged = null)
        {
            var stack = new VerticalStackElement { Spacing = 8 };
            stack.Set<SizeTrait>(new TVVector(width, 0), nameof(Build));
            Fill(window, stack, width, onHeightChanged);
            return stack;
        }

        private static void Fill(WindowElement window, VerticalStackElement stack, float width, System.Action onHeightChanged)
        {
            // Copying the children with ToList lets them be removed without changing the
            // collection being looped over. Clearing first is what makes Fill usable as its own
            // refresh.
            foreach (var old in stack.Children.Items.ToList()) stack.Children.Remove(old);

            IReadOnlyList<InstalledListing> rows;
            try
            {
                rows = InstalledContentBrowse.All(InstalledModules.Current.Entries, UsedByOpenSong);
            }
            catch (Exception ex)
            {
                // If reading the installed entries throws, the whole list becomes one hint
                // carrying the exception message, and the height change is still reported.
                stack.AddChild(PreferencesModal.Hint("Could not read what is installed: " + ex.Message, width), "failed");
                onHeightChanged?.Invoke();
                return;
            }

            stack.AddChild(PreferencesModal.Hint(InstalledContentBrowse.Summary(rows), width), "summary");

            // With nothing installed, only the summary is shown; the blurb and rows are skipped.
            if (rows.Count == 0)
            {
                onHeightChanged?.Invoke();
                return;
            }

            stack.AddChild(PreferencesModal.Hint("Removing something here frees the disk and keeps the licence: the store will install it again for nothing. Biggest first.", width), "blurb");

            foreach (var listing in rows)
                stack.AddChild(Row(window, listing, width, () => Fill(window, stack, width, onHeightChanged)), "row-" + listing.Flc);

            onHeightChanged?.Invoke();
        }

        private static Element Row(WindowElement window, InstalledListing listing, float width, System.Action refresh)
        {
            var card = new FilledRectangleElement(0, 0, (int)width, (int)RowHeight,
                new TVFillSolidColor(() => StaticResources.Theme.SurfaceRaised),
                1, () => StaticResources.Theme.SurfaceBorder);

            // Keeps the text clear of the button: with a width of 400 this is 400 − 20 − 78 − 12 =
            // 290.
            float textWidth = width - Pad * 2 - RemoveWidth - 12f;

            var title = new TextElement { WordWrap = false };
            title.Set<PositionTrait>(new TVVector(Pad, 8), nameof(Row));
            title.Set<SizeTrait>(new TVVector(textWidth, 20), nameof(Row));
            title.Set<FontTrait>(PreferencesModal.Body, nameof(Row));
            title.Set<ForegroundColorTrait>(new TVColor(() => LabelText), nameof(Row));
            title.Set<TextTrait>(new TVText(listing.Name), nameof(Row));
            card.AddChild(title, "title");

            // Parts are joined with " · ". A blank Detail is left out, and " · in this song" is
            // added only for used modules. For example, Kind "Synth", no Detail, "12 MB" and
            // ByLine "by X" gives "Synth · 12 MB · by X".
            string detail = listing.Kind + (string.IsNullOrWhiteSpace(listing.Detail) ? "" : " · " + listing.Detail)
                            + " · " + listing.SizeLabel + " · " + listing.ByLine
                            + (listing.UsedByThisSong ? " · in this song" : "");
            var caption = new TextElement { WordWrap = false };
            caption.Set<PositionTrait>(new TVVector(Pad, 28), nameof(Row));
            caption.Set<SizeTrait>(new TVVector(textWidth, 18), nameof(Row));
            caption.Set<FontTrait>(PreferencesModal.Hinted, nameof(Row));
            caption.Set<ForegroundColorTrait>(new TVColor(() => listing.UsedByThisSong ? WarnText : DimText), nameof(Row));
            caption.Set<TextTrait>(new TVText(detail), nameof(Row));
            card.AddChild(caption, "detail");

            // The button sits a pad in from the right edge and is centred vertically: (56 − 24) /
            // 2 = 16.
            var remove = new BasicButtonElement("Remove", Color.White,
                new TVSmartFill { States = StaticResources.Theme.NegativeButtonStates },
                new TVVector(width - RemoveWidth - Pad, (RowHeight - 24) / 2),
                new TVVector(RemoveWidth, 24),
                new TVEvent<ClickEventArgs>(_ => Ask(window, listing, refresh)));
            remove.SwallowsPointer = true;
            remove.Set<FontTrait>(StaticResources.Theme.UiFontSmall, nameof(Row));
            card.AddChild(remove, "remove");

            return card;
        }

        /// <summary>
        /// This runs only after the user confirms. If Uninstall returns false, the message says the
        /// module was already gone, and an exception is turned into a message too. The refresh runs
        /// in every case, so the list always rebuilds from disk afterwards.
        /// </summary>
        private static void Ask(WindowElement window, InstalledListing listing, System.Action refresh)
            => PromptModal.AskConfirm(window,
                "Remove " + listing.Name + "?",
                InstalledContentBrowse.RemoveWarning(listing),
                "Remove", () =>
                {
                    string message;
                    try
                    {
                        message = InstalledModules.Current.Uninstall(listing.Flc)
                            ? $"Removed {listing.Name} — {listing.SizeLabel} back"
                            : listing.Name + " was already gone";
                    }
                    catch (Exception ex)
                    {
                        message = "Could not remove " + listing.Name + ": " + ex.Message;
                    }
                    StatusBar.ShowTransient(message);
                    refresh?.Invoke();
                }, destructive: true);

        /// <summary>True when the song that's open right now uses this module — so the row says so before
        /// you delete it.</summary>
        private static bool UsedByOpenSong(InstalledModuleEntry entry)
        {
            var song = SongRepository.Song;
            // If no song is open, or any step of the lookup throws, the row is treated as unused.
            if (song == null || entry == null) return false;
            try
            {
                // Content packs are matched by PackId against ModuleId. Other modules are matched
                // by device product code against Flc, ignoring case.
                if (entry.IsContentPack)
                    return song.Content.Any(r => r.PackId == entry.ModuleId);
                return SongModules.ReferencedDevices(song).Any(d =>
                    string.Equals(d.Ref?.ProductCode, entry.Flc, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// This is a fixed colour, while the two below read the theme on every access, so they
        /// follow theme changes.
        /// </summary>
        private static readonly Color WarnText = new(235, 180, 90);
        private static Color LabelText => StaticResources.Theme.BodyText;
        private static Color DimText => StaticResources.Theme.SecondaryText;
    }
}
