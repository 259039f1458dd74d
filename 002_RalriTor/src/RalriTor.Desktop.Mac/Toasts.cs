using System;
using System.Linq;
using GustUI;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using static GustUI.UIFont;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>
/// The small pop-up messages in the bottom-right corner. Easy to add one anywhere:
///
///     Toasts.Keep("Could not save changes");                // stays until closed
///     Toasts.Show("Saved");                                 // fades on its own
///     Toasts.Action("Deduped: copied to 'Kept'", "Open", () => GoToFolder())  // with a button
///
/// Stackable, with a close button; the host is built once through <see cref="Attach"/>.
/// </summary>
public static class Toasts
{
    /// <summary>How long a <see cref="Show"/> stays before fading out.</summary>
    static readonly TimeSpan Transient = TimeSpan.FromSeconds(4.5);

    private const float Width = 340f;
    private const float SpineWidth = 3f;
    private const float Pad = 12f;
    private const float BarHeight = 4f;
    /// <summary>The within-track bar's height, so the two read differently at a glance.</summary>
    private const float SecondBarHeight = 3f;
    private const float ItemPercentHeight = 16f;
    /// <summary>The gap between a bar and its caption beneath.</summary>
    private const float CaptionGap = 3f;
    /// <summary>The gap from one progress bar to the next, with the caption's height inside it.</summary>
    private const float SecondBarGap = BarHeight + CaptionGap + ItemPercentHeight + 3f;
    private const float IconWidth = 22f;
    private const float IconGap = 10f;
    private const int VisHeightPx = 96;
    private const float NowPlayingOpacity = 0.5f;
    private const float AuthorHeight = 18f;

    /// <summary>
    /// Null until Attach. Every public entry point checks it and returns null or does nothing.
    /// </summary>
    static ToastHost? host;

    private static TextElement BarCaption()
    {
        var text = new TextElement();
        text.Set<FontTrait>(StaticResources.Theme.UiFontSmall, "BarCaption");
        text.Set<ForegroundColorTrait>(new TVColor(() => DimText), "BarCaption");
        text.Set<TextTrait>(new TVText(""), "BarCaption");
        // Centred in its own box, the bar's width.
        text.Set<SizeTrait>(new TVVector(BarWidth, ItemPercentHeight), "BarCaption");
        text.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment
        {
            Alignment = HorizontalAlignment.Center
        }, "BarCaption");
        return text;
    }

    /// <summary>What the pop-up shows for the current visualiser, its size fixed.</summary>
    private static int VisWidth => (int)BarWidth;
    private static int VisHeight => VisHeightPx;

    // The pop-up's own palette (Theme — "Pop-up").
    private static float TextLeft => 15f + IconWidth + IconGap;
    /// <summary>
    /// 340 - 47 - 12 = 281. The bars, the visualiser width and the bar captions all use this
    /// figure.
    /// </summary>
    private static float BarWidth => Width - TextLeft - Pad;
    private static Color Surface => StaticResources.Theme.SurfaceRaised;
    private static Color BodyText => StaticResources.Theme.BodyText;
    private static Color DimText => StaticResources.Theme.SecondaryText;
    /// <summary>
    /// White at alpha 30 of 255, a faint track under the coloured fill.
    /// </summary>
    private static Color TrackColour => new(255, 255, 255, 30);

    // Theme — "Pop-up's icons".
    private static TVFont IconFont => new()
    {
        Family = StaticResources.Theme.SymbolFont.Family,
        Size = StaticResources.Theme.UiFontSecondary.Size,
        Border = 0,
    };

    /// <summary>
    /// The default arm covers Done and any other kind, using the theme's accent.
    /// </summary>
    private static Color SpineFor(ToastKind kind) => kind switch
    {
        ToastKind.Info => new Color(235, 180, 90),
        ToastKind.Problem => new Color(235, 120, 120),
        _ => StaticResources.Theme.AccentSelection,
    };

    private static Symbol GlyphFor(ToastKind kind) => kind switch
    {
        ToastKind.Info => Symbol.Info,
        ToastKind.Problem => Symbol.Warning,
        _ => Symbol.Completed,
    };

    /// <summary>
    /// Creates the corner's host on <paramref name="window"/>;
    /// call once, right after the window exists.
    /// </summary>
    public static void Attach(WindowElement window)
    {
        // A second call replaces the host, and Pump then drives only the new one.
        host = new ToastHost(window)
        {
            // Bottom-right, a real margin off the screen edge, and breathing room between pop-ups.
            Corner = ToastCorner.BottomRight,
            Margin = 8f,
            EdgeInset = 24f,
            Spacing = 8f,
        };
    }

    /// <summary>
    /// Each frame: lets the host update its pop-ups. The one thing the app calls each frame.
    /// </summary>
    public static void Pump() => host?.Pump();

    /// <summary>
    /// A pop-up for background work: a bar under a status line, driven through the returned
    /// <see cref="ProgressToast"/>. Gives a null handle before the window's attached.
    /// Stays until dismissed, by its close dot or its handle's <see cref="ProgressToast.Dismiss"/>.
    /// </summary>
    /// <param name="glyph">Defaults to Sync (circular arrows), so the pop-up
    /// reads as work in progress at a glance.</param>
    public static ProgressToast? Progress(string message, Symbol? glyph = null, bool captioned = false)
    {
        // Callers must allow for a null handle here.
        if (host is null) return null;
        // The handle is set only inside the builder callback. If the callback has not run by the
        // time host.Show returns, this method returns null even though a host exists.
        ProgressToast? handle = null;
        host.Show(toast =>
        {
            var parts = new Parts();
            var element = Build(toast, message ?? "", ToastKind.Info, dismissible: true,
                glyph ?? Symbol.Sync, withProgress: true, into: parts, withCaption: captioned);
            handle = new ProgressToast(toast, parts);
            return element;
        });
        return handle;
    }

    /// <summary>
    /// Like <see cref="Progress"/>, but with a second bar for the work of the item being worked on:
    /// the top one keeps tracking the whole batch while this one restarts for each new item. Kept
    /// off <see cref="Progress"/> itself so every other caller keeps the single bar they always had.
    /// </summary>
    public static ProgressToast? Progress2(string message, Symbol? glyph = null)
    {
        if (host is null) return null;
        ProgressToast? handle = null;
        host.Show(toast =>
        {
            var parts = new Parts();
            var element = Build(toast, message ?? "", ToastKind.Info, dismissible: true,
                glyph ?? Symbol.Sync, withProgress: true, into: parts, withSecondBar: true);
            handle = new ProgressToast(toast, parts);
            return element;
        });
        return handle;
    }

    /// <summary>
    /// The now-playing corner pop-up: half opaque and pinned against the host's own auto-fade.
    /// What it says is handed in live on the returned handle, and ignored once the pop-up is dismissed.
    /// </summary>
    public sealed class NowPlayingToast
    {
        readonly Toast toast;
        readonly Parts parts;
        readonly TextElement author;
        readonly Element[] visParts;
        string? lastTitle, lastAuthor;
        /// <summary>
        /// Starting at -1 means the first Report always writes the fill: any clamped value in 0..1
        /// differs from -1 by at least 1.
        /// </summary>
        float lastFraction = -1f;

        internal NowPlayingToast(Toast toast, Parts parts, TextElement author, Element[] visParts, bool withVis)
        {
            this.toast = toast;
            this.parts = parts;
            this.author = author;
            this.visParts = visParts;
            HasVis = withVis;
        }

        /// <summary>True while the visualiser image is showing; flipped by <see cref="SetVis"/>.</summary>
        public bool HasVis { get; private set; }

        /// <summary>
        /// Shows or hides the visualiser and its step buttons, and lays the pop-up out again to fit.
        /// </summary>
        public void SetVis(bool on)
        {
            // Returns early on no change, so repeated calls don't re-run Layout.
            if (on == HasVis) return;
            HasVis = on;
            foreach (var part in visParts) part.Visible = on;
            parts.ContentSize = ContentSizeFor(on);
            // Before the first Report, lastTitle is null and the message is laid out empty.
            Layout(parts, lastTitle ?? "");
        }

        public bool IsOpen => toast is not null && toast.IsOpen;

        public void Dismiss() => toast?.Dismiss();

        /// <summary>What the pop-up says and how far through the song it is.</summary>
        public void Report(string title, string songAuthor, float progress)
        {
            if (!IsOpen) return;
            // lastTitle starts null, so the first Report with a non-null title always lays out the
            // message.
            if (title != lastTitle)
            {
                lastTitle = title;
                // Re-flows the message's height and everything placed after it.
                Layout(parts, title ?? "");
            }
            if (songAuthor != lastAuthor)
            {
                lastAuthor = songAuthor;
                author.Set<TextTrait>(new TVText(songAuthor ?? ""), "Report");
            }
            var clamped = Math.Clamp(progress, 0f, 1f);
            // Skips changes of 0.0005 or less. On the 281-pixel bar that is about 0.14 px, so
            // per-frame reports that wouldn't move the fill don't rewrite its size.
            if (Math.Abs(clamped - lastFraction) > 0.0005f && parts.Fill is not null)
            {
                lastFraction = clamped;
                parts.Fill.Set<SizeTrait>(new TVVector(BarWidth * clamped, BarHeight), "Report");
            }
        }
    }

    /// <summary>
    /// Shows the now-playing pop-up and hands back its handle, or null before the window's
    /// attached (the same shape as <see cref="Progress"/>).
    /// </summary>
    public static NowPlayingToast? NowPlaying(Action onFullScreen, bool withVis = true)
    {
        if (host is null) return null;
        NowPlayingToast? handle = null;
        host.Show(toast =>
        {
            // Theme — "Now-playing pop-up": pinned so it never fades on the host's own timer.
            toast.Opacity = NowPlayingOpacity;
            toast.Pinned = true;
            var parts = new Parts { Interactive = true };

            // The content: the author row on top, the visualiser under it, and its two step buttons.
            var vis = new VisPanelElement(VisWidth, VisHeight);
            var author = new TextElement { WordWrap = false };
            author.Set<PositionTrait>(new TVVector(0, 0), "NowPlaying");
            author.Set<SizeTrait>(new TVVector(VisWidth, ItemPercentHeight), "NowPlaying");
            author.Set<FontTrait>(StaticResources.Theme.UiFontSmall, "NowPlaying");
            author.Set<ForegroundColorTrait>(new TVColor(() => DimText), "NowPlaying");
            // The content box is 96 + 18 = 114 tall: the author row above the image.
            var content = new FilledRectangleElement(0, 0, VisWidth, VisHeight + (int)AuthorHeight, new TVFillSolidColor(Color.Transparent));
            content.AddChild(author, "author");
            vis.Set<PositionTrait>(new TVVector(0, AuthorHeight), "NowPlaying");
            vis.Set<SizeTrait>(new TVVector(VisWidth, VisHeight), "NowPlaying");
            content.AddChild(vis, "vis");
            var prev = VisStepButton(-1, x: 2);
            // x = 281 - 24 = 257, so the 22-px button ends at 279, inside the visualiser's width.
            var next = VisStepButton(1, x: VisWidth - 24);
            content.AddChild(prev, "vis-prev");
            content.AddChild(next, "vis-next");
            // The layout places it and sizes it from ContentSize.
            parts.Content = content;
            parts.ContentSize = ContentSizeFor(withVis);
            // The chained assignment shows or hides all three visualiser parts together. SetVis
            // later toggles the same three through visParts.
            vis.Visible = prev.Visible = next.Visible = withVis;

            var element = Build(toast, "", ToastKind.Info, dismissible: true,
                glyph: Symbol.Play, withProgress: true, into: parts);

            var fullScreen = new FilledRectangleElement(0, 0, 22, 22, new TVFillSolidColor(Color.Transparent));
            // x = 340 - 22 - 4 - 24 = 290, just left of the close dot at 314, which spans 314 to
            // 336.
            fullScreen.Set<PositionTrait>(new TVVector(Width - IconWidth - 4 - 24, 6), "NowPlaying");
            fullScreen.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => onFullScreen?.Invoke()));
            var fullScreenGlyph = new TextElement { WordWrap = false };
            fullScreenGlyph.Set<PositionTrait>(new TVVector(2, 2), "NowPlaying");
            fullScreenGlyph.Set<SizeTrait>(new TVVector(AuthorHeight, AuthorHeight), "NowPlaying");
            fullScreenGlyph.Set<FontTrait>(new TVFont { Family = StaticResources.Theme.SymbolFont.Family, Size = StaticResources.Theme.UiFontSmall.Size, Border = 0 },
                "NowPlaying");
            fullScreenGlyph.Set<ForegroundColorTrait>(new TVColor(() => DimText), "NowPlaying");
            fullScreenGlyph.Set<TextTrait>(new TVText(UIFont.Icon(Symbol.FullScreen)), "NowPlaying");
            fullScreen.AddChild(fullScreenGlyph, "fullscreen-glyph");
            parts.Panel.AddChild(fullScreen, "fullscreen");
            handle = new NowPlayingToast(toast, parts, author, new Element[] { vis, prev, next }, withVis);
            return element;
        });
        return handle;
    }

    /// <summary>The pop-up's content size; without the visualiser, the author row alone.</summary>
    private static Vector2 ContentSizeFor(bool withVis) =>
        new(VisWidth, withVis ? VisHeight + AuthorHeight : AuthorHeight);

    /// <summary>
    /// Shows a pop-up that fades away on its own — <paramref name="kind"/> sets its spine's colour
    /// and its default glyph (<see cref="GlyphFor"/>), <paramref name="glyph"/> overrides the glyph —
    /// and hands back its <see cref="Toast"/>.
    /// </summary>
    public static Toast? Show(string message, ToastKind kind = ToastKind.Done, Symbol? glyph = null) =>
        Raise(message, kind, lifetime: Transient, glyph);

    /// <summary>
    /// Like <see cref="Show"/>, but stays until its close dot is clicked, so the
    /// user gets a real dismiss control instead of a timer.
    /// </summary>
    public static Toast? Keep(string message, ToastKind kind = ToastKind.Problem, Symbol? glyph = null) =>
        Raise(message, kind, lifetime: null, glyph);

    /// <summary>
    /// Shows a <see cref="Keep"/>-style pop-up with an action label (<c>actionLabel</c>),
    /// dismissed by the close dot <em>or</em> by clicking the pop-up, which also runs the action.
    /// Declines quietly before the window's attached or there's nothing to show.
    /// </summary>
    public static Toast? Action(string message, string actionLabel, Action onAction, ToastKind kind = ToastKind.Info, Symbol? glyph = null)
    {
        // Unlike Raise, this also refuses a null onAction, because the click handler calls it
        // directly. A null actionLabel falls back to "Open".
        if (host is null || string.IsNullOrWhiteSpace(message) || onAction is null) return null;
        return host.Show(toast =>
        {
            var action = new TextElement { WordWrap = false };
            action.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "Action");
            action.Set<ForegroundColorTrait>(new TVColor(() => SpineFor(kind)), "Action");
            action.Set<TextTrait>(new TVText(actionLabel ?? "Open"), "Action");
            var parts = new Parts
            {
                Interactive = true,
                Content = action,
                ContentSize = new Vector2(BarWidth - IconWidth, 20)
            };
            var element = Build(toast, message, kind, dismissible: true, glyph: glyph ?? GlyphFor(kind), into: parts);
            parts.Panel.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
            {
                // Dismissed before the action runs, so the pop-up is already gone even if onAction
                // throws or opens something else.
                toast.Dismiss();
                onAction();
            }));
            return element;
        });
    }

    private static Toast? Raise(string message, ToastKind kind, TimeSpan? lifetime, Symbol? glyph)
    {
        // Before the window's attached there's no host; no message means nothing to say.
        if (host is null || string.IsNullOrWhiteSpace(message)) return null;
        // Only pop-ups with no lifetime get a close dot: Keep passes null and gets one, while Show
        // passes Transient and fades without one.
        return host.Show(toast => Build(toast, message, kind, dismissible: !lifetime.HasValue, glyph: glyph ?? GlyphFor(kind)), lifetime);
    }

    /// <summary>
    /// One of the visualiser's two step buttons: a click steps the visualiser
    /// (<see cref="VisRenderer.Step"/>), with a hover tooltip; hidden with the visualiser itself.
    /// </summary>
    private static Element VisStepButton(int delta, int x)
    {
        Element button = new FilledRectangleElement(0, 0, 22, 22, new TVFillSolidColor(Color.Transparent)) { SwallowsPointer = true };
        // AuthorHeight rather than the button's own height: centres the button on the image's own middle, not the pop-up's.
        button.Set<PositionTrait>(new TVVector(x, AuthorHeight + (VisHeight - 22) / 2f), "VisStepButton");
        button.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => VisRenderer.Step(delta)));
        var glyph = new TextElement { WordWrap = false };
        glyph.Set<PositionTrait>(new TVVector(2, 2), "VisStepButton");
        glyph.Set<SizeTrait>(new TVVector(AuthorHeight, AuthorHeight), "VisStepButton");
        glyph.Set<FontTrait>(new TVFont { Family = StaticResources.Theme.SymbolFont.Family, Size = StaticResources.Theme.UiFontSmall.Size, Border = 0 },
            "VisStepButton");
        // White not the chrome's usual dim grey: it sits over the live visualiser's own image.
        glyph.Set<ForegroundColorTrait>(new TVColor(Color.White), "VisStepButton");
        glyph.Set<TextTrait>(new TVText(UIFont.Icon(delta < 0 ? Symbol.Back : Symbol.Forward)), "VisStepButton");
        button.AddChild(glyph, "glyph");
        GustUI.Elements.TooltipElement.Attach(button, delta < 0 ? "Previous visualiser" : "Next visualiser");
        return button;
    }

    /// <summary>Everything <see cref="Build"/> makes, kept for later layout and updates.</summary>
    internal sealed class Parts
    {
        internal FilledRectangleElement? Panel;
        internal FilledRectangleElement? Spine;
        internal TextElement? Message;
        internal FilledRectangleElement? Track, Fill, Track2, Fill2;
        internal TextElement? OverallLabel, ItemPercent;
        internal TextElement? Icon;
        internal bool Dismissible;
        internal Element? Content;
        internal Vector2 ContentSize;
        internal bool Interactive;
    }

    /// <summary>
    /// What <see cref="Progress"/> hands back: moves the bar and swaps the message while the pop-up
    /// is there, and does nothing afterwards (the pop-up may already be gone while the work behind
    /// it goes on regardless).
    /// </summary>
    public sealed class ProgressToast
    {
        readonly Toast toast;
        readonly Parts parts;
        string? message;
        float fraction = 0;
        float itemFraction = 0;
        // The caption text and item percentage last shown, so unchanged values aren't written again.
        string? shownCount;
        /// <summary>
        /// Starting at -1 means the first ReportItem, even at 0, writes "0%".
        /// </summary>
        int shownPercent = -1;

        internal ProgressToast(Toast toast, Parts parts)
        {
            this.toast = toast;
            this.parts = parts;
        }

        public bool IsOpen => toast is not null && toast.IsOpen;

        public void Report(float progress, string? text = null)
        {
            if (!IsOpen) return;
            fraction = Math.Clamp(progress, 0, 1);
            parts.Fill?.Set<SizeTrait>(new TVVector(BarWidth * fraction, BarHeight), "Report");
            // Swapping the text re-flows its height and everything after it (the size trait, the panel's height, the
            // spine) through the same layout pass Build runs once.
            if (text is not null && text != message)
            {
                message = text;
                Layout(parts, text);
            }
        }

        /// <summary>
        /// Sets the top (overall) bar's caption to a count, e.g. "(3/12)"; a no-op when the
        /// pop-up is gone, has no caption, or there's no count yet.
        /// </summary>
        public void ReportCount(int current, int total)
        {
            if (total <= 0) return;
            // The clamp needs total ≥ 1, which the guard above ensures; Math.Clamp throws when min
            // exceeds max, so total 0 would fail here. Out-of-range counts are pinned: current 0
            // of 12 shows "(1/12)", and 15 of 12 shows "(12/12)".
            ReportCaption($"({Math.Clamp(current, 1, total)}/{total})");
        }

        /// <summary>
        /// Replaces the whole caption string instead of formatting a count into it; written only
        /// when the text changes.
        /// </summary>
        public void ReportCaption(string text)
        {
            // shownCount starts null, so the first non-null caption is always written. A null text
            // while nothing has been shown returns here.
            if (!IsOpen || parts.OverallLabel is null || text == shownCount) return;
            shownCount = text;
            parts.OverallLabel.Set<TextTrait>(new TVText(text ?? ""), "ReportCaption");
        }

        /// <summary>
        /// Moves the second, within-track bar this pop-up's own <see cref="Progress2"/> form
        /// adds, and its percentage caption; a no-op on the usual single-bar pop-up.
        /// </summary>
        public void ReportItem(float progress)
        {
            if (!IsOpen || parts.Fill2 is null) return;
            itemFraction = Math.Clamp(progress, 0, 1);
            parts.Fill2.Set<SizeTrait>(new TVVector(BarWidth * itemFraction, SecondBarHeight), "ReportItem");
            // The percentage text is written only when the whole number changes.
            var wholePercent = (int)(itemFraction * 100);
            if (wholePercent != shownPercent)
            {
                shownPercent = wholePercent;
                parts.ItemPercent?.Set<TextTrait>(new TVText($"{wholePercent}%"), "ReportItem");
            }
        }

        public void Done(string? text = null)
        {
            if (!IsOpen) return;
            // Done colour on the spine and icon, full bars, then it fades out after the usual time.
            Recolour(ToastKind.Done);
            // Recolour comes first so the full bars are drawn in the Done colour. ReportItem is a
            // no-op on single-bar pop-ups, and the expiry is set only once the bars are full.
            Report(1, text);
            ReportItem(1);
            toast.ExpireIn(Transient);
        }

        public void Fail(string text)
        {
            if (!IsOpen) return;
            // Problem colour on the spine and icon, the message says why, and the pop-up stays open.
            Recolour(ToastKind.Problem);
            // Passes the current fraction so the bar stays where the work stopped; only the
            // message and colour change.
            Report(fraction, text);
        }

        /// <summary>
        /// Runs <paramref name="onDismissed"/> once the pop-up's gone, so what showed it can
        /// forget it.
        /// </summary>
        public void WhenDismissed(Action onDismissed)
        {
            // Assignment, not +=: a second call replaces the first callback, and only one is ever
            // held.
            if (toast is not null) toast.OnDismissed = onDismissed;
        }

        /// <summary>
        /// Takes the pop-up down from the code side. Clears <see cref="WhenDismissed"/>'s callback
        /// first, so it doesn't fire for this.
        /// </summary>
        public void Dismiss()
        {
            if (toast is null) return;
            // The callback is cleared before Dismiss so that closing from code doesn't run the
            // WhenDismissed action; only a user close does.
            toast.OnDismissed = null;
            toast.Dismiss();
        }

        /// <summary>Re-colours the spine, the bars' fills, and the icon.</summary>
        private void Recolour(ToastKind kind)
        {
            var colour = SpineFor(kind);
            var fill = new TVFillSolidColor(colour);
            parts.Spine?.Set<BackgroundFillTrait>(fill, "Recolour");
            parts.Fill?.Set<BackgroundFillTrait>(fill, "Recolour");
            // Must match the 0.55 factor used in Build for Fill2. XNA's Color * float scales alpha
            // too, so the item fill is both darker and partly transparent, e.g. (235,180,90,255)
            // becomes about (129,99,49,140).
            parts.Fill2?.Set<BackgroundFillTrait>(new TVFillSolidColor(colour * 0.55f), "Recolour");
            parts.Icon?.Set<ForegroundColorTrait>(new TVColor(colour), "Recolour");
            parts.Icon?.Set<TextTrait>(new TVText(UIFont.Icon(GlyphFor(kind))), "Recolour");
        }
    }

    private static FilledRectangleElement Build(Toast toast, string message, ToastKind kind,
        bool dismissible, Symbol glyph, bool withProgress = false, Parts? into = null,
        bool withSecondBar = false, bool withCaption = false)
    {
        var parts = into ?? new Parts();
        parts.Dismissible = dismissible;

        // Height 1 is a placeholder; Layout at the end of Build sets the real panel and spine
        // height.
        var panel = parts.Panel = new FilledRectangleElement(0, 0, (int)Width, 1,
            new TVFillSolidColor(() => Opaque(Surface)), 1, () => StaticResources.Theme.SurfaceBorder);

        parts.Spine = new FilledRectangleElement(0, 0, (int)SpineWidth, 1,
            new TVFillSolidColor(() => SpineFor(kind)));
        panel.AddChild(parts.Spine, "spine");

        parts.Icon = new TextElement { WordWrap = false };
        parts.Icon.Set<PositionTrait>(new TVVector(15, 11), "Build");
        parts.Icon.Set<SizeTrait>(new TVVector(IconWidth, IconWidth), "Build");
        parts.Icon.Set<FontTrait>(IconFont, "Build");
        parts.Icon.Set<ForegroundColorTrait>(new TVColor(() => SpineFor(kind)), "Build");
        parts.Icon.Set<TextTrait>(new TVText(UIFont.Icon(glyph)), "Build");
        panel.AddChild(parts.Icon, "icon");

        parts.Message = new TextElement { WordWrap = true };
        parts.Message.Set<PositionTrait>(new TVVector(TextLeft, IconGap), "Build");
        parts.Message.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "Build");
        parts.Message.Set<ForegroundColorTrait>(new TVColor(() => BodyText), "Build");
        panel.AddChild(parts.Message, "message");

        if (parts.Content is not null)
            panel.AddChild(parts.Content, "content");

        // Optional parts first, so the class's own layout pass can read what's visible.
        if (withProgress)
        {
            parts.Track = new FilledRectangleElement(0, 0, (int)BarWidth, (int)BarHeight,
                new TVFillSolidColor(TrackColour));
            panel.AddChild(parts.Track, "bar-track");

            parts.Fill = new FilledRectangleElement(0, 0, 0, (int)BarHeight,
                new TVFillSolidColor(() => SpineFor(kind)));
            panel.AddChild(parts.Fill, "bar-fill");

            // The top bar's caption, written by ProgressToast.ReportCount and ReportCaption;
            // present when asked for, and always with the second bar.
            if (withCaption || withSecondBar)
            {
                var text = BarCaption();
                parts.OverallLabel = text;
                panel.AddChild(text, "bar-count");
            }
        }

        if (withSecondBar)
        {
            parts.Track2 = new FilledRectangleElement(0, 0, (int)BarWidth, (int)SecondBarHeight,
                new TVFillSolidColor(TrackColour));
            panel.AddChild(parts.Track2, "bar2-track");

            parts.Fill2 = new FilledRectangleElement(0, 0, 0, (int)SecondBarHeight,
                new TVFillSolidColor(() => SpineFor(kind) * 0.55f));
            panel.AddChild(parts.Fill2, "bar2-fill");

            // Its own caption, written from ProgressToast.ReportItem (a percentage);
            // absent on the usual single-bar pop-up, same as Fill2.
            {
                var text = BarCaption();
                parts.ItemPercent = text;
                panel.AddChild(text, "bar2-percent");
            }
        }

        if (dismissible)
        {
            var close = new FilledRectangleElement(0, 0, (int)IconWidth, (int)IconWidth,
                new TVFillSolidColor(Color.Transparent)) { SwallowsPointer = true };
            close.Set<PositionTrait>(new TVVector(Width - IconWidth - 4, 6), "Build");
            close.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => toast.Dismiss()));

            var closeGlyph = new TextElement { WordWrap = false };
            closeGlyph.Set<PositionTrait>(new TVVector(2, 2), "Build");
            closeGlyph.Set<SizeTrait>(new TVVector(AuthorHeight, AuthorHeight), "Build");
            closeGlyph.Set<FontTrait>(new TVFont { Family = StaticResources.Theme.SymbolFont.Family, Size = StaticResources.Theme.UiFontSmall.Size, Border = 0 },
                "Build");
            closeGlyph.Set<ForegroundColorTrait>(new TVColor(() => DimText), "Build");
            closeGlyph.Set<TextTrait>(new TVText(UIFont.Icon(Symbol.Cancel)), "Build");
            close.AddChild(closeGlyph, "close-glyph");
            panel.AddChild(close, "close");
        }

        Layout(parts, message);
        // Interactive pop-ups (Action, NowPlaying) skip this catch-all handler. Action installs
        // its own panel click after Build returns, and NowPlaying gets none, so clicking it
        // doesn't close it.
        if (!parts.Interactive)
            // Anywhere else on the pop-up puts it away too — keep clicks from falling through
            // to whatever's underneath.
            panel.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => toast.Dismiss()));
        return panel;
    }

    /// <summary>
    /// Sizes the panel, the spine, and every element stacked below the message — shared by
    /// <see cref="Build"/>'s own initial layout and the later message swaps, which go through
    /// here rather than repeating the height math.
    /// </summary>
    private static void Layout(Parts parts, string? message)
    {
        var close = parts.Dismissible ? IconWidth : 0;
        var textWidth = Width - Pad - TextLeft - close;
        // The width goes in first, then the text, then the measured height is read back, so the
        // height reflects wrapping at this width. When dismissible, the width is 340 - 12 - 47 -
        // 22 = 259; otherwise it is 281.
        parts.Message?.Set<SizeTrait>(new TVVector(textWidth, 20), "Layout");
        parts.Message?.Set<TextTrait>(new TVText(message ?? ""), "Layout");
        // Floored at 20, so an empty message (NowPlaying passes "") still keeps one line's height.
        var messageHeight = Math.Max(20, parts.Message?.CalculatedSize().Y ?? 20);
        parts.Message?.Set<SizeTrait>(new TVVector(textWidth, messageHeight), "Layout");

        // With no content or bars, the panel height is 10 + message + 10, e.g. 40 for a single
        // 20-px line. The branches below overwrite this.
        var panelHeight = IconGap + messageHeight + IconGap;
        var nextTop = IconGap + messageHeight;
        if (parts.Content is not null)
        {
            // One more gap before the content, then its own height.
            var top = nextTop + IconGap;
            parts.Content.Set<PositionTrait>(new TVVector(TextLeft, top), "Layout");
            parts.Content.Set<SizeTrait>(new TVVector(parts.ContentSize.X, parts.ContentSize.Y), "Layout");
            nextTop = top + parts.ContentSize.Y;
            panelHeight = nextTop + Pad;
        }
        if (parts.Track is not null)
        {
            var barTop = nextTop + IconGap;
            parts.Track.Set<PositionTrait>(new TVVector(TextLeft, barTop), "Layout");
            parts.Fill?.Set<PositionTrait>(new TVVector(TextLeft, barTop), "Layout");
            // Bar without caption: with a 20-px message, barTop = 40 and the height is 40 + 4 + 16
            // = 60.
            panelHeight = barTop + BarHeight + ItemPercentHeight;
            if (parts.OverallLabel is not null)
            {
                parts.OverallLabel.Set<PositionTrait>(new TVVector(TextLeft, barTop + BarHeight + CaptionGap), "Layout");
                // Alone on its own row in the one-bar form, where nothing else sits under this caption.
                if (parts.Track2 is null)
                    panelHeight = barTop + BarHeight + CaptionGap + ItemPercentHeight + Pad;
            }
            if (parts.Track2 is not null)
            {
                // With a 20-px message, bar2Top = 40 + 4 + 26 = 70, its caption sits at 76, and
                // the panel height is 70 + 3 + 3 + 16 + 12 = 104.
                var bar2Top = barTop + BarHeight + SecondBarGap;
                parts.Track2.Set<PositionTrait>(new TVVector(TextLeft, bar2Top), "Layout");
                parts.Fill2?.Set<PositionTrait>(new TVVector(TextLeft, bar2Top), "Layout");
                parts.ItemPercent?.Set<PositionTrait>(new TVVector(TextLeft, bar2Top + SecondBarHeight + CaptionGap), "Layout");
                // The caption's box, then Pad to the pop-up's bottom edge.
                panelHeight = bar2Top + SecondBarHeight + CaptionGap + ItemPercentHeight + Pad;
            }
        }

        parts.Panel?.Set<SizeTrait>(new TVVector(Width, panelHeight), "Layout");
        parts.Spine?.Set<SizeTrait>(new TVVector(SpineWidth, panelHeight), "Layout");
    }

    // Full alpha, so whatever is behind the corner doesn't show through the pop-up.
    private static Color Opaque(Color colour) => new(colour.R, colour.G, colour.B, (byte)255);
}
