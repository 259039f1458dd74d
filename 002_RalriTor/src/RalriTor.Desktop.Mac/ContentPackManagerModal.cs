/*
 * Shows a modal that lists the installed content packs, each with a remove button, and a builder
 * that assembles a new pack from picked files and the current song's wave bank, then saves it as a
 * zip and, if asked, installs it. Any change, such as a removal, an added item or an install,
 * rebuilds the whole modal through Build. The pack in progress lives in static fields, so it
 * outlives the modal, and Remember copies the typed details into them before each rebuild or save.
 * File picks arrive later: the add button marks the shared PickPoller pending, and its Update
 * polls FilePicker and hands the file to AddFile and then Build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Data;
using GustUI;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>
/// The content-pack manager: the packs installed here, each of which can be
/// removed, and a builder that makes a new pack out of files and the song's
/// wave bank.
/// </summary>
internal static class ContentPackManagerModal
{
    /// <summary>
    /// Every row, text line and spacer is this wide. The right-hand Remove buttons sit at x 630
    /// with width 88, so they end at 718, inside this width.
    /// </summary>
    private const float Width = 720f;
    private const float FieldHeight = 26f;
    private const float RowHeight = 24f;

    private static readonly Color WarnText = new(235, 180, 90);
    private static Color BodyText => StaticResources.Theme.BodyText;
    private static Color DimText => StaticResources.Theme.SecondaryText;
    private static TVFont Small => StaticResources.Theme.UiFontSmall;

    /// <summary>
    /// The modal now on screen, or null when none is. Show refuses to open another while this is
    /// set, and Close clears it.
    /// </summary>
    private static ModalWindowElement? live;

    /// <summary>
    /// What is being built is kept apart from the open modal, so it
    /// survives the modal being closed and opened again.
    /// </summary>
    private static Guid buildId;
    /// <summary>
    /// Entries of the pack being built, in the order they were added. The item rows and the writer
    /// both read this list directly.
    /// </summary>
    private static readonly List<ContentPackEntry> building = [];
    private static string buildName = "";
    private static string buildAuthor = "";
    private static string buildDescription = "";
    private static string buildLicence = "";

    /// <summary>
    /// One poller is shared by every rebuild. Build adds it to each new stack and AddBuilder
    /// rebinds OnPicked, so a pending pick still arrives after the modal has been rebuilt.
    /// </summary>
    private static readonly PickPoller picker = new();

    internal static void Show(WindowElement window, Song? song)
    {
        // A second Show while a modal is up does nothing, so two managers are never stacked.
        if (window is null || live is not null) return;
        // The id is minted only once. Reopening the modal keeps building the same pack under the
        // same id.
        if (buildId == Guid.Empty) buildId = Guid.NewGuid();
        // Prefills the author from the account's display name only while the author is still
        // empty. With no central licensing or no account, it stays "".
        if (buildAuthor.Length == 0) buildAuthor = PackLicensing.Central?.Account?.DisplayName ?? "";
        Build(window, song);
    }

    internal static void Close()
    {
        live?.Kill();
        live = null;
    }

    private static void Reset()
    {
        building.Clear();
        buildId = Guid.NewGuid();                // a fresh pack gets a fresh id
        buildName = "";
        buildDescription = "";
        buildLicence = "";
    }

    /// <summary>
    /// Rebuilt from scratch, so the list on screen and the packs behind it
    /// agree. The previous modal is dismissed once the new one is up.
    /// </summary>
    private static void Build(WindowElement window, Song? song)
    {
        // The old modal is held so the new one can be added first and the old one killed
        // afterwards. Live is pointed at the new modal before that happens.
        var previous = live;
        var stack = new VerticalStackElement { Spacing = 4 };
        // The height is left at 0. The children laid out in the stack give it its size, which is
        // read below for the dialog height.
        stack.Set<SizeTrait>(new TVVector(Width, 0), nameof(Build));

        AddInstalled(stack, window, song);
        stack.AddChild(Spacer(10), "gap");
        AddBuilder(stack, window, song);

        var build = new BasicButtonElement("Close", () => BodyText,
            new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates }, new TVVector(0, 0),
            ModalButtons.Footer, new TVEvent<ClickEventArgs>(_ => Close()))
        { }
            .Set(StaticResources.Theme.UiFontSecondary, nameof(Build));

        // The dialog height is the stack's height plus 120, capped at 620. For example, a 300-high
        // stack gives 420, and a 600-high stack gives 620.
        var modal = new ModalWindowElement("Content packs", stack, [build],
            dialogSize: new TVVector(760, Math.Min(620, stack.GetSize().Y + 120)), closeOnBackdropClick: true)
        { OnCloseRequested = Close };
        live = modal;
        window.AddChild(modal, "contentPacks");
        previous?.Kill();
    }

    /// <summary>Every installed pack, with what it holds and a button to remove it.</summary>
    private static void AddInstalled(VerticalStackElement stack, WindowElement window, Song? song)
    {
        var installed = InstalledContentPacks.Current.All;
        stack.AddChild(Heading("Installed"), "installedHeading");

        // With nothing installed, the method returns after the message, so the note about removal
        // is not shown.
        if (installed.Count == 0)
        {
            stack.AddChild(Text("None yet. Build one below, or get one from the store.",
                () => DimText), "noPacks");
            return;
        }

        foreach (var pack in installed)
        {
            var manifest = pack.Manifest;
            var row = new FilledRectangleElement(0, 0, (int)Width, (int)RowHeight, new TVFillSolidColor(Color.Transparent));

            // A pack with an empty name shows a placeholder instead of a blank cell.
            var name = Text(manifest.Name.Length > 0 ? manifest.Name : "(unnamed pack)", () => BodyText);
            name.Set<PositionTrait>(new TVVector(0, 3), nameof(AddInstalled));
            name.Set<SizeTrait>(new TVVector(260, 18), nameof(AddInstalled));
            row.AddChild(name, "name");

            // For example, 3 items in sf2 and wav totalling 2,500,000 bytes, with no author, read
            // "3 items · sf2/wav · 2.4 MB".
            var detail = Text(manifest.Items.Count + (manifest.Items.Count == 1 ? " item · " : " items · ") +
                string.Join("/", manifest.Formats) + " · " + Size(pack.Bytes) +
                (manifest.Author.Length > 0 ? " · " + manifest.Author : ""), () => DimText);
            detail.Set<PositionTrait>(new TVVector(268, 4), nameof(AddInstalled));
            detail.Set<SizeTrait>(new TVVector(340, 18), nameof(AddInstalled));
            row.AddChild(detail, "detail");

            // The id is copied into a local so each button's handler removes its own pack.
            var captured = manifest.Id;
            var remove = new BasicButtonElement("Remove", Color.White, new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
                new TVVector(630, 0), new TVVector(88, 20), new TVEvent<ClickEventArgs>(_ =>
                {
                    // Uninstalls first and then rebuilds, so the row disappears and the list
                    // matches what remains installed.
                    InstalledContentPacks.Current.Uninstall(captured);
                    StatusBar.ShowTransient("Removed \"" + manifest.Name + "\"");
                    Build(window, song);
                })) { }
                .Set(Small, nameof(AddInstalled));
            row.AddChild(remove, "remove");

            stack.AddChild(row, "pack-" + manifest.Id);
        }

        stack.AddChild(Text("Removing a pack leaves songs that used it playing what they already loaded; they lose it the next time they are opened.",
            () => DimText), "removeNote");
    }

    /// <summary>
    /// The builder: the pack's name and details, the items in it, and the
    /// buttons that add to it and save it.
    /// </summary>
    private static void AddBuilder(VerticalStackElement stack, WindowElement window, Song? song)
    {
        stack.AddChild(Heading("Build a pack"), "buildHeading");

        // Each field starts from the stored value, so details typed before a rebuild or a reopen
        // come back. The second argument caps how many characters the field accepts.
        var name = Field(buildName, 80);
        var author = Field(buildAuthor, 80);
        var licence = Field(buildLicence, 60);
        var description = Field(buildDescription, 2000);

        stack.AddChild(Labelled("Name", name), "nameRow");
        stack.AddChild(Labelled("Author", author), "authorRow");
        stack.AddChild(Labelled("Licence", licence), "licenceRow");
        stack.AddChild(Labelled("Description", description), "descriptionRow");

        // Copies the trimmed field text back into the statics, treating null text as "". Every
        // handler that rebuilds or saves calls this first, because Build creates fresh fields from
        // the statics and would otherwise drop what was typed.
        void Remember()
        {
            buildName = (name.Text ?? "").Trim();
            buildAuthor = (author.Text ?? "").Trim();
            buildLicence = (licence.Text ?? "").Trim();
            buildDescription = (description.Text ?? "").Trim();
        }

        stack.AddChild(Spacer(6), "buildGap");

        if (building.Count == 0)
        {
            stack.AddChild(Text("Nothing in it yet. Add a SoundFont, an SFZ or a wav — and anything in this song's wave bank can go in as a wav.",
                () => DimText), "empty");
        }
        else
        {
            foreach (var entry in building)
                stack.AddChild(ItemRow(entry, window, song, Remember), "item-" + entry.Item.Id);
        }

        stack.AddChild(Spacer(6), "buttonsGap");

        var buttons = new FilledRectangleElement(0, 0, (int)Width, 28, new TVFillSolidColor(Color.Transparent)) { };
        var addFile = new BasicButtonElement("Add a file...", Color.White,
            new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates }, new TVVector(0, 0),
            new TVVector(120, RowHeight), new TVEvent<ClickEventArgs>(_ =>
            {
                Remember();
                // Opening the picker only starts the pick; the file comes back later through the
                // poller. Remember runs first because OnPicked ends in a rebuild.
                FilePicker.Open(".sf2,.ezsf,.sfz,.wav");
                picker.Pending = true;
            })) { }
            .Set(Small, nameof(AddBuilder));
        buttons.AddChild(addFile, "addFile");

        // The count is taken when the modal is built and captured by the handler. It is above 0
        // only when the song and its wave bank are non-null, which the song! below relies on.
        int bankCount = song?.WaveBank?.Entries?.Count ?? 0;
        var addBank = new BasicButtonElement(bankCount > 0 ? "Add the wave bank (" + bankCount + ")" : "Wave bank is empty",
            Color.White, new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates }, new TVVector(128, 0),
            new TVVector(190, RowHeight), new TVEvent<ClickEventArgs>(_ =>
            {
                if (bankCount == 0) return;
                Remember();
                int added = AddWaveBank(song!);
                StatusBar.ShowTransient(added > 0
                    ? "Added " + added + (added == 1 ? " wave" : " waves") + " from the bank"
                    : "Those waves are already in the pack");
                Build(window, song);
            })) { }
            .Set(Small, nameof(AddBuilder));
        buttons.AddChild(addBank, "addBank");

        var save = new BasicButtonElement("Save pack...", Color.White, new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
            new TVVector(490, 0), new TVVector(110, RowHeight), new TVEvent<ClickEventArgs>(_ => { Remember(); SavePack(window, song, install: false); })) { }
            .Set(Small, nameof(AddBuilder));
        buttons.AddChild(save, "save");

        var install = new BasicButtonElement("Save & install", Color.White, new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
            new TVVector(606, 0), new TVVector(112, RowHeight), new TVEvent<ClickEventArgs>(_ => { Remember(); SavePack(window, song, install: true); })) { }
            .Set(Small, nameof(AddBuilder));
        buttons.AddChild(install, "install");

        stack.AddChild(buttons, "buttons");

        // For example, two items of 400,000 and 900,000 bytes read "1.2 MB in 2 items".
        if (building.Count > 0)
            stack.AddChild(Text(Total() + " in " + building.Count + (building.Count == 1 ? " item" : " items") +
                ". The item ids are minted once and kept: build the same pack again with one more sound in it and " +
                "every song that used the others still finds them.", () => DimText), "totals");

        // Rebound on every build so that a pick lands in AddFile and then rebuilds against the
        // current window and song.
        picker.OnPicked = (fileName, bytes) => { AddFile(fileName, bytes); Build(window, song); };
        stack.AddChild(picker, "picker");
    }

    /// <summary>
    /// Writes the pack and offers it for saving; with install, it is also
    /// installed here.
    /// </summary>
    private static void SavePack(WindowElement window, Song? song, bool install)
    {
        // An empty pack is refused before a missing name, and neither check opens a save dialog.
        if (building.Count == 0) { StatusBar.ShowTransient("Add something to the pack first"); return; }
        if (buildName.Length == 0) { StatusBar.ShowTransient("Give the pack a name"); return; }

        // Every built pack is written as version 1 under the id kept since Show.
        var manifest = new ContentPackManifest
        {
            Id = buildId, Name = buildName, Author = buildAuthor, Description = buildDescription,
            Licence = buildLicence, Version = 1,
        };

        byte[] bytes;
        ContentPackManifest written;
        try
        {
            using var stream = new MemoryStream();
            // Write returns the manifest as it was written, and its item count is used in the
            // messages. If building throws, the method reports and returns before any save dialog
            // opens.
            written = ContentPackWriter.Write(stream, manifest, building);
            bytes = stream.ToArray();
        }
        catch (Exception ex) { StatusBar.ShowTransient("Could not build the pack: " + ex.Message); return; }

        var outcome = SaveFilePicker.Save(buildName + ".zip", bytes, "content pack");
        if (outcome.Failed) { StatusBar.ShowTransient(outcome.Error!); return; }
        // A cancelled save ends here only when not installing. With install, the pack is still
        // installed from the same bytes.
        if (outcome.Path is null && !install) return;                 // the save sheet was cancelled

        if (install)
        {
            try
            {
                // Installs the same zip bytes under the same file name. On success, the modal is
                // rebuilt so the new pack shows in the installed list.
                InstalledContentPacks.Current.InstallZip(buildName + ".zip", bytes, "built here");
                StatusBar.ShowTransient("Installed \"" + written.Name + "\" — " + written.Items.Count + " item(s)");
                Build(window, song);
            }
            catch (Exception ex) { StatusBar.ShowTransient("Saved, but could not install it: " + ex.Message); }
        }
        else StatusBar.ShowTransient("Wrote " + Path.GetFileName(outcome.Path) + " — " + written.Items.Count + " item(s), " + Total());
    }

    /// <summary>Items, with what each one is and how big it is — and the row to take it back out of the pack.</summary>
    private static Element ItemRow(ContentPackEntry entry, WindowElement window, Song? song, Action keep)
    {
        var row = new FilledRectangleElement(0, 0, (int)Width, (int)RowHeight, new TVFillSolidColor(Color.Transparent));

        var name = Text(entry.Item.Name, () => BodyText);
        name.Set<PositionTrait>(new TVVector(0, 3), nameof(ItemRow));
        name.Set<SizeTrait>(new TVVector(300, 18), nameof(ItemRow));
        row.AddChild(name, "name");

        // For example, a 5,000-byte wav reads "wav · 4 KB".
        var detail = Text(entry.Item.Format + " · " + Size(entry.Bytes.Length), () => DimText);
        detail.Set<PositionTrait>(new TVVector(308, 4), nameof(ItemRow));
        detail.Set<SizeTrait>(new TVVector(200, 18), nameof(ItemRow));
        row.AddChild(detail, "detail");

        var captured = entry;
        var remove = new BasicButtonElement("Remove", Color.White, new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
            new TVVector(630, 0), new TVVector(88, 20), new TVEvent<ClickEventArgs>(_ =>
            {
                keep();                                  // what is typed so far survives the rebuild
                // Removes this exact entry object, not an entry matched by name.
                building.Remove(captured);
                Build(window, song);
            })) { }
            .Set(Small, nameof(ItemRow));
        row.AddChild(remove, "remove");

        return row;
    }

    /// <summary>
    /// Adds a picked file as one item; its extension decides the format, and
    /// a file of any other kind is refused.
    /// </summary>
    private static void AddFile(string fileName, byte[] bytes)
    {
        // An empty format means the extension is not one a pack can carry. The file is then
        // refused, and its bytes are not kept.
        string format = ContentFormats.FromExtension(fileName);
        if (format.Length == 0)
        {
            StatusBar.ShowTransient("A pack can carry a wav, an sf2, an ezsf or an sfz — not " + System.IO.Path.GetExtension(fileName));
            return;
        }

        building.Add(new ContentPackEntry
        {
            Item = new ContentItem { Name = System.IO.Path.GetFileNameWithoutExtension(fileName), Format = format },
            Bytes = bytes,
        });
    }

    /// <summary>
    /// Adds what the current song holds — its wave bank — as wav items. A
    /// wave that is already aboard is left where it is. Returns how many
    /// were added.
    /// </summary>
    private static int AddWaveBank(Song song)
    {
        int added = 0;
        foreach (var wave in song.WaveBank!.Entries)
        {
            // An unnamed wave is named from the count added so far. Duplicates are matched against
            // every entry, files included, ignoring case. For example, with "kick" already in the
            // pack and a bank of "Kick" and an unnamed wave, "Kick" is skipped and the unnamed
            // wave becomes "wave 1".
            string itemName = string.IsNullOrWhiteSpace(wave.Name) ? "wave " + (added + 1) : wave.Name;
            if (building.Exists(e => string.Equals(e.Item.Name, itemName, StringComparison.OrdinalIgnoreCase))) continue;
            var bytes = WaveBankWav.For(wave);
            // A wave with no wav bytes is skipped and not counted, so the returned total can be
            // smaller than the bank.
            if (bytes is null || bytes.Length == 0) continue;
            building.Add(new ContentPackEntry { Item = new ContentItem { Name = itemName, Format = "wav" }, Bytes = bytes });
            added++;
        }
        return added;
    }

    private static string Total()
    {
        long bytes = 0;
        foreach (var entry in building) bytes += entry.Bytes.Length;
        return Size(bytes);
    }

    /// <summary>
    /// Below 1 MiB, the size is shown in whole KB, rounded down but at least 1, so 300 bytes reads
    /// "1 KB" and 5,000 reads "4 KB". From 1 MiB up, it is shown in MB to one decimal in the
    /// current culture, so 1,572,864 reads "1.5 MB".
    /// </summary>
    private static string Size(long bytes) =>
        bytes < 1024 * 1024 ? Math.Max(1L, bytes / 1024) + " KB" : (bytes / 1048576.0).ToString("0.0", CultureInfo.CurrentCulture) + " MB";

    // -- helpers ---------------------------------------------------------

    private static Element Labelled(string label, TextFieldElement field)
    {
        var row = new FilledRectangleElement(0, 0, (int)Width, 28, new TVFillSolidColor(Color.Transparent));

        var name = Text(label, () => DimText);
        name.Set<PositionTrait>(new TVVector(0, 5), nameof(Labelled));
        name.Set<SizeTrait>(new TVVector(90, 18), nameof(Labelled));
        row.AddChild(name, "label");

        var box = field;
        box.Set<PositionTrait>(new TVVector(94, 0), nameof(Labelled));
        box.Set<SizeTrait>(new TVVector(626, FieldHeight), nameof(Labelled));
        // Fits the stored text into the box after it has been sized.
        box.FitText();
        row.AddChild(box, "field");

        return row;
    }

    private static TextFieldElement Field(string initial, int maxLength) =>
        new() { MaxLength = maxLength, Text = initial ?? "" };

    private static TextElement Heading(string text)
    {
        var heading = new TextElement();
        heading.Set<SizeTrait>(new TVVector(Width, 22), nameof(Heading));
        heading.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, nameof(Heading));
        heading.Set<ForegroundColorTrait>(new TVColor(() => BodyText), nameof(Heading));
        heading.Set<TextTrait>(new TVText(text), nameof(Heading));
        return heading;
    }

    private static TextElement Text(string text, Func<Color> colour)
    {
        // The line is sized twice. First it gets the full width so its wrapped height can be
        // measured, then it is resized to that height, with a minimum of 18.
        var line = new TextElement { WordWrap = true };
        line.Set<SizeTrait>(new TVVector(Width, 18), nameof(Text));
        line.Set<FontTrait>(Small, nameof(Text));
        line.Set<ForegroundColorTrait>(new TVColor(colour), nameof(Text));
        line.Set<TextTrait>(new TVText(text ?? ""), nameof(Text));
        line.Set<SizeTrait>(new TVVector(Width, Math.Max(18, line.CalculatedSize().Y)), nameof(Text));
        return line;
    }

    private static Element Spacer(int height) =>
        new FilledRectangleElement(0, 0, (int)Width, height, new TVFillSolidColor(Color.Transparent));

    /// <summary>
    /// The cell a picked file comes back through. FilePicker can only park
    /// the result, so this polls for it while a pick is pending and hands
    /// it on.
    /// </summary>
    private sealed class PickPoller : FilledRectangleElement
    {
        public bool Pending { get; set; }

        /// <summary>What to do with a picked file.</summary>
        public Action<string, byte[]>? OnPicked { get; set; }

        public PickPoller() : base(0, 0, 0, 0, new TVFillSolidColor(Color.Transparent)) { }

        /// <summary>
        /// Calls base.Update first, then polls only while a pick is pending. A null from TakePicked
        /// means the pick has not finished, so it polls again on the next Update.
        /// </summary>
        public override void Update(Element? parent = null)
        {
            base.Update(parent);
            if (!Pending) return;

            var picked = FilePicker.TakePicked();
            if (picked is null) return;
            // Pending is cleared before OnPicked runs, so the rebuild that OnPicked triggers
            // starts with no pick outstanding, and the same file is not handed on twice.
            Pending = false;

            OnPicked?.Invoke(picked.Value.Item1, picked.Value.Item2);
        }
    }
}
