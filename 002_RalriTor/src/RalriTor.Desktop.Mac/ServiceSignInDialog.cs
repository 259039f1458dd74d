using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GustUI;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selbevex.Services;
using RalriTor.Data;

namespace RalriTor;

/// <summary>
/// The sign-in window for a service account: show the instructions and the sign-in address, wait
/// for the person to approve in the browser, and then say how it went.
/// </summary>
internal static class ServiceSignInDialog
{
    private const float Width = 460f;
    private const float Pad = 18f;

    private const int QrTargetPixels = 180;

    /// <summary>
    /// Read from the theme on each use, so a theme change applies; the good and bad colors stay
    /// fixed.
    /// </summary>
    private static Color BodyText => StaticResources.Theme.BodyText;
    private static Color DimText => StaticResources.Theme.SecondaryText;
    private static readonly Color BadText = new(235, 120, 120);
    private static readonly Color GoodText = new(120, 210, 140);

    /// <summary>
    /// One open sign-in. Holds the elements the poll has to update, because the result arrives
    /// some seconds after the window is built.
    /// </summary>
    private sealed class Live
    {
        public IMuzeService Service = null!;
        public IServiceAuthenticator Authenticator = null!;
        public SignInSession? Session;
        public ModalWindowElement Modal = null!;
        public TextElement Status = null!;
        public FilledRectangleElement Body = null!;
        public float StatusTop;
        public Action? OnFinished;
        public DateTime Started;
        public DateTime NextPoll;
        public bool Polling;
        public bool Finished;
        public bool Notified;
        public Texture2D? QrTexture;
        public CancellationTokenSource Cancellation = null!;
    }

    private static Live? live;

    /// <summary>
    /// Open the sign-in window for <paramref name="service"/>. <paramref name="onFinished"/> runs
    /// once it succeeds, or after it fails or is closed, so the caller can rebuild its page.
    /// </summary>
    internal static void Open(WindowElement window, IMuzeService service, Action onFinished, int? depthCeiling = null)
    {
        var authenticator = service.Authenticator;
        // A service without an authenticator opens nothing, and onFinished is not called.
        if (authenticator == null) return;

        // Only one sign-in is live at a time. Closing the previous one cancels it, frees its
        // session and QR texture, and runs its callback if it hasn't run yet.
        Close();

        var body = new FilledRectangleElement(0, 0, Width, 0,
            new TVFillSolidColor(() => StaticResources.Theme.SurfacePanel), 0);
        // Made before the session exists, so a failure while starting still has a line to write
        // to.
        var status = MakeText("Starting…", Pad, 0f, Width - Pad * 2f, () => DimText);

        var state = new Live
        {
            Service = service,
            Authenticator = authenticator,
            Status = status,
            OnFinished = onFinished,
            Started = DateTime.UtcNow,
            NextPoll = DateTime.UtcNow,
            Cancellation = new CancellationTokenSource()
        };

        var cancel = new BasicButtonElement("Cancel", () => StaticResources.Theme.BodyText,
            new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates }, new TVVector(0f, 0f), ModalButtons.Footer,
            new TVEvent<ClickEventArgs>(_ => Close()));
        cancel.Set<FontTrait>(StaticResources.Theme.UiFontSecondary);

        state.Modal = new ModalWindowElement("Sign in to " + service.Name, body,
            new List<BasicButtonElement> { cancel },
            size: new TVVector(500f, 240f), grabbable: true) { IsModalQuestion = true, DepthCeiling = depthCeiling };
        // Set before the async start, so the identity checks in BeginAsync and PollAsync match
        // this state.
        live = state;
        window.AddChild(state.Modal, "serviceSignIn");

        _ = BeginAsync(state, body);
    }

    private static async Task BeginAsync(Live state, FilledRectangleElement body)
    {
        try
        {
            state.Session = await state.Authenticator!.BeginSignInAsync(state.Cancellation.Token);
        }
        catch (Exception error)
        {
            Fail(state, ServiceBase.Describe(error));
            return;
        }
        // The window may have been closed or replaced by another Open while the request ran; a
        // stale state must not touch elements that are gone or belong to the new window.
        if (!ReferenceEquals(live, state)) return;

        BuildBody(state, body);
        SetStatus(state, "Waiting…", () => DimText);
    }

    /// <summary>
    /// Build everything above the status line, at positions. The status line is last, and it is
    /// what the poll replaces.
    /// </summary>
    private static void BuildBody(Live state, FilledRectangleElement body)
    {
        var session = state.Session!;
        float y = 6f;
        float width = Width - Pad * 2f;

        bool inBrowser = OperatingSystem.IsBrowser();

        if (!inBrowser)
        {
            var instructions = MakeText(session.Instructions, Pad, y, width, () => BodyText);
            body.AddChild(instructions, "instructions");
            y += instructions.CalculatedSize().Y + 10f;
        }

        // In the browser the sign-in page opens right away; "Open it again" brings it back up.
        if (inBrowser && !string.IsNullOrEmpty(session.VerificationUrl))
        {
            // This is the SignInSession overload that opens the page, not the one that opens this
            // window.
            Open(session);

            var status = MakeText("Selbevex central is open — approve this computer there, then come back. This window finishes by itself.", Pad, y, width, () => BodyText);
            body.AddChild(status, "waiting");
            y += status.CalculatedSize().Y + 10f;

            var reopen = new BasicButtonElement("Open it again", () => StaticResources.Theme.BodyText,
                new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates }, new TVVector(Pad, y), new TVVector(200f, 32f),
                new TVEvent<ClickEventArgs>(_ => Open(session)));
            reopen.Set<FontTrait>(StaticResources.Theme.UiFontSecondary);
            body.AddChild(reopen, "reopen");
            y += 38f;
        }
        // Outside the browser, offer the page, its link and a QR code of it.
        if (!inBrowser && !string.IsNullOrEmpty(session.VerificationUrl))
        {
            var open = new BasicButtonElement("Open in browser", Color.White,
                new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates }, new TVVector(Pad, y), new TVVector(200f, 32f),
                new TVEvent<ClickEventArgs>(_ => ServicesTab.OpenUrl(session.VerificationUrl)));
            open.Set<FontTrait>(StaticResources.Theme.UiFontSecondary);
            body.AddChild(open, "open");

            var copy = new BasicButtonElement("Copy link", () => StaticResources.Theme.BodyText,
                new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates }, new TVVector(228f, y), new TVVector(140f, 32f),
                new TVEvent<ClickEventArgs>(_ => CopyToClipboard(session.VerificationUrl)));
            copy.Set<FontTrait>(StaticResources.Theme.UiFontSecondary);
            body.AddChild(copy, "copy");
            y += 38f;

            var link = MakeText(session.VerificationUrl, Pad, y, width, () => DimText);
            body.AddChild(link, "url");
            y += link.CalculatedSize().Y + 10f;

            var qr = BuildQr(state, session.VerificationUrl!);
            if (qr != null)
            {
                // A QR of the same address, for approving on a phone.
                float qrSize = qr.GetSize().X;
                // Centered in the panel, e.g. (460 − 165) / 2 = 147.5.
                qr.Set<PositionTrait>(new TVVector((Width - qrSize) / 2f, y));
                body.AddChild(qr, "qr");
                y += qrSize + 4f;

                var scanNote = MakeText("…or scan this with your phone.", Pad, y, width, () => DimText);
                body.AddChild(scanNote, "scan");
                y += scanNote.CalculatedSize().Y + 10f;
            }
        }
        if (!string.IsNullOrEmpty(session.UserCode))
        {
            var code = MakeText("Code: " + session.UserCode, Pad, y, width, () => BodyText);
            body.AddChild(code, "code");
            y += code.CalculatedSize().Y + 10f;
        }
        if (session.NeedsPastedValue)
        {
            var per = MakeText(session.PasteLabel, Pad, y, width, () => BodyText);
            body.AddChild(per, "pasteLabel");
            y += 22f;

            var field = new TextFieldElement { MaxLength = 1024 };
            field.Set<PositionTrait>(new TVVector(Pad, y));
            field.Set<SizeTrait>(new TVVector(width, 30f));
            field.FitText();
            // Handed over when confirmed (Enter), so a value still being typed isn't taken.
            field.OnSubmit = text => session.PastedValue = text;
            body.AddChild(field, "paste");
            y += 38f;
        }

        // The status line always goes last. Its top is remembered so the panel can grow from there
        // when the message changes.
        state.Status.Set<PositionTrait>(new TVVector(Pad, y));
        body.AddChild(state.Status, "status");
        // Body is set only here, so resizing does nothing until the layout is built.
        state.Body = body;
        state.StatusTop = y;
        ResizeToStatus(state);
    }

    /// <summary>
    /// The page URL as a black-on-white QR image, scaled up to about <see cref="QrTargetPixels"/>.
    /// </summary>
    private static Element? BuildQr(Live state, string url)
    {
        bool[,]? modules;
        try { modules = QrCode.Encode(url); }
        catch (Exception error)
        {
            // The QR is optional; the sign-in goes on without it.
            Console.WriteLine($"[services] QR encode failed: {error.Message}");
            return null;
        }
        if (modules == null) return null;

        int edge = modules.GetLength(0);
        // Four white modules of margin on each side, e.g. a 25-module code gives 33 pixels per
        // side.
        int padded = edge + 4 * 2;
        var pixels = new Color[padded * padded];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.White;
        for (int y = 0; y < edge; y++)
        {
            for (int x = 0; x < edge; x++)
            {
                // Modules are read as [x, y] into a row-major buffer, shifted by the margin on
                // both axes.
                if (modules[x, y]) pixels[(y + 4) * padded + x + 4] = Color.Black;
            }
        }

        var texture = new Texture2D(StaticResources.GraphicsDevice, padded, padded, false, SurfaceFormat.Color);
        texture.SetData(pixels);
        // Kept so Close can dispose it.
        state.QrTexture = texture;

        // At least 3 pixels per module. For 33 padded: round(180/33 = 5.45) = 5, so 165 pixels.
        // For 65 padded: round(2.77) = 3, so 195, over the target.
        int scale = Math.Max(3, (int)Math.Round((double)QrTargetPixels / padded));
        int size = padded * scale;
        return new ImageElement(texture, 0, 0, size, size, ImageScaleMode.Fit);
    }

    /// <summary>Called every frame; starts one poll when the interval has elapsed.</summary>
    internal static void Tick()
    {
        var state = live;
        // Session is null until BeginSignInAsync returns, and Polling keeps one request in flight
        // at a time.
        if (state?.Session == null || state.Finished || state.Polling) return;

        // Measured from when the window opened. It is checked before the interval test, so the
        // timeout still fires while waiting between polls.
        if (DateTime.UtcNow - state.Started > state.Session.Timeout)
        {
            Fail(state, "This sign-in timed out. Try again.");
            return;
        }
        if (DateTime.UtcNow < state.NextPoll) return;

        state.Polling = true;
        _ = PollAsync(state);
    }

    private static async Task PollAsync(Live state)
    {
        SignInStatus result;
        try { result = await state.Authenticator!.PollAsync(state.Session!, state.Cancellation.Token); }
        catch (Exception error) { result = SignInStatus.Failed(ServiceBase.Describe(error)); }
        if (!ReferenceEquals(live, state)) return;

        // The interval counts from when this poll returned, so a slow poll never overlaps the
        // next. The first poll is immediate, since NextPoll starts at Started.
        state.NextPoll = DateTime.UtcNow + state.Session!.PollInterval;
        state.Polling = false;

        if (!result.Complete)
        {
            // Keep saying what is happening; this is what the person is waiting on, so it mustn't
            // hang unexplained.
            SetStatus(state, result.Message, () => DimText);
            return;
        }

        if (result.Success)
        {
            state.Finished = true;
            SetStatus(state, result.Message, GoodText);
            StatusBar.ShowTransient("Signed in to " + state.Service.Name);
            // Taken before Close, and marked notified so Close doesn't run it too. It runs after
            // Close, so if the callback opens a new sign-in, this Close can't tear that one down.
            var action = state.OnFinished;
            state.Notified = true;
            Close();
            action?.Invoke();
            return;
        }

        Fail(state, result.Message);
    }

    private static void SetStatus(Live? state, string message, Func<Color> color)
    {
        if (state?.Status == null) return;
        // A null message shows as empty text.
        state.Status.Set<TextTrait>(new TVText(message ?? ""));
        state.Status.Set<ForegroundColorTrait>(new TVColor(color));
        ResizeToStatus(state);
    }

    private static void SetStatus(Live state, string message, Color color) => SetStatus(state, message, () => color);

    /// <summary>Size the panel and the window to fit the current status line, kept at its position.</summary>
    private static void ResizeToStatus(Live? state)
    {
        if (state?.Status == null || state.Body == null) return;
        // Shrunk to one line before measuring, so a shorter message lets the panel shrink again.
        state.Status.Set<SizeTrait>(new TVVector(Width - Pad * 2f, 20f));
        float height = Math.Max(20f, state.Status.CalculatedSize().Y);
        state.Status.Set<SizeTrait>(new TVVector(Width - Pad * 2f, height));
        float bodyHeight = state.StatusTop + height + 10f;
        state.Body.Set<SizeTrait>(new TVVector(Width, bodyHeight));
        // The window is 96 taller than the panel, e.g. StatusTop 120 and one 20-high line give a
        // panel of 150 and a window of 246.
        state.Modal?.Set<SizeTrait>(new TVVector(500f, bodyHeight + 96f));
    }

    private static void Fail(Live state, string message)
    {
        if (!ReferenceEquals(live, state)) return;
        // Finished stops Tick from polling again. The window stays up, and closing it later won't
        // call the callback a second time.
        state.Finished = true;
        SetStatus(state, message, BadText);
        // Leave the window up so the message can be read.
        state.Notified = true;
        state.OnFinished?.Invoke();
    }

    internal static void Close()
    {
        var state = live;
        live = null;
        if (state == null) return;

        // Stops any request in flight. Its continuation then fails the live check and does
        // nothing.
        state.Cancellation?.Cancel();
        // Drop what the half-finished flow still held, so a retry starts on a clean one.
        if (state.Service is ServiceBase serviceBase) serviceBase.AbandonSignIn();
        state.Session?.Dispose();
        state.QrTexture?.Dispose();
        state.Modal?.Kill();
        // Success, failure and closing all set Notified first, so the callback runs at most once
        // per sign-in.
        if (!state.Notified)
        {
            state.Notified = true;
            state.OnFinished?.Invoke();
        }
    }

    /// <summary>
    /// Open the sign-in page: the compact sign-in page when the session asks for it, otherwise the
    /// plain address.
    /// </summary>
    private static void Open(SignInSession session)
    {
        if (string.IsNullOrEmpty(session.VerificationUrl)) return;
        if (session.CompactPage)
        {
            ServicesTab.OpenSignInUrl(session.VerificationUrl);
            return;
        }
        ServicesTab.OpenUrl(session.VerificationUrl);
    }

    /// <summary>Put text on the system clipboard, for fetching the sign-in page elsewhere.</summary>
    private static void CopyToClipboard(string text)
    {
        try
        {
            ClipboardBridge.Write?.Invoke(text);
            StatusBar.ShowTransient("Link copied");
        }
        catch (Exception error)
        {
            Toasts.Keep("Couldn't copy: " + error.Message, ToastKind.Problem);
        }
    }

    private static TextElement MakeText(string text, float x, float y, float width, Func<Color> color)
    {
        var element = new TextElement { WordWrap = true };
        element.Set<PositionTrait>(new TVVector(x, y));
        element.Set<SizeTrait>(new TVVector(width, 20f));
        element.Set<FontTrait>(StaticResources.Theme.UiFontSmall);
        element.Set<ForegroundColorTrait>(new TVColor(color)); element.Set<TextTrait>(new TVText(text));
        // Width is set first so word wrap measures at that width, then the height is set to the
        // measured height.
        element.Set<SizeTrait>(new TVVector(width, element.CalculatedSize().Y));
        return element;
    }
}
