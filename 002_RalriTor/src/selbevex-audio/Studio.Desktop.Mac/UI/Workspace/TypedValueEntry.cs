using System;
using Microsoft.Xna.Framework.Input;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor;

/// <summary>Opening the inline typed-a-number field for a parameter's value.</summary>
internal static class TypedValueEntry
{
    /// <summary>
    /// Opens the editor over <paramref name="anchor"/> for one knob or slider: it offers the
    /// value it's showing (already unit-specific, already applied), and a typed entry is
    /// applied through the caller's own <paramref name="apply"/>, so it changes the same
    /// value a drag does.
    /// </summary>
    public static void Open(
        Element anchor,
        ModuleInstance component,
        PortDescriptor desc,
        ParamText.ValueScale scale,
        Func<float> read,
        Action<float> apply)
    {
        // Read once, only for the text the field opens with.
        float current = read();
        InlineValueEntry.Open(
            anchor,
            ParamText.Format(component, desc, current, scale),
            typed =>
            {
                // The value is read again at commit, so parsing gets the value as it stands then,
                // even if it changed while the field was open.
                if (!ParamText.TryParse(component, desc, typed, read(), out float value, scale))
                {
                    return false;
                }
                // A failed parse returns before apply, leaving the value untouched.
                apply(value);
                return true;
            });
    }

    /// <summary>
    /// Gives a readout double-click-to-type: a double click on <paramref name="readout"/>
    /// opens the field over <paramref name="anchor"/> for this value.
    /// </summary>
    public static void AttachToReadout(
        Element readout,
        Element anchor,
        ModuleInstance component,
        PortDescriptor desc,
        ParamText.ValueScale scale,
        Func<float> read,
        Action<float> apply)
    {
        readout.AddTrait<GustUI.Traits.OnMousePress>().Set(
            new GustUI.TraitValues.TVEvent<GustUI.TraitValues.ClickEventArgs>(args =>
            {
                // Only the second click of a double click opens the field; single and triple
                // clicks do nothing.
                if (args.ClickCount == 2)
                {
                    Open(anchor, component, desc, scale, read, apply);
                }
            }));
    }
}
