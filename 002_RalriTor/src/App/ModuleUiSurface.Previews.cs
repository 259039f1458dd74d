using System;
using System.Collections.Generic;
using System.Globalization;
using GustUI.Elements;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor;

public sealed partial class ModuleUiSurface
{
    /// <summary>
    /// A spectrum preview: a test chord's spectrum and what the effect (a ring modulator or a frequency shifter)
    /// makes of it, on a log-frequency axis, with a caption.
    /// </summary>
    private sealed class SpectrumPreviewView
    {
        public ModuleUiSurface owner = null!;
        public FilledRectangleElement box = null!;
        public string response = "";
        public EffectReader reader = null!;
        public int pad;
        public int top;
        public int plotW;
        public int plotH;
        public double logLow;
        public double logSpan;
        public GlowCurveElement output = null!;
        public TextElement caption = null!;
        public string? shown;

        /// <summary>The x of <paramref name="hz"/> in the plot.</summary>
        internal float XFor(float hz) => (float)(plotW * Math.Clamp((Math.Log(Math.Max(1f, hz)) - logLow) / logSpan, 0, 1));

        /// <summary>A spectrum curve over the plot.</summary>
        internal GlowCurveElement Curve(string key, Color colour, bool fill) => CurveIn(box, key, colour, pad, top, plotW, plotH, fill ? 2 : 1, fill);

        /// <summary>
        /// Levels in decibels on log-spaced bins from <see cref="SpectrumLowHz"/> to 16 kHz as points across the plot,
        /// 0 dB at its top and <see cref="SpectrumFloorDb"/> at its bottom.
        /// </summary>
        internal List<Vector2> ToPoints(float[] levels)
        {
            var points = new List<Vector2>(levels.Length);
            for (int i = 0; i < levels.Length; i++)
                points.Add(new Vector2(plotW * i / (float)Math.Max(1, levels.Length - 1),
                    plotH * Math.Clamp(levels[i] / SpectrumFloorDb, 0f, 1f)));
            return points;
        }

        /// <summary>Renders the effect's spectrum again when a setting it draws from changed.</summary>
        internal void Sync()
        {
            (string Signature, Func<(float[] Samples, string Caption)> Prepare)? preview = response switch
            {
                "ring" => RingPreview(reader),
                "shift" => ShiftPreview(reader),
                _ => null,
            };
            if (preview is not { } current || current.Signature == shown) return;
            shown = current.Signature;
            var (samples, text) = current.Prepare();
            output.Points = ToPoints(EffectPreview.Spectrum(samples));
            caption.Set<TextTrait>(new TVText(text));
        }

        /// <summary>Follows the live channel and play state, and renders again when a setting moved.</summary>
        internal void SyncLive(Guid channelId, bool isPlaying)
        {
            reader.Channel = channelId;
            reader.Playing = isPlaying;
            Sync();
        }
    }

    /// <summary>A frequency shifter's preview: the test chord with every partial moved by the same number of hertz.</summary>
    private sealed class ShiftPreviewView
    {
        /// <summary>The shift in hertz (negative moves down).</summary>
        public float shift;

        /// <summary>The shifted chord at the analyser's rate, and a caption saying what happens to its lowest partial.</summary>
        internal (float[], string) Render()
        {
            var partials = EffectPreview.TestPartials;
            var samples = new float[SpectrumWindow];
            float total = 0;
            foreach (var partial in partials) total += Math.Abs(partial.Item2);
            foreach (var partial in partials)
            {
                double hz = Math.Abs(partial.Item1 + shift);
                for (int i = 0; i < samples.Length; i++)
                    samples[i] += (float)(partial.Item2 / Math.Max(1e-6f, total) * Math.Sin(2 * Math.PI * hz * i / SpectrumRate));
            }
            string text = Math.Abs(shift) < 0.05f
                ? "no shift: the chord as it is"
                : ValueUnits.Hz(partials[0].Item1) + " becomes " + ValueUnits.Hz(Math.Abs(partials[0].Item1 + shift))
                  + "  (every partial " + (shift > 0 ? "up" : "down") + " " + ValueUnits.Hz(Math.Abs(shift)) + ", so the chord no longer matches)";
            return (samples, text);
        }
    }
}
