using RalriTor.Data;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Selbevex.Audio;
using Selbevex.Core;
using AudioPort = Selbevex.Audio.PortDescriptor;

namespace RalriTor;

public partial class ModuleEditorView : IViewMenuContext
{
    /// <summary>Build a node: a draggable title strip carrying the drag's trait bindings, plus the module's
    /// ports: input dots on the left edge with rows, output dots on the right.<para/>
    /// The canvas-space position comes from the model (<see cref="ModelPosition"/>), converted to interface
    /// pixels.</summary>
    private void BuildNode(ModuleInstance module, int index)
    {
        var metrics = Measure(module);
        var descriptor = Selbevex.Audio.ModuleRegistry.Find(module, song.ModuleDefinitions);
        int nodeWidth = S((int)System.Math.Round(metrics.Width));
        int nodeHeight = S((int)System.Math.Round(metrics.Height));
        Vector2 displayPos = NodeDisplayPosition(module, index);
        var body = new FilledRectangleElement((int)displayPos.X, (int)displayPos.Y, nodeWidth, nodeHeight, new TVFillSolidColor(() => NodeFill), 1,
            () => NodeBorder);
        canvas!.AddChild(body, "node-" + module.Id);
        // nodeElements is what PointerOverScenery hit-tests, so every node body must be added
        // here.
        nodeElements.Add(body);

        // Category tab on the node's left edge — full height, slotted INSIDE the border so it reads as part of the
        // chrome rather than a floating bar. Catalog-assigned colour (DeviceCategory.TabColorForType). The title
        // strip starts further right by its width.
        int tabWidth = S(3);
        body.AddChild(new FilledRectangleElement(S(1), S(1), tabWidth, nodeHeight - S(2),
            new TVFillSolidColor(DeviceCategory.TabColorForType(module.ModuleTypeId)), 0), "category-tab");

        var titleStrip = new FilledRectangleElement(tabWidth + S(1), S(1), nodeWidth - tabWidth - S(2), NodeTitleHeight,
            new TVFillSolidColor(() => NodeTitleFill), 0);
        body.AddChild(titleStrip, "title");

        string typeName = DisplayName(module.ModuleTypeId);
        string displayName = string.IsNullOrWhiteSpace(module.Name) ? typeName : module.Name;

        float titleTextMax = metrics.Width - 3f - 34f;
        var titleText = MakeText(TextElement.Truncate(displayName, fontSmall, titleTextMax), NodeFont, new TVColor(() => TextColor), S((int)titleTextMax));
        titleText.ElementTrait<PositionTrait>().Set(new TVVector(S(6), S(2)));
        titleStrip.AddChild(titleText, "text");
        TooltipElement.Attach(titleStrip, (displayName == typeName ? typeName : $"{displayName}  ·  {typeName}") + "   (drag to move)");

        if (metrics.HasFileRow)
        {
            if (module.ModuleTypeId == "script.lua")
            {
                // The Lua editing affordance — an Edit button.
                var editButton = new FilledRectangleElement(tabWidth + S(4), NodeTitleHeight + System.Math.Max(metrics.Inputs.Count, metrics.Outputs.Count) * NodeRowHeight + S(2),
                    nodeWidth - tabWidth - S(8), NodeRowHeight - S(2), new TVFillSolidColor(() => NodeTitleFill), 1, () => NodeBorder);
                body.AddChild(editButton, "lua-edit");
                editButton.ElementName = "lua-edit-" + module.Id;
                var editText = MakeText("Edit Lua...", NodeFont, new TVColor(() => TextColor),
                    nodeWidth - S(NodeTitleHeightBase));
                editButton.AddChild(editText, "text");
                // Capturing on press sends the release to this button, which is what opens the
                // editor.
                editButton.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => { editButton.CapturePointer(); }));
                editButton.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => OpenLuaEditor(module.Id)));
            }
            else if (string.Equals(module.ModuleTypeId, "content.item", System.StringComparison.Ordinal))
            {
                BuildPackItemRow(module, body, tabWidth, NodeTitleHeight + S(2), nodeWidth);
            }
            else
            {
                BuildEmbeddedFileRow(module, body, tabWidth, NodeTitleHeight + S(2), nodeWidth);
            }
        }

        // The id is copied once so every handler below compares against the same value.
        var modId = module.Id;
        titleStrip.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            if (!MayChangeGraph())
            {
                RefuseGraphEdit();
                return;
            }
            mode = DragMode.MoveNode;
            dragNodeId = modId;
            // The grab offset keeps the grabbed point under the cursor instead of jumping the
            // node's corner to it.
            dragGrabOffset = new Vector2(args.MouseState.X, args.MouseState.Y) - body.GetActualXnaPosition();
            titleStrip.CapturePointer();
        }));
        titleStrip.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            // Held-down events keep arriving after the drag is refused or ended; only this node's
            // active move reacts.
            if (mode != DragMode.MoveNode || dragNodeId != modId) return;
            // Canvas-space model coordinates: the canvas origin plus how far we are through it in interface px,
            // mapped to model units — so the node follows the cursor at any scale.
            Vector2 origin = CanvasOrigin();
            Vector2 canvasPos = ToModel(new Vector2(
                args.MouseState.X - dragGrabOffset.X - origin.X,
                args.MouseState.Y - dragGrabOffset.Y - origin.Y));
            float newX = System.Math.Max(0, canvasPos.X);
            float newY = System.Math.Max(0, canvasPos.Y);
            // Moves of half a model unit or less are dropped, so cursor jitter does not issue a
            // stream of move edits.
            if (System.Math.Abs(newX - module.EditorX) > 0.5f || System.Math.Abs(newY - module.EditorY) > 0.5f)
            {
                selfEdit = true; // just our own edit coming back — nothing to rebuild
                bool editApplied = GraphEdit(new MoveComponentEdit(
                    channel.Id, modId, module.EditorX, module.EditorY, newX, newY, device.Id));
                selfEdit = false;

                // A refused move ends the drag at once and leaves the node where it was drawn.
                if (!editApplied)
                {
                    mode = DragMode.None;
                    return;
                }

                // The node is placed from the clamped model position mapped back to canvas pixels,
                // so it sits where a rebuild would draw it.
                Vector2 canvasPosition = ToCanvas(new Vector2(newX, newY));
                body.ElementTrait<PositionTrait>().Set(new TVVector(canvasPosition.X, canvasPosition.Y));
            }
        }));
        titleStrip.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            if (mode == DragMode.MoveNode)
            {
                // Breaks coalescing when the drag ends, so the next drag is not merged into this
                // one in the history.
                history.BreakCoalescing();
                mode = DragMode.None;
            }
        }));

        // Delete button: 16px hit area, 14px icon.
        IconButton.Build(titleStrip, nodeWidth - tabWidth - S(NodeTitleHeightBase), S(3), S(16), S(14),
            global::GustUI.UIFont.Icon(global::GustUI.UIFont.Symbol.Trash), () => TextColor,
            new TVFillRoundedColor(() => new Color(70, 44, 48), 0, () => NodeBorder, 1),
            "delete-" + module.Id, "Delete component and its wires",
            () => DeleteComponent(modId));

        // Right-click → module editing.
        AttachNodeMenu(body, module);

        // No descriptor: the module type is unknown.
        if (descriptor == null)
        {
            // An unknown type gets no port dots or controls, but the title, drag, delete button
            // and menu above are still built.
            var unknown = MakeText("(unknown type)", NodeFont, new TVColor(() => WarnColor), nodeWidth - S(12));
            unknown.ElementTrait<PositionTrait>().Set(new TVVector(S(6), NodeTitleHeight + S(4)));
            body.AddChild(unknown, "unknown");
            return;
        }

        for (int i = 0; i < metrics.Inputs.Count; i++)
            BuildInputRow(module, body, metrics, metrics.Inputs[i], i);

        for (int i = 0; i < metrics.Outputs.Count; i++)
        {
            // Output row i shares a line with input row i, which is why the node height follows
            // the longer of the two lists.
            int rowY = NodeTitleHeight + i * NodeRowHeight;
            AudioPort port = metrics.Outputs[i];
            // Clamped to at least 1, so a zero measured width still gives a positive text width.
            int nameWidth = System.Math.Max(1, S((int)System.Math.Round(metrics.OutNameWidth)));
            var name = MakeText(TextElement.Truncate(PortLabel(port), fontSmall, metrics.OutNameWidth),
                NodeFont, new TVColor(() => DimText), nameWidth);
            name.ElementTrait<PositionTrait>().Set(new TVVector(nodeWidth - S(14) - nameWidth, rowY + S(4)));
            name.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Right });
            body.AddChild(name, "out-name-" + port.Id);

            var dot = MakeDot(module.Id, port, isInput: false, body);
            dot.Element.ElementTrait<PositionTrait>().Set(new TVVector(nodeWidth - PortDotSize - S(1), rowY + S(6)));
            RegisterDot(dot);
        }
    }

    private void BuildInputRow(ModuleInstance module, FilledRectangleElement body, NodeMetrics m, AudioPort desc, int row)
    {
        int rowY = NodeTitleHeight + row * NodeRowHeight;
        var dot = MakeDot(module.Id, desc, isInput: true, body);
        dot.Element.ElementTrait<PositionTrait>().Set(new TVVector(S(1), rowY + S(6)));
        RegisterDot(dot);

        // Explicit name-column width: the widths are the measured text exactly, so labels fit instead of being
        // guessed and clipped.
        bool inPanel = PanelMarks().Contains((module.Id, desc.Id));
        var label = MakeText(TextElement.Truncate(PortLabel(desc), fontSmall, m.NameWidth), NodeFont, new TVColor(() => inPanel ? TextColor : DimText),
            System.Math.Max(1, S((int)System.Math.Round(m.NameWidth))));
        label.ElementTrait<PositionTrait>().Set(new TVVector(S((int)NameColumnX), rowY + S(4)));
        body.AddChild(label, "in-name-" + desc.Id);

        // The label is still drawn for a wired input; only the value control is left out.
        if (HasWireInto(module.Id, desc.Id))
        {
            // Wired: no inline control — the wire owns this input. The dot grows a ring in the wire's colour.
            dot.Element.ElementTrait<BorderFillTrait>().Set(new TVBorderColorFill(WiredDotColor));
            dot.Element.ElementTrait<BorderSizeTrait>().Set(new TVInt(2));
            return;
        }
        if (!ShowsInlineControl(module, desc))
            return;

        float current = CurrentValue(module, desc);
        // Columns run name, control, value, each followed by an 8-unit gap. With NameColumnX 12,
        // NameWidth 40 and ControlWidth 60, the control starts at 60 and the value at 128, before
        // scaling.
        float controlColumnX = NameColumnX + m.NameWidth + 8f;
        float valueColumnX = controlColumnX + m.ControlWidth + 8f;
        var valueText = MakeText(StackPanelView.FormatValue(module, desc, current), NodeFont,
            new TVColor(() => TextColor), System.Math.Max(1, S((int)System.Math.Round(m.ValueWidth))));
        valueText.ElementTrait<PositionTrait>().Set(new TVVector(S((int)valueColumnX), rowY + S(4)));

        if (desc.Kind == PortKind.Choice && desc.Choices != null)
        {
            // A choice row gets a button that cycles its options.
            var options = ParamText.ChoiceLabels(module, desc);
            var choice = new BasicButtonElement(TextElement.Truncate(StackPanelView.FormatValue(module, desc, current), fontSmall, m.ControlWidth - 6f), () => TextColor,
                new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
                new TVVector(S((int)controlColumnX), rowY + S(3)), new TVVector(S((int)m.ControlWidth), S(16)),
                null, null, null);
            choice.Set<FontTrait>(NodeFont, "BuildInputRow");
            choice.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ =>
            {
                // Capturing on press sends the matching release to this button, which is where the
                // choice is applied.
                choice.CapturePointer();
            }));
            choice.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
            {
                // Reads the value at click time rather than the captured current, so repeated
                // clicks keep stepping through the options.
                GraphEdit(new ParamEditEdit(channel.Id, module.Id, desc.Id, module.GetCurrent(desc.Id), NextChoice(CurrentValue(module, desc), options.Count)));
            }));
            body.AddChild(choice, "choice-" + desc.Id);

            TooltipElement.Attach(choice, $"{PortLabel(desc)} (click to choose, right-click for more)");
            AttachControlMenu(choice, module, desc);
            return;
        }
        // The dial module's value row gets a knob instead of a slider.
        if (module.ModuleTypeId == "ctl.dial" && string.Equals(desc.Id, "value", System.StringComparison.Ordinal))
        {
            // It replaces the slider on the value row; double-click still opens the shared TypedValueEntry field,
            // so exact values keep working.
            var knob = new KnobElement
            {
                DragRangePixels = 140f, FaceColor = new Color(50, 50, 62), PointerColor = new Color(150, 200, 255),
            };
            knob.ElementTrait<PositionTrait>().Set(new TVVector(S((int)controlColumnX), rowY - S(1)));
            knob.ElementTrait<SizeTrait>().Set(new TVVector(S(22), S(22)));
            float knobSpan = desc.Max - desc.Min;
            syncingControl = true;
            // Normalises into 0..1: with Min 0, Max 10 and a current value of 2.5 the knob gets
            // 0.25. A zero or negative span gives 0 rather than dividing by it.
            knob.Value = knobSpan <= 0f ? 0f : (current - desc.Min) / knobSpan;
            syncingControl = false;
            knob.OnValueChanged = normalized =>
            {
                // Value sets made while syncingControl or selfEdit is raised are not user input
                // and must not become edits.
                if (selfEdit || syncingControl) return;
                // The value is mapped BEFORE the edit is made, so the command names it.
                float mapped = ParamText.FromNormalized(module, desc, normalized);
                selfEdit = true; // the knob stays while it is dragged; the drag's end rebuilds the node
                GraphEdit(new ParamEditEdit(channel.Id, module.Id, desc.Id, module.GetCurrent(desc.Id), mapped));
                selfEdit = false;
            };
            knob.OnDragCompleted = normalized =>
            {
                float mapped = ParamText.FromNormalized(module, desc, normalized);
                // The final value is sent with EndDrag outside selfEdit, so this edit is the one
                // that lets the node rebuild.
                GraphEdit(new ParamEditEdit(channel.Id, module.Id, desc.Id, module.GetCurrent(desc.Id), mapped, kind: ParamEditKind.EndDrag));
            };
            body.AddChild(knob, "dial-" + desc.Id);
            TooltipElement.Attach(knob, $"{PortLabel(desc)} (drag up/down, double-click to type, right-click for more)");
            AttachControlMenu(knob, module, desc);
            body.AddChild(valueText, "value-" + desc.Id);
            knob.OnDoubleClick = _ =>
            {
                TypedValueEntry.Open(valueText, module, desc, null, () => CurrentValue(module, desc), value => SendLocalParam(module.Id, desc.Id, value));
            };
            TypedValueEntry.AttachToReadout(valueText, knob, module, desc, null, () => CurrentValue(module, desc), value => SendLocalParam(module.Id, desc.Id, value));
            return;
        }

        var slider = new SliderElement { TrackThickness = S(3), ThumbDiameter = S(10) };
        slider.ElementTrait<PositionTrait>().Set(new TVVector(S((int)controlColumnX), rowY + S(3)));
        slider.ElementTrait<SizeTrait>().Set(new TVVector(S((int)m.ControlWidth), S(16)));
        float span = desc.Max - desc.Min;
        syncingControl = true;
        // Same normalisation as the knob. With Min -1, Max 1 and 0 current, the slider sits at
        // 0.5.
        slider.Value = span <= 0f ? 0f : (current - desc.Min) / span;
        syncingControl = false;
        slider.OnValueChanged = normalized =>
        {
            if (selfEdit || syncingControl) return;
            // The value is mapped BEFORE the edit is made, so the command names it.
            float mapped = ParamText.FromNormalized(module, desc, normalized);
            selfEdit = true; // the slider stays while it is dragged; the drag's end rebuilds the node
            GraphEdit(new ParamEditEdit(channel.Id, module.Id, desc.Id, module.GetCurrent(desc.Id), mapped));
            selfEdit = false;
        };
        slider.OnDragCompleted = normalized =>
        {
            float mapped = ParamText.FromNormalized(module, desc, normalized);
            GraphEdit(new ParamEditEdit(channel.Id, module.Id, desc.Id, module.GetCurrent(desc.Id), mapped, kind: ParamEditKind.EndDrag));
        };
        body.AddChild(slider, "slider-" + desc.Id);
        TooltipElement.Attach(slider, $"{PortLabel(desc)} (double-click to type, right-click for more)");
        AttachControlMenu(slider, module, desc);

        body.AddChild(valueText, "value-" + desc.Id);
        slider.OnDoubleClick = _ =>
        {
            TypedValueEntry.Open(valueText, module, desc, null, () => CurrentValue(module, desc), value => SendLocalParam(module.Id, desc.Id, value));
        };
        TypedValueEntry.AttachToReadout(valueText, slider, module, desc, null, () => CurrentValue(module, desc), value => SendLocalParam(module.Id, desc.Id, value));
    }

    /// <summary>A module's position on the canvas: its model position mapped through <c>ToCanvas</c>.</summary>
    private Vector2 NodeDisplayPosition(ModuleInstance module, int index) => ToCanvas(ModelPosition(module, index));

    /// <summary>A module's position in canvas-space model coordinates: the stored <see cref="ModuleInstance.EditorX"/>
    /// / <see cref="ModuleInstance.EditorY"/> when set, else the first-open auto-flow cell.</summary>
    private Vector2 ModelPosition(ModuleInstance module, int index)
    {
        // Both coordinates at zero means the module has never been placed, so a stored (0, 0)
        // reads as unset and the module takes its auto-flow cell.
        if (module.EditorX != 0f || module.EditorY != 0f)
            return new Vector2(module.EditorX, module.EditorY);
        // Auto-flow uses three columns NodeWidth + 40 apart and rows 150 apart; index 4 lands in
        // column 1, row 1, at (190 + NodeWidth, 200).
        return new Vector2(150 + index % 3 * (NodeWidth + 40), 50 + index / 3 * 150);
    }

    /// <summary>Whether <paramref name="portId"/> on the module has an inbound wire in this device.</summary>
    private bool HasWireInto(System.Guid moduleId, string portId)
    {
        foreach (Wire w in device.Wires)
        {
            if (w.ToModuleId == moduleId && string.Equals(w.ToPortId, portId, System.StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>The display name for a module type id — the catalog entry when there is one, the user
    /// <b>definition's</b> name for user types, the bare id if neither knows it.</summary>
    private static string DisplayName(string typeId)
    {
        // A catalog entry takes precedence over a user type with the same id.
        foreach (var (_, cat, name) in Selbevex.Audio.ModuleRegistry.Catalog)
        {
            if (string.Equals(cat, typeId, System.StringComparison.Ordinal))
                return name;
        }
        if (ModuleRegistry.IsUserType(typeId))
        {
            var definition = ModuleRegistry.FindDefinition(typeId, SongRepository.Song?.ModuleDefinitions);
            // A user type whose definition is not in the current song still gets a readable name.
            return definition == null ? "My module" : definition.Name;
        }
        return typeId;
    }

    /// <summary>A dot's centre in canvas-child space (dot screen centre minus the canvas origin).</summary>
    private Vector2 DotCanvasCenter(PortDot dot)
    {
        Vector2 origin = CanvasOrigin();
        Vector2 pos = dot.Element.GetActualXnaPosition();
        // GetActualXnaPosition gives the dot's top-left corner, so half the dot size is added to
        // reach its centre.
        return new Vector2(pos.X - origin.X + PortDotSize / 2f, pos.Y - origin.Y + PortDotSize / 2f);
    }

    /// <summary>The wire being dragged, drawn from its anchor dot straight to the mouse.</summary>
    private void UpdateWirePreview(Vector2 mouseScreen)
    {
        Vector2 origin = CanvasOrigin();
        Vector2 anchorCenter = DotCanvasCenter(wireAnchor);
        Vector2 mouseCanvas = new Vector2(mouseScreen.X - origin.X, mouseScreen.Y - origin.Y);
        // The preview always runs from the output end to the input end, whichever end is anchored.
        if (wireAnchor.IsInput)
        {
            wireLayer.PreviewFrom = mouseCanvas;
            wireLayer.PreviewTo = anchorCenter;
        }
        else
        {
            wireLayer.PreviewFrom = anchorCenter;
            wireLayer.PreviewTo = mouseCanvas;
        }
    }

    /// <summary>Completes a wire drag: if the mouse is over a compatible opposite-direction dot that is not
    /// already wired to the anchor, applies the wire; an incompatible or duplicate pair shows a status message.</summary>
    private void CompleteWireDrag(Vector2 mouseScreen)
    {
        PortDot target = DotAt(mouseScreen);
        // A drop on empty space, on the anchor itself, or on a dot of the same direction ends
        // silently with no message.
        if (target == null || target == wireAnchor || target.IsInput == wireAnchor.IsInput)
            return;

        // Whichever end the drag started from, the pair is reordered into output and input before
        // the compatibility check.
        var input = wireAnchor.IsInput ? wireAnchor : target;
        var output = wireAnchor.IsInput ? target : wireAnchor;
        string incompatibleMessage = Selbevex.Audio.ModuleRegistry.WhyIncompatible(output.Desc, input.Desc);
        if (incompatibleMessage != null)
        {
            StatusBar.ShowTransient(incompatibleMessage);
            return;
        }

        foreach (Wire existing in device.Wires)
        {
            // Only the exact same output-to-input pair counts as a duplicate. A second wire into
            // an input that is already wired is not refused here.
            if (existing.FromModuleId == output.ModuleId && existing.FromPortId == output.PortId
                && existing.ToModuleId == input.ModuleId && string.Equals(existing.ToPortId, input.PortId, System.StringComparison.Ordinal))
            {
                StatusBar.ShowTransient("Those ports are already wired");
                return;
            }
        }

        var wire = new Wire
        {
            FromModuleId = output.ModuleId, FromPortId = output.PortId,
            ToModuleId = input.ModuleId, ToPortId = input.PortId,
        };
        GraphEdit(new AddWireEdit(channel.Id, wire, device.Id));
    }

    /// <summary>Is the screen point over a module node or a bank panel? (For background-drag targeting;
    /// uses the NODE's bounds — the canvas's own bounds cover the whole window and would swallow everything.)</summary>
    private bool PointerOverScenery(Vector2 screen)
    {
        foreach (var node in nodeElements)
        {
            if (Inside(node, screen))
                return true;
        }
        // A bank panel that has not been built is null, and Inside treats it as a miss.
        return Inside(inputBankPanel, screen) || Inside(outputBankPanel, screen);
    }

    /// <summary>Is an absolute screen point inside an element's measured rect?</summary>
    private static bool Inside(Element element, Vector2 screen)
    {
        if (element == null)
            return false;
        Vector2 p = element.GetActualXnaPosition();
        Vector2 s = element.GetSize().AsXna;
        // Edges count as inside.
        return screen.X >= p.X && screen.X <= p.X + s.X && screen.Y >= p.Y && screen.Y <= p.Y + s.Y;
    }

    /// <summary>The port dot the screen point is over, or <c>null</c>. Hit zone is the dot expanded by 5px:
    /// forgiving, but never the WHOLE node — a node-wide zone would swallow every interior slider/dial press.</summary>
    private PortDot DotAt(Vector2 screen)
    {
        // Later dots are tested first, so where nodes overlap the dot drawn on top wins.
        foreach (var dot in Enumerable.Reverse(dots)) // the node built last is drawn on top
        {
            Vector2 pos = dot.Element.GetActualXnaPosition();
            // The zone reaches 5px past each edge: a 10px dot gets a 20px square.
            if (screen.X >= pos.X - 5 && screen.X <= pos.X + PortDotSize + 5
                && screen.Y >= pos.Y - 5 && screen.Y <= pos.Y + PortDotSize + 5)
                return dot;
        }
        return null;
    }
}
