using System;
using System.Collections.Generic;
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Data;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor
{
    public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
    {
        private void SelectChannel(Channel channel, Guid? laneId = null, bool fromHeader = false)
        {
            if (channel == null) return;

            // A header re-click must still re-run the open gates (their toggle may
            // have changed since); only the cursor writes are no-ops. A lane
            // change counts as a click (SELECT_LANE on a selected channel).
            if (!fromHeader && SelectedChannelId == channel.Id && SelectedLaneId == laneId) return;

            // Any schedule pending from a previous click is cancelled after the cursor moves. The
            // header branch below may then schedule a fresh one for this channel.
            SelectedChannelId = channel.Id;
            SelectedLaneId = laneId;
            CancelPendingPanelOpen();

            // An open Stack panel follows the selection.
            if (OpenStackChannelId != null) OpenStackChannelId = channel.Id;

            // A header click focuses a block, and that focus opens in two steps:
            // the cursor here, then - once the click has settled - the panel the
            // selected block can be worked in. A second header click cancels the
            // pending open and schedules it afresh.
            if (fromHeader)
            {
                // The Stack is only scheduled when closed. When already open it follows the
                // selection directly below instead.
                bool wantStack = OpenStackChannelId == null && UserPreferences.OpenStackOnChannelClick;
                bool wantExplorer = patternExplorer != null && !patternExplorer.IsOpen
                                    && UserPreferences.OpenExplorerOnChannelClick;
                if (wantStack || wantExplorer)
                    SchedulePanelOpen(channel.Id, wantStack, wantExplorer, default);
            }

            if (OpenStackChannelId != null)
            {
                // Keep the open panel on the channel just selected.
                if (stackPanel == null) BuildStackPanel();
                else stackPanel.SetChannel(channel);
            }
            // Runs on every selection change, whether or not the Explorer is open.
            patternExplorer?.RefreshForChannelChange();

            // Pull open panels forward without taking the keyboard.
            stackPanel?.RaiseWithoutActivating();
            patternExplorer?.RaiseWithoutActivating();
        }

        private void EnsureDragDropVisuals()
        {
            if (dragDropGhost == null)
            {
                dragDropGhost = new FilledRectangleElement(0, 0, 0, 0,
                    new TVFillSolidColor(Color.White * 0.30f),
                    2, Color.White);
                // One above the drop scrims' 999998, so ghost and scrims never share a depth.
                dragDropGhost.Depth = 999999;
                bodyPanel.AddChild(dragDropGhost, "loop-drop-ghost");

                // Parented to the window, above the timeline panels.
                dragDropBadge = new FilledRectangleElement(0, 0, MinGutterWidth, 20,
                    new TVFillSolidColor(new Color(24, 24, 30) * 0.95f),
                    1, new Color(120, 120, 140));
                dragDropBadge.Visible = false;
                dragDropBadge.Depth = DepthGhostTail;
                window.AddChild(dragDropBadge, "loop-drop-badge");

                dragDropBadgeText = MakeText("", fontSmall,
                    new TVColor(new Color(232, 232, 236)), MinGutterWidth - 4f);
                // The 4px left inset matches the label width of MinGutterWidth - 4.
                dragDropBadgeText.ElementTrait<PositionTrait>().Set(new TVVector(4f, 1f));
                dragDropBadge.AddChild(dragDropBadgeText, "label");
            }
        }

        /// <summary>
        /// Frosts the rows a drop must not land on. Parented to the timeline
        /// panels; created once, reused, and parked off-screen when not needed.
        /// </summary>
        private void ShowDropScrims(Func<Channel, bool> accepts)
        {
            if (model.Song == null) return;
            // Scrims are grown on demand and never removed. Body and gutter lists grow in
            // lockstep, so one index is valid in both.
            while (dropScrimBody.Count < model.ChannelCount)
            {
                var bodyScrim = new FilledRectangleElement(0, 0, 0, 0,
                    new TVFillSolidColor(() => StaticResources.Theme.SurfacePanel * 0.5f));
                bodyScrim.Depth = 999998;
                bodyPanel.AddChild(bodyScrim, "drop-scrim-body-" + dropScrimBody.Count);
                dropScrimBody.Add(bodyScrim);
                var gutterScrim = new FilledRectangleElement(
                    0, 0, 0, 0,
                    new TVFillSolidColor(() => StaticResources.Theme.SurfaceHeader * 0.5f));
                gutterScrim.Depth = 999998;
                gutterPanel.AddChild(gutterScrim, "drop-scrim-gutter-" + dropScrimGutter.Count);
                dropScrimGutter.Add(gutterScrim);
            }
            for (int i = 0; i < dropScrimBody.Count; i++)
            {
                // The count test runs first so Channels[i] is never read for leftover scrims
                // beyond the current channel count. Rows the drop accepts are parked rather than
                // frosted.
                bool park = i >= model.ChannelCount || accepts(model.Song.Channels[i]);
                // Parked scrims sit at y = -10000 with zero size, off-screen but kept for reuse.
                float top = park ? -10000f : RowScreenTop(i);
                float h = park ? 0f : RowBandHeight(i);
                dropScrimBody[i].ElementTrait<PositionTrait>().Set(new TVVector(0f, top));
                dropScrimBody[i].ElementTrait<SizeTrait>().Set(new TVVector(park ? 0f : bodyWidth, h));
                dropScrimGutter[i].ElementTrait<PositionTrait>().Set(new TVVector(0f, top));
                dropScrimGutter[i].ElementTrait<SizeTrait>().Set(new TVVector(park ? 0f : GutterWidth, h));
            }
            dropScrimsShown = true;
        }

        private void ClearDropScrims()
        {
            // Skips rewriting every scrim on each call when nothing is shown.
            if (!dropScrimsShown) return;
            foreach (var scrim in dropScrimBody)
            {
                scrim.ElementTrait<SizeTrait>().Set(new TVVector(0f, 0f));
                scrim.ElementTrait<PositionTrait>().Set(new TVVector(0f, -10000f));
            }
            foreach (var scrim in dropScrimGutter)
            {
                scrim.ElementTrait<SizeTrait>().Set(new TVVector(0f, 0f));
                scrim.ElementTrait<PositionTrait>().Set(new TVVector(0f, -10000f));
            }
            dropScrimsShown = false;
        }

        private void HideDragGhost()
        {
            if (dragDropGhost != null)
            {
                dragDropGhost.ElementTrait<SizeTrait>().Set(new TVVector(0f, 0f));
                var pos = dragDropGhost.ElementTrait<PositionTrait>();
                // Only X is moved off-screen; Y is kept as it was.
                pos.Set(new TVVector(-10000f, pos.Value().Y));
            }
        }

        /// <summary>
        /// The channel MIDI input targets: the same channel the Explorer is aimed at.
        /// </summary>
        internal Channel MidiTargetChannel()
        {
            return ExplorerSelectedChannel();
        }

        /// <summary>The channel the Explorer is aimed at: the selected channel, else a
        /// selected block's channel, else the Stack channel, else the first non-master channel.</summary>
        private Channel ExplorerSelectedChannel()
        {
            if (model.Song == null) return null;
            // A stale selected id (channel since removed) falls through to the next source. Only
            // the block-derived source skips the master channel.
            if (SelectedChannelId != null)
            {
                Guid selectedId = SelectedChannelId.Value;
                Channel selected = model.Song.Channels.Find(c => c.Id == selectedId);
                if (selected != null) return selected;
            }
            foreach (var b in model.Blocks)
            {
                if (!b.Selected) continue;
                Channel ch = ChannelOwning(b);
                if (ch != null && !ch.IsMaster) return ch;
            }
            if (OpenStackChannelId != null)
            {
                Guid module = OpenStackChannelId.Value;
                Channel mc = model.Song.Channels.Find(c => c.Id == module);
                if (mc != null) return mc;
            }
            // Null when the song has only a master channel or none.
            return model.Song.Channels.Find(c => !c.IsMaster);
        }

        /// How many bars an item would claim placed which-ever channel takes it.
        private int ExplorerPlacementBars(ExplorerDragPayload payload)
        {
            switch (payload.Kind)
            {
                case ExplorerDragKind.Pattern:
                {
                    Pattern p = model.Song?.Patterns.Find(x => x.Id == payload.PatternId);
                    return WholeBarsOf(p);
                }
                case ExplorerDragKind.BankEntry:
                    return WholeBars(BankEntryFitBars(payload.BankEntryId));
                case ExplorerDragKind.External:
                    return payload.ExternalBars > 0 ? payload.ExternalBars : 4;
                case ExplorerDragKind.PackLoop:
                    return PackLoopBars(payload);
                default:
                    // Example: Quarter 0 with three Quarters gives 3 bars. Null Quarters gives 1.
                    // A negative Quarter gives 4.
                    return payload.Quarter >= 0
                        ? Math.Max(1, payload.Quarters?.Count ?? 1)
                        : 4;
            }
        }

        /// One pass of a bank entry's drop region, in bars (ticks/192).
        private double BankEntryFitBars(Guid entryId)
        {
            WaveBankEntry entry = model.Song?.WaveBank.Entries.Find(x => x.Id == entryId);
            if (entry == null) return 4;
            Func<SampleTempoInput> projectTempo;
            long frames;
            int sampleRate;
            long regionTicks = DropRegionTicks(entry, out projectTempo, out frames, out sampleRate);
            // 192 ticks per bar: a 768-tick region gives 4.0. A missing entry also gives 4. The
            // tempo, frame and rate outputs are not used here.
            return regionTicks / 192d;
        }

        private static PackContentRef PackContentOf(ExplorerDragPayload payload)
            => payload?.LoopType != null && payload.LoopType.ProductId != Guid.Empty
                ? new PackContentRef(payload.LoopType.ProductId, payload.LoopType.Name, Guid.Empty)
                : PackContentRef.None;

        /// <summary>The pack loop's length from its manifest, in whole bars; 4 when unknown.</summary>
        private static int PackLoopBars(ExplorerDragPayload payload)
        {
            LoopPackLoop loop = InstalledLoopPacks.Current.Open(payload.PackId)?
                .Manifest.Loop(payload.PackLoopId);
            // Partial bars round up: 2.5 becomes 3. A missing loop or non-positive length gives 4.
            return loop != null && loop.Bars > 0 ? Math.Max(1, (int)Math.Ceiling(loop.Bars)) : 4;
        }

        private bool PackGateAllows(ExplorerDragPayload payload, Channel channel, out string reason)
        {
            reason = "";
            // Without a song there is nothing to bind against, so the gate allows.
            if (model?.Song == null) return true;
            return PackBindingMath.Accepts(model.Song.Channels, channel, PackContentOf(payload), out reason);
        }

        private bool ExplorerDropTargetValid(ExplorerDragPayload payload, Channel channel)
        {
            if (channel == null) return false;
            if (channel.IsMaster) return false;  // the master channel never takes content
            // Pack loops are always accepted.
            if (payload.Kind == ExplorerDragKind.PackLoop) return true;
            if (!PackGateAllows(payload, channel, out _)) return false;
            bool hasChain = channel.Chain.Count > 0;
            if (payload.Kind != ExplorerDragKind.Pattern) return true;
            return hasChain || PackLoopBehind(model.Song?.Patterns.Find(p => p.Id == payload.PatternId)) != null;
        }

        private ExplorerDragPayload ExternalPayloadFor(string path)
        {
            // Reuse the payload while the same file is being dragged.
            if (externalDragPayload != null && externalDragPath == path) return externalDragPayload;
            DroppedFileWaveSource source = DroppedFileWaveSource.For(path);
            externalDragPath = path;
            externalDragPayload = new ExplorerDragPayload
            {
                Kind = ExplorerDragKind.External,
                Name = source.Item.Name,
                Item = source.Item,
                Source = source,
                Service = DroppedFileWaveSource.Service,
                // Unknown until decode: unset falls through the ladder to 4 bars.
                ExternalBars = 0,
            };
            return externalDragPayload;
        }

        // ---- External drags ----

        /// <summary>Whether a dragged file is taken at all: audio, asset handles,
        /// song imports and the other importable extensions.</summary>
        private static bool TakesDroppedFile(string name)
        {
            if (FileDrops.IsAudio(name) || IsAssetHandle(name) || FileDrops.IsSongImport(name)) return true;
            // Other importable extensions, matched case-insensitively.
            string ext = TVFileDrop.ExtensionOf(name);
            foreach (string importable in DroppedImportExtensions)
                if (string.Equals(importable, ext, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static bool IsAssetHandle(string path) => path != null && path.StartsWith("splice-asset:", StringComparison.Ordinal);

        private TVFileDrop SequencerFileDrop() => new TVFileDrop(TakesDroppedFile, OnFileDropped)
        {
            DragOver = OnFileDragOver,
            DragLeave = HandleExternalFileDragCancelled
        };

        // Files dropped on the Explorer are queued; asset handles are not taken there.
        private TVFileDrop ExplorerFileDrop() => new TVFileDrop(name => TakesDroppedFile(name) && !IsAssetHandle(name),
                                                                drop => droppedFiles.Enqueue(drop));

        private bool DropIsOnTimeline(DroppedFileEventArgs drop)
        {
            // A missing Point also guards the Point.Value reads in the drag-over and drop
            // handlers.
            if (!drop.Point.HasValue || bodyPanel == null || !drop.Over(bodyPanel)) return false;
            if (model?.Song == null || string.IsNullOrEmpty(drop.Path)) return false;
            // Only audio and asset handles land on the timeline.
            return FileDrops.IsAudio(drop.Name) || IsAssetHandle(drop.Path);
        }

        private void OnFileDragOver(DroppedFileEventArgs drag)
        {
            // Leaving the timeline mid-drag clears the ghost, scrims, badge and cached payload.
            if (!DropIsOnTimeline(drag)) { HandleExternalFileDragCancelled(); return; }
            HandleExternalFileDragMoved(drag.Path, drag.Point.Value);
        }

        private void HandleExternalFileDragMoved(string path, Vector2 pos)
        {
            if (string.IsNullOrEmpty(path) || model?.Song == null) return;
            ExplorerDragPayload payload = ExternalPayloadFor(path);
            // The below-channels strip is checked before row targeting, so it wins wherever the
            // two could both apply.
            if (ExternalDragBelowChannels(pos, out int bar))
            {
                // Below the stack: drop here and a NEW wave channel is added for it.
                externalDragBelowChannels = true;
                externalDragNewChannelBar = bar;
                ShowNewChannelGhost(payload, pos, bar);
                return;
            }
            externalDragBelowChannels = false;
            HandleExplorerDragMoved(payload, pos);
        }

        /// The below-channels strip for an external drag: the body area under the
        /// last channel row (rowTop is the stack of row tops, so rows sit exactly on
        /// rowTop[i], matching the row hit-tests). False over a row, which keeps
        /// item-drop targeting there.
        private bool ExternalDragBelowChannels(Vector2 globalPos, out int bar)
        {
            bar = 0;
            // With no channels there is no last row to measure below, so the strip is never
            // reported.
            if (bodyPanel == null || model?.Song == null || rowTop == null || barWidth <= 0f || model.ChannelCount < 1) return false;
            Vector2 bodyPos = bodyPanel.GetActualXnaPosition();
            float lx = globalPos.X - bodyPos.X, ly = globalPos.Y - bodyPos.Y;
            if (lx < 0f || lx >= bodyWidth || ly < 0f || ly >= viewportHeight) return false;
            // rowTop[ChannelCount] is the bottom edge of the last row in content coordinates, so
            // rowTop needs ChannelCount + 1 entries; subtracting panY puts it in body-local space
            // like ly.
            float firstNewRowTop = rowTop[model.ChannelCount] - panY;
            if (ly < firstNewRowTop) return false;
            // Example: lx = 50, panPx = 350, barWidth = 100 gives bar 4. Positions past EditBars
            // fail the check below, so the strip is not a target there.
            bar = (int)((lx + panPx) / barWidth);   // snapped drop: the bar under the pointer
            return bar >= 0 && bar < EditBars;
        }

        private void ShowNewChannelGhost(ExplorerDragPayload payload, Vector2 globalPos, int bar)
        {
            EnsureDragDropVisuals();
            // No channel accepts, so every row is frosted while the new-channel ghost shows.
            ShowDropScrims(_ => false);
            string text = "New wave channel — " + payload.Name;
            // The text trait is only rewritten when the label changes, not on every drag move.
            if (dragDropBadgeShown != text)
            {
                dragDropBadgeShown = text;
                dragDropBadgeText.ElementTrait<TextTrait>().Set(new TVText(text));
            }
            dragDropBadge.Visible = true;
            dragDropBadge.ElementTrait<PositionTrait>().Set(new TVVector(globalPos.X + 14f, globalPos.Y + 18f));
            dragDropBadge.ElementTrait<SizeTrait>().Set(new TVVector(180f, 20f));

            // The ghost is inset 1px on each side. Example: 4 bars at barWidth 40 gives a 158px
            // wide ghost.
            int bars = Math.Max(1, ExplorerPlacementBars(payload));
            // The ghost is a child of the body panel, so it uses body-local coordinates. The badge
            // above is a child of the window and uses the global pointer position.
            float posX = bar * barWidth - panPx;
            float posY = rowTop[model.ChannelCount] - panY;
            dragDropGhost.ElementTrait<PositionTrait>().Set(new TVVector(posX, posY + 1));
            dragDropGhost.ElementTrait<SizeTrait>().Set(new TVVector(bars * barWidth - 2, rowHeight - 2));
            dragDropGhost.ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(Color.White * 0.30f));
        }

        private void CreateWaveChannelForExternalDrop(ExplorerDragPayload payload, int bar)
        {
            if (editHistory == null || model.Song == null) return;
            Channel channel = ModuleRegistry.CreateAudioChannel(ChannelNaming.NextNumbered(model.Song.Channels, "Audio"));
            editHistory.Do(new AddChannelEdit(channel));
            // If the add did not put the channel into the song, nothing is placed.
            int index = model.Song.Channels.IndexOf(channel);
            if (index < 0) return;

            PlaceExplorerExternalAsync(payload, channel, index, bar);
        }

        private void HandleExternalFileDragCancelled()
        {
            externalDragPayload = null;
            externalDragPath = null;
            externalDragBelowChannels = false;
            HideDragGhost();
            ClearDropScrims();
            if (dragDropBadge != null) dragDropBadge.Visible = false;
        }

        private void OnFileDropped(DroppedFileEventArgs drop)
        {
            if (DropIsOnTimeline(drop))
            {
                string path = drop.Path;
                Vector2 pos = drop.Point.Value;
                if (ExternalDragBelowChannels(pos, out int bar))
                    CreateWaveChannelForExternalDrop(ExternalPayloadFor(path), bar);
                else
                    HandleExplorerDragDropped(ExternalPayloadFor(path), pos);
                // Cleanup runs after either landing, so the cached payload is not reused for a
                // later drag.
                HandleExternalFileDragCancelled();
                return;
            }
            // Anywhere else: queue it for the Explorer, unless it is an asset handle.
            HandleExternalFileDragCancelled();
            if (IsAssetHandle(drop.Path)) return;
            droppedFiles.Enqueue(drop);
        }

        /// <summary>
        /// A dragged item with no landing spot gets one: a new channel is added,
        /// and the item is placed on it at bar 0 once the channel's row exists.
        /// </summary>
        private void DropIntoNewChannel(ExplorerDragPayload payload)
        {
            if (payload.Kind == ExplorerDragKind.PackLoop)   // pack loops go
            {
                PlacePackLoop(payload, 0);                   // in at the timeline start
                return;
            }
            Channel channel = CreateChannelForDrop(payload, out string what);
            editHistory.Do(new AddChannelEdit(channel, "add a channel for a dropped item"));
            // The placement itself waits for CompletePendingNewChannelDrop, once the channel's row
            // exists.
            pendingNewChannelDrop = payload;
            pendingNewChannelId = channel.Id;
        }

        // The new channel needs a layout pass before its row exists; until then
        // the placement waits.
        private void CompletePendingNewChannelDrop()
        {
            ExplorerDragPayload payload = pendingNewChannelDrop;
            if (payload == null || model.Song == null) { pendingNewChannelDrop = null; return; }
            int index = model.Song.Channels.FindIndex(c => c.Id == pendingNewChannelId);
            if (index < 0) { pendingNewChannelDrop = null; return; }
            // Keep the pending drop until the new row has a colour and a top. Only a missing song,
            // payload or channel drops it for good, so it is not retried forever.
            if (model.RowColors == null || model.RowColors.Length <= index
                || rowTop == null || rowTop.Length <= index + 1) return;   // wait a frame
            // Cleared before placing, so the placement runs once even if it triggers another
            // layout pass.
            pendingNewChannelDrop = null;
            Channel channel = model.Song.Channels[index];
            switch (payload.Kind)
            {
                case ExplorerDragKind.Pattern:
                    PlaceExplorerPattern(payload, channel, index, 0); break;
                case ExplorerDragKind.BankEntry:
                    PlaceExplorerBankEntry(payload, channel, index, 0); break;
                case ExplorerDragKind.External:
                    PlaceExplorerExternalAsync(payload, channel, index, 0); break;
                // Pack loops never reach here: DropIntoNewChannel places them directly.
                default:
                    PlaceExplorerLoop(payload, channel, index, 0); break;
            }
        }

        private bool IsNewChannelDropZone(Vector2 globalPos)
        {
            if (model.Song == null || rowTop == null || bodyPanel == null) return false;
            Vector2 bodyPos = bodyPanel.GetActualXnaPosition();
            float localY = globalPos.Y - bodyPos.Y;
            float stackBottom = rowTop[model.ChannelCount] - panY;
            // Strictly below the stack's bottom edge and above the viewport bottom. Horizontally
            // it spans from the gutter's left edge, or the body's left edge when there is no
            // gutter, to the body's right edge.
            if (localY <= stackBottom || localY >= viewportHeight) return false;
            float gutterX = gutterPanel != null ? gutterPanel.GetActualXnaPosition().X : bodyPos.X;
            return globalPos.X >= gutterX && globalPos.X <= bodyPos.X + bodyWidth;
        }

        /// The channel a dropped item gets: a typed channel for a loop with a type,
        /// a wave channel for a pattern with no pack loop behind it, else an Audio channel.
        private Channel CreateChannelForDrop(ExplorerDragPayload payload, out string what)
        {
            if (payload.Kind == ExplorerDragKind.Loop && payload.LoopType != null)
            {
                // A typed channel is named after the loop type, not numbered.
                what = payload.LoopType.Name;
                return SongTemplates.ChannelOfType(payload.LoopType, NextChannelPosition());
            }
            List<Channel> channels = model.Song.Channels;
            if (payload.Kind == ExplorerDragKind.Pattern &&
                PackLoopBehind(model.Song.Patterns.Find(p => p.Id == payload.PatternId)) == null)
            {
                what = ChannelNaming.NextNumbered(channels, "Waves");
                return ModuleRegistry.CreateWaveChannel(what);
            }
            what = ChannelNaming.NextNumbered(channels, "Audio");
            return ModuleRegistry.CreateAudioChannel(what);
        }
    }
}
