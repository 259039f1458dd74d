using System;
using System.Collections.Generic;
using System.Linq;
using GustUI.Elements;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using RalriTor.Audio;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor;

public sealed partial class ModuleUiSurface
{
    /// <summary>
    /// Reads one effect module of the device a display shows: its ports (live while the song plays) and its meters.
    /// The display sets <see cref="Channel"/> and <see cref="Playing"/> each live frame.
    /// </summary>
    private sealed class EffectReader
    {
        /// <summary>The port of the loudness analyser that chooses what it measures.</summary>
        public const string LoudnessMeasurement = "measurement";

        private readonly EffectDialReadout dials;

        public EffectReader(ChainDevice? device, ModuleInstance? core)
        {
            Module = core;
            dials = new EffectDialReadout
            {
                Live = () => (Channel, Playing),
                device = device,
                effect = BuiltInEffects.For(device),
                core = core,
            };
        }

        /// <summary>The channel the device plays on, or empty while none is live.</summary>
        public Guid Channel { get; set; }

        /// <summary>Whether the song plays.</summary>
        public bool Playing { get; set; }

        /// <summary>The module read, or null when the device has none.</summary>
        public ModuleInstance? Module { get; }

        /// <summary>A port's value: the live one while the song plays, else the stored one or the port's default.</summary>
        public float Port(string port) => dials.Value(port);

        /// <summary>A meter's live reading, or null while stopped or before the engine reports it.</summary>
        public float? Meter(string meter)
            => Playing && Channel != Guid.Empty && Module is not null
               && SongAudioBridge.TryGetLiveMeter(Channel, Module.Id, meter, out float value)
                ? value
                : null;
    }

    /// <summary>
    /// The reader of the effect a display shows: the component its spec names, else the device's first module of
    /// <paramref name="moduleTypeId"/>.
    /// </summary>
    private EffectReader ReaderFor(UiElementSpec spec, string moduleTypeId)
    {
        ChainDevice? device = currentItem ?? DeviceProvider?.Invoke();
        ModuleInstance? core = device is null
            ? null
            : ModuleUiMath.ResolveComponent(device, ModuleUiExpand.ResolveSlot(spec.ComponentSlot, currentItem))
              ?? device.Components.FirstOrDefault(c => string.Equals(c.ModuleTypeId, moduleTypeId, StringComparison.Ordinal));
        return new EffectReader(device, core) { Channel = liveChannelId, Playing = SongAudioBridge.IsPlaying };
    }

    /// <summary>
    /// A port reader for <paramref name="core"/>: through the device's effect declaration with live dials while
    /// <paramref name="live"/> says the song plays, else the stored value or the port's default.
    /// </summary>
    private static Func<string, float> PortReader(ChainDevice? device, ModuleInstance? core, Func<(Guid Channel, bool Playing)> live)
        => new EffectDialReadout { Live = live, device = device, effect = BuiltInEffects.For(device), core = core }.Value;

    /// <summary>
    /// The live phase of a modulated module's oscillator, left and right (0..1), read from its phase taps; null while
    /// nothing is live.
    /// </summary>
    private (double, double)? LivePhase(Guid channel, ModuleInstance? core)
    {
        if (core is null || channel == Guid.Empty || !SongAudioBridge.IsPlaying || !SongAudioBridge.TapsLive)
            return null;

        AudioTaps.WantLive();

        if (!SongAudioBridge.CopyTapSamples(channel, core.Id, "phase", phaseTap))
            return null;

        double left = Wrap(phaseTap[^1]);
        double right = SongAudioBridge.CopyTapSamples(channel, core.Id, "phaseR", phaseTap) ? Wrap(phaseTap[^1]) : left;
        return (left, right);

        static double Wrap(float phase) => phase - Math.Floor(phase);
    }

    /// <summary>Places and sizes a bar in one step; a negative width or height reads as zero.</summary>
    private static void SetRect(FilledRectangleElement element, int x, int y, int w, int h)
    {
        element.Set<PositionTrait>(new TVVector(x, y));
        element.Set<SizeTrait>(new TVVector(Math.Max(0, w), Math.Max(0, h)));
    }

    /// <summary>Centres a dot on a point.</summary>
    private static void PlaceDot(FilledRectangleElement dot, float x, float y)
    {
        Vector2 size = dot.GetSize().AsXna;
        dot.Set<PositionTrait>(new TVVector(x - size.X / 2f, y - size.Y / 2f));
    }

    /// <summary>
    /// The smallest round axis span (1, 2 or 5 times a power of ten) that holds <paramref name="span"/>, for a time
    /// axis labelled at its quarters.
    /// </summary>
    private static double NiceDelaySpan(double span)
    {
        if (!(span > 0) || double.IsInfinity(span))
            return 1;

        double decade = Math.Pow(10, Math.Floor(Math.Log10(span)));

        foreach (double step in new[] { 1.0, 2.0, 5.0, 10.0 })
            if (span <= step * decade * (1 + 1e-9))
                return step * decade;

        return 10 * decade;
    }

    /// <summary>
    /// The curve without the points that lie on the straight line between their neighbours, so a straight stretch
    /// draws as one segment.
    /// </summary>
    private static List<Vector2> Straighten(List<Vector2> points)
    {
        if (points.Count < 3)
            return points;

        var kept = new List<Vector2>(points.Count) { points[0] };

        for (int i = 1; i < points.Count - 1; i++)
        {
            Vector2 from = kept[^1], to = points[i + 1], at = points[i];
            Vector2 along = to - from;
            float length = along.Length();
            float off = length < 1e-4f
                ? Vector2.Distance(at, from)
                : MathF.Abs(along.X * (at.Y - from.Y) - along.Y * (at.X - from.X)) / length;

            if (off > 0.25f)
                kept.Add(at);
        }

        kept.Add(points[^1]);
        return kept;
    }
}
