/*
 * Provides the viewport, layout and port-wiring plumbing of a module graph editor. Nodes are
 * placed in model coordinates and shown through `zoom` and `pan`, where `ToCanvas` is `model *
 * zoom + pan`. Every zoom, fit or reset sets those two values and then calls `RebuildGraphUi` and
 * `ApplyViewport`, which repositions nodes and banks and resyncs the scrollbars. `Measure` caches
 * node sizes per module id, and each rebuild clears that cache. Port dots are kept both in a list
 * and in an index keyed by module id, port id and direction, and that index is refilled on every
 * rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Audio;
using Selbevex.Core;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using RalriTor.Data;

namespace RalriTor;

public partial class ModuleEditorView : IViewMenuContext
{
    /// <summary>
    /// The list keeps every dot, but the index holds one dot per key, so registering a second dot
    /// with the same module, port and direction replaces the earlier index entry.
    /// </summary>
    private void RegisterDot(PortDot dot)
    {
        dots.Add(dot);
        dotIndex[(dot.ModuleId, dot.PortId, dot.IsInput)] = dot;
    }

    /// <summary>
    /// Each cleanup method gets one item; the one matching `LastCleanUpMethod` gets the play icon
    /// and the rest get the search icon.
    /// </summary>
    private List<MenuItemModel> CleanUpMenuItems()
    {
        var items = new List<MenuItemModel>(CleanUpMethods.Length);
        foreach (var method in CleanUpMethods)
        {
            var isLast = method == LastCleanUpMethod;
            items.Add(new MenuItemModel
            {
                Text = CleanUpHint(method),
                Icon = isLast ? UIFont.Icon(UIFont.Symbol.play) : UIFont.Icon(UIFont.Symbol.search),
                Action = _ => CleanUpLayout(method),
            });
        }
        return items;
    }

    /// <summary>
    /// The scaler popover is closed first.
    /// </summary>
    private void OpenCleanUpMenu(Element anchor)
    {
        CloseScalerPopover();
        // With an anchor, the menu opens 2 px below the anchor's bottom edge; without one, it
        // opens at the canvas origin offset by 20 px right and one scrollbar thickness down.
        var origin = anchor != null
            ? anchor.GetActualXnaPosition() + new Vector2(0, anchor.GetSize().AsXna.Y + 2)
            : CanvasOrigin() + new Vector2(20, ScrollbarThickness);
        FruitPopupMenu menu = new(CleanUpMenuItems(), 340, null);
        menu.Set<PositionTrait>(new TVVector(origin.X, origin.Y), "OpenCleanUpMenu");
        menu.Depth = 500_000;
        window.AddChild(menu, "module-clean-up-menu");
    }

    /// <summary>
    /// Returns the vertical centre of a port's row, measured from the node's top. Rows are 22 px
    /// tall, so 11 is half a row; the port at index 2 gives `NodeTitleHeightBase + 55`. Returns NaN
    /// when the module or the port is not found, and callers must test for NaN because every
    /// comparison with it is false.
    /// </summary>
    private float PortOffsetY(Guid componentId, string portId, bool isOutput)
    {
        ModuleInstance? module = device.Components.Find(c => c.Id == componentId);
        if (module == null) { return float.NaN; }
        NodeMetrics metrics = Measure(module);
        List<PortDescriptor> ports = isOutput ? metrics.Outputs : metrics.Inputs;
        for (var i = 0; i < ports.Count; i++)
        {
            if (string.Equals(ports[i].Id, portId, StringComparison.Ordinal))
            {
                return NodeTitleHeightBase + i * 22 + 11f;
            }
        }
        return float.NaN;
    }

    private void OpenRenamePortDialog(CustomPort port)
    {
        OpenRenameDialog("Rename port", port.Name, name =>
        {
            // A blank name, or one that equals the current name once trimmed, commits nothing;
            // otherwise the trimmed name goes into an undoable edit together with the old name.
            if (!string.IsNullOrWhiteSpace(name) && name.Trim() != port.Name)
            {
                GraphEdit(new RenameCustomPortEdit(channel.Id, device.Id, port.Id, port.Name, name.Trim()));
            }
        });
    }

    private void OpenRenameDialog(string heading, string current, Action<string> commit)
    {
        FilledRectangleElement body = new(0, 0, 360, 52, new TVFillSolidColor(Color.Transparent), 0, null);
        body.AddChild(OwnedDialog.Label("Name", 0f, 0f, 360f), "label");
        var field = OwnedDialog.Field(current, 0f, 22f, 360f);
        body.AddChild(field, "name");

        // Both Enter in the field and the Rename button go through this, so the dialog is closed
        // before `commit` runs. Cancel only closes.
        void Submit(string text)
        {
            CloseEditorDialog();
            commit(text);
        }

        field.OnSubmit = Submit;
        ShowEditorDialog("module-rename-port", heading, body, null, new BasicButtonElement[]
        {
            OwnedDialog.FooterButton("Rename", true, () => Submit(field.Text)),
            OwnedDialog.FooterButton("Cancel", false, CloseEditorDialog),
        });
        OwnedDialog.Focus(field);
    }

    private void HandleScroll(ScrollEventArgs args)
    {
        // One wheel notch of 120 units is one step, with the sign flipped: +120 gives -1.
        var delta = -args.ScrollWheelDelta / 120f;
        // Setting `viewTouched` only when there is real movement.
        if (delta == 0f) { return; }
        viewTouched = true;

        var keyboard = StaticResources.InputManager.CurrentKeyboardState;
        var zoomHeld = keyboard.IsKeyDown(Keys.LeftControl) || keyboard.IsKeyDown(Keys.RightControl);
        var sideways = keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift);
        if (zoomHeld)
        {
            // The global mouse position is made canvas-relative so the zoom stays anchored under
            // the cursor. A +120 notch gives `zoom * 1.15^-1`, about 0.87 times the current zoom.
            var origin = CanvasOrigin();
            ZoomAbout(new Vector2(args.GlobalMousePosition.X - origin.X, args.GlobalMousePosition.Y - origin.Y),
                zoom * (float)Math.Pow(1.15, delta));
        }
        else
        {
            // Each step pans 56 px, vertically by default and horizontally while Shift is held.
            pan += sideways ? new Vector2(delta * 56f, 0) : new Vector2(0, delta * 56f);
            ApplyViewport();
        }
    }

    private void ZoomAbout(Vector2 anchorInCanvas, float target)
    {
        // Zoom is kept between `MinZoom` and 2, and a change smaller than 0.0001 is ignored.
        var next = Math.Clamp(target, MinZoom, 2f);
        if (Math.Abs(next - zoom) < 0.0001f) { return; }
        // The anchor's model point must be taken with the old zoom, before `zoom` changes. Solving
        // `anchorModel * zoom + pan = anchorInCanvas` for the new `pan` then keeps that same point
        // under the anchor.
        var anchorModel = ToModel(anchorInCanvas);
        viewTouched = true;
        zoom = next;
        pan = anchorInCanvas - anchorModel * zoom;
        RebuildGraphUi();
        ApplyViewport();
        StatusBar.ShowTransient($"Zoom {(int)Math.Round(zoom * 100)}%");
    }

    private (Vector2 Min, Vector2 Max) NodeBoundsModel()
    {
        // The starting values are the extremes so that the first module sets both corners. With no
        // components they would stay inverted, so zeros are returned instead.
        var min = new Vector2(float.MaxValue);
        var max = new Vector2(float.MinValue);
        for (var i = 0; i < device.Components.Count; i++)
        {
            ModuleInstance module = device.Components[i];
            Vector2 position = ModelPosition(module, i);
            NodeMetrics metrics = Measure(module);
            min = Vector2.Min(min, position);
            max = Vector2.Max(max, position + new Vector2(metrics.Width, metrics.Height));
        }
        return device.Components.Count == 0 ? (Vector2.Zero, Vector2.Zero) : (min, max);
    }

    private (Vector2 Origin, Vector2 Max) GraphBoundsModel()
    {
        (var min, var max) = NodeBoundsModel();
        // Both banks are added to the node box. With no components, the node box is (0,0)-(0,0),
        // so the origin is always inside the bounds.
        foreach (var isInput in new[] { true, false })
        {
            Vector2 position = BankModel(isInput);
            min = Vector2.Min(min, position);
            max = Vector2.Max(max, position + new Vector2(BankWidth, BankHeightModel(isInput)));
        }
        return (min, max);
    }

    private void FitByHand()
    {
        viewTouched = true;
        FitToContent();
    }

    /// <summary>
    /// An empty device resets to zoom 1 at pan zero. `announce` only controls the status message.
    /// </summary>
    private void FitToContent(bool announce = true)
    {
        if (device.Components.Count == 0)
        {
            zoom = 1f;
            pan = Vector2.Zero;
            RebuildGraphUi();
            ApplyViewport();
            return;
        }
        (var min, var max) = GraphBoundsModel();
        // Each side is at least 1 so the divisions below cannot divide by zero.
        var size = Vector2.Max(max - min, new Vector2(1, 1));
        var canvasSize = canvas.GetSize().AsXna;
        var availableX = Math.Max(80f, canvasSize.X - FitPadding * 2);
        var availableY = Math.Max(80f, canvasSize.Y - FitPadding * 2);
        // The zoom is the smaller of the two fit ratios, clamped to at most 1, so fitting shrinks
        // but never magnifies. For example, 1000 model px wide in 500 available px gives 0.5 if
        // the height allows it.
        zoom = Math.Clamp(Math.Min(availableX / size.X, availableY / size.Y), MinZoom, 1f);
        // Leftover space on each axis is split in half to centre the graph; the `Math.Max` keeps
        // it from going negative when `MinZoom` wins.
        var centerX = Math.Max(0f, availableX - size.X * zoom) * 0.5f;
        var centerY = Math.Max(0f, availableY - size.Y * zoom) * 0.5f;
        pan = new Vector2(FitPadding + centerX - min.X * zoom, FitPadding + centerY - min.Y * zoom);
        RebuildGraphUi();
        ApplyViewport();
        if (announce)
        {
            StatusBar.ShowTransient($"Fitted {device.Components.Count} components at {(int)Math.Round(zoom * 100)}%");
        }
    }

    private void ResetView()
    {
        viewTouched = true;
        zoom = 1f;
        (var min, _) = GraphBoundsModel();
        // At 100% zoom, the top-left of the bounds lands `FitPadding` px inside the canvas.
        pan = new Vector2(FitPadding - min.X, FitPadding - min.Y);
        RebuildGraphUi();
        ApplyViewport();
        StatusBar.ShowTransient("Zoom 100%");
    }

    private void ApplyViewport()
    {
        // Nodes are matched to components by index, so `nodeElements` must stay in component
        // order, the order `RebuildGraphUi` builds them in. The loop stops at whichever count is
        // smaller.
        for (var i = 0; i < device.Components.Count && i < nodeElements.Count; i++)
        {
            Vector2 p = NodeDisplayPosition(device.Components[i], i);
            nodeElements[i].ElementTrait<PositionTrait>().Set(new TVVector(p.X, p.Y));
        }
        PlaceBanks();
        SyncScrollbars();
    }

    /// <summary>
    /// Bottom/right viewport scrollbars for the model's content extent: drag ⇢ <see cref="pan"/>
    /// (the mirror of it, since scrolling right slides the content left), wheel still pans too.
    /// Sized to cover the bounds and a viewport's worth of headroom around them, so <see cref="pan"/>
    /// never clamps and the track position tracks it exactly; ctrl+wheel zooms.
    /// </summary>
    private void SyncScrollbars()
    {
        if (hScroll == null || vScroll == null) { return; }
        (var min, var max) = GraphBoundsModel();
        var canvasSize = canvas.GetSize().AsXna;
        // The content is the scaled bounds plus two viewport widths, giving one viewport of
        // headroom on each side.
        var contentW = (max.X - min.X) * zoom + canvasSize.X * 2;
        var contentH = (max.Y - min.Y) * zoom + canvasSize.Y * 2;
        hScroll.ContentSize = contentW;
        hScroll.ViewportSize = canvasSize.X;
        // When the bounds' left edge sits at the viewport's right edge, the position is 0; when it
        // sits at the left edge (`pan.X = -min.X * zoom`), the position is `canvasSize.X`. The
        // result is clamped to the track.
        hScroll.ScrollPosition = Math.Clamp(canvasSize.X - pan.X - min.X * zoom, 0, Math.Max(0, contentW - canvasSize.X));
        vScroll.ContentSize = contentH;
        vScroll.ViewportSize = canvasSize.Y;
        vScroll.ScrollPosition = Math.Clamp(canvasSize.Y - pan.Y - min.Y * zoom, 0, Math.Max(0, contentH - canvasSize.Y));
    }

    private Vector2 BankModel(bool isInput)
    {
        float? x = isInput ? device.BankInX : device.BankOutX;
        float? y = isInput ? device.BankInY : device.BankOutY;
        // A stored bank position is used only when both coordinates are set. Otherwise the input
        // bank sits a bank width plus a gutter left of the nodes and the output bank a gutter to
        // their right, both aligned with the top node edge.
        if (x.HasValue && y.HasValue) { return new Vector2(x.Value, y.Value); }
        (var min, var max) = NodeBoundsModel();
        return isInput
            ? new Vector2(min.X - BankWidth - BankGutter, min.Y)
            : new Vector2(max.X + BankGutter, min.Y);
    }

    private Vector2 CanvasOrigin() => canvas.GetActualXnaPosition();

    private Vector2 ToCanvas(Vector2 model) => model * zoom + pan;

    /// <summary>
    /// The zoom is floored at 0.0001 so this inverse of `ToCanvas` never divides by zero.
    /// </summary>
    private Vector2 ToModel(Vector2 inCanvas) => (inCanvas - pan) / Math.Max(0.0001f, zoom);

    private void RebuildGraphUi()
    {
        // Measurements and panel marks are dropped so they are recomputed against the current
        // wiring and definitions.
        metricsCache.Clear();
        panelMarks = null;
        foreach (FilledRectangleElement node in nodeElements) { node.Kill(); }
        nodeElements.Clear();
        menuControls.Clear();
        scaler.ClearHits();
        // The banks are rebuilt before `dots` and `dotIndex` are cleared and refilled, so bank
        // dots come first, followed by nodes in component order.
        RebuildBanks();
        dots.Clear();
        dotIndex.Clear();
        foreach (PortDot dot in bankDots)
        {
            RegisterDot(dot);
        }
        for (var moduleIndex = 0; moduleIndex < device.Components.Count; moduleIndex++)
        {
            BuildNode(device.Components[moduleIndex], moduleIndex);
        }
        // Each existing wire gets a scaler hit again after `scaler.ClearHits()`.
        foreach (Wire wire in device.Wires) { EnsureScalerHit(wire); }
    }

    private PortDot MakeDot(Guid? moduleId, PortDescriptor desc, bool isInput, FilledRectangleElement parent)
    {
        PortDot port = new() { ModuleId = moduleId, PortId = desc.Id, IsInput = isInput, Desc = desc };
        // The fill is a delegate, so the dot's colour follows `PortColor` at draw time instead of
        // being fixed when the dot is built.
        var dot = new FilledRectangleElement(0, 0, PortDotSize, PortDotSize, new TVFillSolidColor(() => PortColor(port)), 1, Color.Black);
        port.Element = dot;

        parent.AddChild(dot, $"dot-{moduleId?.ToString() ?? "bank"}-{desc.Id}-{isInput}");
        TooltipElement.Attach(dot, PortLabel(desc) + (isInput
            ? " (input — drag to an output)" : " (output — drag to an input)") + "  ·  right-click to disconnect");
        AttachPortMenu(dot, port);

        dot.ElementTrait<OnMousePress>().Set(_ =>
        {
            // Pressing a dot starts a wire drag anchored at this port and captures the pointer, so
            // the held and release handlers keep firing after the cursor leaves the dot.
            mode = DragMode.Wire; wireAnchor = port; dot.CapturePointer();
        });
        dot.ElementTrait<OnMouseButtonHeldDown>().Set(args =>
        {
            if (mode == DragMode.Wire) { UpdateWirePreview(new Vector2(args.MouseState.X, args.MouseState.Y)); }
        });
        dot.ElementTrait<OnMouseRelease>().Set(args =>
        {
            // A drag is completed only while still in Wire mode, but a release always clears the
            // mode, the anchor and both preview ends.
            if (mode == DragMode.Wire) { CompleteWireDrag(new Vector2(args.MouseState.X, args.MouseState.Y)); }
            mode = DragMode.None;
            wireAnchor = null;
            wireLayer.PreviewFrom = null;
            wireLayer.PreviewTo = null;
        });
        return port;
    }

    private static float NameColumnX => 18;
    private static string PortLabel(PortDescriptor desc) => Selbevex.Audio.ModuleRegistry.PortLabel(desc);

    /// <summary>Cached per module per rebuild.</summary>
    private NodeMetrics Measure(ModuleInstance module)
    {
        // Modules are cached by id, so a module measured before a wiring or parameter change keeps
        // its old size until the next rebuild.
        if (metricsCache.TryGetValue(module.Id, out NodeMetrics? cached)) { return cached; }
        var metrics = new NodeMetrics();
        ModuleDescriptor? md = ModuleRegistry.Find(module, song.ModuleDefinitions);
        if (md != null)
        {
            foreach (PortDescriptor port in md.Ports)
            {
                (port.Direction != PortDirection.Output ? metrics.Inputs : metrics.Outputs).Add(port);
            }
        }
        metrics.HasFileRow = module.ModuleTypeId is "content.item" or "content.embedded" or "script.lua";
        // A node has at least one row, plus a file row for the three content and script types. For
        // example, 3 inputs, 1 output and a file row give 4 rows, a height of `NodeTitleHeightBase
        // + 92`.
        metrics.Rows = Math.Max(1, Math.Max(metrics.Inputs.Count, metrics.Outputs.Count))
            + (metrics.HasFileRow ? 1 : 0);
        metrics.Height = NodeTitleHeightBase + metrics.Rows * 22 + 4;

        TVFont font = fontSmall;
        foreach (PortDescriptor port in metrics.Inputs)
        {
            metrics.NameWidth = Math.Max(metrics.NameWidth, TextElement.Measure(PortLabel(port), font).X);
        }
        foreach (PortDescriptor port in metrics.Outputs)
        {
            metrics.OutNameWidth = Math.Max(metrics.OutNameWidth, TextElement.Measure(PortLabel(port), font).X);
        }
        foreach (PortDescriptor port in metrics.Inputs)
        {
            if (!ShowsInlineControl(module, port)) { continue; }
            metrics.ControlWidth = Math.Max(metrics.ControlWidth, ControlWidthFor(module, port));
            // Enum ports with choices show no value text, so only the other inline controls widen
            // the value column, which is then capped at 84.
            if (port.Kind != PortKind.Enum || port.Choices == null)
            {
                metrics.ValueWidth = Math.Max(metrics.ValueWidth,
                    TextElement.Measure(StackPanelView.FormatValue(module, port, CurrentValue(module, port)), font).X);
            }
        }
        metrics.ValueWidth = Math.Min(metrics.ValueWidth, 84f);

        // The node is wide enough for the widest row, clamped between the minimum and maximum node width.
        var contentWidth = NameColumnX + metrics.NameWidth
            + (metrics.ControlWidth > 0 ? 8 + metrics.ControlWidth : 0)
            + (metrics.ValueWidth > 0 ? 8 + metrics.ValueWidth : 0)
            + (metrics.OutNameWidth > 0 ? 8 + metrics.OutNameWidth : 0)
            + 14;
        metrics.Width = Math.Clamp(contentWidth, MinNodeWidth, MaxNodeWidth);
        // Any clamped-off extra is taken out of the output name column first, then the input names.
        var clippedBy = contentWidth - metrics.Width;
        if (clippedBy > 0)
        {
            // At most half of the output name width is removed. With 40 px over and `OutNameWidth`
            // 60, 30 comes off the outputs and 10 off the inputs, whose width is floored at
            // `FitPadding`.
            var out_ = Math.Min(clippedBy, metrics.OutNameWidth * 0.5f);
            metrics.OutNameWidth -= out_;
            metrics.NameWidth = Math.Max(FitPadding, metrics.NameWidth - (clippedBy - out_));
        }
        metricsCache[module.Id] = metrics;
        return metrics;
    }

    /// <summary>
    /// The marks are computed on first use and stay until `RebuildGraphUi` resets them to null.
    /// </summary>
    private HashSet<(Guid Id, string UiModuleTypeId)> PanelMarks()
        => panelMarks ??= Selbevex.Audio.ModuleRegistry.PanelMarks(device, ModuleLibrary.AllDefinitions(song));

    /// <summary>
    /// An input gets an inline control unless it already has a wire (the wire IS its value),
    /// it isn't at the plain rate, or it is a parameter or custom port.
    /// </summary>
    private bool ShowsInlineControl(ModuleInstance module, PortDescriptor desc)
    {
        // Because this check depends on wiring, `Measure` reflects the wires that existed when it
        // ran.
        return !HasWireInto(module.Id, desc.Id)
            && desc.Rate != PortRate.Control
            && !Selbevex.Core.ChainMath.TryParseParamPortId(desc.Id, out _, out _)
            && !Selbevex.Core.ChainMath.TryParseCustomPortId(desc.Id, out _);
    }

    private static float ControlWidthFor(ModuleInstance module, PortDescriptor desc)
    {
        // Enum pickers are 58 px wide, the dial's own value control uses `FitPadding` as its
        // width, and all other controls are 64 px.
        if (desc.Kind == PortKind.Enum && desc.Choices != null) { return 58; }
        if (module.ModuleTypeId == "ctl.dial" && desc.Id == "value") { return FitPadding; }
        return 64f;
    }

    /// <summary>
    /// A value stored on the module takes precedence over the descriptor's default.
    /// </summary>
    private static float CurrentValue(ModuleInstance module, PortDescriptor desc)
        => module.Params.TryGetValue(desc.Id, out float value) ? value : desc.Default;
}
