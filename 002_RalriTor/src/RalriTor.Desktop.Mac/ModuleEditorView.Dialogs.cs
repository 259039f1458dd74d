using System.Globalization;
using GustUI;
using GustUI.Elements;
using GustUI.Models;
using GustUI.TraitValues;
using GustUI.Traits;
using static GustUI.UIFont;
using Microsoft.Xna.Framework;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Core.Editing;
using RalriTor.Data;

namespace RalriTor;

public partial class ModuleEditorView : IViewMenuContext
{
    private void OpenSaveDialog()
    {
        // Anything that is not an audio effect counts as an instrument here. Instruments get a
        // 170-pixel-tall body with room for the voices row; audio effects get 110 pixels.
        bool isInstrument = device.Kind != ChainDeviceKind.Audio;
        var area = new FilledRectangleElement(0, 0, 360, isInstrument ? 170 : 110,
            new TVFillSolidColor(Color.Transparent), 0, (Color?)null);

        area.AddChild(OwnedDialog.Label("Name", 0, 0, 360), "name-label");
        var field = OwnedDialog.Field(savedName, 0, 22, 360);
        area.AddChild(field, "name");
        TooltipElement.Attach(field, "Module name");

        area.AddChild(OwnedDialog.Label("Category", 0, 58, 360), "category-label");
        var categoryField = OwnedDialog.Field(ModuleCategories.Normalise(device.Category), 0, 80, 334);
        categoryField.Placeholder = "Synth, Rompler, Reverb…";
        area.AddChild(categoryField, "category");
        TooltipElement.Attach(categoryField, "How the Add menu groups this module — anything you like");

        // Stays null for audio effects. Every submit path passes it to TrySaveAs as it is.
        InputFieldElement? voicesField = null;
        if (isInstrument)
        {
            area.AddChild(OwnedDialog.Label("Voices", 0, BankWidth, 360), "voices-label");
            // A stored count of zero or less opens as 1, so the field never starts below the
            // 1-to-16 range the tooltip gives.
            voicesField = OwnedDialog.Field(Math.Max(1, device.MaxVoices)
                .ToString(CultureInfo.InvariantCulture), 0, 138, 80);
            area.AddChild(voicesField, "voices");
            TooltipElement.Attach(voicesField,
                "How many notes this module can play at once, 1 to 16. One means a new note cuts off the one before it.");

            var hint = MakeText("1 = mono. Overlapping notes beyond this are cut off.",
                fontSmall, new TVColor(() => DimText), 250);
            hint.ElementTrait<PositionTrait>().Set(new TVVector(92, 144));
            area.AddChild(hint, "voices-hint");
        }

        // The category picker sits at (338, 83), just right of the 334-wide category field. Its
        // Close is passed to the dialog as the on-closed action, so the picker goes away with the
        // dialog.
        var picker = CategoryField.Attach(window, categoryField,
            ModuleCategories.Offer(ModuleLibrary.CategoriesInUse(song), device.Kind == ChainDeviceKind.Audio), area,
            338, 83);

        // Enter in any field and the Save button all run the same TrySaveAs with the same three
        // fields.
        field.OnSubmit = _ => TrySaveAs(field, voicesField, categoryField);
        categoryField.OnSubmit = _ => TrySaveAs(field, voicesField, categoryField);
        if (voicesField != null)
            voicesField.OnSubmit = _ => TrySaveAs(field, voicesField, categoryField);

        ShowEditorDialog("module-save-dialog", "Save module as", area, picker.Close,
            OwnedDialog.FooterButton("Save", true, () => TrySaveAs(field, voicesField, categoryField)),
            OwnedDialog.FooterButton("Cancel", false, CloseEditorDialog));
        OwnedDialog.Focus(field);
    }


    private void ShowEditorDialog(string elementName, string title, FilledRectangleElement body,
        Action? onClosed, params BasicButtonElement[] buttons)
        => editorDialog.Show(window, elementName, title, body, onClosed, buttons);

    private void CloseEditorDialog() => editorDialog.Close();

    /// <summary>Name, category and voice count for this module, opened over a card of its own.</summary>
    private void OpenPropertiesDialog()
    {
        // Closes any inline editor dialog first, so the properties card is never open over it.
        CloseEditorDialog();
        ModulePropertiesModal.Show(window, device, song, values =>
        {
            // A null description is stored as an empty string. The saved name is kept, and only
            // category and voices go through CommitSave.
            device.Description    = values.Description ?? "";
            device.ChannelArtAssetId = values.ChannelArt;
            CommitSave(savedName, values.Category, values.Voices);
        });
    }

    /// <summary>Opens the preset browser.</summary>
    private void OpenPresetPopup(Microsoft.Xna.Framework.Vector2 screenPos)
    {
        ClosePresetPopup();
        PresetBrowserModal.Open(window, song, channel, device, history);
    }

    private void ClosePresetPopup()
    {
        presetPopup?.Kill();
        presetPopup = null;
    }

    private void ApplyPreset(Preset preset)
    {
        ClosePresetPopup();

        // Applying a preset is ordinary structural editing, so it goes into the same
        // History as every other change — Ctrl+Z walks it back as one step.
        history.Do(new ApplyPresetEdit(channel.Id, device.Id, preset,
            ModuleLibrary.SourceDefinitionOf(device, song)));

        // Don't let the first drag afterwards fold into this step.
        history.BreakCoalescing();

        StatusBar.ShowTransient($"Applied preset \"{preset.Name}\" (Ctrl+Z undoes)");
    }

    private void OpenSaveAsPresetDialog()
    {
        ClosePresetPopup();

        // Fifty-two pixels holds only the label at 0 and the field 22 pixels below it.
        var area = new FilledRectangleElement(0, 0, 360, 52,
            new TVFillSolidColor(Color.Transparent), 0, (Color?)null);
        area.AddChild(OwnedDialog.Label("Name", 0, 0, 360), "label");
        var field = OwnedDialog.Field(DeviceTitle() + " preset", 0, 22, 360);
        area.AddChild(field, "name");
        TooltipElement.Attach(field, "Preset name");

        field.OnSubmit = _ => TrySavePreset(field);
        ShowEditorDialog("module-preset-save-dialog", "Save preset as", area, null,
            OwnedDialog.FooterButton("Save", true, () => TrySavePreset(field)),
            OwnedDialog.FooterButton("Cancel", false, CloseEditorDialog));
        OwnedDialog.Focus(field);
    }

    /// <summary>One row per module from a file pack, showing which item it points at.</summary>
    private void BuildPackItemRow(ModuleInstance module, Element body, int tab, int y, int width)
    {
        // Each row is inset 4 scaled pixels on each side and is 2 pixels shorter than a node row,
        // so stacked rows show a gap.
        var row = new FilledRectangleElement(tab + S(4), y, width - tab - S(8), NodeRowHeight - S(2),
            new TVFillSolidColor(new Color(46, 46, 58)), 1,
            () => NodeBorder);
        body.AddChild(row, "pack-item-row");

        row.ElementName = "pack-item-row";

        // The truncation width is divided by zoom because the width is in scaled pixels. The
        // 0.0001 floor keeps a zoom of zero from dividing by zero.
        var label = MakeText(TextElement.Truncate(PackItemCaption(module), fontSmall,
            (width - tab - S(16)) / Math.Max(0.0001f, zoom)), NodeFont,
            new TVColor(() => TextColor), width - tab - S(16));
        label.ElementTrait<PositionTrait>().Set(new TVVector(S(4), S(2)));
        row.AddChild(label, "text");

        // The handlers keep only the ID and look the component up again when they run, so they act
        // on the device's current component.
        var moduleId = module.Id;
        // Pressing captures the pointer so the release comes back to this row. The action runs on
        // release.
        row.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => row.CapturePointer()));
        row.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            // When graph edits are not allowed, the picker is not opened.
            if (!MayChangeGraph()) { RefuseGraphEdit(); return; }
            OpenContentPickerFor(moduleId);
        }));

        TooltipElement.Attach(row, "Choose the pack item this component points at (opens the content pack browser)");
    }

    /// <summary>One row per module that CARRIES its file — the file travels inside the
    /// module. A left click adds or replaces the file; the right-click menu can set its
    /// credit and licence (the store needs one to publish a module) or remove the file.</summary>
    private void BuildEmbeddedFileRow(ModuleInstance module, Element body, int tab, int y, int width)
    {
        var row = new FilledRectangleElement(tab + S(4), y, width - tab - S(8), NodeRowHeight - S(2),
            new TVFillSolidColor(new Color(46, 46, 58)), 1,
            () => NodeBorder);
        body.AddChild(row, "embedded-file-row");

        row.ElementName = "embedded-file-row";

        var label = MakeText(TextElement.Truncate(EmbeddedFileCaption(module), fontSmall,
            (width - tab - S(16)) / Math.Max(0.0001f, zoom)), NodeFont,
            new TVColor(() => TextColor), width - tab - S(16));
        label.ElementTrait<PositionTrait>().Set(new TVVector(S(4), S(2)));
        row.AddChild(label, "text");

        var moduleId = module.Id;
        row.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => row.CapturePointer()));
        row.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            if (!MayChangeGraph()) { RefuseGraphEdit(); return; }
            PickEmbeddedFileFor(moduleId);
        }));

        row.AddTrait<OnRightClickTrait>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            var items = new List<MenuItemModel>
            {
                new MenuItemModel
                {
                    Text = module.ContentItemId == null ? "Add a file…" : "Replace the file…",
                    Icon = UIFont.Icon(Symbol.Import),
                    Action = _ => PickEmbeddedFileFor(moduleId)
                }
            };
            // Credit and removal are offered only while the component points at a file. This is
            // read when the menu opens.
            if (module.ContentItemId != null)
            {
                items.Add(new MenuItemModel
                {
                    Text   = "Credit and licence…",
                    Icon   = UIFont.Icon(Symbol.Settings),
                    Action = _ => EditEmbeddedCreditFor(moduleId)
                });
                items.Add(new MenuItemModel
                {
                    Text = "Remove the file", Icon = UIFont.Icon(Symbol.Delete),
                    Action = _ => ClearEmbeddedFileFor(moduleId)
                });
            }

            var menu = new FruitPopupMenu(items, 260);
            menu.Set<PositionTrait>(new TVVector(args.MouseState.X, args.MouseState.Y), nameof(BuildEmbeddedFileRow));
            menu.Depth = 500000;
            window.AddChild(menu, "module-embedded-menu");
        }));

        TooltipElement.Attach(row,
            "The file this module CARRIES — it travels inside the module, so the module plays " +
            "anywhere without anything else installed. Click to choose one; right-click to set " +
            "its credit and licence (the store needs one to publish it), replace or remove it.");
    }

    /// <summary>The credit form for a carried file, over the draw surface.</summary>
    private void EditEmbeddedCreditFor(Guid moduleId)
    {
        // The file must be found in the saved module definition. An unsaved module, or a file ID
        // missing from its embedded content, gets a toast and no form.
        var module = device.Components.Find(c => c.Id == moduleId);
        var definition = SourceDefinition();
        var item = module?.ContentItemId is Guid itemId
            ? definition?.EmbeddedContent.Find(c => c.Id == itemId)
            : null;
        if (definition == null || item == null)
        {
            Toasts.Keep("This component's file is not in a saved module, so there is nothing to credit yet.");
            return;
        }

        EmbeddedCreditModal.Show(window, item, () =>
        {
            // The form mutated the item in place; persist the module so the credit
            // rides with it wherever it is shared or listed from.
            ModuleLibrary.SaveToLibrary(definition, ModuleLibrary.AllDefinitions(song), song);
            StatusBar.ShowTransient($"{item.Name}: {(string.IsNullOrWhiteSpace(item.Licence) ? "no licence set" : item.Licence)}");
            RebuildGraphUi();
        });
    }

    /// <summary>The SoundFont a SoundFont Player imported with — the module's, the song's
    /// or a library module's copy, by the module's own ID.</summary>
    private SoundFontEntry? ImportedFontFor(ModuleInstance module)
    {
        // Lookup order by font ID: this module's definition, then the song, then every library
        // definition. The first match wins.
        if (module.SoundFontId is not Guid id) return null;

        var font = SourceDefinition()?.SoundFonts.Find(f => f.Id == id)
                   ?? song?.SoundFonts.Find(f => f.Id == id);
        if (font == null)
            foreach (var definition in ModuleLibrary.AllDefinitions(song))
            {
                font = definition.SoundFonts.Find(f => f.Id == id);
                if (font != null) break;
            }
        // Only an imported font with data is returned. A built-in font (non-blank BuiltInKey) or a
        // copy with no bytes gives null.
        return font != null && string.IsNullOrWhiteSpace(font.BuiltInKey) && font.Data is { Length: > 0 } ? font : null;
    }

    /// <summary>The credit form for an IMPORTED SoundFont. Its credit lives on the song
    /// font (several parts may share one) and is copied onto any module that carries a
    /// copy. A factory font has nothing to credit.</summary>
    private void EditSoundFontCreditFor(Guid moduleId)
    {
        var module = device.Components.Find(c => c.Id == moduleId);
        var font = module == null ? null : ImportedFontFor(module);
        if (font == null)
        {
            Toasts.Keep("This SoundFont player has no imported SoundFont to credit. A factory font needs none.");
            return;
        }

        var fontId = font.Id;
        var fontName = font.Name;
        EmbeddedCreditModal.Show(window, font, credit =>
        {
            // Every copy of the same font — the song's, and a module's own carry — would
            // otherwise disagree about its licence.
            if (song != null && song.SoundFonts.Exists(f => f.Id == fontId))
            {
                // With a history, the song's copy changes through an undoable edit. Without one,
                // the credit is written straight onto the song's font.
                if (history != null) history.Do(new SetSoundFontCreditEdit(fontId, credit));
                else credit.WriteTo(song.SoundFonts.Find(f => f.Id == fontId)!);
            }
            // Library copies are written directly, outside the history.
            foreach (var definition in ModuleLibrary.AllDefinitions(song))
            {
                var copy = definition.SoundFonts.Find(f => f.Id == fontId);
                if (copy != null) credit.WriteTo(copy);
            }
            credit.WriteTo(font);   // the module open here holds its own copy too
            // Saving the owning definition stores the credit with the module open here.
            var owner = SourceDefinition();
            if (owner != null)
                ModuleLibrary.SaveToLibrary(owner, ModuleLibrary.AllDefinitions(song), song);

            StatusBar.ShowTransient($"{fontName}: {(string.IsNullOrWhiteSpace(credit.Licence) ? "no licence set" : credit.Licence)}");
            RebuildGraphUi();
        });
    }

    /// <summary>Remove the file this module carries.</summary>
    private void ClearEmbeddedFileFor(Guid moduleId)
    {
        var definition = SourceDefinition();
        if (definition == null) return;   // a brand-new song, not yet saved to a library

        // A false result means the edit was refused, so no coalescing break and no status line.
        if (!GraphEdit(new SetComponentContentEdit(channel.Id, device.Id, moduleId, definition.Id, null))) return;
        // Keeps the next edit from merging into this one, as ApplyPreset does.
        history.BreakCoalescing();
        StatusBar.ShowTransient("Cleared the file (Ctrl+Z undoes)");
    }

    private string EmbeddedFileCaption(ModuleInstance module)
    {
        if (module.ContentItemId is not Guid itemId) return "Add file...";

        var item = SourceDefinition()?.EmbeddedContent.Find(c => c.Id == itemId);
        if (item == null) return "(file not in this module)";

        // 1,048,576 bytes and up show in MB to one decimal, so 3,145,728 bytes shows "3.0 MB".
        // Below that, whole KB rounded down with a floor of 1: 500 bytes shows "1 KB", 10,000
        // bytes shows "9 KB", and no data shows "1 KB".
        long bytes = item.Data?.LongLength ?? 0;
        string size = bytes >= 1_048_576
            ? (bytes / 1_048_576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB"
            : $"{Math.Max(1, bytes / 1024)} KB";
        return $"{item.Name}  -  {size}  -  {(string.IsNullOrWhiteSpace(item.Licence) ? "no licence" : item.Licence)}";
    }

    private void PickEmbeddedFileFor(Guid moduleId)
    {
        var module  = device.Components.Find(c => c.Id == moduleId);
        if (module == null) return;

        // A file belongs to a MODULE. Without a saved module there is nothing to carry it.
        var definition = SourceDefinition();
        if (definition == null)
        {
            Toasts.Keep("Save this module to your library first (Ctrl+S) - a file belongs to a module, and this one is not saved yet.");
            return;
        }

        FilePicker.Open(".wav,.sf2,.ezsf,.sfz");
        (string FileName, byte[] Bytes)? picked = FilePicker.TakePicked();
        // Null means nothing was picked.
        if (picked == null) return;

        string format = ContentFormats.FromExtension(picked.Value.FileName);
        // An empty format means the extension is not one a module can carry.
        if (format.Length == 0)
        {
            Toasts.Keep(
                $"selbevex does not read {Path.GetExtension(picked.Value.FileName)} files. " +
                "A module can carry a wav, an sf2, an ezsf or an sfz.");
            return;
        }

        EmbeddedContentItem item = new()
        {
            Name   = Path.GetFileNameWithoutExtension(picked.Value.FileName),
            Format = format,
            Data   = picked.Value.Bytes
        };
        // The item is added and the module saved before the component is pointed at it, so the
        // edit names an item the saved module already holds.
        definition.EmbeddedContent.Add(item);

        // Persist the module with its new file, then point the component at it.
        ModuleLibrary.SaveToLibrary(definition, ModuleLibrary.AllDefinitions(song), song);

        GraphEdit(new SetComponentContentEdit(channel.Id, device.Id, moduleId, definition.Id, item.Id));
        history.BreakCoalescing();
        Toasts.Keep($"Added {item.Name} to {definition.Name} - it travels with the module now.");
    }

    /// <summary>The caption for a pack item's row — its name, under its pack's.</summary>
    private string PackItemCaption(ModuleInstance module)
    {
        // Matched by item ID against the song's content entries only.
        if (module.ContentItemId is not Guid itemId) return "Choose item...";

        foreach (var item in song.Content)
            if (item.ItemId == itemId) return $"{item.Name}  -  {item.PackName}";

        return "(item not in this song)";
    }

    /// <summary>
    /// The formats accepted by the modules this one feeds: for each wire leaving this
    /// module, the formats of the content input port it arrives at.
    /// </summary>
    private List<string> ConsumerFormats(Guid moduleId)
    {
        var formats = new List<string>();
        foreach (var wire in device.Wires)
        {
            // Only wires leaving this module count.
            if (wire.FromModuleId != moduleId) continue;

            var consumer = device.Components.Find(c => c.Id == wire.ToModuleId);
            if (consumer == null) continue;

            var descriptor = ModuleRegistry.Find(consumer, song.ModuleDefinitions);
            // Consumers whose descriptor cannot be found are skipped.
            if (descriptor == null) continue;

            // A port counts only if it is a content input and its ID equals the wire's target port
            // by ordinal, case-sensitive comparison.
            foreach (var port in descriptor.Ports)
                if (port.Direction == PortDirection.Input
                    && string.Equals(port.Id, wire.ToPortId, StringComparison.Ordinal)
                    && port.Kind == PortKind.Content)
                    foreach (var format in port.Formats)
                    {
                        string normal = ContentFormats.Normalise(format);
                        // Formats are normalised. Blank results are dropped, and duplicates keep
                        // their first position. With no consumers the list is empty.
                        if (normal.Length > 0 && !formats.Contains(normal)) formats.Add(normal);
                    }
        }

        return formats;
    }

    /// <summary>
    /// Open the content-pack browser on whatever pack item this module points at,
    /// writing straight back to it. The host owns the browser, so this hands over a
    /// <see cref="ContentSelection"/>.
    /// </summary>
    private void OpenContentPickerFor(Guid moduleId)
    {
        var module = device.Components.Find(c => c.Id == moduleId);
        if (module == null) return;

        // A component with a blank name is titled "Pack item".
        string name = string.IsNullOrWhiteSpace(module.Name) ? "Pack item" : module.Name;

        game.OpenContentPicker(new ContentSelection
        {
            Title   = name,
            Formats = ConsumerFormats(moduleId),
            Read    = () => module.ContentPackId is Guid p && module.ContentItemId is Guid i
                ? (p, i) : null,
            Write   = (pack, item) =>
            {
                // Record the item in the song, then point the component at it.
                history.Do(new AddContentRefEdit(InstalledContentPacks.RefFor(pack, item)));
                // The content entry is added to the song before the component is pointed at it.
                GraphEdit(new SetComponentContentEdit(channel.Id, device.Id, moduleId, pack.Manifest.Id, item.Id));
                history.BreakCoalescing();
            },
            Clear = () =>
            {
                // Clearing drops both the pack and the item from the component.
                GraphEdit(new SetComponentContentEdit(channel.Id, device.Id, moduleId, null, null));
                history.BreakCoalescing();
            },
            Close = () => game.CloseContentPicker()
        });
    }
}
