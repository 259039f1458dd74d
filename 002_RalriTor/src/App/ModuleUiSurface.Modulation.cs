using System;
using System.Collections.Generic;
using System.Globalization;
using Selbevex.Audio;
using Selbevex.Audio.Dsp;
using Selbevex.Core;

namespace RalriTor;

public sealed partial class ModuleUiSurface
{
    /// <summary>A modulator's motion over one cycle, for the motion curve: its level (0..1) at each point of the cycle.</summary>
    private sealed class CurveDisplay
    {
        public required Func<double, double> Level { get; init; }

        /// <summary>The level at <paramref name="x"/> (0..1 of the cycle), 0..1.</summary>
        public float Y(double x) => (float)Level(x - Math.Floor(x));

        public string Caption { get; init; } = "";
        public string Left { get; init; } = "";
        public string Right { get; init; } = "";
        public string YLabel { get; init; } = "";
    }

    /// <summary>One voice of a modulated delay on one side, for the chorus voices display.</summary>
    private sealed class VoiceTrack
    {
        /// <summary>The group the voice belongs to ("L", "R", or the voice's own name).</summary>
        public required string Label { get; init; }

        /// <summary>Whether the voice plays on the right.</summary>
        public bool Right { get; init; }

        /// <summary>The shortest and longest delay the voice reaches, in milliseconds.</summary>
        public float Min { get; init; }
        public float Max { get; init; }

        /// <summary>The voice's delay in milliseconds at the left and right oscillator phases.</summary>
        public required Func<double, double, float> DelayAt { get; init; }
    }

    /// <summary>Every voice of a modulated delay and what they swing about, for the chorus voices display.</summary>
    private sealed class VoiceDisplay
    {
        public required IReadOnlyList<VoiceTrack> Tracks { get; init; }

        /// <summary>The delay every voice swings about, in milliseconds.</summary>
        public float Centre { get; init; }

        /// <summary>The longest delay any voice reaches, in milliseconds.</summary>
        public double Reach { get; init; }

        /// <summary>Whether the tracks fall in a left and a right group of equal size.</summary>
        public bool SplitSides { get; init; }

        public string Caption { get; init; } = "";
    }

    /// <summary>A swept filter at its settings, for the sweep display: its response and its moving notches.</summary>
    private sealed class SweepDisplay
    {
        /// <summary>The response in decibels at a frequency and an oscillator phase.</summary>
        public required Func<double, double, float> Response { get; init; }

        /// <summary>The notches at an oscillator phase: where they are and how deep (0..1).</summary>
        public required Func<double, IReadOnlyList<(double Hz, float Weight)>> MarkersAt { get; init; }

        public float ResponseDb(double hz, double phase) => Response(hz, phase);

        public IReadOnlyList<(double Hz, float Weight)> Markers(double phase) => MarkersAt(phase);

        /// <summary>The band the sweep moves through.</summary>
        public double LowHz { get; init; }
        public double HighHz { get; init; }

        /// <summary>Whether nothing moves (no depth or no rate), so the display needs no live phase.</summary>
        public bool Static { get; init; }

        /// <summary>How far ahead of the left the right side's oscillator runs, in cycles.</summary>
        public float StereoOffset { get; init; }

        public string Caption { get; init; } = "";
    }

    /// <summary>
    /// The displays of the modulated modules, made from the same settings and formulas their engine kernels use:
    /// the motion of a modulator, the voices of a modulated delay, the sweep of a swept filter.
    /// </summary>
    private static class ModulationDisplays
    {
        public delegate CurveDisplay CurveLayout(Func<string, float> port);

        public delegate VoiceDisplay VoiceLayout(Func<string, float> port);

        public delegate SweepDisplay SweepLayout(Func<string, float> port, float mix);

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The motion curves, by module type.</summary>
        public static readonly IReadOnlyDictionary<string, CurveLayout> Curves = new Dictionary<string, CurveLayout>(StringComparer.Ordinal)
        {
            ["mod.lfo"] = Lfo,
        };

        /// <summary>The voice layouts of the modulated delays, by module type.</summary>
        public static readonly IReadOnlyDictionary<string, VoiceLayout> Voices = new Dictionary<string, VoiceLayout>(StringComparer.Ordinal)
        {
            ["fx.chorus"] = port => Chorus(port("delay"), port("depth") * Math.Min(port("delay"), 0.02), port("rate"), port("spread"),
                Math.Clamp((int)MathF.Round(port("voices")), 1, 4)),
            ["fx.flanger"] = port => Chorus(port("delay"), port("depth") * port("delay"), port("rate"), port("stereo"), 1),
            ["fx.ensemble"] = port => Chorus(0.012, 0.004 * port("detune") + 0.0005, 0.7, port("spread"), 3),
            ["stock.chorus"] = port => Chorus(0.008, 0.006 * port("depth"), port("rate"), 1, 2),
        };

        /// <summary>The sweep layouts of the swept filters, by module type.</summary>
        public static readonly IReadOnlyDictionary<string, SweepLayout> Sweeps = new Dictionary<string, SweepLayout>(StringComparer.Ordinal)
        {
            ["fx.phaser"] = Phaser,
            ["fx.flanger"] = Flanger,
        };

        /// <summary>The oscillator's rate as the display names it: the note when synced, else Hz.</summary>
        public static string RateCaption(Func<string, float> port)
            => port("sync") >= 0.5f
                ? TempoDivision.FromIndex(port("division")).Label
                : ValueUnits.Hz(port("rate"));

        // ---- The LFO (mod.lfo): its wave over one cycle, scaled by its depth, as LfoKernel draws it ---------------------

        private static CurveDisplay Lfo(Func<string, float> port)
        {
            int wave = (int)MathF.Round(port("wave"));
            float depth = Math.Clamp(port("depth"), 0, 1);
            var points = wave == 5 ? DrawnShape(port) : null;
            string[] names = ["Sine", "Triangle", "Saw", "Square", "Random", "Drawn"];

            double Shape(double p) => wave switch
            {
                1 => 1 - Math.Abs(p * 2 - 1),
                2 => p,
                3 => p < 0.5 ? 1 : 0,
                // A random LFO holds a new value each cycle; the cycle shows as one held step.
                4 => 0.5,
                5 => LfoShape.ValueAt(points!, (float)p),
                _ => 0.5 - 0.5 * Math.Cos(2 * Math.PI * p),
            };

            return new CurveDisplay
            {
                Level = p => Shape(p) * depth,
                Caption = names[Math.Clamp(wave, 0, names.Length - 1)] + "  ·  " + RateCaption(port)
                    + (depth < 0.999f ? "  ·  depth " + ValueUnits.Percent(depth, false) : ""),
                Left = "0",
                Right = "1 cycle",
                YLabel = "out",
            };
        }

        /// <summary>A drawn LFO's points, from the ports it stores them in.</summary>
        private static List<LfoShape.Point> DrawnShape(Func<string, float> port)
        {
            int count = Math.Clamp((int)port("lpoints"), 0, LfoShape.MaxPoints);
            var points = new List<LfoShape.Point>(count);
            for (int i = 0; i < count; i++)
                points.Add(new LfoShape.Point(port("lx" + i.ToString(Inv)), port("ly" + i.ToString(Inv))));
            return LfoShape.Legalise(points);
        }

        // ---- The modulated delays (ChorusKernel): each voice's delay on each side ---------------------------------------

        /// <summary>
        /// Voices read at <c>base + depth · (½ + ½ sin 2π(phase + v/voices))</c>, the right side a quarter-cycle times
        /// <paramref name="spread"/> ahead, as ChorusKernel reads them. Times in seconds in, milliseconds out.
        /// </summary>
        private static VoiceDisplay Chorus(double baseDelay, double depth, double rate, double spread, int voices)
        {
            float Ms(double seconds) => (float)(seconds * 1000);
            var tracks = new List<VoiceTrack>(voices * 2);

            foreach (bool right in new[] { false, true })
            {
                for (int v = 0; v < voices; v++)
                {
                    double offset = v / (double)voices + (right ? 0.25 * spread : 0);
                    tracks.Add(new VoiceTrack
                    {
                        Label = right ? "R" : "L",
                        Right = right,
                        Min = Ms(baseDelay),
                        Max = Ms(baseDelay + depth),
                        DelayAt = (phase, _) => Ms(baseDelay + depth * (0.5 + 0.5 * Math.Sin(2 * Math.PI * (phase + offset)))),
                    });
                }
            }

            return new VoiceDisplay
            {
                Tracks = tracks,
                Centre = Ms(baseDelay + depth / 2),
                Reach = Ms(baseDelay + depth),
                SplitSides = true,
                Caption = (voices == 1 ? "1 voice" : voices + " voices") + "  ·  "
                    + ValueUnits.Format(ValueUnit.Milliseconds, Ms(baseDelay + depth / 2)) + " ± "
                    + ValueUnits.Format(ValueUnit.Milliseconds, Ms(depth / 2)) + "  ·  " + ValueUnits.Hz((float)rate),
            };
        }

        // ---- The phaser (PhaserKernel): all-pass stages about a swept centre, summed with the dry signal ----------------

        /// <summary>
        /// Stages first-order all-passes at <c>centre · 2^(2·depth·sin 2π phase)</c> summed with the dry half: each
        /// stage turns the phase by <c>2·atan(f/fc)</c>, and the sum cancels where the total reaches an odd half-turn.
        /// The device's mix blends the result with the dry signal.
        /// </summary>
        private static SweepDisplay Phaser(Func<string, float> port, float mix)
        {
            int stages = Math.Clamp(((int)MathF.Round(port("order")) + 1) * 2, 2, 12);
            double centre = Math.Max(20, port("centre"));
            double depth = Math.Clamp(port("depth"), 0, 1);
            double rate = port("rate");
            double spread = port("spread");

            double BreakAt(double phase) => centre * Math.Pow(2, depth * 2 * Math.Sin(2 * Math.PI * phase));

            float Response(double hz, double phase)
            {
                double turn = -2 * stages * Math.Atan(hz / BreakAt(phase));
                // (1 - mix) · dry + mix · ½(dry + all-passed)
                double re = (1 - mix) + mix * 0.5 * (1 + Math.Cos(turn));
                double im = mix * 0.5 * Math.Sin(turn);
                return (float)(20 * Math.Log10(Math.Max(1e-6, Math.Sqrt(re * re + im * im))));
            }

            IReadOnlyList<(double Hz, float Weight)> Notches(double phase)
            {
                var notches = new List<(double, float)>();
                for (int k = 0; ; k++)
                {
                    double angle = (Math.PI / 2 + k * Math.PI) / stages;
                    if (angle >= Math.PI / 2) break;
                    notches.Add((BreakAt(phase) * Math.Tan(angle), Math.Clamp(mix, 0f, 1f)));
                }
                return notches;
            }

            return new SweepDisplay
            {
                Response = Response,
                MarkersAt = Notches,
                LowHz = centre * Math.Pow(2, -2 * depth),
                HighHz = centre * Math.Pow(2, 2 * depth),
                Static = depth <= 0 || rate <= 0,
                StereoOffset = (float)(spread * 0.25),
                Caption = stages + " stages  ·  " + ValueUnits.Hz((float)centre)
                    + (depth > 0 ? " ± " + (2 * depth).ToString("0.#", Inv) + " oct" : ""),
            };
        }

        // ---- The flanger (ChorusKernel, one voice): a comb from the dry and the swept delayed copy ----------------------

        /// <summary>
        /// Dry and delayed copies at 0.7 each: notches where the delay is an odd number of half-periods, at
        /// <c>(2k + 1) / 2τ</c> with <c>τ = delay + depth · delay · (½ + ½ sin 2π phase)</c>.
        /// </summary>
        private static SweepDisplay Flanger(Func<string, float> port, float mix)
        {
            double delay = Math.Max(1e-5, port("delay"));
            double depth = port("depth") * delay;
            double rate = port("rate");
            double stereo = port("stereo");

            double TauAt(double phase) => delay + depth * (0.5 + 0.5 * Math.Sin(2 * Math.PI * phase));

            float Response(double hz, double phase)
            {
                double turn = -2 * Math.PI * hz * TauAt(phase);
                double re = (1 - mix) + mix * 0.7 * (1 + Math.Cos(turn));
                double im = mix * 0.7 * Math.Sin(turn);
                return (float)(20 * Math.Log10(Math.Max(1e-6, Math.Sqrt(re * re + im * im))));
            }

            IReadOnlyList<(double Hz, float Weight)> Notches(double phase)
            {
                var notches = new List<(double, float)>();
                double tau = TauAt(phase);
                for (int k = 0; k < 24; k++)
                {
                    double hz = (2 * k + 1) / (2 * tau);
                    if (hz > 20000) break;
                    notches.Add((hz, Math.Clamp(mix, 0f, 1f) / (1 + k * 0.15f)));
                }
                return notches;
            }

            return new SweepDisplay
            {
                Response = Response,
                MarkersAt = Notches,
                LowHz = 1 / (2 * (delay + depth)),
                HighHz = 1 / (2 * delay),
                Static = depth <= 0 || rate <= 0,
                StereoOffset = (float)(stereo * 0.25),
                Caption = ValueUnits.Format(ValueUnit.Milliseconds, (float)(delay * 1000)) + " + "
                    + ValueUnits.Format(ValueUnit.Milliseconds, (float)(depth * 1000)) + " sweep",
            };
        }
    }
}
