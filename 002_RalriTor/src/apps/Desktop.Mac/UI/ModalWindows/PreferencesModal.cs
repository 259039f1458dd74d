using Microsoft.Xna.Framework;
using RalriTor.Data;
using System;
using System.Collections.Generic;
using GustUI;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using Selbevex.Core;
using Selbevex.Audio;
using GustUI.Traits;
using GustUI.TraitValues;
using System.Linq;
using RalriTor;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Extensions;
using GustUI.Managers;

public static class PreferencesModal
{
    /// <summary>The scales the Appearance slider spans. 1.0 is "as the authors
    /// drew it": what the app looks like when nobody has touched this at all.</summary>
    const float MinScale = 1f, MaxScale = 4f;

    const float LabelRowHeight = 24f;
    const float RowGap = 12f;

    /// <summary>The page's width when something other than a measurement asks:
    /// the modal's own first layout pass, before the real one has run.</summary>
    const float DefaultRowWidth = 480f;
    const float ControlInset = 20f;
    const float LabelGap = 12f;
    const float ToggleWidth = 48f;
    const float ToggleHeight = 24f;

    /// <summary>Dropdowns and number fields that must share one right edge with
    /// each other and with the toggles above them.</summary>
    const float DropdownWidth = 168f;
    const float NumberFieldWidth = 80f;
    const float ReadoutWidth = 100f;

    /// <summary>The category column, and the gap between it and the page.</summary>
    const float ListWidth = 200f;
    const float ListGap = 24f;

    /// <summary>Subtracted from the space a page is given, so the pane's 6-pixel
    /// scrollbar (and a breath of air) never pushes the longest hint onto a
    /// second line.</summary>
    const float PageScrollAllowance = 20f;

    /// <summary>The gap between the pinned header and the first row of its page.</summary>
    const float PinnedHeaderGap = 12f;

    /// <summary>Every left column *and* every right control lines up on the modal's
    /// padding — the same horizontal run. A label in front of a control places it;
    /// it has no separate indent, or the column below would drift with its width.</summary>
    static float ControlRight(float width) => width - ControlInset;
    /// <summary>
    /// Example at width 416 with a toggle: ControlRight is 396, the toggle starts at 348, and the
    /// title gets 396 - 48 - 12 = 336.
    /// </summary>
    static float TitleWidth(float controlWidth, float width) => ControlRight(width) - controlWidth - LabelGap;

    /// <summary>Trim 2px off the standard themed sizes here so the modal's
    /// labels/hints/buttons read a touch smaller without touching the theme.</summary>
    private const float FontTrim = 2f;
    /// <summary>
    /// Everything but the size is copied from the theme font. Example: a 14px theme size gives 12px
    /// here.
    /// </summary>
    private static TVFont Trimmed(TVFont font) => new TVFont
    {
        Family = font.Family, Size = font.Size - FontTrim, Border = font.Border, BorderColor = font.BorderColor
    };
    /// <summary>
    /// Each read builds a fresh font from the theme's current size. Rows built after a theme change
    /// pick up the new size.
    /// </summary>
    private static TVFont BodyFont => Trimmed(StaticResources.Theme.UiFont);
    private static TVFont HintFont => Trimmed(StaticResources.Theme.UiFontSmall);
    private static Color LabelText => StaticResources.Theme.BodyText;

    /// <summary>The category the modal was last left on, so reopening it picks
    /// up where you were rather than always at General.</summary>
    static string lastCategory;

    /// <summary>The menu entry that opens the preferences modal.</summary>
    public static MenuItemModel MenuItem(WindowElement window, RalriTorGame game)
    {
        return new MenuItemModel
        {
            Text = "Preferences...",
            Icon = UIFont.Icon(UIFont.Symbol.Cog),
            Action = _ => Open(window, game)
        };
    }

    /// <summary>Opens the preferences modal over <paramref name="window"/>,
    /// unless one is already open, in which case it's brought back into view.</summary>
    public static void Open(WindowElement window, RalriTorGame game)
    {
        // Matched on the name passed to AddChild below. The two strings must stay equal, or a
        // second modal opens alongside the first.
        foreach (var child in window.Children.Items)
            if (child is ModalWindowElement existing && existing.ElementName == "Preferences")
            {
                ModalWindowElement.Reveal(existing);
                return;
            }

        // Counted only when a new modal is created, not when an open one is brought back.
        UsageTelemetry.Feature("preferences.open");
        window.AddChild(GetPreferences(window, game), "Preferences");
    }

    /// <summary>A category's page, plus what the left column shows for it.</summary>
    sealed class Category
    {
        public string Label;
        public string Icon;
        public Func<Element> DrawnIcon;
        public Func<float, Element> Build;
        public Element Page;
        /// <summary>
        /// -1 marks a page never built. No real width can match it within 1px.
        /// </summary>
        public float PageWidth = -1f;
    }

    /// <summary>The modal's content: a fixed category column on the left and the
    /// selected page beside it. Each page is built once, at the width the last
    /// layout pass decided, and rebuilt only when that width changes.</summary>
    sealed class PreferencesBody : FilledRectangleElement
    {
        private readonly List<Category> categories;
        private readonly CategoryListElement list;
        /// <summary>The content viewport size the pages were last laid out for.</summary>
        private Vector2 laidOutFor = new Vector2(-1, -1);
        /// <summary>The header height those positions were computed against.</summary>
        private float laidOutHeaderHeight = -1f;
        private readonly FilledRectangleElement divider;
        private readonly VerticalScrollElement pageScroll;
        private Element shownPage;
        /// <summary>The shown page's stationary header, if it has one: it sits inside
        /// this column — outside the pane that scrolls — and the pane starts just
        /// beneath it. The modal's own header bar stays as it is.</summary>
        private Element shownHeader;
        /// <summary>
        /// -1 means nothing has been shown yet. The first Show always counts as a change of
        /// category.
        /// </summary>
        private int active = -1;
        private float pageWidth = DefaultRowWidth;
        private float inset;
        /// <summary>The modal this body sits in; nothing is laid out until it is set.</summary>
        public ModalWindowElement Modal;
        /// <summary>Whether the window was being resized as of the last layout pass:
        /// how a finished drag is told apart from the window simply being opened.</summary>
        private bool wasResizing;

        public PreferencesBody(List<Category> categories, int startIndex, TVFont listFont)
            : base(0, 0, 10, 10, new TVFillSolidColor(Color.Transparent), 0, null)
        {
            this.categories = categories;

            list = new CategoryListElement(categories.Select(c => new CategoryListElement.Item(c.Label, c.Icon, c.DrawnIcon)), ListWidth, listFont, 36f);
            list.SelectedIndex = startIndex;
            // The one-argument overload: a click in the list switches pages but never forces a
            // rebuild.
            list.OnSelectionChanged = Show;
            AddChild(list, "categories");

            divider = new FilledRectangleElement(0, 0, 1, 10, new TVFillSolidColor(() => StaticResources.Theme.SurfaceBorder), 0, null);
            AddChild(divider, "divider");

            pageScroll = new VerticalScrollElement();
            pageScroll.Set<BackgroundFillTrait>(new TVFillSolidColor(Color.Transparent));
            pageScroll.Set<SizeTrait>(new TVVector(500, 10));
            AddChild(pageScroll, "page");

            // Built at DefaultRowWidth. The first Layout pass rebuilds it once the real page width
            // is known.
            Show(startIndex);
        }

        public override void Update(Element parent = null)
        {
            // Before layout, not after: the layout pass hands the pages their width,
            // which is what rewraps a hint after the user has resized the window.
            Layout();
            RememberSizeAfterResize();
            base.Update(parent);
        }

        /// <summary>The modal's size the next time it's opened, once a drag on its
        /// border has ended: that is the whole of "it stays the size I left it".
        /// Only when the edge was actually grabbed, and never while docked or
        /// full screen.</summary>
        void RememberSizeAfterResize()
        {
            if (Modal == null) return;
            bool resizing = Modal.IsResizing;
            // IsResizing must go from true to false between two passes. Opening the window or
            // docking it never records a size, and the final size is read only after the drag has
            // ended.
            if (wasResizing && !resizing && Modal.DockedSide == DockSide.None && !Modal.IsFullScreen)
            {
                var size = Modal.GetSize().AsXna;
                UserPreferences.PreferencesWindowSize = PreferencesWindowSize.Format(size.X, size.Y);
            }
            // Updated after the check, so each finished drag is seen exactly once.
            wasResizing = resizing;
        }

        /// <summary>Lays the list, divider and page out inside the modal's content
        /// viewport, and rebuilds the page when the width it is given changes.</summary>
        void Layout()
        {
            if (Modal == null) return;
            var viewport = Modal.ContentViewportSize;
            float headerHeight = shownHeader?.GetSize().Y ?? 0f;
            // && binds tighter than ||, so this returns when the viewport and header height are
            // both unchanged (within half a pixel), or when the viewport has not been measured yet
            // and is under one pixel on either axis. laidOutFor starts at (-1, -1), so the first
            // real pass never matches.
            if (viewport == laidOutFor && Math.Abs(headerHeight - laidOutHeaderHeight) < 0.5f ||
                viewport.X < 1 || viewport.Y < 1) return;
            laidOutFor = viewport;
            // This assumes the modal's padding is equal on both sides. Example: a modal 700 wide
            // with a 660-wide viewport gives an inset of 20. A viewport wider than the modal gives
            // 0, never a negative inset.
            inset = Math.Max(0f, (Modal.GetSize().X - viewport.X) / 2f);
            list.Set<PositionTrait>(new TVVector(inset, inset));
            divider.Set<PositionTrait>(new TVVector(inset + ListWidth + 12f, inset));
            divider.Set<SizeTrait>(new TVVector(1, viewport.Y));

            // Keep this in step with the width PlacePage computes: the page is built for this
            // width, and PlacePage sizes the pane from the same arithmetic. Example: a 660-wide
            // viewport gives 660 - 200 - 24 = 436 here, and a fit of 416 below.
            float pageWidth = Math.Max(120f, viewport.X - ListWidth - 24f);
            // What a page is given MINUS its scrollbar: measuring the hints at the pane's
            // full width, then scrolling in front of them because the real width was a few
            // pixels narrower, is exactly how a hint ends up wrapping onto a second line.
            float fit = Math.Max(ReadoutWidth, pageWidth - PageScrollAllowance);

            // Sub-pixel changes never rebuild. Only the active page is rebuilt here. Other cached
            // pages keep their old width until Show picks them again and finds their PageWidth
            // stale.
            if (Math.Abs(fit - this.pageWidth) >= 1f)
            {
                this.pageWidth = fit;
                Show(active, true);
            }
            else
            {
                // Force the positions below: a header measuring a few pixels more tall
                // must push the page down now, not after the next resize.
                PlacePage();
            }
        }

        /// <summary>Puts the shown page's stationary header at the top of the right
        /// column, and below it the pane the rest of the page scrolls in.</summary>
        void PlacePage()
        {
            // laidOutFor stays (-1, -1) until the first Layout pass. The Show in the constructor
            // therefore builds a page but places nothing.
            var viewport = laidOutFor;
            if (viewport.X < 1 || viewport.Y < 1) return;

            float x = inset + ListWidth + 24f;
            float width = Math.Max(120f, viewport.X - ListWidth - 24f);
            float headerHeight = shownHeader?.GetSize().Y ?? 0f;
            // Recorded here, beside the positions it produced, so Layout's early-out compares
            // against the header height the pane was actually placed for.
            laidOutHeaderHeight = headerHeight;
            float stationaryHeight = 0f;
            if (shownHeader != null)
            {
                // Anchored at the pane's own left edge, so it sits there whether or not
                // anything scrolls.
                shownHeader.Set<PositionTrait>(new TVVector(x, inset));
                // Example: a 30px header with its 12px gap puts the pane at inset + 42 and makes
                // it viewport.Y - 42 tall. That height never drops below 40.
                stationaryHeight = headerHeight + PinnedHeaderGap;
            }
            pageScroll.Set<PositionTrait>(new TVVector(x, inset + stationaryHeight));
            pageScroll.Set<SizeTrait>(new TVVector(width, Math.Max(40f, viewport.Y - stationaryHeight)));
        }

        void Show(int index) => Show(index, false);
        void Show(int index, bool rebuild)
        {
            if (index < 0 || index >= categories.Count) return;
            var category = categories[index];
            // Picking the category that is already shown does nothing. Only a width change forces
            // a rebuild of it.
            if (!rebuild && index == active && shownPage != null) return;

            // The page leaves the pane but stays cached on its Category. Returning to that
            // category shows the same element in the state it was left in.
            if (shownPage != null) pageScroll.ContentChildren.Remove(shownPage);
            // A rebuild is the one place a page's accumulated scroll position goes:
            // changing categories keeps the page you were reading, resizing discards it.
            if (category.Page == null || Math.Abs(category.PageWidth - pageWidth) >= 1f)
            {
                category.Page = category.Build(pageWidth);
                category.PageWidth = pageWidth;
            }
            shownPage = category.Page;
            pageScroll.AddChild(shownPage, "page-" + category.Label);

            // Swapped for good, never accumulated: pages are cached, and the same
            // category header landing on top of itself six times over would not read.
            var header = (shownPage as IPinnedHeaderPage)?.PinnedHeader;
            // A cached page hands back the same header instance. Comparing references stops that
            // header from being removed and re-added when the same page is shown again.
            if (!ReferenceEquals(header, shownHeader))
            {
                if (shownHeader != null) Children.Remove(shownHeader);
                shownHeader = header;
                if (header != null) AddChild(header, "pinned-" + category.Label);
            }

            PlacePage();
            // The scroll resets only on a real change of category. active starts at -1, so the
            // first page shown always starts at the top.
            if (index != active) pageScroll.ScrollPosition = 0f;
            // The label is stored rather than the index, and in a static field, so it outlives
            // this modal. GetPreferences finds it again by label.
            active = index; list.SelectedIndex = index; lastCategory = category.Label;
        }
    }

    /// <summary>A page that carries a header pinned above its scrolling content.</summary>
    internal interface IPinnedHeaderPage
    {
        Element PinnedHeader { get; }
    }

    public static ModalWindowElement GetPreferences(WindowElement window, RalriTorGame game)
    {
        // ── Pending values, applied only on Apply/Okay ──────────────────────
        bool pendingReopenLastSong = UserPreferences.ReopenLastSong;
        bool pendingOpenMaximised = UserPreferences.OpenMaximised;
        bool pendingFullScreen = UserPreferences.FullScreen;

        // A null override means "follow the system". The slider starts at the system scale, so it
        // shows what auto would give.
        bool pendingDpiAuto = UserPreferences.DpiScaleOverride == null;
        float pendingDpiScale = UserPreferences.DpiScaleOverride ?? UserPreferences.SystemDisplayScale;
        float pendingCursorScale = UserPreferences.CursorScale;
        string pendingThemeMode = UserPreferences.ThemeMode;
        string pendingChromaKey = UserPreferences.ChromaKeyPlayback;

        bool pendingWaveformsEnabled = UserPreferences.WaveformsEnabled;
        bool pendingPeakBright = UserPreferences.PeakBrightWaveform;
        bool pendingPronouncedPeaks = UserPreferences.PronouncedPeaks;
        bool pendingCompactChannels = UserPreferences.CompactChannels;
        bool pendingHideHeadersPlaying = UserPreferences.HideChannelHeadersWhilePlaying;
        bool pendingShowNowPlaying = UserPreferences.ShowNowPlayingToast;
        bool pendingShowNowPlayingVis = UserPreferences.ShowNowPlayingVis;
        bool pendingOpenStackOnClick = UserPreferences.OpenStackOnChannelClick;
        bool pendingOpenExplorerOnClick = UserPreferences.OpenExplorerOnChannelClick;

        bool pendingNewSongShowDialog = UserPreferences.NewSongShowDialog;
        // The time signature as the combo box below shows it; parsed back on Apply.
        NewSongSettings pendingNewSongDefaults = UserPreferences.NewSongDefaults;
        // For example "4/4". This is the form the Time signature choices use, so the combo box
        // caption matches one of its entries.
        string pendingNewSongSignature = $"{pendingNewSongDefaults.BeatsPerBar}/{pendingNewSongDefaults.BeatUnit}";

        bool pendingRenderAhead = UserPreferences.RenderAheadEnabled;
        var gpuSupport = GpuDsp.Support;
        // Forced off when the machine cannot run GPU DSP, so the disabled toggle below never shows
        // as on.
        bool pendingGpuDsp = UserPreferences.GpuDspEnabled && gpuSupport.Supported;
        bool pendingCompressAudio = UserPreferences.CompressAudioInMemory;
        float pendingMetronomeVolume = UserPreferences.MetronomeVolume;
        string pendingMetronomeSound = UserPreferences.MetronomeSound;
        // Invariant culture, so the stored count renders as "0", "1" or "2", the exact strings the
        // Count-in choices compare against.
        string pendingCountIn = UserPreferences.MetronomeCountInBars.ToString(System.Globalization.CultureInfo.InvariantCulture);
        bool pendingOnlyWhileRecording = UserPreferences.MetronomeOnlyWhileRecording;
        int pendingRecordingLatency = UserPreferences.RecordingLatencyMs;

        bool pendingUsageStatistics = UserPreferences.UsageStatisticsEnabled;

        string pendingWaveformRenderMode = UserPreferences.WaveformRenderMode;
        bool pendingShowPipelineCost = UserPreferences.ShowPipelineCost;
        bool pendingControlApiEnabled = UserPreferences.ControlApiEnabled;
        int pendingControlApiPort = UserPreferences.ControlApiPort;

        // ── Build each tab, in menu order ───────────────────────────────────
        var categories = new List<Category>
        {
            new() { Label = "General", Icon = UIFont.Icon(UIFont.Symbol.Cog), Build = width =>
            {
                // Build runs again every time the page width changes. Reading the pending locals,
                // not UserPreferences, is what carries unapplied edits through a rebuild.
                var general = MakeTab(width);
                general.AddChild(MakeToggleRow("Reopen last song on launch",
                    "Skip the welcome screen and load whatever you last had open. If that song can no longer be opened, the welcome screen appears instead.",
                    pendingReopenLastSong, v => pendingReopenLastSong = v, true, width), "reopenLastSongRow");
                general.AddChild(MakeToggleRow("Open maximised",
                    "Fill the screen when ralritor starts. On by default: the arrange grid, the channel rack and a panel side by side want the width. Turn it off and the window opens at its own size instead.",
                    pendingOpenMaximised, v => pendingOpenMaximised = v, true, width), "openMaximisedRow");
                general.AddChild(MakeToggleRow("Full screen",
                    "Run edge to edge with no window border (also F11, or View › Full screen). Remembered across launches.",
                    pendingFullScreen, v => pendingFullScreen = v, true, width), "fullScreenRow");
                return general;
            } },

            new() { Label = "Appearance", Icon = UIFont.Icon(UIFont.Symbol.Lightbulb), Build = width =>
            {
                var tab = MakeTab(width);
                tab.AddChild(MakeDpiScaleRow(pendingDpiAuto, pendingDpiScale,
                    (auto, value) => { pendingDpiAuto = auto; pendingDpiScale = value; }, width), "dpiRow");
                tab.AddChild(MakeCursorScaleRow(pendingCursorScale,
                    value => pendingCursorScale = value, width), "cursorScaleRow");
                tab.AddChild(Spacer(width), "gap1");
                tab.AddChild(MakeCycleRow("Theme",
                    "Auto follows your system's light/dark setting. Dark and Light force one regardless of the system.",
                    UserPreferences.KnownThemeModes, FormatThemeMode, pendingThemeMode,
                    choice => pendingThemeMode = choice, width), "themeRow");
                tab.AddChild(MakeCycleRow("Background while playing",
                    "What sits behind the sequencer DURING PLAYBACK; off while editing either way. Green and Magenta are flat key colours, so a screen recording can be keyed out and the blocks run over your own footage — magenta because many editors key it automatically, and because green footage fights a green key. Visualiser plays the visualiser back there instead, dimmed so the clips stay readable, which needs no editing afterwards at all.",
                    UserPreferences.KnownChromaKeys, FormatChromaKey, pendingChromaKey,
                    choice => pendingChromaKey = choice, width), "chromaKeyRow");
                return tab;
            } },

            new() { Label = "Waveforms", DrawnIcon = () => new WaveformIconElement(), Build = width =>
            {
                var tab = MakeTab(width);
                tab.AddChild(MakeToggleRow("Show waveforms",
                    "Whether sequencer blocks draw their waveform at all — off is a pure performance escape hatch.",
                    pendingWaveformsEnabled, v => pendingWaveformsEnabled = v, true, width), "showWaveformsRow");
                tab.AddChild(MakeToggleRow("Peak bright waveform",
                    "Dim quiet stretches toward the background so loud hits pop (off = always full brightness).",
                    pendingPeakBright, v => pendingPeakBright = v, true, width), "peakBrightRow");
                tab.AddChild(MakeToggleRow("Pronounced waveform peaks",
                    "Boost quiet content so it doesn't read as a flat line.",
                    pendingPronouncedPeaks, v => pendingPronouncedPeaks = v, true, width), "pronouncedPeaksRow");
                return tab;
            } },

            new() { Label = "Sequencer", Icon = UIFont.Icon(UIFont.Symbol.LayoutSidebarLeftExpand), Build = width =>
            {
                var tab = MakeTab(width);
                tab.AddChild(MakeToggleRow("Compact channels",
                    "Shorter channel rows, to fit more on screen at once.",
                    pendingCompactChannels, v => pendingCompactChannels = v, true, width), "compactChannelsRow");
                tab.AddChild(MakeToggleRow("Hide channel headers while playing",
                    "During playback, drop the channel header column and give that width to the timeline — a cleaner view for watching a song play back. The headers return the moment you stop.",
                    pendingHideHeadersPlaying, v => pendingHideHeadersPlaying = v, true, width), "hideHeadersPlayingRow");
                // The visualiser row only means something while the toast itself is on,
                // so it follows that switch rather than leaving the user to work out
                // why a toggle next to a hidden toast does nothing.
                Element visRow = null;
                tab.AddChild(MakeToggleRow("Show “now playing” toast",
                    "The floating panel that appears while a song plays, with its title and a progress bar. Off hides it entirely.",
                    pendingShowNowPlaying, v =>
                    {
                        // "toggle" is the child name MakeToggleRow gives its switch. Renaming it
                        // there makes this lookup find nothing, and the visualiser row would stop
                        // following this switch.
                        pendingShowNowPlaying = v;
                        // The toggle stays on the tree; an unavailable setting reads
                        // greyed and stops answering clicks.
                        if (visRow?.Children.Get("toggle") is ToggleSwitchElement toggle)
                            toggle.Enabled = v;
                    }, true, width), "showNowPlayingRow");
                // Assigned after the toast row above is built. That row's handler reads visRow
                // only when clicked, by which point it is set. Whether it starts enabled comes
                // from the pending toast value at build time.
                visRow = MakeToggleRow("Show visualizer in “now playing” toast",
                    "The moving picture in the toast. Off keeps the title, author and progress bar in a shorter toast, and the visualiser stops drawing for it.",
                    pendingShowNowPlayingVis, v => pendingShowNowPlayingVis = v, pendingShowNowPlaying, width);
                tab.AddChild(visRow, "showNowPlayingVisRow");
                tab.AddChild(Spacer(width), "gap1");
                tab.AddChild(MakeToggleRow("Open Stack on channel click",
                    "Clicking a channel row opens its Stack when none is open (an open Stack always follows the selected channel).",
                    pendingOpenStackOnClick, v => pendingOpenStackOnClick = v, true, width), "openStackOnClickRow");
                tab.AddChild(MakeToggleRow("Open pattern explorer on channel click",
                    "Clicking a channel row opens the pattern explorer when it's closed (it always follows the selected channel while open).",
                    pendingOpenExplorerOnClick, v => pendingOpenExplorerOnClick = v, true, width), "openExplorerOnClickRow");
                return tab;
            } },

            new() { Label = "New songs", Icon = UIFont.Icon(UIFont.Symbol.PlayerPlay), Build = width =>
            {
                var tab = MakeTab(width);
                tab.AddChild(MakeToggleRow("Ask me when I start a new song",
                    "On, starting a new song opens a dialog with these settings so you can change them for that song. Off, the song is created straight away using them.",
                    pendingNewSongShowDialog, v => pendingNewSongShowDialog = v, true, width), "newSongDialogRow");
                tab.AddChild(MakeNumberRow("Tempo (BPM)",
                    "What a new song starts at. Beats per minute, counted in quarter notes whatever the time signature is.",
                    pendingNewSongDefaults.Bpm, 10, 300,
                    v => pendingNewSongDefaults.Bpm = v, width), "newSongBpmRow");
                tab.AddChild(MakeCycleRow("Time signature",
                    "How many beats to a bar in a new song, and which note gets the beat.",
                    SongTiming.Supported.Select(sig => $"{sig.Item1}/{sig.Item2}").ToArray(),
                    choice => choice, pendingNewSongSignature,
                    choice => pendingNewSongSignature = choice, width), "newSongSignatureRow");
                tab.AddChild(MakeToggleRow("Preserve pitch when the tempo changes",
                    "How a new song starts out. On, loops are time-stretched to a new tempo and keep their key. Off, they are resampled, so speeding the song up raises their pitch.",
                    pendingNewSongDefaults.TimeStretch, v => pendingNewSongDefaults.TimeStretch = v, true, width), "newSongTimeStretchRow");
                return tab;
            } },

            new() { Label = "Audio", Icon = UIFont.Icon(UIFont.Symbol.Metronome), Build = width =>
            {
                var tab = MakeTab(width);
                tab.AddChild(MakeToggleRow("Render ahead",
                    "Renders audio on a background thread, ahead of when it's needed, so a slow DSP chunk can't drop frames or glitch playback. On by default; turn off to fall back to the original synchronous rendering if you run into trouble.",
                    pendingRenderAhead, v => pendingRenderAhead = v, true, width), "renderAheadRow");
                tab.AddChild(MakeToggleRow("Enable GPU DSP",
                    gpuSupport.Supported
                        ? "Lets the parts of the engine that can use it hand work to the graphics card instead of the CPU — for now, offline work like filling the clip cache, bouncing and exporting. Anything the GPU cannot do, or that goes wrong, falls back to the CPU on its own, so turning this on can never cost you audio. Off by default while it is new."
                        : "Your machine cannot run this: " + gpuSupport.Reason +
                          ". The engine does all of its work on the CPU, exactly as it always has — nothing is missing or degraded.",
                    pendingGpuDsp, v => pendingGpuDsp = v, gpuSupport.Supported, width), "gpuDspRow");
                tab.AddChild(MakeToggleRow("Compress audio held in memory",
                    "Keeps rendered patterns, sample-clip laps and the song's samples losslessly compressed while the song is open, which roughly halves the memory a big song needs. A background thread decodes just ahead of the playhead, and what you hear is identical either way. On by default; a change applies to audio made from now on, and to everything the next time a song is opened.",
                    pendingCompressAudio, v => pendingCompressAudio = v, true, width), "compressAudioRow");

                // ── Metronome ───────────────────────────────────────────────────
                tab.AddChild(Spacer(width), "gapMetronome");
                // Volume only: enabling the metronome is a transport action, and lives
                // beside Loop in the sequencer's own toolbar rather than in here.
                tab.AddChild(MakePercentRow("Metronome volume",
                    "How loud the click is. Turn the metronome itself on and off with the button beside Loop in the sequencer's toolbar, or K. The click is only ever heard: it is never in a bounce or an export.",
                    pendingMetronomeVolume, v => pendingMetronomeVolume = v, width), "metronomeVolumeRow");
                tab.AddChild(MakeCycleRow("Metronome sound",
                    "Click is short and bright; Beep is a longer tone that is easier to hear under a busy mix; Woodblock is a dry knock. The first beat of every bar is higher and louder in all three.",
                    UserPreferences.KnownMetronomeSounds, FormatMetronomeSound, pendingMetronomeSound,
                    choice => pendingMetronomeSound = choice, width), "metronomeSoundRow");
                tab.AddChild(MakeCycleRow("Count-in",
                    "Clicks this many bars before the song starts when you press play from a stop, whether the metronome is on or not. Off by default. Jumping around while playing never counts in again.",
                    new[] { "0", "1", "2" }, FormatCountIn, pendingCountIn,
                    choice => pendingCountIn = choice, width), "metronomeCountInRow");
                tab.AddChild(MakeToggleRow("Metronome only while recording",
                    "With the metronome on, click only while a take is being recorded, and stay quiet while you just listen back.",
                    pendingOnlyWhileRecording, v => pendingOnlyWhileRecording = v, true, width), "metronomeOnlyRecordingRow");

                tab.AddChild(Spacer(width), "gapRecording");
                Element latencyRow = null;
                tab.AddChild(latencyRow = MakeNumberRow("Recording latency (ms)",
                    "How much earlier a recorded take is placed than the app's own clocks say: the part of the trip through your audio hardware that it cannot see. Measure sets it by playing the metronome out of your speakers and recording it back; nudge it by hand if takes still land early (lower it) or late (raise it).",
                    pendingRecordingLatency, -200, 500,
                    v => pendingRecordingLatency = v, width), "recordingLatencyRow");
                tab.AddChild(MakeMeasureRow(game, width, ms =>
                {
                    // A successful measurement writes the field itself, so the number the
                    // user reads under the button and the one in the box never disagree.
                    pendingRecordingLatency = ms;
                    // "field" is the child name MakeNumberRow gives its text box.
                    if (latencyRow.Children.Get("field") is TextFieldElement field)
                        field.Text = ms.ToString(System.Globalization.CultureInfo.CurrentCulture);
                }), "recordingMeasureRow");
                return tab;
            } },

            new() { Label = "MIDI", Icon = UIFont.Icon(UIFont.Symbol.Keyboard), Build = width =>
                RalriTor.MidiTab.Build(window, width)
            },

            new() { Label = "Services", Icon = UIFont.Icon(UIFont.Symbol.Plug), Build = width =>
                ServicesTab.Build(window, width)
            },

            new() { Label = "Installed", Icon = UIFont.Icon(UIFont.Symbol.PackageExport), Build = width =>
                InstalledTab.Build(window, width)
            },

            new() { Label = "Privacy", Icon = UIFont.Icon(UIFont.Symbol.Shield), Build = width =>
            {
                var tab = MakeTab(width);
                tab.AddChild(MakeToggleRow("Send anonymous usage statistics",
                    "Helps make ralritor better: which features get used, how fast it runs on your computer (frame rate, audio load), and your platform, graphics card and screen size. It never includes your account, your email, file or song names, or anything in your songs, and it is tied only to a random number made for this install. No crash reports. Turning it off stops sending straight away and throws away anything not yet sent.",
                    pendingUsageStatistics, v => pendingUsageStatistics = v, true, width), "usageStatisticsRow");
                return tab;
            } },

            new() { Label = "Advanced", Icon = UIFont.Icon(UIFont.Symbol.Settings), Build = width =>
            {
                var advanced = MakeTab(width);
                advanced.AddChild(MakeCycleRow("Waveform render mode",
                    "How block waveforms are drawn. Geometry (baked) is the default — crisp at any zoom, triangulated once per size and cached. Geometry (live) redraws every frame — mainly useful for comparison.",
                    UserPreferences.KnownWaveformRenderModes, FormatWaveformRenderMode, pendingWaveformRenderMode,
                    v => pendingWaveformRenderMode = v, width), "waveformModeRow");
                advanced.AddChild(MakeToggleRow("Show CPU cost %",
                    "Shows a live CPU-load percentage — roughly, how much of one CPU core the audio engine is spending — on each channel, and on each Stack module, during playback. It's a real CPU reading, not a share of the moment's total workload, so a lone quiet channel correctly reads low rather than near 100%. Only appears while render-ahead is off (Web always is; on Desktop, see Audio › Render ahead) — that's the path whose cost is actually what you're hearing in real time.",
                    pendingShowPipelineCost, v => pendingShowPipelineCost = v, true, width), "showPipelineCostRow");
                advanced.AddChild(Spacer(width), "gap1");
                advanced.AddChild(MakeToggleRow("Enable remote control API",
                    "Lets an external tool (e.g. an AI coding agent) click, type, screenshot, and read live state over a local HTTP connection — see docs/remote-control-api.md. Loopback-only (127.0.0.1); nothing is reachable from the network. Takes effect immediately on Apply/Okay, no restart needed.",
                    pendingControlApiEnabled, v => pendingControlApiEnabled = v, true, width), "controlApiEnabledRow");
                advanced.AddChild(MakeNumberRow("Port",
                    "Which local port the API listens on.",
                    pendingControlApiPort, 1, 65535, v => pendingControlApiPort = v, width), "controlApiPortRow");
                return advanced;
            } },
        };

        // Zero when there is no remembered category, or when it no longer exists.
        int startIndex = Math.Max(0, categories.FindIndex(c => c.Label == lastCategory));
        var body = new PreferencesBody(categories, startIndex, BodyFont);

        // The modal and its buttons reference each other: the buttons act on the
        // modal, the modal's OnCloseRequested closes it the same way the buttons
        // do. `modal` is captured by those lambdas before it's assigned — they
        // only run later, by which point it's set.
        ModalWindowElement modal = null;

        void ApplyPreferences()
        {
            // Every theme value is written before ApplyThemePreferences, which acts on them. The
            // same order holds for the waveform, metronome, GPU and compression applies below.
            UserPreferences.DpiScaleOverride = pendingDpiAuto ? (float?)null : pendingDpiScale;
            UserPreferences.CursorScale = pendingCursorScale;
            UserPreferences.ThemeMode = pendingThemeMode;
            UserPreferences.ChromaKeyPlayback = pendingChromaKey;
            UserPreferences.ApplyThemePreferences();

            UserPreferences.PeakBrightWaveform = pendingPeakBright;
            UserPreferences.PronouncedPeaks = pendingPronouncedPeaks;
            UserPreferences.ApplyWaveformPreferences();

            UserPreferences.CompactChannels = pendingCompactChannels;
            UserPreferences.OpenMaximised = pendingOpenMaximised;
            UserPreferences.ShowNowPlayingToast = pendingShowNowPlaying;
            UserPreferences.ShowNowPlayingVis = pendingShowNowPlayingVis;
            UserPreferences.HideChannelHeadersWhilePlaying = pendingHideHeadersPlaying;
            UserPreferences.OpenStackOnChannelClick = pendingOpenStackOnClick;
            UserPreferences.OpenExplorerOnChannelClick = pendingOpenExplorerOnClick;
            UserPreferences.ReopenLastSong = pendingReopenLastSong;
            // Full screen goes through the game rather than a stored setting here. With no current
            // game, the pending value is dropped.
            RalriTorGame.Current?.SetFullScreen(pendingFullScreen);
            UserPreferences.WaveformsEnabled = pendingWaveformsEnabled;
            UserPreferences.WaveformRenderMode = pendingWaveformRenderMode;

            UserPreferences.NewSongShowDialog = pendingNewSongShowDialog;
            // Parsed back from the combo box's "beats/unit" form; anything that does
            // not parse keeps what the defaults already were.
            {
                // A null signature splits into one part and fails the length test. Anything other
                // than two integers leaves BeatsPerBar and BeatUnit as they were.
                var parts = (pendingNewSongSignature ?? "").Split('/');
                if (parts.Length == 2
                    && int.TryParse(parts[0], out int bpb) && int.TryParse(parts[1], out int bu))
                {
                    pendingNewSongDefaults.BeatsPerBar = bpb;
                    pendingNewSongDefaults.BeatUnit = bu;
                }
            }
            UserPreferences.NewSongDefaults = pendingNewSongDefaults;

            UserPreferences.UsageStatisticsEnabled = pendingUsageStatistics;
            UsageTelemetry.SetEnabled(pendingUsageStatistics);

            UserPreferences.ShowPipelineCost = pendingShowPipelineCost;
            AudioCostProfiler.ApplyPreference(pendingShowPipelineCost);

            UserPreferences.MetronomeVolume = pendingMetronomeVolume;
            UserPreferences.MetronomeSound = pendingMetronomeSound;
            // Anything that does not parse becomes 0, which FormatCountIn shows as Off.
            UserPreferences.MetronomeCountInBars = int.TryParse(pendingCountIn,
                System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int countIn)
                ? countIn : 0;
            UserPreferences.MetronomeOnlyWhileRecording = pendingOnlyWhileRecording;
            UserPreferences.RecordingLatencyMs = pendingRecordingLatency;
            UserPreferences.ApplyMetronomePreferences();
            game.RefreshMetronomeButton();

            // Off on a machine without support whatever the box said: a value loaded from
            // the file is storage, and the capability check is what decides.
            UserPreferences.GpuDspEnabled = pendingGpuDsp && gpuSupport.Supported;
            UserPreferences.ApplyGpuDspPreference();

            UserPreferences.CompressAudioInMemory = pendingCompressAudio;
            UserPreferences.ApplyAudioMemoryCompressionPreference();

            // Renders in the background, ahead of the playhead, so a slow DSP
            // frame can't drop frames or glitch playback. Defaults on; turn it off
            // to get back the original synchronous render path.
            UserPreferences.RenderAheadEnabled = pendingRenderAhead;

            // Compared before the two assignments below. Comparing afterwards would always see the
            // old and new values as equal, and the server would never be restarted.
            bool controlApiChanged = StudioOptions.ControlApiSettingsChanged(
                UserPreferences.ControlApiEnabled, UserPreferences.ControlApiPort, pendingControlApiEnabled, pendingControlApiPort);
            UserPreferences.ControlApiEnabled = pendingControlApiEnabled;
            UserPreferences.ControlApiPort = pendingControlApiPort;
            if (controlApiChanged)
                ControlServerBridge.SetEnabled(pendingControlApiEnabled, pendingControlApiPort);

            // Re-pull the sequencer's waveform-render preferences onto whatever's
            // already loaded — cache drops wholesale, since this can change the
            // geometry of every block at once, not just newly-created ones.
            game.RefreshSequencerPreferences();
        }

        // Puts the pointer back to its saved size, so a closed-without-Apply
        // preview never lingers in the live view.
        void CloseWithoutApply()
        {
            UserPreferences.ApplyCursorScale();
            modal?.Kill();
        }

        // Okay and Apply share one save path — Okay further closes the modal,
        // Apply leaves it open so changes can keep being tried out in place.
        // Cancel keeps closing straight away, since it's the one that reverts.
        void Okay(ClickEventArgs _)         { ApplyPreferences(); modal?.Kill(); }
        void Apply(ClickEventArgs _)        => ApplyPreferences();
        void Cancel(ClickEventArgs _)       => CloseWithoutApply();

        var okayButton = new BasicButtonElement("Okay", Color.White, new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates }, new TVVector(0, 0), ModalButtons.Footer, new TVEvent<ClickEventArgs>(Okay));
        var applyButton = new BasicButtonElement("Apply", () => StaticResources.Theme.BodyText, new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates }, new TVVector(0, 0), ModalButtons.Footer, new TVEvent<ClickEventArgs>(Apply));
        var cancelButton = new BasicButtonElement("Cancel", () => StaticResources.Theme.BodyText, new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates }, new TVVector(0, 0), ModalButtons.Footer, new TVEvent<ClickEventArgs>(Cancel));
        okayButton.Set<FontTrait>(BodyFont);
        applyButton.Set<FontTrait>(BodyFont);
        cancelButton.Set<FontTrait>(BodyFont);

        // Opens at the size it was last left at, fitted to the screen.
        var screenSize = ((Element)StaticResources.RootWindow).GetSize().AsXna;
        // Fitted inside the screen less 48 x 72, so a saved size from a larger display still opens
        // fully on screen.
        var (prefW, prefH) = PreferencesWindowSize.Fit(
            UserPreferences.PreferencesWindowSize,
            screenSize.X - 48f, screenSize.Y - 72f);
        // The minimum size is 620 x 440, or the opening size where that is smaller, so the modal
        // can never open below its own minimum.
        modal = new ModalWindowElement(
            "Preferences",
            body,
            new List<BasicButtonElement> { okayButton, applyButton, cancelButton },
            null,
            new TVVector(prefW, prefH),
            false,
            true,
            true,
            new Vector2(Math.Min(620f, prefW), Math.Min(440f, prefH)),
            false,
            true);
        // The window's own close path goes the same way as Cancel: the cursor scale reverts and
        // nothing pending is applied.
        modal.OnCloseRequested = CloseWithoutApply;
        body.Modal = modal;
        return modal;
    }

    /// <summary>A tightly-sized blank element, for putting a gap between blocks of
    /// related rows inside a <see cref="VerticalStackElement"/>.</summary>
    static Element Spacer(float width)
    {
        // FilledRectangleElement, not RectangleElement: RectangleElement's
        // CalculatedSize() only counts its children's measured sizes, which for
        // a childless element is zero — it'd contribute nothing to the stack's
        // content width even if its own SizeTrait is set, leaving the stack
        // clipping every row after it as if it weren't there.
        return new FilledRectangleElement(0, 0, (int)width, 0, new TVFillSolidColor(Color.Transparent), 0, null);
    }

    static Element MakeCursorScaleRow(float startScale, Action<float> onChanged, float width)
    {
        var row = new RectangleElement();
        row.Set<PositionTrait>(new TVVector(0, 0));

        row.AddChild(MakeLabel("Pointer size", 0, 0, TitleWidth(0, width), BodyFont), "label");

        float sliderY = 42f;
        const float min = 0.5f, max = 2.0f;
        var slider = new SliderElement();
        slider.Set<PositionTrait>(new TVVector(0, sliderY));
        slider.Set<SizeTrait>(new TVVector(SliderWidth(width), 20f));
        // Maps 0.5..2.0 onto 0..1. Example: 1.25 gives (1.25 - 0.5) / 1.5 = 0.5, the slider's
        // midpoint. Values outside the range pin the slider to an end.
        slider.Value = (Math.Clamp(startScale, min, max) - min) / (max - min);
        row.AddChild(slider, "slider");

        var readout = MakeLabel(FormatPercent(startScale), ReadoutX(width), sliderY - 4, ReadoutWidth, BodyFont);
        row.AddChild(readout, "readout");

        // Example: 42 + 20 + 12 puts the hint at 74, below the slider and its gap.
        float hintY = sliderY + 20f + RowGap;
        var hint = MakeLabel(
            "How big the mouse pointer is drawn. Your system's own cursor-size setting does not reach it, because this app draws its own pointer instead of using the system one.",
            0, hintY, width, HintFont);
        var hintH = hint.CalculatedSize().Y;
        hint.Set<SizeTrait>(new TVVector(width, hintH));
        row.AddChild(hint, "hint");

        row.Set<SizeTrait>(new TVVector(width, hintY + hintH));

        slider.OnValueChanged = value =>
        {
            float scale = min + value * (max - min);
            // This is a live preview: the pointer changes as the slider moves, before Apply.
            // Closing through Cancel or the window's close button re-applies the saved scale.
            CursorManager.Scale = CursorManager.AuthoredScale * scale;
            readout.Set<TextTrait>(new TVText(FormatPercent(scale)));
            onChanged(scale);
        };

        return row;
    }

    /// <summary>A slider row whose readout is a plain percentage unless
    /// <paramref name="format"/> says otherwise.</summary>
    static Element MakePercentRow(string label, string hint, float start, Action<float> onChanged, float width, Func<float, string> format = null)
    {
        if (format == null) format = value => FormatPercent(value);

        var row = new RectangleElement();
        row.Set<PositionTrait>(new TVVector(0, 0));

        row.AddChild(MakeLabel(label, 0, 0, TitleWidth(0, width), BodyFont), "label");

        float sliderY = 42f;
        var slider = new SliderElement();
        slider.Set<PositionTrait>(new TVVector(0, sliderY));
        slider.Set<SizeTrait>(new TVVector(SliderWidth(width), 20f));
        slider.Value = Math.Clamp(start, 0f, 1f);
        row.AddChild(slider, "slider");

        var readout = MakeLabel(format(Math.Clamp(start, 0f, 1f)), ReadoutX(width), sliderY - 4, ReadoutWidth, BodyFont);
        row.AddChild(readout, "readout");

        float hintY = sliderY + 20f + RowGap;
        var hintEl = MakeLabel(hint, 0, hintY, width, HintFont);
        var hintH = hintEl.CalculatedSize().Y;
        hintEl.Set<SizeTrait>(new TVVector(width, hintH));
        row.AddChild(hintEl, "hint");

        row.Set<SizeTrait>(new TVVector(width, hintY + hintH));

        slider.OnValueChanged = value =>
        {
            readout.Set<TextTrait>(new TVText(format(value)));
            onChanged(value);
        };

        return row;
    }

    /// <summary><see cref="MakePercentRow"/> for tabs built elsewhere, at the
    /// modal's standard row width.</summary>
    internal static Element SliderRow(string label, string hint, float start, Func<float, string> format, Action<float> onChanged)
        => MakePercentRow(label, hint, start, onChanged, DefaultRowWidth, format);

    /// <summary>The recording-latency row's Measure button: plays the metronome for a
    /// few seconds with the song muted, then reports what it found back through
    /// <paramref name="measured"/>.</summary>
    static Element MakeMeasureRow(RalriTorGame game, float width, Action<int> measured)
    {
        var row = new FilledRectangleElement(0, 0, (int)width, 0, new TVFillSolidColor(Color.Transparent));

        // Placed in the column to the right of the button, which is DropdownWidth + LabelGap = 180
        // from the left edge.
        var result = MakeLabel("Plays the click for a few seconds with the song silenced. Use speakers, not headphones.",
            DropdownWidth + LabelGap, 4, width - DropdownWidth - LabelGap, HintFont);
        // At least 26 tall, the height of the button beside it, so the row never clips the button.
        float resultHeight = System.Math.Max(26f, result.CalculatedSize().Y);
        result.Set<SizeTrait>(new TVVector(width - DropdownWidth - LabelGap, resultHeight));
        row.AddChild(result, "result");

        var button = new BasicButtonElement("Measure", () => StaticResources.Theme.BodyText,
            new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
            new TVVector(0, 0), new TVVector(DropdownWidth, 26));
        button.Set<FontTrait>(BodyFont);
        button.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            result.Set<TextTrait>(new TVText("Listening..."));
            // "Listening..." shows first. A false return means nothing started, and the label is
            // replaced at once.
            if (!game.MeasureRecordingLatency(message =>
            {
                result.Set<TextTrait>(new TVText(message));
                // The value passed on is read back from the stored preference after the
                // measurement, not parsed from the message.
                measured(UserPreferences.RecordingLatencyMs);
            }))
                result.Set<TextTrait>(new TVText("Open a song first: the measurement plays through its transport."));
        }));
        TooltipElement.Attach(button,
            "Measure the recording latency with the metronome");
        row.AddChild(button, "measure");

        row.Set<SizeTrait>(new TVVector(width, resultHeight + 6f));
        return row;
    }

    /// <summary>Combo-box label for the metronome sounds, which are stored lower-case.</summary>
    static string FormatMetronomeSound(string sound) => sound switch
    {
        "beep" => "Beep",
        "wood" => "Woodblock",
        _ => "Click",
    };

    /// <summary>Combo-box label for the count-in lengths, which are stored as a digit.</summary>
    static string FormatCountIn(string bars) => bars switch
    {
        "1" => "1 bar",
        "2" => "2 bars",
        _ => "Off",
    };

    /// <summary>
    /// Example at width 416: the slider is 416 - 100 - 20 = 296 wide and the readout starts at 311.
    /// That leaves a 15px gap between them.
    /// </summary>
    static float SliderWidth(float width) => width - ReadoutWidth - ControlInset;
    static float ReadoutX(float width) => width - ReadoutWidth - 5f;

    /// <summary>Combined "Set by system" toggle + slider for display scale.</summary>
    static Element MakeDpiScaleRow(bool startAuto, float startScale, Action<bool, float> onChanged, float width)
    {
        var row = new FilledRectangleElement(0, 0, (int)width, 0, new TVFillSolidColor(Color.Transparent));

        row.AddChild(MakeLabel("Set by system", 0, 0, TitleWidth(ToggleWidth, width), BodyFont), "label");

        var toggle = new ToggleSwitchElement { Value = startAuto };
        toggle.Set<PositionTrait>(new TVVector(ControlRight(width) - ToggleWidth, -2));
        toggle.Set<SizeTrait>(new TVVector(ToggleWidth, ToggleHeight));
        row.AddChild(toggle, "toggle");

        float sliderY = 42f;
        var slider = new SliderElement();
        slider.Set<PositionTrait>(new TVVector(0, sliderY));
        slider.Set<SizeTrait>(new TVVector(SliderWidth(width), 20f));
        // Example: 2.0 gives (2 - 1) / 3 ≈ 0.33. Anything below 1.0 pins the slider to its left
        // end.
        slider.Value = (MathHelper.Clamp(startScale, MinScale, MaxScale) - MinScale) / (MaxScale - MinScale);
        row.AddChild(slider, "slider");

        var readout = MakeLabel(FormatPercent(startScale), ReadoutX(width), sliderY - 4, ReadoutWidth, BodyFont);
        row.AddChild(readout, "readout");

        float hintY = sliderY + 20f + RowGap;
        var hint = MakeLabel(
            "Set by system follows your display's OS-reported scale (recommended). Drag the slider to set a custom value instead — useful if the detected scale looks wrong, or you just prefer things a different size.",
            0, hintY, width, HintFont);
        var hintH = hint.CalculatedSize().Y;
        hint.Set<SizeTrait>(new TVVector(width, hintH));
        row.AddChild(hint, "hint");

        row.Set<SizeTrait>(new TVVector(width, hintY + hintH));

        void ApplyAutoState(bool auto)
        {
            // The slider is only dimmed, never disabled: dragging it is how the user leaves auto,
            // in the slider handler below.
            slider.Opacity = auto ? 0.45f : 1f;
        }

        ApplyAutoState(startAuto);

        toggle.OnValueChanged = auto =>
        {
            ApplyAutoState(auto);
            if (auto)
            {
                float systemScale = UserPreferences.SystemDisplayScale;
                // Quietly move the slider without triggering its own OnValueChanged.
                var savedHandler = slider.OnValueChanged;
                slider.OnValueChanged = null;
                slider.Value = (MathHelper.Clamp(systemScale, MinScale, MaxScale) - MinScale) / (MaxScale - MinScale);
                slider.OnValueChanged = savedHandler;
                readout.Set<TextTrait>(new TVText(FormatPercent(systemScale)));
                onChanged(true, systemScale);
            }
            else
            {
                onChanged(false, ScaleFromSlider(slider.Value));
            }
        };

        slider.OnValueChanged = normalized =>
        {
            float scale = ScaleFromSlider(normalized);
            readout.Set<TextTrait>(new TVText(FormatPercent(scale)));

            if (toggle.Value)
            {
                // Nudging the slider hands control back to the user.
                toggle.Value = false;
                ApplyAutoState(false);
                return;
            }

            onChanged(false, scale);
        };

        return row;
    }

    /// <summary>Puts a row's title at its top left, leaving room for a control of
    /// <paramref name="controlWidth"/> at the right, and returns the title's height.</summary>
    static float AddTitle(FilledRectangleElement row, string label, float controlWidth, float width)
    {
        float titleWidth = TitleWidth(controlWidth, width);
        var title = MakeLabel(label, 0, 0, titleWidth, BodyFont);
        // At least one label row tall, taller when the title wraps. The hint is placed below
        // whichever height it ends up.
        float titleHeight = System.Math.Max(LabelRowHeight, title.CalculatedSize().Y);
        title.Set<SizeTrait>(new TVVector(titleWidth, titleHeight));
        row.AddChild(title, "label");
        return titleHeight;
    }

    static Element MakeToggleRow(string label, string hint, bool initialValue, Action<bool> onChanged,
        bool enabled = true, float width = DefaultRowWidth)
    {
        var row = new FilledRectangleElement(0, 0, (int)width, 0, new TVFillSolidColor(Color.Transparent));

        float titleHeight = AddTitle(row, label, ToggleWidth, width);

        // Toggle stays at its natural 48px width at the right edge, beside the title.
        var toggle = new ToggleSwitchElement { Value = initialValue, Enabled = enabled };
        toggle.Set<PositionTrait>(new TVVector(ControlRight(width) - ToggleWidth, -2));
        toggle.Set<SizeTrait>(new TVVector(ToggleWidth, ToggleHeight));
        toggle.OnValueChanged = v => onChanged(v);
        row.AddChild(toggle, "toggle");

        var hintEl = MakeLabel(hint, 0, titleHeight, width, HintFont);
        var hintH = hintEl.CalculatedSize().Y;
        hintEl.Set<SizeTrait>(new TVVector(width, hintH));
        row.AddChild(hintEl, "hint");
        row.Set<SizeTrait>(new TVVector(width, titleHeight + hintH));

        return row;
    }

    static Element MakeCycleRow(string label, string hint, string[] choices, Func<string, string> formatChoice, string initialValue,
        Action<string> onChanged, float width = DefaultRowWidth)
    {
        var row = new FilledRectangleElement(0, 0, (int)width, 0, new TVFillSolidColor(Color.Transparent));

        float titleHeight = AddTitle(row, label, DropdownWidth, width);

        // A button that pops a menu carrying every choice; its caption shows the
        // current one.
        var button = new BasicButtonElement(formatChoice(initialValue), () => StaticResources.Theme.BodyText,
            new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
            new TVVector(ControlRight(width) - DropdownWidth, -4),
            new TVVector(DropdownWidth, 26));
        TooltipElement.Attach(button, label + " (click to choose)");
        button.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            // At most one popup is open at a time.
            foreach (var old in ((Element)StaticResources.RootWindow).Children.Items
                .Where(child => child is GustUI.Elements.FruitPopupMenu).ToList())
                old.Kill();
            var popup = new GustUI.Elements.FruitPopupMenu(choices.Select(choice => new MenuItemModel
            {
                Text = formatChoice(choice),
                Action = _ =>
                {
                    button.Set<TextTrait>(new TVText(formatChoice(choice)));
                    onChanged(choice);
                },
            }).ToList(), (int)DropdownWidth, button);
            // The position is taken from the button's absolute position, because the popup's
            // parent is the root window and not the row.
            var at = button.GetActualXnaPosition();
            popup.Set<PositionTrait>(new TVVector(at.X, at.Y + button.GetSize().Y));
            ((Element)StaticResources.RootWindow).AddChild(popup, "popup " + System.Guid.NewGuid());
        }));
        button.Set<FontTrait>(BodyFont);
        row.AddChild(button, "dropdown");

        var hintEl = MakeLabel(hint, 0, titleHeight, width, HintFont);
        var hintH = hintEl.CalculatedSize().Y;
        hintEl.Set<SizeTrait>(new TVVector(width, hintH));
        row.AddChild(hintEl, "hint");
        row.Set<SizeTrait>(new TVVector(width, titleHeight + hintH));
        return row;
    }

    static Element MakeNumberRow(string label, string hint, int initialValue, int min, int max,
        Action<int> onChanged, float width = DefaultRowWidth)
    {
        var row = new FilledRectangleElement(0, 0, (int)width, 0, new TVFillSolidColor(Color.Transparent));

        float titleHeight = AddTitle(row, label, NumberFieldWidth, width);

        // MaxLength 5 fits the widest values the rows here accept: "65535" for the port, "-200"
        // for latency.
        var field = new TextFieldElement { Text = initialValue.ToString(), MaxLength = 5 };
        field.Set<PositionTrait>(new TVVector(ControlRight(width) - NumberFieldWidth, -4));
        field.Set<SizeTrait>(new TVVector(NumberFieldWidth, 28));
        field.FitText();
        field.OnTextChanged = raw =>
        {
            // Text that is non-numeric or outside min..max is ignored. The pending value keeps the
            // last valid number while the box shows what was typed. TryParse here reads the
            // current culture.
            if (int.TryParse(raw, out int value) && value >= min && value <= max) onChanged(value);
        };
        row.AddChild(field, "field");

        var hintEl = MakeLabel(hint, 0, titleHeight, width, HintFont);
        var hintH = hintEl.CalculatedSize().Y;
        hintEl.Set<SizeTrait>(new TVVector(width, hintH));
        row.AddChild(hintEl, "hint");
        row.Set<SizeTrait>(new TVVector(width, titleHeight + hintH));
        return row;
    }

    /// <summary>
    /// Any unrecognised key reads as Off.
    /// </summary>
    static string FormatChromaKey(string mode) => mode switch
    {
        "green" => "Green (#00B140)",
        "magenta" => "Magenta (#FF00FF)",
        "viz" => "Visualiser",
        _ => "Off",
    };

    static string FormatThemeMode(string mode) => mode switch
    {
        "dark" => "Dark",
        "light" => "Light",
        _ => "Auto",
    };

    /// <summary>
    /// Any unrecognised mode reads as the baked caption.
    /// </summary>
    static string FormatWaveformRenderMode(string mode) => mode switch
    {
        "geometrybaked" => "Geometry (baked)",
        "geometry" => "Geometry (live)",
        _ => "Geometry (baked)",
    };

    /// <summary>Maps the slider's 0–1 position onto the display-scale range.</summary>
    static float ScaleFromSlider(float normalized) => MinScale + normalized * (MaxScale - MinScale);

    /// <summary>
    /// Math.Round rounds halves to even by default. 1.125 shows as 112%, not 113%.
    /// </summary>
    static string FormatPercent(float scale) => $"{System.Math.Round(scale * 100f)}%";

    internal static TVFont Body => BodyFont;

    internal static float RowWidth => DefaultRowWidth;

    internal static Element CycleRow(string label, string hint, string[] choices, Func<string, string> formatChoice, string initialValue,
        Action<string> onChanged)
        => MakeCycleRow(label, hint, choices, formatChoice, initialValue, onChanged, DefaultRowWidth);

    /// <summary>
    /// Rows built through the overloads without a width are always DefaultRowWidth wide, whatever
    /// width the page was given.
    /// </summary>
    internal static Element ToggleRow(string label, string hint, bool initialValue, Action<bool> onChanged)
        => MakeToggleRow(label, hint, initialValue, onChanged, true, DefaultRowWidth);

    internal static Element NumberRow(string label, string hint, int initialValue, int min, int max, Action<int> onChanged)
        => MakeNumberRow(label, hint, initialValue, min, max, onChanged, DefaultRowWidth);

    /// <summary>
    /// These take the page's width, for tabs built elsewhere whose rows should rewrap with the
    /// modal.
    /// </summary>
    internal static Element ToggleRow(string label, string hint, bool initialValue, Action<bool> onChanged, float width)
        => MakeToggleRow(label, hint, initialValue, onChanged, true, width);

    internal static Element NumberRow(string label, string hint, int initialValue, int min, int max, Action<int> onChanged, float width)
        => MakeNumberRow(label, hint, initialValue, min, max, onChanged, width);

    internal static TVFont Hinted => HintFont;

    /// <summary>A hint label sized to its wrapped text at <paramref name="width"/>.</summary>
    internal static TextElement Hint(string text, float width)
    {
        var hint = MakeLabel(text, 0, 0, width, HintFont);
        hint.Set<SizeTrait>(new TVVector(width, hint.CalculatedSize().Y));
        return hint;
    }

    static TextElement MakeLabel(string text, float x, float y, float width, TVFont font)
    {
        var label = new TextElement();
        label.Set<PositionTrait>(new TVVector(x, y));
        // A placeholder height of one row. Callers that need wrapped text measure CalculatedSize
        // after this and set the real height.
        label.Set<SizeTrait>(new TVVector(width, LabelRowHeight));
        label.Set<FontTrait>(font);
        // Given as a function, so the colour is read from the theme when it is evaluated rather
        // than fixed when the label is built.
        label.Set<ForegroundColorTrait>(new TVColor(() => LabelText));
        label.Set<TextTrait>(new TVText(text));
        return label;
    }

    /// <summary>Every tab's stack — at the page's width, with its 12px children
    /// gap — built the same way so a new tab can't drift from the others.</summary>
    internal static VerticalStackElement MakeTab(float width = DefaultRowWidth)
    {
        var tab = new VerticalStackElement { Spacing = RowGap };
        // Built at the page's width, so its rows' hints wrap to that width.
        tab.Set<SizeTrait>(new TVVector(width, 0));
        return tab;
    }
}
