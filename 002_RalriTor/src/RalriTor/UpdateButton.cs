#nullable enable
using System;
using Microsoft.Xna.Framework;
using GustUI;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using static GustUI.UIFont;
using RalriTor.Data;

namespace RalriTor;

/// <summary>
/// The update control, built once and placed wherever it is needed, including as the update
/// modal's own button. It only reads <see cref="UpdateService"/>, which is where the newer-build
/// decision lives, so every place that shows it agrees on whether there is something to download.
/// </summary>
internal static class UpdateButton
{
    /// <summary>
    /// Wider when the app can update itself, so the progress labels have room.
    /// </summary>
    internal static float Width => SelfUpdater.CanSelfUpdate ? 180f : 130f;

    internal static BasicButtonElement Create(TVVector position, float height, TVFont font,
                                              Action? afterOpeningDownload = null)
    {
        // This is called for every button but wires the toasts only once, so several buttons never
        // show a toast twice.
        WireToasts();

        var button = new BasicButtonElement(
            text: Label(),
            textColor: Color.White,
            fill: new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
            position: position,
            size: new TVVector(Width, height),
            onClick: new TVEvent<ClickEventArgs>(_ => Click(afterOpeningDownload)));

        button.Set<FontTrait>(font, nameof(Create));

        // The label follows the updater's progress, so it is refreshed whenever the updater changes.
        void OnChanged()
        {
            // Once the button has left its page, let go of the updater's event so it does not keep
            // the button alive.
            if (button.Parent == null)
            {
                // The check only runs when Changed fires, so a detached button stays subscribed
                // until the updater's next change.
                SelfUpdater.Changed -= OnChanged;
                return;
            }

            button.Text = Label();
        }

        // Without self-update the label never changes, so there is nothing to follow.
        if (SelfUpdater.CanSelfUpdate)
            SelfUpdater.Changed += OnChanged;

        return button;
    }

    /// <summary>
    /// <b>Update</b> for a release, <b>Update to beta</b> for a beta: a beta is a different build
    /// being offered, and calling it Update would say this one was behind when it is only on a
    /// different channel.
    /// </summary>
    private static string Label()
    {
        bool beta = UpdateService.OfferIsBeta;

        if (!SelfUpdater.CanSelfUpdate)
            return beta ? "Download beta" : "Download";

        return SelfUpdater.State switch
        {
            SelfUpdater.Stage.Downloading => "Downloading " + SelfUpdater.Percent + "%",
            SelfUpdater.Stage.Ready => beta ? "Restart into beta" : "Restart to update",
            SelfUpdater.Stage.Failed => "Try again",
            _ => beta ? "Update to beta" : "Update",
        };
    }

    private static void Click(Action? afterOpeningDownload)
    {
        if (!SelfUpdater.CanSelfUpdate)
        {
            // The download is not awaited, so afterOpeningDownload runs straight away, before the
            // download has opened.
            Toasts.Show("Opening the download for " + UpdateService.AvailableLabel + "…",
                        ToastKind.Done);
            UpdateService.OpenDownloadAsync();
            afterOpeningDownload?.Invoke();
            return;
        }

        switch (SelfUpdater.State)
        {
            case SelfUpdater.Stage.Downloading:
                // Nothing to do mid-download.
                return;
            case SelfUpdater.Stage.Ready:
                // With no current game, clicking Ready does nothing.
                RalriTorGame.Current?.RestartToUpdate();
                return;
            default:
                // Idle and Failed both start a download, which is why Failed reads "Try again".
                SelfUpdater.DownloadAsync(UpdateService.Available);
                return;
        }
    }

    /// <summary>
    /// Only progress that means something arrives as a toast: <b>ready</b> and <b>failed</b>. The
    /// percentages stay on the button, where they update in place instead of stacking up as toasts.
    /// </summary>
    private static bool toastsWired;

    private static void WireToasts()
    {
        // The flag is set before subscribing, so this one handler is the only one for the whole
        // app.
        if (toastsWired || !SelfUpdater.CanSelfUpdate) return;
        toastsWired = true;

        // Changed also fires for every percentage. Comparing against the last stage keeps toasts
        // to real stage changes.
        var last = SelfUpdater.State;
        SelfUpdater.Changed += () =>
        {
            if (SelfUpdater.State == last) return;
            last = SelfUpdater.State;

            if (last == SelfUpdater.Stage.Ready)
                Toasts.Keep("ralritor " + SelfUpdater.ReadyVersion
                            + (UpdateService.OfferIsBeta ? " (beta)" : "")
                            + " is ready. Restart to update, or it installs the next time you start.",
                            ToastKind.Info);
            else if (last == SelfUpdater.Stage.Failed)
                Toasts.Keep(SelfUpdater.Error, ToastKind.Problem);
        };
    }
}
