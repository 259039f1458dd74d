using System;
using Selbevex.Core;
using Selbevex.Services;
using Selbevex.Services.Extensions;
using RalriTor.Data;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>
/// What a dialog that picks the wave for a slot is given: its title and
/// hint, how the current choice is read and a new one written, how it
/// closes, and the optional clear, row tooltip and playhead tracking.
/// </summary>
public sealed class WaveSlotSelection
{
    /// <summary>The banner over the dialog.</summary>
    public required string Title { get; init; }
    /// <summary>
    /// The text given to the dialog as its hint.
    /// </summary>
    public required string Hint { get; init; }

    /// <summary>The slot currently chosen, or null when there is none.</summary>
    public required Func<int?> Read { get; init; }
    /// <summary>
    /// Stores a chosen slot. It takes a plain slot, so clearing goes through Clear, not through
    /// Write.
    /// </summary>
    public required Action<int> Write { get; init; }

    /// <summary>The window the dialog is raised over.</summary>
    public ModalWindowElement? Owner { get; init; }

    /// <summary>Clears the slot; optional.</summary>
    public Action? Clear { get; init; }
    /// <summary>
    /// Always required, unlike Clear.
    /// </summary>
    public required Action Close { get; init; }

    /// <summary>Optional tooltip text for a row.</summary>
    public Func<string, bool, string>? RowTooltip { get; init; }

    /// <summary>
    /// False unless it is set.
    /// </summary>
    public bool TracksPlayhead { get; init; }
}
