/*
 * Opens a modal graph editor for one device on one channel of the current song. The constructor
 * resolves the song, its edit history, the channel and the device. If any of them is missing, it
 * asks the game to close the editor and stops. Otherwise it builds the toolbar, banner and canvas,
 * subscribes to history changes, and registers keyboard shortcuts whose handles it keeps so Close
 * can remove them. Graph changes go through GraphEdit, which reads a licence verdict from the
 * device's product reference and then applies the edit directly, pairs it with a fork into a remix
 * copy, pairs it with an edit of the user's own module, or refuses it.
 */
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Audio;
using RalriTor.Data;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using static GustUI.Managers.InputManager;

namespace RalriTor;

/// <summary>The full-screen graph editor for a graph device's module: add components, draw wires, drag boxes to lay them out, save the module.</summary>
public partial class ModuleEditorView : IViewMenuContext
{
    private readonly WindowElement window;
    private readonly RalriTorGame game;
    /// <summary>
    /// Nullable because the constructor looks these up and may not find them; once it gets past its
    /// early return, all four are non-null, which is what the later null-forgiving uses rely on.
    /// </summary>
    private readonly EditHistory? history;
    private readonly Song? song;
    private readonly Channel? channel;
    private readonly ChainDevice? device;

    /// <summary>
    /// Assigned only after the constructor's lookups succeed. On the early return it stays null,
    /// which is why Close reaches it through a null-conditional call.
    /// </summary>
    private ModalViewHost host = null!;
    private FilledRectangleElement? body;
    private HorizontalStackElement? toolbarButtons;
    private TextElement? editorToggleText;

    /// <summary>
    /// Sizes with a Base suffix are in pixels at 100% zoom and are read through the scaled
    /// properties further down rather than directly.
    /// </summary>
    private const int Margin = 10;
    private const int NodeWidthBase = 186;
    private const int NodeTitleHeightBase = 20;
    private const int NodeRowHeightBase = 22;
    private const int PortDotSizeBase = 10;
    private const int BankRowHeight = 22;

    private FilledRectangleElement? banner;
    private TextElement? bannerText;
    /// <summary>
    /// Added into HeaderHeight, so whatever RefreshBanner stores here moves everything laid out
    /// below the header.
    /// </summary>
    private int bannerHeight;
    private const int BannerHeight = 26;

    private const float MinZoom = 0.06f, MaxZoom = 2f, FitPadding = 24f;
    private FilledRectangleElement? canvas;
    private HorizontalScrollbarElement? hScroll;
    private VerticalScrollbarElement? vScroll;
    private const float ScrollbarThickness = 12f;
    private bool viewTouched;
    private Vector2 autoFitCanvasSize;
    private Vector2 panGrabScreen, panGrabStart;

    /// <summary>
    /// At the starting zoom of 1, S returns sizes unchanged and NodeFont hands back the small font
    /// itself instead of building a scaled copy.
    /// </summary>
    private float zoom = 1f;
    private Vector2 pan = Vector2.Zero;

    private NodeWireLayerElement? wireLayer;

    private readonly List<PortDot> bankDots = [];
    private readonly List<Element> bankElements = [];
    private FilledRectangleElement? inputBankPanel, outputBankPanel;
    private bool? bankDragIsInput;
    private Vector2 bankGrabScreen, bankGrabStart;

    private const float BankHeaderRow = 30f;
    /// <summary>
    /// Static, so the value is shared by every editor instance and outlives a closed editor.
    /// </summary>
    private static CleanUpMethod? lastCleanUp;
    private const float BankGutter = 96f;
    private const float BankHeaderHeight = 56f;
    private const float BankWidth = 116f;
    private const float ColumnGap = 8f;
    private const float MinNodeWidth = 150f;
    private const float MaxNodeWidth = 420f;
    private HashSet<(Guid, string)>? panelMarks;
    private List<NodeWireView>? builtWireViews;
    private bool builtStraight;
    private Color builtInputDotColor;
    private Color builtOutputDotColor;
    private WireLanes[]? builtRouteCache;
    private const float WireHitTolerance = 6f;
    /// <summary>
    /// Static and nullable: one wire-style setting shared across instances, with null distinct from
    /// both true and false.
    /// </summary>
    private static bool? straightWires;
    private WireLanes[]? routeCache;
    private int routeCacheKey;

    private TextElement? warningsText;
    private string savedName;
    private readonly OwnedDialog editorDialog = new();
    private FruitPopupMenu? addPopup;
    private Guid selectedWireId;
    private FruitPopupMenu? presetPopup;
    private ModuleEditorView.DragMode mode;
    private PortDot? wireAnchor;
    private Guid dragNodeId;
    private Vector2 dragGrabOffset; // the grabbed canvas point's offset from the node's box, so the box doesn't jump under the grab
    private readonly List<GustUI.Managers.InputManager.KeyboardHook> hooks = [];
    private readonly List<PortDot> dots = [];
    /// <summary>
    /// Output is part of the key, so an input and an output with the same name on the same node get
    /// separate entries. NodeId is nullable, so a port not tied to any node can be keyed too.
    /// </summary>
    private readonly Dictionary<(Guid? NodeId, string Name, bool Output), PortDot> dotIndex = new();
    private readonly List<GustUI.Elements.FilledRectangleElement> nodeElements = [];
    private readonly List<Element> menuControls = [];
    private readonly WireScalerController scaler = new WireScalerController();
    private readonly TVFont fontMain = StaticResources.Theme.UiFontSecondary;
    private readonly TVFont fontSmall = StaticResources.Theme.UiFontSmall;
    private bool selfEdit;
    private bool syncingControl;
    private bool closed;
    private Vector2 addAtCanvas = new Vector2(140, 80);
    private Vector2 lastWindowSize = Vector2.Zero;
    /// <summary>
    /// Cleared in Close just before LiveAudition.AllOff, so no key is still remembered as held once
    /// the sounds are stopped.
    /// </summary>
    private readonly HashSet<Keys> heldAuditionKeys = [];
    private readonly Dictionary<Guid, NodeMetrics> metricsCache = new();
    private readonly List<WireFrame> wireFrames = [];
    private readonly List<LaneWire> laneScratch = [];
    private readonly List<(PortDot, PortDot, PortDescriptor, PortDescriptor)> builtWireEnds = [];
    private readonly List<WireRect> routeObstacles = [];
    private readonly Dictionary<Element, int> routeObstacleIndex = new();

    private int HeaderTop => 0;
    /// <summary>
    /// HeaderTop is 0, so this is 40 plus the banner; with a 26-pixel banner the header is 66
    /// pixels tall.
    /// </summary>
    private int HeaderHeight => HeaderTop + 40 + bannerHeight;
    /// <summary>
    /// S rounds value × zoom and never drops a positive size below 1. At zoom 0.5 the node width is
    /// round(93) = 93. At MinZoom 0.06 the port dot is round(0.6) = 1 and a row is round(1.32) = 1.
    /// </summary>
    private int NodeWidth => S(NodeWidthBase);
    private int NodeTitleHeight => S(NodeTitleHeightBase);
    private int NodeRowHeight => S(NodeRowHeightBase);
    private int PortDotSize => S(PortDotSizeBase);

    /// <summary>
    /// Expression-bodied, so each read fetches the current theme colour, and elements holding these
    /// as lambdas repaint after a theme change.
    /// </summary>
    private static Color CanvasFill => StaticResources.Theme.SurfaceBackdrop;
    private static Color NodeFill => StaticResources.Theme.SurfacePanel;
    private static Color NodeTitleFill => StaticResources.Theme.SurfaceRaised;
    private static Color NodeBorder => StaticResources.Theme.SurfaceBorder;
    private static Color TextColor => StaticResources.Theme.BodyText;
    private static Color DimText => StaticResources.Theme.SecondaryText;
    private static Color InputDotColor => StaticResources.Theme.AccentModPositive;
    private static Color OutputDotColor => StaticResources.Theme.AccentSelection;
    private static Color WarnColor => StaticResources.Theme.AccentWarning;

    /// <summary>Scales a size by the canvas zoom, never below one pixel for a positive size.</summary>
    private int S(int value) => value > 0 ? Math.Max(1, (int)Math.Round(value * zoom)) : value;

    /// <summary>The small font, scaled with the canvas zoom (never below 6).</summary>
    private TVFont NodeFont => zoom != 1f
        ? new TVFont { Family = fontSmall.Family, Size = Math.Max(6f, fontSmall.Size * zoom), Border = fontSmall.Border, BorderColor = fontSmall.BorderColor }
        : fontSmall;

    /// <summary>
    /// Guid.Empty when the constructor could not resolve the channel or device.
    /// </summary>
    public Guid ChannelId => channel?.Id ?? Guid.Empty;
    public Guid DeviceId => device?.Id ?? Guid.Empty;

    public ModuleEditorView(WindowElement window, RalriTorGame game, Guid channelId, Guid deviceId)
    {
        this.window = window;
        this.game = game;
        song = SongRepository.Song;
        // History is fetched or created for the song even when the song lookup gave null; the null
        // check below catches a missing history.
        history = SongRepository.GetOrCreateHistory(song);
        channel = song?.Channels.Find(c => c.Id == channelId);
        // The chain is passed through null propagation, so a missing channel arrives here as a
        // null chain.
        device = ChainMath.DeviceById(channel?.Chain, deviceId);

        // On failure the closed flag is set, so a later Close call returns at once instead of
        // touching the null host and unbuilt elements.
        if (channel is null || device is null || history is null)
        {
            game.CloseModuleEditor();
            closed = true;
            return;
        }

        savedName = DeviceTitle();
        // The host's close callback goes back through the game, so closing the window and closing
        // from code follow the same route.
        host = ModalViewHost.Open(window, this.game?.LiveSequencer?.Window, "module-modal", EditorTitle(), () => this.game.CloseModuleEditor(), null);
        body = host.Body;

        host.Window.SetMenu(MenuSections());
        // Removed again in Close; without that, a closed editor would keep reacting to history
        // changes.
        history.Changed += OnHistoryChanged;

        // Order matters: the canvas must exist before RebuildGraphUi fills it, and Layout runs
        // last, once every element is in place.
        BuildToolbar();
        BuildBanner();
        BuildCanvas();
        RebuildGraphUi();
        RefreshWarnings();

        AddHook(new KeyboardShortcut(Keys.F1), () => HelpModal.Show(StaticResources.RootWindow), "Show the controls for this screen, and the quick tips");
        AddHook(new KeyboardShortcut(Keys.Escape), HandleEscape, "Deselect the selected wire, or close the module builder");
        AddHook(new KeyboardShortcut(Keys.Space), TogglePlay, "Start or stop playback");
        AddHook(new KeyboardShortcut(Keys.J, KeyboardModifiers.Control), JammingShortcuts.Toggle, "Turn keyboard jamming on or off: the letter keys play notes, or work as shortcuts");
        AddHook(new KeyboardShortcut(Keys.Delete), DeleteSelectedWire, "Delete the selected wire");
        AddHook(new KeyboardShortcut(Keys.Home), FitByHand, "Fit the whole graph in the view");
        AddHook(new KeyboardShortcut(Keys.D0, KeyboardModifiers.Control), ResetView, "Zoom back to 100%");
        // Ctrl+Z and Ctrl+Shift+Z are separate shortcuts because of their modifiers. Redo also
        // answers to Ctrl+Y.
        AddHook(new KeyboardShortcut(Keys.Z, KeyboardModifiers.Control), HandleUndoShortcut, "Undo the last edit");
        AddHook(new KeyboardShortcut(Keys.Y, KeyboardModifiers.Control), () => Redo(), "Redo the last undone edit");
        AddHook(new KeyboardShortcut(Keys.Z, KeyboardModifiers.Control, KeyboardModifiers.Shift), () => Redo(), "Redo the last undone edit");
        AddHook(new KeyboardShortcut(Keys.S, KeyboardModifiers.Control), SaveModule, "Save the module");
        AddHook(new KeyboardShortcut(Keys.S, KeyboardModifiers.Control, KeyboardModifiers.Shift), OpenSaveDialog, "Save the module under a new name");
        Layout();
    }

    /// <summary>
    /// Each shortcut goes into the shared registry under the "Module builder" group, and its handle
    /// is kept so Close can remove exactly these.
    /// </summary>
    private void AddHook(KeyboardShortcut shortcut, Action action, string description) =>
        hooks.Add(ShortcutRegistry.Add("Module builder", shortcut, action, description));

    public void Close()
    {
        // Makes Close safe to call more than once, and a no-op after a failed constructor.
        if (closed) return;
        closed = true;
        StaticResources.InputManager.ClearFocus();

        // Hooks are unregistered first, so none of this editor's shortcuts can fire during the
        // rest of the teardown.
        foreach (var hook in hooks) ShortcutRegistry.Remove(hook);
        hooks.Clear();
        // Guarded because the constructor can stop before subscribing when the history is missing.
        if (history is not null) history.Changed -= OnHistoryChanged;
        ClosePresetPopup();
        CloseEditorDialog();
        CloseScalerPopover();
        heldAuditionKeys.Clear();
        // Every live note is silenced and the loop preview stopped before the host window goes
        // away.
        LiveAudition.AllOff();
        LoopPreview.Stop();
        host?.Close();
    }

    private void BuildToolbar()
    {
        toolbarButtons = new HorizontalStackElement { Spacing = 6f };
        toolbarButtons.Set<PositionTrait>(new TVVector(Margin, 3));
        host.Window.AddToolbarItem(toolbarButtons, "toolbar-buttons");
        var quiet = new TVFillRoundedColor(() => StaticResources.Theme.SurfaceRaised, 0, () => StaticResources.Theme.SurfaceBorder, 1);
        // Local helper for the plain icon buttons; each one shares the quiet rounded fill and a
        // fixed text colour.
        void Action(UIFont.Symbol icon, string name, string tip, Action action) => IconButton.Build(toolbarButtons, 0, 0, BannerHeight, 22, UIFont.Icon(icon), () => TextColor, quiet, name, tip, action);
        Action(UIFont.Symbol.ms_display_settings_16filled, "module-save", $"Save this module to your library as “{savedName}” (Ctrl+S)", SaveModule);
        Action(UIFont.Symbol.ms_import_export_16filled, "module-export", "Export the saved module as a .ezmodsrc bundle — graph, panel, presets and samples in one file", ExportModule);
        Action(UIFont.Symbol.ms_published_with_changes_16filled, "module-publish", "Publish this module to the store — listing, price, permissions and checks", PublishModule);
        Action(UIFont.Symbol.ms_add_16filled, "module-add", "Add a component (or right-click the canvas)", AddComponentAtCanvasCenter);
        IconButton.Build(toolbarButtons, 0, 0, BannerHeight, 22, UIFont.Icon(UIFont.Symbol.ms_auto_awesome_16filled), () => TextColor,
            quiet,
            "module-clean-up", "Clean up: auto-arrange every component into columns, three ways (Ctrl+Z undoes)", CleanUpLayout);
        // Built directly because the icon colour is a lambda, evaluated each time it is read, that
        // shows the selection accent while straight wires are on.
        IconButton.Build(toolbarButtons, 0, 0, BannerHeight, 22, UIFont.Icon(UIFont.Symbol.ms_call_merge_16filled), () => StraightWires ? StaticResources.Theme.AccentSelection : TextColor,
            quiet,
            "module-wire-style", "Straight wires: horizontal and vertical runs with rounded corners, instead of curves", ToggleStraightWires);
        Action(UIFont.Symbol.ms_publish_16filled, "module-fit", "Fit the whole graph in the view (Home). Drag the background to pan, Ctrl+wheel to zoom, wheel to scroll, Shift+wheel sideways", FitByHand);
        Action(UIFont.Symbol.ms_zoom_in_map_16filled, "module-zoom-reset", "Back to 100% (Ctrl+0)", ResetView);
        Action(UIFont.Symbol.ms_bookmarks_16filled, "module-presets", "Presets for this device", ShowPresetMenu);
        Action(UIFont.Symbol.ms_design_services_16filled, "module-ui-editor", "Design this device type’s custom panel", EditPanel);
        // The pattern-editor toggle exists only for Graph devices, so editorToggleText stays null
        // for any other kind.
        if (device!.Kind == ChainDeviceKind.Graph)
        {
            var editorToggle = new FilledRectangleElement(0, 0, 120, 22, new TVFillSolidColor(() => StaticResources.Theme.SurfaceRaised), 1, () => NodeBorder);
            editorToggle.ElementName = "module-editor-kind";
            toolbarButtons.AddChild(editorToggle, "module-editor-kind");
            editorToggleText = MakeText(EditorToggleLabel(), fontSmall, new TVColor(() => TextColor), BankWidth);
            editorToggleText.ElementTrait<PositionTrait>().Set(new TVVector(0, 3));
            editorToggleText.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
            editorToggle.AddChild(editorToggleText, "label");
            // The click goes through TogglePatternEditor and so through GraphEdit; a refused
            // licence means no change.
            editorToggle.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => TogglePatternEditor()));
            TooltipElement.Attach(editorToggle, "Which pattern editor this device's channel uses: the piano roll, or the wave picker");
        }
        warningsText = MakeText("", fontSmall, new TVColor(() => WarnColor), 700);
        // Placed 8 pixels to the right of the finished button stack, so it must run after every
        // button is added. A 400-pixel stack puts the warnings at x = 10 + 400 + 8 = 418.
        warningsText.ElementTrait<PositionTrait>().Set(new TVVector(Margin + toolbarButtons.GetSize().X + 8, 6));
        host.Window.AddToolbarItem(warningsText, "module-warnings");
    }

    /// <summary>
    /// A blank or whitespace-only channel name falls back to a generic label.
    /// </summary>
    private string ChannelTitle() =>
        string.IsNullOrWhiteSpace(channel!.Name) ? "module channel" : channel.Name;

    /// <summary>
    /// Any value other than ModuleWaves reads as the piano roll.
    /// </summary>
    private string EditorToggleLabel() => device!.PatternEditor == PatternEditorKind.ModuleWaves ? "Editor: Waves" : "Editor: Roll";

    private void TogglePatternEditor()
    {
        var next = device!.PatternEditor == PatternEditorKind.ModuleWaves ? PatternEditorKind.PianoRoll : PatternEditorKind.ModuleWaves;
        // On refusal GraphEdit has already reported the reason, so this returns without a status
        // message.
        if (!GraphEdit(new SetDevicePatternEditorEdit(channel!.Id, device.Id, device.PatternEditor, next))) return;
        StatusBar.ShowTransient($"Pattern editor: {(next == PatternEditorKind.ModuleWaves ? "wave picker" : "piano roll")}");
    }

    private string DeviceTitle() => ModuleRegistry.DeviceDisplayName(device, song?.ModuleDefinitions);

    /// <summary>The definition this device was built from, looked up in the song's catalogue. Null when the device records none.</summary>
    private ModuleDefinition? SourceDefinition()
    {
        // A device that records no source definition has nothing to look up.
        if (device!.SourceDefinitionId is not { } id)
        {
            return null;
        }

        // Searches every definition ModuleLibrary offers for the song; null when the id is no
        // longer among them.
        return ModuleLibrary.AllDefinitions(song).Find(d => d.Id == id);
    }

    /// <summary>The module this device's graph derives from: its own product reference, or the parent of the definition it was built from.</summary>
    private ModuleRef? RemixParent() => device!.Ref ?? ModuleRemix.ParentOf(SourceDefinition());

    private string EditorTitle()
    {
        // Unlike RemixParent, this ignores the device's own product reference and looks only at
        // the parent of its source definition.
        var parent = ModuleRemix.ParentOf(SourceDefinition());
        var name = parent is not null ? ModuleRemix.Title(parent) : DeviceTitle();
        return $"Module editor - {name} on {ChannelTitle()}";
    }

    /// <summary>Where a graph change belongs, judged from the device's product reference and its lock.</summary>
    private ForkVerdict GraphVerdict() => ModuleRemix.Verdict(device!.Ref, device.Ref is null ? null : ModuleGate.For(device));

    /// <summary>True when a graph change would be allowed on the screen — own edit or fork — and the usual refusal applies otherwise.</summary>
    private bool MayChangeGraph() => GraphVerdict() is ForkVerdict.NoFork or ForkVerdict.Fork or ForkVerdict.OwnEdit;

    /// <summary>Speaks why a graph change was refused, through the device's lock.</summary>
    private void RefuseGraphEdit()
    {
        // Without a product reference there is no lock to report through, so the refusal is
        // silent.
        if (device!.Ref is null)
        {
            return;
        }

        // A NotAllowed verdict always reports the fixed remix-not-allowed reason; any other
        // refusal reports the lock's own reason.
        ModuleLocks.Refuse(device, GraphVerdict() == ForkVerdict.NotAllowed ? "remix-not-allowed" : ModuleGate.For(device).Reason);
    }

    /// <summary>Applies a graph edit where the licence allows it: directly, as a fork, or as an edit of your own module. False, with the refusal spoken, otherwise.</summary>
    private bool GraphEdit(IEdit edit)
    {
        // Exactly three verdicts apply the edit and return true; every other verdict reaches the
        // default and is refused.
        switch (GraphVerdict())
        {
            case ForkVerdict.NoFork: history!.Do(edit); return true;
            case ForkVerdict.Fork: Fork(edit); return true;
            case ForkVerdict.OwnEdit: EditOwn(edit); return true;
            default: RefuseGraphEdit(); return false;
        }
    }

    /// <summary>Turns this device into its own remix copy of its module: the copy is applied together with the edit, and both undo together.</summary>
    private void Fork(IEdit edit)
    {
        var origin = device!.Ref!;
        // A snapshot of the device under its current name, prepared as a remix of the store
        // module.
        var def = ModuleRemix.Prepare(ModuleRegistry.SnapshotDevice(device, device.Name), origin);
        // The last argument is null here, while EditOwn passes the own reference; that is what
        // separates a remix copy from the next version of one's own module.
        var fork = new ForkModuleForRemixEdit(channel!.Id, device.Id, def, def.Name, null);
        // Fork and edit form one history entry, so a single undo reverts both together.
        history!.Do(new ForkedEdit(fork, edit));
        // Later saves use the prepared definition's name instead of the old device title.
        savedName = def.Name;
        RefreshRemixChrome();
        StatusBar.ShowTransient($"This is now your remix of {origin.Name} — Ctrl+Z puts the store's version back");
    }

    /// <summary>Edits your own published module in place: a copy prepared as its next version, applied together with the edit, and both undo together.</summary>
    private void EditOwn(IEdit edit)
    {
        var own = device!.Ref!;
        var def = ModuleRemix.PrepareOwnEdit(ModuleRegistry.SnapshotDevice(device, device.Name), own);
        var fork = new ForkModuleForRemixEdit(channel!.Id, device.Id, def, def.Name, own);
        history!.Do(new ForkedEdit(fork, edit));
        savedName = def.Name;
        RefreshRemixChrome();
        // The announced version is one past the published one: a module at version 3 is announced
        // as v4.
        StatusBar.ShowTransient($"Editing your {own.Name} — save, then publish it as v{own.Version + 1}. Ctrl+Z puts the store's version back");
    }

    /// <summary>The module an own-module remix is filed against: the device's own reference when the verdict is an own edit, or the own product its source definition maps to. Null otherwise.</summary>
    private ModuleRef? OwnParentForRemix()
    {
        if (device!.Ref is { } r)
        {
            // With a reference, only an own-edit verdict makes the device count as one's own
            // module.
            return GraphVerdict() == ForkVerdict.OwnEdit ? r : null;
        }

        // Without a reference, the source definition counts only if it is not itself a remix, and
        // is mapped to the matching own product, which may be null.
        return SourceDefinition() is { } source && !ModuleRemix.IsRemix(source) ? ModuleGate.OwnProductFor(source.Id) : null;
    }

    /// <summary>"Make remix instead": a copy of what the module is right now, filed as its remix, confirmed once, undoable.</summary>
    private void MakeRemixInstead()
    {
        if (OwnParentForRemix() is not { } parent)
        {
            Toasts.Keep("Only a module you published can be remixed from here.", ToastKind.Problem, null);
            return;
        }

        PromptModal.AskConfirm(StaticResources.RootWindow, $"Make a remix of {parent.Name}?", ModuleRemix.ConfirmRemix(parent), "Make remix", () =>
        {
            // The parent is looked up again inside the confirm callback because the device may
            // have changed while the prompt was open.
            if (OwnParentForRemix() is not { } p) return;
            var def = ModuleRemix.Prepare(ModuleRegistry.SnapshotDevice(device!, device!.Name), p);
            // Unlike Fork, no edit is paired with it: the remix copy alone is one undoable step,
            // with no own reference, so it is filed as a remix.
            history!.Do(new ForkModuleForRemixEdit(channel!.Id, device.Id, def, def.Name, null));
            savedName = def.Name;
            RefreshRemixChrome();
            StatusBar.ShowTransient($"This is now a remix of {p.Name} — a separate module. Ctrl+Z undoes it");
        }, true);
    }

    private void RefreshRemixChrome()
    {
        // Both the title and the banner depend on the device's reference and source, so both are
        // refreshed after a fork.
        host?.Retitle(EditorTitle());
        RefreshBanner(true);
    }

    private void BuildBanner()
    {
        // Builds through the same RefreshBanner path used after forks, with false for the first
        // build.
        RefreshBanner(false);
    }

    /// <summary>The banner's colours, so a live theme rebuild repaints it with the rest.</summary>
    private static Color BannerFill => StaticResources.Theme.SurfaceRaised;
    private static Color BannerBorder => StaticResources.Theme.AccentSelection;

    /// <summary>The remix banner's line: what the device is based on, and what an edit would do to it. Null when it derives from nothing.</summary>
    private string? BannerMessage()
    {
        if (RemixParent() is not { } parent)
        {
            // Null means no banner text, since the device derives from no module.
            return null;
        }

        // With a reference, the message follows the verdict: Fork warns of a coming fork, OwnEdit
        // of a coming own-version edit, and anything else shows it as read-only. Without a
        // reference but with a parent, the device is already a fork.
        return device!.Ref is not null
            ? GraphVerdict() == ForkVerdict.Fork ? ModuleRemix.AboutToFork(parent) : GraphVerdict() == ForkVerdict.OwnEdit ? ModuleRemix.AboutToEditOwn(parent) : ModuleRemix.ReadOnly(parent)
            : ModuleRemix.Forked(parent);
    }
}
