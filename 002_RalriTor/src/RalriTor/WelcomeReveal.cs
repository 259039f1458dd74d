using System;
using System.Diagnostics;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>
/// The welcome window's intro: once the logo has settled, the modal's chrome and every panel child
/// fade in together from 0 to 1 over <see cref="FadeSeconds"/>, eased out.
///
/// How it works:
///  - Every panel child starts at alpha 0 (the same <see cref="Element.Opacity"/> lever modal
///    entrances animate), and the modal's <see cref="ModalWindowElement.ChromeReveal"/> starts at 0.
///  - Until the logo reports it has settled, nothing moves; then the clock starts and both the
///    chrome and the panel follow one ease-out curve.
///  - A full-window transparent curtain swallows the pointer while the reveal runs, so nothing is
///    clicked mid-fade. It is resized every frame and killed when the reveal finishes, is
///    cancelled, or the window goes away.
/// </summary>
internal sealed class WelcomeReveal
{
    private const float FadeSeconds = 0.35f;

    /// <summary>
    /// Only one intro runs at a time; Begin overwrites this reference.
    /// </summary>
    private static WelcomeReveal? live;

    /// <summary>True while a welcome intro is staging its reveal (the panel is still fading in).</summary>
    internal static bool Active => live != null;

    private readonly ModalWindowElement modal;
    private readonly Element[] body;
    private readonly Func<bool> logoSettled;
    private readonly FilledRectangleElement? curtain;
    private readonly Stopwatch clock = new();

    private WelcomeReveal(ModalWindowElement modal, Element[] body, Func<bool> logoSettled)
    {
        this.modal = modal;
        this.body = body;
        this.logoSettled = logoSettled;
        // Everything starts hidden here rather than in Pump, so nothing shows at full opacity
        // before the first Pump.
        modal.ChromeReveal = 0f;
        Apply(0f);

        // It starts at 1×1 because SizeCurtain stretches it to the modal on every Pump.
        curtain = new FilledRectangleElement(0, 0, 1, 1, new TVFillSolidColor(Color.Transparent))
        {
            SwallowsPointer = true,
            Depth = 1000,
        };
        modal.AddChild(curtain, "reveal-curtain");
    }

    private void SizeCurtain()
    {
        TVVector size = modal.GetSize();
        curtain!.Set<GustUI.Traits.SizeTrait>(new TVVector(size.X, size.Y));
    }

    private void Finish()
    {
        modal.ChromeReveal = 1f;
        Apply(1f);

        curtain?.Kill();

        live = null;
    }

    private void Apply(float opacity)
    {
        foreach (Element child in body)
        {
            child.Opacity = opacity;
        }
    }

    /// <summary>Starts an intro that fades every body element in from zero over FadeSeconds,
    /// replacing any earlier one; logoSettled is checked each frame (Pump) before the clock
    /// starts. A missing modal, check or body clears it.</summary>
    internal static void Begin(ModalWindowElement? modal, Func<bool>? logoSettled, params Element[]? body)
    {
        // Any null argument, a null element in body, or an empty body leaves no intro running.
        live = modal != null && logoSettled != null && body != null && body.Length > 0
            && Array.Exists(body, e => e == null) == false
            ? new WelcomeReveal(modal, body!, logoSettled)
            : null;
    }

    internal static void Cancel()
    {
        live?.curtain?.Kill();
        live = null;
    }

    /// <summary>Per frame (App.Update): wait for the logo to settle, then ease the chrome and
    /// the panel in together and lift the curtain once they land.</summary>
    internal static void Pump()
    {
        WelcomeReveal? reveal = live;
        if (reveal == null)
        {
            return;
        }

        // A modal with no parent has been removed, so the reveal ends without running Finish.
        if (reveal.modal.Parent == null)
        {
            // The window went away — drop the curtain along with the reveal.
            reveal.curtain?.Kill();
            live = null;
            return;
        }

        // It is resized even while waiting for the logo, so the pointer stays blocked for the
        // whole intro.
        reveal.SizeCurtain();

        if (!reveal.clock.IsRunning)
        {
            if (!reveal.logoSettled())
            {
                return;    // the logo is still recolouring — the panel holds
            }

            // The clock starts on the first frame the logo has settled, so the wait does not
            // shorten the fade.
            reveal.clock.Start();
        }

        // The clamp keeps a late frame from going past 1.
        float progress = System.Math.Clamp((float)reveal.clock.Elapsed.TotalSeconds / FadeSeconds, 0f, 1f);
        // A quadratic ease-out: at progress 0.5, opacity is 0.75.
        float opacity = 1f - (1f - progress) * (1f - progress);
        reveal.modal.ChromeReveal = opacity;
        reveal.Apply(opacity);

        if (progress >= 1f)
        {
            // Finish writes exactly 1 and removes the curtain.
            reveal.Finish();
        }
    }
}
