/*
 * Hosts the sequencer screen in a modal window inside the given window, and runs its life from
 * build to teardown. The constructor sets up its fields and places the modal, reusing preserved
 * placement if there is any. It then wires the edit history, the automation recorder and the
 * bounce progress event, builds the UI and registers its keyboard shortcuts. Update runs once per
 * frame. It follows the audio bridge's transport, handles close requests, relays the layout when
 * the size changes, and rebuilds the timeline only when something marked it dirty. Close undoes
 * every registration the constructor made, so a view must be closed before another replaces it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Selbevex.Audio;
using Selbevex.Core;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Models;
using GustUI.TraitValues;
using GustUI.Traits;
using RalriTor.Audio;
using RalriTor.Data;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using GU = GustUI.Resources.StaticResources;
using Stage = GustUI.Managers.RootElementEditor;

namespace RalriTor
{
    public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
    {
        public SequencerView(WindowElement window, Game game, SequencerModel model)
        {
            // Fields are set before anything else because the layout, UI-building and hook calls
            // later in this constructor read these collections, clocks and starting values.
            markerVisuals = new List<MarkerVisual>();
            markersMenuItems = new List<MenuItemModel>();
            markerClickClock = new Stopwatch();
            markerClickX = float.NaN;
            gutterWidthFloor = 168;
            panelWidth = 800f;
            hooks = new List<InputManager.KeyboardHook>();
            doubleClickClock = new Stopwatch();
            // A -1 can never equal a loop count, so the first UpdateDecodeProgress call that runs
            // before decoding ends always reports; int.MaxValue later marks the finished state.
            lastDecodeShown = -1;
            // UpdatePatternRenderProgress sets this to int.MaxValue once renders finish, so the
            // finish handling runs only once per finished run.
            lastRenderShown = -1;
            // The render toast is only opened once this delay reports Elapsed, so render runs that
            // finish sooner never show a toast.
            renderToastDelay = new RevealDelay(1.5);
            rowStripes = new List<FilledRectangleElement>();
            gridLinePool = new List<FilledRectangleElement>();
            rulerLabelPool = new List<TextElement>();
            blockPool = new List<BlockView>();
            runLabelPool = new List<RunLabelView>();
            nameWidthCache = new Dictionary<string, float>();
            introVeilFill = new TVFillSolidColor(() => GU.Theme.SurfaceBackdrop * 0.25f);
            blockNameTexts = new Dictionary<string, TVText>();
            barNumberTexts = new Dictionary<long, TVText>();
            playText = new TVText(UIFont.Icon(UIFont.Symbol.Play));
            pauseText = new TVText(UIFont.Icon(UIFont.Symbol.Pause));
            barWidth = DefaultBarWidth;
            bodyWidth = 1f;
            // The view, content and curve flags start true, so the first pass treats everything as
            // needing a rebuild.
            viewDirtyFlag = true;
            contentDirty = true;
            curvesDirty = true;
            rowZoom = 1f;
            // Update compares the modal size and TimelineTop against these, so the first frame
            // with a nonzero size always triggers a layout.
            lastWindowSize = Vector2.Zero;
            lastTimelineTop = -1;
            transportClock = new Stopwatch();
            blockIndex = new Dictionary<int, SequencerBlockVm>();
            visiblePatternScratch = new HashSet<Guid>();
            publishedVisiblePatterns = new HashSet<Guid>();
            waveCache = new Dictionary<WaveformSourceId, CachedWave>();
            miniRollPitchRangeCache = new Dictionary<Guid, (float, float)>();
            selectionValue = TimeSelection.None;
            selectionBands = new List<FilledRectangleElement>();
            overlapBands = new List<FilledRectangleElement>();
            panPressRow = -1;
            dragTargetTick = -1;
            dragTargetLengthTicks = -1;
            scrubLastSeekBar = -1;
            // NaN compares unequal to every value, itself included, so no real mouse position
            // matches this starting value.
            lastHeldMouse = new Vector2(float.NaN, float.NaN);
            snapEdges = new List<int>();
            dragGroup = new List<SequencerBlockVm>();
            dragMembers = new List<ClipGroupDrag.Member>();
            snapEdgesMove = new List<int>();
            snapEdgesCopy = new List<int>();
            automationRecorder = new AutomationRecorder();
            headerDoubleClickRow = -1;
            headerDoubleClickClock = new Stopwatch();
            pendingPanelOpenClock = new Stopwatch();
            dropScrimBody = new List<FilledRectangleElement>();
            dropScrimGutter = new List<FilledRectangleElement>();
            droppedFiles = new Queue<DroppedFileEventArgs>();
            toggleOffText = new TVColor(() => GU.Theme.SecondaryText);
            toggleOnText = new TVColor(Color.White);
            onIconText = new TVColor(new Color(24, 20, 16));
            resizeBarFill = new TVFillSolidColor(new Color(58, 58, 72));
            rowReorderFrom = -1;
            laneBands = new List<LaneBandView>();
            tfxBands = new List<TfxBandView>();
            armedTfxSlot = new Dictionary<Guid, Guid>();
            addLaneRows = new List<AddLaneRowView>();
            addTfxRows = new List<AddLaneRowView>();
            overlayCurves = new List<OverlayCurveView>();
            dragPointIndex = -1;
            curveDragIndex = -1;
            lastHandlePressIndex = -1;
            nextNrtWaitReport = DateTime.MinValue;
            tookNotes = new HashSet<Guid>();
            trickDragIndex = -1;
            selectedTrickStart = double.NaN;

            this.window = window;
            // The cast gives null when the game is of another type; later uses go through ?. so
            // the save and close actions then do nothing.
            studioGame = game as RalriTorGame;
            this.model = model;
            Stage.Clear(window);

            Vector2 windowSize = window.GetSize().AsXna;
            float menuHeight = 0f;
            // The menu height is taken from the first FruitMenuElement child; with no children or
            // no menu it stays 0 and the modal starts at the window's top.
            Element menuBar = window.Children?.Items.FirstOrDefault(x => x is FruitMenuElement);
            if (menuBar != null)
            {
                menuHeight = menuBar.GetSize().Y;
            }
            float leftInset = DockLayout.LeftInset;
            float rightInset = DockLayout.RightInset;

            TVVector position;
            TVVector size;
            bool fullScreen = false;
            bool fillsAvailableSpace = true;
            // Preserved placement is used once: it is copied, then reset to its defaults, so only
            // the next construction reuses it.
            if (preservedModalPosition != null && preservedModalSize != null)
            {
                position = preservedModalPosition;
                size = preservedModalSize;
                fullScreen = preservedModalFullScreen;
                fillsAvailableSpace = preservedModalFillsAvailableSpace;
                preservedModalPosition = null;
                preservedModalSize = null;
                preservedModalFullScreen = false;
                preservedModalFillsAvailableSpace = true;
            }
            else
            {
                // Example: a 1280x800 window with a 24 px menu, left inset 200 and right inset 0
                // gives position (200, 24) and width 1080; the height is 776 minus
                // MinHandleSegmentPixels. Math.Max keeps both at 0 on tiny windows.
                position = new TVVector(leftInset, menuHeight);
                size = new TVVector(
                    Math.Max(0f, windowSize.X - leftInset - rightInset),
                    Math.Max(0f, windowSize.Y - menuHeight - MinHandleSegmentPixels));
            }

            modalBody = new FilledRectangleElement(0, 0, 10, 10, new TVFillSolidColor(Color.Transparent), 0, null);
            // The drop trait sits on the transparent body, so files dropped anywhere on the
            // sequencer body reach SequencerFileDrop.
            modalBody.AddTrait<FileDropTrait>().Set(SequencerFileDrop());

            // The "Sequencer - " prefix is added only when the model has audio; the list title
            // then uses the song's name instead of the model title.
            string title = model.HasAudio ? "Sequencer - " + model.Title : model.Title;
            modal = new ModalWindowElement(title, modalBody, null, position, size, false, true, true, new Vector2(400f, 260f), true, true);
            if (model.HasAudio && model.Song != null)
            {
                modal.ListTitle = "Sequencer - " + model.Song.Name;
            }
            modal.FillsAvailableSpace = fillsAvailableSpace;
            modal.KeepsDockRoom = true;
            modal.Tabable = true;
            // When the content moves to another host the field follows it, while builtModal keeps
            // the original, which lets Close tell the two cases apart.
            modal.OnContentRehosted = host =>
            {
                if (host != null)
                {
                    modal = host;
                }
            };
            modal.BottomInset = 24;
            if (fullScreen)
            {
                modal.IsFullScreen = true;
            }
            modal.Set<BackgroundFillTrait>(new TVFillSolidColor(() => GU.Theme.SurfaceBackdrop));
            // Close requests only set a flag; Update handles it on its next run through the
            // unsaved-changes guard instead of closing inside the callback.
            modal.OnCloseRequested = () => closeRequested = true;
            modal.OnOwnTabCloseRequested = () => closeRequested = true;
            builtModal = modal;
            window.AddChild(modal, "sequencer-modal");
            modal.SetMenu(MenuSections());
            toolbar = modal.EnsureToolbar();

            Vector2 modalSize = modal.GetSize().AsXna;
            // The row height is computed from the modal's actual size before the row layout is
            // built. rowTop must hold an entry at index ChannelCount, the edge below the last
            // channel row, and that edge becomes the timeline height.
            rowHeight = ComputeRowHeight(modalSize);
            BuildRowLayout();
            timelineHeight = rowTop[model.ChannelCount];
            ReadWaveformPreferences();
            GU.DebugMode = default(DebugMode);

            if (model.Song != null)
            {
                // History and recording are wired only when a song exists; otherwise editHistory
                // stays null, which Close checks before unsubscribing.
                editHistory = SongRepository.GetOrCreateHistory(model.Song);
                editHistory.Changed += OnHistoryChanged;
                automationRecorder.Attach(model.Song, editHistory);
            }
            // This is a static event, so Close must remove the handler, or the bridge would keep
            // calling into a closed view.
            SongAudioBridge.BounceProgressChanged += UpdateBounceProgressIndicator;

            // The shared values and the block index are built before BuildUi, which is called last
            // of the three.
            BuildSharedValues();
            BuildBlockIndex();
            BuildUi();
            ConversionReportModal.ShowNoticeIfDue(window, model.Song);

            // Each shortcut goes through AddHook, so Close can remove every one. Ctrl+Y and
            // Ctrl+Shift+Z both redo, and plain S goes through the jamming guard so it only splits
            // while keyboard jamming is off.
            AddHook(new InputManager.KeyboardShortcut(Keys.F1), () => HelpModal.Show(GU.RootWindow), "Show the controls for this screen, and the quick tips");
            AddHook(new InputManager.KeyboardShortcut(Keys.Space), TogglePlay, "Start or stop playback");
            AddHook(new InputManager.KeyboardShortcut(Keys.Home), JumpToStart, "Jump the playhead to the start of the selection, or of the song");
            AddHook(new InputManager.KeyboardShortcut(Keys.End), JumpToEnd, "Jump the playhead to the end of the selection, or of the last pattern");
            AddMarkerHooks();
            AddHook(new InputManager.KeyboardShortcut(Keys.K), ToggleMetronome, "Turn the metronome on or off");
            AddHook(new InputManager.KeyboardShortcut(Keys.R, InputManager.KeyboardModifiers.Control), ToggleRecord, "Record onto the armed channels, or punch out");
            AddHook(new InputManager.KeyboardShortcut(Keys.S, InputManager.KeyboardModifiers.Control), SaveProjectFromMenu, "Save the project");
            AddHook(new InputManager.KeyboardShortcut(Keys.S, InputManager.KeyboardModifiers.Control, InputManager.KeyboardModifiers.Shift), () => studioGame?.MenuSaveProject(true), "Save the project under a new name");
            AddHook(new InputManager.KeyboardShortcut(Keys.Z, InputManager.KeyboardModifiers.Control), UndoFromShortcut, "Undo the last edit");
            AddHook(new InputManager.KeyboardShortcut(Keys.Y, InputManager.KeyboardModifiers.Control), RedoFromShortcut, "Redo the last undone edit");
            AddHook(new InputManager.KeyboardShortcut(Keys.Z, InputManager.KeyboardModifiers.Control, InputManager.KeyboardModifiers.Shift), RedoFromShortcut, "Redo the last undone edit");
            AddHook(new InputManager.KeyboardShortcut(Keys.Delete), HandleDeleteKey, "Delete the selected clips");
            AddHook(new InputManager.KeyboardShortcut(Keys.Escape), HandleEscapeKey, "Clear the selection, or close what is open");
            AddHook(new InputManager.KeyboardShortcut(Keys.S), JammingShortcuts.Guard("S", SplitAtPlayhead), "Split the selected clips at the playhead (every clip under it when none is selected); with keyboard jamming off");
            AddHook(new InputManager.KeyboardShortcut(Keys.J, InputManager.KeyboardModifiers.Control), ToggleKeyboardJamming, "Turn keyboard jamming on or off: the letter keys play notes, or work as shortcuts");
            AddHook(new InputManager.KeyboardShortcut(Keys.G, InputManager.KeyboardModifiers.Control), GlueSelectedClips, "Glue the selected clips into one clip per channel");
            AddHook(new InputManager.KeyboardShortcut((Keys)LockGlyphWidth), OpenPianoRollForSelection, "Open the piano roll on the selected clip");
            AddHook(new InputManager.KeyboardShortcut(Keys.C, InputManager.KeyboardModifiers.Control), CopyBlocksOrAutomation, "Copy the selected area, or the selected automation points");
            AddHook(new InputManager.KeyboardShortcut(Keys.X, InputManager.KeyboardModifiers.Control), CutBlocksOrAutomation, "Cut the selected area, leaving a gap — or the selected automation points");
            AddHook(new InputManager.KeyboardShortcut(Keys.X, InputManager.KeyboardModifiers.Control, InputManager.KeyboardModifiers.Shift), () => CutSelection(true), "Cut the selected area and close the gap");
            AddHook(new InputManager.KeyboardShortcut(Keys.V, InputManager.KeyboardModifiers.Control), PasteBlocksOrAutomation, "Paste over the selected area, or into the lane last clicked");
            AddHook(new InputManager.KeyboardShortcut(Keys.V, InputManager.KeyboardModifiers.Control, InputManager.KeyboardModifiers.Shift), () => PasteAtSelection(true), "Paste, pushing everything after it right");
            AddHook(new InputManager.KeyboardShortcut(Keys.D, InputManager.KeyboardModifiers.Control), () => { QuickDuplicateSelection(); }, "Duplicate the selected area after itself");

            // Once the hooks exist, the first layout and timeline bind run, followed by a relayout
            // if adding or removing the scrollbar changes the space.
            Layout();
            RebindTimeline();
            RelayoutIfScrollbarNeedChanged();
            UpdateBounceProgressIndicator();
            SongRepository.EnsureAllPatternFaces();
        }

        private void AddHook(InputManager.KeyboardShortcut shortcut, Action action, string description)
        {
            // Every hook is registered under the "Sequencer" group and kept in the list, because
            // Close removes them one by one.
            hooks.Add(ShortcutRegistry.Add("Sequencer", shortcut, action, description));
        }

        public void Close()
        {
            // The pending panel open is cancelled first, so no panel opens on a view that is going
            // away.
            CancelPendingPanelOpen();
            foreach (InputManager.KeyboardHook hook in hooks)
            {
                ShortcutRegistry.Remove(hook);
            }
            hooks.Clear();

            // A bounce-cache edit still held back is flushed here, so it is not lost when the view
            // closes before the deferred resync runs.
            if (deferredHistoryDirty)
            {
                deferredHistoryDirty = false;
                SongAudioBridge.NotifyBounceCacheEdit(deferredBounceBar);
                deferredBounceBar = null;
            }
            if (editHistory != null)
            {
                editHistory.Changed -= OnHistoryChanged;
            }
            automationRecorder.Detach();
            SongAudioBridge.BounceProgressChanged -= UpdateBounceProgressIndicator;
            // Removing a handler that was never added is a no-op for C# events, so these lines
            // work whether or not recording subscribed them.
            TransportRecorder.TakesReady -= OnTakesReady;
            TransportRecorder.MidiTakesReady -= OnMidiTakesReady;

            // The open state is read before the panels are closed below, so the next view can
            // reopen the explorer and clip editor.
            preservedExplorerOpen = patternExplorer?.IsOpen ?? false;
            preservedClipEditorOpen = clipEditor?.IsOpen ?? false;
            stackPanel?.Close();
            patternExplorer?.Close();
            clipEditor?.Close();

            // If the content was moved to another host, only this view's body is taken out of it
            // and the host stays open; otherwise the modal built here is closed.
            if (modal != null && modal != builtModal)
            {
                modal.CloseContent(modalBody);
                return;
            }
            modal?.Close();
        }

        /// <summary>
        /// Does nothing without audio. It acts only when the bridge's play state differs from the
        /// local flag, so one start or stop is handled once.
        /// </summary>
        public void SyncTransportFromBridge()
        {
            if (!model.HasAudio)
            {
                return;
            }
            bool bridgePlaying = SongAudioBridge.IsPlaying;
            if (bridgePlaying == playing)
            {
                return;
            }
            playing = bridgePlaying;
            if (!playing)
            {
                // On stop the bridge position is frozen as the paused playhead; on start it
                // becomes the origin the transport clock counts from.
                pausedAtBars = SongAudioBridge.PositionBars;
                transportClock.Reset();
            }
            else
            {
                transportOriginBars = SongAudioBridge.PositionBars;
                transportClock.Restart();
            }
            // The button label swaps between the pause and play icons. When headers hide during
            // playback, a layout runs because the header area changes.
            playButtonLabel?.ElementTrait<TextTrait>().Set(playing ? pauseText : playText);
            if (UserPreferences.HideChannelHeadersWhilePlaying)
            {
                Layout();
            }
        }

        /// <summary>
        /// Example for a view without audio: origin 2 bars, 3 s elapsed and 0.5 bars per second
        /// give 3.5 bars; after 10 s it is 7 % 4 = 3 in a 4-bar model, so the playhead wraps around
        /// the song length.
        /// </summary>
        private double CurrentPlayheadBars
        {
            get
            {
                if (!playing)
                {
                    return pausedAtBars;
                }
                if (model.HasAudio)
                {
                    return SongAudioBridge.PositionBars;
                }
                return (transportOriginBars + transportClock.Elapsed.TotalSeconds * model.BarsPerSecond) % model.Bars;
            }
        }

        internal AutomationRecorder AutomationRecorder => automationRecorder;

        public void TickAutomationRecording()
        {
            automationRecorder.Tick();
        }

        /// <summary>
        /// The transport is synced before anything that reads the playhead, and a pending close
        /// request ends the frame early.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            SyncVizBackdrop();
            if (pendingNewChannelDrop != null)
            {
                CompletePendingNewChannelDrop();
            }
            SyncTransportFromBridge();
            TickPendingPanelOpen();

            if (closeRequested)
            {
                closeRequested = false;
                UnsavedChangesModal.Guard(GU.RootWindow, "close",
                    () => studioGame?.MenuSaveProject(false),
                    () => studioGame?.CloseSequencer());
                // Returning here skips the rest of this frame's work while the unsaved-changes
                // prompt decides.
                return;
            }

            TickDeferredHistoryResync();

            using (Telemetry.Scope("Sequencer.Update.WaveBank"))
            {
                PollDroppedFiles();
            }

            using (Telemetry.Scope("Sequencer.Update.Layout"))
            {
                Vector2 size = modal.GetSize().AsXna;
                // Layout runs only when the size or the timeline top changed and the size is
                // nonzero. A full live row relayout runs only if the row height changes too;
                // otherwise a plain Layout is enough.
                if ((size != lastWindowSize || TimelineTop != lastTimelineTop) && size.X > 0f && size.Y > 0f)
                {
                    lastWindowSize = size;
                    lastTimelineTop = TimelineTop;
                    if (ComputeRowHeight(size) != rowHeight)
                    {
                        ApplyRowLayoutLive();
                    }
                    else
                    {
                        Layout();
                    }
                }
            }

            // A theme change, a new waveform peaks version (only while waves are shown) or a new
            // loop decode generation each mark the view dirty, so the timeline is rebound below.
            if (GU.Theme.Mode != lastBoundThemeMode)
            {
                lastBoundThemeMode = GU.Theme.Mode;
                viewDirty = true;
            }
            if (wavesEnabled && SongRepository.PeaksCache.Version != lastPeaksVersion)
            {
                lastPeaksVersion = SongRepository.PeaksCache.Version;
                viewDirty = true;
            }
            if (SongRepository.LoopDecodeGeneration != lastLoopDecodeGeneration)
            {
                lastLoopDecodeGeneration = SongRepository.LoopDecodeGeneration;
                SongRepository.EnsureAllPatternFaces();
                viewDirty = true;
            }
            SongRepository.PumpNeededPatternPcm();
            ReportNrtLanesWaiting();

            using (Telemetry.Scope("Sequencer.Update.FollowScroll"))
            {
                UpdateFollowScroll();
            }

            SettlePendingSelectOnly();
            UpdateClipDimming(gameTime.ElapsedGameTime.TotalSeconds);

            // The timeline is rebound only when the view or the pan is dirty, not on every frame.
            if (viewDirty || panDirty)
            {
                using (Telemetry.Scope("Sequencer.Update.RebindTimeline"))
                {
                    RebindTimeline();
                    RelayoutIfScrollbarNeedChanged();
                }
            }

            using (Telemetry.Scope("Sequencer.Update.DecodeProgress"))
            {
                UpdateDecodeProgress();
                UpdatePatternRenderProgress();
            }

            using (Telemetry.Scope("Sequencer.Update.Playhead"))
            {
                UpdatePlayhead();
            }

            using (Telemetry.Scope("Sequencer.Update.Meters"))
            {
                mixerStrip?.Update();
                UpdateRowMeters();
                UpdateRowCpuBadges();
                using (Telemetry.Scope("Sequencer.Update.VoiceBadges"))
                {
                    UpdateRowVoiceBadges();
                }
                FlushExpiredCachelessChannels();
                using (Telemetry.Scope("Sequencer.Update.RenderBars"))
                {
                    UpdatePatternRenderBars();
                }
            }

            using (Telemetry.Scope("Sequencer.Update.Stack"))
            {
                stackPanel?.Update();
            }

            using (Telemetry.Scope("Sequencer.Update.LoopBrowser"))
            {
                patternExplorer?.UpdateFrame();
            }

            using (Telemetry.Scope("Sequencer.Update.ClipEditor"))
            {
                clipEditor?.UpdateFrame();
                // The marked clip follows the clip editor's edited clip only while the editor is
                // open; any change marks the view dirty so the highlight is redrawn.
                Guid? editedClipId = clipEditor != null && clipEditor.IsOpen ? SampleClipEditorPanel.EditedClipId : null;
                if (editedClipId != markedClipId)
                {
                    markedClipId = editedClipId;
                    viewDirty = true;
                }
            }
        }

        /// <summary>
        /// Only scrolls while playing and not suspended. Example: a playhead at 3.2 bars with a 100
        /// px bar width gives 320 px, which ComputeFollowPan maps to a pan of at most MaxPan().
        /// Flooring to whole pixels avoids marking the pan dirty for sub-pixel moves.
        /// </summary>
        private void UpdateFollowScroll()
        {
            if (!playing || FollowSuspended)
            {
                return;
            }
            float target = (float)Math.Floor(SequencerViewMath.ComputeFollowPan(CurrentPlayheadBars * barWidth, bodyWidth, MaxPan()));
            if (target != panPx)
            {
                panPx = target;
                panDirty = true;
                curvesDirty = true;
            }
        }

        /// <summary>
        /// Following pauses while any pointer mode is active, while scrubbing the ruler or while
        /// dragging the scrollbar, so it does not fight the user.
        /// </summary>
        private bool FollowSuspended => mode != default || rulerScrubbing || scrollbar.IsDragging;

        /// <summary>
        /// Once decoding finishes, the toast closes with "Audio ready" a single time. Otherwise it
        /// reports only when the decoded count changes, for example 3 of 12 loops gives 0.25.
        /// </summary>
        private void UpdateDecodeProgress()
        {
            if (!model.HasAudio)
            {
                return;
            }
            if (SongRepository.DecodeFinished)
            {
                if (lastDecodeShown != int.MaxValue)
                {
                    lastDecodeShown = int.MaxValue;
                    decodeToast?.Done("Audio ready");
                    decodeToast = null;
                }
                return;
            }

            int decoded = SongRepository.LoopsDecoded;
            int needed = SongRepository.LoopsNeeded;
            if (decoded == lastDecodeShown)
            {
                return;
            }
            lastDecodeShown = decoded;

            // If the user closed the toast, the dismissed flag keeps it from reopening for the
            // rest of this view's life.
            if (decodeToast != null && !decodeToast.IsOpen)
            {
                decodeToast = null;
                decodeToastDismissed = true;
            }
            if (decodeToast == null && !decodeToastDismissed)
            {
                decodeToast = Toasts.Progress("Preparing audio…", null, false);
            }
            // A needed count of 0 reports 0 rather than dividing by zero.
            decodeToast?.Report(needed > 0 ? (float)decoded / needed : 0f,
                string.Format(CultureInfo.CurrentCulture, "Preparing audio — {0} of {1} loops", decoded, needed));
        }

        /// <summary>
        /// Nothing happens while no renders are queued. On finish the delay is reset and the toast
        /// dismissed once, so a later render run waits the full delay again before showing.
        /// </summary>
        private void UpdatePatternRenderProgress()
        {
            int queued = SongRepository.PatternRendersQueued;
            int done = SongRepository.PatternRendersDone;
            if (queued == 0)
            {
                return;
            }
            if (SongRepository.PatternRendersFinished)
            {
                if (lastRenderShown != int.MaxValue)
                {
                    lastRenderShown = int.MaxValue;
                    renderToastDelay.Reset();
                    renderToast?.Dismiss();
                    renderToast = null;
                }
                return;
            }

            lastRenderShown = done;
            if (renderToast != null && !renderToast.IsOpen)
            {
                renderToast = null;
                renderToastDismissed = true;
            }
            // The delay is checked against the Stopwatch timestamp and frequency, and a toast the
            // user closed is not reopened.
            bool delayElapsed = renderToastDelay.Elapsed(Stopwatch.GetTimestamp(), Stopwatch.Frequency);
            if (renderToast == null && !renderToastDismissed && delayElapsed)
            {
                renderToast = Toasts.Progress("Rendering waveforms…", null, false);
            }
            renderToast?.Report(queued > 0 ? (float)done / queued : 0f,
                string.Format(CultureInfo.CurrentCulture, "Rendering waveforms — {0} of {1}", done, queued));
        }

        /// <summary>
        /// A chroma key applies only while the bridge is playing and the preference is "green" or
        /// "magenta"; any other value, "viz" included, gives no key.
        /// </summary>
        private static bool TryChromaKey(out Color key)
        {
            key = default(Color);
            if (!SongAudioBridge.IsPlaying)
            {
                return false;
            }
            switch (UserPreferences.ChromaKeyPlayback)
            {
                case "green":
                    key = ChromaGreen;
                    return true;
                case "magenta":
                    key = ChromaMagenta;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The visualizer backdrop is wanted only while playing with the "viz" preference, which
        /// TryChromaKey leaves to this check.
        /// </summary>
        private static bool VizBackdropWanted => SongAudioBridge.IsPlaying && UserPreferences.ChromaKeyPlayback == "viz";
    }
}
