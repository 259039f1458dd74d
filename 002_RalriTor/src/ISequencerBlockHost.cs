/*
 * Declares what code drawing sequencer blocks needs from the view hosting it. That covers the
 * model and per-row geometry, the pooled block and run-label views, the current drag mode and bind
 * state, waveform lookup, fade and intro binding calls, and many layout constants, fonts, colours
 * and fills. Because the interface is internal, only this assembly can implement or use it.
 */
using System;
using System.Collections.Generic;
using Selbevex.Audio;
using Selbevex.Core;
using GustUI.Elements;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

internal interface ISequencerBlockHost
{
    SequencerModel model { get; }
    Channel ChannelAt(int row);
    int RowHeightOf(int row);
    bool RowIsHidden(int row);
    float RowScreenTop(int row);
    int rowHeight { get; }
    FilledRectangleElement bodyPanel { get; }
    List<SequencerView.BlockView> blockPool { get; }
    int blockPoolAttached { get; }
    List<SequencerView.RunLabelView> runLabelPool { get; }
    SequencerView.DragMode mode { get; }
    int bindGeneration { get; }
    bool rebindPanOnly { get; }
    Guid? markedClipId { get; }
    bool wavesEnabled { get; }
    WaveformRenderMode waveRenderMode { get; }
    bool GlobalMiniRoll { get; }
    /// <summary>
    /// The getter hands out the host's own mutable dictionary, so callers can read and write cache
    /// entries in place.
    /// </summary>
    Dictionary<Guid, (float, float)> miniRollPitchRangeCache { get; }
    /// <summary>
    /// Callers that omit forceOverlay pass false.
    /// </summary>
    SequencerView.CachedWave GetWaveData(WaveformSourceId id, bool forceOverlay = false);
    void BindFades(SequencerView.BlockView view, SequencerBlockVm block, float width, int blockHeight, bool resizable);
    /// <summary>
    /// The layout may be null, matching the nullable result of IntroLayoutOf.
    /// </summary>
    void BindIntro(SequencerView.BlockView view, SequencerBlockVm block, SampleClipFace.Layout? layout, float introPx, float width, int height, int ci);
    void HideIntro(SequencerView.BlockView view);
    SampleClipFace.Layout? IntroLayoutOf(SequencerBlockVm block, float lengthBars);
    float ContentStartFraction(SequencerBlockVm block);
    float ClipEdgeHandleWidth { get; }
    int DepthBlock { get; }
    int DepthGhostTail { get; }
    float GhostWaveAlpha { get; }
    int MaxLoopSeams { get; }
    float MinDetailBlockWidth { get; }
    float MinLoopSeamTileWidth { get; }
    TVFont fontSmall { get; }
    TVFont fontHidden { get; }
    /// <summary>
    /// The colour and fill arrays are indexed by callers, so the host must supply arrays long
    /// enough for every index used.
    /// </summary>
    Color[] blockColorNormal { get; }
    Color[] blockColorSelected { get; }
    Color[] blockOutlineColor { get; }
    Color[] ghostOutlineColor { get; }
    Color[] waveTint { get; }
    TVFillSolidColor[] fillNormal { get; }
    TVFillSolidColor[] fillSelected { get; }
    TVFillSolidColor[] ghostBlockFill { get; }
    TVFillSolidColor fxOnlyBlockFill { get; }
    TVFillSolidColor pendingBadgeFill { get; }
    TVBorderColorFill normalBorderFill { get; }
    TVBorderColorFill pendingBorderFill { get; }
    TVInt borderNone { get; }
    TVInt borderSelected { get; }
    TVInt borderPending { get; }
    TVSmartFill fadeHandleFill { get; }
    TVFill resizeHandleFill { get; }
    TVFill introVeilFill { get; }
}
