using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor;

public sealed partial class ModuleUiSurface
{
    /// <summary>
    /// An equaliser device's bands as an EQ curve reads and drags them: each band's place, gain and width from the
    /// device's controls, its response, and the parameter writes that move, reset, add or remove a band.
    /// Reads the built-in Parametric EQ (eight switchable bands) and the 3-Band EQ (two shelves round a bell).
    /// </summary>
    private sealed class EqCurveBinding
    {
        /// <summary>One band as the curve draws it.</summary>
        public readonly record struct Point(float Hz, float Db, float Q, bool On, bool MovesX, bool MovesY, bool HasQ,
            string Description, int ShapeKey);

        private enum Shape { Bell, LowShelf, HighShelf, HighPass, LowPass, Notch }

        private static readonly string[] ShapeNames = ["Bell", "Low shelf", "High shelf", "High-pass", "Low-pass", "Notch"];

        /// <summary>The controls one band reads; null names what the band does not have.</summary>
        private sealed record Band(string? On, string? Type, string? Freq, string Gain, string? Q, string? Slope, Shape FixedShape);

        private readonly ChainDevice device;
        private readonly EffectDeclaration effect;
        private readonly IReadOnlyList<Band> bands;
        private readonly Dictionary<Guid, string> slots;

        private EqCurveBinding(ChainDevice device, EffectDeclaration effect, IReadOnlyList<Band> bands)
        {
            this.device = device;
            this.effect = effect;
            this.bands = bands;
            slots = PresetMath.ComponentSlots(device.Components);
        }

        /// <summary>The binding of an equaliser device, or null when the device is no equaliser the curve reads.</summary>
        public static EqCurveBinding? For(ChainDevice? device, ModuleUiSurface owner)
        {
            if (BuiltInEffects.For(device) is not { } effect || device is null) return null;
            if (effect.PrimitiveTypeId == BuiltInEffects.ParametricEq.PrimitiveTypeId)
                return new EqCurveBinding(device, effect, Enumerable.Range(1, 8)
                    .Select(b => new Band("On " + b, "Type " + b, "Freq " + b, "Gain " + b, "Q " + b, "Slope " + b, Shape.Bell)).ToList());
            if (effect.PrimitiveTypeId == BuiltInEffects.ThreeBandEq.PrimitiveTypeId)
                return new EqCurveBinding(device, effect,
                [
                    new Band(null, null, "Low split", "Low", null, null, Shape.LowShelf),
                    new Band(null, null, null, "Mid", null, null, Shape.Bell),
                    new Band(null, null, "High split", "High", null, null, Shape.HighShelf),
                ]);
            return null;
        }

        public int BandCount => bands.Count;

        private float Get(string? control, float fallback)
            => control is null ? fallback : EffectTemplate.GetControl(effect, device, control) ?? fallback;

        private float HzOf(int band)
        {
            var b = bands[band];
            if (b.Freq is not null) return Get(b.Freq, 1000);
            // The 3-Band EQ's bell sits between its two splits.
            return MathF.Sqrt(Get("Low split", 220) * Get("High split", 2200));
        }

        private Shape ShapeOf(int band) => bands[band].Type is { } type ? (Shape)Math.Clamp((int)Get(type, 0), 0, ShapeNames.Length - 1) : bands[band].FixedShape;

        private bool OnOf(int band) => bands[band].On is not { } on || Get(on, 0) >= 0.5f;

        public Point PointOf(int band)
        {
            var b = bands[band];
            Shape shape = ShapeOf(band);
            bool hasGain = shape is Shape.Bell or Shape.LowShelf or Shape.HighShelf;
            int slope = b.Slope is { } s ? (int)Get(s, 0) : 0;
            return new Point(HzOf(band), hasGain ? Get(b.Gain, 0) : 0, Get(b.Q, 0.707f), OnOf(band), b.Freq is not null, hasGain,
                b.Q is not null, ShapeNames[(int)shape] + (b.Slope is null || hasGain ? "" : ", " + (slope + 1) * 12 + " dB/oct"),
                ((int)shape * 8 + slope) * 2 + (OnOf(band) ? 1 : 0));
        }

        /// <summary>One band's response in decibels at <paramref name="hz"/>; zero while the band is off.</summary>
        public float BandResponseDb(int band, float hz)
        {
            if (!OnOf(band)) return 0;
            var b = bands[band];
            Shape shape = ShapeOf(band);
            float f0 = Math.Max(1, HzOf(band));
            float q = Math.Max(0.05f, Get(b.Q, 0.707f));
            double a = Math.Pow(10, Get(b.Gain, 0) / 40.0);
            var s = new Complex(0, hz / f0);
            Complex response = shape switch
            {
                Shape.Bell => (s * s + s * (a / q) + 1) / (s * s + s / (a * q) + 1),
                Shape.LowShelf => a * (s * s + s * (Math.Sqrt(a) / q) + a) / (a * s * s + s * (Math.Sqrt(a) / q) + 1),
                Shape.HighShelf => a * (a * s * s + s * (Math.Sqrt(a) / q) + 1) / (s * s + s * (Math.Sqrt(a) / q) + a),
                Shape.HighPass => Complex.Pow(s * s / (s * s + s / q + 1), Order(b)),
                Shape.LowPass => Complex.Pow(1 / (s * s + s / q + 1), Order(b)),
                _ => (s * s + 1) / (s * s + s / q + 1),
            };
            return (float)(20 * Math.Log10(Math.Max(1e-6, response.Magnitude)));
        }

        /// <summary>How many second-order sections a pass band's slope stacks (12 dB/oct each).</summary>
        private int Order(Band band) => band.Slope is { } slope ? Math.Clamp((int)Get(slope, 0) + 1, 1, 4) : 1;

        /// <summary>The whole curve's response in decibels at <paramref name="hz"/>.</summary>
        public float ResponseDb(float hz)
        {
            float db = 0;
            for (int band = 0; band < bands.Count; band++) db += BandResponseDb(band, hz);
            return db;
        }

        /// <summary>The lowest and highest response between two frequencies.</summary>
        public (float Low, float High) ResponseRange(float lo, float hi)
        {
            float low = float.MaxValue, high = float.MinValue;
            lo = Math.Max(1, Math.Min(lo, hi));
            hi = Math.Max(lo, hi);
            for (int i = 0; i <= 64; i++)
            {
                float db = ResponseDb(lo * MathF.Pow(hi / lo, i / 64f));
                low = Math.Min(low, db);
                high = Math.Max(high, db);
            }
            return (low, high);
        }

        /// <summary>The writes that put a band at a frequency, gain and width (each within its control's range).</summary>
        public List<(string Module, string Param, float Value)> Move(int band, float hz, float db, float q)
        {
            var b = bands[band];
            var writes = new List<(string, string, float)>();
            Write(writes, b.Freq, hz);
            Write(writes, b.Gain, db);
            Write(writes, b.Q, q);
            return writes;
        }

        /// <summary>The writes that put a band's frequency, gain and width back to their defaults.</summary>
        public List<(string Module, string Param, float Value)> Reset(int band)
        {
            var b = bands[band];
            var writes = new List<(string, string, float)>();
            foreach (string? control in new[] { b.Freq, b.Gain, b.Q })
                if (control is not null && effect.Controls.FirstOrDefault(c => c.Name == control) is { } declared)
                    Write(writes, control, declared.Default);
            return writes;
        }

        /// <summary>Switches on the first band that is off as a bell at the given point; -1 when every band is in use.</summary>
        public int Add(float hz, float db, out List<(string Module, string Param, float Value)> writes)
        {
            writes = [];
            for (int band = 0; band < bands.Count; band++)
            {
                if (bands[band].On is not { } on || OnOf(band)) continue;
                Write(writes, on, 1);
                Write(writes, bands[band].Type, (int)Shape.Bell);
                writes.AddRange(Move(band, hz, db, 0.707f));
                return band;
            }
            return -1;
        }

        /// <summary>The writes that switch a band off; none for a band that cannot be.</summary>
        public List<(string Module, string Param, float Value)> Remove(int band)
        {
            var writes = new List<(string, string, float)>();
            Write(writes, bands[band].On, 0);
            return writes;
        }

        /// <summary>Adds the write of a control's plain value: its component's slot, its "value" port, the stored position.</summary>
        private void Write(List<(string, string, float)> writes, string? control, float plain)
        {
            if (control is null || effect.Controls.FirstOrDefault(c => c.Name == control) is not { } declared) return;
            var component = device.Components.FirstOrDefault(c => c.Name == control && c.ModuleTypeId.StartsWith("ctl.", StringComparison.Ordinal));
            if (component is null || !slots.TryGetValue(component.Id, out var slot)) return;
            writes.Add((slot, "value", declared.Position(declared.Clamp(plain))));
        }
    }
}
