/*
 * Handles one group of remote-control commands for the desktop app. Each Action method reads
 * fields from the command's JSON body and drives app state: installed modules and their updates,
 * the popup menu, queued file-picker answers, module windows and the clip editor. It then answers
 * through Complete with a JSON body and an HTTP-style status. The ActionHandlers table maps each
 * wire command name to its handler. The clip editor's open and edit answers wait for the next
 * frame, so they report what that frame built. A few helpers turn numbers and cache stats into
 * JSON and write raw stereo PCM to disk.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MoonSharp.Interpreter;
using System.Numerics;
using GustUI.Resources;
using GustUI.Elements;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Selbevex.Core;
using Selbevex.Audio;

namespace RalriTor.Data;

public static partial class ControlCommandExecutor
{
    /// <summary>
    /// Builds one JSON object per installed module entry, in the order Entries yields them.
    /// installedAt uses the round-trip "o" format, and open is asked of InstalledModules for each
    /// entry's flc separately.
    /// </summary>
    private static void ActionModuleInstalled(
        ControlCommand cmd, RalriTorGame game, string name) {
        var mods = new JsonArray();
        foreach (var e in InstalledModules.Current.Entries) {
            mods.Add(new JsonObject {
                ["flc"]             = e.Flc,
                ["name"]            = e.Name,
                ["author"]          = e.AuthorName,
                ["kind"]            = e.Kind.ToString(),
                ["latestCompatible"] = e.LatestCompatible,
                ["versions"]        = e.Versions.Count,
                ["grant"]           = e.GrantKind,
                ["keyVersion"]      = e.KeyVersion,
                ["installedAt"]     = e.InstalledAt.ToString("o"),
                ["open"]            = InstalledModules.Current.IsOpen(e.Flc),
            });
        }
        // Answers 200 with whether a module key is stored and the module array; an empty install
        // list still answers, with modules as [].
        Complete(cmd, ControlResult.Json(new JsonObject {
            ["hasKey"] = ModuleKeyStore.Current.HasKey,
            ["modules"] = mods,
        }.ToJsonString(), 200));
    }

    /// <summary>
    /// Runs optional steps in a fixed order: reset, add, check, song, show. Only then does it read
    /// the update state, so the reply reflects whatever those steps changed.
    /// </summary>
    private static void ActionModuleUpdates(
        ControlCommand cmd, RalriTorGame game, string name) {
        // reset saves an empty ledger first and then baselines the installed modules; the reverse
        // order would throw the new baseline away.
        if (ReadBool(cmd, "reset", false)) {
            ModuleUpdateCheck.SaveLedger(new ModuleUpdateLedger());
            ModuleUpdateCheck.BaselineInstalled();
        }
        var add = ReadText(cmd, "add");
        // add is ignored when no song is open, and the reply gives no sign of that.
        if (add.Length > 0 && SongRepository.Song != null) {
            var dev = InstalledModules.Current.CreateDevice(add);
            // A lone device lands in its own fresh channel.
            var ch = new Channel { Id = Guid.NewGuid(), Name = dev.Ref?.Name ?? add };
            ch.Chain.Add(dev);
            // Going through the song's history makes the new channel an undoable edit rather than
            // a direct change to the song.
            SongRepository.GetOrCreateHistory(SongRepository.Song).Do(new AddChannelEdit(ch, "add " + ch.Name));
        }
        var host = StaticResources.RootWindow;
        // check runs the after-sync pass with an empty job list, so it works only from modules
        // already installed.
        if (ReadBool(cmd, "check", false)) {
            ModuleUpdateCheck.AfterSync(host, System.Array.Empty<ModuleSync.ModuleJob>());
        }
        // song needs both a root window and a song; show does not test the host before passing it
        // on.
        if (ReadBool(cmd, "song", false) && host != null) {
            ModuleUpdateCheck.OfferFor(host, SongRepository.Song);
        }
        if (ReadBool(cmd, "show", false)) ModuleUpdateCheck.ShowList(host);
        var ups = new JsonArray();
        foreach (var u in ModuleUpdateCheck.Current()) {
            ups.Add(new JsonObject {
                ["flc"] = u.Flc, ["name"] = u.Name, ["group"] = u.Group.ToString(),
                ["from"] = u.FromVersion, ["to"] = u.ToVersion, ["breaking"] = u.Breaking,
                ["announced"] = u.Announced, ["notes"] = u.Notes,
            });
        }
        var waiting = new JsonArray();
        if (SongRepository.Song != null) {
            // Lists, per update, how many of the open song's devices wait on it; with no song open
            // this stays an empty array.
            foreach (var swu in ModuleUpdateCheck.Waiting(SongRepository.Song, false))
                waiting.Add(new JsonObject {
                    ["flc"] = swu.Update.Flc, ["from"] = swu.Update.FromVersion,
                    ["to"] = swu.Update.ToVersion, ["devices"] = swu.Devices.Count,
                });
        }
        // The version stamps of the modules the song references.
        var stamps = new JsonArray();
        if (SongRepository.Song != null) {
            // Reports each referenced device's own stamp: product code, version, pin policy and
            // the version it was last prompted for.
            foreach (var sd in SongModules.ReferencedDevices(SongRepository.Song))
                stamps.Add(new JsonObject {
                    ["flc"] = sd.Ref.ProductCode, ["version"] = sd.Ref.Version,
                    ["pin"] = sd.Ref.PinPolicy.ToString(),
                    ["prompted"] = sd.Ref.UpdatePromptedVersion,
                });
        }
        // The ledger is formatted to text and parsed back, so it nests as a JSON object rather
        // than as an escaped string. The toast is built from a fresh Current() call.
        Complete(cmd, ControlResult.Json(new JsonObject {
            ["updates"] = ups,
            ["toast"] = ModuleUpdates.ToastMessage(ModuleUpdateCheck.Current()),
            ["songWaiting"] = waiting,
            ["songDevices"] = stamps,
            ["ledger"] = JsonNode.Parse((ModuleUpdateCheck.LoadLedger()).Format()),
        }.ToJsonString()));
    }

    /// <summary>The popup menu over the wire. op list/open/choose (default list);
    /// "open" opens a path to the desired depth and leaves it; "choose" opens it and invokes the end row.</summary>
    private static void ActionMenu(
        ControlCommand cmd, RalriTorGame game, string name) {
        // A missing or empty op falls back to list.
        var op = ReadString(cmd, "op");
        if (string.IsNullOrEmpty(op)) op = "list";
        var path = new List<string>();
        // path may be an array or a single string. The string "File > Open " splits on '>' with
        // trimming and dropped empty pieces into ["File","Open"]. A non-string array element keeps
        // its raw JSON text, so the number 3 becomes "3".
        if (cmd.Body.TryGetProperty("path", out var pv)) {
            if (pv.ValueKind == JsonValueKind.Array) {
                foreach (var el in pv.EnumerateArray())
                    path.Add(el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : el.ToString());
            } else if (pv.ValueKind == JsonValueKind.String) {
                path.AddRange((pv.GetString() ?? "").Split('>', StringSplitOptions.RemoveEmptyEntries
                    | StringSplitOptions.TrimEntries));
            }
        }
        string error = null;
        int status = 200;
        // Statuses: list with no menu open gives 404. open or choose without a path gives 400. A
        // failed OpenPath gives 404, since it returns null only on success. Any other op gives
        // 400.
        switch (op) {
            case "list":
                if (!FruitPopupMenu.AnyOpen) { error = "no menu is open"; status = 404; }
                break;
            case "open":
            case "choose":
                if (path.Count == 0) { error = "path is required: \"Drawer > Row\" or [\"Drawer\", \"Row\"]"; status = 400; break; }
                error = FruitPopupMenu.OpenPath(path, op == "choose");
                status = error == null ? 200 : 404;
                break;
            default:
                error = "op must be list, open or choose"; status = 400; break;
        }
        // The whole stack of open menu levels; each level's rows are a nested array.
        var levels = new JsonArray();
        // The open levels are reported even after an error, so a failed open still shows how far
        // the menu got.
        foreach (var level in FruitPopupMenu.OpenLevels()) {
            var arr = new JsonArray();
            foreach (var r in level) arr.Add(new JsonObject {
                ["text"] = r.Text, ["enabled"] = r.Enabled,
                ["submenu"] = r.HasSubmenu, ["open"] = r.SubmenuOpen,
            });
            levels.Add(arr);
        }
        var resultObj = new JsonObject();
        // The reply carries either ok or error, never both, and always carries levels.
        if (error == null) resultObj["ok"] = true;
        else resultObj["error"] = error;
        resultObj["levels"] = levels;
        Complete(cmd, ControlResult.Json(resultObj.ToJsonString(), status));
    }

    /// <summary>Queues a path for the next file picker, or drops a
    /// queued one (path unset). The file must exist.</summary>
    private static void ActionPickFile(
        ControlCommand cmd, RalriTorGame game, string name) {
        // A missing path property counts as empty, which clears any queued answer instead of
        // failing.
        string path = cmd.Body.TryGetProperty("path", out var p) ? p.GetString() ?? "" : "";
        if (path.Length == 0) {
            FilePicker.Queue(null);
            Complete(cmd, ControlResult.Json("{\"ok\":true,\"queued\":false}"));
            return;
        }
        // Existence is checked now, when queueing, not when the picker later consumes the path.
        if (!System.IO.File.Exists(path)) {
            Complete(cmd, ControlResult.Json(
                "{\"error\":" + JsonSerializer.Serialize("no such file: " + path) + "}", 404));
            return;
        }
        FilePicker.Queue(path);
        Complete(cmd, ControlResult.Json("{\"ok\":true,\"queued\":true}"));
    }

    /// <summary>Queues (or drops) the answer for the next save dialog: the chosen path. Empty path = cancel;
    /// otherwise the path's folder must exist.</summary>
    private static void ActionSaveTo(
        ControlCommand cmd, RalriTorGame game, string name) {
        // ReadString's result is coalesced to "", so a missing path means cancel.
        var path = ReadString(cmd, "path") ?? "";
        if (path.Length == 0) {
            SaveFilePicker.Queue(null);
            Complete(cmd, ControlResult.Json("{\"ok\":true,\"queued\":false}"));
            return;
        }
        // GetFullPath resolves a relative path against the current directory, so "out.wav" checks
        // the working folder. A root such as "/" has no parent, and GetDirectoryName returns null,
        // which gives 404. The file itself need not exist.
        var folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
        if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder)) {
            Complete(cmd, ControlResult.Json(
                "{\"error\":" + JsonSerializer.Serialize("no such folder: " + folder) + "}", 404));
            return;
        }
        SaveFilePicker.Queue(path);
        Complete(cmd, ControlResult.Json("{\"ok\":true,\"queued\":true}"));
    }

    /// <summary>Simulates an OS drag of an existing file onto the game window. x/y are client coordinates,
    /// default the centre of the window. Answers whether the OS completed the drag and whether the drop
    /// was delivered.</summary>
    private static void ActionDragFile(
        ControlCommand cmd, RalriTorGame game, string name) {
        var path = ReadString(cmd, "path");
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) {
            Complete(cmd, ControlResult.Json("{\"error\":\"path must name an existing file\"}", 400));
            return;
        }
        // With no game or window the bounds are an empty rectangle, so the default point becomes
        // 0,0. A 1280x720 client area defaults to 640,360.
        var bounds = RalriTorGame.Current?.Window?.ClientBounds
            ?? default(Rectangle);
        int x = ReadInt(cmd, "x", bounds.Width / 2);
        int y = ReadInt(cmd, "y", bounds.Height / 2);
        // Any exception from the simulated drag becomes a 500 carrying its message; the two flags
        // and the point used come back on success.
        try {
            var (macCompleted, sdlDelivered) = DropImport.SimulateOsDrag(path, x, y);
            Complete(cmd, ControlResult.Json(JsonSerializer.Serialize(
                new { macCompleted, sdlDelivered, x, y }), 200));
        } catch (Exception ex) {
            Complete(cmd, ControlResult.Json(JsonSerializer.Serialize(new { error = ex.Message }), 500));
        }
    }

    /// <summary>Opens a module's UI. module names the factory module, optionally with channel;
    /// omitted, the first module's UI opens.</summary>
    private static void ActionModuleUi(
        ControlCommand cmd, RalriTorGame game, string name) {
        // A body with a module property opens that factory module's UI, with channel optional. A
        // body without one, or one that is not an object, opens the first module's UI.
        if (cmd.Body.ValueKind == JsonValueKind.Object
            && cmd.Body.TryGetProperty("module", out var mv)) {
            var ch = cmd.Body.TryGetProperty("channel", out var cv) ? cv.GetString() : null;
            // A non-null return is an error message and answers 400; null means the UI opened.
            var openErr = game.OpenFactoryModuleUiForControl(mv.GetString(), ch);
            if (openErr != null) {
                Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(openErr) + "}", 400));
                return;
            }
        } else {
            game.OpenFirstModuleUiForControl();
        }
        CompleteActionOk(cmd, name);
    }

    /// <summary>Opens the module editor for the given module and/or channel (both optional).
    /// Refused while a dialog is open.</summary>
    private static void ActionModuleEditor(
        ControlCommand cmd, RalriTorGame game, string name) {
        // Both lookups test for an object body first, because TryGetProperty on a non-object JSON
        // element throws.
        var module = cmd.Body.ValueKind == JsonValueKind.Object
            && cmd.Body.TryGetProperty("module", out var mv) ? mv.GetString() : null;
        var channel = cmd.Body.ValueKind == JsonValueKind.Object
            && cmd.Body.TryGetProperty("channel", out var cv) ? cv.GetString() : null;

        // An open dialog blocks the editor; answer with the titles of the open dialogs.
        var dialogs = ModalWindowElement.OpenDialogs();
        // Any open dialog refuses the editor with 409 and lists the dialogs, naming each by title
        // or by element name when the title is blank.
        if (dialogs.Count > 0) {
            var titles = new System.Collections.Generic.List<string>();
            foreach (var dlg in dialogs)
                titles.Add(string.IsNullOrWhiteSpace(dlg.Title) ? dlg.ElementName : dlg.Title);
            Complete(cmd, ControlResult.Json(JsonSerializer.Serialize(new
            {
                error = "a dialog is open; close it before opening the module editor",
                openDialogs = titles,
            }), 409));
            return;
        }

        // Reached only with no dialog open; a non-null result from the game is an error and
        // answers 400.
        var openErr = game.OpenModuleEditorForControl(module, channel);
        if (openErr != null) {
            Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(openErr) + "}", 400));
            return;
        }
        CompleteActionOk(cmd, name);
    }

    private static void ActionExplorerTab(
        ControlCommand cmd, RalriTorGame game, string name) {
        string tab = cmd.Body.TryGetProperty("tab", out var t) ? t.GetString() ?? "" : "";
        // An absent, null or empty tab answers 400 before the game is asked.
        if (tab.Length == 0) {
            Complete(cmd, ControlResult.Json("{\"error\":\"explorer_tab requires tab\"}", 400));
            return;
        }
        var err = game.ShowExplorerTabForControl(tab);
        if (err != null) {
            Complete(cmd, ControlResult.Json("{\"error\":\"" + err + "\"}", 400));
            return;
        }
        CompleteActionOk(cmd, name);
    }

    /// <summary>Pins an open window: normal, front or back.</summary>
    private static void ActionWindowPin(
        ControlCommand cmd, RalriTorGame game, string name) {
        string window = cmd.Body.TryGetProperty("window", out var w) ? w.GetString() ?? "" : "";
        string pin = cmd.Body.TryGetProperty("pin", out var p) ? p.GetString() ?? "" : "";
        ModalWindowElement target = null;
        // Searches only the root window's direct children for an exact, case-sensitive name match;
        // when names repeat, the last match wins.
        foreach (var ch in StaticResources.RootWindow.Children.Items)
            if (ch is ModalWindowElement mw && string.Equals(mw.ElementName, window, StringComparison.Ordinal)) target = mw;
        // An unknown window and an unparseable pin give the same 400. Parsing ignores case, so
        // "Front" and "front" both work.
        if (target == null || !Enum.TryParse<ModalWindowElement.WindowPin>(pin, ignoreCase: true, out var level)) {
            Complete(cmd, ControlResult.Json(
                "{\"error\":\"window_pin needs \\\"window\\\" (an open window's name) and \\\"pin\\\": normal, front or back\"}", 400));
            return;
        }
        target.Pin = level;
        // The pin is echoed in lower case whatever case the request used.
        Complete(cmd, ControlResult.Json("{\"ok\":true,\"pin\":\"" + level.ToString().ToLowerInvariant() + "\"}"));
    }

    /// <summary>Drives the clip editor window. op (default state) and clip are passed on with the body;
    /// after open or edit the window's state is reported once the next frame has run.</summary>
    private static void ActionClipEditor(
        ControlCommand cmd, RalriTorGame game, string name) {
        string op = cmd.Body.TryGetProperty("op", out var o) ? o.GetString() ?? "" : "";
        string clip = cmd.Body.TryGetProperty("clip", out var c) ? c.GetString() ?? "" : "";
        string err;
        // An empty op is sent as "state"; the game writes err as non-null on failure.
        string state = game.ClipEditorForControl(op.Length == 0 ? "state" : op, clip, cmd.Body, out err);
        if (err != null) {
            Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(err) + "}", 400));
            return;
        }
        // Opened/edited: report the window AFTER the frame that built it.
        string opOp = op.Length == 0 ? "state" : op;
        // open and edit are answered only after the next frame. The delegate asks for state again
        // then and falls back to the state from this call when that returns null.
        if (opOp == "open" || opOp == "edit") {
            CompleteAfterNextFrame(cmd, delegate {
                string e;
                return ControlResult.Json(game.ClipEditorForControl("state", "", out e) ?? state);
            });
            return;
        }
        Complete(cmd, ControlResult.Json(state));
    }

    /// <summary>Opens a factory module's preset browser, by module
    /// name ("module") or song channel ("channel").</summary>
    private static void ActionPresetBrowser(
        ControlCommand cmd, RalriTorGame game, string name) {
        string module = ReadText(cmd, "module");
        string channel = ReadText(cmd, "channel");
        // At least one of module or channel must be non-empty; when both are given, both go to the
        // game.
        if (module.Length == 0 && channel.Length == 0) {
            Complete(cmd, ControlResult.Json(
                "{\"error\":\"preset_browser requires module (a factory module name) or channel (a channel in the open song)\"}", 400));
            return;
        }
        var err = game.OpenPresetBrowserForControl(module, channel);
        if (err != null) {
            Complete(cmd, ControlResult.Json(
                "{\"error\":" + JsonSerializer.Serialize(err) + "}", 400));
            return;
        }
        CompleteActionOk(cmd, name);
    }

    /// <summary>
    /// Starts at None and is shared by every command handled through this class.
    /// </summary>
    private static ControlCommandExecutor.GestureKind gestureKind = ControlCommandExecutor.GestureKind.None;

    private static readonly Queue<ControlCommand> deferred = new Queue<ControlCommand>();


    /// <summary>
    /// Lookups are ordinal, so command names are case-sensitive. Some names share a handler:
    /// convert_to_sample runs ActionGlue and channel_volume runs ActionSetParam.
    /// </summary>
    private static readonly Dictionary<string, ActionHandler> ActionHandlers =
        new Dictionary<string, ActionHandler>(StringComparer.Ordinal)
        {
            ["new"] = ActionNew,
            ["select_area"] = ActionSelectArea,
            ["clipboard"] = ActionClipboard,
            ["glue"] = ActionGlue,
            ["convert_to_sample"] = ActionGlue, // alias — same op
            ["cues_to_pads"] = ActionCuesToPads,
            ["select_lane_points"] = ActionSelectLanePoints,
            ["automation_clipboard"] = ActionAutomationClipboard,
            ["reseed_layouts"] = ActionReseedLayouts,
            ["author_panel"] = ActionAuthorPanel,
            ["author_face"] = ActionAuthorFace,
            ["author_graph"] = ActionAuthorGraph,
            ["author_presets"] = ActionAuthorPresets,
            ["delete_preset"] = ActionDeletePreset,
            ["device_voices"] = ActionDeviceVoices,
            ["add_device"] = ActionAddDevice,
            ["set_param"] = ActionSetParam,
            ["apply_preset"] = ActionApplyPreset,
            ["automation_mode"] = ActionAutomationMode,
            ["channel_volume"] = ActionSetParam,
            ["midi_in"] = ActionMidiIn,
            ["midi_status"] = ActionMidiStatus,
            ["sends"] = ActionSends,
            ["arm"] = ActionArm,
            ["record"] = ActionRecord,
            ["export_module"] = ActionExportModule,
            ["render_preview"] = ActionRenderPreview,
            ["publish_pack_draft"] = ActionPublishPackDraft,
            ["publish_preset_pack"] = ActionPublishPresetPack,
            ["module_art"] = ActionModuleArt,
            ["publish_module"] = ActionPublishModule,
            ["publish_preview"] = ActionPublishPreview,
            ["import_module"] = ActionImportModule,
            ["update_listing"] = ActionUpdateListing,
            ["publish_pack"] = ActionPublishPack,
            ["pick_file"] = ActionPickFile,
            ["save_to"] = ActionSaveTo,
            ["menu"] = ActionMenu,
            ["import_loop_pack"] = ActionImportLoopPack,
            ["place_pack_loop"] = ActionPlacePackLoop,
            ["add_pack_channel"] = ActionAddPackChannel,
            ["add_pack_group"] = ActionAddPackGroup,
            ["pack_settings"] = ActionPackSettings,
            ["export_loop_pack"] = ActionExportLoopPack,
            ["loop_pack_wizard"] = ActionLoopPackWizard,
            ["attach_demo"] = ActionAttachDemo,
            ["pack_updates"] = ActionPackUpdates,
            ["pack_loops"] = ActionPackLoops,
            ["pack_exclude"] = ActionPackExclude,
            ["loop_packs"] = ActionLoopPacks,
            ["import_vital"] = ActionImportVital,
            ["drag_file"] = ActionDragFile,
            ["import_pack"] = ActionImportPack,
            ["module_ui"] = ActionModuleUi,
            ["module_editor"] = ActionModuleEditor,
            ["explorer_tab"] = ActionExplorerTab,
            ["window_pin"] = ActionWindowPin,
            ["clip_editor"] = ActionClipEditor,
            ["save"] = ActionSave,
            ["save_as"] = ActionSaveAs,
            ["gc"] = ActionGc,
            ["undo"] = ActionUndo,
            ["redo"] = ActionRedo,
            ["open_demo"] = ActionOpenDemo,
            ["fullscreen"] = ActionFullscreen,
            ["quit"] = ActionQuit,
            ["module_key"] = ActionModuleKey,
            ["open_project"] = ActionOpenProject,
            ["module_install"] = ActionModuleInstall,
            ["module_listen"] = ActionModuleListen,
            ["module_listening"] = ActionModuleListening,
            ["module_uninstall"] = ActionModuleUninstall,
            ["preset_browser"] = ActionPresetBrowser,
            ["preset_packs"] = ActionPresetPacks,
            ["primitives"] = ActionPrimitives,
            ["dump_faces"] = ActionDumpFaces,
            ["content_packs"] = ActionContentPacks,
            ["module_presets"] = ActionModulePresets,
            ["module_installed"] = ActionModuleInstalled,
            ["module_updates"] = ActionModuleUpdates,
            ["open_deeplink"] = ActionOpenDeeplink,
            ["buddies"] = ActionBuddies
        };

    private static readonly List<ValueTuple<ControlCommand, Func<ControlResult>, long>> awaitingFrame
        = new List<ValueTuple<ControlCommand, Func<ControlResult>, long>>();

    /// <summary>
    /// Scratch buffer for capture reads.
    /// </summary>
    private static readonly float[] captureScratch = new float[16384];

    private static Keys[] heldModifiers = Array.Empty<Keys>();

    /// <summary>
    /// Taken once when the class initialises, in Stopwatch ticks, not milliseconds.
    /// </summary>
    private static long lastCommandAt = System.Diagnostics.Stopwatch
        .GetTimestamp();

    private static string lastMeasure = "";


    /// <summary>A finite number as a JSON node; NaN/Infinity have no JSON literal, so null.</summary>
    internal static JsonNode Double(double v)
        => double.IsNaN(v) || double.IsInfinity(v) ? null
            : JsonValue.Create(v);

    /// <summary>Hits and warm misses per PCM read kind.</summary>
    internal static JsonObject HitsByKind() {
        // Adds one entry for each PcmReadKind value, indexing the stats arrays by the enum's
        // integer value. The arrays must therefore reach the highest value.
        var o = new JsonObject();
        foreach (PcmReadKind k in Enum.GetValues<PcmReadKind>()) o[k.ToString()] = new JsonObject {
            ["hits"] = AudioMemoryCompression.Stats.HitsByKind[(int)k],
            ["warmMisses"] = AudioMemoryCompression.Stats.WarmMissesByKind[(int)k]
        };
        return o;
    }

    /// <summary>
    /// Writes raw interleaved 16-bit stereo, not text: 4 bytes per frame, left then right, in the
    /// machine's byte order. Two frames give 8 bytes. Frame count comes from l, so r must be at
    /// least as long, and any extra r samples are dropped.
    /// </summary>
    internal static void WritePcmCsv(string path, short[] l, short[] r) {
        var bytes = new byte[l.Length * 4];
        for (int i = 0; i < l.Length; i++) {
            BitConverter.TryWriteBytes(bytes.AsSpan(i * 4), l[i]);
            BitConverter.TryWriteBytes(bytes.AsSpan(i * 4 + 2), r[i]);
        }
        // Replaces any existing file at path.
        System.IO.File.WriteAllBytes(path, bytes);
    }
}
