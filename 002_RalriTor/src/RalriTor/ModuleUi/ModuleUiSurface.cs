using System;
using System.Collections.Generic;
using RalriTor.Data;
using Selbevex.Audio;
using Selbevex.Core;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor
{
    public sealed partial class ModuleUiSurface
    {
        /// <summary>A group toggle's button: a small tab in the group's own colours; clicking it
        /// shows/hides the group's surface (the host owns <see cref="Hidden"/>).</summary>
        private void BuildGroupToggle(UiElementSpec spec, int x, int y, int w, int h)
        {
            var accent = Colour(spec.AccentColor, DefaultAccent);
            var idleFill = new Color(0, 0, 0, 90);
            // The initial fill comes from the current Hidden state; the press handler later
            // rebuilds the whole surface, so this value is not kept in step by hand.
            bool active = ModuleUiMath.IsToggleActive(spec, Hidden!);

            // Solid, not rounded: a flat body keeps the fill an even tint.
            var button = new FilledRectangleElement();
            button.ElementTrait<PositionTrait>().Set(new TVVector(x, y));
            button.ElementTrait<SizeTrait>().Set(new TVVector(w, h));
            // The child name carries the spec id so each toggle's node stays distinct on the
            // shared canvas.
            Canvas.AddChild(button, $"grouptoggle-{spec.Id}");

            // Centred vertically in the cell.
            var caption = Text(string.IsNullOrEmpty(spec.Label) ? spec.TargetGroupId : spec.Label,
                spec.TextSize > 0 ? AuthorFont(spec) : fontSmall, () => ModuleUiMath.IsToggleActive(spec, Hidden!) ? new Color(255, 255, 255, 235) : new Color(190, 190, 210, 235), w);
            caption.ElementTrait<PositionTrait>().Set(new TVVector(0, Math.Max(0, (h - S(16f)) / 2)));
            caption.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = GustUI.TraitValues.HorizontalAlignment.Center });
            button.AddChild(caption, "caption");

            void Apply(bool on)
            {
                // The accent reads "on", the dark idle fill "off".
                button.ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(on ? accent : idleFill));
            }
            Apply(active);

            if (Interactive)
            {
                button.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ =>
                {
                    if (spec.Exclusive)
                        ModuleUiMath.ShowExclusive(spec.TargetGroupId ?? "", Hidden!);    // only one page at a time
                    else
                    {
                        // Click to show/hide the group; SHIFT-click to toggle it together with the groups
                        // sharing its surface.
                        if (Microsoft.Xna.Framework.Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftShift))
                            ModuleUiMath.ToggleTogether(spec.TargetGroupId ?? "", spec, modules ?? System.Linq.Enumerable.Empty<UiElementSpec>(), Hidden!);
                        else
                            ModuleUiMath.ToggleGroup(spec.TargetGroupId ?? "", spec, modules ?? System.Linq.Enumerable.Empty<UiElementSpec>(), Hidden!);
                    }
                    // The generation bumps before Rebuild, so the new controls see the group
                    // change; listeners hear of it only after the rebuild has finished.
                    generation++;
                    Rebuild(); OnGroupsChanged?.Invoke();
                }));
                // On release the fill is re-read from Hidden rather than flipped, so it matches
                // whatever the press handler decided, including exclusive and SHIFT toggles.
                button.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
                    Apply(ModuleUiMath.IsToggleActive(spec, Hidden!))));
                TooltipElement.Attach(button, spec.Exclusive ? $"Show the \"{spec.TargetGroupId}\" page"
                                                             : $"Show/hide \"{spec.TargetGroupId}\"");
            }
            // ApplyActive is kept so the host can relight this tab when groups change from
            // elsewhere.
            built.Add(new Built { Spec = spec, Root = button, ApplyActive = Apply });
        }

        // ----- builders: map a spec element onto the GustUI controls, fitted to its bounds -----

        /// <summary>The rows of a control's box: the control body on top, then the title row (when
        /// <see cref="UiElementSpec.ShowLabel"/>) and the value row (when <see cref="UiElementSpec.ShowValue"/>).
        /// Returns the body height and where the title and value rows start.</summary>
        private (int controlH, int labelY, int valueY) Rows(UiElementSpec spec, int h)
        {
            int labelH = spec.ShowLabel ? TextRowHeight(fontSmall) : 0;
            int valueH = spec.ShowValue ? TextRowHeight(fontBody) : 0;
            // The body is floored at S(10), so for a small h the three rows can run past the box.
            // Example: with h = 60, a 15 px title row and an 18 px value row, controlH = 27,
            // labelY = 27 and valueY = 42.
            int controlH = Math.Max(S(10f), h - labelH - valueH);
            return (controlH, controlH, controlH + labelH);
        }

        /// <summary>Height (px) of ONE line of <paramref name="font"/> — SDF fonts measure taller than their
        /// nominal point size, and a rect at the nominal height clips the glyph ascenders/descenders.
        /// Measured once per (family, size) and cached; the +1 absorbs the SDF edge padding.</summary>
        private static int TextRowHeight(TVFont font)
        {
            // The cache key is family plus size, so two fonts that share both share one height.
            var key = font.Family + "/" + font.Size;
            if (RowHeights.TryGetValue(key, out int cached)) return cached;
            // "Xg" spans both a capital's ascender and a descender.
            int result = 14;
            try
            {
                float measured = StaticResources.FontManager.MeasureSdfText(font, "Xg").Y;
                // Example: a measured height of 13.2 gives ceil(13.2) + 1 = 15.
                if (measured > 1f) result = (int)Math.Ceiling(measured) + 1;
            }
            catch (Exception) { /* fall through to the minimum */ }
            RowHeights[key] = result;
            return result;
        }

        /// <summary>A knob: the <see cref="PortDescriptor"/> control in the body row (kept square), the spec's
        /// title and value readout in the rows beneath it, all in one box.</summary>
        private void BuildKnob(UiElementSpec spec, int x, int y, int w, int h)
        {
            var binding = Bind(spec);
            var desc = binding?.Desc;
            var (controlH, labelY, valueY) = Rows(spec, h);
            var box = new FilledRectangleElement();
            box.ElementTrait<PositionTrait>().Set(new TVVector(x, y));
            box.ElementTrait<SizeTrait>().Set(new TVVector(w, h));
            box.ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(Color.Transparent));
            Canvas.AddChild(box, $"knob-{spec.Id}");

            // The knob takes the smaller of width and body height, never under 8. Example: w = 80
            // and controlH = 50 give a 50 px knob at x offset 15, which centres it horizontally.
            int size = Math.Max(8, Math.Min(w, controlH));            // square
            var accent = Colour(spec.AccentColor, DefaultAccent);
            var knob = new KnobElement
            {
                Skin = Skin,
                Steps = binding?.Component?.DisplayChoices.Count ?? 0,   // discrete: a step param stops on its labels
                DragRangePixels = 170f,   // sweep the range over 170 px of drag, not the whole widget
                FaceColor = Colour(spec.FillColor, DefaultKnobFace),
                PointerColor = accent,
                RingColor = Blend(accent, new Color(150, 150, 168), 0.45f),
                LiveColor = LiveAccent,
                FaceTexture = ImageAssetLibrary.Texture(spec.ImageAssetId) ?? ThemeImage(PanelTheme.ControlFaceImage),
            };
            knob.ElementTrait<PositionTrait>().Set(new TVVector((w - size) / 2f, 0));
            knob.ElementTrait<SizeTrait>().Set(new TVVector(size, size));
            box.AddChild(knob, "knob");
            // A non-interactive knob is still drawn and still follows the bound value through
            // ApplyValue; it just takes no input.
            if (!Interactive) MakeInert(knob);

            string unit = CaptionFor(spec, desc);
            TextElement? valueLabel = FinishControl(spec, box, w, labelY, valueY, unit, accent, binding);

            var entry = new Built { Spec = spec, Root = box, Binding = binding };
            if (binding != null)
            {
                var span = Span(binding.Desc);
                // The starting position is taken from the bound value at build time.
                knob.Value = Normalize(binding.Read(), binding.Desc);

                if (Interactive)
                {
                    knob.OnValueChanged = v => CommitKnob(binding, span, v);
                    // Read back after the drag so the indicator shows what was committed.
                    knob.OnDragCompleted = _ => knob.Value = Normalize(binding.Read(), binding.Desc);
                    TooltipElement.Attach(knob, Hint(spec, unit + " (drag up/down, double-click to type a value)"));
                }
                entry.Read = binding.Read;
                // ApplyValue moves the knob and rewrites the readout together, so both always show
                // the same value.
                entry.ApplyValue = v => { knob.Value = Normalize(v, binding.Desc); valueLabel?.ElementTrait<TextTrait>().Set(new TVText(binding.Format(v))); };

                // AttachTypedEntry only reads entry.ApplyValue when a typed value lands, but it
                // must already be set by then; it is assigned just above.
                if (Interactive) AttachTypedEntry(knob, valueLabel, binding, entry);

                entry.ApplyLive = v => knob.LiveValue = v;

                if (Interactive && ModDepthProvider != null)
                {
                    // entry.Owner is read here at build time and may still be null. The handlers
                    // below read it again each time they fire.
                    knob.ModDepth = ModDepthProvider(spec, entry.Owner);
                    knob.OnModDepthChanged = v => OnModDepthChanged?.Invoke(spec, entry.Owner!, v);
                    knob.OnModDepthDragCompleted = _ => knob.ModDepth = ModDepthProvider?.Invoke(spec, entry.Owner);
                    entry.ApplyModDepth = v => knob.ModDepth = v ?? ModDepthProvider?.Invoke(spec, entry.Owner);
                    TrackModValue(entry, knob, binding);
                }
            }
            else knob.Value = 0.45f;

            built.Add(entry);
        }

        /// <summary>Double-click to TYPE the control's value — on the control itself, and on its value
        /// readout when one is shown.</summary>
        private static void AttachTypedEntry(GustUI.Elements.Element control, GustUI.Elements.TextElement? readout,
            ControlBinding binding, Built entry)
        {
            switch (control)
            {
                case KnobElement k: k.OnDoubleClick = _ => entry.TypedEdit?.Invoke(); break;
                case SliderElement s: s.OnDoubleClick = _ => entry.TypedEdit?.Invoke(); break;
            }
            if (readout != null)
                TypedValueEntry.AttachToReadout(readout, control, binding.Component!, binding.Desc,
                    binding.Scale, binding.Read, v => entry.ApplyValue!(v));
        }

        /// <summary>A toggle / discrete selector: one cell per display choice in a bar centred in the body
        /// row, the chosen cell lit in the accent; clicking a cell sets that choice. The title and value rows
        /// sit beneath the cells. A dropdown spec is built by <see cref="BuildDropdown"/> instead.</summary>
        private void BuildSelector(UiElementSpec spec, int x, int y, int w, int h)
        {
            if (spec.Dropdown) { BuildDropdown(spec, x, y, w, h); return; }
            var binding = Bind(spec);
            var desc = binding?.Desc;
            var (controlH, labelY, valueY) = Rows(spec, h);
            var box = new FilledRectangleElement();
            box.ElementTrait<PositionTrait>().Set(new TVVector(x, y));
            box.ElementTrait<SizeTrait>().Set(new TVVector(w, h));
            box.ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(Color.Transparent));
            Canvas.AddChild(box, $"selector-{spec.Id}");

            var accent = Colour(spec.AccentColor, DefaultAccent);
            var choices = binding?.Component?.DisplayChoices ?? new List<string>();
            // The names come from the component's display choices, else the descriptor's choices,
            // else a single "-" cell.
            string[] names = choices.Count > 0 ? choices.ToArray() : desc?.Choices ?? ["-"];
            int n = Math.Max(1, names.Length);
            int barH = Math.Max(S(12f), Math.Min(controlH, S(22f)));          // bar height, centred in the band
            // Integer division can leave a strip at the right edge. Example: w = 100 and n = 3
            // give 33 px cells, 99 px in all, and each cell is drawn narrower by the gap.
            int cellSize = Math.Max(1, w / n);                 // cells tile the widget edge to edge
            var cellY = Math.Max(0, (controlH - barH) / 2);
            var cells = new List<FilledRectangleElement>();
            var captions = new List<TextElement>();

            // Clicking a discrete control steps it: a commit into the chain truth (+ arm while recording).
            for (int i = 0; i < n; i++)
            {
                // The copy is needed because a lambda that captured the loop variable would see
                // its final value, n, in every handler.
                int index = i;
                var cell = new FilledRectangleElement(i * cellSize, cellY, cellSize - Math.Max(1, S(2f)), barH,
                    new TVFillSolidColor(new Color(0, 0, 0, 90)), 1, new Color(96, 96, 118));   // no rounding
                box.AddChild(cell, $"cell-{i}");
                // Choice labels: the accent lifted toward the body text for readability.
                var caption = Text(TextElement.Ellipsise(names[i], cellSize - S(4f), fontSmall), fontSmall,
                    () => Blend(accent, BodyText, 0.4f), cellSize);
                caption.ElementTrait<PositionTrait>().Set(new TVVector(0, Math.Max(0, (barH - S(15f)) / 2)));
                caption.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = GustUI.TraitValues.HorizontalAlignment.Center });
                cell.AddChild(caption, "caption");
                cells.Add(cell); captions.Add(caption);
                if (!Interactive) MakeInert(cell);
                else if (binding != null)
                {
                    cell.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ =>
                    {
                        // Commit runs before Write, so the first touch goes to the real parameter
                        // before the value changes.
                        binding.Commit?.Invoke();             // first touch steps the REAL param
                        binding.Write(ParamText.ChoiceValue(binding.Component!, binding.Desc, index));
                        Arm(binding.Desc);
                        generation++;
                    }));
                    cell.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
                    {
                        // The gesture is closed only while the engine is recording; otherwise
                        // release does nothing.
                        if (Selbevex.Audio.Engine.IsRecording)
                            Selbevex.Audio.Engine.RecordGestureEnd();
                    }));
                    TooltipElement.Attach(cell, names[index]);
                }
            }

            string unit = CaptionFor(spec, desc);
            TextElement? valueLabel = FinishControl(spec, box, w, labelY, valueY, unit, accent, binding);

            // Light the chosen cell in the accent; the rest keep the dark idle fill.
            void Refresh(float value)
            {
                // The value is mapped onto n cells and rounded. Example: 0.5 across n = 5 gives
                // cell 2. Math.Round rounds halves to even, so 0.5 across n = 2 gives cell 0. With
                // one cell, or no descriptor, cell 0 is lit.
                int chosen = desc != null && n > 1 ? (int)Math.Round(Normalize(value, desc) * (n - 1)) : 0;
                for (int c = 0; c < cells.Count; c++)
                    cells[c].ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(c == chosen ? accent : new Color(0, 0, 0, 90)));
            }

            var entry = new Built { Spec = spec, Root = box, Binding = binding };
            if (binding != null)
            {
                Refresh(binding.Read());
                entry.Read = binding.Read;
                entry.ApplyValue = v => { Refresh(v); valueLabel?.ElementTrait<TextTrait>().Set(new TVText(binding.Format(v))); };
                // A selector shows no live value, so the live hook is a no-op but still set.
                entry.ApplyLive = _ => { };
            }
            else Refresh(0f);
            built.Add(entry);
        }

        /// <summary>A single-choice dropdown: a button carrying the current choice's name; clicking it opens
        /// the choice menu and the chosen value is committed to the parameter (armed while recording).</summary>
        private void BuildDropdown(UiElementSpec spec, int x, int y, int w, int h)
        {
            var binding = Bind(spec);
            var choices = binding?.Component?.DisplayChoices ?? new List<string>();
            string[] options = choices.Count > 0 ? [.. choices] : binding?.Desc?.Choices ?? ["-"];
            var (controlH, labelY, valueY) = Rows(spec, h);
            var box = new FilledRectangleElement();
            box.ElementTrait<PositionTrait>().Set(new TVVector(x, y));
            box.ElementTrait<SizeTrait>().Set(new TVVector(w, h));
            box.ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(Color.Transparent));
            Canvas.AddChild(box, $"dropdown-{spec.Id}");

            var buttonFont = FitFont(controlH);
            // Example: w = 100 with S(6) = 6 leaves 88 px for the choice name.
            int valueWidth = Math.Max(1, w - 2 * Math.Max(2, S(6f)));     // the label inset the button's text must fit

            // The current choice's name, shortened to fit the button.
            string ChoiceName()
            {
                // The index is clamped, so a value outside the descriptor range still names a real
                // option.
                int chosen = binding != null && options.Length > 1
                    ? (int)Math.Round(Normalize(binding.Read(), binding.Desc) * (options.Length - 1)) : 0;
                return TextElement.Ellipsise(options[Math.Clamp(chosen, 0, Math.Max(0, options.Length - 1))], valueWidth, buttonFont);
            }

            var button = new GustUI.Elements.BasicButtonElement(
                ChoiceName(),
                () => StaticResources.Theme.BodyText,
                new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
                new TVVector(0, 0), new TVVector(w, controlH),
                null, null, null);
            box.AddChild(button, "choice");
            // The font is set after construction; ChoiceName above was already ellipsised against
            // this same font.
            button.Set<FontTrait>(buttonFont, "BuildDropdown");
            TooltipElement.Attach(button, Hint(spec, spec.Label + " (click to choose)"));
            // Without a binding there is nothing to write, so the button is made inert even on an
            // interactive surface.
            if (!Interactive || binding == null)
                MakeInert(button);
            else
                button.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
                {
                    // The menu opens on release, starting at the current choice; picking an entry
                    // writes it and arms the parameter.
                    ChoiceMenu.Open(button, options, ParamText.ChoiceIndex(binding.Component!, binding.Desc, binding.Read()), index =>
                    {
                        binding.Write(ParamText.ChoiceValue(binding.Component!, binding.Desc, index));
                        Arm(binding.Desc);
                        generation++;
                    });
                }));

            // The returned readout is not kept; the button text is what ApplyValue refreshes.
            FinishControl(spec, box, w, labelY, valueY, CaptionFor(spec, binding?.Desc), Colour(spec.AccentColor, DefaultAccent), binding);
            var entry = new Built { Spec = spec, Root = box, Binding = binding };
            // ApplyValue ignores its argument and re-reads the binding through ChoiceName.
            if (binding != null) { entry.Read = binding.Read; entry.ApplyValue = _ => button.Set<TextTrait>(ChoiceName()); entry.ApplyLive = _ => { }; }
            built.Add(entry);
        }

        /// <summary>Which bank slot a sample-picking control currently points at, resolved over the control's
        /// slot range (<see cref="SampleSlotSpan"/>). Null when the control is unbound or has no slot range.</summary>
        private int? SlotOf(UiElementSpec spec, ControlBinding? binding)
        {
            // Null when the control is unbound or the host gives no slot span for it.
            if (binding != null && SampleSlotSpan?.Invoke(spec) is { } span)
                return Selbevex.Audio.SampleSlotMath.SlotForValue(binding.Read(), binding.Desc.Min, binding.Desc.Max,
                    span.Item1, span.Item2);                        // the control's own set/region range
            return null;
        }

        /// <summary>The sample name to SHOW for a slot: the friendly name, else the slot number — one
        /// place for the "(none)"/"Slot N" fallback every picker surface shares.</summary>
        private string SlotText(int? slot)
        {
            if (slot is not { } s) return "(none)";
            return SampleSlotName?.Invoke(s) ?? $"Slot {s}";
        }

        /// <summary>A sample picker: a rounded box carrying the chosen sample's name; clicking it asks the host
        /// (<see cref="OnPickSample"/>) to open the wave bank. The title and value rows sit beneath it.</summary>
        private void BuildSamplePicker(UiElementSpec spec, int x, int y, int w, int h)
        {
            var binding = Bind(spec);
            var (controlH, labelY, valueY) = Rows(spec, h);
            var box = new FilledRectangleElement();
            box.ElementTrait<PositionTrait>().Set(new TVVector(x, y));
            box.ElementTrait<SizeTrait>().Set(new TVVector(w, h));
            box.ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(Color.Transparent));
            Canvas.AddChild(box, $"samplepicker-{spec.Id}");

            var accent = Colour(spec.AccentColor, DefaultAccent);
            var face = Colour(spec.FillColor, DefaultPanelFill);
            int barH = Math.Max(S(14f), Math.Min(controlH, S(26f)));
            int barY = Math.Max(0, (controlH - barH) / 2);
            var sampleBox = new FilledRectangleElement(0, barY, w, barH,
                new TVFillRoundedColor(face, Math.Max(2, S(4f)), Blend(accent, face, 0.5f), 1), 1, accent);
            box.AddChild(sampleBox, "box");
            var caption = Text("", fontSmall, () => BodyText, w - S(8f));
            caption.ElementTrait<PositionTrait>().Set(new TVVector(S(4f), Math.Max(0, (barH - S(15f)) / 2)));
            caption.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = GustUI.TraitValues.HorizontalAlignment.Center });
            sampleBox.AddChild(caption, "caption");

            string sampleUnit = CaptionFor(spec, binding?.Desc);
            TextElement? valueLabel = FinishControl(spec, box, w, labelY, valueY, sampleUnit,
                accent, binding);

            // An attached name is looked up only for a control with no binding and no ParamId. It
            // is fetched once, at build time.
            string? attached = binding == null && string.IsNullOrEmpty(spec.ParamId)
                ? AttachedSampleName?.Invoke(spec) : null;

            void Refresh()
            {
                var slot = SlotOf(spec, binding);
                // An attached sound's name always wins over the slot lookup.
                string name = attached ?? SlotText(slot);
                caption.Set<TextTrait>(name);
                valueLabel?.Set<TextTrait>(name);
            }
            Refresh();

            // Clickable when the host can pick: an attached sound, or a bound control with a slot range.
            bool dialogOwned = SampleSlotSpan?.Invoke(spec) != null;
            bool clickable = Interactive && OnPickSample != null
                             && (attached != null || (binding != null && dialogOwned));
            if (clickable)
            {
                sampleBox.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => OnPickSample?.Invoke(spec)));
                // The name is re-read on release so it can show a sample the host chose during the
                // press.
                sampleBox.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => Refresh()));
                TooltipElement.Attach(sampleBox, attached != null
                    ? "Choose the sample from the wave bank — it is copied in, so it stays with this sound in any song"
                    : "Choose the sample — opens the wave bank");
            }
            else
                MakeInert(sampleBox);

            // ApplyValue ignores the value and re-reads through Refresh. An unbound picker gets no
            // hooks, so it keeps the attached name or "(none)".
            built.Add(new Built
            {
                Spec = spec, Root = box, Binding = binding,
                Read = binding != null ? () => binding.Read() : null,
                ApplyValue = binding != null ? v => Refresh() : null,
                ApplyLive = binding != null ? _ => { } : null,
            });
        }

        /// <summary>A read-only readout of the sample a control points at — the attached sound's name, else
        /// the slot's name — for surfaces that choose the sound elsewhere.</summary>
        private void BuildSampleName(UiElementSpec spec, int x, int y, int w, int h)
        {
            var binding = Bind(spec);
            // An author text size overrides the body font.
            var font = spec.TextSize > 0 ? AuthorFont(spec) : fontBody;

            var label = Text("", font, () => BodyText, w);
            label.ElementTrait<PositionTrait>().Set(new TVVector(x, y));
            label.ElementTrait<SizeTrait>().Set(new TVVector(w, h));
            Canvas.AddChild(label, $"samplename-{spec.Id}");
            string? attached = binding == null && string.IsNullOrEmpty(spec.ParamId)
                ? AttachedSampleName?.Invoke(spec) : null;

            void Refresh()
            {
                string name = attached ?? SlotText(SlotOf(spec, binding));
                // The name is shortened to the label's width in the chosen font.
                label.Set<TextTrait>(TextElement.Ellipsise(name, w, font));
            }
            Refresh();

            // As with the picker, only a bound readout is refreshed by value updates.
            built.Add(new Built
            {
                Spec = spec, Root = label, Binding = binding,
                Read = binding != null ? () => binding.Read() : null,
                ApplyValue = binding != null ? v => Refresh() : null,
                ApplyLive = binding != null ? _ => { } : null,
            });
        }
    }
}
