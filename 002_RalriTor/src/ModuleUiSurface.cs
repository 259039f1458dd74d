/*
 * Nested helpers of ModuleUiSurface that keep module widgets in step with a chain device and the
 * playing song: a delay tap plot, a transfer or shaper curve with markers, tap level bars, a
 * scrolling gain trace, an EQ curve editor bridge and dial value readers. Most follow one pattern:
 * fields are filled in by the owner, a Draw method builds or reshapes elements from the current
 * settings, and an Each method is called with a channel id and play state. Each pulls live meter
 * or tap readings from SongAudioBridge and moves markers or fills. Shown levels rise at once to a
 * new peak and fall back by the SpectrumFall fraction per call, and they rest at their floor when
 * stopped.
 */
namespace RalriTor;

using RalriTor.Audio;
using RalriTor.Data;
using RalriTor.Util;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Audio.Dsp;
using Selbevex.Audio.Vst;
using GustUI;
using GustUI.Elements;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

public sealed partial class ModuleUiSurface
{
    /// <summary>One delay's plot: the time grid, the taps left up and right down, and the readout of the delay time.</summary>
    private sealed partial class DelayTapTimeline {
        /// <summary>A dial's live value while the song plays, or null.</summary>
        public float? Dial(ModuleInstance dial) => playing && channel != Guid.Empty && SongAudioBridge.TryGetLiveParamValue(channel, dial.Id, "value", out float live) ? live : null;
        /// <summary>Reads the module's dials and redraws when the settings change.</summary>
        public void Draw()
        {
            // Without a device there are no dials to read, so the plot is left as it was.
            if (device == null) return;
            float time = Link("time");
            // Switch dials such as sync and ping-pong count as on from 0.5 upwards.
            bool sync = Link("sync") >= 0.5f;
            float division = Link("division");
            // The tempo falls back to 120 when there is no song or its BPM is not positive, so a
            // BPM of 0 draws as 120.
            var s = new Selbevex.Audio.DelaySettings(
                time,
                sync,
                division,
                SongRepository.Song?.Bpm is > 0 and var b ? b : 120,
                Link("feedback"),
                Link("tone"),
                Link("lowCut"),
                Link("highCut"),
                Link("pingPong") >= 0.5f,
                Link("width"),
                Link("offset"),
                Link("ratio"),
                Link("crosstalk"));
            // Rebuilding clears and recreates every element, so it only happens when the settings
            // differ from the last drawn ones.
            if (s == shown) return;
            shown = s;
            Draw(s);
        }
        /// <summary>Lays out the grid, the taps and the labels for the delay's current settings.</summary>
        public void Draw(Selbevex.Audio.DelaySettings settings)
        {
            // The layer is emptied first because each element is added again under the same name.
            layer!.ClearChildren();
            var taps = Selbevex.Audio.DelayTapMath.Taps(settings, 60d);
            double seconds = Selbevex.Audio.Delay2Module.EffectiveSeconds(settings.Time, settings.Sync, settings.Division, settings.Bpm);
            // This local list hides the cached field of the same name. It keeps at most 8 taps
            // whose louder side reaches 5% of full height, and it only sizes the axis.
            var shown = taps.Where(t => Height(Math.Max(t.Left, t.Right)) >= 0.05f).Take(8).ToList();
            // The span covers the last kept tap or two delay times, whichever is longer, plus 8%.
            // For a 0.25 s delay whose last kept tap is at 1.0 s, max(1.0, 0.5) × 1.08 = 1.08 s
            // goes to NiceDelaySpan. With no kept taps, 0.54 s goes in.
            double axis = NiceDelaySpan(Math.Max(shown.Count > 0 ? shown[^1].Seconds : seconds, seconds * 2) * 1.08);
            // The plot starts 14 scaled pixels past the inset to leave room for the L and R
            // letters, and its width never drops below 1.
            int inset = owner!.S(8), plotX = inset + owner.S(14), plotW = Math.Max(1, w - plotX - inset);
            // A 16-pixel strip at the bottom holds the time labels. midY centres the plot above
            // it, and half is the bar height available on each side, at least 1.
            int axisH = owner.S(16), midY = (h - axisH) / 2, half = Math.Max(1, midY - owner.S(6));
            // Five grid lines sit at 0, ¼, ½, ¾ and the full span.
            for (var i = 0; i <= 4; i++)
            {
                int x = plotX + (int)Math.Round(plotW * i / 4.0);
                layer.AddChild(new FilledRectangleElement(x, owner.S(4), 1, h - axisH - owner.S(4), new TVFillSolidColor(grid * 0.6f), 0, null), "grid-" + i);
                // The line at time zero gets no label.
                if (i > 0)
                {
                    var label = Text(Selbevex.Core.ValueUnits.Format(Selbevex.Core.ValueUnit.Seconds, (float)(axis * i / 4)), owner.fontSmall, dim, owner.S(64));
                    // The 64-wide label is centred on its line by moving it 32 left, but it is
                    // held back so it never passes the right edge.
                    label.Set<PositionTrait>(new TVVector(Math.Min(x - owner.S(32), w - owner.S(66)), h - axisH), "BuildDelayTaps");
                    // The last label is right-aligned so its text ends inside the plot.
                    label.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = i == 4 ? GustUI.TraitValues.HorizontalAlignment.Right : GustUI.TraitValues.HorizontalAlignment.Center }, "BuildDelayTaps");
                    layer.AddChild(label, "grid-label-" + i);
                }
            }
            // The centre line splits the left channel, drawn upward, from the right channel, drawn
            // downward.
            layer.AddChild(new FilledRectangleElement(plotX, midY, plotW, 1, new TVFillSolidColor(grid), 0, null), "centre");
            // L sits just above the centre line and R just below it, both at the left inset.
            var labelL = Text("L", owner.fontSmall, dim, owner.S(GainTraceRangeDb));
            labelL.Set<PositionTrait>(new TVVector(inset, midY - owner.S(NotchLowHz)), "BuildDelayTaps");
            layer.AddChild(labelL, "side-l");
            var labelR = Text("R", owner.fontSmall, dim, owner.S(GainTraceRangeDb));
            labelR.Set<PositionTrait>(new TVVector(inset, midY + owner.S(2)), "BuildDelayTaps");
            layer.AddChild(labelR, "side-r");
            // The dry signal is a full-height bar at time zero across both sides.
            layer.AddChild(new FilledRectangleElement(plotX, midY - half, Math.Max(1, owner.S(2)), half * 2, new TVFillSolidColor(dim * 0.7f), 0, null), "dry");
            int barW = Math.Max(2, owner.S(4));
            // Right-side bars use the accent colour blended 30% towards the well colour, which
            // tells them apart from the left side.
            var right = Microsoft.Xna.Framework.Color.Lerp(accent, well, 0.3f);
            // Every tap is drawn here, not only the eight kept above. The break assumes taps come
            // in rising time order, so drawing stops at the first tap past the axis.
            for (var i = 0; i < taps.Count; i++)
            {
                var t = taps[i];
                if (t.Seconds > axis) break;
                // Time maps linearly onto the plot width, and the bar is centred on its x. With
                // plotW 400 and an axis of 2 s, a tap at 0.5 s sits 100 px in, less half the bar
                // width.
                int x = plotX + (int)Math.Round(plotW * t.Seconds / axis) - barW / 2;
                int left = (int)Math.Round(half * Height(t.Left)), down = (int)Math.Round(half * Height(t.Right));
                // Sides that round to zero height add no element.
                if (left > 0)
                    layer.AddChild(new FilledRectangleElement(x, midY - left, barW, left, new TVFillSolidColor(accent), 0, null), "tap-l-" + i);
                if (down > 0)
                    layer.AddChild(new FilledRectangleElement(x, midY + 1, barW, down, new TVFillSolidColor(right), 0, null), "tap-r-" + i);
            }
            double timeSide = Selbevex.Audio.Delay2Module.EffectiveSeconds(settings.Time, settings.Sync, settings.Division, settings.Bpm);
            var readout = Selbevex.Core.ValueUnits.Format(Selbevex.Core.ValueUnit.Seconds, (float)timeSide);
            // In sync mode the readout leads with the division's label before the time in seconds.
            if (settings.Sync) readout = Selbevex.Audio.Dsp.TempoDivision.FromIndex(settings.Division).Label + "  " + readout;
            // When the ratio differs from 1, the right side's own time is added after a slash.
            if (settings.Ratio != 1f) readout += "  /  " + Selbevex.Core.ValueUnits.Format(Selbevex.Core.ValueUnit.Seconds, (float)Selbevex.Audio.Delay2Module.SideSeconds(timeSide, settings.Ratio, 0f).Item2);
            // The colour is passed as a function, so the readout follows theme changes without a
            // rebuild.
            var status = Text(readout, owner.fontSmall, () => theme!.BodyText, owner.S(160));
            // The readout box is 160 wide, right-aligned and pinned to the top-right corner.
            status.Set<PositionTrait>(new TVVector(w - inset - owner.S(160), owner.S(4)), "BuildDelayTaps");
            status.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = GustUI.TraitValues.HorizontalAlignment.Right }, "BuildDelayTaps");
            layer.AddChild(status, "time");
        }
        public Microsoft.Xna.Framework.Color Readout() => theme!.BodyText;
        /// <summary>Takes the channel and play state and redraws.</summary>
        public void Each(System.Guid channelId, bool isPlaying) { channel = channelId; playing = isPlaying; Draw(); }
    }

    /// <summary>Matches a port by its id.</summary>
    private sealed class PortFilter
    {
        /// <summary>
        /// Compared with ==, so the match is exact and case-sensitive.
        /// </summary>
        public string Port = default!;
        public bool Matches(PortDescriptor p) => p.Id == Port;
    }

    /// <summary>One transfer module's curve with its threshold, low-threshold and knee markers, and a live marker while the song plays.</summary>
    private sealed partial class TransferCurveLayers
    {
        public ModuleUiSurface owner = default!;
        public UiElementSpec spec = default!;
        public int w, h;
        public GustUI.Theme theme = default!;
        public FilledRectangleElement? box;
        public FilledRectangleElement? thresholdLine, thresholdDot, lowLine, lowDot, kneeDot;
        public TextElement? thresholdText;
        public GlowCurveElement? curve;
        /// <summary>
        /// When set, a curve object draws the plot, and Draw leaves the threshold markers where
        /// they are.
        /// </summary>
        public CurvePoints? drawn;
        /// <summary>
        /// The shaping function last used to draw, kept so Each can place the live marker on the
        /// same curve.
        /// </summary>
        public Func<float, float>? shapeNow;
        public Func<float, float>? domainNow;
        /// <summary>
        /// A shaper curve maps −1..1 input to output around a mid-height baseline instead of
        /// plotting levels in dB.
        /// </summary>
        public bool shaper;
        /// <summary>
        /// The last settings drawn. Under, Beyond and the markers all read them.
        /// </summary>
        public TransferSettings settings;
        public bool hasDot;
        public ModuleInstance? metered;
        public string? inId, grId;
        /// <summary>
        /// Smoothed live readings: linear amplitude in shaper mode, dB otherwise.
        /// </summary>
        public float shownIn, shownOut;
        private ChainDevice? Device() => owner.DeviceProvider?.Invoke();
        private bool Placed(string role) => TransferCurveBinding.TryPlace(Device(), spec, role, out _);
        /// <summary>
        /// Levels map to 0..w through TransferCurveMath.Position with LevelBarsFloorDb as the
        /// bottom of the scale.
        /// </summary>
        private float X(float db) => Selbevex.Core.TransferCurveMath.Position(db, LevelBarsFloorDb) * w;
        /// <summary>
        /// Y uses the same mapping flipped, so higher levels plot higher on screen.
        /// </summary>
        private float Y(float db) => h - Selbevex.Core.TransferCurveMath.Position(db, LevelBarsFloorDb) * h;
        private FilledRectangleElement Dot(string name, Microsoft.Xna.Framework.Color colour, int size)
        {
            // The dot is rounded to a radius of half its size and has a 1-pixel outline in the
            // body text colour.
            var dot = new FilledRectangleElement(0, 0, size, size, new TVFillRoundedColor(() => colour, size / 2, () => theme.BodyText, 1), 0, null);
            box!.AddChild(dot, name);
            return dot;
        }
        public void Draw()
        {
            ChainDevice? device = Device();
            // 97 points give 96 segments across the width.
            var points = new List<Vector2>(97);
            if (drawn != null)
            {
                // The refreshed shape and the domain are kept so Each can place the live marker
                // later.
                shapeNow = drawn.Refresh();
                domainNow = TransferCurveBinding.Domain(device, spec);
                // Returning here skips every threshold, low and knee marker.
                curve!.Baseline = h / 2f;
                curve.Points = drawn.Plot(48);
                return;
            }
            else if (shaper)
            {
                TransferCurveBinding.TryShape(device, spec, out var f);
                shapeNow = f;
                // Input is swept from −1 to 1 in 96 steps, so i = 48 samples input 0.
                for (var i = 0; i <= 96; i++)
                {
                    double db = f(-1f + 2f * i / 96);
                    // Output is limited to ±1.2 and then held inside the box, so values past ±1
                    // run flat along the top or bottom edge.
                    double clamped = Math.Clamp(db, -1.2d, 1.2d);
                    points.Add(new Vector2(i * w / 96f, MathHelper.Clamp(h / 2f - (float)clamped * h / 2f, 0f, h)));
                }
                curve!.Baseline = h / 2f;
                curve.Points = points;
                return;
            }
            else
            {
                // Settings are fetched once per draw and kept in the field for the markers and for
                // Each.
                settings = TransferCurveBinding.Settings(device, spec);
                for (var i = 0; i <= 96; i++)
                {
                    // Each column is turned back into an input level on the same scale that X
                    // uses.
                    float x = Selbevex.Core.TransferCurveMath.LevelAt(i / 96f, LevelBarsFloorDb);
                    float db = Selbevex.Core.TransferCurveMath.OutputDb(spec.TransferMode, ref settings, x);
                    points.Add(new Vector2(i * w / 96f, MathHelper.Clamp(Y(db), 0f, h)));
                }
                curve!.Points = ModuleUiSurface.Straighten(points);
            }
            // The threshold line sits at the threshold input, and its dot sits on the curve at
            // that input's output.
            float vx = X(settings.ThresholdDb);
            thresholdLine?.Set<PositionTrait>(new TVVector(vx, 1f), "BuildTransferCurve");
            ModuleUiSurface.PlaceDot(thresholdDot!, vx, MathHelper.Clamp(Y(Selbevex.Core.TransferCurveMath.OutputDb(spec.TransferMode, ref settings, settings.ThresholdDb)), 0f, h));
            if (thresholdText != null)
            {
                thresholdText.Set<TextTrait>(new TVText(ValueUnits.Db(settings.ThresholdDb)), "BuildTransferCurve");
                thresholdText.Set<PositionTrait>(new TVVector(Math.Min(vx + owner.S(5), w - owner.S(60)), owner.S(3)), "BuildTransferCurve");
            }
            // For a soft gate, the low marker is the threshold minus the tolerance, with a
            // negative tolerance treated as zero. A −30 dB threshold with 6 dB tolerance puts it
            // at −36 dB. Its dot sits at equal input and output, not on the curve.
            if (lowLine != null && spec.TransferMode == TransferCurveMode.SoftGate)
            {
                float below = settings.ThresholdDb - Math.Max(0f, settings.ToleranceDb);
                float vlx = X(below);
                lowLine.Set<PositionTrait>(new TVVector(vlx, 1f), "BuildTransferCurve");
                ModuleUiSurface.PlaceDot(lowDot!, vlx, MathHelper.Clamp(Y(below), 0f, h));
            }
            else if (lowLine != null)
            {
                float lx = X(settings.LowThresholdDb);
                lowLine.Set<PositionTrait>(new TVVector(lx, 1f), "BuildTransferCurve");
                ModuleUiSurface.PlaceDot(lowDot!, lx, MathHelper.Clamp(Y(Selbevex.Core.TransferCurveMath.OutputDb(spec.TransferMode, ref settings, settings.LowThresholdDb)), 0f, h));
            }
            if (kneeDot != null)
            {
                // The knee dot sits half the knee plus 4 dB past the threshold: below it for a
                // soft knee, above it otherwise. With a −20 dB threshold and 6 dB knee, that is
                // −27 dB or −13 dB.
                float knee = spec.TransferMode == TransferCurveMode.SoftKnee ? settings.ThresholdDb - settings.KneeDb / 2 - 4f : settings.ThresholdDb + settings.KneeDb / 2 + 4f;
                ModuleUiSurface.PlaceDot(kneeDot, X(knee), MathHelper.Clamp(Y(Selbevex.Core.TransferCurveMath.OutputDb(spec.TransferMode, ref settings, knee)), 0f, h));
            }
        }
        /// <summary>How far a level lies below the threshold, in decibels.</summary>
        public float Under(float db) => Math.Max(0f, settings.ThresholdDb - db);
        /// <summary>Twice the distance of a level beyond four decibels either side of the threshold.</summary>
        public float Beyond(float db) => 2f * Math.Max(0f, Math.Abs(db - settings.ThresholdDb) - 4f);
        public void Each(System.Guid channelId, bool playing)
        {
            // Live meter data is only requested when this curve shows a live dot.
            if (hasDot) AudioTaps.WantLive();
            // Any missing condition hides the marker and resets the smoothing to rest: 0 amplitude
            // for a shaper, the floor in dB otherwise.
            if (!hasDot || metered == null || !playing || !SongAudioBridge.TryGetLiveMeter(channelId, metered.Id, inId, out float inDb))
            {
                curve!.LiveMarker = null;
                shownIn = shownOut = shaper ? 0f : LevelBarsFloorDb;
                return;
            }
            if (shaper)
            {
                // dB becomes linear amplitude as 10^(dB/20), held to 0..1. For example, −6 dB
                // gives about 0.5.
                float share = Math.Clamp(MathF.Pow(10f, inDb / 20f), 0f, 1f);
                shownIn = share > shownIn ? share : shownIn + (share - shownIn) * SpectrumFall;
                // Amplitudes below 0.004 hide the marker instead of pinning it at the centre.
                if (shownIn < 0.004f) { curve!.LiveMarker = null; return; }
                float x = domainNow!(shownIn);
                double clamped = Math.Clamp(shapeNow!(x), -1.2d, 1.2d);
                // Shaper input −1..1 maps to 0..w, matching the sweep in Draw.
                curve!.LiveMarker = new Vector2((0.5f + x * 0.5f) * w, MathHelper.Clamp(h / 2f - (float)clamped * h / 2f, 0f, h));
                return;
            }
            // Without a gain-reduction meter, or when it can't be read, reduction counts as zero.
            float outDb = grId != null && SongAudioBridge.TryGetLiveMeter(channelId, metered.Id, grId, out float gr) ? gr
                : 0f;
            // The limiter subtracts the reading as it is. Other modes ignore negative readings. An
            // input of −10 dB with a reading of 4 gives −14 dB out.
            float outputIn = inDb - (spec.TransferMode == TransferCurveMode.Limiter ? outDb : Math.Max(0f, outDb));
            shownIn = inDb > shownIn ? inDb : shownIn + (inDb - shownIn) * SpectrumFall;
            shownOut = outputIn > shownOut ? outputIn : shownOut + (outputIn - shownOut) * SpectrumFall;
            // Inputs at or below −59.5 dB hide the marker.
            if (shownIn <= -59.5f) { curve!.LiveMarker = null; return; }
            curve!.LiveMarker = new Vector2(X(shownIn), MathHelper.Clamp(Y(shownOut), 0f, h));
        }
    }

    /// <summary>One or two tap level bars, each a moving fill on a ticked track.</summary>
    private sealed partial class TapBar
    {
        public int w, barH;
        public Microsoft.Xna.Framework.Color well;
        public GustUI.Theme? theme;
        public FilledRectangleElement host = default!;
        public float[] samples = default!;
        public bool pair;
        public float shownIn;
        public TapAddress? tapIn;
        public FilledRectangleElement? inBar;
        public float shownOut;
        public TapAddress? tapOut;
        public FilledRectangleElement? outBar;
        private FilledRectangleElement Track(int top, string name)
        {
            var track = new FilledRectangleElement(0, top, w, barH,
                new TVFillSolidColor(well), 1, theme!.SurfaceBorder);
            host.AddChild(track, name);
            // Ticks run every GainTraceRangeDb dB from −12 dB down to just above the floor. A
            // level lands at (1 − dB/floor) of the inner width, so −12 dB sits three quarters
            // across when the floor is −48 dB.
            for (float db = -12f; db > TapLevelFloorDb; db -= GainTraceRangeDb)
            {
                int x = (int)((1f - db / TapLevelFloorDb) * (w - 2));
                track.AddChild(new FilledRectangleElement(x, 1, 1, barH - 2,
                    new TVFillSolidColor(theme.SurfaceBorder), 0, null), "tick" + (int)db);
            }
            return track;
        }
        private FilledRectangleElement FillBar(FilledRectangleElement track, Microsoft.Xna.Framework.Color colour)
        {
            // The fill starts at zero width inside the track's 1-pixel border, and Each widens it.
            var fill = new FilledRectangleElement(1, 1, 0, Math.Max(1, barH - 2), new TVFillSolidColor(colour), 0, null);
            track.AddChild(fill, "bar");
            return fill;
        }
        /// <summary>A tap's peak level as a share of the bar, rising at once and falling smoothly; zero while stopped or without a tap.</summary>
        private float TapFraction(TapAddress? tap, System.Guid channelId, bool playing, float shown)
        {
            float target = 0f;
            // Samples land in the shared buffer only when playing, the tap exists, taps are live
            // and the copy succeeds. Otherwise the target stays 0 and the bar falls away.
            if (playing && tap is { } address && SongAudioBridge.TapsLive && SongAudioBridge.CopyTapSamples(channelId, address.Module, address.Ports, samples))
                target = MeterReadout.Target(MeterKind.Peak, true, MeterReadout.PeakDb(samples), TapLevelFloorDb) ?? 0f;
            return target > shown ? target : shown + (target - shown) * SpectrumFall;
        }
        public void Each(System.Guid channelId, bool playing)
        {
            // Live taps are requested on each call, even while stopped.
            AudioTaps.WantLive();
            // The input bar exists only for a pair, and the output bar is always updated.
            if (pair)
            {
                shownIn = TapFraction(tapIn, channelId, playing, shownIn);
                // The fraction scales the inner width, inside the border.
                inBar!.Set<SizeTrait>(new TVVector(Math.Max(0f, shownIn * (w - 2)), Math.Max(1, barH - 2)), "BuildTapLevels");
            }
            shownOut = TapFraction(tapOut, channelId, playing, shownOut);
            outBar!.Set<SizeTrait>(new TVVector(Math.Max(0f, shownOut * (w - 2)), Math.Max(1, barH - 2)), "BuildTapLevels");
        }
    }

    /// <summary>A scrolling trace of one meter's negated reading, one column per step.</summary>
    private sealed class GainTrace
    {
        /// <summary>
        /// columns is the length of the history ring buffer and the number of plotted points.
        /// </summary>
        public int columns, w;
        public float mid;
        public float[] history = default!;
        /// <summary>
        /// head is the next slot to write, which is also the oldest reading.
        /// </summary>
        public int head;
        public GlowCurveElement curve = default!;
        public DateTime last;
        public Selbevex.Core.ModuleInstance? metered;
        public UiElementSpec spec = default!;
        /// <summary>
        /// Fractional columns carried from call to call, so slow call rates still advance the trace
        /// at a steady pace.
        /// </summary>
        public double carry;
        public void Draw()
        {
            var points = new List<Vector2>(columns);
            for (var i = 0; i < columns; i++)
            {
                // Reading from head onward draws oldest first, so the newest reading is at the
                // right edge.
                float db = history[(head + i) % columns];
                // Readings are held between −12 dB and GainTraceRangeDb. The top of the range
                // plots 2 pixels from the top, and negatives plot below mid.
                float y = mid - MathHelper.Clamp(db, -12f, GainTraceRangeDb) / GainTraceRangeDb * (mid - 2);
                points.Add(new Vector2((float)i * (w - 1) / (columns - 1), y));
            }
            curve.Points = points;
        }
        public void Each(System.Guid channelId, bool playing)
        {
            AudioTaps.WantLive();
            var now = DateTime.UtcNow;
            // The clock is read before the play check, so time spent stopped is not replayed as a
            // burst of columns on resume.
            double secondsDt = (now - last).TotalSeconds;
            last = now;
            if (!playing || metered == null || string.IsNullOrEmpty(spec.ParamId)) return;
            // The meter reading is negated. An unreadable meter logs 0.
            float db = SongAudioBridge.TryGetLiveMeter(channelId, metered.Id, spec.ParamId!, out float valueDb) ? -valueDb : 0f;
            // The trace scrolls columns/3 columns per second, so it spans three seconds. With 90
            // columns and 0.05 s between calls, 1.5 steps accrue, one is taken and 0.5 carries.
            carry += secondsDt * columns / 3;
            // Steps are capped at columns, so a long pause refills the buffer once instead of
            // looping.
            int steps = Math.Min(columns, (int)carry);
            carry -= steps;
            for (var i = 0; i < steps; i++) { history[head] = db; head = (head + 1) % columns; }
            // The curve is rebuilt only when at least one column moved.
            if (steps > 0) Draw();
        }
    }
    /// <summary>
    /// Joins an EQ binding to its response editor. Shape caches each band's shape key so the
    /// response is only invalidated when a band's shape changes. Shape and the editor's Nodes must
    /// each hold at least BandCount entries.
    /// </summary>
    private sealed class EqCurveCells { public EqCurveBinding Binding = default!; public FrequencyResponseElement? Editor; public int[] Shape = default!;
        public ModuleUiSurface Owner = default!;
        public UiElementSpec Spec = default!;
        public float ResponseAt(float hz) => Binding.ResponseDb(hz);
        public (float Low, float High) ResponseRange(float lo, float hi) => Binding.ResponseRange(lo, hi);
        public float DescriptionAt(int band, float hz) => Binding.BandResponseDb(band, hz);
        /// <summary>Copies every band's point onto its node and invalidates the response when a band's shape changes.</summary>
        public void Refresh()
        {
            for (var i = 0; i < Binding.BandCount; i++)
            {
                EqCurveBinding.Point p = Binding.PointOf(i);
                // Nodes are indexed by band number, matching the binding's order.
                ResponseNode n = Editor!.Nodes[i];
                n.Hz = p.Hz;
                n.Db = p.Db;
                n.Q = p.Q;
                n.Enabled = p.On;
                n.MovesX = p.MovesX;
                n.MovesY = p.MovesY;
                n.HasQ = p.HasQ;
                n.Description = p.Description;
                int now = p.ShapeKey;
                if (Shape[i] != now)
                {
                    Shape[i] = now;
                    // Other field changes are copied without invalidating; only a changed shape
                    // key forces the response to be recomputed.
                    Editor.InvalidateResponse();
                }
            }
        }
        /// <summary>Moves a band to a new frequency, gain and Q.</summary>
        public void Drag(int band, float hz, float db, float q) => Apply(Binding.Move(band, hz, db, q));
        /// <summary>Resets a band.</summary>
        public void ResetBand(int band) => Apply(Binding.Reset(band));
        /// <summary>Adds a band at the given point and returns its index.</summary>
        public int AddAt(float hz, float db)
        {
            // The binding picks the new band's index and returns the parameter writes that create
            // it.
            int band = Binding.Add(hz, db, out var writes);
            Apply(writes);
            // Refresh runs after writing so the new or removed node appears straight away.
            Refresh();
            return band;
        }
        /// <summary>Removes a band.</summary>
        public void RemoveBand(int band)
        {
            Apply(Binding.Remove(band));
            Refresh();
        }
        /// <summary>
        /// Pending parameter edits are committed before the band is shown.
        /// </summary>
        public void FrontBand(int band) { Owner.CommitParam?.Invoke(); Owner.ShowBand(Spec, band); }
        public void Key(System.Guid channelId, bool playing) => Refresh();
        /// <summary>Writes one batch of parameters through the owner's route and syncs the shown values.</summary>
        public void Apply(List<(string Module, string Param, float Value)> writes)
        {
            // An empty batch writes nothing and skips the value sync.
            if (writes.Count == 0) return;
            // The batch route is preferred. Without it, each write goes singly, and with neither
            // set nothing is written but the values still resync.
            if (Owner.WriteParams != null) Owner.WriteParams(writes);
            else foreach ((string module, string param, float value) in writes) Owner.WriteParam?.Invoke(module, param, value);
            Owner.SyncValues();
        }
    }
    /// <summary>
    /// A dial's value: through the effect's declaration with live values while the song plays,
    /// otherwise the module's stored value or its port's default.
    /// </summary>
    private sealed class EffectDialReadout
    {
        /// <summary>
        /// Supplies the current channel and play state at the moment a value is read.
        /// </summary>
        public Func<(Guid Channel, bool Playing)> Live = default!;
        public ChainDevice? device;
        public EffectDeclaration? effect;
        public ModuleInstance? core;
        public float Value(string port)
        {
            (Guid channel, bool playing) = Live();
            // With an effect declaration, the value comes from EffectTemplate. A dial's live value
            // is used only while playing on a non-empty channel; otherwise it passes null.
            if (device != null && effect != null)
                return EffectTemplate.PortValue(effect, device, port, dial => playing && channel != Guid.Empty && SongAudioBridge.TryGetLiveParamValue(channel, dial.Id, "value", out float live) ? live : null);
            // With no declaration, a stored parameter wins over the port default.
            if (core != null && core.Params.TryGetValue(port, out float stored)) return stored;
            ModuleDescriptor? descriptor = core == null ? null : ModuleRegistry.Find(core);
            // A missing module, descriptor or port gives 0.
            return descriptor?.Ports.FirstOrDefault(p => p.Id == port)?.Default ?? 0f;
        }
    }
    /// <summary>A scalar dial's live reading while the song plays, and a match for its port.</summary>
    private sealed class ScalarDialBand
    {
        public bool Playing;
        public Guid Channel;
        public string Port = default!;
        /// <summary>
        /// Null unless playing on a non-empty channel with a live reading for the dial's value.
        /// </summary>
        public float? Dial(ModuleInstance dial) => Playing && Channel != Guid.Empty && SongAudioBridge.TryGetLiveParamValue(Channel, dial.Id, "value", out float live) ? live : null;
        public bool Matches(PortDescriptor p) => p.Id == Port;
    }
}
