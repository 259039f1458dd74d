using System;
using System.Collections.Generic;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.ThemeManager;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

// The owner of one scaler pop-over at a time: a small panel with a Min
// slider, a Max slider, a Reset and a Delete, opened from the link between
// two Nodes. The owner of the scaler affordance: the small square placed on
// every wire with a scaler, plus its pop-over — a narrow panel with sliders
// calibrated to the source range and a Min/Max value readout. Applying
// writes the pair live, and each finished drag is reported separately.
internal sealed class WireScalerController
{
    private const int Width = 236;
    private readonly Dictionary<Guid, FilledRectangleElement> hits = new();
    private FilledRectangleElement popover;

    // The wire whose pop-over is open, or Empty.
    public Guid OpenWireId { get; private set; }

    // An invisible square on top of a scaled wire's anchor: the hit for
    // hover (the tooltip) and press (this pop-over).
    public void EnsureHit(Guid wireId, Element parent, string name, Action onPress)
    {
        // There is one square per wire. A repeat call, even with another parent, name or callback,
        // keeps the first square and its onPress.
        if (hits.ContainsKey(wireId))
        {
            return;
        }
        // PositionHit passes the same 10 to HitOrigin, so keep the two values in step.
        int hit = WireScalerMath.HitSize(10f);
        FilledRectangleElement square = new(0, 0, hit, hit, new TVFillSolidColor(Color.Transparent));
        square.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => onPress()));
        parent.AddChild(square, name);
        TooltipElement.Attach(square, "Scaler: map the source range onto min/max (click)");
        hits[wireId] = square;
    }

    public void PositionHit(Guid wireId, Vector2 from, Vector2 to)
    {
        // A wire with no EnsureHit yet, or one cleared by ClearHits, has no square and is skipped
        // silently.
        if (!hits.TryGetValue(wireId, out FilledRectangleElement square))
        {
            return;
        }
        Vector2 anchor = NodeWireLayerElement.ScalerAnchor(from, to);
        SetPositionIfChanged(square,
            WireScalerMath.HitOrigin(anchor.X, 10f),
            WireScalerMath.HitOrigin(anchor.Y, 10f));
    }

    public void ClearHits()
    {
        foreach (FilledRectangleElement square in hits.Values)
        {
            square.Kill();
        }
        // Emptying the map lets the next EnsureHit for any wire build a fresh square instead of
        // returning early.
        hits.Clear();
    }

    // Identity, endpoints and scaler presence decide the refresh.
    public static bool SameView(NodeWireView old, Guid id, Vector2 from, Vector2 to, bool hasScaler)
    {
        return old.Id == id && old.From == from && old.To == to
            && old.HasScaler == hasScaler;
    }

    // TVVector equality is reference identity: only move what moved.
    public static void SetPositionIfChanged(Element element, float x, float y)
    {
        PositionTrait trait = element.ElementTrait<PositionTrait>();
        TVVector p = trait.Value();
        // The value is null when no position was ever set. Components are compared because a new
        // TVVector never equals the old one.
        if (p == null || p.X != x || p.Y != y)
        {
            trait.Set(new TVVector(x, y));
        }
    }

    public void Close()
    {
        // This can be called with nothing open, and OpenWireId returns to Guid.Empty either way.
        popover?.Kill();
        popover = null;
        OpenWireId = Guid.Empty;
    }

    // The spec for an open: layout rows, value/range functions in and
    // Apply/Reset callbacks out — no live reference to Node or
    // MidiInputStore.
    internal sealed class Popover
    {
        public Element Window;
        public string Name;
        public int X;
        public int Y;
        public int Height;
        public string DestName;
        public float RangeMin;
        public float RangeMax;
        public float InitialMin;
        public float InitialMax;
        public TVFont FontMain;
        public TVFont FontSmall;
        public string CloseGlyph;
        public TVFont CloseFont;
        public Func<TVColor> Text;
        public Func<TVColor> Dim;
        public Func<int, int, int, int, FilledRectangleElement> Panel;
        public Func<int, int, int, int, FilledRectangleElement> ButtonFace;
        public string Hint;
        public int ButtonsY;
        public string DeleteTooltip;

        // Values are in source units, converted from the slider positions.
        public Action<float, float> Apply;
        public Action DragCompleted;
        public Action Reset;
        public Action Delete;
    }

    public void Open(Guid wireId, Popover spec)
    {
        OpenWireId = wireId;
        float rangeMin = spec.RangeMin;
        // The range start and span are captured once, so the slider lambdas convert with the range
        // as it stood at open.
        float span = WireScalerMath.Span(spec.RangeMin, spec.RangeMax);

        // The panel sits above the wire lines.
        popover = spec.Panel(spec.X, spec.Y, Width, spec.Height);
        popover.Depth = 90000;
        spec.Window.AddChild(popover, spec.Name);
        // The title is 200 wide from x 10, so it ends at 210, short of the close button at 214.
        TextElement titleName = MakeText("Scaler → " + spec.DestName, spec.FontMain, spec.Text(), 200f);
        titleName.ElementTrait<PositionTrait>().Set(new TVVector(10f, 6f));
        popover.AddChild(titleName, "title");
        // The 16 px square at 214 ends at 230, inside the 236 panel width.
        FilledRectangleElement close = spec.ButtonFace(214, 5, 16, 16);
        TextElement closeGlyph = MakeText(spec.CloseGlyph, spec.CloseFont, spec.Text(), 16f);
        closeGlyph.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.CENTER });
        close.AddChild(closeGlyph, "x");
        close.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => Close()));
        popover.AddChild(close, "close");

        // The two sliders: Min above Max. Value changes are ignored while
        // the initial value is set.
        SliderElement minSlider = null;
        SliderElement maxSlider = null;
        TextElement minValue = null;
        TextElement maxValue = null;
        bool building = false;
        (SliderElement, TextElement) AddSliderRow(string label, float initial, int y)
        {
            TextElement tag = MakeText(label, spec.FontSmall, spec.Dim(), 30f);
            tag.ElementTrait<PositionTrait>().Set(new TVVector(10f, y + 2));
            popover.AddChild(tag, "label-" + label);

            SliderElement slider = new()
            {
                TrackThickness = 4,
                ThumbDiameter = 12,
            };
            slider.ElementTrait<PositionTrait>().Set(new TVVector(44f, y));
            slider.ElementTrait<SizeTrait>().Set(new TVVector(120f, 18f));
            // building is true only while the initial position is assigned. The change handlers
            // test it so that this assignment never calls Apply.
            building = true;
            slider.Value = WireScalerMath.ToSlider(initial, rangeMin, span);
            building = false;
            popover.AddChild(slider, "slider-" + label);
            // Each row places the label at 10, the slider across 44 to 164 and the value across
            // 170 to 226, so the row fits the 236 width.
            TextElement value = MakeText(
                WireScalerMath.Format(initial), spec.FontSmall, spec.Text(), 56f);
            value.ElementTrait<PositionTrait>().Set(new TVVector(170f, y + 2));
            popover.AddChild(value, "value-" + label);
            return (slider, value);
        }

        (minSlider, minValue) = AddSliderRow("Min", spec.InitialMin, 34);
        (maxSlider, maxValue) = AddSliderRow("Max", spec.InitialMax, 62);

        // Live: slider movement applies immediately.
        Action applyFromSliders = () =>
        {
            // Both sliders are read on every change, so Apply always gets the full pair. Nothing
            // here keeps min at or below max.
            float min = WireScalerMath.FromSlider(minSlider.Value, rangeMin, span);
            float max = WireScalerMath.FromSlider(maxSlider.Value, rangeMin, span);
            spec.Apply(min, max);
            minValue.ElementTrait<TextTrait>().Set(new TVText(WireScalerMath.Format(min)));
            maxValue.ElementTrait<TextTrait>().Set(new TVText(WireScalerMath.Format(max)));
        };
        minSlider.OnValueChanged = _ => { if (!building) applyFromSliders(); };
        maxSlider.OnValueChanged = _ => { if (!building) applyFromSliders(); };
        // A finished drag is reported separately from Apply, which runs on every value change
        // during the drag.
        minSlider.OnDragCompleted = _ => spec.DragCompleted();
        maxSlider.OnDragCompleted = _ => spec.DragCompleted();
        if (spec.Hint != null)
        {
            TextElement hint = MakeText(spec.Hint, spec.FontSmall, spec.Dim(), 220f);
            hint.ElementTrait<PositionTrait>().Set(new TVVector(10f, 88f));
            popover.AddChild(hint, "hint");
        }

        // Buttons on one row at the bottom: Reset (identity) and Delete
        // (remove the wire).
        FilledRectangleElement reset = Button(spec, 10, 66, "Reset", "Back to identity (no scaling)");
        // Reset spans 10 to 76 and Delete spans 86 to 182 on the ButtonsY row. Neither button
        // closes the pop-over or moves the sliders itself.
        reset.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => spec.Reset()));
        FilledRectangleElement deleteButton = Button(
            spec, 86, 96, "Delete wire", spec.DeleteTooltip);
        deleteButton.ElementTrait<OnMouseRelease>().Set(
            new TVEvent<ClickEventArgs>(_ => spec.Delete()));
    }

    private FilledRectangleElement Button(
        Popover spec, int x, int width, string label, string tooltip)
    {
        FilledRectangleElement button = spec.ButtonFace(x, spec.ButtonsY, width, 22);
        TextElement text = MakeText(label, spec.FontSmall, spec.Text(), width);
        text.ElementTrait<PositionTrait>().Set(new TVVector(0, 3));
        text.ElementTrait<HorizontalAlignmentTrait>().Set(
            new TVHorizontalAlignment { Alignment = HorizontalAlignment.CENTER });
        button.AddChild(text, "label");
        // This adds to the popover field, so Button works only after Open has built the panel.
        popover.AddChild(button, "btn-" + label);
        TooltipElement.Attach(button, tooltip);
        return button;
    }

    private static TextElement MakeText(string text, TVFont font, TVColor color, float width)
    {
        // Wrapping is off and the height is fixed at 20 px, so text longer than the width is not
        // reflowed onto another line.
        TextElement element = new() { WordWrap = false };
        element.ElementTrait<TextTrait>().Set(new TVText(text));
        element.ElementTrait<FontTrait>().Set(font);
        element.ElementTrait<ForegroundColorTrait>().Set(color);
        element.ElementTrait<SizeTrait>().Set(new TVVector(width, 20f));
        return element;
    }
}
