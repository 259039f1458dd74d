using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Services;
using RalriTor.Data;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RalriTor;

/// <summary>
/// One window that lists the services able to publish the current song, with the credit and
/// module warnings that go with sharing it.
///
/// A target may need the song rendered first, so a format is chosen and the song is rendered and
/// encoded in the background behind a progress line rather than freezing the shell.
/// </summary>
internal static class SharePicker
{
    private const float Width  = 520f;
    private const float Pad    = 16f;
    private const float FormatButtonWidth = 116f;

    private static readonly Color BadText  = new(235, 120, 120);
    private static readonly Color GoodText = new(120, 210, 140);
    private static readonly Color WarnText = new(235, 180, 90);

    private static Color BodyText => StaticResources.Theme.BodyText;
    private static Color DimText  => StaticResources.Theme.SecondaryText;

    // The format a target will be published as, remembered while the app is open so the picker opens
    // on what was last chosen rather than the first format in the list.
    private static readonly Dictionary<string, AudioFormat> chosenFormat = new();

    // The MP3 rate the encoder will use. 256 kbps is the default.
    private static int chosenBitrate = 256;

    // Choosing a format repaints the bitrate row, and choosing a bitrate repaints the format row.
    private static Action refreshFormats;
    private static Action refreshBitrates;

    internal static void Show(WindowElement window)
    {
        Song song = SongRepository.Song;
        if (song is null)
        {
            StatusBar.ShowTransient("Nothing to share yet");
            return;
        }

        VerticalStackElement panel = new() { Spacing = 10f };
        panel.Set<SizeTrait>(new TVVector(Width, 0f));

        var registry = ServiceHost.Registry;
        List<(IMuzeService Service, IPublishTarget Target)> targets =
            registry?.PublishTargets().ToList() ?? new List<(IMuzeService, IPublishTarget)>();

        if (targets.Count == 0)
            panel.AddChild(Text("No service you've turned on can publish a song. Turn one on in Preferences > Services.",
                                () => DimText), "none");
        else
            panel.AddChild(Text($"Send \"{song.Name}\" to:", () => BodyText), "prompt");

        TextElement status = Text("", () => DimText);

        foreach ((IMuzeService service, IPublishTarget target) in targets)
        {
            ServiceConnectionState state = service.State;
            // Publishing counts as ready too. The state is read once, when the picker opens, so
            // the buttons keep this look and behaviour if the connection changes while the window
            // is up.
            bool ready = state is ServiceConnectionState.Connected or ServiceConnectionState.Publishing;

            BasicButtonElement button = new(
                target.PublishLabel,
                () => ready ? Color.White : StaticResources.Theme.BodyText,
                new TVSmartFill { States = ready ? StaticResources.Theme.PositiveButtonStates
                                                 : StaticResources.Theme.NeutralButtonStates },
                new TVVector(Pad, 0f),
                new TVVector(300f, 34f),
                new TVEvent<ClickEventArgs>(args =>
                {
                    if (!ready)
                    {
                        SetStatus(status, string.IsNullOrWhiteSpace(service.LastError)
                            ? $"Sign in to {service.Name} first." : service.LastError, BadText);
                        return;
                    }
                    SetStatus(status, "Sharing…", () => DimText);
                    // Not awaited. Every outcome reaches the user through the status line and the
                    // status bar.
                    _ = PublishAsync(song, service, target, status);
                }));
            button.Set<FontTrait>(StaticResources.Theme.UiFontSecondary);
            panel.AddChild(button, $"target-{service.Id}");

            // A target with a single format gets no format row, because there is nothing to
            // choose.
            if (target.AudioFormats.Count > 1)
                panel.AddChild(FormatRow(target), $"formats-{service.Id}");

            // MP3 has a bitrate and the others do not, so the row appears only for a target that offers MP3.
            if (target.AudioFormats.Contains(AudioFormat.Mp3))
                panel.AddChild(BitrateRow(target), $"bitrates-{service.Id}");
        }

        if (targets.Any(t => t.Target.NeedsRenderedAudio))
            panel.AddChild(Text("The song is rendered first — about ten seconds a minute of music.", () => DimText), "needsAudio");

        foreach (ModuleShareWarning warning in ModuleShareWarnings.For(song))
            panel.AddChild(Text(warning.Sentence, () => WarnText), $"listenWarning-{warning.ProductCode}");

        List<string> credits = SongCredits.Attributions(song);
        if (credits.Count > 0)
            panel.AddChild(Text($"{credits.Count} credit{(credits.Count == 1 ? "" : "s")} will be sent with this song. "
                              + "See File > Licences for the full terms.", () => DimText), "credits");

        panel.AddChild(status, "status");

        BasicButtonElement close = new("Close", () => StaticResources.Theme.BodyText,
            new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates }, new TVVector(0f, 0f),
            ModalButtons.Footer,
            new TVEvent<ClickEventArgs>(args =>
            {
                // Kills the element two levels above the close button rather than the button
                // itself, so the whole share window goes away when its footer button is clicked.
                args.Element.Parent.Parent.Kill();
            }));
        close.Set<FontTrait>(StaticResources.Theme.UiFontSecondary);

        ModalWindowElement modal = new(
            "Share",
            panel,
            new List<BasicButtonElement> { close },
            null,
            new TVVector(Width + 40f, panel.GetSize().Y + 120f));

        window.AddChild(modal, "sharePicker");
    }

    private static AudioFormat FormatFor(IPublishTarget target)
    {
        // With no formats listed, WAV is used, which matches the fallback branch of the encoder
        // switch in RenderAsync.
        if (target.AudioFormats.Count == 0)
            return AudioFormat.Wav;
        // A remembered format is used only while the target still offers it. Otherwise the
        // target's first format is used. Choices are keyed by PublishLabel.
        return chosenFormat.TryGetValue(target.PublishLabel, out AudioFormat f) && target.AudioFormats.Contains(f)
            ? f : target.AudioFormats[0];
    }

    /// <summary>One button per offered format, in the order the target listed them.</summary>
    private static Element FormatRow(IPublishTarget target)
    {
        FilledRectangleElement row = new(0, 0, (int)Width, 30, new TVFillSolidColor(Color.Transparent));
        float x = Pad;
        List<BasicButtonElement> buttons = new();

        foreach (AudioFormat format in target.AudioFormats)
        {
            AudioFormat captured = format;
            BasicButtonElement button = new(LocalPublishService.NameFor(format),
                () => StaticResources.Theme.BodyText,
                new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
                new TVVector(x, 0f), new TVVector(FormatButtonWidth, 26f),
                new TVEvent<ClickEventArgs>(args =>
                {
                    chosenFormat[target.PublishLabel] = captured;
                    Highlight(buttons, target);
                    // The bitrate row lights only when the format is MP3, so changing the format
                    // has to repaint it.
                    refreshBitrates?.Invoke();
                }));
            button.Set<FontTrait>(StaticResources.Theme.UiFontSmall, nameof(FormatRow));
            row.AddChild(button, $"format-{format}");
            buttons.Add(button);
            // 116 of width plus a 6 gap, so the buttons start at 16, 138, 260 and so on.
            x += 122f;
        }

        Highlight(buttons, target);
        // Only one handler is held at a time, so each FormatRow call replaces the one set by the
        // target before it.
        refreshFormats = () => Highlight(buttons, target);
        return row;
    }

    /// <summary>A label, then one button per MP3 bitrate.</summary>
    private static Element BitrateRow(IPublishTarget target)
    {
        FilledRectangleElement row = new(0, 0, (int)Width, 30, new TVFillSolidColor(Color.Transparent));

        TextElement label = new();
        label.Set<PositionTrait>(new TVVector(Pad, 5f), nameof(BitrateRow));
        label.Set<SizeTrait>(new TVVector(FormatButtonWidth, 20f), nameof(BitrateRow));
        label.Set<FontTrait>(StaticResources.Theme.UiFontSmall, nameof(BitrateRow));
        label.Set<ForegroundColorTrait>(new TVColor(() => DimText), nameof(BitrateRow));
        label.Set<TextTrait>(new TVText("MP3 bitrate"), nameof(BitrateRow));
        row.AddChild(label, "bitrate-label");

        float x = 138f;   // 16 + 116 + a gap, so the buttons line up under the format row
        List<(BasicButtonElement Button, int Kbps)> buttons = new();

        foreach (int kbps in Mp3Encoder.Bitrates)
        {
            int captured = kbps;
            BasicButtonElement button = new($"{kbps} kbps",
                () => StaticResources.Theme.BodyText,
                new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
                new TVVector(x, 0f), new TVVector(FormatButtonWidth, 26f),
                new TVEvent<ClickEventArgs>(args =>
                {
                    chosenBitrate = captured;
                    // Choosing a bitrate means MP3, so the format row is switched rather than left on
                    // whatever it was — otherwise the bitrate would silently have no effect.
                    chosenFormat[target.PublishLabel] = AudioFormat.Mp3;
                    refreshFormats?.Invoke();
                    refreshBitrates?.Invoke();
                }));
            button.Set<FontTrait>(StaticResources.Theme.UiFontSmall, nameof(BitrateRow));
            row.AddChild(button, $"bitrate-{kbps}");
            buttons.Add((button, kbps));
            x += 122f;
        }

        // Like refreshFormats, this holds only the handler from the most recent BitrateRow call.
        refreshBitrates = () =>
        {
            bool mp3 = FormatFor(target) == AudioFormat.Mp3;
            foreach ((BasicButtonElement button, int kbps) in buttons)
            {
                // A bitrate shows as chosen only while MP3 is the format. The remembered rate is
                // kept either way and is used again when MP3 is chosen.
                bool on = mp3 && kbps == chosenBitrate;
                button.Set<BackgroundFillTrait>(new TVSmartFill
                { States = on ? StaticResources.Theme.PositiveButtonStates : StaticResources.Theme.NeutralButtonStates },
                    nameof(BitrateRow));
                button.Set<ForegroundColorTrait>(new TVColor(() => on ? Color.White
                                                                      : mp3 ? StaticResources.Theme.BodyText
                                                                            : DimText), nameof(BitrateRow));
            }
        };
        refreshBitrates();

        return row;
    }

    private static void Highlight(List<BasicButtonElement> buttons, IPublishTarget target)
    {
        AudioFormat chosen = FormatFor(target);
        // Bounded by both counts so a mismatch between the buttons and the target's list cannot
        // index past either one.
        for (int i = 0; i < buttons.Count && i < target.AudioFormats.Count; i++)
        {
            bool on = target.AudioFormats[i].Equals(chosen);
            buttons[i].Set<BackgroundFillTrait>(new TVSmartFill
            { States = on ? StaticResources.Theme.PositiveButtonStates : StaticResources.Theme.NeutralButtonStates },
                nameof(Highlight));
            buttons[i].Set<ForegroundColorTrait>(new TVColor(() => on ? Color.White : StaticResources.Theme.BodyText),
                nameof(Highlight));
        }
    }

    private static async Task PublishAsync(Song song, IMuzeService service, IPublishTarget target, TextElement status)
    {
        // The rendered file only exists for a target that wants one. A target that does not offer
        // the chosen format falls back to its own first.
        byte[] audio = null;
        AudioFormat format = FormatFor(target);
        if (target.NeedsRenderedAudio)
        {
            // Resuming on the captured context keeps the later SetStatus calls on the UI thread.
            audio = await RenderAsync(song, format, status).ConfigureAwait(true);
            // A null result means rendering failed, and the status line already shows the reason.
            if (audio is null) return;   // RenderAsync has already said why
        }

        // Serialising can take a while for a large song, so it runs on a worker thread.
        byte[] project = await Task.Run(SongSerializer.Capture(song).ToArray).ConfigureAwait(true);

        PublishRequest request = new()
        {
            SongName = song.Name,
            Author = song.Author,
            Project = project,
            RenderedAudio = audio,
            Format = format,
            // Whoever shares it has to send the song's credits with it; the destination publishes them.
            Attributions = SongCredits.Attributions(song)
        };

        PublishResult result;
        try
        {
            result = await target.PublishAsync(request).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // An exception becomes a failed result, so the status line and status bar report it in
            // the same way as a refusal from the service.
            result = new PublishResult { Success = false, Message = ServiceBase.Describe(ex) };
        }

        // Usage is recorded only for a share that succeeded. The format is recorded only when
        // audio was actually rendered.
        if (result.Success)
            RalriTor.Data.UsageTelemetry.Feature("song.share", ("target", service.Id),
                ("audio", target.NeedsRenderedAudio ? format.ToString() : "none"));
        SetStatus(status, result.Message, result.Success ? GoodText : BadText);
        StatusBar.ShowTransient(result.Message);
        // A link is opened only for a share that succeeded and returned one.
        if (result.Success && !string.IsNullOrEmpty(result.Url))
            ServicesTab.OpenUrl(result.Url);
    }

    /// <summary>
    /// Renders the song to PCM on a worker thread, then encodes it to the chosen format as 16-bit
    /// stereo bytes.
    /// </summary>
    private static async Task<byte[]> RenderAsync(Song song, AudioFormat format, TextElement status)
    {
        SetStatus(status, "Rendering 0%…", () => DimText);

        // Progress reports on the UI thread; the status changes only when the whole percentage does.
        int lastShown = -1;
        // Progress<T> posts to the context it was created on. It is created here, on the UI
        // thread, so the callbacks can touch the status element.
        var progress = new Progress<float>(fraction =>
        {
            // Truncates, so 0.999 shows as 99 and only a fraction of exactly 1 shows 100. This
            // limits repaints to at most 101 per pass.
            int whole = (int)(fraction * 100f);
            if (whole != lastShown)
            {
                lastShown = whole;
                SetStatus(status, $"Rendering {whole}%…", () => DimText);
            }
        });

        try
        {
            SongRender.Pcm pcm = await Task.Run(() => SongRender.ToPcmAsync(song, progress)).ConfigureAwait(true);

            // Encoding reports over its own count rather than continuing the first one past 100.
            SetStatus(status, "Encoding…", () => DimText);
            int lastEncoded = -1;
            var encoding = new Progress<float>(fraction =>
            {
                int whole = (int)(fraction * 100f);
                if (whole != lastEncoded)
                {
                    lastEncoded = whole;
                    SetStatus(status, $"Encoding {whole}%…", () => DimText);
                }
            });
            // The rate is read once, before encoding starts, so a bitrate click during encoding
            // does not change the file being made.
            int kbps = chosenBitrate;

            // Any format not listed falls through to WAV, which carries no song name or author.
            return await Task.Run(() => format switch
            {
                AudioFormat.Ogg  => OggEncoder.EncodeStereo16(pcm.Left, pcm.Right, pcm.SampleRate,
                                                              song.Name, song.Author,
                                                              progress: encoding),
                AudioFormat.Mp3  => Mp3Encoder.EncodeStereo16(pcm.Left, pcm.Right, pcm.SampleRate,
                                                              song.Name, song.Author, bitrateKbps: kbps,
                                                              progress: encoding),
                AudioFormat.Flac => FlacEncoder.EncodeStereo16(pcm.Left, pcm.Right, pcm.SampleRate,
                                                               song.Name, song.Author,
                                                               progress: encoding),
                _                => WavEncoder.EncodeStereo16(pcm.Left, pcm.Right, pcm.SampleRate)
            }).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            SetStatus(status, $"Could not render the song: {ServiceBase.Describe(ex)}", BadText);
            // Null tells PublishAsync to stop, and the reason has already been shown on the status
            // line.
            return null;
        }
    }

    private static void SetStatus(TextElement status, string text, Func<Color> color)
    {
        // A null message, for example from a result with no text, clears the line instead of being
        // passed on.
        status.Set<TextTrait>(new TVText(text ?? ""));
        status.Set<ForegroundColorTrait>(new TVColor(color));
    }

    private static void SetStatus(TextElement status, string text, Color color) =>
        SetStatus(status, text, () => color);

    private static TextElement Text(string text, Func<Color> color)
    {
        TextElement label = new();
        label.Set<PositionTrait>(new TVVector(Pad, 0f));
        // 520 less a pad on each side leaves 488 for the text.
        label.Set<SizeTrait>(new TVVector(Width - 2 * Pad, 20f));
        label.Set<FontTrait>(StaticResources.Theme.UiFontSmall);
        label.Set<ForegroundColorTrait>(new TVColor(color));
        label.Set<TextTrait>(new TVText(text ?? ""));
        // Settle the height from the text actually drawn, or the panel sizes itself from the
        // default one line and the rest spills over the bottom edge.
        label.Set<SizeTrait>(new TVVector(Width - 2 * Pad, label.CalculatedSize().Y));
        return label;
    }

    private static TextElement Text(string text, Color color) => Text(text, () => color);
}
