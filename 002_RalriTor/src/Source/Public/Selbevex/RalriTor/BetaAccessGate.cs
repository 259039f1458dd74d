using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RalriTor.Data;
using Selbevex.Services.Providers.SelbevexCentral;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
namespace RalriTor;

/// gates beta builds to the people it is made for, and shows why not.
/// a beta is built from work meant for the people funding it; everyone else
/// gets a wall saying so. release builds are not gated at all.
///
/// whether this person is entitled to a beta build is settled on selbevex central,
/// not here. :SelbevexCentralService.CheckBetaAccessAsync
public static class BetaAccessGate
{
    /// forces one branch of the wall without signing in or the network:
    /// signed-out, refused, unreachable or expired.
    const string PreviewVariable = "SELBEVEX_BETA_GATE_PREVIEW";

    /// <summary>
    /// set from the environment variable at the start of every check; null means no preview. Show
    /// also reads it to decide signed in.
    /// </summary>
    static string preview;

    /// <summary>
    /// non-null exactly while the wall is up; Blocking and Tick go by this.
    /// </summary>
    static FilledRectangleElement panel;
    static ModalWindowElement modal;
    static WindowElement host;
    static bool checking;
    /// <summary>
    /// the arguments of the last Show, kept so Tick and Rebuild can redraw the same wall.
    /// </summary>
    static Selbevex.Core.BetaGate.Decision shownDecision;
    static SelbevexCentralService shownCentral;
    static bool? shownLive;
    static Vector2 shownSize;
    /// <summary>
    /// MinValue makes the first comparison against now pass at once.
    /// </summary>
    static DateTime nextPoll = DateTime.MinValue;
    static DateTime nextReleaseCheck = DateTime.MinValue;
    static TextElement releaseNote;
    /// <summary>
    /// true from StartSwitch until the updater reports Ready or Failed; the switch button stays
    /// disabled meanwhile.
    /// </summary>
    static bool switching;
    /// <summary>
    /// when set, this replaces the release note text until the next switch starts or the gate
    /// lifts.
    /// </summary>
    static string switchProblem;
    /// <summary>
    /// subscribe to SelfUpdater.Changed only once, however many times a switch is started.
    /// </summary>
    static bool updaterHooked;

    // the Switch to the release confirm stacks over the gate's own modal, so its
    // ceiling sits above the gate modal's.
    static ModalWindowElement confirm;
    /// <summary>
    /// the depths stack as wall 1_000_000, gate modal 1_000_500, this confirm 1_000_750 and the
    /// sign in form 1_001_000, so the confirm sits over the gate modal but under a sign in form.
    /// </summary>
    const int ConfirmDepth = 1_000_750;

    const int WallDepth = 1_000_000;

    /// depth for the sign in form opened from this gate: above the wall and
    /// above the gate's own modal.
    const int SignInDepth = 1_001_000;

    /// ceiling for the gate's own modal, above the wall.
    const int GateDialogDepth = 1_000_500;
    /// <summary>
    /// also written into the waiting text, so changing it changes what the person reads.
    /// </summary>
    const double PollSeconds = 10;
    const float ModalWidth = 520;
    const float Pad = 20;
    static readonly Color FaintText = new Color(120, 120, 135);

    /// how often the wall looks again for a release build to switch to while
    /// none has been found yet.
    const double ReleaseRecheckSeconds = 30;


    public static bool Blocking => panel != null;

    static Color DimText => StaticResources.Theme.SecondaryText;

    static string BetaAccessUrl => "https://www.vendor-site.example/betaAccess";

    /// hide the gate without rebuilding it -- for when the person is let into
    /// the beta.
    static void Lift()
    {
        // a confirm for a stale lookup would otherwise stay up over the window
        // we just let through
        CloseConfirm();
        switching = false;
        switchProblem = null;
        Dismiss();
    }

    /// decides whether this person may use this beta, and puts the wall up if
    /// not. release builds are never gated.
    public static async Task EvaluateAsync(WindowElement window)
    {
        // one check at a time: a second check arriving while the first is
        // still awaiting must not build a second wall.
        if (window == null || checking || !AppVersion.IsBeta)
        {
            return;
        }

        checking = true;
        try
        {
            // only these four exact, case-sensitive values start a preview; anything else, unset
            // included, clears it.
            switch (Environment.GetEnvironmentVariable(PreviewVariable))
            {
                case "signed-out":
                    preview = "signed-out";
                    break;
                case "refused":
                    preview = "refused";
                    break;
                case "unreachable":
                    preview = "unreachable";
                    break;
                case "expired":
                    preview = "expired";
                    break;
                default:
                    preview = null;
                    break;
            }

            // preview: force a branch without signing in or the network, so the
            // sign-in form and the offline message can actually be looked at.
            if (preview != null)
            {
                SelbevexCentralService previewCentral =
                    RalriTor.Data.ServiceHost.Started
                        ? RalriTor.Data.ServiceHost.Registry?.Find("selbevex-central") as SelbevexCentralService
                        : null;
                // expired maps to Expired and every other preview to Offline. live is false only
                // for refused, so Show picks the supporters copy; unreachable keeps live null, and
                // signed-out is settled in Show from preview.
                Show(window, preview == "expired" ? Selbevex.Core.BetaGate.Decision.Expired : Selbevex.Core.BetaGate.Decision.Offline,
                    previewCentral, preview == "refused" ? false : null);
                return;
            }

            SelbevexCentralService central =
                RalriTor.Data.ServiceHost.Started
                    ? RalriTor.Data.ServiceHost.Registry?.Find("selbevex-central") as SelbevexCentralService
                    : null;

            // the network question: asks selbevex central, which is the only thing that
            // knows the allow-list. null when central could not be reached.
            bool? live = central != null ? await central.CheckBetaAccessAsync().ConfigureAwait(false) : null;

            // the answer from the last successful check, for when central cannot
            // be asked.
            (bool allowed, DateTime? checkedUtc) = central != null ? central.CachedBetaAccess() : (false, (DateTime?)null);

            Selbevex.Core.BetaGate.Decision decision = Selbevex.Core.BetaGate.Decide(
                signedIn: true, live: live, cachedAllows: allowed, lastSuccessfulCheckUtc: checkedUtc,
                nowUtc: DateTime.UtcNow);

            if (decision == Selbevex.Core.BetaGate.Decision.Entitled || decision == Selbevex.Core.BetaGate.Decision.Unmanaged)
            {
                Lift();
                return;
            }

            Show(window, decision, central, live);
        }
        catch (Exception exception)
        {
            // asking whether someone may use a beta must never be how a beta
            // becomes unstartable. a thrown check lets them in.
            Console.WriteLine("[beta-access] gate check failed, letting them in: " + exception);
            Lift();
        }
        finally
        {
            // cleared on every way out, early returns and exceptions included, so the next Tick
            // can check again.
            checking = false;
        }
    }

    /// while the wall is up: re-checks every few seconds so it lifts itself the
    /// moment entitlement arrives, keeps the gate modal above other modals, looks
    /// again for a release to switch to, and rebuilds the wall when the window
    /// is resized.
    public static void Tick()
    {
        if (panel == null || host == null)
        {
            return;
        }

        // nextPoll is moved forward before the check is started, so the ticks that follow don't
        // launch more checks while this one is still awaiting.
        if (DateTime.UtcNow >= nextPoll && !checking && confirm == null)
        {
            // a confirm can be up for as long as the person thinks about
            // it, and a second check arriving meanwhile rebuilds the panel
            // under it so clicking Switch to the release does nothing.
            nextPoll = DateTime.UtcNow.AddSeconds(PollSeconds);
            _ = EvaluateAsync(host);
        }

        // raise the beta gate modal back above any other modal on the window
        // that has no ceiling of its own.
        if (modal != null && modal.Parent != null && host != null)
        {
            ModalWindowElement top = ModalWindowElement.ActiveModal(host);
            // only modals without a ceiling of their own get pushed under the gate; the sign in
            // form and the confirm carry ceilings and keep their place.
            if (top != null && top != modal && !top.DepthCeiling.HasValue)
            {
                modal.BringToTop(null);
            }
        }

        // while no release has been found, look again every so often so the
        // wall can offer one without anyone retrying.
        if (!OperatingSystem.IsBrowser() && UpdateService.NewestRelease == null
            && UpdateService.Checked && !UpdateService.Checking
            && DateTime.UtcNow >= nextReleaseCheck)
        {
            nextReleaseCheck = DateTime.UtcNow.AddSeconds(ReleaseRecheckSeconds);
            _ = UpdateService.CheckNowAsync();
        }

        Vector2 size = host.GetSize().AsXna;
        // an unchanged size, or a zero or negative one, keeps the wall as it is.
        if (size == shownSize || size.X <= 0 || size.Y <= 0)
        {
            return;
        }

        // the window's size changed since the wall was built: rebuild it so it
        // covers the window again.
        Show(host, shownDecision, shownCentral, shownLive);
    }

    static void Show(WindowElement window, Selbevex.Core.BetaGate.Decision decision, SelbevexCentralService central, bool? live)
    {
        // Show runs again on every poll, resize and switch, so the old wall and modal go first and
        // only one of each is ever up.
        Dismiss();
        host = window;

        // covers the whole window; Tick rebuilds it if the window is resized.
        Vector2 viewport = window.GetSize().AsXna;

        panel = new FilledRectangleElement(
            x: 0, y: 0, w: (int)viewport.X, h: (int)viewport.Y,
            fill: new TVFillSolidColor(new Color(10, 10, 14, 235)),
            gridCellsPerX: 0)
        { Depth = WallDepth };
        window.AddChild(panel, "beta-access-gate");

        shownDecision = decision;
        shownCentral = central;
        shownLive = live;
        shownSize = viewport;

        // in a preview every branch except signed-out counts as signed in. Otherwise it needs a
        // central and a display name that isn't blank.
        bool signedIn = preview != null ? preview != "signed-out" : central != null && !string.IsNullOrWhiteSpace(SignedInName(central));
        bool reachable = live != null;

        string headline;
        string body;
        string[] steps = null;

        // the order of these checks matters: Expired wins even when signed out, and the supporters
        // copy is reached only when signed in and central answered.
        if (decision == Selbevex.Core.BetaGate.Decision.Expired)
        {
            headline = "This beta needs to check in";
            // 14 appears in both messages; keep the two equal.
            body = "You are entitled to this beta, but it has not reached selbevex central for "
                 + 14 + " days. Connect to the internet and it will let itself in.";
        }
        else if (!signedIn)
        {
            headline = "Sign in to use this beta";
            body = "Beta builds are for the people funding the work, so this one needs to know who "
                 + "you are. Sign in to your selbevex central account to continue.";
        }
        else if (!reachable)
        {
            headline = "Cannot reach selbevex central";
            body = "This beta checks that your account supports selbevex, and it has not been able to ask. "
                 + "Once it has checked successfully it keeps working offline for " + 14 + " days.";
        }
        else
        {
            headline = "This beta is for supporters";
            body = "Beta builds are for the people funding the work, and this account is not down as "
                 + "one yet. Two ways in, and either is enough:";
            steps = new[]
            {
                "Buy a supporter pack on selbevex central, which lets you straight in.",
                "Or pledge at patreon.com/examplevendor, and then LINK YOUR PATREON to your "
                    + "selbevex central account on your profile. A pledge that is not linked cannot be "
                    + "matched to you.",
            };
        }

        FilledRectangleElement backdrop = new FilledRectangleElement(
            x: 0, y: 0, w: (int)ModalWidth, h: 0,
            fill: new TVFillSolidColor(() => StaticResources.Theme.SurfacePanel),
            gridCellsPerX: 0);

        // 520 - 2 * 20 = 480.
        float textWidth = ModalWidth - Pad * 2;
        float cursorY = Pad;

        TextElement headlineText = MakeText(headline, Pad, cursorY, textWidth,
            () => StaticResources.Theme.BodyText, StaticResources.Theme.UiFont);
        backdrop.AddChild(headlineText, "headline");
        cursorY += headlineText.CalculatedSize().Y + 12;

        TextElement bodyText = MakeText(body, Pad, cursorY, textWidth,
            () => DimText, StaticResources.Theme.UiFontSmall);
        backdrop.AddChild(bodyText, "body");
        cursorY += bodyText.CalculatedSize().Y + 12;

        if (steps != null)
        {
            for (int i = 0; i < steps.Length; i++)
            {
                // the step is indented 10 and made 10 narrower, so its right edge stays at 500,
                // the same as the other text (20 + 480).
                TextElement step = MakeText((i + 1) + ".  " + steps[i], Pad + 10, cursorY, textWidth - 10,
                    () => StaticResources.Theme.BodyText, StaticResources.Theme.UiFontSmall);
                backdrop.AddChild(step, "step" + i);
                cursorY += step.CalculatedSize().Y + 8;
            }

            cursorY += 4;
        }

        if (signedIn)
        {
            // says that it keeps checking by itself.
            TextElement waiting = MakeText("Checking every " + PollSeconds + " seconds. This opens by "
                + "itself the moment you qualify — nothing here needs restarting.",
                Pad, cursorY, textWidth, FaintText, StaticResources.Theme.UiFontSmall);
            backdrop.AddChild(waiting, "waiting");
            cursorY += waiting.CalculatedSize().Y;
        }

        // the way back to the release build, after a blank line.
        Selbevex.Core.ReleaseSwitchMode mode = CurrentReleaseMode();
        // empty when no release has been found.
        string release = UpdateService.NewestRelease ?? "";
        cursorY += 12;

        releaseNote = MakeText(ReleaseNoteText(mode, release), Pad, cursorY, textWidth,
            () => DimText, StaticResources.Theme.UiFontSmall);
        backdrop.AddChild(releaseNote, "release-note");
        cursorY += releaseNote.CalculatedSize().Y;

        if (mode == Selbevex.Core.ReleaseSwitchMode.Offline)
        {
            cursorY += 4;
            WelcomeScreen.InlineLink(backdrop, "cdn.vendor-site.example/app/release/", Pad, cursorY,
                StaticResources.Theme.UiFontSmall, "release-downloads-link",
                () => ServicesTab.OpenUrl("https://cdn.vendor-site.example/app/release/"), null);
            // the link's height is taken as Pad.
            cursorY += Pad;
        }

        // the backdrop is sized after its children, so its height follows
        // however the text wraps.
        backdrop.Set<SizeTrait>(new TVVector(ModalWidth, cursorY + Pad), "Show");

        List<BasicButtonElement> buttons = new List<BasicButtonElement>();

        // sign in needs a central to sign in to; "Get beta access" appears only when central
        // answered.
        if (!signedIn && central != null)
        {
            // a way back in, through the existing sign-in form.
            buttons.Add(Button("Sign in", () =>
            {
                // finishing sign in runs the check again at once instead of waiting for the next
                // poll.
                ServiceSignInDialog.Open(host, central, () => { _ = EvaluateAsync(host); },
                    SignInDepth);
            }));
        }
        else if (reachable)
        {
            // you cannot buy your way past a check you could not answer
            buttons.Add(Button("Get beta access", () => ServicesTab.OpenUrl(BetaAccessUrl)));
        }

        buttons.Add(ReleaseButton(mode, release));

        if (!OperatingSystem.IsBrowser())
        {
            // there is no Quit in the browser.
            buttons.Add(Button("Quit", () => Environment.Exit(0)));
        }

        modal = new ModalWindowElement("Beta access", backdrop, buttons, null,
            new TVVector(ModalWidth + 40, cursorY + Pad + 96),
            true, false, false, null, false, true)
        {
            IsModalQuestion = true,
            DepthCeiling = GateDialogDepth,
        };
        window.AddChild(modal, "beta-access-dialog");

        // every rebuild, including one from a resize, pushes the next poll out by the full 10
        // seconds.
        nextPoll = DateTime.UtcNow.AddSeconds(PollSeconds);
    }

    static string SignedInName(SelbevexCentralService central)
    {
        // no account gives an empty name, which Show counts as signed out.
        return central.Account?.DisplayName ?? "";
    }

    /// a wrapped line of text, sized to the height it wraps to.
    static TextElement MakeText(string text, float x, float y, float width, Func<Color> color, TVFont font)
    {
        TextElement element = new TextElement { WordWrap = true };
        element.Set<PositionTrait>(new TVVector(x, y), "MakeText");
        // width and font are set before the text so wrapping measures against them; the
        // placeholder height of Pad is replaced below by the measured one.
        element.Set<SizeTrait>(new TVVector(width, Pad), "MakeText");
        element.Set<FontTrait>(font, "MakeText");
        element.Set<ForegroundColorTrait>(new TVColor(color), "MakeText");
        element.Set<TextTrait>(new TVText(text ?? ""), "MakeText");
        element.Set<SizeTrait>(new TVVector(width, element.CalculatedSize().Y), "MakeText");
        return element;
    }

    static TextElement MakeText(string text, float x, float y, float width, Color color, TVFont font)
    {
        return MakeText(text, x, y, width, () => color, font);
    }

    static BasicButtonElement Button(string label, Action onClick, bool wide = false)
    {
        BasicButtonElement button = new BasicButtonElement(label, () => StaticResources.Theme.BodyText,
            new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates }, new TVVector(0, 0),
            wide ? ModalButtons.Wide : ModalButtons.Footer,
            new TVEvent<ClickEventArgs>(_ => onClick()), null, null);
        button.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "Button");
        return button;
    }

    static void Dismiss()
    {
        // releaseNote is cleared with the wall, so OnUpdaterChanged's progress update skips when
        // nothing is shown.
        modal?.Kill();
        modal = null;
        releaseNote = null;
        panel?.Kill();
        panel = null;
    }

    /// how the release build can be reached from here.
    static Selbevex.Core.ReleaseSwitchMode CurrentReleaseMode()
    {
        return Selbevex.Core.ReleaseSwitch.Mode(
            OperatingSystem.IsBrowser(), UpdateService.NewestRelease,
            UpdateService.Checked && !UpdateService.Checking, SelfUpdater.CanSelfUpdate);
    }


    /// the line under the wall about going back to the release build, or how a
    /// switch to it is going.
    static string ReleaseNoteText(Selbevex.Core.ReleaseSwitchMode mode, string release)
    {
        // progress shows only for a switch started here.
        if (switching && SelfUpdater.State == SelfUpdater.Stage.Downloading)
        {
            return "Downloading the release, " + release + "... " + SelfUpdater.Percent + "%. "
                 + "ralritor restarts into it when it is done.";
        }

        if (switchProblem != null)
        {
            return switchProblem;
        }

        switch (mode)
        {
            case Selbevex.Core.ReleaseSwitchMode.GoToWebsite:
                return "Or go back to the release at app-site.example. It is a different site, so songs "
                     + "kept in this browser for the beta stay here; anything saved to selbevex central is there too.";

            case Selbevex.Core.ReleaseSwitchMode.InPlace:
                return "Or go back to the release, " + release + ". Your songs, settings and sign-in "
                     + "stay as they are, though a song this beta saved in a newer format may not open in it.";

            case Selbevex.Core.ReleaseSwitchMode.GetTheRelease:
                return "Or go back to the release, " + release + ", by downloading its installer. Your "
                     + "songs, settings and sign-in stay as they are, though a song this beta saved in a "
                     + "newer format may not open in it.";

            case Selbevex.Core.ReleaseSwitchMode.StillChecking:
                return "Looking for the release you can go back to...";

            default:
                return "Or go back to the release -- but it can't be downloaded without the internet. This "
                     + "offers it by itself once you are connected, or get it by hand from:";
        }
    }

    /// the wall's way back to the release build, to suit how it can be reached.
    static BasicButtonElement ReleaseButton(Selbevex.Core.ReleaseSwitchMode mode, string release)
    {
        if (mode == Selbevex.Core.ReleaseSwitchMode.GoToWebsite)
        {
            return Button("Go to the release", () => ServicesTab.NavigateTo("https://app-site.example/"),
                wide: true);
        }

        if (mode == Selbevex.Core.ReleaseSwitchMode.GetTheRelease)
        {
            return Button("Download the release", () => UpdateService.OpenReleaseDownloadAsync(release), wide: true);
        }

        BasicButtonElement button = Button("Switch to the release", () => OpenConfirm(release), wide: true);
        // the switch button is always shown but works only in InPlace and while no switch is
        // going.
        button.Enabled = mode == Selbevex.Core.ReleaseSwitchMode.InPlace && !switching;

        return button;
    }

    /// "Are you sure?" over the gate's own modal: the only thing between a person
    /// and replacing their install. cancel just closes it, leaving the person
    /// where they were.
    static void OpenConfirm(string release)
    {
        // with no release found, release is empty and nothing opens.
        if (host == null || string.IsNullOrEmpty(release))
        {
            return;
        }

        CloseConfirm();

        float textWidth = ModalWidth - Pad * 2;
        FilledRectangleElement backdrop = new FilledRectangleElement(
            x: 0, y: 0, w: (int)ModalWidth, h: 0,
            fill: new TVFillSolidColor(() => StaticResources.Theme.SurfacePanel),
            gridCellsPerX: 0);

        TextElement text = MakeText(Selbevex.Core.ReleaseSwitch.ConfirmText(release), Pad, Pad, textWidth,
            () => StaticResources.Theme.BodyText, StaticResources.Theme.UiFontSmall);
        backdrop.AddChild(text, "confirm-text");

        float height = Pad + text.CalculatedSize().Y + Pad;
        backdrop.Set<SizeTrait>(new TVVector(ModalWidth, height), "OpenConfirm");

        List<BasicButtonElement> buttons = new List<BasicButtonElement>
        {
            Button("OK", () => { CloseConfirm(); StartSwitch(); }),
            Button("Cancel", CloseConfirm),
        };

        confirm = new ModalWindowElement("Switch to the release", backdrop, buttons, null,
            new TVVector(ModalWidth + 40, height + 96),
            true, false, false, null, false, true)
        {
            IsModalQuestion = true,
            DepthCeiling = ConfirmDepth,
        };
        host.AddChild(confirm, "beta-access-confirm");
    }

    static void CloseConfirm()
    {
        confirm?.Kill();
        confirm = null;
    }

    /// takes the same path the studio's own update does — download, swap,
    /// restart — and comes up as the release rather than as another beta.
    static void StartSwitch()
    {
        // the handler is added once and stays added; OnUpdaterChanged ignores events while no
        // switch is going.
        if (!updaterHooked)
        {
            updaterHooked = true;
            SelfUpdater.Changed += OnUpdaterChanged;
        }

        switching = true;
        switchProblem = null;
        // redraw so the note and the disabled button show the switch has started.
        Rebuild();

        _ = SelfUpdater.SwitchToReleaseAsync();
    }

    static void OnUpdaterChanged()
    {
        // events from an update this gate didn't start, or after the wall is gone, are ignored.
        if (!switching || panel == null)
        {
            return;
        }

        switch (SelfUpdater.State)
        {
            case SelfUpdater.Stage.Ready:
                switching = false;

                // exiting is what lets the downloaded release replace this install; if the
                // installer can't be started, the person stays on the wall with a message instead.
                if (SelfUpdater.ApplyOnExit())
                {
                    Console.WriteLine("[beta-access] switching to the release " + SelfUpdater.ReadyVersion);
                    Environment.Exit(0);
                }
                else
                {
                    switchProblem = "The release downloaded, but its installer could not be started. Get it by hand from "
                          + "cdn.vendor-site.example/app/release/" + ".";
                    Rebuild();
                }
                break;

            case SelfUpdater.Stage.Failed:
                switching = false;
                switchProblem = SelfUpdater.Error ?? "The release could not be downloaded.";
                Rebuild();
                break;

            case SelfUpdater.Stage.Downloading:
                // only the note text is replaced here, not the whole wall, so progress updates
                // leave the buttons alone. The mode passed has no effect, because while switching
                // and downloading ReleaseNoteText returns the progress line before it looks at the
                // mode.
                releaseNote?.Set<TextTrait>(new TVText(ReleaseNoteText(Selbevex.Core.ReleaseSwitchMode.InPlace, UpdateService.NewestRelease ?? "")), "OnUpdaterChanged");
                break;
        }
    }

    static void Rebuild()
    {
        // nothing to redraw once the wall is down.
        if (host != null && panel != null)
        {
            Show(host, shownDecision, shownCentral, shownLive);
        }
    }
}
