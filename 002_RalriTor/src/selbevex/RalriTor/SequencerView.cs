using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Selbevex.Core;
using GustUI.Elements;
using GustUI.TraitValues;
namespace RalriTor;

/// <summary>
/// GustUI-native song view: the timeline (sticky clip lane at the top, channel rows,
/// playhead, zoom, ruler) and clip-block editing (drag / trim-resize / fade handles /
/// move between channels).
/// </summary>
public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
{
    /// <summary>
    /// The binder is created on first use and reused afterwards.
    /// </summary>
    private SequencerBlockBinder blockBinder => blockBinderInstance ??= new SequencerBlockBinder(this);
    private float DimShownOf(SequencerBlockVm block) => blockBinder.DimShownOf(block);
    private void UpdateClipDimming(double dt) => blockBinder.UpdateClipDimming(dt);

    private void AttachBlockView(BlockView view, int index) => blockBinder.AttachBlockView(view, index);
    private void DetachBlockView(BlockView view) => blockBinder.DetachBlockView(view);
    private BlockView CreateBlockView() => blockBinder.CreateBlockView();
    private void BindBlock(BlockView view, SequencerBlockVm block, int channel, float x, float width, float lengthBars)
        => blockBinder.BindBlock(view, block, channel, x, width, lengthBars);
    private void BindLoopOutline(BlockView view, SequencerBlockVm block, float width,
        int tiles, float lastTileFraction, int height, float introPx = 0f)
        => blockBinder.BindLoopOutline(view, block, width, tiles, lastTileFraction, height, introPx);
    private void BindResizeModeLabel(BlockView view, SequencerBlockVm block, bool isPatternClip, float width)
        => blockBinder.BindResizeModeLabel(view, block, isPatternClip, width);
    private void BindEditMark(BlockView view, SequencerBlockVm block, float width, float height)
        => blockBinder.BindEditMark(view, block, width, height);
    private void BindTriggerFxIndicators(BlockView view, SequencerBlockVm block, float width)
        => blockBinder.BindTriggerFxIndicators(view, block, width);
    private void DeactivateBlock(BlockView view) => blockBinder.DeactivateBlock(view);

    // ISequencerBlockHost adapter: explicit impls forwarding to the shared members.
    SequencerModel ISequencerBlockHost.model => model;
    Channel? ISequencerBlockHost.ChannelAt(int row) => ChannelAt(row);
    int ISequencerBlockHost.RowHeightOf(int row) => RowHeightOf(row);
    bool ISequencerBlockHost.RowIsHidden(int row) => RowIsHidden(row);
    float ISequencerBlockHost.RowScreenTop(int row) => RowScreenTop(row);
    int ISequencerBlockHost.rowHeight => rowHeight;
    FilledRectangleElement ISequencerBlockHost.bodyPanel => bodyPanel;
    List<BlockView> ISequencerBlockHost.blockPool => blockPool;
    int ISequencerBlockHost.blockPoolAttached => blockPoolAttached;
    List<RunLabelView> ISequencerBlockHost.runLabelPool => runLabelPool;
    DragMode ISequencerBlockHost.mode => mode;
    int ISequencerBlockHost.bindGeneration => bindGeneration;
    bool ISequencerBlockHost.rebindPanOnly => rebindPanOnly;
    Guid? ISequencerBlockHost.markedClipId => markedClipId;
    bool ISequencerBlockHost.wavesEnabled => wavesEnabled;
    WaveformRenderMode ISequencerBlockHost.waveRenderMode => waveRenderMode;
    bool ISequencerBlockHost.GlobalMiniRoll => GlobalMiniRoll;
    Dictionary<Guid, (float, float)> ISequencerBlockHost.miniRollPitchRangeCache => miniRollPitchRangeCache;
    CachedWave ISequencerBlockHost.GetWaveData(Selbevex.Audio.WaveformSourceId id, bool forceOverlay) => GetWaveData(id, forceOverlay);
    void ISequencerBlockHost.BindFades(BlockView view, SequencerBlockVm block, float width, int blockHeight, bool resizable)
        => BindFades(view, block, width, blockHeight, resizable);
    void ISequencerBlockHost.BindIntro(BlockView view, SequencerBlockVm block, SampleClipFace.Layout? layout,
        float introPx, float width, int height, int ci) => BindIntro(view, block, layout, introPx, width, height, ci);
    void ISequencerBlockHost.HideIntro(BlockView view) => HideIntro(view);
    SampleClipFace.Layout? ISequencerBlockHost.IntroLayoutOf(SequencerBlockVm block, float lengthBars)
        => IntroLayoutOf(block, lengthBars);
    float ISequencerBlockHost.ContentStartFraction(SequencerBlockVm block) => ContentStartFraction(block);
    float ISequencerBlockHost.ClipEdgeHandleWidth => 5f;
    int ISequencerBlockHost.DepthBlock => 3;
    int ISequencerBlockHost.DepthGhostTail => DepthGhostTail;
    float ISequencerBlockHost.GhostWaveAlpha => GhostWaveAlpha;
    int ISequencerBlockHost.MaxLoopSeams => MaxLoopSeams;
    float ISequencerBlockHost.MinDetailBlockWidth => 16f;
    float ISequencerBlockHost.MinLoopSeamTileWidth => MinLoopSeamTileWidth;
    TVFont ISequencerBlockHost.fontSmall => fontSmall;
    TVFont ISequencerBlockHost.fontHidden => fontHidden;
    Color[] ISequencerBlockHost.blockColorNormal => blockColorNormal;
    Color[] ISequencerBlockHost.blockColorSelected => blockColorSelected;
    Color[] ISequencerBlockHost.blockOutlineColor => blockOutlineColor;
    Color[] ISequencerBlockHost.ghostOutlineColor => ghostOutlineColor;
    Color[] ISequencerBlockHost.waveTint => waveTint;
    TVFillSolidColor[] ISequencerBlockHost.fillNormal => fillNormal;
    TVFillSolidColor[] ISequencerBlockHost.fillSelected => fillSelected;
    TVFillSolidColor[] ISequencerBlockHost.ghostBlockFill => ghostBlockFill;
    TVFillSolidColor ISequencerBlockHost.fxOnlyBlockFill => fxOnlyBlockFill;
    TVFillSolidColor ISequencerBlockHost.pendingBadgeFill => pendingBadgeFill;
    TVBorderColorFill ISequencerBlockHost.normalBorderFill => normalBorderFill;
    TVBorderColorFill ISequencerBlockHost.pendingBorderFill => pendingBorderFill;
    TVInt ISequencerBlockHost.borderNone => borderNone;
    TVInt ISequencerBlockHost.borderSelected => borderSelected;
    TVInt ISequencerBlockHost.borderPending => borderPending;
    TVSmartFill ISequencerBlockHost.fadeHandleFill => fadeHandleFill;
    TVFill ISequencerBlockHost.resizeHandleFill => resizeHandleFill;
    TVFill ISequencerBlockHost.introVeilFill => introVeilFill;
    /// <summary>A pending single-click select-only lands once the double-click window passes.</summary>
    private void SettlePendingSelectOnly()
    {
        if (pendingSelectOnlyBlock == null)
            return;

        // A pending click waits while the double-click window is still open. If the clock isn't
        // running, the click settles on the first call.
        if (doubleClickClock.IsRunning && doubleClickClock.Elapsed.TotalSeconds <= MultiClickSeconds)
            return;

        var block = pendingSelectOnlyBlock;
        pendingSelectOnlyBlock = null;

        // The clip may have been removed while the click was pending, in which case nothing is
        // selected. Pending marker blocks have no clip and always settle.
        if (block.Clip != null && !model.Blocks.Exists(b =>
            b.Clip != null && b.Clip.Id == block.Clip.Id))
            return;

        SelectOnlyBlock(block);
        viewDirty = true;
    }

    private static void HideIntro(BlockView view)
    {
        view.IntroWave.Data = null;
        // Zero size hides both the intro wave and its veil without detaching them from the view.
        view.IntroWave.ElementTrait<GustUI.Traits.SizeTrait>().Set(new TVVector(0f, 0f));
        view.IntroVeil.ElementTrait<GustUI.Traits.SizeTrait>().Set(new TVVector(0f, 0f));
    }

    private double PatternBarsOf(LoopClip? clip)
    {
        // Sample clips loop their own region (same clip length, tempo only), so their lane
        // pattern — and the loop seam — is the region's own length.
        if (clip?.Sample is { } region)
            return SampleClipMath.RegionTicks(region) / 192.0;
        // A clip with no pattern, or no loaded song, falls back to a 1-bar pattern, and so does a
        // pattern id that isn't found.
        if (clip == null || clip.PatternId == null || model.Song == null)
            return 1;
        var pattern = model.Song.Patterns.Find(p => p.Id == clip.PatternId.Value);
        return pattern?.LengthBars ?? 1;
    }

    /// <summary>Cut the clip under the playhead — or, with blocks selected, the selected clips
    /// the playhead crosses — into two halves, as one undo step.</summary>

    private void SplitAtPlayhead()
    {
        if (model.Song == null || editHistory == null)
            return;

        // The playhead is in bars at 192 ticks per bar, so 2.5 bars splits at tick 480.
        int splitTick = (int)Math.Round(CurrentPlayheadBars * 192);

        // Selection scoping: when any selected real clip exists, only the selected clips
        // the playhead crosses are sliced (the rest are untouched); with a marker-only
        // selection — nothing real to restrict to — the original everything behavior holds.
        bool haveSelection = model.Blocks.Exists(b => b.Selected && b.Clip != null);

        var edits = new List<IEdit>();
        foreach (var block in model.Blocks)
        {
            var c = block.Clip;
            // Ghost blocks and pending markers are never split.
            if (c == null || block.IsGhost)
                continue;
            if (haveSelection && !block.Selected)
                continue;

            int startTick = ClipPlacementMath.EffectiveStartTick(c);
            int endTick = ClipPlacementMath.EffectiveEndTick(c);
            var channel = ChannelOwning(block);
            // The comparison is strict, so a split landing exactly on a clip's start or end is
            // skipped rather than leaving a zero-length half. Blocks whose owning channel can't be
            // found are skipped too.
            if (splitTick <= startTick || splitTick >= endTick || channel == null)
                continue;

            RippleEdits.AddSplit(edits, channel, c, startTick, endTick, splitTick, splitTick);
        }

        // When no edit was gathered, nothing reaches the history, so there is no empty undo step.
        if (edits.Count == 0)
        {
            StatusBar.ShowTransient("No clip under the playhead to split");
            return;
        }

        // All halves go in one composite, so a single undo restores every split clip.
        editHistory.Do(new CompositeEdit("split at playhead", edits));
        viewDirty = true;
    }

    private void CommitFade()
    {
        var clip = dragBlock?.Clip;
        var channel = dragBlock != null ? ChannelOwning(dragBlock) : null;
        if (clip?.Sample is not { } source || channel == null || editHistory == null)
            return;

        var updated = source.Clone();
        if (mode == DragMode.FadeIn)
            updated.FadeInTicks = fadeDragTicks;
        else
            updated.FadeOutTicks = fadeDragTicks;
        // A fade dragged back to its old value records no undo entry.
        if (updated.FadeInTicks == source.FadeInTicks && updated.FadeOutTicks == source.FadeOutTicks)
            return;

        editHistory.Do(new SetSampleClipEdit(channel.Id, clip.Id, updated, description: mode == DragMode.FadeIn
            ? "fade in"
            : "fade out"));
        // Coalescing is broken after the fade, so the next edit starts a step of its own.
        editHistory.BreakCoalescing();
    }

    /// <summary>Slip: moves the clip's content start to the dragged offset — a
    /// <see cref="SetSampleClipEdit"/> for sample clips, a content-offset
    /// <see cref="ResizeClipStartEdit"/> otherwise.</summary>
    private void CommitSlip()
    {
        var clip = dragBlock?.Clip;
        var channel = dragBlock != null ? ChannelOwning(dragBlock) : null;
        // A slip that ends on the current offset records nothing.
        if (clip == null || channel == null || slipTargetOffset == clip.ContentOffsetTicks)
            return;

        if (clip.Sample is { } sample)
        {
            // Sample Slip: the new content offset rides the sample clip edit.
            editHistory.Do(new SetSampleClipEdit(channel.Id, clip.Id, sample,
                newOffsetTicks: slipTargetOffset, description: "slip clip"));
            return;
        }

        // Old and new bar, length, start and tick length are all identical. Only the content
        // offset changes, so the clip's placement stays put.
        editHistory.Do(new ResizeClipStartEdit(
            clip.Id,
            channel.Id,
            clip.Bar,
            clip.LengthBars,
            clip.Bar,
            clip.LengthBars,
            clip.StartTick,
            clip.LengthTicks,
            clip.StartTick,
            clip.LengthTicks,
            oldContentOffsetTicks: clip.ContentOffsetTicks,
            newContentOffsetTicks: slipTargetOffset));
    }

    /// <summary>"N beat(s)" or "N.## beats" for a tick length at the sequencer's time
    /// base — the same bar·beat·tick the edits commit — for resize toasts.</summary>
    private string FormatTicksAsBeats(int ticks)
    {
        // When there is no song the bar defaults to 4 beats, and the clamp keeps a zero or
        // negative setting at 1 or more.
        int beatsPerBar = Math.Max(1, model.Song?.BeatsPerBar ?? 4);
        // At 192 ticks per bar, 48 ticks in 4/4 is exactly 1 beat, and 72 ticks is 1.5 beats.
        double beats = ticks * beatsPerBar / 192.0;
        // The tolerance lets a computed 0.9999999 still read as the singular "beat".
        string noun = Math.Abs(beats - 1) < 1e-9 ? "beat" : "beats";
        return beats.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " " + noun;
    }

    /// <summary>A pattern or sample clip — one with its own content window.</summary>
    private static bool HasContentWindow(LoopClip? clip) => clip is { } c && (c.PatternId.HasValue || c.Sample != null);

    /// <summary>A pattern or clip length in whole bars (fractional tick counts round up — the
    /// shared duration rule's whole-bar form), never less than one bar, for resize coordinates.</summary>
    private static int WholeBars(double bars) => Math.Max(1, (int)Math.Ceiling(bars - 1e-9));

    /// <summary>A pattern's loop length in whole bars (ceiling over ticks) — fractional
    /// pattern lengths round up so every note stays reachable.</summary>
    private static int WholeBarsOf(Pattern? pattern) =>
        pattern is null ? 1 : Math.Max(1, (pattern.LengthTicks + 192 - 1) / 192);

    /// <summary>How many copies of the pattern the clip's content window spans.</summary>
    private double ContentPasses(LoopClip clip)
    {
        double length = PatternBarsOf(clip) * 192;
        // A non-positive pattern length would divide by zero, so it counts as one pass. A content
        // window ending at 768 with offset 0 over a 2-bar (384-tick) pattern gives 2 passes.
        return length <= 0
            ? 1
            : (ClipPlacementMath.ContentEndTicks(clip) - clip.ContentOffsetTicks) / length;
    }

    /// <summary>The clip's effective length in ticks: the sub-bar length, or whole bars.</summary>
    private static int EffectiveTicksOf(int lengthBars, int lengthTicks) =>
        lengthTicks < 0 ? Math.Max(1, lengthBars) * 192 : lengthTicks;

    /// <summary>"Clip length" resize toast: "1 bar (1x the pattern)" in whole-bar mode, "0.75
    /// bars (0.75x the pattern)" mid-crossing, "1.25 bars - 1.35x speed (1x the pattern)" for a
    /// stretched clip.</summary>
    private void ShowResizeStatus(LoopClip clip, int lengthBars, int lengthTicks, bool stretched)
    {
        // A non-negative tick length is shown as fractional bars, so 144 ticks reads "0.75 bars".
        // Whole-bar mode shows the bar count with a plural suffix.
        string length = lengthTicks >= 0
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:0.##} bars", lengthTicks / 192f)
            : string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} bar{1}", lengthBars, lengthBars == 1 ? "" : "s");
        string passes = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:0.##}x the pattern", ContentPasses(clip));
        if (!stretched)
        {
            StatusBar.ShowTransient(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                "Clip length: {0} ({1})", length, passes));
            return;
        }
        StatusBar.ShowTransient(string.Format(System.Globalization.CultureInfo.CurrentCulture,
            "Clip length: {0} - {1:0.##}x speed ({2})", length, ClipPlacementMath.TempoRatio(clip), passes));
    }

    /// <summary>ResizeMode end: the gripped clip end's edit — a new length (with a new tempo
    /// ratio while stretching), or none.</summary>
    private void CommitBlockResize()
    {
        // A missing clip maps to -1, the same whole-bar sentinel the target length uses, so an
        // untouched clipless block compares equal.
        int origTicks = dragBlock!.Clip?.LengthTicks ?? -1;
        // An unchanged bar and tick length produce no edit and no status toast.
        if (dragTargetLength == dragBlock.LengthBars && dragTargetLengthTicks == origTicks)
            return;
        if (dragBlock.Clip != null && model.Song != null && editHistory != null)
        {
            var clip = dragBlock.Clip;
            // MIDI and sample clips stretch the same way: the read-time ratio for the new
            // extent.
            double? oldRatio = null;
            double? newRatio = null;
            if (dragStretches)
            {
                oldRatio = clip.TempoRatio;
                newRatio = ClipPlacementMath.StretchedTempoRatio(clip,
                    ClipPlacementMath.EffectiveLengthTicks(clip),
                    EffectiveTicksOf(dragTargetLength, dragTargetLengthTicks));
            }
            var oldChannel = ChannelOwning(dragBlock);
            // If no channel owns the block, the resize is dropped without recording anything.
            if (oldChannel == null)
                return;
            editHistory.Do(new ResizeClipEdit(clip.Id, oldChannel.Id,
                clip.LengthBars, dragTargetLength,
                origTicks, dragTargetLengthTicks,
                oldTempoRatio: oldRatio, newTempoRatio: newRatio));
            ShowResizeStatus(clip, dragTargetLength, dragTargetLengthTicks, dragStretches);
        }
        else
        {
            // Without a clip, song or history, the block itself is changed with no undo step. The
            // index is then rebuilt because its extent moved.
            dragBlock!.LengthBars = dragTargetLength;
            BuildBlockIndex();
        }
    }

    /// <summary>ResizeModeStart end: the earlier-edge grab's edit — stretch (position,
    /// length, and ratio all track), a sliding slice offset, a content offset shift, or none.</summary>
    private void CommitBlockResizeStart()
    {
        int origBar = dragBlock!.Bar;
        int origLength = dragBlock.LengthBars;
        int origTick = dragBlock.Clip?.StartTick ?? -1;
        int origLengthTicks = dragBlock.Clip?.LengthTicks ?? -1;
        if (dragTargetBar == origBar && dragTargetTick == origTick
            && dragTargetLength == origLength && dragTargetLengthTicks == origLengthTicks)
            return;

        if (dragBlock.Clip != null && model.Song != null && editHistory != null)
        {
            var clip = dragBlock.Clip;
            int oldStart = ClipPlacementMath.EffectiveStartTick(clip);
            // A negative target tick means whole-bar placement, so the start is computed from the
            // bar; bar 3 gives tick 576.
            int newStart = dragTargetTick >= 0 ? dragTargetTick : dragTargetBar * 192;
            int? newSlice = null;
            int? oldSlice = null;
            int? newContentOffset = null;
            int? oldContentOffset = null;
            double? oldRatio = null;
            double? newRatio = null;
            // Only one pair is ever filled. Stretch wins over slice, and slice wins over content
            // offset, so a stretched slice clip keeps its slice offset.
            if (dragStretches)
            {
                // Stretching the earlier edge: length and ratio track.
                oldRatio = clip.TempoRatio;
                newRatio = ClipPlacementMath.StretchedTempoRatio(clip,
                    ClipPlacementMath.EffectiveLengthTicks(clip),
                    EffectiveTicksOf(dragTargetLength, dragTargetLengthTicks));
            }
            else if ((clip.BetterLoopId ?? clip.LoopId) != null)
            {
                // Slice mode: the slice offset slides by the change in start.
                oldSlice = clip.Slice;
                newSlice = ClipPlacementMath.ShiftSliceForLeftResize(clip.Slice, oldStart, newStart);
            }
            else if (HasContentWindow(clip))
            {
                // The content offset slides the same way, at the clip's tempo ratio.
                oldContentOffset = clip.ContentOffsetTicks;
                newContentOffset = ClipPlacementMath.ShiftContentForLeftResize(
                    clip.ContentOffsetTicks, oldStart, newStart, ClipPlacementMath.TempoRatio(clip));
            }
            var oldChannel = ChannelOwning(dragBlock);
            if (oldChannel == null)
                return;

            var edit = new ResizeClipStartEdit(clip.Id, oldChannel.Id,
                origBar, origLength, dragTargetBar, dragTargetLength,
                origTick, origLengthTicks, dragTargetTick, dragTargetLengthTicks,
                oldSliceTicks: oldSlice, newSliceTicks: newSlice,
                oldContentOffsetTicks: oldContentOffset, newContentOffsetTicks: newContentOffset,
                oldTempoRatio: oldRatio, newTempoRatio: newRatio);
            // Pattern clips route the content offset change to their notes as well.
            editHistory.Do(WithNotesOffsetRoute(oldChannel, edit,
                clip.PatternId != null ? newContentOffset : null));
            ShowResizeStatus(clip, dragTargetLength, dragTargetLengthTicks, dragStretches);
        }
        else
        {
            dragBlock.Bar = dragTargetBar;
            dragBlock.LengthBars = dragTargetLength;
            BuildBlockIndex();
        }
    }

    /// <summary>Selects/deselects a block, and keeps selection consistent for a clip drawn in
    /// more than one block (ping-pong): every block of that clip follows this one — including
    /// projections onto other channels (allies), so clicking a clip selects it everywhere.</summary>
    private void SetBlockSelected(SequencerBlockVm? block, bool selected)
    {
        if (block == null)
            return;

        block.Selected = selected;
        if (block.Clip == null)
            return;

        foreach (var other in model.Blocks)
        {
            // Every other block drawing the same clip id follows, so a ping-pong or projected clip
            // is never half selected.
            if (other != block && other.Clip != null && other.Clip.Id == block.Clip.Id)
                other.Selected = selected;
        }
    }

    /// <summary>The distinct real clips the editor could delete, copy, etc. — each clip drawn
    /// in several blocks (ping-pong) counts once — plus each selected pending (marker) block.</summary>
    private int SelectedClipCount()
    {
        var clips = new HashSet<Guid>();
        int pending = 0;
        foreach (var block in model.Blocks)
        {
            if (!block.Selected)
                continue;
            if (block.Clip == null)
                pending++;
            else
                clips.Add(block.Clip.Id);
        }
        // Pending markers count once per block, while real clips count once per distinct id.
        return clips.Count + pending;
    }

    private void ClearClipSelection()
    {
        foreach (var block in model.Blocks)
            block.Selected = false;
    }

    /// <summary>Selects just this block (its projection copies follow via
    /// <see cref="SetBlockSelected"/>), deselecting everything else — the
    /// unmodified-click behavior.</summary>
    private void SelectOnlyBlock(SequencerBlockVm block)
    {
        ClearClipSelection();
        SetBlockSelected(block, true);
    }

    private static LoopClip? ClipOfBlock(SequencerBlockVm block) => SequencerBlockBinder.ClipOfBlock(block);

    /// <summary>Deletes every selected real clip once (a clip drawn in several blocks counts
    /// once), each as its own undo step.</summary>
    private void DeleteSelectedClips()
    {
        if (editHistory == null || model.Song == null)
            return;

        var targets = new List<(Guid ClipId, Guid ChannelId, string Name)>();
        foreach (var block in model.Blocks)
        {
            // This skips blocks whose clip is already a target, so a clip drawn in several blocks
            // is deleted once.
            if (!block.Selected || block.Clip == null || !targets.TrueForAll(t => t.ClipId != block.Clip.Id))
                continue;
            var channel = ChannelOwning(block);
            if (channel != null)
                targets.Add((block.Clip.Id, channel.Id, block.Name));
        }

        // Targets are gathered before any delete runs, so the deletions don't change the blocks
        // being scanned.
        foreach (var target in targets)
            editHistory.Do(new DeleteClipEdit(target.ClipId, target.ChannelId));

        // An empty selection shows no toast.
        if (targets.Count > 0)
            StatusBar.ShowTransient("Deleted " + targets.Count + " clip" + (targets.Count == 1 ? "" : "s"));
    }

    /// <summary>A pooled run label: a clipping panel on the body with a text child.</summary>
    private RunLabelView CreateRunLabel()
    {
        var label = new RunLabelView();
        var clip = new FilledRectangleElement(0, 0, 10, 14, labelClipFill, 0, null);
        clip.Depth = DepthRunLabel;
        // The pool count is read before the label is added at the end, so each child name is
        // unique.
        bodyPanel.AddChild(clip, "runlabel" + runLabelPool.Count);
        label.Clip = clip;

        var text = new TextElement { WordWrap = false };
        text.ElementTrait<GustUI.Traits.TextTrait>().Set(new TVText(""));
        text.ElementTrait<GustUI.Traits.FontTrait>().Set(fontHidden);
        text.ElementTrait<GustUI.Traits.ForegroundColorTrait>().Set(labelForeground);
        text.ElementTrait<GustUI.Traits.PositionTrait>().Set(new TVVector(0f, 0f));
        // The text is far wider than any label, so it never wraps. The parent panel clips what
        // shows.
        text.ElementTrait<GustUI.Traits.SizeTrait>().Set(new TVVector(4096f, 14f));
        clip.AddChild(text, "text");
        label.Text = text;

        runLabelPool.Add(label);
        return label;
    }

    /// <summary>A pooled one-pixel grid line spanning the timeline (or the viewport, if taller).</summary>
    private FilledRectangleElement CreateGridLine()
    {
        // The height is fixed at creation as the larger of the timeline and the viewport.
        var line = new FilledRectangleElement(0, 0, 1, (int)Math.Max(timelineHeight, viewportHeight), gridLineFill, 0, null);
        line.Depth = 2;
        bodyPanel.AddChild(line, "grid" + gridLinePool.Count);
        gridLinePool.Add(line);
        return line;
    }

    /// <summary>A pooled bar-number label on the ruler.</summary>
    private TextElement CreateRulerLabel()
    {
        var label = MakeText("", fontHidden,
            new TVColor(() => GustUI.Resources.StaticResources.Theme.SecondaryText), DefaultBarWidth);
        label.ElementTrait<GustUI.Traits.PositionTrait>().Set(new TVVector(0f, 2f));
        rulerPanel.AddChild(label, "bar" + rulerLabelPool.Count);
        rulerLabelPool.Add(label);
        return label;
    }

    /// <summary>The cached wave for a source, rebuilt when the peaks cache holds a newer
    /// generation; a fresh build takes the next wave group.</summary>
    private CachedWave GetWaveData(Selbevex.Audio.WaveformSourceId id, bool forceOverlay = false)
    {
        bool cached = waveCache.TryGetValue(id, out var wave);
        // With no peaks available, this returns whatever is cached, or the default when nothing
        // is.
        if (!RalriTor.Data.SongRepository.PeaksCache.TryGet(id, out var peaks))
            return wave;

        // The wave is rebuilt when it isn't cached yet or when the peaks cache has moved to
        // another generation.
        if (!cached || wave.Generation != peaks.Generation)
        {
            wave = new CachedWave
            {
                Data = GustUI.WaveformData.FromMinMax(peaks.MinMax, false, 0.4f, 1f),
                Generation = peaks.Generation,
                Group = nextWaveGroup++,
            };
            waveCache[id] = wave;
        }
        return wave;
    }

    /// <summary>A wave tint that contrasts with the block face: darkened on a light face,
    /// lightened on a dark one.</summary>
    internal static Color WaveTintOn(Color rowColor, Color lane)
    {
        static float Luma(Color c) => 0.299f * c.R + 0.587f * c.G + 0.114f * c.B;

        float a = BlockFaceBackgroundAlpha;
        // The face luma blends the row colour weighted by alpha squared with the lane behind
        // weighted by one minus alpha, on a 0–255 scale. With alpha 0.5, a white row over a black
        // lane gives 63.75, under 120, so it takes the lightening branch.
        var tint = Luma(rowColor) * a * a + Luma(lane) * (1f - a) > 120f
            ? Color.Lerp(rowColor, Color.Black, 0.62f)
            : Color.Lerp(rowColor, Color.White, 0.55f);
        // XNA's Color multiply scales alpha as well as RGB, so the tint comes out at 80% of its
        // colour and opacity.
        return tint * 0.8f;
    }
}
