/*
 * Drives the song transport's seek, record and latency-measure actions, turns finished recordings
 * into undoable song edits, and draws the trick regions of automation lanes and handles presses on
 * them. Recording starts from the toolbar button or Ctrl+R. TransportRecorder later raises
 * TakesReady for audio and MidiTakesReady for notes. The handlers resolve the armed channel ids
 * against the current song, cut the recorded span and add one clip per channel, each take as its
 * own undo step. The tookNotes set is shared between the two handlers so that channels which
 * received notes are left out when audio takes are placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Audio;
using RalriTor.Data;
using GustUI.Commands;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace RalriTor
{
    public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
    {
        /// <summary>
        /// Seeks to the bar given by JumpEndBars, then names what it jumped to by whether a
        /// selection exists.
        /// </summary>
        private void JumpToEnd()
        {
            // The status text below follows only the selection, so it reads the same whatever bar
            // the seek chose.
            SeekToBars(JumpEndBars());
            StatusBar.ShowTransient(selection.IsEmpty
                ? "Jumped to the end of the last pattern"
                : "Jumped to the end of the selection");
        }

        /// <summary>
        /// While playing, the bar becomes the new transport origin and the clock restarts from
        /// zero, so the playhead resumes at that bar; song audio is asked to play from there too.
        /// While stopped, only the paused position moves, and the next Play starts from it.
        /// </summary>
        private void SeekToBar(int bar)
        {
            if (playing)
            {
                // The origin must be set before the clock restarts, or the playhead would briefly
                // show the old origin plus zero elapsed time.
                transportOriginBars = bar;
                transportClock.Restart();
                if (model.HasAudio) SongAudioBridge.RequestPlay(bar, false);
            }
            else
            {
                pausedAtBars = bar;
            }
        }

        // Recording ////////////////////////////////////////////////////////

        private void BuildRecordButton()
        {
            // A new song is a new set of channels, and arms belong to those channels.
            if (!ReferenceEquals(armedSong, model.Song))
            {
                // Arms from the previous song name channel ids that the new song does not have, so
                // they are dropped before the button is built.
                TransportRecorder.ClearArmed();
                armedSong = model.Song;
            }

            (FilledRectangleElement button, TextElement label) = BuildToolbarButton(" ", "Record",
                ToggleRecord, "transport-record");
            // The field keeps the button so other code can reach it after the build.
            recordButton = button;
            // The text label is hidden because the record dot child added below stands in for it.
            label.Visible = false;

            // The dot's colour is a delegate, so each frame reads RecordDotColor again and the
            // pulse animates with no timer.
            FilledRectangleElement dot = new(7, 5, ScrollbarHeight, ScrollbarHeight,
                new TVFillRoundedColor(RecordDotColor, 6, RecordDotColor, 0));
            recordButton.AddChild(dot, "dot");
            TooltipElement.Attach(recordButton,
                "Record onto the armed channels (Ctrl+R). From a stop it counts in first, if a count-in " +
                "is set; while playing it punches in, and pressing it again punches out. Looping records one take per pass.");

            // These subscriptions are how finished recordings reach the handlers below; the
            // recorder raises them once a take has been collected.
            TransportRecorder.TakesReady += OnTakesReady;
            TransportRecorder.MidiTakesReady += OnMidiTakesReady;
        }

        /// <summary>
        /// Picks the dot colour from the recorder state: pulsing red while recording, a pale red
        /// while finishing, and a dark red otherwise.
        /// </summary>
        private static Color RecordDotColor()
        {
            if (TransportRecorder.IsRecording)
            {
                // A steady pulse, so it reads as live rather than as a stuck red mark.
                double phase = DateTime.UtcNow.Ticks / (double)TimeSpan.TicksPerSecond * Math.PI * 1.5;
                // The phase advances 1.5π radians per second, so one pulse takes about 1.33 s, and
                // the factor swings between 0.5 and 1.0; the red channel therefore moves between
                // 125 and 250.
                float pulse = 0.75f + 0.25f * (float)Math.Sin(phase);
                return new Color((int)(250 * pulse), (int)(60 * pulse), (int)(60 * pulse));
            }

            // Finishing is the gap after Stop while takes are still being gathered; a separate
            // shade marks that the button is not yet ready again.
            return TransportRecorder.State == TransportRecorder.RecorderState.Finishing
                ? new Color(200, 120, 120)
                : new Color(150, 60, 60);
        }

        /// <summary>
        /// Acts as a toggle: a second press while recording punches out. A start is refused unless
        /// the recorder is idle, a song is loaded and at least one channel is armed.
        /// </summary>
        private async void ToggleRecord()
        {
            if (TransportRecorder.IsRecording)
            {
                // Stop leaves the takes to arrive through TakesReady or MidiTakesReady, so nothing
                // else is placed here.
                TransportRecorder.Stop();
                StatusBar.ShowTransient("Recording stopped");
                return;
            }

            // Any non-idle state other than recording, such as finishing, is ignored, so a press
            // during the wind-down does nothing.
            if (TransportRecorder.State != TransportRecorder.RecorderState.Idle || model.Song is null) return;

            if (TransportRecorder.Armed.Count == 0)
            {
                StatusBar.ShowTransient("Arm a channel first: the red dot beside its Mute button");
                return;
            }

            // A loop with a selection records only that stretch, so each pass lands in the
            // same place and the saved clip loops onto where it was recorded.
            double? punchStart = null;
            // Both punch bounds stay null unless a selection loop is active, which lets the
            // recorder cover the whole run.
            double? punchEnd = null;
            if (SongAudioBridge.Loop == TransportLoop.Selection && !selection.IsEmpty)
            {
                // The selection's ticks are divided by 192.0 to give the punch bounds; for example
                // ticks 384 to 768 give 2.0 to 4.0.
                punchStart = selection.StartTick / 192.0;
                punchEnd = selection.EndTick / 192.0;
            }

            // The note handler fills this set with channels that received notes; it is emptied
            // before each run so earlier runs do not filter this one.
            tookNotes.Clear();
            // StartTransportForRecording is passed in so the recorder decides when the transport
            // starts, after any count-in, and records the prior playing state.
            bool started = await TransportRecorder.StartAsync(StartTransportForRecording, punchStart, punchEnd);
            // Telemetry is sent only for a successful start, with the armed count and whether a
            // punch range was used.
            if (started) UsageTelemetry.Feature("record.start",
                ("armed", TransportRecorder.Armed.Count), ("punch", punchStart.HasValue));
            // playingBeforeRecord is set by the start callback, so the count-in wording appears
            // only when recording began from a stop.
            StatusBar.ShowTransient(started
                // The audible count-in, when a count-in happens at all, is the same one the toolbar button gives.
                ? (Selbevex.Audio.MetronomeSettings.CountInBars > 0 && !playingBeforeRecord
                    ? "Counting in, then recording"
                    : "Recording")
                : "Can't record: " + TransportRecorder.LastError);
        }

        /// <summary>
        /// <see cref="ToggleRecord"/> for the song screen's Ctrl+R, which has this view out of scope.
        /// </summary>
        internal void ToggleRecordFromOutside()
            => ToggleRecord();

        /// <summary>
        /// Measures this machine's round-trip latency and, if the result is taken, adds it to
        /// <see cref="UserPreferences.RecordingLatencyMs"/>. <paramref name="done"/> receives a line of
        /// text, and runs when the measurement finishes or fails.
        /// </summary>
        internal async void MeasureRecordingLatency(Action<string> done)
        {
            // Measuring is refused during playback, because the measurement itself starts and
            // stops the transport.
            if (playing)
            {
                done("Stop playback first, then measure");
                return;
            }

            // The measurement needs a running transport to send its pulse, and must always leave one
            // stopped, whether the user had pressed Play or not.
            bool ok = await TransportRecorder.MeasureAsync(
                () => { if (!playing) TogglePlay(); },
                () => { if (playing) TogglePlay(); },
                residual =>
                {
                    // A null residual means no click was detected, and the stored latency is left
                    // as it was.
                    if (residual is not { } r) { done("Couldn't hear the click. Turn the speakers up (not headphones) and measure again."); return; }

                    // The measured value is a correction on top of the latency already stored, not
                    // a replacement for it.
                    int before = UserPreferences.RecordingLatencyMs;
                    // For example, a stored 40 ms and a residual of -6.4 ms give 34 ms; the
                    // message then shows "measured -6 ms on top of 40", the minus sign coming from
                    // the number itself.
                    UserPreferences.RecordingLatencyMs = before + (int)Math.Round(r);
                    done("Recording latency is now " + UserPreferences.RecordingLatencyMs
                        + " ms (measured " + (r >= 0 ? "+" : "") + Math.Round(r) + " ms on top of " + before + ")");
                });
            // A false result means the measurement never started; an empty LastError is read as
            // the recorder being busy.
            if (!ok) done("Can't measure: " + (TransportRecorder.LastError.Length > 0
                ? TransportRecorder.LastError : "the recorder is busy"));
            else StatusBar.ShowTransient("Measuring the recording latency — listen for the click");
        }

        /// <summary>
        /// Remembers whether playback was already running, and starts it if not.
        /// </summary>
        private void StartTransportForRecording()
        {
            // This is read by ToggleRecord's status line, so it must be set before TogglePlay
            // changes playing.
            playingBeforeRecord = playing;
            if (!playing) TogglePlay();
        }

        /// <summary>Turns the takes into sample clips on the armed channels, undoable.</summary>
        private void OnTakesReady(IReadOnlyList<RecordedTake> takes, IReadOnlyList<Guid> channelIds)
        {
            // The song is read when the takes arrive, so takes recorded before a song change are
            // dropped if no song is loaded.
            Song song = model.Song;
            if (song is null || editHistory is null) return;

            // recorded counts takes placed as clips; ignored counts partial passes that were
            // stored only in the wave bank.
            int recorded = 0;
            int ignored = 0;
            for (int t = 0; t < takes.Count; t++)
            {
                // For example, pass lengths of 768, 768 and 300 ticks make the last pass partial,
                // because 300 is below half of 768. A single take is never partial.
                RecordedTake take = takes[t];

                // A pass that stopped part way through the region (trigger released, or nothing
                // left to read) lands in the wave bank alone, so the material is not lost but
                // the loop stays whole.
                bool partial = t > 0 && t == takes.Count - 1
                    && take.LengthTicks < takes[t - 1].LengthTicks * 0.5;

                // A take with no placement is skipped entirely and adds nothing to the bank.
                TakePlacement? placement = TakePlacement.For(take);
                if (placement is not { } p) continue;

                // The sample rate is the engine rate divided by the engine frames per sample;
                // 48000 divided by 1.0 gives 48000.
                int rate = (int)Math.Round(SongAudioBridge.EngineRate / take.EngineFramesPerSample);
                // Samples become 16-bit PCM, and the same mono buffer is passed twice to
                // Interleave for the entry.
                short[] pcm = ToPcm(take.Samples);
                // Ids that no longer match a channel are dropped, as are the master channel and
                // any channel that took notes this run.
                List<Channel> residents = channelIds
                    .Select(id => song.Channels.FirstOrDefault(c => c.Id == id))
                    .Where(c => c is not null && !c.IsMaster && !tookNotes.Contains(c.Id))
                    .Select(c => c!).ToList();
                // When every armed channel took notes, the audio take is dropped. With no
                // residents and no notes, the take still goes into the bank with no clip.
                if (residents.Count == 0 && tookNotes.Count > 0) continue;

                // The first resident channel names the take; with none, the name stem is
                // "Recording".
                string entryName = UniqueTakeName(song, residents.Count > 0 ? residents[0].Name : "Recording");
                WaveBankEntry entry = new()
                {
                    Name = entryName, SampleRate = rate,
                    SourceChannelType = "svc:" + RecordingWaveSource.Service.Id,
                    Pcm = ExternalWaveImport.Interleave(pcm, pcm)
                };

                // The bank entry comes first in the composite, so the clips added after it refer
                // to an entry that already exists.
                List<IEdit> edits = new() { new AddWaveBankEntryEdit(entry) };

                if (partial)
                {
                    // Breaking coalescing on both sides keeps this take from merging with
                    // neighbouring edits, so one Ctrl+Z removes exactly it.
                    editHistory.BreakCoalescing();
                    if (editHistory.Do(new CompositeEdit($"record {entryName} (partial pass)", edits)))
                    {
                        // The saved song then carries where the audio came from.
                        RecordCredit(song, entry);
                        // A partial pass counts only toward the note about the unfinished pass,
                        // not toward the recorded total.
                        ignored++;
                    }
                    editHistory.BreakCoalescing();
                    continue;
                }

                foreach (Channel channel in residents)
                {
                    // The channel's index in the song is its row in the time selection, so the cut
                    // covers only this channel's lane.
                    int index = song.Channels.IndexOf(channel);
                    // Clearing the placed span first means the new clip replaces whatever lay
                    // under it, rather than overlapping it.
                    AddAreaCutEdits(edits, TimeSelection.FromDrag(
                        p.StartTick, p.EndTick, index, index));

                    LoopClip clip = new()
                    {
                        Sample = new SampleClipSource
                        {
                            EntryId = entry.Id,
                            RegionStart = p.RegionStart,
                            RegionEnd = p.RegionEnd,
                            RegionTicks = p.RegionTicks,
                        },
                    };
                    // This positions the clip over the placement's tick span; the clip's sample
                    // region, set above, plays inside that span.
                    RippleEdits.PlaceAt(clip, p.StartTick, p.EndTick);

                    edits.Add(new AddClipEdit(channel.Id, clip));
                }

                editHistory.BreakCoalescing();
                // A take whose edits are rejected is neither credited nor counted.
                if (editHistory.Do(new CompositeEdit("record " + entryName, edits)))
                {
                    RecordCredit(song, entry);
                    recorded++;
                }
                editHistory.BreakCoalescing();
            }

            // With nothing placed, nothing partial, and some channels having taken notes, the note
            // handler has already reported, so no audio message is shown.
            bool auditioned = recorded == 0 && ignored == 0 && tookNotes.Count > 0;
            tookNotes.Clear();
            if (auditioned) return;   // the takes went in as notes instead

            // With several takes, each was a separate undo step, so the message points to Ctrl+Z
            // for the earlier passes.
            string message = recorded switch
            {
                0 => "Nothing was recorded — was the input silent, or stopped before it started?",
                1 => "Recorded one take",
                _ => $"Recorded {recorded} takes — the last one plays; Ctrl+Z steps back through the others",
            };
            StatusBar.ShowTransient(message +
                (ignored > 0 ? " (the unfinished last pass is in the wave bank)" : ""));
        }

        /// <summary>
        /// Only a chain whose first device is an instrument turns notes into something you hear.
        /// </summary>
        private static bool IsInstrument(Selbevex.Core.Channel channel)
            => channel.Chain.Count > 0 && channel.Chain[0].Kind == ChainDeviceKind.Instrument;

        /// <summary>
        /// Each note take becomes a <see cref="Pattern"/> clip on every armed instrument channel, each
        /// take one undo step, as with sample takes.
        /// </summary>
        private void OnMidiTakesReady(IReadOnlyList<MidiTake> takes, IReadOnlyList<Guid> channelIds)
        {
            // The set is rebuilt from empty here and filled as note clips are added; OnTakesReady
            // reads it to skip these channels.
            tookNotes.Clear();
            Song song = model.Song;
            if (song is null || editHistory is null) return;

            // Only armed, non-master channels whose chain starts with an instrument receive notes.
            List<Channel> residents = channelIds
                .Select(id => song.Channels.FirstOrDefault(c => c.Id == id))
                .Where(c => c is not null && !c.IsMaster && IsInstrument(c!))
                .Select(c => c!).ToList();
            if (residents.Count == 0)
            {
                // Notes played on a channel with no instrument land on nothing.
                StatusBar.ShowTransient("Notes were played, but no armed channel has an instrument to record them onto");
                return;
            }

            int recorded = 0;
            // The song's bar length is passed to the pattern builder so the notes are laid out in
            // bars of the song's meter.
            int beatsPerBar = Selbevex.Core.SongTiming.BeatsPerBar(song);
            foreach (MidiTake take in takes)
            {
                List<IEdit> edits = new();
                foreach (Channel channel in residents)
                {
                    // A pattern is built for each channel, so each channel gets its own copy; a
                    // null result adds nothing for that channel.
                    Pattern? pattern = MidiTakePlacement.Build(
                        take, beatsPerBar, channel.Name + " take", out int startBar);
                    if (pattern is null) continue;

                    // Pattern length is rounded to whole bars; with startBar 4 and length 2, the
                    // cut runs from 4 to 6 bars' worth of ticks.
                    int length = (int)Math.Round(pattern.LengthBars);
                    int index = song.Channels.IndexOf(channel);
                    AddAreaCutEdits(edits, TimeSelection.FromDrag(
                        startBar * Selbevex.Core.SongTiming.TicksPerBar,
                        (startBar + length) * Selbevex.Core.SongTiming.TicksPerBar,
                        index, index));

                    LoopClip clip = new() { Bar = startBar, LengthBars = length, PatternId = pattern.Id };
                    edits.Add(new AddPatternClipEdit(channel.Id, pattern, clip));
                    // Marking the channel here is what keeps an audio take from the same run from
                    // also landing on it.
                    tookNotes.Add(channel.Id);
                }

                // A take that produced no pattern on any channel costs no undo step.
                if (edits.Count == 0) continue;

                editHistory.BreakCoalescing();
                if (editHistory.Do(new CompositeEdit($"record {take.Notes.Count} notes", edits))) recorded++;
                editHistory.BreakCoalescing();
            }

            // Any count other than one, zero included, uses the plural wording.
            StatusBar.ShowTransient(recorded == 1
                ? "Recorded the notes as a pattern"
                : $"Recorded {recorded} passes of notes — the last one plays; Ctrl+Z steps back through the others");
        }

        /// <summary>
        /// Scales each float sample by 32767 and clamps to the short range; 1.2 becomes 39320 and
        /// is clamped to 32767, and -1.0 becomes -32767.
        /// </summary>
        private static short[] ToPcm(List<float> samples)
        {
            short[] pcm = new short[samples.Count];
            for (int i = 0; i < pcm.Length; i++)
                pcm[i] = (short)Math.Clamp(samples[i] * 32767f, short.MinValue, short.MaxValue);
            return pcm;
        }

        /// <summary>
        /// "<paramref name="channelName"/> take <i>n</i>" for the lowest unused n, so takes do not
        /// arrive spelled the same.
        /// </summary>
        private static string UniqueTakeName(Song song, string channelName)
        {
            // A blank or whitespace name falls back to "Recording"; other names are trimmed before
            // " take " is appended.
            string stem = (string.IsNullOrWhiteSpace(channelName) ? "Recording" : channelName.Trim()) + " take ";
            int n = 1;
            // The comparison ignores case, so with "Bass take 1" and "bass take 2" in the bank the
            // result is "Bass take 3".
            while (song.WaveBank.Entries.Exists(e =>
                       string.Equals(e.Name, stem + n, StringComparison.OrdinalIgnoreCase))) n++;
            return stem + n;
        }

        /// <summary>
        /// Records the take's bank material in the song's audio credits, under the recording source
        /// (<see cref="RecordingWaveSource"/>).
        /// </summary>
        private static void RecordCredit(Song song, WaveBankEntry entry)
        {
            // The remote id is "rec:" plus the entry's Guid in N format, which is 32 hex digits
            // with no hyphens; the author, attribution and URL fields are left empty.
            SongCredits.Record(song, new WaveCredit
            {
                ServiceId = RecordingWaveSource.Service.Id,
                ServiceName = RecordingWaveSource.Service.Name,
                RemoteId = "rec:" + entry.Id.ToString("N"),
                Title = entry.Name,
                Author = "",
                LicenceTier = (int)RecordingWaveSource.Licence.Tier,
                LicenceName = RecordingWaveSource.Licence.Name,
                LicenceDetails = RecordingWaveSource.Licence.Details ?? "",
                Attribution = "",
                SourceUrl = "",
                WaveBankEntryId = entry.Id
            });
        }

        /// <summary>
        /// Rebuilds the trick clip elements of one lane band from scratch. Previous elements are
        /// killed first, then one clip is made for each region that falls on screen, with buttons,
        /// name and sliders added only in trick mode and where the layout allows them.
        /// </summary>
        private void RebindTrickClips(LaneBandView band, AutomationLane lane, bool trickMode, float bw, float pan)
        {
            foreach (FilledRectangleElement stale in band.TrickClips) stale?.Kill();
            band.TrickClips.Clear();

            float height = LaneStripHeight(band);
            Color accent = band.Color;
            int beatsPerBar = BeatsPerBarOfSong();

            foreach (TrickRegion region in lane.TrickRegions)
            {
                float x0 = BeatsToPixel(region.StartBeats, bw, pan);
                float x1 = BeatsToPixel(region.EndBeats, bw, pan);
                // Regions wholly outside the visible body, with a 4-pixel margin, get no element,
                // so the band's clip list can be shorter than the region list.
                if (x1 < -4 || x0 > bodyWidth + 4) continue;

                TrickClipLayout layout = new(x0, x1, height);
                // The selection is matched by lane id and by start beat within 1e-6, since regions
                // carry no id of their own.
                bool selected = trickMode && selectedTrickLaneId == band.LaneId
                                          && Math.Abs(region.StartBeats - selectedTrickStart) < 1e-6;

                // Sizes are kept to at least 2 pixels so very short regions stay visible; trick
                // mode gives a stronger fill and border.
                FilledRectangleElement clip = new((int)x0, 1,
                    (int)Math.Max(2, layout.Width), (int)Math.Max(2, height - 2),
                    new TVFillSolidColor(accent * (trickMode ? 0.22f : 0.07f)), selected ? 2 : 1,
                    () => selected ? StaticResources.Theme.AccentSelection : accent * (trickMode ? 0.8f : 0.18f))
                {
                    // Depth 3 places the clips on a layer of their own within the strip.
                    Depth = 3
                };
                band.Strip.AddChild(clip, "trick");
                band.TrickClips.Add(clip);

                // A type with no legacy trick is labelled "Trick"; otherwise the index is clamped
                // into the table before its name is read.
                string shape = LegacyTricks.Get((int)region.Type) is null
                    ? "Trick"
                    : LegacyTricks.Table[Math.Clamp((int)region.Type, 0, LegacyTricks.Table.Count - 1)].Name;
                string rate = TrickLaneMath.RateLabel(region.Speed, beatsPerBar);
                TooltipElement.Attach(clip, shape + " at " + rate
                    + ", amplitude " + Math.Round(region.DepthStart * 100) + "% to "
                    + Math.Round(region.DepthEnd * 100) + "%, phase "
                    + TrickLaneMath.PhaseDegrees(region.Pos) + "°"
                    + (trickMode ? " — Alt+drag slips the phase, click the name for every rate" : ""));

                if (trickMode)
                {
                    // Each flag comes from the layout, which leaves out parts that do not fit the
                    // clip's width.
                    if (layout.ShowButtons)
                    {
                        AddTrickButton(clip, layout.Slower, x0, "/2", accent);
                        AddTrickButton(clip, layout.Faster, x0, "x2", accent);
                    }

                    if (layout.ShowName)
                    {
                        TextElement name = MakeText(shape + "  " + rate, fontSmall,
                            new TVColor(Color.Lerp(accent, Color.White, GhostWaveAlpha)),
                            Math.Max(10, layout.X1 - layout.NameX - 6 - 8 - 4));
                        // Children are positioned relative to the clip, so the layout's strip x is
                        // shifted by the clip's left edge.
                        name.ElementTrait<PositionTrait>().Set(new TVVector(layout.NameX - x0, 0));
                        clip.AddChild(name, "name");
                    }

                    if (layout.ShowSliders)
                    {
                        AddTrickSlider(clip, layout, layout.StartSlider, region.DepthStart, accent);
                        AddTrickSlider(clip, layout, layout.EndSlider, region.DepthEnd, accent);
                    }
                }
            }
        }

        private void AddTrickButton(FilledRectangleElement clip, RectangleF rect, float clipX,
                                    string text, Color color)
        {
            // The button rectangle is in strip coordinates, so the clip's left edge is subtracted
            // to place it inside the clip. The fill is a delegate, so theme changes show without a
            // rebuild.
            FilledRectangleElement button = new((int)(rect.X - clipX), (int)rect.Y,
                (int)rect.Width, (int)rect.Height,
                new TVFillSolidColor(() => Color.Lerp(StaticResources.Theme.SurfaceRaised, color, 0.25f)),
                1, color * GhostWaveAlpha);
            // The child key carries the button text, so the halve and double buttons have
            // different names.
            clip.AddChild(button, "rate" + text);

            TextElement label = MakeText(text, fontSmall,
                new TVColor(() => StaticResources.Theme.BodyText), rect.Width);
            label.ElementTrait<HorizontalAlignmentTrait>().Set(
                new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
            // The label is nudged up 3 pixels inside the button.
            label.ElementTrait<PositionTrait>().Set(new TVVector(0, -3));
            button.AddChild(label, "label");
        }

        private void AddTrickSlider(FilledRectangleElement clip, TrickClipLayout layout,
                                    RectangleF rect, float depth, Color color)
        {
            // The track is a 2-pixel bar centred in the slider rectangle, again shifted by the
            // clip's left edge.
            FilledRectangleElement track = new((int)(rect.X - layout.X0 + rect.Width / 2 - 1), (int)rect.Y,
                2, (int)Math.Max(1, rect.Height), new TVFillSolidColor(color * 0.35f));
            clip.AddChild(track, "slider-track");

            // The handle is 4 pixels tall, centred on the height that the layout gives for the
            // depth, so its position shows the amplitude.
            FilledRectangleElement handle = new((int)(rect.X - layout.X0), (int)(layout.SliderY(depth) - 2),
                (int)rect.Width, 4, new TVFillSolidColor(Color.Lerp(color, Color.White, 0.7f)),
                1, Color.Black * GhostWaveAlpha);
            clip.AddChild(handle, "slider-handle");
        }

        /// <summary>
        /// Press, in trick mode: a trick clip is dragged on its body, or its handles when the pointer
        /// is over them.
        /// </summary>
        private void HandleTrickPress(LaneBandView band, ClickEventArgs args)
        {
            // Without a lane or edit history there is nothing to change, so the press is ignored.
            AutomationLane? lane = LaneOf(band);
            if (lane is null || editHistory is null) return;

            Vector2 stripOrigin = band.Strip.GetActualXnaPosition();
            float localX = args.MouseState.X - stripOrigin.X;
            float localY = args.MouseState.Y - stripOrigin.Y;
            // The press is changed into strip-local pixels, then into beats clamped at zero so
            // presses left of the start do not give negative beats.
            double beats = Math.Max(0, PixelToBeats(localX, barWidth, panPx));

            NoteLanePointedAt(band, beats);

            // A press on empty lane clears the selection and asks for the curves to be redrawn.
            int index = TrickLaneMath.IndexAt(lane.TrickRegions, beats);
            if (index < 0)
            {
                ClearTrickSelection();
                curvesDirty = true;
                StatusBar.ShowTransient("Drag a trick from the pattern explorer onto this lane — select the lane to list them");
                return;
            }

            TrickRegion region = lane.TrickRegions[index];
            TrickClipLayout layout = new(BeatsToPixel(region.StartBeats, barWidth, panPx),
                                         BeatsToPixel(region.EndBeats, barWidth, panPx),
                                         LaneStripHeight(band));
            TrickPart part = layout.HitTest(localX, localY);

            switch (part)
            {
                case TrickPart.Faster:
                case TrickPart.Slower:
                    // Rate buttons act at once on the press and capture no pointer, so no drag
                    // follows.
                    StepTrickRate(band, lane, index, part == TrickPart.Faster);
                    break;
                case TrickPart.Slip:
                default:
                    // Alt+drag slips the phase from anywhere on the clip.
                    if (IsAltDown() && (part == TrickPart.Body || part == TrickPart.Label))
                        part = TrickPart.Slip;

                    // Drag state is stored in fields, shared with ApplyTrickDrag, which reads it
                    // on each held event.
                    trickDragPressScreen = args.GlobalMousePosition.AsXna;
                    trickDragBand = band;
                    trickDragPart = part;
                    trickDragIndex = index;
                    trickDragAnchorBeats = beats;
                    // The regions are cloned as they were before the drag, so later changes to the
                    // lane leave this copy untouched.
                    trickDragFrom = TrickLaneMath.Clone(lane.TrickRegions);
                    trickDragChanged = false;
                    trickDragResultStart = region.StartBeats;

                    // A slider value changes at once on press; the other parts wait for the drag to move.
                    if (part == TrickPart.StartSlider || part == TrickPart.EndSlider)
                        ApplyTrickDrag(band, localX, localY);

                    // Capturing the pointer keeps held events coming to this strip while the
                    // pointer leaves it.
                    band.Strip.CapturePointer();
                    break;
            }
        }

        /// <summary>
        /// Each held event converts the pointer to strip-local coordinates and passes it to
        /// ApplyTrickDrag, which uses the state stored on press.
        /// </summary>
        private void HandleTrickHeld(LaneBandView band, ClickEventArgs args)
        {
            Vector2 stripOrigin = band.Strip.GetActualXnaPosition();
            ApplyTrickDrag(band, args.MouseState.X - stripOrigin.X, args.MouseState.Y - stripOrigin.Y);
        }
    }
}
