/*
 * Handles editing of the trick regions that sit on automation lane bands, then wheel scrolling,
 * zooming and the zoom slider popover of the same view. A trick drag keeps the pre-drag list in
 * trickDragFrom and rebuilds the result from it on each mouse move. HandleTrickRelease resets that
 * state and turns a press that changed nothing into a selection, or into the rate menu when it was
 * on the label. Every trick change goes through editHistory as a SetAutomationLaneTrickRegionsEdit
 * that replaces the lane's whole list. Selection is keyed by lane id, channel id and start beat,
 * shared in the selectedTrick fields. Explorer drops use TryTrickDrop for both the hover ghost and
 * the final drop.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GustUI;
using GustUI.Elements;
using GustUI.PrimitiveDrawing;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using GustUI.Extensions;
using GustUI.Interactions;
using GustUI.UI;
using GustUI.Traits.DynamicTraitExtensions;
using RalriTor.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Core;
using Selbevex.Audio;

namespace RalriTor
{
    public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
    {
        #region Trick drag (clip gestures in a lane band)

        /// <summary>
        /// Applies the live drag of one trick — move, edge resize, depth slider or phase slip —
        /// rebuilt from the pre-drag list on every call, as one coalescing edit.
        /// </summary>
        private void ApplyTrickDrag(LaneBandView band, float localX, float localY)
        {
            // A null trickDragFrom, or an index outside it, means no trick drag is in progress, so
            // the move is ignored.
            AutomationLane lane = LaneOf(band);
            if (lane == null || editHistory == null || trickDragFrom == null
                || trickDragIndex < 0 || trickDragIndex >= trickDragFrom.Count)
                return;
            // Shift turns off snapping. With Shift held, the resize step becomes a fixed 0.0625
            // beats instead of the song's snap size.
            bool raw = IsShiftDown();
            int beatsPerBar = BeatsPerBarOfSong();
            // Clamping at zero pins a drag left of the timeline start to beat 0.
            double at = Math.Max(0, PixelToBeats(localX, barWidth, panPx));
            double unit = raw ? 0.0625 : TfxLaneMath.SnapBeats(beatsPerBar);
            // The region is read from the pre-drag snapshot, not the live lane. Each call applies
            // the total offset since the press (at minus trickDragAnchorBeats), so repeated calls
            // never accumulate error.
            TrickRegion old = trickDragFrom[trickDragIndex];
            List<TrickRegion> result;
            switch (trickDragPart)
            {
                // The start edge follows the snapped cursor and the end stays put. The result's
                // start is read back from the list that Resize returns, because the selection is
                // keyed on it.
                case TrickPart.StartEdge:
                    result = TrickLaneMath.Resize(trickDragFrom, trickDragIndex,
                        TfxLaneMath.Snap(at, raw, beatsPerBar), old.EndBeats, unit);
                    trickDragResultStart = result[trickDragIndex].StartBeats;
                    break;
                // Only the end moves here, but the start is still recorded from the result so the
                // selection keeps matching the region.
                case TrickPart.EndEdge:
                    result = TrickLaneMath.Resize(trickDragFrom, trickDragIndex,
                        old.StartBeats, TfxLaneMath.Snap(at, raw, beatsPerBar), unit);
                    trickDragResultStart = result[trickDragIndex].StartBeats;
                    break;
                case TrickPart.StartSlider:
                case TrickPart.EndSlider:
                    // The layout is built from the region's original pixel span and the strip
                    // height, so DepthAtY can turn the cursor's height into a depth. Start and end
                    // beats are not touched, so trickDragResultStart keeps its current value.
                    var layoutDepth = new TrickClipLayout(
                        BeatsToPixel(old.StartBeats, barWidth, panPx),
                        BeatsToPixel(old.EndBeats, barWidth, panPx),
                        LaneStripHeight(band));
                    float latchDepth = layoutDepth.DepthAtY(localY);
                    result = TrickLaneMath.Clone(trickDragFrom);
                    if (trickDragPart == TrickPart.StartSlider)
                        result[trickDragIndex].DepthStart = latchDepth;
                    else
                        result[trickDragIndex].DepthEnd = latchDepth;
                    // A depth of 0.25, for example, shows as "Amplitude 25%".
                    StatusBar.ShowTransient("Amplitude " + Math.Round(latchDepth * 100) + "%");
                    break;
                // Slip changes only the phase Pos, from the cursor offset since the press and the
                // region's speed. The region's span and trickDragResultStart stay unchanged.
                case TrickPart.Slip:
                    result = TrickLaneMath.Clone(trickDragFrom);
                    result[trickDragIndex].Pos = TrickLaneMath.SlipPos(
                        old.Pos, at - trickDragAnchorBeats, old.Speed, raw);
                    StatusBar.ShowTransient("Phase " + TrickLaneMath.PhaseDegrees(
                        result[trickDragIndex].Pos) + "°");
                    break;
                default: // move the whole block, snapped like the clips
                    // Example: old start 4, anchor 5, cursor at 7.3. The raw target is 6.3, which
                    // is then snapped. MoveTarget reports where the region actually lands, and
                    // that value is what the selection follows.
                    double target = TfxLaneMath.Snap(old.StartBeats + (at - trickDragAnchorBeats), raw, beatsPerBar);
                    trickDragResultStart = TrickLaneMath.MoveTarget(trickDragFrom, trickDragIndex, target);
                    result = TrickLaneMath.Move(trickDragFrom, trickDragIndex, target);
                    break;
            }
            // Mouse moves that leave the list equal to the lane's current list push no edit. This
            // also keeps trickDragChanged false for a plain click.
            if (SameTricks(lane.TrickRegions, result)) return; // nothing to change yet
            // Each applied move is pushed as a separate Do. The steps merge into one undo step
            // until HandleTrickRelease calls BreakCoalescing.
            editHistory.Do(new SetAutomationLaneTrickRegionsEdit(
                band.ChannelId, band.LaneId, lane.TrickRegions, result));
            // This flag tells HandleTrickRelease that at least one edit landed, so the gesture
            // counts as a drag rather than a click.
            trickDragChanged = true;
            selectedTrickLaneId = band.LaneId;
            selectedTrickChannelId = band.ChannelId;
            selectedTrickStart = trickDragResultStart;
        }

        /// <summary>
        /// Ends a trick gesture: it turns a changed drag into a quiet selection and a plain click
        /// into an announced selection. A label press that changed nothing opens the rate menu.
        /// </summary>
        private void HandleTrickRelease(LaneBandView band)
        {
            // The drag results are copied into locals first, because the fields below are reset
            // before they are used.
            bool moved = trickDragChanged;
            double startBeats = trickDragResultStart;
            // A label press only counts as a menu press when nothing changed during the gesture.
            bool pressedLabel = !moved && trickDragPart == TrickPart.Label;
            trickDragBand = null;
            trickDragFrom = null;
            trickDragIndex = -1;
            trickDragChanged = false;
            // Breaking coalescing here closes the drag's undo step, so the next gesture starts a
            // new one.
            editHistory?.BreakCoalescing();
            SelectTrick(band, startBeats, announce: !moved && !pressedLabel);
            // The menu opens at the screen point of the original press, not at the release point.
            if (pressedLabel) OpenTrickRateMenu(band, startBeats, trickDragPressScreen);
        }

        /// <summary>
        /// A press on a trick's label that never moved opens a popup of the legacy speeds;
        /// the pick writes one undoable Speed edit.
        /// </summary>
        private void OpenTrickRateMenu(LaneBandView band, double startBeats, Vector2 screenPos)
        {
            AutomationLane lane = LaneOf(band);
            // Regions are found by start beat within 1e-6. A null lane or a missing start gives
            // -1, and then nothing opens.
            int index = lane?.TrickRegions.FindIndex(r => Math.Abs(r.StartBeats - startBeats) < 1e-6) ?? -1;
            if (index < 0 || editHistory == null) return;
            // The stored speed goes through EffectiveSpeed before comparison. The matching legacy
            // rate, within 1e-4, gets the check icon.
            float current = TrickLaneMath.EffectiveSpeed(lane.TrickRegions[index].Speed);
            int beatsPerBar = BeatsPerBarOfSong();
            var items = new List<GustUI.Models.MenuItemModel>();
            foreach (float rate in TrickLaneMath.LegacyRates)
            {
                // Each item's action captures its own rate value.
                float chosen = rate;
                items.Add(new GustUI.Models.MenuItemModel
                {
                    Text = TrickLaneMath.RateLabel(rate, beatsPerBar),
                    Icon = Math.Abs(rate - current) < 1e-4f ? UIFont.Icon(UIFont.Symbol.Check) : null,
                    Action = _ => SetTrickRate(band, startBeats, chosen),
                });
            }
            // Any rate menu already open is killed first, so at most one exists at a time.
            trickRateMenu?.Kill();
            trickRateMenu = new FruitPopupMenu(items, DefaultGutterWidth);
            trickRateMenu.ElementTrait<PositionTrait>().Set(
                new TVVector(screenPos.X, screenPos.Y));
            StaticResources.RootWindow.AddChild(trickRateMenu, "trick-rate-menu");
        }

        /// <summary>
        /// Applies a rate picked from the speed menu as one undoable Speed edit.
        /// </summary>
        private void SetTrickRate(LaneBandView band, double startBeats, float speed)
        {
            // The region is looked up again by start beat, because the list may have changed while
            // the menu was open. If it is gone, the pick does nothing.
            AutomationLane lane = LaneOf(band);
            int index = lane?.TrickRegions.FindIndex(r => Math.Abs(r.StartBeats - startBeats) < 1e-6) ?? -1;
            if (index < 0 || editHistory == null) return;
            List<TrickRegion> result = TrickLaneMath.Clone(lane.TrickRegions);
            result[index].Speed = speed;
            // Picking the rate the region already has pushes no edit, but the trick is still
            // selected and the rate is shown.
            if (!SameTricks(lane.TrickRegions, result))
            {
                editHistory.Do(new SetAutomationLaneTrickRegionsEdit(
                    band.ChannelId, band.LaneId, lane.TrickRegions, result));
                // Coalescing is broken so this single pick cannot merge with a neighbouring edit.
                editHistory.BreakCoalescing();
            }
            SelectTrick(band, startBeats, announce: false);
            StatusBar.ShowTransient("Trick rate " + TrickLaneMath.RateLabel(speed,
                BeatsPerBarOfSong()));
        }

        /// <summary>
        /// Selects one trick, clearing every other selection — trick selection is its own
        /// mode, exclusive with blocks and TFX points.
        /// </summary>
        private void SelectTrick(LaneBandView band, double startBeats, bool announce)
        {
            // TFX points, block selections and this band's point indices are all cleared, because
            // trick selection excludes them.
            ClearTfxSelection();
            foreach (var b in model.Blocks) b.Selected = false;
            band.SelectedPointIndices.Clear();
            selectedTrickLaneId = band.LaneId;
            selectedTrickChannelId = band.ChannelId;
            selectedTrickStart = startBeats;
            // viewDirty repaints the block headers and curvesDirty redraws the lane curves that
            // show the selected trick.
            viewDirty = true; // dims the other blocks' headers
            curvesDirty = true;
            if (announce) StatusBar.ShowTransient("Trick selected — Delete removes it");
        }

        /// <summary>Drops a whole-trick selection; called when the selection leaves trick mode.</summary>
        private void ClearTrickSelection()
        {
            // Guid.Empty as the lane id means nothing is selected. Returning early avoids a
            // needless curve redraw.
            if (selectedTrickLaneId == Guid.Empty) return;
            selectedTrickLaneId = Guid.Empty;
            selectedTrickChannelId = Guid.Empty;
            // NaN never matches a region start: NaN differences fail the 1e-6 test, so a stale
            // lookup finds nothing.
            selectedTrickStart = double.NaN;
            curvesDirty = true;
        }

        /// <summary>One rate step faster or slower — stops at the ends of the legacy rates.</summary>
        private void StepTrickRate(LaneBandView band, AutomationLane lane, int index, bool faster)
        {
            // Nothing is checked here. The lane, the index and editHistory must all be valid when
            // this is called.
            List<TrickRegion> stepped = TrickLaneMath.Clone(lane.TrickRegions);
            float was = stepped[index].Speed;
            stepped[index].Speed = TrickLaneMath.StepRate(was, faster);
            string label = TrickLaneMath.RateLabel(stepped[index].Speed, BeatsPerBarOfSong());
            // When StepRate returns the same effective rate, the region is already at the end of
            // the legacy rates. Only a message is shown and no edit is made.
            if (stepped[index].Speed == TrickLaneMath.EffectiveSpeed(was))
            {
                StatusBar.ShowTransient("Already at " + label + " — as " + (faster ? "fast" : "slow") + " as a trick goes");
                return;
            }
            editHistory.Do(new SetAutomationLaneTrickRegionsEdit(
                band.ChannelId, band.LaneId, lane.TrickRegions, stepped));
            editHistory.BreakCoalescing();
            SelectTrick(band, stepped[index].StartBeats, announce: false);
            StatusBar.ShowTransient("Trick rate " + label);
        }

        /// <summary>
        /// Right-click on a trick: removes the whole trick as one undoable edit.
        /// </summary>
        private bool HandleTrickRightClick(LaneBandView band, ClickEventArgs args)
        {
            AutomationLane lane = LaneOf(band);
            if (lane == null || editHistory == null) return false;
            // The mouse X is converted to the strip's local X and then to beats, clamped at zero.
            // IndexAt picks the region under it.
            float localX = (float)(args.MouseState.X
                - band.Strip.GetActualXnaPosition().X);
            int index = TrickLaneMath.IndexAt(lane.TrickRegions,
                Math.Max(0, PixelToBeats(localX, barWidth, panPx)));
            // Returning false when no trick is hit leaves the right-click for other handlers.
            if (index < 0) return false;
            RemoveTrick(band, lane, index);
            return true;
        }

        /// <summary>
        /// Delete key: removes the selected trick. Returns whether it took the key — a
        /// block selection keeps Delete for itself.
        /// </summary>
        private bool DeleteSelectedTrick()
        {
            if (selectedTrickLaneId == Guid.Empty) return false;
            // A block selection takes precedence: the trick selection is dropped and Delete is
            // left to the blocks.
            if (model.Blocks.Any(b => b.Selected))
            {
                ClearTrickSelection();
                return false;
            }
            // The band is matched on both lane and channel id, because a lane id alone is not used
            // as the key anywhere here.
            LaneBandView band = laneBands.Find(b => b.LaneId == selectedTrickLaneId
                && b.ChannelId == selectedTrickChannelId);
            AutomationLane lane = band == null ? null : LaneOf(band);
            int index = lane == null ? -1 : lane.TrickRegions.FindIndex(r =>
                Math.Abs(r.StartBeats - selectedTrickStart) < 1e-6);
            // A stale selection is cleared without deleting anything. This covers a region that no
            // longer starts at the stored beat and a lane that is no longer in trick mode.
            if (index < 0 || !TrickModeLaneIds.Contains(band.LaneId))
            {
                ClearTrickSelection();
                return false;
            }
            RemoveTrick(band, lane, index);
            return true;
        }

        /// <summary>
        /// Expects a valid index and a non-null editHistory. It pushes the removal as its own undo
        /// step and then drops the selection, since the selected region no longer exists.
        /// </summary>
        private void RemoveTrick(LaneBandView band, AutomationLane lane, int index)
        {
            List<TrickRegion> result = TrickLaneMath.Clone(lane.TrickRegions);
            result.RemoveAt(index);
            editHistory.Do(new SetAutomationLaneTrickRegionsEdit(
                band.ChannelId, band.LaneId, lane.TrickRegions, result));
            editHistory.BreakCoalescing();
            ClearTrickSelection();
            StatusBar.ShowTransient("Removed the trick");
        }

        /// <summary>
        /// Compares both lists element by element in order, with exact equality on span, type,
        /// speed, phase and both depths. A different count always counts as a change.
        /// </summary>
        private static bool SameTricks(
            IReadOnlyList<TrickRegion> a, IReadOnlyList<TrickRegion> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (a[i].StartBeats != b[i].StartBeats || a[i].EndBeats != b[i].EndBeats
                    || a[i].Type != b[i].Type || a[i].Speed != b[i].Speed
                    || a[i].Pos != b[i].Pos
                    || a[i].DepthStart != b[i].DepthStart
                    || a[i].DepthEnd != b[i].DepthEnd)
                    return false;
            return true;
        }

        /// <summary>
        /// The placement the cursor would produce for a trick dragged from the explorer: the
        /// lane band under the cursor (null when the cursor is off every channel strip /
        /// body), the result list, and the newly placed region (null when no room). Shared
        /// by the ghost, the drop badge, and the drop itself, so they can never disagree.
        /// </summary>
        private bool TryTrickDrop(ExplorerDragPayload payload, Vector2 globalPos,
            out LaneBandView band, out List<TrickRegion> to, out TrickRegion placed)
        {
            // The out values are reset first, so every early return leaves them null. A null band
            // is what the badge and drop messages read as "not over a lane".
            to = null;
            placed = null;
            band = null;
            Vector2 body = bodyPanel.GetActualXnaPosition();
            // A cursor outside the body's horizontal range is rejected before any strip is tested.
            if (globalPos.X < body.X || globalPos.X > body.X + bodyWidth) return false;
            foreach (LaneBandView candidate in laneBands)
            {
                Vector2 o = candidate.Strip.GetActualXnaPosition();
                float stripHeight = LaneStripHeight(candidate);
                // A strip is hit when the cursor's Y is inside its on-screen top plus its lane
                // strip height. The first matching band wins.
                if (globalPos.Y >= o.Y && globalPos.Y < o.Y + stripHeight)
                {
                    band = candidate;
                    break;
                }
            }
            AutomationLane lane = band == null ? null : LaneOf(band);
            if (lane == null) return false;
            int beatsPerBar = BeatsPerBarOfSong();
            double start = TfxLaneMath.Snap(
                PixelToBeats(globalPos.X - band.Strip.GetActualXnaPosition().X, barWidth, panPx),
                IsShiftDown(), beatsPerBar);
            // A new trick gets a length from its speed and the song's beats per bar, and a depth
            // of 0.25 at both ends.
            var incoming = new TrickRegion
            {
                StartBeats = start,
                EndBeats = start + TrickLaneMath.DefaultLengthBeats(payload.TrickSpeed, beatsPerBar),
                Type = payload.TrickType,
                Speed = payload.TrickSpeed,
                DepthStart = 0.25f,
                DepthEnd = 0.25f,
            };
            // Place may return null; the null-conditional below turns that into a failed drop.
            to = TrickLaneMath.Place(lane.TrickRegions, incoming, TfxLaneMath.SnapBeats(beatsPerBar));
            // Only a region starting where the drop was snapped, within 1e-9, counts as the placed
            // one. Otherwise the drop is refused.
            placed = to?.Find(r => Math.Abs(r.StartBeats - start) < 1e-9);
            return placed != null;
        }

        private void HandleTrickDragMoved(ExplorerDragPayload payload, Vector2 globalPos)
        {
            EnsureDragDropVisuals();
            ClearDropScrims();
            bool canDrop = TryTrickDrop(payload, globalPos, out LaneBandView band,
                out _, out TrickRegion placed);
            // The badge has three states: the bare name when the drop fits, a no-room note when
            // over a lane, and a hint to aim at a lane otherwise.
            string badge = canDrop ? payload.Name
                : band != null ? payload.Name + " — no room, tricks can't overlap"
                : payload.Name + " — drop onto an automation lane";
            // The text trait is only set when the wording changes, not on every mouse move.
            if (dragDropBadgeShown != badge)
            {
                dragDropBadgeShown = badge;
                dragDropBadgeText.ElementTrait<TextTrait>().Set(new TVText(badge));
            }
            // The badge is widened to 320 when it carries one of the longer messages.
            float badgeWidth = canDrop ? MinGutterWidth : 320;
            dragDropBadge.Visible = true;
            dragDropBadge.ElementTrait<PositionTrait>().Set(new TVVector(globalPos.X + 14, globalPos.Y + 18));
            dragDropBadge.ElementTrait<SizeTrait>().Set(new TVVector(badgeWidth, 20));
            dragDropBadgeText.ElementTrait<SizeTrait>().Set(new TVVector(badgeWidth - 4, MinLoopSeamTileWidth));
            // A drop that can't land hides the ghost, but the badge stays visible.
            if (!canDrop) { HideDragGhost(); return; }

            TVVector o = band.Strip.ElementTrait<PositionTrait>().Value();
            float x0 = BeatsToPixel(placed.StartBeats, barWidth, panPx);
            float x1 = BeatsToPixel(placed.EndBeats, barWidth, panPx);
            dragDropGhost.ElementTrait<PositionTrait>().Set(new TVVector(x0, o.Y + 1));
            // The ghost covers the placed region's pixel span, is at least 2 pixels wide, and is
            // inset by one pixel at the top and bottom of the strip.
            dragDropGhost.ElementTrait<SizeTrait>().Set(new TVVector(Math.Max(2, x1 - x0), LaneStripHeight(band) - 2));
            dragDropGhost.ElementTrait<BackgroundFillTrait>().Set(
                new TVFillSolidColor(band.Color * BlockFaceBackgroundAlpha));
        }

        private void DropTrick(ExplorerDragPayload payload, Vector2 globalPos)
        {
            // The placement is recomputed at the drop point with the same routine as the hover
            // ghost, so the drop matches what was shown.
            if (!TryTrickDrop(payload, globalPos, out LaneBandView band, out List<TrickRegion> to, out TrickRegion placed))
            {
                StatusBar.ShowTransient(band != null
                    ? "No room for a trick there — tricks can't overlap"
                    : "Drop a trick onto an automation lane");
                return;
            }
            AutomationLane lane = LaneOf(band);
            editHistory.Do(new SetAutomationLaneTrickRegionsEdit(
                band.ChannelId, band.LaneId, lane.TrickRegions, to));
            editHistory.BreakCoalescing();
            // The lane is put in trick mode so that the new trick can later be deleted with the
            // Delete key.
            TrickModeLaneIds.Add(band.LaneId);
            SelectTrick(band, placed.StartBeats, announce: false);
            // The bar is the start divided by beats per bar, truncated. For example, start 10 with
            // 4 beats per bar reads "bar 2".
            StatusBar.ShowTransient("Placed " + payload.Name + " at bar "
                + (int)(placed.StartBeats / BeatsPerBarOfSong()));
        }
        #endregion

        /// <summary>
        /// The lane's value at <paramref name="beats"/>, clamped to the port's range: the
        /// parameter value (or the port default) when the lane has no points, the first or
        /// last point outside them, and the curve between the two surrounding points.
        /// </summary>
        private static float SampleLaneAt(AutomationLane lane, double beats, PortDescriptor desc, float parameterValue = float.NaN)
        {
            // Example: straight points (0 beats, 0.0) and (4 beats, 1.0). At beat 1, t = 0.25 and
            // the value is 0.25 before clamping.
            List<AutomationPoint> points = lane.Points;
            if (points.Count == 0)
                return Math.Clamp(float.IsNaN(parameterValue) ? desc.Default : parameterValue, desc.Min, desc.Max);
            if (beats < points[0].Beats)
                return Math.Clamp(points[0].Value, desc.Min, desc.Max);
            // At or after the last point, the last value holds, so a sample exactly on the last
            // beat returns that point.
            if (beats >= points[points.Count - 1].Beats)
                return Math.Clamp(points[points.Count - 1].Value, desc.Min, desc.Max);
            for (int i = 0; i < points.Count - 1; i++)
            {
                AutomationPoint from = points[i];
                AutomationPoint next = points[i + 1];
                if (beats >= from.Beats && beats < next.Beats)
                {
                    double span = next.Beats - from.Beats;
                    // When two points share a beat, span is zero, so t is set to 1 instead of
                    // dividing by zero.
                    double t = span <= 0 ? 1 : (beats - from.Beats) / span;
                    float value = AutomationCurve.IsStraight(from)
                        ? (float)(from.Value + (next.Value - from.Value) * t)
                        : AutomationCurve.Between(from, next, (float)t);
                    return Math.Clamp(value, desc.Min, desc.Max);
                }
            }
            // Returns the last point's value when no pair of neighbouring points brackets the
            // beat.
            return Math.Clamp(points[points.Count - 1].Value, desc.Min, desc.Max);
        }

        /// <summary>
        /// Wheel over the body: Ctrl zooms the rows, Shift scrolls vertically, plain wheel
        /// zooms the timeline around the cursor.
        /// </summary>
        private void HandleScroll(ScrollEventArgs args)
        {
            // One wheel notch is 120 delta units. A positive delta gives negative notches, which
            // zooms out (width divided by 1.15) or scrolls down.
            float notches = -args.ScrollWheelDelta / 120f;
            if (notches == 0) return;
            if (IsCtrlDown())
            {
                ZoomAtY(notches, args.GlobalMousePosition.Y);
                return;
            }
            if (IsShiftDown())
            {
                ScrollY(notches);
                return;
            }
            ZoomAt(notches, args.GlobalMousePosition.X);
        }

        /// <summary>Wheel over the gutter: Ctrl zooms the rows, otherwise it scrolls vertically.</summary>
        private void HandleGutterScroll(ScrollEventArgs args)
        {
            float notches = -args.ScrollWheelDelta / 120f;
            if (notches == 0) return;
            if (IsCtrlDown())
            {
                ZoomAtY(notches, args.GlobalMousePosition.Y);
                return;
            }
            ScrollY(notches);
        }

        private void ZoomAt(float notches, float screenX)
        {
            // anchorBars is the bar position under the cursor. Example: pan 200, relX 100, width
            // 50 gives 6 bars. One notch makes the width 57.5 and the pan 6 × 57.5 − 100 = 245.
            float relX = Clamp(screenX - bodyPanel.GetActualXnaPosition().X, 0f, bodyWidth);
            float anchorBars = (panPx + relX) / barWidth;
            SetBarWidth(barWidth * (float)Math.Pow(1.15f, notches), anchorBars, relX);
        }

        /// <summary>Sets the bar width, keeping the given world position under the given screen offset.</summary>
        private void SetBarWidth(float newBarWidth, float anchorWorldBars, float anchorRelX)
        {
            // The width is kept between 10 and MaxBarWidth. Clamping the pan afterwards can shift
            // the anchor at the ends of the timeline.
            barWidth = Clamp(newBarWidth, 10f, MaxBarWidth);
            panPx = Clamp(anchorWorldBars * barWidth - anchorRelX, 0f, MaxPan());
            viewDirty = true;
            curvesDirty = true;
        }

        private void ZoomAtY(float notches, float screenY)
        {
            float relY = Clamp(screenY - bodyPanel.GetActualXnaPosition().Y, 0f, viewportHeight);
            float anchorY = panY + relY;
            SetRowZoom(rowZoom * (float)Math.Pow(1.15f, notches), anchorY, relY);
        }

        /// <summary>Sets the row zoom, rebuilds the row layout and keeps the anchor row under the cursor.</summary>
        private void SetRowZoom(float newZoom, float anchorContentY, float anchorRelY)
        {
            rowZoom = Clamp(newZoom, 1f, 4f);
            BuildRowLayout();
            // The total height is read from the row layout just rebuilt, at the entry after the
            // last channel, so BuildRowLayout must run first.
            timelineHeight = rowTop[model.ChannelCount];
            // The vertical pan is clamped only after the new height is set.
            panY = Clamp(anchorContentY - anchorRelY, 0f, MaxPanY());
            viewDirty = true;
            curvesDirty = true;
        }

        private void ScrollY(float notches)
        {
            // One notch scrolls by one row height.
            panY = Clamp(panY - notches * rowHeight, 0f, MaxPanY());
            viewDirty = true;
        }

        /// <summary>
        /// Opens the zoom slider under the horizontal or vertical zoom button; pressing the
        /// same button again closes it, the other button swaps it.
        /// </summary>
        private void ToggleZoomPopover(bool vertical)
        {
            if (zoomPopover != null)
            {
                bool sameAxis = zoomPopoverVertical == vertical;
                zoomPopover.Kill();
                // Pressing the button of the open axis only closes the popover. The other button
                // closes it and opens a new one for its own axis.
                if (sameAxis) return;
            }
            zoomPopoverVertical = vertical;
            FilledRectangleElement anchor = vertical ? verticalZoomButton : horizontalZoomButton;
            var popover = new PopoverElement(new TVVector(190f, 40f), anchor);
            TVVector at = anchor.GetActualPosition();
            popover.Set<PositionTrait>(new TVVector(at.X, at.Y + anchor.GetSize().Y + 4f));
            // The popover and slider fields are cleared when the popover closes, so the null check
            // above sees it as gone.
            popover.OnClosed = () =>
            {
                zoomPopover = null;
                zoomPopoverSlider = null;
            };
            window.AddChild(popover, "zoom-popover");
            zoomPopover = popover;

            var slider = new SliderElement { TrackThickness = 4, ThumbDiameter = 14 };
            slider.ElementTrait<PositionTrait>().Set(new TVVector(15f, 11f));
            slider.ElementTrait<SizeTrait>().Set(new TVVector(160f, 18f));
            // The vertical slider maps zoom 1–4 onto 0–1. The horizontal one is logarithmic and
            // inverts width = 10 × 400^value, so width 10 gives 0 and width 4000 gives 1.
            slider.Value = vertical
                ? (rowZoom - 1f) / 3f
                : (float)(Math.Log(barWidth / 10f) / Math.Log(400));
            slider.OnValueChanged = vertical
                ? new Action<float>(HandleVerticalZoomPopoverSlider)
                : new Action<float>(HandleHorizontalZoomPopoverSlider);
            popover.AddChild(slider, "slider");
            zoomPopoverSlider = slider;
            TooltipElement.Attach(slider, vertical ? "Vertical zoom — row height" : "Horizontal zoom");
        }

        private void HandleHorizontalZoomPopoverSlider(float value)
        {
            // The slider zooms around the middle of the body, not around the cursor. A value of
            // 0.5 gives 200 pixels per bar.
            float relX = bodyWidth / 2f;
            float anchorBars = (panPx + relX) / barWidth;
            float newBarWidth = 10f * (float)Math.Pow(400, value);
            SetBarWidth(newBarWidth, anchorBars, relX);
        }

        private void HandleVerticalZoomPopoverSlider(float value)
        {
            float relY = viewportHeight / 2f;
            float anchorY = panY + relY;
            // A value of 0.5 gives a row zoom of 2.5, anchored at the middle of the viewport.
            float newZoom = 1f + value * 3f;
            SetRowZoom(newZoom, anchorY, relY);
        }
    }
}
