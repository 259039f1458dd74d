using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Audio;
using GustUI;
using GustUI.Elements;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using static RalriTor.Audio.SongAudioBridge;
using static System.MathF;
namespace RalriTor;
/// <summary>
/// Retained custom contents for the module being edited in the expanded device rack.
/// </summary>
public sealed partial class ModuleUiSurface
{
    // ---- The chorus voices: each voice's delay at the current oscillator phase ------------------------------
    //
    // The layout comes from the module's own schema through ModulationDisplays.VoiceLayout. The static scene
    // is rebuilt when the settings change; the dots move as the phase advances.

    private sealed class VoiceSurface
    {
        /// <summary>
        /// The device this surface is for. A mount keeps one control surface across devices, so a surface
        /// carries which device it drew or it would keep the previous device's display.
        /// </summary>
        public Guid channel;

        /// <summary>Whether playback is running.</summary>
        public bool playing;

        /// <summary>
        /// The horizontal axis: a delay of 0 sits at <c>axisLeft</c> and <c>span</c> at <c>axisLeft + axisWidth</c>.
        /// </summary>
        public int axisLeft, axisWidth;

        public double span;
        public ModuleInstance core;
        public Func<string, float> port;
        public ModulationDisplays.VoiceLayout layout;
        public string drawnKey;
        public (double, double)? drawnPhase;
        public FilledRectangleElement layer;
        public List<(FilledRectangleElement dot, int row, Func<double, double, float> delay)> rows;
        public int top;
        public int bottom;
        public Color grid;
        public ModuleUiSurface owner;
        public Color dim;
        public int w;
        public int h;
        public int labelRow;
        public Color rightColour;
        public Color accent;
        public int pad;
        public int dotSize;
        public Theme theme;
        public bool drawnLive;

        /// <summary>The device and playback state this surface was bound to.</summary>
        internal (Guid channel, bool playing) Bound() => (channel, playing);

        /// <summary>The pixel of <paramref name="seconds"/> on the horizontal axis, clamped to it.</summary>
        internal int AxisX(float seconds) => axisLeft + (int)Math.Round(axisWidth * Math.Clamp(seconds / span, 0, 1));

        /// <summary>
        /// Lays out everything that changes with the settings: the gridlines and axis numbers, the centre line,
        /// the travel extent of every voice, the voice names, and the readout.
        /// </summary>
        internal void EnsureStatic()
        {
            string key = SettingsKey(core, port);

            if (layout == null || key == drawnKey)
                return;

            drawnKey = key;
            // Forgetting the drawn phase makes the next UpdateLive reposition the new dots even if
            // the phase is unchanged.
            drawnPhase = null;
            layer.ClearChildren();
            rows.Clear();

            VoiceDisplay shown = layout(port);

            // The 10% headroom keeps the furthest-reaching voice short of the right end of the
            // axis.
            span = ModuleUiSurface.NiceDelaySpan(shown.Reach * 1.1);

            // Gridlines at every quarter of the span, labelled except at zero.
            for (int quarter = 0; quarter <= 4; quarter++)
            {
                // Quarter positions across the axis; a width of 400 gives offsets 0, 100, 200, 300
                // and 400.
                int x = axisLeft + (int)Math.Round(axisWidth * quarter / 4.0);

                layer.AddChild(new FilledRectangleElement(x, top, 1, bottom - top,
                    new TVFillSolidColor(grid * 0.6f)), key: $"grid-{quarter}");

                if (quarter > 0)
                {
                    TextElement tick = ModuleUiSurface.Text(ValueUnits.Format(ValueUnit.Milliseconds, (float)(span * quarter / 4), showUnit: false),
                        owner.fontSmall, dim, owner.S(64));
                    tick.Set<PositionTrait>(new TVVector(
                        x: Math.Min(x - owner.S(32), w - owner.S(66)), y: h - labelRow));
                    tick.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment {
                        Alignment = quarter == 4 ? GustUI.TraitValues.HorizontalAlignment.Right : GustUI.TraitValues.HorizontalAlignment.Center });
                    layer.AddChild(tick, key: $"grid-label-{quarter}");
                }
            }

            // The centre delay, which every voice swings about.
            layer.AddChild(new FilledRectangleElement(AxisX(shown.Centre), top, 1, bottom - top,
                new TVFillSolidColor(dim * 0.7f)), key: "centre-delay");

            int trackCount = shown.Tracks.Count;
            // Dividing by trackCount + 1 keeps every row off the top and bottom edges. A height of
            // 100 with 4 tracks gives a gap of 20 and rows at 20, 40, 60 and 80.
            float rowGap = (float)(bottom - top) / (trackCount + 1);

            // A bank split into two sides gets a divider between them.
            if (shown.SplitSides)
            {
                // Integer halving plus half a gap puts the divider midway between the last row of
                // the first side and the first of the second. With a gap of 20 and 4 tracks it is
                // 2.5 * 20 = 50, between the rows at 40 and 60. An odd count leaves the extra
                // track on the second side.
                int divider = top + (int)Math.Round(rowGap * (trackCount / 2 + 0.5f));
                layer.AddChild(new FilledRectangleElement(axisLeft, divider, axisWidth, 1,
                    new TVFillSolidColor(grid)), key: "sides");
            }

            // Starting from null labels the first track whenever its label is non-null, and then
            // every change of label after it.
            string side = null;

            for (int index = 0; index < trackCount; index++)
            {
                VoiceTrack track = shown.Tracks[index];
                int row = top + (int)Math.Round(rowGap * (index + 1));
                Color colour = track.Right ? rightColour : accent;

                // A label only where it changes, so each group is named once.
                if (track.Label != side)
                {
                    TextElement label = Text(track.Label, owner.fontSmall, dim, owner.S(GainTraceRangeDb));
                    label.Set<PositionTrait>(new TVVector(x: pad, y: row - owner.S(8)));
                    layer.AddChild(label, key: $"side-{index}");

                    side = track.Label;
                }

                // The voice's range of travel, drawn in its colour behind its dot.
                int left = AxisX(track.Min), right = AxisX(track.Max);

                // The travel bar is at least 1 pixel wide, so a voice that does not move still
                // shows, and 2 pixels thick, centred on the row.
                layer.AddChild(new FilledRectangleElement(left, row - owner.S(1), Math.Max(1, right - left),
                    Math.Max(2, owner.S(2)), new TVFillSolidColor(colour * 0.35f)), key: $"track-{index}");

                var dot = new FilledRectangleElement(0, 0, dotSize, dotSize,
                    new TVFillRoundedColor(colour, dotSize / 2));

                layer.AddChild(dot, key: $"voice-{index}");
                // Each row keeps its delay function, so UpdateLive can move the dot without
                // rebuilding the scene.
                rows.Add((dot, row, track.DelayAt));
            }

            // The layout's own caption, right-aligned at the top.
            TextElement readout = Text(shown.Caption, owner.fontSmall, () => theme.BodyText, owner.S(260));
            readout.Set<PositionTrait>(new TVVector(x: w - pad - owner.S(260), y: owner.S(4)));
            readout.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = GustUI.TraitValues.HorizontalAlignment.Right });
            layer.AddChild(readout, key: "readout");
        }

        /// <summary>Text colour for the readout, taken from the current theme.</summary>
        internal Color TextColour() => theme.BodyText;

        /// <summary>
        /// Moves the dots to where each oscillator phase sends them, and dims them while there is no live phase.
        /// </summary>
        internal void UpdateLive()
        {
            (double lfo, double lfoR)? phase = owner.LivePhase(channel, core);

            (double left, double right) = phase ?? (0, 0);

            // Skip the pass when nothing moved.
            if (drawnPhase is { } last && last.Item1 == left && last.Item2 == right
                && drawnLive == phase.HasValue)
                return;

            // Liveness is part of what was drawn, because a stopped display at phase (0, 0) and a
            // live one at (0, 0) differ in dot opacity.
            drawnPhase = (left, right);
            drawnLive = phase.HasValue;

            foreach ((FilledRectangleElement dot, int row, Func<double, double, float> delay) in rows)
            {
                double phaseNow = left, phaseThen = right;

                int x = AxisX(delay(phaseNow, phaseThen));

                // The offsets centre the dot on its delay and its row.
                dot.Set<PositionTrait>(new TVVector(x: x - dotSize / 2, y: row - dotSize / 2));

                // A stopped groove freezes the dots rather than hiding them, so the current settings stay readable.
                dot.Opacity = phase.HasValue ? 1f : 0.45f;
            }
        }

        /// <summary>
        /// Draws the static scene, building it if needed, then moves the dots.
        /// </summary>
        internal void Refresh()
        {
            // EnsureStatic must run first: it clears the dots, builds new ones at the origin and
            // resets drawnPhase, so the UpdateLive after it is always forced to place them. In the
            // other order the fresh dots would sit at the origin until the phase next moved.
            EnsureStatic();
            UpdateLive();
        }

        /// <summary>
        /// Rebinds this (possibly reused) surface to <paramref name="channelId"/>, records whether playback is
        /// running, and redraws.
        /// </summary>
        internal void Bind(Guid channelId, bool isPlaying)
        {
            // The channel is set before refreshing, so LivePhase reads the new device.
            channel = channelId;
            playing = isPlaying;
            Refresh();
        }
    }
    // ---- The stereo field: a fan for the stereo image, with correlation and balance meters -------------------
    //
    // The fan's half-angle follows Width, its centre line the mid level and its edges the side level, turned
    // by Pan. The two meters read the module's correlation and balance taps.

    private sealed partial class StereoSurface
    {
        public int w;
        public int h;
        public FilledRectangleElement box;
        public int cx;
        public int cy;
        public ModuleUiSurface owner;
        public Color dim;
        public int meterLeft;
        public int meterWidth;
        public Theme theme;
        public int barH;
        public Color well;
        public Color grid;
        public Color accent;
        public EffectReader reader;
        public (float, float, float, bool)? shown;
        public int radius;
        public GlowCurveElement fan;
        public GlowCurveElement edge;
        public TextElement settings;
        public Color warning;
        public FilledRectangleElement correlationBar;
        public TextElement correlationText;
        public int correlationTop;
        public FilledRectangleElement balanceBar;
        public TextElement balanceText;
        public int balanceTop;

        /// <summary>
        /// A glow curve of this field's size, already parented to the scene box.
        /// </summary>
        internal GlowCurveElement Outline(string key, Color colour, int thickness = 1)
        {
            var line = new GlowCurveElement { LineColor = colour, ShowFill = false, Glow = false,
                                              Thickness = Math.Max(1, thickness) };

            // The curve covers the whole field from its origin, so its points are in field pixels,
            // as At produces them.
            line.Set<PositionTrait>(new TVVector(x: 0, y: 0));
            line.Set<SizeTrait>(new TVVector(x: w, y: h));
            box.AddChild(line, key: key);

            return line;
        }

        /// <summary>
        /// A point at <paramref name="degrees"/> off straight ahead and <paramref name="length"/> pixels from the stereo centre.
        ///
        /// <para>Straight ahead is screen-up and positive turns to the right, so the sine carries the x offset and
        /// the cosine the y offset.</para>
        /// </summary>
        internal Vector2 At(float degrees, float length)
        {
            // Degrees to radians. 90 degrees gives sin 1 and cos 0, a point straight to the right
            // of the centre.
            float from = degrees * MathF.PI / 180f;

            return new Vector2(cx + length * MathF.Sin(from), cy - length * MathF.Cos(from));
        }

        /// <summary>
        /// One comparison bar with its title, reading and end labels; returns the bar, the reading and the bar's top.
        /// </summary>
        internal (FilledRectangleElement bar, TextElement value, int barTop) Meter(string key, string label, string leftEnd,
                                                                                        string rightEnd, int top)
        {
            owner.Caption(box, $"{key}-label", label, dim, meterLeft, top, meterWidth);

            // The reading sits right-aligned on the title's row.
            TextElement value = owner.Caption(box, $"{key}-value", "", theme.BodyText, meterLeft, top,
                meterWidth, HorizontalAlignment.Right);

            int barTop = top + owner.S(NotchLowHz);

            // The track, with a centre mark since both ends of a comparison are signal.
            box.AddChild(new FilledRectangleElement(meterLeft, barTop, meterWidth, barH,
                new TVFillSolidColor(Color.Lerp(well, grid, 0.35f))), key: $"{key}-track");
            box.AddChild(new FilledRectangleElement(meterLeft + meterWidth / 2, barTop - owner.S(2), 1, barH + owner.S(4),
                new TVFillSolidColor(dim)), key: $"{key}-centre");

            owner.Caption(box, $"{key}-min", leftEnd, dim, meterLeft, barTop + barH + owner.S(1), owner.S(SpectrumLowHz));
            owner.Caption(box, $"{key}-max", rightEnd, dim, meterLeft + meterWidth - owner.S(SpectrumLowHz),
                barTop + barH + owner.S(1), owner.S(SpectrumLowHz), HorizontalAlignment.Right);

            var bar = new FilledRectangleElement(meterLeft, barTop, 0, barH, new TVFillSolidColor(accent));

            box.AddChild(bar, key: $"{key}-marker");

            return (bar, value, barTop);
        }

        /// <summary>Redraws the fan only when a port actually moved, so this is free on frames where nothing did.</summary>
        internal void RefreshField()
        {
            (float mid, float width, var pan, var swap) = (reader.Port("mid"), reader.Port("width"), reader.Port("pan"), reader.Port("swap") >= 0.5f);

            var newShown = (mid, width, pan, swap);

            // The nullable tuple starts as null, so the first call after construction always
            // draws.
            if (shown == newShown)
                return;

            shown = newShown;

            float level = Math.Clamp(mid, 0, 1);
            // Width 0 to 1 opens the half-angle from 0 to 45 degrees. Above 1 it opens a further
            // 45 degrees, reaching 90 at width 6 and held there. Width 0.5 gives 22.5 degrees and
            // width 3 gives 45 + 45 * 0.4 = 63.
            float angle = width <= 1 ? 45 * width : 45 + 45 * Math.Min(1, (width - 1) / 5);
            float centre = Math.Clamp(pan, -1, 1) * 45;

            // At zero width the edge stays at the mid level; otherwise it reaches the rim.
            float edgeLevel = width <= 0 ? level : 1;

            var fanPoints = new List<Vector2>();
            var edgePoints = new List<Vector2>();

            // 25 samples step across the fan in twelfths from -1 to +1.
            for (int index = 0; index <= 24; index++)
            {
                // -1 at the left edge to +1 at the right.
                float edge = index / 24f * 2f - 1;
                // Reach runs linearly from the mid level at the centre line to edgeLevel at the
                // edges. With level 0.5 and edgeLevel 1, edge ±0.5 reaches 0.75 of the radius.
                float reach = radius * (level + (edgeLevel - level) * MathF.Abs(edge));
                Vector2 rim = At(centre + edge * angle, Math.Max(0, reach));

                edgePoints.Add(rim);
                // Each rim point is paired with the centre, so the fan is drawn as spokes from the
                // stereo centre.
                fanPoints.Add(new Vector2(cx, cy));
                fanPoints.Add(rim);
            }

            fan.Points = fanPoints;
            // Below a hundredth of a degree all rim points coincide, so the edge becomes a single
            // line from the centre out to the mid level.
            this.edge.Points = angle <= 0.01f
                ? new List<Vector2>([new Vector2(cx, cy), At(centre, radius * level)])
                : edgePoints;

            string policy = $"width {ValueUnits.Percent(width)}   mid {ValueUnits.Percent(mid)}";

            if (swap)
                policy += "   swapped";

            settings.Set<TextTrait>(new TVText(policy));
        }

        /// <summary>
        /// Fills a comparison bar from its reading, leaving an empty bar at the centre when there is none.
        /// </summary>
        internal void Meter(FilledRectangleElement bar, TextElement text, int barTop, float? value, bool isCorrelation)
        {
            int center = meterLeft + meterWidth / 2;

            // A missing reading collapses the bar to zero width at the centre. "not live" is shown
            // only while playing without live taps.
            if (value is not { } reading)
            {
                ModuleUiSurface.SetRect(bar, center, barTop, 0, barH);
                text.Set<TextTrait>(new TVText(reader.Playing && !SongAudioBridge.TapsLive ? "not live" : ""));
                return;
            }

            reading = Math.Clamp(reading, -1, 1);

            // Half the meter width spans a reading of 1. With a width of 200, -0.5 ends 50 pixels
            // left of centre.
            int end = center + (int)Math.Round(reading * (meterWidth / 2f));

            // The bar grows from the centre towards either end and is at least 1 pixel wide, so a
            // zero reading still shows.
            ModuleUiSurface.SetRect(bar, Math.Min(center, end), barTop, Math.Max(1, Math.Abs(end - center)), barH);

            // A negative correlation is a real warning, coloured as such; everything else is the one accent.
            bar.Set<BackgroundFillTrait>(new TVFillSolidColor(isCorrelation && reading < 0 ? warning : accent));

            // Correlation is shown to two decimals. Balance under 0.01 either way reads as centre.
            text.Set<TextTrait>(new TVText(isCorrelation
                ? ValueUnits.Format(ValueUnit.Coefficient, (MathF.Round(reading * 100) / 100), showUnit: true)
                : MathF.Abs(reading) < 0.01f
                    ? "centre"
                    : $"{ValueUnits.Percent(MathF.Abs(reading))}{(reading < 0 ? " left" : " right")}"));
        }

        /// <summary>Reads both comparison meters live.</summary>
        internal void RefreshMeters()
        {
            // Live taps are requested on every refresh, before either meter is read.
            AudioTaps.WantLive();

            Meter(correlationBar, correlationText, correlationTop, reader.Meter("correlation"), isCorrelation: true);
            Meter(balanceBar, balanceText, balanceTop, reader.Meter("balance"), isCorrelation: false);
        }

        /// <summary>
        /// Rebinds this (possibly reused) surface to <paramref name="channelId"/>, records whether playback is
        /// running, and redraws.
        /// </summary>
        internal void Bind(Guid channelId, bool isPlaying)
        {
            // The reader is pointed at the new device before redrawing, so both the field and the
            // meters read it rather than the previous one.
            reader.Channel = channelId;
            reader.Playing = isPlaying;
            RefreshField();
            RefreshMeters();
        }
    }
    // ---- The sweep display: a filter's response, plotted on a log-frequency axis ------------------------------
    //
    // The schema's sweep layout gives the response, the markers and the swept band for the current phase;
    // the surface redraws when the settings, the mix or the phase change.

    private sealed class SweepSurface
    {
        /// <summary>
        /// The device this surface is for. A mount keeps one control surface across devices, so a surface
        /// carries which device it drew or it would keep the previous device's display.
        /// </summary>
        public Guid channel;

        /// <summary>Whether playback is running.</summary>
        public bool playing;

        public int plotW;
        public float octaves;
        public int plotH;
        public Theme theme;
        public ModulationDisplays.SweepLayout layout;
        public ChainDevice device;
        public Func<string, float> port;
        public ModuleUiSurface owner;
        public ModuleInstance core;
        public string drawnKey;
        public GlowCurveElement curve;
        public GlowCurveElement rightCurve;
        public FilledRectangleElement[] dots;
        public int left;
        public int dotSize;
        public int top;
        public FilledRectangleElement band;
        public TextElement readout;
        public TextElement rateText;
        public int columns;

        /// <summary>The device and playback state this surface was bound to.</summary>
        internal (Guid channel, bool playing) Bound() => (channel, playing);

        /// <summary>Horizontal axis position for <paramref name="hz"/> in this module's log display.</summary>
        internal float XForHz(double hz)
            => plotW * Math.Clamp((float)Math.Log2(hz / 20) / octaves, 0, 1);
        /// <summary>Vertical axis position for <paramref name="db"/> in this module's response display.</summary>
        internal float YForDb(float db)
            => plotH * Math.Clamp((NotchTopDb - db) / 48f, 0, 1);
        /// <summary>Text color for the response display's readout, derived from the shared theme.</summary>
        internal Color TextColour()
            => theme.BodyText;

        /// <summary>
        /// Samples the filter at the current phase and updates every child, only when the settings, the mix or
        /// the phase changed.
        /// </summary>
        internal void RefreshShown()
        {
            if (layout == null)
                return;

            // The device's own mix, so the curve is the filter at the amount configured rather than at full.
            float mix = device?.Mix ?? 1;
            SweepDisplay shown = layout(port, mix);

            // A static layout is drawn at a fixed phase of (0, 0) and counts as live, so its dots
            // are never dimmed. Otherwise a null phase means no live phase and dims them.
            var phase = shown.Static ? ((double, double)?)(0, 0) : owner.LivePhase(channel, core);
            double phaseLfo = phase?.Item1 ?? 0;

            // Only the left phase enters the key, since the right curve is derived from it through
            // StereoOffset. Liveness is included so that stopping at the same phase still redraws
            // the dimming.
            string key = ModuleUiSurface.SettingsKey(core, port) + mix + "|" + phaseLfo + "|" + (phase != null);

            if (key == drawnKey)
                return;

            drawnKey = key;

            curve.Points = BuildCurve(shown, phaseLfo);
            // An empty list hides the second curve when the stereo offset is negligible.
            rightCurve.Points = shown.StereoOffset > 0.001f
                ? BuildCurve(shown, phaseLfo + shown.StereoOffset) : new List<Vector2>();

            var marks = shown.Markers(phaseLfo);

            for (int i = 0; i < dots.Length; i++)
            {
                // The dot pool caps how many markers can show; unused dots are hidden rather than
                // removed.
                dots[i].Visible = i < marks.Count;

                if (i < marks.Count)
                {
                    int x = left + (int)XForHz(marks[i].Hz);

                    dots[i].Set<PositionTrait>(new TVVector(x - dotSize / 2, top - dotSize / 2 - owner.S(2)));

                    // Dots dim while there is no live phase and fade with their marker's weight.
                    dots[i].Opacity = (phase != null ? 1f : 0.45f) * Math.Clamp(marks[i].Weight, 0.15f, 1);
                }
            }

            // Min and Max let the band draw when LowHz is above HighHz, and its width is at least
            // 1 pixel.
            int low = left + (int)XForHz(Math.Min(shown.LowHz, shown.HighHz));
            int high = left + (int)XForHz(Math.Max(shown.LowHz, shown.HighHz));

            band.Set<PositionTrait>(new TVVector(low, top));
            band.Set<SizeTrait>(new TVVector(Math.Max(1, high - low), plotH));

            readout.Set<TextTrait>(new TVText(shown.Caption));
            rateText.Set<TextTrait>(new TVText(shown.Static ? "" : ModulationDisplays.RateCaption(port)));
        }

        /// <summary>
        /// The response curve at phase <paramref name="at"/>: column `i` sits at `20 * 2^(octaves * i / columns)` Hz,
        /// so the final column is the axis max.
        /// </summary>
        internal List<Vector2> BuildCurve(SweepDisplay shown, double at)
        {
            var points = new List<Vector2>(columns + 1);

            for (int i = 0; i <= columns; i++)
            {
                // Columns are spaced evenly in octaves from 20 Hz. With 100 columns over 10
                // octaves, column 50 is 20 * 2^5 = 640 Hz and column 100 is 20480 Hz.
                double hz = 20 * Math.Pow(2, octaves * i / (double)columns);

                // The modulo wraps the phase into one cycle, so 1.25 reads as 0.25. This matters
                // for the right curve, whose phase plus StereoOffset can pass 1.
                points.Add(new Vector2(plotW * i / (float)columns, YForDb(shown.ResponseDb(hz, at % 1))));
            }

            return points;
        }

        /// <summary>
        /// Rebinds this (possibly reused) surface to <paramref name="channelId"/>, records whether playback is
        /// running, and redraws.
        /// </summary>
        internal void Bind(Guid channelId, bool isPlaying)
        {
            channel = channelId;
            playing = isPlaying;
            RefreshShown();
        }
    }
    // ---- The level bars: a gain module's tick per lane, and peak-held levels from its levelL/levelR meters ------

    private sealed partial class LevelBarsSurface
    {
        public int left;
        public int scaleW;
        public Theme theme;
        public ModuleUiSurface.EffectReader reader;
        public (float, float, bool, bool, bool)? shown;
        public ModuleUiSurface owner;
        public FilledRectangleElement[] ticks;
        public int[] barY;
        public FilledRectangleElement[] bars;
        public Color well;
        public Color accent;
        public TextElement readout;
        public TextElement flags;
        public Element notLive;
        public float[] level;
        public float[] hold;
        public int[] holdFrames;
        public int barH;
        public FilledRectangleElement[] holds;
        public Func<Color> textColour;
        public Func<Color> barColour;

        /// <summary>The x position of <paramref name="db"/> on the level scale.</summary>
        internal int Span(float db)
            => left + (int)Math.Round(scaleW * Math.Clamp((db - LevelBarsFloorDb) / 66f, 0f, 1f));
        /// <summary>Text color for a level bar's numeric label.</summary>
        internal Color TextColour()
            => theme.BodyText;

        /// <summary>Colour for the level bars, taken from the current theme.</summary>
        internal Color TraceColor
            => theme.BodyText;

        /// <summary>Recomputes every tick and bar from the live ports, when any of them actually moved.</summary>
        internal void Rebuild()
        {
            // Switch ports count as on from 0.5 upwards.
            var now = (reader.Port("gain"), reader.Port("pan"), reader.Port("invertL") >= 0.5f, reader.Port("invertR") >= 0.5f, reader.Port("mono") >= 0.5f);

            if (shown == now)
                return;

            shown = now;

            var (gain, pan, invertL, invertR, mono) = now;
            var (left0, right0) = Gain2Module.Balance(pan);

            float[] factors = [left0, right0];

            for (int lane = 0; lane < 2; lane++)
            {
                // A fully-off lane has no finite level, so its tick hides.
                float mark = factors[lane] <= 0 ? LevelBarsFloorDb : gain + 20f * MathF.Log10(factors[lane]);

                // Subtracting half the tick width centres the tick on its level.
                int x = Span(mark) - Math.Max(2, owner.S(2)) / 2;

                ticks[lane].Set<PositionTrait>(new TVVector(x, barY[lane] - owner.S(3)));
                ticks[lane].Visible = factors[lane] > 0;

                // The bar tint runs from 35% towards the accent at a factor of 0 up to the full
                // accent at 1.
                bars[lane].Set<BackgroundFillTrait>(new TVFillSolidColor(Color.Lerp(well, accent, 0.35f + 0.65f * factors[lane])));
            }

            // Pans within 0.005 of zero read as centre.
            string balance = MathF.Abs(pan) < 0.005f ? "centre" : $"{ValueUnits.Percent(MathF.Abs(pan))}{(pan < 0 ? " left" : " right")}";

            readout.Set<TextTrait>(new TVText($"{ValueUnits.Db(gain, true)}   pan {balance}"));

            var active = new List<string>(3);

            if (invertL)
                active.Add("invert L");

            if (invertR)
                active.Add("invert R");

            if (mono)
                active.Add("mono");

            flags.Set<TextTrait>(new TVText(string.Join("  ·  ", active)));
        }

        /// <summary>Reads both levels and pushes the two peak holders one animation frame forward.</summary>
        internal void Hold()
        {
            AudioTaps.WantLive();

            notLive.Visible = reader.Playing && !SongAudioBridge.TapsLive;

            string[] meter = ["levelL", "levelR"];

            for (int lane = 0; lane < 2; lane++)
            {
                // A missing meter reading counts as the floor, which lets the hold fall away.
                float db = reader.Meter(meter[lane]) ?? LevelBarsFloorDb;

                level[lane] = db;

                // A new peak restarts a 90-frame hold. Once that runs out, the holder falls 0.5 dB
                // per frame until it reaches the floor.
                if (db >= hold[lane])
                {
                    hold[lane] = db;
                    holdFrames[lane] = 90;
                }
                else if (--holdFrames[lane] <= 0)
                    hold[lane] = Math.Max(LevelBarsFloorDb, hold[lane] - 0.5f);

                // The clamp in Span keeps this width from going negative.
                ModuleUiSurface.SetRect(bars[lane], left, barY[lane], Span(level[lane]) - left, barH);

                int x = Span(hold[lane]);

                // At the floor the hold marker has zero width, so an idle lane shows no marker.
                ModuleUiSurface.SetRect(holds[lane], x - 1, barY[lane], hold[lane] > LevelBarsFloorDb
                    ? Math.Max(1, owner.S(1)) : 0, barH);
            }
        }

        /// <summary>
        /// Rebinds this (possibly reused) surface to <paramref name="channelId"/>, records whether playback is
        /// running, and redraws.
        /// </summary>
        internal void Bind(Guid channelId, bool isPlaying)
        {
            reader.Channel = channelId;
            reader.Playing = isPlaying;
            // Rebuild redraws the ticks and readout only if a port moved, while Hold always
            // advances the peak holders one frame.
            Rebuild();
            Hold();
        }
    }

    private sealed partial class LaneSurface
    {
        public ModuleUiSurface.EffectReader reader;
        public (float, bool)? shown;
        public FilledRectangleElement layer;
        public int left;
        public int axisW;
        public int top;
        public ModuleUiSurface owner;
        public int[] laneMid;
        public int laneH;
        public Color grid;
        public Color dim;
        public int w;
        public int h;
        public int labelRow;
        public int pad;
        public Color accent;
        public int right;
        public TextElement caption;
    }
}
