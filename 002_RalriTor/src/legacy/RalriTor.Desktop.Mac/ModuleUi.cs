/*
 * Nested helper classes hold the per-element state behind a module's UI surface: a wavetable
 * preview, a table-designer label, an envelope graph with a live position marker, a reverb decay
 * plot, an XY pad, a modulation-matrix list, conditional visibility, and a delay timeline's port
 * lookup. Most of them read the current device through the surface's DeviceProvider and resolve a
 * component by slot before drawing. Several redraw only when the values they read have changed.
 * Some have polling entry points that refresh on every Nth call rather than every call. Writes go
 * back out through the surface's WriteParam, WriteParams and CommitParam callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Audio;
using Selbevex.Core;
using GustUI;
using GustUI.Elements;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;

namespace RalriTor;

public sealed partial class ModuleUiSurface
{
    private sealed partial class WavetableDisplayState
    {
        /// <summary>
        /// Rebuilds the main wavetable trace and the stacked frame layers from the oscillator's
        /// inputs. When force is false it reuses the cached component and skips redrawing if
        /// nothing it reads has changed.
        /// </summary>
        internal void Refresh(bool force)
        {
            var device = surface.DeviceProvider?.Invoke();

            ModuleInstance? osc;
            // The cached oscillator is reused only if the device is the same object and still
            // contains that component; otherwise the slot is resolved again and the cache is
            // reset, including to null.
            if (!force && device is not null && device == resolvedFor && resolved is not null
                && device.Components.Contains(resolved))
            {
                osc = resolved;
            }
            else
            {
                osc = device is null ? null : ModuleUiMath.ResolveComponent(device, spec.ComponentSlot);
                resolvedFor = device;
                resolved = osc;
            }

            // With no device or no matching component, every trace is emptied so no stale curve
            // stays on screen.
            if (osc is null)
            {
                curve.Points = new List<Vector2>();
                foreach (var s in stackLayers) s.Points = new List<Vector2>();
                return;
            }

            extractionCache ??= new(surface.WaveBankProvider?.Invoke());

            int table = (int)ModuleUiMath.ResolveInput(device!, osc, "table", 0);
            float pos = ModuleUiMath.ResolveInput(device!, osc, "position", 0);
            int source = (int)ModuleUiMath.ResolveInput(device!, osc, "wtSource", -1);
            int mode = (int)ModuleUiMath.ResolveInput(device!, osc, "wtMode", 0);

            int warp = (int)ModuleUiMath.ResolveInput(device!, osc, "warp", 0);
            float warpAmt = ModuleUiMath.ResolveInput(device!, osc, "warpAmount", 0);
            int morph = (int)ModuleUiMath.ResolveInput(device!, osc, "morph", 0);
            float morphAmt = ModuleUiMath.ResolveInput(device!, osc, "morphAmount", 0);
            // A positive importedBypass param hides the imported table, so the preview falls back
            // to a designed or built-in table.
            byte[]? imported = osc.Params.GetValueOrDefault("importedBypass") > 0 ? null : osc.ImportedWavetable;
            bool designed = WavetableDesign.Has(osc);
            // Imported data is compared by reference, so only a different array counts as a
            // change, not edits made inside the same array.
            if (!force && pos == lastPosition && table == lastTable && source == lastSource && mode == lastMode
                && warp == lastWarp && warpAmt == lastWarpAmount && morph == lastMorph
                && morphAmt == lastMorphAmount && ReferenceEquals(imported, lastImported)
                && designed == lastDesigned && designKey == lastDesignKey)
                return;

            // Computed before the last* fields are overwritten, so it is true exactly when a warp
            // or morph dial changed on this call; the stack below is rebuilt in that case even if
            // the frames array is the same.
            bool dialsOnly = warp != lastWarp || warpAmt != lastWarpAmount || morph != lastMorph
                          || morphAmt != lastMorphAmount;

            lastImported = imported; lastPosition = pos;
            lastTable = table; lastSource = source; lastMode = mode;
            lastWarp = warp; lastWarpAmount = warpAmt; lastMorph = morph; lastMorphAmount = morphAmt;
            lastDesigned = designed;
            lastDesignKey = designKey;

            // Source priority is imported frames, then designed frames, then the built-in table
            // extracted through the cache; each ?? falls through only on null.
            float[][] frames = WavetableInspection.ImportedFrames(imported)
                ?? ResolveDesignFrames(osc)
                ?? WavetableInspection.Frames(table, source, extractionCache, mode);
            if (frames.Length == 0)
            {
                curve.Points = new List<Vector2>();
                foreach (var s in stackLayers) s.Points = new List<Vector2>();
                return;
            }

            // Sample count follows the width but is kept within 48 to 192, so w = 300 gives 192
            // points and w = 20 gives 48.
            int n = Math.Clamp(w, 48, 192);
            var pts = new List<Vector2>(n);
            AddTrace(pts, WavetableInspection.Read(frames, pos, warp, warpAmt, n, morph, morphAmt),
                Math.Clamp(pos, 0, 1), false);
            curve.Points = pts;

            // The stacked layers depend only on the frames and the dials, so they are kept when
            // neither changed and the refresh was not forced.
            if (!force && !dialsOnly && ReferenceEquals(frames, stackFrames)) return;
            stackFrames = frames;

            // Layers are spread evenly across the table. If layers is 4 and the table has 64
            // frames, i = 1 gives at = 1/3 and frame = round(21) = 21, which is read at position
            // 21/63. A single layer sits at at = 1.
            int layers = Math.Min(CardInset, frames.Length);
            bool shade = false;
            for (int i = 0; i < layers; i++)
            {
                float at = layers == 1 ? 1 : i / (float)(layers - 1);
                int frame = (int)MathF.Round(at * (frames.Length - 1));
                var p = new List<Vector2>();
                AddTrace(p, WavetableInspection.Read(frames, frame / (float)Math.Max(1, frames.Length - 1), warp, warpAmt, Math.Clamp(w / 2, 32, 72), morph, morphAmt), at, shade);
                stackLayers[i].Points = p;
                // Alternates the shade flag so neighbouring layers are drawn differently.
                shade = !shade;
            }
            // Layers beyond the ones filled are cleared, which matters when the table has fewer
            // frames than there are layer elements.
            for (int i = layers; i < stackLayers.Count; i++) stackLayers[i].Points = new List<Vector2>();
        }

        /// <summary>
        /// Runs a non-forced Refresh on every third call. Because that refresh returns early when
        /// nothing changed, the work done per call stays small.
        /// </summary>
        internal void ApplyLiveDirect(Guid id, bool changed)
        {
            int tick = this.tick + 1; this.tick = tick;
            if (tick % 3 == 0) Refresh(false);
        }

        /// <summary>
        /// Forces a full rebuild, bypassing both the component cache and the change checks.
        /// </summary>
        internal void ApplyMulti()
        {
            Refresh(true);
        }
    }

    private sealed class TableDesignerState
    {
        public string? tipText;
        public ModuleInstance? osc;
        public string? shown;
        public TextElement title = null!;
        public ModuleUiSurface surface = null!;
        public int inner;

        public Color accent;
        public int polls;

        /// <summary>
        /// Shows whatever tip the last Refresh stored, so Refresh must have run at least once
        /// before this is called.
        /// </summary>
        internal void OnEnter(ClickEventArgs args)
        {
            TooltipElement.Show(tipText!, args.GlobalMousePosition.AsXna);
        }

        /// <summary>
        /// Picks the label in this order: an active imported table, then no design recipe, then a
        /// recipe whose family cannot be found, then the recipe's own name or the family name.
        /// </summary>
        internal void Refresh()
        {
            var recipe = WavetableDesign.Read(osc!);
            string id = recipe?.FamilyId ?? "";
            var family = string.IsNullOrEmpty(id) ? null : WavetableGenerator.Find(id);

            string name; string tip;
            // An imported table counts as active only while importedBypass reads zero, which
            // mirrors the wavetable preview's check.
            if (osc!.ImportedWavetable is not null && osc.Params.GetValueOrDefault("importedBypass") == 0)
            {
                name = "Imported wavetable";
                tip = "This oscillator plays its imported wavetable. Use the designer to replace it with a built-in or designed table.";
            }
            else if (string.IsNullOrEmpty(id))
            {
                name = "Design a table…";
                tip = "This oscillator plays the built-in table its Table knob names. Open the Table designer to make one of your own instead.";
            }
            else if (family is null)
            {
                name = "Missing: " + id;
                tip = "This build cannot generate \"" + id + "\" — the oscillator is silent until it opens on one that can. The design is kept exactly as it is.";
            }
            else
            {
                name = string.IsNullOrEmpty(recipe!.Value.Name) ? family.Name : recipe.Value.Name;
                tip = name + " — " + family.Name + ". " + family.Description;
            }

            // The title and tip are updated only when the chosen name differs from the one on
            // screen. A tip that changes while the name stays the same is not picked up.
            if (name == shown) return;
            shown = name;

            title.ElementTrait<TextTrait>().Set(
                new TVText(TextElement.Ellipsise(surface.Lettered(name), inner, surface.fontSmall)));
            // The click hint is appended only when the surface is interactive.
            tipText = tip + (surface.Interactive ? "  Click to open the Table designer." : "");
        }


        internal void OnPress()
        {
            surface.OpenTableDesigner?.Invoke(osc!, accent);
        }

        /// <summary>
        /// Refreshes the label on every twelfth call.
        /// </summary>
        internal void ApplyLiveDirect(Guid id, bool entered)
        {
            int polls = this.polls + 1; this.polls = polls;

            if (polls % 12 == 0) Refresh();
        }
    }

    private sealed class EnvelopeGraphState
    {
        public UiElementSpec spec = null!;
        public ModuleUiSurface surface = null!;

        public Color accent;

        public int h;

        public Guid? ampEnvId;
        public GlowCurveElement curve = null!;
        public int w;

        internal Color Fill()
        {
            return ModuleUiSurface.Colour(spec.FillColor, surface.DefaultKnobFace);
        }

        internal Color Accent()
        {
            return accent;
        }

        /// <summary>
        /// Maps the attack, decay, sustain and release targets onto a normalized graph. Attack,
        /// decay and release share 78% of the width in proportion to their seconds, and a fixed 22%
        /// hold shows the sustain level.
        /// </summary>
        internal (float a, float d, float holdN, float topN, float bottomN, float kneeN) Stages(ChainDevice? device)
        {
            float aS = ModuleUiSurface.ReadTargetOr(device, spec, "attack", 0.05f);
            float dS = ModuleUiSurface.ReadTargetOr(device, spec, "decay", 0.10f);
            float susN = Math.Clamp(ModuleUiSurface.ReadTargetOr(device, spec, "sustain", 0.7f), 0f, 1f);
            float rS = ModuleUiSurface.ReadTargetOr(device, spec, "release", 0.20f);

            // The 1e-3 floor prevents division by zero when all three times are zero. For attack
            // 0.05, decay 0.10 and release 0.20, phaseSec is 0.35, a is 0.111 and d is 0.223. With
            // the 0.22 hold, release fills the remaining 0.446 of the width.
            float phaseSec = Math.Max(1e-3f, aS + dS + rS);
            const float phaseFrac = 0.78f;
            float a = phaseFrac * aS / phaseSec;
            float d = phaseFrac * dS / phaseSec;
            const float holdN = 0.22f;
            // Y grows downward, so topN sits 2 px below the top and bottomN 2 px above the bottom.
            // With h = 40 and sustain 0.7, kneeN is 38 − 0.7·36 = 12.8.
            const float floorN = 2f;
            float topN = floorN;
            float bottomN = h - floorN;
            float kneeN = bottomN - susN * (bottomN - topN);
            return (a, d, holdN, topN, bottomN, kneeN);
        }

        /// <summary>
        /// Locates the envelope component that the attack dial controls, then redraws the
        /// five-point outline.
        /// </summary>
        internal void Refresh()
        {
            var device = surface.DeviceProvider?.Invoke();

            var dialTarget = ModuleUiMath.TargetFor(spec, "attack");
            var comp = dialTarget is null ? null : ModuleUiMath.ResolveComponent(device, dialTarget.ComponentSlot);

            // When the attack target is not an env.adsr component itself, the first wire leaving
            // it that ends on an env.adsr component is followed, so the marker tracks that
            // envelope. If no such wire exists, the resolved component is kept.
            if (comp is not null && device is not null && comp.ModuleTypeId != "env.adsr")
            {
                var dialId = comp.Id;
                var follow = device.Wires.Find(wire =>
                        wire.FromModuleId == dialId
                        && device.Components.Exists(c =>
                            c.Id == wire.ToModuleId && c.ModuleTypeId == "env.adsr"))
                    ?.ToModuleId;
                if (follow is { } envelopeId)
                    comp = device.Components.Find(c => c.Id == envelopeId);
            }

            // This id is what ApplyLiveDirect probes for a live stage; null turns the marker off.
            ampEnvId = comp?.Id;

            var (a, d, hold, top, bottom, knee) = Stages(device);
            curve.Points = new List<Vector2>
            {
                new(0, bottom),
                new(a * w, top),
                new((a + d) * w, knee),
                new((a + d + hold) * w, knee),
                new(w, bottom)
            };
        }

        /// <summary>
        /// Places the live marker on the outline segment of the envelope's current stage. The graph
        /// probe is tried first, and the song audio bridge only while playing.
        /// </summary>
        internal void ApplyLiveDirect(Guid channelId, bool playing)
        {
            if (ampEnvId is null)
            {
                curve.LiveMarker = null;
                return;
            }

            int rawStage = 0;
            float segT = 0f;
            bool room = LiveGraphProbe.TryEnvelopeStage(channelId, ampEnvId.Value, ref rawStage, ref segT);

            if (!room && playing &&
                RalriTor.Audio.SongAudioBridge.TryGetLiveEnvelopeStage(channelId, ampEnvId.Value, out rawStage, out segT))
                room = true;

            if (!room)
            {
                curve.LiveMarker = null;
                return;
            }

            // The stage geometry is recomputed from the current device so the marker lines up with
            // the outline even if the dials moved since the last Refresh.
            var (aF, dF, hF, tF, bF, kF) = Stages(surface.DeviceProvider?.Invoke());

            var onCurve = new Vector2(0f, bF);
            var atAttackEnd = new Vector2(aF * w, tF);
            var atDecayEnd = new Vector2((aF + dF) * w, kF);
            var atHoldEnd = new Vector2((aF + dF + hF) * w, kF);
            var atRest = new Vector2(w, bF);

            // Stages 1, 2 and 4 interpolate along attack, decay and release by the segment
            // progress. Sustain has no duration, so stage 3 sits at the middle of the hold. Any
            // other stage hides the marker.
            Vector2? seg = rawStage switch
            {
                1 => Vector2.Lerp(onCurve, atAttackEnd, segT),
                2 => Vector2.Lerp(atAttackEnd, atDecayEnd, segT),
                3 => Vector2.Lerp(atDecayEnd, atHoldEnd, 0.5f),
                4 => Vector2.Lerp(atHoldEnd, atRest, segT),
                _ => null
            };
            curve.LiveMarker = seg;
        }
    }

    private sealed class ADSRReadoutBinding
    {
        public UiElementSpec spec = null!;
        public ModuleUiSurface surface = null!;

        public int left;

        public int plotH;
        public int plotW;

        public int bottom;
        public (float predelay, float rt60, float size, float damping)? drawn;
        public GlowCurveElement tail = null!;
        public GlowCurveElement high = null!;
        public TextElement readout = null!;
        public TextElement highReadout = null!;
        public TextElement[]? ticks;

        /// <summary>
        /// Maps a dB value below zero to a pixel depth: at SpectrumFloorDb this returns plotH, and
        /// at 0 dB it returns 0.
        /// </summary>
        internal float Height(float db)
        {
            return plotH * (db / ModuleUiSurface.SpectrumFloorDb);
        }

        internal Color Labels()
        {
            return surface.BodyText;
        }

        /// <summary>
        /// Draws a reverb decay plot from predelay, decay, size and damping: a full-band tail, a
        /// tail for highs, two readouts and time ticks. It returns early when all four shown values
        /// equal the last drawn set.
        /// </summary>
        internal void Envelope()
        {
            var device = surface.DeviceProvider?.Invoke();

            var predelay = ModuleUiSurface.ReadTargetShown(device, spec, "predelay", 0.020f);
            var rt60 = ModuleUiSurface.ReadTargetShown(device, spec, "decay", 2.0f);
            var size = ModuleUiSurface.ReadTargetShown(device, spec, "size", 0.5f);
            var damping = ModuleUiSurface.ReadTargetShown(device, spec, "damping", 0.35f);

            if (drawn is { } old && old.predelay == predelay && old.rt60 == rt60 && old.size == size && old.damping == damping)
                return;
            drawn = (predelay, rt60, size, damping);

            var s = ReverbDecayShape.FromFace(predelay, rt60, size, damping);
            float window = s.WindowSeconds;

            tail.Points = Decay(s.PredelaySeconds, s.Rt60Seconds);
            high.Points = Decay(s.PredelaySeconds, s.HighRt60Seconds);

            readout.ElementTrait<TextTrait>().Set(new TVText(
                $"RT60 {ValueUnits.Time(s.Rt60Seconds)}{(s.PredelaySeconds > 5e-4f ? $"   pre-delay {ValueUnits.Time(s.PredelaySeconds)}" : "")}"));
            highReadout.ElementTrait<TextTrait>().Set(new TVText($"highs {ValueUnits.Time(s.HighRt60Seconds)}"));

            // Ticks are spread evenly over the window. The first is labelled "0" and left-aligned,
            // the last is right-aligned and shifted left by S(60), and the middle ones are centred
            // and shifted by S(30).
            for (int k = 0; k < ticks!.Length; k++)
            {
                float t = window * k / (ticks.Length - 1);
                ticks[k].ElementTrait<TextTrait>().Set(new TVText(k == 0 ? "0" : ValueUnits.Time(t)));
                float cx = left + XAt(t);
                float width = k == 0 ? 0 : (k == ticks.Length - 1 ? surface.S(60) : surface.S(30));
                ticks[k].ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment
                {
                    Alignment = k == 0 ? HorizontalAlignment.Left
                        : k == ticks.Length - 1 ? HorizontalAlignment.Right : HorizontalAlignment.Center
                });
                ticks[k].ElementTrait<PositionTrait>().Set(new TVVector(cx - width, bottom + surface.S(3)));
            }

            // Converts seconds to x, clamped to the plot width so times past the window land at
            // the right edge.
            float XAt(float t)
            {
                return plotW * Math.Clamp(t / window, 0f, 1f);
            }

            // Builds a path that is flat at the bottom until start, jumps to the top, then falls.
            // The fall is drawn as reaching the bottom at start + 1.1·rt60. With start 0.02, rt60
            // 2 and a 3 s window, it meets the bottom at 2.22 s and runs flat to the edge.
            List<Vector2> Decay(float start, float rt60)
            {
                float tx = start + MathF.Max(rt60, 1e-4f) * 1.1f;
                var path = new List<Vector2>
                {
                    new(0, plotH), new(XAt(start), plotH), new(XAt(start), 0)
                };

                if (tx <= window)
                {
                    path.Add(new Vector2(XAt(tx), plotH));
                    path.Add(new Vector2(plotW, plotH));
                }
                else
                    path.Add(new Vector2(plotW, Height(LevelBarsFloorDb * (window - start) / MathF.Max(rt60, 1e-4f))));

                return path;
            }
        }

        /// <summary>
        /// Redraws on play-state changes, still subject to Envelope's unchanged-values check.
        /// </summary>
        internal void PlayChanged(Guid channelId, bool playing)
        {
            Envelope();
        }
    }

    private sealed class XYBinding
    {
        public ModuleInstance? xComp;
        public UiTarget? xTarget;
        public PortDescriptor? xDesc;
        public ModuleInstance? yComp;
        public UiTarget? yTarget;
        public PortDescriptor? yDesc;
        public XYPadElement pad = null!;

        public ModuleUiSurface surface = null!;

        /// <summary>
        /// Reads both stored parameters, falling back to each port's default, normalizes them, and
        /// moves the pad without emitting a value change. An axis with no component, target or
        /// descriptor sits at the centre, 0.5.
        /// </summary>
        internal void Poll()
        {
            float nx = xComp is not null && xTarget is not null && xDesc is not null
                ? ModuleUiSurface.Normalize(xComp.Params.TryGetValue(xTarget.ParamId, out var xv) ? xv : xDesc.Default, xDesc)
                : 0.5f;
            float ny = yComp is not null && yTarget is not null && yDesc is not null
                ? ModuleUiSurface.Normalize(yComp.Params.TryGetValue(yTarget.ParamId, out var yv) ? yv : yDesc.Default, yDesc)
                : 0.5f;
            pad.SetValueSilent(Math.Clamp(nx, 0, 1), Math.Clamp(ny, 0, 1));
        }

        /// <summary>
        /// Converts pad coordinates back to parameter values as Min + n·Span. For example, Min −1
        /// with a span of 2 and nx 0.75 gives 0.5. Nothing is written while the surface is syncing.
        /// </summary>
        internal void Value(float nx, float ny)
        {
            if (surface.syncing) return;

            float x = xDesc!.Min + nx * ModuleUiSurface.Span(xDesc);
            float y = yDesc!.Min + ny * ModuleUiSurface.Span(yDesc);

            // The batch writer is preferred so both axes are sent in one call. Otherwise each axis
            // goes through WriteParam separately.
            if (surface.WriteParams is not null)
            {
                surface.WriteParams(new[]
                {
                    (xTarget!.ComponentSlot, xTarget!.ParamId, x),
                    (yTarget!.ComponentSlot, yTarget!.ParamId, y)
                });
            }
            else
            {
                surface.WriteParam?.Invoke(xTarget!.ComponentSlot, xTarget!.ParamId, x);
                surface.WriteParam?.Invoke(yTarget!.ComponentSlot, yTarget!.ParamId, y);
            }
        }

        /// <summary>
        /// Pad coordinates are ignored; it only signals the surface to commit what Value already
        /// wrote.
        /// </summary>
        internal void Commit(float nx, float ny)
        {
            surface.CommitParam?.Invoke();
        }
    }

    private sealed class ModMatrixBinding
    {
        public UiElementSpec spec = null!;
        public ModuleUiSurface surface = null!;

        public Color accent;

        public FilledRectangleElement box = null!;

        public int rowsTop;
        public int w;
        public int h;
        public int rowHeight;

        internal Color Panel()
        {
            return ModuleUiSurface.Colour(spec.FillColor, surface.DefaultPanelFill);
        }

        internal Color Frame()
        {
            return accent;
        }

        /// <summary>
        /// Replaces the "rows" child with a fresh transparent container and lists each modulation
        /// slot whose depth magnitude is at least 0.001, from the device and from every descendant
        /// path.
        /// </summary>
        internal void Repopulate()
        {
            box.Children.Remove("rows");
            var rows = new FilledRectangleElement();
            rows.ElementTrait<PositionTrait>().Set(new TVVector(0, rowsTop));
            rows.ElementTrait<SizeTrait>().Set(new TVVector(w, Math.Max(0, h - rowsTop)));
            rows.ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(Microsoft.Xna.Framework.Color.Transparent));
            box.AddChild(rows, "rows");

            var device = surface.DeviceProvider?.Invoke();
            if (device is null) return;

            var slots = Selbevex.Audio.ModMatrixMath.Slots(device.Components, device.Wires);
            foreach (var path in Selbevex.Core.ChainMath.DescendantPaths(device))
                slots.AddRange(Selbevex.Audio.ModMatrixMath.NestedSlots(path));

            // Rows that do not fit are dropped. With h = 120, rowsTop = 20 and rowHeight = 16, cap
            // is 6.
            int cap = Math.Max(0, (h - rowsTop) / rowHeight);
            int rowY = 0;
            foreach (var slot in slots)
            {
                if (Math.Abs(slot.Depth) < 0.001f) continue;
                if (rowY >= cap) break;

                // A missing or blank destination name shows as "?"; a named owner is put in front
                // of it.
                string to = slot.Destination is not null && !string.IsNullOrWhiteSpace(slot.Destination.Name)
                    ? slot.Destination.Name
                    : "?";
                if (slot.Owner is not null && !string.IsNullOrWhiteSpace(slot.Owner.Name)) to = slot.Owner.Name + " " + to;
                var text = ModuleUiSurface.Text(
                    slot.SourceLabel + " -> " + to + "  "
                        + slot.Depth.ToString("+0.00;-0.00", System.Globalization.CultureInfo.CurrentCulture),
                    surface.fontSmall, BodyText, w - surface.S(16));
                text.ElementTrait<PositionTrait>().Set(new TVVector(surface.S(8), rowY * rowHeight));
                rows.AddChild(text, $"row{rowY}");
                rowY++;
            }

            // When no row was placed, a dim placeholder is shown instead.
            if (rowY == 0)
            {
                var none = ModuleUiSurface.Text("(no active rows)", surface.fontSmall, DimText, w - surface.S(16));
                none.ElementTrait<PositionTrait>().Set(new TVVector(surface.S(8), 0));
                rows.AddChild(none, "empty");
            }
        }

        internal Color BodyText()
        {
            return surface.BodyText;
        }

        internal Color DimText()
        {
            return surface.DimText;
        }
    }

    private sealed class WhenBinding
    {
        public HashSet<Element> before = null!;

        public ChainDevice? owner;
        public string? slot;
        public bool presence;
        public UiElementSpec spec = null!;
        public List<Element> added = null!;

        /// <summary>
        /// True for elements absent from the set captured before, i.e. those added since.
        /// </summary>
        internal bool Added(Element e)
        {
            return !before.Contains(e);
        }

        /// <summary>
        /// Shows or hides every element in the added list together.
        /// </summary>
        internal void Apply()
        {
            var osc = owner is null ? null : ModuleUiMath.ResolveComponent(owner, slot!);
            // In presence mode the elements show when there is no owner or the slot resolves.
            // Otherwise they hide only when the component exists and its param, rounded, differs
            // from the rounded ShownWhenValue; 1.6 matches a value of 2.
            bool show = presence
                ? owner is null || osc is not null
                : osc is null || MathF.Round(osc.Params.GetValueOrDefault(spec.ShownWhenParam!)) == MathF.Round(spec.ShownWhenValue);
            foreach (var e in added) e.Visible = show;
        }
    }

    private sealed partial class DelayTapTimeline
    {
        public ChainDevice? device;
        public EffectDeclaration? effect;
        public bool playing;
        public Guid channel;
        public ModuleInstance? core;
        public DelaySettings shown;
        public FilledRectangleElement layer = null!;

        public ModuleUiSurface owner = null!;

        public int w, h;
        public Color grid, dim, accent, well;
        public GustUI.Theme? theme;

        /// <summary>
        /// Resolves a delay port value in three tiers: the effect's port value, then the core
        /// module's own param, then the port default of the "fx.delay2" registry entry, or 0 if
        /// that is not found.
        /// </summary>
        internal float Link(string port)
        {
            if (device is not null && effect is not null)
            {
                // While playing on a non-empty channel, a dial's live value from the audio bridge
                // is supplied when available; otherwise null is passed back for it.
                return EffectTemplate.PortValue(effect, device, port,
                    dial => playing && channel != Guid.Empty
                            && RalriTor.Audio.SongAudioBridge.TryGetLiveParamValue(channel, dial.Id, "value", out float v)
                        ? v
                        : null);
            }

            if (core is not null && core.Params.TryGetValue(port, out float live))
                return live;

            var d = ModuleRegistry.Find("fx.delay2");
            return d?.Ports.FirstOrDefault(p => p.Id == port)?.Default ?? 0f;
        }
    }
}
