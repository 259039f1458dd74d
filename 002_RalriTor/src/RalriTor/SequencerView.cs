/*
 * Runs the sequencer's time-range editing. Copy, cut, paste, inserting empty bars or empty
 * patterns, and quick duplicate all work on the right-drag `selection` and the static `clipboard`.
 * Each operation collects `IEdit` objects into a list and commits them through `editHistory` as a
 * single `CompositeEdit`, so one undo reverts the whole operation, and then sets `viewDirty`. The
 * same partial opens and closes the channel stack panel, keyed by `OpenStackChannelId`. It also
 * updates render-progress bars on attached pooled blocks, invalidates cached pattern faces per
 * channel, recognises preset edits, and builds the gutter and body rows for effect lanes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Data;
using GustUI;
using GustUI.Elements;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace RalriTor
{
    public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
    {
        // === TIME SELECTION MENU ===================================================================

        void OpenSelectionMenu(Vector2 screenPos, List<MenuItemModel> leading = null)
        {
            // Any earlier selection menu is killed first, so repeated opens replace the popup
            // instead of stacking a second one on the root window.
            selectionMenu?.Kill();
            var items = SelectionMenuItems();
            // Caller-supplied items go ahead of the standard selection items, keeping their own
            // order.
            if (leading != null) items.InsertRange(0, leading);
            selectionMenu = new FruitPopupMenu(items, 280, null);
            selectionMenu.ElementTrait<PositionTrait>().Set(new TVVector(screenPos.X, screenPos.Y));
            StaticResources.RootWindow.AddChild(selectionMenu, "selection-menu");
        }

        // === CUT / COPY / PASTE OF A TIME RANGE ===================================================

        static bool HasClipboard => !clipboard.IsEmpty;

        /// <summary>
        /// Replaces the clipboard with a snapshot of the selected area. An empty selection or a
        /// missing song leaves the clipboard untouched and returns false, and the cut operation
        /// relies on that false to abort.
        /// </summary>
        bool CopySelection()
        {
            if (selection.IsEmpty || model.Song == null) { StatusBar.ShowTransient("Right-drag the timeline to select an area first"); return false; }
            clipboard = ClipboardArea.CopyFrom(model.Song, selection);
            lastCopyWasAutomation = false;
            // The message depends on whether any blocks were captured, so copying silent bars
            // still reports the bar count.
            StatusBar.ShowTransient(clipboard.ClipCount == 0
                ? "Copied " + BarsOf(selection) + " of empty bars"
                : "Copied " + clipboard.ClipCount + " block(s) over " + BarsOf(selection));
            return true;
        }

        /// <summary>
        /// Copy runs first, so the cut material is always on the clipboard. The method returns true
        /// even when nothing was removed, because the copy itself succeeded.
        /// </summary>
        bool CutSelection(bool collapse)
        {
            if (!CopySelection() || editHistory == null || model.Song == null) return false;
            var edits = new List<IEdit>();
            AddAreaCutEdits(edits, selection);
            // With collapse, content from the selection end is pulled left by the selection
            // length. For example, a selection over ticks 384–768 shifts everything from 768 by
            // -384, closing the gap. The cut edits are added before the ripple edits, so the area
            // is cleared before anything moves into it.
            if (collapse) AddRippleEdits(edits, selection, selection.EndTick, -selection.LengthTicks);
            if (edits.Count == 0) { StatusBar.ShowTransient("Nothing in the selection to cut"); return true; }
            // Committing one composite keeps the clear and the shift as a single undo step.
            editHistory.Do(new CompositeEdit(collapse ? "cut and collapse" : "cut selection", edits));
            StatusBar.ShowTransient(collapse ? "Cut and closed the gap" : "Cut the selection");
            viewDirty = true;
            return true;
        }

        /// <summary>
        /// The destination area is sized from the clipboard and anchored at the selection's start
        /// tick and first row, and the song's channel count is passed along with it. The
        /// selection's own length does not limit how much is pasted.
        /// </summary>
        bool PasteAtSelection(bool insert)
        {
            if (!HasClipboard) { StatusBar.ShowTransient("Nothing copied yet"); return false; }
            if (selection.IsEmpty || editHistory == null || model.Song == null) { StatusBar.ShowTransient("Right-drag where you want it, then paste"); return false; }

            int start = selection.StartTick;
            int firstRow = selection.FirstRow;
            var edits = new List<IEdit>();
            // Insert pushes the lane out first; otherwise the destination is cleared first, so what was there
            // goes to the undo history rather than underneath.
            if (insert) AddRippleEdits(edits, clipboard.TargetArea(start, firstRow, model.Song.Channels.Count), start, clipboard.LengthTicks);
            else AddAreaCutEdits(edits, clipboard.TargetArea(start, firstRow, model.Song.Channels.Count)); 
            // Each placement yields the target row and a clip positioned for it, and the clip is
            // added to the channel at that row.
            foreach ((int row, LoopClip loop) in clipboard.PlacementsFor(start, firstRow, model.Song.Channels.Count))
            {
                // The clip's own start and end go back through `RippleEdits.PlaceAt` before the
                // clip is wrapped in an `AddClipEdit`.
                PlaceCloneAt(loop, loop.StartTick, loop.StartTick + loop.LengthTicks);
                edits.Add(new AddClipEdit(model.Song.Channels[row].Id, loop));
            }
            // This branch is reached only when the clear or ripple step and the placements
            // together produced no edits.
            if (edits.Count == 0) { StatusBar.ShowTransient("Nothing to paste there"); return true; }
            editHistory.Do(new CompositeEdit(insert ? "paste and insert" : "paste", edits));
            StatusBar.ShowTransient(insert ? "Pasted, pushing the rest right" : "Pasted over the selection");
            viewDirty = true;
            return true;
        }

        /// <summary>
        /// Opens a gap at the selection start equal to its length. For example, start 768 and
        /// length 384 moves content on the selected rows from 768 to 1152. Returns true with a
        /// message when nothing lies after the start.
        /// </summary>
        bool InsertEmptyAtSelection()
        {
            if (selection.IsEmpty || editHistory == null || model.Song == null) return false;
            var edits = new List<IEdit>();
            AddRippleEdits(edits, selection, selection.StartTick, selection.LengthTicks);
            if (edits.Count == 0) { StatusBar.ShowTransient("Nothing after the selection to move"); return true; }
            editHistory.Do(new CompositeEdit("insert empty bars", edits));
            StatusBar.ShowTransient("Inserted " + BarsOf(selection));
            viewDirty = true;
            return true;
        }

        // Insert an empty pattern over the selection on every channel it covers, sized to the selection.
        bool InsertEmptyPatternAtSelection()
        {
            if (selection.IsEmpty || editHistory == null || model.Song == null) return false;
            // This code treats 192 ticks as one bar, using integer division. For example, 576
            // ticks gives 3 bars, a partial bar of 100 ticks still gives 1, and start tick 400
            // truncates to bar 2.
            var bars = Math.Max(1, selection.LengthTicks / 192);
            int startBar = selection.StartTick / 192;

            var edits = new List<IEdit>();
            // Selection rows are clamped to the channels that exist, so a drag past the last
            // channel adds nothing for those rows.
            int lastRow = Math.Min(selection.LastRow, model.Song.Channels.Count - 1);
            for (int row = Math.Max(0, selection.FirstRow); row <= lastRow; row++)
            {
                var channel = model.Song.Channels[row];
                var pattern = new Pattern { Name = "Pattern", LengthBars = bars };
                var clip = new LoopClip { Bar = startBar, LengthBars = bars, PatternId = pattern.Id };
                // Each covered channel gets its own new `Pattern` and clip, created together in
                // one `AddPatternClipEdit`.
                edits.Add(new AddPatternClipEdit(channel.Id, pattern, clip));
                // The new pattern's face is invalidated before the edit is committed.
                SongRepository.InvalidatePatternFace(pattern, channel, null);
            }
            // No edits means the clamped row range was empty, for example a selection entirely
            // below the last channel.
            if (edits.Count == 0) return false;

            editHistory.Do(new CompositeEdit("insert empty pattern", edits));
            StatusBar.ShowTransient("Added an empty pattern over " + BarsOf(selection));
            viewDirty = true;
            return true;
        }

        // Duplicate the selected time range into the gap directly after it, leaving the clipboard as it was.
        bool QuickDuplicateSelection()
        {
            // Copies into a local instead of the clipboard, and restores the clipboard reference
            // held on entry once the duplicate is committed.
            if (selection.IsEmpty || editHistory == null || model.Song == null) return false;

            var remembered = clipboard;
            var taken = ClipboardArea.CopyFrom(model.Song, selection);
            // An empty snapshot ends the operation with no message and no edits.
            if (taken.IsEmpty) return false;

            var edits = new List<IEdit>();
            // Content from the selection end is pushed right by the copied length, and the copies
            // are placed starting at that end. For example, selecting ticks 0–384 moves later
            // content right by 384 and the duplicate lands at 384–768.
            AddRippleEdits(edits, selection, selection.EndTick, taken.LengthTicks);
            foreach ((int row, LoopClip loop) in taken.PlacementsFor(
                         selection.EndTick, selection.FirstRow, model.Song.Channels.Count))
            {
                PlaceCloneAt(loop, loop.StartTick, loop.StartTick + loop.LengthTicks);
                edits.Add(new AddClipEdit(model.Song.Channels[row].Id, loop));
            }
            if (edits.Count == 0)
            {
                StatusBar.ShowTransient("Nothing in the selection to duplicate");
                return true;
            }
            editHistory.Do(new CompositeEdit("duplicate selection", edits));
            clipboard = remembered;
            StatusBar.ShowTransient("Duplicated " + BarsOf(selection));
            viewDirty = true;
            return true;
        }

        // Ripples the selection's rows at exactly the given tick.
        void AddRippleEdits(List<IEdit> edits, TimeSelection rows, int fromTick, int deltaTicks)
        {
            // An empty selection adds nothing, so callers fall through to their no-edits message.
            if (rows.IsEmpty || model.Song == null) return;
            // Only rows FirstRow to LastRow move, starting exactly at `fromTick` without bar
            // snapping, and a negative delta moves content left.
            RippleEdits.Add(edits, model.Song, rows.FirstRow, rows.LastRow, fromTick, deltaTicks);
        }

        // The bars count is always whole — a right-drag selection is snapped to bars at release.
        static string BarsOf(TimeSelection area)
        {
            // Integer division rounds down, and any length under one bar still reports as "1 bar".
            int bars = Math.Max(1, area.LengthTicks / 192);
            return bars + (bars == 1 ? " bar" : " bars");
        }

        /// <summary>
        /// Builds an edit that moves the clip's end to `newEndTick` while its start stays at
        /// `clipStart`.
        /// </summary>
        static IEdit TrimEndEdit(Channel channel, LoopClip clip, int clipStart, int newEndTick)
            => RippleEdits.TrimEnd(channel, clip, clipStart, newEndTick);

        /// <summary>
        /// Keeps the clip end fixed and moves its start to `newStartTick`, with the length floored
        /// at 1 tick. For example, a clip spanning 384–960 trimmed to 576 gets length 384. Slice
        /// and content offset are shifted only when the clip has them (slice ≥ 0, or a content
        /// window), otherwise both old and new values are passed as null. Old bar, length and tick
        /// values go into the edit alongside the new ones.
        /// </summary>
        static IEdit TrimStartEdit(Channel channel, LoopClip clip, int clipStart, int clipEnd, int newStartTick)
        {
            int newLength = Math.Max(1, clipEnd - newStartTick);
            var (newBar, newLengthBars) = TimeSelectionMath.WholeBarFootprint(newStartTick, clipEnd);
            int? newSlice = clip.Slice >= 0
                ? ClipPlacementMath.ShiftSliceForLeftResize(clip.Slice, clipStart, newStartTick)
                : null;
            int? newContentOffset = HasContentWindow(clip)
                ? ClipPlacementMath.ShiftContentForLeftResize(clip.ContentOffsetTicks, clipStart, newStartTick, ClipPlacementMath.TempoRatio(clip))
                : null;
            int? oldSlice = clip.Slice >= 0 ? clip.Slice : null;
            int? oldContentOffset = HasContentWindow(clip) ? clip.ContentOffsetTicks : null;
            return new ResizeClipStartEdit(clip.Id, channel.Id, clip.Bar, clip.LengthBars, newBar, newLengthBars,
                clip.StartTick, clip.LengthTicks, FineOrCoarse(newStartTick, newStartTick), FineOrCoarse(newLength, newStartTick),
                oldSlice, newSlice, oldContentOffset, newContentOffset, null, null);
        }

        /// <summary>
        /// Thin pass-through to `RippleEdits.PlaceAt`, which sets the clip's placement to the given
        /// start and end ticks.
        /// </summary>
        static void PlaceCloneAt(LoopClip clip, int startTick, int endTick)
            => RippleEdits.PlaceAt(clip, startTick, endTick);

        /// <summary>
        /// Thin pass-through to `RippleEdits.FineOrCoarse` for the tick value and its reference
        /// tick.
        /// </summary>
        static int FineOrCoarse(int tickValue, int referenceTick)
            => RippleEdits.FineOrCoarse(tickValue, referenceTick);

        // === CHANNEL STACK PANEL =================================================================

        Channel StackChannel()
        {
            // Returns null when there is no song, no stack is open, or the open id no longer
            // matches any channel.
            if (model.Song == null || OpenStackChannelId is not Guid id) return null;
            return model.Song.Channels.Find(c => c.Id == id);
        }

        /// <summary>
        /// Clicking the row whose stack is already open closes it, and clicking another row
        /// retargets the panel. Any pending delayed panel open is cancelled first, so it cannot
        /// reopen the panel afterwards.
        /// </summary>
        void ToggleStack(int row)
        {
            var channel = ChannelAt(row);
            if (channel == null) return;
            CancelPendingPanelOpen();
            OpenStackChannelId = OpenStackChannelId == channel.Id ? (Guid?)null : channel.Id;
            if (OpenStackChannelId == null) CloseStackPanel();
            else ShowStackFor(channel);
        }

        void ShowStackFor(Channel channel)
        {
            if (channel == null) return;
            // An existing panel is reused and pointed at the new channel, and a new one is built
            // only when none exists.
            if (stackPanel == null) BuildStackPanel();
            else stackPanel.SetChannel(channel);
        }

        /// <summary>
        /// The reference is cleared after closing, so the next open builds a fresh panel.
        /// </summary>
        void CloseStackPanel()
        {
            stackPanel?.Close();
            stackPanel = null;
        }

        void BuildStackPanel()
        {
            var channel = StackChannel();
            if (channel == null) return;
            // The close callback clears both the open id and the panel reference. The editor and
            // UI callbacks look the channel up again when clicked, so they act on whichever
            // channel is open at that moment rather than the one used to build the panel.
            stackPanel = new StackPanelView(window, model, editHistory, fontMain, fontSmall, channel,
                () => { OpenStackChannelId = null; stackPanel = null; },
                deviceId =>
                {
                    var open = StackChannel();
                    if (open != null) studioGame?.OpenModuleEditor(open.Id, deviceId);
                },
                deviceId =>
                {
                    var open = StackChannel();
                    if (open != null) studioGame?.OpenModuleUi(open.Id, deviceId);
                });
        }

        // Cheap: it only touches a bar whose shown position or size changed.
        void UpdatePatternRenderBars()
        {
            // When nothing is rendering, every progress value is null and each visible bar is
            // hidden.
            bool working = SongRepository.AnyPatternRendering();
            // Only the first `blockPoolAttached` entries of the pool are visited.
            for (int i = 0; i < blockPoolAttached && i < blockPool.Count; i++)
            {
                var view = blockPool[i];
                FilledRectangleElement bar = view?.RenderProgress;
                if (bar == null) continue;
                float? progress = working && view.RenderPatternId is Guid patternId
                    ? SongRepository.PatternRenderProgress(patternId) : null;
                // The bar is hidden when there is no progress or the block is too small, since a
                // height of 2 or less leaves no room above the 2-pixel bar. NaN marks a hidden
                // bar, so the zero size is set only once.
                if (progress == null || view.RenderProgressWidth <= 0 || view.RenderProgressHeight <= 2)
                {
                    if (!float.IsNaN(view.RenderBarShownWidth))
                    {
                        view.RenderBarShownWidth = view.RenderBarShownTop = float.NaN;
                        bar.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
                    }
                    continue;
                }
                // The bar sits 2 pixels high along the block's bottom edge and is at least 1 pixel
                // wide. For example, a width of 200 at progress 0.25 gives 50.
                float top = view.RenderProgressHeight - 2;
                float width = Math.Max(1f, view.RenderProgressWidth * progress.Value);
                if (width == view.RenderBarShownWidth && top == view.RenderBarShownTop) continue;   // nothing moved

                view.RenderBarShownWidth = width;
                view.RenderBarShownTop = top;
                bar.ElementTrait<PositionTrait>().Set(new TVVector(0, top));
                bar.ElementTrait<SizeTrait>().Set(new TVVector(width, 2));
            }
        }

        // Whether an edit changes the channel's generator device, or a definition parameter.
        static bool TouchesGenerator(Channel channel, IEdit edit)
        {
            // A channel without a generator device never counts as touched.
            var device = PatternCacheChecksum.GeneratorDevice(channel);
            if (device == null) return false;
            if (edit is SetModuleParamEdit param) return param.DeviceId == device.Id;
            // Any `SetDefinitionParamEdit` counts, whichever channel it belongs to.
            return edit is SetDefinitionParamEdit;
        }

        void FlushExpiredCachelessChannels()
        {
            // Each expired channel still present in the song has the faces of all its pattern
            // clips invalidated. Ids with no matching channel are skipped.
            foreach (var channelId in GeneratorPcmState.TakeExpired())
            {
                var channel = model.Song?.Channels.Find(c => c.Id == channelId);
                if (channel == null) continue;
                foreach (var clip in channel.Clips)
                {
                    if (clip.PatternId is not Guid patternId) continue;
                    var pattern = model.Song.Patterns.Find(p => p.Id == patternId);
                    if (pattern != null) SongRepository.InvalidatePatternFace(pattern, channel, null);
                }
            }
        }

        void InvalidateStackChannelFaces() => InvalidateChannelFaces(StackChannel());

        // A preset edit is either a single ApplyPresetEdit or a composite of one together with graph
        // replacements of that same device.
        static bool IsPresetEdit(IEdit edit, out Guid channelId, out Guid deviceId)
        {
            // Both outputs are `Guid.Empty` whenever the method returns false.
            channelId = Guid.Empty;
            deviceId = Guid.Empty;
            if (edit is ApplyPresetEdit applied)
            {
                channelId = applied.ChannelId;
                deviceId = applied.DeviceId;
                return true;
            }
            if (edit is not CompositeEdit composite) return false;
            ApplyPresetEdit apply = null;
            // First pass: every inner edit must be an `ApplyPresetEdit` or a
            // `ReplaceDeviceGraphEdit`, otherwise the result is false. If several presets appear,
            // the last one is kept, and an empty composite leaves `apply` null.
            foreach (var inner in composite.Edits)
            {
                if (inner is ApplyPresetEdit ap) apply = ap;
                else if (inner is not ReplaceDeviceGraphEdit) return false;
            }
            if (apply == null) return false;
            // Second pass: every graph replacement must target the same channel and device as the
            // kept preset.
            foreach (var inner in composite.Edits)
            {
                if (inner is ReplaceDeviceGraphEdit g && (g.ChannelId != apply.ChannelId || g.DeviceId != apply.DeviceId))
                    return false;
            }
            channelId = apply.ChannelId;
            deviceId = apply.DeviceId;
            return true;
        }

        /// <summary>
        /// Clips without a pattern, and pattern ids missing from the song, are skipped.
        /// </summary>
        void InvalidateChannelFaces(Channel channel)
        {
            if (channel == null || model.Song == null) return;
            foreach (var loop in channel.Clips)
            {
                if (loop.PatternId is not Guid patternId) continue;
                var pattern = model.Song.Patterns.Find(p => p.Id == patternId);
                if (pattern != null) SongRepository.InvalidatePatternFace(pattern, channel, null);
            }
        }

        void ShowWaveBank() => patternExplorer?.ShowTab("Wave bank");

        // ============================================================
        // === Bar-space effect bands
        // ============================================================

        static Color TfxLaneColor(TfxPlacement placement) => placement switch
        {
            TfxPlacement.PreTFX => new Color(255, 150, 90),
            TfxPlacement.NRT => new Color(120, 220, 160),
            _ => new Color(150, 130, 255)
        };

        /// <summary>
        /// Any placement other than PreTFX or NRT is labelled PostTFX, matching the colour fallback
        /// above.
        /// </summary>
        static string TfxLaneLabel(TfxPlacement placement) => placement switch
        {
            TfxPlacement.PreTFX => "PreTFX",
            TfxPlacement.NRT => "NRT",
            _ => "PostTFX"
        };

        /// <summary>
        /// Builds one 24-pixel lane row at `y`: an indented gutter header tinted toward the lane
        /// colour, and a body strip that takes the mouse input. The band is registered in
        /// `tfxBands` and then bound to the lane's data.
        /// </summary>
        void BuildTfxBandRow(Channel channel, TfxLane lane, int y)
        {
            var color = TfxLaneColor(lane.Placement);
            var band = new TfxBandView { ChannelId = channel.Id, LaneId = lane.Id };

            int indent = LaneIndentOf(channel.Id);
            // The header fill is a delegate, so the theme colour is read each time the row is
            // drawn, mixed 18% toward the lane colour.
            var gutterRoot = new FilledRectangleElement(indent, y, GutterWidth - indent, 24,
                new TVFillSolidColor(() => Color.Lerp(StaticResources.Theme.SurfaceHeader, color, 0.18f)),
                1, () => StaticResources.Theme.SurfaceBorder);
            gutterPanel.AddChild(gutterRoot, "tfxgutter-" + lane.Id);
            band.GutterRoot = gutterRoot;

            var name = MakeText(TfxLaneLabel(lane.Placement), fontSmall, new TVColor(color), 52);
            name.ElementTrait<PositionTrait>().Set(new TVVector(6, 5));
            gutterRoot.AddChild(name, "label");

            // The ids are copied into locals so the click lambdas capture plain values instead of
            // the channel and lane objects.
            var channelId = channel.Id;
            var laneId = lane.Id;
            // The chip appears only when a slot's id matches the lane's armed slot, and a slot
            // with no code shows "FX".
            var armed = lane.Slots.Find(sl => sl.Id == ArmedSlot(lane));
            if (armed != null)
            {
                var chip = new FilledRectangleElement(58, 4, 52, MarkerLaneHeight, new TVFillSolidColor(color * 0.85f), 1, color * 0.70f);
                gutterRoot.AddChild(chip, "tfxchip");
                var code = MakeText(string.IsNullOrEmpty(armed.Code) ? "FX" : armed.Code, fontSmall, new TVColor(Color.Black), 48);
                code.ElementTrait<PositionTrait>().Set(new TVVector(4, 2));
                chip.AddChild(code, "code");
                // Clicking the chip opens the picker for which loaded effect new curves are drawn with.
                chip.ElementTrait<OnMouseRelease>().Set(args => OpenTfxSlotPicker(channelId, laneId, args.GlobalMousePosition.AsXna));
                // The tooltip invites picking another effect only when the lane holds more than
                // one slot.
                TooltipElement.Attach(chip, lane.Slots.Count > 1
                    ? "Drawing with " + armed.PresetName + " — click to pick another"
                    : "Drawing with " + armed.PresetName);
            }
            // The "+ FX" button opens the TFX preset popup for this lane.
            var add = new FilledRectangleElement(GutterWidth - 40, 4, 34, MarkerLaneHeight, new TVFillSolidColor(Color.Transparent), 1, color * 0.5f);
            gutterPanel.AddChild(add, "tfxadd-" + lane.Id);
            gutterRoot.AddChild(add, "add");
            var addText = MakeText("+ FX", fontSmall, new TVColor(color), 32);
            addText.ElementTrait<PositionTrait>().Set(new TVVector(3, 2));
            add.AddChild(addText, "label");
            add.ElementTrait<OnMouseRelease>().Set(args => OpenTfxPresetPopup(channelId, laneId, args.GlobalMousePosition.AsXna));
            TooltipElement.Attach(add, "Add an effect to this lane from your TFX presets");

            var strip = new FilledRectangleElement(0, y, 100, 24,
                new TVFillSolidColor(Color.Lerp(new Color(16, 16, 22), color, 0.06f)), 1,
                Color.Lerp(new Color(40, 40, 50), color, 0.22f));
            // A depth of 3 and clipped children keep the band's contents inside its own strip.
            strip.Depth = 3;
            strip.ClipChildren = true;       // band labels and effect tips belong to the band's viewport
            bodyPanel.AddChild(strip, "tfx-" + lane.Id);
            band.Strip = strip;

            TooltipElement.Attach(strip, lane.Placement == TfxPlacement.NRT
                    ? "Click or DRAG to place the armed effect; drag a block to move it, or its edges to resize. Its LENGTH is part of the effect here — a reverse over two bars puts what was at the end at the start. ALT-drag stacks another on top (up to 8, applied bottom-up). Shift slips off the grid; right-click removes the top one."
                    : "Click empty space to place the armed effect, or DRAG to place a longer one. Drag a block to move it, or its edges to resize. ALT-drag stacks another on top (up to 8, applied bottom-up). Shift slips off the grid; right-click removes the top one.");
            // Every strip handler receives the band object, so press, hold, release and
            // right-click all act on this lane's band.
            strip.ElementTrait<OnMousePress>().Set(args => HandleTfxStripPress(band, args));
            strip.ElementTrait<OnMouseButtonHeldDown>().Set(args => HandleTfxStripHeld(band, args));
            strip.ElementTrait<OnMouseRelease>().Set(_ => HandleTfxStripRelease(band));
            strip.AddTrait<OnRightClickTrait>().Set(args => HandleTfxStripRightClick(band, args));

            tfxBands.Add(band);
            // Binding happens after the band is added to `tfxBands`, once the gutter and strip
            // exist.
            RebindTfxBand(band, lane, color);
        }
    }
}
