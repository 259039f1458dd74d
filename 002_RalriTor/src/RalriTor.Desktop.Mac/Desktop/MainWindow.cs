using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using GustUI;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Engine;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Legacy.Packs;
using Selbevex.Reaper;
using Selbevex.Services;
using RalriTor.Services;
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;
using Velopack;

namespace RalriTor;

/// <summary>
/// Payload carried by the Explorer → board drag.
/// </summary>
public sealed class ExplorerDragPayload
{
    /// <summary>
    /// Kind decides which of the groups of fields below are meaningful for this drag; the others
    /// stay at their defaults.
    /// </summary>
    public ExplorerDragKind Kind;
    /// <summary>
    /// Starts as an empty string so the name is never null, even when no name is set.
    /// </summary>
    public string Name = "";

    /// <summary>Tricks: which quarter the user dropped the trick into. -1 otherwise.</summary>
    public int Quarter = -1;

    // ModuleLoop / ModuleLoopReference fields:
    public Guid PatternId;
    public Guid BankEntryId;
    public LegacyLoop? Loop;
    public LegacyLoopPack? LoopGroup;
    public LegacyChannelType LoopType;

    // Pack-loop fields:
    public Guid PackId;
    public Guid PackLoopId;

    // Channel pool:
    public WaveItem? Item;
    public IWaveSource? Source;
    public IMuzeService? Service;

    // External (foreign-store) loops — the pack's bar count so the board can loop it even
    // though its pattern isn't on this machine. 0 when unknown.
    public int ExternalBars;

    // Tricks: the trick number plus the quarters it was dropped on, and the trick speed.
    public short TrickType;
    /// <summary>
    /// Starts empty rather than null, so readers can enumerate it for any drag kind.
    /// </summary>
    public IReadOnlyList<int> Quarters = Array.Empty<int>();
    public float TrickSpeed = 4f;
}
