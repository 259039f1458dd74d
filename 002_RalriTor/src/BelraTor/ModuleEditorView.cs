/*
 * Builds the module editor's right-click menus, readout dialog and wire scaler popover, plus
 * saving, exporting and publishing the device as a library definition. Port menus disconnect wires
 * and delete removable port units; control menus reset a value, toggle panel membership or open
 * the readout dialog. Changes go through GraphEdit or history.Do, and history.BreakCoalescing is
 * called once a user action is complete. Menus are FruitPopupMenu elements placed at the mouse,
 * given depth 500000 and added to the window. The methods share the device, song, channel,
 * history, selection, saved name and scaler state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RalriTor.Data;
using Selbevex.Audio;
using Selbevex.Core;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Extensions;
using GustUI.Models;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using static GustUI.UIFont;

namespace RalriTor;

public partial class ModuleEditorView : IViewMenuContext
{
    /// <summary>Right-click a port dot → a menu that disconnects its plugged wires, one at a time or
    /// all together, plus the port's removable unit when its component allows one.</summary>
    void AttachPortMenu(FilledRectangleElement element, PortDot dot)
    {
        // The items are built inside the click handler, so the menu lists the wires present when
        // it opens, not when the trait was attached.
        element.AddTrait<OnRightClickTrait>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            var wires = WiresAt(dot);
            var items = new List<MenuItemModel>();
            // With nothing plugged in, one disabled entry names the port, so the menu still opens
            // with something in it.
            if (wires.Count == 0)
            {
                items.Add(new MenuItemModel { Text = $"Nothing plugged into “{PortLabel(dot.Desc)}”", Enabled = false });
            }
            foreach (var wire in wires)
            {
                // The id is copied into a local so that each item's action removes its own wire.
                var wireId = wire.Id;
                items.Add(new MenuItemModel
                {
                    Text = $"Disconnect from {FarEndLabel(wire, dot)}",
                    Icon = Icon(Symbol.link_slash),
                    Action = _ => RemoveWire(wireId),
                });
            }
            // "Disconnect all" appears only with two or more wires; with a single wire, its own
            // item already does the same.
            if (wires.Count > 1)
            {
                // Ids are gathered when the menu is built; RemoveWire returns early for any id no
                // longer on the device.
                var all = new List<Guid>(wires.Count);
                foreach (var w in wires) all.Add(w.Id);
                items.Add(new MenuItemModel
                {
                    Text = $"Disconnect all {wires.Count}",
                    Icon = Icon(Symbol.trash_can),
                    Action = _ =>
                    {
                        // quiet skips the per-wire coalescing break and message, so they happen
                        // once after the loop, e.g. three wires give one "Disconnected 3 wires".
                        foreach (var w in all) RemoveWire(w, quiet: true);
                        history.BreakCoalescing();
                        StatusBar.ShowTransient($"Disconnected {all.Count} wires (Ctrl+Z undoes)");
                    },
                });
            }
            // This may append a delete entry after the disconnect items.
            AddPortUnitDeleteItem(dot, items);
            var menu = new FruitPopupMenu(items, 300);
            menu.Set<PositionTrait>(new TVVector(args.MouseState.X, args.MouseState.Y));
            menu.Depth = 500000;
            window.AddChild(menu, "module-port-menu");
        }));
    }

    /// <summary>Appends a delete option for the right-clicked port's removable unit (an end
    /// input/output or a whole block), when its component's port growth offers one.</summary>
    void AddPortUnitDeleteItem(PortDot dot, List<MenuItemModel> items)
    {
        // A dot with no module id belongs to the device's input/output bank and has no removable
        // unit.
        if (dot.ModuleId is not { } moduleId) return;
        var component = device.Components.Find(m => m.Id == moduleId);
        var direction = dot.IsInput ? PortDirection.Input : PortDirection.Output;
        // Growth stays null if the component is gone, its definition isn't registered, or it has
        // no growth for this direction.
        var growth = component is null ? null
            : ModuleRegistry.Find(component, song.ModuleDefinitions)?.Growth(direction);
        // Growth is non-null only when the component was found, which the null-forgiving operator
        // relies on; 0 means no removable unit.
        int unit = growth?.RemovableUnit(component!, dot.PortId) ?? 0;
        if (unit == 0) return;
        items.Add(new MenuItemModel { Text = "" });
        items.Add(new MenuItemModel
        {
            Text = $"Delete {growth!.UnitLabel(unit)}",
            Icon = Icon(Symbol.trash_can),
            Action = _ => RemovePortUnit(moduleId, direction, unit),
        });
    }

    /// <summary>The wires plugged into the given dot.</summary>
    List<Wire> WiresAt(PortDot dot)
    {
        var result = new List<Wire>();
        foreach (var w in device.Wires)
        {
            // An input dot matches a wire's To end and an output dot its From end. Port ids
            // compare ordinally (case-sensitive), and a null module id on both sides matches a
            // bank end.
            bool hit = dot.IsInput
                ? w.ToModuleId == dot.ModuleId && string.Equals(w.ToPortId, dot.PortId, StringComparison.Ordinal)
                : w.FromModuleId == dot.ModuleId && string.Equals(w.FromPortId, dot.PortId, StringComparison.Ordinal);
            if (hit) result.Add(w);
        }
        return result;
    }

    /// <summary>A wire's far end as the menu names it — a component by its name and port, or this
    /// box's input/output bank.</summary>
    string FarEndLabel(Wire wire, PortDot near)
    {
        // The far end is the wire's opposite end from the clicked dot.
        var otherModuleId = near.IsInput ? wire.FromModuleId : wire.ToModuleId;
        var otherPort = near.IsInput ? wire.FromPortId : wire.ToPortId;

        // A null module id is a bank. For example, near an input dot, a wire from bank port "in1"
        // reads "the input bank · in1".
        if (otherModuleId is not { } farModuleId)
            return $"{(near.IsInput ? "the input bank" : "the output bank")} · {otherPort}";

        var module = device.Components.Find(m => m.Id == farModuleId);
        // A wire can still name a component that no longer exists on the device.
        if (module == null) return $"(missing component) · {otherPort}";
        // A blank component name falls back to its type's display name.
        var moduleName = string.IsNullOrWhiteSpace(module.Name) ? DisplayName(module.ModuleTypeId) : module.Name;

        var port = ModuleRegistry.Find(module, song.ModuleDefinitions)?.FindPort(otherPort);
        // The port is labelled through its definition, or by its raw id when the definition or
        // port isn't found.
        return $"{moduleName} · {(port != null ? PortLabel(port) : otherPort)}";
    }

    void RemoveWire(Guid wireId, bool quiet = false)
    {
        // An unknown id returns before the popover closes or an edit is made.
        if (device.Wires.Find(w => w.Id == wireId) == null) return;
        // The scaler popover is closed first because it may be showing this wire.
        CloseScalerPopover();
        // If GraphEdit fails, nothing more happens. When quiet is set, the caller breaks
        // coalescing and shows the status itself.
        if (!GraphEdit(new DeleteWireEdit(channel.Id, wireId, device.Id)) || quiet) return;
        history.BreakCoalescing();
        StatusBar.ShowTransient("Disconnected (Ctrl+Z undoes)");
    }

    /// <summary>Right-click a control → reset, show-in-panel and readout menu. On a device whose panel
    /// has no selection yet, the visibility toggle first marks every control the panel shows, all as
    /// one undo unit, so flipping that one control doesn't flip every control on the face.</summary>
    void AttachControlMenu(Element control, ModuleInstance module, PortDescriptor desc)
    {
        // Only the ids are captured; the handler looks the component up again each time the menu
        // opens.
        Guid moduleId = module.Id;
        string portId = desc.Id;
        menuControls.Add(control);
        control.AddTrait<OnRightClickTrait>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            // Re-read by id: the component may be gone by the time the menu opens.
            var current = device.Components.Find(m => m.Id == moduleId);
            if (current == null) return;
            var marks = PanelMarks();
            bool inPanel = marks.Contains((moduleId, portId));
            bool hasPanel = marks.Count > 0;
            // This value decides whether Reset is enabled: it is disabled when within 0.0001 of
            // the default.
            float value = CurrentValue(current, desc);
            var items = new List<MenuItemModel>
            {
                new MenuItemModel
                {
                    Text = $"Reset to {StackPanelView.FormatValue(current, desc, desc.Default)}",
                    Icon = Icon(Symbol.arrow_rotate_left),
                    Enabled = Math.Abs(value - desc.Default) > 0.0001f,
                    Action = _ =>
                    {
                        // The old value is passed as null when the component has no stored param
                        // for this port, so undo goes back to that absence.
                        history.Do(new SetModuleParamEdit(channel.Id, moduleId, portId,
                            current.Params.TryGetValue(portId, out var old) ? (float?)old : null,
                            desc.Default, device.Id));
                        history.BreakCoalescing();
                    },
                },
                new MenuItemModel
                {
                    Text = inPanel ? "Shown in the panel" : "Show in the panel",
                    Icon = inPanel ? Icon(Symbol.check) : null,
                    Action = _ =>
                    {
                        // A device whose panel had no selection yet marks every control it shows
                        // first, so flipping this one control doesn't flip every control on its face.
                        var choice = new List<IEdit>();
                        // Pre-marking happens only when the panel face was never edited and no
                        // component has a panel selection. Every pair in marks is set on first,
                        // and this control's toggle is added last so it decides its own pair.
                        if (!device.PanelFaceEdited && !ModuleRegistry.HasPanelSelection(device.Components))
                        {
                            foreach (var (markedModuleId, markedPortId) in marks)
                                choice.Add(new SetComponentInPanelEdit(channel.Id, markedModuleId, markedPortId, true, device.Id));
                        }
                        choice.Add(new SetComponentInPanelEdit(channel.Id, moduleId, portId,
                            !inPanel, device.Id));
                        // With no pre-marking the single edit is used directly; otherwise
                        // everything is wrapped in one CompositeEdit, making it one undo unit.
                        IEdit edit = choice.Count == 1 ? choice[0] : new CompositeEdit("choose the panel face", choice);
                        // A failed edit skips the coalescing break and the status message.
                        if (!GraphEdit(edit)) return;
                        history.BreakCoalescing();
                        StatusBar.ShowTransient(!inPanel
                            ? $"“{PortLabel(desc)}” is on this module's panel"
                            : $"“{PortLabel(desc)}” is off this module's panel");
                    },
                },
                new MenuItemModel
                {
                    Text = "Readout… (units, range, named values)",
                    Icon = Icon(Symbol.pencil),
                    Action = _ => OpenReadoutDialog(moduleId, desc),
                },
                new MenuItemModel
                {
                    // A disabled note on what the panel shows.
                    Text = hasPanel ? "(this module's panel shows only its marked controls)"
                                    : "(nothing marked — the panel shows every control)",
                    Enabled = false,
                },
            };
            var menu = new FruitPopupMenu(items, 340);
            menu.Set<PositionTrait>(new TVVector(args.MouseState.X, args.MouseState.Y));
            menu.Depth = 500000;
            window.AddChild(menu, "module-control-menu");
        }));
    }

    /// <summary>A small dialog that edits how one port's value reads — range, decimal places, unit
    /// suffix, format, sign and named values. An empty range (min = max) keeps the port's own
    /// reading; Clear goes back to it entirely.</summary>
    void OpenReadoutDialog(Guid moduleId, PortDescriptor desc)
    {
        var module = device.Components.Find(m => m.Id == moduleId);
        // A component deleted before the dialog opens leaves nothing to edit.
        if (module == null) return;
        var body = new FilledRectangleElement(0, 0, 440, 212, new TVFillSolidColor(Color.Transparent));
        var hint = MakeText("Leave the range empty (min = max) to keep the port's own reading.",
                            fontSmall, new TVColor(() => DimText), 440);
        hint.ElementTrait<PositionTrait>().Set(new TVVector(0, 0));
        body.AddChild(hint, "hint");

        const int rowH = BannerHeight;
        var fields = new List<TextFieldElement>();
        // Each row puts its label at the given top and x, with the field 16 pixels below; every
        // field is collected so that Enter in any of them applies.
        TextFieldElement Row(string label, string value, int top, int x, int width)
        {
            body.AddChild(MakeText(label, fontSmall, new TVColor(() => DimText), 220)
                .SetPosition(x, top), "lbl-" + label);
            var field = new TextFieldElement(x, top + 16, width, rowH,
                new TVFillSolidColor(new Color(28, 28, 36)), 1, new TVColor(() => NodeBorder))
            { Font = fontMain, Text = value, TextColor = new TVColor(() => TextColor) };
            body.AddChild(field, "field-" + label);
            fields.Add(field);
            return field;
        }
        // The first row holds Min, Max and Decimals side by side at x 0, 96 and 192; Unit and
        // Format share the second row, and Named values spans the third.
        var minField = Row("Min", Num(module.DisplayMin), BannerHeight, 0, 86);
        var maxField = Row("Max", Num(module.DisplayMax), BannerHeight, 96, 86);
        var decimalsField = Row("Decimals", module.DisplayDecimals.ToString(CultureInfo.CurrentCulture), BannerHeight, 192, 74);
        var unitField = Row("Unit (e.g. “ st”)", module.DisplayUnit, 80, 0, 210);
        var formatField = Row("Format (“x{v}”)", module.DisplayFormat, 80, 220, 220);
        var choicesField = Row("Named values, comma separated (wins over the range)",
                               string.Join(", ", module.DisplayChoices), 134, 0, 440);

        // signed is a local captured by the toggle and by Apply; it reaches the device only when
        // Apply runs.
        bool signed = module.DisplaySigned;
        var sign = new FilledRectangleElement(0, NodeWidthBase, 160, BannerHeight,
            new TVFillSolidColor(new Color(46, 46, 58)), 1, () => NodeBorder) { ElementName = "readout-signed" };
        var signLabel = MakeText(SignText(), fontMain, new TVColor(() => TextColor), 160);
        signLabel.ElementTrait<PositionTrait>().Set(new TVVector(0, 4));
        signLabel.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment
        { Alignment = HorizontalAlignment.Center });
        sign.AddChild(signLabel, "label");
        body.AddChild(sign, "readout-signed");
        sign.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            signed = !signed;
            RefreshSign();
        }));
        TooltipElement.Attach(sign, "Whether a positive mapped value gets a leading “+” — what tells a reader the control has a negative half");
        string SignText() => signed ? "Signed: on" : "Signed: off";
        void RefreshSign() => signLabel.SetText(SignText());
        // Min and max that fail to parse become 0, so two blank fields give the empty range (min =
        // max). Decimals are clamped to 0..4, e.g. "7" gives 4 and "x" gives 0.
        void Apply() => SetReadout(module, new Readout(ParseFloat(minField.Text), ParseFloat(maxField.Text), ParseInt(decimalsField.Text),
            unitField.Text ?? "", formatField.Text ?? "", signed, Readout.ParseChoices(choicesField.Text)));
        void ClearOverride() => SetReadout(module, Readout.None);

        // The work runs before the dialog closes; a null action just closes it.
        void CloseAnd(Action work)
        {
            if (work != null) work();
            CloseEditorDialog();
        }
        // Enter in a field applies the readout but leaves the dialog open; only the footer buttons
        // close it.
        Action<string> submit = _ => Apply();
        foreach (var field in fields) field.OnSubmit = submit;
        var clear = OwnedDialog.FooterButton("Clear", false, () => CloseAnd(ClearOverride));
        TooltipElement.Attach(clear, "Back to the port's own reading — no range, no unit, no names");
        var titleText = $"Readout for “{PortLabel(desc)}”";
        ShowEditorDialog("module-readout", titleText, body, null, new[]
        {
            OwnedDialog.FooterButton("Apply", true, () => CloseAnd(Apply)),
            clear,
            OwnedDialog.FooterButton("Cancel", false, CloseEditorDialog),
        });
    }

    /// <summary>
    /// Values within 0.0001 of zero print as "0", and others get up to four decimals, invariant:
    /// 2.5 gives "2.5", 0.00005 gives "0".
    /// </summary>
    static string Num(float value) => Math.Abs(value) < 0.0001f ? "0" : value.ToString("0.####", CultureInfo.InvariantCulture);
    /// <summary>
    /// Parsing is invariant, so "1,5" is not read as 1.5. Empty or bad text yields 0.
    /// </summary>
    static float ParseFloat(string text) => float.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0f;
    /// <summary>
    /// Unlike ParseFloat, this uses the current culture; it is clamped to 0..4 decimal places.
    /// </summary>
    static int ParseInt(string text) => int.TryParse(text?.Trim(),  out var parsed) ? Math.Clamp(parsed, 0, 4) : 0;

    /// <summary>Opens the wire's scaler popover beside the wire (or at a fixed canvas spot when its
    /// source dot isn't drawn), kept inside the window.</summary>
    void OpenScalerPopover(Guid wireId)
    {
        // Only one popover is open at a time; any existing one is closed first.
        CloseScalerPopover();
        var wire = device.Wires.Find(w => w.Id == wireId);
        if (wire == null) return;
        // The destination dot must be drawn, since its descriptor supplies the name and range;
        // otherwise nothing opens.
        if (!dotIndex.TryGetValue((wire.ToModuleId, wire.ToPortId, true), out var toDot)) return;
        var desc = toDot.Desc;
        Vector2 anchor;
        // Without a drawn source dot, the popover falls back to 120,120 from the canvas origin.
        if (dotIndex.TryGetValue((wire.FromModuleId, wire.FromPortId, false), out var fromDot))
            anchor = CanvasOrigin() + NodeWireLayerElement.ScalerAnchor(DotCanvasCenter(fromDot), DotCanvasCenter(toDot));
        else
            anchor = CanvasOrigin() + new Vector2(120, 120);
        int headerH = HeaderHeight;
        var winSize = window.GetSize().AsXna;
        // The popover sits 14 pixels right of and 40 above the anchor, clamped with ClampToWindow
        // against the window's width and height; the vertical clamp also takes the header height.
        int left = (int)WireScalerMath.ClampToWindow(anchor.X + 14, 10, winSize.X, 250);
        int top = (int)WireScalerMath.ClampToWindow(anchor.Y - 40, headerH, winSize.Y, 190);
        scaler.Open(wireId, new WireScalerController.Popover
        {
            Window = window, Name = "scaler-popover", X = left, Y = top, Height = 158,
            DestName = desc.Name, RangeMin = desc.Min, RangeMax = desc.Max,
            InitialMin = wire.ScaleMin ?? desc.Min, InitialMax = wire.ScaleMax ?? desc.Max,
            FontMain = fontMain, FontSmall = fontSmall,
            Text = () => new TVColor(() => TextColor),
            Dim = () => new TVColor(() => DimText),
            CloseGlyph = "x",
            CloseFont = fontSmall,
            Panel = (x, y, w, h) => new FilledRectangleElement(x, y, w, h, new TVFillSolidColor(new Color(28, 28, 36)), 1, () => NodeBorder),
            ButtonFace = (x, y, w, h) => new FilledRectangleElement(x, y, w, h, new TVFillSolidColor(new Color(46, 46, 58)), 1, () => NodeBorder),
            Hint = "Maps the source's range onto [min, max]; min > max inverts.",
            ButtonsY = 112, DeleteTooltip = "Remove this wire (Delete)",
            Apply = (newMin, newMax) =>
            {
                // selfEdit is true only while this scale edit is applied.
                selfEdit = true;
                // The old min and max are read from the Wire object found when the popover opened,
                // at each Apply.
                GraphEdit(new SetWireScaleEdit(channel.Id, wireId, wire.ScaleMin, wire.ScaleMax, newMin, newMax, device.Id));
                selfEdit = false;
            },
            DragCompleted = () => history.BreakCoalescing(),
            Reset = () =>
            {
                // Passing null for both clears the scale, which the popover shows as the
                // destination's own range.
                GraphEdit(new SetWireScaleEdit(channel.Id, wireId, wire.ScaleMin, wire.ScaleMax, null, null, device.Id));
                history.BreakCoalescing();
                CloseScalerPopover();
            },
            Delete = () =>
            {
                // The popover is closed before the wire it shows is deleted.
                CloseScalerPopover();
                GraphEdit(new DeleteWireEdit(channel.Id, wireId, device.Id));
            }
        });
    }

    void CloseScalerPopover() => scaler.Close();

    void DeleteSelectedWire()
    {
        // An empty selection, or a selected wire that no longer exists, does nothing.
        if (selectedWireId == Guid.Empty || device.Wires.Find(w => w.Id == selectedWireId) == null) return;
        CloseScalerPopover();
        // The selection is cleared before the delete so it never points at a removed wire.
        var wireId = selectedWireId;
        selectedWireId = Guid.Empty;
        GraphEdit(new DeleteWireEdit(channel.Id, wireId, device.Id));
        StatusBar.ShowTransient("Deleted wire");
    }

    void SaveModule()
    {
        if (!ModuleLocks.MayUse(device)) return;
        // Saves under the last saved name, or the device title if none; a null category leaves the
        // device's category unchanged.
        CommitSave(string.IsNullOrWhiteSpace(savedName) ? DeviceTitle() : savedName, category: null);
    }

    void ExportModule()
    {
        if (!ModuleLocks.MayUse(device)) return;
        // Export needs a library definition whose id matches the device's SourceDefinitionId; an
        // unsaved device gets a toast instead.
        if (device.SourceDefinitionId is not { } sourceId
            || ModuleLibrary.AllDefinitions(song).Find(d => d.Id == sourceId) is not { } definition)
        {
            Toasts.Keep("Save this module to your library first (Ctrl+S), then export it.", ToastKind.Problem);
            return;
        }
        // The device's voice count is passed, raised to at least 1.
        var result = ModuleBundleExport.Write(definition, song, Math.Max(1, device.MaxVoices));
        if (result.Error != null)
        {
            Toasts.Keep(result.Error.Reason, ToastKind.Problem);
            return;
        }
        // A failed save gets a toast and a returned path a status message. With no path, only the
        // browser shows an "Exporting" note; elsewhere nothing is shown.
        var outcome = SaveFilePicker.Save(result.FileName, result.Bytes, "selbevex module");
        if (outcome.Failed)
            Toasts.Keep($"Could not export \"{definition.Name}\": {outcome.Error}", ToastKind.Problem);
        else if (outcome.Path != null)
            StatusBar.ShowTransient($"Exported \"{definition.Name}\" to {outcome.Path}");
        else if (OperatingSystem.IsBrowser()) StatusBar.ShowTransient($"Exporting \"{definition.Name}\" ({result.FileName})");
    }

    /// <summary>Opens the publish dialog for the library definition this device was saved as.</summary>
    void PublishModule()
    {
        // Has the same library-definition requirement as export, but no ModuleLocks check.
        if (device.SourceDefinitionId is not { } sourceId
            || ModuleLibrary.AllDefinitions(song).Find(d => d.Id == sourceId) is not { } definition)
        {
            Toasts.Keep("Save this module to your library first (Ctrl+S), then publish it.", ToastKind.Problem);
            return;
        }
        PublishModuleModal.Show(window, definition, song, Math.Max(1, device.MaxVoices));
    }

    /// <summary>A voice count clamped to 1..16; empty or invalid text reads as null.</summary>
    static int? ParseVoices(string text) => int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
        ? Math.Clamp(parsed, 1, 16) : null;

    /// <summary>Saves this device into the library under <paramref name="name"/>, with an optional
    /// category. <paramref name="voices"/>, when given, is stamped on the device first so the
    /// snapshot carries it into the library copy.</summary>
    void CommitSave(string name, string? category, int? voices = null)
    {
        // A blank name falls back to the device title; other names are trimmed.
        name = string.IsNullOrWhiteSpace(name) ? DeviceTitle() : name.Trim();
        if (category != null) device.Category = ModuleCategories.Normalise(category);
        if (voices is int thisDevice) device.MaxVoices = Math.Clamp(thisDevice, 1, 16);
        // Saving under an existing name updates that definition (same id) in place; a new name becomes
        // a NEW definition — the original is never clobbered.
        var existing = ModuleLibrary.AllDefinitions(song).Find(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        var snapshot = ModuleRegistry.SnapshotDevice(device, name, SourceDefinition()?.Origin);
        if (existing != null) snapshot.Id = existing.Id;

        // A definition already in the song is replaced in place; otherwise the snapshot is added.
        // Each is a separate history entry.
        var inUse = song.ModuleDefinitions.Find(d => d.Id == snapshot.Id);
        if (inUse != null) history.Do(new ReplaceModuleDefinitionEdit(inUse, snapshot));
        else history.Do(new AddModuleDefinitionEdit(snapshot));
        // The rename is recorded only when the names differ ordinally, so a change of case alone
        // still renames.
        if (!string.Equals(device.Name, name, StringComparison.Ordinal))
            history.Do(new RenameChainDeviceEdit(channel.Id, device.Id, device.Name, name));
        if (device.SourceDefinitionId != snapshot.Id)
            history.Do(new SetChainDeviceSourceDefinitionEdit(channel.Id, device.Id, device.SourceDefinitionId, snapshot.Id));
        // The library is written after the song-side edits are recorded.
        ModuleLibrary.SaveToLibrary(snapshot, song.ModuleDefinitions, song);
        // The saved name is kept so the next SaveModule saves under it again.
        savedName = name;
        RefreshRemixChrome();
        StatusBar.ShowTransient($"{(existing != null ? "Updated" : "Saved")} \"{name}\" in your library (Add > My Modules)");
    }
}
