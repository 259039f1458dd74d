/*
 * Keeps automation lane strips in step with the song model and turns pointer gestures on them into
 * undoable point edits, plus copy, cut and paste of point shapes through a shared clipboard.
 * RebindLaneBands rebuilds every band's dots, curves, ghosts and trick controls from the model,
 * and the edit paths call it after changing points or selections. A press picks one gesture (trick
 * trail, marquee, curve bow, point drag or pencil), and the held and release handlers carry on
 * whichever gesture the press set, through the drag and marquee fields they share. Pastes land at
 * the beat last noted by NoteLanePointedAt, and the static clipboard is loaded from storage on its
 * first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using GustUI;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using GustUI.Elements;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selbevex.Core;
using Selbevex.Audio;
using Selbevex.Services;

namespace RalriTor
{
    public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
    {
        /// <summary>
        /// Rebuilds the display of every trick band and automation band from the current song; bw
        /// and pan are the bar width and pan offset in pixels used for every beat-to-x conversion.
        /// </summary>
        private void RebindLaneBands(float bw, float pan)
        {
            // Trick bands whose lane can't be found are skipped and left as they were.
            foreach (TfxBandView tfxBand in tfxBands)
            {
                TfxLane tfxLane = TfxLaneOf(tfxBand);
                if (tfxLane != null) RebindTfxBand(tfxBand, tfxLane, TfxLaneColor(tfxLane.Placement));
            }
            foreach (LaneBandView band in laneBands)
            {
                // Channel and lane are looked up by id on each rebind, so a band whose channel or
                // lane no longer exists gets null here.
                Channel channel = model.Song?.Channels.Find((Channel c) => c.Id == band.ChannelId);
                AutomationLane lane = channel?.AutomationLanes.Find((AutomationLane l) => l.Id == band.LaneId);

                // The canvas curve is cleared before the null check, so a band with no lane ends
                // up with no curve and no visible dots or handles.
                band.Curve.Points.Clear();
                if (lane == null)
                {
                    foreach (FilledRectangleElement dot in band.Dots.Concat(band.Handles)) DeactivateLaneDot(dot);
                    continue;
                }

                // The drawable height is the row height minus 4 and content starts at y = 2; the
                // hit tests and marquee selection add the same 2 back, and the press and drag
                // handlers subtract it.
                float h = LaneRowHeightOf(band.LaneId, band.ChannelId) - 4;
                float contentTop = 2;
                // A trick-driven lane draws only its derived curve — its manual points (kept hidden so
                // switching back restores them) would stack dots on top of the curve and fight the trail.
                bool tricksFlat = TrickModeLaneIds.Contains(lane.Id);

                while (band.Dots.Count < lane.Points.Count) CreateLaneDot(band);

                // The dot pool only grows; in trick mode no dot is placed, and the loop below
                // hides every pooled dot past the shown count. Example: 5 pooled dots and a lane
                // now holding 3 points leaves dots 3 and 4 deactivated.
                int shownPoints = tricksFlat ? 0 : lane.Points.Count;
                for (int i = 0; i < shownPoints; i++)
                {
                    AutomationPoint p = lane.Points[i];
                    float x = BeatsToPixel(p.Beats, bw, pan);
                    // ShownLaneValue maps the stored value for display; the press and drag
                    // handlers go the other way with LocalYToValue followed by StoredLaneValue.
                    float y = ValueToLocalY(ShownLaneValue(lane, p.Value), band.Desc, h) + contentTop;
                    PositionLaneDot(band.Dots[i], x, y, band.SelectedPointIndices.Contains(i));
                }
                for (int i = shownPoints; i < band.Dots.Count; i++) DeactivateLaneDot(band.Dots[i]);

                // The parameter's resting value — the curve blends toward it through untouched stretches
                // and starts there before the first point.
                float restValue = LaneParameterValue(channel, lane, band.Desc);

                // The effect curve stacks above the canvas curve so they never overprint.
                band.EffectCurve.Points.Clear();

                // Both modes draw the same two shapes through the last flag of AddCurvePoints and
                // only swap which one sits on the bright canvas curve.
                if (tricksFlat)
                {
                    // A trick lane's canvas curve is the trick trail; the effect curve keeps the other
                    // shape as a dimmer overlay.
                    AddCurvePoints(band.Curve, lane, band.Desc, h, bw, pan, contentTop, restValue, true);
                    AddCurvePoints(band.EffectCurve, lane, band.Desc, h, bw, pan, contentTop, restValue, false);
                    // The overlay is drawn at 0.3 of the band colour here, against 0.4 for the
                    // trick overlay in the other branch.
                    band.EffectCurve.LineColor = band.Color * 0.3f;

                    // The ghost markers are created lazily here and stay hidden while the lane is
                    // trick-driven.
                    if (band.StartGhost == null) band.StartGhost = CreateLaneGhost(band, "ghost-start");
                    if (band.EndGhost == null) band.EndGhost = CreateLaneGhost(band, "ghost-end");
                    DeactivateLaneDot(band.StartGhost); DeactivateLaneDot(band.EndGhost);
                }
                else
                {
                    // The canvas curve plays the real value between the points; a lane with trick
                    // regions shows their shape quietly above it.
                    AddCurvePoints(band.Curve, lane, band.Desc, h, bw, pan, contentTop, restValue, false);
                    if (lane.TrickRegions.Count > 0)
                    {
                        AddCurvePoints(band.EffectCurve, lane, band.Desc, h, bw, pan, contentTop, restValue, true);
                        band.EffectCurve.LineColor = band.Color * 0.4f;
                    }
                    // Ghost markers are positioned only outside trick mode and take the rest value
                    // computed above.
                    PositionLaneGhosts(band, lane, restValue, h, bw, pan);
                }

                // Segment handles and trick clips are rebound in both modes, each told whether
                // tricks are in charge.
                PositionSegmentHandles(band, lane, h, tricksFlat);
                RebindTrickClips(band, lane, tricksFlat, bw, pan);
                if (band.TrickButton != null)
                {
                    // The trick toggle shows the solo fill and icon colour while the lane is
                    // trick-driven, the toggle-off look otherwise.
                    band.TrickButton.ElementTrait<BackgroundFillTrait>().Set(tricksFlat ? soloOnFill : toggleOffFill);
                    band.TrickText?.ElementTrait<ForegroundColorTrait>().Set(tricksFlat ? onIconText : toggleOffText);
                }
            }
        }

        /// <summary>The nearest point (in pixels) to a point on the strip, or -1.</summary>
        private int NearestPointIndex(AutomationLane lane, float localX, float localY, PortDescriptor desc, float h)
        {
            // Only points within 8 pixels can win; -1 means nothing was in reach.
            int best = -1;
            float bestDist = 8f;
            for (int i = 0; i < lane.Points.Count; i++)
            {
                // Reads the barWidth and panPx fields rather than parameters, so hits line up with
                // the dots as drawn only when the last rebind used those same values.
                float x = BeatsToPixel(lane.Points[i].Beats, barWidth, panPx);
                float y = ValueToLocalY(ShownLaneValue(lane, lane.Points[i].Value), desc, h) + 2;
                // The larger of the x and y offsets is the distance, so each dot's hit area is a
                // square 16 pixels across. Example: offsets 5 and 7 give 7, a hit; offsets 9 and 1
                // give 9, a miss.
                float d = Math.Max(Math.Abs(x - localX), Math.Abs(y - localY));
                // With <=, a later point at the same distance replaces an earlier one, so among
                // overlapping dots the last in the list is picked.
                if (d <= bestDist) { bestDist = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Press on an automation strip; the first branch that applies decides the gesture, and the
        /// fields set here tell the held and release handlers what to continue.
        /// </summary>
        private void HandleLaneStripPress(LaneBandView band, ClickEventArgs args)
        {
            // Without edit history nothing on the strip reacts, trick presses included.
            if (editHistory == null) return;
            // A trick-driven lane keeps no manual points — pressing its strip traces the trick-input trail.
            if (TrickModeLaneIds.Contains(band.LaneId)) { HandleTrickPress(band, args); return; }

            Channel channel = model.Song?.Channels.Find(c => c.Id == band.ChannelId);
            AutomationLane lane = channel?.AutomationLanes.Find(l => l.Id == band.LaneId);
            if (channel == null || lane == null) return;

            Vector2 stripXna = band.Strip.GetActualXnaPosition();
            // Converts the mouse to strip-local pixels, the same space the dots are positioned in.
            float px = args.MouseState.X - stripXna.X;
            float py = args.MouseState.Y - stripXna.Y;
            float h = LaneRowHeightOf(band.LaneId, band.ChannelId) - 4;

            // Shift-press on a point toggles it in the selection; elsewhere it starts a marquee selection.
            if (IsShiftDown())
            {
                int onPoint = NearestPointIndex(lane, px, py, band.Desc, h);
                if (onPoint >= 0)
                {
                    // Remove returns false when the index wasn't selected, and Add then selects
                    // it, giving a toggle.
                    if (!band.SelectedPointIndices.Remove(onPoint)) band.SelectedPointIndices.Add(onPoint);
                    RebindLaneBands(barWidth, panPx);
                    StatusBar.ShowTransient(band.SelectedPointIndices.Count + " point"
                        + (band.SelectedPointIndices.Count == 1 ? "" : "s") + " selected — Delete to remove");
                    return;
                }
                // The marquee corner is stored in local pixels and starts as a zero-size rectangle
                // until the pointer moves.
                laneMarqueeActive = true;
                laneMarqueeBand = band;
                laneMarqueeStartLocal = new Vector2(px, py);
                NoteLanePointedAt(band, Math.Max(0, PixelToBeats(px, barWidth, panPx)));
                UpdateMarqueeRect(band, laneMarqueeStartLocal, laneMarqueeStartLocal);
                // Capturing the pointer keeps held and release events coming to this strip after
                // the pointer leaves it.
                band.Strip.CapturePointer();
                return;
            }

            // The bow drag is tried only when no point is in reach, so points take priority over
            // segment sweet spots.
            int i2 = NearestPointIndex(lane, px, py, band.Desc, h);
            // A press on a segment's ease sweet spot pulls the bow instead of drawing.
            if (i2 < 0 && TryStartCurveDrag(band, lane, px, py, h)) return;
            // A plain press drops any selection on this band.
            band.SelectedPointIndices.Clear();
            NoteLanePointedAt(band, Math.Max(0, PixelToBeats(px, barWidth, panPx)));
            if (i2 >= 0)
            {
                dragLaneBand = band;
                dragPointIndex = i2;
            }
            else
            {
                // Pencil: a click on empty canvas makes a point, which the drag then moves.
                double beats = Math.Max(0, PixelToBeats(px, barWidth, panPx));
                // The 2-pixel content offset is removed before converting y back to a value.
                float value = StoredLaneValue(lane, LocalYToValue(py - 2, band.Desc, h));
                var before = ClonePoints(lane.Points);
                var after = ClonePoints(lane.Points);
                var added = new AutomationPoint { Beats = beats, Value = value };
                after.Add(added);
                // Sorting keeps points in beat order, and IndexOf then finds the new point by
                // reference. Example: points at beats 0 and 4, a click at beat 2 gives 0, 2, 4 and
                // dragPointIndex 1.
                after.Sort((a, b) => a.Beats.CompareTo(b.Beats));
                // The new point is recorded as an undoable edit before the drag starts moving it.
                editHistory.Do(new SetAutomationLanePointsEdit(band.ChannelId, band.LaneId, before, after));
                dragLaneBand = band;
                dragPointIndex = after.IndexOf(added);
            }
            band.Strip.CapturePointer();
        }

        /// <summary>
        /// Held events follow the same priority the press set up: trick trail, marquee, curve drag,
        /// then point drag.
        /// </summary>
        private void HandleLaneStripHeld(LaneBandView band, ClickEventArgs args)
        {
            if (trickDragBand == band) { HandleTrickHeld(band, args); return; }
            Vector2 stripXna = band.Strip.GetActualXnaPosition();
            float px = args.MouseState.X - stripXna.X;
            float py = args.MouseState.Y - stripXna.Y;

            if (laneMarqueeActive && laneMarqueeBand == band)
            {
                UpdateMarqueeRect(band, laneMarqueeStartLocal, new Vector2(px, py));
                return;
            }
            if (ContinueCurveDrag(band, py)) return;

            if (dragLaneBand != band || dragPointIndex < 0 || editHistory == null) return;
            Channel channel = model.Song?.Channels.Find(c => c.Id == band.ChannelId);
            AutomationLane lane = channel?.AutomationLanes.Find(l => l.Id == band.LaneId);
            // If the lane disappeared or lost points during the drag, the drag is dropped instead
            // of indexing past the end.
            if (lane == null || dragPointIndex >= lane.Points.Count) { dragLaneBand = null; dragPointIndex = -1; return; }

            float h = LaneRowHeightOf(band.LaneId, band.ChannelId) - 4;
            double beats = Math.Max(0, PixelToBeats(px, barWidth, panPx));
            float value = StoredLaneValue(lane, LocalYToValue(py - 2, band.Desc, h));

            var before = ClonePoints(lane.Points);
            var after = ClonePoints(lane.Points);
            // Each move records a full before and after point list; no sort happens here, so the
            // dragged point keeps its index even when it passes a neighbour and may sit out of
            // beat order until release.
            var moved = AutomationCurve.Copy(after[dragPointIndex], beats);
            moved.Value = value;
            after[dragPointIndex] = moved;
            editHistory.Do(new SetAutomationLanePointsEdit(band.ChannelId, band.LaneId, before, after));
        }

        /// <summary>
        /// Release ends the gesture in the same priority as press and held.
        /// </summary>
        private void HandleLaneStripRelease(LaneBandView band, ClickEventArgs args)
        {
            if (trickDragBand == band) { HandleTrickRelease(band); return; }
            if (laneMarqueeActive && laneMarqueeBand == band)
            {
                // FinishMarqueeSelect reads the rectangle's position and size back, so it has to
                // run before HideMarqueeRect zeroes the size.
                FinishMarqueeSelect(band);
                laneMarqueeActive = false;
                laneMarqueeBand = null;
                HideMarqueeRect(band);
                return;
            }
            if (FinishCurveDrag(band)) return;

            if (dragLaneBand == band && dragPointIndex >= 0 && editHistory != null)
            {
                Channel channel = model.Song?.Channels.Find(c => c.Id == band.ChannelId);
                AutomationLane lane = channel?.AutomationLanes.Find(l => l.Id == band.LaneId);
                if (lane != null && dragPointIndex < lane.Points.Count)
                {
                    var before = ClonePoints(lane.Points);
                    var after = ClonePoints(lane.Points);
                    // Puts back in beat order any points the drag moved past their neighbours, as
                    // one more recorded edit.
                    after.Sort((a, b) => a.Beats.CompareTo(b.Beats));
                    editHistory.Do(new SetAutomationLanePointsEdit(band.ChannelId, band.LaneId, before, after));
                }
            }
            // Reached on every release that isn't trick, marquee or curve, even without a drag;
            // resetting the drag fields stops later held events on this band from moving anything.
            editHistory?.BreakCoalescing();
            dragLaneBand = null;
            dragPointIndex = -1;
        }

        private void HandleLaneStripRightClick(LaneBandView band, ClickEventArgs args)
        {
            if (editHistory == null) return;
            if (TrickModeLaneIds.Contains(band.LaneId) && HandleTrickRightClick(band, args)) return;

            Channel channel = model.Song?.Channels.Find(c => c.Id == band.ChannelId);
            AutomationLane lane = channel?.AutomationLanes.Find(l => l.Id == band.LaneId);
            // Lanes with one point or none ignore right-click entirely, so a single point can't be
            // deleted this way and no menu opens.
            if (channel == null || lane == null || lane.Points.Count <= 1) return;

            Vector2 stripXna = band.Strip.GetActualXnaPosition();
            float px = args.MouseState.X - stripXna.X;
            float py = args.MouseState.Y - stripXna.Y;
            int m = NearestPointIndex(lane, px, py, band.Desc, LaneRowHeightOf(band.LaneId, band.ChannelId) - 4);
            // Off a point, a segment menu is tried first and the general lane menu only if that
            // doesn't open.
            if (m < 0 && TryOpenSegmentMenu(band, lane, px, py, args.GlobalMousePosition.AsXna)) return;
            if (m < 0)
            {
                // The right-click menu carries paste: it lands where you pointed.
                NoteLanePointedAt(band, Math.Max(0, PixelToBeats(px, barWidth, panPx)));
                OpenLaneMenu(band, args.GlobalMousePosition.AsXna);
                return;
            }

            var before = ClonePoints(lane.Points);
            var after = ClonePoints(lane.Points);
            // Deletes the point under the pointer; the selection is cleared because indices after
            // it shift down by one.
            after.RemoveAt(m);
            editHistory.Do(new SetAutomationLanePointsEdit(band.ChannelId, band.LaneId, before, after));
            editHistory.BreakCoalescing();
            band.SelectedPointIndices.Clear();
        }

        /// <summary>Sizes the marquee ghost rect from two local-pixel corners (normalized min/max).</summary>
        private void UpdateMarqueeRect(LaneBandView band, Vector2 a, Vector2 b)
        {
            // The smaller coordinates become the position. Example: corners (50,10) and (20,30)
            // give position (20,10) and size (30,20).
            float x = Math.Min(a.X, b.X);
            float y = Math.Min(a.Y, b.Y);
            band.MarqueeRect.ElementTrait<PositionTrait>().Set(new TVVector(x, y));
            band.MarqueeRect.ElementTrait<SizeTrait>().Set(new TVVector(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y)));
        }

        private static void HideMarqueeRect(LaneBandView band)
        {
            // A zero size hides the rectangle; its position is left as it was.
            band.MarqueeRect.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
        }

        private void FinishMarqueeSelect(LaneBandView band)
        {
            Channel channel = model.Song?.Channels.Find(c => c.Id == band.ChannelId);
            AutomationLane lane = channel?.AutomationLanes.Find(l => l.Id == band.LaneId);
            // The marquee replaces the selection rather than adding to it, and clears it even when
            // the lane is gone.
            band.SelectedPointIndices.Clear();
            if (lane == null) return;

            TVVector a = band.MarqueeRect.ElementTrait<PositionTrait>().Value();
            TVVector size = band.MarqueeRect.ElementTrait<SizeTrait>().Value();
            float h = LaneRowHeightOf(band.LaneId, band.ChannelId) - 4;
            for (int i = 0; i < lane.Points.Count; i++)
            {
                float x = BeatsToPixel(lane.Points[i].Beats, barWidth, panPx);
                float y = ValueToLocalY(ShownLaneValue(lane, lane.Points[i].Value), band.Desc, h) + 2;
                // Bounds are inclusive, so a dot exactly on the rectangle's edge is selected; y
                // uses the same +2 offset as drawing.
                if (x >= a.X && x <= a.X + size.X && y >= a.Y && y <= a.Y + size.Y) band.SelectedPointIndices.Add(i);
            }
            RebindLaneBands(barWidth, panPx);
            if (band.SelectedPointIndices.Count > 0)
                StatusBar.ShowTransient(band.SelectedPointIndices.Count + " point"
                    + (band.SelectedPointIndices.Count == 1 ? "" : "s") + " selected — Delete to remove");
        }

        // ---- Edit-menu seams for lane points ------------------------------
        // Cut/Copy/Paste see whatever's focused: selected points first, then selected blocks; paste
        // goes to the last lane when that's where the last copy came from.
        private void CopyBlocksOrAutomation() { if (!CopyLaneSelection()) CopySelection(); }
        /// <summary>
        /// Selected points take precedence; blocks are cut only when no lane selection could be
        /// copied.
        /// </summary>
        private void CutBlocksOrAutomation() { if (!CutLaneSelection()) CutSelection(false); }
        /// <summary>
        /// Lane paste is tried only when the last copy was automation, and block paste runs
        /// whenever it isn't or it fails.
        /// </summary>
        private void PasteBlocksOrAutomation() { if (!lastCopyWasAutomation || !PasteIntoLastLane()) PasteAtSelection(false); }

        // ---- Automation: copy/cut/paste shapes onto lanes ------------------

        /// <summary>Loads the persisted automation clipboard once per session — copies survive
        /// shutdowns.</summary>
        private static void EnsureAutomationClipboardLoaded()
        {
            // The flag is static and set before loading, so the stored clipboard is read at most
            // once per process, shared by every view.
            if (automationClipboardLoaded) return;
            automationClipboardLoaded = true;
            var persisted = RalriTor.Data.AutomationClipboardLibrary.Load();
            // An empty stored clipboard leaves the in-memory one unchanged.
            if (persisted.Count > 0) automationClipboard.Load(persisted);
        }

        private static void PersistAutomationClipboard()
        {
            // Writes the whole clipboard as produced by ToPersist.
            RalriTor.Data.AutomationClipboardLibrary.Save(automationClipboard.ToPersist());
        }

        /// <summary>Remembers where the pencil last pointed — paste lands at that spot.</summary>
        private void NoteLanePointedAt(LaneBandView band, double beats)
        {
            // Both band and beat are remembered; Math.Round rounds halves to even, so 2.6 becomes
            // 3 but 2.5 becomes 2.
            lastLaneBand = band;
            // The spot snaps to a whole beat; Shift keeps fractions.
            lastLaneBeats = IsShiftDown() ? beats : Math.Round(beats);
        }

        /// <summary>
        /// Returns the first band in list order with a selection, so copy and cut act on one band
        /// even if several have selected points.
        /// </summary>
        private LaneBandView BandWithLaneSelection()
        {
            foreach (LaneBandView band in laneBands)
                if (band.SelectedPointIndices.Count > 0) return band;
            return null;
        }

        private AutomationLane LaneOf(LaneBandView band)
        {
            // Yields null when either the channel or the lane can no longer be found.
            Channel channel = model.Song?.Channels.Find(c => c.Id == band.ChannelId);
            return channel?.AutomationLanes.Find(l => l.Id == band.LaneId);
        }

        /// <summary>⌘C with selected points: copies them, with the lane's range and name, into the
        /// automation clipboard.</summary>
        private bool CopyLaneSelection()
        {
            LaneBandView band = BandWithLaneSelection();
            AutomationLane lane = band == null ? null : LaneOf(band);
            // Returning false with nothing selected lets the caller fall back to copying blocks.
            if (lane == null) return false;
            EnsureAutomationClipboardLoaded();
            // The lane's min, max and name travel with the points so a paste elsewhere can rescale
            // and label them.
            Selbevex.Core.AutomationSnippet snippet = Selbevex.Core.AutomationRegion.CopySelected(
                lane, band.SelectedPointIndices, band.Desc.Min, band.Desc.Max, band.Desc.Name);
            if (snippet == null) return false;
            automationClipboard.Push(snippet);
            // Steers the next plain paste toward lanes instead of blocks.
            lastCopyWasAutomation = true;
            StatusBar.ShowTransient("Copied automation: " + snippet.Name);
            return true;
        }

        private bool CutLaneSelection()
        {
            // Points are deleted only after a copy succeeded.
            if (!CopyLaneSelection()) return false;
            DeleteSelectedAutomationPoints();
            StatusBar.ShowTransient("Cut automation to the clipboard");
            return true;
        }

        /// <summary>Pasting a shape rescales it to the pasting lane's range; trick regions ride along
        /// as their own edit.</summary>
        private bool PasteIntoLane(LaneBandView band, double atBeats)
        {
            EnsureAutomationClipboardLoaded();
            Selbevex.Core.AutomationSnippet snippet = automationClipboard.Active;
            AutomationLane lane = band == null ? null : LaneOf(band);
            // Fails without an active snippet, a resolvable lane or edit history, and the caller
            // then falls back to block paste.
            if (snippet == null || lane == null || editHistory == null) return false;

            var before = ClonePoints(lane.Points);
            // Paste returns the lane's full new point list, fitted to the destination range.
            var after = Selbevex.Core.AutomationRegion.Paste(lane, snippet, atBeats, band.Desc.Min, band.Desc.Max);
            editHistory.Do(new SetAutomationLanePointsEdit(band.ChannelId, band.LaneId, before, after));
            // The trick edit also runs when only the lane has trick regions, leaving PasteTricks
            // to decide the result.
            if (snippet.TrickRegions.Count > 0 || lane.TrickRegions.Count > 0)
            {
                // The old trick regions are copied into a new list before PasteTricks runs, to
                // serve as the undo state.
                var beforeTricks = new System.Collections.Generic.List<TrickRegion>(lane.TrickRegions);
                var afterTricks = Selbevex.Core.AutomationRegion.PasteTricks(lane, snippet, atBeats);
                editHistory.Do(new SetAutomationLaneTrickRegionsEdit(band.ChannelId, band.LaneId, beforeTricks, afterTricks));
            }
            editHistory.BreakCoalescing();
            // Selection is cleared because the point indices no longer match.
            band.SelectedPointIndices.Clear();
            RebindLaneBands(barWidth, panPx);

            // A difference above 1e-6 at either end counts as rescaled. Example: a shape copied
            // from a 0 to 1 lane pasted onto a -1 to 1 lane reports the rescale.
            bool rescaled = Math.Abs(snippet.SourceMin - band.Desc.Min) > 1e-6f
                         || Math.Abs(snippet.SourceMax - band.Desc.Max) > 1e-6f;
            StatusBar.ShowTransient("Pasted " + snippet.Name + (rescaled ? " — rescaled to " + band.Desc.Name : ""));
            return true;
        }

        /// <summary>⌘V follows the last lane copy onto the last lane the pencil pointed at.</summary>
        private bool PasteIntoLastLane()
        {
            // The remembered band may have been dropped from laneBands since it was noted, so it
            // is used only if still listed.
            if (lastLaneBand == null || !laneBands.Contains(lastLaneBand)) return false;
            return PasteIntoLane(lastLaneBand, lastLaneBeats);
        }

        private void OpenLaneMenu(LaneBandView band, Vector2 screenPos)
        {
            EnsureAutomationClipboardLoaded();
            // Any open lane menu is killed first, so only one exists at a time.
            laneMenu?.Kill();
            // Items are built with lastLaneBeats, which the right-click handler has just set, so
            // Paste lands where the menu was opened.
            laneMenu = new FruitPopupMenu(LaneMenuItems(band, lastLaneBeats), 300);
            laneMenu.ElementTrait<PositionTrait>().Set(new TVVector(screenPos.X, screenPos.Y));
            StaticResources.RootWindow.AddChild(laneMenu, "lane-menu");
        }

        /// <summary>The lane menu: Copy / Cut / Delete the selected points, shaping for the selected
        /// segments, a Paste item for each remembered copy, then Keep and Clear for them.</summary>
        private List<MenuItemModel> LaneMenuItems(LaneBandView band, double atBeats)
        {
            bool hasSelection = band.SelectedPointIndices.Count > 0;
            Selbevex.Core.AutomationSnippet grabBag = automationClipboard.Active;
            // makeSpace counts unkept slots. Example: 6 slots with 2 kept gives "Clear the 4
            // unkept copies".
            int makeSpace = automationClipboard.Slots.Count - automationClipboard.LockedCount;

            var items = new List<MenuItemModel>
            {
                new MenuItemModel { Text = "Copy the selected points", Icon = UIFont.Icon(UIFont.Symbol.Copy), Enabled = hasSelection, Shortcut = new InputManager.KeyboardShortcut(Keys.C, InputManager.KeyboardModifiers.Control), Action = _ => CopyLaneSelection() },
                new MenuItemModel { Text = "Cut the selected points", Icon = UIFont.Icon(UIFont.Symbol.Cut), Enabled = hasSelection, Shortcut = new InputManager.KeyboardShortcut(Keys.X, InputManager.KeyboardModifiers.Control), Action = _ => CutLaneSelection() },
                new MenuItemModel { Text = "Delete the selected points", Icon = UIFont.Icon(UIFont.Symbol.Delete), Enabled = hasSelection, Action = _ => DeleteSelectedAutomationPoints() }
            };

            // Shapes the segments that start at a selected point.
            {
                AutomationLane shapeLane2 = LaneOf(band);
                if (shapeLane2 != null)
                {
                    // A segment runs from a selected point to the next one, so a selected last
                    // point starts none. Example: 4 points with 1 and 3 selected gives segment 1
                    // only.
                    var shapeSegments = band.SelectedPointIndices.Where(i => i + 1 < shapeLane2.Points.Count).ToList();
                    items.Add(new MenuItemModel { Text = "Shape the selected segments", Enabled = shapeSegments.Count > 0,
                        SubItems = SegmentShapeItems(band, shapeLane2, shapeSegments) });
                }
            }
            // Blank-text items mark the breaks between the menu's groups.
            items.Add(new MenuItemModel { Text = "" });

            // At most the first ten slots get a Paste item.
            for (int slot = 0; slot < automationClipboard.Slots.Count && slot < 10; slot++)
            {
                // The loop variable is copied because lambdas capture variables, not values;
                // without the copy every item would see the final slot number.
                int slotIndex = slot;
                Selbevex.Core.AutomationSnippet snippet = automationClipboard.Slots[slot];
                // The Ctrl+V shortcut is shown only on the active slot; choosing any item makes
                // that slot active and marks the last copy as automation, so a later plain paste
                // repeats it.
                items.Add(new MenuItemModel
                {
                    Text = "Paste " + snippet.Name + (snippet.Locked ? " (kept)" : "") + " here",
                    Icon = UIFont.Icon(UIFont.Symbol.Paste),
                    Shortcut = slot == automationClipboard.ActiveIndex ? new InputManager.KeyboardShortcut(Keys.V, InputManager.KeyboardModifiers.Control) : null,
                    Action = _ => { automationClipboard.SetActive(slotIndex); lastCopyWasAutomation = true; PasteIntoLane(band, atBeats); }
                });
            }
            if (automationClipboard.IsEmpty)
                items.Add(new MenuItemModel { Text = "Nothing copied yet", Enabled = false });

            items.Add(new MenuItemModel { Text = "" });
            // The keep item follows the active snippet and is disabled when there isn't one.
            items.AddRange(new[]
            {
                new MenuItemModel { Text = grabBag == null ? "Keep this copy" : (grabBag.Locked ? "Stop keeping " : "Keep ") + grabBag.Name, Icon = UIFont.Icon(grabBag != null && grabBag.Locked ? UIFont.Symbol.UnPin : UIFont.Symbol.Pin), Enabled = grabBag != null, Action = _ => ToggleActiveSnippetLock() },
                new MenuItemModel { Text = makeSpace == 0 ? "No unkept copies to clear" : "Clear the " + makeSpace + " unkept copies", Icon = UIFont.Icon(UIFont.Symbol.Delete), Enabled = makeSpace > 0, Action = _ => ClearUnlockedSnippets() }
            });
            return items;
        }

        private bool ToggleActiveSnippetLock()
        {
            EnsureAutomationClipboardLoaded();
            // Only an actual lock change is saved; a failed toggle returns false with no status
            // message.
            if (!automationClipboard.ToggleLock(automationClipboard.ActiveIndex)) return false;
            PersistAutomationClipboard();
            Selbevex.Core.AutomationSnippet snippet = automationClipboard.Active;
            StatusBar.ShowTransient(snippet != null && snippet.Locked
                ? "Keeping " + snippet.Name + " — it will be here in every song"
                : "No longer keeping that copy");
            return true;
        }

        private bool ClearUnlockedSnippets()
        {
            EnsureAutomationClipboardLoaded();
            // ClearUnlocked reports how many were removed; zero returns false and shows nothing.
            int cleared = automationClipboard.ClearUnlocked();
            if (cleared == 0) return false;
            StatusBar.ShowTransient("Cleared " + cleared + (cleared == 1 ? " unkept automation copy" : " unkept automation copies"));
            return true;
        }
    }
}
