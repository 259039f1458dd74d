/*
 * Holds the sequencer view's layout constants, draw depths, pooled elements and drag and selection
 * state, and builds the marker lane, a strip along the bottom of the bar ruler. BuildMarkerLane
 * creates the lane inside rulerPanel. LayoutMarkerLane later stretches the lane to bodyWidth, and
 * its null-conditional makes it a no-op before the lane is built. MarkerVisualAt grows the
 * markerVisuals pool on demand, so a caller can ask for any index and reuse the same elements from
 * one redraw to the next. Hide collapses an element to zero size rather than detaching it.
 * rulerPanel and bodyPanel must be non-null before either builder runs, since both add children to
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Selbevex.Audio;
using Selbevex.Core;
using GustUI.Elements;
using GustUI.Managers;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
{
    /// <summary>
    /// Top offset, inside the ruler panel, of the marker lane and of every marker band, edge and
    /// end edge; chips sit one pixel lower.
    /// </summary>
    private const int BarRulerHeight = 18;
    /// <summary>
    /// Height shared by the lane, each marker band and both marker edges; LayoutMarkerLane keeps
    /// this height and changes only the width.
    /// </summary>
    private const int MarkerLaneHeight = 16;

    /// The model's record of them.
    private Song MarkerSong => model.Song;

    private const float MarkerGrabPixels = 5f;
    /// <summary>
    /// Passed as the width argument to MakeText for each marker label that MarkerVisualAt creates;
    /// the chip also clips its children, so text is further cut at the chip's current width.
    /// </summary>
    private const float MarkerLabelMaxPixels = 150f;

    /// The marker lane — a thin full-width strip under the bar ruler.
    private readonly System.Collections.Generic.List<MarkerVisual> markerVisuals = new();
    /// <summary>
    /// Null until BuildMarkerLane runs; LayoutMarkerLane reads it through a null-conditional, so a
    /// layout pass before the lane is built does nothing.
    /// </summary>
    private FilledRectangleElement markerLane;
    private FruitPopupMenu markerMenu;
    private readonly System.Collections.Generic.List<MenuItemModel> markersMenuItems = new();
    private int markersMenuFixedCount;
    private MarkerDrag markerDrag;
    private readonly Stopwatch markerClickClock = new();
    private Guid? markerClickId;
    private float markerClickX;
    private int markerGesture;
    private const string NoMarkersHint =
        "No markers yet - M adds one at the playhead, or double-click the marker lane";

    private const int Margin = 10;
    private const int TimelineMargin = 0;
    /// <summary>
    /// Total ruler height; the marker lane starts at BarRulerHeight (18) and is MarkerLaneHeight
    /// (16) tall, so it ends at 18 + 16 = 34 and fills exactly the bottom of the ruler.
    /// </summary>
    private const int RulerHeight = 34;
    private const int ScrollbarHeight = 12;
    private const int DefaultGutterWidth = 160;
    private const int MinGutterWidth = 120;
    private const int ChannelIndentPixels = 8;
    private const int FoldColumnWidth = 14;
    private const int GutterSplitterWidth = 5;
    /// <summary>
    /// Static, so the manual gutter width and its flag are shared by every SequencerView instance
    /// rather than held per view.
    /// </summary>
    internal static int GutterWidthManual;
    internal static bool GutterWidthIsManual;
    private int gutterWidthFloor;
    private float panelWidth;
    private const int ToolbarButtonSize = 26;
    private const int ToolbarButtonStep = 30;
    private const int CostStripHeight = 14;
    /// <summary>
    /// Static, like the lane selection and mini-roll flag below, so the value is shared by all
    /// instances of the view.
    /// </summary>
    private static bool ShowMixerStrip;
    internal static Guid? SelectedLaneId;
    internal static bool GlobalMiniRoll;
    private int rowHeight;
    private const int RowResizeBarHeight = 5;
    private int[] rowTop;
    private const int LaneBandRowHeight = 26;
    private const int LaneGhostSize = 6;
    private const int LaneDotSize = 8;
    private const float LaneHitSlopPixels = 8f;
    private const float MinBarWidth = 10f;
    private const float MaxBarWidth = 4000f;
    private const float DefaultBarWidth = 40f;
    private const float DragThresholdPixels = 4f;
    private const float ZoomStepFactor = 1.15f;
    private const int RulerTicksPerBeat = 4;
    private const float RulerLabelMinSpacingPx = 60f;
    private const float MinRowZoom = 1f;
    private const float MaxRowZoom = 4f;
    private const float VScrollbarWidth = 12f;
    /// <summary>
    /// Depth constants rise from the backdrop (0) through blocks, overlay curves, ghost tails and
    /// run labels to the playhead (1000000).
    /// </summary>
    private const int DepthVizBackdrop = 0;
    private const int DepthStripe = 1;
    private const int DepthGridLine = 2;
    private const int DepthBlock = 3;
    private const int DepthBlockWaveBase = 100;
    private const int DepthOverlayCurve = 500000;
    private const int DepthGhostTail = 600000;
    private const int DepthRunLabel = 900000;
    private const int DepthPlayhead = 1000000;
    private const int LabelLaneHeight = 14;
    private const int MaxLabelRunCells = 33;
    private const float MinLabelBoxWidth = 16f;
    private const float LabelRunGap = 2f;
    private const float LabelInkSlack = 2f;
    private const float MinDetailBlockWidth = 16f;
    private const int MaxLoopSeams = 31;
    private const float MinLoopSeamTileWidth = 18f;
    private const float RenderBarHeight = 2f;
    private const int TfxCodeMinHeight = 14;
    private readonly RalriTorGame studioGame;
    private ModalWindowElement builtModal;
    /// <summary>
    /// These modal layout values are static, so a newly constructed view can read what an earlier
    /// instance left in them.
    /// </summary>
    private static TVVector preservedModalPosition;
    private static TVVector preservedModalSize;
    private static bool preservedModalFullScreen;
    private static bool preservedExplorerOpen;
    private static bool preservedClipEditorOpen;
    private bool closeRequested;
    private int timelineHeight;
    private readonly System.Collections.Generic.List<InputManager.KeyboardHook> hooks;
    private const long DeferredHistoryQuietMs = 1500L;
    private bool deferredHistoryDirty;
    private bool deferredAudioDirty;
    private long deferredHistoryDueMs;
    private int? deferredBounceBar;
    private SequencerBlockVm lastClickBlock;
    private readonly Stopwatch doubleClickClock;
    private SequencerBlockVm pendingSelectOnlyBlock;
    private Toasts.ProgressToast decodeToast;
    private bool decodeToastDismissed;
    private int lastDecodeShown;
    private Toasts.ProgressToast renderToast;
    private bool renderToastDismissed;
    private int lastRenderShown;
    private readonly RevealDelay renderToastDelay;
    private FilledRectangleElement playButton;
    private TextElement playButtonLabel;
    private FilledRectangleElement loopModeButton;
    private TextElement loopModeLabel;
    private FilledRectangleElement metronomeButton;
    private FilledRectangleElement miniRollButton;
    private TextElement miniRollLabel;
    private ToolbarElement toolbar;
    private HorizontalStackElement toolbarButtons;
    private FilledRectangleElement modalBody;
    private FilledRectangleElement horizontalZoomButton;
    private FilledRectangleElement verticalZoomButton;
    private PopoverElement zoomPopover;
    private SliderElement zoomPopoverSlider;
    private bool zoomPopoverVertical;
    private FilledRectangleElement timelinePanel;
    private FilledRectangleElement rulerPanel;
    private FilledRectangleElement rulerLine;
    private FilledRectangleElement bounceProgressIndicator;
    private FilledRectangleElement gutterPanel;
    private FilledRectangleElement bodyPanel;
    private FilledRectangleElement playhead;
    private HorizontalScrollbarElement scrollbar;
    private VerticalScrollbarElement vScrollbar;
    private FilledRectangleElement stripPanel;
    private MixerStripView mixerStrip;
    private SampleClipEditorPanel clipEditor;
    private Guid? markedClipId;
    private readonly System.Collections.Generic.List<FilledRectangleElement> rowStripes;
    private readonly System.Collections.Generic.List<FilledRectangleElement> gridLinePool;
    private readonly System.Collections.Generic.List<TextElement> rulerLabelPool;
    private readonly System.Collections.Generic.List<BlockView> blockPool;
    private readonly System.Collections.Generic.List<RunLabelView> runLabelPool;
    private int blockPoolAttached;
    private int gridLinePoolAttached;
    private int rulerLabelPoolAttached;
    private readonly Dictionary<string, float> nameWidthCache;
    internal const float BlockFaceBackgroundAlpha = 0.45f;
    private TVFillSolidColor[] fillNormal;
    private TVFillSolidColor[] fillSelected;
    private Color[] blockOutlineColor;
    private Color[] blockColorNormal;
    private Color[] blockColorSelected;
    private Color[] waveTintDark;
    private Color[] waveTintLight;
    private TVFillSolidColor fxOnlyBlockFill;
    private TVFillSolidColor[] ghostBlockFill;
    private Color[] ghostOutlineColor;
    private const float GhostFaceAlpha = 0.55f;
    private const float GhostWaveAlpha = 0.6f;
    private VisPanelElement vizBackdrop;
    private TVFillSolidColor[] rowStripeFill;
    private TVFillSolidColor gridLineFill;
    private TVFillSolidColor[] gutterRowTintA;
    private TVFillSolidColor[] gutterRowTintB;
    private TVFillSolidColor[] gutterRowFill;
    private TVFillSolidColor[] gutterAccentFill;
    private TVInt borderNone;
    private TVInt borderSelected;
    private TVBorderColorFill normalBorderFill;
    private TVBorderColorFill pendingBorderFill;
    private TVInt borderPending;
    private TVFillSolidColor pendingBadgeFill;
    private TVFill resizeHandleFill;
    private TVSmartFill fadeHandleFill;
    private readonly TVFill introVeilFill;
    private TVFont fontMain;
    private TVFont fontSmall;
    private TVFont fontIcon;
    private TVFont fontLabel;
    private TVFont fontHidden;
    private TVColor labelForeground;
    private TVFillSolidColor labelClipFill;
    private readonly Dictionary<string, TVText> blockNameTexts;
    private readonly Dictionary<long, TVText> barNumberTexts;
    private readonly TVText playText;
    private readonly TVText pauseText;
    private float barWidth;
    private float panPx;
    private float bodyWidth;
    private bool viewDirtyFlag;
    private bool contentDirty;
    private bool panDirty;
    private int bindGeneration;
    private bool rebindPanOnly;
    private bool curvesDirty;
    private float rowZoom;
    private float panY;
    private float viewportHeight;
    private Vector2 lastWindowSize;
    private int lastTimelineTop;
    private readonly Stopwatch transportClock;
    private double transportOriginBars;
    private double pausedAtBars;
    private readonly Dictionary<int, SequencerBlockVm> blockIndex;
    private readonly HashSet<Guid> visiblePatternScratch;
    private HashSet<Guid> publishedVisiblePatterns;
    private readonly Dictionary<WaveformSourceId, CachedWave> waveCache;
    private bool wavesEnabled;
    private WaveformRenderMode waveRenderMode;
    private int lastPeaksVersion;
    private GustUI.ThemeMode lastBoundThemeMode;
    private int lastLoopDecodeGeneration;
    private readonly Dictionary<Guid, (float, float)> miniRollPitchRangeCache;
    private int fadeDragTicks;
    private const float FadeHandleZone = 8f;
    private const float FadeHandleSize = 7f;
    private float slipStartX;
    private int slipStartOffset;
    private int slipTargetOffset;
    private const float ResizeHandleWidth = 10f;
    private const float ClipEdgeHandleWidth = 5f;
    private DragMode mode;
    private int dragTargetLength;
    private bool marqueePressInBand;
    private TimeSelection selectionValue;
    /// <summary>
    /// Static, so the last time selection and the song it belongs to are shared across all views,
    /// not owned by one instance.
    /// </summary>
    internal static TimeSelection LastSelection;
    internal static Song LastSelectionSong;
    private FruitPopupMenu selectionMenu;
    private int marqueeAnchorTick;
    private int marqueePressTick;
    private int marqueeAnchorRow;
    private readonly System.Collections.Generic.List<FilledRectangleElement> selectionBands;
    private readonly System.Collections.Generic.List<FilledRectangleElement> overlapBands;
    private bool marqueeDragging;
    private bool marqueeAcrossAllChannels;
    private Vector2 marqueePressScreen;
    private float panStartPx;
    private int panPressRow;
    private float middlePanStartPx;
    private float middlePanPressX;
    private int dragTargetTick;
    private int dragTargetLengthTicks;
    private int dragFixedEndTick;
    private bool dragStretches;
    private bool rulerScrubbing;
    private int scrubLastSeekBar;
    private Vector2 pressScreen;
    private Vector2 lastHeldMouse;
    private System.Collections.Generic.List<int> snapEdges;
    private int? snapGuideTick;
    private FilledRectangleElement snapGuide;
    private bool fineWasHeld;
    private Vector2 fineReleaseAnchor;
    private const float FineReleaseSlopPixels = 4f;
    private SequencerBlockVm dragBlock;
    private float dragGrabOffsetX;
    private int dragTargetChannel;
    private int dragTargetBar;
    private readonly System.Collections.Generic.List<SequencerBlockVm> dragGroup;
    private readonly System.Collections.Generic.List<ClipGroupDrag.Member> dragMembers;
    private bool dragCopying;
    private System.Collections.Generic.List<int> snapEdgesMove;
    private System.Collections.Generic.List<int> snapEdgesCopy;
    private readonly AutomationRecorder automationRecorder;
    private const float VizBackdropOpacity = 0.55f;
    private bool layoutVerticalScrollbarNeeded;
    private bool layoutHorizontalScrollbarNeeded;
    private const int LockGlyphWidth = 13;
    private bool glueBusy;
    internal const string MelodyLabel = "Sequence the melody…";
    internal const string ChopLabel = "Chop into a drum kit…";
    internal const string CuesToPadsLabel = "Send cues to drum pads";
    private SequencerBlockBinder blockBinderInstance;
    private const float EditMarkHeight = 4f;
    private int nextWaveGroup;
    private FilledRectangleElement dragDropGhost;
    private FilledRectangleElement dragDropBadge;
    private TextElement dragDropBadgeText;
    private const int NewChannelBadgeWidth = 260;
    private string dragDropBadgeShown;
    private readonly System.Collections.Generic.List<FilledRectangleElement> dropScrimBody;
    private readonly System.Collections.Generic.List<FilledRectangleElement> dropScrimGutter;
    private bool dropScrimsShown;
    private ExplorerDragPayload externalDragPayload;
    private string externalDragPath;
    private readonly Queue<DroppedFileEventArgs> droppedFiles;
    private bool externalDragBelowChannels;
    private int externalDragNewChannelBar;
    private ExplorerDragPayload pendingNewChannelDrop;
    private Guid pendingNewChannelId;
    private SequencerGutterRows gutterRowsInstance;
    private readonly TVColor toggleOffText;
    private readonly TVColor toggleOnText;
    private readonly TVColor onIconText;
    private readonly TVFillSolidColor resizeBarFill;
    private RowDropTarget rowDropTarget;
    private FilledRectangleElement rowDropParentGlow;
    private bool rowReordering;
    private int rowReorderFrom;
    private float rowReorderGrabDy;
    private bool rowReorderMoved;
    private FilledRectangleElement rowDropIndicator;
    private object resizeTarget;
    private float resizeGrabDy;
    private FilledRectangleElement gutterSplitter;
    private bool gutterDragging;
    private float gutterDragGrabDx;
    private bool contentPackPickPending;
    private bool contentPackPublishPending;
    private bool moduleBundlePickPending;
    private static Action<byte[]> presetPackArtPick;
    private bool midiImportPending;
    private readonly System.Collections.Generic.List<LaneBandView> laneBands;
    private readonly System.Collections.Generic.List<TfxBandView> tfxBands;
    private readonly Dictionary<Guid, Guid> armedTfxSlot;
    private FruitPopupMenu tfxPopup;
    private TfxRegion selectedTfxRegion;
    private Guid selectedTfxLaneId;
    private Guid selectedTfxChannelId;
    private static bool automationClipboardLoaded;
    private static bool lastCopyWasAutomation;
    private const int MaxPasteItemsInLaneMenu = 10;
    private LaneBandView lastLaneBand;
    private double lastLaneBeats;
    private FruitPopupMenu laneMenu;
    private readonly System.Collections.Generic.List<AddLaneRowView> addLaneRows;
    private readonly System.Collections.Generic.List<AddLaneRowView> addTfxRows;
    private readonly System.Collections.Generic.List<OverlayCurveView> overlayCurves;
    private FruitPopupMenu addLanePopup;
    private LaneBandView dragLaneBand;
    private int dragPointIndex;
    private LaneBandView laneMarqueeBand;
    private Vector2 laneMarqueeStartLocal;
    private bool laneMarqueeActive;
    private const int LaneHandleSize = 7;
    private const float MinHandleSegmentPixels = 24f;
    private const long HandleDoubleClickMs = 400L;
    private LaneBandView curveDragBand;
    private int curveDragIndex;
    private float curveDragStartMid;
    private float curveDragStartValue;
    private long lastHandlePressMs;
    private int lastHandlePressIndex;
    private Guid lastHandlePressLane;
    private int[] rowDepth;
    private bool[] rowHidden;
    private const double SelectionBreatheSeconds = 2.4;
    private const float SelectionAlphaBase = 0.335f;
    private const float SelectionAlphaSwing = 0.025f;
    private StackPanelView stackPanel;
    private int lastNrtLanesWaited;
    private DateTime nextNrtWaitReport;
    private TfxBandView tfxDragBand;
    private TfxDrag tfxDragKind;
    private TfxRegion tfxDragRegion;
    private double tfxDragGrabBeats;
    private double tfxDragOriginalStart;
    private double tfxDragOriginalLength;
    private double tfxDragAnchorBeats;
    private double tfxDragEndBeats;
    private FilledRectangleElement tfxDragGhost;
    private FruitPopupMenu loopMenu;
    private double scrubStartBars;
    private FilledRectangleElement recordButton;
    private static Song armedSong;
    private bool playingBeforeRecord;
    private readonly HashSet<Guid> tookNotes;
    private LaneBandView trickDragBand;
    private TrickPart trickDragPart;
    private int trickDragIndex;
    private double trickDragAnchorBeats;
    private System.Collections.Generic.List<TrickRegion> trickDragFrom;
    private bool trickDragChanged;
    private double trickDragResultStart;
    private Vector2 trickDragPressScreen;
    private FruitPopupMenu trickRateMenu;
    private Guid selectedTrickLaneId;
    private Guid selectedTrickChannelId;
    private double selectedTrickStart;

    // ── Markers ──────────────────────────────────────────────────────────
    //
    // A thin full-width lane under the bar ruler.
    private void BuildMarkerLane() {
        // Placed at x 0 and y BarRulerHeight with a provisional width of 100 that LayoutMarkerLane
        // replaces with bodyWidth. The fill is a lambda, so the theme is read each time it is
        // evaluated and the colour follows theme changes, mixing 55% of the way from
        // SurfaceBackdrop toward SurfaceHeader.
        markerLane = new FilledRectangleElement(0, BarRulerHeight, 100, MarkerLaneHeight,
            new TVFillSolidColor(() => Color.Lerp(GustUI.Resources.StaticResources.Theme.SurfaceBackdrop,
                GustUI.Resources.StaticResources.Theme.SurfaceHeader, 0.55f)));
        // Added to the ruler panel, so its y of 18 is relative to the ruler and not to the body;
        // this throws if rulerPanel has not been created yet.
        rulerPanel.AddChild(markerLane, "marker-lane");
        TooltipElement.Attach(markerLane,
            "Markers and sections. Double-click to add a marker, right-click for more (M adds one at the "
            + "playhead)");
    }

    /// <summary>
    /// Sets only the width from bodyWidth and keeps the height fixed; a body 800 pixels wide gives
    /// an 800 by 16 lane.
    /// </summary>
    private void LayoutMarkerLane() => markerLane?.ElementTrait<SizeTrait>()
        .Set(new TVVector(bodyWidth, MarkerLaneHeight));

    /// <summary>
    /// Returns the visual at index, first creating every missing entry up to and including it. With
    /// one entry pooled, a request for index 3 creates entries 1, 2 and 3 in order, so the pool
    /// stays dense and each entry's names match its position. A negative index skips the loop and
    /// throws from the list indexer.
    /// </summary>
    private MarkerVisual MarkerVisualAt(int index) {
        while (markerVisuals.Count <= index) {
            // n is the index the new entry will occupy, read before Add; every child name uses it
            // so that each pooled entry's elements stay distinct within their panels.
            int n = markerVisuals.Count;
            // All parts start transparent. The band and chip start zero wide and the body line
            // zero tall, so a fresh entry shows nothing until it is sized and coloured. The chip
            // sits at BarRulerHeight + 1 with height 14, leaving a one-pixel inset above and below
            // inside the 16-pixel lane. The label's colour is a lambda over MarkerChipText, so it
            // is re-read on every evaluation.
            var v = new MarkerVisual {
                Band = new FilledRectangleElement(0, BarRulerHeight, 0, MarkerLaneHeight,
                    new TVFillSolidColor(Color.Transparent)),
                Edge = new FilledRectangleElement(0, BarRulerHeight, 2, MarkerLaneHeight,
                    new TVFillSolidColor(Color.Transparent)),
                EndEdge = new FilledRectangleElement(0, BarRulerHeight, 1, MarkerLaneHeight,
                    new TVFillSolidColor(Color.Transparent)),
                Chip = new FilledRectangleElement(0, BarRulerHeight + 1, 0, 14,
                    new TVFillSolidColor(Color.Transparent)),
                Label = MakeText("", fontSmall, new TVColor(() => MarkerChipText), MarkerLabelMaxPixels),
                BodyLine = new FilledRectangleElement(0, 0, 1, 0, new TVFillSolidColor(Color.Transparent)),
            };
            ((Element) v.Band).AddTrait<CursorTrait>().Set(new TVText("Move"));
            ((Element) v.Chip).AddTrait<CursorTrait>().Set(new TVText("Move"));
            ((Element) v.Edge).AddTrait<CursorTrait>().Set(new TVText("Move"));
            ((Element) v.EndEdge).AddTrait<CursorTrait>().Set(new TVText("TrimRight"));
            // A four-pixel left inset for the text; once the label is a child of the chip, this
            // position is relative to the chip.
            v.Label.ElementTrait<PositionTrait>().Set(new TVVector(4f, 0f));
            v.Chip.AddChild(v.Label, "label");
            // Clipping keeps a long label within the chip's current width instead of letting the
            // text spill past the chip.
            v.Chip.ClipChildren = true;
            // Band, edge, end edge and chip all go into the ruler panel with the lane, and each
            // name carries n so that repeated entries do not collide.
            rulerPanel.AddChild(v.Band, "marker-band-" + n);
            rulerPanel.AddChild(v.Edge, "marker-edge-" + n);
            rulerPanel.AddChild(v.EndEdge, "marker-end-" + n);
            rulerPanel.AddChild(v.Chip, "marker-" + n);
            // The line is on the body panel, not the ruler.
            v.BodyLine.Depth = 999995;
            bodyPanel.AddChild(v.BodyLine, "marker-line-" + n);
            // Appended only after every element is attached, so Count grows by exactly one per
            // pass and the loop ends once index is in range.
            markerVisuals.Add(v);
        }
        return markerVisuals[index];
    }

    /// Collapses an element to nothing, without taking it out of its panel.
    private static void Hide(FilledRectangleElement element) =>
        element.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
}
