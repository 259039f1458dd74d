/*
 * Handles the live editing side of the sequencer: dragging panel resize bars, killing and
 * rebuilding or repositioning the channel rows, and reacting to every undo-history change.
 * OnHistoryChanged sorts each edit by type and then does one of four things: a full row rebuild, a
 * layout-only pass, a block resync, or only widget syncs. While the pattern editor is open, most
 * edits are deferred: a dirty flag, a deadline and the earliest touched bar are stored, and
 * TickDeferredHistoryResync flushes them later. PollDroppedFiles takes at most one picked or
 * dropped file per call and routes it by extension. The loop-pack methods plan a build, write it
 * to memory, and commit the new slots and version only after that succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RalriTor.Audio;
using RalriTor.Data;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Legacy.Packs;

namespace RalriTor
{
    public partial class SequencerView
    {
        /// Live-drags a panel bar: grab down on the bar, move, release.
        void WireResizeBar(FilledRectangleElement bar, object key,
                           Func<float> top, Func<int> height,
                           Action<float> apply, Action onRelease = null)
        {
            // On press, store which bar owns the drag and the pointer's offset from the bar's
            // bottom edge, so the edge does not jump to the pointer. Example: top 100, height 50,
            // pointer at 152 gives a grab offset of 2. A later pointer at 182 then calls apply(182
            // - 2 - 100) = 80.
            bar.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(args =>
            {
                resizeTarget = key;
                resizeGrabDy = args.MouseState.Y - (top() + height());
                bar.ElementTrait<BackgroundFillTrait>().Set(resizeBarActiveFill);
                bar.CapturePointer();
            }));
            bar.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(args =>
            {
                // resizeTarget is shared by every bar wired here, so a bar ignores hold events
                // while a different bar's drag is active.
                if (resizeTarget != key) return;
                apply(args.MouseState.Y - resizeGrabDy - top());
            }));
            bar.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
            {
                // Only the bar that started the drag ends it. The target is cleared and the idle
                // fill restored before onRelease runs.
                if (resizeTarget != key) return;
                resizeTarget = null;
                bar.ElementTrait<BackgroundFillTrait>().Set(resizeBarFill);
                onRelease?.Invoke();
            }));
        }

        /// <summary>
        /// Moves the already-built row elements to the current rowTop layout without recreating
        /// them.
        /// </summary>
        void RepositionRows()
        {
            for (int r = 0; r < rowControls.Count; r++) PositionGutterRow(r, rowControls[r]);
            // The loop is bounded by both counts, so a stripe list that is longer or shorter than
            // the channel count never indexes past either one.
            for (int r = 0; r < rowStripes.Count && r < model.ChannelCount; r++)
            {
                rowStripes[r].ElementTrait<PositionTrait>().Set(new TVVector(0, RowScreenTop(r)));
                var stripeSize = rowStripes[r].ElementTrait<SizeTrait>();
                stripeSize.Set(new TVVector(stripeSize.Value().X, RowBandHeight(r)));
            }
            PositionLaneRows();
            // The add-channel row sits at the top of the row one past the last channel, directly
            // under the final channel.
            addChannelRow?.ElementTrait<PositionTrait>().Set(new TVVector(0, RowScreenTop(model.ChannelCount)));
            foreach (var oc in overlayCurves)
            {
                // An overlay curve whose channel is no longer in the model (index -1) is left
                // where it is. The others are inset by one pixel at the top and at the bottom of
                // their row.
                int r = RowOfChannel(oc.ChannelId);
                if (r < 0) continue;
                oc.Curve.ElementTrait<PositionTrait>().Set(new TVVector(0, RowScreenTop(r) + 1));
                var s = oc.Curve.ElementTrait<SizeTrait>();
                s.Set(new TVVector(s.Value().X, RowHeightOf(r) - 2));
            }
        }

        /// <summary>
        /// Returns with no effect until the gutter, the body panel and the model all exist. Every
        /// row-level element is killed and its list cleared before anything is rebuilt, so no stale
        /// element stays attached.
        /// </summary>
        void RebuildChannelRowsInPlace()
        {
            if (gutterPanel == null || bodyPanel == null || model == null) return;
            CancelPendingPanelOpen();
            model.Refresh();
            modal.Title = "Sequencer - " + model.Title;
            BuildSharedValues();
            BuildBlockIndex();

            foreach (var pair in rowControls) pair.Root?.Kill();
            rowControls.Clear();
            foreach (var stripe in rowStripes) stripe?.Kill();
            rowStripes.Clear();
            foreach (var oc in overlayCurves) oc.Curve?.Kill();
            overlayCurves.Clear();
            foreach (var band in tfxBands) { band.GutterRoot?.Kill(); band.Strip?.Kill(); }
            tfxBands.Clear();
            foreach (var band in laneBands) { band.GutterRoot?.Kill(); band.Strip?.Kill(); }
            laneBands.Clear();
            foreach (var row in addLaneRows) row.Root?.Kill();
            addLaneRows.Clear();
            foreach (var row in addTfxRows) row.Root?.Kill();
            addTfxRows.Clear();

            // Row height and row layout are recomputed before any stripe is created, because
            // RowScreenTop and RowBandHeight read them.
            rowHeight = ComputeRowHeight(modal.GetSize().AsXna);
            BuildRowLayout();

            for (int r = 0; r < model.ChannelCount; r++)
            {
                var row = new FilledRectangleElement(0, (int)RowScreenTop(r), 100, RowBandHeight(r), rowStripeFill[r]);
                row.Depth = 1;
                bodyPanel.AddChild(row, "stripe" + r);
                rowStripes.Add(row);
            }

            // Non-master channels get consecutive PeakPair indices in row order, and every master
            // channel then gets the next index after them. Example: rows [A, Master, B] give A=0,
            // B=1, Master=2. Without a song, PeakPair is not assigned.
            int peakPair = 0;
            for (int r = 0; r < model.ChannelCount; r++)
            {
                var ctrls = BuildGutterRow(r);
                if (model.Song != null && !model.Song.Channels[r].IsMaster) ctrls.PeakPair = peakPair++;
                rowControls.Add(ctrls);
            }
            if (model.Song != null)
                for (int r = 0; r < model.ChannelCount; r++)
                    if (model.Song.Channels[r].IsMaster) rowControls[r].PeakPair = peakPair;
            SyncRowControls();
            BuildAddChannelRow();
            BuildOverlayCurves();
            BuildLaneBands();
            BuildMixerStrip();
            // Runs after all the build steps so that the layout and positions are applied to the
            // newly created elements.
            ApplyRowLayoutLive();

            viewDirty = true;
        }

        /// <summary>
        /// A StudioOptions override takes precedence over the user preferences for both the mode
        /// and the on/off flag; an override of "off" disables waveforms and any other override
        /// value enables them. Waveforms stay off when the model has no audio. "cols" maps to
        /// ColumnMask, "geometry" to WaveformGeometry, and every other value, including null, to
        /// Modulate.
        /// </summary>
        void ReadWaveformPreferences()
        {
            var waveMode = StudioOptions.WaveformModeOverride ?? UserPreferences.WaveformRenderMode;
            bool prefEnabled = StudioOptions.WaveformModeOverride != null
                ? StudioOptions.WaveformModeOverride != "off"
                : UserPreferences.WaveformsEnabled;
            wavesEnabled = model.HasAudio && prefEnabled;
            waveRenderMode = waveMode == "cols"
                ? WaveformRenderMode.ColumnMask
                : waveMode == "geometry"
                    ? WaveformRenderMode.WaveformGeometry
                    : WaveformRenderMode.Modulate;
        }

        /// In-place rebuild after preference changes, without closing the modal.
        public void RefreshForPreferences()
        {
            ReadWaveformPreferences();
            RebuildChannelRowsInPlace();
        }

        void ApplyRowLayoutLive()
        {
            rowHeight = ComputeRowHeight(modal.GetSize().AsXna);
            BuildRowLayout();
            // rowTop is indexed at ChannelCount, one past the last channel, and that entry is
            // taken as the full timeline height.
            timelineHeight = rowTop[model.ChannelCount];
            RepositionRows();
            Layout();
        }

        int RowOfChannel(Guid channelId)
        {
            // Linear scan that returns -1 when no channel has the Id. A null from ChannelAt never
            // matches.
            for (int i = 0; i < model.ChannelCount; i++)
                if (ChannelAt(i)?.Id == channelId) return i;
            return -1;
        }

        void UndoFromShortcut()
        {
            if (editHistory == null) return;
            // Without a history the shortcut does nothing. A false return from Undo means the
            // stack was empty, so only a transient message is shown.
            if (!editHistory.Undo()) StatusBar.ShowTransient("Nothing to undo");
        }

        void RedoFromShortcut()
        {
            if (editHistory == null) return;
            // Same contract as the undo shortcut: a false return from Redo means there was nothing
            // to redo.
            if (!editHistory.Redo()) StatusBar.ShowTransient("Nothing to redo");
        }

        /// <summary>Deferred full resync after drag ends, while the editor modal stays open.</summary>
        public void TickDeferredHistoryResync()
        {
            if (!deferredHistoryDirty) return;
            // Flushes everything once the quiet deadline has passed, or as soon as the pattern
            // editor is not open, which includes when studioGame is null. Every deferred edit in
            // OnHistoryChanged moves the deadline forward, so a burst of edits is flushed once.
            if (Environment.TickCount64 >= deferredHistoryDueMs || studioGame?.PatternEditorOpen != true)
            {
                FlushDeferredHistoryResync();
                return;
            }

            // Before the deadline, only the audio part is flushed early, and only while playback
            // is running. The view resync stays pending.
            if (deferredAudioDirty && SongAudioBridge.IsPlaying)
                FlushDeferredAudio();
        }

        void FlushDeferredAudio()
        {
            // Clears only the audio flag and the stored bar. deferredHistoryDirty stays set, so
            // the full resync still runs later.
            deferredAudioDirty = false;
            SongAudioBridge.NotifyBounceCacheEdit(deferredBounceBar);
            deferredBounceBar = null;
        }

        void FlushDeferredHistoryResync()
        {
            deferredHistoryDirty = false;
            deferredAudioDirty = false;
            // The earliest bar gathered from the deferred edits (possibly null) goes to the bounce
            // cache first. The blocks, index, renderer and widgets are then resynced from the
            // song.
            SongAudioBridge.NotifyBounceCacheEdit(deferredBounceBar);
            deferredBounceBar = null;
            SyncBlocksFromSong();
            BuildBlockIndex();
            SongRepository.Renderer?.Reindex();
            viewDirty = true;
            curvesDirty = true;
            mixerStrip?.SyncFromSong();
            SyncRowControls();
        }

        void OnHistoryChanged(EditHistoryChangeKind kind, IEdit edit)
        {
            if (edit is SetMarkersEdit)
            {
                // Markers reshape only the transport strip — the blocks and rows are unmoved.
                RefreshMarkersMenu();
                viewDirty = true;
                return;
            }
            // Composite edits refresh the markers menu here and then continue through the rest of
            // the handling.
            if (edit is CompositeEdit) RefreshMarkersMenu();

            // While the pattern editor is open, most edits are deferred. Channel add, reorder and
            // reparent edits and automation lane add and remove edits are excluded, so they are
            // still handled at once.
            bool pausedDuringPreview = studioGame?.PatternEditorOpen == true
                && edit is not (AddChannelEdit or ReorderChannelEdit or ReparentChannelEdit
                                or AddAutomationLaneEdit or RemoveAutomationLaneEdit);

            if (!pausedDuringPreview)
                SongAudioBridge.NotifyBounceCacheEdit(BounceCacheInvalidation.AffectedBarFor(edit, model.Song));

            if (pausedDuringPreview)
            {
                // Keeps the earliest bar touched across the deferred edits. Example: edits
                // touching bars 12 and then 5 leave 5. An edit with no affected bar leaves the
                // stored value unchanged.
                int? touched = BounceCacheInvalidation.AffectedBarFor(edit, model.Song);
                if (touched != null)
                    deferredBounceBar = deferredBounceBar == null ? touched : Math.Min(deferredBounceBar.Value, touched.Value);
                deferredHistoryDirty = true;
                deferredAudioDirty = true;
                deferredHistoryDueMs = Environment.TickCount64 + DeferredHistoryQuietMs;
                return;
            }

            // Edits that reshape the channel rows rebuild them completely. If the song's channel
            // list no longer contains the stack panel's channel object, the panel is moved to a
            // channel with the same Id, or closed when there is none.
            if (ReshapesChannelRows(edit))
            {
                SongRepository.Renderer?.Reindex();
                RebuildChannelRowsInPlace();
                if (stackPanel != null)
                {
                    if (model.Song?.Channels.Contains(stackPanel.ShownChannel) != true)
                    {
                        var replacement = model.Song?.Channels.Find(c => c.Id == stackPanel.ShownChannel.Id);
                        if (replacement != null) stackPanel.SetChannel(replacement);
                        else { OpenStackChannelId = null; CloseStackPanel(); }
                    }
                }

                // Composite edits are also forwarded to the stack panel, but only when its channel
                // is still part of the song.
                if (edit is CompositeEdit && stackPanel != null
                    && model.Song?.Channels.Contains(stackPanel.ShownChannel) == true)
                    stackPanel.OnModelChanged(edit);
                return;
            }
            // Collapsing or expanding a channel only changes row heights, so the existing elements
            // are re-laid out rather than rebuilt.
            if (edit is SetChannelCollapsedEdit)
            {
                ApplyRowLayoutLive();
                viewDirty = true;
                return;
            }
            if (edit is AddAutomationLaneEdit || edit is RemoveAutomationLaneEdit || edit is AddTfxLaneEdit or AddTfxSlotEdit or RemoveTfxSlotEdit)
            {
                // Rows change height, only a rebuild gets the gutter and the lane
                // strip the same rowTop instead of two layouts that drift apart.
                if (edit is AddAutomationLaneEdit added) ExpandedLaneChannelIds.Add(added.ChannelId);
                RebuildChannelRowsInPlace();
                SongRepository.Renderer?.Reindex();
                stackPanel?.OnModelChanged(edit);
                return;
            }
            // Anything the track gutter shows as a widget — a channel's volume, mute,
            // solo, or pan, whether the mixer strip or an automation lane set it.
            bool channelPerf = edit is SetChannelVolumeEdit or SetChannelMuteEdit or SetChannelSoloEdit
                || edit is SetChannelPanEdit;
            // These flags sort the remaining edits. Parameter edits touch the stack channel's
            // pattern, lane point and trick-region edits only need a redraw, and preset edits are
            // matched with their channel and device Ids.
            bool patternIntent = edit is SetModuleParamEdit or SetDefinitionParamEdit;
            bool colourIntent = edit is SetAutomationLanePointsEdit or SetAutomationLaneTrickRegionsEdit;
            bool presetIntent = IsPresetEdit(edit, out var presetChannelId, out var presetDeviceId);
            if (presetIntent)
            {
                SongRepository.Renderer?.Reindex();
                Channel presetChannel = model.Song?.Channels.Find(c => c.Id == presetChannelId);
                if (presetChannel != null)
                {
                    // During playback, a preset edit on the channel's generator device only
                    // touches that channel's PCM state. Any other case invalidates the channel's
                    // faces.
                    if (playing && PatternCacheChecksum.GeneratorDevice(presetChannel) is { } g
                        && g.Id == presetDeviceId)
                        GeneratorPcmState.Touch(presetChannel.Id);
                    else
                        InvalidateChannelFaces(presetChannel);
                }
            }
            // An edit that fits none of the four categories gets the full block resync: blocks,
            // bars, block index and renderer index.
            if (!channelPerf && !patternIntent && !colourIntent && !presetIntent)
            {
                SyncBlocksFromSong();
                model.SyncBars();
                BuildBlockIndex();
                SongRepository.Renderer?.Reindex();
                viewDirty = true;
                curvesDirty = true;
            }
            if (colourIntent) { viewDirty = true; curvesDirty = true; }
            if (patternIntent)
            {
                // Handled like the preset case, but for the channel shown in the stack panel: a
                // playing generator is touched, otherwise the stack channel's faces are
                // invalidated.
                if (playing && StackChannel() is { } pc && TouchesGenerator(pc, edit))
                    GeneratorPcmState.Touch(pc.Id);
                else
                    InvalidateStackChannelFaces();
            }

            // Every edit that reaches this point resyncs the mixer strip, the row controls and the
            // stack panel.
            mixerStrip?.SyncFromSong();
            SyncRowControls();
            stackPanel?.OnModelChanged(edit);
            if (edit is AddWaveBankEntryEdit or RemoveWaveBankEntryEdit or RenameWaveBankEntryEdit)
                patternExplorer?.RefreshForBankChange();
            if (edit is ReplaceWaveBankEntryAudioEdit replaced)
                SongRepository.InvalidateBankEntryWaveform(replaced.EntryId);

            // A status message appears only for undo and redo. Other change kinds show nothing.
            switch (kind)
            {
                case EditHistoryChangeKind.Undone:
                    StatusBar.ShowTransient($"Undid: {edit.Description}");
                    break;
                case EditHistoryChangeKind.Redone:
                    StatusBar.ShowTransient($"Redid: {edit.Description}");
                    break;
            }
        }

        void UpdateBounceProgressIndicator()
        {
            if (bounceProgressIndicator == null) return;
            int validThrough = SongAudioBridge.BounceValidThroughBar;
            var pos = bounceProgressIndicator.ElementTrait<PositionTrait>();
            // X is offset by -panPx so the indicator scrolls with the timeline. The width is
            // validThrough times barWidth, floored at zero. Example: 8 valid bars at 40 px each
            // give 320 px.
            pos.Set(new TVVector(-panPx, pos.Value().Y));
            var size = bounceProgressIndicator.ElementTrait<SizeTrait>();
            size.Set(new TVVector(Math.Max(0, validThrough * barWidth), size.Value().Y));
        }

        void SyncBlocksFromSong()
        {
            // Map every clip in the (possibly swapped) song to its (channel, bar).
            var byClip = new Dictionary<Guid, int>();
            for (int ch = 0; ch < model.Song.Channels.Count; ch++)
            {
                var clips = model.Song.Channels[ch].Clips;
                for (int i = 0; i < clips.Count; i++) byClip[clips[i].Id] = BlockKey(ch, clips[i].Bar);
            }

            // Re-aim VMs whose clip still exists (undo/redo restores the same clip objects);
            // drop VMs whose clip is gone.
            for (int i = model.Blocks.Count - 1; i >= 0; i--)
            {
                var vm = model.Blocks[i];
                if (vm.Clip == null || vm.IsHoisted)
                    continue;
                if (byClip.TryGetValue(vm.Clip.Id, out var key))
                {
                    // The key is split back into channel = key / 4096 and bar = key % 4096.
                    // Example: 8195 gives channel 2, bar 3.
                    vm.Channel = key / 4096;
                    vm.Bar = key % 4096;
                    // Length is clamped to at least one bar. Each matched clip is removed from
                    // byClip, so the map ends up holding only clips that have no view model.
                    vm.LengthBars = Math.Max(1, vm.Clip.LengthBars);
                    SequencerModel.BindWaveSources(vm);
                    byClip.Remove(vm.Clip.Id);
                }
                else model.Blocks.RemoveAt(i);
            }

            // Whatever is left over was restored (Remove's undo, Split's first half) —
            // recreate a VM for it.
            if (byClip.Count > 0)
            {
                // New view models are appended in channel order, then in clip order, only for the
                // leftover clips.
                for (int ch = 0; ch < model.Song.Channels.Count; ch++)
                    foreach (var clip in model.Song.Channels[ch].Clips)
                        if (byClip.ContainsKey(clip.Id))
                            model.Blocks.Add(SequencerModel.CreateBlockVm(ch, clip));
            }
        }

        void PollDroppedFiles()
        {
            if (editHistory == null || model.Song == null) return;

            // Pending picks are checked in a fixed order: preset-pack art, content pack import,
            // loop-pack demo, content pack publish, module bundle. A pick that has nothing ready
            // falls through to the next check.
            if (presetPackArtPick != null)
            {
                (string Name, byte[] Data)? art = FilePicker.TakePicked();
                if (art != null)
                {
                    // The callback is cleared whether or not the file is an image, so a wrong file
                    // ends this pick and does not wait for another.
                    var onArt = presetPackArtPick;
                    presetPackArtPick = null;
                    if (IsImageName(art.Value.Name)) onArt(art.Value.Data);
                    else StatusBar.ShowTransient($"\"{art.Value.Name}\" is not an image");
                    return;
                }
            }

            if (contentPackPickPending)
            {
                (string Name, byte[] Data)? picked = FilePicker.TakePicked();
                if (picked != null)
                {
                    contentPackPickPending = false;
                    if (picked.Value.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        ImportContentPack(picked.Value.Name, picked.Value.Data);
                    else
                        StatusBar.ShowTransient($"\"{picked.Value.Name}\" is not a .zip content pack");
                    return;
                }
            }

            if (PublishLoopPackModal.WantsPickedFile)
            {
                (string Name, byte[] Data)? picked = FilePicker.TakePicked();
                if (picked != null)
                {
                    PublishLoopPackModal.AttachDemo(picked.Value.Name, picked.Value.Data);
                    return;
                }
            }

            if (contentPackPublishPending)
            {
                (string Name, byte[] Data)? picked = FilePicker.TakePicked();
                if (picked != null)
                {
                    contentPackPublishPending = false;
                    if (picked.Value.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        PublishContentPackModal.Show(
                            window, picked.Value.Name, picked.Value.Data);
                    else
                        StatusBar.ShowTransient(
                            $"\"{picked.Value.Name}\" is not a .zip content pack");
                    return;
                }
            }

            if (moduleBundlePickPending)
            {
                (string Name, byte[] Data)? picked = FilePicker.TakePicked();
                if (picked != null)
                {
                    moduleBundlePickPending = false;
                    if (picked.Value.Name.EndsWith(".ezmodsrc", StringComparison.OrdinalIgnoreCase))
                        ImportModuleBundle(picked.Value.Name, picked.Value.Data);
                    else
                        StatusBar.ShowTransient(
                            $"\"{picked.Value.Name}\" is not a .ezmodsrc module bundle");
                    return;
                }
            }

            // Dropped files are taken one per call, and only while no Vital import is busy and no
            // MIDI import is pending.
            if (VitalBankImport.IsBusy || midiImportPending || droppedFiles.Count == 0) return;
            var file = droppedFiles.Dequeue();
            var bytes = FileDrops.ReadBytes(file);
            // The file has already been dequeued, so unreadable bytes drop it without a message.
            if (bytes == null) return;
            var dropped = (file.Name, bytes);

            if (dropped.Name.EndsWith(".sf2", StringComparison.OrdinalIgnoreCase))
            {
                ImportSoundFont(dropped.Name, dropped.bytes);
                return;
            }
            if (MidiFile.Accepts(dropped.Name))
            {
                ImportMidiFile(dropped.Name, dropped.bytes);
                return;
            }
            if (VitalBankImport.Accepts(dropped.Name))
            {
                VitalBankImport.Import(dropped.Name, dropped.bytes);
                return;
            }
            if (dropped.Name.EndsWith(".ezmodsrc", StringComparison.OrdinalIgnoreCase))
            {
                ImportModuleBundle(dropped.Name, dropped.bytes);
                return;
            }
            if (dropped.Name.EndsWith(".ezmod", StringComparison.OrdinalIgnoreCase))
            {
                InstallDroppedPackageAsync(dropped.Name, dropped.bytes);
                return;
            }
            // Files that no extension check matched are offered to the studio first. Only when it
            // declines are they decoded as WAV.
            if (studioGame != null && studioGame.TryImportDropped(dropped.Name, dropped.bytes, file.Path)) return;
            try
            {
                var (pcm, rate, frames) = WavDecoder.Decode(dropped.bytes);
                var entry = new WaveBankEntry { Name = dropped.Name, Pcm = pcm, SampleRate = rate };
                // The sample is added through the edit history so it can be undone. The reported
                // slot is Entries.Count - 1; for example, three entries after the add give slot 2.
                editHistory.Do(new AddWaveBankEntryEdit(entry));
                patternExplorer?.ShowTab("Wave bank");
                StatusBar.ShowTransient(
                    $"Imported \"{dropped.Name}\" into the wave bank (slot {model.Song.WaveBank.Entries.Count - 1}, {DurationText.OfFrames(frames, rate)})");
            }
            catch (Exception ex)
            {
                // Any decode or add failure becomes a kept problem toast, not a transient status
                // message.
                Toasts.Keep($"Could not import \"{dropped.Name}\": {ex.Message}", ToastKind.Problem);
            }
        }

        void ShowLoopPackWizard()
        {
            // Needs both a song with a pack source and a window. Export and publish are handed to
            // the wizard as callbacks.
            if (model?.Song?.PackSource == null || window == null) return;
            PublishLoopPackModal.Show(window, model.Song,
                ExportLoopPack, PublishLoopPack);
        }

        void ExportLoopPack()
        {
            if (model?.Song == null) return;
            var build = LoopPackBuild.Plan(model.Song);
            if (!build.Ok)
            {
                // The status line shows a generic message when no error-kind problem exists, the
                // single message when there is one, and otherwise the count plus the first
                // message, for example "3 problems, starting with: ...". Every error is also
                // logged to the console.
                var fatal = build.Problems.FindAll(p => p.Kind == PackProblemKind.Error);
                StatusBar.ShowTransient(fatal.Count == 0
                    ? "This pack will not build."
                    : fatal.Count == 1
                        ? fatal[0].Message
                        : $"{fatal.Count} problems, starting with: {fatal[0].Message}");
                foreach (var p in fatal) Console.WriteLine($"[looppack] {p}");
                return;
            }
            if (build.Pack.Manifest.BuildsTwin)
                LegacyTwinBuild.StampLegacyIds(build.Pack.Manifest);

            byte[] bytes;
            try
            {
                // The pack is written to memory first, so a write failure is reported before any
                // save dialog opens.
                using var stream = new MemoryStream();
                LoopPackFile.Write(stream, build.Pack);
                bytes = stream.ToArray();
            }
            catch (Exception ex)
            {
                StatusBar.ShowTransient($"Could not build the pack: {ex.Message}");
                return;
            }

            var saved = SaveFilePicker.Save(
                $"{(build.Pack.Manifest.Name.Length > 0 ? build.Pack.Manifest.Name : "loop pack")}.ezlp",
                bytes, "selbevex loop pack");
            if (saved.Failed) { StatusBar.ShowTransient(saved.Error); return; }
            // A null path with no failure is a cancelled dialog, so the method returns silently.
            if (saved.Path == null) return;

            // Applied only once a file exists, so a cancelled dialog leaves the slots untouched.
            model.Song.PackSource.Slots = build.Slots;
            model.Song.PackSource.Version = build.Pack.Manifest.Version;
            // Tombstoned loops are left out of the exported count.
            int changed = build.Pack.Manifest.Loops.FindAll(l => !l.Tombstone).Count;
            StatusBar.ShowTransient(
                $"Exported {changed} loop{(changed == 1 ? "" : "s")} to {Path.GetFileName(saved.Path)}");

            // The legacy twin is exported after the main file, next to the saved path.
            if (build.Pack.Manifest.BuildsTwin)
                ExportLegacyTwin(build.Pack, saved.Path);
        }

        void PublishLoopPack()
        {
            var source = model?.Song?.PackSource;
            if (source == null) return;
            var build = LoopPackBuild.Plan(model.Song);
            if (!build.Ok)
            {
                var fatal = build.Problems.FindAll(p => p.Kind == PackProblemKind.Error);
                // Unlike export, only the first error message is shown and nothing is logged.
                StatusBar.ShowTransient(fatal.Count > 0 ? fatal[0].Message : "This pack will not build.");
                return;
            }
            if (build.Pack.Manifest.BuildsTwin)
                LegacyTwinBuild.StampLegacyIds(build.Pack.Manifest);

            byte[] bytes;
            try
            {
                using var stream = new MemoryStream();
                LoopPackFile.Write(stream, build.Pack);
                bytes = stream.ToArray();
            }
            catch (Exception ex)
            {
                StatusBar.ShowTransient($"Could not build the pack: {ex.Message}");
                return;
            }

            // Slots and version are committed once the bytes are built, before the asynchronous
            // publish starts, whatever the publish later returns.
            source.Slots = build.Slots;
            source.Version = build.Pack.Manifest.Version;
            PublishLoopPackAsync(build.Pack, bytes, source.Price);
        }
    }
}
