/*
 * Declares what code building the sequencer's channel gutter needs from its host. That covers the
 * model and edit history, the playhead, row geometry and expanded-lane sets, fonts and fills, text
 * helpers, and callbacks for menus, clicks, reorder, resize and lane toggles. The interface is
 * internal to this assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Selbevex.Core;
using GustUI.Elements;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

internal interface ISequencerGutterHost
{
    SequencerModel model { get; }
    EditHistory editHistory { get; }
    Channel ChannelAt(int row);
    double CurrentPlayheadBars { get; }
    string PackNameOf(Guid packId);
    /// <summary>
    /// Both sets are returned as live mutable HashSets owned by the host.
    /// </summary>
    HashSet<Guid> ExpandedLaneChannelIds { get; }
    HashSet<Guid> ExpandedTfxChannelIds { get; }
    FilledRectangleElement gutterPanel { get; }
    int GutterWidth { get; }
    int RowTop(int row);
    float RowScreenTop(int row);
    int RowHeightOf(int row);
    int RowContentLeft(int row);
    bool RowIsHidden(int row);
    int RowResizeBarHeight { get; }
    int FoldColumnWidth { get; }
    int LockGlyphWidth { get; }
    int CostStripExtraHeight { get; }
    TVFont fontSmall { get; }
    TVFont fontIcon { get; }
    TVFillSolidColor[] gutterRowFill { get; }
    TVFillSolidColor[] gutterRowTintA { get; }
    TVFillSolidColor[] gutterRowTintB { get; }
    TVFillSolidColor[] gutterAccentFill { get; }
    TVFillRoundedColor toggleOffFill { get; }
    TVFillRoundedColor soloOnFill { get; }
    TVFillSolidColor resizeBarFill { get; }
    TVColor toggleOffText { get; }
    TVColor toggleOnText { get; }
    TVColor onIconText { get; }
    /// <summary>
    /// The host supplies text creation and truncation so gutter text uses the host's own measuring.
    /// </summary>
    TextElement MakeText(string text, TVFont font, TVColor color, float width);
    string TruncateToWidth(string text, TVFont font, float maxWidth);
    void OpenChannelMenu(int row, ClickEventArgs args);
    void CancelPendingPanelOpen();
    /// <summary>
    /// This is the only settable member here, so a consumer can store a row in it. It is paired
    /// with the Stopwatch below.
    /// </summary>
    int headerDoubleClickRow { get; set; }
    Stopwatch headerDoubleClickClock { get; }
    void OpenChannelInstrument(int row);
    void ToggleRowCollapsed(int row);
    void HandleChannelClick(int row);
    void WireRowReorder(FilledRectangleElement root, int row);
    void WireRowResize(FilledRectangleElement bar, int row);
    void ToggleLaneMode(int row);
    void ToggleTfxLaneMode(int row, Vector2 screenPos);
}
