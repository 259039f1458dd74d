using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GustUI;
using GustUI.Elements;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using RalriTor.Audio;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor;

// The utility displays whose state is a class of its own (LevelBarsSurface, StereoSurface, LaneSurface, and the
// channel-matrix, loudness and wave-preview surfaces below): each builder is a member of its state class, so the
// fields it fills are the state's own, and the surface starts it through the class's Build.
public sealed partial class ModuleUiSurface
{
    void BuildLevelBars(UiElementSpec spec, int x, int y, int w, int h) => LevelBarsSurface.Build(this, spec, x, y, w, h);

    void BuildStereoField(UiElementSpec spec, int x, int y, int w, int h) => StereoSurface.Build(this, spec, x, y, w, h);

    void BuildHaasLanes(UiElementSpec spec, int x, int y, int w, int h) => LaneSurface.Build(this, spec, x, y, w, h);

    void BuildChannelMatrix(UiElementSpec spec, int x, int y, int w, int h) => ChannelMatrixSurface.Build(this, spec, x, y, w, h);

    void BuildLoudness(UiElementSpec spec, int x, int y, int w, int h) => LoudnessSurface.Build(this, spec, x, y, w, h);

    void BuildWavePreview(UiElementSpec spec, int x, int y, int w, int h) => WavePreviewSurface.Build(this, spec, x, y, w, h);

    /// <summary>
    /// A display's state that builds itself: the surface members its builder calls, reached through the surface
    /// it belongs to.
    /// </summary>
    private abstract class SurfacePart
    {
        /// <summary>The surface the display belongs to.</summary>
        protected abstract ModuleUiSurface Surface { get; }

        /// <summary>The surface's panel, null once it is closed.</summary>
        protected FilledRectangleElement? root => Surface.root;

        /// <summary>The surface's built controls, which it refreshes.</summary>
        protected List<Built> built => Surface.built;

        /// <summary>The surface's title font at its scale.</summary>
        protected TVFont fontTitle => Surface.fontTitle;

        protected int S(float designPixels) => Surface.S(designPixels);

        protected FilledRectangleElement UtilityWell(UiElementSpec spec, int x, int y, int w, int h, string key)
            => Surface.UtilityWell(spec, x, y, w, h, key);

        protected EffectReader ReaderFor(UiElementSpec spec, string moduleTypeId) => Surface.ReaderFor(spec, moduleTypeId);

        protected TextElement Caption(Element parent, string key, string text, Color colour, int x, int y, int width,
            HorizontalAlignment alignment = HorizontalAlignment.Left)
            => Surface.Caption(parent, key, text, colour, x, y, width, alignment);

        protected Element NotLivePill(Element parent, string text, int w, bool atTop) => Surface.NotLivePill(parent, text, w, atTop);
    }

    private sealed partial class LevelBarsSurface : SurfacePart
    {
        protected override ModuleUiSurface Surface => owner;

        internal static void Build(ModuleUiSurface owner, UiElementSpec spec, int x, int y, int w, int h)
            => new LevelBarsSurface { owner = owner }.BuildLevelBars(spec, x, y, w, h);
    }

    private sealed partial class StereoSurface : SurfacePart
    {
        protected override ModuleUiSurface Surface => owner;

        internal static void Build(ModuleUiSurface owner, UiElementSpec spec, int x, int y, int w, int h)
            => new StereoSurface { owner = owner }.BuildStereoField(spec, x, y, w, h);
    }

    // ---- The Haas lanes: one lane per side, the undelayed side's impulse at zero and the delayed side's later --------

    private sealed partial class LaneSurface : SurfacePart
    {
        protected override ModuleUiSurface Surface => owner;

        internal static void Build(ModuleUiSurface owner, UiElementSpec spec, int x, int y, int w, int h)
            => new LaneSurface { owner = owner }.BuildHaasLanes(spec, x, y, w, h);

        /// <summary>The pixel of <paramref name="seconds"/> on the axis, whose span holds the delay.</summary>
        private int AxisX(float seconds, float span) => left + (int)Math.Round(axisW * Math.Clamp(seconds / span, 0f, 1f));

        /// <summary>Redraws the lanes when the delay or the delayed side changed.</summary>
        internal void ApplyHaasLanes()
        {
            var now = (reader.Port("delay"), reader.Port("channel") >= 0.5f);

            if (shown == now)
                return;

            shown = now;

            var (delay, rightDelayed) = now;
            float span = HaasSpan(delay);

            layer.ClearChildren();

            // Gridlines at every quarter of the span, labelled in milliseconds except at zero.
            for (int quarter = 0; quarter <= 4; quarter++)
            {
                int x = left + (int)Math.Round(axisW * quarter / 4.0);
                layer.AddChild(new FilledRectangleElement(x, top, 1, laneMid[1] + laneH / 2 - top,
                    new TVFillSolidColor(grid * 0.6f)), $"grid-{quarter}");

                if (quarter > 0)
                    Caption(layer, $"grid-label-{quarter}", ValueUnits.Format(ValueUnit.Milliseconds, span * 1000f * quarter / 4f, showUnit: false),
                        dim, Math.Min(x - S(24), w - S(50)), h - labelRow, S(48),
                        quarter == 4 ? HorizontalAlignment.Right : HorizontalAlignment.Center);
            }

            string[] sides = ["L", "R"];

            for (int lane = 0; lane < 2; lane++)
            {
                bool delayed = rightDelayed == (lane == 1);
                int mid = laneMid[lane];
                int x = AxisX(delayed ? delay : 0f, span);
                int barW = Math.Max(2, S(3));

                layer.AddChild(new FilledRectangleElement(left, mid, axisW, 1, new TVFillSolidColor(grid)), $"lane-{lane}");
                layer.AddChild(new FilledRectangleElement(x - barW / 2, mid - laneH / 2, barW, laneH,
                    new TVFillSolidColor(delayed ? accent : dim)), $"impulse-{lane}");
                Caption(layer, $"side-{lane}", sides[lane], dim, pad, mid - S(8), S(14));
            }

            caption.Set<TextTrait>(new TVText(delay <= 0f
                ? "no delay: both sides together"
                : $"{sides[rightDelayed ? 1 : 0]} later by {ValueUnits.Time(delay)}"));
        }

        /// <summary>Follows the live channel and play state, and redraws when a port moved.</summary>
        internal void ApplyHaasLanesLive(Guid channelId, bool isPlaying)
        {
            reader.Channel = channelId;
            reader.Playing = isPlaying;
            ApplyHaasLanes();
        }
    }

    // ---- The channel matrix: how much of each input reaches each output -----------------------------------------------

    private sealed partial class ChannelMatrixSurface : SurfacePart
    {
        public ModuleUiSurface owner = null!;
        public Color well;
        public Color accent;
        public Color negative;
        public EffectReader reader = null!;
        public int top;
        public int gap;
        public int cellW;
        public int cellH;
        public int left;
        public TextElement caption = null!;
        public IReadOnlyList<string> ports = [];
        public FilledRectangleElement[] bars = [];
        public TextElement[] values = [];
        public string? shown;

        protected override ModuleUiSurface Surface => owner;

        internal static void Build(ModuleUiSurface owner, UiElementSpec spec, int x, int y, int w, int h)
            => new ChannelMatrixSurface { owner = owner }.BuildChannelMatrix(spec, x, y, w, h);

        /// <summary>Redraws every cell when an amount moved: a bar from the centre line, right for a positive amount.</summary>
        internal void ApplyChannelMatrix()
        {
            int count = Math.Min(ports.Count, bars.Length);
            var amounts = new float[count];

            for (int i = 0; i < count; i++)
                amounts[i] = Math.Clamp(reader.Port(ports[i]), -1f, 1f);

            string key = string.Join("|", amounts.Select(a => a.ToString("R", CultureInfo.InvariantCulture)));

            if (key == shown)
                return;

            shown = key;

            for (int i = 0; i < count; i++)
            {
                int cellX = left + i % 2 * (cellW + gap);
                int rowY = top + i / 2 * (cellH + gap);
                int centre = cellX + cellW / 2;
                int reach = (int)Math.Round(Math.Abs(amounts[i]) * cellW / 2f);

                SetRect(bars[i], amounts[i] < 0 ? centre - reach : centre, rowY, reach, cellH);
                bars[i].Set<BackgroundFillTrait>(new TVFillSolidColor(amounts[i] < 0 ? negative : accent));
                values[i].Set<TextTrait>(new TVText(ValueUnits.Percent(amounts[i])));
            }

            caption.Set<TextTrait>(new TVText(count < 4 ? "" : Routing(amounts)));
        }

        /// <summary>What the four amounts do, in words, for the common settings; blank otherwise.</summary>
        private static string Routing(float[] a)
        {
            static bool Near(float v, float target) => MathF.Abs(v - target) < 0.005f;

            if (Near(a[0], 1) && Near(a[1], 0) && Near(a[2], 0) && Near(a[3], 1))
                return "straight through";
            if (Near(a[0], 0) && Near(a[1], 1) && Near(a[2], 1) && Near(a[3], 0))
                return "left and right swapped";
            if (a.All(v => Near(v, 0.5f)))
                return "mono";
            if (Near(a[0], 1) && Near(a[1], 0) && Near(a[2], 1) && Near(a[3], 0))
                return "left on both sides";
            if (Near(a[0], 0) && Near(a[1], 1) && Near(a[2], 0) && Near(a[3], 1))
                return "right on both sides";
            return "";
        }

        /// <summary>Follows the live channel and play state, and redraws when an amount moved.</summary>
        internal void ApplyChannelMatrixLive(Guid channelId, bool isPlaying)
        {
            reader.Channel = channelId;
            reader.Playing = isPlaying;
            ApplyChannelMatrix();
        }
    }

    // ---- The loudness meter: momentary and short-term bars, and the programme's readouts ------------------------------

    private sealed partial class LoudnessSurface : SurfacePart
    {
        public ModuleUiSurface owner = null!;
        public Theme theme = null!;
        public EffectReader reader = null!;
        public int left;
        public int scaleW;
        public int barH;
        public int[] barY = [];
        public int scaleTop;
        public FilledRectangleElement[] bars = [];
        public FilledRectangleElement targetLine = null!;
        public TextElement integrated = null!;
        public TextElement verdict = null!;
        public TextElement range = null!;
        public TextElement peak = null!;
        public TextElement loudest = null!;
        public Element notLive = null!;
        public float momentary;
        public float shortTerm;
        public float integratedLufs;
        public float lra;
        public float truePeak;
        public float maxMomentary;
        public float maxShortTerm;
        public float shownTarget;
        public string shownText = "";

        protected override ModuleUiSurface Surface => owner;

        internal static void Build(ModuleUiSurface owner, UiElementSpec spec, int x, int y, int w, int h)
            => new LoudnessSurface { owner = owner }.BuildLoudness(spec, x, y, w, h);

        /// <summary>The integrated figure's colour, from the current theme.</summary>
        private Color TextColor => theme.BodyText;

        /// <summary>The x position of <paramref name="lufs"/> on the bars' scale.</summary>
        private int Span(float lufs)
            => left + (int)Math.Round(scaleW * Math.Clamp((lufs - LevelBarsFloorDb) / -LevelBarsFloorDb, 0f, 1f));

        /// <summary>The programme loudness EBU R128 asks for, where the target line stands.</summary>
        private const float R128TargetLufs = -23f;

        private static float Target() => R128TargetLufs;

        /// <summary>Moves the target line to the module's target when it changed.</summary>
        internal void ApplyLoudness()
        {
            float target = Target();

            if (target == shownTarget)
                return;

            shownTarget = target;
            SetRect(targetLine, Span(target) - Math.Max(2, S(2)) / 2, scaleTop, Math.Max(2, S(2)),
                (int)targetLine.GetSize().Y);
            shownText = "";
            ApplyLoudnessLive();
        }

        /// <summary>Reads the module's loudness meters and redraws the bars and the readouts that changed.</summary>
        internal void ApplyLoudnessLive()
        {
            AudioTaps.WantLive();

            notLive.Visible = reader.Playing && !SongAudioBridge.TapsLive;

            momentary = reader.Meter("momentary") ?? momentary;
            shortTerm = reader.Meter("shortTerm") ?? shortTerm;
            integratedLufs = reader.Meter("integrated") ?? integratedLufs;
            lra = reader.Meter("range") ?? lra;
            truePeak = reader.Meter("truePeak") ?? truePeak;
            maxMomentary = reader.Meter("maxMomentary") ?? Math.Max(maxMomentary, momentary);
            maxShortTerm = reader.Meter("maxShortTerm") ?? Math.Max(maxShortTerm, shortTerm);

            float[] levels = [momentary, shortTerm];

            for (int i = 0; i < bars.Length && i < levels.Length; i++)
                SetRect(bars[i], left, barY[i], Span(levels[i]) - left, barH);

            string text = string.Join("|", integratedLufs, lra, truePeak, maxMomentary, maxShortTerm, Target());

            if (text == shownText)
                return;

            shownText = text;

            bool measured = integratedLufs > LoudnessFloorLufs;
            float target = Target();

            integrated.Set<TextTrait>(new TVText(measured ? Lufs(integratedLufs) : "—"));
            verdict.Set<TextTrait>(new TVText(!measured
                ? "listening…"
                : MathF.Abs(integratedLufs - target) <= LoudnessOnTargetLu
                    ? "on target (" + Lufs(target) + ")"
                    : integratedLufs > target
                        ? ValueUnits.Plain(integratedLufs - target) + " LU over " + Lufs(target)
                        : ValueUnits.Plain(target - integratedLufs) + " LU under " + Lufs(target)));
            range.Set<TextTrait>(new TVText("range " + ValueUnits.Plain(lra) + " LU"));
            peak.Set<TextTrait>(new TVText("true peak " + ValueUnits.Db(truePeak, false)
                + (truePeak > LoudnessTruePeakCeiling ? "  (over " + ValueUnits.Db(LoudnessTruePeakCeiling, false) + ")" : "")));
            loudest.Set<TextTrait>(new TVText("loudest " + Lufs(maxMomentary) + " M, " + Lufs(maxShortTerm) + " S"));
        }

        /// <summary>Follows the live channel and play state, then reads the meters.</summary>
        internal void ApplyLoudnessLive(Guid channelId, bool isPlaying)
        {
            reader.Channel = channelId;
            reader.Playing = isPlaying;
            ApplyLoudnessLive();
        }

        private static string Lufs(float value)
            => value <= LoudnessFloorLufs ? "—" : value.ToString("0.0", CultureInfo.CurrentCulture) + " LUFS";
    }

    // ---- The wave preview: a reference wave and what the effect makes of it -------------------------------------------

    private sealed partial class WavePreviewSurface : SurfacePart
    {
        public ModuleUiSurface owner = null!;
        public int w;
        public int h;
        public FilledRectangleElement plate = null!;
        public string response = "";
        public EffectReader reader = null!;
        public int pad;
        public int plotW;
        public int plotH;
        public int mid;
        public GlowCurveElement output = null!;
        public TextElement caption = null!;
        public string? shown;

        protected override ModuleUiSurface Surface => owner;

        internal static void Build(ModuleUiSurface owner, UiElementSpec spec, int x, int y, int w, int h)
            => new WavePreviewSurface { owner = owner }.BuildWavePreview(spec, x, y, w, h);

        /// <summary>One trace over the plot, parented to the plate; a filled trace fills to the zero line.</summary>
        private GlowCurveElement Plot(string key, Color colour, int thickness, bool fill)
        {
            var curve = new GlowCurveElement
            {
                LineColor = colour,
                FillColor = colour,
                ShowFill = fill,
                Glow = false,
                Thickness = Math.Max(1, thickness),
                Baseline = plotH / 2f,
            };
            curve.Set<PositionTrait>(new TVVector(pad, mid - plotH / 2));
            curve.Set<SizeTrait>(new TVVector(plotW, plotH));
            plate.AddChild(curve, key);
            return curve;
        }

        /// <summary>The samples as points across the plot, +1 at its top and -1 at its bottom.</summary>
        private List<Vector2> Wave(float[] samples)
        {
            var points = new List<Vector2>(samples.Length);

            for (int i = 0; i < samples.Length; i++)
                points.Add(new Vector2(plotW * i / (float)Math.Max(1, samples.Length - 1),
                    plotH / 2f * (1 - Math.Clamp(samples[i], -1f, 1f))));

            return points;
        }

        /// <summary>Renders the effect's preview again when a setting it draws from changed.</summary>
        internal void ApplyWavePreview()
        {
            (string Signature, Func<(float[] Samples, string Caption)> Prepare)? preview = response switch
            {
                "crush" => CrushPreview(reader),
                "pd" => PhaseDistortionPreview(reader),
                _ => null,
            };

            if (preview is not { } current || current.Signature == shown)
                return;

            shown = current.Signature;

            var (samples, text) = current.Prepare();
            output.Points = Wave(samples);
            caption.Set<TextTrait>(new TVText(text));
        }

        /// <summary>Follows the live channel and play state, and renders again when a setting moved.</summary>
        internal void ApplyWavePreviewLive(Guid channelId, bool isPlaying)
        {
            reader.Channel = channelId;
            reader.Playing = isPlaying;
            ApplyWavePreview();
        }
    }
}
