using System.Collections.Generic;
using GustUI.Elements;
using Microsoft.Xna.Framework;
using Selbevex.Audio;

namespace RalriTor;

public sealed partial class ModuleUiSurface
{
    /// <summary>
    /// One live spectrum analyser on the surface: its two curves (what goes in, what comes out), the taps it reads
    /// when it watches one device rather than the master, and the buffers each frame's reading passes through.
    /// </summary>
    private sealed class LiveSpectrum
    {
        /// <summary>The input curve, drawn behind the output.</summary>
        public GlowCurveElement Input { get; init; } = null!;
        public GlowCurveElement Output { get; init; } = null!;
        /// <summary>The notice shown while a tapped analyser has nothing to read; null for an untapped one.</summary>
        public Element? NotLive { get; init; }
        public float Width { get; init; }
        public float Height { get; init; }
        /// <summary>The tap read as the input; null reads the master's input.</summary>
        public TapAddress? TapIn { get; init; }
        /// <summary>The tap read as the output; null reads the master's output.</summary>
        public TapAddress? TapOut { get; init; }

        /// <summary>The latest window of samples read.</summary>
        public float[] Samples { get; } = new float[SpectrumWindow];
        /// <summary>The output's bars this frame, and as drawn (falling slowly).</summary>
        public float[] Levels { get; } = new float[SpectrumPoints];
        public float[] Smoothed { get; } = new float[SpectrumPoints];
        public float[] InputLevels { get; } = new float[SpectrumPoints];
        public float[] InputSmoothed { get; } = new float[SpectrumPoints];
        /// <summary>The curves' points, reused frame to frame.</summary>
        public List<Vector2> Points { get; } = new(SpectrumPoints);
        public List<Vector2> InputPoints { get; } = new(SpectrumPoints);
    }
}
