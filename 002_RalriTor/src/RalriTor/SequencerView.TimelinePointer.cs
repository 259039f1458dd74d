using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Audio;
using RalriTor.Data;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Models;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace RalriTor;

public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
{
    /// <summary>The cursor for the current drag mode (`spec/0026`) — held-state aware, since `Move`
    /// and `DuplicateClip` depend on the live ctrl modifier, not just the release position.</summary>
    private string? CursorForDrag() => mode switch
    {
        DragMode.PendingBlock or DragMode.Block => dragCopying ? "DuplicateClip" : "Move",
        DragMode.Pan => "PanHand",
        DragMode.ResizeBlock => dragStretches ? "SlipAudio" : "TrimRight",
        DragMode.ResizeBlockStart => dragStretches ? "SlipAudio" : "TrimLeft",
        DragMode.SlipBlock => "Move",
        _ => null
    };

    /// <summary>Picks the timeline edit cursor (`spec/0026-block-cursors.md`): a body hover tries the
    /// fade corners first (`AutomationCurve`), then reads the clip edge (the middle resolves to
    /// `Move`, `DuplicateClip` while Ctrl is held); the marquee/pointing-hand cursors ride alongside.
    /// While a held drag is in flight the drag's own cursor wins.</summary>
    private void HandleTimelineHover(ClickEventArgs args)
    {
        if (mode != DragMode.None)
        {
            // A drag in flight keeps its own cursor.
            var dragCursor = CursorForDrag();

            if (dragCursor != null)
                CursorManager.Use(dragCursor);
            return;
        }

        if (marqueeDragging)
        {
            CursorManager.Use("Marquee");
            return;
        }

        float relX = args.RelativeMousePosition.X;
        float relY = args.RelativeMousePosition.Y;
        int row = RowAtY(relY);

        if (row < 0 || relY - RowScreenTop(row) >= RowHeightOf(row))
            return;                        // off the lanes or in the gap below one — no edit cursor

        var block = BlockAtX(row, relX);

        if (block == null)
            return;

        // Ghosts are not edited in place — point at them.
        if (block.IsGhost)
        {
            CursorManager.Use("PointingHand");
            return;
        }

        // A fade corner beats the clip's own edges and body.
        string? cursor = FadeAt(block, row, relX, relY) != DragMode.None
            ? "AutomationCurve"
            : CursorFor(EdgeAt(block, row, relX, relY));

        // Ctrl only changes the body's Move; edges and fade corners keep their cursors.
        if (cursor == "Move" && IsCtrlDown())
            cursor = "DuplicateClip";

        if (cursor != null)
            CursorManager.Use(cursor);
    }

    private void HandleTimelinePress(ClickEventArgs args)
    {
        // Cleared before the in-flight check, so these two reset on every press, even one that
        // starts no gesture.
        dragStretches = false;
        pendingSelectOnlyBlock = null;

        // The press opens the gesture — fade corner, edge, body or empty space to pan — and the
        // holds are sampled by `HandleTimelineHeld`.
        if (mode != DragMode.None)
            return;                        // a gesture is already in flight

        pressScreen = args.GlobalMousePosition.AsXna;

        float relX = args.RelativeMousePosition.X;
        float relY = args.RelativeMousePosition.Y;
        int row = RowAtY(relY);

        if (relY - RowScreenTop(row) >= RowHeightOf(row))
            return;                        // the channel's gap below the lane — no selection, no gesture

        var block = BlockAtX(row, relX);

        // The source row is bounds-checked before it is selected, so a stale ghost selects
        // nothing.
        if (block is { IsGhost: true })
        {
            // A ghost is not its source's editor — a click selects the source's lane and does
            // nothing else.
            if (block.GhostSourceRow >= 0 && block.GhostSourceRow < model.ChannelCount)
            {
                SelectChannel(ChannelAt(block.GhostSourceRow));
                viewDirty = true;
            }

            return;
        }

        if (block != null)
            SelectChannel(ChannelOwning(block));

        // A fade corner out-hits the edges and the body (0030).
        var fade = FadeAt(block, row, relX, relY);

        if (fade != DragMode.None)
        {
            mode = fade;
            dragBlock = block!;
            // Grabbing a corner starts at its current length, so a click never jumps it.
            fadeDragTicks = fade == DragMode.FadeIn
                ? block!.Clip.Sample!.FadeInTicks
                : block!.Clip.Sample!.FadeOutTicks;
            bodyPanel.CapturePointer();
            // NaN never equals a real position, so the first held tick always applies the gesture.
            lastHeldMouse = new Vector2(float.NaN, float.NaN);
            return;
        }

        if (block != null)
        {
            var edge = EdgeAt(block, row, relX, relY);
            bool displayStretches = edge is ClipEdge.StretchEnd or ClipEdge.StretchStart;

            dragStretches = displayStretches;

            if (edge == ClipEdge.TrimEnd || edge == ClipEdge.StretchEnd)
            {
                mode = DragMode.ResizeBlock;
                dragBlock = block;
                // −1 marks a block with no clip, which resizes by bars only.
                dragTargetLength = block.LengthBars;
                dragTargetLengthTicks = block.Clip?.LengthTicks ?? -1;
            }
            else if (edge == ClipEdge.TrimStart || edge == ClipEdge.StretchStart)
            {
                // For a clip-less block the fixed end below is counted in bars: bar 3 with length
                // 2 holds tick 960.
                mode = DragMode.ResizeBlockStart;
                dragBlock = block;
                dragTargetBar = block.Bar;
                dragTargetTick = block.Clip?.StartTick ?? -1;
                dragTargetLength = block.LengthBars;
                dragTargetLengthTicks = block.Clip?.LengthTicks ?? -1;
                // The tick end the start edge holds still while the start moves.
                dragFixedEndTick = block.Clip != null
                    ? ClipPlacementMath.EffectiveEndTick(block.Clip)
                    : (block.Bar + block.LengthBars) * 192;
            }
            else if (IsAltDown() && HasContentWindow(block.Clip))
            {
                // Alt-drag slips a looped clip's own content underneath it, in place: no lane, no
                // length, no neighbour affected (0048).
                mode = DragMode.SlipBlock;
                dragBlock = block;
                slipStartX = relX;
                slipStartOffset = block.Clip!.ContentOffsetTicks;
                slipTargetOffset = slipStartOffset;
            }
            else
            {
                // The body — a click, or a drag once `HandleTimelineHeld` promotes it to `Block`.
                mode = DragMode.PendingBlock;
                // The grab offset keeps the pressed point under the pointer. With barWidth 100,
                // pan 50 and the block at bar 2, the block is drawn at x 150, so a press at 170
                // gives 20.
                dragBlock = block;
                dragTargetChannel = block.Channel;
                dragTargetBar = block.Bar;
                dragTargetTick = block.Clip?.StartTick ?? -1;     // a fresh drag seeks the clip's current floor
                // The press's offset from the block's drawn start.
                dragGrabOffsetX = relX - (BlockStartBars(block) * barWidth - panPx);
            }

            // Snap targets, frozen at the gesture's start so the snap points don't chase what the
            // drag itself moves.
            snapEdges = block.Clip != null
                ? ClipSnapMath.EdgesOf(SnapCandidates(), block.Clip)
                : new List<int>();

            // A body press drags its selection as a group (0029).
            if (mode == DragMode.PendingBlock)
                GatherDragGroup(block);
        }
        else
        {
            mode = DragMode.Pan;
            panStartPx = panPx;
            panPressRow = row;
        }

        bodyPanel.CapturePointer();
        lastHeldMouse = new Vector2(float.NaN, float.NaN);    // force the first held tick to update the gesture
        fineWasHeld = false;
        snapGuideTick = null;
    }

    /// <summary>Captured-span hold tick — the per-frame gesture update while the left button stays
    /// down (`spec/0020` §3): the mouse has moved since the last tick → apply it.</summary>
    private void HandleTimelineHeld(ClickEventArgs args)
    {
        var global = args.GlobalMousePosition.AsXna;

        // The copy modifier settles on the held tick too (0034): Ctrl arriving mid-grab turns a
        // move into a duplicate.
        if (mode is DragMode.PendingBlock or DragMode.Block)
        {
            // Only a block with a clip can be duplicated, so Ctrl on a clip-less block keeps a
            // plain move.
            bool copying = IsCtrlDown() && dragBlock?.Clip != null;

            if (copying != dragCopying)
            {
                dragCopying = copying;

                // Force the next held tick to re-evaluate the target.
                lastHeldMouse = new Vector2(float.NaN, float.NaN);
                viewDirty = true;
            }
        }

        if (global == lastHeldMouse)
            return;                              // the mouse hasn't moved since — the tick is pure bookkeeping

        lastHeldMouse = global;

        // A body press promotes to a drag only once it has travelled, so a plain click never
        // sets `Block` (0020/§4).
        if (mode == DragMode.PendingBlock &&
            Vector2.Distance(pressScreen, args.GlobalMousePosition.AsXna) >= 4f)
        {
            // The 4 px is measured in screen space from the press point.
            mode = DragMode.Block;
        }

        bool fine = FineHeld(global);
        // For example, a 96 px bar gives 0.5 px per tick.
        double pxPerTick = barWidth / 192f;

        if (mode == DragMode.Block)
        {
            int row = RowAtY(args.RelativeMousePosition.Y);
            // With x 170, grab offset 20, pan 50 and barWidth 100, this is 200/100 × 192 = 384
            // ticks, the start of bar 2.
            double startTicks = (args.RelativeMousePosition.X - dragGrabOffsetX + panPx) / barWidth * 192f;
            int bar;
            int startTick;
            int? guide = null;

            if (dragBlock.Clip != null)
            {
                // The ceiling below is the last tick with fine held, otherwise the last bar line:
                // 16 edit bars give 3071 or 2880.
                int length = ClipPlacementMath.EffectiveLengthTicks(dragBlock.Clip);

                // The song's edit ceiling, in ticks, and the whole grab's range: `spec/0029` clips
                // a group to the same window as its master.
                int maxEndTicks = fine ? EditBars * 192 - 1 : (EditBars - 1) * 192;
                int masterStartTick = ClipPlacementMath.EffectiveStartTick(dragBlock.Clip);
                // The start is held in a window that keeps every group member inside 0..ceiling,
                // not just the master.
                var (dMin, dMax) = ClipGroupDrag.TickDeltaRange(DragGroupClips(), maxEndTicks);
                int minTick = masterStartTick + dMin;
                int maxTick = masterStartTick + dMax;

                // The vertical delta's band too — the grab moves as a whole, so its rows stay
                // inside the window.
                var (rMin, rMax) = ClipGroupDrag.RowDeltaRange(dragMembers, model.ChannelCount);

                // The row is clamped as a delta, so the whole group's rows stay inside the channel
                // range.
                row = dragBlock.Channel + Clamp(row - dragBlock.Channel, rMin, rMax);

                var snap = ClipSnapMath.SnapMove(
                    startTicks,
                    length,
                    192,
                    dragCopying ? snapEdgesCopy : snapEdgesMove,
                    pxPerTick,
                    snapDisabled: fine,
                    minTick, maxTick);

                startTick = ClipSnapMath.StoredTick(snap.Tick);
                // The bar is taken from the snapped tick; the stored tick can differ from it.
                bar = snap.Tick / 192;
                guide = snap.GuideTick;
            }
            else
            {
                // A block with no clip moves in whole bars, rounded, within 0..EditBars − 1; −1
                // marks "no tick".
                bar = Clamp((int)Math.Round(startTicks / 192d), 0, EditBars - 1);
                startTick = -1;
            }

            // An unchanged target, guide included, means no redraw.
            if (row == dragTargetChannel && bar == dragTargetBar &&
                startTick == dragTargetTick && guide == snapGuideTick)
            {
                return;
            }

            dragTargetChannel = row;
            dragTargetBar = bar;
            dragTargetTick = startTick;
            snapGuideTick = guide;
            viewDirty = true;
        }
        else if (mode == DragMode.ResizeBlock && dragBlock.Clip != null)
        {
            int startTick = ClipPlacementMath.EffectiveStartTick(dragBlock.Clip);
            double rightEdgeTicks = (args.RelativeMousePosition.X + panPx) / barWidth * 192f;
            // The grid below is the next bar line after the start: a start at tick 500 gives 576.
            int minEnd = startTick + 1;           // the shortest the clip can be

            // The next bar line past the start — the unsnapped fallback.
            int grid = (startTick / 192 + 1) * 192;

            // The end stops at the next clip on the lane, or at the song's edit end.
            int maxEnd = startTick + MaxResizeLengthTicks(dragBlock, startTick);

            var snap = ClipSnapMath.SnapEdge(
                rightEdgeTicks,
                floorTicks: 192,
                snapEdges,
                pxPerTick,
                snapDisabled: fine,
                minEnd,
                maxEnd);

            // Unsnapped, the end is pushed out to at least that bar line and held to maxEnd. A
            // start of 500 and a pointer at 530 give 576; a neighbour starting at 540 caps it at
            // 540.
            int rightLegacy = snap.Tick;

            // A snapped end wins; the bar grid stays the unsnapped fallback.
            if (!fine && snap.GuideTick == null)
                rightLegacy = Math.Min(Math.Max(rightLegacy, grid), Math.Max(minEnd, maxEnd));

            int legacy = rightLegacy - startTick;
            int stored = ClipSnapMath.StoredLengthTicks(startTick, legacy);
            int bars = ClipSnapMath.FootprintBars(startTick, legacy);

            if (bars == dragTargetLength && stored == dragTargetLengthTicks && snap.GuideTick == snapGuideTick)
                return;

            dragTargetLength = bars;
            dragTargetLengthTicks = stored;
            snapGuideTick = snap.GuideTick;
            viewDirty = true;
        }
        else if (mode == DragMode.ResizeBlockStart && dragBlock.Clip != null)
        {
            double leftEdgeTicks = (args.RelativeMousePosition.X + panPx) / barWidth * 192f;
            int minStart = MinResizeStartTick(dragBlock, dragFixedEndTick);
            // The range never inverts and stops one tick short of the fixed end.
            int maxStart = Math.Max(minStart, dragFixedEndTick - 1);

            var snapLeft = ClipSnapMath.SnapEdge(
                leftEdgeTicks,
                floorTicks: 192,
                snapEdges,
                pxPerTick,
                snapDisabled: fine,
                minStart,
                maxStart);

            int leftLegacy = snapLeft.Tick;

            // Same snap-or-grid choice as the end edge, against the tick end held still.
            if (!fine && snapLeft.GuideTick == null)
            {
                // The last bar line before the fixed end: 960 gives 768, 1000 gives 960.
                // Unsnapped, the start goes no later than this and no earlier than minStart.
                int grid = (dragFixedEndTick - 1) / 192 * 192;
                leftLegacy = Math.Max(Math.Min(leftLegacy, grid), minStart);
            }

            int length = dragFixedEndTick - leftLegacy;
            int tickLeg = ClipSnapMath.StoredTick(leftLegacy);
            int barLeg = leftLegacy / 192;
            int lenBars = ClipSnapMath.StoredLengthTicks(leftLegacy, length);
            int barsNow = ClipSnapMath.FootprintBars(leftLegacy, length);

            if (barLeg == dragTargetBar && tickLeg == dragTargetTick && barsNow == dragTargetLength &&
                lenBars == dragTargetLengthTicks && snapLeft.GuideTick == snapGuideTick)
            {
                return;
            }

            dragTargetBar = barLeg;
            dragTargetTick = tickLeg;
            dragTargetLength = barsNow;
            dragTargetLengthTicks = lenBars;
            snapGuideTick = snapLeft.GuideTick;
            viewDirty = true;
        }
        else if (mode is DragMode.FadeIn or DragMode.FadeOut)
        {
            // A swept fade corner follows the pointer within its own clip (0030): the length is
            // the distance from the matching edge.
            if (dragBlock?.Clip?.Sample != null && barWidth > 0)
            {
                var fadeClip = dragBlock.Clip;
                int startTick = ClipPlacementMath.EffectiveStartTick(fadeClip);
                int clipLength = ClipPlacementMath.EffectiveLengthTicks(fadeClip);
                double ticksAtMouse = (args.RelativeMousePosition.X + panPx) / barWidth * 192f;

                // Fade-out counts back from the clip's end. Start 384, length 768 and the pointer
                // at 1000 give 384 + 768 − 1000 = 152.
                int value = mode == DragMode.FadeIn
                    ? (int)Math.Round(ticksAtMouse - startTick)
                    : (int)Math.Round(startTick + clipLength - ticksAtMouse);

                // The corners may not cross: the opposite one is read off the clip as it stands.
                int others = mode == DragMode.FadeIn
                    ? fadeClip.Sample.FadeOutTicks
                    : fadeClip.Sample.FadeInTicks;

                // With a fade-in of 200 on a 768-tick clip, the fade-out may reach 568 at most.
                value = Clamp(value, 0, Math.Max(0, clipLength - others));

                if (value == fadeDragTicks)
                    return;

                fadeDragTicks = value;
                viewDirty = true;

                StatusBar.ShowTransient((mode == DragMode.FadeIn ? "Fade in: " : "Fade out: ") + FormatTicksAsBeats(value));
            }
        }
        else if (mode == DragMode.SlipBlock && dragBlock?.Clip != null && barWidth > 0)
        {
            // Alt-drag slips the clip's content: dragging right brings earlier content in (the
            // offset decreases), scaled by the clip's tempo ratio.
            var clip = dragBlock.Clip;
            double ratio = ClipPlacementMath.TempoRatio(clip);
            // Moving right gives a positive delta, which lowers the offset below.
            double delta = (args.RelativeMousePosition.X - slipStartX) / barWidth * 192f * ratio;

            if (!fine)
            {
                // The slip snaps to whole beats — the fine modifier takes the gesture raw.
                int beatTicks = 192 / Math.Max(1, model.Song?.BeatsPerBar ?? 4);
                // A beat is 192 / beats per bar ticks: 48 for 4, 64 for 3. A missing song counts
                // as 4, and Max guards against zero.
                delta = Math.Round(delta / beatTicks) * beatTicks;
            }

            int patternTicks = Math.Max(1, (int)Math.Round(PatternBarsOf(clip) * 192.0));
            // C#'s % keeps the dividend's sign, so a negative result is wrapped. Offset 0, delta
            // 100 and a 768-tick pattern give −100, which becomes 668.
            int offsetTicks = (int)Math.Round(slipStartOffset - delta) % patternTicks;

            if (offsetTicks < 0)
                offsetTicks += patternTicks;

            if (offsetTicks == slipTargetOffset)
                return;

            slipTargetOffset = offsetTicks;
            viewDirty = true;
            StatusBar.ShowTransient($"Slip: content starts {FormatTicksAsBeats(offsetTicks)} in");
        }
        else if (mode == DragMode.Pan)
        {
            // Moving the pointer right lowers the pan. The result stays within 0..MaxPan.
            float target = Clamp(panStartPx - (args.GlobalMousePosition.X - pressScreen.X), 0, MaxPan());

            if (target != panPx)
            {
                // Redraw only on a pixel change — the clamp means the pan stalls at either limit
                // while the pointer keeps travelling.
                panPx = target;
                viewDirty = true;
                curvesDirty = true;
            }
        }
    }

    /// <summary>The resize end's ceiling, as a length in ticks from <paramref name="startTick"/>:
    /// the nearest later clip start on the block's lane, or the song's edit end — never below one
    /// tick.</summary>
    private int MaxResizeLengthTicks(SequencerBlockVm block, int startTick)
    {
        int limit = EditBars * 192;

        foreach (var c in LaneClipsOf(block))
        {
            if (ReferenceEquals(c, block.Clip))
                continue;

            // Only clips starting after the start tick count. The Max below keeps the length at
            // least one tick even when the start is at or past the edit end.
            int start = ClipPlacementMath.EffectiveStartTick(c);

            if (start > startTick && start < limit)
                limit = start;
        }

        return Math.Max(1, limit - startTick);
    }

    /// <summary>The left resize's floor — mirror of <see cref="MaxResizeLengthTicks"/>: the latest
    /// end of another clip on the block's lane that lies before the fixed end, or the song start.</summary>
    private int MinResizeStartTick(SequencerBlockVm block, int fixedEndTick)
    {
        int floor = 0;

        foreach (var c in LaneClipsOf(block))
        {
            if (ReferenceEquals(c, block.Clip))
                continue;

            // Only clips ending before the fixed end lower the floor; the latest such end wins.
            int end = ClipPlacementMath.EffectiveEndTick(c);

            if (end < fixedEndTick && end > floor)
                floor = end;
        }

        return floor;
    }

    private IEnumerable<LoopClip> LaneClipsOf(SequencerBlockVm block)
    {
        if (model.Song == null)
            yield break;

        // A lane can gather several channels, so clips of every member channel count as
        // neighbours.
        int row = block.OwnerRow;

        if (row < 0 || row >= model.Song.Channels.Count)
            yield break;

        // Every clip on the lane the block's own row belongs to.
        foreach (var ch in HoistMath.LaneMembersOf(model.Song.Channels, model.Song.Channels[row]))
        foreach (var c in ch.Clips)
            yield return c;
    }

    /// <summary>Drag cancelled — release the gesture without committing, so the clip snaps back
    /// to its true tick (0020/§4).</summary>
    private void HandleTimelineCancel(ClickEventArgs args)
    {
        // Nothing is committed; the next redraw shows the clip where it really is.
        mode = DragMode.None;
        dragBlock = null;
        dragGroup.Clear();
        dragMembers.Clear();
        dragCopying = false;
        snapGuideTick = null;
        viewDirty = true;
    }

    private void HandleTimelineRelease(ClickEventArgs args)
    {
        switch (mode)
        {
            case DragMode.PendingBlock:
                // A click selects — and a second click on the same block within
                // `MultiClickSeconds` is a double-click (`spec/0030`).
                bool doubleClick = dragBlock == lastClickBlock && doubleClickClock.IsRunning
                    && doubleClickClock.Elapsed.TotalSeconds <= MultiClickSeconds;

                // Read before the selection and lastClickBlock change below.
                bool openPattern = doubleClick && dragBlock.Clip?.PatternId is not null;

                // The clock restarts on every click. After a double-click, lastClickBlock is
                // cleared further down, so a third click starts a new count.
                lastClickBlock = dragBlock;
                doubleClickClock.Restart();

                bool wasSelected = dragBlock!.Selected;

                switch (ClipClickSelection.Decide(IsShiftDown() || IsCtrlDown(), wasSelected, SelectedClipCount(), doubleClick))
                {
                    case ClipClickAction.SelectOnly:
                        SelectOnlyBlock(dragBlock);
                        break;
                    case ClipClickAction.Add:
                    case ClipClickAction.KeepSelected:
                        SetBlockSelected(dragBlock, true);
                        break;
                    case ClipClickAction.DeselectAll:
                        ClearClipSelection();
                        break;
                    case ClipClickAction.DeferSelectOnly:
                        // A group's click: the collapse to the block waits (0029 D5).
                        pendingSelectOnlyBlock = dragBlock;
                        break;
                }

                viewDirty = true;

                // A double-click on an audio block opens the clip editor.
                if (doubleClick && dragBlock.Clip?.Sample != null && !dragBlock.IsGhost && clipEditor != null)
                {
                    clipEditor.Edit(dragBlock.Clip);
                    clipEditor.RaiseWithoutActivating();
                    // Cleared here so the next click on this block is not read as a double-click.
                    mode = DragMode.None;
                    dragBlock = null;
                    lastClickBlock = null;
                    viewDirty = true;
                    break;
                }

                // A double-click on a pattern clip opens its pattern.
                if (openPattern)
                {
                    // Returns rather than breaks, so the shared reset after the switch does not
                    // run on this path.
                    var activated = dragBlock;
                    mode = DragMode.None;
                    dragBlock = null;
                    OpenPianoRollFor(activated);
                    return;
                }

                if (doubleClick)
                    lastClickBlock = null;

                ClearTfxSelection();

                viewDirty = true;
                break;
            case DragMode.Pan:
                // A press that never travelled is a selection click (0020/§4).
                if (Vector2.Distance(pressScreen, args.GlobalMousePosition.AsXna) < 4f)
                    SelectChannel(ChannelAt(panPressRow));
                break;
            case DragMode.Block:
                CommitBlockMove();
                viewDirty = true;
                break;
            case DragMode.ResizeBlock:
                CommitBlockResize();
                viewDirty = true;
                break;
            case DragMode.ResizeBlockStart:
                CommitBlockResizeStart();
                viewDirty = true;
                break;
            case DragMode.SlipBlock:
                CommitSlip();
                viewDirty = true;
                break;
            case DragMode.FadeIn:
            case DragMode.FadeOut:
                CommitFade();
                viewDirty = true;
                break;
        }

        // The shared end of every gesture except the pattern double-click above.
        mode = DragMode.None;
        dragBlock = null;
        dragGroup.Clear();
        dragMembers.Clear();
        dragCopying = false;
        snapGuideTick = null;
    }

    /// <summary>Body x → song tick, rounded to the nearest tick and never below zero.</summary>
    private int TickAtBodyX(float relX)
    {
        // A zero or negative bar width has no meaningful tick, so tick 0 is returned.
        if (barWidth <= 0)
            return 0;

        double bars = (relX + panPx) / barWidth;

        // With x 30, pan 50 and barWidth 100, this is 0.8 bars, 153.6 ticks, rounded to 154.
        return Math.Max(0, (int)Math.Round(bars * 192d));
    }

    /// <summary>Song tick → body x — the inverse of <see cref="TickAtBodyX"/>.</summary>
    private float BodyXAtTick(int tick) => tick / 192f * barWidth - panPx;

    /// <summary>Plays a project from its seek position in this view, or stops it and remembers
    /// where it was.</summary>
    internal void TogglePlay()
    {
        if (playing)
        {
            // Read before playing flips, while the playhead still reflects the running clock.
            pausedAtBars = CurrentPlayheadBars;     // remember where we stopped
            playing = false;
            transportClock.Reset();

            if (model.HasAudio)
                SongAudioBridge.RequestStop();
        }
        else
        {
            // Starting from the resume point asks for a count-in and for the loop to be respected;
            // seeks ask for neither.
            transportOriginBars = pausedAtBars;     // play from where we stopped
            transportClock.Restart();
            playing = true;

            if (model.HasAudio)
                SongAudioBridge.RequestPlay(pausedAtBars, countIn: true, respectLoop: true);
        }

        ((Trait<TVText>)playButtonLabel.ElementTrait<TextTrait>()).Set(playing ? pauseText : playText);
    }

    // ---- Transport loop / metronome ------------------------------------------------------

    /// <summary>Pops the loop-mode menu just below its button, checkmarked on the current mode
    /// (`spec/0062` § loop modes) — kill-then-build on reopen.</summary>
    private void OpenLoopMenu()
    {
        ((Element?)loopMenu)?.Kill();

        // Captured once, so every item's check reflects the mode at the moment the menu opened.
        var current = SongAudioBridge.Loop;

        MenuItemModel Item(TransportLoop loop, string text, string icon) => new()
        {
            Key = (int)loop,
            Icon = icon,
            Text = text,
            IsChecked = current == loop,
            OnClick = () => SetLoopMode(loop)
        };

        List<MenuItemModel> items =
        [
            Item(TransportLoop.Off, "No loop", UIFont.Icon(UIFont.Symbol.RepeatLoops)),
            Item(TransportLoop.Song, "Loop song", UIFont.Icon(UIFont.Symbol.RepeatLoops)),
            Item(TransportLoop.Selection, "Loop selection", UIFont.Icon(UIFont.Symbol.BracketsSquare)),
        ];

        loopMenu = new FruitPopupMenu(items, 200, loopModeButton);

        // The menu sits 2 px below the button's bottom edge.
        var position = loopModeButton.GetActualPosition().AsXna;
        ((Trait<TVVector>)loopMenu.ElementTrait<PositionTrait>())
            .Set(new TVVector(position.X, position.Y + loopModeButton.GetSize().Y + 2f));
        StaticResources.RootWindow.AddChild(loopMenu, "transport-loop-menu");
    }

    private void SetLoopMode(TransportLoop mode)
    {
        ((Element?)loopMenu)?.Kill();
        loopMenu = null;

        SongAudioBridge.Loop = mode;
        // Sent after the mode changes, so the audio side gets the range that goes with the new
        // mode.
        PushLoopRange();
        RefreshLoopModeButton();
        StatusBar.ShowTransient(LoopModeStatus());
    }

    /// <summary>Pushes the selection's whole-bar span to the audio loop range (`spec/0093` §1),
    /// the end rounded up to a bar. Empty selection: the range is cleared.</summary>
    private void PushLoopRange()
    {
        if (selection.IsEmpty)
        {
            SongAudioBridge.SetLoopRange(0, 0);
            return;
        }

        int start = selection.StartTick / 192;
        // A selection from tick 200 to 500 loops bars 1 to 3. A zero-length selection at 384 gives
        // 2 to 2, which Max widens to one bar.
        int end = (selection.EndTick + 192 - 1) / 192;      // bars rounded up, end-exclusive
        SongAudioBridge.SetLoopRange(start, Math.Max(start + 1, end));
    }

    /// <summary>The loop button reads the current mode: a repeat glyph that lights up when looping.</summary>
    private void RefreshLoopModeButton()
    {
        if (loopModeLabel == null)
            return;

        // The colour is a delegate that reads the loop mode on each call, so it can follow the
        // mode without this refresh.
        var mode = SongAudioBridge.Loop;
        ((Trait<TVText>)loopModeLabel.ElementTrait<TextTrait>())
            .Set(new TVText(mode == TransportLoop.Selection ? UIFont.Icon(UIFont.Symbol.BracketsSquare) : UIFont.Icon(UIFont.Symbol.RepeatLoops)));
        ((Trait<TVColor>)loopModeLabel.ElementTrait<ForegroundColorTrait>())
            .Set(new TVColor(() => SongAudioBridge.Loop == TransportLoop.Off
                ? Color.Lerp(StaticResources.Theme.SurfacePanel, StaticResources.Theme.BodyText, BlockFaceBackgroundAlpha)
                : StaticResources.Theme.AccentSelection));

        // The tooltip describes the mode.
        TooltipElement.Attach(loopModeButton, LoopModeTooltip());
    }

    /// <summary>Toggles the click track and refreshes the button (`spec/0062`).</summary>
    private void ToggleMetronome()
    {
        bool enabled = !UserPreferences.MetronomeEnabled;
        UserPreferences.MetronomeEnabled = enabled;
        // Stored first, then applied, so the applied settings read the new value.
        UserPreferences.ApplyMetronomePreferences();
        RefreshMetronomeButton();
        StatusBar.ShowTransient(enabled ? "Metronome on" : "Metronome off");
    }

    /// <summary>Toggles keyboard jamming.</summary>
    private void ToggleKeyboardJamming() => JammingShortcuts.Toggle();

    /// <summary>The metronome button's tooltip reads its state and the count-in setting
    /// (`spec/0062` § The settings).</summary>
    internal void RefreshMetronomeButton()
    {
        if (metronomeButton == null)
            return;

        int bars = UserPreferences.MetronomeCountInBars;

        TooltipElement.Attach(metronomeButton,
            (MetronomeSettings.Enabled ? "Metronome on" : "Metronome off")
            + " — a click on every beat, accented on the first of the bar (K). "
            + (bars > 0 ? "Counts in " + bars + (bars == 1 ? " bar" : " bars") + " when you press play. " : "")
            + "Level, sound and count-in are in Preferences › Audio. Never in an export.");
    }

    private static Color MetronomeColor() => MetronomeSettings.Enabled
        ? StaticResources.Theme.AccentSelection
        : Color.Lerp(StaticResources.Theme.SurfacePanel, StaticResources.Theme.BodyText, BlockFaceBackgroundAlpha);

    private static string LoopModeTooltip() => SongAudioBridge.Loop switch
    {
        TransportLoop.Off      => "Not looping — the song plays to the end and stops. Click to choose.",
        TransportLoop.Song     => "Looping the whole song. Click to choose.",
        _                      => "Looping the selection — playback runs on until it reaches the selected bars, then repeats them. Click to choose.",
    };

    private string LoopModeStatus() => SongAudioBridge.Loop switch
    {
        TransportLoop.Off       => "Not looping — plays to the end and stops",
        TransportLoop.Song      => "Looping the whole song",
        _                       => selection.IsEmpty ? "Looping the selection — select some bars first, or it loops the song"
                                     : "Looping the selected bars",
    };

    // ---- Ruler scrubbing ------------------------------------------------------------------

    private void HandleRulerPress(ClickEventArgs args)
    {
        // A song marker steals the ruler's own click (`spec/0069`): a press on a marker grabs it
        // instead of starting a scrub.
        if (TryBeginMarkerPress(args))
            return;

        // Saved so a cancelled scrub can return here.
        scrubStartBars = CurrentPlayheadBars;
        rulerScrubbing = true;
        // −1 is never a bar, so the first seek always happens.
        scrubLastSeekBar = -1;          // force the first seek
        ((Element)rulerPanel).CapturePointer();     // 0020/§4
        SeekToRulerX(args.RelativeMousePosition.X);
    }

    private void HandleRulerHeld(ClickEventArgs args)
    {
        if (markerDrag != null)
        {
            DragMarker(args);
            return;
        }

        if (rulerScrubbing)
            SeekToRulerX(args.RelativeMousePosition.X);
    }

    private void HandleRulerRelease(ClickEventArgs args)
    {
        if (markerDrag != null)
        {
            EndMarkerPress();
            return;
        }

        rulerScrubbing = false;
    }

    private void HandleRulerCancel(ClickEventArgs args)
    {
        if (markerDrag != null)
        {
            CancelMarkerPress();
            return;
        }

        // While playing, a cancelled scrub leaves the playhead where it got to.
        rulerScrubbing = false;

        // A cancelled scrub while stopped restores the position the drag started from.
        if (!playing)
            SeekToBars(scrubStartBars);
    }

    /// <summary>Seeks to the bar under a ruler x (shared by the press and held paths) — a plain
    /// ruler scrub stays grid-stepped (`spec/0007/L1#4`).</summary>
    private void SeekToRulerX(float relativeX)
    {
        // SeekToBar is used, so a scrub does not move the pan the way SeekToBars does.
        int bar = SequencerViewMath.BarAtPixel(relativeX, panPx, barWidth, model.Bars);

        if (bar == scrubLastSeekBar)
            return;                                  // same bar as the last seek — nothing to do

        scrubLastSeekBar = bar;
        SeekToBar(bar);
    }
    internal double PlayheadBars => CurrentPlayheadBars;

    /// <summary>Seeks to an exact playhead time in bars (also applied while playing). Clamped to
    /// the song bounds; the pan follows (`spec/0007/L1#4`).</summary>
    internal void SeekToBars(double bars)
    {
        // A negative bar count clamps the range to just 0.
        double clamped = Math.Clamp(bars, 0, Math.Max(0, model.Bars));

        if (playing)
        {
            transportOriginBars = clamped;
            transportClock.Restart();

            if (model.HasAudio)
                SongAudioBridge.RequestPlay(clamped, respectLoop: false);      // a seek is a jump — the loop wraps only the running play
        }
        else
        {
            pausedAtBars = clamped;
        }

        // The follow pan lands on whole px.
        float target = (float)Math.Floor(SequencerViewMath.ComputeFollowPan(clamped * barWidth, bodyWidth, MaxPan()));

        // The curves are only redrawn when the pan actually moves.
        if (target != panPx)
        {
            panPx = target;
            curvesDirty = true;
        }

        viewDirty = true;
    }

    /// <summary>The song's last clip end, in bars (`spec/0093` §2) — the latest clip end anywhere
    /// in the song; the full bar count when there are no clips.</summary>
    private double ContentEndBars()
    {
        int songEnd = 0;

        if (model.Song != null)
            foreach (var channel in model.Song.Channels)
            foreach (var clip in channel.Clips)
            {
                // Every channel's clips count, the master's included.
                int end = ClipPlacementMath.EffectiveEndTick(clip);

                if (end > songEnd)
                    songEnd = end;
            }

        // An end of 1000 ticks gives 5.208 bars. With no clips, or only clips ending at tick 0,
        // the full bar count is used.
        return songEnd > 0 ? songEnd / 192.0 : model.Bars;
    }

    /// <summary>The jump targets (`spec/0093` §1) — the song by default, the selection while a
    /// range is up, tick-exact.</summary>
    private double JumpStartBars() => selection.IsEmpty ? 0d : selection.StartTick / 192.0;

    private double JumpEndBars() => selection.IsEmpty ? ContentEndBars() : selection.EndTick / 192.0;

    private void JumpToStart()
    {
        SeekToBars(JumpStartBars());
        StatusBar.ShowTransient(selection.IsEmpty ? "Jumped to the start of the song" : "Jumped to the start of the selection");
    }
}
