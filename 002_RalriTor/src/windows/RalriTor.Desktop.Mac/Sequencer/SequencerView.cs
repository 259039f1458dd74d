/*
 * Drags and places items from the Explorer onto the sequencer grid. While a drag moves, it shows
 * drop scrims, a badge that follows the cursor, and a ghost block as long as the clip that would
 * be placed. A release or an explicit place resolves a channel row and bar, then sends the payload
 * by kind to a placer for pack loops, patterns, bank entries, external items or loops. Each
 * placement is applied through editHistory.Do, and occupancy is read from blockIndex by
 * BlockKey(row, bar), at 192 ticks per bar. The async paths (external fetch, slice decoding, tempo
 * detection) capture the song and history before awaiting and drop their result if either was
 * replaced meanwhile.
 */
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Selbevex.Core;
using Selbevex.Legacy.Packs;
using Selbevex.Services;
using Selbevex.Audio;
using RalriTor.Audio;
using RalriTor.Data;

namespace RalriTor;

public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
{
    // --- loop-browser drag-and-drop ---

    /// <summary>An Explorer drag moved — show the drop preview over a valid cell, else hide it.</summary>
    void HandleExplorerDragMoved(ExplorerDragPayload payload, Vector2 globalPos)
    {
        // Trick payloads have their own preview path, so none of the scrim, badge or ghost work
        // below runs for them.
        if (payload.Kind == ExplorerDragKind.Trick)
        {
            HandleTrickDragMoved(payload, globalPos);
            return;
        }
        EnsureDragDropVisuals();
        // Each channel row gets a scrim decided by ExplorerDropTargetValid, so the user sees which
        // rows accept this payload before reaching a cell.
        ShowDropScrims(channel => ExplorerDropTargetValid(payload, channel));
        // The lifted item follows the cursor as a small labelled badge.
        if (dragDropBadgeShown != payload.Name)
        {
            // The badge text is set only when it differs from the cached string, which avoids
            // resetting the text trait on every mouse move.
            dragDropBadgeShown = payload.Name;
            dragDropBadgeText!.ElementTrait<TextTrait>().Set(new TVText(payload.Name));
        }
        dragDropBadge!.Visible = true;
        dragDropBadge.ElementTrait<PositionTrait>().Set(new TVVector(globalPos.X + 14f, globalPos.Y + 18f));
        dragDropBadge.ElementTrait<SizeTrait>().Set(new TVVector(120f, 20f));
        dragDropBadgeText!.ElementTrait<SizeTrait>().Set(new TVVector(116f, 18f));
        if (IsNewChannelDropZone(globalPos))
        {
            // Over the new-channel zone no existing row is a target, so every scrim is turned off.
            ShowDropScrims(_ => false);
            // rowTop[ChannelCount] is the top of the slot just below the last row; subtracting
            // panY converts it to screen space.
            float top = rowTop[model.ChannelCount] - panY;
            dragDropGhost!.ElementTrait<PositionTrait>().Set(new TVVector(-panPx, top + 1f));
            // The ghost is at least one bar wide, and its height is clipped to what remains of the
            // viewport with an 8-pixel floor, so it stays visible near the bottom edge.
            dragDropGhost.ElementTrait<SizeTrait>().Set(new TVVector(
                System.Math.Max(1, ExplorerPlacementBars(payload)) * barWidth - 2f,
                System.Math.Max(8f, System.Math.Min(rowHeight, viewportHeight - top) - 2f)));
            dragDropGhost.ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(() => GustUI.Resources.StaticResources.Theme.AccentSelection * 0.35f));
            // Pack loops get no suffix here, since their placement plan chooses the channel
            // itself.
            string label = payload.Kind != ExplorerDragKind.PackLoop ? payload.Name + " — new channel" : payload.Name;
            dragDropBadgeText.ElementTrait<TextTrait>().Set(new TVText(label));
            dragDropBadgeText.ElementTrait<SizeTrait>().Set(new TVVector(252f, 18f));
            // Caching the longer label makes the next move outside the zone see a different string
            // and restore the plain name.
            dragDropBadgeShown = label;
            dragDropBadge.ElementTrait<SizeTrait>().Set(new TVVector(260f, 20f));
            return;
        }
        Vector2 origin = bodyPanel.GetActualXnaPosition();
        if (LoopBrowserMath.TryDropCell(globalPos.X, globalPos.Y, origin.X, origin.Y, bodyWidth, viewportHeight, panPx, barWidth, rowHeight, model.ChannelCount, EditBars, out int channelRow, out int bar))
        {
            // TryDropCell's row is replaced by RowAtY, which follows the actual row layout (rows
            // can differ in height, see RowHeightOf); TryDropCell still decides whether the point
            // is on the grid at all.
            channelRow = RowAtY(globalPos.Y - origin.Y);
            if (model.Song != null && ExplorerDropTargetValid(payload, model.Song.Channels[channelRow]))
            {
                // PlacementLength counts the free bars from the cursor bar, up to the payload's
                // length and EditBars. A zero result means the cell is taken.
                int length = LoopBrowserMath.PlacementLength(bar, ExplorerPlacementBars(payload), EditBars,
                    b => blockIndex.ContainsKey(BlockKey(channelRow, b)));
                Color color = model.RowColors[channelRow];
                dragDropGhost!.ElementTrait<PositionTrait>().Set(new TVVector(bar * barWidth - panPx, RowScreenTop(channelRow) + 1f));
                dragDropGhost.ElementTrait<SizeTrait>().Set(new TVVector(System.Math.Max(1, length) * barWidth - 2f, RowHeightOf(channelRow) - 2));
                // An occupied cell still shows a one-bar ghost, but faint (alpha 0.15), instead of
                // hiding the preview.
                dragDropGhost.ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(color * (length > 0 ? BlockFaceBackgroundAlpha : 0.15f)));
                return;
            }
        }
        HideDragGhost();
    }

    /// <summary>A release ends the drag: hide the ghost, and drop on a channel if over one.</summary>
    void HandleExplorerDragDropped(ExplorerDragPayload payload, Vector2 globalPos)
    {
        // The visuals are cleared before any early return, so a drop that places nothing never
        // leaves a ghost, scrim or badge on screen.
        HideDragGhost();
        ClearDropScrims();
        if (dragDropBadge != null)
        {
            dragDropBadge.Visible = false;
        }
        if (editHistory is null || model.Song is null)
        {
            return;
        }
        if (payload.Kind == ExplorerDragKind.Trick)
        {
            DropTrick(payload, globalPos);
            return;
        }
        if (IsNewChannelDropZone(globalPos))
        {
            DropIntoNewChannel(payload);
            return;
        }
        Vector2 origin = bodyPanel.GetActualXnaPosition();
        if (!LoopBrowserMath.TryDropCell(globalPos.X, globalPos.Y, origin.X, origin.Y, bodyWidth, viewportHeight, panPx, barWidth, rowHeight, model.ChannelCount, EditBars, out int channelRow, out int bar))
        {
            return;
        }
        // As in the drag preview, the row comes from RowAtY so that the drop lands on the row the
        // ghost was drawn over.
        channelRow = RowAtY(globalPos.Y - origin.Y);
        PlaceExplorerPayload(payload, channelRow, bar);
    }

    /// <summary>Places an Explorer payload onto the channel at <paramref name="channelRow"/> at <paramref name="bar"/>.</summary>
    void PlaceExplorerPayload(ExplorerDragPayload payload, int channelRow, int bar)
    {
        Channel channel = model.Song!.Channels[channelRow];
        // Pack loops are tested before the master check: the import plan picks its own channel, so
        // a pack loop dropped over the master row is still placed.
        if (payload.Kind == ExplorerDragKind.PackLoop)
        {
            PlacePackLoop(payload, bar);
            return;
        }
        if (channel.IsMaster)
        {
            StatusBar.ShowTransient("Nothing can be placed on the master channel");
            return;
        }
        switch (payload.Kind)
        {
            case ExplorerDragKind.Pattern:
                PlaceExplorerPattern(payload, channel, channelRow, bar);
                return;
            case ExplorerDragKind.BankEntry:
                PlaceExplorerBankEntry(payload, channel, channelRow, bar);
                return;
            case ExplorerDragKind.External:
                // The returned Task is not awaited, so this method returns before the audio
                // arrives; the async placer rechecks the song itself.
                PlaceExplorerExternalAsync(payload, channel, channelRow, bar);
                return;
            default:
                PlaceExplorerLoop(payload, channel, channelRow, bar);
                return;
        }
    }

    /// <summary>Places an Explorer payload on the selected channel, at the first free bar from the playhead.</summary>
    void PlaceOnExplorerChannel(ExplorerDragPayload payload)
    {
        if (editHistory is null || model.Song is null)
        {
            return;
        }
        Channel? channel = ExplorerSelectedChannel();
        // IndexOf returns -1 when the selected channel is no longer in the song, which is handled
        // the same as having no selection.
        int channelRow = channel is null ? -1 : model.Song.Channels.IndexOf(channel);
        if (channel is null || channelRow < 0)
        {
            StatusBar.ShowTransient("Select a channel to place \"" + payload.Name + "\" on");
            return;
        }
        // The start is the playhead's whole bar clamped into the edit range; for example, a
        // playhead at 3.7 bars starts at bar 3.
        int bar = System.Math.Clamp((int)System.Math.Floor(CurrentPlayheadBars), 0, System.Math.Max(0, EditBars - 1));
        // This walks forward past occupied bars but stops at the last bar even if that one is
        // taken; for example, with bars 3 and 4 filled it settles on 5. The placer then deals with
        // an occupied final cell.
        while (bar < EditBars - 1 && blockIndex.ContainsKey(BlockKey(channelRow, bar)))
        {
            bar++;
        }
        PlaceExplorerPayload(payload, channelRow, bar);
    }

    /// <summary>Drops an Explorer pack loop at <paramref name="bar"/>.</summary>
    void PlacePackLoop(ExplorerDragPayload payload, int bar)
    {
        if (model.Song is null || editHistory is null)
        {
            return;
        }
        // The pack is reopened at drop time because the payload holds only its id, and the pack
        // may have been uninstalled since the browser listed it.
        LoopPackContents? contents = InstalledLoopPacks.Current.Open(payload.PackId);
        if (contents is null)
        {
            StatusBar.ShowTransient("That loop pack is no longer installed");
            return;
        }
        ImportPackLoopEdit? plan = LoopPackImport.Plan(model.Song, contents.Manifest, contents.PackSong, payload.PackLoopId, bar, out string error);
        if (plan is null)
        {
            StatusBar.ShowTransient(error);
            return;
        }
        // The plan's instrument is rehydrated before the edit runs, so the instrument is ready by
        // the time the edit adds it to the song.
        SongRehydration.Rehydrate(plan.Instrument);
        LoopPreview.Stop();
        editHistory.Do(plan);
        // The channel is found by the plan's ClipChannelId after the edit runs. If it is not found
        // the name is empty and the " on …" part of the message is left out.
        string channelName = model.Song.Channels.Find(c => c.Id == plan.ClipChannelId)?.Name ?? "";
        // The bar reported is the one in the plan's clip, not the bar that was requested.
        StatusBar.ShowTransient("Placed \"" + payload.Name + "\" at bar " + plan.Clip.Bar + (channelName.Length > 0 ? " on " + channelName : ""));
    }

    /// <summary>
    /// Places an Explorer Pattern as a clip on a synth channel; a Pattern that stands for a
    /// pack loop is placed as that loop.
    /// </summary>
    void PlaceExplorerPattern(ExplorerDragPayload payload, Channel channel, int channelRow, int bar)
    {
        Pattern? pattern = model.Song!.Patterns.Find(p => p.Id == payload.PatternId);
        if (pattern is null)
        {
            return;
        }
        // A pattern backed by a pack loop is rerouted as a Loop payload with Quarter -1, which
        // means the whole loop, and with its pack id or Guid.Empty.
        LegacyLoop? loop = PackLoopBehind(pattern);
        if (loop != null)
        {
            PlaceExplorerLoop(new ExplorerDragPayload
            {
                Kind = ExplorerDragKind.Loop,
                Name = payload.Name,
                Loop = loop,
                PackId = pattern.PackId ?? Guid.Empty,
                Quarter = -1,
            }, channel, channelRow, bar);
            return;
        }
        // An empty chain marks a loop channel, which cannot play a pattern.
        if (channel.Chain.Count == 0)
        {
            StatusBar.ShowTransient("Patterns need a synth/module channel — \"" + channel.Name + "\" is a loop channel");
            return;
        }
        int length = LoopBrowserMath.PlacementLength(bar, WholeBarsOf(pattern), EditBars,
            b => blockIndex.ContainsKey(BlockKey(channelRow, b)));
        if (length == 0)
        {
            StatusBar.ShowTransient("That cell is occupied");
            return;
        }
        // A pattern clip references the pattern by id and spans the free length found above, which
        // may be shorter than the pattern.
        var clip = new LoopClip { Bar = bar, LengthBars = length, PatternId = pattern.Id };
        LoopPreview.Stop();
        editHistory!.Do(new AddClipEdit(channel.Id, clip));
        // The pattern's face is invalidated for this channel so its block is redrawn with the new
        // clip.
        SongRepository.InvalidatePatternFace(pattern, channel, null);
        StatusBar.ShowTransient("Placed " + payload.Name + " at bar " + bar + " on " + channel.Name);
    }

    /// <summary>Places an Explorer bank entry (chop / sample) as a clip on a channel the bank entry is native to.</summary>
    void PlaceExplorerBankEntry(ExplorerDragPayload payload, Channel channel, int channelRow, int bar)
    {
        WaveBankEntry? entry = model.Song!.WaveBank.Entries.Find(e => e.Id == payload.BankEntryId);
        if (entry is null)
        {
            return;
        }
        // An element drops at its true length — its declared bars, else the whole bars
        // its region covers, else a guessed length.
        int height = DropRegionTicks(entry, out Func<SampleTempoInput?>? detect, out long detectFrames, out int detectRate);
        // Ticks are turned into bars at 192 per bar; for example, 768 ticks gives WholeBars(4.0).
        int length = LoopBrowserMath.PlacementLength(
            bar, WholeBars(height / 192d), EditBars,
            b => blockIndex.ContainsKey(BlockKey(channelRow, b)));
        if (length == 0)
        {
            StatusBar.ShowTransient("That cell is occupied");
            return;
        }
        // Unresolved tempo awaits the detection sweep.
        LoopClip clip = PlaceSampleClip(channel, bar, length, entry, 0, 0, height, payload.Name, awaitsTempo: detect != null);
        if (detect != null)
        {
            // The detected reading replaces the fallback on its own Amend.
            FitDroppedSampleAsync(channel, clip.Id, entry.Id, detect, detectFrames, detectRate);
        }
    }

    /// <summary>
    /// Detects the dropped sample's tempo in the background, then amends the placement with a
    /// FitSampleToTempoEdit that records the detected bars and BPM and, where room allows, resizes
    /// the clip.
    /// </summary>
    async Task FitDroppedSampleAsync(Channel channel, Guid clipId, Guid entryId, Func<SampleTempoInput?> detect, long frames, int rate)
    {
        // History and song are captured before the await; the check after it drops the result if
        // either was swapped while detection ran.
        EditHistory? history = editHistory;
        Song? song = model.Song;
        SampleTempoResult result = await SongRepository.DetectTempoAsync(detect).ConfigureAwait(true);
        // A blank entry receives the detected values, so the real bank entry is changed only
        // through the edit below.
        var fitted = new WaveBankEntry();
        if (!SampleTempo.ApplyTo(fitted, result) || history != editHistory || song != model.Song)
        {
            return;
        }
        LoopClip? clip = channel.Clips.Find(c => c.Id == clipId);
        // The clip may have been deleted or replaced during detection; it is looked up by id and
        // must still carry a sample.
        if (clip?.Sample is null)
        {
            return;
        }
        // These defaults keep the clip's current region and length when no bar count was detected,
        // so the amend then records only the tempo fields.
        double region = clip.Sample.RegionTicks;
        int regionBars = clip.LengthBars;
        int regionTicks = clip.LengthTicks;
        if (fitted.DeclaredBars is double bars)
        {
            double detected = bars;
            // Once the tempo is in hand its header length pins the bars
            // the clip keeps (unless that grows the extent onto a neighbouring block —
            // then it keeps its own; never shrinks, never overlaps).
            region = SampleClipMath.DropRegionTicks(frames, rate, song!.Bpm, System.Math.Max(1, song.BeatsPerBar), detected, null);
            // A row of -1 (channel gone from the view) gives length 0, so the clip keeps its
            // current size.
            int row = RowOfChannel(channel.Id);
            int length = row < 0 ? 0 : LoopBrowserMath.PlacementLength(
                clip.Bar, WholeBars(region / 192d), EditBars,
                b => blockIndex.TryGetValue(BlockKey(row, b), out SequencerBlockVm? block) && !ReferenceEquals(block.Clip, clip));
            if (length > 0)
            {
                // Example: 4 free bars and a region of 700 ticks give 700, stored as a partial
                // length. A region of 768 or more is capped at 768, which fills the bars exactly
                // and is stored as -1.
                int lengthTicks = System.Math.Min(length * 192, System.Math.Max(1, (int)System.Math.Round(region)));
                regionBars = length;
                regionTicks = lengthTicks == length * 192 ? -1 : lengthTicks;
            }
        }
        // Amend rather than Do: PlaceSampleClip's composite accepts this follow-up only for the
        // same clip id.
        history!.Amend(new FitSampleToTempoEdit(channel.Id, clipId, entryId, fitted.DeclaredBars, fitted.SourceBpm, fitted.BpmSource,
            region, regionBars, regionTicks));
    }

    /// <summary>
    /// Drop length in ticks for a sample element: its declared bars (four for a pack loop),
    /// else the whole bars its region covers at the song tempo, else four bars. With no bars
    /// and no tempo to go on, <paramref name="detect"/> carries the input for a later detection.
    /// </summary>
    int DropRegionTicks(WaveBankEntry entry, out Func<SampleTempoInput?>? detect, out long frames, out int rate)
    {
        detect = null;
        frames = 0;
        rate = 0;
        // Loop-backed entries with no declared bars are treated as four bars.
        double? declaredBars = entry.DeclaredBars ?? (entry.LoopId.HasValue ? (double?)4 : null);
        NaiveSongRenderer? renderer = SongRepository.Renderer;
        // Without decoded PCM from the renderer, nothing can be measured, and control falls
        // through to the bar-count fallback at the end.
        if (renderer != null && renderer.TryGetBankEntryPcm(entry.Id, out short[] left, out short[] right, out rate) && left.Length != 0 && rate > 0)
        {
            // SourceLengthFrames, when positive, trims the region to the source length without
            // going past the decoded buffer.
            long regionFrames = entry.SourceLengthFrames > 0 ? System.Math.Min(left.Length, entry.SourceLengthFrames) : left.Length;
            frames = regionFrames;
            // Only a tempo read from the file header counts as a source BPM here; other sources
            // are ignored.
            double? sourceBpm = entry.BpmSource == BpmSource.Header ? entry.SourceBpm : null;
            if (!declaredBars.HasValue && entry.BpmSource == BpmSource.None)
            {
                var resolved = new WaveBankEntry();
                // Before falling back to detection, a cheap resolution from frame count, sample
                // rate and file name is tried.
                SampleTempo.ApplyTo(resolved, SampleTempo.Resolve(new SampleTempoQuery { Frames = regionFrames, SampleRate = rate, FileName = entry.Name }));
                if (resolved.DeclaredBars.HasValue)
                {
                    declaredBars = resolved.DeclaredBars;
                }
                else
                {
                    // Out parameters cannot be captured by a lambda, so the rate is copied into a
                    // local; the song BPM is also frozen at drop time.
                    int sampleRate = rate;
                    double songBpm = model.Song!.Bpm;
                    detect = () => new SampleTempoInput(SampleTempo.MonoHead(left, right, (int)regionFrames, sampleRate), sampleRate, regionFrames, songBpm);
                }
            }
            return SampleClipMath.DropRegionTicks(regionFrames, rate, model.Song!.Bpm, System.Math.Max(1, model.Song.BeatsPerBar), declaredBars, sourceBpm);
        }
        // Example: no PCM and no declared bars gives 4 × 192 = 768 ticks. detect stays null on
        // this path, so no tempo fit follows.
        return (int)System.Math.Round(declaredBars.GetValueOrDefault(4d) * 192d);
    }

    /// <summary>Fetches an external item's audio, imports it into the song and places it at the drop cell.</summary>
    async Task PlaceExplorerExternalAsync(ExplorerDragPayload payload, Channel channel, int channelRow, int bar)
    {
        if (payload.Item is null || payload.Source is null)
        {
            return;
        }
        // Song and history are captured before the fetch so the check after the await can tell
        // whether the user switched songs.
        Song? song = model.Song;
        EditHistory? history = editHistory;
        WaveAudio? audio;
        try
        {
            StatusBar.ShowTransient("Fetching \"" + payload.Name + "\"…");
            audio = await payload.Source.GetAudioAsync(payload.Item, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Exceptions during the fetch go to a kept toast, while a null or empty result is
            // reported below through the service's last error.
            Toasts.Keep("Couldn't fetch \"" + payload.Name + "\": " + ex.Message, ToastKind.Problem);
            return;
        }
        if (audio is null || audio.Left.Length == 0)
        {
            StatusBar.ShowTransient(payload.Service?.LastError ?? "Couldn't fetch that one.");
            return;
        }
        // The row index must still be in range and still point at the same channel, since channels
        // may be removed or reordered while the audio downloads.
        if (song != model.Song || song is null || history is null || channelRow >= song.Channels.Count || song.Channels[channelRow] != channel)
        {
            StatusBar.ShowTransient("\"" + payload.Name + "\" arrived after the song changed — not placed");
            return;
        }
        // The import uses the target channel's source type, and decides whether the audio becomes
        // a loop or a plain bank entry.
        ExternalWaveImport.Imported? imported = ExternalWaveImport.Import(song, history, payload.Service, payload.Item, audio, channel.SourceChannelType, false, false);
        if (imported?.Entry is null)
        {
            Toasts.Keep("Couldn't import that one.", ToastKind.Problem);
            return;
        }
        // An import that produced a loop is placed as a whole loop (Quarter -1) with its pack and
        // channel type; otherwise it goes through the bank-entry path and its length logic.
        if (imported.Loop != null)
        {
            PlaceExplorerLoop(new ExplorerDragPayload
            {
                Kind = ExplorerDragKind.Loop,
                Name = payload.Name,
                Loop = imported.Loop,
                LoopGroup = imported.LoopPack,
                LoopType = ExternalTypeFor(imported),
                Quarter = -1,
            }, channel, channelRow, bar);
        }
        else
        {
            PlaceExplorerBankEntry(new ExplorerDragPayload
            {
                Kind = ExplorerDragKind.BankEntry,
                Name = payload.Name,
                BankEntryId = imported.Entry.Id,
            }, channel, channelRow, bar);
        }
    }

    /// <summary>
    /// Prefers a known channel type whose packs include the import's pack, and otherwise asks the
    /// importer for one; it is null when the import has no pack.
    /// </summary>
    static LegacyChannelType? ExternalTypeFor(ExternalWaveImport.Imported imported)
    {
        if (imported.LoopPack is null)
        {
            return null;
        }
        return SongRepository.ChannelTypes.FirstOrDefault(t => t.Packs.Contains(imported.LoopPack))
            ?? ExternalWaveImport.TypeFor(imported.LoopPack);
    }

    /// <summary>Places a pack loop whole, or the chosen quarter slices one bar each.</summary>
    void PlaceExplorerLoop(ExplorerDragPayload payload, Channel channel, int channelRow, int bar)
    {
        var quarters = new List<int>();
        // Negative quarters are skipped, and the Quarters list takes priority over the single
        // Quarter; an empty result means the whole loop.
        foreach (int quarter in payload.Quarters ?? Array.Empty<int>())
        {
            if (quarter >= 0)
            {
                quarters.Add(quarter);
            }
        }
        if (quarters.Count == 0 && payload.Quarter >= 0)
        {
            quarters.Add(payload.Quarter);
        }
        bool whole = quarters.Count == 0;
        double? declared = model.Song!.WaveBank.Entries.Find(e => e.LoopId == payload.Loop.BetterId)?.DeclaredBars;
        // Declared bars are rounded to whole bars, at least one; for example, 2.4 gives 384 ticks.
        // Without a declared value the loop defaults to 768 ticks (four bars).
        int regionTicks = declared is double bars && bars > 0d
            ? System.Math.Max(1, (int)System.Math.Round(bars)) * 192
            : 768;
        // Each chosen slice takes one bar, so slices need as many bars as there are quarters.
        int wanted = whole ? regionTicks / 192 : quarters.Count;
        int length = LoopBrowserMath.PlacementLength(bar, wanted, EditBars,
            b => blockIndex.ContainsKey(BlockKey(channelRow, b)));
        if (length == 0)
        {
            StatusBar.ShowTransient("That cell is occupied");
            return;
        }
        // When fewer bars are free than slices chosen, the trailing slices are dropped so each
        // remaining one still gets its own bar.
        if (!whole && length < quarters.Count)
        {
            quarters.RemoveRange(length, quarters.Count - length);
        }
        // Slice numbers are shown one-based; quarters 0 and 2 read "slices 1, 3".
        string placed = quarters.Count > 1
            ? payload.Name + " — slices " + string.Join(", ", quarters.ConvertAll(q => (q + 1).ToString(CultureInfo.CurrentCulture)))
            : payload.Name;
        WaveBankEntry? entry = model.Song.WaveBank.Entries.Find(e => e.LoopId == payload.Loop.BetterId);
        if (entry is null)
        {
            // A loop is placed through a bank entry; if none exists yet, one is added as its own
            // edit before the clip edit.
            entry = new WaveBankEntry
            {
                Name = payload.Loop.Name,
                PackId = payload.LoopGroup is { } group
                    ? group.BetterPackId
                    : payload.PackId != Guid.Empty ? payload.PackId : (Guid?)null,
                LoopId = payload.Loop.BetterId,
            };
            editHistory!.Do(new AddWaveBankEntryEdit(entry));
        }
        if (whole)
        {
            PlaceSampleClip(channel, bar, length, entry, 0, 0, regionTicks, payload.Name);
            // The clip is placed at once and the audio fetch is not awaited; the waveform is
            // redrawn when decoding finishes.
            FetchPlacedLoopAsync(payload.Loop, entry.Id, payload.Name);
            return;
        }
        PlaceLoopSlicesAsync(payload.Loop, channel, bar, entry, quarters, placed);
    }

    async Task FetchPlacedLoopAsync(LegacyLoop loop, Guid entryId, string name)
    {
        NaiveSongRenderer? renderer = SongRepository.Renderer;
        // If the renderer already holds this loop's PCM, there is nothing to fetch.
        if (loop is null || renderer is null || renderer.TryGetLoopPcm(loop.BetterId, out _, out _))
        {
            return;
        }
        try
        {
            if (!await SongRepository.EnsureLoopDecodedAsync(loop).ConfigureAwait(true))
            {
                StatusBar.ShowTransient("Couldn't fetch the audio for \"" + name + "\"");
                return;
            }
            // Invalidating the entry's waveform makes its blocks redraw from the newly decoded
            // audio.
            SongRepository.InvalidateBankEntryWaveform(entryId);
        }
        catch (Exception ex)
        {
            // Failures are logged to the console with the item name and also shown in the status
            // bar, since nothing awaits this Task.
            Console.WriteLine("[sequencer] placed loop fetch failed (" + name + "): " + ex.Message);
            StatusBar.ShowTransient("Couldn't fetch the audio for \"" + name + "\"");
        }
    }

    async Task PlaceLoopSlicesAsync(LegacyLoop loop, Channel channel, int bar, WaveBankEntry entry, List<int> quarters, string placed)
    {
        EditHistory? history = editHistory;
        Song? song = model.Song;
        NaiveSongRenderer? renderer = SongRepository.Renderer;
        if (renderer is null)
        {
            return;
        }
        // Slicing needs real frame counts, so the loop is decoded first if needed and the PCM
        // lookup is tried a second time.
        if (!renderer.TryGetBankEntryPcm(entry.Id, out short[] left, out _, out _) || left.Length == 0)
        {
            await SongRepository.EnsureLoopDecodedAsync(loop).ConfigureAwait(true);
            if (!renderer.TryGetBankEntryPcm(entry.Id, out left, out _, out _) || left.Length == 0)
            {
                StatusBar.ShowTransient("\"" + placed + "\" could not be decoded — not placed");
                return;
            }
        }
        // This runs after a possible await, so the edit is abandoned if the song or history
        // changed or the channel was removed.
        if (song != model.Song || history != editHistory || !song!.Channels.Contains(channel))
        {
            return;
        }
        long frames = entry.SourceLengthFrames > 0 ? System.Math.Min(left.Length, entry.SourceLengthFrames) : left.Length;
        var edits = new List<IEdit>();
        for (int i = 0; i < quarters.Count; i++)
        {
            // Each quarter spans a quarter of the frames; for example, 96000 frames and quarter 2
            // give 48000 to 72000.
            long start = frames * quarters[i] / 4;
            long end = frames * (quarters[i] + 1) / 4;
            // Slices go on consecutive bars from the drop bar in the order chosen, whatever their
            // quarter index, and each is one bar of 192 ticks.
            edits.Add(BuildSampleClip(channel, bar + i, 1, entry, start, end, 192));
        }
        LoopPreview.Stop();
        // Several slices are wrapped in one composite so a single undo removes them together.
        IEdit edit = edits.Count != 1
            ? new CompositeEdit("place " + quarters.Count + " slices", edits)
            : edits[0];
        editHistory!.Do(edit);
        StatusBar.ShowTransient("Placed " + placed + " at bar " + bar + " on " + ChannelNaming.Spoken(channel));
    }

    /// <summary>
    /// Places a sample clip on <paramref name="channel"/> as one undoable edit, left open for
    /// the tempo fit when <paramref name="awaitsTempo"/> is set.
    /// </summary>
    LoopClip PlaceSampleClip(Channel channel, int bar, int clipBars, WaveBankEntry? entry, long regionStart, long regionEnd, int regionTicks, string name, bool awaitsTempo = false)
    {
        // BuildSampleClip's result is cast to AddClipEdit, and that cast is what gives access to
        // the new clip and its id.
        var op = (AddClipEdit)BuildSampleClip(channel, bar, clipBars, entry, regionStart, regionEnd, regionTicks);
        Guid clipId = op.Clip.Id;
        IEdit edit = awaitsTempo
            // The fit amends only while this placement is still the cursor's next step.
            ? new CompositeEdit("place " + name, new List<IEdit> { op })
              {
                  AcceptsFollowUp = next => next is FitSampleToTempoEdit fit && fit.ClipId == clipId,
              }
            : op;
        LoopPreview.Stop();
        editHistory!.Do(edit);
        StatusBar.ShowTransient($"Placed {name} at bar {bar} on {ChannelNaming.Spoken(channel)}");
        // The clip is returned so the caller can target the later tempo fit at its id.
        return op.Clip;
    }
}
