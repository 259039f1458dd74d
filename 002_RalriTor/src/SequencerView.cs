/*
 * Backs the sequencer's clip blocks with the actions a control channel and the context menu call,
 * and with block dragging and the intro part of a sample block's drawing. Selection lives on the
 * blocks in model.Blocks, and every change to the song goes through editHistory as one undoable
 * edit or one composite edit. A drag starts in GatherDragGroup, which fills dragGroup, dragMembers
 * and both snap-edge lists. CommitBlockMove then reads those fields and DragOffset to turn the
 * drop into move or copy edits. The bank-wave helpers place a wave on a new channel when no clip
 * plays it, then open it in the clip editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GustUI;
using GustUI.Elements;
using GustUI.Models;
using GustUI.TraitValues;
using GustUI.Traits;
using Selbevex.Core;
using Selbevex.Audio;
using RalriTor.Data;

namespace RalriTor;

public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
{
    /// <summary>
    /// The whole list is parsed before any block changes, so a bad token returns its error and
    /// leaves the selection as it was. Null or blank input also returns null without touching the
    /// selection. Ids may be split by commas or spaces, and duplicate ids collapse in the set.
    /// </summary>
    private string? SelectClipsForControl(string? clipIds)
    {
        if (string.IsNullOrWhiteSpace(clipIds)) return null;
        var ids = new HashSet<Guid>();
        foreach (var raw in clipIds.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!Guid.TryParse(raw, out var id)) return "not a clip id: " + raw;
            ids.Add(id);
        }
        // This replaces the selection rather than adding to it: blocks whose clip is not listed,
        // and blocks with no clip, end up deselected.
        foreach (var block in model.Blocks)
            block.Selected = block.Clip is not null && ids.Contains(block.Clip.Id);
        viewDirty = true;
        return null;
    }

    public string SelectedClipsJsonForControl()
    {
        // One object per selected clip: its channel's name, its kind, its placement and tempo,
        // and the pattern or sample behind it.
        var array = new System.Text.Json.Nodes.JsonArray();
        foreach ((Channel channel, LoopClip clip) in SelectedClipsWithChannels())
        {
            // A sample takes precedence for kind, so a clip with both a sample and a pattern id
            // reports "sample". A clip with neither reports "loop".
            var entry = new System.Text.Json.Nodes.JsonObject
            {
                ["id"] = clip.Id.ToString(),
                ["channel"] = channel.Name,
                ["kind"] = clip.Sample is not null ? "sample" : (clip.PatternId is not null ? "pattern" : "loop"),
                ["startTick"] = ClipPlacementMath.EffectiveStartTick(clip),
                ["lengthTicks"] = ClipPlacementMath.EffectiveLengthTicks(clip),
                ["tempoRatio"] = ClipPlacementMath.TempoRatio(clip),
            };
            if (clip.PatternId is Guid patternId)
            {
                // With no song, or a pattern id that no longer matches a pattern, the name is null
                // and the note count is 0.
                var pattern = model.Song?.Patterns.Find(p => p.Id == patternId);
                entry["pattern"] = pattern?.Name;
                entry["notes"] = pattern?.Notes.Count ?? 0;
            }
            if (clip.Sample is not null)
            {
                entry["entry"] = clip.Sample.EntryId.ToString();
                // The sample name is null when the clip's bank entry is missing from the wave
                // bank.
                entry["sample"] = model.Song?.WaveBank.Entries.Find(e => e.Id == clip.Sample.EntryId)?.Name;
                entry["regionTicks"] = clip.Sample.RegionTicks;
            }
            array.Add(entry);
        }
        return array.ToJsonString();
    }

    // Glues the selected clips without asking, as long as some channel holds both pattern
    // and sample clips.
    public string? AskMixedGlueForControl(string? clipIds)
    {
        if (model.Song is null) return "no song is open";
        // The selection is replaced before the mixed check runs, so it stays changed even when the
        // call then refuses to glue.
        var selectError = SelectClipsForControl(clipIds);
        if (selectError is not null) return selectError;
        var mixed = SelectedClipsWithChannels();
        // The check needs only one mixed channel, but GlueClips receives the whole selection.
        // mixedAsSample tells it to glue mixed groups as sample clips.
        if (!ClipGlueService.GroupByChannel(mixed).Any(group => group.Kind == ClipGlueKind.Mixed))
            return "the selection has no channel with both pattern and sample clips";
        GlueClips(mixed, mixedAsSample: true);
        return null;
    }

    // The sample-clip entries of a block's menu: none for ghosts or clips without a sample.
    private IEnumerable<MenuItemModel> SliceMenuItems(SequencerBlockVm? block)
    {
        // As an iterator this body runs only when the menu enumerates it. The later actions
        // capture block and look things up again at click time.
        if (block?.Clip?.Sample is null || block.IsGhost) yield break;
        // A sample without a cue list counts as having zero cues, which disables both cue-based
        // items.
        var cues = block.Clip.Sample.Cues?.Count ?? 0;
        yield return new MenuItemModel
        {
            Text = cues > 0 ? $"Slice at cues ({cues}{(cues == 1 ? " cue)" : " cues)")}" : "Slice at cues",
            Icon = UIFont.Icon(UIFont.Symbol.scissors),
            Enabled = cues > 0,
            Action = _ =>
            {
                // The channel is resolved from the block's owning row when the item is clicked, so
                // a hoisted block slices on the channel that owns the clip.
                var channel = ChannelAt(block.OwnerRow);
                StatusBar.ShowTransient(SampleClipEditorPanel.SliceAtCues(model.Song, editHistory, channel, block.Clip));
                viewDirty = true;
            },
        };
        // The cue-based and editor items are disabled while glueBusy is set.
        yield return new MenuItemModel
        {
            Text = CuesToPadsLabel,
            Icon = UIFont.Icon(UIFont.Symbol.time_span_knit_add),
            Enabled = cues > 0 && !glueBusy,
            Action = _ => SendCuesToPadsAsync(ChannelOwning(block), block.Clip),
        };
        yield return new MenuItemModel
        {
            Text = ChopLabel,
            Icon = UIFont.Icon(UIFont.Symbol.time_span_knit_add),
            Enabled = !glueBusy,
            Action = _ => OpenDrumChop(block.Clip),
        };
        yield return new MenuItemModel
        {
            Text = MelodyLabel,
            Icon = UIFont.Icon(UIFont.Symbol.knightlenun),
            Enabled = !glueBusy,
            Action = _ => OpenSequenceMelody(block.Clip),
        };
    }

    // Opens the clip in the editor, ready to sequence its melody.
    internal void OpenSequenceMelody(LoopClip clip)
    {
        // Nothing happens without a clip editor or for a clip with no sample. Edit must load the
        // clip before the editor switches into melody mode.
        if (clipEditor is null || clip?.Sample is null) return;
        clipEditor.Edit(clip);
        clipEditor.EnterMelody();
        viewDirty = true;
    }

    /// <summary>
    /// This uses the "sequence" verb, so a newly placed wave's undo label reads "place … to
    /// sequence".
    /// </summary>
    internal string MelodyBankEntry(Guid entryId) =>
        ClipForBankEntry(entryId, "sequence", OpenSequenceMelody);

    // Opens the clip in the editor, ready to chop it into a drum kit.
    internal void OpenDrumChop(LoopClip clip)
    {
        if (clipEditor is null || clip?.Sample is null) return;
        clipEditor.Edit(clip);
        clipEditor.EnterChop();
        viewDirty = true;
    }

    internal string ChopBankEntry(Guid entryId) =>
        ClipForBankEntry(entryId, "chop", OpenDrumChop);

    // A wave in the bank: open the first clip that plays it, or place it on a new channel of
    // its own and open that. open is the editor verb to land in.
    private string ClipForBankEntry(Guid entryId, string verb, Action<LoopClip> open)
    {
        // The entry lookup also covers the no-song case, because a null song makes the pattern
        // fail. A missing edit history gets the same message, since nothing could be placed.
        if (model.Song?.WaveBank.Entries.Find(entry => entry.Id == entryId) is not { } entry || editHistory is null)
            return "That wave is not in the song";
        // Channels are searched in song order, and the first clip whose sample uses this entry is
        // opened instead of a new one being made.
        var existing = model.Song.Channels
            .SelectMany(channel => channel.Clips)
            .FirstOrDefault(clip => clip.Sample?.EntryId == entryId);
        if (existing is not null)
        {
            open(existing);
            // The bar is reported one-based from the effective start tick: a clip starting at tick
            // 384 shows as bar 384 / 192 + 1 = 3.
            return $"{(verb == "chop" ? "Chopping" : "Sequencing")} \"{entry.Name}\" where it plays at bar {Selbevex.Core.ClipPlacementMath.EffectiveStartTick(existing) / 192 + 1}";
        }
        // This also gives back the inputs for fitting the wave's tempo, which are used below once
        // the clip exists.
        var regionTicks = DropRegionTicks(entry, out var tempoInput, out var renderId, out var renderSeconds);
        // The new clip spans at least one bar, even when the region is shorter than WholeBars can
        // round up.
        var spans = Math.Max(1, WholeBars(regionTicks / 192d));
        var channel = new Channel { Name = string.IsNullOrWhiteSpace(entry.Name) ? "Loop" : entry.Name };
        // The cast relies on BuildSampleClip returning an AddClipEdit here. The clip's id is kept
        // because the tempo fit below finds the clip by it.
        var add = (AddClipEdit)BuildSampleClip(channel, 0, spans, entry, 0, 0, regionTicks);
        var guid = add.Clip.Id;
        // The new channel and its clip form a single undo step. The predicate lists the wiring,
        // offset, repeat, loop-region and cue edits that this composite accepts as follow-ups.
        editHistory.Do(new CompositeEdit(
            $"place {channel.Name} to {verb}",
            new IEdit[] { new AddChannelEdit(channel, $"add a channel to {verb} {channel.Name}"), add })
        { AcceptsFollowUp = edit => edit is SetNotesOffsetEdit or DeleteWireEdit or AddWireEdit or SetClipRepeatEdit
                or SetLoopRegionEdit or AddCueEdit or RemoveCueEdit });
        // The tempo fit is started without being awaited, so the editor opens straight away on the
        // clip at its dropped length.
        if (tempoInput is not null) FitDroppedSampleAsync(channel, guid, entry.Id, tempoInput, renderId, renderSeconds);
        // The editor opens after the edit is done, so the clip already belongs to a channel in the
        // song.
        open(add.Clip);
        return $"Placed \"{entry.Name}\" on a new channel to {verb} it (Ctrl+Z takes it away)";
    }

    internal async Task<string> SendCuesToPadsAsync(Channel channel, LoopClip clip)
    {
        // Only the message is returned. The suffix tells the user the change can be undone.
        var (message, _) = await RunCuesToPadsAsync(channel, clip, " — Ctrl+Z undoes");
        return message;
    }

    // The new kit's pattern clip becomes the selection, and its channel the selected one.
    private void SelectCuesToPadsResult(SampleCuePads.Result made)
    {
        // Only the new kit's pattern clip stays selected. If the kit channel is not found,
        // SelectChannel is passed null.
        foreach (var block in model.Blocks)
            block.Selected = block.Clip is not null && block.Clip.Id == made.PatternClipId;
        SelectChannel(model.Song?.Channels.Find(channel => channel.Id == made.KitChannelId), null, false);
        viewDirty = true;
    }

    // A hoisted block dropped on the row it shows on stays with the row that owns it.
    private static int DropOwnerRow(SequencerBlockVm block, int targetRow)
    {
        // Only a drop back onto the row the hoisted block is drawn on is redirected. Say a block
        // owned by row 5 is shown hoisted on row 2: a drop on row 2 returns 5, and a drop on row 3
        // returns 3.
        if (!block.IsHoisted || targetRow != block.Channel) return targetRow;
        return block.OwnerRow;
    }

    // The pressed block, plus every other selected clip on a visible row, moves as one group.
    private void GatherDragGroup(SequencerBlockVm hit)
    {
        // The group is rebuilt from scratch on every press, and copying starts off and is only
        // switched on later in the drag.
        dragGroup.Clear();
        dragMembers.Clear();
        dragCopying = false;
        dragGroup.Add(hit);
        // An unselected or clip-less pressed block drags alone, even if other blocks are selected.
        if (hit.Clip is not null && hit.Selected)
        {
            // Keying by clip id means a clip drawn as two blocks, one hoisted and one on its own
            // row, joins the group only once.
            var byClip = new Dictionary<Guid, SequencerBlockVm> { [hit.Clip.Id] = hit };
            foreach (var block in model.Blocks)
            {
                // Unselected blocks, ghosts and blocks on hidden rows never join the group.
                if (!block.Selected || block.Clip is null || block.IsGhost || RowIsHidden(block.Channel)) continue;
                if (!byClip.TryGetValue(block.Clip.Id, out var seen))
                {
                    byClip[block.Clip.Id] = block;
                    dragGroup.Add(block);
                }
                else if (seen != hit && seen.IsHoisted && !block.IsHoisted)
                {
                    // A clip shown twice moves by its block on its own row, not the hoisted one.
                    dragGroup[dragGroup.IndexOf(seen)] = block;
                    // The pressed block itself is never swapped out, even when it is the hoisted
                    // copy.
                    byClip[block.Clip.Id] = block;
                }
            }
        }
        // Blocks without a clip stay in dragGroup for drawing but add no member to the planned
        // move.
        foreach (var block in dragGroup)
        {
            if (block.Clip is not null)
                dragMembers.Add(new ClipGroupDrag.Member(block.Clip, block.Channel, block.OwnerRow, block.IsHoisted));
        }
        var groupIds = new HashSet<Guid>();
        foreach (var member in dragMembers) groupIds.Add(member.Clip.Id);
        // Copy snapping keeps the group's own edges, because the originals stay where they are.
        // Move snapping leaves them out, so a moving clip cannot snap to where it started.
        var candidates = new List<LoopClip>(SnapCandidates());
        snapEdgesCopy = ClipSnapMath.EdgesOf(candidates, null);
        snapEdgesMove = ClipSnapMath.EdgesOf(candidates.Where(clip => !groupIds.Contains(clip.Id)), null);
    }

    private bool IsBeingMoved(SequencerBlockVm block)
    {
        // During a copy the originals stay put, so nothing counts as being moved. Otherwise a
        // block matches by identity or by sharing a clip with a group member, so both blocks of a
        // hoisted clip show as moving.
        if (mode != DragMode.Block || dragCopying) return false;
        foreach (var member in dragGroup)
        {
            if (member == block || member.Clip is not null && ReferenceEquals(member.Clip, block.Clip)) return true;
        }
        return false;
    }

    private IEnumerable<LoopClip> DragGroupClips()
    {
        foreach (var member in dragMembers) yield return member.Clip;
    }

    // How far the drag has carried the grabbed block: rows, and ticks for a clip.
    private (int Rows, int Ticks) DragOffset()
    {
        // A clip-less block moves only by rows.
        if (dragBlock?.Clip is null) return (dragTargetChannel - (dragBlock?.Channel ?? 0), 0);
        // A negative target tick means no tick-precise target, so the bar start is used. A target
        // of bar 4 gives tick 768, and for a clip starting at tick 576 the offset is 192 ticks.
        var targetTick = dragTargetTick >= 0 ? dragTargetTick : dragTargetBar * 192;
        return (dragTargetChannel - dragBlock.Channel, targetTick - ClipPlacementMath.EffectiveStartTick(dragBlock.Clip));
    }

    private void CommitGroupDrop()
    {
        var (rows, ticks) = DragOffset();
        var copying = dragCopying;
        // A move with no offset does nothing, but a copy with no offset still makes copies on top
        // of the originals.
        if (!copying && rows == 0 && ticks == 0) return;
        var channels = model.Song.Channels;
        // A null plan means the group cannot be placed, and the drop is dropped without any edit.
        var placements = ClipGroupDrag.Plan(channels, dragMembers, rows, ticks, copying, RowIsHidden);
        if (placements is null) return;
        var edits = new List<IEdit>();
        var copyIds = new HashSet<Guid>();
        foreach (var placement in placements)
        {
            // The bar is the whole-bar part of the planned start. StoredTick turns the start into
            // the form that is stored on the clip.
            var bar = placement.ToStartTick / 192;
            var storedTick = ClipSnapMath.StoredTick(placement.ToStartTick);
            if (copying)
            {
                // Each copy gets a new id and the planned placement. Its id is recorded so the
                // selection can move to it afterwards.
                var copy = LoopClipCopy.CloneWithNewId(placement.Clip);
                copy.Bar = bar;
                copy.StartTick = storedTick;
                copyIds.Add(copy.Id);
                edits.Add(new AddClipEdit(channels[placement.ToRow].Id, copy));
            }
            else
            {
                edits.Add(new MoveClipEdit(placement.Clip.Id, channels[placement.FromRow].Id, placement.Clip.Bar,
                    channels[placement.ToRow].Id, bar, placement.Clip.StartTick, storedTick));
            }
        }
        var what = placements.Count == 1 ? "clip" : placements.Count + " clips";
        // A single clip move goes in as a plain MoveClipEdit, without a composite label around it.
        if (!copying && edits.Count == 1)
        {
            editHistory.Do(edits[0]);
            return;
        }
        editHistory.Do(new CompositeEdit(copying ? "copy " + what : "move " + what, edits));
        // Only a copy moves the selection and shows a status message.
        if (!copying) return;
        var sourceIds = new HashSet<Guid>();
        foreach (var placement in placements) sourceIds.Add(placement.Clip.Id);
        // The copies take the selection over from the clips they were copied from.
        foreach (var block in model.Blocks)
        {
            if (block.Clip is null) continue;
            if (copyIds.Contains(block.Clip.Id)) block.Selected = true;
            else if (sourceIds.Contains(block.Clip.Id)) block.Selected = false;
        }
        StatusBar.ShowTransient("Copied " + what + " — Ctrl+Z undoes");
    }

    private void CommitBlockMove()
    {
        // A clip drop with a song, an edit history and planned members always goes through the
        // group path. The code below handles clip-less blocks, and clip blocks when those are not
        // all present.
        if (dragBlock.Clip is not null && model.Song is not null && editHistory is not null && dragMembers.Count > 0)
        {
            CommitGroupDrop();
            return;
        }
        // A clip-less block uses -1 as its start tick, so its no-change test compares against the
        // target tick.
        var fromTick = dragBlock.Clip?.StartTick ?? -1;
        var fromRow = dragBlock.OwnerRow;
        var toRow = DropOwnerRow(dragBlock, dragTargetChannel);
        // A drop back onto the same row, bar and tick changes nothing.
        if (toRow == fromRow && dragTargetBar == dragBlock.Bar && dragTargetTick == fromTick) return;
        if (dragBlock.Clip is not null)
        {
            // A drop outside the song's rows is ignored.
            if (model.Song is null || toRow < 0 || toRow >= model.Song.Channels.Count) return;
            var length = ClipPlacementMath.EffectiveLengthTicks(dragBlock.Clip);
            var start = dragTargetTick >= 0 ? dragTargetTick : dragTargetBar * 192;
            // The drop is refused when the target lane already has a clip over the span from start
            // to start plus length. The dragged clip is passed in so that its own space does not
            // block it.
            if (HoistMath.LaneOccupied(model.Song.Channels, model.Song.Channels[toRow], start, start + length, dragBlock.Clip)) return;
        }
        else
        {
            // A clip-less block may only land on a free cell, or on a cell held by itself or by
            // its own clip.
            blockIndex.TryGetValue(BlockKey(dragTargetChannel, dragTargetBar), out var occupant);
            if (occupant is not null && occupant != dragBlock && !ReferenceEquals(occupant.Clip, dragBlock.Clip)) return;
        }
        if (dragBlock.Clip is not null && model.Song is not null && editHistory is not null)
        {
            editHistory.Do(new MoveClipEdit(dragBlock.Clip.Id, model.Song.Channels[fromRow].Id, dragBlock.Bar,
                model.Song.Channels[toRow].Id, dragTargetBar, fromTick, dragTargetTick));
            return;
        }
        // A clip-less block moves inside the view's index alone, with no undo step. Its old key is
        // removed before the new one is written.
        blockIndex.Remove(BlockKey(dragBlock.Channel, dragBlock.Bar));
        dragBlock.Channel = dragTargetChannel;
        dragBlock.Bar = dragTargetBar;
        blockIndex[BlockKey(dragTargetChannel, dragTargetBar)] = dragBlock;
    }

    // Trimming a clip's start to a content offset needs the channel's notes-offset wiring;
    // any wire it lacks is added in the same undo step as the trim.
    private IEdit WithNotesOffsetRoute(Channel channel, IEdit resize, int? toContentOffset)
    {
        // A null, zero or negative offset needs no wiring, so the resize is returned unchanged.
        if (toContentOffset is not > 0) return resize;
        var missing = ModuleRegistry.MissingNotesOffsetWires(channel);
        if (missing.Count == 0) return resize;
        var edits = new List<IEdit>();
        // The missing wires come before the resize inside one composite, so one undo takes back
        // both the wires and the trim.
        foreach (var (wire, anchor) in missing) edits.Add(new AddWireEdit(channel.Id, wire, anchor));
        edits.Add(resize);
        return new CompositeEdit("trim clip start", edits);
    }

    // Where in its content the block's first tile starts, as a fraction of one tile.
    private float ContentStartFraction(SequencerBlockVm block)
    {
        var clip = ClipOfBlock(block);
        if (clip is null || !block.TileLengthBars.HasValue || !HasContentWindow(clip)) return 0f;
        // While this block is being slipped, the preview offset is shown instead of the stored
        // one.
        var offset = mode == DragMode.SlipBlock && block == dragBlock ? slipTargetOffset : clip.ContentOffsetTicks;
        // A decoded sample with an intro takes its loop start from the intro layout rather than
        // from a pattern length.
        if (clip.Sample?.IntroStart is not null && SampleFramesOf(clip) is { } frames && SampleClipMath.HasIntro(clip.Sample, frames))
            return SampleClipFace.For(clip, frames, offset, ClipPlacementMath.EffectiveLengthTicks(clip)).LoopStartFraction;
        var patternTicks = PatternBarsOf(clip) * 192d;
        if (offset <= 0 || patternTicks <= 0d) return 0f;
        // The offset wraps at one pattern length. A 600-tick offset on a 2-bar (384-tick) pattern
        // gives 216 / 384 = 0.5625.
        var fraction = offset % patternTicks / patternTicks;
        // Fractions below 0.0001 snap to 0, so rounding noise does not shift the first tile.
        return fraction < 0.0001 ? 0f : (float)fraction;
    }

    // The frame count of a sample clip's decoded audio, or null while it is not decoded.
    private static long? SampleFramesOf(LoopClip clip)
    {
        if (clip?.Sample is null) return null;
        var renderer = SongRepository.Renderer;
        // A missing renderer, a bank entry with no PCM, or an empty left channel all count as not
        // decoded.
        if (renderer is null || !renderer.TryGetBankEntryPcm(clip.Sample.EntryId, out var left, out var right, out _)
            || left.Length == 0)
            return null;
        // The shorter of the two channels is used. A sample with no right channel falls back to
        // the left length.
        return Math.Min(left.Length, right?.Length ?? left.Length);
    }

    private SampleClipFace.Layout? IntroLayoutOf(SequencerBlockVm block, float lengthBars)
    {
        // A ghost draws the clip it copies, so its intro comes from that source clip.
        var clip = block.IsGhost ? block.GhostSourceClip : block.Clip;
        if (!block.IntroWaveSource.HasValue || clip?.Sample?.IntroStart is null
            || SampleFramesOf(clip) is not { } frames || !SampleClipMath.HasIntro(clip.Sample, frames))
            return null;
        var offset = mode == DragMode.SlipBlock && block == dragBlock ? slipTargetOffset : clip.ContentOffsetTicks;
        // The block's length in bars becomes ticks at 192 per bar for the layout.
        return SampleClipFace.For(clip, frames, offset, lengthBars * 192f);
    }

    // The intro's wave sits under a veil at the block's left, and the loop's wave fills the rest.
    private void BindIntro(BlockView view, SequencerBlockVm block, SampleClipFace.Layout? layout, float introPx, float width, int height, int ci)
    {
        // When there is no intro to show, or no width to show it in, the intro is hidden and the
        // loop wave goes back to the block's left edge. Without that reset, a wave shifted for an
        // earlier intro would stay offset.
        if (layout is not { ShowsIntro: true } face || introPx <= 0f)
        {
            HideIntro(view);
            view.Wave.ElementTrait<PositionTrait>().Set(new TVVector(0f, 0f));
            return;
        }
        // With waves off, or no intro source, the intro wave gets default data.
        var wave = wavesEnabled && block.IntroWaveSource is { } source ? GetWaveData(source, false) : default;
        view.IntroWave.Data = wave.Data;
        view.IntroWave.RenderMode = waveRenderMode;
        view.IntroWave.TileCount = 1;
        view.IntroWave.FirstTileStartFraction = face.IntroFrom;
        // The intro's share of the wave is clamped to between 0.0001 and 1, so the drawn tile
        // never has zero or negative width.
        view.IntroWave.LastTileFraction = Math.Clamp(face.IntroTo - face.IntroFrom, 0.0001f, 1f);
        view.IntroWave.Tint = waveTint[ci];
        view.IntroWave.ElementTrait<PositionTrait>().Set(new TVVector(0f, 0f));
        view.IntroWave.ElementTrait<SizeTrait>().Set(new TVVector(introPx, height));
        view.IntroVeil.ElementTrait<PositionTrait>().Set(new TVVector(0f, 0f));
        view.IntroVeil.ElementTrait<SizeTrait>().Set(new TVVector(introPx, height));
        // The loop wave takes what the intro leaves. When less than one pixel is left, it is given
        // zero width.
        var loopWidth = Math.Max(0f, width - introPx);
        view.Wave.FirstTileStartFraction = face.LoopStartFraction;
        view.Wave.ElementTrait<PositionTrait>().Set(new TVVector(introPx, 0f));
        view.Wave.ElementTrait<SizeTrait>().Set(new TVVector(loopWidth >= 1f ? loopWidth : 0f, height));
    }
}
