/*
 * Builds and runs a wave picker panel with a column of switched-on sources, a search field, a
 * breadcrumb, a virtual list or tile grid of results, and an optional native surface shown over
 * the content area. Refresh picks a source, and RunQuery cancels any earlier query and starts an
 * async browse or search. When that query finishes, ApplyPending turns it into BuildSourceList and
 * BuildResults, and the virtual list then calls CreateItemRow, BindItemRow and ParkItemRow as rows
 * scroll in and out. The static PumpAll has to run every frame: it calls UpdateFrame on each live
 * browser, which applies pending rebuilds and layout switches, rebinds dirty rows, copies worker
 * peaks into pack waveforms, starts queued file peeks and syncs the embedded surface. Previewed
 * and peeked audio and waveforms go into per-browser caches that are trimmed least-recently-used
 * to byte budgets, and static fields keep the last source, search and folder path so that a new
 * browser resumes where the last one stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalriTor.Data;
using Selbevex.Core;
using Selbevex.Legacy.Packs;
using Selbevex.Services;
using Selbevex.Services.Providers.SelbevexCentral;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using GustUI;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Extensions;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;

namespace RalriTor;

/// <summary>
/// Browse and choose a wave from any switched-on source: a search box, a
/// source column, a breadcrumb, a list of folders and/or results, and a preview.
/// The editor calls <see cref="Refresh"/> whenever a source's ready state changes.
/// </summary>
public sealed class WaveBrowser
{
    /// <summary>
    /// List-mode line height given to the virtual list; BindItemRow makes each list row 54 tall, so
    /// two pixels separate neighbouring rows.
    /// </summary>
    public const int RowHeight = 56;

    /// <summary>Remembered in the user preferences.</summary>
    static bool? tileView;
    /// <summary>
    /// Reads the preference once and keeps it in the static field, so every browser shares one
    /// value; the setter updates both the field and the stored preference.
    /// </summary>
    public static bool TileView
    {
        get => tileView ??= UserPreferences.SamplesTileView;
        set { tileView = value; UserPreferences.SamplesTileView = value; }
    }
    /// <summary>
    /// Theme colours are read on every access rather than stored, so fills built from these lambdas
    /// follow a theme change.
    /// </summary>
    static Color RowText => StaticResources.Theme.BodyText;
    static Color RowTextDim => StaticResources.Theme.SecondaryText;
    static Color Accent => StaticResources.Theme.AccentSelection;
    static readonly Color TileBorder = new(40, 40, 52);
    static readonly Color GatedText = new(200, 140, 90);
    static readonly Color WaveTint = new(120, 170, 235);
    /// <summary>
    /// Replaces the results background while an embedded surface is showing.
    /// </summary>
    static readonly Color EmbeddedSourceBackground = new(18, 18, 20);
    /// <summary>
    /// Upper limit on the source column; Layout uses min(150, max(90, 28% of the width)), so a
    /// 400-wide browser gets 112 and a 1000-wide one gets 150.
    /// </summary>
    const int SourceColumnWidth = 150;
    /// <summary>
    /// Also subtracted from row and label widths so the list's content leaves room for its own
    /// scrollbar.
    /// </summary>
    const float SpliceScrollbarWidth = 12f;
    const int SearchHeight = 26;
    const int PathHeight = 20;
    const int PreviewButtonWidth = 26;
    const int ViewButtonWidth = 24;
    /// <summary>
    /// A source row is one line (26) when its service is running and two lines (42) when a sign-in
    /// state is shown under the name; rows are separated by 4.
    /// </summary>
    const int SourceRowOneLine = 26;
    const int SourceLineStep = 16;
    const int SourceRowTwoLines = 42;
    const int SourceRowGap = 4;
    /// <summary>
    /// Builds a new fill object on each read.
    /// </summary>
    static TVFillSolidColor ListFill => new(new Color(20, 20, 26));

    /// <summary>
    /// Every constructed browser is registered here; PumpAll walks this list and drops a browser
    /// once its root has left the tree.
    /// </summary>
    static readonly List<WaveBrowser> Live = new();
    /// <summary>
    /// Shared by all browsers and written by the parameterless Remember at the start of every
    /// query, so Refresh can restore the last source, search and folder path.
    /// </summary>
    static string? lastSourceId;
    static string lastSearch = "";
    static readonly List<string> lastNodeStack = new();
    static readonly List<string> lastNodeNames = new();

    readonly WindowElement window;
    readonly SequencerModel model;
    readonly TVFont fontMain;
    readonly TVFont fontSmall;
    readonly FilledRectangleElement root;
    TextFieldElement searchField = null!;

    /// <summary>
    /// The results as one virtual list: every visible row is an element, the
    /// rest is just height.
    /// </summary>
    VerticalScrollElement sourceList = null!;
    /// <summary>
    /// Holds one element per visible row and recycles elements through the create, bind and park
    /// callbacks passed in Build.
    /// </summary>
    VirtualListElement resultList = null!;
    /// <summary>What the item rows are built against.</summary>
    float itemRowWidth;
    TextElement pathLabel = null!;
    TextElement statusLabel = null!;
    /// <summary>
    /// The items the virtual list indexes into; BuildResults replaces it with the current results'
    /// items.
    /// </summary>
    IReadOnlyList<WaveItem> listedItems = Array.Empty<WaveItem>();
    IMuzeService? service;
    IWaveSource? source;
    /// <summary>
    /// Cancelled and replaced by every RunQuery, so only the newest query's token is live.
    /// </summary>
    CancellationTokenSource? queryCts;
    /// <summary>
    /// Set when a query finishes so ApplyPending rebuilds both lists; rowsDirty asks for a single
    /// rebind that ApplyRowsDirty performs at most once per request.
    /// </summary>
    bool rebuildPending;
    bool rowsDirty;
    string searchText = "";
    /// <summary>
    /// Folder ids and their display names are pushed and popped together; the last id becomes the
    /// query's NodeId and the names form the breadcrumb.
    /// </summary>
    readonly List<string> nodeStack = new();
    readonly List<string> nodeNames = new();
    public WaveItem? SelectedItem { get; private set; }
    public IMuzeService? SelectedService { get; private set; }
    public IWaveSource? SelectedSource { get; private set; }
    /// <summary>
    /// Passed on in every query and to the wave-bank add, narrowing results to one channel type.
    /// </summary>
    public string? ChannelTypeFilter { get; set; }
    WaveResults results = WaveResults.Empty;
    /// <summary>
    /// Created by the first Layout that runs while ShowPlayInTime is true.
    /// </summary>
    PlayInTimeControl? playInTime;
    public bool ShowPlayInTime { get; set; } = true;

    /// <summary>Two in a list means "slice from here to there";
    /// shift or ctrl-click adds, a plain click starts over.</summary>
    readonly List<int> selectedQuarters = new();
    /// <summary>
    /// SelectionChanged fires from Select; Committed fires when a row gets a double click.
    /// </summary>
    public Action? SelectionChanged;
    public Action? Committed;
    /// <summary>
    /// The first armed quarter, or -1 when none is armed.
    /// </summary>
    public int SelectedQuarter => selectedQuarters.Count > 0 ? selectedQuarters[0] : -1;
    public IReadOnlyList<int> SelectedQuarters => selectedQuarters;

    /// <summary>A ctrl or shift still down adds rather than starts over.</summary>
    static bool ExtendHeld()
    {
        KeyboardState keys = StaticResources.InputManager.CurrentKeyboardState;
        return keys.IsKeyDown(Keys.LeftControl) || keys.IsKeyDown(Keys.RightControl)
            || keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift);
    }

    /// <summary>
    /// The add flag comes from ExtendHeld when a quarter is pressed.
    /// </summary>
    void ArmQuarter(int quarter, bool add) => SliceSelection.Arm(selectedQuarters, quarter, add);

    /// <summary>
    /// For each bound row, the pack waveform elements it holds, so ForgetRowWaves can take exactly
    /// those entries out of packWaves.
    /// </summary>
    readonly Dictionary<GustUI.Elements.Element, List<(Selbevex.Audio.WaveformSourceId Id, WaveformElement Wave)>> rowWaves = new();

    /// <summary>
    /// Finished waveforms, keyed by item, so a row rendered again only does the maths once.
    /// </summary>
    FilledRectangleElement viewList = null!, viewTiles = null!;
    /// <summary>
    /// Keyed by CacheKey, counted in waveBytes, and evicted through the same LRU list as the audio
    /// cache.
    /// </summary>
    readonly Dictionary<string, WaveformData> waveCache = new();
    /// <summary>
    /// Restarted on every row release; a second release on the same item within 400 ms counts as a
    /// double click.
    /// </summary>
    readonly Stopwatch doubleClickClock = new();

    /// <summary>
    /// The waves on the pack rows on screen, so the worker's peaks can reach each one
    /// the moment they land.
    /// </summary>
    readonly List<(Selbevex.Audio.WaveformSourceId Id, WaveformElement Wave)> packWaves = new();
    /// <summary>
    /// One WaveformData per pack channel built from worker peaks and counted in packWaveBytes.
    /// </summary>
    readonly Dictionary<Selbevex.Audio.WaveformSourceId, WaveformData> packWaveData = new();

    /// <summary>
    /// The peaks generation each cached pack waveform was made from, so a new
    /// generation replaces the old arrays.
    /// </summary>
    readonly Dictionary<Selbevex.Audio.WaveformSourceId, int> packWaveGenerations = new();

    /// <summary>
    /// Pack waveforms are dropped by the byte budget, in the order they were last shown.
    /// </summary>
    readonly LinkedList<Selbevex.Audio.WaveformSourceId> packUseOrder = new();
    /// <summary>
    /// Maps each id to its node in packUseOrder, so a touch can move that node to the end without
    /// searching the list.
    /// </summary>
    readonly Dictionary<Selbevex.Audio.WaveformSourceId, LinkedListNode<Selbevex.Audio.WaveformSourceId>> packUseNodes = new();
    /// <summary>
    /// 16 &lt;&lt; 20 is 16,777,216 bytes.
    /// </summary>
    const long PackWaveBudgetBytes = 16L << 20;
    long packWaveBytes;
    /// <summary>
    /// -1 forces the next UpdateWaveforms pass to run; waveBinds counts the pack waves that found
    /// peaks on the last pass.
    /// </summary>
    int lastPeaksVersion = -1;
    int waveBinds;

    /// <summary>
    /// Previewed or prefetched audio, keyed by CacheKey and counted in audioBytes.
    /// </summary>
    readonly Dictionary<string, WaveAudio> audioCache = new();
    /// <summary>
    /// One LRU order shared by the audio and waveform caches: the first node is the least recently
    /// used key, and eviction removes every cache entry for that key.
    /// </summary>
    readonly LinkedList<string> useOrder = new();
    readonly Dictionary<string, LinkedListNode<string>> useNodes = new();

    /// <summary>Keys whose audio is being fetched in the background.</summary>
    readonly HashSet<string> audioInFlight = new();
    /// <summary>
    /// Rows register their play glyphs, stop badges and waves here per preview key; it is updated
    /// every frame and rows are forgotten when they are parked or rebound.
    /// </summary>
    readonly PreviewFeedback feedback = new();
    long audioBytes;
    long waveBytes;

    /// <summary>
    /// Byte budgets for the caches: 16 MB of waveforms and 64 MB of audio.
    /// </summary>
    const long AudioBudgetBytes = 64L << 20;
    /// <summary>
    /// Item waveforms share the pack budget's value but have their own counter, waveBytes.
    /// </summary>
    const long WaveBudgetBytes = PackWaveBudgetBytes;

    /// <summary>
    /// Peeks are few at a time, and files over the size cap are never decoded for one.
    /// </summary>
    const int MaxPeeksInFlight = 2;
    /// <summary>
    /// 48 &lt;&lt; 20 bytes; PeekAsync checks it before decoding any item whose handle is a file
    /// path.
    /// </summary>
    const long MaxPeekFileBytes = 48L << 20;
    /// <summary>
    /// A held press has to move this far in screen pixels before it counts as a drag.
    /// </summary>
    const float DragStartPixels = 8f;
    /// <summary>
    /// The menu only offers "Place on selected channel" when something has subscribed here.
    /// </summary>
    public Action<WaveItem>? ItemPlaceRequested;
    /// <summary>
    /// Each bound row mapped to the CacheKey of the item it shows; PumpPeeks uses it to skip peeks
    /// whose row has gone, and PeekAsync uses it to find the row to rebind.
    /// </summary>
    readonly Dictionary<GustUI.Elements.Element, string> boundKeys = new();
    /// <summary>
    /// Each row's waveform area in row-local coordinates, used by IsOverWave to tell a press on the
    /// wave from a press on the rest of the row.
    /// </summary>
    readonly Dictionary<GustUI.Elements.Element, (float X, float Y, float Width, float Height)> rowWaveRects = new();
    /// <summary>
    /// Bars measured from decoded audio, keyed by CacheKey; BarsOf prefers these over declared
    /// bars, and TrimToBudget drops them together with their key.
    /// </summary>
    readonly Dictionary<string, double> knownBars = new();
    /// <summary>
    /// Items waiting for a background peek, each paired with the source that was current when it
    /// was queued.
    /// </summary>
    readonly Queue<(string Key, WaveItem Item, IWaveSource From)> peekQueue = new();
    /// <summary>
    /// peekPending keeps an item from being queued twice; peekFailed keeps a failed item from being
    /// queued again.
    /// </summary>
    readonly HashSet<string> peekPending = new();
    readonly HashSet<string> peekFailed = new();
    /// <summary>
    /// Press, drag and click state shared by every row's handlers, because one pointer gesture can
    /// span recycled rows.
    /// </summary>
    GustUI.Elements.Element? pressedRow;
    WaveItem? pressedItem;
    WaveItem? lastClickItem;
    WaveItem? dragArmedItem;
    bool dragging;
    int peeksInFlight;
    Vector2 dragPressScreen;
    /// <summary>
    /// Both drag callbacks receive a copy of the armed quarters and the pointer position in screen
    /// coordinates.
    /// </summary>
    public Action<WaveItem, IReadOnlyList<int>, Vector2>? ItemDragMoved;
    public Action<WaveItem, IReadOnlyList<int>, Vector2>? ItemDragDropped;
    /// <summary>
    /// The open context menu, killed before a new one opens so only one is ever shown.
    /// </summary>
    FruitPopupMenu? itemMenu;

    /// <summary>
    /// Widths measured by the last Layout; BuildResults and ApplyGridLayout derive row widths from
    /// listWidth.
    /// </summary>
    float listWidth;
    float sourcesWidth;
    /// <summary>
    /// Null until the first ApplyGridLayout; afterwards it records the mode and width last applied
    /// so UpdateFrame and Layout can spot a change.
    /// </summary>
    bool? appliedTileView;
    float appliedGridWidth;

    /// <summary>
    /// The content rectangle in root coordinates that the embedded surface and its overlay cutouts
    /// are measured against.
    /// </summary>
    float contentOffsetX;
    float contentOffsetY;
    float contentWidth;
    float contentHeight;
    /// <summary>
    /// Whether the embedded surface is currently shown; while it is, BuildResults leaves the list
    /// empty and ApplyRowsDirty skips its rebind.
    /// </summary>
    bool embeddedShowing;
    ImageElement frozenView = null!;
    VerticalScrollElement spliceScroll = null!;
    GustUI.Elements.Element spliceScrollSpacer = null!;
    /// <summary>
    /// Static, so every browser shares one frozen-frame texture.
    /// </summary>
    static Texture2D? frozenTexture;
    bool pointerOverEmbedded;
    IWaveSourceSurface? embeddedSurface;

    /// <summary>
    /// Fields are assigned before Build because Build reads the fonts; the browser joins Live only
    /// once it is fully built.
    /// </summary>
    public WaveBrowser(WindowElement window, SequencerModel model, TVFont fontMain, TVFont fontSmall)
    {
        this.window = window;
        this.model = model;
        this.fontMain = fontMain;
        this.fontSmall = fontSmall;
        root = new FilledRectangleElement(0, 0, 400, 200,
            new TVFillSolidColor(Color.Transparent), 0, null);
        Build();
        lock (Live) Live.Add(this);
    }

    public GustUI.Elements.Element Root => root;

    /// <summary>
    /// Whether an item can be dragged or placed: anything that isn't gated by its licence.
    /// Shared so the editor judges a drop by the same rule.
    /// </summary>
    public static bool Draggable(WaveItem? item) => item is not null && !item.Licence.Gated;

    /// <summary>Whether an item is a stored pack loop with quarters to slice.</summary>
    public static bool HasQuarters(WaveItem? item) => item?.Handle is SelbevexCentralService.PackLoopHandle;

    /// <summary>The source the current results came from.</summary>
    public IWaveSource? CurrentSource => source;

    /// <summary>The service the current source belongs to.</summary>
    public IMuzeService? CurrentService => service;

    /// <summary>The decoded audio for an item, if it is still in this browser's cache.</summary>
    public WaveAudio? CachedAudio(WaveItem? item)
        => item is not null && TryTakeCachedAudio(CacheKey(item), out WaveAudio? hit) ? hit : null;

    /// <summary>A cache read that counts as "used" for the LRU.</summary>
    bool TryTakeCachedAudio(string key, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out WaveAudio? audio)
    {
        if (!audioCache.TryGetValue(key, out audio)) return false;
        Touch(key);
        return true;
    }

    /// <summary>
    /// Like TryTakeCachedAudio, a hit moves the key to the most recently used end of the shared LRU
    /// list.
    /// </summary>
    bool TryTakeCachedWaveform(string key, out WaveformData? data)
    {
        if (!waveCache.TryGetValue(key, out data)) return false;
        Touch(key);
        return true;
    }

    public bool HasSelection => SelectedItem is not null;

    /// <summary>
    /// Creates every child once and names it; Layout sizes and positions them later.
    /// </summary>
    void Build()
    {
        // ---- search box ----
        searchField = new TextFieldElement { MaxLength = 120 };
        searchField.FitText();
        searchField.OnSubmit = text =>
        {
            searchText = text ?? "";
            nodeStack.Clear(); nodeNames.Clear();
            RunQuery();
        };
        root.AddChild(searchField, "search");

        // ---- source column ----
        sourceList = new VerticalScrollElement();
        sourceList.Set<BackgroundFillTrait>(new TVFillSolidColor(() => StaticResources.Theme.SurfaceRaised));
        root.AddChild(sourceList, "sources");

        // ---- breadcrumb ----
        pathLabel = Label("", 0, 0, 100, () => RowTextDim, fontSmall);
        root.AddChild(pathLabel, "path");

        // ---- results ----
        resultList = new VirtualListElement(RowHeight, CreateItemRow, BindItemRow, ParkItemRow)
        {
            RowName = index => "item-" + (index < listedItems.Count
                ? listedItems[index].Id : index.ToString(System.Globalization.CultureInfo.InvariantCulture)),
        };
        resultList.Set<BackgroundFillTrait>(ListFill);
        root.AddChild(resultList, "results");

        // Shows the frames copied from an embedded surface; the enter and exit events record hover
        // state, which the next ShowSurface passes on as PointerOver.
        frozenView = new ImageElement { ScaleMode = ImageScaleMode.Stretch };
        frozenView.AddTrait<OnEnterTrait>().Set(new TVEvent<ClickEventArgs>(_ => pointerOverEmbedded = true));
        frozenView.AddTrait<OnExitTrait>().Set(new TVEvent<ClickEventArgs>(_ => pointerOverEmbedded = false));
        root.AddChild(frozenView, "embedded-frozen");
        // The scrollbar is sized to the visible area, with a spacer sized to the
        // surface's contents to drive it.
        spliceScroll = new VerticalScrollElement();
        spliceScrollSpacer = new FilledRectangleElement(0, 0, 1, 1,
            new TVFillSolidColor(Color.Transparent), 0, null);
        spliceScroll.AddChildElement(spliceScrollSpacer, "splice-scroll-spacer");
        root.AddChild(spliceScroll, "embedded-scroll");

        // ---- status line ----
        statusLabel = Label("", 0, 0, 100, () => RowTextDim, fontSmall);
        root.AddChild(statusLabel, "status");

        // Each ViewButton adds itself to root, so both buttons exist before the first Layout
        // positions them.
        viewList = ViewButton(UIFont.Symbol.ShowListView, tiles: false, "Show the samples as a list");
        viewTiles = ViewButton(UIFont.Symbol.ShowTilesView, tiles: true, "Show the samples as tiles");
    }

    /// <summary>
    /// One icon-only button of the list/tile pair.
    /// </summary>
    FilledRectangleElement ViewButton(UIFont.Symbol icon, bool tiles, string tip)
    {
        // The fill is a lambda that reads TileView when drawn, so whichever button matches the
        // current mode is highlighted.
        var button = new FilledRectangleElement(0, 0, ViewButtonWidth, 18,
            new TVFillSolidColor(() => TileView == tiles ? Accent * 0.35f : Color.Transparent), 1,
            new Color(70, 70, 86));
        TextElement glyph = Glyph(UIFont.Icon(icon), 0, 1, 24, RowText);
        glyph.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Middle });
        button.AddChild(glyph, "glyph");
        // A click on the active mode does nothing; otherwise the preference is stored and the grid
        // switches at once.
        button.ElementTrait<OnMouseRelease>().Set(
            new TVEvent<ClickEventArgs>(_ => { if (TileView != tiles) { TileView = tiles; ApplyGridLayout(); } }));
        TooltipElement.Attach(button, tip);
        root.AddChild(button, tiles ? "view-tiles" : "view-list");
        return button;
    }

    /// <summary>
    /// Tiles get a fixed width and as many columns as fit; the list is one column.
    /// </summary>
    void ApplyGridLayout()
    {
        bool tiles = TileView;
        float width = itemRowWidth > 0 ? itemRowWidth : Math.Max(80, listWidth - SpliceScrollbarWidth);
        // Tiles fit as many 200-wide columns with 8-pixel gaps as the width allows; BindItemRow
        // sizes each tile 200 by 150.
        if (tiles)
            resultList.SetLayout(158f, VirtualListWindow.ColumnsFor(width, 200f, 8f), 208f);
        else
            resultList.SetLayout(RowHeight, 1, 0);
        // Recording the applied mode and width lets UpdateFrame and Layout tell when to call this
        // again.
        appliedTileView = tiles;
        appliedGridWidth = width;
    }

    /// <summary>
    /// Example for a 600 by 400 browser: the source column is min(150, max(90, 168)) = 150, content
    /// starts at 158 and is 442 wide.
    /// </summary>
    public void Layout(float x, float y, float width, float height)
    {
        root.Set<PositionTrait>(new TVVector(x, y));
        root.Set<SizeTrait>(new TVVector(width, height));

        float sourceWidth = Math.Min(SourceColumnWidth, Math.Max(90, width * 0.28f));
        float contentLeft = sourceWidth + 8;
        float contentWidth = Math.Max(120, width - contentLeft);
        // The search box gets height 0 for a source that does not search by text, which moves the
        // breadcrumb and results up by 26.
        bool showSearch = source is null || source.SearchType == WaveSearchType.Text;
        float searchH = showSearch ? SearchHeight : 0;

        searchField.Set<PositionTrait>(new TVVector(contentLeft, 0));
        searchField.Set<SizeTrait>(new TVVector(showSearch ? contentWidth : 0, searchH));

        sourceList.Set<PositionTrait>(new TVVector(0, 0));
        // The bottom 18 pixels are kept for the status line placed at height - 16.
        sourceList.Set<SizeTrait>(new TVVector(sourceWidth, height - 18));
        sourcesWidth = sourceWidth;
        listWidth = contentWidth;

        // Built once, on the first layout that wants it; later layouts only show, hide and move
        // it.
        if (ShowPlayInTime && playInTime is null)
            playInTime = PlayInTimeControl.AddTo(root, 0f, 0f, fontSmall, "play-in-time");

        float gridWidth = contentWidth;
        float gridRight = contentLeft + contentWidth - 4;
        if (playInTime is not null)
        {
            playInTime.Element.Visible = ShowPlayInTime;
            // The control takes a 172-wide block at the right end of the content row, clamped so
            // it never starts left of the content.
            playInTime.Element.Set<PositionTrait>(new TVVector(Math.Max(contentLeft, contentLeft + contentWidth - 172 - 4), searchH + 2));
            if (ShowPlayInTime)
            {
                // Continuing the 442-wide example: the grid area becomes 442 - 172 - 12 = 258, so
                // its right edge is 158 + 258 = 416.
                gridWidth = Math.Max(40, contentWidth - 172 - SpliceScrollbarWidth);
                gridRight = contentLeft + gridWidth;
            }
        }
        // The two view buttons sit at the grid area's right edge, tiles rightmost: at 392 and 366
        // in the running example.
        viewTiles.Set<PositionTrait>(new TVVector(gridRight - ViewButtonWidth, searchH + 2));
        viewList.Set<PositionTrait>(new TVVector(gridRight - (ViewButtonWidth * 2) - 2, searchH + 2));
        // The breadcrumb gets whatever remains after the two buttons and a 10-pixel margin, 258 -
        // 48 - 10 = 200 in the example, never under 40.
        gridWidth = Math.Max(40, gridWidth - (ViewButtonWidth * 2) - 10);
        pathLabel.Set<PositionTrait>(new TVVector(contentLeft, searchH + 3));
        pathLabel.Set<SizeTrait>(new TVVector(gridWidth, PathHeight));

        // Results start under the search box, the 20-pixel breadcrumb and a 5-pixel gap: at 51
        // with search shown, 25 without.
        float resultTop = searchH + PathHeight + 5;
        resultList.Set<PositionTrait>(new TVVector(contentLeft, resultTop));
        resultList.Set<SizeTrait>(new TVVector(contentWidth, Math.Max(40, height - resultTop - 18)));

        statusLabel.Set<PositionTrait>(new TVVector(contentLeft, height - 16));
        statusLabel.Set<SizeTrait>(new TVVector(contentWidth, 14));

        contentOffsetX = contentLeft;
        contentOffsetY = 0;
        this.contentWidth = contentWidth;
        contentHeight = height;

        // A rebind happens only after a layout has been applied and only when the usable width
        // moves by more than half a pixel, so ordinary redraws don't rebuild every row.
        float gridActualWidth = Math.Max(80, contentWidth - SpliceScrollbarWidth);
        if (appliedTileView.HasValue && Math.Abs(gridActualWidth - appliedGridWidth) > 0.5f)
        {
            itemRowWidth = gridActualWidth;
            ApplyGridLayout();
            resultList.Rebind();
        }

        // Runs on every layout so the surface bounds follow the new content rectangle.
        SyncEmbeddedSource();
    }

    /// <summary>
    /// Called from Layout, from UpdateFrame every frame and on a source click; either shows the
    /// current source's surface over the content area or takes it down.
    /// </summary>
    void SyncEmbeddedSource()
    {
        IWaveSourceSurface? surface = source as IWaveSourceSurface;
        // Any missing piece hides the view: a detached root, no service, a source without a
        // surface, an unavailable surface, or an empty content area.
        if (root?.Parent is null || service is null || surface is null || !surface.SurfaceAvailable
            || contentWidth <= 0 || contentHeight <= 0)
        {
            frozenView.Set<SizeTrait>(new TVVector(0, 0));
            frozenView.Texture = null;
            spliceScroll.Set<SizeTrait>(new TVVector(0, 0));
            pointerOverEmbedded = false;
            // HideSurface is called only on a shown-to-hidden change, and the surface that was
            // shown is preferred so that switching to a plain source still hides the previous one.
            if (embeddedShowing)
            {
                (embeddedSurface ?? surface)?.HideSurface();
                embeddedShowing = false;
            }
            embeddedSurface = null;
            return;
        }

        // The surface's bounds are in device pixels, measured from the root window.
        Vector2 windowPos = root.GetActualXnaPosition();
        // The preference override wins over the system scale; a scale of zero or below falls back
        // to 1.
        float windowScale = (float)(UserPreferences.DpiScaleOverride ?? UserPreferences.SystemDisplayScale);
        if (windowScale <= 0) windowScale = 1f;

        bool wasShowing = embeddedShowing;
        embeddedSurface = surface;
        // Example: a content height of 300 at scale 1.5 is 450 device pixels, so a surface
        // reporting 900 pixels of content needs the scrollbar.
        int frozenHeight = Math.Max(1, (int)(contentHeight * windowScale));
        bool needSpliceScrollbar = surface.SurfaceContentHeight > frozenHeight;
        float frozenWidth = Math.Max(1, contentWidth - (needSpliceScrollbar ? SpliceScrollbarWidth : 0));
        frozenView.Set<PositionTrait>(new TVVector(contentOffsetX, contentOffsetY));
        frozenView.Set<SizeTrait>(new TVVector(frozenWidth, contentHeight));

        if (needSpliceScrollbar)
        {
            spliceScroll.Set<PositionTrait>(new TVVector(contentOffsetX + frozenWidth, contentOffsetY));
            spliceScroll.Set<SizeTrait>(new TVVector(SpliceScrollbarWidth, contentHeight));
            // The spacer height is divided by the scale (900 / 1.5 = 600 in the example), so the
            // scroll range is in the same logical units as the layout.
            spliceScrollSpacer.Set<SizeTrait>(new TVVector(1, surface.SurfaceContentHeight / windowScale));
            // Scroll position goes back to device pixels for the surface: 100 logical at scale 1.5
            // becomes an offset of 150.
            surface.SurfaceScrollOffset = (int)(spliceScroll.ScrollPosition * windowScale);
        }
        else
        {
            spliceScroll.Set<SizeTrait>(new TVVector(0, 0));
            spliceScroll.ScrollPosition = 0;
            surface.SurfaceScrollOffset = 0;
        }

        // The bounds are in device pixels relative to the host window, and the cutouts tell the
        // surface which parts other elements draw over.
        surface.ShowSurface(new SurfaceLayout
        {
            HostWindow = HostWindowHandle(),
            HostScale = windowScale,
            Bounds = new SurfaceRect(
                (int)((windowPos.X + contentOffsetX) * windowScale), (int)((windowPos.Y + contentOffsetY) * windowScale),
                (int)(frozenWidth * windowScale), (int)(contentHeight * windowScale)),
            PointerOver = pointerOverEmbedded,
            Overlays = OverlayCutouts(windowPos, windowScale),
        });
        embeddedShowing = true;
        resultList.Set<BackgroundFillTrait>(new TVFillSolidColor(EmbeddedSourceBackground));

        // When the surface hands over a frame, it is uploaded into the shared texture shown by
        // frozenView.
        byte[]? rgba = null;
        int w = 0, h = 0;
        if (surface.TryTakeSurfaceFrame(ref rgba, ref w, ref h))
            UploadFrozenFrame(rgba, w, h);

        // On the first frame shown, the status takes the surface's text and BuildResults clears
        // the list; BuildResults then stops early because embeddedShowing is already set.
        if (!wasShowing)
        {
            SetStatus(surface.SurfaceStatus);
            BuildResults();
        }
    }

    /// <summary>Host-window handle for a surface — see NativeWindow.Handle.</summary>
    static IntPtr HostWindowHandle() => NativeWindow.Handle();

    /// <summary>
    /// Every element that overlaps the embedded view and draws above it, as
    /// <see cref="SurfaceRect"/>s in the surface's own pixel frame.
    /// </summary>
    IReadOnlyList<SurfaceRect> OverlayCutouts(Vector2 rootPos, float scale)
    {
        var cutouts = new List<SurfaceRect>();
        GustUI.Elements.Element? top = root;
        // Stops when top's parent is the topmost element, leaving top as a direct child of that
        // element.
        while (top?.Parent is not null && top.Parent.Parent is not null)
            top = top.Parent;
        GustUI.Elements.Element? parent = top?.Parent;
        if (parent is null) return cutouts;

        // Copies the children so the index and the loop work on one snapshot.
        var siblings = new List<GustUI.Elements.Element>(parent.Children.Items);
        int index = siblings.IndexOf(top!);
        if (index < 0) return cutouts;

        // Each overlapping element is padded by 24 pixels on every side, then clipped to the
        // content rectangle.
        const float pad = 24f;
        float left = rootPos.X + contentOffsetX;
        float top2 = rootPos.Y + contentOffsetY;
        for (int i = index + 1; i < siblings.Count; i++)
        {
            GustUI.Elements.Element? overlap = siblings[i];
            if (overlap is null) continue;
            Vector2 pos = overlap.GetActualXnaPosition();
            var size = overlap.GetSize();
            // Elements with no width or height cannot cover anything and are skipped.
            if (size.X < 1 || size.Y < 1) continue;
            float oLeft = Math.Max(pos.X - pad, left);
            float oTop = Math.Max(pos.Y - pad, top2);
            float oRight = Math.Min(pos.X + size.X + pad, left + contentWidth);
            float oBottom = Math.Min(pos.Y + size.Y + pad, top2 + contentHeight);
            if (oRight <= oLeft || oBottom <= oTop) continue;
            // Cutouts are measured from the content's top-left corner and scaled: an element
            // padded to start at x = 76 over content starting at 50 gives a cutout x of 26 ×
            // scale.
            cutouts.Add(new SurfaceRect((int)((oLeft - left) * scale), (int)((oTop - top2) * scale), (int)((oRight - oLeft) * scale), (int)((oBottom - oTop) * scale)));
        }
        return cutouts;
    }

    /// <summary>One texture, re-created only when its size changes. Frames larger
    /// than the device's texture limit are scaled down first, and a failed upload
    /// clears the view so the next frame can retry.</summary>
    bool UploadFrozenFrame(byte[]? rgba, int width, int height)
    {
        // Nothing is uploaded without a frame or a device; the return value reports whether
        // frozenView now shows the frame.
        if (rgba is null || width < 1 || height < 1) return false;
        GraphicsDevice? device = StaticResources.GraphicsDevice;
        if (device is null) return false;
        int max = MaxTextureSize(device);
        // Example: a 5000 by 3000 frame with a 4096 limit scales by 4096 / 5000 = 0.8192 to 4096
        // by 2457.
        if (width > max || height > max)
        {
            float scale = (float)max / Math.Max(width, height);
            int newWidth = Math.Max(1, Math.Min(max, (int)(width * scale)));
            int newHeight = Math.Max(1, Math.Min(max, (int)(height * scale)));
            Console.WriteLine($"[splice-vst] frozen frame {width}x{height} exceeds the {max} texture limit — resampling to {newWidth}x{newHeight}");
            rgba = Downscale(rgba, width, height, newWidth, newHeight);
            width = newWidth;
            height = newHeight;
        }

        try
        {
            // The texture is kept while the frame size stays the same and replaced otherwise;
            // SetData expects width × height × 4 bytes for SurfaceFormat.Color.
            if (frozenTexture is null || frozenTexture.Width != width || frozenTexture.Height != height)
            {
                frozenTexture?.Dispose();
                frozenTexture = new Texture2D(device, width, height, false, SurfaceFormat.Color);
            }
            frozenTexture.SetData(rgba);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[splice-vst] frozen frame upload failed ({width}x{height}): {ex.Message}");
            frozenTexture?.Dispose();
            frozenTexture = null;
            frozenView.Texture = null;
            return false;
        }
        frozenView.Texture = frozenTexture;
        return true;
    }

    /// <summary>
    /// 4096 for the HiDef profile and 2048 for any other profile.
    /// </summary>
    static int MaxTextureSize(GraphicsDevice device) =>
        device.GraphicsProfile == GraphicsProfile.HiDef ? 4096 : 2048;

    /// <summary>Box-filter downscale of an RGBA frame.</summary>
    static byte[] Downscale(byte[] rgba, int width, int height, int newWidth, int newHeight)
    {
        // Each destination pixel averages the block of source pixels that maps onto it; the
        // Math.Max calls make every block at least one pixel, so count never reaches zero.
        var output = new byte[newWidth * newHeight * 4];
        for (int y = 0; y < newHeight; y++)
        {
            // Example scaling 3000 rows to 2457: destination row 0 covers source row 0 only,
            // because 3000 / 2457 rounds down to 1.
            int y0 = y * height / newHeight;
            int y1 = Math.Max(y0 + 1, (y + 1) * height / newHeight);
            for (int x = 0; x < newWidth; x++)
            {
                int x0 = x * width / newWidth;
                int x1 = Math.Max(x0 + 1, (x + 1) * width / newWidth);
                // Average multiple source pixels per destination pixel
                long r = 0, g = 0, b = 0, a = 0;
                int count = 0;
                for (int sy = y0; sy < y1; sy++)
                {
                    int sourceRow = sy * width * 4;
                    for (int sx = x0; sx < x1; sx++)
                    {
                        int index = sourceRow + sx * 4;
                        r += rgba[index];
                        g += rgba[index + 1];
                        b += rgba[index + 2];
                        a += rgba[index + 3];
                        count++;
                    }
                }
                int destIndex = (y * newWidth + x) * 4;
                output[destIndex] = (byte)(r / count);
                output[destIndex + 1] = (byte)(g / count);
                output[destIndex + 2] = (byte)(b / count);
                output[destIndex + 3] = (byte)(a / count);
            }
        }
        return output;
    }

    /// <summary>
    /// Hides a source's frozen frame without detaching the source — for when
    /// the window underneath it goes away while the source stays switched on.
    /// <see cref="SyncEmbeddedSource"/> only re-shows once <c>root.Parent</c> is back.
    /// </summary>
    public void HideEmbeddedSource()
    {
        embeddedShowing = false;
        if (frozenView is not null)
        {
            frozenView.Texture = null;
            frozenView.Set<SizeTrait>(new TVVector(0, 0));
        }
    }

    // ------------------------------------------------------------------ data

    public void Refresh()
    {
        if (source is null)
        {
            // A missing registry is treated the same as one with no sources.
            List<(IMuzeService Service, IWaveSource Source)> ready = ServiceHost.Registry?.WaveSources().ToList() ?? new();
            if (ready.Count == 0)
            {
                BuildSourceList();
                SetStatus("No wave sources are switched on — Preferences › Services.");
                resultList.ClearChildren();
                return;
            }
            // FirstOrDefault over the tuples returns a default tuple with a null Source when no
            // service id matches, so the first ready source is used instead.
            var match = ready.FirstOrDefault(pair => string.Equals(pair.Service.Id, lastSourceId, StringComparison.OrdinalIgnoreCase));
            (service, source) = match.Source is null ? ready[0] : (match.Service, match.Source);
            // Pick up where the user left off, if that source is still switched on.
            if (match.Source is not null)
            {
                searchText = lastSearch;
                searchField.Text = lastSearch;
                // The saved path is restored only when the remembered source is still available,
                // because folder ids from another source would mean nothing here.
                nodeStack.AddRange(lastNodeStack);
                nodeNames.AddRange(lastNodeNames);
            }
        }

        BuildSourceList();
        RunQuery();
    }

    /// <summary>
    /// Called at the start of every query, so the static snapshot always matches the newest request
    /// even if that request never finishes.
    /// </summary>
    void Remember()
    {
        lastSourceId = service?.Id;
        lastSearch = searchText;
        lastNodeStack.Clear(); lastNodeStack.AddRange(nodeStack);
        lastNodeNames.Clear(); lastNodeNames.AddRange(nodeNames);
    }

    /// <summary>
    /// The order matters: a finished query rebuilds first, a layout switch comes before the rebind
    /// that uses it, and the surface sync comes last.
    /// </summary>
    public void UpdateFrame()
    {
        ApplyPending();
        // Switch the grid's layout first, so the rebind that follows uses it.
        if (appliedTileView.HasValue
            && appliedTileView.GetValueOrDefault() != TileView)
            ApplyGridLayout();
        ApplyRowsDirty();
        UpdateWaveforms();
        PumpPeeks();
        feedback.Update();
        SyncEmbeddedSource();
    }

    /// <summary>
    /// Updates every live browser; one whose root has left the tree hides its
    /// embedded source and is dropped.
    /// </summary>
    public static void PumpAll()
    {
        lock (Live)
        {
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                WaveBrowser browser = Live[i];
                if (browser.root?.Parent is null)
                {
                    browser.HideEmbeddedSource();
                    Live.RemoveAt(i);
                    continue;
                }
                browser.UpdateFrame();
            }
        }
    }

    /// <summary>
    /// Run each time a pack row is bound; after a successful decode it registers the waveform
    /// sources for the four channels that BindItemRow draws.
    /// </summary>
    async Task DecodeThenRegisterAsync(LegacyLoop loop)
    {
        try
        {
            // Resumes on the captured context, so SetStatus runs where the UI expects it.
            if (!await SongRepository.EnsureLoopDecodedAsync(loop).ConfigureAwait(true))
            {
                SetStatus($"Could not read the audio for \"{loop.Name}\".");
                return;
            }
            for (int channel = 0; channel < 4; channel++)
                SongRepository.EnsureWaveformSource(loop.BetterId, channel);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[wavebrowser] loop decode failed ({loop.Name}): {ex}");
            SetStatus($"Could not read the audio for \"{loop.Name}\": {Selbevex.Services.ServiceBase.Describe(ex)}");
        }
    }

    /// <summary>
    /// Copies whatever peaks the worker has finished into the pack waves on screen.
    /// The peaks version is checked first, so a frame with nothing new costs a comparison.
    /// </summary>
    void UpdateWaveforms()
    {
        if (packWaves.Count == 0) return;
        int version = SongRepository.PeaksCache.Version;
        // Skips the pass when no new peaks arrived and every wave on screen already found peaks
        // last time; newly bound rows reset lastPeaksVersion to force a pass.
        if (version == lastPeaksVersion && waveBinds >= packWaves.Count)
            return;
        lastPeaksVersion = version;

        int bound = 0;
        foreach (var (id, wave) in packWaves)
        {
            if (!SongRepository.PeaksCache.TryGet(id, out Selbevex.Audio.WaveformPeaks cut)) continue;
            bound++;

            if (!packWaveGenerations.TryGetValue(id, out int known)
                || cut.Generation != known
                || !packWaveData.ContainsKey(id))
            {
                // The outgoing arrays come off the byte budget before the new ones go on.
                if (packWaveData.TryGetValue(id, out WaveformData? outgoing))
                    packWaveBytes -= outgoing.ApproximateBytes;
                WaveformData data = WaveformData.FromMinMax(cut.MinMax, false, 0.4f, 1f);
                packWaveData[id] = data;
                packWaveGenerations[id] = cut.Generation;
                packWaveBytes += data.ApproximateBytes;
            }
            TouchPackWave(id);
            wave.Data = packWaveData[id];
        }
        // Waves still without peaks leave waveBinds below the count, so the next frame scans
        // again.
        waveBinds = bound;
        TrimPackWaves();
    }

    /// <summary>
    /// Moves the id to the most recently used end, or adds it there the first time it is seen.
    /// </summary>
    void TouchPackWave(Selbevex.Audio.WaveformSourceId id)
    {
        if (packUseNodes.TryGetValue(id, out LinkedListNode<Selbevex.Audio.WaveformSourceId>? node))
        {
            packUseOrder.Remove(node);
            packUseOrder.AddLast(node);
        }
        else packUseNodes[id] = packUseOrder.AddLast(id);
    }

    /// <summary>
    /// Evicts from the least recently used end until the pack bytes fit the budget, dropping the
    /// data, its generation and its LRU node together.
    /// </summary>
    void TrimPackWaves()
    {
        LinkedListNode<Selbevex.Audio.WaveformSourceId>? node = packUseOrder.First;
        while (packWaveBytes > PackWaveBudgetBytes && node is not null)
        {
            LinkedListNode<Selbevex.Audio.WaveformSourceId>? next = node.Next;
            Selbevex.Audio.WaveformSourceId id = node.Value;
            if (packWaveData.TryGetValue(id, out WaveformData? data)) packWaveBytes -= data.ApproximateBytes;
            packWaveData.Remove(id);
            packWaveGenerations.Remove(id);
            packUseOrder.Remove(node);
            packUseNodes.Remove(id);
            node = next;
        }
    }

    /// <summary>
    /// Rebuilds the lists a completed query asked for.
    /// </summary>
    void ApplyPending()
    {
        if (!rebuildPending)
            return;
        rebuildPending = false;
        rowsDirty = false;
        BuildSourceList();
        BuildResults();
    }

    /// <summary>
    /// Applies a rebind that was asked for, once.
    /// </summary>
    void ApplyRowsDirty()
    {
        if (!rowsDirty)
            return;
        rowsDirty = false;
        if (embeddedShowing)
            return;
        resultList.Rebind();
        SetStatus(ResultsStatus());
    }

    /// <summary>
    /// An error takes precedence; results served from cache show the source's reason or "From
    /// cache"; otherwise the status is blank.
    /// </summary>
    string ResultsStatus()
    {
        string? issue = results.Error ?? (results.FromCache ? results.CacheReason ?? "From cache" : null);
        return issue ?? "";
    }

    /// <summary>
    /// Rebuilt from scratch each time. Layout example: the header sits at y = 2, the first source
    /// at 18, and the next at 48 after a one-line row or 64 after a two-line row.
    /// </summary>
    void BuildSourceList()
    {
        sourceList.ClearChildren();
        List<(IMuzeService Service, IWaveSource Source)> ready = ServiceHost.Registry?.WaveSources().ToList() ?? new();

        float w = Math.Max(40, sourcesWidth - SpliceScrollbarWidth);
        float y = 2;
        sourceList.AddChild(Label("SOURCES", 6, (int)y, w, () => RowTextDim, fontSmall), "sourcesLabel");
        y += SourceLineStep;

        foreach (var (loggedInto, theSource) in ready)
        {
            // Compared by reference with the current source to decide the highlight.
            bool active = theSource == source;
            // Running shows nothing and gives a one-line row; every state not listed shows
            // "offline".
            string signIn = loggedInto.State switch
            {
                ServiceConnectionState.Running => "",
                ServiceConnectionState.SignedOut => "not signed in",
                ServiceConnectionState.SigningIn => "signing in…",
                ServiceConnectionState.AuthenticationNeeded => "sign in again",
                _ => "offline",
            };
            int rowHeight = signIn.Length > 0 ? SourceRowTwoLines : SourceRowOneLine;
            var row = new FilledRectangleElement(2, (int)y, (int)w, rowHeight,
                new TVFillSolidColor(() => active ? Accent * 0.35f : Color.Transparent), 0, null);
            row.AddChild(Label(Fit(loggedInto.Name, w - 10, fontSmall), 6, 4, w - 10,
                () => active ? RowText : RowTextDim, fontSmall), "name");
            if (signIn.Length > 0)
                row.AddChild(Label(signIn, 6, 20, w - 10, () => RowTextDim, fontSmall), "state");
            IWaveSource captured = theSource;
            IMuzeService capturedService = loggedInto;
            // Choosing a source clears the path and the search, and syncs the surface before
            // querying so an embedded view appears or disappears at once.
            row.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
            {
                service = capturedService;
                source = captured;
                SyncEmbeddedSource();
                nodeStack.Clear(); nodeNames.Clear();
                searchText = "";
                searchField.Text = "";
                RunQuery();
            }));
            sourceList.AddChild(row, "src-" + loggedInto.Id);
            y += rowHeight + SourceRowGap;
        }

        if (ready.Count == 0)
            sourceList.AddChild(Label("None enabled", 6, (int)y, w, () => RowTextDim, fontSmall), "none");
    }

    /// <summary>
    /// Cancels the previous query's token before starting a new one, and puts a "Loading…" line in
    /// the list until results arrive.
    /// </summary>
    void RunQuery()
    {
        Remember();
        queryCts?.Cancel();
        queryCts = new CancellationTokenSource();
        resultList.ClearChildren();
        resultList.AddChild(Label("Loading…", 8, 8, Math.Max(80, listWidth - SpliceScrollbarWidth),
            () => RowTextDim, fontSmall), "loading");
        _ = RunQueryAsync(queryCts.Token);
    }

    /// <summary>
    /// Searches when the text is not blank and the source searches by text; otherwise it browses,
    /// so the text is ignored by other kinds of source.
    /// </summary>
    async Task RunQueryAsync(CancellationToken cancellationToken)
    {
        if (source is null)
            return;

        SetStatus("Loading…");
        var query = new WaveQuery
        {
            Text = searchText,
            NodeId = nodeStack.Count > 0 ? nodeStack[^1] : null,
            ChannelType = ChannelTypeFilter,
            SongBpm = model?.Song?.Bpm,
        };
        // The source is captured so the result can be checked against whatever source is current
        // when the await returns.
        IWaveSource running = source;
        try
        {
            results = !string.IsNullOrWhiteSpace(searchText) && running.SearchType == WaveSearchType.Text
                ? await running.SearchAsync(query, cancellationToken).ConfigureAwait(true)
                : await running.BrowseAsync(query, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { results = new WaveResults { Error = ex.Message }; }
        // A cancelled query or one for a source that is no longer current does not rebuild the
        // list.
        if (cancellationToken.IsCancellationRequested || running != source)
            return;

        // Sets the flag and applies it straight away instead of waiting for the next frame.
        rebuildPending = true;
        ApplyPending();
    }

    /// <summary>
    /// Rebuilds the result list from the current results.
    /// </summary>
    void BuildResults()
    {
        resultList.ClearChildren();
        if (embeddedShowing)
            return;
        // Every per-row record is cleared along with the list, and the peaks version is reset so
        // the next UpdateWaveforms pass runs.
        packWaves.Clear();
        rowWaves.Clear();
        feedback.Clear();
        boundKeys.Clear();
        rowWaveRects.Clear();
        listedItems = Array.Empty<WaveItem>();
        lastPeaksVersion = -1;
        waveBinds = 0;
        float rowWidth = Math.Max(80, listWidth - SpliceScrollbarWidth);
        float rowY = 0;

        // Only a service that has an authenticator and is signed out or needs to sign in again
        // shows the prompt, and the prompt replaces everything else.
        bool showSignIn = service?.Authenticator is not null
            && (service.State == ServiceConnectionState.SignedOut || service.State == ServiceConnectionState.AuthenticationNeeded);
        if (showSignIn)
        {
            AddSignIn(rowWidth);
            return;
        }

        // A purchase offer over the list, when the source has one.
        if (results.PurchasePrompt is { } prompt)
        {
            // The strip is 30 tall and rowY moves by 34, leaving a 4-pixel gap.
            var strip = new FilledRectangleElement(0, (int)rowY, (int)rowWidth, 30,
                new TVFillSolidColor(() => Accent * 0.22f), 0, null);
            strip.AddChild(Label(Fit(prompt, rowWidth - 150, fontSmall), 8, 7, rowWidth - 150,
                () => RowText, fontSmall), "prompt");
            if (results.PurchaseUrl is { Length: > 0 } shop)
            {
                var action = new BasicButtonElement("Get this pack",
                    Color.White,
                    new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
                    new TVVector(rowWidth - 130, 3), new TVVector(122, 24),
                    new TVEvent<ClickEventArgs>(_ => ServicesTab.OpenUrl(shop)));
                action.Set<FontTrait>(fontSmall);
                strip.AddChild(action, "get");
            }
            resultList.AddChild(strip, "purchase");
            rowY += 34;
        }

        // Back-navigation, for anything that has somewhere to go back to.
        if (nodeStack.Count > 0)
        {
            // The back row is 24 tall (the view button width reused as a height), and the next row
            // starts 26 lower.
            var back = new FilledRectangleElement(0, (int)rowY, (int)rowWidth, ViewButtonWidth,
                new TVFillSolidColor(Color.Transparent), 0, null);
            back.AddChild(Glyph(UIFont.Icon(UIFont.Symbol.SkipBack), 8, 5, 16, RowTextDim), "glyph"); back.AddChild(Label("back", 28, 4, rowWidth - 34, () => RowTextDim, fontSmall), "label");
            back.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
            {
                // Popping both lists together keeps the folder ids and the breadcrumb names in
                // step.
                nodeStack.RemoveAt(nodeStack.Count - 1);
                nodeNames.RemoveAt(nodeNames.Count - 1);
                RunQuery();
            }));
            resultList.AddChild(back, "back");
            rowY += 26;
        }

        // Folders appear as cards only when the source asks for cards and has some; otherwise each
        // folder is a 40-tall row placed 42 apart.
        if (results.PreferredListing == ListingStyle.Cards && results.Nodes.Count > 0)
        {
            GustUI.Elements.Element grid = CardGrid.Build(results.Nodes.Select(node => new CardGrid.CardSpec
            {
                Key = "pack/" + node.Id,
                Title = node.Name, Subtitle = node.Subtitle ?? "",
                Kind = CardGrid.CardKind.Template,
                ProductId = node.ArtProductId,
                Badge = node.Licence?.Gated == true ? node.Price ?? "Not licensed" : "Owned",
                BadgeTint = node.Licence?.Gated == true
                    ? (node.Price is null ? (Color?)null : Accent * 0.9f)
                    : StaticResources.Theme.AccentModPositive * 0.92f,
                OnClick = () => { nodeStack.Add(node.Id); nodeNames.Add(node.Name); RunQuery(); },
            }), CardGridLayout.ForWidth(rowWidth, 150f, 12f, 12f, 0f));
            grid.Set<PositionTrait>(new TVVector(0, rowY));
            resultList.AddChild(grid, "cards");
            rowY += grid.GetSize().Y + 8;
        }
        else
        {
            foreach (WaveBrowseNode node in results.Nodes)
            {
                resultList.AddChild(NodeRow(node, rowY, rowWidth), "node-" + node.Id);
                rowY += 42;
            }
        }

        // Items go in as one virtual list, whatever the count; the tile grid
        // is virtual too, with its columns set by ApplyGridLayout.
        listedItems = results.Items;
        itemRowWidth = rowWidth;
        ApplyGridLayout();
        // The virtual items start below all the header content placed above.
        resultList.HeaderHeight = rowY;
        resultList.SetCount(listedItems.Count);
        // rowY moves down by the number of lines the items take times the row height, so the empty
        // message goes under them.
        rowY += VirtualListWindow.Lines(listedItems.Count, resultList.Columns) * resultList.RowHeight;

        // Shown only when there are neither folders nor items; the error text is used when there
        // is one.
        if (results.Nodes.Count == 0 && results.Items.Count == 0)
            resultList.AddChild(Label(results.Error ?? "Nothing here", 8, (int)rowY + 6, rowWidth, () => RowTextDim, fontSmall), "empty");

        // Inside a folder the breadcrumb joins the names with " / "; at the top it shows "search:
        // " and the text, or nothing.
        pathLabel.Set<TextTrait>(new TVText(nodeNames.Count > 0 ? string.Join(" / ", nodeNames) : (searchText.Length > 0 ? "search: " + searchText : "")));
        SetStatus(ResultsStatus());
    }

    /// <summary>The sign-in prompt for a service that needs one.</summary>
    void AddSignIn(float width)
    {
        IMuzeService signingInto = service!;
        resultList.AddChild(Label(signingInto.Name + " needs you to sign in before it can show you anything.", 8, 10,
            width - 16, () => RowText, fontMain), "signedOutTitle");

        string? why = signingInto.Authenticator!.BlockedReason;
        if (why is not null)
        {
            resultList.AddChild(Label(why, 8, 32, width - 16, GatedText, fontSmall), "signedOutWhy");
            return;
        }

        var signIn = new BasicButtonElement(signingInto.Authenticator.SignInLabel,
            Color.White,
            new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
            new TVVector(8, 38), new TVVector(200, 30),
            new TVEvent<ClickEventArgs>(_ => ServiceSignInDialog.Open(window, signingInto,
                () => { if (service == signingInto) RunQuery(); BuildSourceList(); })));
        signIn.Set<FontTrait>(fontSmall);
        resultList.AddChild(signIn, "signIn");
    }

    /// <summary>
    /// A 40-tall folder row; clicking it pushes the folder onto the path and queries inside it.
    /// </summary>
    GustUI.Elements.Element NodeRow(WaveBrowseNode node, float y, float width)
    {
        var row = new FilledRectangleElement(0, (int)y, (int)width, 40,
            new TVFillSolidColor(Color.Transparent), 0, null);
        bool gated = node.Licence?.Gated ?? false;
        // Zero means no swatch; otherwise the low 24 bits give the colour, so 0xFF3366CC draws RGB
        // 51, 102, 204 and the top byte is ignored.
        if (node.ColorArgb != 0)
        {
            var swatch = new FilledRectangleElement(0, 0, 3, 40,
                new TVFillSolidColor(new Microsoft.Xna.Framework.Color((int)(node.ColorArgb >> 16) & 0xFF, (int)(node.ColorArgb >> 8) & 0xFF, (int)node.ColorArgb & 0xFF)), 0, null);
            row.AddChild(swatch, "swatch");
        }
        row.AddChild(Label(Fit(node.Name, width - 40, fontMain), 10, 3, width - 40,
            () => gated ? GatedText : RowText, fontMain), "name");
        if (!string.IsNullOrEmpty(node.Subtitle))
            row.AddChild(Label(Fit(node.Subtitle, width - 40, fontSmall), 10, 21, width - 40,
                () => RowTextDim, fontSmall), "sub");
        row.AddChild(Glyph(UIFont.Icon(UIFont.Symbol.EyeOpen), width - 22, 11, 16, RowTextDim), "chev");

        row.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            nodeStack.Add(node.Id);
            nodeNames.Add(node.Name);
            RunQuery();
        }));
        return row;
    }

    /// <summary>
    /// The item a recycled row currently shows, read from its bound index.
    /// </summary>
    WaveItem? ItemOfRow(GustUI.Elements.Element row)
    {
        int index = resultList.IndexOfRow(row);
        return index >= 0 && index < listedItems.Count ? listedItems[index] : null;
    }

    /// <summary>
    /// The test is half-open: the right and bottom edges of the wave area fall outside it.
    /// </summary>
    bool IsOverWave(GustUI.Elements.Element row, Vector2 at)
        => rowWaveRects.TryGetValue(row, out (float X, float Y, float Width, float Height) wave)
            && at.X >= wave.X && at.X < wave.X + wave.Width
            && at.Y >= wave.Y && at.Y < wave.Y + wave.Height;

    /// <summary>
    /// Creates a recycled row with no content; every handler looks up the item at event time,
    /// because the row may be bound to another item by then.
    /// </summary>
    GustUI.Elements.Element CreateItemRow()
    {
        var row = new FilledRectangleElement(0, 0, 1, 54, new TVFillSolidColor(Color.Transparent), 0, null);
        // Lazy, so the tooltip follows whatever item the row is bound to now.
        TooltipElement.Attach(row, () =>
        {
            WaveItem? item = ItemOfRow(row);
            return item is null ? "" : Tooltip(item);
        });
        row.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            WaveItem? item = ItemOfRow(row);
            // Remembers which row and item were pressed so the release acts on the same item even
            // if the row is rebound in between.
            if (item is null) return;
            pressedRow = row;
            pressedItem = item;
            // A press away from a pack's waveform clears the quarter selection.
            if (!IsOverWave(row, args.RelativeMousePosition.AsXna) || !HasQuarters(item))
            {
                selectedQuarters.Clear();
                rowsDirty = true;
            }
            dragPressScreen = args.GlobalMousePosition.AsXna;
            // Gated items are never armed for a drag.
            dragArmedItem = Draggable(item) ? item : null;
            // Fetch the audio as soon as the press lands, so a drop or preview has it at hand.
            if (dragArmedItem is not null && !HasQuarters(item)) PrefetchAudio(item);
            dragging = false;
            // Capturing the pointer keeps the held and release events on this row while the
            // pointer moves off it.
            row.CapturePointer();
        }));
        // Fires on every update while the button is down, wherever the pointer is.
        row.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            if (dragArmedItem is null) return;
            WaveItem item = dragArmedItem;
            Vector2 screen = args.GlobalMousePosition.AsXna;
            // The drag starts only once the pointer is 8 or more screen pixels from the press;
            // after that every held event reports the position.
            if (!dragging && Vector2.Distance(dragPressScreen, screen) >= DragStartPixels)
                dragging = true;
            if (dragging) ItemDragMoved?.Invoke(item, selectedQuarters.ToArray(), screen);
        }));
        // A finished drag is judged by the editor from the release position.
        row.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            // The item recorded at press wins over whatever the row shows at release.
            WaveItem? item = pressedRow == row && pressedItem is not null
                ? pressedItem : ItemOfRow(row);
            pressedRow = null;
            pressedItem = null;
            WaveItem? armed = dragArmedItem;
            bool wasDragging = dragging;
            dragArmedItem = null;
            dragging = false;
            // A finished drag reports the drop and goes no further, so it is never also treated as
            // a click.
            if (wasDragging && armed is not null)
            {
                ItemDragDropped?.Invoke(armed, selectedQuarters.ToArray(), args.GlobalMousePosition.AsXna);
                return;
            }
            if (item is null)
                return;

            // A plain click previews; a second click on the same row within the
            // double-click window also commits the selection.
            bool confirm = lastClickItem == item && doubleClickClock.IsRunning
                && doubleClickClock.ElapsedMilliseconds <= 400;
            lastClickItem = item;
            doubleClickClock.Restart();

            // A click on the row already previewing selects it and stops the preview.
            if (!confirm && PreviewFeedback.IsActive(PreviewKey(item)))
            {
                Select(item);
                PlayInTime.Stop();
                return;
            }

            // The preview runs without being awaited, so Committed fires while the audio is still
            // loading.
            _ = PreviewAsync(item, select: true);
            if (confirm) Committed?.Invoke();
        }));
        row.AddTrait<OnRightClickTrait>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            WaveItem? item = ItemOfRow(row);
            if (item is not null) OpenItemMenu(item, args.GlobalMousePosition.AsXna);
        }));
        return row;
    }

    /// <summary>
    /// A row leaving the window drops its bookkeeping.
    /// </summary>
    void ParkItemRow(GustUI.Elements.Element row, int index) => ForgetRowWaves(row);

    /// <summary>
    /// Removes the row's own pack wave entries from packWaves before dropping its record, so no
    /// worker peaks are copied into an orphaned element.
    /// </summary>
    void ForgetRowWaves(GustUI.Elements.Element row)
    {
        feedback.Forget(row);
        boundKeys.Remove(row);
        rowWaveRects.Remove(row);
        if (!rowWaves.TryGetValue(row, out List<(Selbevex.Audio.WaveformSourceId Id, WaveformElement Wave)>? list))
            return;
        foreach (var entry in list)
            packWaves.Remove(entry);
        rowWaves.Remove(row);
    }

    /// <summary>Fills a recycled row with one item.</summary>
    void BindItemRow(GustUI.Elements.Element element, int index)
    {
        if (element is not FilledRectangleElement row || index < 0 || index >= listedItems.Count)
            return;
        WaveItem item = listedItems[index];
        string key = PreviewKey(item);
        bool tiles = TileView;
        float rowWidth = tiles ? 200 : itemRowWidth;
        float height = tiles ? 150 : 54;

        // Strip whatever this panel showed last; its waveforms and badges are
        // forgotten first, because ClearChildren orphans them in place.
        ForgetRowWaves(row);
        row.ClearChildren();
        boundKeys[row] = CacheKey(item);
        row.Set<SizeTrait>(new TVVector(rowWidth, height));
        bool selected = SelectedItem is not null && SelectedItem.Id == item.Id;
        bool gated = item.Licence.Gated;

        float waveLeft, waveTop, waveWidth, waveHeight;
        if (tiles)
        {
            row.Set<BackgroundFillTrait>(new TVFillSolidColor(
                () => selected ? Accent * 0.35f : StaticResources.Theme.SurfacePanel * 0.70f));
            row.Set<BorderSizeTrait>(new TVInt(1));
            row.Set<BorderFillTrait>(new TVBorderColorFill(selected ? Accent : TileBorder));

            row.AddChild(Label(Fit(item.Name, rowWidth - 36, fontSmall), 6, 4, rowWidth - 36,
                () => gated ? GatedText : RowText, fontSmall), "name");
            row.AddChild(Label(Fit(DetailLine(item), rowWidth - 12, fontSmall), 6, 20, rowWidth - 12,
                () => RowTextDim, fontSmall), "detail");
            FilledRectangleElement tileStop = PreviewFeedback.StopBadge(rowWidth, 0);
            row.AddChild(tileStop, "stop");
            feedback.TrackStopBadge(key, tileStop, row);
            // In a tile the wave fills the area below the two text lines: 188 by 106 for a 200 by
            // 150 tile.
            waveLeft = 6; waveTop = 38; waveWidth = rowWidth - 12;
            waveHeight = Math.Max(12, height - 44);
        }
        else
        {
            row.Set<BackgroundFillTrait>(new TVFillSolidColor(
                () => selected ? Accent * 0.35f : Color.Transparent));
            row.Set<BorderSizeTrait>(new TVInt(0));

            var play = new FilledRectangleElement(4, 16, 18, 22,
                new TVFillSolidColor(new Color(42, 42, 54)), 1, new Color(70, 70, 86));
            play.SwallowsPointer = true;
            // The play button stops the preview when this item is already previewing; otherwise it
            // previews without changing the selection.
            play.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(args =>
            {
                if (PreviewFeedback.IsActive(key)) PlayInTime.Stop();
                else _ = PreviewAsync(item, select: false);
            }));
            TextElement playGlyph = Label(UIFont.Icon(UIFont.Symbol.PlayOutlined), 0, 3, 18, () => RowText, fontSmall);
            playGlyph.Set<FontTrait>(new TVFont { Family = StaticResources.Theme.SymbolFont.Family, Size = StaticResources.Theme.UiFontSmall.Size, Border = 0 }); playGlyph.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Middle });
            play.AddChild(playGlyph, "glyph");
            feedback.TrackPlayGlyph(key, playGlyph, row);
            TooltipElement.Attach(play, "Preview without selecting");
            row.AddChild(play, "play");

            var (textLeft, textWidth, cellWaveLeft, cellWaveWidth) = WaveBrowserLayout.Row(rowWidth);
            row.AddChild(Label(Fit(item.Name, textWidth, fontMain), (int)textLeft, 6, textWidth,
                () => gated ? GatedText : RowText, fontMain), "name");
            row.AddChild(Label(Fit(DetailLine(item), textWidth, fontSmall), (int)textLeft, 26, textWidth,
                () => RowTextDim, fontSmall), "detail");
            // List rows give the wave a fixed 36-pixel height starting 8 from the top.
            waveLeft = cellWaveLeft; waveTop = 8; waveWidth = cellWaveWidth;
            waveHeight = 36;
        }

        // Stored for IsOverWave, which a press uses to tell a wave press from a row press.
        rowWaveRects[row] = (waveLeft, waveTop, waveWidth, waveHeight);
        if (item.Handle is SelbevexCentralService.PackLoopHandle pack)
        {
            _ = DecodeThenRegisterAsync(pack.Loop);
            var rowWaveList = new List<(Selbevex.Audio.WaveformSourceId Id, WaveformElement Wave)>();
            // One wave per channel, side by side, each inset one pixel on each side: with a
            // 188-wide area the quarters are 47 wide and the waves start at 7, 54, 101 and 148,
            // each 45 wide.
            float quarterWidth = waveWidth / 4f;
            for (int channel = 0; channel < 4; ++channel)
            {
                var slicesSourceId = new Selbevex.Audio.WaveformSourceId(pack.Loop.BetterId, channel);
                var patternWaveformElement = new WaveformElement
                {
                    Tint = (selected ? Accent : WaveTint) * 0.85f, ShowCenterLine = true,
                };
                patternWaveformElement.Set<PositionTrait>(new TVVector(waveLeft + quarterWidth * channel + 1, waveTop)); patternWaveformElement.Set<SizeTrait>(new TVVector(Math.Max(2, quarterWidth - 2), waveHeight)); row.AddChild(patternWaveformElement, "wave" + channel);
                rowWaveList.Add((slicesSourceId, patternWaveformElement));
                // Each wave is listed in packWaves so UpdateWaveforms can give it peaks when the
                // worker finishes them.
                packWaves.Add((slicesSourceId, patternWaveformElement));
                feedback.TrackWave(key, patternWaveformElement, row, channel);
            }
            rowWaves[row] = rowWaveList;
            lastPeaksVersion = -1; // this row has waves that nothing has filled yet
        }
        else if (TryTakeCachedWaveform(CacheKey(item), out WaveformData? cachedWave))
        {
            var patternWaveformElement = new WaveformElement
            {
                Data = cachedWave, Tint = (selected ? Accent : WaveTint) * 0.85f, ShowCenterLine = true,
            };
            patternWaveformElement.Set<PositionTrait>(new TVVector(waveLeft, waveTop));
            patternWaveformElement.Set<SizeTrait>(new TVVector(waveWidth, waveHeight));
            row.AddChild(patternWaveformElement, "wave");
            feedback.TrackWave(key, patternWaveformElement, row, -1);
        }
        else
        {
            var placeholder = new FilledRectangleElement((int)waveLeft, (int)(waveTop + (waveHeight / 2) - 1),
                (int)waveWidth, 1, new TVFillSolidColor(() => RowTextDim * 0.4f), 0, null);
            row.AddChild(placeholder, "waveplaceholder");
            QueuePeek(item);
        }

        // Quarter buttons sit over the wave area and are a little taller than it; their armed
        // state shows only on the selected row.
        if (HasQuarters(item)) {
        // The quarters of a loop: each can be armed, and with more than one
        // armed, each shows its place in the order.
        float quarterWidth = waveWidth / 4f;
        for (int quarter = 0; quarter < 4; ++quarter)
        {
            int cell = quarter;
            // The position in selectedQuarters gives the order number, 1-based, shown only when
            // more than one quarter is armed.
            int selectedIndex = selected ? selectedQuarters.IndexOf(cell) : -1;
            bool armed = selectedIndex >= 0;
            var button = new FilledRectangleElement((int)(waveLeft + quarterWidth * cell), (int)waveTop - 2,
                (int)quarterWidth, (int)waveHeight + 4,
                new TVFillSolidColor(() => armed ? Accent * 0.3f : Color.Transparent), 0, null);
            button.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(args =>
            {
                // Ctrl or shift held adds to the armed quarters; a plain press starts over.
                ArmQuarter(cell, ExtendHeld());
                rowsDirty = true;
            }));
            row.AddChild(button, "q" + cell);
            if (armed && selectedQuarters.Count > 1)
            {
                var order = new TextElement();
                order.Set<PositionTrait>(new TVVector((int)(waveLeft + quarterWidth * cell) + 4, waveTop));
                order.Set<SizeTrait>(new TVVector((int)quarterWidth - 8, 14));
                order.Set<FontTrait>(StaticResources.Theme.UiFontSmall);
                order.Set<ForegroundColorTrait>(new TVColor(() => Accent));
                order.Set<TextTrait>(new TVText((selectedIndex + 1).ToString(System.Globalization.CultureInfo.CurrentCulture)));
                row.AddChild(order, "qorder" + cell);
            }
            // Thin separators mark the boundaries between the four quarters.
            if (cell > 0)
                row.AddChild(new FilledRectangleElement((int)(waveLeft + quarterWidth * cell), (int)waveTop, 1,
                    (int)waveHeight, new TVFillSolidColor(() => RowTextDim * 0.35f), 0, null), "qsep" + cell);
        }
        }
    }

    /// <summary>Bars as measured once the audio has been read, else as declared.</summary>
    double BarsOf(WaveItem item)
        => knownBars.TryGetValue(CacheKey(item), out double bars) && bars > 0
            ? bars
            : WaveBrowserLayout.DeclaredBars(item.Bars, item.Bpm, item.DurationSeconds);

    /// <summary>
    /// Joins whichever parts exist with " - "; the tempo is rounded to whole numbers, so 119.6
    /// shows as "120 bpm".
    /// </summary>
    string DetailLine(WaveItem item)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(item.Author)) parts.Add(item.Author);
        if (!string.IsNullOrWhiteSpace(item.Collection)) parts.Add(item.Collection);
        if (item.Bpm is { } bpm && bpm > 0) parts.Add(bpm.ToString("0") + " bpm");
        if (!string.IsNullOrEmpty(item.Key)) parts.Add(item.Key);
        if (WaveBrowserLayout.BarsText(BarsOf(item)) is { Length: > 0 } barsText) parts.Add(barsText);
        if (item.DurationSeconds > 0) parts.Add(DurationText.OfSeconds(item.DurationSeconds));
        if (item.Licence.Gated) parts.Add("not licensed");
        return string.Join(" - ", parts);
    }

    /// <summary>What a row shows on hover: its name, its detail line and its licence.</summary>
    string Tooltip(WaveItem item)
    {
        string licence = item.Licence.Gated
            ? "Not licensed — audition only"
            : LicenceInfo.ShortName(item.Licence.Tier);
        return $"{item.Name}\n{DetailLine(item)}\n{licence}";
    }

    /// <summary>
    /// The service id, a slash and the item id; with no service the key is just "/" followed by the
    /// item id.
    /// </summary>
    string CacheKey(WaveItem item) => service?.Id + "/" + item.Id;

    /// <summary>
    /// The key the preview player knows an item by.
    /// </summary>
    string PreviewKey(WaveItem item) => "wave:" + CacheKey(item);

    /// <summary>
    /// The bars a preview spans, resolved from the audio and the item's metadata;
    /// stingers have none.
    /// </summary>
    static double PreviewBars(WaveItem item, WaveAudio audio) => item.Shape == WaveShape.Stinger
        ? 0
        : SampleTempo.Resolve(new SampleTempoQuery {
            Frames = Math.Min(audio.Left.Length, audio.Right.Length),
            SampleRate = audio.SampleRate,
            FileName = item.Name,
            MetadataBpm = item.Bpm ?? 0d,
            MetadataBars = item.Bars ?? 0,
            Acid = audio.Acid,
        }).Bars;

    /// <summary>
    /// Two bytes per sample per channel: 44,100 stereo frames count as 176,400 bytes.
    /// </summary>
    static long SizeOf(WaveAudio? audio) => audio is null
        ? 0 : ((long)audio.Left.Length + audio.Right.Length) * sizeof(short);

    /// <summary>
    /// Moves the key to the most recently used end of the shared list, or adds it there the first
    /// time.
    /// </summary>
    void Touch(string key)
    {
        if (useNodes.TryGetValue(key, out LinkedListNode<string>? node))
        {
            useOrder.Remove(node);
            useOrder.AddLast(node);
        }
        else useNodes[key] = useOrder.AddLast(key);
    }

    /// <summary>Audio and/or a waveform into the cache and the LRU bookkeeping.</summary>
    void Remember(string key, WaveAudio? audio, WaveformData? wave)
    {
        if (audio is not null)
        {
            if (audioCache.TryGetValue(key, out WaveAudio? previous)) audioBytes -= SizeOf(previous);
            audioCache[key] = audio;
            audioBytes += SizeOf(audio);
        }
        if (wave is not null)
        {
            if (waveCache.TryGetValue(key, out WaveformData? previous)) waveBytes -= previous.ApproximateBytes;
            waveCache[key] = wave;
            waveBytes += wave.ApproximateBytes;
        }
        Touch(key);
        TrimToBudget();
    }

    /// <summary>
    /// Least-recently-used out, until both budgets hold again.
    /// </summary>
    void TrimToBudget()
    {
        LinkedListNode<string>? node = useOrder.First;
        while ((audioBytes > AudioBudgetBytes || waveBytes > WaveBudgetBytes) && node is not null)
        {
            LinkedListNode<string>? next = node.Next;
            string key = node.Value;
            if (audioCache.TryGetValue(key, out WaveAudio? audio))
            {
                audioBytes -= SizeOf(audio);
                audioCache.Remove(key);
            }
            if (waveCache.TryGetValue(key, out WaveformData? wave))
            {
                waveBytes -= wave.ApproximateBytes;
                waveCache.Remove(key);
            }
            knownBars.Remove(key);
            useOrder.Remove(node);
            useNodes.Remove(key);
            node = next;
        }
    }

    /// <summary>
    /// The caches' footprint summed over every live browser.
    /// </summary>
    internal static (long AudioBytes, int AudioEntries, int WaveEntries) CacheFootprint()
    {
        long bytes = 0;
        int audio = 0, wave = 0;
        foreach (WaveBrowser browser in Live)
        {
            bytes += browser.audioBytes;
            audio += browser.audioCache.Count;
            wave += browser.waveCache.Count;
        }
        return (bytes, audio, wave);
    }

    /// <summary>
    /// Fetches an item's audio into the cache so a later preview or drop has it at hand.
    /// </summary>
    void PrefetchAudio(WaveItem item)
    {
        // Skipped when the audio is cached or already being fetched, since Add returns false for a
        // key that is in flight.
        string key = CacheKey(item);
        if (audioCache.ContainsKey(key) || !audioInFlight.Add(key))
            return;
        // The source is captured now so a source switch during the fetch does not change where the
        // audio comes from.
        IWaveSource running = source!;
        _ = PrefetchRunAsync();

        async Task PrefetchRunAsync()
        {
            try
            {
                // Empty audio is not cached; a failure is left to the later preview to report, and
                // the in-flight mark is always cleared.
                WaveAudio? prefetched = await running.GetPreviewAsync(item).ConfigureAwait(true);
                if (prefetched is not null && prefetched.Left.Length > 0)
                    Remember(key, prefetched, null);
            }
            catch (Exception) { /* the real play will surface the problem */ }
            finally { audioInFlight.Remove(key); }
        }
    }

    /// <summary>
    /// Records the item together with the service and source it came from, then rebinds at once so
    /// the highlight shows without waiting a frame.
    /// </summary>
    void Select(WaveItem item)
    {
        SelectedItem = item;
        SelectedService = service;
        SelectedSource = source;
        SelectionChanged?.Invoke();
        rowsDirty = true;
        ApplyRowsDirty();
    }

    /// <summary>
    /// Selects first when asked, loads the audio, plays all of it, then caches the audio and its
    /// waveform so the row can show the real shape and bar count.
    /// </summary>
    async Task PreviewAsync(WaveItem item, bool select)
    {
        if (select) Select(item);

        IWaveSource running = source!;
        WaveAudio? audio;
        try
        {
            SetStatus($"Loading \"{item.Name}\"…");
            audio = await running.GetPreviewAsync(item).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
            return;
        }
        // Null or empty audio shows the service's last error when there is one.
        if (audio is null || audio.Left.Length == 0)
        {
            SetStatus(service?.LastError ?? "Couldn't load that one.");
            return;
        }

        double loadedBars = PreviewBars(item, audio);
        // Plays from frame 0 to the end of the left channel, with the bars resolved from the audio
        // and the metadata.
        PlayInTime.Play(PreviewKey(item), audio.Left, audio.Right, 0, audio.Left.Length,
            audio.SampleRate, Guid.Empty, loadedBars);
        SetStatus("");
        PreviewFeedback.Announce(item.Name);

        // Caching happens after playback starts, so evicting the cache cannot hold up the preview.
        Remember(CacheKey(item), audio, BuildWaveform(audio));
        knownBars[CacheKey(item)] = loadedBars;
        rowsDirty = true;
        ApplyRowsDirty();
    }

    /// <summary>A 512-bucket min/max waveform of the audio, left and right mixed to mono.</summary>
    static WaveformData BuildWaveform(WaveAudio audio)
    {
        short[] left = audio.Left;
        short[] right = audio.Right.Length == left.Length ? audio.Right : left;
        var minMax = new float[1024];
        // 44,100 samples give a step of 86, so the buckets cover the first 44,032 samples; with
        // fewer than 512 samples each bucket holds one sample and the later buckets stay zero.
        int step = Math.Max(1, left.Length / 512);
        for (int bucket = 0; bucket < 512; bucket++)
        {
            int start = bucket * step;
            if (start >= left.Length)
                break;
            int end = Math.Min(left.Length, start + step);
            // Min and max start at zero, so every bucket's range includes the centre line.
            float min = 0f, max = 0f;
            for (int i = start; i < end; i++)
            {
                float value = (left[i] + right[i]) * 0.5f / 32768f;
                if (value < min) min = value;
                if (value > max) max = value;
            }
            minMax[bucket * 2] = min;
            minMax[bucket * 2 + 1] = max;
        }
        return WaveformData.FromMinMax(minMax, false, 0.4f, 1f);
    }

    /// <summary>
    /// Queues one item nobody has asked to hear yet, so its waveform comes from
    /// the content. Only local folder files qualify.
    /// </summary>
    void QueuePeek(WaveItem item)
    {
        if (source is not Selbevex.Services.Providers.LocalFolder.LocalFolderService || item.Licence.Gated)
            return;
        string key = CacheKey(item);
        if (waveCache.ContainsKey(key) || peekFailed.Contains(key) || !peekPending.Add(key))
            return;
        peekQueue.Enqueue((key, item, source!));
    }

    /// <summary>
    /// Starts queued peeks, a few at a time, skipping any whose row is gone or
    /// whose source is no longer the current one.
    /// </summary>
    void PumpPeeks()
    {
        while (peeksInFlight < MaxPeeksInFlight && peekQueue.Count > 0)
        {
            var (key, item, peekedFrom) = peekQueue.Dequeue();
            if (peekedFrom != source || !boundKeys.ContainsValue(key))
            {
                peekPending.Remove(key);
                continue;
            }
            peeksInFlight++;
            _ = PeekAsync(key, item, peekedFrom);
        }
    }

    /// <summary>
    /// Decodes and measures a file on a worker, then rebinds its row if it is still shown.
    /// </summary>
    async Task PeekAsync(string key, WaveItem item, IWaveSource from)
    {
        try
        {
            var result = await Task.Run<(WaveformData? Wave, double Bars)>(async () =>
            {
                // Files that are missing or over the size cap are never decoded.
                if (item.Handle is string path)
                {
                    var file = new FileInfo(path);
                    if (!file.Exists || file.Length > MaxPeekFileBytes)
                        return (null, 0d);
                }
                WaveAudio? audio = await from.GetPreviewAsync(item).ConfigureAwait(false);
                return audio is null || audio.Left.Length == 0 ? (null, 0d)
                    : (BuildWaveform(audio), PreviewBars(item, audio));
            }).ConfigureAwait(true);
            WaveformData? wave = result.Wave;
            double bars = result.Bars;
            // A failed or empty decode is marked failed, and QueuePeek never queues that key
            // again.
            if (wave is null) { peekFailed.Add(key); return; }

            Remember(key, null, wave);
            knownBars[key] = bars;
            // Find the row still showing this file by its key, since rows are reused.
            GustUI.Elements.Element? shown = null;
            // Rows are reused, so the row to rebind is found by key; when no row still shows the
            // item, the waveform simply waits in the cache.
            foreach (var pair in boundKeys)
                if (pair.Value == key) { shown = pair.Key; break; }
            int index = shown is null ? -1 : resultList.IndexOfRow(shown);
            if (index >= 0)
            {
                resultList.Rebind(index);
            }
        }
        catch (Exception ex)
        {
            peekFailed.Add(key);
            Console.WriteLine($"[wavebrowser] waveform peek failed ({item.Name}): {ex.Message}");
        }
        finally
        {
            peeksInFlight--;
            peekPending.Remove(key);
        }
    }

    /// <summary>
    /// The right-click menu for an item: preview or stop, add to the song's wave
    /// bank, place on the selected channel (when the editor offers it), and reveal.
    /// </summary>
    void OpenItemMenu(WaveItem item, Vector2 at)
    {
        string key = PreviewKey(item);
        bool playing = PreviewFeedback.IsActive(key);
        var entries = new List<MenuItemModel>
        {
            new()
            {
                Text = playing ? "Stop preview" : "Preview",
                Action = args => { if (playing) PlayInTime.Stop(); else _ = PreviewAsync(item, select: false); },
            },
            new()
            {
                Text = "Add to wave bank",
                Enabled = !item.Licence.Gated && source is not null && SongRepository.Song is not null && SongRepository.CurrentHistory is not null,
                Action = args => _ = AddToBankAsync(item),
            },
        };
        if (ItemPlaceRequested is not null)
        {
            entries.Add(new MenuItemModel
            {
                Text = "Place on selected channel",
                Enabled = Draggable(item),
                Action = _ => ItemPlaceRequested?.Invoke(item),
            });
        }
        (string revealLabel, Action? reveal) = RevealFor(item);
        entries.Add(new MenuItemModel { Text = revealLabel, Enabled = reveal is not null, Action = _ => reveal?.Invoke() });

        // Any earlier menu is closed before the new one is added at the pointer.
        itemMenu?.Kill();
        itemMenu = new FruitPopupMenu(entries, 200, null);
        itemMenu.ElementTrait<PositionTrait>().Set(new TVVector(at.X, at.Y));
        StaticResources.RootWindow.AddChild(itemMenu, "sample-item-menu");
    }

    /// <summary>Adds an item to the current song's wave bank and says so.</summary>
    async Task AddToBankAsync(WaveItem item)
    {
        Song? song = SongRepository.Song;
        EditHistory? history = SongRepository.CurrentHistory;
        IWaveSource? browsing = source;
        if (song is null || history is null || browsing is null)
            return;

        try
        {
            WaveBankEntry? outcome = await WaveBankAdd.AddAsync(song, history, browsing, service, item, ChannelTypeFilter).ConfigureAwait(true);
            if (outcome is not null)
                WaveBankAdd.SayAdded(song, outcome);
        }
        catch (Exception ex)
        {
            Toasts.Keep($"Couldn't add that one: {ex.Message}", ToastKind.Problem);
        }
    }

    (string Label, Action? Do) RevealFor(WaveItem item)
    {
        if (item.Handle is SelbevexCentralService.PackLoopHandle or SelbevexCentralService.StudioLoopHandle)
            return ("Show in store", () => PackStoreView.Show(window));
        if (source is Selbevex.Services.Providers.LocalFolder.LocalFolderService && item.Handle is string path && !OperatingSystem.IsBrowser())
            return ("Show in folder", () => RevealFile(path));
        if (item.PageUrl is { Length: > 0 } page)
            return ("Open its page", () => ServicesTab.OpenUrl(page));
        return ("Show in folder or store", null);
    }

    /// <summary>
    /// Highlights the file in its folder where the OS supports that; elsewhere
    /// the folder is opened.
    /// </summary>
    static void RevealFile(string path)
    {
        try
        {
            ProcessStartInfo info;
            if (OperatingSystem.IsWindows())
                info = new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"");
            else if (OperatingSystem.IsMacOS())
            {
                info = new ProcessStartInfo("open");
                info.ArgumentList.Add("-R");
                info.ArgumentList.Add(path);
            }
            else
            {
                info = new ProcessStartInfo("xdg-open");
                info.ArgumentList.Add(Path.GetDirectoryName(path) ?? path);
            }
            info.UseShellExecute = false;
            // The started process is not waited on; its handle is disposed straight away.
            Process.Start(info)?.Dispose();
        }
        catch (Exception ex)
        {
            // A launch failure becomes a problem toast instead of an exception.
            Toasts.Keep($"Couldn't open the folder: {ex.Message}", ToastKind.Problem);
        }
    }

    /// <summary>
    /// Null text clears the label.
    /// </summary>
    void SetStatus(string? text) =>
        statusLabel?.Set<TextTrait>(new TVText(text ?? ""));

    /// <summary>
    /// Keeps the given position and colour but switches to the theme's symbol font at the small UI
    /// size.
    /// </summary>
    TextElement Glyph(string icon, float x, float y, float width, Color color)
    {
        TextElement glyph = Label(icon, x, y, width, color, fontSmall);
        glyph.Set<FontTrait>(new TVFont { Family = StaticResources.Theme.SymbolFont.Family, Size = StaticResources.Theme.UiFontSmall.Size, Border = 0 });
        return glyph;
    }

    /// <summary>
    /// A label is the font size plus 6 pixels tall; null text shows as empty.
    /// </summary>
    TextElement Label(string text, float x, float y, float width, Func<Color> color, TVFont font)
    {
        var label = new TextElement();
        label.Set<PositionTrait>(new TVVector(x, y));
        label.Set<SizeTrait>(new TVVector(width, font.Size + 6f));
        label.Set<FontTrait>(font);
        label.Set<ForegroundColorTrait>(new TVColor(color));
        label.Set<TextTrait>(new TVText(text ?? ""));
        return label;
    }

    TextElement Label(string text, float x, float y, float width, Color color, TVFont font)
        => Label(text, x, y, width, () => color, font);

    /// <summary>Cuts text to roughly what fits the width, with an ellipsis.</summary>
    static string Fit(string text, float width, TVFont font)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        int maxChars = Math.Max(4, (int)(width / Math.Max(4f, font.Size * 0.55f)));
        return text.Length > maxChars ? text.Substring(0, maxChars - 1) + "…" : text;
    }
}
