/*
 * Holds the sequencer view's shared static state, theme-driven button fills, menu callbacks and
 * the small record and layout types used to draw blocks, lanes, markers and trick clips. The
 * static sets and dictionaries are keyed by channel or lane Guid and live for the whole process,
 * so every SequencerView instance sees the same expansion, trick-mode and row-height state.
 * PlaceBlock culls blocks outside a BlockViewport, then reuses or creates a pooled BlockView,
 * notes the block's pattern id and binds the view at pixel coordinates. TrickClipLayout works out
 * button, slider and label rectangles from a clip's x span and height, and hit-tests them in
 * priority order.
 */
using System.Diagnostics;
using RalriTor.Data;
using GustUI;
using GustUI.Elements;
using GustUI.Models;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Xna;
using Microsoft.Xna.Framework.Input;
using Selbevex.Audio;
using Selbevex.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using MoonSharp.Interpreter;
using static GustUI.Resources.StaticResources;

namespace RalriTor;

public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
{
    private static readonly Microsoft.Xna.Framework.Color MarkerChipText =
        new Microsoft.Xna.Framework.Color(18, 18, 22);
    /// <summary>Lanes flipped to Trick Mode.</summary>
    internal static readonly HashSet<Guid> TrickModeLaneIds = new();
    /// <summary>
    /// These collections are static, so their contents are shared by every instance and persist
    /// after a view is gone.
    /// </summary>
    internal static readonly HashSet<Guid> ExpandedLaneChannelIds = new();
    internal static readonly HashSet<Guid> ExpandedTfxChannelIds = new();
    internal static readonly Dictionary<Guid, int> ChannelRowHeights = new();
    internal static readonly Dictionary<Guid, int> LaneRowHeights = new();
    private static bool preservedModalFillsAvailableSpace = true;
    /// <summary>
    /// A null host is ignored, which keeps the current modal instead of clearing it.
    /// </summary>
    private void AdoptModalHost(ModalWindowElement host)
    {
        if (host is not null) modal = host;
    }
    /// <summary>
    /// Each fill is built from lambdas, so it reads the current Theme whenever it is evaluated.
    /// Hovered blends 18% toward the accent colour and pressed blends 32%.
    /// </summary>
    private static readonly ButtonStates toolbarButtonStates = new()
    {
        NormalFill = new TVFillRoundedColor(() => StaticResources.Theme.SurfaceRaised, 0, () => StaticResources.Theme.SurfaceBorder, 1),
        HoveredFill = new TVFillRoundedColor(() => Color.Lerp(StaticResources.Theme.SurfaceRaised, StaticResources.Theme.AccentSelection, 0.18f), 0, () => StaticResources.Theme.AccentSelection, 1),
        PressedFill = new TVFillRoundedColor(() => Color.Lerp(StaticResources.Theme.SurfaceRaised, StaticResources.Theme.AccentSelection, 0.32f), 0, () => StaticResources.Theme.AccentSelection, 1)
    };

    /// <summary>
    /// Both the button and the shortcut only raise the flag. Neither one closes the view directly.
    /// </summary>
    private void OnCloseButtonClicked() { closeRequested = true; }
    private void OnCloseShortcut() { closeRequested = true; }
    /// <summary>
    /// Static, so a copied area is available to every instance.
    /// </summary>
    private static ClipboardArea clipboard = ClipboardArea.Empty;
    private static readonly Color ChromaGreen = new(0, 177, 64);
    private static readonly Color ChromaMagenta = new(255, 0, 255);

    /// <summary>Dropped file extensions that route into the sequencer.</summary>
    private static readonly string[] DroppedImportExtensions =
        { ".mid", ".midi", ".sf2", ".vitalbank", ".vital", ".ezmodsrc", ".ezmod" };

    /// <summary>
    /// The normal fill is a fixed colour. Hovered re-reads the theme and blends 55% toward the
    /// accent, and pressed uses the accent itself.
    /// </summary>
    private static readonly ButtonStates GutterSplitterStates = new()
    {
        NormalFill = new TVFillSolidColor(new Color(58, 58, 72)),
        HoveredFill = new TVFillSolidColor(() => Color.Lerp(new Color(58, 58, 72), StaticResources.Theme.AccentSelection, 0.55f)),
        PressedFill = new TVFillSolidColor(() => StaticResources.Theme.AccentSelection)
    };

    private static readonly TVFillSolidColor resizeBarActiveFill =
        new TVFillSolidColor(() => StaticResources.Theme.AccentSelection);
    private static readonly AutomationClipboard automationClipboard = new();
    private static readonly (TfxPlacement Placement, string Label)[] TfxPlacements =
    {
        (TfxPlacement.PreTfx, "Add PreTFX"),
        (TfxPlacement.PostTfx, "Add PostTFX"),
        (TfxPlacement.NrtTfx, "Add NRT TFX")
    };

    /// <summary>
    /// This is the active counterpart of toolbarButtonStates, with stronger blends of 40%, 55% and
    /// 70% toward the accent.
    /// </summary>
    private static readonly ButtonStates toolbarButtonActiveStates = new()
    {
        NormalFill = new TVFillRoundedColor(() => Color.Lerp(StaticResources.Theme.SurfaceRaised, StaticResources.Theme.AccentSelection, 0.40f), 0, () => StaticResources.Theme.AccentSelection, 1),
        HoveredFill = new TVFillRoundedColor(() => Color.Lerp(StaticResources.Theme.SurfaceRaised, StaticResources.Theme.AccentSelection, 0.55f), 0, () => StaticResources.Theme.AccentSelection, 1),
        PressedFill = new TVFillRoundedColor(() => Color.Lerp(StaticResources.Theme.SurfaceRaised, StaticResources.Theme.AccentSelection, 0.70f), 0, () => StaticResources.Theme.AccentSelection, 1)
    };

    /// <summary>
    /// Uses the null-conditional operator, so nothing happens when studioGame is null.
    /// </summary>
    private void SaveProjectFromMenu() => studioGame?.MenuSaveProject(false);
    private void CloseSequencerFromMenu() => studioGame?.CloseSequencer();
    private void CutFromMenu() => CutSelection(true);
    private void PasteFromMenu() => PasteAtSelection(true);
    private void DuplicateFromMenu() => QuickDuplicateSelection();
    private void OpenModuleEditorForChannel(Guid channelId) => studioGame?.OpenModuleEditor(channelId, null);
    private static readonly (AutomationShapePreset Preset, string Label)[] SegmentPresetLabels =
    {
        (AutomationShapePreset.Straight, "Straight"),
        (AutomationShapePreset.Exponential, "Exponential (slow start)"),
        (AutomationShapePreset.Logarithmic, "Logarithmic (fast start)"),
        (AutomationShapePreset.SCurve, "S-curve"),
        (AutomationShapePreset.Step, "Hold (step)")
    };

    private static readonly Stopwatch selectionBreatheClock = Stopwatch.StartNew();

    /// <summary>
    /// Returns false when MarkerSong or its Markers is null, as well as when no marker is a
    /// section.
    /// </summary>
    private bool HasSectionMarkers() => MarkerSong?.Markers?.Any(m => m.IsSection) ?? false;

    /// <summary>Visible range of the canvas a block is placed against.</summary>
    private struct BlockViewport
    {
        /// <summary>
        /// PlaceBlock treats firstBar..lastBar and firstRow..lastRow as visible ranges. It
        /// multiplies bar positions by bw and subtracts pan to get pixels.
        /// </summary>
        public int firstBar;
        public int lastBar;
        public int firstRow;
        public int lastRow;
        public float bw;
        public float pan;
    }

    /// <summary>How many <see cref="blockPool"/> slots the current pass has used.</summary>
    private struct BlockPoolCursor
    {
        /// <summary>
        /// Counts the slots handed out so far. PlaceBlock advances it only for blocks that are
        /// actually placed.
        /// </summary>
        public int used;
    }

    private void PlaceBlock(SequencerBlockVm block, int channel, float xBars, float lengthBars,
        ref BlockViewport view, ref BlockPoolCursor cursor)
    {
        // The last visible bar runs up to lastBar + 1, so a block is culled only when it starts
        // past that point. Example with firstBar 4 and lastBar 10: a block at 2 with length 1.5
        // ends at 3.5 and is skipped, a block at 11 is kept, and a block at 11.5 is culled.
        bool offscreen = xBars + lengthBars < view.firstBar || xBars > view.lastBar + 1
            || channel < view.firstRow || channel > view.lastRow;
        if (offscreen) return;

        BlockView slot;
        int index = cursor.used;
        // Pooled slots are reused in order. blockPoolAttached records how many have been attached,
        // so each index is attached only the first time it is reached.
        if (index < blockPool.Count)
        {
            slot = blockPool[index];
            if (index >= blockPoolAttached)
            {
                AttachBlockView(slot, index);
                blockPoolAttached = index + 1;
            }
        }
        else
        {
            // When the pool runs out, a new view is created and the attached count is set to the
            // pool size, which treats the new view as attached.
            slot = CreateBlockView();
            blockPoolAttached = blockPool.Count;
        }
        cursor.used = index + 1;

        // Only blocks whose clip has a pattern id add to visiblePatternScratch.
        if (ClipOfBlock(block)?.PatternId is Guid patternId)
            visiblePatternScratch.Add(patternId);

        // The x position is xBars * bw - pan and the width leaves a 2-pixel gap. Example: xBars 3,
        // bw 40 and pan 100 give x 20, and a length of 2 bars gives width 78.
        BindBlock(slot, block, channel, xBars * view.bw - view.pan, lengthBars * view.bw - 2f, lengthBars);
    }

    private sealed class MarkerVisual
    {
        public FilledRectangleElement Band;
        public FilledRectangleElement Edge;
        public FilledRectangleElement EndEdge;
        public FilledRectangleElement Chip;
        public TextElement Label;
        public FilledRectangleElement BodyLine;
        public float ShownWidth;
        public string ShownName = "";
        public string ShownTip = "";
    }

    private sealed class MarkerDrag
    {
        public Guid Id;
        public int PressTick;
        public float PressX;
        public int StartTick;
        public int StartLength;
        public int Edge;
        public bool Moved;
        public string Key = "";
    }

    internal sealed class BlockView
    {
        public FilledRectangleElement Rect;
        public WaveformElement Wave;
        public WaveformElement IntroWave;
        public FilledRectangleElement IntroVeil;
        public TVFillImage WaveFill;
        public FilledRectangleElement[][] FxQuarters;
        public TextElement[][] FxLabels;
        public WaveformElement TailGhost;
        public MiniPianoRollElement MiniRoll;
        public FilledRectangleElement PendingBadge;
        public TextElement ResizeModeLabel;
        public FilledRectangleElement RenderProgress;
        public FilledRectangleElement EditMark;
        public FilledRectangleElement EditMarkBar;
        public Guid? RenderPatternId;
        public float RenderProgressWidth;
        public float RenderProgressHeight;
        public FilledRectangleElement LoopOutline;
        public TVFillLoopOutline LoopOutlineFill;
        public FilledRectangleElement LeftHandle;
        public FilledRectangleElement RightHandle;
        public AutomationCurveElement FadeInCurve;
        public AutomationCurveElement FadeOutCurve;
        public FilledRectangleElement FadeInHandle;
        public FilledRectangleElement FadeOutHandle;
        public bool DetailDetached;
        public bool FxIndicatorsDetached;
        public SequencerBlockVm BoundBlock;
        public int BoundChannel;
        public float BoundWidth;
        public float RenderBarShownWidth = -1f;
        public float RenderBarShownTop = -1f;
        public int BindGeneration = -1;
    }

    internal sealed class RunLabelView
    {
        public FilledRectangleElement Clip;
        public TextElement Text;
        public SequencerBlockVm Block;
    }

    /// <summary>
    /// Only the constructor sets Valid to true, so default(RowDropTarget) has Valid false and can
    /// stand for "no target".
    /// </summary>
    private readonly struct RowDropTarget
    {
        public RowDropTarget(int hoverRow, bool asChild, Guid? parentId, int siblingIndex, int depth)
        {
            HoverRow = hoverRow;
            AsChild = asChild;
            ParentId = parentId;
            SiblingIndex = siblingIndex;
            Depth = depth;
            Valid = true;
        }
        public int HoverRow { get; }
        public bool AsChild { get; }
        public Guid? ParentId { get; }
        public int SiblingIndex { get; }
        public int Depth { get; }
        public bool Valid { get; }
    }

    private sealed class LaneBandView
    {
        public Guid ChannelId;
        public Guid LaneId;
        public PortDescriptor Desc;
        public FilledRectangleElement GutterRoot;
        public FilledRectangleElement Strip;
        public AutomationCurveElement Curve;
        public FilledRectangleElement MarqueeRect;
        public FilledRectangleElement StartGhost;
        public FilledRectangleElement EndGhost;
        public FilledRectangleElement ResizeBar;
        public FilledRectangleElement Remove;
        public FilledRectangleElement TrickButton;
        public TextElement TrickText;
        public Color Color;
        public AutomationCurveElement EffectCurve;
        public readonly List<FilledRectangleElement> TrickClips = new();
        public readonly List<FilledRectangleElement> Dots = new();
        public readonly List<FilledRectangleElement> Handles = new();
        public readonly HashSet<int> SelectedPointIndices = new();
    }

    private sealed class TfxBandView
    {
        public Guid ChannelId;
        public Guid LaneId;
        public FilledRectangleElement GutterRoot;
        public FilledRectangleElement Strip;
        public readonly List<FilledRectangleElement> Blocks = new();
    }

    private sealed class AddLaneRowView
    {
        public Guid ChannelId;
        public FilledRectangleElement Root;
    }

    private sealed class OverlayCurveView
    {
        public Guid ChannelId;
        public Guid LaneId;
        public AutomationCurveElement Curve;
    }

    private readonly struct TrickClipLayout
    {
        public const float Edge = 6f, ButtonWidth = 18f, ButtonHeight = 12f, SliderWidth = 8f;
        public TrickClipLayout(float x0, float x1, float height) { X0 = x0; X1 = x1; Height = height; }
        public float X0 { get; }
        public float X1 { get; }
        public float Height { get; }
        public float Width => X1 - X0;
        /// <summary>
        /// Width must be at least 18, so the two 6-pixel edge grab zones still leave some body
        /// between them.
        /// </summary>
        public bool CanResize => Width >= Edge * 3f;
        /// <summary>
        /// Buttons need a width of at least (6*2+20)*2 = 64 and a height of at least 18.
        /// </summary>
        public bool ShowButtons => Width >= (Edge * 2f + 20f) * 2f && Height >= ButtonHeight + 6f;
        public bool ShowSliders => Width >= 44f && Height >= 30f;
        public bool ShowName => Width >= 110f && Height >= 18f;
        /// <summary>
        /// Slower sits at X0+7. Faster sits at X0+7+18+3 = X0+28. Both are 18x12 and start 2 pixels
        /// down.
        /// </summary>
        public RectangleF Slower => new(X0 + Edge + 1f, 2f, ButtonWidth, ButtonHeight);
        public RectangleF Faster => new(X0 + Edge + ButtonWidth + 3f, 2f, ButtonWidth, ButtonHeight);
        /// <summary>
        /// NameX is X0+6+36+8 = X0+50, which places the label after both buttons.
        /// </summary>
        public float NameX => X0 + Edge + ButtonWidth * 2f + 8f;
        /// <summary>
        /// The width is clamped at 0 and reserves the edge plus 12 pixels on the right. Example
        /// with X0 0 and X1 200: NameX is 50 and the width is 200-6-12-50 = 132.
        /// </summary>
        public RectangleF Label => new(NameX, 0f, Math.Max(0f, X1 - Edge - 8f - 4f - NameX), 14f);
        /// <summary>
        /// Sliders start below the buttons, at 17, when the buttons are shown, and otherwise at 4.
        /// </summary>
        public float SliderTop => ShowButtons ? ButtonHeight + 5f : 4f;
        public float SliderBottom => Height - 5f;
        public RectangleF StartSlider => new(X0 + Edge + 1f, SliderTop, SliderWidth, SliderBottom - SliderTop);
        public RectangleF EndSlider => new(X1 - Edge - SliderWidth - 1f, SliderTop, SliderWidth, SliderBottom - SliderTop);
        /// <summary>
        /// Maps depth 0 to the slider bottom and depth 1 to the top, clamping out-of-range depths.
        /// Example with height 40 and buttons shown: top is 17, bottom is 35, and depth 0.5 gives
        /// 26.
        /// </summary>
        public float SliderY(float depth) => SliderBottom - Math.Clamp(depth, 0f, 1f) * (SliderBottom - SliderTop);
        /// <summary>
        /// This is the inverse of SliderY. Math.Max(1, ...) stops a zero or negative span from
        /// dividing by zero or flipping the sign when the clip is short.
        /// </summary>
        public float DepthAtY(float y) => Math.Clamp((SliderBottom - y) / Math.Max(1f, SliderBottom - SliderTop), 0f, 1f);
        /// <summary>
        /// The checks run in order and the first match wins: buttons, then label, then sliders,
        /// then resize edges, otherwise body. Because sliders come before edges, a slider next to
        /// an edge takes the click.
        /// </summary>
        public TrickPart HitTest(float x, float y)
        {
            if (ShowButtons && Slower.Contains(x, y)) return TrickPart.Slower;
            if (ShowButtons && Faster.Contains(x, y)) return TrickPart.Faster;
            if (ShowName && Label.Contains(x, y)) return TrickPart.Label;
            // Sliders get 3 pixels of vertical slack. Horizontally, each slider gets 3 pixels of
            // slack on its side facing the clip's interior and 1 pixel toward the outer edge.
            if (ShowSliders && y >= SliderTop - 3f && y <= SliderBottom + 3f)
            {
                if (x >= StartSlider.X - 1f && x <= StartSlider.Right + 3f) return TrickPart.StartSlider;
                if (x >= EndSlider.X - 3f && x <= EndSlider.Right + 1f) return TrickPart.EndSlider;
            }
            if (CanResize && x <= X0 + Edge) return TrickPart.StartEdge;
            if (CanResize && x >= X1 - Edge) return TrickPart.EndEdge;
            return TrickPart.Body;
        }
    }

    /// <summary>
    /// Contains includes all four edges, so a point exactly on Right or the bottom still counts as
    /// inside.
    /// </summary>
    private readonly struct RectangleF
    {
        public RectangleF(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }
        public float X { get; }
        public float Y { get; }
        public float Width { get; }
        public float Height { get; }
        public float Right => X + Width;
        public bool Contains(float x, float y) => x >= X && x <= X + Width && y >= Y && y <= Y + Height;
    }
}
