using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Audio;
using Selbevex.Core;
using GustUI.Elements;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

public sealed partial class SampleClipEditorPanel
{
    private void WireChopGestures()
    {
        wave.OnChopAdd = frame =>
        {
            // melodyWanted sends every wave gesture to the melody session instead of the chop.
            if (melodyWanted) MelodyEdit(m => m.Add(frame));
            else ChopEdit(c => c.Add(frame));
        };
        // The end of a move always goes to the melody handler, whatever the mode.
        wave.OnChopMoveEnd = MelodyEndDragged;
        wave.OnChopMove = (index, frame, final) =>
        {
            // One undo step per gesture, not one per frame of it.
            if (melodyWanted)
            {
                MelodyStartDragged(index, frame, final);
                return;
            }
            if (final)
            {
                // -1 marks no drag in progress.
                chopDragIndex = -1;
                ChopEdit(c => c.Move(index, frame));
            }
            else
            {
                // Intermediate frames are only recorded for display. The chop is untouched until
                // the final frame commits a single Move.
                chopDragIndex = index;
                chopDragFrame = frame;
            }
        };
        wave.OnChopRemove = index =>
        {
            // Removing a marker shifts the later indices, so any pending drag, chop or melody, is
            // dropped.
            chopDragIndex = -1;
            melodyDragIndex = -1;
            if (melodyWanted) MelodyEdit(m => m.Remove(index));
            else ChopEdit(c => c.Remove(index));
        };
        wave.OnChopUnpin = index =>
        {
            if (melodyWanted) MelodyEdit(m => m.Unpin(index));
            else ChopEdit(c => c.Unpin(index));
        };
        wave.OnChopAudition = frame =>
        {
            if (melodyWanted) AuditionNoteAt(frame);
            else AuditionSliceAt(frame);
        };
        wave.OnChopContextMenu = (at, frame, index) =>
        {
            if (melodyWanted) ShowMenu(MelodyContextItems(frame, index), at, "clip-melody-menu", 250);
            else ShowMenu(ChopContextItems(frame, index), at, "clip-chop-menu", 250);
        };
    }

    /// <summary>One undoable edit to the chop.</summary>
    private void ChopEdit(Action<DrumChopSession> edit)
    {
        if (chop == null) return;
        edit(chop);
        // Forget the last key, so the next redraw rebuilds the cards rather than refreshing them in place.
        lastValues = "";
    }

    /// <summary>The menu for a right-click on the chop wave: on a marker, or on empty space (where it offers a new
    /// marker at that point).</summary>
    private List<MenuItemModel> ChopContextItems(long frame, int index)
    {
        var items = new List<MenuItemModel>();
        // An index of -1 or out of range is treated as a click on empty space.
        if (chop != null && index >= 0 && index < chop.Markers.Count)
        {
            var marker = chop.Markers[index];
            items.Add(Item("Play this slice", GUI.Symbols.Play, () => AuditionSliceAt(marker.Frame)));
            // A pinned marker offers unpin, and any other kind offers pin.
            items.Add(marker.Kind == DrumChopSession.MarkerKind.Pinned
                ? Item("Unpin (let the sliders decide)", GUI.Symbols.Drum, () => ChopEdit(c => c.Unpin(index)))
                : Item("Pin it here", GUI.Symbols.Drum, () => ChopEdit(c => c.Pin(index))));
            items.Add(Item("Remove this marker", GUI.Symbols.Close, () => ChopEdit(c => c.Remove(index))));
        }
        else
        {
            long at = frame;
            items.Add(Item("Play this slice", GUI.Symbols.Play, () => AuditionSliceAt(at)));
            items.Add(Item("Add a marker here", GUI.Symbols.Add, () => ChopEdit(c => c.Add(at))));
        }
        items.Add(new MenuItemModel { Text = "", Icon = null });
        items.AddRange(ChopCommandItems());
        return items;
    }

    /// <summary>The commands that act on the whole chop rather than one place on it.</summary>
    private List<MenuItemModel> ChopCommandItems() => new()
    {
        Item("Undo the last marker change", GUI.Symbols.Undo, ChopUndo),
        Item("Redo", GUI.Symbols.Redo, ChopRedo),
        Item("Pin every marker", GUI.Symbols.Drum, () => ChopEdit(c => c.PinAll())),
        Item("Reset the markers to what is detected", GUI.Symbols.Refresh, () => ChopEdit(c => c.Reset())),
        Item("Save the markers as cues", GUI.Symbols.Add, () => Report(SaveChopAsCues())),
        Item("Make the kit", GUI.Symbols.Save, () => MakeChopKitAsync()),
        Item("Leave Drum chop", GUI.Symbols.Revert, LeaveChop),
    };

    /// <summary>Undoes the last change on the chop's own stack.</summary>
    private void ChopUndo()
    {
        if (chop == null || !chop.CanUndo)
        {
            Report("Nothing to undo in the chop (leave Drum chop to undo song edits)");
            return;
        }
        // The description is read before Undo, which moves the stack to another step.
        string named = chop.UndoDescription;
        chop.Undo();
        // The knobs move with the stack like everything else in the chop.
        chopSettings = chop.Settings;
        lastValues = "";
        Report("Undid: " + named);
    }

    /// <summary>Redoes the last undone change on the chop's own stack.</summary>
    private void ChopRedo()
    {
        // Unlike undo, an empty redo stack says nothing.
        if (chop == null || !chop.CanRedo) return;
        chop.Redo();
        chopSettings = chop.Settings;
        lastValues = "";
    }

    /// <summary>Plays the slice under the given frame: from the marker before it to the next one, bounded by the
    /// loop points.</summary>
    private void AuditionSliceAt(long frame)
    {
        if (shownAudio == null || wave == null) return;
        long start = wave.LoopStart;
        long end = wave.LoopEnd;
        foreach (var marker in wave.ChopMarkers)
        {
            // A marker exactly on the clicked frame starts the slice rather than ending it.
            if (marker.Frame <= frame) start = marker.Frame;
            else { end = marker.Frame; break; }
        }
        // Both ends start at the loop points and the walk narrows them. This relies on ChopMarkers
        // being in frame order, since it stops at the first marker past the frame. With markers at
        // 1000, 4000 and 9000 and a click at 5000, the slice is 4000 to 9000, which is 5000
        // frames. Clicks outside the loop, or an empty slice, play nothing.
        if (frame < wave.LoopStart || frame >= wave.LoopEnd || end <= start) return;
        PlayPreview(shownAudio.Left, shownAudio.Right, start, end - start, shownAudio.SampleRate, start);
        chopPreviewKind = "slice";
    }

    /// <summary>Plays a region of audio through the shared preview, under a fresh id.</summary>
    private void PlayPreview(short[] left, short[] right, long from, long frames, int rate, long startInSong)
    {
        // Each preview gets a new id, so ChopPreviewing stops matching as soon as any other sound
        // replaces this one.
        previewSource = Guid.NewGuid();
        previewFrom = startInSong;
        previewFrames = frames;
        Audio.LoopPreview.Play(left, right, (int)from, (int)frames, rate, previewSource);
    }

    /// <summary>Plays the loop rendered from the kit the chop currently implies; pressing again stops it.</summary>
    /// <returns>Null on success; a report sentence otherwise.</returns>
    private string? PlayChopKit()
    {
        var grouping = CurrentGrouping;
        // The grouping is null while it is still being computed.
        if (chop == null || grouping == null) return "Still working out the pads — try again in a moment";
        // A second press while the kit is playing stops it instead of restarting it.
        if (ChopPreviewing == "kit") { StopPreview(); return null; }
        var rendered = chop.RenderKit(grouping);
        // The rendered kit begins at frame 0 of its own buffer, but it is reported at RegionStart
        // so the song position lines up with the clip.
        PlayPreview(rendered.Left, rendered.Right, 0, rendered.Frames, rendered.SampleRate, chop.RegionStart);
        chopPreviewKind = "kit";
        return null;
    }

    /// <summary>Plays the unchopped loop, for hearing what the kit should reproduce.</summary>
    private void PlayChopLoop()
    {
        if (shownAudio == null || wave == null) return;
        // Same toggle as the kit: pressing while the loop plays stops it.
        if (ChopPreviewing == "loop") { StopPreview(); return; }
        PlayPreview(shownAudio.Left, shownAudio.Right, wave.LoopStart, wave.LoopEnd - wave.LoopStart, shownAudio.SampleRate, wave.LoopStart);
        chopPreviewKind = "loop";
    }

    /// <summary>What the shared preview is playing for the chop — "slice", "loop" or "kit" — or null once it has
    /// ended or another sound has taken it (checked against the id the preview actually names, so it cannot claim a
    /// preview a cue or a grid toggle started).</summary>
    private string? ChopPreviewing =>
        previewSource != Guid.Empty && Audio.LoopPreview.PlayingSource == previewSource ? chopPreviewKind : null;

    /// <summary>Keeps the chop's markers as cues, replacing the cues inside the chopped region and keeping the name
    /// of a named cue where a marker sits on its frame, as one undo step.</summary>
    private string SaveChopAsCues()
    {
        if (chop == null) return "The chop is still being worked out";
        // The session is captured now, so the edit uses this chop even if the field changes before
        // the callback runs.
        var session = chop;
        var cues = session.MarkersAsCues();
        ChangeCues("save the chop as cues", list =>
        {
            // The named cues are snapshotted before RemoveAll, so a name can carry over from a cue
            // that is about to be removed.
            var existing = list.Where(c => !string.IsNullOrEmpty(c.Name)).ToList();
            // The region is half-open: a cue on RegionEnd itself survives.
            list.RemoveAll(c => c.Frame >= session.RegionStart && c.Frame < session.RegionEnd);
            foreach (var cue in cues)
            {
                // Find takes the first named cue on that frame. With no match the new cue gets a
                // null name.
                var name = existing.Find(n => n.Frame == cue.Frame);
                list.Add(new SampleCue { Frame = cue.Frame, Name = name?.Name });
            }
        });
        return $"Saved {cues.Count} " + (cues.Count == 1 ? "marker" : "markers") + " as cues (Ctrl+Z undoes)";
    }

    /// <summary>
    /// Cuts the chop into a kit on a new channel through <c>MakeChopKit</c>, and leaves the chop once that succeeds.
    /// </summary>
    private async System.Threading.Tasks.Task<string?> MakeChopKitAsync()
    {
        // Fails when Resolve gives no owner and clip pair, or when there is no chop.
        if (Resolve(model.Song) is not (var owner, var clip) || chop == null)
            return RecordChopMake("No clip is being chopped");
        var grouping = CurrentGrouping;
        if (grouping == null) return RecordChopMake("Still working out the pads — try again in a moment");
        // A null MakeChopKit is reported with the same sentence as a make already running.
        if (chopMaking || MakeChopKit == null) return RecordChopMake("A kit is already being made");
        if (chop.Markers.Count == 0) return RecordChopMake("There are no markers to cut at: add some, or raise the sensitivity");
        // This is set before the await and cleared in finally, so a second press during the make
        // is refused and a throw cannot leave it stuck.
        chopMaking = true;
        StopPreview();
        try
        {
            var (error, result) = await MakeChopKit(owner, clip, chop.MarkersAsCues(), chop.Assigner(grouping));
            var outcome = error ?? result?.Summary;
            chopLastMake = outcome;
            // The chop is left only on success. The error or the summary stays in chopLastMake,
            // which the quality line shows ahead of the residual.
            if (error == null) LeaveChop();
            return error;
        }
        finally
        {
            chopMaking = false;
        }
    }

    /// <summary>The width of each of the chop's cards, which land side by side in a row.</summary>
    private static IEnumerable<int> ChopCardWidths()
    {
        yield return 300;
        yield return 300;
        yield return 372;
    }

    /// <summary>Lays the chop's cards down across rows that fit the given width.</summary>
    private void BuildChopCards(float width)
    {
        // Syncs are cleared because each card build registers its own again.
        chopSyncs.Clear();
        var usable = width - 12;
        const float gap = 8, firstY = 2;
        var x = gap;
        float y = firstY;
        int[] widths = ChopCardWidths().ToArray();
        // A card that would run past the usable width starts a new row.
        var builders = new Action<FilledRectangleElement>[]
        {
            BuildChopDetectCard,
            BuildChopGroupCard,
            BuildChopKitCard,
        };
        // Titles, builders and widths are indexed together and must stay the same length.
        var titles = new[] { "Drum chop — find the hits", "Group into pads", "Kit" };
        for (int i = 0; i < widths.Length; i++)
        {
            // The x > gap check means a card wider than the usable width still takes the first
            // slot of a row instead of wrapping forever. At width 612, usable is 600. Card 0 sits
            // at x 8. Card 1 would reach 616, so it wraps to y 110. Card 2 would reach 688, so it
            // wraps to y 218.
            if (x + widths[i] > usable && x > gap)
            {
                x = gap;
                y += 108;
            }
            var card = Card(titles[i], x, y, widths[i]);
            cards!.AddChild(card, $"chop-card-{i}");
            builders[i](card);
            x += widths[i] + gap;
        }
        // This is a transparent strip below the last row, so the container's extent covers the
        // bottom cards.
        var foot = new FilledRectangleElement(0, (int)(y + 100), 1, 8, new TVFillSolidColor(Color.Transparent));
        cards!.AddChild(foot, "cards-foot");
    }

    /// <summary>The detection card: what makes the chop find one marker or two, and where a marker snaps.</summary>
    private void BuildChopDetectCard(FilledRectangleElement card)
    {
        float y = 24;
        // v 0..1 maps to a threshold of 0.6 down to 0.02, so moving right lowers it. At v 0.5 the
        // threshold is 0.31, shown as 69%. Rounding to two places means the read-back can differ
        // slightly from v.
        SliderRow(card, 8, y, "Sensitivity",
            "How strong a hit has to be to get a marker. Right finds quieter hits (ghost notes, hats); left keeps only "
            + "the loud ones. Moves only detected markers.",
            () => (0.6 - chopSettings.Detection.OnsetThreshold) / 0.58,
            v => chopSettings with { Detection = chopSettings.Detection with { OnsetThreshold = Math.Round(0.6 - v * 0.58, 2) } },
            () => Math.Round((1 - chopSettings.Detection.OnsetThreshold) * 100).ToString("0", System.Globalization.CultureInfo.CurrentCulture) + "%",
            s => s with { Detection = s.Detection with { OnsetThreshold = DrumLoopDecomposer.Settings.Default.OnsetThreshold } });
        y += 24;
        // v 0..1 spans GapMin to 2.0 sixteenths, and read inverts the same line.
        SliderRow(card, 8, y, "Min gap",
            "The closest two markers can be, in sixteenths at the loop's own tempo. Wider merges flams and rolls into "
            + "one hit; half a sixteenth (the default) keeps a percussion hit just ahead of a drum.",
            () => (chopSettings.Detection.MinGapSixteenths - GapMin) / (2.0 - GapMin),
            v => chopSettings with { Detection = chopSettings.Detection with { MinGapSixteenths = Math.Round(GapMin + v * (2.0 - GapMin), 2) } },
            () => chopSettings.Detection.MinGapSixteenths.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " × 1/16",
            s => s with { Detection = s.Detection with { MinGapSixteenths = DrumLoopDecomposer.Settings.Default.MinGapSixteenths } });
        y += 24;
        ChopSwitchRow(card, 8, y, "Snap to hits",
            "Markers you add or drag land on the attack of the hit within 8 ms. Two hits of one drum are only "
            + "recognised as one when they are cut at the same point, so leave this on unless you are cutting "
            + "somewhere that is not a hit.",
            () => chopSettings.SnapToAttack,
            (s, on) => s with { SnapToAttack = on });
    }

    /// <summary>The grouping card: how the hits collapse into pads.</summary>
    private void BuildChopGroupCard(FilledRectangleElement card)
    {
        float y = 24;
        // v 0..1 spans ToleranceMin to 0.80, shown as a percentage of the residual.
        SliderRow(card, 8, y, "Match",
            "How different two hits can be and still share a pad. Right merges more (fewer pads, a looser match); left "
            + "gives near-identical hits their own pads.",
            () => (chopSettings.Detection.DuplicateResidual - ToleranceMin) / (0.80 - ToleranceMin),
            v => chopSettings with { Detection = chopSettings.Detection with { DuplicateResidual = Math.Round(ToleranceMin + v * (0.80 - ToleranceMin), 2) } },
            () => Math.Round(chopSettings.Detection.DuplicateResidual * 100).ToString("0", System.Globalization.CultureInfo.CurrentCulture) + "%",
            s => s with { Detection = s.Detection with { DuplicateResidual = DrumLoopDecomposer.Settings.Default.DuplicateResidual } });
        y += 24;
        // v 0..1 spans 0 to 0.60. At v 0 the ceiling is 0, which shows as Off, and v 0.5 gives
        // 0.30, shown as 30%.
        SliderRow(card, 8, y, "Layers",
            "How readily a hit that is two drums at once (a kick under a crash) is played as those two pads together "
            + "instead of a pad of its own. Off keeps every stack as its own pad.",
            () => chopSettings.Detection.LayerFoldCeiling / 0.60,
            v => chopSettings with { Detection = chopSettings.Detection with { LayerFoldCeiling = Math.Round(v * 0.60, 2) } },
            () => chopSettings.Detection.LayerFoldCeiling <= 0 ? "Off"
                : Math.Round(chopSettings.Detection.LayerFoldCeiling * 100).ToString("0", System.Globalization.CultureInfo.CurrentCulture) + "%",
            s => s with { Detection = s.Detection with { LayerFoldCeiling = DrumLoopDecomposer.Settings.Default.LayerFoldCeiling } });
        y += 24;
        ChopSwitchRow(card, 8, y, "Keep one-offs",
            "A sound heard only once still gets a pad while one is free (past the sixteenth it keeps playing from the "
            + "clip). Off leaves one-off sounds out of the kit, for a cleaner kit of the drums that repeat.",
            () => chopSettings.KeepOneOffs,
            (s, on) => s with { KeepOneOffs = on });
    }

    /// <summary>The kit card: what the chop currently says it would be, the commands that use it, and the way out.</summary>
    private void BuildChopKitCard(FilledRectangleElement card)
    {
        float y = 22;
        var counts = MakeText("", () => TextBright, 356);
        counts.Set<PositionTrait>(new TVVector(8, y));
        card.AddChild(counts, "chop-counts");
        var quality = MakeText("", () => TextDim, 356);
        quality.Set<PositionTrait>(new TVVector(8, y + 18));
        card.AddChild(quality, "chop-quality");
        chopSyncs.Add(() =>
        {
            counts.Set<TextTrait>(new TVText(ChopCountsText()));
            quality.Set<TextTrait>(new TVText(ChopQualityText()));
        });

        float y2 = 70;
        var playKit = Chip(card, 8, y2, 82, 22, "", "Hear the kit: one pass of the loop played from the pads (press again to stop)",
            () => Report(PlayChopKit()), id: "chop-play-kit");
        var playLoop = Chip(card, 94, y2, 82, 22, "", "Hear the loop as it is, to compare (press again to stop)",
            PlayChopLoop, id: "chop-play-loop");
        Chip(card, 180, y2, 88, 22, "Save as cues", "Keep the markers as the clip's cues (one undo step). The chop carries on.",
            () => Report(SaveChopAsCues()), id: "chop-save-cues");
        var make = Chip(card, 272, y2, 92, 22, "Make kit",
            "Make a Capacitor kit on a new channel below this one, with a pattern that plays it where the clip did, "
            + "and remove the clip (one undo step)",
            () => MakeChopKitAsync(), id: "chop-make-kit");
        make.Set<BackgroundFillTrait>(new TVFillRoundedColor(new Func<Color>(() => StaticResources.Theme.SurfaceRaised),
            0, new Func<Color>(() => StaticResources.Theme.AccentSelection), 1));
        chopSyncs.Add(() =>
        {
            (playKit.Children.Get("label") as TextElement)?.Set<TextTrait>(new TVText(ChopPreviewing == "kit" ? "Stop" : "Play kit"));
            (playLoop.Children.Get("label") as TextElement)?.Set<TextTrait>(new TVText(ChopPreviewing == "loop" ? "Stop" : "Play loop"));
            (make.Children.Get("label") as TextElement)?.Set<TextTrait>(new TVText(chopMaking ? "Making…" : "Make kit"));
        });
        Chip(card, 278, 1, 90, 16, "Leave chop", "Leave Drum chop mode; the markers are dropped (save them as cues first to keep them)",
            LeaveChop, id: "chop-leave");
    }

    /// <summary>The count line: markers (and how many are pinned), then pads, hits, hits left to the clip and hits
    /// left out.</summary>
    private string ChopCountsText()
    {
        if (chop == null) return "Finding the hits…";
        int pinned = chop.PinnedCount;
        string markers = chop.Markers.Count + (chop.Markers.Count == 1 ? " marker" : " markers")
            + (pinned > 0 ? " (" + pinned + " pinned)" : "");
        var grouping = CurrentGrouping;
        // While the grouping is still being computed, only the marker count is known.
        if (grouping == null) return markers + " · grouping into pads…";
        // In PadOfChop, 0 and up is a pad index, -2 is a hit left playing from the clip, and -1 is
        // a hit left out of the kit.
        int hits = grouping.PadOfChop.Count(p => p >= 0);
        int fromClip = grouping.PadOfChop.Count(p => p == -2);
        int leftOut = grouping.PadOfChop.Count(p => p == -1);
        return markers + " · " + grouping.Pads.Count + (grouping.Pads.Count == 1 ? " pad" : " pads")
            + " · " + hits + (hits == 1 ? " hit" : " hits")
            + (fromClip > 0 ? " · " + fromClip + " from the clip" : "")
            + (leftOut > 0 ? " · " + leftOut + " left out" : "");
    }

    /// <summary>The quality line: the kit being made, the outcome of the last make, or how closely the kit rebuilds
    /// the loop.</summary>
    private string ChopQualityText()
    {
        if (chopMaking) return "Making the kit…";
        // Once a make has run, its outcome replaces the residual line.
        if (chopLastMake != null) return chopLastMake;
        var grouping = CurrentGrouping;
        // With no chop this shows 0 BPM.
        if (chop == null || grouping == null)
            return "At " + (chop?.Bpm ?? 0).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " BPM (the loop's own tempo)";
        return "Rebuilds the loop to " + grouping.Result.ResidualDb.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)
            + " dB (lower is closer) · " + chop.Bpm.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " BPM";
    }

    /// <summary>A slider row on a chop card whose value is written into the chop's settings, with a reset back to the
    /// default.</summary>
    private void SliderRow(FilledRectangleElement card, float x, float y, string label, string tooltip,
        Func<double> read, Func<float, DrumChopSession.ChopSettings> write, Func<string> format,
        Func<DrumChopSession.ChopSettings, DrumChopSession.ChopSettings> reset)
    {
        // write builds new settings from the slider value. Reset always applies with record set to
        // true.
        SliderRowCore(card, x, y, label, tooltip, read,
            (v, record) => ApplyChopSettings(write(v), record),
            format,
            () => ApplyChopSettings(reset(chopSettings), true),
            chopSyncs);
    }
}
