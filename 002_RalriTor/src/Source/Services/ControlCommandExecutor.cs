namespace RalriTor.Data
{
    public static partial class ControlCommandExecutor
    {
        private static bool gestureRightButton;
        private static ControlCommand gestureCommand;
        private static int gestureStep;
        private static int gestureX;
        private static int gestureY;
        private static int gestureCharIndex;
        private static (Microsoft.Xna.Framework.Input.Keys, bool, bool)[] gestureKeys;
        private static bool[] gestureKeysAlt;
        private static Microsoft.Xna.Framework.Input.Keys[][] gestureKeysExtra;

        private static bool heldButtonDown;
        private static bool heldMiddleDown;
        private static bool heldRightDown;
        private static float heldMouseX;
        private static float heldMouseY;
        private static System.Diagnostics.Stopwatch heldSinceStopwatch;
        private const float MaxHeldSeconds = 30f;

        private static System.Diagnostics.Stopwatch dragMoveStopwatch;
        private static System.Diagnostics.Stopwatch moveStopwatch;
        private static float moveSeconds;
        private static float dragMoveStartX;
        private static float dragMoveStartY;
        private static float dragMoveTargetX;
        private static float dragMoveTargetY;
        private static float dragMoveSeconds;

        // Per-frame limits on draining the command queue: how many commands run
        // and how long the drain may take.
        private const int MaxCommandsPerFrame = 32;
        private const double MaxDrainMilliseconds = 8.0;

        private static long updateFrames;
        /// <summary>
        /// Counted in Updates, not draws, because a window that stops drawing still runs Update.
        /// </summary>
        private const int AwaitingFrameUpdateLimit = 30;

        private static long captureSamples;
        private static double captureSumSquares;
        private static float capturePeak;

        private static int gestureScrollDelta;
        private static int gestureScrollBaseline;
        private static bool gestureScrollCtrl;
        private static bool gestureScrollShift;

        private static bool holdingInputLock;
        private const double InputLockIdleSeconds = 60.0;
        private static Microsoft.Xna.Framework.Input.MouseState? heldHover;

        /// <summary>
        /// Advances any in-flight gesture by one step. Run once per Update,
        /// before the frame's draws.
        /// </summary>
        public static void Advance()
        {
            // Responses held back for a frame complete here once they have waited
            // too many Updates for a draw.
            updateFrames++;
            // Advance releases only entries that have waited past AwaitingFrameUpdateLimit. This
            // covers frames that are never drawn.
            if (awaitingFrame.Count > 0) CompleteAwaitingFrame(drawn: false);

            // A real client holds input only while it remains connected and providing
            // input. Disconnect, killed process or a quiet 60 s client releases it.
            ReleaseRealInputIfCallerWentAway();
            RemoteActivity.Update();

            // Hard deadline for held buttons: if a client dies between requests the
            // button would otherwise be reported down forever.
            if (heldButtonDown && heldSinceStopwatch != null
                && heldSinceStopwatch.Elapsed.TotalSeconds > MaxHeldSeconds)
            {
                // All three buttons are cleared together, along with the synthetic mouse state, so
                // no partial press outlives the deadline.
                heldButtonDown = false;
                heldMiddleDown = false;
                heldRightDown = false;
                GustUI.Resources.StaticResources.InputManager.SetSyntheticMouseState(null);
                // The synthetic keyboard state is replaced only when modifiers were held. A
                // keyboard state that the deadline did not cause is left as it is.
                if (heldModifiers.Length > 0)
                {
                    heldModifiers = System.Array.Empty<Microsoft.Xna.Framework.Input.Keys>();
                    GustUI.Resources.StaticResources.InputManager.SetSyntheticKeyboardState(null);
                }
            }

            if (gestureKind != GestureKind.None)
            {
                AdvanceGesture();
                // Read-only requests (such as /log or /screenshot) depend on no input
                // step, so they are answered while the gesture runs instead of
                // waiting for its whole length.
                AnswerReadsDuringGesture();
                // No new input command starts while a gesture runs. Non-GET commands wait in
                // deferred, and TryDequeueAny returns them first once the gesture ends.
                return;
            }

            var budget = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < MaxCommandsPerFrame; i++)
            {
                if (!TryDequeueAny(out var cmd)) break;
                RunOne(cmd);
                // The rest of the queue stays where it is. On the next Advance the gesture branch
                // runs, and only GETs are taken from the queue until the gesture ends.
                if (gestureKind != GestureKind.None) break; // the gesture paces the frame
                // A stream of cheap GETs must not hold the frame, even under the count limit.
                if (budget.Elapsed.TotalMilliseconds >= MaxDrainMilliseconds) break;
            }
        }

        // Counts the frames whose samples sit at the clipping ceiling for the
        // preview's gain.
        private static int ClippedFrames(Selbevex.Audio.ModulePreview preview)
        {
            // When the raw peak is below full scale, no sample can reach the ceiling, so the scan
            // is skipped.
            if (preview.RawPeak < 0.9999f) return 0;
            // The full-scale 16-bit value is scaled by the gain, and samples within 2 steps of it
            // count as clipped. With Gain 0.5: (int)16383.5 = 16383, minus 2 gives 16381.
            int ceiling = (int)(32767f * preview.Gain) - 2;
            int n = 0;
            for (int i = 0; i < preview.Left.Length; i++)
            {
                // Each value is widened to int before Abs, so the most negative value of a
                // narrower sample type cannot overflow. A frame counts once even when both
                // channels clip.
                if (System.Math.Abs((int)preview.Left[i]) >= ceiling
                    || System.Math.Abs((int)preview.Right[i]) >= ceiling) n++;
            }
            return n;
        }

        private static bool TryDequeueAny([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ControlCommand cmd)
        {
            // Commands held back while a gesture was in flight run before anything
            // newly queued, so answering them never reorders the client's requests.
            if (deferred.Count > 0) { cmd = deferred.Dequeue(); return true; }
            // Server requests are always taken before Lua script commands. A Lua command runs only
            // when the server queue is empty.
            return ControlServerBridge.TryDequeue(out cmd) || LuaScriptHost.TryDequeue(out cmd);
        }

        /// <summary>
        /// A GET mutates nothing, so while a gesture is being acknowledged it can
        /// be answered straight away; only commands that move the mouse or touch
        /// the keyboard queue up behind it.
        /// </summary>
        private static void AnswerReadsDuringGesture()
        {
            var budget = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < MaxCommandsPerFrame; i++)
            {
                // A poller re-requests immediately, so without a time limit this
                // drain could spend the whole frame answering reads.
                if (budget.Elapsed.TotalMilliseconds >= MaxDrainMilliseconds) break;
                if (!ControlServerBridge.TryDequeue(out var cmd)
                    && !LuaScriptHost.TryDequeue(out cmd)) break;
                // Anything that is not a GET, including POSTs that only change settings, waits
                // behind the gesture.
                if (string.Equals(cmd.Method, "GET", System.StringComparison.OrdinalIgnoreCase))
                    RunOne(cmd);
                else
                    deferred.Enqueue(cmd);
            }
        }

        private static void RunOne(ControlCommand cmd)
        {
            // Stamped before dispatch, so a command that throws still counts as activity.
            lastCommandAt = System.Diagnostics.Stopwatch.GetTimestamp();
            RemoteActivity.Saw(cmd.Client);
            try { Dispatch(cmd); }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("[control] " + cmd.Path + " threw: " + ex);
                // The exception message goes through the JSON serializer, so quotes or control
                // characters in it still produce valid JSON.
                Complete(cmd, ControlResult.Json("{\"error\":" + System.Text.Json.JsonSerializer.Serialize(ex.Message) + "}", 500));
            }
        }

        private static void Dispatch(ControlCommand cmd)
        {
            if (RefusePointerInputWithNowhereToLand(cmd)) return;

            switch (cmd.Path)
            {
                case "click":
                    StartClick(cmd);
                    break;
                case "move":
                    StartMove(cmd);
                    break;
                case "key":
                    StartKey(cmd);
                    break;
                case "mousedown":
                    StartMouseDown(cmd);
                    break;
                case "mousemove":
                    StartDragMove(cmd);
                    break;
                case "mouseup":
                    StartMouseUp(cmd);
                    break;
                case "scroll":
                    StartScroll(cmd);
                    break;
                case "action":
                    RunAction(cmd);
                    break;
                case "script":
                    RunScript(cmd);
                    break;
                case "hover":
                    SetHover(cmd);
                    break;
                case "input":
                    SetRealInput(cmd);
                    break;
                case "cursor":
                    CursorState(cmd);
                    break;
                case "shortcuts":
                    Complete(cmd, ControlResult.Json(ShortcutsJson(), 200));
                    break;
                case "client":
                    AnnounceClient(cmd);
                    break;
                case "settings":
                    // POST writes through the app's own settings API, so changing a
                    // preference here is the same as changing it in the UI.
                    if (cmd.Method == "POST") { SetSetting(cmd); break; }
                    Complete(cmd, ControlResult.Json(BuildSettingsJson(), 200));
                    break;
                case "tree":
                    Complete(cmd, BuildTreeResult(cmd));
                    break;
                case "log":
                    // LogSnapshot is null when nothing provides it, and that case is reported as
                    // 404 rather than an empty log.
                    Complete(cmd, LogSnapshot == null
                        ? ControlResult.Json("{\"error\":\"the log is only captured while the control server is running\"}", 404)
                        : ControlResult.Json(System.Text.Json.JsonSerializer.Serialize(LogSnapshot()), 200));
                    break;
                case "layout":
                    // POST drives the real resizing pipeline; GET reports where everything sits.
                    if (cmd.Method == "POST") { PushLayout(cmd); break; }
                    Complete(cmd, ControlResult.Json(BuildLayoutJson(cmd), 200));
                    break;
                case "window":
                    // Move, resize, minimize, maximize, restore -- the window manager's own calls.
                    // GET returns where the window is NOW, which is the answer that says whether it moved.
                    if (cmd.Method == "POST") { SetWindowState(cmd); break; }
                    Complete(cmd, ControlResult.Json(BuildWindowStateJson(), 200));
                    break;
                case "transport":
                    if (cmd.Method == "POST") { SetTransport(cmd); break; }
                    Complete(cmd, ControlResult.Json(BuildTransportJson(), 200));
                    break;
                case "capture":
                    if (cmd.Method == "POST") { SetCapture(cmd); break; }
                    Complete(cmd, ControlResult.Json(BuildCaptureJson(), 200));
                    break;
                case "stats":
                    Complete(cmd, ControlResult.Json(BuildStatsJson(), 200));
                    break;
                case "usage-stats":
                    // A POST flushes before the description is built, so the answer already shows
                    // the flush.
                    if (cmd.Method == "POST") UsageTelemetry.FlushNow();
                    Complete(cmd, ControlResult.Json(UsageTelemetry.DescribeJson(), 200));
                    break;
                case "clips":
                    Complete(cmd, ControlResult.Json(BuildClipsJson(cmd), 200));
                    break;
                case "benchmark":
                    SetBenchmark(cmd);
                    break;
                case "screenshot":
                    // Handled at the Draw hook in App.Main via the bridge, since the
                    // MonoGame rendertarget capture path only works from the main thread.
                    pendingScreenshot = cmd;
                    break;
                case "telemetry-reset":
                    GustUI.Managers.Telemetry.Reset();
                    Complete(cmd, ControlResult.Json("{\"ok\":true}", 200));
                    break;
                default:
                    // An unknown path is answered here, so every path through the switch either
                    // completes the request or hands it on.
                    Complete(cmd, ControlResult.Json("{\"error\":\"unknown endpoint\"}", 404));
                    break;
            }
        }

        /// <summary>
        /// The /screenshot command, if one is pending. Captured by App.Main at the
        /// end of the next Draw, which is the only point the backbuffer holds the
        /// real frame.
        /// </summary>
        private static ControlCommand pendingScreenshot;

        public static bool TryTakeScreenshotRequest([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ControlCommand command)
        {
            // Take and clear in one step, so each request is captured by exactly one Draw.
            command = pendingScreenshot;
            pendingScreenshot = null;
            return command != null;
        }

        public static void CompleteScreenshot(ControlCommand command, byte[] pngBytes)
            => Complete(command, ControlResult.Png(pngBytes));

        public static void FailScreenshot(ControlCommand command, string reason)
            => Complete(command, ControlResult.Json(
                "{\"error\":" + System.Text.Json.JsonSerializer.Serialize(reason) + "}", 400));

        /// <summary>
        /// The crop a /screenshot request asked for, in LOGICAL game pixels.
        /// Returns false when the request gave no crop at all, so callers that
        /// only want the full frame need no special case.
        ///
        /// A name or text that matches nothing reports an error instead of
        /// falling through to the full frame.
        /// </summary>
        public static bool TryReadScreenshotCrop(
            ControlCommand cmd,
            out Microsoft.Xna.Framework.Rectangle logical,
            out string error)
        {
            logical = Microsoft.Xna.Framework.Rectangle.Empty;
            error = null;
            // A missing or non-object body means no crop, so the full frame is captured.
            if (cmd.Body.ValueKind != System.Text.Json.JsonValueKind.Object) return false;
            // pad widens every side. For x 10, w 100, pad 4, the crop starts at 6 and is 108 wide.
            int pad = ReadInt(cmd, "pad", 0);

            // Explicit rectangle first; without both w and h the request falls
            // through to the name or text lookup.
            if (cmd.Body.TryGetProperty("w", out _) && cmd.Body.TryGetProperty("h", out _))
            {
                // A missing x or y reads as 0. w and h only have to be present for this branch to
                // run.
                logical = new Microsoft.Xna.Framework.Rectangle(
                    ReadInt(cmd, "x", 0) - pad,
                    ReadInt(cmd, "y", 0) - pad,
                    ReadInt(cmd, "w", 0) + pad * 2,
                    ReadInt(cmd, "h", 0) + pad * 2);
                return true;
            }

            GustUI.Elements.Element found = null;
            if (cmd.Body.TryGetProperty("name", out var np))
                found = FindByName(GustUI.Resources.StaticResources.RootWindow, np.GetString());
            // text is tried only when there was no name or the name matched nothing.
            if (found == null && cmd.Body.TryGetProperty("text", out var tp))
                found = FindByText(GustUI.Resources.StaticResources.RootWindow, tp.GetString());

            // A tooltip is cropped to the rectangle it was last drawn at.
            if (found is GustUI.Elements.TooltipElement tip)
            {
                var d = tip.DrawnBounds;
                logical = new Microsoft.Xna.Framework.Rectangle(
                    d.X - pad, d.Y - pad, d.Width + pad * 2, d.Height + pad * 2);
                return true;
            }
            if (found != null)
            {
                var p = GustUI.Extensions.ElementExtensions.GetActualXnaPosition(found, null, false);
                var s = GustUI.Extensions.ElementExtensions.GetSize(found);
                // Position and size are truncated to whole logical pixels.
                logical = new Microsoft.Xna.Framework.Rectangle(
                    (int)p.X - pad, (int)p.Y - pad, (int)s.X + pad * 2, (int)s.Y + pad * 2);
                return true;
            }

            // Returns true with logical left Empty. Callers must check error before they use the
            // rectangle, because a false return would be read as "no crop".
            if (cmd.Body.TryGetProperty("name", out _) || cmd.Body.TryGetProperty("text", out _))
            {
                error = "no element matched that name/text, so there is nothing to crop to";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs a named action from the action catalog.
        /// </summary>
        private static void RunAction(ControlCommand cmd)
        {
            // A missing name or a non-object body becomes "". Unless the handler table has an
            // entry for "", the request fails as an unknown action.
            var name = cmd.Body.ValueKind == System.Text.Json.JsonValueKind.Object && cmd.Body.TryGetProperty("name", out var n)
                ? n.GetString() ?? ""
                : "";

            var game = RalriTorGame.Current;
            // Checked before the action lookup, so an unknown name sent before the game exists
            // also gets 503.
            if (game == null) { Complete(cmd, ControlResult.Json("{\"error\":\"game not ready\"}", 503)); return; }

            if (!ActionHandlers.TryGetValue(name, out var handler))
            {
                Complete(cmd, ControlResult.Json("{\"error\":" + System.Text.Json.JsonSerializer.Serialize(ControlActionCatalog.UnknownActionError(name)) + "}", 400));
                return;
            }
            handler(cmd, game, name);
        }

        /// <summary>
        /// Completes an action's control request, holding it back when the action
        /// opened a window that exists only once the next Update has run, and the
        /// answer would otherwise be about the state before the request. Everything
        /// else completes at once.
        /// </summary>
        private static void CompleteActionOk(ControlCommand cmd, string name)
        {
            // Only these three actions wait for a frame. Any other action that opens a window is
            // answered at once.
            if (name == "module_ui" || name == "module_editor" || name == "preset_browser")
            {
                CompleteAfterNextFrame(cmd, () => ControlResult.Json("{\"ok\":true}", 200));
                return;
            }
            Complete(cmd, ControlResult.Json("{\"ok\":true}", 200));
        }

        private static void CompleteAfterNextFrame(ControlCommand cmd, System.Func<ControlResult> result)
        {
            // RunOne calls this from Advance after updateFrames has been incremented. Stamping one
            // frame ahead makes the draw that follows the current Update too early, so the answer
            // waits until the next Update has run and been drawn.
            awaitingFrame.Add((cmd, result, updateFrames + 1));
        }

        /// <summary>
        /// Called once a frame has been drawn; completes the requests that were
        /// waiting for it.
        /// </summary>
        public static void FrameDrawn()
        {
            CompleteAwaitingFrame(drawn: true);
        }

        private static void CompleteAwaitingFrame(bool drawn)
        {
            // Walks backwards so that RemoveAt never shifts an entry that has not been visited
            // yet.
            for (int i = awaitingFrame.Count - 1; i >= 0; i--)
            {
                var (waiting, result, frame) = awaitingFrame[i];
                // A drawn frame releases an entry once updateFrames reaches its stamp; without a
                // draw it waits 30 more Updates. For an entry stamped 101, FrameDrawn completes it
                // from updateFrames 101, while Advance alone completes it only at 131.
                if (updateFrames < frame + (drawn ? 0 : AwaitingFrameUpdateLimit)) continue;
                awaitingFrame.RemoveAt(i);
                // The result is built only now, after the frame, so it describes the state after
                // the request. If building it throws, the request is still answered with a 500
                // rather than left pending.
                try { Complete(waiting, result()); }
                catch (System.Exception ex) { Complete(waiting, ControlResult.Json("{\"error\":" + System.Text.Json.JsonSerializer.Serialize(ex.Message) + "}", 500)); }
            }
        }

        // ---- Audio capture --------------------------------------------------

        /// <summary>
        /// The capture state plus the peak and RMS of everything drained since the
        /// last start.
        /// </summary>
        private static string BuildCaptureJson()
        {
            // Guards the division when nothing has been drained since start, reporting 0. Two
            // samples of 0.5 and -0.5 give a sum of squares of 0.5 and an RMS of 0.5.
            double rms = captureSamples > 0 ? System.Math.Sqrt(captureSumSquares / captureSamples) : 0.0;
            return new System.Text.Json.Nodes.JsonObject
            {
                ["capturing"] = RalriTor.Audio.AudioCapture.IsCapturing,
                ["sampleRate"] = RalriTor.Audio.AudioCapture.SampleRate,
                ["drainedSamples"] = captureSamples,
                ["peak"] = System.Math.Round((double)capturePeak, 6),
                ["rms"] = System.Math.Round(rms, 6),
                ["error"] = RalriTor.Audio.AudioCapture.LastError,
                ["status"] = RalriTor.Audio.AudioCapture.Status
            }.ToJsonString();
        }

        /// <summary>
        /// POST /capture: start, stop or drain. A drain sums the captured samples
        /// into the peak and RMS that GET /capture reports.
        /// </summary>
        private static void SetCapture(ControlCommand cmd)
        {
            var action = cmd.Body.TryGetProperty("action", out var ac) ? (ac.GetString() ?? "").ToLowerInvariant() : "";
            switch (action)
            {
                case "start":
                    // The figures are reset before capture starts, so peak and RMS cover only
                    // samples drained after this start.
                    captureSamples = 0;
                    captureSumSquares = 0.0;
                    capturePeak = 0f;
                    // If the start has not finished synchronously, the request is answered
                    // "pending" and the caller polls GET /capture for the outcome. Otherwise the
                    // answer is the fresh capture state.
                    if (!RalriTor.Audio.AudioCapture.StartAsync().IsCompleted)
                    {
                        Complete(cmd, ControlResult.Json("{\"pending\":true}", 200));
                        return;
                    }
                    break;
                case "stop":
                    RalriTor.Audio.AudioCapture.Stop();
                    break;
                case "drain":
                {
                    int count;
                    // Repeats until Drain returns 0, so one request drains everything buffered.
                    // captureScratch is reused for every call.
                    while ((count = RalriTor.Audio.AudioCapture.Drain(captureScratch)) > 0)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            float sample = captureScratch[i];
                            // Each square is formed in double. Over millions of samples a float
                            // sum would lose the small terms.
                            captureSumSquares += (double)sample * sample;
                            float magnitude = sample < 0f ? -sample : sample;
                            if (magnitude > capturePeak) capturePeak = magnitude;
                        }
                        captureSamples += count;
                    }
                    break;
                }
                default:
                    Complete(cmd, ControlResult.Json("{\"error\":\"action must be start, stop or drain\"}", 400));
                    return;
            }
            Complete(cmd, ControlResult.Json(BuildCaptureJson(), 200));
        }

        // ---- Transport ------------------------------------------------------

        /// <summary>
        /// The metronome's own state, reported with the transport: whether it is
        /// on, its controls, and whether it is counting in right now. Clicks and
        /// the bar the last click landed on are counters a caller diffs across calls.
        /// </summary>
        private static System.Text.Json.Nodes.JsonObject MetronomeJson()
        {
            var (clicks, lastBeatBars, countingIn) = RalriTor.Audio.SongAudioBridge.MetronomeStatus;
            return new System.Text.Json.Nodes.JsonObject
            {
                ["enabled"] = Selbevex.Audio.MetronomeSettings.Enabled,
                ["volume"] = Selbevex.Audio.MetronomeSettings.Volume,
                ["sound"] = Selbevex.Audio.MetronomeSettings.Sound.ToString().ToLowerInvariant(),
                ["countInBars"] = Selbevex.Audio.MetronomeSettings.CountInBars,
                ["countingIn"] = countingIn,
                ["clicks"] = clicks,
                ["lastBeatBars"] = lastBeatBars,
            };
        }

        private static string BuildTransportJson()
        {
            // With no song, positionBars reports 0 and skips the playhead lookup.
            var ss = RalriTor.Audio.SongAudioBridge.HasSong;
            var playing = RalriTor.Audio.SongAudioBridge.IsPlaying;
            var rt = new System.Text.Json.Nodes.JsonObject
            {
                ["hasSong"] = ss,
                ["isPlaying"] = playing,
                ["positionBars"] = ss ? ControlTransport.ReportedPosition(playing, RalriTor.Audio.SongAudioBridge.PositionBars, RalriTorGame.Current?.SongPlayheadBarsForControl) : 0.0,
                ["loop"] = RalriTor.Audio.SongAudioBridge.Loop.ToString().ToLowerInvariant(),
                ["metronome"] = MetronomeJson(),
                ["recorder"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["state"] = RalriTor.Audio.TransportRecorder.State.ToString().ToLowerInvariant(),
                    ["armed"] = RalriTor.Audio.TransportRecorder.Armed.Count,
                    ["seconds"] = RalriTor.Audio.TransportRecorder.RecordedSeconds,
                    ["latencyMs"] = UserPreferences.RecordingLatencyMs,
                    ["lastError"] = RalriTor.Audio.TransportRecorder.LastError,
                    ["lastMeasure"] = lastMeasure
                },
                ["preview"] = PreviewJson(),
                ["status"] = RalriTor.Audio.SongAudioBridge.GetStatus()
            };
            return rt.ToJsonString();
        }

        /// <summary>
        /// Play in Time's state: whether the loop preview is playing, where its
        /// playhead is, and the figures of the last stretch it delivered.
        /// </summary>
        private static System.Text.Json.Nodes.JsonObject PreviewJson()
        {
            var j = new System.Text.Json.Nodes.JsonObject
            {
                ["playInTime"] = PlayInTime.Enabled,
                ["length"] = PlayInTime.Multiplier,
                ["playing"] = RalriTor.Audio.LoopPreview.PlayingSource != System.Guid.Empty ||
                              RalriTor.Audio.LoopPreview.IsLooping,
                ["looping"] = RalriTor.Audio.LoopPreview.IsLooping,
                // Where the loop's playhead is, in heard bar units.
                ["heardBarsNow"] = Double(PlayInTime.HeardBarsNow())
            };
            var p = PlayInTime.Last;
            if (p != null)
            {
                j["last"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["key"] = p.Key,
                    ["inTime"] = p.InTime,
                    ["why"] = p.Why,
                    ["sourceBars"] = p.SourceBars,
                    ["multiplier"] = p.Multiplier,
                    ["sourceFrames"] = p.SourceFrames,
                    ["sourceRate"] = p.SourceRate,
                    ["targetFrames"] = p.TargetFrames,
                    ["ratio"] = p.Ratio,
                    ["sourceBpm"] = p.SourceBpm,
                    ["songBpm"] = p.SongBpm,
                    ["keepPitch"] = p.KeepPitch,
                    ["transportPlaying"] = p.TransportPlaying,
                    ["clickBars"] = Double(p.ClickBars),
                    ["submitBars"] = Double(p.SubmitBars),
                    ["algorithm"] = p.Algorithm,
                    ["sourceHz"] = p.SourceHz,
                    ["fittedHz"] = p.FittedHz,
                    ["anchorBar"] = Double(p.AnchorBar),
                    ["startOffsetFrames"] = p.StartOffsetFrames,
                    ["barFrames"] = p.BarFrames,
                    ["stretchMs"] = p.StretchMs,
                    // Where the loop will stand when it comes back to its top, and
                    // the phase error an entry would wear.
                    ["heardBarsAtLoopTop"] = Double(p.HeardBarsAtLoopTop),
                    ["phaseErrorMs"] = Double(p.PhaseErrorMs)
                };
            }
            return j;
        }

        /// <summary>
        /// POST /transport: play, stop, loop, toggle, seek. Every action answers with the state
        /// after it, so a test can assert on the outcome without a second poll.
        /// "bar" addresses the song the way every other measure in this API
        /// does (bars of the song, counting from 0).
        /// </summary>
        private static void SetTransport(ControlCommand cmd)
        {
            // Answered 409 before the action is read, so even an invalid action gets "no song
            // loaded" when nothing is loaded.
            if (!RalriTor.Audio.SongAudioBridge.HasSong) { Complete(cmd, ControlResult.Json("{\"error\":\"no song loaded\"}", 409)); return; }
            var action = cmd.Body.TryGetProperty("action", out var ac) ? (ac.GetString() ?? "").ToLowerInvariant() : "";
            // Without a numeric bar, the position reported right now is used. This makes play and
            // toggle resume from the playhead.
            double bar = cmd.Body.TryGetProperty("bar", out var bj) && ControlArgs.TryReadNumber(bj, out var bv)
                ? bv
                : ControlTransport.ReportedPosition(RalriTor.Audio.SongAudioBridge.IsPlaying, RalriTor.Audio.SongAudioBridge.PositionBars, RalriTorGame.Current?.SongPlayheadBarsForControl);
            switch (action)
            {
                case "play":
                    // Only a JSON true turns the count-in on. Any other value of countIn, like its
                    // absence, means no count-in.
                    if (cmd.Body.TryGetProperty("countIn", out var ci)) RalriTor.Audio.SongAudioBridge.RequestPlay(
                        bar, ci.ValueKind == System.Text.Json.JsonValueKind.True);
                    else RalriTor.Audio.SongAudioBridge.RequestPlay(bar, false);
                    break;
                case "stop":
                    RalriTor.Audio.SongAudioBridge.RequestStop();
                    break;
                case "loop":
                {
                    var mode = (cmd.Body.TryGetProperty("mode", out var lm) ? lm.GetString() ?? "" : "").ToLowerInvariant();
                    // The range is applied only when both ends read as ints, and before the mode
                    // is checked. A bad mode therefore still leaves a new range in place.
                    if (cmd.Body.TryGetProperty("start", out var ls) && cmd.Body.TryGetProperty("end", out var le)
                        && ControlArgs.TryReadInt(ls, out var lsv) && ControlArgs.TryReadInt(le, out var lev))
                        RalriTor.Audio.SongAudioBridge.SetLoopRange(lsv, lev);
                    switch (mode)
                    {
                        case "off": RalriTor.Audio.SongAudioBridge.Loop = Selbevex.Core.TransportLoop.Off;
                            break;
                        case "song": RalriTor.Audio.SongAudioBridge.Loop = Selbevex.Core.TransportLoop.Song;
                            break;
                        case "selection": RalriTor.Audio.SongAudioBridge.Loop =
                            Selbevex.Core.TransportLoop.Selection; break;
                        // An empty mode keeps the current loop mode, so a request can change just
                        // the range.
                        case "": break;
                        default: Complete(cmd, ControlResult.Json("{\"error\":\"mode must be off, song or selection\"}", 400)); return;
                    }
                    break;
                }
                case "toggle":
                    if (RalriTor.Audio.SongAudioBridge.IsPlaying) RalriTor.Audio.SongAudioBridge.RequestStop();
                    else RalriTor.Audio.SongAudioBridge.RequestPlay(bar, false);
                    break;
                case "seek":
                {
                    var game = RalriTorGame.Current;
                    // The route depends on whether the game exposes a sequencer playhead and
                    // whether the transport is playing.
                    switch (ControlTransport.RouteFor(game?.SongPlayheadBarsForControl is not null, RalriTor.Audio.SongAudioBridge.IsPlaying))
                    {
                        case ControlTransport.SeekRoute.Sequencer: RalriTorGame.Current.SeekSongForControl(bar); break;
                        case ControlTransport.SeekRoute.EngineRestart:
                            RalriTor.Audio.SongAudioBridge.RequestStop();
                            RalriTor.Audio.SongAudioBridge.RequestPlay(bar, false);
                            break;
                        // A play request at the bar followed at once by a stop, so the position
                        // moves while the transport ends stopped.
                        default: RalriTor.Audio.SongAudioBridge.RequestPlay(bar, false); RalriTor.Audio.SongAudioBridge.RequestStop(); break;
                    }
                    break;
                }
                default:
                    Complete(cmd, ControlResult.Json("{\"error\":\"action must be play, stop, toggle or seek\"}", 400));
                    return;
            }
            // Reached only by valid actions. Each error path above has already completed the
            // request and returned.
            Complete(cmd, ControlResult.Json(BuildTransportJson(), 200));
        }

        // ---------------------------------------------------------------- window

        /// <summary>
        /// The outer window's rectangle in desktop points and its maximized and
        /// minimized flags -- queried fresh every time, because the user may have
        /// moved or resized it themselves between two calls.
        /// </summary>
        private static string BuildWindowStateJson()
        {
            var (x, y, width, height, maximized, minimized) = WindowControlBridge.GetState();
            return new System.Text.Json.Nodes.JsonObject
            {
                ["x"] = x,
                ["y"] = y,
                ["width"] = width,
                ["height"] = height,
                ["maximized"] = maximized,
                ["minimized"] = minimized,
            }.ToJsonString();
        }

        /// <summary>
        /// Turns benchmark mode on (VSync off, focus held) or off. A body with
        /// "on": false turns it off; anything else turns it on.
        /// </summary>
        private static void SetBenchmark(ControlCommand cmd)
        {
            var game = RalriTorGame.Current;
            if (game == null) { Complete(cmd, ControlResult.Json("{\"error\":\"game not ready\"}", 503)); return; }

            // Only an explicit "on": false turns benchmark mode off. A missing body, a non-object
            // body, or any other value of on turns it on.
            bool on = cmd.Body.ValueKind != System.Text.Json.JsonValueKind.Object
                      || !cmd.Body.TryGetProperty("on", out var jo)
                      || jo.ValueKind != System.Text.Json.JsonValueKind.False;
            game.SetBenchmarkMode(on);
            Complete(cmd, ControlResult.Json(new System.Text.Json.Nodes.JsonObject
            {
                ["ok"] = true,
                ["benchmarkMode"] = RalriTorGame.BenchmarkMode,
                ["windowActive"] = WindowControlBridge.IsAppActive(game.IsActive),
                ["gameActive"] = game.IsActive,
                ["note"] = on
                    ? "VSync off and focus held. Reset the telemetry (POST /telemetry-reset) before reading /stats."
                    : "VSync back on. Frame rate is capped at the display refresh rate again."
            }.ToJsonString(), 200));
        }
    }
}
