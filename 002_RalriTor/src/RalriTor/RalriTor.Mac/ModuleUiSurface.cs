/*
 * Builds four custom widgets for a module UI surface: a frequency-response preview, a 32-slot step
 * grid, an oscilloscope and a motion curve. Each builder creates a view object that holds the
 * element references and layout numbers. It lays out child elements on a panel or well, works out
 * which device component the widget reads, runs the view's sync once, and registers a Built entry.
 * The entry's ApplyMulti and ApplyLiveDirect callbacks let later updates redraw the view. All
 * pixel sizes pass through S, and each builder returns before adding anything when root is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GustUI;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Selbevex.Audio;
using Selbevex.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RalriTor;

public sealed partial class ModuleUiSurface
{
    /// <summary>
    /// Static, so a single map keyed by string is shared by every ModuleUiSurface instance in the
    /// process.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> ThemeTextures = new Dictionary<string, Texture2D>();
    private static readonly Dictionary<string, int> RowHeights = new Dictionary<string, int>();

    // ----- The response curve --------------------------------------------------------

    private void BuildSpectrumPreview(UiElementSpec spec, int x, int y, int w, int h)
    {
        var view = new SpectrumPreviewView { owner = this };
        // With no root nothing is drawn and no Built entry is registered, so this widget never
        // receives update callbacks.
        if (root is null) return;

        var theme = StaticResources.Theme;
        var accent = Colour(spec.AccentColor, theme.CategoryEffects);
        var border = theme.SurfaceBorder;
        var dim = theme.SecondaryText;

        view.box = UtilityWell(spec, x, y, w, h, "spectrum-preview");
        // A null Response becomes empty, which falls through to the empty module type below.
        view.response = spec.Response ?? "";
        // Only "ring" and "shift" pick a module type; any other response passes an empty id to
        // ReaderFor.
        string moduleType = view.response switch
        {
            "ring" => "fx.ringmod2",
            "shift" => "fx.freqshift",
            _ => "",
        };
        view.reader = ReaderFor(spec, moduleType);
        view.pad = S(10);
        view.top = S(26);
        // The plot stops S(NotchTopDb) above the well's bottom, leaving the strip where the
        // frequency labels sit at bottom + S(1).
        int bottom = h - S(NotchTopDb);
        // Math.Max keeps both plot sizes at least 1 even when the widget is narrower or shorter
        // than its padding.
        view.plotW = Math.Max(1, w - 2 * view.pad);
        view.plotH = Math.Max(1, bottom - view.top);
        // Stores the natural-log start of the frequency axis and its width up to 16 kHz, for the
        // view's frequency-to-x mapping.
        view.logLow = Math.Log(SpectrumLowHz);
        view.logSpan = Math.Log(16000d) - view.logLow;

        foreach (float hz in new float[] { 100f, 1000f, 10000f })
        {
            // XFor gives a position inside the plot, so pad is added to place the line in well
            // coordinates.
            int gridX = view.pad + (int)view.XFor(hz);
            view.box.AddChild(new FilledRectangleElement(gridX, view.top, 1, view.plotH,
                new TVFillSolidColor(border * 0.7f), 0), "grid-" + hz);
            // Each label is S(60) wide and shifted S(30) left, so its text is centred on the grid
            // line.
            Caption(view.box, "grid-label-" + hz, ValueUnits.Hz(hz), dim,
                gridX - S(30), bottom + S(1), S(60), HorizontalAlignment.Center);
        }

        // The input curve is dimmed and created before the output, so the output is the later
        // child.
        var input = view.Curve("input", dim * 0.6f, false);
        view.output = view.Curve("output", accent, true);
        view.caption = Caption(view.box, "caption", "", theme.BodyText, view.pad, S(5), view.plotW,
            HorizontalAlignment.Left);
        // Filled once from a fixed chord's spectrum, reading no ports, while the output curve is
        // left for Sync.
        input.Points = view.ToPoints(EffectPreview.Spectrum(EffectPreview.Chord()));
        view.shown = null;
        view.Sync();
        // Parameter changes go through Sync and live updates through SyncLive.
        built.Add(new Built { Spec = spec, Root = view.box, ApplyMulti = view.Sync, ApplyLiveDirect = view.SyncLive });
    }

    /// <summary>
    /// Returns a key and a render delegate; the key is the shift in the invariant round-trip "R"
    /// format, so any change in the value gives a different string.
    /// </summary>
    private static (string, Func<(float[], string)>) ShiftPreview(EffectReader reader)
    {
        var preview = new ShiftPreviewView();
        preview.shift = reader.Port("shift");
        return (preview.shift.ToString("R", CultureInfo.InvariantCulture),
            new Func<(float[], string)>(preview.Render));
    }

    private static (string, Func<(float[], string)>) RingPreview(EffectReader reader)
    {
        // All three ports are read now, and both the key and the closure below use these captured
        // values.
        float frequency = reader.Port("frequency");
        float bias = reader.Port("bias");
        float rectify = reader.Port("rectify");
        return (string.Join("|",
                frequency.ToString("R", CultureInfo.InvariantCulture),
                bias.ToString("R", CultureInfo.InvariantCulture),
                rectify.ToString("R", CultureInfo.InvariantCulture)),
            new Func<(float[], string)>(() =>
            {
                // The first test partial serves as the worked example in the caption.
                float partial = EffectPreview.TestPartials[0].Item1;
                // Rectify above half doubles the offset: with a partial of 440 and frequency 300
                // the offset is 600, so the text reads 440 becomes 160 and 1040; without rectify
                // it is 140 and 740.
                float offset = MathF.Abs(rectify) > 0.5f ? frequency * 2f : frequency;
                // Bias at or above 0.999 counts as fully dry. MathF.Abs reflects a negative lower
                // sideband, and the kept percentage is shown only when bias exceeds 0.005.
                string text = bias >= 0.999f
                    ? "bias 100%: the dry sound"
                    : ValueUnits.Hz(partial) + " becomes " + ValueUnits.Hz(MathF.Abs(partial - offset))
                      + " and " + ValueUnits.Hz(partial + offset)
                      + (bias > 0.005f ? "   (" + ValueUnits.Percent(bias, false) + " of it kept)" : "");
                return (EffectPreview.RingMod(frequency, bias, rectify), text);
            }));
    }

    // ----- The step grid -------------------------------------------------------------

    private void BuildStepGrid(UiElementSpec spec, int x, int y, int w, int h)
    {
        var view = new StepGridView { owner = this, w = w };
        if (root is null) return;

        view.theme = StaticResources.Theme;
        var well = Colour(spec.FillColor, view.theme.MeterWell);
        var accent = Colour(spec.AccentColor, view.theme.CategoryEffects);
        var border = view.theme.SurfaceBorder;
        var dim = view.theme.SecondaryText;

        // ClipChildren keeps the cells, handles and tab from drawing outside the panel.
        var panel = new FilledRectangleElement(x, y, view.w, h,
            new TVFillSolidColor(well), 1, view.theme.SurfaceBorder)
        {
            ClipChildren = true,
        };
        Canvas.AddChild(panel, "step-grid-" + spec.Id);

        // The device comes from currentItem first and falls back to DeviceProvider; the slot is
        // resolved relative to currentItem.
        ChainDevice? device = currentItem ?? DeviceProvider?.Invoke();
        view.core = device is null
            ? null
            : ModuleUiMath.ResolveComponent(device,
                ModuleUiExpand.ResolveSlot(spec.ComponentSlot, currentItem));
        // The pattern layout is looked up by the component's module type id, which is null when no
        // component resolved.
        view.layout = StepPatterns.For(view.core?.ModuleTypeId);

        int pad = S(8);
        view.left = pad;
        view.right = view.w - pad;
        view.top = S(24);
        view.bottom = h - S(8);
        view.plotW = Math.Max(1, view.right - view.left);
        view.plotH = Math.Max(1, view.bottom - view.top);
        // The gate foot is at least 3 high, and the level curve takes what remains of the plot
        // above it after an S(3) gap; for example, plotH 100 at scale 1 leaves levelH 93.
        view.footH = Math.Max(3, S(4));
        view.levelH = Math.Max(1, view.plotH - view.footH - S(3));

        // The readout is added before the null check so the "nothing here" message has somewhere
        // to appear.
        view.readout = Text("", fontSmall, view.ReadoutColour, S(360));
        view.readout.Set<PositionTrait>(new TVVector(pad, S(4)));
        panel.AddChild(view.readout, "readout");

        if (view.core is null || view.layout is null)
        {
            // Stops before any cells, handles or Built entry are created, so this panel shows only
            // the message.
            view.readout.Set<TextTrait>(new TVText("Nothing here plays a step pattern"));
            return;
        }

        view.channel = Guid.Empty;
        view.playing = false;
        view.port = PortReader(device, view.core, view.Live);

        // One cell per slot.
        var cells = new FilledRectangleElement[32];
        view.dividers = new FilledRectangleElement[32];
        view.bars = new FilledRectangleElement[32];
        view.ends = new FilledRectangleElement[32];

        view.gap = Math.Max(1, S(1));
        for (int i = 0; i < 32; i++)
        {
            // Adjacent Boundary values give a cell's edges, and the cell is inset by gap on both
            // sides; edges 10 and 30 with gap 1 give a cell at 11, 18 wide.
            int cellX = (int)view.Boundary(i);
            int cellB = (int)view.Boundary(i + 1);
            int cellW = Math.Max(1, cellB - cellX - 2 * view.gap);
            cells[i] = new FilledRectangleElement(cellX + view.gap, view.top, cellW, view.plotH,
                new TVFillSolidColor(border * 0.35f), 0);
            panel.AddChild(cells[i], "cell-" + i);

            // Each divider sits on its cell's left edge; the first is hidden because it would
            // coincide with the plot's left edge.
            view.dividers[i] = new FilledRectangleElement(cellX, view.top, 1, view.plotH,
                new TVFillSolidColor(border), 0)
            {
                Visible = i > 0,
            };
            panel.AddChild(view.dividers[i], "divider-" + i);
        }

        view.level = new GlowCurveElement
        {
            LineColor = accent,
            FillColor = accent,
            Thickness = Math.Max(1, S(2)),
            FillTopAlpha = 0.45f,
            FillBottomAlpha = 0.12f,
        };
        view.level.Set<PositionTrait>(new TVVector(view.left, view.top));
        view.level.Set<SizeTrait>(new TVVector(view.plotW, view.levelH));
        panel.AddChild(view.level, "level");

        // Rounding by half the foot height gives the gate bars round ends.
        int rounding = Math.Max(1, view.footH / 2);
        for (int i = 0; i < 32; i++)
        {
            // Gate bars start 1 wide at the origin and hidden, waiting for SyncStepGrid to place
            // them.
            view.bars[i] = new FilledRectangleElement(0, 0, 1, view.footH,
                new TVFillRoundedColor(accent, rounding), 0)
            {
                Visible = false,
            };
            panel.AddChild(view.bars[i], "gate-" + i);
        }

        // The veil is added after the gates and starts 1 wide, so sync can stretch it over slots
        // past the pattern length.
        view.veil = new FilledRectangleElement(view.left, view.top, 1, view.plotH,
            new TVFillSolidColor(well * 0.7f), 0);
        panel.AddChild(view.veil, "past-length");

        view.markerW = Math.Max(2, S(2));
        // The length marker rises S(6) above the plot top so it lines up with the tab drawn above.
        view.marker = new FilledRectangleElement(view.left, view.top - S(6), view.markerW, view.plotH + S(6),
            new TVFillSolidColor(view.MarkerColour), 0);
        panel.AddChild(view.marker, "length-marker");

        view.tabW = S(GainTraceRangeDb);
        view.tabH = S(GainTraceRangeDb);
        // The square tab sits fully above the plot with an S(2) gap.
        view.tab = new FilledRectangleElement(0, view.top - view.tabH - S(2), view.tabW, view.tabH,
            new TVFillRoundedColor(view.theme.BodyText * 0.8f, S(2)), 0);
        panel.AddChild(view.tab, "length-tab");

        view.playhead = new FilledRectangleElement(view.left, view.top, 1, view.plotH,
            new TVFillSolidColor(accent * 0.3f), 0)
        {
            Visible = false,
        };
        panel.AddChild(view.playhead, "playhead");

        view.stepsText = Text("", fontSmall, dim, S(160));
        view.stepsText.Set<PositionTrait>(
            new TVVector(view.w - pad - S(160), S(4)));
        view.stepsText.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment
        {
            Alignment = HorizontalAlignment.Right,
        });
        panel.AddChild(view.stepsText, "steps");

        // This transparent layer comes after every visible layer in child order and takes paint
        // drags over the whole plot.
        view.surface = new FilledRectangleElement(view.left, view.top, view.plotW, view.plotH,
            new TVFillSolidColor(Color.Transparent), 0);
        panel.AddChild(view.surface, "handles");

        // Each gate-end handle is 30% of one slot's width but at least 4; plotW 320 gives 10 per
        // slot, 3, then 4.
        view.edgeW = Math.Max(4, (int)(view.plotW / 32f * 0.3f));
        for (int i = 0; i < 32; i++)
        {
            view.ends[i] = new FilledRectangleElement(0, view.top, view.edgeW, view.plotH,
                new TVFillSolidColor(Color.Transparent), 0)
            {
                Visible = false,
            };
            panel.AddChild(view.ends[i], "gate-end-" + i);
        }

        // The tab handle is S(8) wider than the tab and spans from the panel top down to the plot,
        // giving a larger grab area.
        view.tabHandle = new FilledRectangleElement(0, 0, view.tabW + S(8), view.top,
            new TVFillSolidColor(Color.Transparent), 0);
        panel.AddChild(view.tabHandle, "length-handle");

        // An empty pattern, no drag and no drawn key form the starting state for the first
        // SyncStepGrid.
        view.shown = new StepPattern();
        view.drag = null;
        view.drawnKey = null;

        // Only interactive surfaces get drag handlers and tooltips; the gate-end handles stay
        // hidden either way until sync shows them.
        if (Interactive)
        {
            view.AddDirectedDrag(view.surface, view.PaintEdit, "MidiDraw");
            foreach (var end in view.ends)
            {
                view.AddDirectedDrag(end, view.GateEndEdit, "NoteLength");
                TooltipElement.Attach(end,
                    "Drag to hold this gate longer or shorter");
            }
            view.AddDirectedDrag(view.tabHandle, view.LengthEdit, "NoteLength");
            TooltipElement.Attach(view.tabHandle,
                "Drag to set how many steps the pattern plays");
            TooltipElement.Attach(view.surface,
                string.IsNullOrEmpty(spec.Tooltip)
                    ? "Click or drag to paint steps on or off; drag a gate's right edge to hold it"
                    : spec.Tooltip);
        }
        else
        {
            // Hiding the length handle leaves the tab visible but gives it nothing to grab.
            view.tabHandle.Visible = false;
        }

        view.SyncStepGrid();
        // Settings changes rebuild the grid through SyncStepGrid, while live data goes to
        // SyncSamples.
        built.Add(new Built { Spec = spec, Root = panel, ApplyMulti = view.SyncStepGrid, ApplyLiveDirect = view.SyncSamples });
    }

    // ----- The scope -----------------------------------------------------------------

    private void BuildOscilloscope(UiElementSpec spec, int x, int y, int w, int h)
    {
        var view = new ScopeView();
        if (root is null) return;

        var theme = StaticResources.Theme;
        var well = Colour(spec.FillColor, theme.MeterWell);
        var pen = Colour(spec.AccentColor, theme.CategoryEffects);
        var border = theme.SurfaceBorder;
        var dim = theme.SecondaryText;

        var panel = new FilledRectangleElement(x, y, w, h,
            new TVFillSolidColor(well), 1, theme.SurfaceBorder)
        {
            ClipChildren = true,
        };
        Canvas.AddChild(panel, "scope-" + spec.Id);
        if (Interactive && !string.IsNullOrEmpty(spec.Tooltip))
            TooltipElement.Attach(panel, spec.Tooltip);

        int pad = S(6);
        // The plot starts S(NotchTopDb) down, leaving the top strip for the source and time texts
        // placed at S(2).
        int top = S(NotchTopDb);
        int gridBottom = h - pad;
        view.plotW = Math.Max(1, w - 2 * pad);
        // The plot is at least 2 high so the centre and quarter lines below can fall on different
        // rows.
        view.plotH = Math.Max(2, gridBottom - top);

        // The centre line is bright; the lines at a quarter and three quarters, by integer
        // division, are drawn at 45% strength.
        int centre = top + view.plotH / 2;
        panel.AddChild(new FilledRectangleElement(pad, centre, view.plotW, 1,
            new TVFillSolidColor(border), 0), "centre");
        panel.AddChild(new FilledRectangleElement(pad, top + view.plotH / 4, view.plotW, 1,
            new TVFillSolidColor(border * 0.45f), 0), "quarter-up");
        panel.AddChild(new FilledRectangleElement(pad, top + 3 * view.plotH / 4, view.plotW, 1,
            new TVFillSolidColor(border * 0.45f), 0), "quarter-down");

        view.trace = new GlowCurveElement
        {
            LineColor = pen,
            ShowFill = false,
            Thickness = Math.Max(1, S(2)),
        };
        view.trace.Set<PositionTrait>(new TVVector(pad, top));
        view.trace.Set<SizeTrait>(new TVVector(view.plotW, view.plotH));
        panel.AddChild(view.trace, "trace");

        var sourceName = ScopeSourceName(spec.TapSource);

        var source = Text(sourceName, fontSmall, dim, S(200));
        source.Set<PositionTrait>(new TVVector(pad, S(2)));
        panel.AddChild(source, "source");

        view.timeText = Text("", fontSmall, dim, S(160));
        view.timeText.Set<PositionTrait>(new TVVector(w - pad - S(160), S(2)));
        view.timeText.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Right });
        panel.AddChild(view.timeText, "time-base");

        // The pill is created here and left for the view to show or hide.
        view.notLive = NotLivePill(panel, "Not live: press play again to see this device", w, false);
        (_, view.tapOut) = TapsFor(spec);
        // An empty tap source means the master output, matching the "Master" name from
        // ScopeSourceName.
        view.master = string.IsNullOrEmpty(spec.TapSource);
        view.sampleRate = SpectrumRate;
        // The sample buffer has a fixed ScopeWindow length, and points is refilled from it when
        // the trace is drawn.
        view.samples = new float[ScopeWindow];
        view.points = new List<Vector2>();
        view.Sync(Guid.Empty);
        // Only live updates are wired; the scope has no ApplyMulti because it draws samples, not
        // settings.
        built.Add(new Built { Spec = spec, Root = panel, ApplyLiveDirect = view.SyncLive });
    }

    /// <summary>The source name text for a scope: Master for the whole graph, "This device" or
    /// the binding's own name for the rest.</summary>
    private string ScopeSourceName(string? tapSource)
    {
        if (string.IsNullOrEmpty(tapSource)) return "Master";
        if (string.Equals(tapSource, "device", StringComparison.Ordinal))
            return "This device";
        if (string.Equals(tapSource, "device-input", StringComparison.Ordinal))
            return "What this device is fed";
        // Any other value is treated as a slot reference on the current device. The name falls
        // back to the module type id when empty, and an empty string is returned when nothing
        // resolves. The comparisons above are ordinal and so case-sensitive.
        ChainDevice? core = currentItem ?? DeviceProvider?.Invoke();
        var node = core is null
            ? null
            : ModuleUiMath.ResolveComponent(core,
                ModuleUiExpand.ResolveSlot(tapSource, currentItem));
        return node is not null ? (string.IsNullOrEmpty(node.Name) ? node.ModuleTypeId : node.Name) : "";
    }

    // ----- The motion curve ----------------------------------------------------------

    private void BuildMotionCurve(UiElementSpec spec, int x, int y, int w, int h)
    {
        var view = new MotionCurveView { owner = this };
        if (root is null) return;

        view.theme = StaticResources.Theme;
        var well = Colour(spec.FillColor, view.theme.MeterWell);
        var accent = Colour(spec.AccentColor, view.theme.CategoryEffects);
        var border = view.theme.SurfaceBorder;
        var dim = view.theme.SecondaryText;

        var panel = new FilledRectangleElement(x, y, w, h,
            new TVFillSolidColor(well), 1, view.theme.SurfaceBorder)
        {
            ClipChildren = true,
        };
        Canvas.AddChild(panel, "motion-curve-" + spec.Id);
        if (Interactive && !string.IsNullOrEmpty(spec.Tooltip))
            TooltipElement.Attach(panel, spec.Tooltip);

        ChainDevice? device = currentItem ?? DeviceProvider?.Invoke();
        view.core = device is null
            ? null
            : ModuleUiMath.ResolveComponent(device,
                ModuleUiExpand.ResolveSlot(spec.ComponentSlot, currentItem));
        // The layout is taken only when the module type id is registered in
        // ModulationDisplays.Curves; otherwise it stays null for Sync to handle.
        view.layout = view.core?.ModuleTypeId != null
            && ModulationDisplays.Curves.TryGetValue(view.core.ModuleTypeId, out var curveLayout)
                ? curveLayout
                : null;
        view.channel = Guid.Empty;
        view.playing = false;
        view.port = PortReader(device, view.core, view.Live);

        int pad = S(8);
        // The plot starts S(34) past the padding, leaving room for the y label on the left.
        view.left = pad + S(34);
        int right = w - pad;
        view.top = S(24);
        int bottom = h - S(NotchTopDb);
        view.plotW = Math.Max(1, right - view.left);
        view.plotH = Math.Max(1, bottom - view.top);

        // Five vertical lines at quarters of plotW by integer division, the first at full border
        // strength; plotW 201 puts them at 0, 50, 100, 150 and 201.
        for (int i = 0; i <= 4; i++)
        {
            panel.AddChild(new FilledRectangleElement(view.left + view.plotW * i / 4, view.top, 1, view.plotH,
                new TVFillSolidColor(border * (i == 0 ? 1f : 0.6f)), 0), "vgrid-" + i);
        }
        panel.AddChild(new FilledRectangleElement(view.left, bottom, view.plotW, 1,
            new TVFillSolidColor(border), 0), "floor");
        panel.AddChild(new FilledRectangleElement(view.left, view.top, view.plotW, 1,
            new TVFillSolidColor(border * 0.6f), 0), "ceiling");

        view.yLabel = Text("", fontSmall, dim, S(SpectrumLowHz));
        view.yLabel.Set<PositionTrait>(new TVVector(pad, view.top - S(2)));
        panel.AddChild(view.yLabel, "y-label");

        view.curve = new GlowCurveElement
        {
            LineColor = accent,
            FillColor = accent,
            Thickness = Math.Max(1, S(2)),
        };
        view.curve.Set<PositionTrait>(new TVVector(view.left, view.top));
        view.curve.Set<SizeTrait>(new TVVector(view.plotW, view.plotH));
        panel.AddChild(view.curve, "curve");

        // The progress dot is at least 6 square, and its corner radius of half its size makes it
        // round.
        view.dotSize = Math.Max(6, S(9));
        view.dot = new FilledRectangleElement(0, 0, view.dotSize, view.dotSize,
            new TVFillRoundedColor(accent, view.dotSize / 2), 0);
        panel.AddChild(view.dot, "progress-dot");

        // The caption is right-aligned inside a box ending at the right padding, and its colour
        // comes from the view.
        view.caption = Text("", fontSmall, view.CaptionColour, S(300));
        view.caption.Set<PositionTrait>(new TVVector(w - pad - S(300), S(4)));
        view.caption.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Right });
        panel.AddChild(view.caption, "caption");

        view.leftLabel = Text("", fontSmall, dim, S(80));
        view.leftLabel.Set<PositionTrait>(new TVVector(view.left, bottom + S(1)));
        panel.AddChild(view.leftLabel, "left");

        view.rightLabel = Text("", fontSmall, dim, S(80));
        view.rightLabel.Set<PositionTrait>(new TVVector(right - S(80), bottom + S(1)));
        view.rightLabel.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Right });
        panel.AddChild(view.rightLabel, "right");

        // Clearing the drawn key, settings and shown state before the first Sync leaves it no
        // earlier drawing to reuse.
        view.drawnKey = null;
        view.drawnSettings = null;
        view.shown = null;
        view.Sync();
        // Settings changes go through Sync and live playback through SyncLive.
        built.Add(new Built { Spec = spec, Root = panel, ApplyMulti = view.Sync, ApplyLiveDirect = view.SyncLive });
    }
}
