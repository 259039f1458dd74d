/*
 * Draws and edits trigger FX regions on a channel's lane bands in the sequencer, and opens the
 * popups that add, arm and remove the effect slots those regions point to. A press on a band strip
 * or block starts a drag whose kind (place, move, resize start or resize end) is fixed at press
 * time. Held events move a ghost rectangle to the span DraggedTfxRegion computes, and release
 * commits that same span. Each region change made here goes through editHistory as a
 * SetTfxRegionsEdit holding whole before and after lists, followed by a rebuild of that band's
 * blocks. These methods share several fields: the drag state, the single selected region with its
 * lane and channel ids, the armed slot per lane id and the open popup. Beats map to pixels with a
 * fixed beats-per-bar, the bar width and the horizontal pan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Services.FileDialogs;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Selbevex.Core;
using Selbevex.Audio;
using Selbevex.Reaper;
using RalriTor.Data;

namespace RalriTor
{
    public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
    {
        // =====================================================================
        //  Trigger FX lanes — region blocks, drag placement, slot popups
        // =====================================================================

        /// <summary>Rebuilds one band's region blocks from its lane. Overlapping regions
        /// share the band's height as layers; the selected region also shows the stretch
        /// of audio it reads from.</summary>
        private void RebindTfxBand(TfxBandView band, TfxLane lane, Color color)
        {
            // Kills and forgets the blocks from the last rebuild, source markers included, so a
            // rebind never stacks duplicates on the strip.
            foreach (FilledRectangleElement block in band.Blocks)
            {
                block?.Kill();
            }
            band.Blocks.Clear();

            // Read once for the labels and the source span; the pixel mapping itself uses
            // PatternBeats.PerBar instead.
            int beatsPerBar = BeatsPerBarOfSong();
            for (int index = 0; index < lane.Regions.Count; index++)
            {
                TfxRegion region = lane.Regions[index];
                // Null when the region points to a slot that is no longer in the lane; the block
                // is still drawn, labelled "?".
                TfxSlot? slot = lane.Slots.Find(sl => sl.Id == region.SlotId);
                float left = this.BeatsToPixel(region.StartBeats);
                // At least 3 px wide so very short regions stay visible and clickable.
                float width = Math.Max(3f, this.BeatsToPixel(region.EndBeats) - left);

                // Layer count is one plus every other region that strictly overlaps this one, so
                // touching ends don't count; the layer index is how many of those overlapping
                // regions come earlier in the list. Example: with A 0–4, B 2–6 and C 5–8, B
                // overlaps both and gets count 3, index 1, while A gets count 2, index 0 and C
                // gets count 2, index 1.
                int layerCount = 1;
                int layerIndex = 0;
                for (int other = 0; other < lane.Regions.Count; other++)
                {
                    if (other == index)
                    {
                        continue;
                    }
                    TfxRegion otherRegion = lane.Regions[other];
                    if (otherRegion.StartBeats < region.EndBeats && otherRegion.EndBeats > region.StartBeats)
                    {
                        layerCount++;
                        if (other < index)
                        {
                            layerIndex++;
                        }
                    }
                }

                // Slices the band height into layerCount rows starting 2 px down; height runs to
                // the next row boundary and is at least 2 px. With a band height of 24 and count
                // 3, index 1 gives top 2 + 8 = 10 and height 16 − 8 = 8.
                int bandHeight = BarRulerHeight;
                int top = 2 + (int)Math.Round(bandHeight * ((float)layerIndex / layerCount));
                int height = Math.Max(2, (int)Math.Round(bandHeight * ((float)(layerIndex + 1) / layerCount)) - (top - 2));
                // Compared by reference, so only the very instance stored by SelectTfxRegion is
                // highlighted.
                bool isSelected = ReferenceEquals(region, selectedTfxRegion);

                // Only the selected region shows where its audio is read from; when
                // SourceSpanBeats gives no span, no marker is drawn.
                if (isSelected && slot is not null)
                {
                    (double, double)? span = TfxSampleLane.SourceSpanBeats(slot.Params, slot.ModuleTypeId, region, beatsPerBar);
                    if (span.HasValue)
                    {
                        (double sourceStart, double sourceLength) = span.Value;
                        float sourceLeft = this.BeatsToPixel(sourceStart);
                        float sourceWidth = Math.Max(3f, this.BeatsToPixel(sourceStart + sourceLength) - sourceLeft);
                        // Full band height at depth 4, beneath the region blocks at depth 5, in a
                        // faint tint of the lane colour.
                        FilledRectangleElement sourceMarker = new FilledRectangleElement(
                            (int)sourceLeft, 2, (int)sourceWidth, BarRulerHeight,
                            new TVFillSolidColor(color * 0.22f), 1,
                            () => StaticResources.Theme.AccentSelection * 0.55f);
                        sourceMarker.Depth = 4;
                        band.Strip.AddChild(sourceMarker, "tfxghost");
                        // Kept in Blocks so the next rebind removes it together with the regions.
                        band.Blocks.Add(sourceMarker);
                        TooltipElement.Attach(sourceMarker, "Read by the selected trigger FX — " + (slot.PresetName.Length == 0 ? "it" : slot.PresetName) + " plays this stretch, not the one it sits on");
                    }
                }

                // Selected blocks get full colour, a 2 px border and the accent border colour. The
                // border lambda captures isSelected as it is now, so a selection change only shows
                // after a rebind.
                FilledRectangleElement block = new FilledRectangleElement(
                    (int)left, top, (int)width, height,
                    new TVFillSolidColor(color * (isSelected ? 1f : 0.75f)), isSelected ? 2 : 1,
                    () => isSelected ? StaticResources.Theme.AccentSelection : color);
                block.Depth = 5;
                band.Strip.AddChild(block, "tfxregion");
                band.Blocks.Add(block);

                // Right-click on a block removes exactly this region. Press, hold and release go
                // to the strip handlers, so a drag that starts on a block behaves like one started
                // on the strip.
                TfxRegion clicked = region;
                block.AddTrait<OnRightClickTrait>().Set(new TVEvent<ClickEventArgs>(_ => RemoveTfxRegion(band, clicked)));
                block.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(pressArgs => HandleTfxStripPress(band, pressArgs)));
                block.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(heldArgs => HandleTfxStripHeld(band, heldArgs)));
                block.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => HandleTfxStripRelease(band)));

                // "?" marks a missing slot, "FX" a slot with no code.
                string code = slot is null ? "?" : string.IsNullOrEmpty(slot.Code) ? "FX" : slot.Code;
                // Code text only when the block is over 16 px wide and at least 14 px tall.
                if (width > 16f && height >= 14)
                {
                    TextElement codeText = MakeText(code, fontSmall, new TVColor(Color.Black), (int)width - 4);
                    codeText.ElementTrait<PositionTrait>().Set(new TVVector(3f, 2f));
                    block.AddChild(codeText, "code");
                }

                // No slot means zero reach; an empty label from TfxReach.Label skips the reach
                // text.
                double reachBars = slot is null ? 0d : TfxSampleLane.ReachBarsOf(slot.Params);
                string reachLabel = TfxReach.Label(reachBars, beatsPerBar);
                if (reachLabel.Length > 0 && height >= 14)
                {
                    // The full label needs more than RulerHeight plus 8 px per character of width,
                    // otherwise only its first character shows. It is right-aligned 3 px in from
                    // the block's end, but never left of x = 3.
                    string shown = width > RulerHeight + 8 * reachLabel.Length ? reachLabel : reachLabel.Substring(0, 1);
                    int labelWidth = (int)Math.Min(width - 6f, shown.Length * 8 + 6);
                    TextElement reachText = MakeText(shown, fontSmall, new TVColor(Color.Black), labelWidth);
                    reachText.ElementTrait<PositionTrait>().Set(new TVVector(Math.Max(3f, width - labelWidth - 3f), 2f));
                    block.AddChild(reachText, "reach");
                }

                // Without a slot the tooltip name falls back to the code, which is then "?".
                string name = slot is null ? code : slot.PresetName;
                string reachNote = reachLabel.Length == 0
                    ? ""
                    : " — " + TfxReach.Describe(reachBars, beatsPerBar) + ". Audio that has not rendered yet leaves this bar dry; past the ends of the song it reads silence";
                // Layer numbers are shown 1-based.
                TooltipElement.Attach(block, layerCount > 1
                    ? name + " — layer " + (layerIndex + 1) + " of " + layerCount + " (they apply bottom-up)" + reachNote
                    : name + reachNote);
            }
        }

        /// <summary>Tells the user, at most every five seconds, when a trigger FX had to
        /// wait for audio that has not rendered yet.</summary>
        private void ReportNrtLanesWaiting()
        {
            // No renderer means nothing to report.
            NaiveSongRenderer? renderer = SongRepository.Renderer;
            if (renderer is null)
            {
                return;
            }
            // The baseline moves on every call, so waits that happen during the five-second pause
            // are absorbed rather than reported later; a counter that drops just resets the
            // baseline.
            int waited = renderer.NrtLanesWaited;
            bool newlyWaited = waited > lastNrtLanesWaited;
            lastNrtLanesWaited = waited;
            DateTime now = DateTime.UtcNow;
            // Reports only when the count rose since the previous call and the pause has passed.
            if (!newlyWaited || now < nextNrtWaitReport)
            {
                return;
            }
            nextNrtWaitReport = now.AddSeconds(5d);
            StatusBar.ShowTransient("A trigger FX is waiting for the audio it reads — those bars play dry until it renders");
        }

        private float BeatsToPixel(double beats)
        {
            // Uses PatternBeats.PerBar beats per bar, not the song's. If PerBar were 4 and
            // barWidth 80, beat 6 would map to 120 − panPx.
            return (float)(beats / PatternBeats.PerBar * barWidth) - panPx;
        }

        private double PixelToTfxBeats(float localX)
        {
            // Inverse of BeatsToPixel, clamped so positions left of the start give beat 0.
            return Math.Max(0f, (localX + panPx) / barWidth * PatternBeats.PerBar);
        }

        /// <summary>The lane's armed slot, falling back to its first slot.</summary>
        private Guid ArmedSlot(TfxLane lane)
        {
            // A stored id whose slot has since been removed is ignored. Guid.Empty comes back when
            // the lane has no slots, which the release handler treats as nothing to place.
            if (armedTfxSlot.TryGetValue(lane.Id, out Guid armed) && lane.Slots.Exists(s => s.Id == armed))
            {
                return armed;
            }
            return lane.Slots.Count > 0 ? lane.Slots[0].Id : Guid.Empty;
        }

        private TfxLane? TfxLaneOf(TfxBandView band)
        {
            // Null when there is no song, or when the band's channel or lane is gone.
            Channel? channel = model.Song?.Channels.Find(c => c.Id == band.ChannelId);
            return channel?.TfxLanes.Find(l => l.Id == band.LaneId);
        }

        private void HandleTfxStripPress(TfxBandView band, ClickEventArgs args)
        {
            TfxLane? lane = TfxLaneOf(band);
            if (lane is null || editHistory is null)
            {
                return;
            }
            // A lane with neither slots nor regions has nothing to place or grab, so it only shows
            // a hint and no drag starts.
            if (lane.Slots.Count == 0 && lane.Regions.Count == 0)
            {
                StatusBar.ShowTransient("Add an effect to this lane first (+ FX)");
                return;
            }

            // Mouse x made local to the strip, then turned into beats.
            float localX = args.MouseState.X - band.Strip.GetActualXnaPosition(null, false).X;
            double beats = PixelToTfxBeats(localX);
            tfxDragBand = band;
            tfxDragGrabBeats = beats;
            // Alt forces a new placement even over an existing region; otherwise the region under
            // the pointer is grabbed.
            tfxDragRegion = IsAltDown() ? null : TfxLaneMath.RegionAt(lane, beats);
            tfxDragKind = TfxDrag.Place;
            if (tfxDragRegion is not null)
            {
                // The grabbed region's start and length are saved for DraggedTfxRegion and for the
                // release check that detects a plain click.
                tfxDragOriginalStart = tfxDragRegion.StartBeats;
                tfxDragOriginalLength = tfxDragRegion.LengthBeats;
                float left = this.BeatsToPixel(tfxDragRegion.StartBeats);
                float right = this.BeatsToPixel(tfxDragRegion.EndBeats);
                // Edge handles are the outer 10 px and exist only on blocks at least 30 px wide,
                // so a narrow block can always be moved. A 40 px block keeps a 20 px middle for
                // moving; a 20 px block is all middle.
                bool resizable = right - left >= 30f;
                if (resizable && localX <= left + 10f)
                {
                    tfxDragKind = TfxDrag.ResizeStart;
                }
                else if (resizable && localX >= right - 10f)
                {
                    tfxDragKind = TfxDrag.ResizeEnd;
                }
                else
                {
                    tfxDragKind = TfxDrag.Move;
                }
            }
            // Anchor and end start at the same snapped beat; Shift is passed on to the snap rules.
            tfxDragAnchorBeats = TfxLaneMath.Snap(beats, IsShiftDown(), BeatsPerBarOfSong());
            tfxDragEndBeats = tfxDragAnchorBeats;
            // Captures the pointer for the rest of the drag.
            band.Strip.CapturePointer();
        }

        private void HandleTfxStripHeld(TfxBandView band, ClickEventArgs args)
        {
            // Ignores bands other than the one the press started on.
            if (!ReferenceEquals(tfxDragBand, band))
            {
                return;
            }
            float localX = args.MouseState.X - band.Strip.GetActualXnaPosition(null, false).X;
            // Only the end beat changes while the button is held; the anchor stays where the press
            // put it.
            tfxDragEndBeats = TfxLaneMath.Snap(PixelToTfxBeats(localX), IsShiftDown(), BeatsPerBarOfSong());
            (double start, double length) = DraggedTfxRegion();
            float left = this.BeatsToPixel(start);
            float width = Math.Max(3f, this.BeatsToPixel(start + length) - left);
            // The ghost is created on the first held event at depth 7, above blocks and source
            // markers, in the lane colour. After that it is only moved and resized.
            if (tfxDragGhost is null)
            {
                TfxLane? lane = TfxLaneOf(band);
                Color laneColor = lane is null ? Color.White : TfxLaneColor(lane.Placement);
                tfxDragGhost = new FilledRectangleElement((int)left, 2, (int)width, BarRulerHeight, new TVFillSolidColor(laneColor * 0.4f), 1, laneColor);
                tfxDragGhost.Depth = 7;
                band.Strip.AddChild(tfxDragGhost, "tfxghost");
            }
            tfxDragGhost.ElementTrait<PositionTrait>().Set(new TVVector(left, 2f));
            tfxDragGhost.ElementTrait<SizeTrait>().Set(new TVVector(width, BarRulerHeight));
        }

        /// <summary>The start and length the current drag would give its region.</summary>
        private (double Start, double Length) DraggedTfxRegion()
        {
            // The shortest region a drag may produce is one snap step.
            double minLength = TfxLaneMath.SnapBeats(BeatsPerBarOfSong());
            bool shiftHeld = IsShiftDown();
            int beatsPerBar = BeatsPerBarOfSong();
            switch (tfxDragKind)
            {
                case TfxDrag.Move:
                    // Move shifts the original start by the snapped distance dragged and snaps
                    // again; the length is kept.
                    double delta = tfxDragEndBeats - tfxDragAnchorBeats;
                    return (TfxLaneMath.Snap(tfxDragOriginalStart + delta, shiftHeld, beatsPerBar), tfxDragOriginalLength);
                case TfxDrag.ResizeStart:
                    // Resizing the start keeps the end fixed, never goes below beat 0 and leaves
                    // at least one snap step. With a step of 1, a region 4–8 whose start is
                    // dragged to 9 clamps to start 7, length 1.
                    double originalEnd = tfxDragOriginalStart + tfxDragOriginalLength;
                    double newStart = Math.Max(0d, Math.Min(TfxLaneMath.Snap(tfxDragEndBeats, shiftHeld, beatsPerBar), originalEnd - minLength));
                    return (newStart, originalEnd - newStart);
                case TfxDrag.ResizeEnd:
                    // Resizing the end keeps the start and lets the end come no closer than one
                    // step to it.
                    double newEnd = Math.Max(TfxLaneMath.Snap(tfxDragEndBeats, shiftHeld, beatsPerBar), tfxDragOriginalStart + minLength);
                    return (tfxDragOriginalStart, newEnd - tfxDragOriginalStart);
                default:
                    // Placement spans anchor and end in either order, so dragging leftwards works:
                    // anchor 8 and end 5 give start 5, length 3. A click without movement still
                    // yields one snap step.
                    double from = Math.Min(tfxDragAnchorBeats, tfxDragEndBeats);
                    double to = Math.Max(tfxDragAnchorBeats, tfxDragEndBeats);
                    return (from, Math.Max(minLength, to - from));
            }
        }

        private void HandleTfxStripRelease(TfxBandView band)
        {
            if (!ReferenceEquals(tfxDragBand, band))
            {
                return;
            }
            // Drag state and ghost are cleared before any early return, so the drag ends whatever
            // follows.
            tfxDragBand = null;
            tfxDragGhost?.Kill();
            tfxDragGhost = null;

            TfxLane? lane = TfxLaneOf(band);
            if (lane is null || editHistory is null)
            {
                return;
            }
            // New placements use the lane's armed slot; move and resize keep the grabbed region's
            // slot.
            Guid slotId = tfxDragKind == TfxDrag.Place ? ArmedSlot(lane) : tfxDragRegion!.SlotId;
            // Guid.Empty means the lane has no slot to place, so nothing is recorded.
            if (slotId == Guid.Empty)
            {
                return;
            }

            (double start, double length) = DraggedTfxRegion();
            // The 1e-9 beat tolerance absorbs floating-point noise from the snapping arithmetic.
            if (tfxDragKind != TfxDrag.Place
                && Math.Abs(start - tfxDragOriginalStart) < 1e-09
                && Math.Abs(length - tfxDragOriginalLength) < 1e-09)
            {
                // A click that moved nothing selects the region.
                SelectTfxRegion(band, tfxDragRegion!);
                // Looked up only to describe the selected region's reach in the status message.
                TfxSlot? slot = lane.Slots.Find(sl => sl.Id == tfxDragRegion!.SlotId);
                double reachBars = slot is null ? 0d : TfxSampleLane.ReachBarsOf(slot.Params);
                StatusBar.ShowTransient(Math.Abs(reachBars) < 1e-09
                    ? "Trigger FX selected — Delete removes it"
                    : "Trigger FX selected — " + TfxReach.Describe(reachBars, BeatsPerBarOfSong()) + ", shown by the marker. Not-yet-rendered audio leaves the bar dry; outside the song is silence. Delete removes it");
                return;
            }

            // For move and resize, the grabbed region is removed from the list before
            // TfxLaneMath.Place adds the new one, so the result replaces it rather than keeping
            // both.
            TfxRegion placed = new TfxRegion { StartBeats = start, LengthBeats = length, SlotId = slotId };
            List<TfxRegion> before = new List<TfxRegion>(lane.Regions);
            List<TfxRegion> after = TfxLaneMath.Place(
                tfxDragKind == TfxDrag.Place ? before : before.Where(r => !ReferenceEquals(r, tfxDragRegion)).ToList(),
                placed);
            // Selection is dropped before the edit so no stale region stays highlighted.
            ClearTfxSelection();
            // Recorded as a swap of the lane's whole region list on this channel and lane; the
            // band is then redrawn from the lane.
            editHistory.Do(new SetTfxRegionsEdit(band.ChannelId, band.LaneId, before, after));
            editHistory.BreakCoalescing();
            RebindTfxBand(band, lane, TfxLaneColor(lane.Placement));
        }

        private void SelectTfxRegion(TfxBandView band, TfxRegion region)
        {
            // Only one kind of selection stands at a time. Trick selection, any previous trigger
            // FX selection (its band is redrawn) and every sequencer block selection are cleared.
            ClearTrickSelection();
            ClearTfxSelection();
            selectedTfxRegion = region;
            selectedTfxLaneId = band.LaneId;
            selectedTfxChannelId = band.ChannelId;
            foreach (SequencerBlockVm block in model.Blocks)
            {
                block.Selected = false;
            }
            // Redraws the new band so the highlight and the source marker appear.
            RedrawTfxBand(band.ChannelId, band.LaneId);
            viewDirty = true;
        }

        private void RedrawTfxBand(Guid channelId, Guid laneId)
        {
            // Does nothing when no band shows that lane or the lane no longer exists.
            TfxBandView? band = tfxBands.Find(b => b.ChannelId == channelId && b.LaneId == laneId);
            Channel? channel = model.Song?.Channels.Find(c => c.Id == channelId);
            TfxLane? lane = channel?.TfxLanes.Find(l => l.Id == laneId);
            if (band != null && lane is not null)
            {
                RebindTfxBand(band, lane, TfxLaneColor(lane.Placement));
            }
        }

        private void ClearTfxSelection()
        {
            if (selectedTfxRegion is null)
            {
                return;
            }
            // Ids are copied and the selection reset before the redraw, because RebindTfxBand
            // compares against selectedTfxRegion and must find it null to draw the old region
            // unselected.
            Guid channelId = selectedTfxChannelId;
            Guid laneId = selectedTfxLaneId;
            selectedTfxRegion = null;
            selectedTfxLaneId = Guid.Empty;
            selectedTfxChannelId = Guid.Empty;
            RedrawTfxBand(channelId, laneId);
        }

        private bool DeleteSelectedTfxRegion()
        {
            if (selectedTfxRegion is null)
            {
                return false;
            }
            // The region is kept before the selection is cleared. The selection goes even when no
            // band matches. True is returned once removal is handed on, even if RemoveTfxRegion
            // then changes nothing.
            TfxBandView? band = tfxBands.Find(b => b.LaneId == selectedTfxLaneId && b.ChannelId == selectedTfxChannelId);
            TfxRegion region = selectedTfxRegion;
            ClearTfxSelection();
            if (band == null)
            {
                return false;
            }
            RemoveTfxRegion(band, region);
            return true;
        }

        private void RemoveTfxRegion(TfxBandView band, TfxRegion region)
        {
            TfxLane? lane = TfxLaneOf(band);
            if (lane is null || editHistory is null)
            {
                return;
            }
            // Removal runs List.Remove on a copy; a region not found in the lane records no edit.
            List<TfxRegion> before = new List<TfxRegion>(lane.Regions);
            List<TfxRegion> after = new List<TfxRegion>(lane.Regions);
            if (!after.Remove(region))
            {
                return;
            }
            editHistory.Do(new SetTfxRegionsEdit(band.ChannelId, band.LaneId, before, after));
            editHistory.BreakCoalescing();
            RebindTfxBand(band, lane, TfxLaneColor(lane.Placement));
        }

        private void HandleTfxStripRightClick(TfxBandView band, ClickEventArgs args)
        {
            TfxLane? lane = TfxLaneOf(band);
            if (lane is null || editHistory is null)
            {
                return;
            }
            float localX = args.MouseState.X - band.Strip.GetActualXnaPosition(null, false).X;
            double beats = PixelToTfxBeats(localX);
            List<TfxRegion> before = new List<TfxRegion>(lane.Regions);
            // TfxLaneMath.RemoveAt decides what goes at the clicked beat. An unchanged count means
            // nothing was there, and the message reports the beat rounded to two places.
            List<TfxRegion> after = TfxLaneMath.RemoveAt(lane, beats);
            if (after.Count == before.Count)
            {
                StatusBar.ShowTransient("Nothing to remove at beat " + Math.Round(beats, 2));
                return;
            }
            editHistory.Do(new SetTfxRegionsEdit(band.ChannelId, band.LaneId, before, after));
            editHistory.BreakCoalescing();
            RebindTfxBand(band, lane, TfxLaneColor(lane.Placement));
        }

        private int BeatsPerBarOfSong()
        {
            // Falls back to PatternBeats.PerBar when no song is loaded.
            return model.Song?.BeatsPerBar ?? PatternBeats.PerBar;
        }

        /// <summary>Lists the presets that fit the lane's placement; picking one adds it
        /// to the lane as a slot.</summary>
        private void OpenTfxPresetPopup(Guid channelId, Guid laneId, Vector2 screenPos)
        {
            // Any open trigger FX popup is closed first, so only one is shown.
            tfxPopup?.Kill();
            tfxPopup = null;
            Channel? channel = model.Song?.Channels.Find(c => c.Id == channelId);
            TfxLane? lane = channel?.TfxLanes.Find(l => l.Id == laneId);
            if (lane is null)
            {
                return;
            }

            // Sample lanes list only sample effects and other lanes only the rest; each case has
            // its own empty message.
            bool wantSample = lane.Placement == TfxPlacement.Sample;
            List<Preset> presets = TfxSlotFactory.TfxPresets(PresetLibrary.AllPresets())
                .Where(p => TfxSampleEffects.IsSampleEffect(p.TargetTypeId) == wantSample)
                .ToList();
            if (presets.Count == 0)
            {
                StatusBar.ShowTransient(wantSample
                    ? "No sample trigger FX available"
                    : "No TFX presets yet — save a preset on an effect and give it a short code");
                return;
            }

            List<MenuItemModel> items = new List<MenuItemModel>();
            foreach (Preset preset in presets)
            {
                // Each entry shows the preset's code and two spaces when it has one, then its
                // name; picking it adds the preset to the lane as a slot.
                Preset captured = preset;
                items.Add(new MenuItemModel
                {
                    Text = (string.IsNullOrEmpty(captured.Code) ? "" : captured.Code + "  ") + captured.Name,
                    Action = _ => AddTfxSlot(channelId, laneId, captured),
                });
            }
            tfxPopup = new FruitPopupMenu(items, 240, null);
            tfxPopup.ElementTrait<PositionTrait>().Set(new TVVector(screenPos.X, screenPos.Y));
            StaticResources.RootWindow.AddChild(tfxPopup, "tfx-preset-menu");
        }

        /// <summary>Lists the lane's slots to arm one, plus its reach and remove actions.</summary>
        private void OpenTfxSlotPicker(Guid channelId, Guid laneId, Vector2 screenPos)
        {
            Channel? channel = model.Song?.Channels.Find(c => c.Id == channelId);
            TfxLane? lane = channel?.TfxLanes.Find(l => l.Id == laneId);
            // Returns before closing an open popup when the lane is gone or has no slots. With at
            // least one slot, ArmedSlot yields an id that is in the lane, so the actions below
            // always have a slot to act on.
            if (lane is null || lane.Slots.Count == 0)
            {
                return;
            }
            tfxPopup?.Kill();

            List<MenuItemModel> items = new List<MenuItemModel>();
            Guid armed = ArmedSlot(lane);
            foreach (TfxSlot slot in lane.Slots)
            {
                TfxSlot captured = slot;
                // The armed slot is marked with "* " and the others are padded to line up. Picking
                // one arms it for this lane id and rebuilds the channel rows to show it.
                items.Add(new MenuItemModel
                {
                    Text = (slot.Id == armed ? "* " : "   ") + (string.IsNullOrEmpty(slot.Code) ? "FX" : slot.Code) + "  " + slot.PresetName,
                    Action = _ =>
                    {
                        armedTfxSlot[laneId] = captured.Id;
                        RebuildChannelRowsInPlace();
                    },
                });
            }
            // An item with empty text separates the slots from the actions.
            items.Add(new MenuItemModel { Text = "" });

            TfxSlot? armedSlot = lane.Slots.Find(sl => sl.Id == armed);
            // The reach action appears only when TfxSampleEffects.Rearranges is true for the armed
            // slot's module type, and its label carries the current reach.
            if (armedSlot is not null && TfxSampleEffects.Rearranges(armedSlot.ModuleTypeId))
            {
                items.Add(new MenuItemModel
                {
                    Text = "Reads from… (" + TfxReach.Describe(TfxSampleLane.ReachBarsOf(armedSlot.Params), BeatsPerBarOfSong()) + ")",
                    Action = _ => OpenTfxReachPopup(channelId, laneId, armed, screenPos),
                });
            }
            // Removing acts on the armed slot.
            items.Add(new MenuItemModel
            {
                Text = "Remove " + (armedSlot?.PresetName ?? "this effect") + " from the lane",
                Icon = UIFont.Icon(UIFont.Symbol.Delete),
                Action = _ => RemoveTfxSlot(channelId, laneId, armed),
            });

            // Menu width comes from NewChannelBadgeWidth, unlike the fixed 240 of the preset menu.
            tfxPopup = new FruitPopupMenu(items, NewChannelBadgeWidth, null);
            tfxPopup.ElementTrait<PositionTrait>().Set(new TVVector(screenPos.X, screenPos.Y));
            StaticResources.RootWindow.AddChild(tfxPopup, "tfx-slot-menu");
        }
    }
}
