using System;
using System.Collections.Generic;
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Data;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;

namespace RalriTor;

public partial class ModuleEditorView : IViewMenuContext
{
    private void RefreshBanner(bool relayout = true)
    {
        string banner_text = BannerMessage();
        if (banner_text == null)
        {
            if (banner != null)
            {
                banner.Kill();
                banner = null;
                bannerText = null;
                bannerHeight = 0;
                // Callers that lay out themselves afterwards pass relayout false to skip a second
                // pass.
                if (relayout)
                {
                    Layout();
                }
            }
            return;
        }

        // Layout runs only when the banner is first created. Later calls change just its text, and
        // the banner height stays 30.
        bool built = banner == null;
        if (built)
        {
            banner = new FilledRectangleElement(10, HeaderTop + 40, 100, BannerHeight,
                new TVFillSolidColor(() => BannerFill), 1, () => BannerBorder);
            banner.ElementName = "module-remix-banner";
            body.AddChild(banner, "module-remix-banner");
            bannerText = MakeText("", fontSmall, new TVColor(() => TextColor), 100);
            bannerText.ElementTrait<PositionTrait>().Set(new(10, 5));
            banner.AddChild(bannerText, "text");

            // A remix's banner is the module's "about me", so it opens the About panel rather
            // than warning in place. An original rebuild has no live instance of its own to
            // describe, so the panel describes the remix it was forked from (ShowRemixAbout
            // decides which case it is).
            banner.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => ShowRemixAbout()));
            TooltipElement.Attach(banner,
                "Open the About panel for this module — its author, its terms and its lineage");
            bannerHeight = 30;
        }

        bannerText.ElementTrait<TextTrait>().Set(new(banner_text));
        if (built && relayout)
        {
            Layout();
        }
    }

    /// <summary>Opens the About panel — the rebuild's own instance when there is one, otherwise the remix that produced it.</summary>
    private void ShowRemixAbout()
    {
        // A null Ref means the rebuild has no live instance, so the panel falls back to the parent
        // remix of the source definition.
        if (device.Ref != null)
        {
            ModuleAboutModal.ShowFor(GustUI.Resources.StaticResources.RootWindow, device);
        }
        else
        {
            ModuleAboutModal.ShowForRemix(GustUI.Resources.StaticResources.RootWindow,
                ModuleRemix.ParentOf(SourceDefinition()));
        }
    }

    FilledRectangleElement ToolbarButton(string label, float width, string name, string tooltip)
    {
        FilledRectangleElement button = new FilledRectangleElement(0, 0, (int)width, BannerHeight,
            new TVFillSolidColor(new Color(42, 42, 54)), 1, () => NodeBorder);
        button.ElementName = name;
        toolbarButtons.AddChild(button, name);

        TextElement text = MakeText(label, fontMain, new TVColor(() => TextColor), width - 4);
        text.ElementTrait<PositionTrait>().Set(new(0, 5));
        text.ElementTrait<HorizontalAlignmentTrait>().Set(new() { Alignment = GustUI.TraitValues.HorizontalAlignment.Center });
        button.AddChild(text, "label");

        TooltipElement.Attach(button, tooltip);
        return button;
    }

    TextElement MakeText(string text, TVFont font, TVColor color, float width)
    {
        // The height is fixed at 20 whatever the font, and the text never wraps.
        TextElement element = new TextElement { WordWrap = false };
        element.ElementTrait<TextTrait>().Set(new(text));
        element.ElementTrait<FontTrait>().Set(font);
        element.ElementTrait<ForegroundColorTrait>().Set(color);
        element.ElementTrait<SizeTrait>().Set(new(width, 20));
        return element;
    }

    #region Canvas

    void BuildCanvas()
    {
        canvas = new FilledRectangleElement(10, HeaderHeight, 100, 100,
            new TVFillSolidColor(() => CanvasFill), 1, new Color(40, 40, 52));
        // Clipping hides nodes and banks panned past the canvas edge.
        canvas.ClipChildren = true;
        canvas.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            Vector2 point = new(args.MouseState.X, args.MouseState.Y);
            Guid? wire = WireAt(point);
            if (wire != null)
            {
                // A double-click on a wire opens its value as a numeric rule — no menu in
                // between. Both clicks select, so failing the double-click falls back to
                // selecting the wire.
                CloseAddPopup();
                // The first click of a double-click already selected the wire through the else
                // branch, so the second click only opens the popover.
                if (args.ClickCount >= 2)
                {
                    SetSelectedWire(wire.Value);
                    OpenScalerPopover(wire.Value);
                }
                else
                {
                    CloseScalerPopover();
                    SetSelectedWire(wire.Value);
                }
            }
            else
            {
                // Empty canvas: click selects nothing, and a press starts the grab-pan.
                SetSelectedWire(Guid.Empty);
                CloseAddPopup();
                mode = DragMode.Pan;
                // The grab records both the screen point and the pan at press time, so each
                // held-down event sets pan from a fixed start and does not accumulate deltas.
                panGrabScreen = new(args.MouseState.X, args.MouseState.Y);
                panGrabStart = pan;
                // Capturing the pointer keeps held-down and release events coming even when the
                // cursor leaves the canvas mid-pan.
                canvas.CapturePointer();
            }
        }));

        // Updates pan while a pan-drag is live.
        canvas.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            // Held-down also fires during other drags, and only a pan moves the view here.
            if (mode != DragMode.Pan)
            {
                return;
            }
            Vector2 moved = new Vector2(args.MouseState.X, args.MouseState.Y) - panGrabScreen;
            Vector2 next = panGrabStart + moved;
            // viewTouched is set only when the pan really changes, so a press without movement
            // does not mark the view as touched.
            if (next != pan)
            {
                viewTouched = true;
            }
            pan = next;
            ApplyViewport();
        }));

        canvas.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            if (mode == DragMode.Pan)
            {
                mode = DragMode.None;
            }
        }));

        canvas.AddTrait<OnScrollWheelChanged>().Set(new TVEvent<ScrollEventArgs>(HandleScroll));

        // Right-click: a wire's menu, or on empty canvas add a module where it was clicked.
        canvas.AddTrait<OnRightClickTrait>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            Vector2 point = new(args.MouseState.X, args.MouseState.Y);
            // Right-clicks over scenery are left alone, with no wire menu and no add popup.
            if (PointerOverScenery(point))
            {
                return;
            }
            Guid? wire = WireAt(point);
            if (wire != null)
            {
                CloseAddPopup();
                CloseScalerPopover();
                SetSelectedWire(wire.Value);
                OpenWireMenu(point);
                return;
            }
            Vector2 origin = CanvasOrigin();
            // The click is made relative to the canvas origin before conversion, so the new module
            // lands at the clicked model point whatever the pan and zoom.
            addAtCanvas = ToModel(new(point.X - origin.X, point.Y - origin.Y));
            OpenAddPopup(point);
        }));

        body.AddChild(canvas, "module-canvas");

        // Wires draw first so nodes and banks paint over their ends.
        wireLayer = new NodeWireLayerElement();
        wireLayer.ElementTrait<PositionTrait>().Set(new(0, 0));
        canvas.AddChild(wireLayer, "module-wires");

        // Scrollbars sit outside the canvas, in the body.
        hScroll = new HorizontalScrollbarElement();
        hScroll.OnUserScroll = position =>
        {
            Vector2 model_origin = GraphBoundsModel().Origin;
            // This inverts the scrollbar position into a pan. With a canvas 800 wide, position
            // 100, graph origin X 50 and zoom 2, pan.X = 800 - 100 - 100 = 600.
            pan.X = canvas.GetSize().AsXna.X - position - model_origin.X * zoom;
            viewTouched = true;
            ApplyViewport();
        };
        body.AddChild(hScroll, "module-hscroll");

        vScroll = new VerticalScrollbarElement();
        vScroll.OnUserScroll = position =>
        {
            Vector2 model_origin = GraphBoundsModel().Origin;
            pan.Y = canvas.GetSize().AsXna.Y - position - model_origin.Y * zoom;
            viewTouched = true;
            ApplyViewport();
        };
        body.AddChild(vScroll, "module-vscroll");

        // Banks are children of the canvas, so they can only be built once the canvas exists.
        RebuildBanks();
    }

    /// <summary>
    /// The nodes' peers: a bank for what flows into the module (notes on an instrument, audio
    /// otherwise) and a bank for audio flowing out, each with a dot per port the end offers.
    /// </summary>
    void RebuildBanks()
    {
        // Old bank elements are killed before rebuilding, so repeated calls never stack duplicate
        // panels or stale dots.
        foreach (Element element in bankElements)
        {
            element.Kill();
        }
        bankElements.Clear();
        bankDots.Clear();

        // Every port has its own fixed row. An instrument's leading inputs are notes, any
        // other device's are audio; a custom port is one row however it is typed.
        List<(PortDescriptor Description, CustomPort Custom)> inputs = new();
        PortDescriptor[] leading = device.Kind == ChainDeviceKind.Instrument
            ? ModuleRegistry.NotesPorts : ModuleRegistry.DeviceAudioInBankPorts;
        foreach (PortDescriptor descriptor in leading)
        {
            inputs.Add((descriptor, null));
        }
        foreach (CustomPort port in device.CustomPorts)
        {
            if (port.IsInput)
            {
                inputs.Add((ModuleRegistry.CustomBankPort(port), port));
            }
        }
        // The panel must exist before its rows, because BuildBankRow reads inputBankPanel to
        // attach them. Row order is the leading ports, then custom inputs in device order.
        inputBankPanel = BankPanel(isInput: true, inputs.Count);
        for (int index = 0; index < inputs.Count; index++)
        {
            (PortDescriptor descriptor, CustomPort custom) = inputs[index];
            BuildBankRow(descriptor, custom, isInputBank: true, row: index);
        }

        List<(PortDescriptor Description, CustomPort Custom)> outputs = new();
        foreach (PortDescriptor descriptor in ModuleRegistry.DeviceOutBankPorts)
        {
            outputs.Add((descriptor, null));
        }
        foreach (CustomPort port in device.CustomPorts)
        {
            if (!port.IsInput)
            {
                outputs.Add((ModuleRegistry.CustomBankPort(port), port));
            }
        }
        outputBankPanel = BankPanel(isInput: false, outputs.Count);
        for (int index = 0; index < outputs.Count; index++)
        {
            (PortDescriptor descriptor, CustomPort custom) = outputs[index];
            BuildBankRow(descriptor, custom, isInputBank: false, row: index);
        }

        // Panels lay out in canvas space by hand, so a (re)build always leaves them where
        // their model positions put them.
        PlaceBanks();
    }

    /// <summary>
    /// A bank's height in model space: the header row, one row per port (at least one) and
    /// a small bottom margin.
    /// </summary>
    float BankHeightModel(bool isInput)
    {
        int rows = 0;
        PortDescriptor[] audio_and_notes = device.Kind == ChainDeviceKind.Instrument
            ? ModuleRegistry.NotesPorts : ModuleRegistry.DeviceAudioInBankPorts;
        rows += isInput ? audio_and_notes.Length : ModuleRegistry.DeviceOutBankPorts.Length;
        foreach (CustomPort port in device.CustomPorts)
        {
            if (port.IsInput == isInput)
            {
                rows += 1;
            }
        }
        // This counts rows the same way RebuildBanks builds them, so the panel fits its rows. Zero
        // ports still reserve one row, so an empty bank is BankHeaderRow + 22 + 8.
        return BankHeaderRow + Math.Max(1, rows) * 22 + 8f;
    }

    FilledRectangleElement BankPanel(bool isInput, int rows)
    {
        FilledRectangleElement panel = new FilledRectangleElement(0, 0,
            S(116), S((int)BankHeightModel(isInput)),
            new TVFillRoundedColor(() => NodeFill, S(6), () => NodeBorder, 1),
            0, default(Color?));
        panel.ElementName = isInput ? "bank-in-panel" : "bank-out-panel";
        canvas.AddChild(panel, panel.ElementName);
        bankElements.Add(panel);

        TextElement header = MakeText(isInput ? "Inputs" : "Outputs", fontSmall,
            new TVColor(new Color(150, 150, 170)), S(90));
        header.ElementTrait<PositionTrait>().Set(new(S(8), S(6)));
        panel.AddChild(header, "title");

        // Banks drag like nodes: the grab records where the bank began so drag deltas apply
        // from a fixed point, and each move edit carries the previous position so undo can
        // restore it. A press without movement writes nothing.
        panel.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            // The press records which bank, its screen point and its model start, so moves apply
            // from that fixed start.
            bankDragIsInput = isInput;
            bankGrabScreen = new(args.MouseState.X, args.MouseState.Y);
            bankGrabStart = BankModel(isInput);
            panel.CapturePointer();
        }));
        panel.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            // Both panels receive held-down events, so only the panel whose press set
            // bankDragIsInput may move. It stays null when no bank drag is live.
            if (bankDragIsInput != isInput)
            {
                return;
            }

            Vector2 moved = new Vector2(args.MouseState.X, args.MouseState.Y) - bankGrabScreen;
            // Dividing by zoom turns a screen-pixel delta into model units; at zoom 2, a 40-pixel
            // drag moves the bank 20 units. The 0.0001 floor keeps a zero zoom from dividing by
            // zero.
            Vector2 next = bankGrabStart + moved / Math.Max(0.0001f, zoom);
            Vector2 previous = BankModel(isInput);
            // Movement of half a unit or less on both axes writes no edit, so a press that only
            // jitters leaves history untouched.
            if (Math.Abs(next.X - previous.X) <= 0.5f && Math.Abs(next.Y - previous.Y) <= 0.5f)
            {
                return;
            }

            selfEdit = true;
            // The "previous" position is where the bank is now, not where the grab began, so each
            // edit covers only the step since the last one.
            GraphEdit(new MoveBankEdit(channel.Id, device.Id, isInput, previous.X, previous.Y, next.X, next.Y));
            selfEdit = false;
            PlaceBanks();
        }));
        panel.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            if (bankDragIsInput == isInput)
            {
                bankDragIsInput = null;
                // Breaking coalescing on release keeps the next drag from merging into this one's
                // undo step.
                history?.BreakCoalescing();
            }
        }));
        TooltipElement.Attach(panel,
            isInput ? "The module's inputs — drag to move" : "The module's outputs — drag to move");
        return panel;
    }

    void PlaceBanks()
    {
        // Either panel may still be null before the first RebuildBanks, and a null panel is
        // skipped.
        foreach ((bool input, FilledRectangleElement panel) in new (bool, FilledRectangleElement)[]
        {
            (true, inputBankPanel), (false, outputBankPanel)
        })
        {
            if (panel != null)
            {
                Vector2 origin = ToCanvas(BankModel(input));
                panel.ElementTrait<PositionTrait>().Set(new(origin.X, origin.Y));
            }
        }
    }

    void BuildBankRow(PortDescriptor desc, CustomPort custom, bool isInputBank, int row)
    {
        FilledRectangleElement panel = isInputBank ? inputBankPanel : outputBankPanel;
        // The 22-unit row pitch must match BankHeightModel. For example, row 2 sits at
        // BankHeaderRow + 44 in model space, then scaled by S.
        float rowY = S((int)(BankHeaderRow + row * 22));

        // A custom port is named by whatever the user typed, so its label opens a rename on
        // click and a small x next to it removes the port.
        TextElement label = MakeText(desc.Name, NodeFont,
            new TVColor(() => custom != null ? TextColor : DimText),
            S(72));
        label.ElementTrait<PositionTrait>().Set(new(S(isInputBank ? 8 : NodeTitleHeightBase), rowY));
        panel.AddChild(label, "bank-" + (isInputBank ? "in" : "out") + "-label-" + desc.Id);
        if (custom != null)
        {
            label.AddTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => OpenRenamePortDialog(custom)));
            TooltipElement.Attach(label,
                "Custom port \"" + desc.Name + "\" (click to rename)");
            // The x starts at a placeholder position and is set to its real spot below.
            FilledRectangleElement remove = new FilledRectangleElement(0, (int)rowY + 2, S(12), S(12),
                new TVFillSolidColor(new Color(70, 44, 48)), 1, () => NodeBorder);
            remove.ElementName = (isInputBank ? "bank-in-x-" : "bank-out-x-") + desc.Id;
            TextElement glyph = MakeText("x", fontSmall,
                new TVColor(() => TextColor), ScrollbarThickness);
            glyph.ElementTrait<PositionTrait>().Set(new(0, -2));
            glyph.ElementTrait<HorizontalAlignmentTrait>().Set(new() { Alignment = GustUI.TraitValues.HorizontalAlignment.Center });
            remove.AddChild(glyph, "x");
            // The input bank puts the x at 84, left of its dot at 102 on the right edge. The
            // output bank puts it at 98, right of its label, with the dot at 4 on the left.
            remove.ElementTrait<PositionTrait>().Set(new(S(isInputBank ? 84 : 98), rowY + S(2)));
            remove.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
            {
                GraphEdit(new RemoveCustomPortEdit(channel.Id, device.Id, custom.Id));
                StatusBar.ShowTransient("Removed port \"" + desc.Name + "\" (Ctrl+Z undoes)");
            }));
            panel.AddChild(remove, "bank-" + (isInputBank ? "in" : "out") + "-remove-" + desc.Id);
            TooltipElement.Attach(remove, "Delete this port and its wires");
        }
        // The direction is flipped on purpose. The input bank's dots feed wires into the graph, so
        // they act as outputs, and the output bank's dots act as inputs.
        PortDot dot = MakeDot(null, desc, !isInputBank, panel);
        dot.Element.ElementTrait<PositionTrait>().Set(new(S(isInputBank ? 102 : 4), rowY + S(2)));
        dot.Element.ElementName = (isInputBank ? "bank-in-dot-" : "bank-out-dot-") + desc.Id;
        bankDots.Add(dot);
    }

    void AddCustomPort(bool isInput)
    {
        // Counting starts at 1, so the new name is one past the ports of that direction. With two
        // existing inputs the new one is "In 3".
        int existing = 1;
        foreach (CustomPort port in device.CustomPorts)
        {
            if (port.IsInput == isInput)
            {
                existing += 1;
            }
        }

        CustomPort port_definition = new CustomPort
        {
            Name = (isInput ? "In " : "Out ") + existing,
            IsInput = isInput,
            IsAudio = !isInput,
        };
        // A rejected edit shows no status message.
        if (!GraphEdit(new AddCustomPortEdit(channel.Id, device.Id, port_definition)))
        {
            return;
        }

        StatusBar.ShowTransient("Added port \"" + port_definition.Name + "\" — click its name to rename");
    }

    #endregion

    #region Clean up layout

    /// <summary>
    /// Lays every component out with ModuleLayoutMath, then fits the view to the whole graph
    /// so that no module is left out of sight. The whole change is one undo step, and Ctrl+Z
    /// puts every module exactly where it was.
    /// </summary>
    void CleanUpLayout(CleanUpMethod method)
    {
        // The method is remembered before the empty check, so the choice sticks even when there is
        // nothing to arrange.
        RememberCleanUpMethod(method);

        if (device.Components.Count == 0)
        {
            StatusBar.ShowTransient("Nothing to clean up");
            return;
        }

        Dictionary<Guid, System.Numerics.Vector2> sizes = new Dictionary<Guid, System.Numerics.Vector2>(device.Components.Count);
        float widest = 0f;
        float tallest = 0f;
        foreach (ModuleInstance node in device.Components)
        {
            NodeMetrics measured_size = Measure(node);
            sizes[node.Id] = new System.Numerics.Vector2(measured_size.Width, measured_size.Height);
            widest = Math.Max(widest, measured_size.Width);
            tallest = Math.Max(tallest, measured_size.Height);
        }

        // The column's height follows the visible canvas, but never less than the tallest node.
        Vector2 visible = canvas.GetSize().AsXna / Math.Max(0.0001f, zoom);
        float column_height = Math.Max(tallest, visible.Y - 32);

        // The visible width is a floor for the column width; the widest node is the other.
        float column_width = Math.Max(widest, visible.X - 224);
        Dictionary<Guid, System.Numerics.Vector2> laid = ModuleLayoutMath.ComputeLayout(
            device.Components, device.Wires, column_width, column_height, 112f,
            16f, widest, tallest, BankHeaderHeight, 20f, sizes,
            method, (id, name, input) => PortOffsetY(id, name, input));

        CleanUpLayoutEdit edit = new CleanUpLayoutEdit(channel.Id, device.Components, laid, device.Id);
        // When nothing would move, no edit is recorded, so undo has no empty step.
        if (!edit.HasMoves)
        {
            StatusBar.ShowTransient("Already tidy");
            return;
        }

        if (!GraphEdit(edit))
        {
            return;
        }

        // Breaking coalescing keeps the next edit out of this clean-up's undo step.
        history.BreakCoalescing();
        FitToContent(false);
        StatusBar.ShowTransient(
            "Cleaned up layout, " + CleanUpLabel(method).ToLowerInvariant() + " (Ctrl+Z undoes)");
    }

    /// <summary>What the Clean Up menu calls a method.</summary>
    static string CleanUpLabel(CleanUpMethod method) => method switch
    {
        CleanUpMethod.Forward => "Forwards",
        CleanUpMethod.Backward => "Backwards",
        _ => "Balanced",
    };

    static string CleanUpHint(CleanUpMethod method) => method switch
    {
        CleanUpMethod.Forward => "Forwards: everything as early as possible",
        CleanUpMethod.Backward => "Backwards: everything as late as possible",
        _ => "Balanced: controls sit just before what they feed",
    };

    /// <summary>
    /// The method Clean Up used last time, so Clean Up repeats the user's last choice. The
    /// stored preference only seeds it the first time it is read.
    /// </summary>
    static CleanUpMethod LastCleanUpMethod =>
        lastCleanUp ??= Data.UserPreferences.ModuleCleanUpMethod;

    /// <summary>Records the method AND makes it the one Clean Up uses next time.</summary>
    void RememberCleanUpMethod(CleanUpMethod method)
    {
        // Reading LastCleanUpMethod seeds it from the stored preference first. An unchanged choice
        // then skips the preference write and the menu rebuild.
        if (LastCleanUpMethod == method)
        {
            return;
        }

        lastCleanUp = method;
        Data.UserPreferences.ModuleCleanUpMethod = method;

        // The submenu's checkmark is decided when the menu is built, so rebuild it — only
        // when something changed.
        host.Window.SetMenu(MenuSections());
    }

    #endregion
}
