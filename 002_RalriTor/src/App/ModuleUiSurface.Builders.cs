using System;
using System.Collections.Generic;
using System.Linq;
using GustUI;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using RalriTor.Audio;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor;

// The displays whose state classes stand in the other pieces (TapBar, GainTrace, DelayTapTimeline, VoiceSurface,
// SweepSurface, TransferCurveLayers, EqCurveCells, WhenBinding): each builder places the display, fills its state
// and registers it, the way the builders beside them do.
public sealed partial class ModuleUiSurface
{
    /// <summary>Edits the surface has made itself since it was built; a step of a discrete control counts one.</summary>
    private int generation;

    /// <summary>The layout's element specs, among which a group toggle finds the toggles sharing its row.</summary>
    private IEnumerable<UiElementSpec>? modules => Layout?.Elements;

    /// <summary>The device a display belongs to: the card being built, else the hosted device.</summary>
    private ChainDevice? CurrentDevice() => currentItem ?? DeviceProvider?.Invoke();

    /// <summary>The component a display's spec names, on the current device.</summary>
    private ModuleInstance? ComponentFor(UiElementSpec spec, string? slot = null)
    {
        ChainDevice? device = CurrentDevice();
        return device is null ? null : ModuleUiMath.ResolveComponent(device, ModuleUiExpand.ResolveSlot(slot ?? spec.ComponentSlot, currentItem));
    }

    /// <summary>A transparent layer over the whole of <paramref name="parent"/>, for a display that redraws itself.</summary>
    private static FilledRectangleElement Layer(Element parent, int w, int h, string key)
    {
        var layer = new FilledRectangleElement(0, 0, w, h, new TVFillSolidColor(Color.Transparent), 0);
        parent.AddChild(layer, key);
        return layer;
    }

    /// <summary>A line curve of the given size at the given place in <paramref name="parent"/>.</summary>
    private static GlowCurveElement CurveIn(Element parent, string key, Color colour, int x, int y, int w, int h, float thickness, bool fill)
    {
        var curve = new GlowCurveElement { LineColor = colour, FillColor = colour, ShowFill = fill, Glow = false, Thickness = Math.Max(1f, thickness) };
        curve.Set<PositionTrait>(new TVVector(x, y));
        curve.Set<SizeTrait>(new TVVector(w, h));
        parent.AddChild(curve, key);
        return curve;
    }

    // ---- Tap levels ---------------------------------------------------------------------------------------------------

    /// <summary>A meter on a tap: the level of what the tapped point gives out, with what it takes in above it when both are tapped.</summary>
    private void BuildTapLevels(UiElementSpec spec, int x, int y, int w, int h)
    {
        if (root is null) return;
        var theme = StaticResources.Theme;
        var host = Layer(Canvas, w, h, "tap-levels-" + spec.Id);
        host.Set<PositionTrait>(new TVVector(x, y));
        var (tapIn, tapOut) = TapsFor(spec);
        var bars = new TapBar
        {
            w = w,
            theme = theme,
            well = Colour(spec.FillColor, theme.MeterWell),
            host = host,
            samples = new float[SpectrumWindow],
            pair = tapIn.HasValue,
            tapIn = tapIn,
            tapOut = tapOut,
        };
        bars.Build(Colour(spec.AccentColor, theme.CategoryEffects), h, S(4));
        built.Add(new Built { Spec = spec, Root = host, ApplyLiveDirect = bars.Each });
    }

    private sealed partial class TapBar
    {
        /// <summary>The tracks and their fills: one for the output, and one above it for the input when both are tapped.</summary>
        internal void Build(Color accent, int h, int gap)
        {
            barH = Math.Max(4, pair ? (h - gap) / 2 : h);
            if (pair)
                inBar = FillBar(Track(0, "in"), Color.Lerp(accent, well, 0.4f));
            outBar = FillBar(Track(pair ? barH + gap : 0, "out"), accent);
        }
    }

    // ---- Gain trace ---------------------------------------------------------------------------------------------------

    /// <summary>A scrolling trace of a meter (the spec's parameter) on the spec's component over the last few seconds.</summary>
    private void BuildGainTrace(UiElementSpec spec, int x, int y, int w, int h)
    {
        if (root is null) return;
        var theme = StaticResources.Theme;
        var plate = UtilityWell(spec, x, y, w, h, "gain-trace");
        plate.AddChild(new FilledRectangleElement(0, h / 2, w, 1, new TVFillSolidColor(theme.SurfaceBorder)), "zero");
        int columns = Math.Max(2, w / 2);
        var trace = new GainTrace
        {
            columns = columns,
            w = w,
            mid = h / 2f,
            history = new float[columns],
            curve = CurveIn(plate, "trace", Colour(spec.AccentColor, theme.CategoryEffects), 0, 0, w, h, S(2), false),
            last = DateTime.UtcNow,
            metered = ComponentFor(spec),
            spec = spec,
        };
        trace.Draw();
        built.Add(new Built { Spec = spec, Root = plate, ApplyLiveDirect = trace.Each });
    }

    // ---- Delay taps ---------------------------------------------------------------------------------------------------

    /// <summary>A two-sided delay's echoes on a time line: left above, right below, with the delay time.</summary>
    private void BuildDelayTaps(UiElementSpec spec, int x, int y, int w, int h)
    {
        if (root is null) return;
        var theme = StaticResources.Theme;
        var plate = UtilityWell(spec, x, y, w, h, "delay-taps");
        ChainDevice? device = CurrentDevice();
        var timeline = new DelayTapTimeline
        {
            device = device,
            effect = BuiltInEffects.For(device),
            core = ComponentFor(spec) ?? device?.Components.FirstOrDefault(c => c.ModuleTypeId is "fx.delay2" or "fx.delay" or "fx.dualdelay"),
            layer = Layer(plate, w, h, "taps"),
            owner = this,
            w = w,
            h = h,
            grid = theme.SurfaceBorder,
            dim = theme.SecondaryText,
            accent = Colour(spec.AccentColor, theme.CategoryEffects),
            well = Colour(spec.FillColor, theme.MeterWell),
            theme = theme,
            channel = liveChannelId,
            playing = SongAudioBridge.IsPlaying,
        };
        timeline.Draw();
        built.Add(new Built { Spec = spec, Root = plate, ApplyMulti = timeline.Draw, ApplyLiveDirect = timeline.Each });
    }

    private sealed partial class DelayTapTimeline
    {
        /// <summary>An echo's gain as a share of the half-height, on a decibel scale down to the tap floor.</summary>
        private static float Height(float gain)
            => gain <= 0 ? 0 : Math.Clamp((20f * MathF.Log10(gain) - TapLevelFloorDb) / -TapLevelFloorDb, 0f, 1f);
    }

    // ---- Chorus voices and sweep notches ------------------------------------------------------------------------------

    /// <summary>The voices of a modulated delay: each voice's dot at its delay, moving with the oscillator while it plays.</summary>
    private void BuildChorusVoices(UiElementSpec spec, int x, int y, int w, int h)
    {
        if (root is null) return;
        var theme = StaticResources.Theme;
        var plate = UtilityWell(spec, x, y, w, h, "chorus-voices");
        ChainDevice? device = CurrentDevice();
        ModuleInstance? core = ComponentFor(spec) ?? device?.Components.FirstOrDefault(c => ModulationDisplays.Voices.ContainsKey(c.ModuleTypeId));
        if (core is null || !ModulationDisplays.Voices.TryGetValue(core.ModuleTypeId, out var layout))
        {
            Caption(plate, "none", "Nothing here has modulated voices", theme.SecondaryText, S(10), S(6), w - S(20));
            return;
        }
        var accent = Colour(spec.AccentColor, theme.CategoryEffects);
        var surface = new VoiceSurface
        {
            owner = this,
            core = core,
            layout = layout,
            layer = Layer(plate, w, h, "voices"),
            rows = [],
            theme = theme,
            grid = theme.SurfaceBorder,
            dim = theme.SecondaryText,
            accent = accent,
            rightColour = Color.Lerp(accent, theme.BodyText, 0.45f),
            w = w,
            h = h,
            pad = S(10),
            labelRow = S(18),
            top = S(24),
            bottom = h - S(22),
            dotSize = Math.Max(6, S(8)),
            channel = liveChannelId,
            playing = SongAudioBridge.IsPlaying,
        };
        surface.axisLeft = surface.pad + S(18);
        surface.axisWidth = Math.Max(1, w - surface.axisLeft - surface.pad);
        surface.port = PortReader(device, core, surface.Bound);
        surface.Refresh();
        built.Add(new Built { Spec = spec, Root = plate, ApplyMulti = surface.Refresh, ApplyLiveDirect = surface.Bind });
    }

    /// <summary>A swept filter's response on a log-frequency axis, its notches and the band the sweep covers.</summary>
    private void BuildSweepNotches(UiElementSpec spec, int x, int y, int w, int h)
    {
        if (root is null) return;
        var theme = StaticResources.Theme;
        var plate = UtilityWell(spec, x, y, w, h, "sweep-notches");
        ChainDevice? device = CurrentDevice();
        ModuleInstance? core = ComponentFor(spec) ?? device?.Components.FirstOrDefault(c => ModulationDisplays.Sweeps.ContainsKey(c.ModuleTypeId));
        if (core is null || !ModulationDisplays.Sweeps.TryGetValue(core.ModuleTypeId, out var layout))
        {
            Caption(plate, "none", "Nothing here sweeps a filter", theme.SecondaryText, S(10), S(6), w - S(20));
            return;
        }
        var accent = Colour(spec.AccentColor, theme.CategoryEffects);
        int left = S(10), top = S(24);
        int plotW = Math.Max(1, w - 2 * left), plotH = Math.Max(1, h - top - S(18));
        var surface = new SweepSurface
        {
            owner = this,
            device = device,
            core = core,
            layout = layout,
            theme = theme,
            left = left,
            top = top,
            plotW = plotW,
            plotH = plotH,
            octaves = MathF.Log2(NotchHighHz / NotchLowHz),
            columns = Math.Max(48, plotW / 3),
            dotSize = Math.Max(5, S(7)),
            channel = liveChannelId,
            playing = SongAudioBridge.IsPlaying,
        };
        foreach (float hz in new[] { 100f, 1000f, 10000f })
        {
            int gx = left + (int)surface.XForHz(hz);
            plate.AddChild(new FilledRectangleElement(gx, top, 1, plotH, new TVFillSolidColor(theme.SurfaceBorder * 0.7f)), "grid-" + hz);
            Caption(plate, "grid-label-" + hz, ValueUnits.Hz(hz), theme.SecondaryText, gx - S(30), top + plotH + S(1), S(60), HorizontalAlignment.Center);
        }
        surface.band = new FilledRectangleElement(left, top, 1, plotH, new TVFillSolidColor(accent * 0.12f));
        plate.AddChild(surface.band, "band");
        surface.rightCurve = CurveIn(plate, "curve-right", accent * 0.5f, left, top, plotW, plotH, 1, false);
        surface.curve = CurveIn(plate, "curve", accent, left, top, plotW, plotH, S(2), false);
        surface.dots = new FilledRectangleElement[12];
        for (int i = 0; i < surface.dots.Length; i++)
        {
            surface.dots[i] = new FilledRectangleElement(0, 0, surface.dotSize, surface.dotSize,
                new TVFillRoundedColor(accent, surface.dotSize / 2f)) { Visible = false };
            plate.AddChild(surface.dots[i], "notch-" + i);
        }
        surface.readout = Caption(plate, "readout", "", theme.BodyText, left, S(5), plotW / 2);
        surface.rateText = Caption(plate, "rate", "", theme.SecondaryText, left + plotW / 2, S(5), plotW / 2, HorizontalAlignment.Right);
        surface.port = PortReader(device, core, surface.Bound);
        surface.RefreshShown();
        built.Add(new Built { Spec = spec, Root = plate, ApplyMulti = surface.RefreshShown, ApplyLiveDirect = surface.Bind });
    }

    // ---- Conditional elements -----------------------------------------------------------------------------------------

    /// <summary>
    /// An element shown only while its condition holds: while the component its ShownWhenSlot names is present, or,
    /// with a ShownWhenParam, while that parameter holds the ShownWhenValue.
    /// </summary>
    private void BuildConditional(UiElementSpec spec)
    {
        var before = new HashSet<Element>(Canvas.Children.Items);
        BuildElementCore(spec);
        var when = new WhenBinding
        {
            before = before,
            owner = CurrentDevice(),
            slot = ModuleUiExpand.ResolveSlot(spec.ShownWhenSlot, currentItem),
            presence = string.IsNullOrEmpty(spec.ShownWhenParam),
            spec = spec,
        };
        when.added = Canvas.Children.Items.Where(when.Added).ToList();
        when.Apply();
        if (when.added.Count > 0)
            built.Add(new Built { Spec = spec, Root = when.added[0], ApplyMulti = when.Apply });
    }

    // ---- Transfer curve -----------------------------------------------------------------------------------------------

    /// <summary>
    /// A dynamics or shaping stage's transfer curve: output level against input level with its threshold, low
    /// threshold and knee markers, or the shape itself, and a live dot while the song plays.
    /// </summary>
    private void BuildTransferCurve(UiElementSpec spec, int x, int y, int w, int h)
    {
        if (root is null) return;
        var layers = new TransferCurveLayers { owner = this, spec = spec, w = w, h = h, theme = StaticResources.Theme };
        layers.Build(UtilityWell(spec, x, y, w, h, "transfer-curve"), CurrentDevice(), ComponentFor(spec), Colour(spec.AccentColor, StaticResources.Theme.CategoryEffects));
        layers.Draw();
        built.Add(new Built { Spec = spec, Root = layers.box!, ApplyMulti = layers.Draw, ApplyLiveDirect = layers.Each });
    }

    private sealed partial class TransferCurveLayers
    {
        /// <summary>The curve, its markers and the threshold readout in <paramref name="plate"/>.</summary>
        internal void Build(FilledRectangleElement plate, ChainDevice? device, ModuleInstance? component, Color accent)
        {
            box = plate;
            var grid = theme.SurfaceBorder;
            box.AddChild(new FilledRectangleElement(0, h / 2, w, 1, new TVFillSolidColor(grid * 0.6f)), "mid-h");
            box.AddChild(new FilledRectangleElement(w / 2, 0, 1, h, new TVFillSolidColor(grid * 0.6f)), "mid-v");

            shaper = TransferCurveBinding.TryShape(device, spec, out _);
            if (shaper && component is not null && component.Params.GetValueOrDefault("points") > 0)
                drawn = new CurvePoints(component, w, h);

            if (!shaper)
                box.AddChild(new FilledRectangleElement(0, 0, w, h, new TVFillSolidColor(Color.Transparent)), "unity");
            curve = new GlowCurveElement { LineColor = accent, FillColor = accent, ShowFill = false, Glow = false, Thickness = Math.Max(1, owner.S(2)) };
            curve.Set<PositionTrait>(new TVVector(0, 0));
            curve.Set<SizeTrait>(new TVVector(w, h));
            box.AddChild(curve, "curve");

            if (!shaper)
            {
                int dotSize = Math.Max(5, owner.S(7));
                if (Placed("threshold"))
                {
                    thresholdLine = new FilledRectangleElement(0, 1, 1, h - 2, new TVFillSolidColor(accent * 0.5f));
                    box.AddChild(thresholdLine, "threshold-line");
                    thresholdDot = Dot("threshold-dot", accent, dotSize);
                    thresholdText = Text("", owner.fontSmall, theme.BodyText, owner.S(60));
                    box.AddChild(thresholdText, "threshold-text");
                }
                if (Placed("low") || spec.TransferMode == TransferCurveMode.SoftGate)
                {
                    lowLine = new FilledRectangleElement(0, 1, 1, h - 2, new TVFillSolidColor(theme.SecondaryText * 0.5f));
                    box.AddChild(lowLine, "low-line");
                    lowDot = Dot("low-dot", theme.SecondaryText, dotSize);
                }
                if (Placed("knee"))
                    kneeDot = Dot("knee-dot", theme.BodyText, dotSize);
            }

            metered = component;
            hasDot = component is not null && TransferCurveBinding.TryDotMeters(component, out inId, out grId) && inId is not null;
            shownIn = shownOut = shaper ? 0f : LevelBarsFloorDb;
        }
    }

    /// <summary>
    /// A drawn shaper curve, read from the shaper's stored points: the shape as a function, and the points that plot
    /// it across a display of the given size (input -1..1 left to right, output -1..1 bottom to top).
    /// </summary>
    private sealed class CurvePoints(ModuleInstance shaper, int w, int h)
    {
        private List<ShaperCurve.Point> points = [];
        private float[] tangents = [];

        /// <summary>Reads the shaper's points again and returns the shape.</summary>
        public Func<float, float> Refresh()
        {
            points = ShaperCurve.Read(shaper);
            tangents = ShaperCurve.Tangents(points);
            var shown = points;
            var slopes = tangents;
            return x => ShaperCurve.Evaluate(shown, slopes, x);
        }

        /// <summary>The shape plotted with <paramref name="perSide"/> segments either side of zero.</summary>
        public List<Vector2> Plot(int perSide)
        {
            int segments = Math.Max(2, perSide * 2);
            var plotted = new List<Vector2>(segments + 1);
            for (int i = 0; i <= segments; i++)
            {
                float x = -1f + 2f * i / segments;
                float y = Math.Clamp(ShaperCurve.Evaluate(points, tangents, x), -1.2f, 1.2f);
                plotted.Add(new Vector2((0.5f + x * 0.5f) * w, MathHelper.Clamp(h / 2f - y * h / 2f, 0, h)));
            }
            return plotted;
        }
    }

    // ---- EQ curve -----------------------------------------------------------------------------------------------------

    /// <summary>An equaliser's response with a handle per band; the response follows the device as its bands change.</summary>
    private void BuildEqCurve(UiElementSpec spec, int x, int y, int w, int h)
    {
        if (root is null) return;
        ChainDevice? device = CurrentDevice();
        if (EqCurveBinding.For(device, this) is not { } binding)
            return;
        var editor = new FrequencyResponseElement(binding.BandCount) { CurveColor = Colour(spec.AccentColor, StaticResources.Theme.CategoryEffects) };
        editor.Set<PositionTrait>(new TVVector(x, y));
        editor.Set<SizeTrait>(new TVVector(w, h));
        Canvas.AddChild(editor, "eq-curve-" + spec.Id);
        var cells = new EqCurveCells { Binding = binding, Editor = editor, Shape = new int[binding.BandCount], Owner = this, Spec = spec };
        for (int i = 0; i < cells.Shape.Length; i++) cells.Shape[i] = -1;
        cells.Refresh();
        built.Add(new Built { Spec = spec, Root = editor, ApplyMulti = cells.Refresh, ApplyLiveDirect = cells.Key });
    }

    /// <summary>The band of an EQ curve last brought forward, by spec; the host reads it to show that band's controls.</summary>
    private readonly Dictionary<Guid, int> shownBands = [];

    /// <summary>Brings a band of an EQ curve forward: it becomes the band the spec shows, and the surface redraws.</summary>
    private void ShowBand(UiElementSpec spec, int band)
    {
        shownBands[spec.Id] = band;
        SyncValues();
    }

    // ---- The XY pad's writes ------------------------------------------------------------------------------------------

    /// <summary>Whether a write to <paramref name="component"/> still lands: it is on the device the pad shows.</summary>
    private static bool CanApply(ModuleInstance component, ChainDevice device)
        => device.Components.Contains(component)
           || ChainMath.DescendantPaths(device).Any(path => path.Count > 0 && path[^1].Components.Contains(component));

    /// <summary>
    /// Writes an axis of the XY pad to its component's parameter: the value the modifiers project while dragging,
    /// committed as one edit when <paramref name="commit"/>.
    /// </summary>
    private void apply(ModuleInstance component, string paramId, float value, bool commit, float projected)
    {
        ChainDevice? device = DeviceProvider?.Invoke();
        if (device is null || !PresetMath.ComponentSlots(device.Components).TryGetValue(component.Id, out var slot))
            return;
        WriteParam?.Invoke(slot, paramId, float.IsFinite(projected) ? projected : value);
        if (commit)
            CommitParam?.Invoke();
    }

    // ---- The mod matrix list ------------------------------------------------------------------------------------------

    /// <summary>Fills the mod matrix list with the device's active routes, through its binding.</summary>
    private void RepaintModMatrixList(UiElementSpec spec, FilledRectangleElement box, Color accent, int w, int h, int rowsTop, int rowHeight)
        => new ModMatrixBinding { spec = spec, surface = this, accent = accent, box = box, w = w, h = h, rowsTop = rowsTop, rowHeight = rowHeight }
            .Repopulate();

    // ---- Discrete steps and the LFO strip's parameters ----------------------------------------------------------------

    /// <summary>
    /// A discrete control's step, already set on its component, is committed at once as one edit; the host arms the
    /// automation recorder on the committed change while it records.
    /// </summary>
    private void Arm(PortDescriptor desc) => CommitParam?.Invoke();

    /// <summary>One parameter of a component, read and set in place; the strip sends each change to the host itself.</summary>
    private sealed class ParamHandle(ModuleInstance component, PortDescriptor desc)
    {
        /// <summary>The parameter's value (its port's default while unset).</summary>
        public float Scalar
        {
            get => component.Params.TryGetValue(desc.Id, out float value) ? value : desc.Default;
            set => component.Params[desc.Id] = Math.Clamp(value, Math.Min(desc.Min, desc.Max), Math.Max(desc.Min, desc.Max));
        }
    }

    /// <summary>The parameter <paramref name="portId"/> of <paramref name="component"/>, or null when its module has no such port.</summary>
    private ParamHandle? Param(ModuleInstance component, string portId)
        => ModuleRegistry.Find(component, Definitions?.Invoke())?.FindPort(portId) is { } desc ? new ParamHandle(component, desc) : null;

    // ---- Device cards -------------------------------------------------------------------------------------------------

    /// <summary>The knobs a device card shows, in order.</summary>
    private static class DeviceControls
    {
        /// <summary>One knob of a card: the component and port it turns, and its caption.</summary>
        public sealed record Control(ModuleInstance Component, string PortId, string Caption);

        /// <summary>
        /// The device's own controls (its control components), then the ports its components put in the panel; with
        /// none of those, every control input when <paramref name="advanced"/>, else each component's primary ports.
        /// </summary>
        public static List<Control> For(ChainDevice device, IReadOnlyList<ModuleDefinition>? definitions, bool advanced)
        {
            var controls = new List<Control>();
            foreach (var component in device.Components)
                if (component.ModuleTypeId.StartsWith("ctl.", StringComparison.Ordinal))
                    controls.Add(new Control(component, "value", Named(component, definitions)));
            foreach (var component in device.Components)
                foreach (string port in component.InPanelPorts)
                    controls.Add(new Control(component, port, Named(component, definitions) + " " + PortName(component, port, definitions)));
            if (controls.Count > 0)
                return controls;

            foreach (var component in device.Components)
            {
                if (ModuleRegistry.Find(component, definitions) is not { } descriptor) continue;
                IEnumerable<PortDescriptor> ports = advanced
                    ? descriptor.Ports.Where(p => p.Direction == PortDirection.Input && p.Kind == PortKind.Continuous && p.Rate != PortRate.Scalar)
                    : descriptor.PrimaryPorts.Select(descriptor.FindPort).OfType<PortDescriptor>();
                foreach (var port in ports)
                    controls.Add(new Control(component, port.Id, port.Name));
            }
            return controls;
        }

        private static string Named(ModuleInstance component, IReadOnlyList<ModuleDefinition>? definitions)
            => string.IsNullOrWhiteSpace(component.Name) ? ModuleRegistry.ComponentLabel(component, definitions) : component.Name;

        private static string PortName(ModuleInstance component, string port, IReadOnlyList<ModuleDefinition>? definitions)
            => ModuleRegistry.Find(component, definitions)?.FindPort(port)?.Name ?? port;
    }
}
