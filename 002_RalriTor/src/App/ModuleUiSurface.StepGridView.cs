using System;
using GustUI;
using GustUI.Elements;
using Microsoft.Xna.Framework;
using Selbevex.Audio.Dsp;
using Selbevex.Core;

namespace RalriTor;

public sealed partial class ModuleUiSurface
{
    /// <summary>
    /// The step grid of a module that plays a step pattern: 32 slots with the pattern's gates, its level over them,
    /// the length tab, and the playing step while the song plays. Painting and dragging edit the stored pattern.
    /// </summary>
    private sealed partial class StepGridView
    {
        public ModuleUiSurface owner = null!;
        public int w;
        public Theme theme = null!;
        public ModuleInstance? core;
        public StepLayout? layout;
        public Guid channel;
        public bool playing;
        public Func<string, float> port = null!;
        public StepPattern shown = new();
        public StepGridEdit? drag;
        public string? drawnKey;
        public int left, right, top, bottom;
        public int plotW, plotH, footH, levelH, gap, edgeW;
        public int markerW, tabW, tabH;
        public FilledRectangleElement[] dividers = [];
        public FilledRectangleElement[] bars = [];
        public FilledRectangleElement[] ends = [];
        public GlowCurveElement level = null!;
        public FilledRectangleElement veil = null!;
        public FilledRectangleElement marker = null!;
        public FilledRectangleElement tab = null!;
        public FilledRectangleElement tabHandle = null!;
        public FilledRectangleElement playhead = null!;
        public FilledRectangleElement surface = null!;
        public TextElement readout = null!;
        public TextElement stepsText = null!;

        /// <summary>The channel and play state the port reader answers live values for.</summary>
        internal (Guid, bool) Live() => (channel, playing);

        /// <summary>The readout's colour, from the current theme.</summary>
        internal Color ReadoutColour() => theme.BodyText;

        /// <summary>The length marker's colour, from the current theme.</summary>
        internal Color MarkerColour() => theme.BodyText * 0.8f;

        /// <summary>The x of slot boundary <paramref name="slot"/> (0..32) in the panel.</summary>
        internal float Boundary(float slot) => left + plotW * Math.Clamp(slot, 0f, StepPattern.MaxSteps) / StepPattern.MaxSteps;

        /// <summary>The pattern slot the module plays.</summary>
        private int PatternIndex() => layout is null ? 0 : Math.Max(0, (int)MathF.Round(port(layout.PatternPort)));

        /// <summary>The pattern stored in the playing slot, or the slot's factory pattern.</summary>
        private StepPattern StoredPattern()
        {
            int index = PatternIndex();
            return core is null || layout is null ? new StepPattern() : StepPattern.Read(core, index, layout.DefaultPattern(index));
        }

        /// <summary>The step length the module is set to.</summary>
        private TempoDivision Division()
        {
            if (layout is null || layout.Divisions.Count == 0)
                return new TempoDivision("1/16", 0.25);
            int index = Math.Clamp((int)MathF.Round(port(layout.DivisionPort)), 0, layout.Divisions.Count - 1);
            return layout.Divisions[index];
        }

        /// <summary>The module's swing (0.5 is straight).</summary>
        private double Swing() => layout is null ? 0.5 : port(layout.SwingPort);
    }
}
