/*
 * Builds a fixed-size row with a caption, a switch bound to PlayInTime.Enabled, and a button
 * labelled with the current PlayInTime.Multiplier that opens a ChoiceMenu of the PreviewTiming
 * presets. Changes made through the switch or menu are written to PlayInTime, and
 * PlayInTime.Changed drives Sync, which copies the setting back into the elements. Instances are
 * made only through AddTo, which positions and parents the root. The subscription holds until
 * Detach runs, either called by the owner or by Sync once the root has lost its parent.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Selbevex.Core;
using RalriTor.Data;

namespace RalriTor;

/// <summary>
/// The play-in-time control: a fixed-width <c>TextElement</c> caption, the switch, then the
/// length beside it, one tap shows the multipliers to choose between.
/// </summary>
internal sealed class PlayInTimeControl
{
    /// <summary>
    /// The children fill this width exactly: caption 78 + switch 34 + gap 8 + button 52 = 172.
    /// </summary>
    public const int Width = 172;
    public const int Height = 20;

    // Caption, then the switch, then the length.
    private const int CaptionWidth = 78;
    private const int SwitchWidth = 34;
    private const int Gap = 8;
    private const int DropdownWidth = 52;

    private readonly ToggleSwitchElement toggle;
    private readonly BasicButtonElement length;

    /// <summary>
    /// True only while Sync writes into the elements, so the switch's change handler does not write
    /// the mirrored value back into PlayInTime.
    /// </summary>
    private bool syncing;

    /// <summary>The root element created or owned by this presenter.</summary>
    public FilledRectangleElement Element { get; }

    private PlayInTimeControl(TVFont font)
    {
        // A transparent root that only groups the children, whose positions are relative to it.
        Element = new FilledRectangleElement(0, 0, Width, Height, new TVFillSolidColor(Color.Transparent));

        var caption = new TextElement { WordWrap = false };
        caption.ElementTrait<TextTrait>().Set(new TVText("Play in time"));
        caption.ElementTrait<FontTrait>().Set(font);
        caption.ElementTrait<ForegroundColorTrait>().Set(
            new TVColor(() => StaticResources.Theme.BodyText));
        caption.ElementTrait<PositionTrait>().Set(new TVVector(0, 1));
        caption.ElementTrait<SizeTrait>().Set(new TVVector(CaptionWidth, Height));
        Element.AddChild(caption, "play-in-time-caption");

        toggle = new ToggleSwitchElement
        {
            OnColorSource = () => StaticResources.Theme.AccentSelection,
        };
        toggle.Set<PositionTrait>(new TVVector(CaptionWidth, 1), ".ctor");
        toggle.Set<SizeTrait>(new TVVector(SwitchWidth, 18), ".ctor");
        toggle.Value = PlayInTime.Enabled;
        toggle.OnValueChanged = on =>
        {
            if (!syncing)
            {
                PlayInTime.Enabled = on;
            }
        };
        Element.AddChild(toggle, "play-in-time-switch");
        TooltipElement.Attach(toggle,
            "Play in time: previews start at once in step with the song, fitted to its tempo in their own key, and loop until stopped. Things with no known tempo (a one-shot) still play as they are.");

        string lengthText = LengthText();
        Func<Color> bodyColor = () => StaticResources.Theme.BodyText;
        length = new BasicButtonElement(
            lengthText,
            bodyColor,
            new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
            new TVVector(CaptionWidth + SwitchWidth + Gap, 0),
            new TVVector(DropdownWidth, Height));
        length.Set<FontTrait>(font, ".ctor");
        // The length only matters while play in time is on, so the button starts disabled
        // otherwise, and Sync keeps it in step.
        length.Enabled = PlayInTime.Enabled;
        length.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => length.CapturePointer()));
        length.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            // Re-checked at release because Sync can disable the button between the press and the
            // release.
            if (length.Enabled)
            {
                // The chosen index is looked up in Multipliers, so MultiplierLabels and
                // Multipliers must list the presets in the same order.
                ChoiceMenu.Open(
                    length,
                    PreviewTiming.MultiplierLabels,
                    PreviewTiming.MultiplierIndex(PlayInTime.Multiplier),
                    index => PlayInTime.Multiplier = PreviewTiming.Multipliers[index]);
            }
        }));
        Element.AddChild(length, "play-in-time-length");
        TooltipElement.Attach(length, "Length the preview is stretched to: 1x fits the song's tempo, 0.5x plays it at double the tempo (half as long), 2x at half the tempo (twice as long)");

        PlayInTime.Changed += Sync;
    }

    /// <summary>Adds the control to <paramref name="parent"/> at the given offset.</summary>
    public static PlayInTimeControl AddTo(Element parent, float x, float y, TVFont font, string name = "play-in-time")
    {
        var control = new PlayInTimeControl(font);
        control.Element.Set<PositionTrait>(new TVVector(x, y), nameof(AddTo));
        parent.AddChild(control.Element, name);
        return control;
    }

    /// <summary>Stops listening to the setting. Call when the control is taken down.</summary>
    public void Detach()
    {
        PlayInTime.Changed -= Sync;
    }

    /// <summary>The caption on the length button: the multiplier it is set to, as one of the presets.</summary>
    private static string LengthText()
    {
        int index = PreviewTiming.MultiplierIndex(PlayInTime.Multiplier);
        // A negative index is clamped to 0, so the first label is shown rather than indexing out
        // of range.
        return PreviewTiming.MultiplierLabels[Math.Max(0, index)];
    }

    private void Sync()
    {
        // A removed control stops listening instead of updating elements no longer shown.
        if (Element.Parent == null)
        {
            // Unsubscribing here lets a control whose owner never called Detach stop handling
            // changes.
            Detach();
            return;
        }

        syncing = true;
        // The finally resets the flag even if a setter throws, or the switch would ignore every
        // later toggle.
        try
        {
            toggle.Value = PlayInTime.Enabled;
            length.Enabled = PlayInTime.Enabled;
            length.Text = LengthText();
        }
        finally
        {
            syncing = false;
        }
    }
}
