/*
 * Runs a designer for one device's custom panel layout, with a palette of placeable controls on
 * the left, a live preview canvas in the middle and an inspector on the right. The constructor
 * finds the channel and device in the current song, takes a clone of the layout the library shows
 * for that device (or a fresh one), and hosts the panel either as a tab in an existing window or
 * in a modal of its own. Palette rows, canvas mouse gestures and inspector rows all edit the
 * shared `layout` and `selected` fields. Every such edit marks `dirty` and rebuilds the preview
 * surface, and some also rebuild the palette and inspector. `Update` must run each frame: it sizes
 * the columns, rebuilds the surface when the canvas size changes, and collects file-picker results
 * for pending imports. `Close` unregisters shortcuts and the history handler, then removes the
 * panel from its host.
 */
using GustUI;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static GustUI.Managers.InputManager;
namespace RalriTor
{
    /// <summary>
    /// Owns one editing session for one device. All edits go to a private clone of the layout, and
    /// the library only changes when `Save` writes another clone or `DeleteLayout` removes the
    /// entry.
    /// </summary>
    public class ModuleUiEditorView : IViewMenuContext
    {
        /// <summary>
        /// `Move` is chosen by a press on an element's body, `Resize` by a press in the selected
        /// element's corner handle, and release returns to `None`.
        /// </summary>
        private enum DragMode { None, Move, Resize }

        private const int HeaderTop = 0;
        /// <summary>
        /// The palette and inspector keep these fixed widths. `Layout` gives the canvas whatever
        /// width is left, but never less than 120.
        /// </summary>
        private const int PaletteWidth = 214;
        private const int InspectorWidth = 268;
        private const int Margin = 8;
        /// <summary>
        /// Used as the palette row stride, as the base of the inspector row stride (plus 2), and as
        /// the modal's bottom inset.
        /// </summary>
        private const int RowHeight = 24;

        private readonly WindowElement window;
        private readonly RalriTorGame game;
        private readonly Song song;
        private readonly Channel channel;
        private readonly ChainDevice device;
        private readonly EditHistory history;
        private readonly TVFont fontMain = StaticResources.Theme.UiFontSecondary;
        private readonly TVFont fontSmall = StaticResources.Theme.UiFontSmall;

        /// <summary>
        /// `modal` is set only when this view created its own window and that window still holds
        /// the panel. `hostWindow` is whichever window holds the panel now, and it follows
        /// rehosting.
        /// </summary>
        private ModalWindowElement modal, hostWindow;
        private FilledRectangleElement panel;
        /// <summary>
        /// The modal's close button only sets these flags. `Update` consumes `closeRequested` on
        /// the next frame, and `windowCloseRequested` tells `Close` to close the modal itself
        /// rather than just remove the panel from a host.
        /// </summary>
        private bool closeRequested, windowCloseRequested;
        private PanelChrome panelChrome;
        /// <summary>
        /// Set when the host reports the panel's content already removed, so `Close` does not call
        /// `CloseContent` on it a second time.
        /// </summary>
        private bool tabAlreadyRemoved;
        private FilledRectangleElement paletteColumn;
        private VerticalScrollElement paletteList;
        /// <summary>
        /// The three canvas layers stack by depth: the surface root at 0, the selection `chrome` at
        /// 100, and the transparent `shield` at 200. The shield sits on top and receives every
        /// canvas mouse event.
        /// </summary>
        private FilledRectangleElement canvasColumn, shield, chrome;
        private FilledRectangleElement inspectorColumn;
        private VerticalScrollElement inspectorList;
        private FruitPopupMenu popup;
        /// <summary>
        /// Rebuilt from scratch by `RebuildSurface` after almost every edit, so nothing keeps a
        /// reference to its controls across edits.
        /// </summary>
        private ModuleUiSurface surface;
        /// <summary>
        /// Null means the inspector shows panel-level settings. When set, it is one of
        /// `layout.Elements`, and `DeleteSelected` and `Revert` clear it.
        /// </summary>
        private UiElementSpec selected;
        private ModuleUiLayout layout = new ModuleUiLayout();
        private DragMode drag = DragMode.None;
        /// <summary>
        /// For `Move` this holds the offset from the element's top-left corner to the grab point.
        /// For `Resize` it holds the offset from the grab point to the bottom-right corner. Both
        /// are in layout units.
        /// </summary>
        private Vector2 dragGrab;
        /// <summary>
        /// `dirty` marks unsaved edits and blocks the preview button. `closed` is set by `Close` or
        /// when the constructor gives up, and `Update` and `OnHistoryChanged` check it.
        /// </summary>
        private bool dirty, closed;
        /// <summary>
        /// Receives the next imported image when `importPending` is set. Null here means the layout
        /// background.
        /// </summary>
        private UiElementSpec importTarget;
        /// <summary>
        /// These tell `Update` which kind of file-picker result to wait for. `Update` checks the
        /// theme flag first, so a pick goes to the theme import while that flag is set.
        /// </summary>
        private bool importPending, themeImportPending;
        private readonly List<KeyboardHook> hooks = new();
        /// <summary>
        /// `Update` compares against this so the surface is rebuilt only when the canvas column
        /// actually changes size.
        /// </summary>
        private Vector2 lastColumnSize = Vector2.Zero;
        /// <summary>
        /// Holds one binder per lane device id, built on demand by `LaneBinder` and cleared on each
        /// surface rebuild.
        /// </summary>
        private readonly Dictionary<Guid, Func<UiElementSpec, ModuleUiSurface.ControlBinding>> laneBinders = new();

        public ModuleUiEditorView(WindowElement window, RalriTorGame game,
                                  Guid channelId, Guid deviceId, ModalWindowElement host = null)
        {
            this.window = window;
            this.game = game;
            // `song` can be null, and then `channel` resolves to null through the null-conditional
            // lookups.
            song = SongRepository.Song;
            history = SongRepository.GetOrCreateHistory(song);
            channel = song?.Channels.Find(c => c.Id == channelId);
            device = ChainMath.DeviceById(channel?.Chain, deviceId);
            // If the channel or device is missing, construction stops here with `closed` set. The
            // panel and columns are never built, so `Update` returns early on its `canvasColumn ==
            // null` check.
            if (channel == null || device == null) { game.CloseModuleUiEditor(); closed = true; return; }

            // The editor works on a clone, so edits do not reach the library's object. With no
            // shown layout it starts a blank one named "<device name> UI", targeting the device's
            // resolved type id.
            ModuleUiLayout shown = ModuleUiLibrary.ShownLayoutFor(device);
            layout = shown?.Clone() ?? new ModuleUiLayout
            {
                Name = ModuleRegistry.DeviceDisplayName(device, song?.ModuleDefinitions) + " UI",
                TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            };

            Vector2 area = window.GetSize().AsXna;
            // The width is 92% of the window, capped at 1320, and the height is 78%, but at least
            // 460. A 1600×900 window gives 1320×702, and a 1000×500 window gives 920×460.
            var size = new Vector2(Math.Min(1320f, area.X * 0.92f), Math.Max(460f, area.Y * 0.78f));
            panel = new FilledRectangleElement(0, 0, (int)size.X, (int)size.Y,
                new TVFillSolidColor(new Color(13, 13, 17)), 0, null);
            // A dropped image is always imported into the image library. It is assigned to
            // `importTarget` only while an import started by `BeginImport` is pending.
            panel.AddTrait<FileDropTrait>().Set(TVFileDrop.For(FileDrops.ImageExtensions, drop =>
            {
                byte[] bytes = FileDrops.ReadBytes(drop);
                if (bytes != null) TakeImage(drop.Name, bytes, importPending);
            }));
            string title = "UI editor - " + ModuleRegistry.DeviceDisplayName(device, song?.ModuleDefinitions);
            // An explicit host wins. Otherwise the editor joins the open module panel's window as
            // a tab, and only with neither does it create a modal of its own.
            ModalWindowElement owner = host ?? game.OpenModulePanel?.Window;
            if (owner != null)
            {
                this.hostWindow = owner;
                // This new hook scope is handed to the host together with the tab.
                int scope = StaticResources.InputManager.PushHookScope();
                owner.AddTab(title, panel, rehost =>
                {
                    // A non-null rehost means the panel moved to another window, so the host
                    // reference and the tools drawer follow it. Null means the tab is gone, so
                    // `tabAlreadyRemoved` is set before closing to keep `Close` from removing it
                    // again.
                    if (rehost != null) { this.hostWindow = rehost; panelChrome?.Rehosted(rehost); }
                    else { tabAlreadyRemoved = true; game.CloseModuleUiEditor(); }
                }, scope, "module-ui-editor-modal");
            }
            else
            {
                modal = new ModalWindowElement(title, panel, null, null,
                    new TVVector(size.X, size.Y), false, true, closable: true,
                    minSize: new Vector2(560f, 320f));
                modal.ElementTrait<BackgroundFillTrait>().Set(
                    new TVFillSolidColor(new Color(13, 13, 17)));
                // Closing is deferred to `Update` instead of running inside the window's own close
                // handling.
                modal.OnCloseRequested = () => { closeRequested = true; windowCloseRequested = true; };
                ModalWindowElement own = modal;
                // Null means the content was removed, so `modal` is dropped and the editor closes
                // unless it is already closed. Otherwise `modal` is kept only if the content came
                // back to this same modal. When the panel moved elsewhere, `Close` goes through
                // `hostWindow.CloseContent` instead.
                modal.OnContentRehosted = rehost =>
                {
                    if (rehost == null) { tabAlreadyRemoved = true; modal = null;  if (!closed) game.CloseModuleUiEditor(); }
                    else { modal = ReferenceEquals(rehost, own) ? own : null; hostWindow = rehost; panelChrome?.Rehosted(rehost); }
                };
                modal.Tabable = true;
                modal.BottomInset = RowHeight;
                window.AddChild(modal, "module-ui-editor-modal");
                hostWindow = modal;
            }
            // Subscribed so undo/redo and other song edits refresh the preview. `Close` removes
            // the handler.
            if (history != null) history.Changed += OnHistoryChanged;

            // The order matters. `BuildToolbar` needs `hostWindow` already chosen, and the columns
            // must exist before the palette and inspector fill them. The surface itself is first
            // built by `Update`, once the canvas column is larger than 20×20.
            BuildToolbar();
            BuildColumns();
            RebuildPalette();
            RebuildInspector();

            // Every shortcut goes through `AddHook` so that `Close` can unregister it.
            AddHook(new KeyboardShortcut(Keys.F1), () => HelpModal.Show(StaticResources.RootWindow),
                "Show the controls for this screen, and the quick tips");
            AddHook(new KeyboardShortcut(Keys.Escape),
                () => this.game.CloseModuleUiEditor(), "Close the panel designer");
            AddHook(new KeyboardShortcut(Keys.Delete), DeleteSelected, "Delete the selected controls");
            AddHook(new KeyboardShortcut(Keys.S, KeyboardModifiers.Control),
                Save, "Save the panel layout");
        }

        public void Reveal() => ModalWindowElement.Reveal(panel);

        public ModalWindowElement Host => hostWindow;
        /// <summary>
        /// Both ids read as `Guid.Empty` when the constructor gave up for lack of a channel or
        /// device.
        /// </summary>
        public Guid ChannelId => channel?.Id ?? Guid.Empty;
        public Guid DeviceId => device?.Id ?? Guid.Empty;

        /// <summary>
        /// Zero, so every column starts at the panel's top edge.
        /// </summary>
        private static int HeaderHeight => 0;
        /// <summary>
        /// These are read from the theme each time they are used, so fills built from lambdas
        /// follow theme changes without a rebuild.
        /// </summary>
        private static Color ChromeFill => StaticResources.Theme.SurfaceHeader;
        private static Color ColumnFill => StaticResources.Theme.SurfaceBackdrop;
        private static Color TextColor => StaticResources.Theme.BodyText;
        private static Color DimText => StaticResources.Theme.SecondaryText;
        private static Color ButtonFill => StaticResources.Theme.SurfaceRaised;
        private static Color ButtonBorder => StaticResources.Theme.SurfaceBorder;
        private static Color SelectionColor => StaticResources.Theme.AccentSelection;
        private static Color HandleColor => StaticResources.Theme.AccentLiveAutomation;

        // ---- Toolbar -------------------------------------------------------


        private void BuildToolbar()
        {
            // The shared tools drawer, with the Panel menu folded into it.
            panelChrome = new PanelChrome(hostWindow, MenuSections(), "panel-tools");
            // `PanelChrome` is built on `hostWindow`, so this must run after the constructor has
            // picked the host.
            panelChrome.Button(UIFont.Icon(UIFont.Symbol.Save), "save", "Write this panel to the library (Ctrl+S)", Save);
            panelChrome.Button(UIFont.Icon(UIFont.Symbol.Undo), "revert", "Discard unsaved changes", Revert);
            panelChrome.Button(UIFont.Icon(UIFont.Symbol.View), "preview", "Show this device's panel", () =>
            {
                // The preview opens the device's saved panel, so it is refused while there are
                // unsaved edits.
                if (dirty) { StatusBar.ShowTransient("Save first — the preview shows the saved panel"); return; }
                game.OpenModuleUi(ChannelId, DeviceId);
            });
            panelChrome.Button(UIFont.Icon(UIFont.Symbol.Pictures), "import-image", "Import a PNG/JPG into the image library", () => BeginImport(null));
            panelChrome.Button(UIFont.Icon(UIFont.Symbol.Delete), "delete-panel", "Remove this device type's custom UI entirely", DeleteLayout);
        }

        // ---- Layout --------------------------------------------------------

        private void BuildColumns()
        {
            // Columns, lists and layers are created with placeholder sizes of 100. `Layout` sets
            // their real positions and sizes every frame.
            paletteColumn = new FilledRectangleElement(0, HeaderHeight, PaletteWidth, 100,
                new TVFillSolidColor(() => ColumnFill), 1, new Color(48, 48, 60));
            panel.AddChild(paletteColumn, "palette");
            var palTitle = MakeText("Palette", fontSmall, () => DimText, PaletteWidth);
            palTitle.ElementTrait<PositionTrait>().Set(new TVVector(Margin, 4));
            paletteColumn.AddChild(palTitle, "palette-title");
            paletteList = new VerticalScrollElement();
            // The list starts 24 pixels down, under the title, and `Layout` sizes it to the column
            // height minus 24.
            paletteList.ElementTrait<PositionTrait>().Set(new TVVector(0, 24));
            paletteList.ElementTrait<SizeTrait>().Set(new TVVector(PaletteWidth, 100));
            paletteColumn.AddChild(paletteList, "palette-list");

            canvasColumn = new FilledRectangleElement(PaletteWidth, HeaderHeight, 100, 100,
                new TVFillSolidColor(new Color(11, 11, 15)), 0, null);
            // Clip the canvas to its column so it can never reach the
            // palette or the inspector.
            canvasColumn.ClipChildren = true;
            panel.AddChild(canvasColumn, "canvas-column");
            // Holds only the selection outline and resize grip, which `PaintSelectionChrome`
            // repaints.
            chrome = new FilledRectangleElement(0, 0, 100, 100,
                new TVFillSolidColor(Color.Transparent), 0, null);
            chrome.Depth = 100;
            canvasColumn.AddChild(chrome, "selection-chrome");
            shield = new FilledRectangleElement(0, 0, 100, 100,
                new TVFillSolidColor(Color.Transparent), 0, null);
            shield.Depth = 200;
            canvasColumn.AddChild(shield, "input-shield");
            // Press selects an element or starts a drag, and holding the button moves or resizes
            // it. Release ends the drag and rebuilds the inspector, because the inspector's number
            // fields are not refreshed while dragging.
            shield.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(OnCanvasPress));
            shield.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(OnCanvasDrag));
            shield.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
            {
                if (drag != DragMode.None) { drag = DragMode.None; RebuildInspector(); }
            }));

            // The x position of 0 is a placeholder, and `Layout` moves the inspector to the right
            // of the canvas.
            inspectorColumn = new FilledRectangleElement(0, HeaderHeight, InspectorWidth, 100,
                new TVFillSolidColor(() => ColumnFill), 1, new Color(48, 48, 60));
            panel.AddChild(inspectorColumn, "inspector");
            var insTitle = MakeText("Inspector", fontSmall, () => DimText, InspectorWidth);
            insTitle.ElementTrait<PositionTrait>().Set(new TVVector(Margin, 4));
            inspectorColumn.AddChild(insTitle, "inspector-title");
            inspectorList = new VerticalScrollElement();
            inspectorList.ElementTrait<PositionTrait>().Set(new TVVector(0, 24));
            inspectorList.ElementTrait<SizeTrait>().Set(new TVVector(InspectorWidth, 100));
            inspectorColumn.AddChild(inspectorList, "inspector-list");
        }

        // ---- Palette -------------------------------------------------------

        private void RebuildPalette()
        {
            // The palette is rebuilt in full. It is called again after an add, a delete or a
            // revert, so the component lists and the element count in the last header stay
            // current.
            paletteList.ClearChildren();
            int y = 0;
            string lastGroup = null;
            // A header is emitted whenever the group changes from one port to the next. A blank
            // group is shown as "Device inputs", and every header after the first gets an extra
            // 6-pixel gap.
            foreach (ModuleUiBinding.PortEntry port in ModuleUiBinding.Ports(song, device))
            {
                if (!string.Equals(lastGroup, port.Group, StringComparison.Ordinal))
                {
                    lastGroup = port.Group;
                    y = PaletteHeader(string.IsNullOrWhiteSpace(lastGroup) ? "Device inputs" : lastGroup,
                        y == 0 ? y : y + 6);
                }
                // The per-iteration copy is what the placement lambda keeps, since it runs later
                // on mouse release.
                var captured = port;
                // A placed port becomes a control of the port's suggested kind, bound to its
                // component slot and parameter and captioned with the port label.
                y = PaletteEntry(port.Label, KindGlyph(port.SuggestedKind), y, canvasPoint =>
                {
                    var spec = ModuleUiMath.NewSpec(captured.SuggestedKind, canvasPoint.X, canvasPoint.Y);
                    spec.ComponentSlot = captured.ComponentSlot;
                    spec.ParamId = captured.ParamId;
                    spec.Label = captured.Label;
                    AddSpec(spec);
                });
            }
            // This section appears only when at least one component declares an editor kind.
            List<(string Name, UiElementKind Kind, string Slot)> editors = ComponentEditors();
            if (editors.Count > 0)
            {
                y = PaletteHeader("Component editors", y + 6);
                foreach ((string name, UiElementKind kind, string slot) in editors)
                {
                    var capturedKind = kind; var capturedSlot = slot;
                    y = PaletteEntry(name, "wave", y, p =>
                    {
                        var spec = ModuleUiMath.NewSpec(capturedKind, p.X, p.Y);
                        spec.ComponentSlot = capturedSlot;
                        spec.Width = 260f; spec.Height = 120f;
                        AddSpec(spec);
                    });
                }
            }
            y = PaletteHeader("Decoration", y + 6);
            y = PaletteEntry("Panel", "box", y, p => AddSpec(Decorate(UiElementKind.Panel, p, "Section")));
            y = PaletteEntry("Label", "text", y, p => AddSpec(Decorate(UiElementKind.Label, p, "Label")));
            y = PaletteEntry("Image", "img", y, p => AddSpec(Decorate(UiElementKind.Image, p, "")));
            // A device chain is bound to the slot key built for "fx.chain" index 0 and starts at
            // 190×240.
            y = PaletteEntry("Device chain", "box", y, p => { var spec = ModuleUiMath.NewSpec(UiElementKind.InsertChain, p.X, p.Y); spec.ComponentSlot = PresetMath.SlotKey("fx.chain", 0); spec.Width = 190; spec.Height = 240; AddSpec(spec); });
            y = PaletteEntry("Mod sources", "link", y, p => { var spec = ModuleUiMath.NewSpec(UiElementKind.ModSourceList, p.X, p.Y); spec.Width = 640f; spec.Height = 112f; AddSpec(spec); });
            // New page buttons share the group tag "tabs". Each one targets "page" followed by one
            // more than the number of groups in the layout, so with 2 groups it targets "page3".
            // Its caption starts equal to that target.
            y = PaletteEntry("Page button", "tab", y, p =>
            {
                var spec = ModuleUiMath.NewSpec(UiElementKind.PageButton, p.X, p.Y);
                spec.GroupId = "tabs";
                spec.TargetGroupId = "page" + (ModuleUiMath.AllGroups(layout).Count + 1);
                spec.Label = spec.TargetGroupId;
                AddSpec(spec);
            });
            y = PaletteHeader("Visualizations", y + 6);
            y = PaletteEntry("Wavetable display", "wave", y, p => AddSpec(Decorate(UiElementKind.WavetableDisplay, p, "")));
            y = PaletteEntry("Envelope graph", "env", y, p => AddSpec(Decorate(UiElementKind.SliderMultiEnvGraph, p, "")));
            y = PaletteEntry("XY pad", "xy", y, p => AddSpec(Decorate(UiElementKind.XYPad, p, "")));
            y = PaletteEntry("Mod matrix list", "list", y, p => AddSpec(Decorate(UiElementKind.ModMatrixList, p, "Mod matrix")));
            y = PaletteEntry("Sample picker", "smp", y, p => AddSpec(Decorate(UiElementKind.SampleSlotPicker, p, "")));
            y = PaletteEntry("Sample name", "smp", y, p => AddSpec(Decorate(UiElementKind.SampleNameDisplay, p, "")));
            y = BuildMeterPalette(y);
            // Only the header is added here, so its returned y is not needed.
            PaletteHeader($"Elements ({layout.Elements.Count})", y + 6);
        }

        /// <summary>
        /// The meter family: level meters, transfer curves, step editors and
        /// the analysers.
        /// </summary>
        private int BuildMeterPalette(int y)
        {
            y = PaletteHeader("Meters and displays", y + 6);
            // The device-level meter reads the device tap, and starts as a horizontal strip of
            // 108×16.
            y = PaletteEntry("Level in / out", "mtr", y, p =>
            {
                var spec = ModuleUiMath.NewSpec(UiElementKind.Meter, p.X, p.Y);
                spec.TapSource = "device"; spec.Width = 108f; spec.Height = 16f;
                AddSpec(spec);
            });
            // The list is built once per palette rebuild. The "Every meter" lambda sizes from this
            // same list.
            List<(string Name, string Slot, ModuleInstance)> metered = MeteredComponents();
            foreach ((string name, string slot, _) in metered)
            {
                var captured = slot;
                y = PaletteEntry($"{name} meter", "mtr", y, p =>
                {
                    var spec = ModuleUiMath.NewSpec(UiElementKind.Meter, p.X, p.Y);
                    spec.ComponentSlot = captured; spec.Width = 16f; spec.Height = 120f;
                    AddSpec(spec);
                });
            }
            // This entry appears only with two or more metered components. It is 16 pixels wide
            // per meter, so 3 meters give 48, and it leaves the slot and tap as `NewSpec` made
            // them.
            if (metered.Count > 1)
                y = PaletteEntry("Every meter", "mtr", y, p =>
                {
                    var spec = ModuleUiMath.NewSpec(UiElementKind.Meter, p.X, p.Y);
                    spec.Width = 16 * metered.Count; spec.Height = 120f;
                    AddSpec(spec);
                });
            // A transfer curve per component that can draw one.
            foreach ((string name, string slot, TransferCurveMode mode) in CurveComponents())
            {
                // A curve's law comes from `CurveComponents`: waveshaper components get `Shape`,
                // and the other qualifying components get `Compressor`.
                var capturedSlot = slot; var capturedMode = mode;
                y = PaletteEntry($"{name} curve", "crv", y, p =>
                {
                    var spec = ModuleUiMath.NewSpec(UiElementKind.TransferCurve, p.X, p.Y);
                    spec.ComponentSlot = capturedSlot; spec.TransferMode = capturedMode;
                    spec.Width = 180f; spec.Height = 180f;
                    AddSpec(spec);
                });
            }
            // A step editor per component that has a step pattern.
            if (device != null)
                foreach ((Guid id, string slot) in PresetMath.ComponentSlots(device.Components))
                {
                    // Only components for which `StepPatterns.For` returns a pattern get a
                    // step-editor entry.
                    ModuleInstance c = device.Components.Find(c => c.Id == id);
                    if (c != null && StepPatterns.For(c.ModuleTypeId) != null)
                    {
                        var captured = slot;
                        y = PaletteEntry($"{ComponentName(c)} steps", "stp", y, p =>
                        {
                            var spec = ModuleUiMath.NewSpec(UiElementKind.StepSequencer, p.X, p.Y);
                            spec.ComponentSlot = captured; spec.Width = 480f; spec.Height = 140f;
                            AddSpec(spec);
                        });
                    }
                }
            // The analyser and oscilloscope both start by listening to the device tap.
            y = PaletteEntry("Analyser", "fft", y, p =>
            {
                var spec = ModuleUiMath.NewSpec(UiElementKind.Spectrogram, p.X, p.Y);
                spec.TapSource = "device"; spec.Width = 320f; spec.Height = 120f;
                AddSpec(spec);
            });
            y = PaletteEntry("Oscilloscope", "osc", y, p =>
            {
                var spec = ModuleUiMath.NewSpec(UiElementKind.Oscilloscope, p.X, p.Y);
                spec.TapSource = "device"; spec.Width = 240f; spec.Height = 120f;
                AddSpec(spec);
            });
            return y;
        }

        /// <summary>
        /// Lists components whose registry descriptor declares at least one meter and that have a
        /// slot key, in the order of `device.Components`. It is empty with no device.
        /// </summary>
        private List<(string Name, string Slot, ModuleInstance Component)> MeteredComponents()
        {
            var result = new List<(string, string, ModuleInstance)>();
            if (device == null) return result;
            Dictionary<Guid, string> slots = PresetMath.ComponentSlots(device.Components);
            foreach (ModuleInstance c in device.Components)
            {
                ModuleDescriptor d = ModuleRegistry.Find(c, song?.ModuleDefinitions);
                if (d != null && d.Meters.Length > 0 && slots.TryGetValue(c.Id, out string slot))
                    result.Add((ComponentName(c), slot, c));
            }
            return result;
        }

        /// <summary>
        /// The components a transfer curve can be drawn for: the shaping
        /// stages, and <c>.dot</c>-metered stages.
        /// </summary>
        private List<(string Name, string Slot, TransferCurveMode Mode)> CurveComponents()
        {
            // Each component gives at most one entry. A registered transfer shape gives `Shape`.
            // Otherwise, dot meters that report a non-null self entry give `Compressor`.
            // Components without a slot key are skipped.
            var result = new List<(string, string, TransferCurveMode)>();
            if (device == null) return result;
            Dictionary<Guid, string> slots = PresetMath.ComponentSlots(device.Components);
            foreach (ModuleInstance c in device.Components)
            {
                if (!slots.TryGetValue(c.Id, out string slot)) continue;
                if (TransferShapes.TryGet(c.ModuleTypeId, out _))
                    result.Add((ComponentName(c), slot, TransferCurveMode.Shape));
                else if (TransferCurveBinding.TryDotMeters(c, out _, out string self) && self != null)
                    result.Add((ComponentName(c), slot, TransferCurveMode.Compressor));
            }
            return result;
        }

        /// <summary>
        /// The user-given name wins unless it is blank, and then the registry label is used.
        /// </summary>
        private string ComponentName(ModuleInstance component)
        {
            return string.IsNullOrWhiteSpace(component.Name)
                ? ModuleRegistry.ComponentLabel(component, song?.ModuleDefinitions) : component.Name;
        }

        /// <summary>
        /// The slot's own name when it resolves to a component, else the slot
        /// spelled out, else (when empty) whatever <paramref name="empty"/>
        /// says.
        /// </summary>
        private string SlotName(string slot, string empty)
        {
            // For example, a slot that resolves to a component named "Filter" gives "Filter", an
            // unresolved slot "x.1" gives "x.1", and an empty slot gives the caller's fallback
            // text.
            if (string.IsNullOrEmpty(slot)) return empty;
            var component = device == null ? null : ModuleUiMath.ResolveComponent(device, slot);
            return component != null ? ComponentName(component) : slot;
        }

        // ---- Inspector rows: displays ---------------------------------------

        private int BuildDisplayInspector(int y, UiElementSpec spec)
        {
            // Only meters, analysers, oscilloscopes and transfer curves get extra rows. Every
            // other kind returns `y` unchanged.
            switch (spec.Kind)
            {
                case UiElementKind.Meter:
                {
                    // The menu starts with three fixed readings, then one item per metered
                    // component. The accept mark is shown on the item whose slot and tap both
                    // match the spec.
                    y = ChoiceRow("Reads", MeterReadsName(spec), y, () =>
                    {
                        var items = new List<MenuItemModel>
                        {
                            MeterItem(spec, "Level in / out", "", "device"),
                            MeterItem(spec, "Level in", "", "device-input"),
                            MeterItem(spec, "Every declared meter", "", ""),
                        };
                        foreach ((string name, string slot, _) in MeteredComponents())
                        {
                            var captured = slot;
                            items.Add(MeterItem(spec, name, captured, ""));
                        }
                        OpenPopup(items);
                    });
                    break;
                }
                case UiElementKind.Spectrogram:
                case UiElementKind.Oscilloscope:
                    // Besides the master (empty tap), the device output and the device input, the
                    // menu lists every component whose descriptor has an audio-rate output port,
                    // keyed by its slot.
                    y = ChoiceRow("Listens to", TapSourceName(spec.TapSource), y, () =>
                    {
                        var items = new List<MenuItemModel>
                        {
                            TapItem(spec, "The master", ""),
                            TapItem(spec, "This device", "device"),
                            TapItem(spec, "What this device is fed", "device-input"),
                        };
                        // Components with audio outputs of their own.
                        if (device != null)
                            foreach ((Guid id, string slot) in PresetMath.ComponentSlots(device.Components))
                            {
                                ModuleInstance c = device.Components.Find(c => c.Id == id);
                                ModuleDescriptor d = c == null
                                    ? null : ModuleRegistry.Find(c, song?.ModuleDefinitions);
                                if (d != null && d.Ports.Any(p => p.Direction == PortDirection.Output
                                    && p.Rate == PortRate.Audio))
                                    items.Add(TapItem(spec, ComponentName(c), slot));
                            }
                        OpenPopup(items);
                    });
                    break;
                case UiElementKind.TransferCurve:
                {
                    // The menu lists every value of `TransferCurveMode`. Picking one rebuilds the
                    // inspector, so the role rows below follow the new law.
                    y = ChoiceRow("Law", CurveModeName(spec.TransferMode), y, () =>
                    {
                        var items = new List<MenuItemModel>();
                        foreach (TransferCurveMode mode in Enum.GetValues<TransferCurveMode>())
                        {
                            var captured = mode;
                            items.Add(new MenuItemModel
                            {
                                Text = CurveModeName(mode),
                                Icon = mode == spec.TransferMode ? UIFont.Icon(UIFont.Symbol.Accept) : null,
                                Action = _ => { ClosePopup(); spec.TransferMode = captured; Touch(); RebuildInspector(); },
                            });
                        }
                        OpenPopup(items);
                    });
                    // Only components that are not control types can be chosen as the curve's
                    // source.
                    y = ChoiceRow("Reads", SlotName(spec.ComponentSlot, "(nothing)"), y, () =>
                    {
                        var items = new List<MenuItemModel>();
                        if (device != null)
                            foreach ((Guid id, string slot) in PresetMath.ComponentSlots(device.Components))
                            {
                                ModuleInstance c = device.Components.Find(c => c.Id == id);
                                if (c != null && !StackMath.IsControlType(c.ModuleTypeId))
                                    items.Add(SlotItem(spec, ComponentName(c), slot));
                            }
                        OpenPopup(items);
                    });
                    // One row per role the law takes.
                    foreach (string role in TransferCurveMath.RolesFor(spec.TransferMode))
                    {
                        var row = role;
                        y = ChoiceRow(RoleName(role), RoleTargetText(spec, role), y,
                            () => OpenRolePicker(spec, row));
                    }
                    break;
                }
                default:
                    break;
            }
            return y;
        }

        /// <summary>
        /// Picking this item changes only `ComponentSlot` and leaves the tap untouched.
        /// </summary>
        private MenuItemModel SlotItem(UiElementSpec spec, string text, string slot)
        {
            return new MenuItemModel
            {
                Text = text,
                Icon = string.Equals(spec.ComponentSlot, slot, StringComparison.Ordinal)
                    ? UIFont.Icon(UIFont.Symbol.Accept) : null,
                Action = _ => { ClosePopup(); spec.ComponentSlot = slot; Touch(); RebuildInspector(); },
            };
        }

        /// <summary>
        /// For example, tap "device" shows "Level in / out". An empty tap with an empty slot shows
        /// "Every declared meter". An empty tap with a resolvable slot shows that component's name,
        /// and any other tap shows "Level of" followed by its resolved name.
        /// </summary>
        private string MeterReadsName(UiElementSpec spec)
        {
            return spec.TapSource switch
            {
                "device" => "Level in / out",
                "device-input" => "Level in",
                "" => SlotName(spec.ComponentSlot, "Every declared meter"),
                _ => "Level of " + SlotName(spec.TapSource, spec.TapSource),
            };
        }

        /// <summary>
        /// Both fields are written together. Choosing a component sets the tap to "", and choosing
        /// a device reading sets the slot to "", so only one source is ever active.
        /// </summary>
        private MenuItemModel MeterItem(UiElementSpec spec, string text, string slot, string tap)
        {
            return new MenuItemModel
            {
                Text = text,
                Icon = string.Equals(spec.ComponentSlot, slot, StringComparison.Ordinal)
                    && string.Equals(spec.TapSource, tap, StringComparison.Ordinal)
                    ? UIFont.Icon(UIFont.Symbol.Accept) : null,
                Action = _ =>
                {
                    ClosePopup();
                    spec.ComponentSlot = slot; spec.TapSource = tap;
                    Touch(); RebuildInspector();
                },
            };
        }

        /// <summary>
        /// Picking this item changes only `TapSource`.
        /// </summary>
        private MenuItemModel TapItem(UiElementSpec spec, string text, string source)
        {
            return new MenuItemModel
            {
                Text = text,
                Icon = string.Equals(spec.TapSource, source, StringComparison.Ordinal)
                    ? UIFont.Icon(UIFont.Symbol.Accept) : null,
                Action = _ => { ClosePopup(); spec.TapSource = source; Touch(); RebuildInspector(); },
            };
        }

        /// <summary>
        /// An empty source means the master, and unknown sources are resolved as component slots.
        /// </summary>
        private string TapSourceName(string source)
        {
            return source switch
            {
                "" => "The master",
                "device" => "This device",
                "device-input" => "What this device is fed",
                _ => SlotName(source, source),
            };
        }

        /// <summary>
        /// `Threshold` is shown as "Gate" while `Gate` is shown as "Gate / expander". Unlisted
        /// values fall back to the enum name.
        /// </summary>
        private static string CurveModeName(TransferCurveMode mode) => mode switch
        {
            TransferCurveMode.Compressor => "Compressor",
            TransferCurveMode.Limiter => "Limiter",
            TransferCurveMode.Gate => "Gate / expander",
            TransferCurveMode.Both => "Upward and downward",
            TransferCurveMode.Shape => "Waveshaper",
            TransferCurveMode.Threshold => "Gate",
            _ => mode.ToString(),
        };

        /// <summary>
        /// Unknown roles are shown as their raw id.
        /// </summary>
        private static string RoleName(string role) => role switch
        {
            "threshold" => "Threshold",
            "ratio" => "Ratio",
            "knee" => "Knee",
            "range" => "Range",
            "lowThreshold" => "Low threshold",
            "lowRatio" => "Low ratio",
            "drive" => "Drive",
            "shape" => "Shape",
            "bias" => "Bias",
            "tolerance" => "Tolerance",
            _ => role,
        };

        /// <summary>
        /// With no explicit target, the text is "(its own)" when `TransferCurveBinding.TryPlace`
        /// finds a placement on the device, else "(default)". With one, it is the matching port's
        /// label, or "slot . param" when no port matches.
        /// </summary>
        private string RoleTargetText(UiElementSpec spec, string role)
        {
            UiTarget t = ModuleUiMath.TargetFor(spec, role);
            if (t == null)
            {
                return TransferCurveBinding.TryPlace(device, spec, role, out _)
                    ? "(its own)" : "(default)";
            }
            foreach (ModuleUiBinding.PortEntry port in ModuleUiBinding.Ports(song, device))
                if (string.Equals(port.ComponentSlot, t.ComponentSlot, StringComparison.Ordinal)
                    && string.Equals(port.ParamId, t.ParamId, StringComparison.Ordinal))
                    return port.Label;
            return t.ComponentSlot + " . " + t.ParamId;
        }

        /// <summary>
        /// The first item removes the explicit target so the role falls back. Each port after it is
        /// offered as a target.
        /// </summary>
        private void OpenRolePicker(UiElementSpec spec, string role)
        {
            var items = new List<MenuItemModel>
            {
                new MenuItemModel
                {
                    Text = "(its own, or the default)",
                    Action = _ => SetRoleTarget(spec, role, null, null),
                },
            };
            foreach (ModuleUiBinding.PortEntry port in ModuleUiBinding.Ports(song, device))
            {
                // Captured per item: the row lambda closes over its own copy.
                ModuleUiBinding.PortEntry p = port;
                items.Add(new MenuItemModel
                {
                    // Group-prefixed when the entry has a group of its own,
                    // as the target picker does.
                    Text = string.IsNullOrEmpty(port.Group) || string.Equals(port.Group, port.Label, StringComparison.Ordinal)
                        ? port.Label : port.Group + " — " + port.Label,
                    Action = _ => SetRoleTarget(spec, role, p.ComponentSlot, p.ParamId),
                });
            }
            OpenPopup(items);
        }

        /// <summary>
        /// Every existing target for the role is removed first, so at most one remains. A new
        /// target is added only when both the slot and the parameter are non-null, which makes the
        /// fallback item a pure removal.
        /// </summary>
        private void SetRoleTarget(UiElementSpec spec, string role, string slot, string paramId)
        {
            ClosePopup();
            spec.Targets.RemoveAll(t => string.Equals(t.Role, role, StringComparison.Ordinal));
            if (slot != null && paramId != null)
                spec.Targets.Add(new UiTarget { Role = role, ComponentSlot = slot, ParamId = paramId });
            Touch();
            RebuildInspector();
        }

        /// <summary>The component editors this device can be given a face for.</summary>
        private List<(string Name, UiElementKind Kind, string Slot)> ComponentEditors()
        {
            var result = new List<(string, UiElementKind, string)>();
            if (device == null) return result;
            Dictionary<Guid, string> slots = PresetMath.ComponentSlots(device.Components);
            foreach (ModuleInstance c in device.Components)
            {
                if (ModuleRegistry.Find(c, song?.ModuleDefinitions)?.EditorKind is UiElementKind kind
                    && slots.TryGetValue(c.Id, out string slot))
                    result.Add(((string.IsNullOrWhiteSpace(c.Name)
                        ? ModuleRegistry.ComponentLabel(c, song?.ModuleDefinitions) : c.Name) + " editor", kind, slot));
            }
            return result;
        }

        /// <summary>
        /// An empty label keeps whatever caption `NewSpec` gave the spec.
        /// </summary>
        private UiElementSpec Decorate(UiElementKind kind, Vector2 point, string label)
        {
            var spec = ModuleUiMath.NewSpec(kind, point.X, point.Y);
            if (!string.IsNullOrEmpty(label)) spec.Label = label;
            return spec;
        }

        /// <summary>
        /// This is passed to the surface as the sample-slot namer. Indexes outside the song's wave
        /// bank give "(empty)", and a blank entry name gives "(unnamed)".
        /// </summary>
        private string SlotName(int slot)
        {
            List<WaveBankEntry> entries = song?.WaveBank?.Entries;
            if (entries == null || slot < 0 || slot >= entries.Count) return "(empty)";
            return string.IsNullOrWhiteSpace(entries[slot].Name) ? "(unnamed)" : entries[slot].Name;
        }

        /// <summary>
        /// Returns null when the spec's slot does not resolve to a component, and otherwise the
        /// span computed from the device's components and wires.
        /// </summary>
        private (float Start, float End)? SlotSpan(UiElementSpec spec)
        {
            ModuleInstance component = ModuleUiMath.ResolveComponent(device, spec.ComponentSlot);
            if (component == null || device == null) return null;
            return SampleSlotMath.SlotSpan(component, device.Components, device.Wires);
        }

        /// <summary>
        /// These short glyphs fill the 34-pixel kind column of palette rows, and any other kind
        /// shows as "dial".
        /// </summary>
        private static string KindGlyph(UiElementKind kind)
        {
            return kind switch
            {
                UiElementKind.Switch => "sw",
                UiElementKind.Fader => "fad",
                UiElementKind.SampleSlotPicker or UiElementKind.SampleNameDisplay => "smp",
                _ => "dial",
            };
        }

        /// <summary>
        /// The child key includes `y`, so headers with the same text stay distinct.
        /// </summary>
        private int PaletteHeader(string text, int y)
        {
            var label = MakeText(text, fontSmall, new Color(120, 150, 200), PaletteWidth - 12);
            label.ElementTrait<PositionTrait>().Set(new TVVector(Margin, y + 4));
            paletteList.AddChild(label, "hdr-" + text + "-" + y);
            return y + 22;
        }

        /// <summary>
        /// Each row advances y by 24 while the row is 22 tall, leaving a 2-pixel gap.
        /// </summary>
        private int PaletteEntry(string label, string glyph, int y, Action<Vector2> place)
        {
            var row = new FilledRectangleElement(4, y, PaletteWidth - 12, 22,
                new TVFillSolidColor(new Color(30, 30, 38)), 1, new Color(52, 52, 66));
            paletteList.AddChild(row, "port-" + label + "-" + y);
            var glyphText = MakeText(glyph, fontSmall, new Color(120, 200, 255), 34f);
            glyphText.ElementTrait<PositionTrait>().Set(new TVVector(4, 1));
            row.AddChild(glyphText, "kind");
            var text = MakeText(label, fontSmall, () => TextColor, PaletteWidth - 52f);
            text.ElementTrait<PositionTrait>().Set(new TVVector(40, 1));
            row.AddChild(text, "label");
            // Capturing the pointer on press sends the release to this row even when the pointer
            // is let go over the canvas. That is what makes dragging a palette row onto the canvas
            // work.
            row.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => row.CapturePointer()));
            row.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(args =>
            {
                var screen = new Vector2(args.MouseState.X, args.MouseState.Y);
                // A release over the canvas places the element at that point in layout units.
                // Anywhere else, it goes near the layout centre: for an 800×400 layout that is
                // (360, 160).
                Vector2 drop = OverCanvas(screen) ? ToCanvas(screen) : new Vector2(layout.Width / 2f - 40f, layout.Height / 2f - 40f);
                place(drop);
            }));
            TooltipElement.Attach(row, "Drag onto the canvas to place \"" + label + "\"");
            return y + RowHeight;
        }

        private void AddSpec(UiElementSpec spec)
        {
            // The new element goes through `MoveTo` with its own coordinates, the same move call a
            // drag uses. It is then selected, so the inspector opens on it.
            ModuleUiMath.MoveTo(spec, layout, spec.X, spec.Y);
            layout.Elements.Add(spec);
            selected = spec;
            dirty = true;
            RebuildSurface();
            RebuildPalette();
            RebuildInspector();
            StatusBar.ShowTransient("Placed " + spec.Kind + " — drag to move, corner handle resizes");
        }

        // ---- Canvas --------------------------------------------------------

        /// <summary>
        /// Rebuild the runtime surface for the current layout. Bindings are
        /// resolved from the live graph every time, so the panel can never
        /// point at a slot that no longer exists.
        /// </summary>
        private void RebuildSurface()
        {
            // The old surface is closed and the lane binder cache cleared before a new surface is
            // built. Below 20 pixels in either dimension no new surface is built.
            surface?.Close();
            laneBinders.Clear();
            Vector2 area = canvasColumn.GetSize().AsXna;
            if (area.X < 20 || area.Y < 20) return;
            // The designer's own surface is built unarmed.
            surface = new ModuleUiSurface(canvasColumn, layout, false)
            {
                Binder = ModuleUiBinding.Binder(song, channel, device, history),
                DeviceProvider = () => device,
                ItemBinder = (lane, itemSpec) => LaneBinder(lane)(itemSpec),
                Definitions = () => song?.ModuleDefinitions,
                WaveBankProvider = () => SongRepository.Renderer?.GraphServices.WaveBank,
                SampleSlotName = SlotName,
                SampleSlotSpan = SlotSpan,
            };
            // The surface is laid out inside a `Margin` inset, with the size kept at least 1 in
            // each dimension.
            surface.Build(new Vector2(Margin, Margin),
                          new Vector2(Math.Max(1f, area.X - Margin * 2), Math.Max(1f, area.Y - Margin * 2)));
            // Depth 0 keeps the built controls under the selection chrome (100) and the input
            // shield (200).
            surface.Root.Depth = 0;
            // The chrome is repainted after every build because each build can change the
            // surface's origin and scale.
            PaintSelectionChrome();
        }

        private void PaintSelectionChrome()
        {
            // The loop runs over a copy, since killing children changes the collection being
            // walked. With no selection, only an outline around the whole layout is drawn.
            foreach (var child in new List<Element>(chrome.Children.Items)) child.Kill();
            if (surface == null) return;
            float scale = surface.Scale;
            if (selected == null)
            {
                var outline = new FilledRectangleElement((int)surface.Origin.X - 1, (int)surface.Origin.Y - 1,
                    (int)(layout.Width * scale) + 2, (int)(layout.Height * scale) + 2,
                    new TVFillSolidColor(Color.Transparent), 1, () => SelectionColor);
                chrome.AddChild(outline, "outline");
                return;
            }
            // Layout units map to screen pixels as origin plus position times scale. At scale 0.5
            // with origin (8,8), an element at (100,40) sized 200×80 gives sx=58, sy=28, sw=100
            // and sh=40.
            int sx = (int)(surface.Origin.X + selected.X * scale);
            int sy = (int)(surface.Origin.Y + selected.Y * scale);
            int sw = Math.Max(2, (int)(selected.Width * scale));
            int sh = Math.Max(2, (int)(selected.Height * scale));
            var rect = new FilledRectangleElement(sx - 1, sy - 1, sw + 2, sh + 2,
                new TVFillSolidColor(Color.Transparent), 1, () => SelectionColor);
            chrome.AddChild(rect, "outline");
            // The grip never drops below 8 pixels. At scale 0.5 it is max(8, 6) = 8, drawn flush
            // with the element's bottom-right corner.
            int handle = (int)Math.Max(8f, 12f * scale);
            var grip = new FilledRectangleElement(sx + sw - handle, sy + sh - handle, handle, handle,
                new TVFillSolidColor(() => HandleColor), 1, Color.Black);
            chrome.AddChild(grip, "handle");
        }

        private bool OverCanvas(Vector2 screen)
        {
            // The bounds are inclusive on all four edges, in screen coordinates.
            Vector2 o = canvasColumn.GetActualXnaPosition();
            Vector2 s = canvasColumn.GetSize().AsXna;
            return screen.X >= o.X && screen.X <= o.X + s.X && screen.Y >= o.Y && screen.Y <= o.Y + s.Y;
        }

        private Vector2 ToCanvas(Vector2 screen)
        {
            // This inverts the mapping in `PaintSelectionChrome`. With the column at (214,0),
            // origin (8,8) and scale 0.5, screen (272,28) maps to (100,40). A non-positive scale
            // is treated as 1, so it never divides by zero.
            if (surface == null) return Vector2.Zero;
            Vector2 o = canvasColumn.GetActualXnaPosition() + surface.Origin;
            float scale = surface.Scale <= 0f ? 1f : surface.Scale;
            return new Vector2((screen.X - o.X) / scale, (screen.Y - o.Y) / scale);
        }

        private void OnCanvasPress(ClickEventArgs args)
        {
            if (surface == null) return;
            shield.CapturePointer();
            Vector2 point = ToCanvas(new Vector2(args.MouseState.X, args.MouseState.Y));
            // The handle is tested before hit-testing, so the selected element's grip wins even
            // where another element lies on top of it.
            if (selected != null && InHandle(selected, point))
            {
                drag = DragMode.Resize;
                dragGrab = new Vector2(selected.X + selected.Width - point.X, selected.Y + selected.Height - point.Y);
                return;
            }
            // Elements in `surface.Hidden` are passed to the hit test, and a press on empty canvas
            // clears the selection and shows the panel inspector.
            UiElementSpec hit = ModuleUiMath.HitTest(layout, point.X, point.Y, surface.Hidden);
            if (hit == null)
            {
                selected = null;
                drag = DragMode.None;
                PaintSelectionChrome();
                RebuildInspector();
                return;
            }
            selected = hit;
            drag = DragMode.Move;
            dragGrab = new Vector2(point.X - hit.X, point.Y - hit.Y);
            PaintSelectionChrome();
            RebuildInspector();
        }

        private void OnCanvasDrag(ClickEventArgs args)
        {
            if (drag == DragMode.None || selected == null || surface == null) return;
            Vector2 point = ToCanvas(new Vector2(args.MouseState.X, args.MouseState.Y));
            // A move keeps the grab offset, so the element does not jump to the pointer. For a
            // resize, width = pointer + offset − X: an element at X=100, grabbed at 295 on a
            // 200-wide element (offset 5) and dragged to 345, becomes 250 wide.
            if (drag == DragMode.Move)
                ModuleUiMath.MoveTo(selected, layout, point.X - dragGrab.X, point.Y - dragGrab.Y);
            else
                ModuleUiMath.ResizeTo(selected, layout, point.X + dragGrab.X - selected.X,
                                                        point.Y + dragGrab.Y - selected.Y);
            dirty = true;
            // The surface is rebuilt on every held-down event, but the inspector only on release.
            RebuildSurface();
        }

        private static bool InHandle(UiElementSpec spec, Vector2 point)
        {
            // The hit zone reaches 12 layout units inside the bottom-right corner and 2 outside.
            // For an element at X=100 that is 200 wide, X must be between 288 and 302.
            const float H = 12f;
            return point.X >= spec.X + spec.Width - H && point.X <= spec.X + spec.Width + 2
                && point.Y >= spec.Y + spec.Height - H && point.Y <= spec.Y + spec.Height + 2;
        }

        // ---- Inspector -----------------------------------------------------

        private void RebuildInspector()
        {
            inspectorList.ClearChildren();
            int y = 0;
            // Nothing selected gives panel settings, and otherwise the selected element's rows.
            // Each builder returns the y below its last row.
            y = selected == null ? BuildPanelInspector(y) : BuildElementInspector(y, selected);
        }

        private int BuildPanelInspector(int y)
        {
            y = Section("Panel", y);
            // The name is committed on every keystroke, without rebuilding the surface.
            y = TextRow("Name", layout.Name, y, v => { layout.Name = v; dirty = true; });
            // An embedded theme, when present, heads the list. Picking it only closes the menu.
            y = ChoiceRow("Theme", ModuleUiThemes.For(layout).Name, y, () =>
            {
                // The embedded theme heads the list while one is attached;
                // the rest are the shelf's.
                var items = new List<MenuItemModel>();
                ModuleUiTheme embedded = layout.EmbeddedTheme;
                if (embedded != null) items.Add(new MenuItemModel
                {
                    Text = embedded.Name + "  —  imported, embedded in this panel",
                    Action = _ => ClosePopup(),
                });
                foreach (ModuleUiTheme theme in ModuleUiThemes.All)
                {
                    var captured = theme;
                    items.Add(new MenuItemModel
                    {
                        Text = theme.Name + "  —  " + theme.Description,
                        Action = _ => { ClosePopup(); ApplyTheme(captured); },
                    });
                }
                OpenPopup(items);
            });
            // Typed sizes are truncated to integers and clamped, so 250.7 becomes 250, 3000
            // becomes 2400, and a height of 100 becomes 160.
            y = NumberRow("Width", layout.Width, y, v => { layout.Width = Math.Clamp((int)v, 200, 2400); dirty = true; RebuildSurface(); });
            y = NumberRow("Height", layout.Height, y, v => { layout.Height = Math.Clamp((int)v, 160, 1600); dirty = true; RebuildSurface(); });
            y = ColourRow("Back colour", layout.BackgroundColor, y, v => { layout.BackgroundColor = v; dirty = true; RebuildSurface(); });
            y = ColourRow("Back colour 2", layout.BackgroundColor2, y, v => { layout.BackgroundColor2 = v; dirty = true; RebuildSurface(); });
            y = ButtonRow("Import theme...", y, BeginThemeImport);
            y = ButtonRow("Export theme...", y, ExportTheme);
            y = ButtonRow("Background image...", y, () => OpenImagePicker(null));
            y = ButtonRow("Import image...", y, () => BeginImport(null));
            y = Section("Selection", y + 4);
            y = Note("Applying a theme clears this panel's colours so the theme's can show. Revert undoes it until you save.", y);
            y = Note("Click an element on the canvas to edit it. Drag a palette entry onto the canvas to add one.", y);
            return y;
        }

        private void ApplyTheme(ModuleUiTheme theme)
        {
            // The default theme is stored as an empty id. The panel's and elements' colours are
            // cleared so the theme's colours show, but image assignments are left alone.
            layout.EmbeddedTheme = null;
            layout.ThemeId = theme.IsDefault ? "" : theme.Id;
            layout.BackgroundColor = "";
            layout.BackgroundColor2 = "";
            foreach (UiElementSpec element in layout.Elements) { element.AccentColor = ""; element.FillColor = ""; }
            dirty = true;
            RebuildSurface();
            RebuildInspector();
        }

        /// <summary>
        /// Open the picker for a .ezuitheme package.
        /// </summary>
        private void BeginThemeImport()
        {
            // Only the theme flag is set here. `Update` checks this flag before the image one, so
            // the next pick is read as a theme package.
            themeImportPending = true;
            FilePicker.Open(".ezuitheme");
            StatusBar.ShowTransient("Pick a .ezuitheme theme package");
        }

        /// <summary>
        /// Attach an imported theme <i>to this panel</i>; nothing changes on
        /// disk until this panel is saved.
        /// </summary>
        private void EmbedTheme(ModuleUiTheme theme)
        {
            // Works like `ApplyTheme`, except the theme object is kept inside the layout and the
            // theme id is cleared. Until `Save`, the import exists only in this editor's clone.
            layout.EmbeddedTheme = theme;
            layout.ThemeId = "";
            layout.BackgroundColor = ""; layout.BackgroundColor2 = "";
            foreach (UiElementSpec element in layout.Elements) { element.AccentColor = ""; element.FillColor = ""; }
            dirty = true;
            RebuildSurface();
            RebuildInspector();
        }

        private void ExportTheme()
        {
            // Exports the theme currently in effect for the layout. An error is kept as a problem
            // toast, and a null path with no error shows no message.
            ModuleUiTheme theme = ModuleUiThemes.For(layout);
            SaveOutcome outcome = SaveFilePicker.Save(
                ModuleUiThemePackage.FileNameFor(theme), ModuleUiThemePackage.Write(theme, ""), "selbevex UI theme");
            if (outcome.Error != null) Toasts.Keep("Could not export the theme: " + outcome.Error, ToastKind.Problem);
            else if (outcome.Path != null) StatusBar.ShowTransient("Exported \"" + theme.Name + "\"");
        }

        private int BuildElementInspector(int y, UiElementSpec spec)
        {
            y = Section(spec.Kind.ToString(), y);
            // Changing the kind rewrites only `Kind`, so position, size, bindings and colours
            // carry over to the new kind.
            y = ChoiceRow("Kind", spec.Kind.ToString(), y, () =>
            {
                var items = new List<MenuItemModel>();
                foreach (UiElementKind kind in Enum.GetValues<UiElementKind>())
                {
                    var captured = kind;
                    items.Add(new MenuItemModel
                    {
                        Text = kind.ToString(),
                        Action = _ =>
                        {
                            ClosePopup();
                            spec.Kind = captured;
                            dirty = true; RebuildSurface(); RebuildInspector();
                        },
                    });
                }
                OpenPopup(items);
            });
            y = TextRow("Caption", spec.Label, y, v => { spec.Label = v; dirty = true; RebuildSurface(); });
            // X and Y go through `MoveTo`, and width and height through `ResizeTo`, the same calls
            // canvas drags use. Number rows commit only on submit.
            y = NumberRow("X", spec.X, y, v => { ModuleUiMath.MoveTo(spec, layout, v, spec.Y); Touch(); });
            y = NumberRow("Y", spec.Y, y, v => { ModuleUiMath.MoveTo(spec, layout, spec.X, v); Touch(); });
            y = NumberRow("Width", spec.Width, y, v => { ModuleUiMath.ResizeTo(spec, layout, v, spec.Height); Touch(); });
            y = NumberRow("Height", spec.Height, y, v => { ModuleUiMath.ResizeTo(spec, layout, spec.Width, v); Touch(); });
            y = ColourRow("Accent", spec.AccentColor, y, v => { spec.AccentColor = v; Touch(); });
            y = ColourRow("Fill", spec.FillColor, y, v => { spec.FillColor = v; Touch(); });
            y = TextRow("Group tag", spec.GroupId, y, v => { spec.GroupId = v; Touch(); });
            // The page-button rows set which group the button shows and whether it acts as an
            // exclusive tab. "Starts hidden" is offered only for non-exclusive buttons.
            if (spec.Kind == UiElementKind.PageButton)
            {
                y = TextRow("Shows group", spec.TargetGroupId, y, v => { spec.TargetGroupId = v; Touch(); });
                y = ToggleRow("Tab (exclusive)", spec.Exclusive, y, v => { spec.Exclusive = v; Touch(); });
                if (!spec.Exclusive)
                    y = ToggleRow("Starts hidden", spec.StartsHidden, y, v => { spec.StartsHidden = v; Touch(); });
            }
            switch (spec.Kind)
            {
                // The kinds that show their caption as text can size it.
                case UiElementKind.Label:
                case UiElementKind.PageButton:
                case UiElementKind.SampleNameDisplay:
                    // The size is clamped to between 0 and 96.
                    y = NumberRow("Text size", spec.TextSize, y,
                        v => { spec.TextSize = Math.Clamp(v, 0f, 96f); Touch(); });
                    break;
            }
            // A switch can be drawn as a lever, a button or a checkbox.
            if (spec.Kind == UiElementKind.Switch)
            {
                y = ChoiceRow("Style", spec.ToggleStyle.ToString(), y, () =>
                {
                    var items = new List<MenuItemModel>();
                    foreach (ToggleStyle style in Enum.GetValues<ToggleStyle>())
                    {
                        var captured = style;
                        items.Add(new MenuItemModel
                        {
                            Text = StyleLabel(style),
                            Action = _ =>
                            {
                                ClosePopup();
                                spec.ToggleStyle = captured;
                                // Choosing any style also resets `Compact` to false.
                                spec.Compact = false;
                                dirty = true; RebuildSurface(); RebuildInspector();
                            },
                        });
                    }
                    OpenPopup(items);
                });
                // The on-state text row exists only for the two button styles, labelled as a glyph
                // for the icon style.
                if (spec.ToggleStyle is ToggleStyle.Button or ToggleStyle.ButtonIcon)
                    y = TextRow(spec.ToggleStyle == ToggleStyle.ButtonIcon
                            ? "Glyph when on" : "Caption when on",
                        spec.OnLabel, y, v => { spec.OnLabel = v; dirty = true; RebuildSurface(); });
            }
            // The caption and value toggles are shown only for kinds that
            // `ModuleUiMath.IsBoundKind` accepts.
            if (ModuleUiMath.IsBoundKind(spec.Kind))
            {
                y = ToggleRow("Show caption", spec.ShowLabel, y, v => { spec.ShowLabel = v; Touch(); });
                y = ToggleRow("Show value", spec.ShowValue, y, v => { spec.ShowValue = v; Touch(); });
            }
            // A Target row is shown only for the three kinds `NeedsTargetRow` lists.
            if (NeedsTargetRow(spec.Kind))
                y = ChoiceRow("Target", TargetText(spec), y, OpenTargetPicker);
            y = BuildDisplayInspector(y, spec);
            // The caption shows whether an image is already assigned.
            y = ButtonRow(spec.ImageAssetId.HasValue ? "Custom image (set)" : "Custom image...", y,
                          () => OpenImagePicker(spec));
            y = ButtonRow("Import image...", y, () => BeginImport(spec));
            y = Section("Arrange", y + 4);
            y = ButtonRow("Bring to front", y, () => { ModuleUiMath.BringToFront(layout, spec); Touch(); });
            y = ButtonRow("Send to back", y, () => { ModuleUiMath.SendToBack(layout, spec); Touch(); });
            // The copy gets a fresh id and a 12-unit offset down and right, so it can be seen and
            // picked apart from the original. `AddSpec` then selects it.
            y = ButtonRow("Duplicate", y, () =>
            {
                UiElementSpec copy = spec.Copy();
                copy.Id = Guid.NewGuid();
                copy.X += 12f; copy.Y += 12f;
                AddSpec(copy);
            });
            y = ButtonRow("Delete", y, DeleteSelected);
            return y;
        }

        private static bool NeedsTargetRow(UiElementKind kind)
        {
            return kind == UiElementKind.Label || kind == UiElementKind.SampleSlotPicker || kind == UiElementKind.SampleNameDisplay;
        }

        /// <summary>
        /// Falls back to "slot . param" when no current port matches, and to "(unbound)" when the
        /// slot is empty.
        /// </summary>
        private string TargetText(UiElementSpec spec)
        {
            if (string.IsNullOrEmpty(spec.ComponentSlot)) return "(unbound)";
            foreach (ModuleUiBinding.PortEntry port in ModuleUiBinding.Ports(song, device))
                if (string.Equals(port.ComponentSlot, spec.ComponentSlot, StringComparison.Ordinal)
                    && string.Equals(port.ParamId, spec.ParamId, StringComparison.Ordinal))
                    return port.Label;
            return spec.ComponentSlot + " . " + spec.ParamId;
        }

        private void OpenTargetPicker()
        {
            if (selected == null) return;
            // The spec is captured when the menu opens, so a pick always writes to the element
            // that was selected then.
            UiElementSpec spec = selected;
            var items = new List<MenuItemModel>();
            items.Add(new MenuItemModel
            {
                Text = "(unbound)",
                Action = _ => { ClosePopup(); spec.ComponentSlot = ""; spec.ParamId = ""; Touch(); RebuildInspector(); },
            });
            foreach (ModuleUiBinding.PortEntry port in ModuleUiBinding.Ports(song, device))
            {
                ModuleUiBinding.PortEntry captured = port;
                // Grouped entries carry their group heading so they can be
                // told apart; bare scalars (group == label) show as-is.
                items.Add(new MenuItemModel
                {
                    Text = string.IsNullOrEmpty(port.Group) || string.Equals(port.Group, port.Label, StringComparison.Ordinal)
                        ? port.Label : port.Group + " — " + port.Label,
                    Action = _ =>
                    {
                        ClosePopup();
                        spec.ComponentSlot = captured.ComponentSlot;
                        spec.ParamId = captured.ParamId;
                        Touch(); RebuildInspector();
                    },
                });
            }
            OpenPopup(items);
        }

        /// <summary>
        /// A null target means the layout's background image, and "(none)" clears the assignment.
        /// </summary>
        private void OpenImagePicker(UiElementSpec target)
        {
            var items = new List<MenuItemModel>
            {
                new MenuItemModel
                {
                    Text = "(none)",
                    Action = _ => { ClosePopup(); AssignImage(target, null); },
                },
            };
            foreach (ImageAssetLibrary.ImageAsset asset in ImageAssetLibrary.All())
            {
                Guid captured = asset.Id;
                items.Add(new MenuItemModel
                {
                    Text = string.IsNullOrWhiteSpace(asset.Name) ? "(unnamed)" : asset.Name,
                    Action = _ => { ClosePopup(); AssignImage(target, captured); },
                });
            }
            // A count of 1 means only "(none)" is listed, so a disabled note explains the empty
            // library.
            if (items.Count == 1)
                items.Add(new MenuItemModel { Text = "(no images imported yet)", Enabled = false });
            OpenPopup(items);
        }

        private void AssignImage(UiElementSpec target, Guid? assetId)
        {
            if (target == null) layout.BackgroundImageAssetId = assetId;
            else target.ImageAssetId = assetId;
            Touch();
            RebuildInspector();
        }

        private void BeginImport(UiElementSpec target)
        {
            // The theme flag is cleared so the next picked file is treated as an image for this
            // target.
            importTarget = target;
            importPending = true;
            themeImportPending = false;
            FilePicker.Open("image/*");
            StatusBar.ShowTransient("Pick a PNG or JPG (or drop one on the window)");
        }

        private int Section(string title, int y)
        {
            var label = MakeText(title, fontSmall, new Color(120, 150, 200), InspectorWidth - 16);
            label.ElementTrait<PositionTrait>().Set(new TVVector(Margin, y + 4));
            inspectorList.AddChild(label, "sec-" + title + "-" + y);
            return y + 22;
        }

        /// <summary>
        /// Notes get a fixed 60-pixel box, and y always advances by 64 whatever the text length.
        /// </summary>
        private int Note(string text, int y)
        {
            var note = new TextElement { WordWrap = true };
            note.ElementTrait<TextTrait>().Set(new TVText(text));
            note.ElementTrait<FontTrait>().Set(fontSmall);
            note.ElementTrait<ForegroundColorTrait>().Set(new TVColor(() => DimText));
            note.ElementTrait<PositionTrait>().Set(new TVVector(Margin, y));
            note.ElementTrait<SizeTrait>().Set(new TVVector(InspectorWidth - 20, 60));
            inspectorList.AddChild(note, "note-" + y);
            return y + 64;
        }

        /// <summary>
        /// Every change is committed as it is typed as well as on submit. The label takes the first
        /// 104 pixels after the margin, and the field the rest of the row.
        /// </summary>
        private int TextRow(string label, string value, int y, Action<string> commit)
        {
            RowLabel(label, y);
            var field = new TextFieldElement();
            field.ElementTrait<PositionTrait>().Set(new TVVector(8 + 104, y));
            field.ElementTrait<SizeTrait>().Set(new TVVector(InspectorWidth - 20 - 104, 22));
            field.Font = fontSmall;
            field.FitText();
            field.Text = value ?? "";
            field.OnSubmit = commit;
            field.OnTextChanged = commit;
            inspectorList.AddChild(field, "field-" + label + "-" + y);
            return y + RowHeight + 2;
        }

        /// <summary>
        /// The hex value is parsed by `ColourPicker.FromHex`, with unparsable or empty text falling
        /// back to transparent. Typing, submitting and picking all go through `apply`, so the
        /// swatch and the stored value stay in step.
        /// </summary>
        private int ColourRow(string label, string value, int y, Action<string> commit)
        {
            RowLabel(label, y);
            // The swatch shows the painted colour; the field next to it
            // takes the colour as hex — "#00ffff" for a colour, "" for
            // none — and a click on the swatch opens the colour picker.
            var swatch = new FilledRectangleElement(112, y, 30, 22,
                new TVFillSolidColor(ColourPicker.FromHex(value, Color.Transparent)),
                1, () => ButtonBorder);
            var field = new TextFieldElement();
            field.ElementTrait<PositionTrait>().Set(new TVVector(146, y));
            field.ElementTrait<SizeTrait>().Set(new TVVector(110, 22));
            field.Font = fontSmall;
            field.FitText();
            field.Text = value ?? "";
            Action<string> apply = hex =>
            {
                swatch.ElementTrait<BackgroundFillTrait>()
                    .Set(new TVFillSolidColor(ColourPicker.FromHex(hex, Color.Transparent)));
                commit(hex);
            };
            field.OnSubmit = apply;
            field.OnTextChanged = apply;
            swatch.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
                ColourPicker.Open(window, field.Text, hex => { field.Text = hex; apply(hex); })));
            TooltipElement.Attach(swatch, "Pick a colour");
            inspectorList.AddChild(swatch, "swatch-" + label + "-" + y);
            inspectorList.AddChild(field, "colour-" + label + "-" + y);
            return y + RowHeight + 2;
        }

        /// <summary>
        /// The field shows the value in the invariant culture with at most two decimals, so 12.345
        /// shows as "12.35". It commits only on submit, and only when the text parses as an
        /// invariant float, so unparsable text changes nothing.
        /// </summary>
        private int NumberRow(string label, float value, int y, Action<float> commit)
        {
            RowLabel(label, y);
            var field = new TextFieldElement();
            field.ElementTrait<PositionTrait>().Set(new TVVector(8 + 104, y));
            field.ElementTrait<SizeTrait>().Set(new TVVector(InspectorWidth - 20 - 104, 22));
            field.Font = fontSmall;
            field.FitText();
            field.Text = value.ToString("0.##", CultureInfo.InvariantCulture);
            field.OnSubmit = text =>
            {
                if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                    commit(parsed);
            };
            inspectorList.AddChild(field, "num-" + label + "-" + y);
            return y + RowHeight + 2;
        }

        /// <summary>
        /// The new value is committed on every flip.
        /// </summary>
        private int ToggleRow(string label, bool value, int y, Action<bool> commit)
        {
            RowLabel(label, y);
            var toggle = new ToggleSwitchElement { OnColor = SelectionColor, OffColor = new Color(52, 52, 66) };
            toggle.ElementTrait<PositionTrait>().Set(new TVVector(112, y + 3));
            toggle.ElementTrait<SizeTrait>().Set(new TVVector(34, 16));
            toggle.Value = value;
            toggle.OnValueChanged = commit;
            inspectorList.AddChild(toggle, "tog-" + label + "-" + y);
            return y + RowHeight + 2;
        }

        private static string StyleLabel(ToggleStyle style) => style switch
        {
            ToggleStyle.Lever => "Switch (sliding)",
            ToggleStyle.Button => "Button (caption)",
            ToggleStyle.Checkbox => "Checkbox",
            ToggleStyle.ButtonIcon => "Button (glyph)",
            _ => style.ToString(),
        };

        /// <summary>
        /// The press captures the pointer, and the release runs `open`, which builds and shows the
        /// choice menu.
        /// </summary>
        private int ChoiceRow(string label, string value, int y, Action open)
        {
            RowLabel(label, y);
            var button = new FilledRectangleElement(112, y, 144, 22,
                new TVFillSolidColor(() => ButtonFill), 1, () => ButtonBorder);
            var text = MakeText(value, fontSmall, () => TextColor, 140f);
            text.ElementTrait<PositionTrait>().Set(new TVVector(4, 1));
            button.AddChild(text, "label");
            button.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => button.CapturePointer()));
            button.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => open()));
            inspectorList.AddChild(button, "choice-" + label + "-" + y);
            return y + RowHeight + 2;
        }

        /// <summary>
        /// The press captures the pointer, and the action runs on release. The label is centred
        /// across the full inspector width.
        /// </summary>
        private int ButtonRow(string label, int y, Action action)
        {
            var button = new FilledRectangleElement(Margin, y, InspectorWidth - 20, 22,
                new TVFillSolidColor(() => ButtonFill), 1, () => ButtonBorder);
            var text = MakeText(label, fontSmall, () => TextColor, InspectorWidth - 24f);
            text.ElementTrait<PositionTrait>().Set(new TVVector(0, 1));
            text.ElementTrait<HorizontalAlignmentTrait>().Set(
                new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
            button.AddChild(text, "label");
            button.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => button.CapturePointer()));
            button.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => action()));
            inspectorList.AddChild(button, "btn-" + label + "-" + y);
            return y + RowHeight + 2;
        }

        private void RowLabel(string label, int y)
        {
            var text = MakeText(label, fontSmall, () => DimText, 100f);
            text.ElementTrait<PositionTrait>().Set(new TVVector(Margin, y + 2));
            inspectorList.AddChild(text, "lbl-" + label + "-" + y);
        }

        // ---- Commands ------------------------------------------------------

        private void Touch()
        {
            dirty = true;
            RebuildSurface();
        }

        private void Save()
        {
            // Layouts saved without a target type get the device's resolved type id, so the saved
            // entry is tied to that type.
            if (string.IsNullOrEmpty(layout.TargetTypeId))
                layout.TargetTypeId = PresetMath.ResolveTargetTypeId(device);
            layout.UserEdited = true;
            // A clone is saved, so later edits in this editor do not change the stored object.
            ModuleUiLibrary.Save(layout.Clone());
            dirty = false;
            StatusBar.ShowTransient("Saved the panel for "
                                    + ModuleRegistry.DeviceDisplayName(device, song?.ModuleDefinitions));
        }

        private void Revert()
        {
            ModuleUiLayout shown = ModuleUiLibrary.ShownLayoutFor(device);
            // Reloads the same way the constructor does. After `DeleteLayout` there may be nothing
            // shown, and then a fresh blank layout is used.
            layout = shown?.Clone() ?? new ModuleUiLayout
            {
                Name = ModuleRegistry.DeviceDisplayName(device, song?.ModuleDefinitions) + " UI",
                TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            };
            selected = null;
            dirty = false;
            RebuildSurface();
            RebuildPalette();
            RebuildInspector();
            StatusBar.ShowTransient("Reverted to the last saved panel");
        }

        private void DeleteLayout()
        {
            string typeName = ModuleRegistry.DeviceDisplayName(device, song?.ModuleDefinitions);
            // Runs only after confirmation. It deletes by the device's type id, then reverts, so
            // the editor shows whatever layout the library now gives.
            PromptModal.AskConfirm(window, "Delete panel",
                "Delete the custom panel for " + typeName + "? Every " + typeName + " in every song goes back to the generic Stack face, and this cannot be undone.", "Delete",
                () =>
                {
                    ModuleUiLibrary.Delete(PresetMath.ResolveTargetTypeId(device));
                    Revert();
                    StatusBar.ShowTransient("Deleted the custom panel for " + typeName);
                }, destructive: true);
        }

        private void DeleteSelected()
        {
            if (selected == null) return;
            // Dropping the selection sends the inspector back to panel settings, and the palette
            // rebuild updates the element count.
            layout.Elements.Remove(selected);
            selected = null;
            dirty = true;
            RebuildSurface();
            RebuildPalette();
            RebuildInspector();
        }

        // ---- Frame hooks ---------------------------------------------------

        public void Update(GameTime gameTime)
        {
            // Returns at once when closed, or when the constructor gave up before building the
            // columns.
            if (closed || canvasColumn == null) return;
            // A close started by the modal's close button is handled here, one frame later.
            if (closeRequested) { closeRequested = false; game.CloseModuleUiEditor(); return; }
            Layout();
            Vector2 size = canvasColumn.GetSize().AsXna;
            // Rebuilding only on a real size change keeps a still canvas from rebuilding every
            // frame.
            if (size != lastColumnSize && size.X > 20 && size.Y > 20)
            {
                lastColumnSize = size;
                RebuildSurface();
            }
            // `FilePicker.TakePicked` returns null until a file has been picked, so these checks
            // run every frame until a result arrives.
            if (themeImportPending)
            {
                (string FileName, byte[] Bytes)? picked = FilePicker.TakePicked();
                if (picked != null)
                {
                    themeImportPending = false;
                    (ModuleUiTheme theme, ModuleUiThemePackage.Failure failure) = ModuleUiThemePackage.Read(picked.Value.Bytes);
                    // A failed read shows the package's own reason when there is one, and a
                    // generic message otherwise.
                    if (theme == null)
                        Toasts.Keep(failure?.Reason ?? "That theme could not be imported.", ToastKind.Problem);
                    else { EmbedTheme(theme); StatusBar.ShowTransient("Imported theme \"" + theme.Name + "\""); }
                }
            }
            if (importPending)
            {
                (string FileName, byte[] Bytes)? picked = FilePicker.TakePicked();
                // A file from the picker is always assigned to `importTarget`.
                if (picked != null) TakeImage(picked.Value.FileName, picked.Value.Bytes, true);
            }
        }

        private void TakeImage(string name, byte[] bytes, bool assign)
        {
            // Only an assigning import clears the pending flag. A file dropped while no import is
            // pending goes into the library without being assigned.
            if (assign) importPending = false;
            // A null id means the library refused the bytes. The message names size and
            // readability as the causes.
            Guid? id = ImageAssetLibrary.Import(name, bytes);
            if (id == null)
            {
                Toasts.Keep("Could not import that image (too large, or unreadable)", ToastKind.Problem);
                return;
            }
            if (assign)
            {
                AssignImage(importTarget, id);
                StatusBar.ShowTransient("Imported \"" + name + "\"");
            }
            else
            {
                StatusBar.ShowTransient("Imported \"" + name + "\" into the image library");
            }
        }

        private void Layout()
        {
            // For a 1320×702 panel the body is 702 high, the canvas is 1320 − 214 − 268 = 838
            // wide, and the inspector starts at x = 1052. The body height never drops below 80.
            Vector2 p = panel.GetSize().AsXna;
            panelChrome?.Layout(p.X);
            float bodyH = Math.Max(80f, p.Y - HeaderHeight);
            paletteColumn.ElementTrait<SizeTrait>().Set(new TVVector(PaletteWidth, bodyH));
            paletteList.ElementTrait<SizeTrait>().Set(new TVVector(PaletteWidth, Math.Max(20f, bodyH - 24f)));
            float canvasW = Math.Max(120f, p.X - PaletteWidth - InspectorWidth);
            canvasColumn.ElementTrait<PositionTrait>().Set(new TVVector(PaletteWidth, HeaderHeight));
            canvasColumn.ElementTrait<SizeTrait>().Set(new TVVector(canvasW, bodyH));
            chrome.ElementTrait<SizeTrait>().Set(new TVVector(canvasW, bodyH));
            // The chrome and shield cover the whole canvas column, so the shield catches presses
            // anywhere on it.
            shield.ElementTrait<SizeTrait>().Set(new TVVector(canvasW, bodyH));
            inspectorColumn.ElementTrait<PositionTrait>().Set(new TVVector(PaletteWidth + canvasW, HeaderHeight));
            inspectorColumn.ElementTrait<SizeTrait>().Set(new TVVector(InspectorWidth, bodyH));
            inspectorList.ElementTrait<SizeTrait>().Set(new TVVector(InspectorWidth, Math.Max(20f, bodyH - 24f)));
        }

        private void OnHistoryChanged(EditHistoryChangeKind kind, IEdit edit)
        {
            // Edits that only wrote a value need no teardown: the values are
            // repainted in place. Anything structural checks for removed
            // devices first.
            if (edit is not SetModuleParamEdit and not SetComponentParamsEdit)
            {
                game.CloseWindowsOfRemovedDevices();
                if (closed) return;
            }
            // Values are synced into the existing surface instead of rebuilding it.
            surface?.SyncValues();
        }

        /// <summary>
        /// These menus are also handed to `PanelChrome` in `BuildToolbar`, and they cover save,
        /// revert, close, image import and delete.
        /// </summary>
        public List<MenuItemModel> MenuSections()
        {
            var menus = new List<MenuItemModel>();

            var file = new MenuItemModel { Text = "File", Icon = UIFont.Icon(UIFont.Symbol.Save) };
            var fileItems = new List<MenuItemModel>();
            fileItems.Add(new MenuItemModel
            {
                Text = "Save panel",
                Icon = UIFont.Icon(UIFont.Symbol.Save),
                Shortcut = new KeyboardShortcut(Keys.S, KeyboardModifiers.Control),
                Action = _ => Save(),
            });
            fileItems.Add(new MenuItemModel
            {
                Text = "Revert",
                Icon = UIFont.Icon(UIFont.Symbol.Undo),
                Action = _ => Revert(),
            });
            fileItems.Add(new MenuItemModel { Text = "", Icon = null });
            fileItems.Add(PreferencesModal.MenuItem(window, game));
            fileItems.Add(new MenuItemModel
            {
                Text = "Close",
                Icon = UIFont.Icon(UIFont.Symbol.Cancel),
                Action = _ => game.CloseModuleUiEditor(),
            });
            file.SubItems = fileItems;
            menus.Add(file);

            menus.Add(new MenuItemModel
            {
                Text = "Panel",
                Icon = UIFont.Icon(UIFont.Symbol.ViewAll),
                SubItems = new List<MenuItemModel>
                {
                    new MenuItemModel { Text = "Import image...", Icon = UIFont.Icon(UIFont.Symbol.OpenFile), Action = _ => BeginImport(null) },
                    new MenuItemModel { Text = "Delete selected element", Icon = UIFont.Icon(UIFont.Symbol.Cancel), Action = _ => DeleteSelected() },
                    new MenuItemModel { Text = "", Icon = null },
                    new MenuItemModel { Text = "Delete this panel...", Icon = UIFont.Icon(UIFont.Symbol.Delete), Action = _ => DeleteLayout() },
                },
            });

            return menus;
        }

        public void Close()
        {
            // Safe to call more than once, and it runs the constructor's setup in reverse. The
            // first call clears focus, unregisters shortcuts and the history handler, closes any
            // popup and the surface, then lets go of the panel.
            if (closed) return;
            closed = true;
            StaticResources.InputManager.ClearFocus();
            foreach (KeyboardHook hook in hooks) ShortcutRegistry.Remove(hook);
            hooks.Clear();
            if (history != null) history.Changed -= OnHistoryChanged;
            ClosePopup();
            surface?.Close();
            surface = null;
            // The modal is closed only when its own close button started the close. Otherwise the
            // panel is removed from its current host, unless the host already removed it.
            if (modal != null && windowCloseRequested) modal.Close();
            else if (!tabAlreadyRemoved) hostWindow?.CloseContent(panel);
        }

        // ---- Popup menu ----------------------------------------------------

        private void OpenPopup(List<MenuItemModel> items)
        {
            // Only one popup exists at a time, and the old one is killed first.
            ClosePopup();
            popup = new FruitPopupMenu(items, 220);
            Vector2 area = window.GetSize().AsXna;
            // Open the popup beside the inspector that invoked it.
            Vector2 anchor = inspectorColumn.GetActualXnaPosition();
            // The popup opens 224 pixels left of the inspector and 40 from the top, kept inside
            // the window. With a 1600×900 window and the inspector at x=1200, it lands at (976,
            // 40).
            popup.ElementTrait<PositionTrait>().Set(new TVVector(
                Math.Max(0f, Math.Min(anchor.X - 224f, area.X - 232f)),
                Math.Max(0f, Math.Min(HeaderHeight + 40f, area.Y - 260f))));
            // The very high depth keeps the menu above the editor's other elements.
            popup.Depth = 61000;
            window.AddChild(popup, "module-ui-editor-popup");
        }

        private void ClosePopup()
        {
            popup?.Kill();
            popup = null;
        }

        private Func<UiElementSpec, ModuleUiSurface.ControlBinding> LaneBinder(ChainDevice lane)
        {
            // Each lane device gets one binder, built on first use and reused until the next
            // surface rebuild clears the cache.
            if (!laneBinders.TryGetValue(lane.Id, out Func<UiElementSpec, ModuleUiSurface.ControlBinding> value))
            {
                value = ModuleUiBinding.Binder(song, channel, lane, history);
                laneBinders[lane.Id] = value;
            }
            return value;
        }

        // ---- Helpers -------------------------------------------------------


        private void AddHook(KeyboardShortcut shortcut, Action action, string description)
        {
            // Registered under the "Panel designer" heading. The returned hook is kept so `Close`
            // can remove it.
            hooks.Add(ShortcutRegistry.Add("Panel designer", shortcut, action, description));
        }

        private TextElement MakeText(string text, TVFont font, Func<Color> colour, float width)
        {
            // Text labels are single-line and 20 pixels tall. The colour is read through the
            // lambda each time, so theme-based colours update live.
            var label = new TextElement { WordWrap = false };
            label.ElementTrait<TextTrait>().Set(new TVText(text));
            label.ElementTrait<FontTrait>().Set(font);
            label.ElementTrait<ForegroundColorTrait>().Set(new TVColor(colour));
            label.ElementTrait<SizeTrait>().Set(new TVVector(width, 20));
            return label;
        }

        private TextElement MakeText(string text, TVFont font, Color colour, float width)
        {
            // A fixed colour is wrapped in a lambda so both overloads share one builder.
            return MakeText(text, font, () => colour, width);
        }
    }
}
