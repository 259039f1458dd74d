using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selbevex.Core;
using GustUI.Elements;
using GustUI.Managers;
using GustUI.Models;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor
{
    /// <summary>
    /// The marker lane and the named sections that live in it: the strip under the bar numbers where
    /// "intro", "verse" and "drop" go, stored in the song. The chips and their strips are pooled and
    /// placed again by RebindMarkers.
    ///
    /// Sections share the lane: a section has a start and an end, its name in a chip at its start and a
    /// strip running across it, and looping one puts the transport's loop on it.
    ///
    /// Every change of them goes through the edit history, so markers can be added, moved, renamed,
    /// recoloured and removed and come back with undo.
    /// </summary>
    public partial class SequencerView
    {
        /// <summary>
        /// Rebuild the lane. A section's strip spans its start to its end, with a stronger mark where its
        /// end is; the chip carries the name. A plain marker gets one line down the whole body at its tick.
        /// Visuals not needed for the markers on screen are hidden.
        /// </summary>
        private void RebindMarkers()
        {
            Song markerSong = MarkerSong;
            IReadOnlyList<SongMarker> songMarkers;
            if (markerSong == null)
            {
                // With no song the loop draws nothing, but the hide pass below still runs over
                // every pooled visual.
                songMarkers = (IReadOnlyList<SongMarker>)System.Array.Empty<SongMarker>();
            }
            else
            {
                songMarkers = SongMarkers.Ordered(markerSong);
            }

            // Plain marker lines run at least the viewport's height, so they reach the bottom of
            // the visible body even when the timeline content is shorter.
            float lineBottom = (float)System.Math.Max(this.timelineHeight, this.viewportHeight);
            int i = 0;
            foreach (SongMarker songMarker in songMarkers)
            {
                float startX = this.BodyXAtTick(songMarker.Tick);
                // A plain marker ends where it starts.
                float endX = !songMarker.IsSection ? startX : this.BodyXAtTick(songMarker.EndTick);
                // Keeps markers whose end lies up to 150 px left of the body and whose start is
                // not past its right edge. Only markers kept here take a pooled visual, so i
                // counts the slots in use.
                if (endX >= -150.0 && startX <= this.bodyWidth)
                {
                    SequencerView.MarkerVisual markerVisual = this.MarkerVisualAt(i++);
                    Color color = SequencerView.ArgbColour(SongMarkers.ColourFor(markerSong, songMarker));
                    // Ellipsising and measuring only happen when the name changed. The visual
                    // keeps the last name it showed.
                    if (!markerVisual.ShownName.Equals(songMarker.Name, StringComparison.Ordinal))
                    {
                        markerVisual.ShownName = songMarker.Name;
                        // 8 px of padding is kept out of the text's room. The chip is the text
                        // width plus 8, capped at the maximum. Text 40 px wide gives a 48 px chip.
                        string text = GustUI.Elements.TextElement.Ellipsise(songMarker.Name, SequencerView.MarkerLabelMaxPixels - 8f, this.fontSmall);
                        markerVisual.Label.ElementTrait<GustUI.Traits.TextTrait>().Set(new GustUI.TraitValues.TVText(text));
                        markerVisual.ShownWidth = System.Math.Min(SequencerView.MarkerLabelMaxPixels, GustUI.Elements.TextElement.Measure(text, this.fontSmall).X + 8f);
                    }

                    string markerTooltip = this.MarkerTooltip(songMarker);
                    // The tooltip is attached again only when its text changed.
                    if (!markerTooltip.Equals(markerVisual.ShownTip, StringComparison.Ordinal))
                    {
                        markerVisual.ShownTip = markerTooltip;
                        GustUI.Elements.TooltipElement.Attach((GustUI.Elements.Element)markerVisual.Chip, markerTooltip);
                        GustUI.Elements.TooltipElement.Attach((GustUI.Elements.Element)markerVisual.Band, markerTooltip);
                    }

                    float chipX = startX;
                    float chipWidth = markerVisual.ShownWidth;
                    if (songMarker.IsSection)
                    {
                        // Multiplying an XNA Color by a float scales all four channels, alpha too.
                        // The strip draws at half strength, the end mark at 0.8 and the body line
                        // at 0.35.
                        markerVisual.Band.ElementTrait<GustUI.Traits.BackgroundFillTrait>().Set(new GustUI.TraitValues.TVFillSolidColor(color * 0.5f));
                        markerVisual.Band.ElementTrait<GustUI.Traits.PositionTrait>().Set(new GustUI.TraitValues.TVVector(startX, 18f));
                        // At least 1 px wide, so a section narrower than a pixel still shows.
                        markerVisual.Band.ElementTrait<GustUI.Traits.SizeTrait>().Set(new GustUI.TraitValues.TVVector(System.Math.Max(1f, endX - startX), 16f));
                        markerVisual.EndEdge.ElementTrait<GustUI.Traits.BackgroundFillTrait>().Set(new GustUI.TraitValues.TVFillSolidColor(color * 0.8f));
                        // The end mark is 2 px wide and centred on the end tick's x.
                        markerVisual.EndEdge.ElementTrait<GustUI.Traits.PositionTrait>().Set(new GustUI.TraitValues.TVVector(endX - 1f, 18f));
                        markerVisual.EndEdge.ElementTrait<GustUI.Traits.SizeTrait>().Set(new GustUI.TraitValues.TVVector(2f, 16f));
                        // The chip stays at the left edge when the section's start is scrolled
                        // off, so the name stays readable. It never runs past the section's end.
                        chipX = System.Math.Max(startX + 2f, 0.0f);
                        // Start at -100 and end at 60 give chipX 0 and a width of at most 58. A
                        // section too narrow for any chip gives width 0.
                        chipWidth = System.Math.Max(0.0f, System.Math.Min(chipWidth, endX - chipX - 2f));
                        Hide(markerVisual.BodyLine);
                    }
                    else
                    {
                        Hide(markerVisual.Band);
                        Hide(markerVisual.EndEdge);
                        chipX = startX + 2f;
                        markerVisual.BodyLine.ElementTrait<GustUI.Traits.BackgroundFillTrait>().Set(new GustUI.TraitValues.TVFillSolidColor(color * 0.35f));
                        // The line starts at -panY and is lineBottom tall, so it is offset with
                        // the body's vertical pan.
                        markerVisual.BodyLine.ElementTrait<GustUI.Traits.PositionTrait>().Set(new GustUI.TraitValues.TVVector(startX, (float)-this.panY));
                        markerVisual.BodyLine.ElementTrait<GustUI.Traits.SizeTrait>().Set(new GustUI.TraitValues.TVVector(1f, lineBottom));
                    }

                    markerVisual.Edge.ElementTrait<GustUI.Traits.BackgroundFillTrait>().Set(new GustUI.TraitValues.TVFillSolidColor(color));
                    markerVisual.Edge.ElementTrait<GustUI.Traits.PositionTrait>().Set(new GustUI.TraitValues.TVVector(startX, 18f));
                    markerVisual.Edge.ElementTrait<GustUI.Traits.SizeTrait>().Set(new GustUI.TraitValues.TVVector(2f, 16f));
                    markerVisual.Chip.ElementTrait<GustUI.Traits.BackgroundFillTrait>().Set(new GustUI.TraitValues.TVFillSolidColor(color));
                    markerVisual.Chip.ElementTrait<GustUI.Traits.PositionTrait>().Set(new GustUI.TraitValues.TVVector(chipX, 19f));
                    markerVisual.Chip.ElementTrait<GustUI.Traits.SizeTrait>().Set(new GustUI.TraitValues.TVVector(chipWidth, 14f));
                }
            }

            // Slots from i on were not used this pass. They are hidden so markers that scrolled
            // off or were deleted leave nothing behind.
            for (int j = i; j < this.markerVisuals.Count; j++)
            {
                SequencerView.MarkerVisual unused = this.markerVisuals[j];
                Hide(unused.Band);
                Hide(unused.Edge);
                Hide(unused.EndEdge);
                Hide(unused.Chip);
                Hide(unused.BodyLine);
            }
        }

        // --------------------------------------------------------------------------- behaviour

        /// <summary>
        /// What a marker says about itself when the pointer is on it, with what a click does.
        /// </summary>
        private string MarkerTooltip(SongMarker marker)
        {
            string label = marker.IsSection ? "bars " + SequencerView.BarLabel(marker.Tick) + " to " + SequencerView.BarLabel(marker.EndTick) : "bar " + SequencerView.BarLabel(marker.Tick);
            return marker.Name + " (" + label + "). Click to go there, drag to move, double-click to rename, right-click for more";
        }

        /// <summary>A tick as a bar number, with the beat inside the bar after a colon when it is not on a bar line.</summary>
        private static string BarLabel(int tick)
        {
            // There are 192 ticks to a bar, and bars count from 0. Tick 288 with 4 beats per bar
            // gives bar 1, 96 ticks in, and beat 96 / 192 * 4 = 2, shown as "1:2".
            int bar = tick / 192;
            int within = tick % 192;
            if (within == 0)
                return bar.ToString(System.Globalization.CultureInfo.CurrentCulture);
            // Max(1, ...) guards against a zero beat count. Beat and bar are formatted in the
            // current culture, so the decimal mark follows the user's locale.
            double beat = (double)within / 192.0 * (double)System.Math.Max(1, PatternBeats.PerBar);
            return bar.ToString(System.Globalization.CultureInfo.CurrentCulture) + ":" + beat.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        }

        private static Microsoft.Xna.Framework.Color ArgbColour(uint argb)
        {
            // Only bits 16–23, 8–15 and 0–7 are read as red, green and blue. The top byte is
            // ignored and the colour is always opaque.
            return new Microsoft.Xna.Framework.Color(
                (int)((ulong)argb >> 16 & (ulong)byte.MaxValue),
                (int)((ulong)argb >> 8 & (ulong)byte.MaxValue),
                (int)((ulong)argb >> 0 & (ulong)byte.MaxValue),
                (int)byte.MaxValue);
        }

        /// <summary>Is the pointer low enough on the ruler to be in the marker lane?</summary>
        private bool InMarkerLane(float relativeY)
        {
            // Anything at or below this y counts as the marker lane.
            return (double)relativeY >= (double)SequencerView.MinLoopSeamTileWidth;
        }

        /// <summary>
        /// The marker whose chip or strip this is over, with a little extra so the pointer does not have to
        /// be dead on the one tick.
        /// </summary>
        private SongMarker MarkerUnder(float relativeX)
        {
            Song markerSong = MarkerSong;
            // A zero or negative bar width would divide by zero below.
            if (markerSong == null || (double)barWidth <= 0.0)
                return default(SongMarker);
            // The 5 px pointer allowance is turned into ticks. With barWidth 96, 5 / 96 * 192 = 10
            // ticks. It never drops below 1 tick when zoomed far in.
            int hitTolerance = System.Math.Max(1, (int)System.Math.Round((double)(5f / barWidth * 192f)));
            // RulerLabelMinSpacingPx is converted to ticks the same way and passed on to HitTest.
            int num = (int)System.Math.Round((double)(SequencerView.RulerLabelMinSpacingPx / barWidth * 192f));
            return SongMarkers.HitTest(markerSong, TickAtBodyX(relativeX), hitTolerance, num);
        }

        /// <summary>
        /// A press on the marker lane: over a marker it waits to see whether it is a click (which takes the
        /// playhead there) or a drag (which moves it, down the edit history), and a double-click renames it;
        /// on an empty part of the lane a double-click puts a marker there.
        /// </summary>
        private bool TryBeginMarkerPress(GustUI.TraitValues.ClickEventArgs args)
        {
            float x = args.RelativeMousePosition.X;
            if (!InMarkerLane(args.RelativeMousePosition.Y) || MarkerSong == null || editHistory == null)
                return false;
            SongMarker markerUnder = MarkerUnder(x);
            // A double click needs the same marker as the last press (or empty lane both times),
            // within MultiClickSeconds and within 4 px.
            bool doubled = markerClickClock.IsRunning
                && markerClickClock.Elapsed.TotalSeconds <= MultiClickSeconds
                && System.Math.Abs(x - markerClickX) <= 4f
                && markerClickId == markerUnder?.Id;
            // The clock restarts on every press, so each press is compared with the one just
            // before it.
            markerClickClock.Restart();
            markerClickX = x;
            markerClickId = markerUnder?.Id;
            if (markerUnder == null)
            {
                if (doubled)
                {
                    // Reset so a third quick click starts a new pair instead of adding another
                    // marker.
                    markerClickClock.Reset();
                    AddMarkerAt(TimeSelectionMath.SnapTick(TickAtBodyX(x), !IsShiftDown()), new int?());
                    return true;
                }
                return false;
            }
            if (doubled)
            {
                // Reset so a third quick click does not open the rename again.
                markerClickClock.Reset();
                RenameMarker(markerUnder);
                return true;
            }
            // The same 5 px allowance in ticks, with barWidth floored at 1 because this path has
            // no guard of its own.
            int edgeGrabTicks = System.Math.Max(1, (int)System.Math.Round((double)(5f / System.Math.Max(1f, barWidth) * 192f)));
            // The counter makes each drag's key distinct, so two drags of the same marker stay two
            // undo steps.
            markerGesture++;
            // Edge 1 means the press was near the section's end, so the drag resizes. Edge 0 means
            // the drag moves the marker.
            markerDrag = new SequencerView.MarkerDrag()
            {
                Id = markerUnder.Id,
                PressTick = TickAtBodyX(x),
                PressX = x,
                StartTick = markerUnder.Tick,
                StartLength = markerUnder.LengthTicks,
                Edge = SongMarkers.EdgeAt(markerUnder, TickAtBodyX(x), edgeGrabTicks) > 0 ? 1 : 0,
                Key = "marker-drag:" + markerUnder.Id.ToString() + ":" + markerGesture.ToString(CultureInfo.InvariantCulture)
            };
            ((GustUI.Elements.Element)rulerPanel).CapturePointer();
            return true;
        }

        /// <summary>Move the marker being dragged, or resize the section by its end; every step carries the drag's key, so the edit history merges the whole drag into one step.</summary>
        private void DragMarker(GustUI.TraitValues.ClickEventArgs args)
        {
            SequencerView.MarkerDrag drag = markerDrag;
            float x = args.RelativeMousePosition.X;
            // The pointer must travel 4 px before a press becomes a drag. Once Moved is set it
            // stays set for the rest of the press, even if the pointer returns.
            if (!drag.Moved && (double)System.Math.Abs(x - drag.PressX) < 4.0)
                return;
            drag.Moved = true;
            Song markerSong = MarkerSong;
            if (markerSong == null || editHistory == null)
                return;
            // The delta is measured from the press and applied to the values at the press. Each
            // step recomputes from the start, so rounding never builds up over a long drag.
            int deltaTicks = TickAtBodyX(x) - drag.PressTick;
            // This snapshot is changed in place below and passed as the second list of the edit.
            // The song's markers, snapshotted again, are passed as the first.
            List<SongMarker> old = SongMarkers.Snapshot(markerSong);
            SongMarker songMarker = ((IEnumerable<SongMarker>)old).FirstOrDefault<SongMarker>((Func<SongMarker, bool>)(m => m.Id == drag.Id));
            if (songMarker == null)
                return;
            bool snapping = !IsShiftDown();
            if (drag.Edge > 0)
            {
                int snapTick = TimeSelectionMath.SnapTick(drag.StartTick + drag.StartLength + deltaTicks, snapping);
                // A resize keeps the start fixed. The length never goes below one bar (192 ticks)
                // while snapping, or below 1 tick with Shift held.
                songMarker.LengthTicks = System.Math.Max(snapping ? 192 : 1, snapTick - drag.StartTick);
            }
            else
            {
                songMarker.Tick = TimeSelectionMath.SnapTick(drag.StartTick + deltaTicks, snapping);
            }

            List<SongMarker> markers1 = markerSong.Markers;
            SongMarker songMarker1;
            if (markers1 == null)
                songMarker1 = (SongMarker)null;
            else
                songMarker1 = ((IEnumerable<SongMarker>)markers1).FirstOrDefault<SongMarker>((Func<SongMarker, bool>)(m => m.Id == drag.Id));

            SongMarker songMarker2 = songMarker1;
            // Nothing is pushed when the snapped result matches what the song holds already, so
            // pointer moves within one snap step add no history.
            if (songMarker2 != null && songMarker2.Tick == songMarker.Tick && songMarker2.LengthTicks == songMarker.LengthTicks)
                return;
            editHistory.Do((IEdit)new SetMarkersEdit((IEnumerable<SongMarker>)SongMarkers.Snapshot(markerSong), (IEnumerable<SongMarker>)old, drag.Edge > 0 ? "resize section" : (songMarker.IsSection ? "move section" : "move marker"), drag.Key));
            StatusBar.ShowTransient(songMarker.Name + " at " + (songMarker.IsSection ? "bars " + SequencerView.BarLabel(songMarker.Tick) + " to " + SequencerView.BarLabel(songMarker.EndTick) : "bar " + SequencerView.BarLabel(songMarker.Tick)));
        }

        /// <summary>
        /// Letting go without having moved is a click, which takes the playhead to the marker.
        /// </summary>
        private void EndMarkerPress()
        {
            SequencerView.MarkerDrag drag = markerDrag;
            markerDrag = null;
            // Ends merging at release or cancel, so a later edit never joins this drag's step.
            editHistory?.BreakCoalescing();
            // A press that moved was a drag and does not jump.
            if (drag.Moved)
                return;
            Song markerSong = MarkerSong;
            SongMarker songMarker;
            // The marker is looked up again by Id, so nothing happens if the drag removed it.
            if (markerSong == null)
                songMarker = (SongMarker)null;
            else
            {
                List<SongMarker> markers = markerSong.Markers;
                if (markers == null)
                    songMarker = (SongMarker)null;
                else
                    songMarker = ((IEnumerable<SongMarker>)markers).FirstOrDefault<SongMarker>((Func<SongMarker, bool>)(m => m.Id == drag.Id));
            }

            SongMarker marker = songMarker;
            if (marker == null)
                return;
            JumpToMarker(marker);
        }

        /// <summary>Drop a marker press without acting on it.</summary>
        private void CancelMarkerPress()
        {
            markerDrag = null;
            editHistory?.BreakCoalescing();
        }

        /// <summary>Put the playhead on a marker and say so in the status line.</summary>
        private void JumpToMarker(SongMarker marker)
        {
            // Ticks to bars at 192 ticks a bar.
            SeekToBars((double)marker.Tick / 192.0);
            StatusBar.ShowTransient("At " + marker.Name + " (bar " + SequencerView.BarLabel(marker.Tick) + ")" + (this.playing && marker.Tick % 192 != 0 ? " - playback starts from the bar" : ""));
        }

        /// <summary>The playhead's song position in ticks.</summary>
        private int PlayheadTick()
        {
            // Bars to ticks, rounded to the nearest tick.
            return (int)System.Math.Round(this.CurrentPlayheadBars * 192.0);
        }

        /// <summary>Jump the playhead to the next marker after it, with an instruction to be read where there is none.</summary>
        private void JumpToNextMarker()
        {
            if (this.MarkerSong == null)
                return;
            SongMarker songMarker = SongMarkers.Next(this.MarkerSong, this.PlayheadTick());
            if (songMarker == null)
            {
                StatusBar.ShowTransient((this.MarkerSong.Markers?.Count ?? 0) > 0 ? "No marker after the playhead" : "No markers yet - M adds one at the playhead, or double-click the marker lane");
                return;
            }
            this.JumpToMarker(songMarker);
        }

        private void JumpToPreviousMarker()
        {
            if (this.MarkerSong == null)
                return;
            SongMarker songMarker = SongMarkers.Previous(this.MarkerSong, this.PlayheadTick());
            if (songMarker == null)
            {
                StatusBar.ShowTransient((this.MarkerSong.Markers?.Count ?? 0) > 0 ? "No marker before the playhead" : "No markers yet - M adds one at the playhead, or double-click the marker lane");
                return;
            }
            this.JumpToMarker(songMarker);
        }

        /// <summary>
        /// A marker at the playhead. While playing, the position is rounded to the nearest beat.
        /// </summary>
        private void AddMarkerAtPlayhead()
        {
            int tick1 = PlayheadTick();
            if (this.playing)
            {
                // Ticks per beat. With 4 beats per bar that is 48, and tick 100 rounds to 2 * 48 =
                // 96.
                int num = 192 / System.Math.Max(1, PatternBeats.PerBar);
                tick1 = (int)System.Math.Round((double)tick1 / (double)num) * num;
            }
            // Never before the song's start.
            this.AddMarkerAt(System.Math.Max(0, tick1), new int?());
        }

        /// <summary>The selection becomes a section, or a hint goes to the status line where there is none.</summary>
        private void AddSectionFromSelection()
        {
            if (this.selection.IsEmpty)
            {
                StatusBar.ShowTransient("Right-drag the ruler over the bars first, then Shift+M makes them a section");
                return;
            }
            this.AddMarkerAt(this.selection.StartTick, new int?(this.selection.LengthTicks));
        }

        /// <summary>A new marker at a tick (a section when given a length), with a default name, as one edit.</summary>
        private void AddMarkerAt(int tick, int? section)
        {
            Song parent = MarkerSong;
            if (parent == null || editHistory == null)
                return;
            // A null, zero or negative length gives a plain marker.
            bool isSection = section.HasValue && section.GetValueOrDefault() > 0;
            SongMarker songMarker = new SongMarker() {
                Name = SongMarkers.DefaultName(parent, isSection),
                Tick = System.Math.Max(0, tick),
                LengthTicks = isSection ? section.Value : 0
            };
            List<SongMarker> list = SongMarkers.Snapshot(parent);
            list.Add(songMarker);
            // No merge key, so every add is its own undo step.
            editHistory.Do((IEdit)new SetMarkersEdit((IEnumerable<SongMarker>)SongMarkers.Snapshot(parent), (IEnumerable<SongMarker>)list, isSection ? "add section" : "add marker", null));
            StatusBar.ShowTransient("Added " + songMarker.Name + " at bar " + SequencerView.BarLabel(songMarker.Tick) + " - double-click it to rename it");
        }

        /// <summary>Ask for a new name for a marker or section and apply it as one edit.</summary>
        private void RenameMarker(SongMarker marker)
        {
            CloseMarkerMenu();
            // The Id and the name are taken now because the prompt answers later. By then the song
            // may have changed, so the marker is found again by Id.
            Guid id = marker.Id;
            string current = marker.Name;
            PromptModal.AskText(GustUI.Resources.StaticResources.RootWindow, marker.IsSection ? "Rename section" : "Rename marker", marker.IsSection ? "A name for this section, like Intro, Verse or Drop" : "A name for this marker", current, "Rename", (Action<string>)(typed =>
            {
                string name = (typed ?? "").Trim();
                Song song = MarkerSong;
                // An empty name, an unchanged name or a song that is gone makes the prompt do
                // nothing.
                if (name.Length == 0 || name == current || song == null || editHistory == null)
                    return;
                List<SongMarker> list = SongMarkers.Snapshot(song);
                SongMarker songMarker = ((IEnumerable<SongMarker>)list).FirstOrDefault<SongMarker>((Func<SongMarker, bool>)(m => m.Id == id));
                if (songMarker == null)
                    return;
                songMarker.Name = name;
                editHistory.Do((IEdit)new SetMarkersEdit((IEnumerable<SongMarker>)SongMarkers.Snapshot(song), (IEnumerable<SongMarker>)list, songMarker.IsSection ? "rename section" : "rename marker", null));
            }));
        }

        /// <summary>Give a marker a new colour as one edit; nothing happens when it already has that colour.</summary>
        private void SetMarkerColour(Guid id, uint argb)
        {
            Song song = MarkerSong;
            if (song == null || editHistory == null)
                return;
            List<SongMarker> list = SongMarkers.Snapshot(song);
            SongMarker songMarker = ((IEnumerable<SongMarker>)list).FirstOrDefault<SongMarker>((Func<SongMarker, bool>)(m => m.Id == id));
            if (songMarker == null || (int)songMarker.ColorArgb == (int)argb)
                return;
            songMarker.ColorArgb = argb;
            editHistory.Do((IEdit)new SetMarkersEdit((IEnumerable<SongMarker>)SongMarkers.Snapshot(song), (IEnumerable<SongMarker>)list, "colour marker", null));
        }

        /// <summary>Remove a marker as one edit, undone the ordinary way with Ctrl+Z.</summary>
        private void DeleteMarker(SongMarker marker)
        {
            CloseMarkerMenu();
            Song song = MarkerSong;
            if (song == null || editHistory == null)
                return;
            List<SongMarker> list = SongMarkers.Snapshot(song);
            list.RemoveAll((Predicate<SongMarker>)(m => m.Id == marker.Id));
            editHistory.Do((IEdit)new SetMarkersEdit((IEnumerable<SongMarker>)SongMarkers.Snapshot(song), (IEnumerable<SongMarker>)list, marker.IsSection ? "delete section" : "delete marker", null));
            StatusBar.ShowTransient("Deleted " + marker.Name + " - Ctrl+Z brings it back");
        }

        /// <summary>A marker made a section, up to where the next marker is (or four bars on where there is none).</summary>
        private void MakeSectionToNext(SongMarker marker)
        {
            CloseMarkerMenu();
            Song song = MarkerSong;
            if (song == null || editHistory == null)
                return;
            // A section runs to the next marker's tick, or 768 ticks (four bars) on when no marker
            // follows.
            int endTick = SongMarkers.Next(song, marker.Tick)?.Tick ?? marker.Tick + 768;
            List<SongMarker> list = SongMarkers.Snapshot(song);
            SongMarker songMarker = ((IEnumerable<SongMarker>)list).FirstOrDefault<SongMarker>((Func<SongMarker, bool>)(m => m.Id == marker.Id));
            if (songMarker == null)
                return;
            // At least 1 tick long.
            songMarker.LengthTicks = System.Math.Max(1, endTick - songMarker.Tick);
            editHistory.Do((IEdit)new SetMarkersEdit((IEnumerable<SongMarker>)SongMarkers.Snapshot(song), (IEnumerable<SongMarker>)list, "make section", null));
        }

        /// <summary>Select a section across all channels and push it as the loop range.</summary>
        private void SelectSection(SongMarker section)
        {
            CloseMarkerMenu();
            // With no section or no channels there is nothing to select, and the selection is left
            // as it was.
            if (!section.IsSection || this.model.ChannelCount <= 0)
                return;
            this.selection = TimeSelection.AcrossAllChannels(section.Tick, section.EndTick, this.model.ChannelCount);
            this.PushLoopRange();
            this.viewDirty = true;
            this.ReportSelection();
        }

        /// <summary>Loop a section: the selection goes on it too, and the transport loops that range.</summary>
        private void LoopSection(SongMarker section)
        {
            this.SelectSection(section);
            // Nothing is looped when SelectSection left no selection.
            if (this.selection.IsEmpty)
                return;
            this.SetLoopMode(TransportLoop.Range);
            StatusBar.ShowTransient("Looping " + section.Name + " (bars " + SequencerView.BarLabel(section.Tick) + " to " + SequencerView.BarLabel(section.EndTick) + ")");
        }

        /// <summary>
        /// The section under the playhead, looped; where there is none, the status line says why.
        /// </summary>
        private void LoopSectionAtPlayhead()
        {
            SongMarker songMarker = MarkerSong == null ? (SongMarker)null : SongMarkers.SectionAt(MarkerSong, PlayheadTick());
            if (songMarker == null)
            {
                // The message tells "outside any section" apart from "no sections at all".
                if (MarkerSong != null && (MarkerSong.Markers?.Any<SongMarker>((Func<SongMarker, bool>)(m => m.IsSection))).GetValueOrDefault())
                {
                    StatusBar.ShowTransient("The playhead is not in a section");
                    return;
                }
                StatusBar.ShowTransient("No sections yet - select some bars and press Shift+M to make one");
            }
            else
            {
                this.LoopSection(songMarker);
            }
        }

        // --------------------------------------------------------------------------- the menus

        private void CloseMarkerMenu()
        {
            this.markerMenu?.Kill();
            this.markerMenu = null;
        }

        /// <summary>
        /// The ruler's right-click menu: a marker's own menu over a marker in the lane, the selection menu
        /// with an item to make it a section inside the selection, and otherwise adding a marker or a
        /// section here and going to one.
        /// </summary>
        private void OpenRulerMenu(float relativeX, float relativeY, Microsoft.Xna.Framework.Vector2 screen, bool insideSelection)
        {
            // Only one ruler menu is open at a time, and opening one closes the last.
            this.CloseMarkerMenu();
            if (this.MarkerSong == null)
                return;
            SongMarker marker = this.InMarkerLane(relativeY) ? this.MarkerUnder(relativeX) : (SongMarker)null;
            if (marker != null)
            {
                this.ShowMarkerMenu(this.MarkerItems(marker), screen, 250);
            }
            else
            {
                // The selection menu is used only off the marker lane, so a right-click in the
                // lane inside a selection still gets the lane menu.
                bool flag = insideSelection && !this.InMarkerLane(relativeY);
                if (flag)
                {
                    Microsoft.Xna.Framework.Vector2 vector2 = screen;
                    List<MenuItemModel> items = new List<MenuItemModel>();
                    items.Add(new MenuItemModel()
                    {
                        Text = "Make a section from the selection",
                        Icon = GustUI.UIFont.Icon(GustUI.UIFont.Symbol.Flag),
                        Shortcut = new InputManager.KeyboardShortcut(Microsoft.Xna.Framework.Input.Keys.M, new InputManager.KeyboardModifiers[1]),
                        Action = (Action<GustUI.TraitValues.ClickEventArgs>)(_ => this.AddSectionFromSelection())
                    });
                    items.Add(new MenuItemModel()
                    {
                        Text = ""
                    });
                    this.OpenSelectionMenu(vector2, items);
                }
                else
                {
                    // The tick is fixed when the menu opens, so "Add a marker here" acts where the
                    // right-click was, not where the pointer is when the item is chosen.
                    int tick = TimeSelectionMath.SnapTick(this.TickAtBodyX(relativeX), !IsShiftDown());
                    List<MenuItemModel> items1 = new List<MenuItemModel>()
                    {
                        new MenuItemModel()
                        {
                            Text = "Add a marker here (bar " + SequencerView.BarLabel(tick) + ")",
                            Icon = GustUI.UIFont.Icon(GustUI.UIFont.Symbol.Flag),
                            Action = (Action<GustUI.TraitValues.ClickEventArgs>)(_ =>
                            {
                                this.CloseMarkerMenu();
                                this.AddMarkerAt(tick, new int?());
                            })
                        },
                        new MenuItemModel()
                        {
                            Text = "Make a section from the selection",
                            Icon = GustUI.UIFont.Icon(GustUI.UIFont.Symbol.Flag),
                            Enabled = !this.selection.IsEmpty,
                            Shortcut = new InputManager.KeyboardShortcut(Microsoft.Xna.Framework.Input.Keys.M, new InputManager.KeyboardModifiers[1]),
                            Action = (Action<GustUI.TraitValues.ClickEventArgs>)(_ =>
                            {
                                this.CloseMarkerMenu();
                                this.AddSectionFromSelection();
                            })
                        }
                    };
                    List<MenuItemModel> items2 = this.JumpItems();
                    if (items2.Count > 0)
                    {
                        // The empty item is added only when the "Go to" entry follows it.
                        items1.Add(new MenuItemModel()
                        {
                            Text = ""
                        });
                        items1.Add(new MenuItemModel()
                        {
                            Text = "Go to",
                            Icon = GustUI.UIFont.Icon(GustUI.UIFont.Symbol.Forward),
                            SubItems = items2
                        });
                    }
                    this.ShowMarkerMenu(items1, screen, SequencerView.NewChannelBadgeWidth);
                }
            }
        }

        private void ShowMarkerMenu(List<MenuItemModel> items, Microsoft.Xna.Framework.Vector2 screen, int width)
        {
            // The menu is kept so CloseMarkerMenu can remove it later.
            this.markerMenu = new FruitPopupMenu(items, width, (Element)null);
            this.markerMenu.ElementTrait<GustUI.Traits.PositionTrait>().Set(new GustUI.TraitValues.TVVector(screen.X, screen.Y));
            ((GustUI.Elements.Element)GustUI.Resources.StaticResources.RootWindow).AddChild((GustUI.Elements.Element)this.markerMenu, "marker-menu");
        }
    }
}
