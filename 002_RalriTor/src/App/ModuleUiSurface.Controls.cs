using System;
using GustUI.Elements;
using Microsoft.Xna.Framework;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor;

public sealed partial class ModuleUiSurface
{
    /// <summary>
    /// One control's link to the parameter it shows: how to read, write and commit the value, its
    /// port, and where the engine reports its live value. The host's <see cref="Binder"/> makes it.
    /// </summary>
    public sealed class ControlBinding
    {
        /// <summary>The parameter's port: range, default, unit.</summary>
        public PortDescriptor Desc { get; set; } = null!;

        /// <summary>Reads the stored value.</summary>
        public Func<float> Read { get; set; } = null!;

        /// <summary>Writes a value while the control moves.</summary>
        public Action<float> Write { get; set; } = null!;

        /// <summary>Closes the edit when the gesture ends, or null.</summary>
        public Action? Commit { get; set; }

        /// <summary>The component the parameter belongs to, or null.</summary>
        public ModuleInstance? Component { get; set; }

        /// <summary>How the value is shown and typed (the unit and its scale).</summary>
        public ParamText.ValueScale Scale { get; set; }

        /// <summary>The module instance the engine reports the live value under.</summary>
        public Guid LiveModuleInstanceId { get; set; }

        /// <summary>The parameter the engine reports the live value under, or null for none.</summary>
        public string? LiveParamId { get; set; }

        /// <summary>The value as the control's readout shows it.</summary>
        public string Format(float value) => ParamText.Format(Component, Desc, value, Scale);
    }

    /// <summary>
    /// One built control: its spec and root element, and the callbacks the surface runs to pull the
    /// stored value in (<see cref="SyncValues"/>) and to show the engine's live state (<see cref="UpdateLive"/>).
    /// </summary>
    private sealed class Built
    {
        public UiElementSpec Spec = null!;
        public Element Root = null!;
        public ControlBinding? Binding;
        /// <summary>The device the control belongs to on a device card, or null for the panel's own.</summary>
        public ChainDevice? Owner;
        public Func<float>? Read;
        public Action<float>? ApplyValue;
        /// <summary>Takes the live value, normalised, or null when none is reported.</summary>
        public Action<float?>? ApplyLive;
        /// <summary>Reads the engine itself, with the live channel and whether the song plays.</summary>
        public Action<Guid, bool>? ApplyLiveDirect;
        /// <summary>Redraws a control that shows more than one value.</summary>
        public Action? ApplyMulti;
        public Action<float?>? ApplyModDepth;
        /// <summary>Shows a group toggle on or off.</summary>
        public Action<bool>? ApplyActive;

        /// <summary>
        /// Opens the typed-value field over the control, or null when it binds nothing: a typed value
        /// is written and committed as one edit, then shown.
        /// </summary>
        public Action? TypedEdit => Binding is not { } binding ? null : () =>
            TypedValueEntry.Open(Root, binding.Component!, binding.Desc, binding.Scale, binding.Read, value =>
            {
                binding.Commit?.Invoke();
                binding.Write(value);
                ApplyValue?.Invoke(value);
                binding.Commit?.Invoke();
            });
    }

    /// <summary>A bound control as the host sees it: what it binds and where it is on screen.</summary>
    public sealed class BoundControl
    {
        public UiElementSpec Spec { get; set; } = null!;
        public ControlBinding? Binding { get; set; }
        public Element Element { get; set; } = null!;
        public ChainDevice? Owner { get; set; }
        public Rectangle ScreenBounds { get; set; }
    }
}
