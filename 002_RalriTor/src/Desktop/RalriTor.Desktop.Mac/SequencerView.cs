/*
 * Builds the automation part of the sequencer for one channel and wires its input.
 * BuildLaneBandRow creates a LaneBandView for each lane: a header in the gutter panel and a
 * matching strip in the body panel, both at the same y. It attaches click handlers that carry that
 * band, then appends the band to laneBands. BuildAddLaneRow puts a clickable row under the lanes
 * that opens OpenAddLanePopup. Choosing a menu item calls AddSequencerLane or AddSamplePitchLane,
 * which push an AddAutomationLaneEdit through editHistory. The dot and ghost helpers create, place
 * and hide markers inside band.Strip.
 */
using System;
using System.Collections.Generic;
using Selbevex.Audio;
using Selbevex.Core;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Models;
using GustUI.Traits;
using GustUI.TraitValues;

namespace RalriTor;

/// <summary>Automation rows for the song's channels in the sequencer: an automation-lane header per lane with its parameter, a trick-mode toggle and a remove control, plus the "+ Add lane" row under each channel's automation, which binds a new lane to any Stack input.</summary>
public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
{
    /// <summary>
    /// The gutter header and the body strip share the same top y and are both laneH - 2 tall, which
    /// leaves a 2 px gap between stacked lanes. The band collects every element that the later
    /// handlers and layout code reach through it.
    /// </summary>
    private void BuildLaneBandRow(Channel channel, AutomationLane lane, int y)
    {
        SequencerView.LaneBandView band = new SequencerView.LaneBandView {
            ChannelId = channel.Id,
            LaneId    = lane.Id,
        };
        int  laneH      = this.LaneRowHeightOf(lane.Id, channel.Id);
        int  leftInset  = this.LaneIndentOf(channel.Id);
        // The lambda captures this copy of the lane id, so the fill is worked out again on each
        // draw against SelectedLaneId. The highlight then follows selection changes without a
        // rebuild; the selected colour sits 35% of the way from SurfaceHeader to AccentSelection.
        Guid selectLaneId = lane.Id;
        FilledRectangleElement gutter = new FilledRectangleElement(
            leftInset, y,
            this.GutterWidth - leftInset, laneH - 2,
            (TVFill) new TVFillSolidColor(() => SequencerView.SelectedLaneId == selectLaneId
                ? Microsoft.Xna.Framework.Color.Lerp(GustUI.Resources.StaticResources.Theme.SurfaceHeader, GustUI.Resources.StaticResources.Theme.AccentSelection, 0.35f)
                : GustUI.Resources.StaticResources.Theme.SurfaceBackdrop),
            0, null);
        this.gutterPanel.AddChild((Element) gutter, "laneg-" + lane.Id);
        band.GutterRoot = gutter;
        // A gutter click selects that lane.
        ((Trait<TVEvent<ClickEventArgs>>)((Element) gutter).ElementTrait<OnMouseRelease>()).Set(new TVEvent<ClickEventArgs>(_ => this.SelectLane(band)));
        (ChainDevice, ModuleInstance, PortDescriptor)? target = this.ResolveLaneTarget(channel, lane);
        bool samplePitch = SampleClipPitchLane.Is(lane);
        // The resolved label is the device display name followed by the instance name, or the port
        // name when the instance name is null or empty.
        string labelValue = target is { } resolved
            ? ModuleRegistry.DeviceDisplayName(resolved.Item1, (IReadOnlyList<ModuleDefinition>) this.model.Song?.ModuleDefinitions) + " " + (!string.IsNullOrEmpty(resolved.Item2.Name) ? resolved.Item2.Name : resolved.Item3.Name)
            : (samplePitch ? "Sample pitch (cents)" : "(missing target)");
        // The descriptor falls back in order: the resolved port, the built-in sample pitch
        // descriptor, then a made-up 0..1 control input named after ParamId. Value-to-pixel
        // mapping always has a range to work with.
        PortDescriptor descriptor = target?.Item3
            ?? (samplePitch ? SampleClipPitchLane.Descriptor : null)
            ?? new PortDescriptor { Id = lane.ParamId, Name = lane.ParamId, Direction = PortDirection.Input, Rate = PortRate.Control, Min = 0f, Max = 1f };
        band.Desc = descriptor;
        TextElement labelText = MakeText(labelValue, this.fontSmall, new TVColor(() => target.HasValue || samplePitch ? GustUI.Resources.StaticResources.Theme.BodyText : GustUI.Resources.StaticResources.Theme.SecondaryText), 96f);
        ((Trait<TVVector>)labelText.ElementTrait<PositionTrait>()).Set(new TVVector(4f, 5f));
        gutter.AddChild((Element) labelText, "label");
        Guid laneId    = lane.Id;
        Guid channelId = channel.Id;
        // Trick state is read once here; the fill and text colour chosen below are fixed values,
        // not bound lambdas, so they show the state at build time.
        bool trickOn   = SequencerView.TrickModeLaneIds.Contains(lane.Id);
        FilledRectangleElement trickButton = new FilledRectangleElement(SequencerView.DepthBlockWaveBase, 4, SequencerView.RulerHeight, 14, (TVFill) (trickOn ? this.soloOnFill : this.toggleOffFill), 0, null);
        TextElement trickText = MakeText("Trick", this.fontSmall, trickOn ? this.onIconText : this.toggleOffText, 34f);
        ((Trait<TVHorizontalAlignment>)trickText.ElementTrait<HorizontalAlignmentTrait>()).Set(new TVHorizontalAlignment { Alignment = GustUI.TraitValues.HorizontalAlignment.Center });
        trickButton.AddChild((Element) trickText, "label");
        ((Trait<TVEvent<ClickEventArgs>>)trickButton.ElementTrait<OnMouseRelease>()).Set(new TVEvent<ClickEventArgs>(_ => this.ToggleTrickMode(band)));
        gutter.AddChild((Element) trickButton, "trick");
        band.TrickButton = trickButton;
        band.TrickText   = trickText;
        TooltipElement.Attach((Element) trickButton, "Trick mode: show this lane's tricks as clips you can move, resize and re-rate, and draw the lane with them applied. Off, you edit the raw points and the tricks sit faintly behind.");
        // The remove button is anchored 22 px in from the gutter's right edge, so it moves with
        // GutterWidth.
        FilledRectangleElement removeButton = new FilledRectangleElement(this.GutterWidth - 22, 4, SequencerView.MarkerLaneHeight, 14, (TVFill) new TVFillSolidColor(new Microsoft.Xna.Framework.Color(70, 44, 48)), 1, new Microsoft.Xna.Framework.Color(76, 76, 94));
        TextElement removeText = MakeText("x", this.fontSmall, this.toggleOnText, 16f);
        ((Trait<TVHorizontalAlignment>)removeText.ElementTrait<HorizontalAlignmentTrait>()).Set(new TVHorizontalAlignment { Alignment = GustUI.TraitValues.HorizontalAlignment.Center });
        removeButton.AddChild((Element) removeText, "x");
        ((Trait<TVEvent<ClickEventArgs>>)removeButton.ElementTrait<OnMouseRelease>()).Set(new TVEvent<ClickEventArgs>(_ =>
        {
            // The removal goes through editHistory like any other edit, and BreakCoalescing keeps
            // the next edit from being merged into this one. When editHistory is null the click
            // does nothing.
            this.editHistory?.Do((IEdit) new RemoveAutomationLaneEdit(channelId, laneId));
            this.editHistory?.BreakCoalescing();
        }));
        gutter.AddChild((Element) removeButton, "remove");
        band.Remove = removeButton;
        TooltipElement.Attach((Element) removeButton, "Remove this lane");
        // The 5 px bar sits flush with the bottom of the gutter. For example, laneH 60 gives a
        // gutter height of 58 and a bar at y 53, whose bottom edge is at 58.
        band.ResizeBar = new FilledRectangleElement(0, laneH - 2 - 5, this.GutterWidth, 5, (TVFill) this.resizeBarFill, 0, null);
        gutter.AddChild((Element) band.ResizeBar, "lane-resize");
        this.WireLaneResize(band.ResizeBar, lane.Id, channel.Id);
        TooltipElement.Attach((Element) band.ResizeBar, "Drag to resize this automation lane");
        // The palette index is the band count before this band is added, so the first lane built
        // gets index 0, the next 1, and so on. Lane colours therefore depend on the order rows are
        // built in.
        Microsoft.Xna.Framework.Color laneColor = AutomationPalette.At(this.laneBands.Count);
        band.Color = laneColor;
        // The strip fill is the ground colour pushed 7% toward the lane colour, and its border
        // 25%, so each lane gets a faint tint of its own colour.
        FilledRectangleElement strip = new FilledRectangleElement(0, y, SequencerView.DepthBlockWaveBase, laneH - 2, (TVFill) new TVFillSolidColor(() => Microsoft.Xna.Framework.Color.Lerp(SequencerView.LaneStripGround, laneColor, 0.07f)), 1, () => Microsoft.Xna.Framework.Color.Lerp(SequencerView.LaneStripEdge, laneColor, 0.25f));
        strip.Depth       = 3;
        strip.ClipChildren = true; // Keep the lane's curve from spilling outside its own row.
        this.bodyPanel.AddChild((Element) strip, "lanes-" + lane.Id);
        band.Strip = strip;
        TooltipElement.Attach((Element) strip, "Click empty space to add a point (keep dragging to shape it); drag a point to move it; right-click removes it; Shift+drag box-selects (Delete removes the selection). Drag the square in the middle of a segment (or Alt+drag the segment) to bend it; double-click the square to straighten it; right-click it for shapes. With Trick on: drag a trick to move it or its edges to resize, [/2] [x2] change its rate, the sliders at each end set its amplitude, right-click removes it.");
        // A faint, thin effect curve drawn at 40% of the lane colour sits at the same depth as the
        // main curve. Both are 4096 px wide and rely on the strip's ClipChildren to be trimmed to
        // the row.
        AutomationCurveElement effectCurveStrip = new AutomationCurveElement {
            LineColor = laneColor * 0.4f,
            Thickness = 1,
        };
        ((Trait<TVVector>) effectCurveStrip.ElementTrait<PositionTrait>()).Set(new TVVector(0.0f, 0.0f));
        ((Trait<TVVector>) effectCurveStrip.ElementTrait<SizeTrait>()).Set(new TVVector(4096f, laneH));
        effectCurveStrip.Depth = 4;
        strip.AddChild((Element) effectCurveStrip, "effect-curve");
        band.EffectCurve = effectCurveStrip;
        AutomationCurveElement curve = new AutomationCurveElement { LineColor = laneColor, Thickness = 2 };
        ((Trait<TVVector>) curve.ElementTrait<PositionTrait>()).Set(new TVVector(0.0f, 0.0f));
        ((Trait<TVVector>) curve.ElementTrait<SizeTrait>()).Set(new TVVector(4096f, laneH));
        curve.Depth = 4;
        strip.AddChild((Element) curve, "curve");
        band.Curve = curve;
        // The marquee starts at zero size, so it stays invisible until box selection gives it a
        // size; at depth 6 it draws above dots and ghosts, which use depth 5.
        FilledRectangleElement marquee = new FilledRectangleElement(0, 0, 0, 0, (TVFill) new TVFillSolidColor(() => GustUI.Resources.StaticResources.Theme.AccentSelection * 0.25f), 1, () => GustUI.Resources.StaticResources.Theme.AccentSelection);
        marquee.Depth = 6;
        strip.AddChild((Element) marquee, "marquee");
        band.MarqueeRect = marquee;
        ((Trait<TVEvent<ClickEventArgs>>)strip.ElementTrait<OnMousePress>()).Set(new TVEvent<ClickEventArgs>(args => this.HandleLaneStripPress(band, args)));
        ((Trait<TVEvent<ClickEventArgs>>)strip.ElementTrait<OnMouseButtonHeldDown>()).Set(new TVEvent<ClickEventArgs>(args => this.HandleLaneStripHeld(band, args)));
        ((Trait<TVEvent<ClickEventArgs>>)strip.ElementTrait<OnMouseRelease>()).Set(new TVEvent<ClickEventArgs>(args => this.HandleLaneStripRelease(band, args)));
        ((Trait<TVEvent<ClickEventArgs>>)strip.AddTrait<OnRightClickTrait>()).Set(new TVEvent<ClickEventArgs>(args => this.HandleLaneStripRightClick(band, args)));
        // Appending last also moves the palette index on for the next band built.
        this.laneBands.Add(band);
    }

    /// <summary>
    /// The add row is a fixed 24 px tall and uses the same left inset as the channel's lanes, so it
    /// lines up under them.
    /// </summary>
    private void BuildAddLaneRow(Channel channel, int y)
    {
        int            rowLeftInset = this.LaneIndentOf(channel.Id);
        FilledRectangleElement row = new FilledRectangleElement(rowLeftInset, y, this.GutterWidth - rowLeftInset, 24, (TVFill) new TVFillSolidColor(() => GustUI.Resources.StaticResources.Theme.SurfaceHeader), 1, () => GustUI.Resources.StaticResources.Theme.SurfaceBorder);
        this.gutterPanel.AddChild((Element) row, "laneadd-" + channel.Id);
        TextElement label = MakeText("+ Add lane", this.fontSmall, new TVColor(new Microsoft.Xna.Framework.Color(140, 200, 255)), (float) (this.GutterWidth - 8));
        ((Trait<TVVector>) label.ElementTrait<PositionTrait>()).Set(new TVVector(6f, 5f));
        row.AddChild((Element) label, "label");
        Guid id = channel.Id;
        ((Trait<TVEvent<ClickEventArgs>>) row.ElementTrait<OnMouseRelease>()).Set(new TVEvent<ClickEventArgs>(args => this.OpenAddLanePopup(id, new Microsoft.Xna.Framework.Vector2(args.MouseState.X, (float) args.MouseState.Y))));
        TooltipElement.Attach((Element) row, "Bind a new automation lane to any Stack input on this channel");
        this.addLaneRows.Add(new SequencerView.AddLaneRowView { ChannelId = id, Root = row });
    }

    /// <summary>
    /// Any open add-lane popup is killed first, so at most one exists. If the song or channel
    /// cannot be found, the method returns after that with no popup.
    /// </summary>
    private void OpenAddLanePopup(Guid channelId, Microsoft.Xna.Framework.Vector2 screenPos)
    {
        this.addLanePopup?.Kill();
        this.addLanePopup = (FruitPopupMenu) null;
        Channel channel = this.model.Song?.Channels.Find(c => c.Id == channelId);
        if (channel == null)
            return;
        List<MenuItemModel> deviceItems = new List<MenuItemModel>();
        // Each device becomes one submenu listing its exposed parameter ports; devices with no
        // exposed ports are skipped entirely.
        foreach (ChainDevice device in channel.Chain)
        {
            List<MenuItemModel> paramItems = new List<MenuItemModel>();
            foreach (ModuleRegistry.ExposedParam exposed in ModuleRegistry.ExposedParamPorts(device.Components, device.Wires, this.model.Song?.ModuleDefinitions))
            {
                // These locals are captured by the menu action below, so each item adds a lane for
                // its own component and port.
                ModuleInstance component = exposed.Component;
                string         portId    = exposed.PortId;
                PortDescriptor desc      = exposed.Desc;
                string         label     = exposed.Label;
                paramItems.Add(new MenuItemModel
                {
                    Text   = label,
                    Action = _ => this.AddSequencerLane(channelId, component, portId, desc),
                });
            }

            if (paramItems.Count <= 0)
                continue;
            deviceItems.Add(new MenuItemModel { Text = ModuleRegistry.DeviceDisplayName(device, (IReadOnlyList<ModuleDefinition>) this.model.Song?.ModuleDefinitions), SubItems = paramItems });
        }

        // Sample pitch is offered only when the channel has at least one clip with a sample and no
        // sample pitch lane yet. It is inserted at the top of the menu.
        if (channel.Clips.Exists(c => c.Sample != null) && !channel.AutomationLanes.Exists(SampleClipPitchLane.Is))
            deviceItems.Insert(0, new MenuItemModel { Text = "Sample pitch", Action = _ => this.AddSamplePitchLane(channelId) });

        // With nothing to offer, only a transient status message is shown; addLanePopup stays
        // null.
        if (deviceItems.Count == 0)
        {
            StatusBar.ShowTransient("No wireable params on this channel's devices yet");
        }
        else
        {
            this.addLanePopup = new FruitPopupMenu(deviceItems, 220);
            Microsoft.Xna.Framework.Vector2 viewport = this.window.GetSize().AsXna;
            // The popup's left edge is capped at viewport width minus DockLayout.RightInset minus
            // 440, and that cap is never below 0. For example, a width of 1600 and an inset of 300
            // give a cap of 860, so a click at x 1000 opens at 860. y is kept between 0 and
            // viewport height minus 220.
            float x = Math.Min(screenPos.X, Math.Max(0.0f, viewport.X - DockLayout.RightInset - 440f));
            float y = Math.Max(0.0f, Math.Min(screenPos.Y, viewport.Y - 220f));
            ((Trait<TVVector>) this.addLanePopup.ElementTrait<PositionTrait>()).Set(new TVVector(x, y));
            this.window.AddChild((Element) this.addLanePopup, "sequencer-add-lane-popup");
        }
    }

    /// <summary>
    /// The sample pitch lane has no module instance id; it is identified only by the "sample.pitch"
    /// ParamId, which is what the check in OpenAddLanePopup uses to find it.
    /// </summary>
    private void AddSamplePitchLane(Guid channelId)
    {
        AutomationLane lane = new AutomationLane { ModuleInstanceId = (Guid?) new Guid?(), ParamId = "sample.pitch" };
        lane.Points.Add(new AutomationPoint { Beats = 0.0, Value = 0f });
        // The end point sits at the larger of one bar and the song length in beats. If PerBar is
        // 4, 8 bars give 32, while 0 bars still give 4, so the two points never share a beat.
        lane.Points.Add(new AutomationPoint { Beats = (double) Math.Max(PatternBeats.PerBar, this.model.Bars * PatternBeats.PerBar), Value = 0f });
        this.editHistory?.Do((IEdit) new AddAutomationLaneEdit(channelId, lane));
        this.editHistory?.BreakCoalescing();
        StatusBar.ShowTransient("Added the Sample pitch lane: cents added to every sample clip on this channel");
    }

    private void AddSequencerLane(Guid channelId, ModuleInstance component, string portId, PortDescriptor desc)
    {
        // The lane starts at the component's stored value for this port, falling back to the
        // descriptor default when none is stored. Both points use that value, so the lane begins
        // flat at what the parameter is set to now.
        float num1 = component.Params.TryGetValue(portId, out float num2) ? num2 : desc.Default;
        AutomationLane lane = new AutomationLane { ModuleInstanceId = (Guid?) new Guid?(component.Id), ParamId = portId };
        lane.Points.Add(new AutomationPoint { Beats = 0.0, Value = num1 });
        lane.Points.Add(new AutomationPoint { Beats = (double) Math.Max(PatternBeats.PerBar, this.model.Bars * PatternBeats.PerBar), Value = num1 });
        this.editHistory?.Do((IEdit) new AddAutomationLaneEdit(channelId, lane));
        this.editHistory?.BreakCoalescing();
        StatusBar.ShowTransient("Added an automation lane (starts flat at the current value)");
    }

    /// <summary>
    /// Dots are named by their index in band.Dots at creation time and drawn at depth 5, above both
    /// curves (depth 4). Callers place them with PositionLaneDot.
    /// </summary>
    private FilledRectangleElement CreateLaneDot(SequencerView.LaneBandView band)
    {
        FilledRectangleElement dot = new FilledRectangleElement(0, 0, 8, 8, (TVFill) new TVFillSolidColor(new Microsoft.Xna.Framework.Color(230, 230, 240)), 1, Microsoft.Xna.Framework.Color.Black);
        dot.Depth = 5;
        band.Strip.AddChild((Element) dot, string.Format("dot{0}", (object) band.Dots.Count));
        band.Dots.Add(dot);
        return dot;
    }

    /// <summary>
    /// The start and end ghosts are created lazily on the first call and reused afterwards. Each
    /// call then shows or hides each one, using resting as the fallback value passed to the
    /// sampling helpers. h, bw and pan are passed on to ValueToLocalY and BeatsToPixel.
    /// </summary>
    private void PositionLaneGhosts(
        SequencerView.LaneBandView band,
        AutomationLane lane,
        float resting,
        float h,
        float bw,
        float pan)
    {
        if (band.StartGhost == null)
            band.StartGhost = this.CreateLaneGhost(band, "ghost-start");
        if (band.EndGhost == null)
            band.EndGhost = this.CreateLaneGhost(band, "ghost-end");
        if (AutomationLaneSampling.NeedsStartGhost(lane))
        {
            float positionValue = AutomationLaneSampling.ValueAtStart(lane, resting);
            // ShownLaneValue is applied only when the lane has points; with none, the raw sampled
            // value is used as is.
            if (lane.Points.Count > 0)
                positionValue = this.ShownLaneValue(lane, positionValue);
            float gy = this.ValueToLocalY(positionValue, band.Desc, h) + 2f;
            SequencerView.PositionLaneGhost(band.StartGhost, this.BeatsToPixel(0.0, bw, pan), gy);
        }
        else
            SequencerView.DeactivateLaneDot(band.StartGhost);
        // The end ghost is placed at the song's end beat, the same value NeedsEndGhost is tested
        // against.
        double beats = this.SongEndBeats();
        if (AutomationLaneSampling.NeedsEndGhost(lane, beats))
        {
            float positionValue = AutomationLaneSampling.ValueAtEnd(lane, resting);
            if (lane.Points.Count > 0)
                positionValue = this.ShownLaneValue(lane, positionValue);
            float gy = this.ValueToLocalY(positionValue, band.Desc, h) + 2f;
            SequencerView.PositionLaneGhost(band.EndGhost, this.BeatsToPixel(beats, bw, pan), gy);
        }
        else
            SequencerView.DeactivateLaneDot(band.EndGhost);
    }

    private FilledRectangleElement CreateLaneGhost(SequencerView.LaneBandView band, string name)
    {
        // Ghosts are hollow: a transparent fill with a light outline, which sets them apart from
        // the solid point dots.
        FilledRectangleElement ghost = new FilledRectangleElement(0, 0, 6, 6, (TVFill) new TVFillSolidColor(Microsoft.Xna.Framework.Color.Transparent), 1, new Microsoft.Xna.Framework.Color(190, 190, 205));
        ghost.Depth = 5;
        band.Strip.AddChild((Element) ghost, name);
        return ghost;
    }

    /// <summary>
    /// Subtracting half the 6 px size centres the ghost on (x, y). Size is set again each call,
    /// which brings a hidden ghost back.
    /// </summary>
    private static void PositionLaneGhost(FilledRectangleElement ghost, float x, float y)
    {
        ((Trait<TVVector>) ghost.ElementTrait<PositionTrait>()).Set(new TVVector(x - 3f, y - 3f));
        ((Trait<TVVector>) ghost.ElementTrait<SizeTrait>()).Set(new TVVector(6f, 6f));
    }

    /// <summary>
    /// The offset of 4 centres the 8 px dot on (x, y). The fill is replaced on every call, amber
    /// when selected and pale grey otherwise, so a reused dot never keeps an old selection colour.
    /// </summary>
    private static void PositionLaneDot(
      FilledRectangleElement dot,
      float x,
      float y,
      bool selected)
    {
        ((Trait<TVVector>) dot.ElementTrait<PositionTrait>()).Set(new TVVector(x - 4f, y - 4f));
        ((Trait<TVVector>) dot.ElementTrait<SizeTrait>()).Set(new TVVector(8f, 8f));
        ((Trait<TVFill>) dot.ElementTrait<BackgroundFillTrait>()).Set((TVFill) new TVFillSolidColor(selected ? new Microsoft.Xna.Framework.Color(255, 210, 120) : new Microsoft.Xna.Framework.Color(230, 230, 240)));
    }

    /// <summary>
    /// Hiding sets size to zero and moves x to -10000 while keeping Y, so the element stays in the
    /// tree. PositionLaneDot or PositionLaneGhost bring it back by restoring its size.
    /// </summary>
    private static void DeactivateLaneDot(FilledRectangleElement dot)
    {
        ((Trait<TVVector>) dot.ElementTrait<SizeTrait>()).Set(new TVVector(0.0f, 0.0f));
        PositionTrait elementTrait = (PositionTrait) dot.ElementTrait<PositionTrait>();
        ((Trait<TVVector>) elementTrait).Set(new TVVector(-10000f, ((Trait<TVVector>) elementTrait).Value().Y));
    }
}
