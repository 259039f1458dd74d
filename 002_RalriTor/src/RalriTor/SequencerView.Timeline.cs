/*
 * Handles TFX lane and slot editing, redraws the visible part of the sequencer timeline and
 * hit-tests block edges and fade handles. Every TFX change follows the same order: look up the
 * target, call `editHistory.Do`, then `BreakCoalescing`, then `RebuildChannelRowsInPlace`.
 * `RebindTimeline` takes the visible bar and row window from the horizontal and vertical pan. It
 * then binds only what falls inside that window, reusing pooled block views, run labels, grid
 * lines and ruler labels. The drag state fields (`mode`, `dragGroup`, `dragBlock` and the drag
 * targets) change where blocks and fades are drawn while a gesture is in progress.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using RalriTor.Data;
using Selbevex.Audio;
using Selbevex.Config;
using Selbevex.Core;
using Selbevex.Plugins;
using Selbevex.Services;
using Selbevex.Theme.Engines;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Managers.KeyboardMouse;
using GustUI.Models;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace RalriTor
{
    public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
    {
        /// <summary>
        /// Builds a menu of reach choices for one slot and puts a check mark on the choice that
        /// matches the slot's current reach; picking an entry goes through SetTfxReach.
        /// </summary>
        private void OpenTfxReachPopup(Guid channelId, Guid laneId, Guid slotId, Vector2 screenPos)
        {
            // Only one reach menu is kept in tfxPopup, so any earlier one is killed before a new
            // one is built.
            tfxPopup?.Kill();
            tfxPopup = null;
            // Follows the chain channel, then lane, then slot by id; if any link is missing the
            // result is null and the method returns without opening anything.
            var slot = model.Song?.Channels.Find(c => c.Id == channelId)
                ?.TfxLanes.Find(l => l.Id == laneId)
                ?.Slots.Find(sl => sl.Id == slotId);
            if (slot == null || editHistory == null) return;

            int beatsPerBar = BeatsPerBarOfSong();
            double current = TfxSampleLane.ReachBarsOf(slot.Params);
            var items = new List<MenuItemModel>();
            foreach (var (label, bars) in TfxReach.Choices(beatsPerBar))
            {
                double captured = bars;
                // Reach is a double, so it is matched within 1e-06 rather than by exact equality;
                // a stored 0.5 checks the 0.5 choice.
                bool selected = Math.Abs(bars - current) < 1e-06;
                items.Add(new MenuItemModel
                {
                    Text = label,
                    Icon = selected ? UIFont.Icon(UIFont.Symbol.Check) : null,
                    Action = _ => SetTfxReach(channelId, laneId, slotId, captured),
                });
            }
            tfxPopup = new FruitPopupMenu(items, 220, null);
            tfxPopup.ElementTrait<PositionTrait>().Set(new TVVector(screenPos.X, screenPos.Y));
            StaticResources.RootWindow.AddChild(tfxPopup, "tfx-reach-menu");
        }

        /// <summary>
        /// Clamps the requested reach, records it as the slot's "reach" parameter through the edit
        /// history, and then reports the result on the status bar.
        /// </summary>
        private void SetTfxReach(Guid channelId, Guid laneId, Guid slotId, double bars)
        {
            var slot = model.Song?.Channels.Find(c => c.Id == channelId)
                ?.TfxLanes.Find(l => l.Id == laneId)
                ?.Slots.Find(sl => sl.Id == slotId);
            if (slot == null || editHistory == null) return;

            double reach = TfxSampleLane.ClampReachBars(bars);
            // The clamped double is narrowed to float for the parameter edit.
            editHistory.Do(new SetTfxSlotParamEdit(channelId, laneId, slotId, "reach", slot, (float)reach));
            editHistory.BreakCoalescing();
            int beatsPerBar = BeatsPerBarOfSong();
            StatusBar.ShowTransient(slot.PresetName + " " + TfxReach.Describe(reach, beatsPerBar)
                + (Math.Abs(reach) < 1e-09 ? "" : " — outside the song it reads silence"));
            RebuildChannelRowsInPlace();
        }

        /// <summary>
        /// Removes the slot through the edit history and then drops the lane's armed-slot entry,
        /// whichever slot that entry pointed to.
        /// </summary>
        private void RemoveTfxSlot(Guid channelId, Guid laneId, Guid slotId)
        {
            var slot = model.Song?.Channels.Find(c => c.Id == channelId)
                ?.TfxLanes.Find(l => l.Id == laneId)
                ?.Slots.Find(sl => sl.Id == slotId);
            if (slot == null || editHistory == null) return;

            editHistory.Do(new RemoveTfxSlotEdit(channelId, laneId, slot));
            editHistory.BreakCoalescing();
            armedTfxSlot.Remove(laneId);
            RebuildChannelRowsInPlace();
        }

        private void AddTfxSlot(Guid channelId, Guid laneId, Preset preset)
        {
            // The factory can return null for presets that cannot act as a TFX; a missing edit
            // history gives the same message.
            var slot = TfxSlotFactory.FromPreset(preset);
            if (slot == null || editHistory == null)
            {
                StatusBar.ShowTransient("That preset cannot be a TFX");
                return;
            }
            editHistory.Do(new AddTfxSlotEdit(channelId, laneId, slot));
            editHistory.BreakCoalescing();
            // Arms the new slot for its lane, so the next click on that lane places it, as the
            // status text says.
            armedTfxSlot[laneId] = slot.Id;
            StatusBar.ShowTransient("Added " + slot.PresetName + " — click the lane to place it");
            RebuildChannelRowsInPlace();
        }

        /// <summary>
        /// Adds a lane for a placement; a channel can hold only one lane per placement, so a
        /// duplicate is refused with a message.
        /// </summary>
        private void AddTfxLane(Guid channelId, TfxPlacement placement)
        {
            var channel = model.Song?.Channels.Find(c => c.Id == channelId);
            if (channel == null || editHistory == null) return;
            if (TfxLaneMath.Find(channel, placement) != null)
            {
                StatusBar.ShowTransient("That channel already has one of those");
                return;
            }
            editHistory.Do(new AddTfxLaneEdit(channelId, new TfxLane { Placement = placement }));
            editHistory.BreakCoalescing();
            // The channel is expanded so the new lane is visible right after the row rebuild.
            ExpandedTfxChannelIds.Add(channelId);
            RebuildChannelRowsInPlace();
        }

        /// <summary>
        /// Builds the 24-pixel "+ Add TFX" gutter row at y, indented like the channel's lanes;
        /// releasing the mouse on it opens the add popup at the pointer, and the row is recorded in
        /// addTfxRows.
        /// </summary>
        private void BuildAddTfxRow(Channel channel, int y)
        {
            int indent = LaneIndentOf(channel.Id);
            var row = new FilledRectangleElement(indent, y, GutterWidth - indent, 24,
                new TVFillSolidColor(() => StaticResources.Theme.SurfaceHeader), 1,
                () => StaticResources.Theme.SurfaceBorder);
            gutterPanel.AddChild(row, "tfxadd-" + channel.Id);
            // The label uses the lane colour of the default placement value.
            var label = MakeText("+ Add TFX", fontSmall, new TVColor(TfxLaneColor(default(TfxPlacement))), GutterWidth - 8);
            label.ElementTrait<PositionTrait>().Set(new TVVector(6f, 5f));
            row.AddChild(label, "label");
            // The id is copied into a local so the click lambda does not keep the Channel object
            // alive.
            Guid channelId = channel.Id;
            row.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(args =>
                OpenAddTfxPopup(channelId, new Vector2(args.MouseState.X, args.MouseState.Y))));
            TooltipElement.Attach(row, "Add another trigger FX lane to this channel");
            addTfxRows.Add(new AddLaneRowView { ChannelId = channelId, Root = row });
        }

        /// <summary>
        /// Rebinds every visible timeline element for the current pan and zoom. Work is culled to
        /// firstBar..lastBar and firstRow..lastRow, and each element kind comes from a pool whose
        /// first N entries are attached to a panel.
        /// </summary>
        private void RebindTimeline()
        {
            // When content is unchanged this is a pan-only rebind: bindGeneration stays the same
            // and rows are not repositioned. All dirty flags are cleared before the work starts.
            rebindPanOnly = !contentDirty;
            viewDirty = false;
            panDirty = false;
            contentDirty = false;
            if (!rebindPanOnly) bindGeneration++;
            miniRollPitchRangeCache.Clear();

            float bw = barWidth;
            float pan = panPx;
            var renderer = SongRepository.Renderer;
            if (renderer != null) renderer.PlayToBars = EditBars;

            scrollbar.ContentSize = EditBars * bw;
            scrollbar.ViewportSize = bodyWidth;
            scrollbar.ScrollPosition = pan;
            // Visible bar range from pan: with bw 100, pan 250 and bodyWidth 800, firstBar is 2
            // and lastBar is ceil(10.5), which is 11.
            int firstBar = Math.Max(0, (int)(pan / bw));
            int lastBar = (int)Math.Ceiling((pan + bodyWidth) / bw);

            vScrollbar.ContentSize = ListContentHeight;
            vScrollbar.ViewportSize = viewportHeight;
            vScrollbar.ScrollPosition = panY;
            int firstRow = RowAtY(0f);
            int lastRow = RowAtY(viewportHeight);

            using (Telemetry.Scope("Sequencer.Rebind.SelectionBands"))
            {
                RebindSelectionBands();
            }

            using (Telemetry.Scope("Sequencer.Rebind.BindBlocks"))
            {
                int used = 0;
                // Binds one block if it is in view. Pool entries below blockPoolAttached are
                // already attached; later entries are attached as they are reached, and a new view
                // is created once the pool runs out. `used` counts the views bound in this pass.
                void Emit(SequencerBlockVm vm, int ch, float xBars, float lengthBars)
                {
                    // Culling allows one bar of slack past lastBar; a block at 0.5 bars with
                    // length 1 and firstBar 2 ends at 1.5, so it is skipped.
                    if (xBars + lengthBars < firstBar || xBars > lastBar + 1 || ch < firstRow || ch > lastRow) return;
                    BlockView view;
                    if (used < blockPool.Count)
                    {
                        view = blockPool[used];
                        if (used >= blockPoolAttached)
                        {
                            AttachBlockView(view, used);
                            blockPoolAttached = used + 1;
                        }
                    }
                    else
                    {
                        view = CreateBlockView();
                        blockPoolAttached = blockPool.Count;
                    }
                    used++;
                    // Collects the pattern ids of visible clips so the renderer can be told which
                    // patterns to render first.
                    if (ClipOfBlock(vm)?.PatternId is Guid patternId)
                        visiblePatternScratch.Add(patternId);
                    // x is in screen pixels; the width is 2 pixels short of the bar span, leaving
                    // a gap between neighbouring blocks.
                    BindBlock(view, vm, ch, xBars * bw - pan, lengthBars * bw - 2f, lengthBars);
                }

                visiblePatternScratch.Clear();
                var blocks = model.Blocks;
                for (int i = 0; i < blocks.Count; i++)
                {
                    var vm = blocks[i];
                    int ch = vm.Channel;
                    float start = BlockStartBars(vm);
                    float length = BlockLengthBars(vm);
                    // While a block drag is in progress, dragged blocks are left out of this loop
                    // unless copying; the loop further down draws them at their targets.
                    if (mode == DragMode.Block && dragGroup.Contains(vm))
                    {
                        // Copying leaves the original in place; moving draws it at the drop target below.
                        if (!dragCopying) continue;
                    }
                    else if (mode == DragMode.ResizeBlock && vm == dragBlock)
                    {
                        // A tick target wins when it is non-negative; with 192 ticks per bar, 288
                        // ticks gives a length of 1.5 bars. Otherwise the bar target is used.
                        length = dragTargetLengthTicks >= 0 ? dragTargetLengthTicks / 192f : dragTargetLength;
                    }
                    else if (mode == DragMode.ResizeBlockStart && vm == dragBlock)
                    {
                        // Resizing from the start moves the start and changes the length together.
                        start = dragTargetTick >= 0 ? dragTargetTick / 192f : dragTargetBar;
                        length = dragTargetLengthTicks >= 0 ? dragTargetLengthTicks / 192f : dragTargetLength;
                    }
                    Emit(vm, ch, start, length);
                }

                // Draws the dragged group shifted by the drag offset. A clip block moves by ticks
                // from its effective start, so 384 plus an offset of 96 gives 480 ticks, or 2.5
                // bars. A block without a clip is drawn at dragTargetBar.
                if (mode == DragMode.Block)
                {
                    var (channelOffset, tickOffset) = DragOffset();
                    foreach (var vm in dragGroup)
                    {
                        float start = vm.Clip != null
                            ? (ClipPlacementMath.EffectiveStartTick(vm.Clip) + tickOffset) / 192f
                            : dragTargetBar;
                        Emit(vm, vm.Channel + channelOffset, start, BlockLengthBars(vm));
                    }
                }

                // The render priority is sent again only when the set of visible patterns has
                // changed, not on every rebind.
                if (!visiblePatternScratch.SetEquals(publishedVisiblePatterns))
                {
                    publishedVisiblePatterns = new HashSet<Guid>(visiblePatternScratch);
                    SongRepository.SetRenderPriority(publishedVisiblePatterns);
                }

                // Views left over past `used` are detached from the panel and deactivated; the
                // pool itself never shrinks.
                for (int i = used; i < blockPoolAttached; i++) DetachBlockView(blockPool[i]);
                blockPoolAttached = Math.Min(blockPoolAttached, used);
                for (int i = used; i < blockPool.Count; i++) DeactivateBlock(blockPool[i]);
            }

            // Rows only move when content changed, so a pan-only rebind skips this step.
            if (!rebindPanOnly)
            {
                using (Telemetry.Scope("Sequencer.Rebind.RepositionRows"))
                {
                    RepositionRows();
                }
            }

            using (Telemetry.Scope("Sequencer.Rebind.RunLabels"))
            {
                BindRunLabels(firstBar, lastBar, firstRow, lastRow, bw, pan);
                UpdateOffscreenDots(firstBar, lastBar);
            }

            BindSnapGuide(bw, pan);

            // The flag is cleared first, and lane bands and overlay curves are rebuilt only when
            // curves were marked dirty.
            if (curvesDirty)
            {
                curvesDirty = false;
                using (Telemetry.Scope("Sequencer.Rebind.LaneBands"))
                {
                    RebindLaneBands(bw, pan);
                }
                using (Telemetry.Scope("Sequencer.Rebind.OverlayCurves"))
                {
                    RebindOverlayCurves(bw, pan);
                }
            }

            using (Telemetry.Scope("Sequencer.Rebind.Ruler"))
            {
                // stepsPerBar is four times PatternBeats.PerBar, which is floored at 1. first
                // rounds the first visible step up to a multiple of stride: with 16 steps,
                // firstBar 2 and stride 12, (32+11)/12*12 gives 36.
                int stepsPerBar = Math.Max(1, PatternBeats.PerBar) * 4;
                int stride = RulerStepTicks(bw, stepsPerBar);
                int first = (firstBar * stepsPerBar + stride - 1) / stride * stride;
                int last = (lastBar + 1) * stepsPerBar;
                int lines = 0;
                // Each grid step takes one grid line and one ruler label from their pools,
                // attached on demand in the same way as the block pool.
                for (int at = first; at <= last; at += stride)
                {
                    FilledRectangleElement line;
                    if (lines < gridLinePool.Count)
                    {
                        line = gridLinePool[lines];
                        if (lines >= gridLinePoolAttached)
                        {
                            bodyPanel.AddChild(line, "grid" + lines);
                            gridLinePoolAttached = lines + 1;
                        }
                    }
                    else
                    {
                        line = CreateGridLine();
                        gridLinePoolAttached = gridLinePool.Count;
                    }
                    TextElement label;
                    if (lines < rulerLabelPool.Count)
                    {
                        label = rulerLabelPool[lines];
                        if (lines >= rulerLabelPoolAttached)
                        {
                            rulerPanel.AddChild(label, "bar" + lines);
                            rulerLabelPoolAttached = lines + 1;
                        }
                    }
                    else
                    {
                        label = CreateRulerLabel();
                        rulerLabelPoolAttached = rulerLabelPool.Count;
                    }
                    lines++;

                    // A step is converted to bars and then to pixels: step 36 with 16 steps per
                    // bar is 2.25 bars, so with bw 100 and pan 250, x is -25.
                    float barPos = (float)at / stepsPerBar;
                    float x = barPos * bw - pan;
                    line.ElementTrait<PositionTrait>().Set(new TVVector(x, -panY));
                    // The line is offset by -panY to follow vertical scroll. It is at least as
                    // tall as the viewport, so it still reaches the bottom when the timeline is
                    // short.
                    line.ElementTrait<SizeTrait>().Set(new TVVector(1f, Math.Max((float)timelineHeight, viewportHeight)));
                    label.ElementTrait<FontTrait>().Set(fontSmall);
                    label.ElementTrait<TextTrait>().Set(GetRulerLabelText(at, stepsPerBar));
                    var labelPos = label.ElementTrait<PositionTrait>();
                    // Only the label's X follows the line, 4 pixels to its right; its Y stays
                    // where it was.
                    labelPos.Set(new TVVector(x + 4f, labelPos.Value().Y));
                }

                // Surplus grid lines are removed from the body panel and set to zero size; surplus
                // ruler labels are removed and given the hidden font.
                for (int i = lines; i < gridLinePoolAttached; i++) bodyPanel.Children.Remove(gridLinePool[i]);
                gridLinePoolAttached = Math.Min(gridLinePoolAttached, lines);
                for (int i = lines; i < gridLinePool.Count; i++) gridLinePool[i].ElementTrait<SizeTrait>().Set(new TVVector(0f, 0f));
                for (int i = lines; i < rulerLabelPoolAttached; i++) rulerPanel.Children.Remove(rulerLabelPool[i]);
                RebindMarkers();
                rulerLabelPoolAttached = Math.Min(rulerLabelPoolAttached, lines);
                for (int i = lines; i < rulerLabelPool.Count; i++) rulerLabelPool[i].ElementTrait<FontTrait>().Set(fontHidden);
                UpdateBounceProgressIndicator();
            }
        }

        /// <summary>
        /// Draws one name label per run of adjacent bars in a row that count as the same run. The
        /// lookahead runs to model.Bars rather than lastBar, so a run is skipped as a whole. The
        /// label width, however, is capped at MaxLabelRunCells cells.
        /// </summary>
        private void BindRunLabels(int firstBar, int lastBar, int firstRow, int lastRow, float bw, float pan)
        {
            int used = 0;
            for (int row = firstRow; row <= lastRow; row++)
            {
                if (RowIsHidden(row)) continue;
                int bar = firstBar;
                while (bar <= lastBar)
                {
                    // Empty cells, unnamed blocks and blocks being moved get no label.
                    if (!blockIndex.TryGetValue(BlockKey(row, bar), out var block) || string.IsNullOrEmpty(block.Name) || IsBeingMoved(block))
                    {
                        bar++;
                        continue;
                    }
                    int run = 1;
                    int cells = 1;
                    while (bar + run < model.Bars
                           && blockIndex.TryGetValue(BlockKey(row, bar + run), out var next)
                           && SameRun(block, next))
                    {
                        run++;
                        if (cells < MaxLabelRunCells) cells++;
                    }
                    float left = bar * bw - pan;
                    float right = left + cells * bw - 2f;
                    // x is clamped to 3 pixels so a run that starts left of the view still shows
                    // its label at the edge.
                    float x = Math.Max(left + 3f, 3f);
                    float width = cells * bw;
                    // Runs narrower than 16 pixels get no label; the scan jumps past the whole
                    // run.
                    if (width < 16f)
                    {
                        bar += run;
                        continue;
                    }
                    float nameWidth = MeasureName(block.Name) + 2f;
                    if (nameWidth < width) width = nameWidth;
                    // A single-cell label that overflows is shifted left to end at the cell's
                    // right edge. With bar 2, bw 100 and pan 250, right is 48, and a 62-pixel name
                    // moves from x 3 to x -14. Any remaining overflow is cut off.
                    if (run == 1 && x + width > right) x = right - width;
                    if (x + width > right) width = right - x;
                    if (width > 1f)
                    {
                        var label = used < runLabelPool.Count ? runLabelPool[used] : CreateRunLabel();
                        used++;
                        label.Block = block;
                        label.Clip.Opacity = DimShownOf(block);
                        // The label is lifted 7 pixels when its cells contain the marked clip.
                        float lift = RunLabelCoversEditMark(row, bar, cells) ? 7f : 0f;
                        // Sits at the row bottom, minus the 14-pixel label height, 2 pixels of
                        // padding and any lift.
                        label.Clip.ElementTrait<PositionTrait>().Set(new TVVector(x, RowScreenTop(row) + RowHeightOf(row) - 14f - 2f - lift));
                        label.Clip.ElementTrait<SizeTrait>().Set(new TVVector(width, 14f));
                        var screen = label.Clip.GetActualXnaPosition(null, false);
                        // The text is clipped to a screen-space rectangle of the label's width and
                        // 14 pixels of height, so long names are cut at the label edge.
                        label.Text.ClipRectOverride = new Rectangle((int)screen.X, (int)screen.Y, (int)width, 14);
                        label.Text.ElementTrait<FontTrait>().Set(fontLabel);
                        label.Text.ElementTrait<TextTrait>().Set(GetBlockNameText(block.Name));
                    }
                    bar += run;
                }
            }

            // Unused labels are hidden by zero size, a move to x -10000 and the hidden font, and
            // their block reference is cleared.
            for (int i = used; i < runLabelPool.Count; i++)
            {
                var label = runLabelPool[i];
                label.Block = null;
                label.Clip.ElementTrait<SizeTrait>().Set(new TVVector(0f, 0f));
                var pos = label.Clip.ElementTrait<PositionTrait>();
                pos.Set(new TVVector(-10000f, pos.Value().Y));
                label.Text.ElementTrait<FontTrait>().Set(fontHidden);
            }
        }

        /// <summary>
        /// Checks only the label's cells, not the whole run, for a non-ghost block whose clip id is
        /// markedClipId; with no mark it returns false.
        /// </summary>
        private bool RunLabelCoversEditMark(int ch, int bar, int cells)
        {
            if (markedClipId is not Guid marked) return false;
            for (int b = bar; b < bar + cells; b++)
            {
                if (blockIndex.TryGetValue(BlockKey(ch, b), out var block) && !block.IsGhost && block.Clip != null && block.Clip.Id == marked)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Looped blocks join a run only when their LoopKey values match, and a looped block never
        /// joins a plain one; plain blocks join by equal Name.
        /// </summary>
        private static bool SameRun(SequencerBlockVm a, SequencerBlockVm b)
        {
            if (a.LoopKey.HasValue || b.LoopKey.HasValue)
                return a.LoopKey.HasValue && b.LoopKey.HasValue && a.LoopKey.Value == b.LoopKey.Value;
            return a.Name == b.Name;
        }

        /// <summary>
        /// Widths are cached per name string, measured in fontLabel.
        /// </summary>
        private float MeasureName(string name)
        {
            if (!nameWidthCache.TryGetValue(name, out var width))
            {
                width = StaticResources.FontManager.MeasureSdfText(fontLabel, name).X;
                nameWidthCache[name] = width;
            }
            return width;
        }

        /// <summary>
        /// Maps a pointer to a block edge using 5-pixel zones at each end; blocks narrower than 15
        /// pixels have none, so the zones cannot overlap. The upper half trims and the lower half
        /// stretches: for a block from 100 to 300, relX 297 in the lower half gives StretchEnd.
        /// </summary>
        private ClipEdge EdgeAt(SequencerBlockVm block, int row, float relX, float relY)
        {
            if (block == null) return ClipEdge.None;
            float left = BlockStartBars(block) * barWidth - panPx;
            float right = (BlockStartBars(block) + BlockLengthBars(block)) * barWidth - panPx;
            if (right - left < 15f) return ClipEdge.None;
            bool atStart = relX <= left + 5f;
            bool atEnd = relX >= right - 5f;
            if (!atStart && !atEnd) return ClipEdge.None;
            bool upperHalf = relY - RowScreenTop(row) < RowHeightOf(row) / 2f;
            if (!atStart) return upperHalf ? ClipEdge.TrimEnd : ClipEdge.StretchEnd;
            return upperHalf ? ClipEdge.TrimStart : ClipEdge.StretchStart;
        }

        /// <summary>
        /// Fade handles can be grabbed only in the top 8 pixels of a sample clip, within 7 pixels
        /// of the handle, and fade-in is checked first. With barWidth 192, one tick is one pixel,
        /// so a 48-tick fade at left 100 puts the handle at 148 and relX 152 hits FadeIn.
        /// </summary>
        private DragMode FadeAt(SequencerBlockVm block, int row, float relX, float relY)
        {
            var sample = block?.Clip?.Sample;
            if (sample == null || barWidth <= 0f || relY - RowScreenTop(row) >= 8f) return DragMode.None;
            float left = BlockStartBars(block!) * barWidth - panPx;
            float width = BlockLengthBars(block!) * barWidth;
            if (width < 15f) return DragMode.None;
            float pxPerTick = barWidth / 192f;
            float fadeInX = left + sample.FadeInTicks * pxPerTick;
            float fadeOutX = left + width - sample.FadeOutTicks * pxPerTick;
            if (Math.Abs(relX - fadeInX) <= 7f) return DragMode.FadeIn;
            if (Math.Abs(relX - fadeOutX) <= 7f) return DragMode.FadeOut;
            return DragMode.None;
        }

        /// <summary>
        /// Fade curves are rebuilt on every bind. Handles collapse to zero size when there is no
        /// sample, resizing is not allowed or the block is a ghost. The dragged block shows the
        /// live fadeDragTicks.
        /// </summary>
        private void BindFades(BlockView view, SequencerBlockVm block, float width, int blockHeight, bool resizable)
        {
            var sample = block.Clip?.Sample;
            view.FadeInCurve.Points.Clear();
            view.FadeOutCurve.Points.Clear();
            if (sample == null || !resizable || block.IsGhost)
            {
                view.FadeInHandle.ElementTrait<SizeTrait>().Set(new TVVector(0f, 0f));
                view.FadeOutHandle.ElementTrait<SizeTrait>().Set(new TVVector(0f, 0f));
                return;
            }
            bool dragging = block == dragBlock;
            int fadeInTicks = dragging && mode == DragMode.FadeIn ? fadeDragTicks : sample.FadeInTicks;
            int fadeOutTicks = dragging && mode == DragMode.FadeOut ? fadeDragTicks : sample.FadeOutTicks;
            float pxPerTick = barWidth / 192f;
            // Fades are capped at the block width so curves never extend past the block.
            float fadeInPx = Math.Min(width, fadeInTicks * pxPerTick);
            float fadeOutPx = Math.Min(width, fadeOutTicks * pxPerTick);
            view.FadeInCurve.ElementTrait<SizeTrait>().Set(new TVVector(width, blockHeight));
            view.FadeOutCurve.ElementTrait<SizeTrait>().Set(new TVVector(width, blockHeight));
            AddFadeCurve(view.FadeInCurve.Points, sample.FadeInShape, 0f, fadeInPx, blockHeight, true);
            AddFadeCurve(view.FadeOutCurve.Points, sample.FadeOutShape, width - fadeOutPx, fadeOutPx, blockHeight, false);
            float handle = 7f;
            // The handle is centred on the fade point and clamped inside the block; a 0-pixel fade
            // gives clamp(-3.5, 0, 193), which is 0.
            view.FadeInHandle.ElementTrait<PositionTrait>().Set(new TVVector(Math.Clamp(fadeInPx - handle / 2f, 0f, width - handle), 0f));
            view.FadeInHandle.ElementTrait<SizeTrait>().Set(new TVVector(handle, handle));
            view.FadeOutHandle.ElementTrait<PositionTrait>().Set(new TVVector(Math.Clamp(width - fadeOutPx - handle / 2f, 0f, width - handle), 0f));
            view.FadeOutHandle.ElementTrait<SizeTrait>().Set(new TVVector(handle, handle));
        }

        /// <summary>
        /// Samples the fade shape at about one segment per 3 pixels, between 2 and 64 segments, so
        /// 30 pixels gives 10 segments and 11 points. Y is inverted so full gain sits at the top,
        /// and a falling curve is evaluated at 1 - t.
        /// </summary>
        private static void AddFadeCurve(List<Vector2> points, SampleFadeShape shape, float fromX, float lengthPx, int height, bool rising)
        {
            // A fade shorter than 1 pixel adds no points.
            if (lengthPx < 1f) return;
            int segments = Math.Clamp((int)(lengthPx / 3f), 2, 64);
            for (int i = 0; i <= segments; i++)
            {
                float t = (float)i / segments;
                double gain = SampleClipMath.FadeGain(shape, rising ? t : 1f - t);
                points.Add(new Vector2(fromX + t * lengthPx, (float)((1d - gain) * (height - 1))));
            }
        }

        /// <summary>
        /// Both stretch edges share the "SlipAudio" cursor; None and any other value fall back to
        /// "Move".
        /// </summary>
        private static string CursorFor(ClipEdge edge) => edge switch
        {
            ClipEdge.TrimStart => "TrimLeft",
            ClipEdge.TrimEnd => "TrimRight",
            ClipEdge.StretchStart => "SlipAudio",
            ClipEdge.StretchEnd => "SlipAudio",
            _ => "Move",
        };
    }
}
