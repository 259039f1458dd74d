/*
 * Shows one channel's device chain as a scrollable strip of cards inside a dockable modal window,
 * with each card carrying knobs, sliders, toggles or choice buttons for the device's exposed
 * parameters. The constructor builds the chrome and the first set of cards. The host then calls
 * Update every frame, and that call runs Layout, the pcm dot, the card meters, the lookahead poll,
 * the live automation lamps and the cost badges. After each edit the host calls OnModelChanged,
 * which picks between a full RebuildEntries, a cheap SyncValues, a label refresh or a wire
 * re-sync. Edits made from this view go through the EditHistory, so they can be undone. The cards
 * are tracked in three parallel lists indexed by position: chain devices first, then the add
 * entry, then the sends entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Models;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Selbevex.Core;
using Selbevex.Core.Midi;
using Selbevex.Audio;
using RalriTor.Data;

namespace RalriTor;

/// <summary>
/// One channel's effect stack as its own draggable, resizable window: a horizontal strip of device entries
/// left to right (a move drag reorders the chain and rewires through the default flow; the header's Wires
/// toggle overlays the module editor's wiring controls — ports, drags, scaler hit areas).
/// </summary>
public class StackPanelView
{
    /// <summary>
    /// Height of the top band that holds the swatch, the Wires toggle and the key-source button.
    /// The entry strip and every entry below it start at this y.
    /// </summary>
    private const int HeaderHeight = 22;
    private const int EntryTitleHeight = 18;
    private const float PcmDotSize = 7f;
    private FilledRectangleElement pcmDot;
    private const int StackDefaultMinHeight = 320;
    private const int CostStripHeight = 14;
    /// <summary>
    /// One control cell's footprint. BuildDeviceEntry divides the usable strip height by CellHeight
    /// to get rows per column, and divides the usable width by CellWidth to get the column cap.
    /// </summary>
    private const int CellWidth = 64;
    private const int CellHeight = 62;
    private const int CellKnobTop = 8;
    private const int ScrollbarHeight = 10;
    /// <summary>
    /// Port dots are 8px squares stacked 13px apart, so the nth input sits at ContentTop + 4 + n ×
    /// 13 on its entry.
    /// </summary>
    private const int PortDotSize = 8;
    private const int PortDotSpacing = 13;
    /// <summary>
    /// Room kept at the strip's right edge for the bus panel while wires are shown. It is added to
    /// the scrollable content width and taken out of each entry's maximum width.
    /// </summary>
    private const int EndpointPanelWidth = 30;
    /// <summary>
    /// Gap between neighboring entries. The wires view uses the wider gap, which leaves open space
    /// between cards where the wire layer draws.
    /// </summary>
    private const int NormalEntryGap = 8;
    private const int WiresEntryGap = 48;

    private readonly WindowElement window;
    private readonly SequencerModel model;
    private readonly EditHistory history;
    private readonly TVFont fontMain;
    private readonly TVFont fontSmall;
    private Channel channel;
    private readonly Action closeStack;
    private readonly Action<Guid> openDeviceEditor;
    private readonly Action<Guid> openDeviceUi;
    private readonly Song song;
    private ModalWindowElement modal;
    private bool closedByHost;
    private readonly FilledRectangleElement panel;
    private readonly FilledRectangleElement header;
    private readonly FilledRectangleElement entryStrip;
    private readonly NodeWireLayerElement wireLayer;
    private readonly HorizontalScrollbarElement scrollbar;
    private readonly ToggleSwitchElement wiresToggle;
    private const float LaneSpanBeats = 16f; // a new lane's length in beats
    private float scrollX;
    /// <summary>
    /// Raised while code sets a knob or slider value itself. The control's OnValueChanged checks
    /// it, so a programmatic sync never writes the value back into the history.
    /// </summary>
    private bool syncing;
    private bool wiresVisible;
    /// <summary>
    /// Set by the modal's close button. Update acts on it on the next frame and then clears it, so
    /// teardown happens outside the modal's own event.
    /// </summary>
    private bool closeRequested;
    /// <summary>
    /// The list most recently handed to wireLayer.Wires. SyncOverlayWires checks it by reference to
    /// tell whether its cached views are still the ones the layer shows.
    /// </summary>
    private List<NodeWireView> builtWires;
    private FilledRectangleElement notesPanel;
    private FilledRectangleElement busPanel;
    private FruitPopupMenu addPopup;
    private FruitPopupMenu keySourcePopup;
    private TextElement keySourceButtonLabel;
    /// <summary>
    /// A port-dot drag is in progress. wireAnchor is the dot the drag started from, and both are
    /// cleared on release.
    /// </summary>
    private bool wireDragging;
    private PortDot wireAnchor;
    /// <summary>
    /// reorderArmed is set by a press on a title strip, and reordering only turns on once the
    /// pointer moves ReorderThreshold px sideways. reorderGrabDx is where the entry was grabbed
    /// relative to its left edge. reorderContentX is the dragged entry's left edge in
    /// scroll-independent content coordinates.
    /// </summary>
    private bool reordering;
    private float reorderGrabDx;
    private float reorderContentX;
    private bool reorderArmed;
    private float reorderPressX;
    private const float ReorderThreshold = 4f;
    // The lookahead card line's ~1/sec poll: the stack repaints only when a card's line changes.
    private long lookaheadCheckedAtMs;
    private LookaheadReport lookaheadShown;
    private const int ChoiceMenuPadding = 56;
    /// <summary>
    /// Set first thing in Close. OnListenGrantsChanged uses it to skip rebuilding during teardown,
    /// and HandleContentRehosted uses it to tell a host-initiated close from this object's own.
    /// </summary>
    private bool closing;
    // The pcm dot's last painted color, so an unchanged color is not set again every frame.
    private FilledRectangleElement pcmDotShownOn;
    private Color pcmDotShown;
    private FruitPopupMenu sendPopup;

    /// <summary>
    /// Parallel per-entry lists, always appended together: the entry's root element, its laid-out
    /// width, and the device id (null for the add and sends entries). Index i below
    /// channel.Chain.Count is chain position i.
    /// </summary>
    private readonly List<FilledRectangleElement> entryRoots = [];
    private readonly List<float> entryWidths = [];
    private readonly List<Guid?> entryDeviceIds = [];
    /// <summary>
    /// One Read/Apply pair per visible control, re-applied by SyncValues so widgets follow model
    /// values changed elsewhere (undo, presets, other views).
    /// </summary>
    private readonly List<BoundControl> boundControls = [];
    /// <summary>
    /// Cost readouts keyed by device id. They are only filled when the pipeline-cost preference is
    /// on, and UpdateModuleCostBadges writes into them each frame.
    /// </summary>
    private readonly Dictionary<Guid, TextElement> costTexts = new();
    private float stripWidth = 100f;
    private float stripHeight = 100f;
    private readonly List<PortDot> portDots = [];
    /// <summary>
    /// Owns each wire's clickable scaler hit area and the single scaler popover.
    /// </summary>
    private readonly WireScalerController scaler = new();
    /// <summary>
    /// Scratch list reused by PositionEntries on every call for the visual order of entries.
    /// </summary>
    private readonly List<int> entryOrder = [];
    /// <summary>
    /// Lookup from (device id, port id, direction) to a built dot, refilled and emptied within each
    /// SyncOverlayWires call. The notes and bus endpoint dots have a null device id.
    /// </summary>
    private readonly Dictionary<(Guid? DeviceId, string PortId, bool IsInput), PortDot> dotIndex = new();
    /// <summary>
    /// Per-device badge state that CpuCostBadge.Update carries from frame to frame, for example for
    /// peak display.
    /// </summary>
    private readonly Dictionary<Guid, CpuCostBadgeState> costShown = new();
    /// <summary>
    /// -1 means no entry is being dragged. reorderPreview is the slot the dragged entry would land
    /// in.
    /// </summary>
    private int reorderFrom = -1;
    private int reorderPreview = -1;
    private readonly List<LiveBinding> liveBindings = [];
    private readonly MeterStack cardMeters = new MeterStack();
    /// <summary>
    /// Face signatures captured at the last rebuild for devices whose card follows their built-in
    /// card filter. FaceFollowsSettingsChanged compares them against a fresh signature.
    /// </summary>
    private readonly Dictionary<Guid, string> followingFaces = new();

    private static readonly Color EntryBorder = new(76, 76, 94);
    private static readonly Color BypassBadgeText = new(230, 130, 130);
    private static readonly Color UpgradeBadgeText = new(235, 180, 90);
    private static readonly Color ToggleOnFill = new(196, 168, 60);
    private static readonly TVFillRoundedColor ToggleOnRoundedFill = new(ToggleOnFill, 0, EntryBorder, 1);
    private static readonly Color OutputDotColor = new(140, 165, 235); // periwinkle — receivers are sinks

    /// <summary>The strip's height above the content: the title, plus the cost strip when shown.</summary>
    private static int ContentTop => EntryTitleHeight + (UserPreferences.ShowPipelineCost ? CostStripHeight : 0);

    /// <summary>
    /// A faint translucent white pill drawn behind universal controls (Mix, Voices), so they read
    /// apart from the device's own parameters.
    /// </summary>
    private static TVFillRoundedColor UniversalCellFill =>
        new TVFillRoundedColor(new Color(255, 255, 255, 14), 4, new Color(255, 255, 255, 26), 1);

    /// <summary>
    /// The symbol font at the small UI size, used for the close glyph of the wire scaler popover.
    /// </summary>
    private static TVFont IconFont => new TVFont
    {
        Family = GustUI.Resources.StaticResources.Theme.SymbolFont.Family,
        Size = GustUI.Resources.StaticResources.Theme.UiFontSmall.Size,
        Border = 0,
    };

    // Chrome colors resolve through the live theme, so theme switches recolor on the next repaint.
    private static Color PanelFill => GustUI.Resources.StaticResources.Theme.SurfaceBackdrop;
    private static Color HeaderFill => GustUI.Resources.StaticResources.Theme.SurfaceHeader;
    private static Color HeaderFillTop => GustUI.Resources.StaticResources.Theme.SurfaceRaised;
    private static Color EntryFill => GustUI.Resources.StaticResources.Theme.SurfacePanel;
    private static Color EntryTitleFill => GustUI.Resources.StaticResources.Theme.SurfaceRaised;
    private static Color TextColor => GustUI.Resources.StaticResources.Theme.BodyText;
    private static Color DimText => GustUI.Resources.StaticResources.Theme.SecondaryText;
    private static Color ControlAccent => GustUI.Resources.StaticResources.Theme.AccentSelection;
    /// <summary>The color a control signals in while automation is live-driving it.</summary>
    private static Color LiveAccent => GustUI.Resources.StaticResources.Theme.AccentLiveAutomation;
    private static Color ToggleOffFill => GustUI.Resources.StaticResources.Theme.NeutralBase;
    /// <summary>
    /// Built from lambdas, unlike the static on-fill, so the off face follows theme changes as
    /// well.
    /// </summary>
    private static TVFillRoundedColor ToggleOffRoundedFill => new TVFillRoundedColor(() => ToggleOffFill, 0, () => EntryBorder, 1);
    private static Color InputDotColor => GustUI.Resources.StaticResources.Theme.AccentModPositive;

    /// <summary>
    /// Builds the modal, header and entry strip, then the first cards. stripHeight is still its 100
    /// default here, so the first Layout usually sees a height change and rebuilds the cards at the
    /// real size.
    /// </summary>
    public StackPanelView(WindowElement window, SequencerModel model, EditHistory history, TVFont fontMain, TVFont fontSmall,
        Channel channel, Action closeStack, Action<Guid> openDeviceEditor, Action<Guid> openDeviceUi)
    {
        this.window = window;
        this.model = model;
        this.history = history;
        this.fontMain = fontMain;
        this.fontSmall = fontSmall;
        this.channel = channel;
        this.closeStack = closeStack;
        this.openDeviceEditor = openDeviceEditor;
        this.openDeviceUi = openDeviceUi;
        // Captured once. SetChannel later swaps the channel, but the song stays the one the model
        // held at construction.
        song = model.Song;

        panel = new FilledRectangleElement(0, 0, 100, 100, new TVFillSolidColor(() => PanelFill), 1,
            () => GustUI.Resources.StaticResources.Theme.SurfaceBorder);
        Vector2 rootSize = GustUI.Resources.StaticResources.RootWindow.GetSize().AsXna;
        // Initial size is min(1000, 85% of root width) by max(320, 40% of root height). A 1600×900
        // root gives 1000×360.
        modal = new ModalWindowElement("Stack — " + DisplayChannelName(), panel, null, null,
            new TVVector(Math.Min(1000f, rootSize.X * 0.85f), Math.Max(320f, rootSize.Y * 0.4f)),
            false, true, true, new Vector2(560f, 240f), false, true);
        modal.Set<BackgroundFillTrait>(new TVFillSolidColor(() => GustUI.Resources.StaticResources.Theme.SurfaceBackdrop));
        // The close button only raises a flag. Update performs the close and calls closeStack on
        // the next frame.
        modal.OnCloseRequested = () => closeRequested = true;
        // When the window's content moves to another host modal (for example on docking), the
        // handler swaps the modal reference. A null host means the content was closed.
        modal.OnContentRehosted = HandleContentRehosted;
        modal.Tabable = true;
        modal.BottomInset = 24;
        window.AddChild(modal, "stack-modal");
        modal.DockTo(DockSide.Bottom);

        header = new FilledRectangleElement(0, 0, 100, HeaderHeight,
            new TVFillSimpleGradient(() => HeaderFillTop, () => HeaderFill, Direction.Vertical));
        panel.AddChild(header, "stack-header");
        // -1 when there is no song or the channel is not in it. The swatch is then skipped,
        // because RowColors is indexed by channel position.
        int channelIndex = song != null ? song.Channels.IndexOf(channel) : -1;
        if (channelIndex >= 0)
        {
            var swatch = new FilledRectangleElement(6, 7, 8, 8, new TVFillSolidColor(model.RowColors[channelIndex]));
            header.AddChild(swatch, "swatch");
        }
        var wiresLabel = MakeText("Wires", fontSmall, new TVColor(() => TextColor), 40f);
        wiresLabel.ElementTrait<PositionTrait>().Set(new TVVector(20f, 4f));
        header.AddChild(wiresLabel, "wires-label");
        wiresToggle = new ToggleSwitchElement { OnColorSource = () => ControlAccent, OffColorSource = () => ToggleOffFill };
        wiresToggle.ElementTrait<PositionTrait>().Set(new TVVector(62f, 5f));
        wiresToggle.ElementTrait<SizeTrait>().Set(new TVVector(30f, 14f));
        wiresToggle.Value = wiresVisible;
        // Ports, endpoint panels, entry gaps and cell offsets are all decided at build time, so
        // flipping the overlay needs a full rebuild.
        wiresToggle.OnValueChanged = v =>
        {
            wiresVisible = v;
            RebuildEntries();
        };
        header.AddChild(wiresToggle, "wires-toggle");
        TooltipElement.Attach(wiresToggle, "Show the chain's wiring (ports, drags, scalers — the module editor's rules)");

        // The cross-channel sidechain key-source dropdown.
        var keySourceButton = new FilledRectangleElement(102, 3, 130, 16, ToggleOffRoundedFill);
        // The label text is computed once here. OnModelChanged rewrites it when a
        // SetChannelKeySourceEdit arrives.
        keySourceButtonLabel = MakeText(KeySourceLabelText(), fontSmall, new TVColor(() => TextColor), 130f);
        keySourceButtonLabel.ElementTrait<PositionTrait>().Set(new TVVector(0f, 0f));
        keySourceButtonLabel.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
        keySourceButton.AddChild(keySourceButtonLabel, "label");
        keySourceButton.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(args =>
            OpenKeySourcePopup(new Vector2(args.MouseState.X, args.MouseState.Y))));
        header.AddChild(keySourceButton, "key-source");
        TooltipElement.Attach(keySourceButton, "Cross-channel sidechain key: which channel's audio (after its effects, before its fader) this channel's unwired Sidechain/Compressor key inputs duck off of");

        entryStrip = new FilledRectangleElement(0, HeaderHeight, 100, 100, new TVFillSolidColor(() => PanelFill));
        // Entries scrolled past either edge are clipped by the strip instead of drawing over the
        // header or scrollbar.
        entryStrip.ClipChildren = true;
        panel.AddChild(entryStrip, "stack-entries");
        wireLayer = new NodeWireLayerElement();
        wireLayer.ElementTrait<PositionTrait>().Set(new TVVector(0f, 0f));
        entryStrip.AddChild(wireLayer, "stack-wires");
        scrollbar = new HorizontalScrollbarElement();
        scrollbar.ElementTrait<PositionTrait>().Set(new TVVector(0f, 0f));
        scrollbar.ElementTrait<SizeTrait>().Set(new TVVector(100f, 10f));
        // The scrollbar only clamps at zero here. PositionEntries clamps the upper end against the
        // content width.
        scrollbar.OnUserScroll = pos =>
        {
            scrollX = Math.Max(0f, pos);
            PositionEntries();
        };
        panel.AddChild(scrollbar, "stack-scroll");
        // Unsubscribed in Close. Until then, any listen-grant change rebuilds this stack's badges.
        ListenSessions.Current.Changed += OnListenGrantsChanged;
        BuildEntries();
    }

    private void OnListenGrantsChanged()
    {
        // A grant changed: rebuild this stack's badges while it is shown.
        if (closing || modal == null) return;
        RebuildEntries();
    }

    /// <summary>
    /// The null check covers calls after Close, which sets modal to null.
    /// </summary>
    internal void RaiseWithoutActivating() => modal?.RaiseWithoutActivating();

    /// <summary>The channel currently showing in this stack (<see cref="SetChannel"/> adopts others).</summary>
    internal Channel ShownChannel => channel;

    /// <summary>Adopt a new channel WITHOUT creating a stack: retitle the window, rebuild the chain.</summary>
    public void SetChannel(Channel next)
    {
        // A null channel or the same channel is ignored, so re-selecting the shown channel does
        // not rebuild.
        if (next == null || ReferenceEquals(next, channel)) return;
        channel = next;
        if (modal != null && panel != null)
        {
            modal.RetitleContent(panel, "Stack — " + DisplayChannelName());
        }
        RebuildEntries();
    }

    /// <summary>The exposed-port signature of a device whose face follows its built-in card filter, or null.</summary>
    private string FollowingFace(ChainDevice device)
    {
        if (device.SourceDefinitionId is not Guid sourceId || device.PanelFaceEdited
            || BuiltInEffects.Find(sourceId)?.CardFilter == null) return null;
        return string.Join(",", ModuleRegistry.PanelParamPorts(device, ModuleLibrary.AllDefinitions(song), false)
            .Select(p => p.Component.Id.ToString("N") + "/" + p.PortId));
    }

    /// <summary>
    /// True only when the device still exists and its current signature differs from the one stored
    /// at the last rebuild. An untracked or removed device yields false.
    /// </summary>
    private bool FaceFollowsSettingsChanged(Guid? deviceId)
    {
        if (deviceId is not Guid id || !followingFaces.TryGetValue(id, out string shownFace)) return false;
        var device = channel.Chain.FirstOrDefault(d => d.Id == id);
        return device != null && FollowingFace(device) != shownFace;
    }

    /// <summary>
    /// Scans every channel's report from the renderer and returns the first one for this channel,
    /// or null when there is no renderer or no matching report.
    /// </summary>
    private LookaheadReport ChannelLookahead()
    {
        var renderer = SongRepository.Renderer;
        if (renderer == null) return null;
        foreach (var (channelId, _, report) in renderer.LookaheadReports())
        {
            if (channelId == channel.Id) return report;
        }
        return null;
    }

    /// <summary>
    /// Polled from Update, but the work runs at most once per 1000 ms of TickCount64. When the
    /// chain declares no latency, the shown report is dropped without a rebuild. Otherwise a report
    /// that differs from the shown one (by !=) rebuilds the cards so their lookahead lines reflect
    /// it.
    /// </summary>
    private void RefreshLookaheadLines()
    {
        long now = Environment.TickCount64;
        if (now - lookaheadCheckedAtMs < 1000L) return;
        lookaheadCheckedAtMs = now;
        if (!LookaheadModules.ChainDeclaresLatency(channel, song?.ModuleDefinitions, 44100))
        {
            lookaheadShown = null;
            return;
        }
        var report = ChannelLookahead();
        if (report != lookaheadShown)
        {
            bool bothEmpty = lookaheadShown == null && report == null;
            lookaheadShown = report;
            if (!bothEmpty) RebuildEntries();
        }
    }

    /// <summary>
    /// Face signatures are captured before anything else, so later FaceFollowsSettingsChanged
    /// checks compare against this build. Open popups, the scaler popover and the presets menu are
    /// closed, and all old elements are killed. Every per-entry list, binding, meter, cost state
    /// and dot is cleared so indices start fresh. Any in-progress reorder is cancelled. Only then
    /// are entries built and positioned.
    /// </summary>
    public void RebuildEntries()
    {
        followingFaces.Clear();
        foreach (var device in channel.Chain)
        {
            string face = FollowingFace(device);
            if (face != null) followingFaces[device.Id] = face;
        }
        CloseScalerPopover();
        CloseAddPopup();
        CloseSendPopup();
        CloseKeySourcePopup();
        DevicePresets.Close();
        foreach (var root in entryRoots) root.Kill();
        notesPanel?.Kill();
        notesPanel = null;
        busPanel?.Kill();
        busPanel = null;
        scaler.ClearHits();
        entryRoots.Clear();
        entryWidths.Clear();
        entryDeviceIds.Clear();
        boundControls.Clear();
        liveBindings.Clear();
        cardMeters.Clear();
        costTexts.Clear();
        costShown.Clear();
        // Nulling the dot makes SyncPcmDot a no-op until a generator entry builds a new one.
        pcmDot = null;
        portDots.Clear();
        // An empty layer list plus a null builtWires makes the next SyncOverlayWires build fresh
        // views instead of reusing stale ones.
        wireLayer.Wires = [];
        builtWires = null;
        reordering = false;
        reorderArmed = false;
        reorderFrom = -1;
        BuildEntries();
        PositionEntries();
    }

    // ------------------------------------------------------------------------- Entries

    private void BuildEntries()
    {
        for (int i = 0; i < channel.Chain.Count; i++) BuildDeviceEntry(channel.Chain[i], i);
        BuildPlusEntry();
        BuildSendsEntry();
        if (wiresVisible)
        {
            BuildEndpointPanels();
            // Each wire gets its hit area here. SyncOverlayWires later places the hit area at the
            // wire's current endpoints.
            foreach (var wire in channel.Wires) EnsureScalerHit(wire);
        }
    }

    /// <summary>
    /// Sizes the card from the window before building it. For example, stripHeight 300 with no cost
    /// strip gives perColumn 272 and 4 rows. With stripWidth 800, no wires and no meters,
    /// maxEntryWidth is 776 and maxColumns is 11. Ten specs then need 3 columns and the card is 202
    /// wide. If only 2 columns fit, 10 &gt; 8 wraps, so one column shows 4 controls and the second
    /// column's last slot holds "+6 more", giving a card 152 wide.
    /// </summary>
    private void BuildDeviceEntry(ChainDevice device, int index)
    {
        var specs = FaceSpecs(device);
        bool showCost = UserPreferences.ShowPipelineCost;
        // Vertical capacity: the resizable window's height bounds the rows per column.
        float perColumn = Math.Max(CellHeight, stripHeight - ContentTop - 10);
        int rowsPerColumn = Math.Max(1, (int)(perColumn / CellHeight));
        int chromeWidth = wiresVisible ? 34 : 10;
        var meters = CardMetersFor(device);
        // Meter bays add their combined width plus a 4px gap. Without marked meters the term is 0.
        int metersWidth = meters.Count == 0 ? 0 : (int)MeterStack.BayWidth(meters.Select(m => m.descriptor)) + 4;
        // Horizontal capacity: the window's width bounds the columns per entry.
        float maxEntryWidth = Math.Max(152f, stripWidth - EntriesLeft - EntryGap - (wiresVisible ? EndpointPanelWidth : 0) - 8f);
        int maxColumns = Math.Max(1, (int)((maxEntryWidth - chromeWidth - metersWidth) / CellWidth));
        int columns = Math.Clamp((specs.Count + rowsPerColumn - 1) / rowsPerColumn, 1, maxColumns);
        bool wrapped = specs.Count > rowsPerColumn * columns;            // the FINAL cell holds "+N more"
        bool reserveMore = wrapped && columns > 1;
        if (reserveMore) columns--;                                      // last cell holds the hint
        // The wrap hint's reserved column counts toward width. The 152 floor keeps short cards
        // wide enough for their title buttons.
        float width = Math.Max(152, (reserveMore ? columns + 1 : columns) * CellWidth + chromeWidth + metersWidth);
        var entry = new FilledRectangleElement(0, 4, (int)width, (int)(stripHeight - 8f),
            new TVFillRoundedColor(() => EntryFill, 0, () => EntryBorder, 1));
        entryStrip.AddChild(entry, $"stack-entry-{index}");

        // Category tab: a 3px strip down the entry's left edge in the device's category hue.
        var tab = new FilledRectangleElement(0, 0, 3, (int)(stripHeight - 8f),
            new TVFillSolidColor(DeviceCategory.TabColor(device)));
        entry.AddChild(tab, "category-tab");
        var titleStrip = new FilledRectangleElement(3, 3, (int)width - 6, EntryTitleHeight - 3,
            new TVFillSolidColor(() => EntryTitleFill));
        entry.AddChild(titleStrip, "title");

        // The pcm dot shows on the channel's generator title while its pcm state applies.
        bool paintsPcmDot = device.Kind == ChainDeviceKind.Generator
            && PatternCacheChecksum.GeneratorDevice(channel)?.Id == device.Id
            && GeneratorPcmState.Applies(channel);
        float titlePad = 5f;
        if (paintsPcmDot)
        {
            var dot = new FilledRectangleElement(0, 0, (int)PcmDotSize, (int)PcmDotSize,
                new TVFillRoundedColor(Color.Transparent, 3));
            dot.ElementTrait<PositionTrait>().Set(new TVVector(5f, 4f));
            titleStrip.AddChild(dot, "pcm-dot");
            pcmDot = dot;
            titlePad = 17f;
            // Paints the fresh dot at once. pcmDotShownOn still refers to the old dot, so the
            // reference check lets the paint through.
            SyncPcmDot();
        }
        string name = ModuleRegistry.DeviceDisplayName(device, song?.ModuleDefinitions);
        // The last 84 px of the title strip hold the preset, edit, device-UI and remove buttons
        // placed at width-84, -64, -44 and -20.
        float titleWidth = width - 84 - titlePad - 2; // room for the title-strip buttons
        string displayName = TruncateToWidth(name, fontSmall, titleWidth);
        var title = MakeText(displayName, fontSmall, new TVColor(() => TextColor), titleWidth);
        title.ElementTrait<PositionTrait>().Set(new TVVector(titlePad, 1));
        titleStrip.AddChild(title, "text");
        // When the title had to be shortened, the tooltip leads with the full name.
        TooltipElement.Attach(titleStrip, (displayName != name ? name + ". " : "") + "Drag the name to reorder the chain, right-click for its store options");
        BuildDeviceMenu(titleStrip, device);

        if (showCost)
        {
            var costStrip = new FilledRectangleElement(3, EntryTitleHeight, (int)width - 6, CostStripHeight,
                new TVFillSolidColor(() => EntryFill));
            entry.AddChild(costStrip, "cost");
            var costText = MakeText("", fontSmall, new TVColor(() => DimText), width - 10);
            costText.ElementTrait<PositionTrait>().Set(new TVVector(5, 0));
            costText.WordWrap = false;
            costStrip.AddChild(costText, "cost-text");
            costTexts[device.Id] = costText;
        }

        // Loop-local copies for the drag and button closures, so they keep this entry's index and
        // id after later rebuilds.
        int entryIndex = index;
        var deviceId = device.Id;
        // Press only arms the drag and records where the entry was grabbed. A plain click without
        // movement never starts a reorder.
        titleStrip.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            reordering = false;
            reorderArmed = true;
            reorderFrom = entryIndex;
            reorderPreview = entryIndex;
            reorderPressX = args.MouseState.X;
            reorderGrabDx = args.MouseState.X - entry.GetActualXnaPosition().X;
        }));
        // Only the entry that was pressed responds. Past the 4px threshold, capturing the pointer
        // keeps held and release events coming even once the pointer leaves the title. For
        // example, pointer x 500, strip x 100, grab offset 30 and scrollX 50 put the entry at
        // content x 420, and the preview slot is recomputed from that.
        titleStrip.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            if (reorderFrom != entryIndex) return;
            if (!reordering)
            {
                if (!reorderArmed || Math.Abs(args.MouseState.X - reorderPressX) < ReorderThreshold) return;
                reordering = true;
                reorderArmed = false;
                titleStrip.CapturePointer();
            }
            float stripX = entryStrip.GetActualXnaPosition().X;
            reorderContentX = args.MouseState.X - stripX - reorderGrabDx + scrollX;
            reorderPreview = PreviewIndexFor(reorderContentX, entryIndex);
            PositionEntries();
        }));
        // On release with a changed slot, one ReorderChainDeviceEdit moves the device to the
        // preview index. OnModelChanged then falls through to a rebuild when the edit is
        // forwarded. A release without a move just snaps the entries back into place.
        titleStrip.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            reorderArmed = false;
            if (!reordering || reorderFrom != entryIndex) return;
            bool moved = reorderPreview != reorderFrom && reorderPreview >= 0;
            int target = reorderPreview;
            reordering = false;
            reorderFrom = -1;
            if (moved)
            {
                history.Do(new ReorderChainDeviceEdit(channel.Id, deviceId, target));
                history.BreakCoalescing();
                StatusBar.ShowTransient("Reordered the chain (default flow rewired)");
            }
            else PositionEntries();
        }));

        var buttonFill = ToggleOffRoundedFill;
        IconButton.Build(titleStrip, (int)width - 84, 2, 16, 14, UIFont.Icon(UIFont.Symbol.Ic_baseline_bookmark), () => TextColor, buttonFill,
            "presets", "Presets: apply a saved one, or save the current knob state as new",
            () =>
            {
                var mouse = GustUI.Resources.StaticResources.InputManager.CurrentMouseState;
                DevicePresets.OpenMenu(window, song, channel, device, history, new Vector2(mouse.X, mouse.Y), SyncValues);
            });
        // The edit button is only added when the device's graph may be opened. The other buttons
        // keep their fixed offsets either way.
        if (ModuleGate.For(device).CanOpenGraph)
        {
            IconButton.Build(titleStrip, (int)width - 64, 2, 16, 14, UIFont.Icon(UIFont.Symbol.Ic_baseline_edit), () => TextColor, buttonFill,
                "edit", "Edit this device (its own module editor)", () => openDeviceEditor?.Invoke(deviceId));
        }
        // Push into the device's custom UI panel.
        IconButton.Build(titleStrip, (int)width - 44, 2, 22, 14, UIFont.Icon(UIFont.Symbol.Ic_baseline_dashboard), () => ControlAccent, buttonFill,
            "device-ui", "Open this device's custom UI panel (design it in the UI Editor)", () => openDeviceUi?.Invoke(deviceId));
        IconButton.Build(titleStrip, (int)width - 20, 2, 16, 14, UIFont.Icon(UIFont.Symbol.Ic_baseline_clear), () => TextColor,
            new TVFillRoundedColor(new Color(70, 44, 48), 0, EntryBorder, 1),
            "remove", "Remove this device from the chain",
            () =>
            {
                // The closure may run after the device has left the chain (another view, undo), so
                // it re-checks before pushing the removal.
                if (ChainMath.DeviceById(channel.Chain, deviceId) == null) return;
                history.Do(new RemoveChainDeviceEdit(channel.Id, deviceId));
                StatusBar.ShowTransient("Removed device (Ctrl+Z undoes)");
            });

        // A device with a store badge shows the badge, and the author when it has a ref, in place
        // of its controls. The entry is registered and the method returns early, so no cells, lane
        // menus or meters are built. The cost strip above and the wire ports still are.
        string badge = SongModuleGate.BadgeFor(device);
        if (badge != null)
        {
            var label = MakeText(badge, fontSmall, new TVColor(BypassBadgeText), width - 12);
            label.WordWrap = false;
            label.ElementTrait<PositionTrait>().Set(new TVVector(6, ContentTop + 4));
            entry.AddChild(label, "store-badge");
            string tooltip = SongModuleGate.BadgeTooltipFor(device);
            if (tooltip != null) TooltipElement.Attach(label, tooltip);
            if (device.Ref != null)
            {
                var bypassed = device;
                label.AddTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => ModuleAboutModal.ShowFor(window, bypassed, bypassed.BypassReason)));
                TooltipElement.Attach(label, tooltip + "  Click for details.");
            }
            if (device.Ref != null)
            {
                var who = MakeText("by " + device.Ref.AuthorName, fontSmall, new TVColor(() => DimText), width - 12);
                who.WordWrap = false;
                who.ElementTrait<PositionTrait>().Set(new TVVector(6, ContentTop + 20));
                entry.AddChild(who, "store-badge-author");
            }
            if (wiresVisible) BuildDevicePorts(entry, device, width);
            entryRoots.Add(entry);
            entryWidths.Add(width);
            entryDeviceIds.Add(device.Id);
            return;
        }

        string listenBadge = SongModuleGate.ListenBadgeFor(device);
        // Chips at the card's bottom row need room below one row of cells: stripHeight ≥
        // ContentTop + CellHeight + 26, which is 106 with an 18 px content top.
        if (listenBadge != null && stripHeight >= ContentTop + CellHeight + 26)
        {
            var label = MakeText(listenBadge, fontSmall, new TVColor(() => DimText), width - 12);
            label.WordWrap = false;
            label.ElementTrait<PositionTrait>().Set(new TVVector(6, stripHeight - 8f - 15f));
            entry.AddChild(label, "store-listen-badge");
            TooltipElement.Attach(label, SongModuleGate.ListenBadgeTooltipFor(device) + "  Click for details.");
            var listened = device;
            label.AddTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => ModuleAboutModal.ShowFor(window, listened, "listen-only")));
        }

        // The upgrade chip: a newer version is offered for this module. Click → the upgrade modal.
        string upgradeBadge = SongModuleGate.UpgradeBadgeFor(device);
        if (upgradeBadge != null && stripHeight >= ContentTop + CellHeight + 26)
        {
            var label = MakeText(upgradeBadge, fontSmall, new TVColor(UpgradeBadgeText), width - 12);
            label.WordWrap = false;
            label.ElementTrait<PositionTrait>().Set(new TVVector(6, stripHeight - 8f - 15f));
            entry.AddChild(label, "store-upgrade-badge");
            TooltipElement.Attach(label, SongModuleGate.UpgradeTooltipFor(device) + "  Click for what it would change, and to upgrade or keep this version.");
            var badgeDeviceId = device.Id;
            label.AddTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => OfferUpgrade(badgeDeviceId)));
        }

        // The lookahead card line: only a card that declares latency shows it.
        var lookahead = LookaheadCardLine.For(device, song?.ModuleDefinitions, ChannelLookahead(), 44100);
        if (lookahead != null && stripHeight >= ContentTop + CellHeight + 26)
        {
            // Placed one row above the store chip when both exist — otherwise on the strip's bottom row.
            bool storeChipAbove = listenBadge != null || upgradeBadge != null;
            // The line sits 27 px above the card's bottom, or 15 px higher still when a listen or
            // upgrade chip takes the bottom row.
            var line = new FilledRectangleElement(6, (int)(stripHeight - 8f - 19f - (storeChipAbove ? 15 : 0)), (int)width - 12, 16, new TVFillSolidColor(Color.Transparent));
            entry.AddChild(line, "lookahead-badge");
            var lineText = MakeText(lookahead.Text, fontSmall,
                new TVColor(() => lookahead.Warning ? GustUI.Resources.StaticResources.Theme.AccentWarning : DimText),
                width - 12);
            lineText.WordWrap = false;
            line.AddChild(lineText, "lookahead-text");
            TooltipElement.Attach(line, lookahead.Tooltip);
        }

        // An empty face gets a hint instead of cells. The card still gets its title buttons,
        // meters and ports.
        if (specs.Count == 0)
        {
            var hint = MakeText("(no controls — edit the device)", fontSmall, new TVColor(() => DimText), width - 10);
            hint.ElementTrait<PositionTrait>().Set(new TVVector(6, ContentTop + 6));
            entry.AddChild(hint, "hint");
        }

        // Controls fill column by column (column-major), continuing in a further column when the window is
        // too short for all of them.
        float blockX = wiresVisible ? 18 : 6;
        float columnTop = ContentTop + 2;
        int shown = Math.Min(specs.Count, rowsPerColumn * columns);
        // In a single column the overflow hint has no spare column, so the last cell is given up
        // to hold it. With rows 4 and 10 specs, 3 controls show and the hint reads "+7 more".
        if (wrapped && !reserveMore) shown = Math.Max(0, shown - 1);
        for (int i = 0; i < shown; i++)
        {
            // Column-major placement: with 4 rows per column, spec 5 lands in column 1, row 1.
            int col = i / rowsPerColumn;
            int row = i % rowsPerColumn;
            BuildControlCell(entry, specs[i], blockX + col * CellWidth, columnTop + row * CellHeight);
        }
        if (shown < specs.Count)
        {
            var more = MakeText($"+{specs.Count - shown} more", fontSmall, new TVColor(() => DimText), 64);
            more.ElementTrait<PositionTrait>().Set(new TVVector(blockX + (reserveMore ? columns : columns - 1) * CellWidth - 2,
                ContentTop + 2 + (rowsPerColumn - 1) * CellHeight + EntryTitleHeight));
            entry.AddChild(more, "more");
            TooltipElement.Attach(more, $"{specs.Count - shown} more controls — open the device to reach them");
        }

        // The card meter bays sit at the entry's right edge, beside the control block.
        if (metersWidth > 0)
        {
            // The bay's right edge sits 4 px in from the card edge, or 16 px with wires so the
            // output dots stay clear. Its height covers the rows of cells, with a 24 px minimum.
            BuildCardMeters(entry, meters, width - metersWidth - (wiresVisible ? 16 : 4) + 2f, ContentTop + 4,
                Math.Max(24, rowsPerColumn * CellHeight - 10));
        }

        // Ports are built last, so they are added after every cell and meter on the card.
        if (wiresVisible) BuildDevicePorts(entry, device, width);

        entryRoots.Add(entry);
        entryWidths.Add(width);
        entryDeviceIds.Add(device.Id);
    }

    /// <summary>
    /// Pairs each component with the meters it declares, keeping only those whose (component id,
    /// meter mark) appears among the device's panel marks. A device with no marks gets an empty
    /// list without scanning its components.
    /// </summary>
    private List<(ModuleInstance instance, MeterDescriptor descriptor)> CardMetersFor(ChainDevice device)
    {
        var result = new List<(ModuleInstance instance, MeterDescriptor descriptor)>();
        var marks = ModuleRegistry.PanelMarks(device, ModuleLibrary.AllDefinitions(song));
        if (marks.Count == 0) return result;
        foreach (var component in device.Components)
            foreach (var descriptor in MeterStack.Declared(component))
                if (marks.Contains((component.Id, CardMeters.MarkFor(descriptor.Id))))
                    result.Add((component, descriptor));
        return result;
    }

    /// <summary>
    /// One transparent bay holds all meters. Meters are grouped by component, and each group is
    /// placed at a running x offset equal to the summed widths of the groups before it.
    /// </summary>
    private void BuildCardMeters(FilledRectangleElement entry, List<(ModuleInstance instance, MeterDescriptor descriptor)> meters, float x, float y, float height)
    {
        var bay = new FilledRectangleElement((int)x, (int)y, (int)MeterStack.BayWidth(meters.Select(m => m.descriptor)), (int)height, new TVFillSolidColor(Color.Transparent));
        entry.AddChild(bay, "card-meters");
        float offset = 0f;
        foreach (var group in meters.GroupBy(m => m.instance.Id))
        {
            var groupList = group.Select(m => m.descriptor).ToList();
            cardMeters.Build(bay, group.First().instance, groupList, offset, 0f, height, null);
            offset += MeterStack.BayWidth(groupList);
        }
        TooltipElement.Attach(bay, string.Join(", ", meters.Select(m => m.descriptor.Name)));
    }

    /// <summary>
    /// A fixed 40 px entry with a null device id. It follows the chain entries, so its index equals
    /// Chain.Count, outside the range PreviewIndexFor and reordering use.
    /// </summary>
    private void BuildPlusEntry()
    {
        var entry = new FilledRectangleElement(0, 4, 40, (int)(stripHeight - 8f), new TVFillSolidColor(Color.Transparent));
        entryStrip.AddChild(entry, "stack-entry-plus");
        AddCircle.Attach(entry, () => ControlAccent, () => PanelFill, "Add a device to this chain",
            args => OpenAddDevicePopup(new Vector2(args.MouseState.X, args.MouseState.Y)));
        entryRoots.Add(entry);
        entryWidths.Add(40);
        entryDeviceIds.Add(null);
    }

    // ------------------------------------------------------------------------- Controls

    private List<ControlSpec> FaceSpecs(ChainDevice device)
    {
        var specs = new List<ControlSpec>();
        var declaration = BuiltInEffects.For(device);
        var exposed = ModuleRegistry.PanelParamPorts(device, ModuleLibrary.AllDefinitions(song), PanelAdvancedView.IsAdvanced(device.Id));
        foreach (var panelExposed in exposed)
        {
            var innerPortId = ChainMath.ParamPortId(panelExposed.Component.Id, panelExposed.PortId);
            if (StackMath.PortIsWired(device.Id, innerPortId, channel.Wires)) continue; // the wire drives it now
            if (declaration != null)
            {
                var panelControl = declaration.Controls.FirstOrDefault(k => k.Name == panelExposed.Component.Name);
                if (panelControl != null && !EffectTemplate.IsShown(declaration, device, panelControl)) continue;
            }
            var spec = SpecFor(device, panelExposed);
            if (spec != null) specs.Add(spec);
        }
        Disambiguate(specs);
        // Universal controls lead every device's face: Mix on effects, Voices on generators.
        var universal = UniversalSpecs(device);
        specs.InsertRange(0, universal);
        return specs;
    }

    /// <summary>
    /// Effects get Mix and generators get Voices. Other device kinds get no universal control.
    /// </summary>
    private List<ControlSpec> UniversalSpecs(ChainDevice device)
    {
        var specs = new List<ControlSpec>();
        if (device.Kind == ChainDeviceKind.Effect) specs.Add(MixSpec(device));
        if (device.Kind == ChainDeviceKind.Generator) specs.Add(VoicesSpec(device));
        foreach (var universal in specs) universal.Universal = true;
        return specs;
    }

    /// <summary>
    /// The old mix is read at write time, so each knob step records the value it replaces. The
    /// device-level lane id lets Mix take an automation lane and show a live lamp.
    /// </summary>
    private ControlSpec MixSpec(ChainDevice device)
    {
        var deviceId = device.Id;
        return new ControlSpec
        {
            Label = "Mix", Desc = ModuleRegistry.DeviceMixPort, Style = "knob", Read = () => device.Mix,
            Write = v => history?.Do(new SetChainDeviceMixEdit(channel.Id, deviceId, device.Mix, v)),
            LaneModuleInstanceId = deviceId, LaneParamId = "device.mix",
        };
    }

    /// <summary>Generator poly voices — the device's own tail control.</summary>
    private ControlSpec VoicesSpec(ChainDevice device)
    {
        // Write rounds and clamps into 1..16: a knob value of 3.6 writes 4, and 20 writes 16. The
        // empty lane id makes RegisterLive and BuildLaneMenu skip this control, so Voices has no
        // lane menu or live lamp.
        var deviceId = device.Id;
        var voicesPort = new PortDescriptor
        {
            Id = "voices", Name = "Voices", Direction = PortDirection.InControl, Rate = PortRate.Control,
            Default = 1f, Min = 1f, Max = 16f, Kind = PortKind.Continuous,
        };
        return new ControlSpec
        {
            Label = "Voices", Desc = voicesPort, Style = "knob",
            Read = () => device.MaxVoices,
            Write = v => history?.Do(new SetChainDeviceMaxVoicesEdit(channel.Id, deviceId, device.MaxVoices, Math.Clamp((int)MathF.Round(v), 1, 16))),
            LaneModuleInstanceId = Guid.Empty, LaneParamId = null,
        };
    }

    /// <summary>Panel keys with clashing labels get the owning module's name as a prefix.</summary>
    private static void Disambiguate(List<ControlSpec> specs)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var spec in specs)
        {
            string label = spec.Label ?? "";
            counts[label] = counts.TryGetValue(label, out int seen) ? seen + 1 : 1;
        }
        foreach (var spec in specs)
        {
            if (counts.TryGetValue(spec.Label ?? "", out int count) && count > 1 && !string.IsNullOrWhiteSpace(spec.OwnerLabel))
                spec.Label = spec.OwnerLabel + " " + spec.Label;
        }
    }

    /// <summary>
    /// Control-type modules take their style from their type id. Other modules show a choice when
    /// the port is a Choice port with choices, and a knob otherwise. A toggle with exactly two
    /// display choices is shown as a choice.
    /// </summary>
    private ControlSpec SpecFor(ChainDevice device, ModuleRegistry.ExposedParam exposed)
    {
        var component = exposed.Component;
        var desc = exposed.Desc;
        string style = StackMath.IsControlType(component.ModuleTypeId)
            ? StyleFor(component.ModuleTypeId)
            : desc.Kind == PortKind.Choice && desc.Choices != null ? "choice" : "knob";
        // A 2-position switch reads and gestures as a choice.
        if (style == "toggle" && component.DisplayChoices.Count == 2) style = "choice";
        // A user module's exposed port id encodes an inner component and port. The spec reads and
        // writes that inner instance inside the song's definition through SetDefinitionParamEdit,
        // and gets no value scale. If the inner component cannot be found, null is returned and
        // FaceSpecs drops the control.
        if (ModuleRegistry.IsUserType(component.ModuleTypeId) && ChainMath.TryParseParamPortId(exposed.PortId, out Guid innerComponentId, out string innerPortId))
        {
            // A user module's exposed knob reads and writes its definition's inner instance.
            var definition = ModuleRegistry.FindDefinition(component.ModuleTypeId, song?.ModuleDefinitions);
            var inner = definition?.Components.Find(c => c.Id == innerComponentId);
            if (inner == null) return null;
            return new ControlSpec
            {
                Label = exposed.Label, OwnerLabel = exposed.OwnerLabel, Desc = desc,
                Style = StackMath.IsControlType(inner.ModuleTypeId) ? StyleFor(inner.ModuleTypeId) : style,
                Component = inner,
                Read = () => inner.Params.TryGetValue(innerPortId, out float v) ? v : desc.Default,
                Write = v => history?.Do(new SetDefinitionParamEdit(definition.Id, inner.Id, innerPortId,
                    inner.Params.TryGetValue(innerPortId, out float old) ? old : (float?)null, v)),
                LaneModuleInstanceId = component.Id, LaneParamId = exposed.PortId,
            };
        }
        return new ControlSpec
        {
            Label = exposed.Label, OwnerLabel = exposed.OwnerLabel, Desc = desc, Style = style, Component = component,
            Scale = ParamText.ScaleFor(component, desc, device.Components, device.Wires, ModuleLibrary.AllDefinitions(song)),
            Read = () => component.Params.TryGetValue(exposed.PortId, out float v) ? v : desc.Default,
            Write = v =>
            {
                if (history == null) return;
                // Old is null when the component had no stored value, meaning the control was
                // showing desc.Default.
                float? old = component.Params.TryGetValue(exposed.PortId, out float o) ? o : null;
                history.Do(new SetModuleParamEdit(channel.Id, component.Id, exposed.PortId, old, v, device.Id));
            },
            LaneModuleInstanceId = component.Id, LaneParamId = exposed.PortId,
        };
    }

    private static string StyleFor(string controlTypeId) => controlTypeId switch
    {
        "ctl.toggle" => "toggle",
        "ctl.slider" => "slider",
        "ctl.selector" => "choice",
        _ => "knob",
    };

    // ------------------------------------------------------------------------- Adding devices

    /// <summary>Appends one installed module to this channel's chain, when it may be instantiated.</summary>
    private void AddInstalledDevice(InstalledModuleEntry entry)
    {
        if (!ModuleLocks.MayInstantiate(entry)) return;
        ChainDevice device;
        try { device = InstalledModules.Current.CreateDevice(entry.Flc, null); }
        catch (Exception ex) when (ex is SealedPackageException or InvalidOperationException)
        { Toasts.Keep("Could not open " + entry.Name + ": " + ex.Message, ToastKind.Problem); return; }
        history.Do(new AddChainDeviceEdit(channel.Id, device, -1));
        history.BreakCoalescing();
        if (device.Ref != null)
        {
            SongModuleGate.RecordCredit(song, device.Ref);
        }
        StatusBar.ShowTransient("Added " + entry.Name + " v" + (device.Ref?.Version ?? entry.LatestCompatible) + " by " + entry.AuthorName);
    }

    /// <summary>The floating add-device popup, rebuilt on each open.</summary>
    private void OpenAddDevicePopup(Vector2 screenPos)
    {
        CloseAddPopup();
        var items = DevicePickerMenu.Build(song, AddDevice, AddDeviceFromDefinition, AddInstalledDevice);
        addPopup = new FruitPopupMenu(items, 190);
        var size = window.GetSize().AsXna;
        float menuX = Math.Min(screenPos.X, Math.Max(0, size.X - 420));
        addPopup.ElementTrait<PositionTrait>().Set(new TVVector(menuX, Math.Max(0, Math.Min(screenPos.Y, size.Y - 200))));
        window.AddChild(addPopup, "stack-add-popup");
    }

    /// <summary>Adds a generator/effect to this channel's chain (wired in by the default flow).</summary>
    private void AddDevice(ChainDevice device)
    {
        history.Do(new AddChainDeviceEdit(channel.Id, device, -1));
        history.BreakCoalescing();
        StatusBar.ShowTransient("Added " + ModuleRegistry.DeviceDisplayName(device, song?.ModuleDefinitions) + " — its 'e' opens the module editor");
    }

    /// <summary>Adds a library definition to this channel's chain, first making sure the song carries it.</summary>
    private void AddDeviceFromDefinition(ModuleDefinition definition)
    {
        ModuleLibrary.EnsureDefinitionInSong(song, definition, history);
        var device = ModuleRegistry.DeviceFromDefinition(definition);
        device.SourceDefinitionId = definition.Id;
        AddDevice(device);
    }

    private void CloseAddPopup()
    {
        addPopup?.Kill();
        addPopup = null;
    }

    // ----------------------------------------------------------------- Sidechain key source (cross-channel)

    /// <summary>Opens the key-source dropdown: "None" plus every other non-master channel.</summary>
    private void OpenKeySourcePopup(Vector2 screenPos)
    {
        CloseKeySourcePopup();
        if (song == null) return;
        var menu = new List<MenuItemModel>
        {
            new MenuItemModel { Text = "None", Action = _ => SetKeySource(null) },
        };
        foreach (var other in song.Channels)
        {
            if (other.Id == channel.Id || other.IsMaster) continue;
            var otherId = other.Id;
            menu.Add(new MenuItemModel { Text = NameForChannel(other), Action = _ => SetKeySource(otherId) });
        }
        keySourcePopup = new FruitPopupMenu(menu, 160);
        var size = window.GetSize().AsXna;
        float left = Math.Min(screenPos.X, Math.Max(0, size.X - 170));
        keySourcePopup.ElementTrait<PositionTrait>().Set(new TVVector(left, Math.Max(0, Math.Min(screenPos.Y, size.Y - 200))));
        window.AddChild(keySourcePopup, "stack-keysource-popup");
    }

    /// <summary>
    /// Passes the current key source as the old value so the edit can be undone, then closes the
    /// dropdown.
    /// </summary>
    private void SetKeySource(Guid? sourceChannelId)
    {
        history.Do(new SetChannelKeySourceEdit(channel.Id, channel.KeySourceChannelId, sourceChannelId));
        history.BreakCoalescing();
        CloseKeySourcePopup();
    }

    private void CloseKeySourcePopup()
    {
        keySourcePopup?.Kill();
        keySourcePopup = null;
    }

    /// <summary>The button's reading: the chosen source channel's name, or "none".</summary>
    private string KeySourceLabelText()
    {
        if (channel.KeySourceChannelId is not { } id || song == null) return "Key: none";
        var src = song.Channels.Find(c => c.Id == id);
        return "Key: " + (src is not null ? NameForChannel(src) : "none");
    }

    /// <summary>
    /// Uses the model's display name by channel index, and falls back to the channel's own name or
    /// "channel" when the index is outside ChannelNames.
    /// </summary>
    private string NameForChannel(Channel c)
    {
        int i = song != null ? song.Channels.IndexOf(c) : -1;
        if (i < 0 || i >= model.ChannelNames.Length)
            return !string.IsNullOrWhiteSpace(c.Name) ? c.Name : "channel";
        return model.ChannelNames[i];
    }

    // ------------------------------------------------------------------------- Wire overlay

    /// <summary>Notes (left edge) and bus (right edge) panels for the wires view — fixed endpoints, each
    /// with its own ports.</summary>
    private void BuildEndpointPanels()
    {
        notesPanel = new FilledRectangleElement(0, 4, 26, (int)(stripHeight - 8f),
            new TVFillSolidColor(() => HeaderFill), 1, EntryBorder);
        entryStrip.AddChild(notesPanel, "stack-notes");
        var nl = MakeText("N", fontSmall, new TVColor(() => DimText), 26);
        nl.ElementTrait<PositionTrait>().Set(new TVVector(0, 1));
        nl.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
        notesPanel.AddChild(nl, "label");
        TooltipElement.Attach(notesPanel, "The channel's notes source (pitch / gate / trigger)");
        for (int i = 0; i < ModuleRegistry.NotesPorts.Length; i++)
            MakeDot(null, ModuleRegistry.NotesPorts[i], false, notesPanel).Element.ElementTrait<PositionTrait>().Set(new TVVector(16, ContentTop + 2 + i * PortDotSpacing));
        int vuRow = ModuleRegistry.NotesPorts.Length;
        for (int i = 0; i < ModuleRegistry.VuPorts.Length; i++)
            MakeDot(null, ModuleRegistry.VuPorts[i], false, notesPanel).Element.ElementTrait<PositionTrait>().Set(new TVVector(16, ContentTop + 2 + (vuRow + i) * PortDotSpacing));
        busPanel = new FilledRectangleElement(0, 4, 26, (int)(stripHeight - 8f),
            new TVFillSolidColor(() => HeaderFill), 1, EntryBorder);
        entryStrip.AddChild(busPanel, "stack-bus");
        var bl = MakeText("B", fontSmall, new TVColor(() => DimText), 26);
        bl.ElementTrait<PositionTrait>().Set(new TVVector(0, 1));
        bl.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
        busPanel.AddChild(bl, "label");
        TooltipElement.Attach(busPanel, "The channel bus (stereo out)");
        for (int i = 0; i < ModuleRegistry.BusPorts.Length; i++)
            MakeDot(null, ModuleRegistry.BusPorts[i], true, busPanel).Element.ElementTrait<PositionTrait>().Set(new TVVector(2, ContentTop + 2 + i * PortDotSpacing));
    }

    /// <summary>A device's port dots: inputs down the left edge, outputs down the right.</summary>
    private void BuildDevicePorts(FilledRectangleElement entry, ChainDevice device, float width)
    {
        var descriptor = ModuleRegistry.DeviceDescriptor(device, song?.ModuleDefinitions);
        int inRow = 0, outRow = 0;
        foreach (var desc in descriptor.Ports)
        {
            bool isInput = desc.Direction == PortDirection.InControl;
            var port = MakeDot(device.Id, desc, isInput, entry);
            float y = ContentTop + 4 + (isInput ? inRow++ : outRow++) * PortDotSpacing;
            port.Element.ElementTrait<PositionTrait>().Set(new TVVector(isInput ? 2 : width - PortDotSize - 2, y));
        }
    }

    /// <summary>Builds one port dot: drag-to-wire state machine (screen coords for the preview — this window
    /// can scroll).</summary>
    private PortDot MakeDot(Guid? deviceId, PortDescriptor desc, bool isInput, FilledRectangleElement parent)
    {
        var dot = new FilledRectangleElement(0, 0, PortDotSize, PortDotSize,
            new TVFillSolidColor(() => isInput ? InputDotColor : OutputDotColor), 1, Color.Black);
        parent.AddChild(dot, $"stack-dot-{deviceId?.ToString() ?? "chan"}-{desc.Id}-{isInput}");
        TooltipElement.Attach(dot, desc.Name + (isInput ? " (input — drag to an output)" : " (output — drag to an input)"));
        var port = new PortDot { DeviceId = deviceId, PortId = desc.Id, IsInput = isInput, Desc = desc, Element = dot };
        dot.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            wireDragging = true;
            wireAnchor = port;
            dot.CapturePointer();
        }));
        dot.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            if (!wireDragging) return;
            var strip = entryStrip.GetActualXnaPosition();
            var anchor = DotStripCenter(wireAnchor);
            var pointer = new Vector2(args.MouseState.X - strip.X, args.MouseState.Y - strip.Y);
            wireLayer.PreviewFrom = wireAnchor.IsInput ? pointer : anchor;
            wireLayer.PreviewTo = wireAnchor.IsInput ? anchor : pointer;
        }));
        dot.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            if (wireDragging) CompleteWireDrag(new Vector2(args.MouseState.X, args.MouseState.Y));
            wireDragging = false;
            wireAnchor = null;
            wireLayer.PreviewFrom = null;
            wireLayer.PreviewTo = null;
        }));
        portDots.Add(port);
        return port;
    }

    /// <summary>A dot's center in the entry strip's local coordinates.</summary>
    private Vector2 DotStripCenter(PortDot dot)
    {
        var strip = entryStrip.GetActualXnaPosition();
        var self = dot.Element.GetActualXnaPosition();
        return new Vector2(self.X - strip.X + PortDotSize / 2f, self.Y - strip.Y + PortDotSize / 2f);
    }

    /// <summary>
    /// A wire needs one input and one output on different dots. The output end is whichever dot is
    /// not the input. WhyIncompatible may refuse with a message, and an identical existing pair is
    /// reported instead of being added twice. Success is one AddWireEdit with coalescing broken.
    /// </summary>
    private void CompleteWireDrag(Vector2 screen)
    {
        var target = DotAt(screen);
        if (target is null || ReferenceEquals(target, wireAnchor) || target.IsInput == wireAnchor.IsInput) return;
        var output = wireAnchor.IsInput ? target : wireAnchor;
        var input = wireAnchor.IsInput ? wireAnchor : target;
        string refusal = ModuleRegistry.WhyIncompatible(output.Desc, input.Desc);
        if (refusal != null) { StatusBar.ShowTransient(refusal); return; }
        foreach (var existing in channel.Wires)
        {
            bool sameOut = existing.FromModuleId == output.DeviceId && string.Equals(existing.FromPortId, output.PortId, StringComparison.Ordinal);
            bool sameIn = existing.ToModuleId == input.DeviceId && string.Equals(existing.ToPortId, input.PortId, StringComparison.Ordinal);
            if (sameOut && sameIn) { StatusBar.ShowTransient("Those ports are already wired"); return; }
        }
        var wire = new Wire { FromModuleId = output.DeviceId, FromPortId = output.PortId, ToModuleId = input.DeviceId, ToPortId = input.PortId };
        history.Do(new AddWireEdit(channel.Id, wire));
        history.BreakCoalescing();
    }

    /// <summary>
    /// Each dot's hit box is padded by 5 px on every side. Dots are checked in build order and the
    /// first hit wins.
    /// </summary>
    private PortDot DotAt(Vector2 screen)
    {
        foreach (var dot in portDots)
        {
            var self = dot.Element.GetActualXnaPosition();
            if (screen.X >= self.X - 5 && screen.X <= self.X + PortDotSize + 5
                && screen.Y >= self.Y - 5 && screen.Y <= self.Y + PortDotSize + 5) return dot;
        }
        return null;
    }

    /// <summary>Re-derives the overlay layer's wires from the model (endpoint centers, wire id).</summary>
    private void SyncOverlayWires()
    {
        if (!wiresVisible)
        {
            builtWires = null;
            if (wireLayer.Wires == null || wireLayer.Wires.Count != 0) wireLayer.Wires = [];
            return;
        }
        dotIndex.Clear();
        foreach (var dot in portDots) dotIndex[(dot.DeviceId, dot.PortId, dot.IsInput)] = dot;
        // Steady state: element positions only — same wires means same indices.
        var built = builtWires != null && ReferenceEquals(wireLayer.Wires, builtWires) ? builtWires : null;
        bool rebuild = built == null;
        int i = 0;
        foreach (var wire in channel.Wires)
        {
            if (!dotIndex.TryGetValue((wire.FromModuleId, wire.FromPortId, false), out var src)
                || !dotIndex.TryGetValue((wire.ToModuleId, wire.ToPortId, true), out var dst)) continue;
            var from = DotStripCenter(src);
            var to = DotStripCenter(dst);
            bool hasScaler = wire.ScaleMin != null;
            if (!rebuild)
            {
                if (i >= built.Count) rebuild = true;
                else if (!WireScalerController.SameView(built[i], wire.Id, from, to, hasScaler)) rebuild = true;
            }
            i++;
            scaler.PositionHit(wire.Id, from, to);
        }
        // Also catches wires that disappeared: fewer matching wires than cached views means a
        // rebuild.
        if (!rebuild && i == built.Count) { dotIndex.Clear(); return; }
        var views = new List<NodeWireView>(i);
        foreach (var wire in channel.Wires)
        {
            if (!dotIndex.TryGetValue((wire.FromModuleId, wire.FromPortId, false), out var src)
                || !dotIndex.TryGetValue((wire.ToModuleId, wire.ToPortId, true), out var dst)) continue;
            views.Add(new NodeWireView { Id = wire.Id, From = DotStripCenter(src), To = DotStripCenter(dst), HasScaler = wire.ScaleMin != null });
        }
        dotIndex.Clear();
        builtWires = views;
        wireLayer.Wires = views;
    }

    private static void SetPositionIfChanged(Element element, float x, float y)
        => WireScalerController.SetPositionIfChanged(element, x, y);

    /// <summary>
    /// Skips the trait write when the size is already equal. A missing current value counts as a
    /// change.
    /// </summary>
    private static void SetSizeIfChanged(Element element, float x, float y)
    {
        var size = element.ElementTrait<SizeTrait>();
        var current = size.Value();
        if (current is not null && current.X == x && current.Y == y) return;
        size.Set(new TVVector(x, y));
    }

    /// <summary>
    /// The hit area opens the popover by wire id, so the click resolves the live wire instead of a
    /// captured copy.
    /// </summary>
    private void EnsureScalerHit(Wire wire)
    {
        var wireId = wire.Id;
        scaler.EnsureHit(wireId, entryStrip, "stack-scaler-" + wire.Id, () => OpenScalerPopover(wireId));
    }

    /// <summary>The wire's scaler popover: range, reset and delete, against its destination port's range.</summary>
    private void OpenScalerPopover(Guid wireId)
    {
        CloseScalerPopover();
        var wire = channel.Wires.Find(w => w.Id == wireId);
        if (wire == null) return;
        PortDescriptor dest = null;
        foreach (var dot in portDots)
        {
            if (dot.IsInput && dot.DeviceId == wire.ToModuleId && string.Equals(dot.PortId, wire.ToPortId, StringComparison.Ordinal))
            {
                dest = dot.Desc;
                break;
            }
        }
        if (dest == null) return;
        var size = window.GetSize().AsXna;
        var strip = entryStrip.GetActualXnaPosition();
        float popoverX = WireScalerMath.ClampToWindow(strip.X + stripWidth / 2f - 118f, 0f, size.X, 250f);
        float popoverY = WireScalerMath.ClampToWindow(strip.Y + 20f, 0f, size.Y, 190f);
        scaler.Open(wireId, new WireScalerController.Popover
        {
            Window = window, Name = "stack-scaler-popover", X = (int)popoverX, Y = (int)popoverY, Height = 148,
            DestName = dest.Name, RangeMin = dest.Min, RangeMax = dest.Max,
            InitialMin = wire.ScaleMin ?? dest.Min,
            InitialMax = wire.ScaleMax ?? dest.Max,
            FontMain = fontMain,
            FontSmall = fontSmall,
            CloseGlyph = UIFont.Icon(UIFont.Symbol.Ic_baseline_close),
            CloseFont = IconFont,
            Text = () => new TVColor(() => TextColor),
            Dim = () => new TVColor(() => DimText),
            Panel = (x, y, w, h) => new FilledRectangleElement(x, y, w, h, new TVFillRoundedColor(new Color(28, 28, 36), 0, EntryBorder, 1)),
            ButtonFace = (x, y, w, h) => new FilledRectangleElement(x, y, w, h, ToggleOffRoundedFill),
            Hint = null,
            ButtonsY = 96,
            DeleteTooltip = "Remove this wire",
            Apply = (newMin, newMax) =>
            {
                history.Do(new SetWireScaleEdit(channel.Id, wireId, wire.ScaleMin, wire.ScaleMax, newMin, newMax));
                SyncOverlayWires();
            },
            DragCompleted = () => history.BreakCoalescing(),
            Reset = () =>
            {
                history.Do(new SetWireScaleEdit(channel.Id, wireId, wire.ScaleMin, wire.ScaleMax, null, null));
                history.BreakCoalescing();
                CloseScalerPopover();
            },
            Delete = () =>
            {
                CloseScalerPopover();
                history.Do(new DeleteWireEdit(channel.Id, wireId));
                history.BreakCoalescing();
            },
        });
    }

    private void CloseScalerPopover() => scaler.Close();

    // ------------------------------------------------------------------------- Control rendering

    private void RegisterLive(ControlSpec spec, PortDescriptor desc, Action<float?> applyNormalized)
    {
        if (spec.LaneModuleInstanceId == Guid.Empty || spec.LaneParamId == null) return;
        liveBindings.Add(new LiveBinding { ModuleInstanceId = spec.LaneModuleInstanceId, ParamId = spec.LaneParamId, Desc = desc, Apply = applyNormalized });
    }

    /// <summary>A small lamp that lights while automation live-drives the control.</summary>
    private Action<float?> BuildLiveLed(FilledRectangleElement entry, float x, float y, string name)
    {
        var led = new FilledRectangleElement((int)x + 2, (int)y + 2, 6, 6, new TVFillSolidColor(Color.Transparent));
        entry.AddChild(led, name);
        TooltipElement.Attach(led, "Automation is live-driving this control while playing");
        return v =>
        {
            Color color = !v.HasValue ? Color.Transparent : v.Value >= 0.5f ? LiveAccent : LiveAccent * 0.35f;
            led.ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(color));
        };
    }

    /// <summary>
    /// A zero or negative range is treated as 1 so normalizing never divides by zero. A knob on
    /// -24..24 at value 6 starts at (6 + 24) / 48 = 0.625. The cell always gets a name, a readout
    /// and a lane-menu surface, then one widget chosen by style, defaulting to a knob.
    /// </summary>
    private void BuildControlCell(FilledRectangleElement entry, ControlSpec spec, float x, float y)
    {
        var desc = spec.Desc;
        float span = desc.Max - desc.Min;
        if (span <= 0) span = 1;
        float value = spec.Read();
        var laneTint = AutomationPalette.ColorFor(channel, spec.LaneModuleInstanceId, spec.LaneParamId);
        if (spec.Universal)
        {
            // A universal control sits on a shaded pill.
            var pill = new FilledRectangleElement((int)x, (int)y + 2, 62, 56, UniversalCellFill);
            entry.AddChild(pill, $"universal-{x}-{y}");
        }
        var name = MakeText(TruncateToWidth(spec.Label, fontSmall, 60), fontSmall, new TVColor(() => laneTint ?? DimText), 60);
        name.ElementTrait<PositionTrait>().Set(new TVVector(x, y + CellKnobTop + 28));
        name.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
        entry.AddChild(name, $"name-{x}-{y}");
        TooltipElement.Attach(name, spec.Label);
        var valueLabel = MakeText(spec.Format(value), fontSmall, new TVColor(() => TextColor), 60);
        valueLabel.ElementTrait<PositionTrait>().Set(new TVVector(x, y + CellKnobTop + 39));
        valueLabel.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
        entry.AddChild(valueLabel, $"value-{x}-{y}");
        BuildLaneMenu(entry, spec, x, y);

        string style = spec.Style;
        // The choice button shows the formatted value itself, so the readout is hidden. Its lamp
        // lights fully whenever any live value exists, whatever that value is.
        if (style == "choice")
        {
            var options = ParamText.ChoiceLabels(spec.Component, desc);
            int buttonWidth = ChoiceMenuPadding;
            var button = new BasicButtonElement(
                TruncateToWidth(spec.Format(value), fontSmall, buttonWidth - 6),
                () => GustUI.Resources.StaticResources.Theme.BodyText,
                new TVSmartFill { States = GustUI.Resources.StaticResources.Theme.NeutralButtonStates },
                new TVVector(x + 2, y + CellKnobTop), new TVVector(buttonWidth, 18));
            button.Set<FontTrait>(fontSmall);
            entry.AddChild(button, $"choice-{x}-{y}");
            TooltipElement.Attach(button, spec.Label + " (click to choose)");
            button.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => OpenChoiceMenu(button, spec, options)));
            valueLabel.Visible = false; // the button shows the label
            boundControls.Add(new BoundControl { Read = spec.Read, Apply = v => button.Set<TextTrait>(new TVText(TruncateToWidth(spec.Format(v), fontSmall, buttonWidth - 6))) });
            var applyLedChoice = BuildLiveLed(entry, x + CellWidth - 10, y + CellHeight - 10, $"live-{x}-{y}");
            RegisterLive(spec, desc, v => applyLedChoice(v.HasValue ? 1f : null));
            return;
        }
        // Each click flips between 0 and 1 around the 0.5 threshold and breaks coalescing, so
        // every click is its own undo step. The readout is moved onto the toggle's face.
        if (style == "toggle")
        {
            var toggle = new FilledRectangleElement(
                (int)x + 6, (int)y + CellKnobTop, 48, EntryTitleHeight,
                value >= 0.5f ? ToggleOnRoundedFill : ToggleOffRoundedFill);
            entry.AddChild(toggle, $"toggle-{x}-{y}");
            TooltipElement.Attach(toggle, spec.Label + " (click to toggle)");
            toggle.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
            {
                float next = spec.Read() >= 0.5f ? 0f : 1f;
                spec.Write(next);
                history?.BreakCoalescing();
            }));
            valueLabel.ElementTrait<PositionTrait>().Set(new TVVector(x + 6, y + 10));
            valueLabel.Depth = 10; // over the toggle's face
            boundControls.Add(new BoundControl
            {
                Read = spec.Read,
                Apply = v =>
                {
                    toggle.ElementTrait<BackgroundFillTrait>().Set(v >= 0.5f ? ToggleOnRoundedFill : ToggleOffRoundedFill);
                    valueLabel.ElementTrait<TextTrait>().Set(new TVText(spec.Format(v)));
                },
            });
            var applyLedToggle = BuildLiveLed(entry, x + CellWidth - 10, y + CellHeight - 10, $"live-{x}-{y}");
            RegisterLive(spec, desc, applyLedToggle);
            return;
        }
        if (style == "slider")
        {
            var slider = new SliderElement { TrackThickness = 3, ThumbDiameter = 10, LiveColor = LiveAccent };
            if (laneTint != null) slider.FillColor = laneTint.Value;
            slider.ElementTrait<PositionTrait>().Set(new TVVector(x + 2, y + CellKnobTop + 2));
            slider.ElementTrait<SizeTrait>().Set(new TVVector(56, 14));
            syncing = true;
            slider.Value = (value - desc.Min) / span;
            syncing = false;
            // Each drag step writes the real value. Coalescing is only broken at drag end, so one
            // drag becomes one undo step.
            slider.OnValueChanged = t => { if (!syncing) { float real = desc.Min + t * span; spec.Write(real); valueLabel.ElementTrait<TextTrait>().Set(new TVText(spec.Format(real))); } };
            slider.OnDragCompleted = _ => history?.BreakCoalescing();
            entry.AddChild(slider, $"slider-{x}-{y}");
            TooltipElement.Attach(slider, spec.Label + " (double-click to type a value)");
            var bound = new BoundControl { Read = spec.Read, Apply = v => { syncing = true; slider.Value = (v - desc.Min) / span; syncing = false; valueLabel.ElementTrait<TextTrait>().Set(new TVText(spec.Format(v))); } };
            boundControls.Add(bound);
            AttachTypedEntry(slider, valueLabel, spec, bound);
            RegisterLive(spec, desc, v => slider.LiveValue = v);
            return;
        }
        // Stepped scales make the knob snap. Continuous parameters use 0 steps.
        var knob = new KnobElement { DragRangePixels = 140, FaceColor = new Color(50, 50, 62), Steps = spec.Scale?.Steps ?? 0 };
        knob.PointerColor = laneTint ?? ControlAccent;
        knob.LiveColor = LiveAccent; // while live-driven
        if (laneTint != null) knob.RingColor = laneTint.Value;
        knob.ElementTrait<PositionTrait>().Set(new TVVector(x + 19 - 2, y + CellKnobTop));
        knob.ElementTrait<SizeTrait>().Set(new TVVector(26, 26));
        syncing = true;
        knob.Value = (value - desc.Min) / span;
        syncing = false;
        knob.OnValueChanged = t =>
        {
            if (syncing) return;
            float real = desc.Min + t * span;
            spec.Write(real);
            valueLabel.ElementTrait<TextTrait>().Set(new TVText(spec.Format(real)));
        };
        knob.OnDragCompleted = _ => history?.BreakCoalescing();
        entry.AddChild(knob, $"knob-{x}-{y}");
        TooltipElement.Attach(knob, spec.Label + " (drag up/down, double-click to type a value)");
        // Sync writes go through the syncing guard, so re-reading the model does not trigger
        // another edit.
        var boundKnob = new BoundControl { Read = spec.Read, Apply = v => { syncing = true; knob.Value = (v - desc.Min) / span; syncing = false; valueLabel.ElementTrait<TextTrait>().Set(new TVText(spec.Format(v))); } };
        boundControls.Add(boundKnob);
        AttachTypedEntry(knob, valueLabel, spec, boundKnob);
        RegisterLive(spec, desc, v => knob.LiveValue = v);
    }

    /// <summary>Type-in for a cell control: the control's double-click and a click on its readout.</summary>
    private void AttachTypedEntry(Element control, TextElement readout, ControlSpec spec, BoundControl bound)
    {
        // Breaking coalescing on both sides keeps a typed value from merging with a neighboring
        // drag in the history. The control is then re-synced from the model.
        void Commit(float value)
        {
            history?.BreakCoalescing();
            spec.Write(value);
            bound.Apply(spec.Read());
            history?.BreakCoalescing();
        }
        void OpenEntry(ClickEventArgs args)
            => TypedValueEntry.Open(control, spec.Component, spec.Desc, spec.Scale, spec.Read, Commit);
        if (control is KnobElement knob) knob.OnDoubleClick = OpenEntry;
        else if (control is SliderElement slider) slider.OnDoubleClick = OpenEntry;
        TypedValueEntry.AttachToReadout(readout, control, spec.Component, spec.Desc, spec.Scale, spec.Read, Commit);
    }

    /// <summary>
    /// Kills every FruitPopupMenu that is a direct child of the root window. With no options,
    /// nothing opens. The current option gets a circle icon, and the menu is as wide as the button
    /// or the widest label plus 56 px, whichever is larger.
    /// </summary>
    private void OpenChoiceMenu(BasicButtonElement button, ControlSpec spec, IReadOnlyList<string> options)
    {
        // One popup at a time: close any other open popup menu.
        foreach (var sibling in GustUI.Resources.StaticResources.RootWindow.Children.Items.ToList()) if (sibling is FruitPopupMenu) sibling.Kill();
        if (options.Count == 0) return;
        int currentChoice = ParamText.ChoiceIndex(spec.Component, spec.Desc, spec.Read());
        var items = new List<MenuItemModel>();
        float widest = 0;
        for (int i = 0; i < options.Count; i++)
        {
            int index = i;
            string text = options[i];
            widest = Math.Max(widest, GustUI.Resources.StaticResources.FontManager.MeasureSdfText(GustUI.Resources.StaticResources.Theme.UiFont, text).X);
            items.Add(new MenuItemModel
            {
                Text = text, Icon = i == currentChoice ? UIFont.Icon(UIFont.Symbol.Ic_baseline_circle) : null,
                Action = _ =>
                {
                    history?.BreakCoalescing();
                    spec.Write(ParamText.ChoiceValue(spec.Component, spec.Desc, index));
                    history?.BreakCoalescing();
                },
            });
        }
        int width = (int)Math.Max(button.GetSize().X, widest + 56);
        var menu = new FruitPopupMenu(items, width, button);
        var pos = button.GetActualXnaPosition();
        menu.Set<PositionTrait>(new TVVector(pos.X, pos.Y + button.GetSize().Y));
        GustUI.Resources.StaticResources.RootWindow.AddChild(menu, "stack-choice-menu");
    }

    /// <summary>Invisible surface over a control cell for the right-click lane menu.</summary>
    private void BuildLaneMenu(FilledRectangleElement entry, ControlSpec spec, float x, float y)
    {
        if (spec.LaneModuleInstanceId == Guid.Empty || spec.LaneParamId == null) return;
        var surface = new FilledRectangleElement((int)x, (int)y, 60, 58, new TVFillSolidColor(Color.Transparent));
        entry.AddChild(surface, $"lane-menu-{x}-{y}");
        var moduleInstanceId = spec.LaneModuleInstanceId;
        var paramId = spec.LaneParamId;
        var label = spec.Label;
        surface.AddTrait<OnRightClickTrait>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            bool hasLane = AutomationPalette.Find(channel, moduleInstanceId, paramId) != null;
            var items = new List<MenuItemModel>();
            if (!hasLane)
                items.Add(new MenuItemModel { Text = "Add automation lane", Icon = UIFont.Icon(UIFont.Symbol.Ic_baseline_add), Action = _ => AddLaneFor(moduleInstanceId, paramId, label, spec.Read()) });
            else items.Add(new MenuItemModel { Text = "Remove automation lane", Icon = UIFont.Icon(UIFont.Symbol.Ic_baseline_clear), Action = _ => RemoveLaneFor(moduleInstanceId, paramId) });
            var learned = RalriTor.Audio.MidiInput.Learned.For(moduleInstanceId, paramId);
            var armed = RalriTor.Audio.MidiInput.Armed;
            // When this control is the armed learn target, the menu offers a cancel. Otherwise it
            // offers learn only when MIDI input is supported.
            if (armed != null && armed.SameTarget(moduleInstanceId, paramId))
                items.Add(new MenuItemModel { Text = "Cancel MIDI learn", Icon = UIFont.Icon(UIFont.Symbol.Ic_baseline_close), Action = _ => RalriTor.Audio.MidiInput.CancelLearn() });
            else if (RalriTor.Audio.MidiInput.IsSupported)
                items.Add(new MenuItemModel { Text = "MIDI learn", Icon = UIFont.Icon(UIFont.Symbol.Ic_baseline_piano), Action = _ => RalriTor.Audio.MidiInput.Arm(LearnTarget(spec, moduleInstanceId, paramId)) });
            if (learned != null)
                items.Add(new MenuItemModel { Text = "Forget MIDI (CC " + learned.Controller + ")", Icon = UIFont.Icon(UIFont.Symbol.Ic_baseline_clear), Action = _ => RalriTor.Audio.MidiInput.Forget(moduleInstanceId, paramId) });
            var extra = spec.ExtraMenuItems?.Invoke();
            // An item with empty text is added before the spec's extra items.
            if (extra != null && extra.Count > 0) { items.Add(new MenuItemModel { Text = "", Icon = null }); items.AddRange(extra); }
            var menu = new FruitPopupMenu(items, 220);
            menu.Set<PositionTrait>(new TVVector(args.MouseState.X, args.MouseState.Y));
            menu.Depth = 500000;
            window.AddChild(menu, "stack-lane-menu");
        }));
        TooltipElement.Attach(surface, spec.Label + " — right-click for its automation lane or MIDI learn");
    }

    /// <summary>One CC binds one control: the target carries its control's own range and switch hint.</summary>
    private static MidiMapping LearnTarget(ControlSpec spec, Guid moduleInstanceId, string paramId)
    {
        var desc = spec.Desc;
        float min = desc?.Min ?? 0f, max = desc?.Max ?? 1f;
        if (max <= min) { max = 1f; min = 0f; }
        bool switchable = spec.Style is "toggle" or "choice" || desc?.Kind == PortKind.Choice;
        return new MidiMapping(0, -1, moduleInstanceId, paramId, min, max, switchable, spec.Label ?? paramId);
    }

    // ------------------------------------------------------------------------- Device menu and versions

    private void BuildDeviceMenu(FilledRectangleElement titleStrip, ChainDevice device)
    {
        var deviceId = device.Id; // the menu re-resolves the live instance
        titleStrip.AddTrait<OnRightClickTrait>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            var current = channel?.Chain.Find(d => d.Id == deviceId);
            var definition = current?.SourceDefinitionId is Guid sourceId ? ModuleLibrary.AllDefinitions(song).Find(d => d.Id == sourceId) : null;
            bool mine = definition != null && !ModuleLibrary.IsFactory(definition.Id);
            var items = new List<MenuItemModel>
            {
                new MenuItemModel
                {
                    Text = mine ? "Publish to the store..." : "Publish to the store (save it first)",
                    Icon = UIFont.Icon(UIFont.Symbol.Ic_baseline_cloud_upload),
                    Action = _ =>
                    {
                        if (!mine) { Toasts.Keep("Only your own saved modules can be published. Open the module editor and save it (Ctrl+S) first.", ToastKind.Problem); return; }
                        PublishModuleModal.Show(window, definition, song, Math.Max(1, current.MaxVoices));
                    },
                },
                new MenuItemModel { Text = "Edit this device", Icon = UIFont.Icon(UIFont.Symbol.Ic_baseline_edit), Action = _ => openDeviceEditor?.Invoke(deviceId) },
            };
            // Advanced view: show every exposed control instead of the panel's own subset.
            if (current != null && ModuleGate.For(current).CanOpenGraph
                && ModuleRegistry.PanelMarks(current, ModuleLibrary.AllDefinitions(song)).Count > 0)
            {
                bool advanced = PanelAdvancedView.IsAdvanced(deviceId);
                items.Add(new MenuItemModel
                {
                    Text = advanced ? "Advanced view (on)" : "Advanced view (every control)",
                    Icon = advanced ? UIFont.Icon(UIFont.Symbol.Ic_baseline_circle) : null,
                    Action = _ =>
                    {
                        bool on = PanelAdvancedView.Toggle(deviceId);
                        RebuildEntries();
                        StatusBar.ShowTransient(on ? "Advanced view: every control this device exposes" : "Panel view: the controls this module puts on its face");
                    },
                });
            }
            var offer = ModuleLinkToPublished.Offer(current, definition);
            if (offer != null)
            {
                var linkDeviceId = deviceId;
                items.Add(new MenuItemModel { Text = $"Link this copy to {offer.Entry.Name} v{offer.Version} in the store...",
                    Icon = UIFont.Icon(UIFont.Symbol.Ic_baseline_link),
                    Action = _ => ModuleLinkToPublished.Ask(window, channel, linkDeviceId, offer, history) });
            }
            if (current?.Ref != null)
            {
                var about = current;
                items.Add(new MenuItemModel { Text = "About " + about.Ref.Name + "...", Icon = UIFont.Icon(UIFont.Symbol.Ic_outline_info), Action = _ => ModuleAboutModal.ShowFor(window, about, null) });
            }
            else if (ModuleRemix.ParentOf(definition) is { } remixRef)
            {
                items.Add(new MenuItemModel { Text = "About " + remixRef.Name + " (remixed here)...", Icon = UIFont.Icon(UIFont.Symbol.Ic_outline_info), Action = _ => ModuleAboutModal.ShowForRemix(window, remixRef, null) });
            }
            AppendVersionItems(items, current);
            var popup = new FruitPopupMenu(items, 360);
            popup.Set<PositionTrait>(new TVVector(args.MouseState.X, args.MouseState.Y));
            popup.Depth = 500000;
            window.AddChild(popup, "stack-device-menu");
        }));
    }

    /// <summary>A signed module's version items: toggle following compatible updates, and upgrade to an
    /// offered newer version.</summary>
    private void AppendVersionItems(List<MenuItemModel> items, ChainDevice device)
    {
        var moduleRef = device?.Ref;
        if (moduleRef == null) return;
        var deviceId = device.Id;
        bool following = moduleRef.PinPolicy == ModulePinPolicy.Follow;
        items.Add(new MenuItemModel
        {
            Text = "Follow compatible updates",
            Icon = following ? UIFont.Icon(UIFont.Symbol.Ic_baseline_circle) : null,
            Action = _ => SetPinPolicy(deviceId, following ? ModulePinPolicy.Pinned : ModulePinPolicy.Follow),
        });
        if (SongModuleGate.OfferFor(device).Offered is int offered)
        {
            items.Add(new MenuItemModel { Text = "Upgrade to v" + offered + "...", Icon = UIFont.Icon(UIFont.Symbol.Ic_baseline_upgrade), Action = _ => OfferUpgrade(deviceId) });
        }
    }

    /// <summary>Policy change through the edit history; the rebuild refreshes the card's chips.</summary>
    private void SetPinPolicy(Guid deviceId, ModulePinPolicy policy)
    {
        var target = channel?.Chain.Find(d => d.Id == deviceId);
        if (target?.Ref == null) return;
        history.Do(new SetModulePinPolicyEdit(channel.Id, deviceId, policy));
        history.BreakCoalescing();
        StatusBar.ShowTransient(policy == ModulePinPolicy.Pinned
            ? target.Ref.Name + " stays on v" + target.Ref.Version + " (Ctrl+Z undoes)"
            : target.Ref.Name + " will follow compatible updates (Ctrl+Z undoes)");
        RebuildEntries();
    }

    /// <summary>
    /// Toasts instead of opening the modal when no newer version is offered or no plan can be read.
    /// The modal's answer goes to ApplyUpgradeChoice by device id.
    /// </summary>
    private void OfferUpgrade(Guid deviceId)
    {
        var device = channel?.Chain.Find(d => d.Id == deviceId);
        var moduleRef = device?.Ref;
        if (moduleRef == null) return;
        if (SongModuleGate.OfferFor(device).Offered is not int offered)
        {
            Toasts.Keep(moduleRef.Name + " is already on the newest version installed here.", ToastKind.Problem);
            return;
        }
        var plan = ModuleUpgrades.PlanFor(InstalledModules.Current, song, device, offered, out string problem);
        if (plan == null)
        {
            Toasts.Keep(problem ?? "That version could not be read from the installed package.", ToastKind.Problem);
            return;
        }
        ModuleUpgradeModal.Show(window, plan, moduleRef.PinPolicy == ModulePinPolicy.Follow,
            (choice, follow) => ApplyUpgradeChoice(deviceId, plan, choice, follow));
    }

    /// <summary>
    /// Keep always pins. Other choices follow only when the follow box was ticked. For example,
    /// upgrading with follow unticked on a following device applies the upgrade and then pins it. A
    /// non-upgrade choice changes the policy only when it differs.
    /// </summary>
    private void ApplyUpgradeChoice(Guid deviceId, ModuleUpgradePlan plan, ModuleUpgradeModal.Choice choice, bool follow)
    {
        var device = channel?.Chain.Find(d => d.Id == deviceId);
        var moduleRef = device?.Ref;
        if (moduleRef == null) return;
        var policy = choice == ModuleUpgradeModal.Choice.Keep ? ModulePinPolicy.Pinned
            : follow ? ModulePinPolicy.Follow : ModulePinPolicy.Pinned;
        if (choice == ModuleUpgradeModal.Choice.Upgrade)
        {
            if (!ModuleUpgrades.Apply(InstalledModules.Current, song, history, device, plan, out string problem))
            {
                Toasts.Keep(problem ?? "The upgrade could not be applied.", ToastKind.Problem);
                return;
            }
            if (policy != moduleRef.PinPolicy)
            {
                history.Do(new SetModulePinPolicyEdit(channel.Id, deviceId, policy));
                history.BreakCoalescing();
            }
            string cost = plan.Cost;
            StatusBar.ShowTransient(moduleRef.Name + " upgraded to v" + plan.ToVersion + (cost == null ? "" : " — " + cost) + " (Ctrl+Z undoes)");
            RebuildEntries();
            return;
        }
        if (policy != moduleRef.PinPolicy) SetPinPolicy(deviceId, policy);
    }

    // ------------------------------------------------------------------------- Automation lanes

    private void AddLaneFor(Guid moduleInstanceId, string paramId, string label, float currentValue)
    {
        var lane = new AutomationLane { ModuleInstanceId = moduleInstanceId, ParamId = paramId };
        lane.Points.Add(new AutomationPoint { Beats = 0, Value = currentValue });
        lane.Points.Add(new AutomationPoint { Beats = LaneSpanBeats, Value = currentValue });
        history.Do(new AddAutomationLaneEdit(channel.Id, lane));
        history.BreakCoalescing();
        StatusBar.ShowTransient("Added an automation lane for " + label + " — edit its points in the sequencer's Expanded lane view");
    }

    /// <summary>
    /// Matches the lane by instance id and ordinal param id. The undo hint appears only when the
    /// lane had more than its two initial points.
    /// </summary>
    private void RemoveLaneFor(Guid moduleInstanceId, string paramId)
    {
        var lane = channel.AutomationLanes.Find(l => l.ModuleInstanceId == moduleInstanceId && string.Equals(l.ParamId, paramId, StringComparison.Ordinal));
        if (lane == null) return;
        history.Do(new RemoveAutomationLaneEdit(channel.Id, lane.Id));
        history.BreakCoalescing();
        StatusBar.ShowTransient("Removed the automation lane" + (lane.Points.Count > 2 ? " (Ctrl+Z to undo)" : ""));
    }

    // ------------------------------------------------------------------------- Lifecycle

    public void Close()
    {
        closing = true;
        ListenSessions.Current.Changed -= OnListenGrantsChanged;
        if (!ModalWindowElement.CloseHostOf(panel)) modal?.Close();
        modal = null;
    }

    /// <summary>
    /// A null new host means the content was closed. Unless this object's own Close did it,
    /// closedByHost makes the next Update run closeStack.
    /// </summary>
    private void HandleContentRehosted(ModalWindowElement newModal)
    {
        if (newModal == null)
        {
            modal = null;
            closedByHost = !closing;
            return;
        }
        modal = newModal;
    }

    /// <summary>
    /// Rendering maps to the warning accent, FromCache to the positive accent, and any other state
    /// to the playhead accent. The fill is set only when the dot or the color changed.
    /// </summary>
    private void SyncPcmDot()
    {
        if (pcmDot == null) return;
        Color color = GeneratorPcmState.StateFor(channel) switch
        {
            GeneratorPcmState.Pcm.Rendering => GustUI.Resources.StaticResources.Theme.AccentWarning,
            GeneratorPcmState.Pcm.FromCache => GustUI.Resources.StaticResources.Theme.AccentModPositive,
            _ => GustUI.Resources.StaticResources.Theme.AccentPlayhead,
        };
        if (ReferenceEquals(pcmDot, pcmDotShownOn) && color == pcmDotShown) return;
        pcmDotShownOn = pcmDot;
        pcmDotShown = color;
        pcmDot.ElementTrait<BackgroundFillTrait>().Set(new TVFillRoundedColor(color, 3));
    }

    /// <summary>
    /// A pending close runs before anything else and ends the frame. Layout runs next, so the rest
    /// works on current positions. Without live bindings or cost texts the frame ends after the
    /// lookahead poll. Live values are normalized and clamped: on 20..20000, a live 10010 gives
    /// 0.5. When not playing every binding receives null, which clears lamps and live rings.
    /// </summary>
    public void Update()
    {
        if (closeRequested || closedByHost)
        {
            closeRequested = false;
            closedByHost = false;
            modal?.Close();
            closeStack?.Invoke();
            return;
        }
        if (modal == null) return;
        Layout();
        using (GustUI.Managers.Telemetry.Scope("Stack.PcmDot"))
        {
            SyncPcmDot();
        }
        cardMeters.Pump(channel.Id);
        RefreshLookaheadLines();
        if (liveBindings.Count == 0 && costTexts.Count == 0) return;
        bool playing = RalriTor.Audio.SongAudioBridge.IsPlaying;
        foreach (var binding in liveBindings)
        {
            float? normalized = null;
            if (playing && RalriTor.Audio.SongAudioBridge.TryGetLiveParamValue(channel.Id, binding.ModuleInstanceId, binding.ParamId, out float live))
            {
                float range = binding.Desc.Max - binding.Desc.Min;
                if (range <= 0f) range = 1f;
                normalized = Math.Clamp((live - binding.Desc.Min) / range, 0f, 1f);
            }
            binding.Apply(normalized);
        }
        UpdateModuleCostBadges(playing);
    }

    /// <summary>
    /// Costs are measured only while playing with the preference on and render-ahead inactive.
    /// Otherwise each badge is updated with no cost. Each badge's state round-trips through
    /// costShown.
    /// </summary>
    private void UpdateModuleCostBadges(bool playing)
    {
        if (costTexts.Count == 0) return;
        bool measuring = playing && UserPreferences.ShowPipelineCost && !RalriTor.Audio.SongAudioBridge.IsRenderAheadActive;
        foreach (var pair in costTexts)
        {
            float percent = 0f;
            float peakPercent = 0f;
            bool hasCost = measuring && RalriTor.Audio.SongAudioBridge.TryGetModuleCostPercent(channel.Id, pair.Key, out percent, out peakPercent);
            costShown.TryGetValue(pair.Key, out var state);
            CpuCostBadge.Update(pair.Value, ref state, hasCost, percent, peakPercent, true);
            costShown[pair.Key] = state;
        }
    }

    /// <summary>
    /// Re-applies every bound control from its Read closure without rebuilding elements.
    /// </summary>
    public void SyncValues()
    {
        foreach (var bound in boundControls) bound.Apply(bound.Read());
    }

    /// <summary>
    /// The rebuild checks come before the cheap value path. Otherwise a param edit that changes
    /// which controls a card shows, or changes a following face's signature, would only re-sync
    /// values. Lane-point edits are ignored, and any edit not handled above rebuilds.
    /// </summary>
    public void OnModelChanged(IEdit edit)
    {
        // Edits that switch a card's shown controls rebuild; value edits re-read the live values.
        if (edit is SetModuleParamEdit pe && SwitchesShownControls(pe)) { RebuildEntries(); return; }
        if (edit is SetModuleParamEdit paramEdit && FaceFollowsSettingsChanged(paramEdit.DeviceId)) { RebuildEntries(); return; }
        if (edit is SetModuleParamEdit or SetDefinitionParamEdit or SetChannelVolumeEdit or
            SetChannelPanEdit or SetChannelMuteEdit or SetChannelSoloEdit or
            SetChainDeviceMixEdit or SetSendLevelEdit)
        {
            SyncValues();
            return;
        }

        // A key-source change only needs the dropdown's label refreshed.
        if (edit is SetChannelKeySourceEdit)
        {
            keySourceButtonLabel.ElementTrait<TextTrait>().Set(new TVText(KeySourceLabelText()));
            return;
        }

        if (edit is SetWireScaleEdit) { SyncOverlayWires(); return; }

        if (edit is not SetAutomationLanePointsEdit) RebuildEntries();
    }

    /// <summary>True when the edited module's card has controls shown only for a given value of that
    /// module's control — the card's face must rebuild.</summary>
    private bool SwitchesShownControls(SetModuleParamEdit edit)
    {
        foreach (var device in channel.Chain)
        {
            var component = device.Components.FirstOrDefault(c => c.Id == edit.ModuleId);
            if (component == null) continue;
            var declaration = BuiltInEffects.For(device);
            return declaration != null && declaration.Controls.Any(k => k.ShownWhen?.Control == component.Name);
        }
        return false;
    }

    /// <summary>
    /// Indexes model.ChannelNames by the channel's song position. A channel outside the song falls
    /// back to its own name, or "channel".
    /// </summary>
    private string DisplayChannelName()
    {
        int i = song != null ? song.Channels.IndexOf(channel) : -1;
        if (i < 0) return !string.IsNullOrWhiteSpace(channel.Name) ? channel.Name : "channel";
        return model.ChannelNames[i];
    }

    internal static string FormatValue(ModuleInstance component, PortDescriptor desc, float value)
        => ParamText.Format(component, desc, value);

    internal static string FormatValue(PortDescriptor desc, float value)
        => ParamText.Format(desc, value);

    /// <summary>
    /// Adds a 16 px high labeled button to the header at x, named "btn-" plus the label.
    /// </summary>
    private FilledRectangleElement HeaderButton(int x, int width, string label, string tooltip)
    {
        var button = new FilledRectangleElement(x, 3, width, 16, ToggleOffRoundedFill);
        var text = MakeText(label, fontSmall, new TVColor(() => TextColor), width);
        text.ElementTrait<PositionTrait>().Set(new TVVector(0f, 0f));
        text.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
        button.AddChild(text, "label");
        header.AddChild(button, "btn-" + label);
        TooltipElement.Attach(button, tooltip);
        return button;
    }

    /// <summary>
    /// Every text element is 20 px high and does not wrap. Callers pass the width, and some turn
    /// wrapping off again explicitly.
    /// </summary>
    private TextElement MakeText(string text, TVFont font, TVColor color, float width)
    {
        var element = new TextElement { WordWrap = false };
        element.ElementTrait<TextTrait>().Set(new TVText(text));
        element.ElementTrait<FontTrait>().Set(font);
        element.ElementTrait<ForegroundColorTrait>().Set(color);
        element.ElementTrait<SizeTrait>().Set(new TVVector(width, 20f));
        return element;
    }

    private static string TruncateToWidth(string text, TVFont font, float maxWidth)
        => TextElement.Ellipsise(text, maxWidth, font);

    // ------------------------------------------------------------------------- Layout

    public void Layout()
    {
        var size = panel.GetSize();
        float width = Math.Max(1f, size.X);
        float height = Math.Max(120f, size.Y);
        SetSizeIfChanged(header, width, HeaderHeight);
        float nextStripHeight = Math.Max(40f, height - HeaderHeight - ScrollbarHeight - 2f);
        bool heightChanged = Math.Abs(nextStripHeight - stripHeight) > 0.5f;
        stripWidth = width;
        stripHeight = nextStripHeight;
        SetSizeIfChanged(entryStrip, width, stripHeight);
        SetSizeIfChanged(wireLayer, width, stripHeight);
        SetPositionIfChanged(scrollbar, 0f, HeaderHeight + stripHeight + 1f);
        SetSizeIfChanged(scrollbar, width, ScrollbarHeight);
        if (heightChanged)
        {
            RebuildEntries();
            return;
        }
        PositionEntries();
    }

    /// <summary>
    /// 34 px clears the 26 px notes panel at x 0, but only when wires are shown and there is at
    /// least one device.
    /// </summary>
    private float EntriesLeft => wiresVisible && channel.Chain.Count > 0 ? 34 : 8;

    private int EntryGap => wiresVisible ? WiresEntryGap : NormalEntryGap;

    /// <summary>
    /// Counts the other chain entries whose center lies left of the dragged entry's left edge. With
    /// widths 152, 200, 152, gap 8, dragging entry 0 at content x 250: entry 1's center is 108, so
    /// index becomes 1, and entry 2's center is 292, so it stays 1. The result is clamped to a
    /// valid chain index.
    /// </summary>
    private int PreviewIndexFor(float contentX, int draggedIndex)
    {
        float left = EntriesLeft;
        int index = 0;
        for (int i = 0; i < channel.Chain.Count; i++)
        {
            if (i == draggedIndex) continue;
            float width = entryWidths[i];
            if (contentX > left + width / 2f) index++;
            left += width + EntryGap;
        }
        return Math.Clamp(index, 0, channel.Chain.Count - 1);
    }

    /// <summary>
    /// The dragged entry is moved to its preview slot in the order list. It is drawn at the pointer
    /// with depth 100, but its width still advances the layout at that slot, which opens a gap for
    /// it. Scroll is then clamped to the content width: content 1200 in an 800 strip allows 0..400.
    /// Wires re-sync last because the dots have moved.
    /// </summary>
    private void PositionEntries()
    {
        var order = entryOrder;
        order.Clear();
        for (int i = 0; i < entryRoots.Count; i++) order.Add(i);
        // The bound on Chain.Count keeps a stale reorder index from touching the add or sends
        // entries.
        if (reordering && reorderFrom >= 0 && reorderPreview >= 0 && reorderFrom < channel.Chain.Count)
        {
            order.RemoveAt(reorderFrom);
            order.Insert(reorderPreview, reorderFrom);
        }
        float left = EntriesLeft;
        foreach (int i in order)
        {
            if (reordering && i == reorderFrom)
            {
                SetPositionIfChanged(entryRoots[i], reorderContentX - scrollX, 4f);
                entryRoots[i].Depth = 100;
            }
            else
            {
                entryRoots[i].Depth = 0;
                SetPositionIfChanged(entryRoots[i], left - scrollX, 4f);
            }
            left += entryWidths[i] + EntryGap;
        }
        float content = left + (wiresVisible ? EndpointPanelWidth : 0);
        scrollX = Math.Max(0f, Math.Min(scrollX, Math.Max(0f, content - stripWidth)));
        scrollbar.ContentSize = content;
        scrollbar.ViewportSize = stripWidth;
        scrollbar.ScrollPosition = scrollX;
        if (wiresVisible && notesPanel != null)
        {
            SetPositionIfChanged(notesPanel, 0f, 4f);
            // The bus panel is pinned to the strip's right edge whatever the scroll position.
            if (busPanel != null) SetPositionIfChanged(busPanel, stripWidth - EndpointPanelWidth + 4f, 4f);
        }
        SyncOverlayWires();
    }

    // ------------------------------------------------------------------------- Sends panel

    private void BuildSendsEntry()
    {
        if (channel.IsMaster || song == null) return;
        float perColumn = Math.Max(CellHeight, stripHeight - ContentTop - 10);
        int rowsPerColumn = Math.Max(1, (int)(perColumn / CellHeight));
        int sendCount = channel.Sends.Count;
        // Feeders are listed for return channels, and for any channel that something sends to.
        var feeders = channel.IsReturn || SendMath.SendsTo(song, channel.Id).Count > 0
            ? SendMath.SendsTo(song, channel.Id)
            : new List<(Channel, ChannelSend)>();
        bool showsFeeders = feeders.Count > 0;
        int rows = Math.Max(1, rowsPerColumn - (showsFeeders && rowsPerColumn > 1 ? 1 : 0));
        int columns = Math.Max(1, (sendCount + rows - 1) / rows);
        float width = Math.Max(152, columns * CellWidth + 12);
        var entry = new FilledRectangleElement(0, 4, (int)width, (int)(stripHeight - 8f),
            new TVFillRoundedColor(() => EntryFill, 0, () => EntryBorder, 1));
        entryStrip.AddChild(entry, "stack-entry-sends");
        var titleStrip = new FilledRectangleElement(3, 3, (int)width - 6, EntryTitleHeight - 3,
            new TVFillSolidColor(() => EntryTitleFill));
        entry.AddChild(titleStrip, "title");
        var title = MakeText(channel.IsReturn ? "Sends · return" : "Sends", fontSmall, new TVColor(() => TextColor), width - 40);
        title.ElementTrait<PositionTrait>().Set(new TVVector(5, 1));
        titleStrip.AddChild(title, "text");
        TooltipElement.Attach(titleStrip, channel.IsReturn
            ? "This is a return channel: other channels send to it. It can send on to another return too."
            : "Copies of this channel's audio into return channels, for a shared reverb or delay");
        IconButton.Build(titleStrip, (int)width - 24, 2, 16, 14, UIFont.Icon(UIFont.Symbol.Ic_baseline_add), () => ControlAccent, ToggleOffRoundedFill,
            "add-send", "Send this channel to a return channel",
            () =>
            {
                var mouse = GustUI.Resources.StaticResources.InputManager.CurrentMouseState;
                OpenSendPopup(new Vector2(mouse.X, mouse.Y));
            });
        float top = ContentTop + 2;
        if (showsFeeders)
        {
            string names = string.Join(", ", feeders.Select(f => SendMath.NameOf(f.Item1)));
            var fedBy = MakeText("Fed by " + names, fontSmall, new TVColor(() => DimText), width - 12);
            fedBy.WordWrap = false;
            fedBy.ElementTrait<PositionTrait>().Set(new TVVector(6, top + 2));
            entry.AddChild(fedBy, "fed-by");
            TooltipElement.Attach(fedBy, string.Join("\n", feeders.Select(f =>
                SendMath.NameOf(f.Item1) + ": " + SendMath.LevelText(f.Item2.Level) + (f.Item2.PreFader ? ", pre-fader" : ", post-fader"))));
            top += 18;
        }
        if (sendCount == 0)
        {
            var hint = MakeText("No sends. + adds one.", fontSmall, new TVColor(() => DimText), width - 12);
            hint.ElementTrait<PositionTrait>().Set(new TVVector(6, top + 4));
            entry.AddChild(hint, "hint");
        }
        for (int i = 0; i < sendCount; i++)
        {
            var send = channel.Sends[i];
            int col = i / rows;
            int row = i % rows;
            BuildControlCell(entry, SendSpec(send), 6 + col * CellWidth, top + row * CellHeight);
        }
        entryRoots.Add(entry);
        entryWidths.Add(width);
        entryDeviceIds.Add(null);
    }

    /// <summary>
    /// The send is shown through a component made for it, carrying the send's id and the target's
    /// name, so the shared cell code can format and label it. Lane id and "send.level" make the
    /// level automatable. Its right-click menu adds pre/post switching and removal, and removal
    /// re-checks that the send still exists.
    /// </summary>
    private ControlSpec SendSpec(ChannelSend send)
    {
        var sendId = send.Id;
        var target = song?.Channels.FirstOrDefault(c => c.Id == send.TargetChannelId);
        string targetName = target != null ? SendMath.NameOf(target) : "(missing)";
        var component = new ModuleInstance { Id = sendId, Name = targetName };
        return new ControlSpec
        {
            Label = targetName + (send.PreFader ? " (pre)" : ""), OwnerLabel = "Send", Desc = ModuleRegistry.SendLevelPort,
            Style = "knob", Component = component,
            Read = () => send.Level,
            Write = v => history?.Do(new SetSendLevelEdit(channel.Id, sendId, send.Level, v)),
            LaneModuleInstanceId = sendId, LaneParamId = "send.level",
            ExtraMenuItems = () => new List<MenuItemModel>
            {
                new MenuItemModel
                {
                    Text = send.PreFader ? "Post-fader" : "Pre-fader", Icon = UIFont.Icon(UIFont.Symbol.Ic_baseline_swap_horiz),
                    Action = _ =>
                    {
                        history.Do(new SetSendPreFaderEdit(channel.Id, sendId, !send.PreFader));
                        history.BreakCoalescing();
                        StatusBar.ShowTransient(send.PreFader
                            ? "The send to " + targetName + " is pre-fader: the channel's fader and pan no longer change it"
                            : "The send to " + targetName + " is post-fader: it follows the channel's fader and pan");
                    },
                },
                new MenuItemModel
                {
                    Text = "Remove send", Icon = UIFont.Icon(UIFont.Symbol.Ic_baseline_clear),
                    Action = _ =>
                    {
                        if (!channel.Sends.Any(s => s.Id == sendId)) return;
                        history.Do(new RemoveSendEdit(channel.Id, sendId));
                        history.BreakCoalescing();
                        StatusBar.ShowTransient("Removed the send to " + targetName + " (Ctrl+Z undoes)");
                    },
                },
            },
        };
    }

    /// <summary>
    /// Lists every valid target from SendMath.Targets. An empty-text item follows when there are
    /// any, then the new-return item, which is disabled on the master channel.
    /// </summary>
    private void OpenSendPopup(Vector2 screenPos)
    {
        CloseSendPopup();
        if (song == null) return;
        var items = new List<MenuItemModel>();
        foreach (var target in SendMath.Targets(song, channel))
        {
            var targetId = target.Id;
            items.Add(new MenuItemModel { Text = SendMath.NameOf(target), Action = _ => AddSendTo(targetId) });
        }
        if (items.Count > 0) items.Add(new MenuItemModel { Text = "", Icon = null });
        items.Add(new MenuItemModel
        {
            Text = "New return channel (reverb)", Icon = UIFont.Icon(UIFont.Symbol.Ic_baseline_add),
            Enabled = !channel.IsMaster, Action = _ => AddSendToNewReturn(),
        });
        sendPopup = new FruitPopupMenu(items, 230);
        var size = window.GetSize().AsXna;
        float left = Math.Min(screenPos.X, Math.Max(0, size.X - 240));
        sendPopup.ElementTrait<PositionTrait>().Set(new TVVector(left, Math.Max(0, Math.Min(screenPos.Y, size.Y - 120))));
        window.AddChild(sendPopup, "stack-send-popup");
    }

    private void CloseSendPopup()
    {
        sendPopup?.Kill();
        sendPopup = null;
    }

    /// <summary>
    /// Refused with a message when there is no song or when the send would loop back into this
    /// channel.
    /// </summary>
    private void AddSendTo(Guid targetId)
    {
        if (song == null || SendMath.WouldCycle(song, channel.Id, targetId))
        {
            StatusBar.ShowTransient("That send would feed this channel back into itself");
            return;
        }
        history.Do(new AddSendEdit(channel.Id, new ChannelSend { TargetChannelId = targetId }));
        history.BreakCoalescing();
        var target = song.Channels.FirstOrDefault(c => c.Id == targetId);
        StatusBar.ShowTransient("Sending to " + (target != null ? SendMath.NameOf(target) : "the return") + " at " + SendMath.LevelText(0.5f) + ", post-fader. Right-click the knob for pre-fader.");
    }

    /// <summary>
    /// Both steps go into one composite edit, so a single undo removes the new return and the send
    /// to it together.
    /// </summary>
    private void AddSendToNewReturn()
    {
        if (song == null) return;
        var returnChannel = ReturnChannels.Build(song, ReturnChannels.NextPosition(song));
        history.Do(new CompositeEdit("add a return and a send to it", new IEdit[]
        {
            new AddChannelEdit(returnChannel, "add return channel"),
            new AddSendEdit(channel.Id, new ChannelSend { TargetChannelId = returnChannel.Id }),
        }));
        history.BreakCoalescing();
        StatusBar.ShowTransient("Added " + returnChannel.Name + " (a reverb) and sent this channel to it");
    }

    // ------------------------------------------------------------------------- Nested types

    private sealed class PortDot
    {
        public Guid? DeviceId;
        public string PortId;
        public bool IsInput;
        public PortDescriptor Desc;
        public FilledRectangleElement Element;
    }

    private sealed class BoundControl
    {
        public Func<float> Read;
        public Action<float> Apply;
    }

    /// <summary>
    /// Desc supplies the range Update uses to normalize the live value before calling Apply.
    /// </summary>
    private sealed class LiveBinding
    {
        public Guid ModuleInstanceId;
        public string ParamId;
        public PortDescriptor Desc;
        public Action<float?> Apply;
    }

    /// <summary>
    /// Read and Write close over the live model object. A LaneModuleInstanceId of Guid.Empty or a
    /// null LaneParamId opts out of the lane menu and live lamp. Universal marks the leading Mix or
    /// Voices control, which gets the shaded pill.
    /// </summary>
    private sealed class ControlSpec
    {
        public string Label;
        public string OwnerLabel;
        public PortDescriptor Desc;
        public string Style;
        public ModuleInstance Component;
        public ParamText.ValueScale Scale;
        public Func<float> Read;
        public Action<float> Write;
        public Guid LaneModuleInstanceId;
        public string LaneParamId;
        public bool Universal;
        public Func<List<MenuItemModel>> ExtraMenuItems;

        /// <summary>
        /// Formatting uses the owning component and the optional scale, which user-module inner
        /// controls leave null.
        /// </summary>
        public string Format(float value) => ParamText.Format(Component, Desc, value, Scale);
    }
}
