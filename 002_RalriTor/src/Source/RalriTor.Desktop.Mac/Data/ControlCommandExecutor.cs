/*
 * These are control-API handlers for a static partial class. Each one reads arguments from a
 * command's JSON body, falling back to defaults when a key is missing. It then acts on the game,
 * the open song or the static hosts for buddies, MIDI input and recording, and finishes by calling
 * Complete with a JSON result and an HTTP-style status. Song changes go through the song's undo
 * history as edit objects passed to Do. The glue and cues-to-pads handlers complete later, in a
 * task continuation, after the handler has already returned. Failures map to 400 for bad
 * arguments, 404 for a missing song, channel or device, and 409 when no sequencer is open.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalriTor.Audio;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor.Data;

public static partial class ControlCommandExecutor
{
    /// <summary>
    /// One body may combine several keys: demo, say, pulse, request and open are applied in that
    /// order, and the reply is built last, so it reflects every change made by this same body.
    /// </summary>
    static void ActionBuddies(ControlCommand cmd, RalriTorGame game, string name)
    {
        var body = cmd.Body;
        // Test seams: force demo on or off, plant a demo message shown as
        // if from a buddy, and fire a pulse once.
        if (body.TryGetProperty("demo", out var demo) &&
            (demo.ValueKind == JsonValueKind.True || demo.ValueKind == JsonValueKind.False))
            BuddyHost.SetDemo(demo.GetBoolean());

        // A say is dropped without error when no demo host exists; a missing or non-string from
        // becomes an empty sender name.
        if (body.TryGetProperty("say", out var says) && says.ValueKind == JsonValueKind.String)
            if (BuddyHost.Demo is { } d)
                d.Say(body.TryGetProperty("from", out var fr) && fr.ValueKind == JsonValueKind.String ? fr.GetString() : "",
                      says.GetString() ?? "");

        if (body.TryGetProperty("pulse", out var pl) && pl.ValueKind == JsonValueKind.True)
            BuddyHost.Live.PulseSoon();

        // Ask an account by name to be a buddy, as "+buddy" on its profile on selbevex central does.
        string requestError = null;
        if (body.TryGetProperty("request", out var rq) && rq.ValueKind == JsonValueKind.String)
        {
            // The request blocks on the async call via GetAwaiter().GetResult(). Only
            // InvalidOperationException, which includes the thrown "not turned on" case, and
            // ServiceAuthException are caught into requestError; any other exception leaves the
            // handler.
            try
            {
                (ModuleStoreClient.Central ?? throw new InvalidOperationException("selbevex central isn't turned on."))
                    .RequestBuddyAsync(rq.GetString() ?? "").GetAwaiter().GetResult();
                // The pulse is only requested after the buddy request returned without throwing.
                BuddyHost.Live.PulseSoon();
            }
            catch (Exception e) when (e is InvalidOperationException or Selbevex.Services.ServiceAuthException)
            {
                requestError = e.Message;
            }
        }

        // Open the buddy list popup, optionally on a named buddy's chat.
        if (body.TryGetProperty("open", out var op) && (op.ValueKind == JsonValueKind.True || op.ValueKind == JsonValueKind.False))
        {
            if (op.GetBoolean())
            {
                // A user value that is absent, not a string or empty opens the popup with a null
                // buddy id.
                var user = body.TryGetProperty("user", out var us) && us.ValueKind == JsonValueKind.String ? us.GetString() : null;
                // The user value is matched against each buddy's Id or Name, ignoring case, and
                // the first match wins; no match also yields null.
                var b = string.IsNullOrEmpty(user) ? null
                    : BuddyHost.Live.Buddies.FirstOrDefault(b => string.Equals(b.Id, user, StringComparison.OrdinalIgnoreCase)
                                                              || string.Equals(b.Name, user, StringComparison.OrdinalIgnoreCase));
                BuddiesModal.Show(GustUI.Resources.StaticResources.RootWindow, b?.Id);
            }
            else BuddiesModal.Close();
        }

        var live = BuddyHost.Live;
        // requestError stays null both when no request was sent and when it succeeded.
        var reply = new JsonObject
        {
            ["ok"] = true,
            ["demo"] = BuddyHost.Demo != null,
            ["running"] = live.Running,
            ["pulsed"] = live.HasPulsed,
            ["refused"] = live.Refused,
            ["error"] = live.LastError,
            ["online"] = live.OnlineCount,
            ["unread"] = live.UnreadTotal,
            ["open"] = BuddiesModal.IsOpen,
            ["conversation"] = live.OpenConversation,
            ["buddies"] = new JsonArray(live.Buddies.Select(b => (JsonNode)new JsonObject { ["id"] = b.Id, ["name"] = b.Name, ["where"] = b.Where.Describe(), ["unread"] = b.Unread }).ToArray()),
            ["requests"] = live.Incoming.Count,
            ["requestError"] = requestError,
        };
        Complete(cmd, ControlResult.Json(reply.ToJsonString(), 200));
    }

    /// <summary>
    /// Both ends default from their start. For example, {"startBar":4} selects bars 4 to 5 on row 0
    /// only, since endBar becomes 5 and lastRow becomes firstRow.
    /// </summary>
    static void ActionSelectArea(ControlCommand cmd, RalriTorGame game, string name)
    {
        int a = ReadInt(cmd, "startBar", 0);
        int b = ReadInt(cmd, "endBar", a + 1);
        int f = ReadInt(cmd, "firstRow", 0);
        int l = ReadInt(cmd, "lastRow", f);
        // A non-null string from the game is the failure reason; null means the area was selected.
        string fail = game.SelectAreaForControl(a, b, f, l);
        if (fail != null) { Complete(cmd, ControlResult.Json($"{{\"error\":\"{fail}\"}}", 400)); return; }
        // On success, the reply carries the selection as the game reports it after the change.
        Complete(cmd, ControlResult.Json($"{{\"ok\":true,\"selection\":\"{game.SelectionForControl()}\"}}", 200));
    }

    static void ActionClipboard(ControlCommand cmd, RalriTorGame game, string name)
    {
        // A missing op becomes the empty string, which is handed to the game as is.
        string op = cmd.Body.TryGetProperty("op", out var o) ? o.GetString() ?? "" : "";
        string fail = game.RunClipboardOpForControl(op);
        if (fail != null) { Complete(cmd, ControlResult.Json($"{{\"error\":\"{fail}\"}}", 400)); return; }
        Complete(cmd, ControlResult.Json($"{{\"ok\":true,\"selection\":\"{game.SelectionForControl()}\"}}", 200));
    }

    /// <summary>
    /// This serves the "glue" name and any other name routed here, which is treated as "convert".
    /// </summary>
    static void ActionGlue(ControlCommand cmd, RalriTorGame game, string name)
    {
        string clips = StringArg(cmd, "clips") ?? "";
        bool asSample = ReadBool(cmd, "asSample", false);
        // The ask path exists only for "glue". It asks about a mixed glue instead of gluing and
        // completes at once, with a null reason meaning success.
        if (name == "glue" && ReadBool(cmd, "ask", false))
        {
            var reason = game.AskMixedGlueForControl(clips);
            Complete(cmd, reason == null
                ? ControlResult.Json("{\"ok\":true,\"asked\":true}", 200)
                : ControlResult.Json($"{{\"error\":{JsonSerializer.Serialize(reason)}}}", 400));
            return;
        }
        // The task is discarded on purpose. The command completes inside the continuation on the
        // default scheduler, after this method has returned.
        _ = game.GlueForControl(name == "glue" ? "glue" : "convert", clips, asSample).ContinueWith(t =>
        {
            // A faulted task reports its innermost exception message; otherwise the result's Error
            // decides, with null meaning success.
            string fail = t.IsFaulted ? t.Exception?.GetBaseException().Message : t.Result.Error;
            Complete(cmd, fail == null
                ? ControlResult.Json($"{{\"ok\":true,\"clips\":{t.Result.Json}}}", 200)
                : ControlResult.Json($"{{\"error\":{JsonSerializer.Serialize(fail)}}}", 400));
        }, TaskScheduler.Default);
    }

    static void ActionCuesToPads(ControlCommand cmd, RalriTorGame game, string name)
    {
        // The clip is null when the body has no clip string. On success, the result's Json is sent
        // unchanged as the whole reply.
        _ = game.CuesToPadsForControl(StringArg(cmd, "clip")).ContinueWith(t =>
        {
            string fail = t.IsFaulted ? t.Exception?.GetBaseException().Message : t.Result.Error;
            Complete(cmd, fail == null
                ? ControlResult.Json(t.Result.Json, 200)
                : ControlResult.Json($"{{\"error\":{JsonSerializer.Serialize(fail)}}}", 400));
        }, TaskScheduler.Default);
    }

    static void ActionSelectLanePoints(ControlCommand cmd, RalriTorGame game, string name)
    {
        var range = ControlArgs.LanePointRange(cmd.Body);
        // With a point range, the points are selected. Without one, this only checks that the lane
        // exists, by comparing the lane text with "no such lane".
        string fail = range is { } r
            ? game.SelectLanePointsForControl(ReadInt(cmd, "row", 0), ReadInt(cmd, "lane", 0), r.Item1, r.Item2)
            : (game.LanePointsForControl(ReadInt(cmd, "row", 0), ReadInt(cmd, "lane", 0)) == "no such lane" ? "no such lane" : null);
        if (fail != null) { Complete(cmd, ControlResult.Json($"{{\"error\":\"{fail}\"}}", 400)); return; }
        // The points are read again after any selection, so the reply shows the lane's current
        // state.
        Complete(cmd, ControlResult.Json($"{{\"ok\":true,\"points\":\"{game.LanePointsForControl(ReadInt(cmd, "row", 0), ReadInt(cmd, "lane", 0))}\"}}", 200));
    }

    static void ActionAutomationClipboard(ControlCommand cmd, RalriTorGame game, string name)
    {
        string op = cmd.Body.TryGetProperty("op", out var o) ? o.GetString() ?? "" : "";
        int row = ReadInt(cmd, "row", 0), lane = ReadInt(cmd, "lane", 0);
        // row and lane default to 0 and atBeats to 0.0 when absent.
        string fail = game.RunAutomationClipboardOpForControl(op, row, lane, ReadDouble(cmd, "atBeats", 0));
        if (fail != null) { Complete(cmd, ControlResult.Json($"{{\"error\":\"{fail}\"}}", 400)); return; }
        // The reply reports both the automation clipboard and the lane's points as they stand
        // after the op.
        Complete(cmd, ControlResult.Json($"{{\"ok\":true,\"clipboard\":\"{game.AutomationClipboardForControl()}\",\"points\":\"{game.LanePointsForControl(row, lane)}\"}}", 200));
    }

    // Walks every chain of every channel and sets the voice limit on each
    // device matching the named module, recording one undoable edit per
    // device.
    static void ActionDeviceVoices(ControlCommand cmd, RalriTorGame game, string name)
    {
        // The module string may match either a device's Name or its source definition id as text,
        // both ignoring case.
        string module = cmd.Body.TryGetProperty("module", out var mo) ? mo.GetString() ?? "" : "";
        // A missing or unreadable voices value becomes 0, which the check below rejects.
        int voices = ControlArgs.TryReadInt(cmd.Body, "voices", out var vv) ? vv : 0;
        if (module.Length == 0 || voices < 1)
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"device_voices requires module and voices (>= 1)\"}", 400));
            return;
        }
        var song = SongRepository.Song;
        if (song == null) { Complete(cmd, ControlResult.Json("{\"error\":\"no song is open\"}", 404)); return; }
        // hits counts matching devices across all channels, not channels.
        int hits = 0;
        foreach (var ch in song.Channels)
            foreach (var d in ch.Chain)
            {
                if (!string.Equals(d.Name, module, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(d.SourceDefinitionId?.ToString(), module, StringComparison.OrdinalIgnoreCase)) continue;
                // The device's current MaxVoices is kept as the undo value. The new value is
                // clamped to 1..16, so voices 40 stores 16, yet the reply below echoes the 40 that
                // was asked for.
                SongRepository.GetOrCreateHistory(song).Do(new SetChainDeviceMaxVoicesEdit(
                    ch.Id, d.Id, d.MaxVoices, Math.Clamp(voices, 1, 16)));
                hits++;
            }
        if (hits == 0)
        {
            Complete(cmd, ControlResult.Json($"{{\"error\":{JsonSerializer.Serialize($"no device in this song called {module}")}}}", 404));
            return;
        }
        Complete(cmd, ControlResult.Json($"{{\"ok\":true,\"devices\":{hits},\"voices\":{voices}}}", 200));
    }

    // Adds a catalog instrument to a channel by id or by name (case
    // insensitive).
    static void ActionAddDevice(ControlCommand cmd, RalriTorGame game, string name)
    {
        // This returns "" for an absent or non-string key, so the length checks below cover both
        // cases.
        string ReadName(string key) => cmd.Body.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
        var song = SongRepository.Song;
        if (song == null)
        { Complete(cmd, ControlResult.Json("{\"error\":\"no song is open\"}", 404)); return; }

        string want = ReadName("channel");
        string mod = ReadName("module").Trim();
        // An empty channel name skips the lookup and ends in the 400 below.
        var ch = want.Length > 0 ? ParamTargets.FindChannel(song, want) : null;
        if (ch == null || mod.Length == 0)
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"add_device requires an existing channel and a module\"}", 400));
            return;
        }

        CatalogEntry entry = null;
        // A module that parses as a Guid is compared with each catalog entry's built definition
        // id, building definitions until the first match.
        if (Guid.TryParse(mod, out var id))
            foreach (var e in InstrumentCatalog.All)
                if (e.BuildDefinition().Id == id) { entry = e; break; }
        // The name search also runs when a Guid parsed but matched no id. The first
        // case-insensitive name match wins.
        if (entry == null)
            foreach (var e in InstrumentCatalog.All)
                if (string.Equals(e.Name, mod, StringComparison.OrdinalIgnoreCase)) { entry = e; break; }
        if (entry == null)
        {
            Complete(cmd, ControlResult.Json($"{{\"error\":{JsonSerializer.Serialize($"no factory module called {mod}")}}}", 404));
            return;
        }

        // The device is built fresh from the catalog entry; its Id is returned as instanceId.
        var dev = entry.BuildDevice();
        SongRepository.GetOrCreateHistory(song).Do(new AddChainDeviceEdit(ch.Id, dev, -1));
        Complete(cmd, ControlResult.Json(
            JsonSerializer.Serialize(new { ok = true, channel = ch.Name, device = dev.Name, instanceId = dev.Id }), 200));
    }

    // Reads or sets a channel's automation mode, and reports whether a take
    // is recording, its last summary and the lanes the channel holds.
    static void ActionAutomationMode(ControlCommand cmd, RalriTorGame game, string name)
    {
        var song = SongRepository.Song;
        string chName = ReadString(cmd, "channel") ?? "";
        // With no song open, this also ends in the "no channel" 404.
        var ch = song == null ? null : ParamTargets.FindChannel(song, chName);
        if (ch == null)
        {
            Complete(cmd, ControlResult.Json($"{{\"error\":{JsonSerializer.Serialize($"no channel called {chName}")}}}", 404));
            return;
        }
        string modeWord = ReadString(cmd, "mode");
        // An absent or empty mode makes this a read-only report.
        if (!string.IsNullOrEmpty(modeWord))
        {
            // Enum.TryParse also accepts numeric text, so IsDefined rejects numbers with no named
            // mode, such as "7". Names are matched ignoring case.
            if (!Enum.TryParse<AutomationMode>(modeWord, true, out var parsed) || !Enum.IsDefined(parsed))
            {
                Complete(cmd, ControlResult.Json("{\"error\":\"mode is read, touch, latch or write\"}", 400));
                return;
            }
            // Setting the mode the channel already has records no undo entry.
            if (parsed != ch.AutomationMode)
                SongRepository.GetOrCreateHistory(song).Do(new SetChannelAutomationModeEdit(ch.Id, ch.AutomationMode, parsed));
        }
        // Without a live sequencer, the recorder is null, so recording reads false and lastSummary
        // is null.
        var rec = game.LiveSequencer?.AutomationRecorder;
        // points gives each lane's full count, while data lists at most the first 256 points as
        // [beats, value] pairs rounded to 4 decimals.
        Complete(cmd, ControlResult.Json(
            JsonSerializer.Serialize(new
            {
                ok = true,
                channel = ch.Name,
                mode = ch.AutomationMode.ToString().ToLowerInvariant(),
                recording = rec?.IsRecording ?? false,
                lastSummary = rec?.LastSummary,
                lanes = ch.AutomationLanes.Select(l => new
                {
                    module = l.ModuleInstanceId,
                    param = l.ParamId,
                    points = l.Points.Count,
                    first = l.Points.Count > 0 ? (double?)l.Points[0].Beats : null,
                    last = l.Points.Count > 0 ? (double?)l.Points[l.Points.Count - 1].Beats : null,
                    data = l.Points.Take(256).Select(p => new[] { Math.Round(p.Beats, 4), Math.Round(p.Value, 4) })
                })
            }), 200));
    }

    // Arms or disarms one channel in the song.
    static void ActionArm(ControlCommand cmd, RalriTorGame game, string name)
    {
        var song = SongRepository.Song;
        string want = cmd.Body.TryGetProperty("channel", out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() ?? "" : "";
        var ch = song == null ? null : ParamTargets.FindChannel(song, want);
        // The master channel is refused with the same not-found reply as an unknown name.
        if (ch == null || ch.IsMaster)
        {
            Complete(cmd, ControlResult.Json($"{{\"error\":{JsonSerializer.Serialize($"no channel called {want}")}}}", 404));
            return;
        }
        // Arming is the default. Only a JSON false disarms, so "on":"false" as a string still
        // arms.
        bool on = !(cmd.Body.TryGetProperty("on", out var ov) && ov.ValueKind == JsonValueKind.False);
        // Arming goes straight to the recorder and is not recorded in the song's undo history.
        TransportRecorder.SetArmed(ch.Id, on);
        Complete(cmd, ControlResult.Json(
            JsonSerializer.Serialize(new { ok = true, channel = ch.Name, armed = on }), 200));
    }

    // Starts or stops a recording, or measures its latency, through the
    // game's own entry points.
    static void ActionRecord(ControlCommand cmd, RalriTorGame game, string name)
    {
        // A missing or non-string op means toggle, and any op other than "measure" also toggles.
        string op = cmd.Body.TryGetProperty("op", out var ov) && ov.ValueKind == JsonValueKind.String
            ? ov.GetString()?.ToLowerInvariant() ?? "toggle" : "toggle";
        // The measure callback stores its result in lastMeasure.
        bool ok = op == "measure"
            ? game.MeasureRecordingLatency((m) => lastMeasure = m)
            : game.ToggleRecordForControl();
        // A false from either game call is reported as 409.
        if (!ok) { Complete(cmd, ControlResult.Json("{\"error\":\"no sequencer is open\"}", 409)); return; }
        CompleteActionOk(cmd, name);
    }

    static void ActionSetParam(ControlCommand cmd, RalriTorGame game, string name)
    {
        string ReadName(string key) => cmd.Body.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
        var song = SongRepository.Song;
        if (song == null) { Complete(cmd, ControlResult.Json("{\"error\":\"no song is open\"}", 404)); return; }
        string chName = ReadName("channel");
        // channel_volume reads its number from "volume"; every other name routed here reads it
        // from "value" and sets a device parameter.
        bool channelVol = name == "channel_volume";
        string argName = channelVol ? "volume" : "value";
        // The value must be present and readable as a number by ControlArgs.TryReadNumber;
        // otherwise the reply names the missing argument.
        if (chName.Length == 0 || !cmd.Body.TryGetProperty(argName, out var valEl) ||
            !ControlArgs.TryReadNumber(valEl, out double val))
        {
            Complete(cmd, ControlResult.Json($"{{\"error\":\"{name} requires channel and {argName}\"}}", 400));
            return;
        }
        if (channelVol)
        {
            var ch2 = ParamTargets.FindChannel(song, chName);
            if (ch2 == null) { Complete(cmd, ControlResult.Json($"{{\"error\":{JsonSerializer.Serialize($"no channel called {chName}")}}}", 404)); return; }
            // The old volume is captured before the edit, so it is the undo value and the reply's
            // from.
            float old = ch2.MixerVolume;
            SongRepository.GetOrCreateHistory(song).Do(new SetChannelVolumeEdit(ch2.Id, old, (float)val));
            // to reads MixerVolume back after the edit has run, not the raw requested number.
            Complete(cmd, ControlResult.Json(
                JsonSerializer.Serialize(new { ok = true, channel = ch2.Name, from = old, to = ch2.MixerVolume }), 200));
            return;
        }
        string dev = ReadName("device"), comp = ReadName("component"), pr = ReadName("param");
        // An absent param name falls back to "value".
        if (pr.Length == 0) pr = "value";
        var tgt = (ParamTargets.Target)null;
        // An empty device name is passed as null. A non-null why is the failure reason.
        string why = ParamTargets.Resolve(song, chName, dev.Length == 0 ? null : dev, comp, out tgt);
        // A null target with no reason is reported as "not found".
        if (why != null || tgt == null) { Complete(cmd, ControlResult.Json($"{{\"error\":{JsonSerializer.Serialize(why ?? "not found")}}}", 404)); return; }
        // The edit records both values, and the reply's from and to come from it.
        var edit = ParamTargets.SetParam(tgt, pr, (float)val);
        SongRepository.GetOrCreateHistory(song).Do(edit);
        Complete(cmd, ControlResult.Json(
            JsonSerializer.Serialize(new { ok = true, channel = tgt.Channel.Name, device = tgt.Device?.Name,
                component = tgt.Component.Name, param = pr, from = edit.FromValue, to = edit.ToValue }), 200));
    }

    static void ActionMidiIn(ControlCommand cmd, RalriTorGame game, string name)
    {
        string hex = cmd.Body.TryGetProperty("bytes", out var bv) && bv.ValueKind == JsonValueKind.String
            ? bv.GetString() ?? "" : "";
        // The device label falls back to "control-api" when it is absent, not a string or empty.
        string dev = cmd.Body.TryGetProperty("device", out var dv) && dv.ValueKind == JsonValueKind.String
            ? dv.GetString() ?? "control-api" : "control-api";
        if (dev.Length == 0) dev = "control-api";
        // Decimal parsing is on for a JSON true or the exact string "true"; anything else means
        // hex.
        bool dec = cmd.Body.TryGetProperty("decimal", out var dcv) &&
                   (dcv.ValueKind == JsonValueKind.True || dcv.ValueKind == JsonValueKind.String && dcv.GetString() == "true");
        if (!TryParseMidiBytes(hex, dec, out var bytes, out var why))
        {
            Complete(cmd, ControlResult.Json($"{{\"error\":{JsonSerializer.Serialize(why)}}}", 400));
            return;
        }
        // The bytes go in under the device label, and the resulting actions are echoed back as
        // strings.
        var actions = MidiInput.ReceiveBytes(dev, bytes);
        // Pump gets the open song and the live sequencer's MIDI target channel, which is null
        // without a sequencer.
        MidiInput.Pump(SongRepository.Song, game.LiveSequencer?.MidiTargetChannel());
        // Router state is read after the pump, so held and bendOn include this input.
        var (held, bendOn) = MidiInput.RouterState();
        Complete(cmd, ControlResult.Json(
            JsonSerializer.Serialize(new
            {
                ok = true,
                device = dev,
                actions = actions.Select(m => m.ToString()).ToArray(),
                held,
                bendOn,
                armed = MidiInput.Armed?.Label
            }), 200));
    }

    /// <summary>
    /// This handler only reads, except for the audition diagnostics, whose counts reset on every
    /// call, so two polls in a row split the counts between them.
    /// </summary>
    static void ActionMidiStatus(ControlCommand cmd, RalriTorGame game, string name)
    {
        var (held, bendOn) = MidiInput.RouterState();
        var tap = LiveAudition.TakeDiagnostics(); // consumes the counts gathered since the last read
        Complete(cmd, ControlResult.Json(
            JsonSerializer.Serialize(new
            {
                ok = true,
                supported = MidiInput.IsSupported,
                backend = MidiInput.BackendName,
                enabled = UserPreferences.MidiEnabled,
                bendRange = UserPreferences.MidiBendRange,
                received = MidiInput.Received,
                target = game.LiveSequencer?.MidiTargetChannel()?.Name,
                devices = MidiInput.Devices.Select(dev => new
                {
                    id = dev.Id,
                    name = dev.Name,
                    enabled = MidiInput.IsDeviceEnabled(dev),
                    open = MidiInput.IsOpen(dev),
                    error = MidiInput.OpenError(dev),
                    activityAge = SecondsOrNull(MidiInput.SecondsSinceActivity(dev.Id))
                }).ToArray(),
                learned = MidiInput.Learned.Mappings.Select(m => new
                {
                    controller = m.Controller,
                    channel = m.Channel,
                    label = m.Label,
                    module = m.ModuleInstanceId,
                    param = m.ParamId,
                    min = m.Min,
                    max = m.Max
                }).ToArray(),
                armed = MidiInput.Armed?.Label,
                held,
                bendOn,
                // Audition diagnostics: chunks rendered, peak level, latency,
                // underruns and render times.
                tap = new
                {
                    chunks = tap.Chunks,
                    peak = Math.Round(tap.Peak, 4),
                    held = tap.Held,
                    bend = tap.Bend,
                    lastNoteLatencyMs = tap.LastNoteLatencyMs,
                    underruns = tap.Underruns,
                    chunkMs = Math.Round(tap.ChunkMs, 2),
                    queueChunks = tap.QueueChunks,
                    renderMsAverage = tap.RenderMsAverage,
                    renderMsMax = tap.RenderMsMax
                }
            }), 200));
    }

    /// <summary>
    /// An infinite age becomes null; any other value is rounded to milliseconds, e.g. 1.23456
    /// becomes 1.235.
    /// </summary>
    static double? SecondsOrNull(double seconds) => double.IsInfinity(seconds) ? null : Math.Round(seconds, 3);
}
