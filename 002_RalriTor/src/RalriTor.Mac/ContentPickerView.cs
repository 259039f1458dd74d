/*
 * A modal browser over installed content packs that lets a ContentSelection pick one item. The
 * constructor opens a ModalViewHost, builds the fixed controls (hint, detail text, two clipped
 * viewports with scrollbars), subscribes to pack changes and registers keyboard shortcuts. Refill
 * is the central redraw path: it re-reads the offered packs and the current choice, picks the pack
 * to show, rebuilds both row lists, rewrites the credits and calls Layout. Update re-runs Layout
 * only when the body size changes. The scroll offsets are shared by the wheel handlers, the
 * scrollbar callbacks and the row rebuilds, so rows rebuilt by Refill keep the current scroll.
 */
using Selbevex.Core;
using RalriTor.Data;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Models;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalriTor
{
    /// <summary>
    /// The content-pack explorer. Installed packs on the left; the selected pack's offer on
    /// the right, filtered to the formats the current selection wants, so there is nothing
    /// to do except read it (nameplate, art, licence) and click one.
    /// </summary>
    public sealed class ContentPickerView : IViewMenuContext
    {
        /// <summary>
        /// These theme colours are read on every access rather than cached, and the TVColor lambdas
        /// below call them each time they are evaluated.
        /// </summary>
        private static Color RowText => StaticResources.Theme.BodyText;
        private static Color RowTextDim => StaticResources.Theme.SecondaryText;
        private static Color Accent => StaticResources.Theme.AccentSelection;
        /// <summary>
        /// Margin also serves as the scrollbar width in Scrollbar and Layout.
        /// </summary>
        private const int Margin = 10, PackRowHeight = 48, ItemRowHeight = 34, TilePad = 4;
        private const int HintHeight = 26, DetailHeight = 92;
        /// <summary>
        /// Fraction of the inner width, minus the 16-pixel gap, that goes to the pack column; with
        /// an inner width of 780 that is 764 * 0.38 = 290.32.
        /// </summary>
        private const float PackColumnShare = 0.38f;

        private readonly WindowElement window;
        private readonly RalriTorGame game;
        private readonly ContentSelection selection;
        /// <summary>
        /// Kept so Close can remove every shortcut it registered from ShortcutRegistry.
        /// </summary>
        private readonly List<InputManager.KeyboardHook> hooks = new();
        /// <summary>
        /// Mirror the rows added to the two viewports, so Reposition and Layout can reach them;
        /// both are emptied and refilled on each Refill.
        /// </summary>
        private readonly List<Element> packRows = new();
        private readonly List<Element> itemRows = new();
        private ModalViewHost? host;
        private FilledRectangleElement? body;
        private FilledRectangleElement? packViewport, itemViewport;
        private VerticalScrollbarElement? packScrollbar, itemScrollbar;
        private TextElement? hint;
        private TextElement? detail;
        private List<InstalledContentPack> packs = new();
        /// <summary>
        /// Pixel offsets of each list. They survive Refill; itemScroll is reset only when a
        /// different pack is clicked.
        /// </summary>
        private float packScroll, itemScroll;
        /// <summary>
        /// Set by a null selection or by Close; it guards Update and a second Close.
        /// </summary>
        private bool closed;
        /// <summary>
        /// The pack whose items are listed, which need not be the pack holding the current choice.
        /// </summary>
        private InstalledContentPack? shownPack;
        /// <summary>
        /// Last body size laid out, so Update can skip unchanged frames.
        /// </summary>
        private Vector2 lastBodySize;

        public ContentPickerView(WindowElement window, RalriTorGame game, ContentSelection selection)
        {
            this.window = window;
            this.game = game;
            this.selection = selection;
            // With a null selection nothing is built and body stays null, so Update returns at
            // once and Close does nothing.
            if (selection is null) { closed = true; return; }
            // The host's close action, like Escape and the menu's Close, goes to selection.Close
            // rather than this Close.
            host = ModalViewHost.Open(window, this.game?.LiveSequencer?.Window, "contentpicker-modal", "Content packs - " + selection.Title,
                () => selection.Close(), selection.Owner);
            body = host.Body;
            host.Window.SetMenu(MenuSections());
            // Close unsubscribes this handler; otherwise pack changes would keep refilling a dead
            // view.
            InstalledContentPacks.Current.Changed += OnPacksChanged;
            // BuildUi must run before Refill, which writes the hint and detail and adds rows into
            // the viewports.
            BuildUi();
            Refill();
            AddHook(new InputManager.KeyboardShortcut(Keys.F1), () => HelpModal.Show(StaticResources.RootWindow),
                "Show the controls for this screen, and the quick tips");
            AddHook(new InputManager.KeyboardShortcut(Keys.Escape), () => selection.Close(), "Close the content pack browser");
            // Delete is registered only when the selection can be cleared, matching the "[Delete]
            // clears" note Refill adds to the hint.
            if (selection.Clear is not null)
                AddHook(new InputManager.KeyboardShortcut(Keys.Delete), () => { selection.Clear!(); Refill(); }, "Clear the current choice");
            Layout();
        }

        // --- IViewMenuContext ---------------------------------------------------

        public void Update(GameTime gameTime)
        {
            // A body that reports zero or negative size is skipped without recording it, so the
            // first real size still triggers Layout.
            if (closed || body is null) return;
            var size = body.GetSize().AsXna;
            if (size == lastBodySize || size.X <= 0 || size.Y <= 0) return;
            lastBodySize = size;
            Layout();
        }

        public void Close()
        {
            // Close can be called more than once; only the first call unregisters and closes the
            // host.
            if (closed) return;
            closed = true;
            foreach (var hook in hooks) ShortcutRegistry.Remove(hook);
            hooks.Clear();
            InstalledContentPacks.Current.Changed -= OnPacksChanged;
            host?.Close();
        }

        /// <summary>
        /// The menu repeats the Delete and Escape shortcuts; "Clear choice" uses ?.Invoke, so with
        /// no Clear action it only refills.
        /// </summary>
        public List<MenuItemModel> MenuSections() => new()
        {
            new MenuItemModel { Text = "Packs", SubItems = new List<MenuItemModel>
            {
                new() { Text = "Clear choice", Action = _ => { selection.Clear?.Invoke(); Refill(); } },
                new() { Text = "Close", Action = _ => selection.Close() },
            } },
        };

        // --- ui -----------------------------------------------------------------

        private void BuildUi()
        {
            // Fixed 900-pixel single line at y = 4, inside the HintHeight strip above the
            // viewports.
            hint = MakeText("", new TVColor(() => RowTextDim), 900);
            hint.ElementTrait<PositionTrait>().Set(new TVVector(Margin, 4f));
            body!.AddChild(hint, "contentpicker-hint");

            // Detail text wraps; its position and width set here are replaced by Layout below the
            // viewports.
            detail = new TextElement { WordWrap = true };
            detail.ElementTrait<TextTrait>().Set(new TVText(""));
            detail.ElementTrait<FontTrait>().Set(StaticResources.Theme.UiFontSmall);
            detail.ElementTrait<ForegroundColorTrait>().Set(new TVColor(() => RowTextDim));
            detail.ElementTrait<PositionTrait>().Set(new TVVector(Margin, HintHeight));
            detail.ElementTrait<SizeTrait>().Set(new TVVector(900, DetailHeight - 8));
            body.AddChild(detail, "contentpicker-detail");

            // The wheel lambdas dereference the scrollbar fields, which are only assigned on the
            // next lines; that works because the lambdas run later, on user input.
            packViewport = Viewport("contentpicker-packs", args => Scroll(packScrollbar!, ref packScroll, args, packRows, PackRowHeight));
            itemViewport = Viewport("contentpicker-items", args => Scroll(itemScrollbar!, ref itemScroll, args, itemRows, ItemRowHeight));

            packScrollbar = Scrollbar("contentpicker-packs-scroll", pos => { packScroll = pos; Reposition(packRows, packScroll, PackRowHeight); });
            itemScrollbar = Scrollbar("contentpicker-items-scroll", pos => { itemScroll = pos; Reposition(itemRows, itemScroll, ItemRowHeight); });
        }

        private FilledRectangleElement Viewport(string name, Action<ScrollEventArgs> onWheel)
        {
            // Created at a placeholder 100x100; Layout gives the real bounds. ClipChildren hides
            // rows scrolled past the edges.
            var viewport = new FilledRectangleElement(Margin, HintHeight, 100, 100, new TVFillSolidColor(new Color(16, 16, 21)), 1, new Color(40, 40, 52))
            {
                ClipChildren = true,
            };
            viewport.AddTrait<OnScrollWheelChanged>().Set(new TVEvent<ScrollEventArgs>(onWheel));
            body!.AddChild(viewport, name);
            return viewport;
        }

        private VerticalScrollbarElement Scrollbar(string name, Action<float> onUser)
        {
            var scrollbar = new VerticalScrollbarElement();
            scrollbar.ElementTrait<SizeTrait>().Set(new TVVector(Margin, 100));
            // The callback receives the position the user dragged to; the handlers store it and
            // move the rows.
            scrollbar.OnUserScroll = onUser;
            body!.AddChild(scrollbar, name);
            return scrollbar;
        }

        private static void Scroll(VerticalScrollbarElement scrollbar, ref float position, ScrollEventArgs args, List<Element> rows, int rowHeight)
        {
            // A delta of 120 is treated as one notch and moves one and a half rows: 72 pixels on
            // the pack list, 51 on the item list.
            scrollbar.ScrollPosition += args.ScrollWheelDelta / 120f * (rowHeight * 1.5f);
            // The offset is read back from the scrollbar rather than computed, so the stored value
            // matches what the scrollbar holds.
            position = scrollbar.ScrollPosition;
            Reposition(rows, position, rowHeight);
        }

        /// <summary>
        /// Row i goes to y = i * rowHeight - position, keeping its X; row 3 of the pack list at
        /// scroll 60 sits at 144 - 60 = 84.
        /// </summary>
        private static void Reposition(List<Element> rows, float position, int rowHeight)
        {
            for (var i = 0; i < rows.Count; i++)
            {
                var p = rows[i].ElementTrait<PositionTrait>();
                p.Set(new TVVector(p.Value().X, i * rowHeight - position));
            }
        }

        /// <summary>
        /// Worked case for an 800x500 body: inner 780, viewport height 500 - 26 - 92 - 10 = 372,
        /// pack column 290.32, items start at 316.32 and are 473.68 wide. Each viewport is 12
        /// pixels narrower than its column, with its 10-pixel scrollbar in that strip; minimums of
        /// 64 and 120 hold for small bodies.
        /// </summary>
        private void Layout()
        {
            var size = body!.GetSize().AsXna;
            var inner = MathF.Max(64, size.X - Margin * 2f);
            var viewportHeight = MathF.Max(64, size.Y - HintHeight - DetailHeight - Margin);
            var packWidth = MathF.Max(120, (inner - 16f) * PackColumnShare);
            var itemLeft = Margin + packWidth + 16f;
            var itemWidth = MathF.Max(120, inner - packWidth - 16f);

            packViewport!.ElementTrait<PositionTrait>().Set(new TVVector(Margin, HintHeight));
            packViewport.ElementTrait<SizeTrait>().Set(new TVVector(packWidth - 12f, viewportHeight));
            packScrollbar!.ElementTrait<PositionTrait>().Set(new TVVector(Margin + packWidth - 10f, HintHeight));
            packScrollbar.ElementTrait<SizeTrait>().Set(new TVVector(Margin, viewportHeight));
            packScrollbar.ViewportSize = viewportHeight;
            // An empty list still reports one row of content, so the scrollbar never gets a
            // content size of zero.
            packScrollbar.ContentSize = Math.Max(1, packRows.Count) * PackRowHeight;

            itemViewport!.ElementTrait<PositionTrait>().Set(new TVVector(itemLeft, HintHeight));
            itemViewport.ElementTrait<SizeTrait>().Set(new TVVector(itemWidth - 12f, viewportHeight));
            itemScrollbar!.ElementTrait<PositionTrait>().Set(new TVVector(itemLeft + itemWidth - 10f, HintHeight));
            itemScrollbar.ElementTrait<SizeTrait>().Set(new TVVector(Margin, viewportHeight));
            itemScrollbar.ViewportSize = viewportHeight;
            itemScrollbar.ContentSize = Math.Max(1, itemRows.Count) * ItemRowHeight;

            // Rows are built 100 pixels wide; their real width comes only from here.
            foreach (var row in packRows) row.ElementTrait<SizeTrait>().Set(new TVVector(packWidth - 12f, PackRowHeight));
            foreach (var row in itemRows) row.ElementTrait<SizeTrait>().Set(new TVVector(itemWidth - 12f, ItemRowHeight));

            // The detail text sits 8 pixels below the viewports and spans the full inner width.
            detail!.ElementTrait<PositionTrait>().Set(new TVVector(Margin, HintHeight + viewportHeight + 8f));
            detail.ElementTrait<SizeTrait>().Set(new TVVector(inner, DetailHeight - 8f));
        }

        private void OnPacksChanged() => Refill();

        private void Refill()
        {
            // Only packs offering one of the selection's formats are listed.
            packs = InstalledContentPacks.Current.Offering(selection.Formats).ToList();
            var current = selection.Read();
            // Keep the shown pack if it is still offered; otherwise show the pack holding the
            // current choice, then the first pack, and null when nothing is offered.
            if (shownPack is null || !packs.Contains(shownPack))
                shownPack = current is { } c
                    ? packs.FirstOrDefault(p => p.Manifest.Id == c.Package)
                    : null;
            shownPack ??= packs.FirstOrDefault();

            // An empty format list means any format; two formats read as "a or b".
            var wants = selection.Formats.Count == 0 ? "any format" : string.Join(" or ", selection.Formats);
            hint!.ElementTrait<TextTrait>().Set(new TVText(packs.Count == 0
                ? "No installed pack has " + wants + " items · File > Import content pack..."
                : "Packs with " + wants + " items · click an item to use it"
                    + (selection.Clear is null ? "" : " · [Delete] clears")));

            // Both lists are rebuilt from scratch after every click, so highlights always reflect
            // the selection just read.
            RebuildPackRows(current);
            RebuildItemRows(current);
            detail!.ElementTrait<TextTrait>().Set(new TVText(Credits(shownPack, current)));
            Layout();
        }

        /// <summary>
        /// Who owns what the panel is showing. The selected item's own licence and attribution
        /// come first when one is selected; the pack's name, author and licence follow, and the
        /// pack's description when no item of it is selected.
        /// </summary>
        internal static string Credits(InstalledContentPack? pack, (Guid Package, Guid Item)? current)
        {
            // No pack shown gives empty credits.
            if (pack is null) return "";
            var manifest = pack.Manifest;
            var lines = new List<string>();
            // The item is looked up only when the current choice belongs to this pack; if FindItem
            // finds nothing, the output is as if no item were selected.
            var item = current is { } selected && selected.Package == manifest.Id ? manifest.FindItem(selected.Item) : null;
            if (item is not null)
            {
                var row = item.Name;
                if (!string.IsNullOrWhiteSpace(item.Licence)) row += " · " + item.Licence;
                if (!string.IsNullOrWhiteSpace(item.Attribution)) row += " — " + item.Attribution.Trim();
                lines.Add(row);
            }
            // For item Oak with licence CC0 in pack Trees with licence CC0 and no author, the
            // result is "Oak · CC0" then "Trees · CC0".
            var parts = new List<string> { manifest.Name };
            if (!string.IsNullOrWhiteSpace(manifest.Author)) parts.Add(manifest.Author);
            if (!string.IsNullOrWhiteSpace(manifest.Licence)) parts.Add(manifest.Licence);
            lines.Add(string.Join(" · ", parts));
            // The description is shown only when there is no item line, keeping the panel short.
            if (item is null && !string.IsNullOrWhiteSpace(manifest.Description))
                lines.Add(manifest.Description.Trim());
            return string.Join("\n", lines);
        }

        private void RebuildPackRows((Guid Package, Guid Item)? current)
        {
            // Old rows are killed and the list cleared so Layout and Reposition see only the new
            // rows.
            foreach (var row in packRows) row.Kill();
            packRows.Clear();
            for (var i = 0; i < packs.Count; i++)
            {
                var pack = packs[i];
                // Two separate marks: the shown pack gets the lighter fill, the pack holding the
                // current choice gets the accent name colour.
                var selected = pack == shownPack;
                var holdsCurrent = current is { } c && c.Package == pack.Manifest.Id;
                // Rows start at the current scroll offset, so a rebuild does not jump back to the
                // top.
                var row = new FilledRectangleElement(0, (int)(i * PackRowHeight - packScroll), 100, PackRowHeight,
                    new TVFillSolidColor(selected ? new Color(34, 34, 46) : new Color(20, 20, 26)), 1, new Color(36, 36, 46));
                var tile = 40;
                // Without cover art, a tile coloured from the pack id shows the name's first
                // letter in upper case, or "?" for an empty name.
                var cover = ContentPackArt.Get(pack.Manifest.Id);
                if (cover is not null)
                    row.AddChild(new ImageElement(cover, TilePad, TilePad, tile, tile, ImageScaleMode.Fit), "cover");
                else
                {
                    var square = new FilledRectangleElement(TilePad, TilePad, tile, tile, new TVFillSolidColor(TileColour(pack.Manifest.Id)), 0, Color.Transparent);
                    var initial = MakeText(pack.Manifest.Name.Length > 0 ? pack.Manifest.Name[..1].ToUpperInvariant() : "?",
                        new TVColor(new Color(240, 236, 220)), tile);
                    // Centres the 20-pixel text line in the 40-pixel tile: y = 10.
                    initial.ElementTrait<PositionTrait>().Set(new TVVector(0, (tile - 20) / 2f));
                    initial.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Centre });
                    square.AddChild(initial, "initial");
                    row.AddChild(square, "cover");
                }
                // Text starts at 4 * 2 + 40 + 4 = 52 pixels.
                var textX = TilePad * 2 + tile + TilePad;
                var name = MakeText(pack.Manifest.Name, new TVColor(() => holdsCurrent ? Accent : RowText), 400);
                name.ElementTrait<PositionTrait>().Set(new TVVector(textX, 6f));
                row.AddChild(name, "name");
                // Shows for example "1 item · " or "3 items · " followed by the pack's formats
                // joined with "/".
                var meta = MakeText(pack.Manifest.Items.Count + (pack.Manifest.Items.Count == 1 ? " item · " : " items · ")
                    + string.Join("/", pack.Manifest.Formats), new TVColor(() => RowTextDim), 300);
                meta.ElementTrait<PositionTrait>().Set(new TVVector(textX, 25f));
                row.AddChild(meta, "meta");
                row.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
                {
                    // Clicking a different pack resets the item scroll; clicking the shown pack
                    // again only refreshes.
                    if (shownPack != pack) { itemScroll = 0; itemScrollbar!.ScrollPosition = 0; }
                    shownPack = pack; Refill();
                }));
                TooltipElement.Attach(row, string.IsNullOrWhiteSpace(pack.Manifest.Author) ? pack.Manifest.Name : pack.Manifest.Name + " · " + pack.Manifest.Author);
                packViewport!.AddChild(row, "pack-" + pack.Manifest.Id);
                packRows.Add(row);
            }
        }

        private void RebuildItemRows((Guid Package, Guid Item)? current)
        {
            foreach (var row in itemRows) row.Kill();
            itemRows.Clear();
            if (shownPack is null) return;
            // Only items whose format the selection accepts are listed.
            var items = shownPack.Manifest.Items.Where(item => ContentFormats.Accepts(selection.Formats, item.Format)).ToList();
            // When any listed item has art, every row's text shifts right by the tile so names
            // line up: tile 34 - 8 = 26 and text at 38 instead of 8.
            var anyArt = items.Any(item => !string.IsNullOrEmpty(item.Art));
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var isCurrent = current is { } c && c.Item == item.Id;
                var row = new FilledRectangleElement(0, (int)(i * ItemRowHeight - itemScroll), 100, ItemRowHeight,
                    new TVFillSolidColor(isCurrent ? new Color(30, 44, 40) : new Color(20, 20, 26)), 1, new Color(36, 36, 46));
                var tile = ItemRowHeight - TilePad * 2;
                var textX = anyArt ? TilePad * 2 + tile + TilePad : TilePad * 2;
                var cover = string.IsNullOrEmpty(item.Art) ? null : ContentPackArt.Get(shownPack.Manifest.Id, item.Id);
                if (cover is not null)
                    row.AddChild(new ImageElement(cover, TilePad, TilePad, tile, tile, ImageScaleMode.Fit), "picture");
                // Names are cut to 250 pixels; the format and size column starts 12 pixels after
                // that.
                var name = MakeText(TextElement.Ellipsise(item.Name, 250, StaticResources.Theme.UiFontSmall),
                    new TVColor(() => isCurrent ? Accent : RowText), 250);
                name.ElementTrait<PositionTrait>().Set(new TVVector(textX, 8f));
                row.AddChild(name, "name");
                var meta = MakeText(ContentFormats.Normalise(item.Format) + "  " + Size(item.Bytes), new TVColor(() => RowTextDim), 200);
                meta.ElementTrait<PositionTrait>().Set(new TVVector(textX + 250 + 12, 8f));
                row.AddChild(meta, "meta");
                // Captured in a local so the click writes the pack this row was built for, not
                // whatever shownPack holds later.
                var pack = shownPack;
                row.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => { selection.Write(pack, item); Refill(); }));
                if (!string.IsNullOrWhiteSpace(item.Attribution)) TooltipElement.Attach(row, item.Attribution);
                itemViewport!.AddChild(row, "item-" + item.Id);
                itemRows.Add(row);
            }
        }

        /// <summary>
        /// Gives a stable colour per id from its first two bytes as a hue in [0, 6). Bytes 0x80,
        /// 0x00 give hue 3.0, sector 3, frac 0, so (0.189, 0.42, 0.42) becomes (48, 107, 107); the
        /// hue stays below 6, so the default arm covers sector 5.
        /// </summary>
        private static Color TileColour(Guid id)
        {
            var bytes = id.ToByteArray();
            var hue = (bytes[0] * 256 + bytes[1]) / 65536f * 6f;
            var sector = (int)hue;
            var frac = hue - sector;
            const float v = 0.42f;
            var dim = v * (1f - 0.55f * frac);
            var rise = v * (1f - 0.55f * (1f - frac));
            var (r, g, b) = sector switch
            {
                0 => (v, rise, v * 0.45f),
                1 => (dim, v, v * 0.45f),
                2 => (v * 0.45f, v, rise),
                3 => (v * 0.45f, dim, v),
                4 => (rise, v * 0.45f, v),
                _ => (v, v * 0.45f, dim),
            };
            return new Color((int)(r * 255), (int)(g * 255), (int)(b * 255));
        }

        /// <summary>
        /// Below 1024 shows bytes, below 1 MiB whole KB, above that MB to one decimal: 3000 gives
        /// "3 KB", 5242880 gives "5.0 MB", using the current culture's separator.
        /// </summary>
        private static string Size(long bytes) => bytes < 1024 * 1024
            ? (bytes < 1024 ? bytes + " B" : (bytes / 1024.0).ToString("0", CultureInfo.CurrentCulture) + " KB")
            : (bytes / 1024.0 / 1024.0).ToString("0.0", CultureInfo.CurrentCulture) + " MB";

        /// <summary>
        /// Shortcuts are grouped under "Content packs"; the returned hook is kept so Close can
        /// remove it.
        /// </summary>
        private void AddHook(InputManager.KeyboardShortcut shortcut, Action action, string description) =>
            hooks.Add(ShortcutRegistry.Add("Content packs", shortcut, action, description));

        /// <summary>
        /// Single-line small-font text with a fixed height of 20; callers set the position.
        /// </summary>
        private static TextElement MakeText(string text, TVColor color, float width)
        {
            var element = new TextElement { WordWrap = false };
            element.ElementTrait<TextTrait>().Set(new TVText(text));
            element.ElementTrait<FontTrait>().Set(StaticResources.Theme.UiFontSmall);
            element.ElementTrait<ForegroundColorTrait>().Set(color);
            element.ElementTrait<SizeTrait>().Set(new TVVector(width, 20));
            return element;
        }
    }
}
