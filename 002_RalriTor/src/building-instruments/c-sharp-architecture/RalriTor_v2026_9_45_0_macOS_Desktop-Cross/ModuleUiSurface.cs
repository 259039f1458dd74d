/*
 * Nested state holders that tie ModuleUiSurface's widgets to ControlBinding values: LFO headers,
 * group toggles, knobs, sliders, toggles, segmented pickers, dropdowns, sample and pack pickers,
 * and the wavetable display. Gesture handlers write to the binding as the user drags and invoke
 * its Commit hook on release. The Apply/ApplyValue methods push a value back into a widget with
 * the shared surface.syncing flag raised, so that widget's own change handler returns early
 * instead of writing the value back. The wavetable state computes design previews on a background
 * task, with the cache fields shared under one lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor;

public sealed partial class ModuleUiSurface
{
    /// <summary>State of an LFO header: sync/rate, mode and phase fields bound to one LFO.</summary>
    private sealed class LfoHeader
    {
        /// <summary>
        /// Every field marked null! is filled in when the header is built and must be set before
        /// any method here runs.
        /// </summary>
        public ModuleUiSurface surface = null!;
        public UiElementSpec spec = null!;
        public ControlBinding tick = null!;
        /// <summary>
        /// Optional binding; when it is absent its value counts as 0, so only tick decides whether
        /// the LFO is synced.
        /// </summary>
        public ControlBinding? legacySync;
        public TextElement unitText = null!;
        public TVFont glyphFont = null!;
        public ModuleInstance lfo = null!;
        public TextElement rateText = null!;
        /// <summary>
        /// When absent, a division of 0.25 is assumed both for the rate label and when a legacy
        /// division is converted to a tick index.
        /// </summary>
        public ControlBinding? legacyDivision;
        public ControlBinding rate = null!;
        public TextElement modeText = null!;
        public ControlBinding mode = null!;
        public FilledRectangleElement modeField = null!;
        public TextElement phaseText = null!;
        public ControlBinding phase = null!;

        /// <summary>
        /// Binds another parameter on the same component slot as this header, always as a knob
        /// kind, regardless of the header spec's own kind.
        /// </summary>
        public ControlBinding BindParam(string paramId)
            => surface.Bind(new UiElementSpec { Kind = UiElementKind.Knob, ComponentSlot = spec.ComponentSlot, ParamId = paramId });

        /// <summary>
        /// Synced if tick holds an index of at least 1 or the legacy flag reads 0.5 or more.
        /// Example: tick 0 and legacySync 0.6 gives synced; tick 0 with no legacySync gives
        /// free-running.
        /// </summary>
        public bool IsSynced()
            => tick.Read() >= 1f || (legacySync?.Read() ?? 0f) >= 0.5f;

        /// <summary>
        /// Font and text are switched together: the glyph font with the synced glyph, or the
        /// surface's small font with FreeGlyph.
        /// </summary>
        public void ShowUnit(bool synced)
        {
            unitText.ElementTrait<FontTrait>().Set(synced ? glyphFont : surface.fontSmall);
            unitText.ElementTrait<TextTrait>().Set(new TVText(synced ? "\uE161" : FreeGlyph));
        }

        public void OpenShapes() => surface.OpenLfoShapes?.Invoke(lfo);

        /// <summary>
        /// Rebuilds all three labels from fresh reads. Mode is rounded to a whole index and its
        /// name is ellipsised to the mode field's width; phase in 0..1 is shown in whole degrees,
        /// e.g. 0.25 gives "90°".
        /// </summary>
        public void Refresh()
        {
            ShowUnit(IsSynced());
            rateText.ElementTrait<TextTrait>().Set(new TVText(LfoDivision.RateLabel(tick.Read(), (legacySync?.Read() ?? 0f) >= 0.5f, legacyDivision?.Read() ?? 0.25f, rate.Read())));
            modeText.ElementTrait<TextTrait>().Set(new TVText(TextElement.Ellipsise(ModeName((int)MathF.Round(mode.Read())), modeField.GetSize().AsXna.X, surface.fontSmall)));
            phaseText.ElementTrait<TextTrait>().Set(new TVText(MathF.Round(phase.Read() * 360f).ToString() + "°"));
        }

        /// <summary>
        /// Switching to free clears both sync sources and sets rate to 2; switching to synced
        /// zeroes rate and selects the LfoDivision.Index(1, 2) division. The rate binding's Commit
        /// hook runs once after either branch, then the labels are redrawn.
        /// </summary>
        public void ToggleSync()
        {
            if (IsSynced())
            {
                tick.Write(0f);
                legacySync?.Write(0f);
                rate.Write(2f);
            }
            else
            {
                rate.Write(0f);
                tick.Write(LfoDivision.Index(1, 2));
            }
            rate.Commit?.Invoke();
            Refresh();
        }

        /// <summary>
        /// Supplies the drag model as value, step, min, max and setter. When synced the drag moves
        /// whole division indices from 0 to LfoDivision.Count, starting from tick, or from the
        /// legacy bar length converted by FromBars when tick is below 1. When free it moves the
        /// rate in 0.05 steps from 0.01 up to NotchLowHz.
        /// </summary>
        public (float Value, float Step, float Min, float Max, Action<float> Set) DragRate()
        {
            if (IsSynced())
            {
                float division = tick.Read() >= 1f
                    ? tick.Read()
                    : LfoDivision.FromBars(legacyDivision?.Read() ?? 0.25f);
                return (division, 1f, 0f, LfoDivision.Count, SetDivision);
            }
            return (rate.Read(), 0.05f, 0.01f, NotchLowHz, SetRate);
        }

        /// <summary>
        /// Clearing the legacy flag first leaves tick as the only sync source; the dragged value is
        /// rounded to a whole index, e.g. 3.4 writes 3.
        /// </summary>
        public void SetDivision(float v)
        {
            legacySync?.Write(0f);
            tick.Write(MathF.Round(v));
        }

        public void SetRate(float v) => rate.Write(v);

        public void CommitRate() => rate.Commit?.Invoke();

        /// <summary>
        /// Steps through four modes and wraps: the current value is rounded before adding, so 2.6
        /// becomes 3, plus 1 gives 4, and 4 % 4 gives 0.
        /// </summary>
        public void CycleMode()
        {
            mode.Write((MathF.Round(mode.Read()) + 1f) % 4f);
            mode.Commit?.Invoke();
            Refresh();
        }

        /// <summary>
        /// Phase is dragged over 0..1 in steps of 0.005, which is 1.8 degrees on the label.
        /// </summary>
        public (float Value, float Step, float Min, float Max, Action<float> Set) DragPhase()
            => (phase.Read(), 0.005f, 0f, 1f, SetPhase);

        public void SetPhase(float v) => phase.Write(v);

        public void CommitPhase() => phase.Commit?.Invoke();
    }

    /// <summary>Collapse toggle of a group header.</summary>
    private sealed class GroupHeader
    {
        public ModuleUiSurface surface = null!;
        public FilledRectangleElement button = null!;
        public Color accent;
        public Color idleFill;
        public TextElement caption = null!;
        public UiElementSpec spec = null!;

        public Color CaptionColor() => surface.BodyText;

        /// <summary>
        /// The on state fills with the accent darkened 35% toward black and borders it with the
        /// accent; the off state uses idleFill with a fixed grey-blue border. The corner radius is
        /// the scaled 5 units but never less than 2.
        /// </summary>
        public void Paint(bool on)
        {
            button.ElementTrait<BackgroundFillTrait>().Set(new TVFillRoundedColor(on ? Blend(accent, Color.Black, 0.35f) : idleFill, Math.Max(2, surface.S(5f)), on ? accent : new Color(96, 96, 118), 1));
            // The caption colour is passed as a function, so DimText is read each time the colour
            // is evaluated rather than once here.
            caption.ElementTrait<ForegroundColorTrait>().Set(new TVColor(() => on ? Color.White : surface.DimText));
        }

        /// <summary>
        /// Press only captures the pointer; the toggle itself happens on release.
        /// </summary>
        public void OnPress(ClickEventArgs a) => button.CapturePointer();

        /// <summary>
        /// Updates the layout's hidden groups, rebuilds the whole surface, and only then raises
        /// OnGroupsChanged, so listeners see the rebuilt layout.
        /// </summary>
        public void OnRelease(ClickEventArgs a)
        {
            ModuleUiMath.ApplyGroupToggle(surface.Layout, spec, surface.Hidden);
            surface.Rebuild();
            surface.OnGroupsChanged?.Invoke();
        }
    }

    private sealed class KnobControl
    {
        public ModuleUiSurface surface = null!;
        public ControlBinding binding = null!;
        public TextElement? valueLabel;
        public KnobElement knob = null!;
        public UiElementSpec spec = null!;
        public Built entry = null!;

        /// <summary>
        /// Drag-end callback; the final value is ignored because the binding already holds it from
        /// the drag.
        /// </summary>
        public void Commit(float _) => binding.Commit?.Invoke();

        /// <summary>
        /// Raising syncing makes KnobDrag.OnChanged return early, so setting the knob's normalised
        /// position does not write back into the binding. The label is formatted from the raw
        /// value, not the normalised one.
        /// </summary>
        public void Apply(float v)
        {
            surface.syncing = true;
            knob.Value = Normalize(v, binding.Desc);
            surface.syncing = false;
            valueLabel?.ElementTrait<TextTrait>().Set(new TVText(binding.Format(v)));
        }

        public void ShowLive(float? v) => knob.LiveValue = v;

        /// <summary>
        /// Forwards the spec and the built entry's Owner to the surface handler; nothing happens if
        /// no handler is set.
        /// </summary>
        public void DepthChanged(float d) => surface.OnModDepthChanged?.Invoke(spec, entry.Owner, d);

        public void DepthCommitted(float d) => surface.OnModDepthCommitted?.Invoke(spec, entry.Owner, d);

        public void ShowDepth(float? d) => knob.ModDepth = d;
    }

    /// <summary>
    /// span converts the knob's normalised position back to a parameter value. Example: Min -12,
    /// span 24 and t 0.75 give 6. The label follows the drag, but no commit happens here;
    /// KnobControl.Commit does that.
    /// </summary>
    private sealed class KnobDrag
    {
        public float span;
        public KnobControl control = null!;

        public void OnChanged(float t)
        {
            if (control.surface.syncing)
            {
                return;
            }
            float value = control.binding.Desc.Min + t * span;
            control.binding.Write(value);
            control.valueLabel?.ElementTrait<TextTrait>().Set(new TVText(control.binding.Format(value)));
        }
    }

    private sealed class TypedEntry
    {
        public ControlBinding binding = null!;
        public Built entry = null!;
        public Element control = null!;

        /// <summary>
        /// Runs the Commit hook both before and after the write, and pushes the value into the
        /// built entry's UI in between.
        /// </summary>
        public void Submit(float value)
        {
            binding.Commit?.Invoke();
            binding.Write(value);
            entry.ApplyValue?.Invoke(value);
            binding.Commit?.Invoke();
        }

        /// <summary>
        /// The entry reads the current value through binding.Read and hands the typed result to
        /// Submit.
        /// </summary>
        public void Open(ClickEventArgs a)
            => TypedValueEntry.Open(control, binding.Component, binding.Desc, binding.Scale, binding.Read, Submit);
    }

    private sealed class Segmented
    {
        public ModuleUiSurface surface = null!;
        public ControlBinding? binding;
        public List<FilledRectangleElement> cells = null!;
        public Color accent;
        public List<TextElement> captions = null!;
        public TextElement? valueLabel;

        public Color DimColor() => surface.DimText;

        /// <summary>
        /// The selected cell is the value's offset from Min, rounded, with Min taken as 0 when
        /// there is no binding. Example: Min 1 and value 3 select cell 2; a value outside the cells
        /// lights none. captions is indexed alongside cells, so it needs at least as many entries.
        /// </summary>
        public void Paint(float value)
        {
            int selected = (int)Math.Round(value - (binding?.Desc.Min ?? 0f));
            for (int i = 0; i < cells.Count; i++)
            {
                bool on = i == selected;
                cells[i].ElementTrait<BackgroundFillTrait>().Set(new TVFillRoundedColor(on ? Blend(accent, Color.Black, 0.35f) : new Color(0, 0, 0, 90), Math.Max(2, surface.S(4f)), on ? accent : new Color(96, 96, 118), 1));
                captions[i].ElementTrait<ForegroundColorTrait>().Set(new TVColor(() => on ? Color.White : surface.DimText));
            }
        }

        public void Apply(float v)
        {
            Paint(v);
            // The binding is dereferenced only when a value label exists, because the
            // null-conditional call skips the whole argument otherwise.
            valueLabel?.ElementTrait<TextTrait>().Set(new TVText(binding!.Format(v)));
        }
    }

    private sealed class SegmentCell
    {
        public FilledRectangleElement cell = null!;
        public int index;
        public Segmented segmented = null!;

        public void OnPress(ClickEventArgs a) => cell.CapturePointer();

        /// <summary>
        /// Ignored while values are being synced. Otherwise it writes Min plus this cell's index,
        /// commits, and then SyncValues repaints every control from the bindings.
        /// </summary>
        public void OnRelease(ClickEventArgs a)
        {
            if (segmented.surface.syncing)
            {
                return;
            }
            segmented.binding!.Write(segmented.binding.Desc.Min + index);
            segmented.binding.Commit?.Invoke();
            segmented.surface.SyncValues();
        }
    }

    private sealed class Dropdown
    {
        public ControlBinding? binding;
        public string[] options = null!;
        public int valueWidth;
        public TVFont valueFont = null!;
        public BasicButtonElement button = null!;
        public ModuleUiSurface surface = null!;
        public int w;

        /// <summary>
        /// Converts a value to an option index as its offset from Min, rounded and clamped.
        /// Example: Min 0, five options and value 7.2 give 7, which is clamped to 4.
        /// </summary>
        public int IndexOf(float value)
            => Math.Clamp((int)Math.Round(value - (binding?.Desc.Min ?? 0f)), 0, Math.Max(0, options.Length - 1));

        public string Fit(string choice) => TextElement.Ellipsise(choice, valueWidth, valueFont);

        public string CurrentText() => Fit(options[IndexOf(binding?.Read() ?? 0f)]);

        /// <summary>
        /// Any open popup menu on the root window is killed first, so at most one dropdown menu
        /// exists at a time. ToList takes a snapshot of the children before Kill changes the
        /// collection.
        /// </summary>
        public void OpenMenu(ClickEventArgs a)
        {
            foreach (Element stale in StaticResources.RootWindow.Children.Items.Where(c => c is FruitPopupMenu).ToList())
            {
                stale.Kill();
            }
            // The new menu is placed directly under the button, at its on-screen position offset
            // by its height, and added with a fresh GUID in its name so the child name does not
            // repeat.
            FruitPopupMenu menu = new FruitPopupMenu(options.Select((choice, index) => MenuItem(choice, index)).ToList(), w, button);
            Vector2 at = button.GetActualXnaPosition(null, false);
            menu.Set<PositionTrait>(new TVVector(at.X, at.Y + button.GetSize().Y), "BuildDropdown");
            StaticResources.RootWindow.AddChild(menu, "dropdown-popup-" + Guid.NewGuid().ToString());
        }

        /// <summary>
        /// Picking an item writes Min plus the item's index, commits it, sets the button text
        /// straight away, and then resyncs all controls.
        /// </summary>
        public MenuItemModel MenuItem(string choice, int index)
            => new MenuItemModel
            {
                Text = choice,
                Action = _ =>
                {
                    binding!.Write(binding.Desc.Min + index);
                    binding.Commit?.Invoke();
                    button.Set<TextTrait>(new TVText(Fit(choice)), "BuildDropdown");
                    surface.SyncValues();
                },
            };

        public void Apply(float value)
            => button.Set<TextTrait>(new TVText(Fit(options[IndexOf(value)])), "BuildDropdown");
    }

    private sealed class SamplePicker
    {
        public ModuleUiSurface surface = null!;
        public Color face;
        public string? attached;
        public UiElementSpec spec = null!;
        public ControlBinding binding = null!;
        public TextElement caption = null!;
        public TextElement? valueLabel;
        public FilledRectangleElement box = null!;

        public Color CaptionColor() => InkOn(surface.BodyText, face);

        /// <summary>
        /// An attached sample's name overrides the slot text. The caption shows spec.Label when one
        /// is set and the sample text otherwise, while the value label always shows the sample
        /// text.
        /// </summary>
        public void Refresh()
        {
            string text = attached != null ? AttachedText(attached) : surface.SlotText(surface.SlotOf(spec, binding));
            caption.ElementTrait<TextTrait>().Set(new TVText(string.IsNullOrEmpty(spec.Label) ? text : spec.Label));
            valueLabel?.ElementTrait<TextTrait>().Set(new TVText(text));
        }

        public void OnPress(ClickEventArgs a) => box.CapturePointer();

        /// <summary>
        /// The null-forgiving call means a picker is expected only when OnPickSample has a handler.
        /// </summary>
        public void OnRelease(ClickEventArgs a) => surface.OnPickSample!.Invoke(spec);

        public void Apply(float _) => Refresh();
    }

    private sealed class SampleLabel
    {
        public UiElementSpec spec = null!;
        public ModuleUiSurface surface = null!;
        public TextElement label = null!;
        public string? attached;
        public int w;
        public TVFont font = null!;
        public ControlBinding binding = null!;

        public Color TextColor() => Colour(spec.AccentColor, surface.BodyText);

        /// <summary>
        /// Only an attached name is ellipsised to the width w; the slot text is set as it comes.
        /// </summary>
        public void Refresh()
            => label.ElementTrait<TextTrait>().Set(new TVText(attached != null
                ? TextElement.Ellipsise(AttachedText(attached), w, font)
                : surface.SlotText(surface.SlotOf(spec, binding))));

        public void Apply(float _) => Refresh();
    }

    private sealed class PackPickerState
    {
        public ModuleUiSurface surface = null!;
        public Color face;
        public UiElementSpec spec = null!;
        public TextElement caption = null!;
        public TextElement? valueLabel;
        public FilledRectangleElement box = null!;

        public Color CaptionColour() => InkOn(surface.BodyText, face);

        public void Refresh()
        {
            // Shows "(none)" when there is no PackItemName handler or it returns null.
            string text = surface.PackItemName?.Invoke(spec) ?? "(none)";
            caption.ElementTrait<TextTrait>().Set(new TVText(string.IsNullOrEmpty(spec.Label) ? text : spec.Label));
            valueLabel?.ElementTrait<TextTrait>().Set(new TVText(text));
        }

        public void OnPress(ClickEventArgs a) => box.CapturePointer();

        public void OnRelease(ClickEventArgs a) => surface.OnPickPack!.Invoke(spec);
    }

    private sealed class PackItemNameState
    {
        public UiElementSpec spec = null!;
        public ModuleUiSurface surface = null!;
        public TextElement label = null!;

        public Color LabelColour() => Colour(spec.AccentColor, surface.BodyText);

        public void Refresh()
            => label.ElementTrait<TextTrait>().Set(new TVText(surface.PackItemName?.Invoke(spec) ?? "(none)"));
    }

    private sealed class SliderState
    {
        public ModuleUiSurface surface = null!;
        public ControlBinding binding = null!;
        public TextElement? valueLabel;
        public SliderElement slider = null!;

        public void OnDragCompleted(float _) => binding.Commit?.Invoke();

        /// <summary>
        /// Same guard as the knob: syncing is raised while the slider moves, so
        /// SliderSpanState.OnValueChanged does not echo the value back into the binding.
        /// </summary>
        public void ApplyValue(float v)
        {
            surface.syncing = true;
            slider.Value = Normalize(v, binding.Desc);
            surface.syncing = false;
            valueLabel?.ElementTrait<TextTrait>().Set(new TVText(binding.Format(v)));
        }

        public void ApplyLive(float? v) => slider.LiveValue = v;
    }

    private sealed class SliderSpanState
    {
        public float span;
        public SliderState state = null!;

        /// <summary>
        /// Maps the normalised slider position to Min + t × span and writes it live; the commit
        /// waits for SliderState.OnDragCompleted.
        /// </summary>
        public void OnValueChanged(float t)
        {
            if (state.surface.syncing)
            {
                return;
            }
            float value = state.binding.Desc.Min + t * span;
            state.binding.Write(value);
            state.valueLabel?.ElementTrait<TextTrait>().Set(new TVText(state.binding.Format(value)));
        }
    }

    private sealed class ToggleState
    {
        public ModuleUiSurface surface = null!;
        public ControlBinding binding = null!;
        public TextElement? valueLabel;
        public ToggleSwitchElement toggle = null!;

        /// <summary>
        /// A switch has only two states, so on writes Desc.Max and off writes Desc.Min. Nothing is
        /// committed until the drag completes.
        /// </summary>
        public void OnValueChanged(bool on)
        {
            if (surface.syncing)
            {
                return;
            }
            float value = on ? binding.Desc.Max : binding.Desc.Min;
            binding.Write(value);
            valueLabel?.ElementTrait<TextTrait>().Set(new TVText(binding.Format(value)));
        }

        public void OnDragCompleted(bool _) => binding.Commit?.Invoke();

        public void ApplyValue(float v)
        {
            surface.syncing = true;
            // Any value at or above the descriptor's midpoint shows as on.
            toggle.Value = v >= Midpoint(binding.Desc);
            surface.syncing = false;
            valueLabel?.ElementTrait<TextTrait>().Set(new TVText(binding.Format(v)));
        }
    }

    private sealed class ToggleFaceState
    {
        public ToggleStyle style;
        public FilledRectangleElement box = null!;
        public Color offFill;
        public Color onFill;
        public FilledRectangleElement? mark;
        public TextElement label = null!;
        public string onFace = null!;
        public string offFace = null!;
        public ControlBinding binding = null!;
        public ModuleUiSurface surface = null!;

        /// <summary>
        /// The checkbox style paints only the border and the inner mark and returns before the
        /// label text is touched. Other styles paint a state chip and swap between the on and off
        /// face strings.
        /// </summary>
        public void Paint(bool engaged)
        {
            if (style == ToggleStyle.Checkbox)
            {
                box.ElementTrait<BackgroundFillTrait>().Set(new TVFillRoundedColor(offFill, 0, engaged ? onFill : StateChip.Border, 1));
                mark?.ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(engaged ? onFill : Color.Transparent));
                return;
            }
            StateChip.Paint(box, label, engaged, onFill, offFill);
            label.ElementTrait<TextTrait>().Set(new TVText(engaged ? onFace : offFace));
        }

        /// <summary>
        /// Flips from the stored value rather than the painted face: a value at or above the
        /// midpoint writes Min, anything below writes Max. It then commits and resyncs all
        /// controls.
        /// </summary>
        public void OnRelease(ClickEventArgs a)
        {
            bool on = binding.Read() >= Midpoint(binding.Desc);
            binding.Write(on ? binding.Desc.Min : binding.Desc.Max);
            binding.Commit?.Invoke();
            surface.SyncValues();
        }

        public void ApplyValue(float v) => Paint(v >= Midpoint(binding.Desc));
    }

    /// <summary>Wavetable display: traces, stacked layers and the authored design preview.</summary>
    private sealed partial class WavetableDisplayState
    {
        public UiElementSpec spec = null!;
        public ModuleUiSurface surface = null!;
        public Color accent;
        public int w;
        public int h;
        /// <summary>
        /// Guards designKey, designFrames and designRunning, which the background preview task also
        /// writes.
        /// </summary>
        public object designGate = new();
        public string? designKey;
        public float[][]? designFrames;
        public string? designRunning;
        public ChainDevice? resolvedFor;
        public ModuleInstance? resolved;
        public GlowCurveElement curve = null!;
        public List<GlowCurveElement> stackLayers = null!;
        public WavetableExtractionCache extractionCache = null!;
        public float lastPosition;
        public int lastTable;
        public int lastSource;
        public int lastMode;
        public int lastWarp;
        public float lastWarpAmount;
        public int lastMorph;
        public float lastMorphAmount;
        public byte[]? lastImported;
        public bool lastDesigned;
        public string? lastDesignKey;
        public float[][]? stackFrames;
        public int tick;

        public Color FaceColor() => Colour(spec.FillColor, surface.DefaultKnobFace);

        public Color AccentColor() => accent;

        /// <summary>
        /// Deeper layers are inset less: depth 0 leaves 16% of the width free on each side, and
        /// depth 1 uses the full width.
        /// </summary>
        public float Inset(float depth) => w * 0.16f * (1f - depth);

        /// <summary>
        /// The baseline moves from 30% of the height at depth 0 to 74% at depth 1; for example, h
        /// 100 and depth 0.5 give 52.
        /// </summary>
        public float Baseline(float depth) => h * 0.3f + depth * h * 0.44f;

        /// <summary>
        /// Amplitude grows from 0.62 to 1 times 17% of the height; for example, h 100 and depth 0.5
        /// give 13.77.
        /// </summary>
        public float Amplitude(float depth) => h * 0.17f * (0.62f + 0.38f * depth);

        /// <summary>
        /// Appends one point per sample across the layer's inset width, with samples clamped to ±1
        /// before scaling. With backwards set, points are added from the last sample down, but each
        /// x still comes from the sample's own index.
        /// </summary>
        public void AddTrace(List<Vector2> into, float[] samples, float depth, bool backwards)
        {
            float inset = Inset(depth);
            float width = Math.Max(1f, w - inset * 2f);
            float baseline = Baseline(depth);
            float amplitude = Amplitude(depth);
            for (int i = 0; i < samples.Length; i++)
            {
                int index = backwards ? samples.Length - 1 - i : i;
                float t = (float)index / (samples.Length - 1);
                into.Add(new Vector2(inset + t * width, baseline - Math.Clamp(samples[index], -1f, 1f) * amplitude));
            }
        }

        /// <summary>
        /// Preview frames of the component's authored design. A changed design is computed on a
        /// background task; until it finishes, the last finished frames are returned.
        /// </summary>
        public float[][]? ResolveDesignFrames(ModuleInstance component)
        {
            // Without a recipe the cached key and frames are reset under the lock and no preview
            // is returned.
            WavetableRecipe? recipe = WavetableDesign.Read(component);
            if (!recipe.HasValue)
            {
                lock (designGate)
                {
                    designKey = "";
                    designFrames = null;
                }
                return null;
            }

            // The cache key is the family id plus every parameter in invariant round-trip format,
            // so an identical recipe always gives the same key whatever the current culture.
            StringBuilder key = new StringBuilder(recipe.Value.FamilyId);
            foreach (float parameter in recipe.Value.Parameters ?? Array.Empty<float>())
            {
                key.Append('|').Append(parameter.ToString("R", CultureInfo.InvariantCulture));
            }
            string want = key.ToString();

            lock (designGate)
            {
                // If the frames for this key are done or already being computed, the cached frames
                // are returned, which while a run is pending are the previous design's frames.
                if (designKey == want || designRunning == want)
                {
                    return designFrames;
                }
                designRunning = want;
            }

            WavetableRecipe design = recipe.Value;
            // The preview is computed outside the lock; only storing the frames, the key and
            // clearing the running marker happen under it.
            Task.Run(() =>
            {
                float[][] frames = WavetableDesign.PreviewFrames(design);
                lock (designGate)
                {
                    designFrames = frames;
                    designKey = want;
                    designRunning = "";
                }
            });

            // Right after a run is launched this normally returns the previous frames or null; the
            // new frames appear on a later call.
            lock (designGate)
            {
                return designFrames;
            }
        }
    }
}
