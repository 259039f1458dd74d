using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Selbevex.Services;
using RalriTor.Data;
using GustUI;
using GustUI.Elements;
using GustUI.Models;
using GustUI.Elements.InputElements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using static GustUI.UIFont;
using IOPath = System.IO.Path;

namespace RalriTor
{
    /// <summary>
    /// One browser exists at a time, held in the static live field. Every callback and every
    /// awaited continuation first checks ReferenceEquals(live, state), so a browser that has been
    /// closed or replaced by a newer Show never touches the screen or the selection again.
    /// </summary>
    public static class FileBrowserModal
    {
        private const float ModalWidth = 780, ModalHeight = 470;
        private const float SidebarWidth = 190;
        private const float ContentMargin = 12;
        private const float Pad = 12;
        private const float MinBodyHeight = 240;
        private const float PathBarHeight = 26;

        private static readonly Color WarnText = new Color(235, 180, 90);
        private static readonly Color BadText = new Color(235, 120, 120);

        private static Color BodyText => StaticResources.Theme.BodyText;
        private static Color Border => StaticResources.Theme.SurfaceBorder;
        private static Color Raised => StaticResources.Theme.SurfaceRaised;
        private static Color DimText => Color.Lerp(StaticResources.Theme.SurfacePanel, StaticResources.Theme.BodyText, 0.62f);
        internal static Color AccentHover() => StaticResources.Theme.AccentSelection;
        internal static Color AccentPress() => StaticResources.Theme.AccentSelection;

        public sealed class Result
        {
            public IMuzeService Service;
            public ISongStorage Storage;
            /// <summary>The chosen song when opening.</summary>
            public StorageEntry Entry;
            /// <summary>Where the save should go. May be new — saving creates intermediate folders.</summary>
            public string Path;
        }

        /// <summary>Pick an existing .ezproj from any connected server or place.</summary>
        public static void OpenFor(WindowElement window, Action<Result> onPicked)
            => Show(window, saving: false, suggestedName: null, onPicked: onPicked);

        /// <summary>Choose where to save a project. May be somewhere new — a path typed with slashes
        /// creates the folders in between.</summary>
        public static void SaveAs(WindowElement window, string suggestedName, Action<Result> onPicked)
            => Show(window, saving: true, suggestedName: suggestedName, onPicked: onPicked);

        /// <summary>Pick a song to bring in, from any service that the importer reads. Pick a song, or a
        /// level holding several; choosing a folder steps into it, as always.</summary>
        public static void ImportFor(WindowElement window, string serviceName, ISongImporter importer,
            Action<Result> onPicked)
            => Show(window, saving: false, suggestedName: null, onPicked: onPicked, importer: importer,
                importerName: serviceName);

        /// <summary>The name to hand to <see cref="ISongImporter.RecallLocation"/> when a pick came from
        /// disk. Null for <see cref="Result.Path"/>, which always means something was typed.</summary>
        public static string LocalPathOf(Result picked)
            => picked?.Entry != null && picked.Service != null
                && (picked.Service.Id == "local-disk" || picked.Service.Id == "import-selbevex3")
                    ? picked.Entry.Handle ?? picked.Entry.Path
                    : null;

        // ---------------------------------------------------------------- state

        private sealed class Live
        {
            public ModalWindowElement Modal;
            public bool Saving;
            public Action<Result> OnPicked;
            public IReadOnlyList<string> ImportExtensions;
            public WindowElement Window;
            public FruitPopupMenu RowMenu;

            /// <summary>Where the user is right now.</summary>
            public IMuzeService Service;
            public ISongStorage Storage;
            public string Path = "";
            public List<StorageEntry> Entries = new List<StorageEntry>();
            public List<(IMuzeService, ISongStorage)> Storages = new List<(IMuzeService, ISongStorage)>();
            public readonly BrowseHistory History = new BrowseHistory(50);
            public bool CanCreateFolder = true;
            public StorageEntry Selected;
            public readonly List<InputManager.KeyboardHook> Hooks = new List<InputManager.KeyboardHook>();
            /// <summary>
            /// (-1, -1) never equals a real viewport size, so the first Layout always runs.
            /// </summary>
            public Vector2 LaidOutFor = new Vector2(-1f, -1f);

            public VirtualListElement List;
            public float RowWidth;
            public FilledRectangleElement ListBox;
            public FilledRectangleElement Sidebar;
            public TextElement Breadcrumb;
            public TextElement Message;
            public TextFieldElement NameField;
            public string SuggestedName;
            public BasicButtonElement Confirm;
            public FilledRectangleElement Body;
            public FilledRectangleElement Frame;
            public ToolButton BackTool, ForwardTool, UpTool, NewFolderTool;
            public ToolButton RenameTool, DuplicateTool, MoveTool, DeleteTool;
            public string ConfirmText;
            public bool SwallowNextRelease;
            public TextElement NameLabel;
            public string BreadcrumbText = "";
            public string MessageText = "";

            public FilledRectangleElement PathBar;
            public TextFieldElement PathField;
            public bool EditingPath;
            public bool PathErrorShown;
            public bool SelectionMessageShown;
            public string PendingSelect;
            public string OverwriteApproved;

            public readonly ListingGate Listing = new ListingGate();
            public readonly Dictionary<string, FilledRectangleElement> SidebarRows = new Dictionary<string, FilledRectangleElement>();
            public int SelectedIndex = -1;

            public int ListingGeneration => Listing.Generation;
            public bool Busy => Listing.Pending;
        }

        private static readonly int ToolWidth = 26, ToolHeight = 22;
        private const float MessageHeight = 22, SaveRowHeight = 36;

        private sealed class ToolButton
        {
            public FilledRectangleElement Button;
            public ButtonStates States;
            public bool Enabled = true;
        }

        private const float NameLabelWidth = 76;

        private static Live live;

        private const string LastFolderSetting = "browser.lastFolder";
        private const int EntryMenuWidth = 200;

        // ---------------------------------------------------------------- opening

        private static void Show(WindowElement window, bool saving, string suggestedName,
            Action<Result> onPicked, ISongImporter importer = null, string importerName = null)
        {
            // A second Show replaces the first browser. Its hooks, menu and pending listing go
            // with it.
            Close();

            if (!ServiceHost.Started)
            {
                StatusBar.ShowTransient("Services aren't ready yet");
                return;
            }

            var storages = ServiceHost.Registry.SongStorages().ToList();
            if (importer != null)
            {
                // Imports never show "demos". An importer that needs a local file sees only
                // "local-disk".
                storages = storages
                    .Where(s => s.Item1.Id != "demos")
                    .Where(s => !importer.NeedsLocalFile || s.Item1.Id == "local-disk")
                    .ToList();
            }
            // If filtering leaves nothing, no browser opens and onPicked is never called.
            if (storages.Count == 0)
            {
                StatusBar.ShowTransient("No storage services are turned on — see Preferences > Services");
                return;
            }

            var state = new Live
            {
                Saving = saving,
                OnPicked = onPicked,
                ImportExtensions = importer?.ImportExtensions,
                Storages = storages,
            };

            // ---- the fixed-size body the modal asks for ----

            var outerFrame = new FilledRectangleElement(0, 0, (int)ModalWidth, (int)MinBodyHeight,
                new TVFillSolidColor(Color.Transparent));
            state.Body = outerFrame;

            var frame = new FilledRectangleElement((int)ContentMargin, (int)ContentMargin,
                (int)ModalWidth, (int)MinBodyHeight, new TVFillSolidColor(Color.Transparent));
            outerFrame.AddChild(frame, "frame");
            state.Frame = frame;

            state.Sidebar = new FilledRectangleElement(0, 0, (int)SidebarWidth, (int)ModalHeight,
                new TVFillSolidColor(() => Raised), 1, () => Border);
            frame.AddChild(state.Sidebar, "sidebar");

            // Rows start at y 6 and step 44. Each row grows to MessageHeight + 18 = 40, leaving a
            // 4px gap between rows.
            float ry = 6;
            foreach (var (service, storage) in storages)
            {
                // When saving, services without Write are still listed, but drawn dim and given no
                // click handler.
                bool usable = !saving || (storage.StorageCapabilities & StorageCapabilities.Write) != 0;
                var row = SidebarRow(state, service, storage, ry, usable);
                state.Sidebar.AddChild(row, "svc-" + service.Id);
                state.SidebarRows[service.Id] = row;
                ry += 44;
            }

            float rx = SidebarWidth + Pad;
            float rw = ModalWidth - rx;

            // The path of the place being looked at runs along the top now, as it does in a file
            // manager — and reads like one, because there is a box it can become. Clicking it turns it
            // into a find-the-path field; Enter arrives there.
            state.PathBar = new FilledRectangleElement((int)rx, 0, (int)rw, ToolWidth,
                new TVFillSolidColor(Color.Transparent));
            state.PathBar.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => BeginPathEdit(state)));
            frame.AddChild(state.PathBar, "pathBar");

            state.Breadcrumb = MakeText("", 8, 4, rw - 16, () => DimText, wrap: false);
            state.PathBar.AddChild(state.Breadcrumb, "breadcrumb");

            state.PathField = new TextFieldElement { MaxLength = 1024 };
            state.PathField.Set<PositionTrait>(new TVVector(rx, 0));
            state.PathField.Set<SizeTrait>(new TVVector(rw, PathBarHeight));
            state.PathField.FitText();
            state.PathField.Visible = false;
            state.PathField.OnSubmit = typed => SubmitPath(state, typed);
            state.PathField.OnCancel = _ => EndPathEdit(state);
            state.PathField.OnBlur = _ => EndPathEdit(state);
            frame.AddChild(state.PathField, "pathField");

            // Layout sets the real position and size once the modal reports a viewport.
            state.ListBox = new FilledRectangleElement((int)rx, (int)(ToolWidth + 6), (int)rw, EntryMenuWidth,
                new TVFillRoundedColor(() => Raised, 0, () => Border, 1));
            frame.AddChild(state.ListBox, "listBox");

            // Folders are listed whole from the start, as ordinary rows — no character budget in the
            // way of finding one. A service can arrange its folders as cards instead.
            state.List = new VirtualListElement(24f,
                () => CreateEntryRow(state),
                (element, index) => BindEntryRow(state, element, index));
            state.List.RowName = index => "entry-" + index;
            state.List.Set<PositionTrait>(new TVVector(1, 1));
            state.List.Set<SizeTrait>(new TVVector(rw - 2, EntryMenuWidth - 2));
            state.List.Set<BackgroundFillTrait>(new TVFillSolidColor(Color.Transparent));
            state.ListBox.AddChild(state.List, "list");

            state.Message = MakeText("", rx, ModalHeight - 22, rw, () => DimText, wrap: false);
            frame.AddChild(state.Message, "message");

            if (saving)
            {
                float nameY = ModalHeight - 36;
                state.NameLabel = MakeText("File name", rx, nameY + 6, NameLabelWidth, () => BodyText, wrap: false);
                frame.AddChild(state.NameLabel, "fileNameLabel");

                state.SuggestedName = suggestedName ?? "project.ezproj";
                state.NameField = new TextFieldElement { MaxLength = 200, Text = state.SuggestedName };
                state.NameField.Set<PositionTrait>(new TVVector(rx + NameLabelWidth, nameY));
                state.NameField.Set<SizeTrait>(new TVVector(rw - NameLabelWidth, 30));
                state.NameField.FitText();
                state.NameField.OnSubmit = _ => Confirm(state);
                // Editing the name withdraws an earlier overwrite approval. It also drops a folder
                // selection, because Confirm would otherwise step into that folder instead of
                // saving under the typed name.
                state.NameField.OnTextChanged = _ =>
                {
                    state.OverwriteApproved = null;
                    if (ReferenceEquals(live, state) && state.Selected?.IsFolder == true) ClearSelection(state);
                };
                frame.AddChild(state.NameField, "fileNameField");
            }

            // Opening a folder takes the folder itself, so the button follows the selection.
            state.ConfirmText = saving ? "Save" : (importer != null ? "Import" : "Open");
            state.Confirm = new BasicButtonElement(state.ConfirmText, Color.White,
                new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
                new TVVector(0, 0), ModalButtons.Footer,
                new TVEvent<ClickEventArgs>(args => Confirm(state)));
            state.Confirm.Set<FontTrait>(StaticResources.Theme.UiFontSecondary);

            var cancel = new BasicButtonElement("Cancel", () => StaticResources.Theme.BodyText,
                new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
                new TVVector(0, 0), ModalButtons.Footer,
                new TVEvent<ClickEventArgs>(args => Close()));
            cancel.Set<FontTrait>(StaticResources.Theme.UiFontSecondary);

            var confirmButtons = new List<BasicButtonElement> { state.Confirm, cancel };

            string title = saving ? "Save song" : (importer != null ? "Import from " + importerName : "Open song");

            // Pass the resting size explicitly. The modal's own default is its *current* size, which on a
            // re-run (once the browser has been opened and closed a time or two) is the tiny drag-collapsed
            // shortcut, not the real size, so the no-arg call animates from there and back and misses.
            state.Modal = new ModalWindowElement(title, outerFrame, confirmButtons,
                null, new TVVector(ModalWidth + 40, OpeningHeight(window)),
                false, true, true,
                new Vector2(606, 460), true, true);
            // Picking a file or choosing a location is an answer the caller has to hear, so the browser
            // asks before it closes rather than clearing every way of closing.
            state.Modal.IsModalQuestion = true;
            state.Modal.OnCloseRequested = Close;

            BuildToolbar(state);

            RegisterShortcuts(state);
            // live is set before Select at the end of Show. The listing it starts checks live and
            // would discard its own result otherwise.
            live = state;
            state.Window = window;
            window.AddChild(state.Modal, "fileBrowser");

            // When saving, the browser starts at the first writable service. If none is writable
            // this is the default tuple, start is null, and nothing is listed until a row is
            // clicked.
            var first = storages.FirstOrDefault(s => !saving || (s.Item2.StorageCapabilities & StorageCapabilities.Write) != 0);
            var (start, startStorage) = first;
            // An importer can name a different place of its own — where a program remembers it last
            // imported from — since such a folder would otherwise mean nothing on any of these services.
            if (importer != null)
            {
                // An importer that is itself one of the listed storages starts the browser on that
                // storage instead.
                var own = storages.FirstOrDefault(s => ReferenceEquals(s.Item2, importer));
                if (own.Item1 != null) (start, startStorage) = own;
            }
            if (start != null) Select(state, start, startStorage);
        }

        /// <summary>
        /// The height is the window's height less 40, kept within 460..668. A window 800 tall gives
        /// 668, one 600 tall gives 560, and a null window gives 628.
        /// </summary>
        private static float OpeningHeight(WindowElement window) => Math.Max(460, Math.Min(668,
            (window is null ? 668 : window.GetSize().Y) - 40));

        /// <summary>
        /// A service in the sidebar. Two lines, because every useful thing about a service — whether it
        /// is enabled, whether you are signed in, what happened last time — is information the picker
        /// should show, rather than send someone off to the settings page to find it.
        /// </summary>
        private static FilledRectangleElement SidebarRow(Live state, IMuzeService service, ISongStorage storage,
            float y, bool usable)
        {
            // 182 wide with a 4px inset fits inside the 190-wide sidebar.
            var row = new FilledRectangleElement(4, (int)y, 182, 30, new TVFillSolidColor(Color.Transparent));

            float labelWidth = 166;
            var label = MakeText(service.Name, 8, 1, labelWidth, () => usable ? BodyText : DimText, wrap: false);
            label.Set<SizeTrait>(new TVVector(labelWidth, 20), "SidebarRow");
            row.AddChild(label, "label");

            // A row is 30px and was built for one line — the second line below it was overlapping the
            // next entry, so two services could not be told apart at all. Growing the row for it pushes
            // the rest down, which is right: "Your Google Drive — Sign-in expired" is two lines of
            // information and the list should make room for itself.
            var sub = MakeText(StatusFor(service), 8, MessageHeight, labelWidth, () => DimText, wrap: false);
            sub.Set<FontTrait>(StaticResources.Theme.UiFontSmall, "SidebarRow");
            sub.Set<SizeTrait>(new TVVector(labelWidth, 16), "SidebarRow");
            row.AddChild(sub, "sub");

            // The status line starts at y 22 and is 16 tall, so a 40-tall row holds both lines.
            row.Set<SizeTrait>(new TVVector(182, MessageHeight + 18), "SidebarRow");

            if (usable)
                row.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(args => Select(state, service, storage)));
            return row;
        }

        /// <summary>What a service's sidebar entry says about it right now, in words a person types.</summary>
        /// <remarks>
        /// The state enum gathers the failures into one word — `Offline` covers a blocked server and a
        /// server that doesn't answer — and words like those are what put "your server is down" into
        /// the issue tracker. One line, so the row stays two lines tall whatever happened.
        /// </remarks>
        private static string StatusFor(IMuzeService service) => service.State switch
        {
            ServiceConnectionState.SignedIn => service.Account?.DisplayName ?? "Ready",
            ServiceConnectionState.Off => "Offline",
            ServiceConnectionState.NeedsReconnect => "Sign-in expired",
            ServiceConnectionState.Connecting => "Signing in…",
            _ => service.Authenticator is null ? "Ready" : "Not signed in",
        };

        // ---------------------------------------------------------------- layout

        /// <summary>
        /// Size to the box the modal made for us. Called every frame, and does its work whenever that
        /// box changes size, because on a re-run the ModalWindowElement computes that size itself,
        /// during its first Init, from its constructor defaults rather than the size we asked for.
        /// </summary>
        private static void Layout(Live state)
        {
            if (state?.Modal is null || state.Body is null) return;
            var avail = state.Modal.ContentViewportSize;
            // The work happens only when the viewport size changed and both sides are at least 1.
            // LaidOutFor is stored first, so an unchanged size costs one comparison per frame.
            if (avail == state.LaidOutFor || avail.X < 1 || avail.Y < 1) return;
            state.LaidOutFor = avail;

            // Width is floored at 360. Height is floored at MinBodyHeight, then 12 is taken off,
            // again never below 240. A 700×500 viewport gives a 700×488 frame.
            float printAreaWidth = Math.Max(360, avail.X);
            float printAreaHeight = Math.Max(MinBodyHeight, avail.Y);
            printAreaHeight = Math.Max(MinBodyHeight, printAreaHeight - 12);

            state.Frame.Set<PositionTrait>(new TVVector(ContentMargin, ContentMargin));
            state.Frame.Set<SizeTrait>(new TVVector(printAreaWidth, printAreaHeight));
            state.Sidebar.Set<SizeTrait>(new TVVector(SidebarWidth, printAreaHeight));

            // Everything sits to the right of the sidebar. The pathbar spans the top; the list and the
            // message sit beneath it.
            float rx = SidebarWidth + Pad;
            // The right-hand column starts after the sidebar and its gap (190 + 12). At 700 wide
            // that leaves rw = 498.
            float rw = printAreaWidth - rx;

            var pathBarRect = state.PathBar;
            pathBarRect.Set<PositionTrait>(new TVVector(rx, 0), "Layout");
            pathBarRect.Set<SizeTrait>(new TVVector(rw, PathBarHeight), "Layout");
            state.Breadcrumb.Set<SizeTrait>(new TVVector(rw - 16, 20), "Layout");
            state.PathField.Set<PositionTrait>(new TVVector(rx, 0), "Layout");
            state.PathField.Set<SizeTrait>(new TVVector(rw, PathBarHeight), "Layout");
            state.PathField.FitText();

            // Rows stack up from the bottom: the save row (36, saving only), then the message
            // (22). The list fills what is left below the path bar row (26 + 6). At 488 tall while
            // saving, y = 430 and the list box is 398 tall. It is never shorter than 60.
            float y = printAreaHeight;
            if (state.NameField != null)
            {
                y -= SaveRowHeight;
                // The name field is 30 tall inside the 36-tall save row, and its label is nudged 6
                // down to line up with the text.
                float nameY = printAreaHeight - 30;
                state.NameLabel?.Set<PositionTrait>(new TVVector(rx, nameY + 6), "Layout");
                state.NameField.Set<PositionTrait>(new TVVector(rx + NameLabelWidth, nameY), "Layout");
                state.NameField.Set<SizeTrait>(new TVVector(rw - NameLabelWidth, 30), "Layout");
                state.NameField.FitText();
            }
            y -= MessageHeight;
            state.Message.Set<PositionTrait>(new TVVector(rx, y + 3), "Layout");
            state.Message.Set<SizeTrait>(new TVVector(rw, 20), "Layout");

            const float BreadcrumbRow = PathBarHeight + 6;
            float listTop = BreadcrumbRow;
            float boxHeight = Math.Max(60, y - listTop);
            state.ListBox.Set<PositionTrait>(new TVVector(rx, listTop), "Layout");
            state.ListBox.Set<SizeTrait>(new TVVector(rw, boxHeight), "Layout");
            state.List.Set<SizeTrait>(new TVVector(rw - 2, boxHeight - 2), "Layout");

            FitBreadcrumb(state);
            FitMessage(state);

            // Layout re-lists after a resize because RefreshAsync reads the list's width into
            // RowWidth and the card grid. Rows bound before the resize would keep the old width.
            Refresh(state);
        }

        /// <summary>
        /// Per-frame upkeep. The modal keeps children of the window, so a Pump that never fires once the
        /// modal has closed is what stops F5 and the arrows reaching a dead browser.
        /// </summary>
        internal static void Pump()
        {
            var state = live;
            if (state == null) return;
            // Once the modal has lost its parent, the shortcut hooks come off on the next frame.
            // RemoveShortcuts makes later frames no-ops.
            if (state.Modal?.Parent == null)
            {
                RemoveShortcuts(state);
                return;
            }
            Layout(state);
            if (state.Listing.TakeLoadingNotice(Environment.TickCount64))
                SetMessage(state, "Loading…", () => DimText);
        }

        // ---------------------------------------------------------------- navigation

        private static void Select(Live state, IMuzeService service, ISongStorage storage)
        {
            // The last folder is remembered per service id. An empty setting means the service's
            // root.
            string start = ServiceHost.GetSetting(service.Id, LastFolderSetting, "") ?? "";

            if (state.Saving)
            {
                // Saving asks per service where to put things, exactly as the menu items did.
                var root = storage.SaveRoot;
                // When saving, a remembered folder outside the service's SaveRoot (prefix compared
                // case-insensitively) is replaced by the root.
                if (!string.IsNullOrEmpty(root) && !start.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    start = root;
            }
            GoTo(state, service, storage, start);
        }

        private static void GoTo(Live state, IMuzeService service, ISongStorage storage, string path,
            bool record = true, string selectName = null)
        {
            // Navigating always closes an open path box first.
            EndPathEdit(state);
            state.Service = service;
            state.Storage = storage;
            state.Path = path ?? "";
            // In import mode folders are never created, whatever the service supports.
            state.CanCreateFolder = (storage.StorageCapabilities & StorageCapabilities.CreateFolder) != 0
                && state.ImportExtensions == null;
            // Back and Forward pass record: false, so stepping through history does not push new
            // entries.
            if (record) state.History.Navigate(new BrowseHistory.Location(service.Id, state.Path));
            state.Selected = null;
            state.SelectedIndex = -1;
            state.OverwriteApproved = null;
            // The name is held for RefreshAsync, which selects that file once the listing lands.
            state.PendingSelect = selectName;
            StylePathBar(state);
            Refresh(state);
            HighlightSidebar(state);
            UpdateToolbar(state);
        }

        private static void GoBack(Live state) => GoThrough(state, state.History.Back());
        private static void GoForward(Live state) => GoThrough(state, state.History.Forward());

        private static void GoThrough(Live state, BrowseHistory.Location? to)
        {
            if (to is not BrowseHistory.Location place) return;
            // A history entry whose service is no longer listed is skipped without moving
            // anywhere.
            var (service, storage) = state.Storages.FirstOrDefault(s => s.Item1.Id == place.ServiceId);
            if (service == null) return;
            GoTo(state, service, storage, place.Path, record: false);
        }

        private static void HighlightSidebar(Live state)
        {
            foreach (var (id, row) in state.SidebarRows)
            {
                // Captured per call so every row reads its own `current`, not the last value in the
                // loop.
                bool isCurrent = id == state.Service?.Id;
                row.Set<BackgroundFillTrait>(new TVFillSolidColor(() => isCurrent
                    // A pick belongs to a place rather than to a moment: the highlight says where the
                    // picker is, and survives the pointer leaving.
                    ? StaticResources.Theme.AccentSelection * 0.35f
                    : Color.Transparent));
            }
        }

        private static void GoUp(Live state)
        {
            // At the root (empty path) Up and Backspace do nothing.
            if (state.Storage == null || string.IsNullOrEmpty(state.Path)) return;
            GoTo(state, state.Service, state.Storage, ParentOf(state.Path));
        }

        private static void OpenFolder(Live state, StorageEntry folder)
            => GoTo(state, state.Service, state.Storage, folder.Path);

        // ---------------------------------------------------------------- toolbar

        private static void BuildToolbar(Live state)
        {
            var strip = new HorizontalStackElement { Spacing = 4 };
            strip.Set<PositionTrait>(new TVVector(Pad, 3));
            state.Modal.AddToolbarItem(strip, "file-browser-toolbar");

            state.BackTool = Tool(state, strip, Symbol.alt_arrow_left, "fileBack", "Back (Alt+Left)", () => GoBack(state));
            state.ForwardTool = Tool(state, strip, Symbol.alt_arrow_right, "fileForward", "Forward (Alt+Right)", () => GoForward(state));
            state.UpTool = Tool(state, strip, Symbol.alt_arrow_up, "fileUp", "Up to the folder above (Alt+Up)", () => GoUp(state));

            // There is no New folder tool in import mode. NewFolderTool stays null, and SetEnabled
            // ignores null tools.
            if (state.ImportExtensions == null)
            {
                var gap = new FilledRectangleElement(0, 0, 10, ToolHeight, new TVFillSolidColor(Color.Transparent));
                strip.AddChild(gap, "fileToolGap");
                state.NewFolderTool = Tool(state, strip, Symbol.file_plus, "newFolder", "New folder", () => NewFolder(state));
            }

            var actionsGap = new FilledRectangleElement(0, 0, 10, ToolHeight, new TVFillSolidColor(Color.Transparent));
            strip.AddChild(actionsGap, "fileActionsGap");
            state.RenameTool = Tool(state, strip, Symbol.file_edit, "fileRename", "Rename the selected item",
                () => WithSelection(state, entry => AskRename(state, entry)));
            state.DuplicateTool = Tool(state, strip, Symbol.copy, "fileDuplicate", "Duplicate the selected song",
                () => WithSelection(state, entry => AskDuplicate(state, entry)));
            state.MoveTool = Tool(state, strip, Symbol.arrow_right, "fileMove", "Move the selected item to another folder",
                () => WithSelection(state, entry => OpenMoveDropdown(state, entry)));
            state.DeleteTool = Tool(state, strip, Symbol.trash, "fileDelete", "Delete the selected item",
                () => WithSelection(state, entry => AskDelete(state, entry)));

            UpdateToolbar(state);
        }

        private static ToolButton Tool(Live state, Element strip, Symbol symbol, string name, string tip,
            Action action)
        {
            var states = new ButtonStates
            {
                NormalFill = new TVFillRoundedColor(() => Raised, 0, () => Border, 1),
                HoveredFill = new TVFillRoundedColor(() => Color.Lerp(Raised, AccentHover(), 0.18f), 0, () => AccentHover(), 1),
                PressedFill = new TVFillRoundedColor(() => Color.Lerp(Raised, AccentPress(), 0.32f), 0, () => AccentPress(), 1),
            };
            var tool = new ToolButton { States = states };
            // A disabled tool draws faint, so a toolbar that only applies when there is a song selected
            // shows at a glance which of its buttons will do anything.
            tool.Button = IconButton.Build(strip, 0, 0, ToolWidth, ToolHeight, UIFont.Icon(symbol),
                () => tool.Enabled ? BodyText : Color.Lerp(Raised, BodyText, 0.3f),
                new TVSmartFill { States = states }, name, tip, () =>
                {
                    // A disabled tool only looks faint and still receives clicks, so the enabled
                    // flag is checked here as well.
                    if (!ReferenceEquals(live, state) || !tool.Enabled) return;
                    action();
                });
            return tool;
        }

        private static void UpdateToolbar(Live state)
        {
            SetEnabled(state.BackTool, state.History.CanGoBack);
            SetEnabled(state.ForwardTool, state.History.CanGoForward);
            SetEnabled(state.UpTool, state.Storage != null && !string.IsNullOrEmpty(state.Path));
            SetEnabled(state.NewFolderTool, state.CanCreateFolder);

            var can = ActionsFor(state, state.Selected);
            // Rename is a MoveAsync to a new path in the same folder, so it follows CanMove.
            SetEnabled(state.RenameTool, can.CanMove);
            SetEnabled(state.DuplicateTool, can.CanCopy);
            // "Move to somewhere" exists where a row can be put somewhere — which includes this
            // service's own folders. The service you are *reading* from being unable to write to it
            // stopped meaning anything, because reading and moving are different conversations.
            SetEnabled(state.MoveTool, can.CanMove);
            SetEnabled(state.DeleteTool, can.CanDelete);

            // Opening a folder takes the folder itself, so the button rewords to say that. Live per
            // frame would be wasteful; this runs when the selection changes.
            if (state.Confirm != null && state.ConfirmText != null)
            {
                string wanted = state.Selected?.IsFolder == true ? "Open" : state.ConfirmText;
                if (state.Confirm.Text != wanted) state.Confirm.Text = wanted;
            }
        }

        /// <summary>What this service — as the browser is writing to it, at the place it is at — can do
        /// to the selected row. The service's *default* is the wrong thing to ask.</summary>
        private static EntryActions ActionsFor(Live state, StorageEntry entry)
            => entry is null || state.Storage is null
                ? EntryActions.None
                : EntryActions.For(state.Storage.StorageCapabilities, entry.IsFolder);

        private static void WithSelection(Live state, Action<StorageEntry> action)
        {
            if (state.Selected is StorageEntry entry && state.Storage != null) action(entry);
        }

        private static void SetEnabled(ToolButton tool, bool enabled)
        {
            // Fills are rebuilt only when the state actually flips.
            if (tool == null || tool.Enabled == enabled) return;
            tool.Enabled = enabled;
            var bg = tool.Button;
            // A disabled tool loses its hover and press states, so it does not light up under the
            // pointer.
            bg.Set<BackgroundFillTrait>(enabled
                ? new TVSmartFill { States = tool.States }
                : (TraitValue)new TVFillRoundedColor(() => Raised, 0, () => Color.Lerp(Raised, Border, 0.4f), 1));
        }

        // ---------------------------------------------------------------- keys

        private static void RegisterShortcuts(Live state)
        {
            var input = StaticResources.InputManager;
            if (input == null) return;
            // Each hook is kept in state.Hooks, so RemoveShortcuts takes exactly these off the
            // shared input manager and no others.
            void Hook(Keys key, Action action, params InputManager.KeyboardModifiers[] modifiers)
            {
                var hook = new InputManager.KeyboardHook(new InputManager.KeyboardShortcut(key, modifiers), () =>
                {
                    // A popup has the keyboard: the arrows mean something else there.
                    var popup = state.RowMenu?.Parent != null;
                    // Keys do nothing once this browser is replaced, and nothing while a row menu
                    // or Move menu is open.
                    if (!ReferenceEquals(live, state) || popup) return;
                    action();
                });
                state.Hooks.Add(hook);
                input.Hooks.Add(hook);
            }
            Hook(Keys.Left, () => GoBack(state), InputManager.KeyboardModifiers.Alt);
            Hook(Keys.Right, () => GoForward(state), InputManager.KeyboardModifiers.Alt);
            Hook(Keys.Up, () => GoUp(state), InputManager.KeyboardModifiers.Alt);
            Hook(Keys.Back, () => GoUp(state));
            Hook(Keys.L, () => BeginPathEdit(state), InputManager.KeyboardModifiers.Control);
        }

        private static void RemoveShortcuts(Live state)
        {
            // Close and Pump may both call this, and the second call returns here.
            if (state == null || state.Hooks.Count == 0) return;
            foreach (var hook in state.Hooks) StaticResources.InputManager?.Hooks.Remove(hook);
            state.Hooks.Clear();
        }

        // ---------------------------------------------------------------- the path box

        /// <summary>
        /// Turn the breadcrumb into something to type into, with the existing text selected so typing
        /// replaces it — the gesture a reader using a file manager already has.
        /// </summary>
        private static void BeginPathEdit(Live state)
        {
            if (!ReferenceEquals(live, state) || state.EditingPath || state.Storage == null) return;
            // Services that don't take typed paths keep a plain breadcrumb that never becomes a
            // field.
            if (!state.Storage.AcceptsTypedPaths) return;
            state.EditingPath = true;
            state.PathBar.Visible = false;
            state.PathField.Visible = true;
            // The box shows the storage's typed form of the path, the same text the breadcrumb
            // uses.
            state.PathField.Text = state.Storage.TypedPathFor(state.Path);
            state.PathField.FitText();
            StaticResources.InputManager?.SetFocus(state.PathField);
            state.PathField.SelectAll();
        }

        private static void EndPathEdit(Live state)
        {
            if (state == null || !state.EditingPath) return;
            state.EditingPath = false;
            state.PathField.Visible = false;
            state.PathBar.Visible = true;
            var input = StaticResources.InputManager;
            // Focus is cleared only if the path field still holds it, so focus that has moved
            // elsewhere is left alone.
            if (ReferenceEquals(input?.CurrentlyFocused, state.PathField)) input.ClearFocus();
            // Only an error from a failed submit is cleared on leaving the box. Any other footer
            // message stays.
            if (state.PathErrorShown) { state.PathErrorShown = false; SetMessage(state, "", () => DimText); }
        }

        private static void SubmitPath(Live state, string typed)
        {
            if (!ReferenceEquals(live, state) || state.Storage == null) return;
            // A typed path is resolved relative to the folder being shown.
            var resolved = state.Storage.ResolveTypedPath(typed ?? "", state.Path);
            // On failure the box stays open, so the typed text can be corrected and submitted
            // again.
            if (resolved.Error != null || resolved.Folder is null)
            {
                SetMessage(state, resolved.Error ?? "Can't go there.", BadText);
                state.PathErrorShown = true;
                return;
            }
            // A file at the end of the path selects it, as it would if clicked; a folder is entered.
            GoTo(state, state.Service, state.Storage, resolved.Folder, selectName: resolved.FileName);
        }

        private static void StylePathBar(Live state)
        {
            bool editable = state.Storage?.AcceptsTypedPaths == true;
            var bar = state.PathBar;
            bar.Set<BackgroundFillTrait>(editable
                ? (TraitValue)new TVSmartFill
                {
                    States = new ButtonStates
                    {
                        NormalFill = new TVFillRoundedColor(() => Raised, 0, () => Border, 1),
                        HoveredFill = new TVFillRoundedColor(() => Raised, 0, () => AccentHover(), 1),
                        PressedFill = new TVFillRoundedColor(() => Raised, 0, () => AccentHover(), 1),
                    },
                }
                : new TVFillSolidColor(Color.Transparent));
        }

        // ---------------------------------------------------------------- listing

        private static void Refresh(Live state)
        {
            // The gate forgets the pending refresh and the one before it, so only the newest can
            // apply: a listing that is slower than the click after it gets here late, and would
            // otherwise put the old folder back on screen with the new one's breadcrumb.
            var storage = state.Storage;
            if (storage == null) return;
            // Each Begin makes every earlier ticket stale, so TryComplete accepts only the newest
            // listing.
            var ticket = state.Listing.Begin(Environment.TickCount64);
            state.SelectedIndex = -1;

            state.BreadcrumbText = string.IsNullOrEmpty(state.Path)
                ? state.Service.Name : state.Service.Name + " / " + storage.TypedPathFor(state.Path);
            FitBreadcrumb(state);
            state.PathErrorShown = false;
            SetMessage(state, "", () => DimText);
            // Rows are cleared at once, so the old folder's rows do not stay under the new
            // breadcrumb while the listing loads.
            state.List.ClearChildren();

            // This is not awaited. ListAsync failures are caught inside and turned into
            // listing.Error, so nothing escapes from this call.
            RefreshAsync(state, ticket);
        }

        private static async Task RefreshAsync(Live state, ListingGate.Ticket ticket)
        {
            StorageListing listing;
            try { listing = await state.Storage.ListAsync(state.Path, ticket.Token).ConfigureAwait(true); }
            catch (Exception ex) { listing = new StorageListing { Error = ServiceBase.Describe(ex) }; }

            // The result is dropped if this browser is no longer live, or if a newer listing has
            // started since this ticket was issued.
            if (!ReferenceEquals(live, state) || !state.Listing.TryComplete(ticket)) return;

            // A service is allowed to stream a listing — Google Drive can — so the folder may be gone
            // and a second has already been asked for by the time this one looks. The rows it was
            // building for the old folder must not sit under the list while the new folder's
            // breadcrumb says otherwise.
            state.List.ClearChildren();

            if (listing.Error != null)
            {
                DropVanishedSelection(state);
                SetMessage(state, listing.Error, BadText);
                return;
            }
            SetMessage(state, listing.FromCache
                ? "Offline — showing what was cached" + (listing.CacheReason == null ? "" : " (" + listing.CacheReason + ")")
                : "", () => listing.FromCache ? WarnText : DimText);

            // Import extensions take precedence over the storage's own. Path.GetExtension keeps
            // the leading dot ("a.ezproj" gives ".ezproj"), so these lists match only in that
            // dotted form. Comparison ignores case.
            var extensions = new HashSet<string>(state.ImportExtensions ?? state.Storage.ReadableExtensions, StringComparer.OrdinalIgnoreCase);
            // A service that lists only songs is not filtered. Folders are always kept.
            bool filter = !state.Storage.ListsSongsOnly;
            var entries = listing.Entries.Where(e => e.IsFolder || !filter || extensions.Contains(IOPath.GetExtension(e.Name))).ToList();
            state.Entries = entries;

            if (entries.Count == 0)
                SetMessage(state, "Nothing here" + (listing.FromCache ? " (offline)" : ""), () => DimText);

            float width = state.List.GetSize().X - 16;
            // Cards leave SelectedIndex at -1, so any earlier selection is dropped on this path.
            if (state.Storage.PreferredListing == ListingStyle.Cards)
            {
                AddCards(state, entries, width);
                DropVanishedSelection(state);
                return;
            }

            // A file that was just saved is named, and asked for by the refresh that follows the save:
            // the list lands on it, selected, and the name box carries it — so the button the artist
            // has just been told to press is the one that is live.
            string wanted = state.PendingSelect;
            // A requested name is consumed by the first listing that completes, whether or not it
            // is found.
            state.PendingSelect = null;
            // With no name requested, found starts true, so the warning below fires only when a
            // named file is absent.
            bool found = wanted is null;
            int foundIndex = -1;
            state.RowWidth = width;
            state.List.SetCount(entries.Count);
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                // Only files match by name, case-insensitively, and the first match wins.
                if (!found && !entry.IsFolder
                    && string.Equals(entry.Name, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    found = true;
                    foundIndex = i;
                    SelectEntry(state, entry, i);
                    continue;
                }
                // Without a requested name, the earlier selection is found again by path. It is
                // announced only if the footer is empty, so an offline note is not overwritten.
                if (wanted is null && state.Selected != null && state.SelectedIndex < 0
                    && string.Equals(entry.Path, state.Selected.Path, StringComparison.OrdinalIgnoreCase))
                {
                    state.Selected = entry;
                    HighlightSelection(state, i, string.IsNullOrEmpty(state.MessageText));
                }
            }
            if (foundIndex >= 0) state.List.ScrollToIndex(foundIndex, true);
            DropVanishedSelection(state);
            // This replaces "Nothing here" when a requested name was filtered out or missing.
            if (!found)
                SetMessage(state, "\"" + wanted + "\" isn't a file this can open, so it isn't listed.", WarnText);
        }

        /// <summary>A selection is a promise that the row exists. The list only holds what this folder
        /// has, so a folder that had the file and then doesn't — gone streaming, gone offline — does
        /// not still have it in a Name box the save then writes by.</summary>
        private static void DropVanishedSelection(Live state)
        {
            // After a listing, a selection left at index -1 was not found among the rows.
            if (state.Selected != null && state.SelectedIndex < 0) ClearSelection(state);
        }

        /// <summary>Cards aren't virtual rows, so they are made in full afterwards.</summary>
        private static void AddCards(Live state, List<StorageEntry> entries, float width)
        {
            var layout = CardGridLayout.ForWidth(width, 150, 12, 12, 0);
            // A card click selects and confirms at once. A folder card steps into the folder,
            // since Confirm opens folders.
            var grid = CardGrid.Build(entries.Select(entry => new CardGrid.CardSpec
            {
                Key = "demo/" + entry.Path,
                Title = entry.SongName ?? entry.Name,
                Subtitle = entry.Description ?? "",
                Kind = CardGrid.CardKind.Demo,
                ProductId = entry.ArtProductId,
                OnClick = () => { state.Selected = entry; state.OverwriteApproved = null; Confirm(state); },
            }), layout);
            state.List.AddChild(grid, "cards");
        }

        /// <summary>The entry under a row. Null once the listing it came from is no longer on screen —
        /// the rows are reused, so retyping the box or opening another folder changes what a row is
        /// showing, and an old handler must not act on it. Called every time, because a row's
        /// position changes as the list scrolls.</summary>
        private static StorageEntry EntryOf(Live state, Element row, int generation, out int index)
        {
            index = -1;
            // The generation is captured when the row is made. Once any newer listing has begun,
            // the row's handlers get null and do nothing.
            if (!ReferenceEquals(live, state) || generation != state.ListingGeneration) return null;
            // The index is looked up at event time, because the virtual list moves rows as it
            // scrolls.
            index = state.List.IndexOfRow(row);
            return index >= 0 && index < state.Entries.Count ? state.Entries[index] : null;
        }

        /// <summary>
        /// A recyclable entry row — created once, re-bound as the virtual list scrolls. Handlers read
        /// the row's position fresh at run time, so rebinding one means nothing.
        /// </summary>
        private static FilledRectangleElement CreateEntryRow(Live state)
        {
            var row = new FilledRectangleElement(0, 0, 1, ToolHeight,
                new TVFillSolidColor(Color.Transparent));
            int generation = state.ListingGeneration;

            row.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(args =>
            {
                // The flag is set by a double-click that opened a folder. The release ending that
                // gesture would otherwise select whatever row of the new folder now sits under the
                // pointer. A fresh press clears it, so it can never swallow a later click.
                if (state.SwallowNextRelease) { state.SwallowNextRelease = false; return; }
                var entry = EntryOf(state, row, generation, out int index);
                if (entry == null) return;
                SelectEntry(state, entry, index);
            }));
            row.AddTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => state.SwallowNextRelease = false));
            row.AddTrait<OnDoubleClickTrait>().Set(new TVEvent<ClickEventArgs>(args =>
            {
                var entry = EntryOf(state, row, generation, out var _);
                if (entry is not { IsFolder: true }) return;
                state.SwallowNextRelease = true;
                OpenFolder(state, entry);
            }));
            row.AddTrait<OnRightClickTrait>().Set(new TVEvent<ClickEventArgs>(args =>
            {
                var entry = EntryOf(state, row, generation, out int index);
                if (entry != null) OpenEntryMenu(state, entry, index, args);
            }));
            return row;
        }

        private static void BindEntryRow(Live state, Element element, int index)
        {
            var row = element as FilledRectangleElement;
            // Rows bound past the end of the current entries are left as they are.
            if (row == null || index < 0 || index >= state.Entries.Count) return;
            var entry = state.Entries[index];
            // The host stacks each line's own height, so the subtitle is its own line rather than space
            // cramming one.
            string subtitle = null;
            if (!entry.IsFolder)
            {
                // The subtitle order is: description, then "Song — Author  120 BPM" from song
                // data, then size when Size >= 0, else nothing. Folders have none.
                subtitle = !string.IsNullOrWhiteSpace(entry.Description) ? entry.Description
                    : entry.SongName != null
                        ? entry.SongName + (string.IsNullOrEmpty(entry.SongAuthor) ? "" : " — " + entry.SongAuthor)
                            + (entry.Bpm.HasValue ? "  " + entry.Bpm + " BPM" : "")
                    : entry.Size >= 0 ? FormatSize(entry.Size) : "";
            }
            // Folders, and entries without LastModified, show no date.
            string modified = entry.IsFolder || entry.LastModified is not DateTime taken ? null
                : FileRow.FormatDate(taken);
            row.ClearChildren();
            row.Set<SizeTrait>(new TVVector(state.RowWidth, MessageHeight), "BindEntryRow");
            FileRow.Populate(row, state.RowWidth, entry.Name, entry.IsFolder,
                state.Storage?.ListsSongsOnly == true, entry.Name, subtitle,
                !string.IsNullOrWhiteSpace(entry.Description), modified);
            // Highlight is repainted from the index on every bind, so a recycled row never keeps
            // another row's highlight.
            PaintRow(row, index == state.SelectedIndex);
        }

        private static void PaintRow(Element row, bool selected)
            => row.Set<BackgroundFillTrait>(new TVFillSolidColor(() =>
                selected ? StaticResources.Theme.AccentSelection * 0.35f : Color.Transparent));

        private static void PaintSelection(Live state)
        {
            // Only rows currently realised are repainted. The others get the right highlight when
            // they are bound.
            foreach (var (index, realised) in state.List.RealisedRows())
                PaintRow(realised, index == state.SelectedIndex);
        }

        // ---------------------------------------------------------------- behaviours

        private static void SelectEntry(Live state, StorageEntry entry, int index)
        {
            state.Selected = entry;
            state.OverwriteApproved = null;
            // In save mode, clicking a file copies its name into the box so Save targets that
            // file. Folders leave the box alone.
            if (state.Saving && state.NameField != null && !entry.IsFolder)
                state.NameField.Text = entry.Name;
            HighlightSelection(state, index);
        }

        private static void HighlightSelection(Live state, int index, bool announce = true)
        {
            state.SelectedIndex = index;
            PaintSelection(state);
            UpdateToolbar(state);
            if (!announce) return;
            SetMessage(state, state.Selected == null ? ""
                : state.Selected.IsFolder ? "Selected folder: " + state.Selected.Name + "  —  double-click to open it"
                : "Selected: " + state.Selected.Name, () => DimText);
            // This is recorded so ClearSelection blanks the footer only while it still shows this
            // note.
            state.SelectionMessageShown = state.Selected != null;
        }

        private static void ClearSelection(Live state)
        {
            state.Selected = null;
            state.SelectedIndex = -1;
            PaintSelection(state);
            UpdateToolbar(state);
            if (state.SelectionMessageShown)
                SetMessage(state, "", () => DimText);
        }

        /// <summary>The right-click menu on an entry, with its leading icons. A service without rename
        /// or move gets those entries greyed.</summary>
        private static void OpenEntryMenu(Live state, StorageEntry entry, int index, ClickEventArgs args)
        {
            if (state?.Storage is null || entry is null) return;
            // Only one popup exists at a time. Any earlier row or Move menu is killed first.
            CloseEntryMenu(state);

            // Act on the row you touched, not on whatever was picked before you pointed at it.
            state.Selected = entry;
            state.OverwriteApproved = null;
            HighlightSelection(state, index);

            var can = ActionsFor(state, entry);
            bool canMove = can.CanMove, canTrash = can.CanDelete, canCopy = can.CanCopy;

            var items = new List<MenuItemModel>
            {
                new MenuItemModel { Text = entry.IsFolder ? "Open folder" : state.Saving ? "Use this name" : "Open",
                    Icon = UIFont.Icon(Symbol.file_folder),
                    Action = _ => OpenEntry(state, entry) },
                new MenuItemModel { Text = "", Icon = null },
                new MenuItemModel { Text = "Rename…", Icon = UIFont.Icon(Symbol.file_edit), Enabled = canMove,
                    Action = _ => AskRename(state, entry) },
                new MenuItemModel { Text = "Duplicate…", Icon = UIFont.Icon(Symbol.copy), Enabled = canCopy,
                    Action = _ => AskDuplicate(state, entry) },
                new MenuItemModel { Text = "Move to", Icon = UIFont.Icon(Symbol.arrow_right), Enabled = canMove,
                    SubItems = BuildMoveTargets(state, entry) },
                new MenuItemModel { Text = "", Icon = null },
                new MenuItemModel { Text = "Delete…", Icon = UIFont.Icon(Symbol.trash), Enabled = canTrash,
                    Action = _ => AskDelete(state, entry) },
            };
            // The note considers move and delete only, not copy.
            if (!canMove || !canTrash)
                items.Add(new MenuItemModel { Text = state.Service?.Name + " can't do all of these", Enabled = false });

            state.RowMenu = new FruitPopupMenu(items, EntryMenuWidth, null);
            // With no click position, the menu opens at (200, 200).
            state.RowMenu.ElementTrait<PositionTrait>().Set(args?.GlobalMousePosition ?? new TVVector(200, 200));
            // The menu is parented to the root window. The keyboard hooks check its parent to
            // stand down while it is open.
            StaticResources.RootWindow.AddChild(state.RowMenu, "fileBrowserRowMenu");
        }

        /// <summary>
        /// Open the Move menu as a dropdown under its toolbar button — when it isn't there. Clicking the
        /// button while the menu is open closes it, not reopens it. The menu is parented to the root
        /// window rather than the browser, and placed from the button's on-screen position.
        /// </summary>
        private static void OpenMoveDropdown(Live state, StorageEntry entry)
        {
            // The button toggles: a press while the menu is open only closes it.
            bool wasOpen = state.RowMenu?.Parent != null;
            CloseEntryMenu(state);
            if (wasOpen) return;

            var button = state.MoveTool?.Button;
            if (button is null) return;

            state.RowMenu = new FruitPopupMenu(BuildMoveTargets(state, entry), EntryMenuWidth, button);
            var at = button.GetActualXnaPosition();
            // The menu is placed 2px below the button's on-screen bottom edge.
            state.RowMenu.Set<PositionTrait>(new TVVector(at.X, at.Y + button.GetSize().Y + 2), "OpenMoveDropdown");
            StaticResources.RootWindow.AddChild(state.RowMenu, "fileBrowserMoveMenu");
        }

        private static void CloseEntryMenu(Live state)
        {
            state?.RowMenu?.Kill();
            if (state != null) state.RowMenu = null;
        }

        private static void OpenEntry(Live state, StorageEntry entry)
        {
            // In save mode, Open on a file only fills the name box. Otherwise it delivers the
            // file.
            if (entry.IsFolder) { OpenFolder(state, entry); return; }
            state.Selected = entry;
            if (state.Saving && state.NameField != null)
            {
                state.NameField.Text = entry.Name;
                return;
            }
            Confirm(state);
        }

        private static List<MenuItemModel> BuildMoveTargets(Live state, StorageEntry entry)
        {
            var targets = new List<MenuItemModel>();
            string parent = ParentOf(state.Path);
            // "Up one level" appears only below the root. Moving there joins the entry name onto
            // the parent, or uses the bare name at the root.
            if (!string.IsNullOrEmpty(state.Path))
                targets.Add(new MenuItemModel { Text = "Up one level", Icon = UIFont.Icon(Symbol.alt_arrow_up),
                    Action = _ => MoveTo(state, entry, parent) });
            foreach (var folder in state.Entries)
            {
                // Targets are the sibling folders of the current listing, excluding the entry
                // itself. Deeper folders are not offered.
                if (!folder.IsFolder || folder.Path == entry.Path) continue;
                var destination = folder;
                targets.Add(new MenuItemModel { Text = folder.Name, Icon = UIFont.Icon(Symbol.file_folder_open),
                    Action = _ => MoveTo(state, entry, destination.Path) });
            }
            if (targets.Count == 0)
                targets.Add(new MenuItemModel { Text = "No other folders here", Enabled = false });
            return targets;
        }

        // ---------------------------------------------------------------- commands

        private static void AskRename(Live state, StorageEntry entry)
        {
            PromptModal.AskText(state.Window, "Rename", "New name for \"" + entry.Name + "\"", entry.Name, "Rename", typed =>
            {
                if (!ReferenceEquals(live, state)) return;
                // The typed name is joined under the current folder, so a slash would place the
                // item elsewhere.
                if (typed.IndexOfAny(new[] { '/', '\\' }) >= 0)
                {
                    SetMessage(state, "A name can't contain a slash - use Move to instead.", BadText);
                    return;
                }
                _ = RenameAsync(state, entry, Join(state.Path, typed));
            });
        }

        private static async Task RenameAsync(Live state, StorageEntry entry, string newPath)
        {
            try
            {
                // An existing name is reported, and the move is not attempted over it.
                if (await state.Storage.ExistsAsync(newPath).ConfigureAwait(true))
                {
                    if (ReferenceEquals(live, state)) SetMessage(state, "There is already something called that here.", WarnText);
                    return;
                }
                await state.Storage.MoveAsync(entry, newPath).ConfigureAwait(true);
            }
            catch (Exception ex) { if (ReferenceEquals(live, state)) SetMessage(state, "Couldn't rename that: " + ServiceBase.Describe(ex), BadText); return; }
            if (!ReferenceEquals(live, state)) return;
            ClearSelection(state);
            Refresh(state);
            StatusBar.ShowTransient("Renamed to \"" + NameOf(newPath) + "\"");
        }

        private static void MoveTo(Live state, StorageEntry entry, string folder)
            => _ = MoveAsync(state, entry, Join(folder, entry.Name), folder);

        private static async Task MoveAsync(Live state, StorageEntry entry, string newPath, string folder)
        {
            try { await state.Storage.MoveAsync(entry, newPath).ConfigureAwait(true); }
            catch (Exception ex) { if (ReferenceEquals(live, state)) SetMessage(state, "Couldn't move that: " + ServiceBase.Describe(ex), BadText); return; }
            if (!ReferenceEquals(live, state)) return;
            ClearSelection(state);
            Refresh(state);
            // A move to the root names the service instead of a folder.
            StatusBar.ShowTransient("Moved \"" + entry.Name + "\" to " + (string.IsNullOrEmpty(folder) ? state.Service?.Name : NameOf(folder)));
        }

        private static void AskDuplicate(Live state, StorageEntry entry)
        {
            PromptModal.AskText(state.Window, "Duplicate", "Name for the copy of \"" + entry.Name + "\"", FreeCopyName(state, entry.Name), "Duplicate", typed =>
            {
                if (!ReferenceEquals(live, state)) return;
                if (typed.IndexOfAny(new[] { '/', '\\' }) >= 0) { SetMessage(state, "A name can't contain a slash.", BadText); return; }
                _ = DuplicateAsync(state, entry, Join(state.Path, typed));
            });
        }

        private static async Task DuplicateAsync(Live state, StorageEntry entry, string newPath)
        {
            try
            {
                if (await state.Storage.ExistsAsync(newPath).ConfigureAwait(true))
                {
                    if (ReferenceEquals(live, state)) SetMessage(state, "There is already something called that here.", WarnText);
                    return;
                }
                await state.Storage.CopyAsync(entry, newPath).ConfigureAwait(true);
            }
            catch (Exception ex) { if (ReferenceEquals(live, state)) SetMessage(state, "Couldn't duplicate that: " + ServiceBase.Describe(ex), BadText); return; }
            if (!ReferenceEquals(live, state)) return;
            Refresh(state);
            StatusBar.ShowTransient("Copied to \"" + NameOf(newPath) + "\"");
        }

        /// <summary>
        /// "Song.ezproj" gives "Song copy.ezproj", then "Song copy 2.ezproj", and so on up to 99.
        /// Only the current listing is checked, ignoring case. After that the plain copy name
        /// returns, and DuplicateAsync's existence check reports a clash.
        /// </summary>
        private static string FreeCopyName(Live state, string name)
        {
            string ext = IOPath.GetExtension(name);
            string stem = string.IsNullOrEmpty(ext) ? name : name.Substring(0, name.Length - ext.Length);
            for (int n = 1; n < 100; n++)
            {
                string candidate = stem + " copy" + (n == 1 ? "" : " " + n) + ext;
                if (!state.Entries.Any(e => string.Equals(e.Name, candidate, StringComparison.OrdinalIgnoreCase))) return candidate;
            }
            return stem + " copy" + ext;
        }

        private static void AskDelete(Live state, StorageEntry entry)
        {
            // A folder is asked about by what is *in* it, not by what it is called — "Delete Drums?"
            // said nothing about the rest of the song behind it. The listing is the only way to say
            // so, and it is the same call the deletion would have made a moment later, so by the
            // answer arriving the cache usually holds it already.
            if (entry.IsFolder) { _ = AskDeleteFolderAsync(state, entry); return; }
            PromptModal.AskConfirm(state.Window, "Delete", "Delete \"" + entry.Name + "\" from " + state.Service?.Name
                + "? This cannot be undone from inside ralritor.", "Delete",
                () => { if (ReferenceEquals(live, state)) _ = DeleteAsync(state, entry); }, true);
        }

        private static async Task AskDeleteFolderAsync(Live state, StorageEntry entry)
        {
            // songs stays -1 when the folder's listing failed or threw, which selects the
            // "couldn't look inside" wording.
            int songs = -1, folders = 0;
            try
            {
                var listing = await state.Storage.ListAsync(entry.Path).ConfigureAwait(true);
                if (listing.Error == null)
                {
                    songs = listing.Entries.Count(e => !e.IsFolder);
                    folders = listing.Entries.Count(e => e.IsFolder);
                }
            }
            catch (Exception) { /* the prompt still goes out, naming the folder */ }

            if (!ReferenceEquals(live, state)) return;
            // Only direct children are counted. Three songs and one folder read "It holds 3 songs
            // and 1 folder, and they go with it."
            string contents = songs < 0 ? "selbevex couldn't look inside it, so there may be songs in there."
                : songs == 0 && folders == 0 ? "It is empty."
                : "It holds " + Count(songs, "song") + (folders > 0 ? " and " + Count(folders, "folder") : "") + ", and they go with it.";
            PromptModal.AskConfirm(state.Window, "Delete folder", "Delete the folder \"" + entry.Name + "\"? " + contents
                + " This cannot be undone from inside ralritor.", "Delete",
                () => { if (ReferenceEquals(live, state)) _ = DeleteAsync(state, entry); }, true);
        }

        /// <summary>
        /// Count(1, "song") gives "1 song". Count(0, "song") gives "0 songs".
        /// </summary>
        private static string Count(int n, string noun) => n + " " + noun + (n == 1 ? "" : "s");

        private static async Task DeleteAsync(Live state, StorageEntry entry)
        {
            try { await state.Storage.DeleteAsync(entry).ConfigureAwait(true); }
            catch (Exception ex) { if (ReferenceEquals(live, state)) SetMessage(state, "Couldn't delete that: " + ServiceBase.Describe(ex), BadText); return; }
            if (!ReferenceEquals(live, state)) return;
            ClearSelection(state);
            Refresh(state);
            StatusBar.ShowTransient("Deleted \"" + entry.Name + "\"");
        }

        /// <summary>
        /// Backslashes become slashes and trailing slashes go, so "a\b/" joined with "c" gives
        /// "a/b/c". An empty folder gives the leaf alone, and the leaf is not normalised.
        /// </summary>
        private static string Join(string folder, string leaf)
            => !string.IsNullOrEmpty(folder) ? folder.Replace('\\', '/').TrimEnd('/') + "/" + leaf : leaf;

        /// <summary>
        /// "a/b/c" gives "a/b". "a" and "/a" both give "" (the root), because a slash at index 0
        /// does not count.
        /// </summary>
        private static string ParentOf(string path)
        {
            string norm = (path ?? "").Replace('\\', '/').TrimEnd('/');
            int i = norm.LastIndexOf('/');
            return i > 0 ? norm.Substring(0, i) : "";
        }

        /// <summary>
        /// "a/b/" gives "b". A path with no slash comes back whole.
        /// </summary>
        private static string NameOf(string path)
        {
            string norm = (path ?? "").Replace('\\', '/').TrimEnd('/');
            int i = norm.LastIndexOf('/');
            return i >= 0 ? norm.Substring(i + 1) : norm;
        }

        private static void NewFolder(Live state)
        {
            // Besides import mode, a service without CreateFolder is refused here with a status
            // message.
            if (state.Storage == null || (state.Storage.StorageCapabilities & StorageCapabilities.CreateFolder) == 0)
            {
                StatusBar.ShowTransient(state.Service?.Name + " doesn't support folders");
                return;
            }
            PromptModal.AskText(state.Window, "New folder", "Name for the new folder", "", "Create", typed =>
            {
                if (!ReferenceEquals(live, state)) return;
                if (typed.IndexOfAny(new[] { '/', '\\' }) >= 0)
                {
                    SetMessage(state, "A folder name can't contain a slash.", BadText);
                    return;
                }
                _ = CreateFolderAsync(state, Join(state.Path, typed));
            });
        }

        private static async Task CreateFolderAsync(Live state, string path)
        {
            try
            {
                await state.Storage.CreateFolderAsync(path).ConfigureAwait(true);
                if (ReferenceEquals(live, state)) Refresh(state);
            }
            catch (Exception ex) { SetMessage(state, "Couldn't create that folder: " + ServiceBase.Describe(ex), BadText); }
        }

        private static void Confirm(Live state)
        {
            // Confirm is refused while a listing is pending, so it never acts on a selection from
            // a listing that is being replaced.
            if (state.Storage == null || state.Busy) return;

            // Opening a selected folder steps into it rather than applying a file.
            if (state.Selected is StorageEntry folder && folder.IsFolder) { OpenFolder(state, folder); return; }

            if (!state.Saving)
            {
                if (state.Selected == null) { SetMessage(state, "Pick a song first", WarnText); return; }
                Deliver(state, new Result { Service = state.Service, Storage = state.Storage, Entry = state.Selected });
                return;
            }

            // The name is trimmed before resolving. ".ezproj" is passed as the extension to
            // resolve with.
            string name = state.NameField?.Text?.Trim();
            var resolved = state.Storage.ResolveSaveName(name ?? "", state.Path ?? "", ".ezproj");
            if (resolved.Error != null)
            {
                // An empty box is a prompt to type, not a complaint after pressing Save.
                SetMessage(state, resolved.Error, string.IsNullOrEmpty(name) ? WarnText : BadText);
                return;
            }
            // A resolve with neither a save path nor a folder leaves everything as it is.
            if (resolved.SavePath == null)
            {
                // Resolve walked the box's own path to a folder: nothing to deliver yet, so the browser
                // goes there and the box gets the suggested name back.
                if (resolved.Folder != null)
                {
                    // The box gets the suggested name back, because its text was spent as the
                    // folder path.
                    state.NameField.Text = state.SuggestedName;
                    state.NameField.FitText();
                    GoTo(state, state.Service, state.Storage, resolved.Folder);
                }
                return;
            }

            _ = ConfirmSaveAsync(state, resolved.SavePath, resolved.FileName, resolved.Folder);
        }

        private static async Task ConfirmSaveAsync(Live state, string path, string name, string folder)
        {
            // A second press of Save on the same name replaces the file, so the service asked twice is
            // not asked that question.
            if (!string.Equals(state.OverwriteApproved, path, StringComparison.OrdinalIgnoreCase))
            {
                bool clash;
                try { clash = await state.Storage.ExistsAsync(path).ConfigureAwait(true); }
                catch (Exception) { clash = false; }
                if (!ReferenceEquals(live, state)) return;
                if (clash)
                {
                    // The warned-about path is remembered. A second Save resolving to the same
                    // path (compared case-insensitively) skips the existence check and delivers.
                    // Any selection, typing or navigation clears it, so the warning must be seen
                    // again.
                    state.OverwriteApproved = path;
                    SetMessage(state, "\"" + name + "\" already exists — press Save again to replace it.", WarnText);
                    return;
                }
            }
            // The resolved folder is passed on, so the remembered last folder is where the file
            // went, even a subfolder typed into the name.
            Deliver(state, new Result { Service = state.Service, Storage = state.Storage, Path = path }, folder);
        }

        // ---------------------------------------------------------------- delivery

        private static void Deliver(Live state, Result result, string folder = null)
        {
            // The folder from a save takes precedence over the folder being browsed.
            if (state.Service != null)
                ServiceHost.SetSetting(state.Service.Id, LastFolderSetting, string.IsNullOrEmpty(folder) ? state.Path ?? "" : folder);

            // The callback is read before Close and run after it. A caller that opens another
            // browser from its callback therefore keeps that browser, instead of having it torn
            // down by a Close that comes afterwards.
            var onPicked = state.OnPicked;
            Close();
            onPicked?.Invoke(result);
        }

        // ---------------------------------------------------------------- helpers

        private static string FormatSize(long bytes)
        {
            // Under 1024 bytes: "512 B". Under 1 MiB: whole KB, so 2048 gives "2 KB". From 1 MiB
            // up: one decimal in MB, so 1572864 gives "1.5 MB", with the current culture's decimal
            // separator.
            if (bytes < 1024 * 1024) return bytes < 1024 ? bytes + " B" : (bytes / 1024f).ToString("0", System.Globalization.CultureInfo.CurrentCulture) + " KB";
            return (bytes / (1024f * 1024f)).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " MB";
        }

        public static void Close()
        {
            var state = live;
            // live is cleared first, so callbacks that run during teardown already see this
            // browser as gone.
            live = null;
            CloseEntryMenu(state);
            RemoveShortcuts(state);
            // A pending listing is cancelled, and its ticket will then fail TryComplete.
            state?.Listing.Cancel();
            var input = StaticResources.InputManager;
            if (state?.NameField != null && ReferenceEquals(input?.CurrentlyFocused, state.NameField)) input.ClearFocus();
            if (state?.PathField != null && ReferenceEquals(input?.CurrentlyFocused, state.PathField)) input.ClearFocus();
            // The modal closes last, after hooks, menu, listing and focus are released. Every step
            // tolerates a null state, so Close with nothing open does nothing.
            state?.Modal?.Close();
        }

        // ---------------------------------------------------------------- widget helpers

        private static void SetMessage(Live state, string text, Func<Color> color)
        {
            // A fresh message replaces any selection note in the footer.
            state.SelectionMessageShown = false;
            // Null becomes empty text.
            state.MessageText = text ?? "";
            state.Message.Set<ForegroundColorTrait>(new TVColor(color));
            FitMessage(state);
        }

        private static void SetMessage(Live state, string text, Color color) => SetMessage(state, text, () => color);

        private static void FitBreadcrumb(Live state)
        {
            if (state?.Breadcrumb is not { } breadcrumb) return;
            // The text is ellipsised to the current width, so a resize has to fit it again (Layout
            // does).
            breadcrumb.Set<TextTrait>(new TVText(TextElement.Ellipsise(state.BreadcrumbText, breadcrumb.GetSize().X, StaticResources.Theme.UiFont)));
        }

        private static void FitMessage(Live state)
        {
            if (state?.Message is not { } message) return;
            message.Set<TextTrait>(new TVText(TextElement.Ellipsise(state.MessageText, message.GetSize().X, StaticResources.Theme.UiFont)));
        }

        /// <summary>
        /// Text elements default to 20 tall in the small font. Callers resize them where they need
        /// more.
        /// </summary>
        private static TextElement MakeText(string text, float x, float y, float width, Func<Color> color, bool wrap = true)
        {
            var t = new TextElement { WordWrap = wrap };
            t.Set<PositionTrait>(new TVVector(x, y));
            t.Set<SizeTrait>(new TVVector(width, 20));
            t.Set<FontTrait>(StaticResources.Theme.UiFontSmall);
            t.Set<ForegroundColorTrait>(new TVColor(color));
            t.Set<TextTrait>(new TVText(text ?? ""));
            return t;
        }
    }
}
