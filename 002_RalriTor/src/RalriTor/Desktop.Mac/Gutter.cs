/*
 * Holds the UI elements and cached state for one track row in the gutter, plus a time-based easer
 * that the row's mute and solo fades each own. The easer needs one Update call per frame with a
 * clock reading in seconds.
 */
using System;
using System.Linq;
using RalriTor.Audio;
using RalriTor.Theory;
using GustUI;
using GustUI.Elements;
using Microsoft.Xna.Framework;
using Rect = GustUI.TraitValues.RectangleF;

namespace RalriTor;

internal sealed class GutterRowControls
{
    public FilledRectangleElement Root;
    public ImageElement Art;
    public FilledRectangleElement Accent;
    public TextElement Label;
    public TextElement LockGlyph;
    public TextElement ModeBadge;
    public string ModeLetter = "";
    public SliderElement Pan;
    public KnobElement Volume;
    public VuMeterElement Vu;
    public FilledRectangleElement MuteButton;
    public FilledRectangleElement ArmButton;
    public TextElement MuteText;
    public FilledRectangleElement SoloButton;
    public TextElement SoloText;
    public FilledRectangleElement LanesButton;
    public FilledRectangleElement TfxButton;
    public FilledRectangleElement ResizeBar;
    public FilledRectangleElement OffscreenDot;
    public FilledRectangleElement FoldButton;
    public TextElement FoldText;
    /// <summary>Per-track CPU-usage readout.</summary>
    public TextElement CostText;

    /// <summary>The colour-graded surface behind <see cref="CostText"/> (see <see cref="CpuCostBadgeState"/>).</summary>
    public CpuCostBadgeState CostBadge;

    public TextElement VoicesText;
    public bool LastVoicesOver;
    public int PeakPair;
    /// <summary>
    /// The -1 starting values can never equal a real non-negative voice count.
    /// </summary>
    public int LastVoicesWanted = -1;
    public int LastVoicesAvailable = -1;
    public readonly AnimatedBoolState MuteAnim = new();
    public readonly AnimatedBoolState SoloAnim = new();
}

/// <summary>Eases a 0..1 blend toward a boolean, so the MUTE/SOLO crossfade glides on either open or close
/// rather than snapping.</summary>
internal sealed class AnimatedBoolState
{
    /// <summary>
    /// A negative value means Update has not been called yet.
    /// </summary>
    private double lastSeconds = -1;
    public float T;

    public float Update(bool on, double nowSeconds)
    {
        // The first call gets a zero step. Later gaps are capped at 0.25 s, so resuming after a 2
        // s stall advances the blend as if only 0.25 s had passed.
        float dt = lastSeconds < 0 ? 0f : (float)Math.Min(nowSeconds - lastSeconds, 0.25);
        lastSeconds = nowSeconds;
        // Eases toward 1 when on and 0 when off, with a 0.15 s time scale passed to Ease.Toward.
        T = Ease.Toward(T, on ? 1f : 0f, dt, seconds: 0.15f);
        return T;
    }
}
