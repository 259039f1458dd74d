/*
 * Measures a song's loudness offline and shows the result in a modal dialog. Show cancels any
 * earlier measurement, opens the dialog in its progress state and starts RunAsync without awaiting
 * it. RunAsync renders the song to PCM and runs the loudness meter on the thread pool, then
 * resumes on the calling context to update the dialog. Render rebuilds the whole modal on each
 * call, and Close cancels the run and removes the modal. The two static fields are the shared
 * state: when the live modal is null or the token is cancelled, RunAsync stops and draws nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using RalriTor.Data;
using Selbevex.Audio;
using Selbevex.Core;
using GustUI;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;

namespace RalriTor;

/// <summary>The song's integrated loudness measured offline, in the report dialog. The live meter
/// on the Stack module reads the same figures as the song plays.</summary>
internal static class LoudnessReportModal
{
    private const float Width = 520f;
    /// <summary>
    /// The modal now on screen, or null once closed; RunAsync checks it before drawing so a closed
    /// dialog is not reopened.
    /// </summary>
    private static ModalWindowElement? live;
    /// <summary>
    /// Cancels the measurement in flight; Show replaces it on each call and Close cancels and
    /// clears it.
    /// </summary>
    private static CancellationTokenSource? running;

    private static Microsoft.Xna.Framework.Color BodyText => StaticResources.Theme.BodyText;
    private static Microsoft.Xna.Framework.Color DimText => StaticResources.Theme.SecondaryText;

    internal static void Show(WindowElement window, Song? song)
    {
        if (window is null)
        {
            return;
        }

        if (song is null)
        {
            StatusBar.ShowTransient("Open a song to measure it");
            return;
        }

        // A second Show during a measurement cancels the first, so the older RunAsync returns
        // without drawing over the new dialog.
        running?.Cancel();
        running = new CancellationTokenSource();
        UsageTelemetry.Feature("song.loudness");
        TextElement status = Render(window, "Measuring " + Name(song), "Rendering 0%…");

        _ = RunAsync(window, song, status, running.Token);
    }

    private static string Name(Song song) => string.IsNullOrWhiteSpace(song.Name) ? "the song" : "\"" + song.Name + "\"";

    private static async Task RunAsync(WindowElement window, Song song, TextElement status, CancellationToken cancel)
    {
        int lastShown = -1;
        // The text is reset only when the whole percent changes, so 0.421 and 0.428 both show 42%
        // and cost one update.
        var progress = new Progress<float>(fraction =>
        {
            int shown = (int)(fraction * 100);
            if (shown != lastShown && live is not null)
            {
                lastShown = shown;
                status.Set<TextTrait>(new TVText("Rendering " + shown + "%…"));
            }
        });

        LoudnessMeter meter;
        try
        {
            // ConfigureAwait(true) brings each continuation back to the caller's context, where
            // the dialog elements are touched.
            SongRender.Pcm pcm = await Task.Run(() => SongRender.ToPcmAsync(song, progress, cancel), cancel).ConfigureAwait(true);
            meter = await Task.Run(() =>
            {
                var result = new LoudnessMeter(pcm.SampleRate);
                result.Process(pcm.Left, pcm.Right);
                return result;
            }, cancel).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from Close or a newer Show, which already own the dialog, so
            // nothing is drawn.
            return;
        }
        catch (Exception error)
        {
            // A failure is shown only while this run is still current and its dialog is open.
            if (live is not null && !cancel.IsCancellationRequested)
            {
                Render(window, "Couldn't measure " + Name(song), "The song could not be rendered: " + error.Message, finished: true);
            }
            return;
        }

        if (live is null || cancel.IsCancellationRequested)
        {
            return;
        }

        Render(window, Name(song) + " is " + Lufs(meter.IntegratedLufs) + " LUFS", Report(meter), finished: true);
    }

    /// <summary>
    /// Builds the finished report's text, one reading per line, joined by newlines. The two verdict
    /// lines judge the integrated level against -14 and -23 LUFS.
    /// </summary>
    internal static string Report(LoudnessMeter meter)
    {
        var lines = new List<string>
        {
            "Integrated loudness  " + Lufs(meter.IntegratedLufs) + " LUFS",
            "   " + LoudnessModule.Verdict(meter.IntegratedLufs, -14f),
            "   " + LoudnessModule.Verdict(meter.IntegratedLufs, -23f),
            "Loudness range  " + meter.LoudnessRangeLu.ToString("0.0", CultureInfo.CurrentCulture) + " LU",
            "True peak  " + Lufs(meter.TruePeakDb) + " dBTP" + (meter.TruePeakDb > -1f
                ? "  -  above -1 dBTP, so a lossy encode (MP3, AAC, Ogg) may clip" : "  -  under the -1 dBTP ceiling"),
            "Loudest momentary  " + Lufs(meter.MaxMomentaryLufs) + " LUFS,  short-term  " + Lufs(meter.MaxShortTermLufs) + " LUFS",
        };
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Prints one decimal in the current culture, and anything at or below -120 as -inf: -9.96
    /// gives -10.0, and -130 gives -inf. It formats dBTP as well as LUFS.
    /// </summary>
    private static string Lufs(float value) => value <= -120 ? "-inf" : value.ToString("0.0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Builds a new modal with a headline, the message and a fixed hint, and returns the message
    /// element so that progress can rewrite it. The button reads Cancel until finished, and both
    /// labels call Close.
    /// </summary>
    private static TextElement Render(WindowElement window, string title, string message, bool finished = false)
    {
        var content = new VerticalStackElement { Spacing = 6 };
        content.Set<SizeTrait>(new TVVector(Width, 0));
        content.AddChild(Text(title, () => BodyText, StaticResources.Theme.UiFontSecondary), "headline");
        var body = Text(message, () => BodyText);
        content.AddChild(body, "message");
        content.AddChild(Text(
            "Measured to ITU-R BS.1770-4 and EBU R 128, over the whole song as File > Share renders it. A Loudness meter on the master's Stack shows the same readings as it plays.",
            () => DimText), "hint");

        var close = new BasicButtonElement(finished ? "Close" : "Cancel", () => StaticResources.Theme.BodyText,
            new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
            new TVVector(0, 0), ModalButtons.Footer,
            new TVEvent<ClickEventArgs>(_ => Close()));
        close.Set<FontTrait>(StaticResources.Theme.UiFontSecondary);

        // The height grows with the wrapped message, with a floor of 110: a 60-high message gives
        // 190 + 110 = 300.
        float height = 190 + Math.Max(Measure(message), 110);
        // The old modal is killed first, so the progress dialog is swapped for the result and only
        // one report window exists.
        live?.Kill();
        live = new ModalWindowElement("Measure loudness", content, new List<BasicButtonElement> { close },
            null, new TVVector(560, height), movable: true, resizable: false, showCloseButton: true);
        // Closing from the title bar also goes through Close, which cancels the run.
        live.OnCloseRequested = Close;
        window.AddChild(live, "loudnessReport");
        return body;
    }

    internal static void Close()
    {
        running?.Cancel();
        running = null;
        live?.Kill();
        live = null;
    }

    /// <summary>
    /// Lays the text out in a throwaway element of the same width and font to learn its wrapped
    /// height; empty text measures 0.
    /// </summary>
    private static float Measure(string text) => string.IsNullOrEmpty(text)
        ? 0
        : Text(text, () => BodyText).CalculatedSize().Y;

    private static TextElement Text(string text, Func<Microsoft.Xna.Framework.Color> colour, TVFont? font = null)
    {
        var element = new TextElement { WordWrap = true };
        element.Set<SizeTrait>(new TVVector(Width, 20));
        element.Set<FontTrait>(font ?? StaticResources.Theme.UiFontSmall);
        element.Set<ForegroundColorTrait>(new TVColor(colour));
        element.Set<TextTrait>(new TVText(text ?? ""));
        // The height starts at 20 and is then set to the wrapped text's height, so stacked
        // elements take exactly their lines' space.
        element.Set<SizeTrait>(new TVVector(Width, element.CalculatedSize().Y));
        return element;
    }
}
