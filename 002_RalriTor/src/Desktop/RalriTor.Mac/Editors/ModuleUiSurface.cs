/*
 * Builds three kinds of panel widget (a decay plot, an XY pad and a modulation-matrix list) and
 * keeps every built widget in step with the device and the audio engine. Each builder adds its
 * elements to Canvas and records a Built entry in the shared built list, holding callbacks such as
 * ApplyMulti, ApplyLive, ApplyLiveDirect and ApplyModDepth. SyncValues, UpdateLive and
 * SyncModDepths walk that list on each refresh and call whichever callbacks an entry set.
 * UpdateLive also pumps the meters and the spectrum curves, which read sample buffers from
 * SongAudioBridge, turn them into bars, ease them and smooth them into points. Close kills the
 * root element and empties the lists, so the sync methods find nothing to do until widgets are
 * built again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Contracts;
using RalriTor.Theming;
using RalriTor.Audio;
using Microsoft.Xna.Framework;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Traits;
using GustUI.TraitValues;
namespace RalriTor
{
    public sealed partial class ModuleUiSurface
    {
        /// <summary>
        /// Draws a framed plot with a dimmer high-band curve under an accent tail curve, two
        /// reference lines and text readouts. The update closure rebuilds both curves from the
        /// resolved height map, or clears them when no shape is linked. It is stored as ApplyMulti,
        /// so SyncValues redraws it on every pass. ApplyLiveDirect is set to an empty handler.
        /// </summary>
        private void BuildDecayGraph(UiElementSpec spec, int x, int y, int w, int h)
        {
            Color accent = Colour(spec.AccentColor, this.DefaultAccent);
            Color face = Colour(spec.FillColor, this.DefaultKnobFace);
            Color plotLine = ModuleUiSurface.Blend(face, this.DimText, 0.22f);
            Color textLine = this.DimText;
            FilledRectangleElement plot = new FilledRectangleElement();
            ((Trait<TVVector>)plot.ElementTrait<PositionTrait>()).Set(new TVVector((float)x, (float)y));
            ((Trait<TVVector>)plot.ElementTrait<SizeTrait>()).Set(new TVVector((float)w, (float)h));
            ((Trait<TVFill>)plot.ElementTrait<BackgroundFillTrait>()).Set(
                (TVFill)new TVFillRoundedColor(face, 0, ModuleUiSurface.Blend(accent, face, 0.62f), 1));
            this.Canvas.AddChild(plot, "decaygraph-" + spec.Id);
            if (!string.IsNullOrWhiteSpace(spec.Tooltip))
                TooltipElement.Attach(plot, spec.Tooltip);
            // The plot area is inset from the frame by scaled margins, with room left at the top
            // for the readouts and at the bottom.
            int left = this.S(10f);
            int right = w - this.S(10f);
            int top = this.S(24f);
            int bottom = h - this.S(20f);
            // Math.Max(1, …) keeps the plot at least one pixel in each direction when the widget
            // is smaller than its margins, so DecayY and curve sampling never work with a zero or
            // negative size.
            int plotW = Math.Max(1, right - left), plotH = Math.Max(1, bottom - top);
            // The plot's scale: levels run from 0 dB at its top to DecayCeiling dB down at its bottom (a height map's
            // 0..1 spans that as 0..100 dB down). The readouts: the tail reaches -60 dB between DecayLow and DecayLowEnd
            // seconds; the top band settles DecayHighFloor dB down, too deep to name a -60 dB time.
            const float DecayCeiling = 100f, DecayLow = 1f, DecayLowEnd = 2f, DecayHighFloor = -48f;
            // Only the magnitude of db counts, and it is clamped to the plot. With plotH = 200,
            // -60 dB gives 200 × 0.6 = 120 px below the top, and -150 dB clamps to 200.
            float DecayY(float db) => plotH * Math.Clamp(Math.Abs(db) / DecayCeiling, 0f, 1f);
            // 0dB and -60dB reference lines give the traces a scale.
            plot.AddChild(new FilledRectangleElement(left, top, plotW, 1,
                (TVFill)new TVFillSolidColor(plotLine)), "zero");
            // With top = 24 and plotH = 200, the -60 dB line lands at y = 24 + 120 = 144.
            int y60 = top + (int)Math.Round(DecayY(-60f));
            plot.AddChild(new FilledRectangleElement(left, y60, plotW, 1,
                (TVFill)new TVFillSolidColor(plotLine)), "sixty");
            // The label sits just above and to the left of the right end of the -60 dB line.
            TextElement sixtyLabel = Text("-60 dB", this.fontSmall, textLine, (float)this.S(60f));
            ((Trait<TVVector>)sixtyLabel.ElementTrait<PositionTrait>()).Set(
                new TVVector((float)(right - this.S(44f)), (float)(y60 - this.S(16f))));
            plot.AddChild(sixtyLabel, "sixty-label");
            // High band underneath, tail on top.
            GlowCurveElement high = new GlowCurveElement
            {
                LineColor = ModuleUiSurface.Blend(accent, face, 0.55f),
                ShowFill = false,
                Thickness = Math.Max(1, this.S(1f))
            };
            ((Trait<TVVector>)high.ElementTrait<PositionTrait>()).Set(new TVVector((float)left, (float)top));
            ((Trait<TVVector>)high.ElementTrait<SizeTrait>()).Set(new TVVector((float)plotW, (float)plotH));
            plot.AddChild(high, "high");
            GlowCurveElement tail = new GlowCurveElement
            {
                LineColor = accent, FillColor = accent, Thickness = Math.Max(1, this.S(2f))
            };
            ((Trait<TVVector>)tail.ElementTrait<PositionTrait>()).Set(new TVVector((float)left, (float)top));
            ((Trait<TVVector>)tail.ElementTrait<SizeTrait>()).Set(new TVVector((float)plotW, (float)plotH));
            plot.AddChild(tail, "tail");
            // The tail readout takes its colour from a delegate, so it follows changes to
            // BodyText. The other labels are given a fixed colour once.
            TextElement readout = Text("", this.fontSmall, () => this.BodyText, (float)this.S(200f));
            ((Trait<TVVector>)readout.ElementTrait<PositionTrait>()).Set(new TVVector((float)left, (float)this.S(4f)));
            plot.AddChild(readout, "rt60");
            TextElement highReadout = Text("", this.fontSmall, textLine, (float)this.S(160f));
            ((Trait<TVVector>)highReadout.ElementTrait<PositionTrait>()).Set(
                new TVVector((float)(right - this.S(160f)), (float)this.S(4f)));
            ((Trait<TVHorizontalAlignment>)highReadout.ElementTrait<HorizontalAlignmentTrait>()).Set(
                new TVHorizontalAlignment { Alignment = HorizontalAlignment.Right });
            plot.AddChild(highReadout, "high-rt60");
            // Three tick labels are created up front and reused. update hides all three at the
            // start of each call.
            TextElement[] ticks = new TextElement[3];
            for (int i = 0; i < ticks.Length; i++)
            {
                ticks[i] = Text("", this.fontSmall, textLine, (float)this.S(60f));
                plot.AddChild(ticks[i], "tick-" + i);
            }
            (float low, float lowEnd, float highFloorDb, float ceiling)? drawn = null;
            Action update = () =>
            {
                for (int i = 0; i < 3; i++)
                    ticks[i].Visible = false;
                // Guid.Empty in HeightMapId means no shape is linked, and the else branch shows
                // the empty state.
                if (spec.HeightMapId != Guid.Empty)
                {
                    drawn = (DecayLow, DecayLowEnd, DecayHighFloor, DecayCeiling);
                    tail.Width = plotW;
                    tail.Height = plotH;
                    // Samples the resolved height map at 64 points across plotW. Each sample v in
                    // 0..1 becomes v × 100 dB down, so v = 0.5 lands at half the plot height.
                    tail.Points = HeightMapMath.SampleCurve(
                        HeightMapResolver.Resolve(this.DeviceProvider?.Invoke(), spec), 64, plotW, v => DecayY(v * 100f));
                    tail.InvalidateGeometry();
                    high.Width = plotW;
                    high.Height = plotH;
                    // The high curve gets its own copy of the tail's points rather than the same
                    // list instance. The two curves can then be changed apart without touching
                    // each other.
                    high.Points = new List<Vector2>(tail.Points);
                    high.InvalidateGeometry();
                    // With DecayHighFloor = -48, the depth shows as Round(480) / 10 = 48, giving
                    // "Top -48dB". The test -48 > -35.99 fails, so the -60 time shows as "—". A
                    // floor above -36 dB would show a computed time in seconds instead.
                    highReadout.Text = "Top -" + (Math.Round(Math.Abs(DecayHighFloor) * 10f) / 10f).ToString() + "dB  -60@ "
                        + ((DecayHighFloor > -36f + 0.01f)
                            ? (Math.Round(((DecayCeiling - 60f / -DecayHighFloor) * DecayCeiling) / 10f) / 10f) + "s"
                            : "—");
                    // Round(1 × 10) / 10 = 1 and Round(2 × 10) / 10 = 2, so the text reads "Tail
                    // 1s–2s  -60dB". ToString follows the current culture's number format.
                    readout.Text = "Tail " + ((Math.Round(DecayLow * 10f) / 10f).ToString()) + "s–"
                        + ((Math.Round(DecayLowEnd * 10f) / 10f).ToString()) + "s  -60dB";
                }
                else
                {
                    drawn = null;
                    readout.Text = "No shape connected";
                    highReadout.Text = "";
                    // Assigning fresh empty lists, and not clearing the existing ones, leaves any
                    // list the other curve was handed untouched. InvalidateGeometry then makes the
                    // change show.
                    tail.Points = new List<Vector2>();
                    tail.InvalidateGeometry();
                    high.Points = new List<Vector2>();
                    high.InvalidateGeometry();
                }
            };
            // Runs once straight away, so the plot shows its first state before the first
            // SyncValues.
            update();
            built.Add(new Built { Spec = spec, Root = plot, ApplyMulti = update,
                ApplyLiveDirect = (_, _) => { } });
        }
        /// <summary>
        /// Resolves the target for role on device and returns the parameter as it should be
        /// displayed. The fallback is returned as given, unmapped, when the device, target,
        /// component or parameter is missing. When DisplayMax is not greater than DisplayMin
        /// (including NaN), the raw stored value is returned. Otherwise the stored value is clamped
        /// to 0..1 and mapped through ControlCurves.
        /// </summary>
        private static float ReadTargetShown(ChainDevice device, UiElementSpec spec, string role, float fallback)
        {
            UiTarget t = ModuleUiMath.TargetFor(spec, role);
            ModuleInstance comp = (device == null || t == null) ? null : ModuleUiMath.ResolveComponent(device, t.ComponentSlot);
            float value;
            if (comp == null || t == null || !comp.Params.TryGetValue(t.ParamId, out value)) return fallback;
            if (!(comp.DisplayMax > comp.DisplayMin)) return value;
            return ControlCurves.Map(Math.Clamp(value, 0f, 1f), comp.DisplayMin, comp.DisplayMax, comp.DisplayCurve);
        }
        /// <summary>
        /// Does the same mapping as ReadTargetShown, for a component and target the caller has
        /// already resolved. XY pad repaints use it so they don't look the target up on every pass.
        /// </summary>
        private static float ReadShown(ModuleInstance comp, UiTarget t, float fallback)
        {
            float value;
            if (comp == null || t == null || !comp.Params.TryGetValue(t.ParamId, out value)) return fallback;
            if (!(comp.DisplayMax > comp.DisplayMin)) return value;
            return ControlCurves.Map(Math.Clamp(value, 0f, 1f), comp.DisplayMin, comp.DisplayMax, comp.DisplayCurve);
        }
        /// <summary>
        /// Returns the raw stored value with no display mapping. It falls back when the device,
        /// target, component or parameter is missing.
        /// </summary>
        private static float ReadTargetOr(ChainDevice device, UiElementSpec spec, string role, float fallback)
        {
            if (device == null) return fallback;
            UiTarget t = ModuleUiMath.TargetFor(spec, role);
            ModuleInstance comp = t == null ? null : ModuleUiMath.ResolveComponent(device, t.ComponentSlot);
            if (comp == null || t == null) return fallback;
            float value;
            return comp.Params.TryGetValue(t.ParamId, out value) ? value : fallback;
        }
        /// <summary>
        /// A transparent host holds an XYPadElement that fills it. repaint pushes the labels, the
        /// handle position, the handle shape and the snap setting into the pad, and it is
        /// registered as ApplyMulti. Drag handlers are only connected when the surface is
        /// interactive and both axes resolved fully.
        /// </summary>
        private void BuildXYPad(UiElementSpec spec, int x, int y, int w, int h)
        {
            Color accent = Colour(spec.AccentColor, this.DefaultAccent);
            // Transparent host around the pad.
            FilledRectangleElement host = new FilledRectangleElement();
            ((Trait<TVVector>)host.ElementTrait<PositionTrait>()).Set(new TVVector((float)x, (float)y));
            ((Trait<TVVector>)host.ElementTrait<SizeTrait>()).Set(new TVVector((float)w, (float)h));
            ((Trait<TVFill>)host.ElementTrait<BackgroundFillTrait>()).Set(
                (TVFill)new TVFillSolidColor(Color.Transparent));
            this.Canvas.AddChild(host, "xypad-" + spec.Id);
            XYPadElement pad = new XYPadElement
            {
                PadColor = Colour(spec.FillColor, this.DefaultKnobFace),
                BorderColor = ModuleUiSurface.Blend(accent, new Color(150, 150, 168), 0.45f),
                HandleColor = accent, LiveColor = ModuleUiSurface.LiveAccent
            };
            ((Trait<TVVector>)pad.ElementTrait<PositionTrait>()).Set(new TVVector(0f, 0f));
            ((Trait<TVVector>)pad.ElementTrait<SizeTrait>()).Set(new TVVector((float)w, (float)h));
            host.AddChild(pad, "pad");
            if (!this.Interactive)
                ModuleUiSurface.MakeInert(pad);
            // The device is fetched once here for resolving targets and for repaint's handle
            // shape. The drag handlers fetch it again on each event.
            ChainDevice device = this.DeviceProvider?.Invoke();
            // X maps the HORIZONTAL axis, Y the VERTICAL one — named targets
            // keep that from ever depending on declaration order.
            (ModuleInstance xComp, UiTarget xTarget, PortDescriptor xDesc) = ModuleUiSurface.ResolveTargetDesc(device, spec, "x");
            (ModuleInstance yComp, UiTarget yTarget, PortDescriptor yDesc) = ModuleUiSurface.ResolveTargetDesc(device, spec, "y");
            // The lambda captures the xComp, xTarget, xDesc and matching y variables themselves,
            // not copies. The ctl.xy fallback below can therefore reassign them before the first
            // repaint runs.
            Action repaint = () =>
            {
                // ResolveTargetDesc only returns a component together with its target, so xTarget
                // is never null when xComp is not.
                pad.XLabel = xComp == null ? "X" : xTarget.ParamId + " " + Lettered(xDesc?.Name ?? xTarget.ParamId);
                pad.YLabel = yComp == null ? "Y" : yTarget.ParamId + " " + Lettered(yDesc?.Name ?? yTarget.ParamId);
                // A missing value reads as the port's midpoint. For a port spanning 0..10 that is
                // 5, which Normalize then turns into the pad position.
                if (xComp != null && xDesc != null)
                    pad.X = TargetMath.Normalize(
                        ReadShown(xComp, xTarget, ModuleUiSurface.Midpoint(xDesc)), xDesc, null);
                if (yComp != null && yDesc != null)
                    pad.Y = TargetMath.Normalize(
                        ReadShown(yComp, yTarget, ModuleUiSurface.Midpoint(yDesc)), yDesc, null);
                pad.HandleShape = device == null ? null : HeightMapResolver.ResolveCurve(device, spec);
                pad.Quantize = spec.Snap;
            };
            // A `ctl.xy` component addressed directly feeds both axes from
            // its own x/y ports.
            if (xComp == null && device != null)
            {
                // Used only when the named x target did not resolve. If the spec's own component
                // slot holds a ctl.xy module, both axes bind to its "x" and "y" ports.
                ModuleInstance pair = ModuleUiMath.ResolveComponent(device, spec.ComponentSlot);
                if (pair != null && pair.ModuleTypeId == "ctl.xy")
                {
                    ModuleDescriptor pairDesc = ModuleRegistry.Find("ctl.xy");
                    xComp = yComp = pair;
                    xTarget = new UiTarget { Role = "x", ComponentSlot = spec.ComponentSlot, ParamId = "x" };
                    yTarget = new UiTarget { Role = "y", ComponentSlot = spec.ComponentSlot, ParamId = "y" };
                    xDesc = pairDesc?.FindPort("x");
                    yDesc = pairDesc?.FindPort("y");
                }
            }
            repaint();
            // Handlers need every piece of both axes. A pad with only one resolved axis stays
            // display-only and gets no drag tooltip.
            if (this.Interactive && xComp != null && yComp != null && xTarget != null && yTarget != null
                && xDesc != null && yDesc != null)
            {
                // Each axis commits only its own target.
                pad.OnValueChanged = (px, py) =>
                {
                    // Modifier keys are read at each change, so pressing or releasing one mid-drag
                    // takes effect at once.
                    int modifiers = ModuleStudio.ModifierStateForTouch();
                    // Each event re-fetches the device and checks CanApply for each component
                    // against it, so a drag against a device that has since changed writes
                    // nothing.
                    if (this.DeviceProvider?.Invoke() is ChainDevice liveDevice)
                    {
                        if (xComp != null && xDesc != null && CanApply(xComp, liveDevice))
                        {
                            // While dragging, Denormalize and ModifierProjectedFromCurrent get
                            // null in place of the component and apply gets false. OnDragCompleted
                            // repeats the write with the component passed in and apply given true.
                            float axisX = TargetMath.Denormalize(px, xDesc, null);
                            this.apply(xComp, xTarget.ParamId, axisX, false,
                                TargetMath.ModifierProjectedFromCurrent(xComp, xDesc, axisX, null, modifiers));
                        }
                        if (yComp != null && yDesc != null && CanApply(yComp, liveDevice))
                        {
                            float axisY = TargetMath.Denormalize(py, yDesc, null);
                            this.apply(yComp, yTarget.ParamId, axisY, false,
                                TargetMath.ModifierProjectedFromCurrent(yComp, yDesc, axisY, null, modifiers));
                        }
                    }
                };
                pad.OnDragCompleted = (px, py) =>
                {
                    if (this.DeviceProvider?.Invoke() is ChainDevice liveDevice)
                    {
                        if (xComp != null && xDesc != null && CanApply(xComp, liveDevice))
                        {
                            float axisX = TargetMath.Denormalize(px, xDesc, xComp);
                            this.apply(xComp, xTarget.ParamId, axisX, true,
                                TargetMath.ModifierProjectedFromCurrent(xComp, xDesc, axisX, xComp));
                        }
                        if (yComp != null && yDesc != null && CanApply(yComp, liveDevice))
                        {
                            float axisY = TargetMath.Denormalize(py, yDesc, yComp);
                            this.apply(yComp, yTarget.ParamId, axisY, true,
                                TargetMath.ModifierProjectedFromCurrent(yComp, yDesc, axisY, yComp));
                        }
                    }
                };
                TooltipElement.Attach(pad, this.CaptionFor(spec, null) + " (drag)");
            }
            built.Add(new Built { Spec = spec, Root = host, ApplyMulti = repaint });
        }

        /// <summary>
        /// Returns as much of the chain as resolves. All three are null without a device or target,
        /// only the target when the slot has no component, and a null descriptor when the port is
        /// not found.
        /// </summary>
        private static (ModuleInstance Comp, UiTarget Target, PortDescriptor Desc) ResolveTargetDesc(
            ChainDevice device, UiElementSpec spec, string role)
        {
            if (device == null) return (null, null, null);
            UiTarget target = ModuleUiMath.TargetFor(spec, role);
            if (target == null) return (null, null, null);
            ModuleInstance comp = ModuleUiMath.ResolveComponent(device, target.ComponentSlot);
            if (comp == null) return (null, target, null);
            // The port is found by a linear scan for the first port whose Id equals the target's
            // ParamId, within the descriptor FindWithGrowth returns for this component.
            ModuleDescriptor descriptor = ModuleRegistry.FindWithGrowth(comp, null);
            PortDescriptor desc = null;
            if (descriptor != null)
                foreach (PortDescriptor candidate in descriptor.Ports)
                    if (candidate.Id == target.ParamId) { desc = candidate; break; }
            return (comp, target, desc);
        }
        private void BuildModMatrixList(UiElementSpec spec, int x, int y, int w, int h)
        {
            Color accent = Colour(spec.AccentColor, this.DefaultAccent);
            // Rows start lower when a title is drawn: S(26) with a label, S(6) without. Row height
            // never drops below 14 px, however small the scale.
            int rowsTop = string.IsNullOrEmpty(spec.Label) ? this.S(6f) : this.S(26f);
            int rowHeight = Math.Max(14, this.S(20f));
            FilledRectangleElement box = new FilledRectangleElement();
            ((Trait<TVVector>)box.ElementTrait<PositionTrait>()).Set(new TVVector((float)x, (float)y));
            ((Trait<TVVector>)box.ElementTrait<SizeTrait>()).Set(new TVVector((float)w, (float)h));
            ((Trait<TVFill>)box.ElementTrait<BackgroundFillTrait>()).Set(
                (TVFill)new TVFillRoundedColor(() => this.DefaultKnobFace, 0, () => accent, 1));
            this.Canvas.AddChild(box, "matrixlist-" + spec.Id);
            if (!string.IsNullOrEmpty(spec.Label))
            {
                TextElement title = Text(Lettered(spec.Label), this.fontSmall, accent,
                    (float)(w - this.S(16f)));
                ((Trait<TVVector>)title.ElementTrait<PositionTrait>()).Set(
                    new TVVector((float)this.S(8f), (float)this.S(4f)));
                box.AddChild(title, "title");
            }
            // The drawing of rows is left to RepaintModMatrixList. Registering this local function
            // as ApplyMulti makes the list redraw on each SyncValues.
            void Repaint() => this.RepaintModMatrixList(spec, box, accent, w, h, rowsTop, rowHeight);
            Repaint();
            built.Add(new Built { Spec = spec, Root = box, ApplyMulti = Repaint });
        }
        /// <summary>
        /// Adds the optional caption and value texts to a control's box. It returns the value
        /// element so the caller can update its text later, or null when ShowValue is off. A null
        /// binding shows "--" in a fixed grey, while a bound control shows its formatted current
        /// value in a lightened body colour.
        /// </summary>
        private GustUI.Elements.TextElement FinishControl(UiElementSpec spec, FilledRectangleElement box,
            int w, int labelY, int valueY, string caption, Color accent, ControlBinding binding)
        {
            if (spec.ShowLabel)
            {
                // The caption is cut to fit the box width with Ellipsise before being placed, so
                // long names don't spill past the control.
                TextElement label = Text(TextElement.Ellipsise(caption, (float)w, this.fontSmall),
                    this.fontSmall, () => this.DimText, (float)w);
                ((Trait<TVVector>)label.ElementTrait<PositionTrait>()).Set(new TVVector(0f, (float)labelY));
                ((Trait<TVHorizontalAlignment>)label.ElementTrait<HorizontalAlignmentTrait>()).Set(
                    new TVHorizontalAlignment { Alignment = HorizontalAlignment.Centre });
                box.AddChild(label, "caption");
            }
            if (!spec.ShowValue)
                return null;
            string text = binding != null ? binding.Format(binding.Read()) : "--";
            Color color = binding != null ? Color.Lerp(this.BodyText, Color.White, 0.28f) : new Color(145, 150, 170);
            TextElement value = Text(text, this.fontBody, color, (float)w);
            ((Trait<TVVector>)value.ElementTrait<PositionTrait>()).Set(new TVVector(0f, (float)valueY));
            ((Trait<TVHorizontalAlignment>)value.ElementTrait<HorizontalAlignmentTrait>()).Set(
                new TVHorizontalAlignment { Alignment = HorizontalAlignment.Centre });
            box.AddChild(value, "value");
            return value;
        }
        // Pull current values into every widget (called each frame while open).
        public void SyncValues()
        {
            foreach (Built entry in built)
            {
                // Only entries with both a reader and an applier get a pushed value. ApplyMulti
                // runs in addition, so an entry may use both paths in the same pass.
                if (entry.Read != null && entry.ApplyValue != null)
                    entry.ApplyValue(entry.Read());
                entry.ApplyMulti?.Invoke();
            }
        }
        public void UpdateLive(Guid channelId)
        {
            // The channel is stored before the Interactive check. PumpTappedSpectrum reads
            // liveChannelId later for its tap reads.
            this.liveChannelId = channelId;
            if (!this.Interactive) return;
            this.meters.Pump(channelId);
            this.PumpSpectra();
            bool playing = SongAudioBridge.IsPlaying;
            foreach (Built entry in built)
            {
                if (entry.ApplyLive != null && entry.Binding?.LiveParamId != null)
                {
                    float lv;
                    float? v = null;
                    // A live value is read only while the song plays. Otherwise null is passed, so
                    // the control can drop its live display. A value is normalised to the port
                    // range and clamped: with Min -12 and Max 12, a live 0 gives 0.5, and 20
                    // clamps to 1.
                    if (playing && SongAudioBridge.TryGetLiveParamValue(channelId,
                        entry.Binding.LiveModuleInstanceId, entry.Binding.LiveParamId, out lv))
                        v = Math.Clamp(ModuleUiSurface.Normalize(lv, entry.Binding.Desc), 0f, 1f);
                    entry.ApplyLive(v);
                }
                // ApplyLiveDirect runs for every entry that has one, bound or not, and also gets
                // the playing flag.
                entry.ApplyLiveDirect?.Invoke(channelId, playing);
            }
        }
        /// <summary>
        /// Wraps any existing ApplyLiveDirect so both run, the earlier handler first. The added
        /// step reads the control value from LiveGraphProbe, falls back to SongAudioBridge, and
        /// clamps it to 0..1 for the knob's mod display. When neither source has a value, ModValue
        /// is set to null.
        /// </summary>
        private static void TrackModValue(Built entry, KnobElement knob, ControlBinding binding)
        {
            if (binding == null || string.IsNullOrEmpty(binding.LiveParamId)) return;
            Action<Guid, bool> existing = entry.ApplyLiveDirect;
            entry.ApplyLiveDirect = (channelId, playing) =>
            {
                existing?.Invoke(channelId, playing);
                float? mod = Selbevex.Audio.LiveGraphProbe.LiveControlValue(channelId, binding.LiveModuleInstanceId)
                    ?? RalriTor.Audio.SongAudioBridge.LiveControlValue(channelId,
                    binding.LiveModuleInstanceId);
                knob.ModValue = mod.HasValue ? Math.Clamp(mod.Value, 0f, 1f) : null;
            };
        }
        public void SyncModDepths()
        {
            // Without a provider nothing runs. With one, each entry's depth is looked up from its
            // spec and owner.
            if (this.ModDepthProvider == null) return;
            foreach (Built entry in built)
                entry.ApplyModDepth?.Invoke(this.ModDepthProvider(entry.Spec, entry.Owner));
        }
        // The bound controls in the layout, with their screen bounds.
        public List<BoundControl> BoundControls() =>
            root == null ? new List<BoundControl>() : built
                .Where(entry => entry.Root != null && (ModuleUiMath.IsBoundKind(entry.Spec.Kind)))
                .Select(entry =>
                {
                    Vector2 position = entry.Root.GetActualXnaPosition();
                    Vector2 size = entry.Root.GetSize().AsXna;
                    // Screen bounds come from the element's actual position and size, with width
                    // and height floored at 1 so no rectangle is empty.
                    return new BoundControl { Spec = entry.Spec, Binding = entry.Binding,
                        Element = entry.Root, Owner = entry.Owner,
                        ScreenBounds = new Rectangle((int)position.X, (int)position.Y,
                            Math.Max(1, (int)size.X), Math.Max(1, (int)size.Y)) };
                })
                .ToList();
        public void Close()
        {
            // Killing the root is assumed to also remove every widget built into it. Clearing
            // built afterwards stops the sync methods from touching those dead elements.
            root?.Kill();
            root = null;
            built.Clear();
            componentEditors.Clear();
        }
        private ControlBinding Bind(UiElementSpec spec)
        {
            // An element with no target never binds. Inside an item (currentItem set), the spec is
            // first rebased onto that item and given to ItemBinder. Otherwise Binder decides, and
            // a missing Binder yields null.
            if (!ModuleUiMath.HasTarget(spec)) return null;
            if (this.currentItem != null && this.ItemBinder != null)
            {
                UiElementSpec s = ModuleUiExpand.Rebase(spec, this.currentItem);
                return this.ItemBinder(this.currentItem, s);
            }
            return this.Binder?.Invoke(spec);
        }
        /// <summary>
        /// Order of preference: the spec's own label, then the port name, then the ParamId, and
        /// "unbound" as a last resort. Each choice is passed through Lettered.
        /// </summary>
        private string CaptionFor(UiElementSpec spec, PortDescriptor desc)
        {
            if (!string.IsNullOrEmpty(spec.Label))
            {
                return Lettered(spec.Label);
            }
            string d = desc?.Name;
            if (d == null)
            {
                d = string.IsNullOrEmpty(spec.ParamId) ? "unbound" : spec.ParamId;
            }
            return Lettered(d);
        }
        // The font in the given family, or the font unchanged when no other
        // family is named.
        private static GustUI.TraitValues.TVFont Faced(GustUI.TraitValues.TVFont font, string family)
        {
            if (string.IsNullOrEmpty(family) || family == font.Family)
            {
                return font;
            }
            // The new font carries over only Family, Size and Border from the old one.
            return new GustUI.TraitValues.TVFont { Family = family, Size = font.Size, Border = font.Border };
        }
        // The device's authored typeface at edit scale, falling back to the
        // editor face when the theme names none.
        private GustUI.TraitValues.TVFont AuthorFont(UiElementSpec spec)
        {
            string family = PanelTheme.FontFamily;
            // Size is TextSize times Scale with a floor of 8. For example, 12 at scale 1.5 gives
            // 18, and 6 at scale 1 gives 8.
            float s = Math.Max(8f, spec.TextSize * Scale);
            return new GustUI.TraitValues.TVFont
            {
                Family = string.IsNullOrEmpty(family) ? "segoeuisl.ttf" : family, Size = s,
                Border = 0
            };
        }
        /// <summary>
        /// Spectra with a tap address are handed to PumpTappedSpectrum. The rest analyse the
        /// bridge's output samples, then its master input samples, in that order through the one
        /// Samples buffer. The output bars are computed before the input copy overwrites that
        /// buffer.
        /// </summary>
        private void PumpSpectra()
        {
            foreach (LiveSpectrum s in spectra)
            {
                if (s.TapOut.HasValue || s.TapIn.HasValue)
                {
                    this.PumpTappedSpectrum(s);
                    continue;
                }
                // Output bars are only recomputed when the copy filled the whole buffer, so a
                // short read keeps the last curve. Geometry is invalidated either way.
                if (SongAudioBridge.CopySpectrumSamples(s.Samples) >= s.Samples.Length)
                {
                    SpectrumMath.Bars(s.Samples, ModuleUiSurface.SpectrumRate, s.Levels, ModuleUiSurface.TapLevelFloorDb,
                        NotchLowHz, NotchHighHz);
                    Ease(s.Levels, s.Smoothed);
                    s.Output.Points = Curve(s.Smoothed, s.Points, s.Width, s.Height);
                }
                s.Output.InvalidateGeometry();
                if (SongAudioBridge.CopyMasterInputSamples(s.Samples))
                {
                    SpectrumMath.Bars(s.Samples, ModuleUiSurface.SpectrumRate, s.InputLevels,
                        ModuleUiSurface.TapLevelFloorDb, NotchLowHz, NotchHighHz);
                    Ease(s.InputLevels, s.InputSmoothed);
                    s.Input.Points = Curve(s.InputSmoothed, s.InputPoints, s.Width, s.Height);
                    s.Input.InvalidateGeometry();
                }
            }
        }
        // A tapped line is only drawn while taps are live; going quiet clears
        // both curves and shows the not-live notice.
        private void PumpTappedSpectrum(LiveSpectrum s)
        {
            bool live = SongAudioBridge.TapsLive;
            // Visible == live means the notice is in the wrong state, so this branch runs only
            // when the live state changes. Both curves are emptied once on going quiet rather than
            // on every pass. Without a notice element, no clearing happens.
            if (s.NotLive != null && s.NotLive.Visible == live)
            {
                s.NotLive.Visible = !live;
                if (!live)
                {
                    s.Output.Points = new List<Vector2>();
                    s.Input.Points = new List<Vector2>();
                    s.Output.InvalidateGeometry();
                    s.Input.InvalidateGeometry();
                }
            }
            if (!live) return;
            // Each tap side is read separately into the shared Samples buffer. The output bars are
            // computed before the input copy overwrites it.
            if (s.TapOut is TapAddress tapOut &&
                SongAudioBridge.CopyTapSamples(this.liveChannelId, tapOut.Module, tapOut.Ports, s.Samples))
            {
                SpectrumMath.Bars(s.Samples, ModuleUiSurface.SpectrumRate, s.Levels,
                    ModuleUiSurface.TapLevelFloorDb, NotchLowHz, NotchHighHz);
                Ease(s.Levels, s.Smoothed);
                s.Output.Points = Curve(s.Smoothed, s.Points, s.Width, s.Height);
            }
            s.Output.InvalidateGeometry();
            if (s.TapIn is TapAddress tapIn &&
                SongAudioBridge.CopyTapSamples(this.liveChannelId, tapIn.Module, tapIn.Ports, s.Samples))
            {
                SpectrumMath.Bars(s.Samples, ModuleUiSurface.SpectrumRate, s.InputLevels,
                    ModuleUiSurface.TapLevelFloorDb, NotchLowHz, NotchHighHz);
                Ease(s.InputLevels, s.InputSmoothed);
                s.Input.Points = Curve(s.InputSmoothed, s.InputPoints, s.Width, s.Height);
                s.Input.InvalidateGeometry();
            }
        }
        /// <summary>
        /// Levels rise at once and fall only part of the way toward the new level each pass, by the
        /// fraction SpectrumFall of the gap. A new 0.9 over a held 0.4 jumps straight to 0.9.
        /// </summary>
        private static void Ease(float[] from, float[] into)
        {
            for (int i = 0; i < from.Length; i++)
                into[i] = from[i] > into[i] ? from[i] : into[i] + (from[i] - into[i]) * SpectrumFall;
        }
        // Each column is a weighted blend of itself and its neighbours, so a
        // lone spike spreads a little instead of standing alone.
        private static List<Vector2> Curve(float[] levels, List<Vector2> into, float width, float height)
        {
            into.Clear();
            // Columns are spaced evenly across the width. Math.Max keeps a one-level array from
            // dividing by zero.
            float step = width / Math.Max(1, levels.Length - 1);
            for (int i = 0; i < levels.Length; i++)
            {
                // At the edges the missing neighbour is the column itself. For levels [0, 1, 0],
                // the middle shows 0.5 and each edge shows 0.25.
                float left = levels[Math.Max(0, i - 1)];
                float self = levels[i];
                float right = levels[Math.Min(levels.Length - 1, i + 1)];
                float shown = (left + right) * 0.25f + self * 0.5f;
                // The level is flipped so that higher is up, inside a 2 px margin. Level 0 lands
                // at height - 2 and level 1 at y = 2.
                into.Add(new Vector2(i * step, height - 2f - shown * (height - 4f)));
            }
            return into;
        }
        /// <summary>
        /// An empty or inverted range counts as a span of 1, so Normalize and Midpoint never divide
        /// by zero.
        /// </summary>
        private static float Span(PortDescriptor desc)
        {
            float span = desc.Max - desc.Min;
            return span <= 0f ? 1f : span;
        }
        /// <summary>
        /// A value is placed within the port range without clamping. With Min 20 and Max 220, a
        /// value of 120 gives 0.5.
        /// </summary>
        private static float Normalize(float value, PortDescriptor desc) => (value - desc.Min) / ModuleUiSurface.Span(desc);
        private static float Midpoint(PortDescriptor desc) => desc.Min + ModuleUiSurface.Span(desc) / 2f;
        /// <summary>
        /// A set currentHost takes over from root, so widgets built while a host is active go into
        /// that host instead of the root.
        /// </summary>
        private GustUI.Elements.Element Canvas => this.currentHost ?? this.root;
    }
}
