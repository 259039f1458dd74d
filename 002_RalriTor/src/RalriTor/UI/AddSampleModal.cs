/*
 * Shows a modal dialog around a WaveBrowser and adds the selected sample to the song's wave bank.
 * Show creates the instance and calls Build, which places the browser in a fixed frame, links the
 * browser's selection and commit callbacks to the footer buttons, attaches the modal to the window
 * and then fills the browser. The busy flag is shared by the button handlers and the async commit,
 * so only one add can be pending at a time. A successful add is announced, passed to the caller's
 * callback and closes the modal. A failure shows a toast and leaves the modal open.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Selbevex.Core;
using Selbevex.Services;
using RalriTor.Data;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;

namespace RalriTor
{
    /// <summary>
    /// The "Add sample" pop-up: a sample source browser (service dropdown, kind filter,
    /// search, the tagged list) plus a button that adds the selection to the wave bank.
    /// </summary>
    internal sealed class AddSampleModal
    {
        private const float Width = 860f, Height = 520f, Pad = 12f;

        private readonly WindowElement window;
        private readonly Song song;
        private readonly EditHistory history;
        private readonly WaveBrowser browser;

        private ModalWindowElement modal;
        private BasicButtonElement okButton;
        private bool busy;

        private AddSampleModal(WindowElement window, SequencerModel model, Song song, EditHistory history,
                               TVFont fontMain, TVFont fontSmall, string channelType)
        {
            this.window = window;
            this.song = song;
            this.history = history;
            // The same filter value is later passed to WaveBankAdd.AddAsync on commit.
            browser = new WaveBrowser(window, model, fontMain, fontSmall) { ChannelTypeFilter = channelType };
        }

        internal static void Show(WindowElement window, SequencerModel model, Song song, EditHistory history,
                                  TVFont fontMain, TVFont fontSmall, string channelType, Action<WaveBankEntry> onAdded)
        {
            var modal = new AddSampleModal(window, model, song, history, fontMain, fontSmall, channelType);
            modal.Build(onAdded);
        }

        private void Build(Action<WaveBankEntry> onAdded)
        {
            // The browser's own root, placed inside a fixed-size content frame.
            var frame = new FilledRectangleElement(0, 0, (int)Width, (int)Height,
                new TVFillSolidColor(Color.Transparent));
            frame.AddChild(browser.Root, "browser");
            // The browser is inset by Pad at the left and top. With the constants, that gives 860
            // - 24 = 836 wide and 520 - 24 = 496 high.
            browser.Layout(Pad, Pad, Width - 2f * Pad, Height - 24f);

            okButton = new BasicButtonElement("Add to wave bank", Color.White,
                new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
                new TVVector(0f, 0f), ModalButtons.Wide,
                new TVEvent<ClickEventArgs>(_ => Commit(onAdded)));
            okButton.Set<FontTrait>(StaticResources.Theme.UiFontSecondary);
            // The button stays disabled until SelectionChanged reports a selection while no add is
            // in progress.
            okButton.Enabled = false;

            var cancelButton = new BasicButtonElement("Cancel", () => StaticResources.Theme.BodyText,
                new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
                new TVVector(0f, 0f), ModalButtons.Footer,
                new TVEvent<ClickEventArgs>(_ => Close()));
            cancelButton.Set<FontTrait>(StaticResources.Theme.UiFontSecondary);

            browser.SelectionChanged = () => { okButton.Enabled = browser.HasSelection && !busy; };
            // The browser's own commit goes through the same guarded Commit as the button.
            browser.Committed = () => Commit(onAdded);

            modal = new ModalWindowElement("Add a sample", frame,
                new List<BasicButtonElement>() { okButton, cancelButton }, null,
                new TVVector(Width, Height + 80f), true);
            modal.OnCloseRequested = Close;
            window.AddChild(modal, "addSample");

            // The browser is filled only after its callbacks are set and the modal is in the
            // window.
            browser.Refresh();
        }

        private void Close()
        {
            // The null check and reset make a second Close harmless.
            modal?.Kill();
            modal = null;
        }

        //  ---- commit ----

        private void Commit(Action<WaveBankEntry> onAdded)
        {
            // Extra clicks, or a button click and a browser commit together, are ignored while an
            // add is pending. Nothing is committed without a selection.
            if (busy || !browser.HasSelection) { return; }
            busy = true;
            okButton.Enabled = false;
            // The task is not awaited, so exceptions must be caught inside CommitAsync.
            _ = CommitAsync(onAdded);
        }

        private async Task CommitAsync(Action<WaveBankEntry> onAdded)
        {
            // The selection is read before the await, so it cannot change what is being added.
            var item = browser.SelectedItem;
            var source = browser.SelectedSource;
            var service = browser.SelectedService;
            try
            {
                WaveBankEntry entry = await WaveBankAdd.AddAsync(song, history, source, service, item,
                    browser.ChannelTypeFilter).ConfigureAwait(true);
                // A null entry adds nothing and shows no message, so the modal stays open.
                if (entry != null) { Added(entry, onAdded); }
            }
            catch (Exception ex)
            {
                Toasts.Keep("Couldn't add that one: " + ex.Message, ToastKind.Problem);
            }
            finally
            {
                busy = false;
                // After a failure or a null result, the button comes back only if something is
                // still selected.
                if (okButton != null) { okButton.Enabled = browser.HasSelection; }
            }
        }

        private void Added(WaveBankEntry entry, Action<WaveBankEntry> onAdded)
        {
            WaveBankAdd.SayAdded(song, entry);
            onAdded?.Invoke(entry);
            Close();
        }
    }

    /// <summary>
    /// The modal's button dimensions, in one place.
    /// </summary>
    internal static class ModalButtons
    {
        /// <summary>
        /// Each access returns a new TVVector.
        /// </summary>
        public static TVVector Footer { get { return new TVVector(130f, 36f); } }
        public static TVVector Wide { get { return new TVVector(190f, 36f); } }
    }
}
