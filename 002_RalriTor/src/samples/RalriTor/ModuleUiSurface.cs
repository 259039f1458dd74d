/*
 * Builds each kind of authored control on the module surface: pack pickers, pack-item names,
 * sliders, toggles, wavetable displays, table designers and envelope graphs. Every builder creates
 * a per-control state object that points back to this surface, then places a root element on
 * Canvas (or on root for chip-style toggles). It fills the state fields, and only then calls the
 * state's Refresh or Paint to draw the first frame. Handlers are attached only when Interactive
 * allows it. The builder ends by appending a Built row whose delegates (Read, ApplyValue,
 * ApplyLive, ApplyMulti, ApplyLiveDirect) let the surface re-read or push values to that control
 * later.
 */
using Selbevex.Audio;
using Selbevex.Core;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace RalriTor
{
    /// <summary>
    /// Runtime renderer for a module's authored controls: realises each UiElementSpec
    /// as GustUI elements on a module card and registers a Built row per control so
    /// it can be re-read and re-applied live.
    /// </summary>
    public sealed partial class ModuleUiSurface
    {
        /// <summary>
        /// A pack picker is a transparent card holding a rounded box with a centred caption, plus
        /// the value band that FinishControl adds below it. It is not bound to a port, so its Built
        /// row carries only ApplyMulti, and Refresh both draws the first caption and serves later
        /// updates.
        /// </summary>
        private void BuildPackPicker(UiElementSpec spec, int x, int y, int w, int h)
        {
            var state = new PackPickerState();
            state.surface = this;
            state.spec = spec;
            // The returned control height sizes the box, while the value band's top and height are
            // handed to FinishControl for the label underneath.
            var (controlHeight, valueBandTop, valueBandHeight) = Rows(state.spec, h);
            var card = new FilledRectangleElement();
            card.ElementTrait<PositionTrait>().Set(new TVVector(x, y));
            card.ElementTrait<SizeTrait>().Set(new TVVector(w, h));
            card.ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(Color.Transparent));
            Canvas.AddChild(card, "packpicker-" + state.spec.Id.ToString());
            Color accent = Colour(state.spec.AccentColor, DefaultAccent);
            state.face = Colour(state.spec.FillColor, DefaultPanelFill);
            // The upper cap is applied first and the S(14f) floor last, so a control area shorter
            // than the floor still gets a box of floor height. For example, with controlHeight 40
            // and a cap of 26, boxHeight is 26 and boxTop is (40-26)/2 = 7.
            int boxHeight = Math.Max(S(14f), Math.Min(controlHeight, S(26f)));
            // Clamped at zero so that a box taller than the control area starts at the card's top
            // edge instead of above it.
            int boxTop = Math.Max(0, (controlHeight - boxHeight) / 2);
            state.box = new FilledRectangleElement(0, boxTop, w, boxHeight,
                new TVFillRoundedColor(state.face, Math.Max(2, S(4f)), Blend(accent, state.face, 0.5f), 1), 1, accent);
            card.AddChild(state.box, "box");
            // The colour is passed as a delegate, so the state can change the caption colour
            // without rebuilding the element. The width leaves S(4f) on each side, matching the x
            // offset set on the next line.
            state.caption = Text("", fontSmall, new Func<Color>(state.CaptionColour), w - S(8f));
            state.caption.ElementTrait<PositionTrait>().Set(new TVVector(S(4f), Math.Max(0, (boxHeight - S(15f)) / 2)));
            state.caption.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
            state.box.AddChild(state.caption, "caption");
            // The binding argument is null because the picker has no port. An empty or null
            // authored label falls back to "Pack item".
            state.valueLabel = FinishControl(state.spec, card, w, valueBandTop, valueBandHeight,
                string.IsNullOrEmpty(state.spec.Label) ? "Pack item" : state.spec.Label, accent, null);
            state.Refresh();
            // Press and release are wired only when the surface is interactive and a pick callback
            // exists; without a callback the box is made inert.
            if (Interactive && OnPickPack != null)
            {
                state.box.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(state.OnPress));
                state.box.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(state.OnRelease));
                TooltipElement.Attach(state.box, "Choose the pack item (opens the content pack browser)");
            }
            else
            {
                MakeInert(state.box);
            }
            built.Add(new Built { Spec = state.spec, Root = card, ApplyMulti = state.Refresh });
        }

        /// <summary>
        /// The name display is a bare text element with no card, so the label itself is the Built
        /// root. The authored font is used only when TextSize is positive; otherwise fontBody is
        /// used.
        /// </summary>
        private void BuildPackItemName(UiElementSpec spec, int x, int y, int w, int h)
        {
            var state = new PackItemNameState();
            state.spec = spec;
            state.surface = this;
            TVFont font = state.spec.TextSize > 0f ? AuthorFont(state.spec) : fontBody;
            state.label = Text("", font, new Func<Color>(state.LabelColour), w);
            state.label.ElementTrait<PositionTrait>().Set(new TVVector(x, y));
            state.label.ElementTrait<SizeTrait>().Set(new TVVector(w, h));
            Canvas.AddChild(state.label, "packitemname-" + state.spec.Id.ToString());
            state.Refresh();
            built.Add(new Built { Spec = state.spec, Root = state.label, ApplyMulti = state.Refresh });
        }

        private void BuildSlider(UiElementSpec spec, int x, int y, int w, int h)
        {
            var state = new SliderState();
            state.surface = this;
            // Bind can return null, in which case desc is null too and CaptionFor receives no
            // descriptor.
            state.binding = Bind(spec);
            PortDescriptor desc = state.binding?.Desc;
            var (controlHeight, valueBandTop, valueBandHeight) = Rows(spec, h);
            var card = new FilledRectangleElement();
            card.ElementTrait<PositionTrait>().Set(new TVVector(x, y));
            card.ElementTrait<SizeTrait>().Set(new TVVector(w, h));
            card.ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(Color.Transparent));
            Canvas.AddChild(card, "slider-" + spec.Id.ToString());
            Color accent = Colour(spec.AccentColor, DefaultAccent);
            state.slider = new SliderElement
            {
                Skin = Skin,
                Bipolar = spec.Bipolar,
                TrackThickness = Math.Max(2, S(5f)),
                ThumbDiameter = Math.Max(6, Math.Min(S(16f), controlHeight)),
                FillColor = accent,
                TrackColor = Colour(spec.FillColor, DefaultTrack),
                LiveColor = LiveAccent
            };
            // A vertical slider fills the whole control area. A horizontal one is offset by
            // (controlHeight - S(16f)) / 2, the same S(16f) that caps the thumb diameter, and its
            // height never exceeds controlHeight.
            if (spec.Vertical)
            {
                state.slider.Vertical = true;
                state.slider.ElementTrait<PositionTrait>().Set(new TVVector(0f, 0f));
                state.slider.ElementTrait<SizeTrait>().Set(new TVVector(w, controlHeight));
            }
            else
            {
                state.slider.ElementTrait<PositionTrait>().Set(new TVVector(0f, Math.Max(0, (controlHeight - S(16f)) / 2)));
                state.slider.ElementTrait<SizeTrait>().Set(new TVVector(w, Math.Min(controlHeight, S(NotchTopDb))));
            }
            card.AddChild(state.slider, "slider");
            // A non-interactive slider is still built and still shows the bound value; it just
            // takes no input.
            if (!Interactive)
                MakeInert(state.slider);
            string caption = CaptionFor(spec, desc);
            state.valueLabel = FinishControl(spec, card, w, valueBandTop, valueBandHeight, caption, accent, state.binding);
            var entry = new Built { Spec = spec, Root = card, Binding = state.binding };
            // In the bound path, SliderSpanState keeps the descriptor's Span next to the state, so
            // value-change callbacks can map the normalized slider position back to port values.
            if (state.binding != null)
            {
                var drag = new SliderSpanState();
                drag.state = state;
                drag.span = Span(drag.state.binding.Desc);
                // Normalize converts the port reading into the slider's own scale using the
                // descriptor, so the thumb starts at the current value.
                drag.state.slider.Value = Normalize(drag.state.binding.Read(), drag.state.binding.Desc);
                if (Interactive)
                {
                    drag.state.slider.OnValueChanged = drag.OnValueChanged;
                    drag.state.slider.OnDragCompleted = drag.state.OnDragCompleted;
                    TooltipElement.Attach(drag.state.slider, Hint(spec, caption + " (double-click to type a value)"));
                }
                // These delegates let the surface poll the port and push stored or live values
                // back into this slider after it is built.
                entry.Read = drag.state.binding.Read;
                entry.ApplyValue = drag.state.ApplyValue;
                entry.ApplyLive = drag.state.ApplyLive;
                // Typed entry is attached after the Built delegates are set, because it receives
                // the entry itself.
                if (Interactive)
                    AttachTypedEntry(drag.state.slider, drag.state.valueLabel, drag.state.binding, entry);
            }
            else
            {
                // Unbound sliders rest at 0.6, and their Built row has no Read or Apply delegates,
                // so nothing moves them afterwards.
                state.slider.Value = 0.6f;
            }
            built.Add(entry);
        }

        private void BuildToggle(UiElementSpec spec, int x, int y, int w, int h)
        {
            var state = new ToggleState();
            state.surface = this;
            // A compact Switch is turned into a Chip. Every style except Switch is handed to
            // BuildToggleFace before Bind runs here, so each toggle binds only once.
            ToggleStyle style = spec.ToggleStyle == ToggleStyle.Switch && spec.Compact ? ToggleStyle.Chip : spec.ToggleStyle;
            if (style != ToggleStyle.Switch)
            {
                BuildToggleFace(spec, style, x, y, w, h);
                return;
            }
            state.binding = Bind(spec);
            PortDescriptor desc = state.binding?.Desc;
            var (controlHeight, valueBandTop, valueBandHeight) = Rows(spec, h);
            var card = new FilledRectangleElement();
            card.ElementTrait<PositionTrait>().Set(new TVVector(x, y));
            card.ElementTrait<SizeTrait>().Set(new TVVector(w, h));
            card.ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(Color.Transparent));
            Canvas.AddChild(card, "toggle-" + spec.Id.ToString());
            Color accent = Colour(spec.AccentColor, DefaultAccent);
            int switchHeight = Math.Max(8, Math.Min(controlHeight, S(NotchTopDb)));
            // The switch is at least twice as wide as it is tall. For example, with switchHeight
            // 12, w 30 and a cap of 44, the width is Max(24, Min(30, 44)) = 30, and it is centred
            // horizontally on the next lines.
            int switchWidth = Math.Max(switchHeight * 2, Math.Min(w, S(44f)));
            state.toggle = new ToggleSwitchElement { Skin = Skin, OnColor = accent, OffColor = Colour(spec.FillColor, DefaultTrack) };
            state.toggle.ElementTrait<PositionTrait>().Set(new TVVector((w - switchWidth) / 2f, Math.Max(0, (controlHeight - switchHeight) / 2)));
            state.toggle.ElementTrait<SizeTrait>().Set(new TVVector(switchWidth, switchHeight));
            card.AddChild(state.toggle, "toggle");
            if (!Interactive)
                MakeInert(state.toggle);
            string caption = CaptionFor(spec, desc);
            state.valueLabel = FinishControl(spec, card, w, valueBandTop, valueBandHeight, caption, accent, state.binding);
            var entry = new Built { Spec = spec, Root = card, Binding = state.binding };
            if (state.binding != null)
            {
                // A reading at or above the descriptor's Midpoint shows as on, so a value exactly
                // at the midpoint counts as on.
                state.toggle.Value = state.binding.Read() >= Midpoint(state.binding.Desc);
                if (Interactive)
                {
                    state.toggle.OnValueChanged = state.OnValueChanged;
                    state.toggle.OnDragCompleted = state.OnDragCompleted;
                    TooltipElement.Attach(state.toggle, Hint(spec, caption + " (click to toggle)"));
                }
                entry.Read = state.binding.Read;
                entry.ApplyValue = state.ApplyValue;
                // Live values are ignored, so only ApplyValue changes the switch after it is
                // built.
                entry.ApplyLive = IgnoreLiveValue;
            }
            built.Add(entry);
        }

        /// <summary>
        /// Chip, Check and Symbol faces are built through StateChip on root rather than Canvas.
        /// Paint applies the on or off look, and only a mouse release flips the bound value.
        /// </summary>
        private void BuildToggleFace(UiElementSpec spec, ToggleStyle style, int x, int y, int w, int h)
        {
            var state = new ToggleFaceState();
            state.style = style;
            state.surface = this;
            state.binding = Bind(spec);
            state.onFill = Colour(spec.AccentColor, StateChip.MuteOn);
            // An empty FillColor takes StateChip.OffFill directly; otherwise the authored colour
            // is parsed with that same fallback.
            state.offFill = string.IsNullOrEmpty(spec.FillColor) ? StateChip.OffFill : Colour(spec.FillColor, StateChip.OffFill);
            state.offFace = spec.Label ?? "";
            // With no OnLabel, the face shows the same text in both states.
            state.onFace = string.IsNullOrEmpty(spec.OnLabel) ? state.offFace : spec.OnLabel;
            TVFont font;
            if (state.style != ToggleStyle.Symbol)
            {
                font = fontSmall;
            }
            else
            {
                font = new TVFont();
                font.Family = StaticResources.Theme.SymbolFont.Family;
                // The symbol size is the authored TextSize times Scale (or fontSmall's size if
                // unset), capped at 62% of the height and floored at 7. For example, with h 20 and
                // TextSize 10 at Scale 2, Min(20, 12.4) gives 12.4.
                font.Size = Math.Max(7f, Math.Min(spec.TextSize > 0f ? spec.TextSize * Scale : fontSmall.Size, h * 0.62f));
                font.Border = 0;
            }
            // Check faces get no text because their state is shown by the mark. The last argument
            // uses the port caption when bound and the plain authored label otherwise.
            var chip = StateChip.Build(root, x, y, w, h, state.style == ToggleStyle.Check ? "" : state.offFace, font,
                "toggle-" + spec.Id.ToString(), state.binding != null ? CaptionFor(spec, state.binding.Desc) : spec.Label);
            state.box = chip.Item1;
            state.label = chip.Item2;
            state.mark = null;
            if (state.style == ToggleStyle.Check)
            {
                // The inset is a quarter of the smaller side, with S(2f) as its floor, and the
                // mark's sides are clamped to at least 1. For example, with w 24 and h 16 the
                // inset is 4, giving a 16 by 8 mark.
                int inset = Math.Max(S(2f), Math.Min(w, h) / 4);
                state.mark = new FilledRectangleElement(inset, inset, Math.Max(1, w - inset * 2), Math.Max(1, h - inset * 2),
                    new TVFillSolidColor(state.onFill), 0, null);
                state.box.AddChild(state.mark, "mark");
            }
            // An unbound face is painted in its off state.
            state.Paint(state.binding != null && state.binding.Read() >= Midpoint(state.binding.Desc));
            var entry = new Built { Spec = spec, Root = state.box, Binding = state.binding };
            // The authored tooltip is attached even when the surface is not interactive, but the
            // click handler needs both a binding and interactivity.
            if (!string.IsNullOrWhiteSpace(spec.Tooltip))
                TooltipElement.Attach(state.box, spec.Tooltip);
            if (state.binding != null && Interactive)
                state.box.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(state.OnRelease));
            if (state.binding != null)
            {
                entry.Read = state.binding.Read;
                entry.ApplyValue = state.ApplyValue;
                // Live values are discarded for faces, as they are for switches.
                entry.ApplyLive = _ => { };
            }
            built.Add(entry);
        }

        /// <summary>
        /// The wavetable display is a card whose fill and border come from state delegates. It
        /// holds CardInset plain stack curves and one accent curve on top of them, with all drawing
        /// deferred to the state's Refresh, ApplyLiveDirect and ApplyMulti.
        /// </summary>
        private void BuildWavetableDisplay(UiElementSpec spec, int x, int y, int w, int h)
        {
            var state = new WavetableDisplayState();
            state.spec = spec;
            state.surface = this;
            state.w = w;
            state.h = h;
            state.accent = Colour(state.spec.AccentColor, DefaultAccent);
            var card = new FilledRectangleElement();
            card.ElementTrait<PositionTrait>().Set(new TVVector(x, y));
            card.ElementTrait<SizeTrait>().Set(new TVVector(state.w, state.h));
            card.ElementTrait<BackgroundFillTrait>().Set(
                new TVFillRoundedColor(new Func<Color>(state.FaceColor), 0, new Func<Color>(state.AccentColor), 1));
            Canvas.AddChild(card, "wtdisplay-" + state.spec.Id.ToString());
            state.stackLayers = new List<GlowCurveElement>();
            for (int i = 0; i < CardInset; i++)
            {
                // The blend weight for each layer is 0.82 - 0.42 * i / 9, so it falls from 0.82 at
                // layer 0 by about 0.047 per layer; layer 9 would get 0.40.
                float depth = i / 9f;
                var layer = new GlowCurveElement
                {
                    LineColor = Blend(state.accent, new Color(18, 20, 26), 0.82f - depth * 0.42f),
                    FillColor = Color.Transparent,
                    ShowFill = false,
                    Glow = false,
                    Thickness = Math.Max(1, S(1f))
                };
                layer.ElementTrait<PositionTrait>().Set(new TVVector(0f, 0f));
                layer.ElementTrait<SizeTrait>().Set(new TVVector(state.w, state.h));
                card.AddChild(layer, "stack-" + i.ToString());
                state.stackLayers.Add(layer);
            }
            state.curve = new GlowCurveElement { LineColor = state.accent, FillColor = state.accent, Glow = false, Thickness = Math.Max(1, S(1f)) };
            state.curve.ElementTrait<PositionTrait>().Set(new TVVector(0f, 0f));
            state.curve.ElementTrait<SizeTrait>().Set(new TVVector(state.w, state.h));
            card.AddChild(state.curve, "curve");
            // These fields start out empty, or as NaN and negative sentinels. Because NaN never
            // compares equal to any float, no equality test against the NaN fields can match until
            // Refresh stores real values.
            state.extractionCache = null;
            // Each display gets its own lock object, which is not shared with any other control.
            state.designGate = new object();
            state.designKey = "";
            state.designRunning = "";
            state.designFrames = null;
            state.stackFrames = null;
            state.lastPosition = float.NaN;
            state.lastImported = null;
            state.lastTable = -1;
            state.lastSource = -2;
            state.lastMode = -1;
            state.lastWarp = -1;
            state.lastWarpAmount = float.NaN;
            state.lastMorph = -1;
            state.lastMorphAmount = float.NaN;
            state.lastDesigned = false;
            state.tick = 0;
            state.lastDesignKey = "\0";
            state.resolvedFor = null;
            state.resolved = null;
            // The first Refresh is called with true, and only after every cache and sentinel field
            // above has been assigned.
            state.Refresh(true);
            var entry = new Built { Spec = state.spec, Root = card };
            entry.ApplyLiveDirect = state.ApplyLiveDirect;
            entry.ApplyMulti = state.ApplyMulti;
            built.Add(entry);
        }

        /// <summary>
        /// The table designer needs a device from DeviceProvider and a component resolved from the
        /// spec's slot. If either is missing, or root is null, it returns before adding anything,
        /// so no Built row exists for that spec.
        /// </summary>
        private void BuildTableDesigner(UiElementSpec spec, int x, int y, int w, int h)
        {
            var state = new TableDesignerState();
            state.surface = this;
            ChainDevice device = DeviceProvider?.Invoke();
            state.osc = device == null ? null : ModuleUiMath.ResolveComponent(device, spec.ComponentSlot);
            if (state.osc == null || root == null)
                return;
            state.accent = Colour(spec.AccentColor, DefaultAccent);
            var titleColour = new Color(214, 219, 230);
            var card = new FilledRectangleElement(x, y, w, h,
                new TVFillSolidColor(Colour(spec.FillColor, new Color(20, 22, 29))), 1,
                Blend(state.accent, new Color(48, 52, 64), 0.5f));
            Canvas.AddChild(card, "table-designer-" + spec.Id.ToString());
            int pad = S(5f);
            int rowHeight = TextRowHeight(fontSmall);
            // The title width is the card width less padding on both sides, floored at
            // S(NotchLowHz).
            state.inner = Math.Max(S(NotchLowHz), w - pad * 2);
            state.title = Text("", fontSmall, titleColour, state.inner);
            // The title is centred vertically using the height of one small-font text row.
            state.title.ElementTrait<PositionTrait>().Set(new TVVector(pad, (h - rowHeight) / 2));
            card.AddChild(state.title, "title");
            state.tipText = "";
            // Hovering the card calls OnEnter, which can show tipText, and leaving hides any open
            // tooltip.
            card.AddTrait<OnEnterTrait>().Set(new TVEvent<ClickEventArgs>(state.OnEnter));
            card.AddTrait<OnExitTrait>().Set(new TVEvent<ClickEventArgs>(_ => TooltipElement.Hide()));
            // shown starts as "\0" so that the first Refresh sees a value different from the text
            // it builds.
            state.shown = "\0";
            state.Refresh();
            // Press handling is added only on interactive surfaces; the title still refreshes
            // through ApplyMulti and ApplyLiveDirect either way.
            if (Interactive)
                Press(card, state.OnPress);
            var entry = new Built { Spec = spec, Root = card };
            state.polls = 0;
            entry.ApplyLiveDirect = state.ApplyLiveDirect;
            entry.ApplyMulti = state.Refresh;
            built.Add(entry);
        }

        /// <summary>
        /// The envelope graph is a card with delegate-driven fill and border and a single curve.
        /// ampEnvId is cleared before the first Refresh, and the Built row exposes Refresh for
        /// multi updates and ApplyLiveDirect for live ones.
        /// </summary>
        private void BuildEnvelopeGraph(UiElementSpec spec, int x, int y, int w, int h)
        {
            var state = new EnvelopeGraphState();
            state.spec = spec;
            state.surface = this;
            state.h = h;
            state.w = w;
            state.accent = Colour(state.spec.AccentColor, DefaultAccent);
            var card = new FilledRectangleElement();
            card.ElementTrait<PositionTrait>().Set(new TVVector(x, y));
            card.ElementTrait<SizeTrait>().Set(new TVVector(state.w, state.h));
            card.ElementTrait<BackgroundFillTrait>().Set(
                new TVFillRoundedColor(new Func<Color>(state.Fill), 0, new Func<Color>(state.Accent), 1));
            Canvas.AddChild(card, "envgraph-" + state.spec.Id.ToString());
            state.curve = new GlowCurveElement { LineColor = state.accent, FillColor = state.accent, Thickness = Math.Max(1, S(2f)) };
            state.curve.ElementTrait<PositionTrait>().Set(new TVVector(0f, 0f));
            state.curve.ElementTrait<SizeTrait>().Set(new TVVector(state.w, state.h));
            card.AddChild(state.curve, "curve");
            state.ampEnvId = null;
            state.Refresh();
            built.Add(new Built { Spec = state.spec, Root = card, ApplyMulti = state.Refresh, ApplyLiveDirect = state.ApplyLiveDirect });
        }
    }
}
