/*
 * Turns authored UiElementSpec entries and chain-device controls into GustUI elements on the
 * shared Canvas. BuildElement sends each spec either to BuildConditional or to BuildElementCore,
 * which scales the authored geometry with S, makes it host-relative and dispatches on Kind to a
 * per-kind builder. Most builders record their element in the shared built list, some with a
 * Binding and with ApplyValue or Read callbacks that update the element from a value. Event wiring
 * (buttons, knob writes, add-device clicks) happens only when Interactive is set and the matching
 * host delegate is assigned. Without those, the same elements are built as passive visuals.
 */
using System;
using System.Linq;
using Selbevex.Core;
using Selbevex.Audio;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RalriTor
{
    public sealed partial class ModuleUiSurface
    {
        /// <summary>
        /// Lays out icon buttons along a card's title bar from right to left: remove, then own
        /// panel, edit and presets, each present only if its delegate is assigned. Each present
        /// button shifts the next one left by its size plus S(2), so absent buttons leave no gaps.
        /// Example, with S(n)=n and barHeight 20: buttonSize = max(14, min(18, 16)) = 16 and
        /// buttonY = 1 + (20-16)/2 = 3. With barHeight 12 the size still clamps up to 14 and
        /// buttonY becomes 1.
        /// </summary>
        private void BuildCardChrome(ChainDevice owner, FilledRectangleElement card, int w, int barHeight)
        {
            // Non-interactive surfaces get no chrome at all.
            if (!Interactive) return;
            var captured = owner;
            var buttonSize = Math.Max(S(14), Math.Min(barHeight - S(2), S(16)));
            var buttonY = 1 + Math.Max(0, (barHeight - buttonSize) / 2);
            var nextX = w - S(4) - buttonSize;
            // One fill shared by the panel, edit and presets buttons; the remove button gets its
            // own reddish fill with the same border.
            var chromeFill = new TVFillRoundedColor(new Color(38, 40, 50), 0, new Color(58, 60, 74), 1);
            if (RemoveDevice != null)
            {
                IconButton.Build(card, nextX, buttonY, buttonSize, buttonSize,
                    UIFont.Icon(UIFont.Symbol.close), new Color(206, 160, 160),
                    new TVFillRoundedColor(new Color(70, 44, 48), 0, new Color(58, 60, 74), 1), "remove",
                    "Remove " + owner.Name, () => RemoveDevice(captured));
                nextX -= buttonSize + S(2);
            }
            if (OpenDeviceUi != null)
            {
                IconButton.Build(card, nextX, buttonY, buttonSize, buttonSize,
                    UIFont.Icon(UIFont.Symbol.controls), new Color(140, 180, 230), chromeFill, "device-ui",
                    "Open " + owner.Name + "'s own panel", () => OpenDeviceUi(captured));
                nextX -= buttonSize + S(2);
            }
            if (OpenDeviceEditor != null)
            {
                IconButton.Build(card, nextX, buttonY, buttonSize, buttonSize,
                    UIFont.Icon(UIFont.Symbol.edit), new Color(190, 196, 210), chromeFill, "edit",
                    "Edit " + owner.Name + " (its own module editor)", () => OpenDeviceEditor(captured));
                nextX -= buttonSize + S(2);
            }
            if (OpenDevicePresets != null)
            {
                IconButton.Build(card, nextX, buttonY, buttonSize, buttonSize,
                    UIFont.Icon(UIFont.Symbol.presets), new Color(190, 196, 210), chromeFill, "presets",
                    "Presets for " + owner.Name, () => OpenDevicePresets(captured));
            }
        }

        /// <summary>
        /// Draws an outlined, transparent slot with a centred label at the end of a chain. When
        /// wired, releasing the mouse on it calls AddDevice with the chain index. The slot is not
        /// added to the built list.
        /// </summary>
        private void BuildAddDevice(UiElementSpec spec, int chain, int x, int y, int w, int h)
        {
            // Nothing is drawn until a root exists.
            if (root == null) return;
            var accent = Colour(spec.AccentColor, new Color(96, 102, 118));
            var slot = new FilledRectangleElement(x, y, w, h, new TVFillSolidColor(Color.Transparent), 1,
                Blend(accent, new Color(40, 44, 56), 0.5f));
            Canvas.AddChild(slot, "add-device-" + spec.Id + "-" + chain);
            var label = Text(string.IsNullOrEmpty(spec.Label) ? "+ Add device" : spec.Label, fontSmall,
                Blend(accent, new Color(120, 126, 142), 0.35f), w);
            // Centres the label vertically by treating S(14) as its line height; a slot shorter
            // than that pins it to the top.
            label.Set<PositionTrait>(new TVVector(0, Math.Max(0, (h - S(14)) / 2)));
            label.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = HorizontalAlignment.center });
            slot.AddChild(label, "label");
            // Past this point only tooltip and click are added, so a non-interactive or unwired
            // slot stays a plain visual.
            if (!Interactive || AddDevice == null) return;
            int captured = chain;
            TooltipElement.Attach(slot, "Add a device to this chain");
            slot.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => AddDevice(captured)));
        }

        /// <summary>
        /// Builds a knob and its caption on a device card from a device control. It makes a Knob
        /// spec whose ComponentSlot key combines the component's module type and its occurrence
        /// index, then asks ItemBinder for a binding. The spec and knob are recorded in built
        /// whether or not a binding exists. Value, mod-depth and commit handlers are attached only
        /// on interactive surfaces with a binding.
        /// </summary>
        private void BuildCardKnob(ChainDevice owner, DeviceControls.Control control, int x, int y, int size, FilledRectangleElement card)
        {
            var occurrence = OccurrenceOf(owner, control.Component);
            var spec = new UiElementSpec
            {
                Kind = UiElementKind.Knob,
                ComponentSlot = PresetMath.SlotKey(control.Component.ModuleTypeId, occurrence),
                ParamId = control.PortId,
                Label = control.Caption
            };
            var binding = ItemBinder?.Invoke(owner, spec);
            var knob = new KnobElement
            {
                RingColor = new Color(140, 150, 172),
                FaceColor = StaticResources.Theme.SurfacePanel,
                Value = binding != null ? Normalize(binding.Read(), binding.Desc) : 0
            };
            knob.Set<PositionTrait>(new TVVector(x, y));
            knob.Set<SizeTrait>(new TVVector(size, size));
            card.AddChild(knob, "knob-" + control.Component.Id + "-" + control.PortId);
            var titleWidth = S(50) - S(2);
            // Centres the caption under the knob but keeps it S(2) inside the card. Example, with
            // S(n)=n: titleWidth 48, knob x=0 and size 30 give 15-24 = -9, which clamps up to 2.
            // On a 200-wide card the right limit is 200-48-2 = 150.
            var titleX = Math.Clamp(x + size / 2f - titleWidth / 2f, S(2), Math.Max(S(2), card.GetSize().AsXna.X - titleWidth - S(2)));
            var title = Text(GustUI.Elements.TextElement.Ellipsise(control.Caption, titleWidth, fontSmall),
                fontSmall, new Color(140, 148, 164), titleWidth);
            title.Set<PositionTrait>(new TVVector(titleX, y + size + S(2)));
            title.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = HorizontalAlignment.center });
            card.AddChild(title, "knoblabel-" + control.Component.Id + "-" + control.PortId);
            var built = new Built { Spec = spec, Root = knob, Binding = binding, Owner = owner };
            this.built.Add(built);
            if (!Interactive || binding == null) return;
            // Mod-depth editing is offered only when a depth provider exists. Live drags go to
            // OnModDepthChanged and the finished drag to OnModDepthCommitted.
            if (ModDepthProvider != null)
            {
                knob.ModDepth = ModDepthProvider(spec, owner);
                knob.OnModDepthChanged = depth => OnModDepthChanged?.Invoke(spec, owner, depth);
                knob.OnModDepthDragCompleted = depth => OnModDepthCommitted?.Invoke(spec, owner, depth);
                built.ApplyModDepth = depth => knob.ModDepth = depth;
                TrackModValue(built, knob, binding);
            }
            // Maps the knob's normalized position back into the parameter's range: Min plus v
            // times Span. For example, Min -12 with a span of 24 at v = 0.5 writes 0.
            knob.OnValueChanged = v => binding.Write(binding.Desc.Min + v * Span(binding.Desc));
            // A finished drag triggers the host's commit, separate from the continuous writes
            // above.
            knob.OnDragCompleted = _ => CommitParam?.Invoke();
            // Keeps any ApplyValue already assigned to this entry. The shared syncing flag is
            // raised only while the knob value is set programmatically.
            built.ApplyValue ??= v =>
            {
                syncing = true;
                knob.Value = Normalize(v, binding.Desc);
                syncing = false;
            };
            AttachTypedEntry(knob, null, binding, built);
        }
        /// <summary>
        /// Returns how many components of the same module type come before the given one in the
        /// device, so two of the same type get indices 0 and 1. Example: for [Filter, Osc, Filter,
        /// Osc], the second Osc yields 1. If the component is absent, the result is the total count
        /// of that type.
        /// </summary>
        private static int OccurrenceOf(ChainDevice device, ModuleInstance component)
        {
            int index = 0;
            foreach (var candidate in device.Components)
            {
                if (candidate == component) return index;
                if (string.Equals(candidate.ModuleTypeId, component.ModuleTypeId, StringComparison.Ordinal)) index++;
            }
            return index;
        }

        /// <summary>
        /// Picks the first sub-device whose resolved target type id equals ComponentSlot (ordinal),
        /// or whose name equals it ignoring case. Returns null when there is no device or the slot
        /// is empty.
        /// </summary>
        private ChainDevice ResolveSubDevice(UiElementSpec spec)
        {
            var device = DeviceProvider?.Invoke();
            if (device == null || string.IsNullOrEmpty(spec.ComponentSlot)) return null;
            return device.SubDevices.FirstOrDefault(sub =>
                string.Equals(PresetMath.ResolveTargetTypeId(sub), spec.ComponentSlot, StringComparison.Ordinal) ||
                string.Equals(sub.Name, spec.ComponentSlot, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// A spec with a TapSource is drawn as tap levels instead. Otherwise the meters come from
        /// the named component when the slot resolves to one, or else from every declared meter of
        /// the device.
        /// </summary>
        private void BuildMeter(UiElementSpec spec, int x, int y, int w, int h)
        {
            if (!string.IsNullOrEmpty(spec.TapSource))
            {
                BuildTapLevels(spec, x, y, w, h);
                return;
            }
            // The item currently being built takes priority over the provider's device.
            var device = currentItem ?? DeviceProvider?.Invoke();
            if (device == null || root == null) return;
            var slotForMeter = ModuleUiExpand.ResolveSlot(spec.ComponentSlot, currentItem);
            var named = ModuleUiMath.ResolveComponent(device, slotForMeter);
            var meters = named != null
                ? MeterStack.Declared(named).Select(m => (Component: named, Meter: m)).ToList()
                : MeterStack.Declared(device);
            // No declared meters means no host element is created at all.
            if (meters.Count == 0) return;
            var host = new FilledRectangleElement(x, y, w, h, new TVFillSolidColor(Color.Transparent), 0);
            Canvas.AddChild(host, "meter-host-" + spec.Id);
            // One meter build per component, all drawn at the host's origin with the full height.
            foreach (var group in meters.GroupBy(g => g.Component.Id))
                this.meters.Build(host, group.First().Component, group.Select(g => g.Meter), 0, 0, h);
        }

        /// <summary>
        /// Builds the wall fill: a solid colour when there is no bottom token, otherwise a downward
        /// gradient from top to bottom.
        /// </summary>
        private TVFill BackgroundFill()
        {
            var theme = PanelTheme;
            // Layout colours replace the theme's only when Layout.BackgroundColor is set, and then
            // both ends come from Layout. An empty BackgroundColor2 in that case gives a solid
            // fill.
            var topToken = string.IsNullOrEmpty(Layout.BackgroundColor) ? theme.Background : Layout.BackgroundColor;
            var bottomToken = string.IsNullOrEmpty(Layout.BackgroundColor) ? theme.Background2 : Layout.BackgroundColor2;
            // A background colour is a theme token first — authors theme the wall like anything else —
            // and its literal becomes the fallback, keeping dark-mode hex backgrounds exactly as authored.
            uint top = TryThemeToken(topToken, out var topColor)
                ? ToRgba(topColor) : ModuleUiMath.ParseColor(topToken, 0x14141AFFu);
            if (string.IsNullOrEmpty(bottomToken)) return new TVFillSolidColor(FromRgba(top));
            // An unparseable bottom colour falls back to the top colour, giving a gradient with
            // identical ends.
            uint bottom = TryThemeToken(bottomToken, out var bottomColor)
                ? ToRgba(bottomColor) : ModuleUiMath.ParseColor(bottomToken, top);
            return new TVFillSimpleGradient(FromRgba(top), FromRgba(bottom), Direction.Down);
        }

        /// <summary>
        /// Specs tied to a ShownWhenSlot go through BuildConditional, all others are built
        /// directly.
        /// </summary>
        private void BuildElement(UiElementSpec spec)
        {
            if (string.IsNullOrEmpty(spec.ShownWhenSlot)) { BuildElementCore(spec); return; }
            BuildConditional(spec);
        }

        private void BuildElementCore(UiElementSpec spec)
        {
            // Authored geometry is canvas-relative; the Canvas sits at the host's origin,
            // so subtract it back out here.
            int x = S(spec.X) - hostOriginX;
            int y = S(spec.Y) - hostOriginY;
            // Width and height never drop below one pixel, even for zero or negative authored
            // sizes.
            int w = Math.Max(1, S(spec.Width));
            int h = Math.Max(1, S(spec.Height));
            // Any kind without its own case, including Knob itself, falls through to BuildKnob.
            switch (spec.Kind)
            {
                case UiElementKind.Panel: BuildPanel(spec, x, y, w, h); break;
                case UiElementKind.Meter: BuildMeter(spec, x, y, w, h); break;
                case UiElementKind.DeviceCard: BuildDeviceCard(spec, x, y, w, h); break;
                case UiElementKind.SpectrumAnalyser: BuildSpectrumAnalyser(spec, x, y, w, h); break;
                case UiElementKind.BandSplits: BuildBandSplits(spec, x, y, w, h); break;
                case UiElementKind.TransferCurve: BuildTransferCurve(spec, x, y, w, h); break;
                case UiElementKind.GainTrace: BuildGainTrace(spec, x, y, w, h); break;
                case UiElementKind.EqCurve: BuildEqCurve(spec, x, y, w, h); break;
                case UiElementKind.LfoEditor: BuildLfoEditor(spec, x, y, w, h); break;
                case UiElementKind.DelayTaps: BuildDelayTaps(spec, x, y, w, h); break;
                case UiElementKind.ChorusVoices: BuildChorusVoices(spec, x, y, w, h); break;
                case UiElementKind.SweepNotches: BuildSweepNotches(spec, x, y, w, h); break;
                case UiElementKind.LevelBars: BuildLevelBars(spec, x, y, w, h); break;
                case UiElementKind.Loudness: BuildLoudness(spec, x, y, w, h); break;
                case UiElementKind.StereoField: BuildStereoField(spec, x, y, w, h); break;
                case UiElementKind.HaasLanes: BuildHaasLanes(spec, x, y, w, h); break;
                case UiElementKind.ChannelMatrix: BuildChannelMatrix(spec, x, y, w, h); break;
                case UiElementKind.WavePreview: BuildWavePreview(spec, x, y, w, h); break;
                case UiElementKind.SpectrumPreview: BuildSpectrumPreview(spec, x, y, w, h); break;
                case UiElementKind.StepGrid: BuildStepGrid(spec, x, y, w, h); break;
                case UiElementKind.Oscilloscope: BuildOscilloscope(spec, x, y, w, h); break;
                case UiElementKind.MotionCurve: BuildMotionCurve(spec, x, y, w, h); break;
                // Mod sources are drawn by a host callback that receives only the canvas and
                // rectangle, not the spec. If no callback is set, nothing is built.
                case UiElementKind.ModSources: BuildModSources?.Invoke(Canvas, x, y, w, h); break;
                case UiElementKind.DeviceChain: BuildDeviceChain(spec, x, y, w, h); break;
                case UiElementKind.Label: BuildLabel(spec, x, y, w, h); break;
                case UiElementKind.Image: BuildImage(spec, x, y, w, h); break;
                case UiElementKind.GroupToggle: BuildGroupToggle(spec, x, y, w, h); break;
                case UiElementKind.Slider: BuildSlider(spec, x, y, w, h); break;
                case UiElementKind.Toggle: BuildToggle(spec, x, y, w, h); break;
                case UiElementKind.Selector: BuildSelector(spec, x, y, w, h); break;
                case UiElementKind.WavetableDisplay: BuildWavetableDisplay(spec, x, y, w, h); break;
                case UiElementKind.TableDesigner: BuildTableDesigner(spec, x, y, w, h); break;
                case UiElementKind.Envelope: BuildEnvelopeGraph(spec, x, y, w, h); break;
                case UiElementKind.Decayer: BuildDecayGraph(spec, x, y, w, h); break;
                case UiElementKind.XYPad: BuildXYPad(spec, x, y, w, h); break;
                case UiElementKind.ModMatrixList: BuildModMatrixList(spec, x, y, w, h); break;
                case UiElementKind.SamplePicker: BuildSamplePicker(spec, x, y, w, h); break;
                case UiElementKind.SampleName: BuildSampleName(spec, x, y, w, h); break;
                case UiElementKind.PackPicker: BuildPackPicker(spec, x, y, w, h); break;
                case UiElementKind.PackItemName: BuildPackItemName(spec, x, y, w, h); break;
                default: BuildKnob(spec, x, y, w, h); break;
            }
        }

        /// <summary>
        /// Draws a rounded panel whose border is the accent blended 62% toward the fill. It adds an
        /// optional tooltip, optional artwork and an optional corner title, and registers the panel
        /// in built without a binding.
        /// </summary>
        private void BuildPanel(UiElementSpec spec, int x, int y, int w, int h)
        {
            var fill = Colour(spec.FillColor, DefaultPanelFill);
            var accent = Colour(spec.AccentColor, DefaultAccent);
            var panel = new FilledRectangleElement();
            panel.ElementTrait<PositionTrait>().Set(new TVVector(x, y));
            panel.ElementTrait<SizeTrait>().Set(new TVVector(w, h));
            panel.ElementTrait<BackgroundFillTrait>().Set(new TVFillRoundedColor(fill, 0, Blend(accent, fill, 0.62f), 1));
            Canvas.AddChild(panel, "panel-" + spec.Id);
            if (!string.IsNullOrWhiteSpace(spec.Tooltip)) TooltipElement.Attach(panel, spec.Tooltip);
            var art = RalriTor.Data.ImageAssetLibrary.Texture(spec.ImageAssetId);
            if (art != null)
                panel.AddChild(new ImageElement(art, 1, 1, Math.Max(1, w - 2), Math.Max(1, h - 2), ImageScaleMode.AspectFit), "art");
            if (!string.IsNullOrEmpty(spec.Label))
            {
                // The small module tab inside the panel's corner: a short accent rule with the
                // title resting on it, so the label reads as tabbed onto the panel rather than a separate row.
                var rule = new FilledRectangleElement(S(10), S(10), Math.Max(2, S(3)), Math.Max(4, S(13)),
                    new TVFillSolidColor(accent));
                panel.AddChild(rule, "rule");
                // The title is S(20) narrower than the panel so it fits beside the rule.
                var title = Text(Lettered(spec.Label), fontSmall, accent, w - S(20));
                title.ElementTrait<PositionTrait>().Set(new TVVector(S(18), S(6)));
                panel.AddChild(title, "title");
            }
            built.Add(new Built { Spec = spec, Root = panel });
        }

        /// <summary>
        /// Shows either a bound value, formatted through the binding, or the lettered static label.
        /// It uses the author's font when TextSize is positive and fontBody otherwise.
        /// </summary>
        private void BuildLabel(UiElementSpec spec, int x, int y, int w, int h)
        {
            var font = spec.TextSize > 0 ? AuthorFont(spec) : fontBody;
            var binding = Bind(spec);
            // The colour is passed as a function rather than a fixed value, so it is worked out
            // again from the accent or BodyText each time it is read.
            var label = Text(binding != null ? binding.Format(binding.Read()) : Lettered(spec.Label), font,
                () => Colour(spec.AccentColor, BodyText), w);
            label.WordWrap = true;
            label.ElementTrait<PositionTrait>().Set(new TVVector(x, y));
            label.ElementTrait<SizeTrait>().Set(new TVVector(w, h));
            Canvas.AddChild(label, "label-" + spec.Id);
            var built = new Built { Spec = spec, Root = label };
            // Bound labels register Read and an ApplyValue that rewrites the text with the
            // binding's format. Unbound ones are recorded for layout only.
            if (binding != null)
            {
                built.Binding = binding;
                built.Read = binding.Read;
                built.ApplyValue = v => label.ElementTrait<TextTrait>().Set(new TVText(binding.Format(v)));
            }
            this.built.Add(built);
        }

        /// <summary>
        /// Shows the image asset when its texture resolves. Otherwise it draws a bordered
        /// placeholder with a centred "image" hint. Both cases use the same child name and are
        /// recorded in built.
        /// </summary>
        private void BuildImage(UiElementSpec spec, int x, int y, int w, int h)
        {
            var texture = RalriTor.Data.ImageAssetLibrary.Texture(spec.ImageAssetId);
            if (texture != null)
            {
                var image = new ImageElement(texture, x, y, w, h);
                Canvas.AddChild(image, "image-" + spec.Id);
                built.Add(new Built { Spec = spec, Root = image });
                return;
            }
            var placeholder = new FilledRectangleElement(x, y, w, h, new TVFillSolidColor(new Color(0, 0, 0, 60)), 1,
                new Color(90, 90, 110));
            Canvas.AddChild(placeholder, "image-" + spec.Id);
            var text = Text("image", fontSmall, () => DimText, w);
            // The hint sits roughly at mid-height, offset upward by S(9), and at the top for very
            // short boxes.
            text.ElementTrait<PositionTrait>().Set(new TVVector(0, Math.Max(0, h / 2 - S(9))));
            text.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.center });
            placeholder.AddChild(text, "hint");
            built.Add(new Built { Spec = spec, Root = placeholder });
        }
    }
}
