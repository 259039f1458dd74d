/*
 * Builds three parts of a device editor in GustUI: a draggable split-frequency divider on a band
 * strip, an LFO shape preview with its one-row control strip, and a device chain of cards with
 * knobs and meters. Each builder adds elements to a parent and registers a Built record. Its
 * ApplyMulti callback (and ApplyLiveDirect for the LFO playhead) later redraws those elements from
 * the module parameters. Edits go out through WriteParam and CommitParam when those delegates are
 * set. Drag handlers write live values and commit once on release. Device cards swap currentItem
 * for the length of a build and restore the outer value when done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Selbevex.Core;
using Selbevex.Audio;
using RalriTor.Data;

namespace RalriTor
{
    /// <summary>Turns a device definition's <c>ui</c> block into a live GustUI subtree.</summary>
    public sealed partial class ModuleUiSurface
    {
        // A draggable split frequency with its own motion bounds, so it can never
        // jump over a neighbour. Horizontal drag in the band track.
        void BuildSplitDivider(UiElementSpec spec, Element strip,
            List<ModuleInstance> splits, int index, int w, int h)
        {
            var split = splits[index];
            // A split with no "freq" entry is drawn at 1000 Hz. PositionOf's result is used as a
            // fraction of the strip width, so multiplying by w gives the pixel x of the line.
            float hz = split.Params.GetValueOrDefault("freq", 1000f);
            float xAt = SpectrumMath.PositionOf(hz, 20f, 20000f) * w;
            // The colour is sampled one pixel right of the line, as a fraction of the width.
            // Math.Max(1, w) keeps a zero-width strip from dividing by zero.
            var tint = BandColour(spec, splits, (xAt + 1f) / Math.Max(1f, w));

            var line = new FilledRectangleElement((int)xAt - 1, 0, 2, h,
                new TVFillSolidColor(tint));
            strip.AddChild(line, "divider-" + index);

            var label = Text(ModuleUiMath.Hz(hz), fontSmall, tint, 60f);
            // The label sits 5 px right of the line but never past w - 58, so the 60-wide label
            // stays inside the strip. With w = 400 and xAt = 380 it lands at 342, not 385.
            label.Set<PositionTrait>(new TVVector(Math.Min(xAt + 5, w - 58), h - S(16)), "BuildSplitDivider");
            strip.AddChild(label, "divider-label-" + index);

            // Both locals are captured by ApplyMulti below. grab stays null on non-interactive
            // surfaces, hence the null-conditional. dragging stops ApplyMulti from moving the line
            // while the pointer owns it.
            FilledRectangleElement grab = null;
            bool dragging = false;

            built.Add(new Built {
                Spec = spec, Root = line,
                ApplyMulti = () => {
                    if (dragging) return;
                    float x = SpectrumMath.PositionOf(
                        split.Params.GetValueOrDefault("freq", 1000f), 20f, 20000f) * w;
                    line.Set<PositionTrait>(new TVVector(x - 1, 0), "BuildSplitDivider");
                    label.Set<PositionTrait>(new TVVector(Math.Min(x + 5, w - 58), h - S(16)), "BuildSplitDivider");
                    label.Set<TextTrait>(new TVText(ModuleUiMath.Hz(
                        split.Params.GetValueOrDefault("freq", 1000f))), "BuildSplitDivider");
                    grab?.Set<PositionTrait>(new TVVector(x - S(7), 0), "BuildSplitDivider");
                }});

            // Read-only surfaces keep the line and label but get no grip or drag handlers.
            if (!Interactive) return;

            // A wider invisible grip takes the touch, since the line itself is
            // two pixels.
            var grip = new FilledRectangleElement((int)xAt - S(7), 0, S(14), h,
                new TVFillSolidColor(Color.Transparent)) { SwallowsPointer = true };
            strip.AddChild(grip, "divider-grab-" + index);
            grab = grip;
            float grabOffset = 0f;

            // These remember whether "freq" existed before the drag, and its value, so release can
            // put the map back exactly as it was before routing the change.
            bool hadFreq = false;
            float startFreq = 0f;
            grip.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(args => {
                dragging = true;
                hadFreq = split.Params.TryGetValue("freq", out startFreq);
                // grabOffset is the pointer's distance from the line's on-screen x at press time.
                // Subtracting it while held keeps the line from jumping under the pointer.
                grabOffset = args.GlobalMousePosition.AsXna.X - (strip.GetActualXnaPosition().X
                    + SpectrumMath.PositionOf(
                        split.Params.GetValueOrDefault("freq", 800f), 20f, 20000f) * w);
                grip.CapturePointer();
            }));
            grip.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(args => {
                if (!dragging) return;
                // Converts the pointer back to a 0..1 fraction of the strip width, relative to the
                // strip's screen position.
                float x = (args.GlobalMousePosition.AsXna.X - grabOffset - strip.GetActualXnaPosition().X)
                          / Math.Max(1f, w);
                float target = SpectrumMath.FrequencyAt(Math.Clamp(x, 0f, 1f), 20f, 20000f);
                var bounds = SplitBounds(splits, index);
                // The target is clamped first to the strip range, then into the neighbour bounds,
                // and written straight into Params as a live preview. Only the line and label text
                // follow; the real write happens on release.
                split.Params["freq"] = Math.Clamp(target, bounds.low, bounds.high);
                line.Set<PositionTrait>(new TVVector(
                    SpectrumMath.PositionOf(split.Params["freq"], 20f, 20000f) * w - 1, 0), "BuildSplitDivider");
                label.Set<TextTrait>(new TVText(ModuleUiMath.Hz(split.Params["freq"])), "BuildSplitDivider");
                SyncValues();
            }));
            grip.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => {
                if (!dragging) return;
                dragging = false;
                grip.ReleasePointer();
                // The released value is read before the preview is undone.
                float hz = split.Params["freq"];
                // Restore the starting value, then route the move through
                // WriteParam.
                if (hadFreq) split.Params["freq"] = startFreq;
                else split.Params.Remove("freq");
                // A drag that ends on the starting value writes nothing. If the key was absent
                // beforehand, the move is always written, even at the default frequency.
                if (hadFreq && hz == startFreq) return;
                // Example: a split starting at 500 Hz and dragged to 640 Hz is reset to 500, then
                // WriteParam receives 640 for this slot. Without a WriteParam handler, the value
                // is set directly on the next line.
                WriteParam?.Invoke(PresetMath.SlotKey(split.ModuleTypeId, index), "freq", hz);
                if (WriteParam == null) split.Params["freq"] = hz;
                CommitParam?.Invoke();
            }));
        }

        /// <summary>
        /// Keeps each split at least a factor of 1.07 away from its neighbours. A lower neighbour
        /// at 200 Hz gives low = 214; an upper one at 2000 Hz gives high ≈ 1869. The first and last
        /// splits use 20 Hz and 20 kHz as their outer limits.
        /// </summary>
        static (float low, float high) SplitBounds(List<ModuleInstance> splits, int index)
        {
            float low = index <= 0 ? 20f
                : (float)splits[index - 1].Params.GetValueOrDefault("freq", 20f) * 1.07f;
            float high = index >= splits.Count - 1 ? 20000f
                : (float)splits[index + 1].Params.GetValueOrDefault("freq", 20000f) / 1.07f;
            // Ordering the pair keeps Math.Clamp from throwing when min > max. Neighbours at 1000
            // and 1100 Hz give low 1070 and high ≈ 1028, returned as (1028, 1070).
            return (Math.Min(low, high), Math.Max(low, high));
        }

        // The LFO's editor: a shape preview with a playhead and draggable
        // nodes, above a one-row strip of controls.
        void BuildLfoEditor(UiElementSpec spec, int x, int y, int w, int h)
        {
            // The editor is skipped silently when there is no device, the slot resolves to no
            // component, or the surface has no root.
            var device = DeviceProvider?.Invoke();
            var lfo = device == null ? null
                : ModuleUiMath.ResolveComponent(device, spec.ComponentSlot);
            if (lfo == null || root == null) return;
            var accent = Colour(spec.AccentColor, DefaultAccent);

            var card = new FilledRectangleElement(x, y, w, h,
                new TVFillSolidColor(Colour(spec.FillColor, new Color(14, 15, 20))),
                1, new Color(48, 52, 64));
            Canvas.AddChild(card, "lfo-editor-" + spec.Id);

            // The control strip takes its own row beneath; the upper area stays
            // the shape preview.
            int stripH = Math.Min(h / 3, S(22));
            // The strip takes at most a third of the card, capped at S(22). With h = 120 at scale
            // 1 it is 22 px, leaving 98 for the preview; with h = 45 it is 15. From here on h
            // means the preview height, and the strip is placed at y = h.
            h -= stripH;
            // The midline marks Y = 0.5 in the curve's unit coordinates.
            card.AddChild(new FilledRectangleElement(0, h / 2, w, 1,
                new TVFillSolidColor(new Color(40, 44, 56))), "midline");
            BuildLfoStrip(card, spec, lfo, 0, h, w, stripH, accent);

            var curve = new GlowCurveElement {
                LineColor = accent, FillColor = accent,
                Thickness = Math.Max(1, S(2))
            };
            curve.ElementTrait<PositionTrait>().Set(new TVVector(0, 0));
            curve.ElementTrait<SizeTrait>().Set(new TVVector(w, h));
            card.AddChild(curve, "curve");

            var playhead = new FilledRectangleElement(0, 0, Math.Max(2, S(2)), h,
                new TVFillSolidColor(Color.White * 0.85f)) { Opacity = 0f };
            card.AddChild(playhead, "playhead");

            // The node handles sit on their own layer above the curve.
            var handles = new FilledRectangleElement(0, 0, w, h,
                new TVFillSolidColor(Color.Transparent));
            card.AddChild(handles, "handles");

            // The point list is read once and shared by SyncCurve, the playhead and the handles.
            var points = LfoShape.Read(lfo);
            int grabbed = -1;
            // Maps legalised unit-square points to pixels, flipping Y so 1 is the top. With w =
            // 200 and h = 98, (0.25, 1) becomes (50, 0).
            void SyncCurve() => curve.Points = LfoShape.Legalise(points).Select(p => new Vector2(p.X * w, (1f - p.Y) * h)).ToList();

            if (Interactive) {
                handles.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(args => {
                }));
            }

            SyncCurve();

            var built = new Built {
                Spec = spec, Root = card,
                ApplyLiveDirect = (_, sync) => {
                    // When synced, the phase follows the tempo beat; otherwise it uses wall-clock
                    // seconds of the day.
                    float phase = sync ? BeatModulation.TempoBeat : (float)DateTime.Now.TimeOfDay.TotalSeconds;
                    var pos = LfoShape.Position(points, phase);
                    playhead.Opacity = sync ? 0.85f : 0f;
                    // The x range is narrowed by the line thickness and shifted half a thickness
                    // left, the same mapping the handles use, so the playhead lines up with them.
                    playhead.Set<PositionTrait>(new TVVector(pos * (w - curve.Thickness) - curve.Thickness / 2f, 0),
                                "ModuleUI.Playhead");
                },
                ApplyMulti = () => {
                    SyncCurve();
                    // Handles are rebuilt from scratch on each refresh. ToList copies the child
                    // list first, so removal does not change the collection being iterated.
                    foreach (var child in handles.Children.Items.ToList()) handles.RemoveChild(child);
                    for (int i = 0; i < points.Count; i++) {
                        int hx = (int)(points[i].X * (w - curve.Thickness) - curve.Thickness / 2f);
                        int hy = (int)((1f - points[i].Y) * h - curve.Thickness / 2f);
                        // Each handle is at least 5 px square, or the curve thickness if that is
                        // larger.
                        var hr = new FilledRectangleElement(
                            hx, hy, Math.Max(curve.Thickness, 5),
                            Math.Max(curve.Thickness, 5),
                            new TVFillSolidColor(accent), 1, Color.Black);
                        if (Interactive) {
                            // Copies the loop index so each press handler captures its own node
                            // number.
                            int hf = i;
                            hr.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => {
                                grabbed = hf;
                                handles.CapturePointer();
                            }));
                        }
                        handles.AddChild(hr, "lfo-handle-" + i);
                    }
                }
            };
            // this.built names the surface's list, not the local Built of the same name.
            this.built.Add(built);
        }

        // The LFO's one-row control strip: unit, rate, mode, phase and shape.
        void BuildLfoStrip(FilledRectangleElement box, UiElementSpec spec,
            ModuleInstance lfo, int x, int y, int w, int h, Color accent)
        {
            var rate = Param(lfo, "rate");
            var tick = Param(lfo, "tick");
            var mode = Param(lfo, "mode");
            var phase = Param(lfo, "phase");
            // The strip needs all four parameters. "sync" and "division" are optional and are only
            // updated when present.
            if (rate == null || tick == null || mode == null || phase == null) return;
            var legacySync = Param(lfo, "sync");
            var legacyDivision = Param(lfo, "division");

            // One field per value, sized by share so the row fits any strip width.
            int gap = S(2), border = S(2);
            // Field widths split the usable row in proportion to these shares (sum 190). At w =
            // 300 and scale 1, usable = 288 and the widths come out 30, 66, 78, 48, 63. The rate
            // field then absorbs the 3 px lost to integer division.
            int[] shares = { 20, 44, 52, 32, 42 };
            int usable = w - border * 2 - gap * (shares.Length - 1);
            int shareSum = 0;
            foreach (int share in shares) shareSum += share;
            var widths = new int[shares.Length];
            int used = 0;
            for (int i = 0; i < shares.Length; i++) {
                widths[i] = Math.Max(S(16), usable * shares[i] / Math.Max(1, shareSum));
                used += widths[i];
            }
            // On narrow strips the S(16) minimum can push the total past usable; the rate field
            // then gains nothing.
            widths[1] += Math.Max(0, usable - used); // the rate field absorbs rounding
            int ex = x + border, pad = S(2), innerH = h - S(4);
            var unitBox = EditorField(box, ex, y + pad, widths[0], innerH, accent);
            // The glyph font is 70% of the field height, kept between 7 and the small font's size.
            var glyphFont = new TVFont { Family = GustUI.Resources.StaticResources.Theme.SymbolFont.Family,
                Size = Math.Max(7f, Math.Min(fontSmall.Size, innerH * 0.7f)), Border = 0 };
            var unitText = FieldText(unitBox, LfoParams.IsSynced(lfo) ? "\uE161" : FreeGlyph, widths[0], accent);
            ex += widths[0] + gap;
            void ApplyDual(bool synced) {
                unitText.Set<TextTrait>(new TVText(synced ? "\uE161" : FreeGlyph), "LfoDualUnit");
                unitText.Set(glyphFont, "LfoDualUnit");
            }
            ApplyDual(LfoParams.IsSynced(lfo));

            var rateBox = EditorField(box, ex, y + pad, widths[1], innerH, accent);
            var rateText = FieldText(rateBox, "", widths[1], new Color(214, 219, 230));
            ex += widths[1] + gap;
            var modeField = EditorField(box, ex, y + pad, widths[2], innerH, accent);
            var modeText = FieldText(modeField, "", widths[2], new Color(214, 219, 230));
            ex += widths[2] + gap;
            var phaseBox = EditorField(box, ex, y + pad, widths[3], innerH, accent);
            var phaseText = FieldText(phaseBox, "", widths[3], new Color(214, 219, 230));
            ex += widths[3] + gap;
            var shapeBox = EditorField(box, ex, y + pad, widths[4], innerH, accent);
            FieldText(shapeBox, "Shape", widths[4], new Color(180, 186, 202));
            if (Interactive) Press(shapeBox, () => OpenLfoShapes?.Invoke(lfo));
            TooltipElement.Attach(shapeBox, "Load a saved shape, or save this one");

            // Rewrites every field from the current parameters. The rate shows as a tick when
            // synced and in Hz otherwise. Mode 1 and any unknown value read "Infinite".
            void RefreshLfoStrip() {
                bool synced = LfoParams.IsSynced(lfo);
                ApplyDual(synced);
                rateText.Set<TextTrait>(new TVText(synced ? LfoParams.Tick(lfo.Params.GetValueOrDefault("tick", 0))
                    : ModuleUiMath.Hz(LfoParams.RateHz(lfo))), "LfoStripRate");
                modeText.Set<TextTrait>(new TVText(LfoParams.Mode(lfo) switch {
                    0 => "Once", 2 => "Ping-pong", 3 => "Reverse", _ => "Infinite" }), "LfoStripMode");
                phaseText.Set<TextTrait>(new TVText(LfoParams.Phase(lfo) + "°"), "LfoStripPhase");
            }
            if (Interactive) {
                // A click on the unit flips between Hz and tempo-synced.
                Press(unitBox, () => {
                    // Toggling first flips the legacy sync flag, then resolves the current rate in
                    // Hz and rewrites tick. Tick becomes the nearest synced tick when switching to
                    // synced, or 0 when switching to free.
                    bool synced = !LfoParams.IsSynced(lfo);
                    if (legacySync != null) legacySync.Scalar = synced ? 1 : 0;
                    float hz = LfoParams.ResolveRateHz(lfo);
                    tick.Scalar = synced ? LfoParams.NearestSyncedTick(hz) : 0;
                    WriteParam?.Invoke(spec.ComponentSlot, "tick", tick.Scalar);
                    if (legacyDivision != null) {
                        // In the legacy layout the rate stays in Hz, and division is 1 only when
                        // that rate is within 0.0005 of the quarter-note rate. Otherwise the rate
                        // field itself carries the tick value while synced.
                        legacyDivision.Scalar = Math.Abs(hz - LfoParams.QuarterNoteHz) < 0.0005f ? 1 : 0;
                        rate.Scalar = hz;
                    } else {
                        rate.Scalar = synced ? LfoParams.NearestSyncedTick(hz) : hz;
                    }
                    // tick, sync and rate are all written before the single commit.
                    WriteParam?.Invoke(spec.ComponentSlot, "sync", synced ? 1f : 0f);
                    WriteParam?.Invoke(spec.ComponentSlot, "rate", rate.Scalar);
                    CommitParam?.Invoke();
                    RefreshLfoStrip();
                });
                // Rate drags in its current unit.
                DragField(rateBox, () => {
                    Action<float> set = v => {
                        rate.Scalar = v;
                        WriteParam?.Invoke(spec.ComponentSlot, "sync",
                            LfoParams.IsSynced(lfo) ? 1f : 0f);
                        WriteParam?.Invoke(spec.ComponentSlot, "rate", v);
                    };
                    Action<float> setTick = v => {
                        tick.Scalar = v;
                        WriteParam?.Invoke(spec.ComponentSlot, "tick", v);
                    };
                    // The target is re-read on every held frame. Synced drags move the tick by 0.2
                    // per pixel within TickMin..TickMax. Free drags move Hz by 1% of RateHzMin per
                    // pixel.
                    return LfoParams.IsSynced(lfo)
                        ? (Math.Max(LfoParams.TickMin, tick.Scalar), 0.2f, LfoParams.TickMin, (float)LfoParams.TickMax, setTick)
                        : (LfoParams.RateHz(lfo), 0.01f * LfoParams.RateHzMin,
                           LfoParams.RateHzMin, LfoParams.RateHzMax, set);
                    },
                    RefreshLfoStrip, () => CommitParam?.Invoke());
                // A click on the mode opens its list.
                Press(modeField, () => ChoiceMenu.Open(modeField, LfoParams.ModeNames, (int)MathF.Round(mode.Scalar),
                    i => {
                        // The mode is set on the parameter directly, without WriteParam, then
                        // committed.
                        mode.Scalar = i;
                        CommitParam?.Invoke();
                        RefreshLfoStrip();
                    }));
                // Phase drags one degree per pixel within 0..359 and is written only through
                // WriteParam; the shown value is read back from the LFO.
                DragField(phaseBox, () => (LfoParams.Phase(lfo), 1f, 0f, 359f,
                        v => WriteParam?.Invoke(spec.ComponentSlot, "phase", v)),
                    RefreshLfoStrip, () => CommitParam?.Invoke());
            }
            RefreshLfoStrip();

            TooltipElement.Attach(unitBox, "Hz or tempo-synced — switching zeroes the other");
            TooltipElement.Attach(rateBox, "Drag to change the rate");
            TooltipElement.Attach(modeField, "Play once, Infinite, Ping-pong, Reverse");
            TooltipElement.Attach(phaseBox, "Where in the shape it starts");
            // Registering RefreshLfoStrip lets outside parameter changes redraw the strip.
            built.Add(new Built { Spec = spec, Root = box, ApplyMulti = RefreshLfoStrip });
        }

        /// <summary>
        /// Same mapping as the strip: 0 Once, 2 Ping-pong, 3 Reverse, and anything else Infinite.
        /// </summary>
        static string ModeName(int mode) => mode switch {
            0 => "Once", 2 => "Ping-pong", 3 => "Reverse", _ => "Infinite" };

        // One editor field: a rounded box with an accent-tinted border.
        FilledRectangleElement EditorField(Element parent, int x, int y, int w, int h, Color accent)
        {
            var f = new FilledRectangleElement(x, y, w, h,
                new TVFillRoundedColor(new Color(24, 26, 34), 0, Blend(accent, new Color(60, 64, 78), 0.4f), 1));
            // Child names are keyed by x, so fields at different positions get distinct names.
            parent.AddChild(f, "field-" + x);
            return f;
        }

        TextElement FieldText(FilledRectangleElement field, string value, int w, Color colour)
        {
            // Single-line, centred text, nudged down by S(1).
            var t = Text(value, fontSmall, colour, w);
            t.WordWrap = false;
            t.ElementTrait<PositionTrait>().Set(new TVVector(0, S(1)));
            t.ElementTrait<HorizontalAlignmentTrait>().Set(
                new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
            field.AddChild(t, "value");
            return t;
        }

        static void Press(FilledRectangleElement field, Action onClick)
        {
            // Capturing on press sends the release back to this field; the action runs on release,
            // not on press.
            field.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(
                _ => field.CapturePointer()));
            field.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(
                _ => onClick()));
        }

        // Vertical drag on a field: pointer capture keeps the motion following
        // past the box; the commit runs once at release.
        static void DragField(FilledRectangleElement field, Func<(float value, float scale, float low, float high, Action<float> set)> target,
            Action refresh, Action commit)
        {
            // last holds the previous pointer Y. primed marks that the first held frame has been
            // seen.
            float last = 0f;
            bool dragging = false, primed = false;
            field.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(args => {
                dragging = true;
                primed = false;
                field.CapturePointer();
            }));
            field.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(args => {
                if (!dragging) return;
                // The first held frame only records the start; the click itself is not a drag.
                if (!primed) { last = args.MouseState.Y; primed = true; return; }
                var (value, scale, low, high, set) = target();
                // Screen Y grows downward, so dragging up raises the value. With scale 0.2 and a
                // 10 px upward move, the value rises by 2, clamped to low..high.
                float next = Math.Clamp(value + (last - args.MouseState.Y) * scale, low, high);
                set(next);
                last = args.MouseState.Y;
                refresh();
            }));
            field.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => {
                // The commit runs once any held frame followed priming, even if the value never
                // changed. A plain click commits nothing.
                bool moved = dragging && primed;
                dragging = false;
                primed = false;
                if (moved) commit();
            }));
        }

        /// <summary>
        /// Samples the stored waveform at nine evenly spaced x positions (0 to 1 in eighths).
        /// Adding 1 and halving maps an output in -1..1 onto 0..1.
        /// </summary>
        static List<LfoShape.Point> Sampled(ModuleInstance lfo)
        {
            int wave = (int)lfo.Params.GetValueOrDefault("wave", 0f);
            var points = new List<LfoShape.Point>();
            const int steps = 8;
            for (int i = 0; i <= steps; i++) {
                float x = (float)i / steps;
                points.Add(new LfoShape.Point(x,
                    (ModulationModules.WaveformAt(wave, x) + 1f) * 0.5f));
            }
            return LfoShape.Legalise(points);
        }

        // The device chain, resolved the way the editor declared it: the
        // host's own slots in order, with a trailing add button.
        void BuildDeviceChain(UiElementSpec spec, int x, int y, int w, int h)
        {
            if (root == null) return;
            // Resolve yields the chain and the index where new devices are inserted. Nothing is
            // built without a root or a chain.
            var (chain, addIndex) = ModuleUiChain.Resolve(
                DeviceProvider?.Invoke(), "fx.chain", spec.ComponentSlot);
            if (chain == null) return;
            // The host is entered for the card and add-button builds and cleared afterwards.
            EnterHost(spec);

            int cardH = S(96);
            int width = Math.Max(1, w - S(12));
            // Card offsets come from ModuleUiChain in unscaled units (96 tall, 6 apart) and are
            // scaled by S. Width leaves an S(12) margin but never drops below 1.
            foreach (var card in ModuleUiChain.Cards(chain, 96f, 6f))
                BuildDeviceCard(spec, card.Device, 0, S(card.Y), width, cardH);
            BuildAddDevice(spec, addIndex, 0, S(ModuleUiChain.AddButtonY(chain, 96f, 6f)),
                width, S(22));
            EnterHost(null);
        }

        // One device as a card: a title bar with its name and chrome, its
        // knobs below and its meters at the right.
        void BuildDeviceCard(UiElementSpec spec, int x, int y, int w, int h)
            => BuildDeviceCard(spec, currentItem ?? ResolveSubDevice(spec), x, y, w, h);

        void BuildDeviceCard(UiElementSpec spec, ChainDevice owner, int x, int y, int w, int h)
        {
            // The early return happens before currentItem changes, so there is nothing to restore
            // on that path.
            if (owner == null || root == null) return;
            // The owner is current while the card builds.
            var outerOwner = currentItem;
            currentItem = owner;
            // The spec's fill colour is parsed with a fixed fallback when it is missing or
            // unreadable.
            var card = new FilledRectangleElement(x, y, w, h,
                new TVFillSolidColor(FromRgba(ModuleUiMath.ParseColor(spec.FillColor, 0x191921FFu))),
                1, new Color(48, 52, 64));
            Canvas.AddChild(card, "device-card-" + owner.Id);

            // A thin tab on the left edge in the device's category colour.
            int tab = S(3);
            var tabAccent = new FilledRectangleElement(1, 1, tab, h - 2,
                new TVFillSolidColor(DeviceCategory.TabColor(owner)));
            card.AddChild(tabAccent, "category-tab");

            int titleH = S(22) - S(4);
            var titleBar = new FilledRectangleElement(tab + 1, 1, w - tab - 2, titleH,
                new TVFillSolidColor(() => GustUI.Resources.StaticResources.Theme.SurfaceRaised));
            card.AddChild(titleBar, "titlebar");
            // The spec label overrides the device name. The title's width leaves room for the
            // chrome buttons.
            var title = Text(string.IsNullOrWhiteSpace(spec.Label) ? owner.Name : spec.Label,
                fontSmall, new Color(214, 219, 230), w - ChromeWidth());
            title.Set<PositionTrait>(new TVVector(tab + S(6), S(3)), "BuildDeviceCard");
            card.AddChild(title, "title");
            BuildCardChrome(owner, card, w, titleH);

            // Declared meters take a bay on the right edge; knobs fill the rest.
            var declared = MeterStack.Declared(owner);
            float bay = MeterStack.BayWidth(declared.Select(m => m.Meter));
            int knobSize = S(34);
            int pitch = S(50);
            int rowPitch = S(54);
            int pad = S(10);
            int top = S(22);
            var controls = DeviceControls.For(owner, Definitions?.Invoke(), RalriTor.Data.PanelAdvancedView.IsAdvanced(owner.Id));
            // Knobs per row come from the width left after padding and the meter bay, with at
            // least one. For w = 300, bay = 40 and scale 1: (300 - 20 - 40) / 50 = 4.
            int perRow = Math.Max(1, (int)((w - pad * 2 - S(bay)) / pitch));
            for (int i = 0; i < controls.Count; i++) {
                int kx = pad + tab + i % perRow * pitch;
                int ky = top + i / perRow * rowPitch;
                // Layout stops at the first knob that would overflow, and later controls are not
                // drawn. With h = 96 at scale 1, row 0 ends at 56, but row 1 would end at 110, so
                // only one row fits.
                if (ky + knobSize > h) break;
                BuildCardKnob(owner, controls[i], kx, ky, knobSize, card);
            }
            // One meter stack per owning module.
            foreach (var stack in declared.GroupBy(m => m.Component.Id))
                meters.Build(card, stack.First().Component,
                    stack.Select(m => m.Meter),
                    w - S(bay), top - S(2), h - top - S(4));
            // Restores the outer item so nested builds leave currentItem as they found it.
            currentItem = outerOwner;
        }

        int ChromeWidth()
        {
            // Counts one chrome button for each delegate that is set.
            int buttons = (RemoveDevice != null ? 1 : 0) + (OpenDeviceUi != null ? 1 : 0)
                + (OpenDeviceEditor != null ? 1 : 0) + (OpenDevicePresets != null ? 1 : 0);
            // Each button takes S(16) plus an S(2) gap, plus a fixed S(10) margin. Three buttons
            // at scale 1 give 64 px. A read-only card, or one with no buttons, reserves only the
            // margin.
            if (!Interactive || buttons <= 0) return S(10);
            return buttons * (S(16) + S(2)) + S(10);
        }
    }
}
