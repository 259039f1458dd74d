#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Selbevex.Core;
using RalriTor.Data;

namespace RalriTor;

/// <summary>
/// The modal behind <b>Check for updates</b>.
///
/// <para>It asks whether a newer build exists and says what came back. When there is a newer
/// build, it offers the download through the same update control used elsewhere.</para>
/// </summary>
internal static class UpdateCheckModal
{
    private const float Width = 520f;
    /// <summary>
    /// The one open modal. Null means it was closed, which RunAsync reads to drop a result nobody
    /// is waiting for.
    /// </summary>
    private static ModalWindowElement? live;

    /// <summary>
    /// The window title used for every result except an offered beta.
    /// </summary>
    private const string WindowTitle = "Check for updates";

    private static Color BodyText => StaticResources.Theme.BodyText;
    /// <summary>
    /// A colour 62% of the way from the panel colour to the body text.
    /// </summary>
    private static Color DimText => Color.Lerp(StaticResources.Theme.SurfacePanel, StaticResources.Theme.BodyText, 0.62f);

    /// <summary>
    /// Opens the modal and asks for the newest build, then says what came back.
    ///
    /// <para>The modal first says that it is checking. Once the check has finished, that content
    /// is replaced with the result, unless the modal was closed in the meantime.</para>
    /// </summary>
    internal static void Show(WindowElement window)
    {
        if (window == null) return;

        Render(window, "Checking…", "Asking the selbevex CDN what the newest build is.",
            false, WindowTitle);

        // Not awaited. Show returns with the "Checking…" modal up while the check runs.
        _ = RunAsync(window);
    }

    private static async Task RunAsync(WindowElement window)
    {
        // This resumes on the captured context, so the modal is rebuilt where it was first shown.
        await UpdateService.CheckNowAsync().ConfigureAwait(true);
        if (live == null) return;

        // An offer is checked first, so a failure or a development build is only reported when
        // there is nothing to download.
        if (UpdateService.UpdateAvailable)
        {
            // What the person would get by updating, listed from the changelog entries.
            var changes = UpdateService.WhatYouWouldGet.ToList();
            string sentence = UpdateService.OfferIsBeta
                ? "This is a beta, offered because you have beta access. Betas get new features "
                  + "first and may be less stable than a release.\n\n"
                : "";

            sentence += $"You are running {AppVersion.Display}.";
            // The release date is added only when the service knows it.
            if (UpdateService.ReleasedOn is { } onDate)
                sentence += $"  {UpdateService.Available} was released "
                          + $"{onDate.ToString("d MMMM yyyy")}.";

            if (changes.Count > 0)
            {
                // At most six entries are listed. For example, 9 changes give 6 bullets and "…and
                // 3 more."
                sentence += "\n\n" + string.Join("\n", changes.Take(6).Select(e => $"•  {e.Title}"));
                if (changes.Count > 6) sentence += $"\n…and {changes.Count - 6} more.";
            }

            Render(window,
                title: $"ralritor {UpdateService.AvailableLabel} is available",
                message: sentence,
                download: true,
                windowTitle: UpdateService.OfferIsBeta ? "Beta update available" : WindowTitle);
            return;
        }

        if (UpdateService.Failed != null)
        {
            Render(window,
                title: "Couldn't check for updates",
                message: UpdateService.Failed + "\n\n"
                       + "That usually means no internet connection. Nothing is wrong with this build.",
                download: false, windowTitle: WindowTitle);
            return;
        }

        // A version the changelog cannot parse has nothing to compare against, so it is reported
        // as a development build rather than as up to date.
        if (!Changelog.TryParseVersion(AppVersion.Display, out _))
        {
            Render(window,
                title: "This is a development build",
                message: $"It reports its version as \"{AppVersion.Display}\", which is not a release, "
                       + "so there is nothing to compare it against."
                       + (UpdateService.Available == null ? ""
                          : $"  The newest {UpdateService.AvailableKind} is {UpdateService.Available}."),
                download: UpdateService.UpdateAvailable, windowTitle: WindowTitle);
            return;
        }

        // On the beta channel, "up to date" covers both betas and releases.
        if (UpdateService.OnBetaChannel)
        {
            string message = $"ralritor {AppVersion.Display} is the newest build there is.\n\n"
                           + "Beta builds are offered whichever is newer, the next beta or the next "
                           + "release, so you stay on betas without ever missing a release.";

            Render(window,
                title: "You're up to date on beta",
                message: message,
                download: false, windowTitle: WindowTitle);
            return;
        }

        Render(window,
            title: "You're up to date",
            message: $"ralritor {AppVersion.Display} is the newest release there is."
                   + (UpdateService.BetasIncluded ? "  There is no newer beta either." : ""),
            download: false, windowTitle: WindowTitle);
    }

    /// <summary>
    /// Shows the modal with <paramref name="title"/> and <paramref name="message"/>, replacing any
    /// modal this class already has open. When there is something to download, it adds the
    /// download button.
    /// </summary>
    private static void Render(WindowElement window, string title, string message,
                                        bool download,
                                        string windowTitle = "Check for updates")
    {
        var content = new VerticalStackElement { Spacing = 6f };
        content.Set<SizeTrait>(new TVVector(Width, 0), nameof(Render));

        content.AddChild(Text(title, () => BodyText, StaticResources.Theme.UiFontSecondary), "headline");
        content.AddChild(Text(message, () => DimText, null), "message");

        var buttons = new List<BasicButtonElement>();

        if (download)
        {
            // The same update control the rest of the app shows, closing this modal once the
            // download has been opened.
            var update = UpdateButton.Create(new TVVector(0f, 0f), ModalButtons.Footer.Y,
                                             StaticResources.Theme.UiFontSecondary,
                                             afterOpeningDownload: Close);
            buttons.Add(update);
        }

        var cancel = new BasicButtonElement(
            text: "Cancel", textColor: () => StaticResources.Theme.BodyText,
            fill: new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
            position: new TVVector(0f, 0f),
            size: ModalButtons.Footer,
            onClick: new TVEvent<ClickEventArgs>(_ => Close()));
        cancel.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, nameof(Render));
        buttons.Add(cancel);

        // Sized to fit the whole message rather than a guess at it.
        float height = 170f + Measure(message);

        // The old modal is killed before the new one is added, so this class never has two open.
        live?.Kill();
        live = new ModalWindowElement(windowTitle, content, buttons, size: new TVVector(560, height));
        // Closing from the frame also clears live, so a check still running does not reopen the
        // modal.
        live.OnCloseRequested = Close;
        window.AddChild(live, "updateCheck");
    }

    private static void Close()
    {
        live?.Kill();
        live = null;
    }

    /// <summary>
    /// Null or empty text measures zero, leaving just the fixed 170.
    /// </summary>
    private static float Measure(string? text) =>
        string.IsNullOrEmpty(text) ? 0f : Text(text!, () => BodyText, null).CalculatedSize().Y;

    private static TextElement Text(string text, Func<Color> colour, TVFont? font)
    {
        var element = new TextElement { WordWrap = true };
        element.Set<SizeTrait>(new TVVector(Width, 20f), nameof(Text));
        element.Set<FontTrait>(font ?? StaticResources.Theme.UiFontSmall, nameof(Text));
        element.Set<ForegroundColorTrait>(new TVColor(colour), nameof(Text));
        element.Set<TextTrait>(new TVText(text ?? ""), nameof(Text));
        element.Set<SizeTrait>(new TVVector(Width, element.CalculatedSize().Y), nameof(Text));
        return element;
    }
}
