using System;
using System.Collections.Generic;
using System.Linq;
using RalriTor.Data;
using GustUI;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Managers;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Selbevex.Audio;
using Selbevex.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using static GustUI.UIFont;

namespace RalriTor;

/// <summary>
/// The preset browser for any device that presets can be saved for: a
/// window with a folder pane and a preset list. The modal title names the
/// device.
///
/// The folder tree opens at the root. Selecting a folder shows only the
/// presets filed directly in it, with its sub-folders in the folder pane.
/// Selecting a preset applies it at once — the browser stays open for
/// trying the next one — and the toolbar's Save preset files into the open
/// folder. Rename, Delete, Move to and Copy to are offered on a right click;
/// the toolbar acts on ticked presets and folders.
/// </summary>
public static class PresetBrowserModal
{
    const float ModalWidth     = 640f;
    const float ModalHeight    = 400f;
    const float MinModalWidth  = 640f;
    const float MinModalHeight = 340f;

    const float ContentMargin   = 12f;
    const float BreadcrumbHeight= 24f;
    const float FolderPaneWidth = 220f;
    const float RowHeight       = 24f;
    const float HeaderHeight    = 22f;
    const float WarningHeight   = 36f;
    const float TickWidth       = 18f;
    const float Pad             = 10f;
    const float SearchWidth     = 170f;
    const float CountWidth      = 130f;

    static Color BodyText => StaticResources.Theme.BodyText;
    static Color Border => StaticResources.Theme.SurfaceBorder;
    static Color Raised => StaticResources.Theme.SurfaceRaised;
    static Color Accent => StaticResources.Theme.AccentSelection;
    static Color DimText => Color.Lerp(StaticResources.Theme.SurfacePanel,
                                       StaticResources.Theme.BodyText, 0.62f);
    static Color WarnText => new(226, 176, 92);
    static Color OwnedText => new(120, 205, 140);

    enum ItemKind { Header, Warning, WarningTail, Preset, Message }
    sealed class Item
    {
        public ItemKind Kind;
        public PresetGroup Group;
        public Preset Preset;
        public string Text = "";
    }

    // The browser works on the device that was right-clicked, not on the
    // chain's current device selection.
    sealed class Live
    {
        public WindowElement Window;
        public ModalWindowElement Modal;
        // `RenderedKey` is the path unless searching, where it is the query.
        // `RenderedFolders` is the path the folder pane was last built for,
        // so its scroll position is kept only while that path stays.
        public string RenderedKey, RenderedFolders;
        public FilledRectangleElement Body;
        public FilledRectangleElement Frame;
        public VerticalScrollElement Folders;
        public FilledRectangleElement FolderShade;
        public VirtualListElement Presets;
        public TextElement Breadcrumb;
        public TextFieldElement SearchField;
        public Vector2 LaidOutFor;
        public Song Song;
        // The channel whose device it is.
        public Channel Channel;
        public ChainDevice Device;
        public EditHistory History;
        public Action AfterApply;
        // One save, rename or delete at a time.
        public bool Busy;
        public Guid SelectedId;
        public TextElement SelectionCount;
        // Navigation is `Path`; filtering is only `Query`.
        public bool Searching => Query.Trim().Length > 0;
        public string TargetTypeId = "";
        public string Path = "";
        public string Query = "";
        public readonly List<Item> Items = new();
        public readonly HashSet<Guid> VisibleIds = new();
        /// <summary>
        /// Starting sizes until Layout runs: 400 - 24 = 376 high and 640 - 220 - 10 = 410 wide.
        /// </summary>
        public float PaneHeight = ModalHeight - BreadcrumbHeight;
        public float PresetPaneWidth = ModalWidth - FolderPaneWidth - Pad;
        // The keyboard shortcuts registered while this browser is open.
        public readonly List<InputManager.KeyboardHook> Hooks = new();
        /// <summary>
        /// Case-insensitive, like every folder comparison in this class.
        /// </summary>
        public readonly HashSet<string> TickedFolders = new(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<Guid> Ticked = new();
        // Calculated once per refresh.
        public readonly HashSet<Guid> SelectedPresetIds = new();
        public readonly Dictionary<string, ToolButton> Tools = new();
        // Folders created this session that are still empty: nothing is
        // written until a preset is saved into one.
        public readonly List<string> Pending = new();
    }

    sealed class ToolButton
    {
        public FilledRectangleElement Button;
        public ButtonStates States;
        public bool Enabled;
    }

    static Live live;
    static FruitPopupMenu rowMenu;

    public static void Open(WindowElement window, Song song, Channel channel,
                            ChainDevice device, EditHistory history,
                            Action afterApply = null)
    {
        // Only one browser exists at a time; any open one loses its shortcuts, save dialog and row
        // menu first.
        Close();
        // With no window or device, the earlier browser is closed and none replaces it.
        if (window == null || device == null)
            return;
        // Open the install's packs before the first read.
        try { InstalledModules.Current.OpenPresetPacks(); }
        catch (Exception e)
        {
            // A pack that fails to open is logged and the browser opens without it.
            Console.WriteLine("[presets] installed packs could not be opened: " + e.Message);
        }

        var state = new Live
        {
            Window = window,
            Song = song,
            Channel = channel,
            Device = device,
            History = history,
            AfterApply = afterApply,
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
        };
        var body = new FilledRectangleElement(0, 0, (int)ModalWidth, 170,
            new TVFillSolidColor(Color.Transparent));
        state.Body = body;
        state.Frame = new FilledRectangleElement(
            (int)ContentMargin, (int)ContentMargin, (int)ModalWidth, (int)ModalHeight,
            new TVFillSolidColor(Color.Transparent));
        body.AddChild(state.Frame, "frame");

        // The folder being shown, top-left of the first pane.
        state.Breadcrumb = MakeText("", 0f, 0f, ModalWidth - 8f, () => DimText);
        state.Frame.AddChild(state.Breadcrumb, "breadcrumb");

        state.Folders = new VerticalScrollElement();
        state.Folders.Set<PositionTrait>(new TVVector(0, BreadcrumbHeight));
        state.Folders.Set<SizeTrait>(new TVVector(FolderPaneWidth, state.PaneHeight));
        state.Folders.Set<BackgroundFillTrait>(new TVFillSolidColor(() => Raised));
        state.Frame.AddChild(state.Folders, "folders");

        // While the search reaches past the open folder, the tree is dimmed
        // and disabled, with a note saying why.
        state.FolderShade = new FilledRectangleElement(
            0, (int)BreadcrumbHeight, (int)FolderPaneWidth, (int)state.PaneHeight,
            new TVFillSolidColor(() => StaticResources.Theme.SurfacePanel * 0.6f));
        // While shown, the shade takes the clicks that would otherwise open folders beneath it.
        state.FolderShade.SwallowsPointer = true;
        state.FolderShade.Visible = false;
        TooltipElement.Attach(state.FolderShade,
            "Showing search results from every folder — clear the search to browse folders");
        state.Frame.AddChild(state.FolderShade, "folders-shade");

        // Rows are recycled by the virtual list; `BindItem` clears each rebound row.
        state.Presets = new VirtualListElement(RowHeight, () =>
        {
            // The width here is the one in force when the row is created; BindItem resizes every
            // row it binds.
            var row = new FilledRectangleElement(0, 0, (int)state.PresetPaneWidth, (int)RowHeight,
                new TVFillSolidColor(Color.Transparent));
            return row;
        }, (Element row, int index) => BindItem(state, row, index), null)
        {
            RowName = index => ItemName(state, index),
        };
        state.Presets.Set<PositionTrait>(new TVVector(FolderPaneWidth + Pad, BreadcrumbHeight));
        state.Presets.Set<SizeTrait>(new TVVector(state.PresetPaneWidth, state.PaneHeight));
        state.Presets.Set<BackgroundFillTrait>(new TVFillSolidColor(() => Raised));
        state.Frame.AddChild(state.Presets, "presets");

        // The browser window opens at the size it was designed for and cannot
        // be made smaller than the minimum size.
        state.Modal = new ModalWindowElement(
            "Presets — " + ModuleRegistry.DeviceDisplayName(device, song?.ModuleDefinitions),
            body, new List<BasicButtonElement>(), null,
            new TVVector(664f, 482f),
            false, true, true,
            new Vector2(MinModalWidth, MinModalHeight),
            false, true);
        // The title bar's X closes through Close(), so teardown stays in one place.
        state.Modal.OnCloseRequested = Close;

        // The management strip along the window's top edge.
        var toolbar = new HorizontalStackElement { Spacing = 6f };
        toolbar.Set<PositionTrait>(new TVVector(Pad, 3f));
        state.Modal.AddToolbarItem(toolbar, "preset-toolbar");
        ToolbarButton(Symbol.FolderUp, "preset-up",
            "Up to the folder above (Alt+Up)", () => GoUp(state));
        ToolbarGap("preset-up-gap");
        // The save dialog's callback refreshes only if this browser is still the open one when the
        // save finishes.
        ToolbarButton(Symbol.NewContactCard, "preset-save",
            "Save preset — save this device's settings in the open folder",
            () => DevicePresets.OpenSaveDialog(window, song, device,
                () => { if (live == state) Refresh(state); }, state, SaveCategory(state)));
        ToolbarButton(Symbol.FolderAdd, "preset-new-folder",
            "New Folder — create a folder inside the open folder",
            () => AskNewFolder(state));
        ToolbarButton(Symbol.Share, "preset-publish-pack",
            "Publish selected presets, including all contents of selected folders",
            () => PublishPack(state));
        ToolbarButton(Symbol.Select, "preset-select-all",
            "Select all folders and presets in this view, including subfolders", () =>
            {
                // Every folder under the open one. Search adds none.
                if (!state.Searching)
                    foreach (var child in VisibleFolders(state, Library(state)))
                        state.TickedFolders.Add(PresetFolders.Join(state.Path, child));
                // Package-owned presets are never ticked; they cannot be edited or published.
                foreach (var item in state.Items)
                    if (item.Preset is { } preset && !PresetLibrary.IsPackageOwned(preset))
                        state.Ticked.Add(preset.Id);
                Refresh(state);
            });
        ToolbarButton(Symbol.Deselect, "preset-select-none",
            "Select none — clear the entire selection", () =>
            {
                // SelectedId is cleared too, because Select none is also offered when only a
                // selected preset is set.
                state.Ticked.Clear();
                state.TickedFolders.Clear();
                state.SelectedId = Guid.Empty;
                Refresh(state);
            });
        ToolbarButton(Symbol.Edit, "preset-rename",
            "Rename one selected preset or folder", () => RenameSelection(state));
        ToolbarButton(Symbol.Delete, "preset-delete",
            "Delete selected presets and folder contents", () => DeleteSelection(state));

        ToolbarGap("preset-search-gap");
        state.SearchField = new TextFieldElement { MaxLength = 80, Placeholder = "Search" };
        state.SearchField.Font = StaticResources.Theme.UiFontSmall;
        state.SearchField.Set<SizeTrait>(new TVVector(SearchWidth, HeaderHeight));
        state.SearchField.FitText();
        state.SearchField.OnTextChanged = text => SetQuery(state, text);
        // Setting Text may report a change of its own; SetQuery ignores a query that is already
        // current, so the list is rebuilt at most once.
        state.SearchField.OnCancel = _ =>
        {
            state.SearchField.Text = "";
            SetQuery(state, "");
        };
        toolbar.AddChild(state.SearchField, "preset-search");
        TooltipElement.Attach(state.SearchField,
            "Search every folder — by name, folder or author");
        state.SelectionCount = MakeText("", 0, 1, CountWidth, () => DimText);
        toolbar.AddChild(state.SelectionCount, "preset-selection-count");

        // `live` is set before the hooks are registered and the first refresh runs, because both
        // check `live == state`.
        live = state;
        window.AddChild(state.Modal, "presetBrowser");
        RegisterShortcuts(state);

        // Layout runs first so the pane sizes match the real viewport before any row is built.
        Layout(state);
        Refresh(state);

        void ToolbarButton(Symbol symbol, string name, string tip, Action action)
        {
            var states = new ButtonStates
            {
                NormalFill = new TVFillRoundedColor(() => Raised, 0, () => Border, 1),
                HoveredFill = new TVFillRoundedColor(() => Color.Lerp(Raised, Accent, 0.18f), 0, () => Accent, 1),
                PressedFill = new TVFillRoundedColor(() => Color.Lerp(Raised, Accent, 0.32f), 0, () => Accent, 1),
            };
            var tool = new ToolButton { States = states };
            tool.Button = IconButton.Build(toolbar, 0, 0, 26, 22, Icon(symbol),
                () => tool.Enabled
                    ? BodyText : Color.Lerp(Raised, BodyText, 0.3f),
                new TVSmartFill { States = states }, name, tip, () =>
                {
                    // The disabled look alone does not stop a click; this check does.
                    if (!state.Busy && tool.Enabled)
                        action();
                });
            state.Tools.Add(name, tool);
        }

        // A fixed spacer between groups of toolbar buttons.
        void ToolbarGap(string name)
        {
            toolbar.AddChild(
                new FilledRectangleElement(0, 0, 4, 22, new TVFillSolidColor(Color.Transparent)), name);
        }
    }

    // Run every frame: once the modal has been taken down without Close,
    // this removes the shortcuts it registered.
    internal static void Pump()
    {
        var state = live;
        if (state == null)
            return;
        // A modal with no parent was taken down without Close. Its shortcuts are removed and no
        // layout is done.
        if (state.Modal?.Parent == null)
        {
            RemoveShortcuts(state);
            return;
        }
        Layout(state);
    }

    /// <summary>
    /// Size the two panes to the modal's content area — which tracks the
    /// window as it is resized. Both panes take the same height.
    /// </summary>
    static void Layout(Live state)
    {
        if (state?.Modal == null || state.Folders == null)
            return;
        var viewport = state.Modal.ContentViewportSize;
        // Pump calls this every frame, so it only works when the size changed. A viewport under 1
        // pixel is treated as not laid out yet.
        if (viewport == state.LaidOutFor || viewport.X < 1f || viewport.Y < 1f)
            return;
        state.LaidOutFor = viewport;
        // The minimums keep the preset pane positive: at the 390 width it gets 390 - 220 - 10 =
        // 160.
        float width = Math.Max(390f, viewport.X);
        float height = Math.Max(96f, viewport.Y);
        state.Frame.Set<PositionTrait>(new TVVector(ContentMargin, ContentMargin));
        state.Frame.Set<SizeTrait>(new TVVector(width, height));
        state.Breadcrumb.Set<SizeTrait>(new TVVector(width - 8f, 20f));
        state.PaneHeight = height - BreadcrumbHeight;
        state.PresetPaneWidth = width - FolderPaneWidth - Pad;
        state.Folders.Set<SizeTrait>(new TVVector(FolderPaneWidth, state.PaneHeight));
        state.FolderShade.Set<SizeTrait>(new TVVector(FolderPaneWidth, state.PaneHeight));
        state.Presets.Set<PositionTrait>(new TVVector(FolderPaneWidth + Pad, BreadcrumbHeight));
        state.Presets.Set<SizeTrait>(new TVVector(state.PresetPaneWidth, state.PaneHeight));
        // Rebind makes rows that were already built take the new pane width.
        state.Presets.Rebind();
    }

    static void RegisterShortcuts(Live state)
    {
        var inputManager = StaticResources.InputManager;
        if (inputManager == null)
            return;
        // Alt+Up goes to the folder above.
        var up = new InputManager.KeyboardHook(
            new InputManager.KeyboardShortcut(Keys.Up,
                InputManager.KeyboardModifiers.Alt),
            () =>
            {
                // A hook left from an earlier browser, or fired while another modal is in front,
                // does nothing.
                if (live != state || !(state.Modal?.IsActive ?? false))
                    return;
                // A row menu that is open holds the keyboard; Alt+Up must not
                // navigate away under it.
                if (rowMenu?.Parent != null)
                    return;
                GoUp(state);
            });
        state.Hooks.Add(up);
        inputManager.Hooks.Add(up);
    }

    static void RemoveShortcuts(Live state)
    {
        foreach (var hook in state.Hooks)
            StaticResources.InputManager?.Hooks.Remove(hook);
        state.Hooks.Clear();
    }

    static void GoUp(Live state)
    {
        // While searching there is no open folder to climb from, and at the root there is nothing
        // above.
        if (state.Busy || state.Searching || state.Path.Length == 0)
            return;
        state.Path = PresetFolders.Parent(state.Path);
        state.SelectedId = Guid.Empty;
        Refresh(state);
    }

    static void SetQuery(Live state, string text)
    {
        // The field can still report a pending change after the modal closes.
        if (live != state)
            return;
        string next = text ?? "";
        // An unchanged query does nothing, so a repeat report from the field does not rebuild the
        // list.
        if (next == state.Query)
            return;
        state.Query = next;
        Refresh(state);
    }

    // Fresh every time, so changes made while the window is open show up.
    static List<Preset> Library(Live state) =>
        PresetLibrary.PresetsFor(state.TargetTypeId);

    // A search reaches every folder; browsing uses the ticked folders.
    static ISet<string> ActiveFolders(Live state) =>
        state.Searching ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) : state.TickedFolders;

    static void Refresh(Live state)
    {
        if (state?.Folders == null)
            return;
        // The query is part of the key while searching.
        bool searching = state.Searching;
        string term = state.Query.Trim();
        // The leading character keeps the two kinds of key apart: searching for "Bass" gives
        // "?Bass" and opening the folder Bass gives "/Bass", so a query can never be taken for the
        // path the rows were built for.
        var presetRenderKey = searching ? "?" + term : "/" + state.Path;
        bool sameContent = string.Equals(state.RenderedKey, presetRenderKey, StringComparison.Ordinal);
        // The folder pane keeps its scroll only while the open folder is unchanged; a new folder
        // starts from the top.
        float scroll = string.Equals(state.RenderedFolders, state.Path, StringComparison.Ordinal)
            ? state.Folders.ScrollPosition : 0f;
        state.RenderedKey = presetRenderKey;
        state.RenderedFolders = state.Path;
        var library = Library(state);
        state.Items.Clear();
        state.VisibleIds.Clear();
        // The install's packs join the view, grouped apart from the user's
        // own presets.
        var groups = PresetPackLibrary.Grouped(
            searching ? library : PresetFolders.PresetsIn(library, state.Path),
            state.TargetTypeId, state.Device, state.Song);
        // A lone group of the user's own presets gets no header. Headers appear once there is a
        // second group or any lent group.
        bool grouped = groups.Count > 1 || groups.Exists(group => group.IsLent);
        int visibleCount = 0;
        foreach (var group in groups)
        {
            var presets = searching
                ? PresetFolders.Search(group.Presets, term, group.Pack?.AuthorName)
                : group.Presets;
            // An empty group is kept only while browsing, and never for a pack.
            if (presets.Count == 0 && (group.IsPack || searching))
                continue;
            if (grouped)
            {
                state.Items.Add(new Item { Kind = ItemKind.Header, Group = group });
                // An explanation sits directly beneath the header that owns it.
                if (group.Pack?.Warning is { } warning)
                {
                    state.Items.Add(new Item { Kind = ItemKind.Warning, Group = group, Text = warning });
                    state.Items.Add(new Item { Kind = ItemKind.WarningTail, Group = group });
                }
            }
            foreach (var preset in presets)
            {
                state.Items.Add(new Item { Kind = ItemKind.Preset, Group = group, Preset = preset });
                state.VisibleIds.Add(preset.Id);
                visibleCount++;
            }
        }
        if (visibleCount == 0)
            state.Items.Add(new Item
            {
                Kind = ItemKind.Message,
                Text = searching
                    ? $"No presets match \"{term}\" — names, folders and authors are searched."
                    : library.Count == 0
                        ? "No presets for this device yet — use Save preset."
                        : "Nothing filed here. Pick a folder on the left.",
            });
        // This must come after Items and VisibleIds are rebuilt: while searching, Picked drops
        // every tick whose id is not in VisibleIds, so filling it earlier would filter against the
        // previous view.
        state.SelectedPresetIds.Clear();
        state.SelectedPresetIds.UnionWith(Picked(state, library).Select(p => p.Id));

        state.Breadcrumb.Set<TextTrait>(new TVText(searching
            ? visibleCount == 0
                ? $"No presets match \"{term}\""
                : visibleCount + (visibleCount == 1 ? " preset matches \"" : " presets match \"") +
                  term + "\""
            : state.Path.Length == 0
                ? "All presets"
                : "All presets / " + state.Path.Replace("/", " / ")));

        // Rebuild the folder listing. Only folder rows go here: every preset
        // is a list row and the virtualized list draws those.
        state.Folders.ClearChildren();
        // Rows start 2 below the top, so `y` still at 2 afterwards means no folder row was added.
        float y = 2f;
        float fw = FolderPaneWidth - 14f;
        foreach (var child in VisibleFolders(state, library))
        {
            state.Folders.AddChild(FolderRow(
                state, child, PresetFolders.Join(state.Path, child), y, fw), "folder-" + child);
            y += RowHeight;
        }
        if (y <= 2f)
            state.Folders.AddChild(MakeText("(no folders)", 8f, 4f, fw, () => DimText), "empty-folders");

        // The shade is up only while searching.
        state.FolderShade.Visible = searching;

        RestoreScroll(state.Folders, scroll, y, state.PaneHeight);

        // The preset rows are dropped only when the content changed.
        if (!sameContent)
            state.Presets.ClearChildren();
        // The count is set and every row rebound each time, so ticks and labels follow the new
        // Items even when the rows were kept.
        state.Presets.SetCount(state.Items.Count);
        state.Presets.Rebind();
        RefreshToolbar(state);
    }

    // Puts the pane back where it was, clamped to what the new content can scroll.
    static void RestoreScroll(VerticalScrollElement pane, float position, float contentHeight, float viewportHeight)
    {
        // For example, content 500 tall in a 376 pane allows at most 124, so an old position of
        // 200 comes back as 124. Content shorter than the pane allows 0.
        float maxScroll = Math.Max(0f, contentHeight - viewportHeight);
        float target = Math.Min(position, maxScroll);
        if (target > 0f)
            pane.ScrollPosition = target;
    }

    static string ItemName(Live state, int index)
    {
        if (index < 0 || index >= state.Items.Count)
            return "row-" + index.ToString();
        var item = state.Items[index];
        return item.Kind switch
        {
            ItemKind.Header => "group-" + item.Group.Name,
            ItemKind.Warning => "warn-" + item.Group.Name,
            ItemKind.WarningTail => "warn-tail-" + item.Group.Name,
            ItemKind.Preset => "preset-" + item.Preset.Id.ToString(),
            _ => "empty-presets",
        };
    }

    // The virtualized preset list calls this while scrolling.
    static void BindItem(Live state, Element row, int index)
    {
        // Cleared before the bounds check, so a row bound past the end is left empty.
        row.ClearChildren();
        float rowWidth = state.PresetPaneWidth - 14f;
        if (index < 0 || index >= state.Items.Count)
            return;
        var item = state.Items[index];
        // The virtual list spaces rows RowHeight apart, so a warning row is drawn twice as tall,
        // and the WarningTail item after it binds to an empty row that holds the slot the warning
        // spills into.
        row.Set<SizeTrait>(new TVVector(rowWidth + 4f,
            item.Kind == ItemKind.Warning ? RowHeight * 2 : RowHeight));
        switch (item.Kind)
        {
            case ItemKind.Header:
                row.AddChild(GroupHeader(item.Group, 0f, rowWidth), "header");
                break;
            case ItemKind.Warning:
                var warning = new TextElement { WordWrap = true };
                warning.Set<PositionTrait>(new TVVector(14f, 0f));
                warning.Set<SizeTrait>(new TVVector(rowWidth - 12f * 2, WarningHeight));
                warning.Set<FontTrait>(StaticResources.Theme.UiFontSmall);
                warning.Set<ForegroundColorTrait>(new TVColor(WarnText));
                warning.Set<TextTrait>(new TVText(item.Text));
                row.AddChild(warning, "warning");
                break;
            case ItemKind.Preset:
                row.AddChild(PresetRow(state, item.Preset, 0f, rowWidth, item.Group, state.Searching), "row");
                break;
            case ItemKind.Message:
                row.AddChild(MakeText(item.Text, 8f, 4f, rowWidth, () => DimText), "message");
                break;
        }
    }

    static void RefreshToolbar(Live state)
    {
        // Load the library once; edit eligibility and selection counts both
        // come from it.
        var library = Library(state);
        var picked = Picked(state, library);
        var editable = EditableSelection(state, picked, library);
        // While searching this is a new empty set each time: ticked folders are kept but ignored,
        // and come back into force once the search is cleared.
        ISet<string> folderSelection = ActiveFolders(state);
        bool searching = state.Searching;
        // Rename is either one folder, or one preset. A multi-selection or a
        // mix of the two is not one rename and leaves it off rather than
        // guessing.
        bool rename = folderSelection.Count == 1 && state.Ticked.Count == 0
            ? !library.Any(p =>
                PresetLibrary.IsPackageOwned(p)
                && PresetFolders.Contains(folderSelection.First(),
                    PresetFolders.FolderOf(p)))
            : folderSelection.Count == 0 && editable.Count == 1;
        // Delete is also offered when a ticked folder covers a pending folder, so an empty new
        // folder can be removed.
        bool deletable = editable.Count > 0
            || state.Pending.Any(p => folderSelection.Any(f => PresetFolders.Contains(f, p)));
        bool deselect = state.Ticked.Count > 0 || state.TickedFolders.Count > 0;
        // Select all stays on while any folder or preset in view is not yet
        // selected.
        bool selectable = !searching && VisibleFolders(state, library)
                .Any(child => !folderSelection.Any(f =>
                    PresetFolders.Contains(f, PresetFolders.Join(state.Path, child))))
            || state.Items.Any(item => item.Preset is { } preset
                && !PresetLibrary.IsPackageOwned(preset)
                && !state.SelectedPresetIds.Contains(preset.Id));

        foreach (var (name, button) in state.Tools)
        {
            // While Busy every named tool is off. A tool not listed here is always on.
            bool enabled = !state.Busy && name switch
            {
                "preset-up" => !searching && state.Path.Length > 0,
                "preset-new-folder" => !searching,
                "preset-publish-pack" => picked.Count > 0,
                "preset-rename" => rename,
                "preset-delete" => deletable,
                "preset-select-all" => selectable,
                // The selected preset counts too, so it can be on with
                // nothing ticked.
                "preset-select-none" => deselect || state.SelectedId != Guid.Empty,
                _ => true,
            };
            button.Enabled = enabled;
            // A disabled button gets a flat fill with no hover or press states. Its click is
            // blocked separately by the Enabled check in the handler.
            button.Button.Set<BackgroundFillTrait>(enabled
                ? new TVSmartFill { States = button.States }
                : new TVFillRoundedColor(() => Raised, 0, () => Color.Lerp(Raised, Border, 0.4f), 1));
        }
        state.SelectionCount?.Set<TextTrait>(new TVText(SelectionLabel(state, picked.Count)));
    }

    // The header above a group of presets: a pack's name, author and whether
    // the device it needs is installed.
    static FilledRectangleElement GroupHeader(PresetGroup group, float y, float width)
    {
        var row = new FilledRectangleElement(4, (int)y, (int)width, 20,
            new TVFillSolidColor(Color.Transparent));
        string name = group.IsPack ? "Pack · " + group.Name : group.Name;
        if (group.Pack is { } listing && !string.IsNullOrWhiteSpace(listing.AuthorName))
            name += " · by " + listing.AuthorName;
        // A pack's label starts at 26 to clear the badge drawn at x 2.
        var label = MakeText(name.ToUpperInvariant(), group.IsPack ? 26f : 6f,
                             1f, width - 110f, () => DimText);
        row.AddChild(label, "label");
        if (group.IsPack)
            row.AddChild(ImportBadge(2f, 1f), "import-badge");
        // Whether the pack's device is here — a pack hides nothing it needs.
        if (group.Pack is { } state)
        {
            var status = MakeText(state.State, width - 86f, 1f, 84f,
                                  state.TargetPresent ? OwnedText : WarnText);
            status.Set<FontTrait>(StaticResources.Theme.UiFontSmall);
            row.AddChild(status, "state");
            TooltipElement.Attach(row, state.TargetPresent
                ? $"{state.Name} — presets for {state.TargetName}, which you have"
                : $"{state.Name} — these presets need {state.TargetName}, which is not installed");
        }
        return row;
    }

    // The presets the toolbar acts on: every tick and every ticked folder's
    // contents, package presets excluded.
    static List<Preset> Picked(Live state, List<Preset> library = null)
    {
        var selected = PresetFolders.Selected(library ?? Library(state),
            state.Ticked, ActiveFolders(state),
            p => !PresetLibrary.IsPackageOwned(p));
        // A tick set before the search stays in Ticked but does not count while the preset is
        // hidden.
        if (state.Searching)
            // A stale tick may point outside the current search.
            selected.RemoveAll(p => !state.VisibleIds.Contains(p.Id));
        return selected;
    }

    // The toolbar's own count of what is selected.
    static string SelectionLabel(Live state, int count)
    {
        // Returns an empty label only when nothing at all is selected, so a ticked empty folder
        // reads "0 presets selected".
        if (count == 0 && ActiveFolders(state).Count == 0)
            return "";
        return count + (count == 1 ? " preset selected" : " presets selected");
    }

    // The folders drawn at the current one: its own sub-folders and any
    // folder created this session that is still empty, sorted with imports
    // last.
    static List<string> VisibleFolders(Live state, List<Preset> library)
    {
        // Case-insensitive, so a pending folder that only differs in case from an existing one is
        // listed once.
        var all = new SortedSet<string>(
            PresetFolders.ChildFolders(library, state.Path), StringComparer.OrdinalIgnoreCase);
        // A pending folder equal to the open path is skipped; it would give an empty relative
        // name.
        foreach (var pending in state.Pending)
            if (PresetFolders.Contains(state.Path, pending)
                && !string.Equals(state.Path, pending, StringComparison.OrdinalIgnoreCase))
            {
                // The +1 skips the slash after the open path. With path "Bass" and pending
                // "Bass/Sub/Deep", the relative part is "Sub/Deep" and the row shown is "Sub".
                string relative = state.Path.Length == 0
                    ? pending : pending[(state.Path.Length + 1)..];
                all.Add(relative.Split('/')[0]);
            }
        return PresetFolders.ImportsLast(all, state.Path);
    }

    static FilledRectangleElement FolderRow(
        Live state, string label, string target, float y, float width)
    {
        var row = new FilledRectangleElement(4, (int)y, (int)width, 22,
            new TVFillSolidColor(Color.Transparent));
        // Ticked while this folder or one above it is ticked.
        bool selected = state.TickedFolders.Any(f => PresetFolders.Contains(f, target));
        // `selected` is captured when the row is built; every click handler ends in Refresh, which
        // rebuilds the row.
        row.AddChild(SelectionBox(selected, () =>
        {
            if (selected)
            {
                // Keep the ticks that belong to other branches.
                var keep = Picked(state).Where(p => !PresetFolders.Contains(target,
                    PresetFolders.FolderOf(p))).Select(p => p.Id).ToList();
                // Ancestors of the target go as well as folders inside it, since either would keep
                // the target ticked. The presets the removed ancestors still cover outside the
                // target were saved as `keep` beforehand, so they stay selected as single ticks.
                state.TickedFolders.RemoveWhere(f =>
                    PresetFolders.Contains(f, target) || PresetFolders.Contains(target, f));
                // Ticked is replaced, not added to: `keep` already holds every surviving pick,
                // both the explicit ticks and those implied by the folders just removed.
                state.Ticked.Clear();
                state.Ticked.UnionWith(keep);
            }
            else
            {
                // Ticking the folder covers its presets and sub-folders, so
                // their own ticks are dropped.
                var kept = Library(state).Where(p =>
                    PresetFolders.Contains(target, PresetFolders.FolderOf(p)))
                    .Select(p => p.Id).ToHashSet();
                // A preset inside the target may be ticked on its own; dropping that tick means a
                // later untick of the folder leaves nothing behind inside it.
                state.Ticked.RemoveWhere(kept.Contains);
                state.TickedFolders.RemoveWhere(f => PresetFolders.Contains(target, f));
                state.TickedFolders.Add(target);
            }
            // Any tick change drops the single selection, so Delete and Rename act on the ticks
            // alone.
            state.SelectedId = Guid.Empty;
            Refresh(state);
        }, "Select this folder and all presets in its subfolders"), "tick");
        // Imports stay dimmer and flagged; they never ship with the module.
        bool import = PresetFolders.IsImportFolder(target);
        row.AddChild(MakeText(label, 24f, 2f, width - (import ? 60 : 30),
                              () => import ? DimText : BodyText), "label");
        if (import)
            row.AddChild(ImportBadge(width - 34f, 2f), "import-badge");
        // The tick box swallows its click, so only clicks beside it open the folder.
        row.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            state.Path = target;
            state.SelectedId = Guid.Empty;
            Refresh(state);
        }));
        TooltipElement.Attach(row, import
            ? "Open \"" + label + "\" — an import folder: presets in here never ship with a module or go into a pack "
                + "you publish. Move one out to ship it."
            : "Open \"" + label + "\"");
        return row;
    }

    // The package glyph, drawn at the small font's size. No hit testing:
    // the row the badge sits on owns the click.
    static TextElement ImportBadge(float x, float y)
    {
        var badge = MakeText(Icon(Symbol.Package), x, y, 26f, () => DimText);
        badge.Set<FontTrait>(new TVFont
        {
            Family = StaticResources.Theme.SymbolFont.Family,
            Size = StaticResources.Theme.UiFontSmall.Size,
            Border = 0,
        });
        return badge;
    }

    static FilledRectangleElement PresetRow(Live state, Preset preset,
        float y, float width, PresetGroup group = null, bool showFolder = false)
    {
        var id = preset.Id;
        var row = new FilledRectangleElement(4, (int)y, (int)width, 22,
            new TVFillRoundedColor(
                () => state.SelectedId == id ? Color.Lerp(Raised, Accent, 0.35f) : Color.Transparent,
                0,
                () => state.SelectedId == id ? Accent : Color.Transparent, 1));

        // A lent preset is applied on its own but never ticked.
        bool eligible = group == null || !group.IsLent;
        // Rows without a tick start their name at 6 instead of 24, so names do not line up across
        // groups.
        float x = 6f;
        if (eligible)
        {
            row.AddChild(Tick(state, preset), "tick");
            x += TickWidth;
        }

        string name = string.IsNullOrWhiteSpace(preset.Name) ? "(unnamed)" : preset.Name;
        // The 64 leaves room for the code at width - 58. For example, width 396 with a tick gives
        // 396 - 24 - 64 = 308.
        float nameWidth = width - x - 64f;

        // A search's matches come from every folder, so each row says which
        // one it is in. The folder follows the name, dim.
        string inFolder = "";
        if (showFolder)
        {
            inFolder = PresetFolders.FolderOf(preset).Replace("/", " / ")
                + (string.IsNullOrWhiteSpace(preset.Author) ? "" : " · " + preset.Author.Trim());
            // The folder takes at most 45% of the name's room, capped at 260. With nameWidth 308
            // that is 138.6, leaving the name 161.4.
            float folderWidth = Math.Min(nameWidth * 0.45f, 260f);
            nameWidth -= folderWidth + 8f;
            row.AddChild(MakeText(inFolder, x + nameWidth + 8f, 2f, folderWidth, () => DimText), "folder");
        }

        row.AddChild(MakeText(name, x, 2f, nameWidth,
                              () => BodyText), "label");
        if (preset.IsTfx && !string.IsNullOrWhiteSpace(preset.Code))
        {
            var code = MakeText(preset.Code, width - 58f, 2f, 50f, () => DimText);
            code.Set<FontTrait>(StaticResources.Theme.UiFontSmall);
            row.AddChild(code, "code");
        }

        row.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            // Only the toolbar is refreshed because the row highlight reads SelectedId through
            // lambdas and redraws on its own. AfterApply can close the browser, which is why the
            // refresh below checks that this browser is still live.
            state.SelectedId = preset.Id;
            DevicePresets.ApplyPreset(state.Channel, state.Device, preset,
                state.History, state.AfterApply);
            // A click applies at once — the browser stays open for trying
            // the next one.
            if (live == state)
                RefreshToolbar(state);
        }));

        // A right click on the row opens its menu where the click was made.
        row.AddTrait<OnRightClickTrait>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            // Selecting the row first makes Rename and Delete in the menu act on it.
            state.SelectedId = preset.Id;
            RefreshToolbar(state);
            OpenRowMenu(state, preset, new Vector2(args.MouseState.X, args.MouseState.Y));
        }));
        string where = showFolder ? "\nIn " + inFolder : "";
        TooltipElement.Attach(row, (preset.ImportNotes.Count > 0
            ? $"{name}{(string.IsNullOrWhiteSpace(preset.Author) ? "" : " — " + preset.Author)}"
              + $"\nConverted from Vital:\n{string.Join("\n", preset.ImportNotes)}"
            : eligible
                ? $"Apply \"{name}\" (the browser stays open) — right-click for more"
                : $"Apply \"{name}\" — it came with {group.Name}, so it"
                  + " cannot be deleted or republished. Save your own edit"
                  + " of it and that one is yours.") + where);
        return row;
    }

    static FilledRectangleElement Tick(Live state, Preset preset)
    {
        // SelectedPresetIds includes presets picked through a ticked folder, so a preset inside a
        // ticked folder shows as ticked even with no tick of its own.
        bool ticked = state.SelectedPresetIds.Contains(preset.Id);
        return SelectionBox(ticked, () =>
        {
            if (state.Searching)
            {
                // Search shows presets only — there is no folder here to tick.
                if (ticked) state.Ticked.Remove(preset.Id);
                else state.Ticked.Add(preset.Id);
            }
            else if (ticked)
            {
                // Picked is read before the folders are unticked, so presets that were selected
                // only through a ticked folder stay selected as explicit ticks.
                var keep = Picked(state).Where(p => p.Id != preset.Id).Select(p => p.Id).ToList();
                // Unticking a preset unticks the folders that implied it too.
                state.TickedFolders.RemoveWhere(f =>
                    PresetFolders.Contains(f, PresetFolders.FolderOf(preset)));
                // The same swap as for a folder: Ticked becomes exactly the survivors, including
                // those a ticked folder used to imply.
                state.Ticked.Clear();
                state.Ticked.UnionWith(keep);
            }
            else
            {
                state.Ticked.Add(preset.Id);
            }
            state.SelectedId = Guid.Empty;
            Refresh(state);
        }, "Select this preset without applying it");
    }

    static FilledRectangleElement SelectionBox(bool ticked, Action action, string tooltip)
    {
        var box = new FilledRectangleElement(4, 4, 13, 13,
            new TVFillSolidColor(() => ticked ? Accent : Color.Transparent),
            1, () => ticked ? Accent : Color.Lerp(Border, BodyText, 0.25f));
        if (ticked)
        {
            // Drawn only when ticked; the box is rebuilt on every bind, so the check mark is never
            // toggled in place.
            var check = MakeText(Icon(Symbol.Check), 1f, -3f, 13f, Color.White);
            check.Set<FontTrait>(StaticResources.Theme.UiFontSmall);
            box.AddChild(check, "check");
        }
        // Swallowed, or the row under it would act too.
        box.SwallowsPointer = true;
        box.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            // This reads the global `live`, so a box does nothing while any edit is in progress or
            // once no browser is open.
            if (live?.Busy == false)
                action();
        }));
        TooltipElement.Attach(box, tooltip);
        return box;
    }

    static void OpenRowMenu(Live state, Preset preset, Vector2 at)
    {
        // Only one row menu exists at a time.
        CloseRowMenu();
        bool packed = PresetLibrary.IsPackageOwned(preset);
        var items = new List<MenuItemModel>
        {
            new MenuItemModel
            {
                Text = "Rename",
                Icon = Icon(Symbol.Edit),
                Enabled = !packed,
                Action = _ =>
                {
                    // Ticks are cleared and this preset selected so that EditableSelection
                    // resolves to it alone. Refresh runs before the rename so the selection is
                    // recomputed first.
                    state.Ticked.Clear();
                    state.TickedFolders.Clear();
                    state.SelectedId = preset.Id;
                    CloseRowMenu();
                    Refresh(state);
                    RenameSelection(state);
                },
            },
            new MenuItemModel
            {
                Text = packed ? "Delete (came with a pack)" : "Delete",
                Icon = Icon(Symbol.Delete),
                Enabled = !packed,
                Action = _ =>
                {
                    state.Ticked.Clear();
                    state.TickedFolders.Clear();
                    state.SelectedId = preset.Id;
                    CloseRowMenu();
                    Refresh(state);
                    DeleteSelection(state);
                },
            },
            new MenuItemModel
            {
                Text = "Move to",
                Icon = Icon(Symbol.Move),
                Enabled = !packed,
                SubItems = FolderTargets(state, preset, false),
            },
            new MenuItemModel
            {
                Text = "Copy to",
                Icon = Icon(Symbol.Copy),
                SubItems = FolderTargets(state, preset, true),
            },
        };
        rowMenu = new FruitPopupMenu(items, 200, null);
        rowMenu.Set<PositionTrait>(new TVVector(at.X, at.Y));
        // Drawn above the browser window, which is a sibling under the same parent.
        rowMenu.Depth = 500000;
        state.Window?.AddChild(rowMenu, "preset-row-menu");
    }

    // The Move-to / Copy-to folder menu.
    static List<MenuItemModel> FolderTargets(Live state, Preset preset, bool copy)
    {
        var items = new List<MenuItemModel>();
        string current = PresetFolders.FolderOf(preset);
        foreach (var folder in PresetFolders.AllFolders(Library(state)))
        {
            string target = folder;
            // Moving into the folder it is already in is a no-op, so it is
            // shown greyed out; copying there makes a second copy and is fine.
            bool here = string.Equals(target, current, StringComparison.OrdinalIgnoreCase);
            items.Add(new MenuItemModel
            {
                Text = target,
                Enabled = copy || !here,
                Action = _ =>
                {
                    MoveOrCopy(state, preset, target, copy);
                    CloseRowMenu();
                },
            });
        }
        return items;
    }

    static void MoveOrCopy(Live state, Preset preset, string folder, bool copy)
    {
        // "Unsorted" maps to the empty category, as in SaveCategory, so it is never written as a
        // real folder name.
        string category = string.Equals(folder, "Unsorted", StringComparison.OrdinalIgnoreCase)
            ? "" : PresetFolders.Normalise(folder);
        if (copy)
        {
            // A copy is a new Preset saved with the chosen category; only the fields listed here
            // are carried over.
            PresetLibrary.Save(new Preset
            {
                Name = preset.Name,
                TargetTypeId = preset.TargetTypeId,
                IsTfx = preset.IsTfx,
                Code = preset.Code,
                Category = category,
                Values = preset.Values,
                ComponentState = preset.ComponentState,
                Author = preset.Author,
                ImportNotes = preset.ImportNotes,
                Devices = preset.Devices,
                ModSources = preset.ModSources,
                Modulation = preset.Modulation,
            });
            StatusBar.ShowTransient($"Copied \"{preset.Name}\" to {folder}");
        }
        else
        {
            // A move changes the preset in place and saves it, so it keeps its identity.
            preset.Category = category;
            PresetLibrary.Save(preset);
            StatusBar.ShowTransient($"Moved \"{preset.Name}\" to {folder}");
        }
        Refresh(state);
    }

    // What Delete and Rename act on: the selection, or the selected preset
    // when nothing is selected — but never a package preset.
    static List<Preset> EditableSelection(Live state, List<Preset> picked = null,
        List<Preset> library = null)
    {
        // The library may be passed in so the caller and this method read the same snapshot.
        picked ??= Picked(state, library);
        // While searching, ticked folders are ignored, so only the picked presets decide. While
        // browsing, a ticked folder counts even if it holds no editable presets.
        bool nothingPicked = state.Searching
            ? picked.Count == 0
            : state.Ticked.Count == 0 && state.TickedFolders.Count == 0;
        return nothingPicked
            ? (library ?? Library(state)).Where(p =>
                p.Id == state.SelectedId && !PresetLibrary.IsPackageOwned(p)).ToList()
            : picked;
    }

    // Rename does different things: one preset takes the name it is saved
    // under, while a folder takes a new name for the folder itself — empty
    // ones included. Nothing is renamed until a name is given.
    static void RenameSelection(Live state)
    {
        var picked = EditableSelection(state);
        ISet<string> folderSelection = ActiveFolders(state);
        // A folder is renamed only when it is the one thing ticked; any preset tick makes it a
        // preset rename or nothing.
        string folder = folderSelection.Count == 1 && state.Ticked.Count == 0
            ? folderSelection.First() : null;
        if (folder == null && (folderSelection.Count > 0 || picked.Count != 1))
        {
            StatusBar.ShowTransient("Select one preset or one folder to rename");
            return;
        }
        // A folder holding a package preset anywhere beneath it cannot be renamed, because those
        // presets could not follow it.
        if (folder != null && Library(state).Any(p => PresetLibrary.IsPackageOwned(p)
            && PresetFolders.Contains(folder, PresetFolders.FolderOf(p))))
        {
            StatusBar.ShowTransient(
                "This folder contains factory or installed pack presets and cannot be renamed");
            return;
        }
        string oldName = folder == null ? picked[0].Name : PresetFolders.NameOf(folder);
        PromptModal.AskText(state.Window,
            folder == null ? "Rename preset" : "Rename folder",
            $"New name for \"{oldName}\"", oldName, "Rename", async typed =>
            {
                // The prompt can answer after the browser has closed or while another edit is
                // running. Either way it is ignored.
                if (live != state || state.Busy)
                    return;
                string name = (typed ?? "").Trim();
                if (name.Length == 0)
                    return;
                // A folder's new path needs its parent, so it is worked out up front.
                string destination = null;
                if (folder != null)
                {
                    // The name must be a single path segment; "." and ".." are refused along with
                    // slashes.
                    if (name.IndexOfAny(new[] { '/', '\\' }) >= 0 || name == "." || name == "..")
                    {
                        StatusBar.ShowTransient("Use a single folder name without slashes");
                        return;
                    }
                    // For example, renaming "Bass/Sub" to "Low" gives "Bass/Low".
                    destination = PresetFolders.Join(PresetFolders.Parent(folder), name);
                    // A case re-spelling of the folder itself is not a clash.
                    if (!string.Equals(destination, folder, StringComparison.OrdinalIgnoreCase))
                    {
                        // A pending folder inside the destination counts as a clash too, since
                        // nothing on disk would show it.
                        bool taken = PresetFolders.AllFolders(Library(state)).Any(
                                f => string.Equals(f, destination, StringComparison.OrdinalIgnoreCase))
                            || state.Pending.Any(f => PresetFolders.Contains(destination, f));
                        if (taken)
                        {
                            StatusBar.ShowTransient("A folder with that name already exists");
                            return;
                        }
                    }
                }
                // Names and categories are snapshotted before anything is changed, so a failed
                // save can put the presets in memory back as they were.
                var originals = picked.Select(
                    p => (pr: p, name: p.Name, cat: p.Category)).ToList();

                // Busy is raised, and the toolbar redrawn, before the first await. Until the
                // finally block, every toolbar button, tick box and second prompt does nothing.
                state.Busy = true;
                RefreshToolbar(state);
                try
                {
                    foreach (var preset in picked)
                    {
                        if (folder == null)
                            preset.Name = name;
                        else
                        {
                            // The ticked folder makes its presets part of `picked`, so a folder
                            // rename re-files every preset under it, sub-folders included.
                            preset.Category = PresetFolders.Relocate(
                                PresetFolders.FolderOf(preset), folder, destination);
                        }
                    }
                    await PresetLibrary.SaveBank(picked);
                    if (folder != null)
                    {
                        // Pending folders, the open path and the folder tick follow the rename
                        // only after SaveBank succeeds. A failure leaves them pointing at the old
                        // name.
                        for (int i = 0; i < state.Pending.Count; i++)
                            state.Pending[i] = PresetFolders.Relocate(state.Pending[i], folder, destination);
                        state.Path = PresetFolders.Relocate(state.Path, folder, destination);
                        state.TickedFolders.Remove(folder);
                        state.TickedFolders.Add(destination);
                    }
                    StatusBar.ShowTransient($"Renamed \"{oldName}\" to \"{name}\"");
                }
                catch (Exception e)
                {
                    // Only the in-memory presets are restored. The status bar reports the error.
                    foreach (var (pr, oldName2, oldCat) in originals)
                    {
                        pr.Name = oldName2;
                        pr.Category = oldCat;
                    }
                    StatusBar.ShowTransient("Could not rename: " + e.Message);
                }
                finally
                {
                    // Busy is cleared even after a failure, but the view is only redrawn if this
                    // browser is still the open one.
                    state.Busy = false;
                    if (live == state)
                        Refresh(state);
                }
            });
    }

    // Deleting a folder takes its presets too — which is why they are named
    // before anything goes.
    static void DeleteSelection(Live state)
    {
        var picked = EditableSelection(state);
        // The folder list is copied now, so the delete acts on what the prompt described even if
        // the ticks change before it is confirmed.
        var folders = ActiveFolders(state).ToList();
        if (picked.Count == 0 && folders.Count == 0)
        {
            StatusBar.ShowTransient("Select presets or folders to delete");
            return;
        }
        string what = folders.Count == 1
            ? "folder \"" + folders[0] + "\""
            : folders.Count > 1
                ? folders.Count + " selected folders" : "the selected presets";
        // Package presets never appear in `picked`, so a deleted folder that holds any of them
        // stays non-empty. The prompt says so.
        bool hadPackage = Library(state).Any(p => PresetLibrary.IsPackageOwned(p)
            && folders.Any(f => PresetFolders.Contains(f, PresetFolders.FolderOf(p))));
        PromptModal.AskConfirm(state.Window, "Delete presets",
            $"Delete {what} ({picked.Count} saved preset(s){(folders.Count > 0 ? ", including subfolders" : "")})? This cannot be undone."
            + (hadPackage ? " Factory and installed pack presets will remain." : ""), "Delete", async () =>
            {
                if (live != state || state.Busy)
                    return;
                state.Busy = true;
                RefreshToolbar(state);
                try
                {
                    // `picked` already holds the contents of every ticked folder. There is no
                    // separate folder delete: a folder goes once its presets and pending entries
                    // are gone.
                    await PresetLibrary.DeleteMany(picked);
                    // Pending folders under a deleted folder go too, or they would linger in the
                    // folder pane.
                    state.Pending.RemoveAll(p => folders.Any(f => PresetFolders.Contains(f, p)));
                    // If the open folder was deleted, go to the parent of the
                    // outermost deleted folder that held it.
                    foreach (string deleted in folders.OrderBy(f => f.Length))
                        if (PresetFolders.Contains(deleted, state.Path))
                            state.Path = PresetFolders.Parent(deleted);
                    state.Ticked.Clear();
                    state.TickedFolders.Clear();
                    state.SelectedId = Guid.Empty;
                    StatusBar.ShowTransient($"Deleted {picked.Count} preset(s)");
                }
                catch (Exception e)
                {
                    StatusBar.ShowTransient("Could not delete: " + e.Message);
                }
                finally
                {
                    state.Busy = false;
                    if (live == state)
                        Refresh(state);
                }
            }, true);
    }

    static void AskNewFolder(Live state)
    {
        PromptModal.AskText(state.Window, "New folder",
            state.Path.Length == 0
                ? "Name for the new folder"
                : "Name for the new folder inside \"" + state.Path + "\"",
            "", "Create", typed =>
            {
                if (live != state)
                    return;
                string name = PresetFolders.Normalise(typed);
                if (name.Length == 0)
                    return;

                // Nothing is written until a preset is saved here.
                string path = PresetFolders.Join(state.Path, name);
                // Creating the same folder twice does not add a second pending entry.
                if (!state.Pending.Contains(path))
                    state.Pending.Add(path);
                state.Path = path;
                state.SelectedId = Guid.Empty;
                Refresh(state);
                StatusBar.ShowTransient($"Created \"{path}\" — save a preset here to keep it");
            });
    }

    // The open folder, where the toolbar's Save files a preset.
    static string SaveCategory(Live state) => state.Path.Length == 0
        || string.Equals(state.Path, "Unsorted", StringComparison.OrdinalIgnoreCase)
        ? "" : state.Path;

    // Publishing a pack: the selected presets go to the publish dialog,
    // keyed to the device they are for.
    static void PublishPack(Live state)
    {
        var library = Library(state);
        var ticked = Picked(state, library);
        // Imported presets never ship with a module and never go into a pack.
        int skipped = ticked.RemoveAll(PresetFolders.IsImported);
        // Imported presets are taken out first and reported, but publishing still goes ahead with
        // the rest.
        if (skipped > 0)
            StatusBar.ShowTransient(
                skipped + (skipped == 1 ? " preset is" : " presets are")
                + " in an import folder and will not go in the pack "
                + "— move it out to include it");
        if (ticked.Count == 0)
        {
            // An import-only selection already said why.
            if (skipped > 0)
                return;
            StatusBar.ShowTransient(library.Count == 0
                ? "Save some presets first — a pack of none is not a product."
                : "Tick the presets you want in the pack first — the boxes at the left of each row");
            return;
        }
        var target = PresetPackExport.TargetFor(state.Device, state.Song);
        var window = state.Window;
        // The window is read before Close, which clears `live`. `state` stays usable as a local
        // afterwards.
        Close();
        PublishModuleModal.ShowPresetPack(window, target.TypeId, target.Name,
            ticked, target.InterfaceHash, state.Device);
    }

    static void CloseRowMenu()
    {
        rowMenu?.Kill();
        rowMenu = null;
    }

    public static void Close()
    {
        CloseRowMenu();
        // This runs while `live` is still set, so the save dialog belonging to this browser can be
        // found.
        DevicePresets.CloseSaveDialogFor(live);
        if (live != null)
            RemoveShortcuts(live);
        if (live?.Modal != null)
        {
            // Focus is cleared before the modal is killed, so the search field does not keep
            // taking keystrokes.
            StaticResources.InputManager.ClearFocus();
            live.Modal.Kill();
        }
        live = null;
    }

    // The height every text element is given.
    const float TextHeight = 20f;

    static TextElement MakeText(string text, float x, float y, float width, Func<Color> color)
    {
        var element = new TextElement { WordWrap = false };
        element.Set<PositionTrait>(new TVVector(x, y));
        element.Set<SizeTrait>(new TVVector(width, TextHeight));
        element.Set<FontTrait>(StaticResources.Theme.UiFontSmall);
        element.Set<ForegroundColorTrait>(new TVColor(color));
        element.Set<TextTrait>(new TVText(text ?? ""));
        return element;
    }

    static TextElement MakeText(string text, float x, float y, float width, Color color) =>
        MakeText(text, x, y, width, () => color);
}
