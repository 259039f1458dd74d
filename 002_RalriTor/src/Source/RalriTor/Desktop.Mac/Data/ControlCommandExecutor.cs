/*
 * Handlers for control commands: each one reads its arguments from the command's JSON body and
 * checks them against the open song, the installed modules or the Selbevex Central service. It
 * then does the work and answers through Complete with a ControlResult.Json payload and an
 * HTTP-style status. Song changes are recorded through the song's EditHistory rather than applied
 * directly. The render-preview and pack-draft handlers check their inputs on the calling thread,
 * then start a background task that calls Complete later. TryParseMidiBytes and TryReadFloat are
 * small parsing helpers for the handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Reaper;
using Selbevex.Services.Connectors;
using Selbevex.Services.Providers.SelbevexCentral;
using GustUI.Elements;
using GustUI.Resources;

namespace RalriTor.Data
{
    public static partial class ControlCommandExecutor
    {
        /// <summary>
        /// Splits the text on spaces, commas and semicolons and parses each token as one byte, hex
        /// by default or decimal when decimalBytes is set, with an optional 0x prefix in either
        /// mode. For example "90 3C 64" gives 144, 60, 100. With decimalBytes, "0x10" gives 10,
        /// because the prefix is stripped and "10" is read as decimal. On failure bytes is an empty
        /// array and error names the bad token; on success error is null.
        /// </summary>
        internal static bool TryParseMidiBytes(string text, bool decimalBytes, out byte[] bytes, out string error)
        {
            bytes = Array.Empty<byte>();
            // Null text is treated as empty, and RemoveEmptyEntries makes runs of separators such
            // as "90,,3C" produce just two tokens.
            string[] parts = (text ?? "").Split(new[] { ' ', ',', ';' },
                StringSplitOptions.RemoveEmptyEntries);
            // Text made only of separators ends up here too, since it yields no tokens.
            if (parts.Length == 0)
            {
                error = "midi_in needs bytes, e.g. \"90 3C 64\" (hex)";
                return false;
            }
            var list = new List<byte>(parts.Length);
            foreach (string part in parts)
            {
                string digits = part.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? part.Substring(2) : part;
                // In hex mode "100" parses as 256 and is rejected by the range check below. In
                // decimal mode "-1" parses as -1 and is likewise rejected, while HexNumber does
                // not accept a sign at all.
                bool ok = decimalBytes
                    ? int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
                    : int.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v);
                if (!ok || v < 0 || v > 255)
                {
                    error = "not a byte: " + part;
                    return false;
                }
                list.Add((byte)v);
            }
            bytes = list.ToArray();
            error = null;
            return true;
        }

        /// <summary>
        /// Runs one send operation named by "op" (list by default), recording any change in the
        /// song's history. Every successful op ends with a listing of all sends in the song. No
        /// open song gives 404; a bad argument or unknown op gives 400 and nothing is listed.
        /// </summary>
        static void ActionSends(ControlCommand cmd, RalriTorGame game, string name)
        {
            // Gives "" when the body is not an object, the key is missing or the value is not a
            // string, so absent arguments fall through to the empty-string checks.
            string Read(string key) => cmd.Body.ValueKind == JsonValueKind.Object
                && cmd.Body.TryGetProperty(key, out JsonElement e) && e.ValueKind == JsonValueKind.String
                ? (e.GetString() ?? "") : "";
            Song song = SongRepository.Song;
            if (song is null) { Complete(cmd, ControlResult.Json("{\"error\":\"no song is open\"}", 404)); return; }
            string op = Read("op");
            if (op.Length == 0) op = "list";
            EditHistory history = SongRepository.GetOrCreateHistory(song);
            string error = null;
            switch (op)
            {
                // Changes nothing; control drops to the listing after the switch.
                case "list":
                    break;
                case "add_return":
                    {
                        // The new return channel is placed at the next free position, and the
                        // optional title renames it before the add is recorded, so undo removes
                        // the named channel.
                        Channel created = ReturnChannels.Build(song, ReturnChannels.NextPosition(song));
                        string named = Read("title");
                        if (named.Length > 0) created.Name = named;
                        history.Do(new AddChannelEdit(created, "add return channel"));
                        break;
                    }
                case "add":
                case "pre":
                case "level":
                case "remove":
                case "lane":
                    {
                        // Every send op needs both ends to resolve; "channel" is the sending side
                        // and "target" the receiving side.
                        Channel source = ParamTargets.FindChannel(song, Read("channel"));
                        Channel target = ParamTargets.FindChannel(song, Read("target"));
                        if (source is null || target is null)
                        {
                            error = "channel and target must both name a channel";
                            break;
                        }
                        // The existing send from source to target, if any; add refuses a second
                        // one, so each later op acts on that single send.
                        ChannelSend existing = System.Linq.Enumerable.FirstOrDefault(source.Sends,
                            s => s.TargetChannelId == target.Id);
                        if (op == "add")
                        {
                            if (existing is not null) { error = "that send already exists"; break; }
                            // Checked after the duplicate test; a send that would route a channel
                            // back into itself through the send graph is refused.
                            if (SendMath.WouldCycle(song, source.Id, target.Id))
                            {
                                error = "that send would feed the channel back into itself";
                                break;
                            }
                            var send = new ChannelSend { TargetChannelId = target.Id };
                            // The level is optional and clamped to 0..2, so 3.5 becomes 2 and -1
                            // becomes 0; without it the new send keeps its default level.
                            if (TryReadFloat(cmd, "level", out float lv))
                                send.Level = Math.Clamp(lv, 0f, 2f);
                            send.PreFader = ReadBool(cmd, "pre");
                            history.Do(new AddSendEdit(source.Id, send));
                        }
                        else if (existing is null)
                        {
                            error = "no send from " + source.Name + " to " + target.Name;
                        }
                        else if (op == "level")
                        {
                            if (TryReadFloat(cmd, "level", out float level))
                            {
                                // The edit carries the send's current level alongside the new one.
                                history.Do(new SetSendLevelEdit(source.Id, existing.Id, existing.Level, level));
                                history.BreakCoalescing();
                            }
                            else error = "level needs a number";
                        }
                        else if (op == "pre")
                        {
                            history.Do(new SetSendPreFaderEdit(source.Id, existing.Id, ReadBool(cmd, "pre")));
                        }
                        else if (op == "remove")
                        {
                            history.Do(new RemoveSendEdit(source.Id, existing.Id));
                        }
                        else
                        {
                            // A send may have only one level lane.
                            if (SendMath.LevelLane(source, existing.Id) is not null)
                            {
                                error = "that send already has a lane"; break;
                            }
                            // The new lane is flat at the send's present level, for example two
                            // points at beats 0 and 16 both at 0.8, so adding it does not change
                            // how the send sounds.
                            AutomationLane lane = SendMath.CreateLevelLane(existing.Id);
                            lane.Points.Add(new AutomationPoint { Beats = 0, Value = existing.Level });
                            lane.Points.Add(new AutomationPoint { Beats = 16, Value = existing.Level });
                            history.Do(new AddAutomationLaneEdit(source.Id, lane));
                        }
                        break;
                    }
                default:
                    error = "unknown op " + op + "; one of list, add, level, pre, remove, lane, add_return";
                    break;
            }

            // The message is passed through JsonSerializer so quotes or backslashes in channel
            // names stay valid JSON.
            if (error != null)
            {
                Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(error) + "}", 400));
                return;
            }

            // One entry per send per channel. "to" is null when no channel in the song has the
            // send's target id, and "hasLane" reports whether a level lane exists for that send.
            var sends = new List<object>();
            foreach (Channel source in song.Channels)
                foreach (ChannelSend send in source.Sends)
                {
                    Channel target = System.Linq.Enumerable.FirstOrDefault(song.Channels,
                        c => c.Id == send.TargetChannelId);
                    sends.Add(new
                    {
                        from = source.Name,
                        to = target?.Name,
                        id = send.Id,
                        level = send.Level,
                        db = SendMath.LevelText(send.Level),
                        pre = send.PreFader,
                        hasLane = SendMath.LevelLane(source, send.Id) is not null,
                    });
                }
            // Alongside the sends, the reply lists the names of every return channel.
            Complete(cmd, ControlResult.Json(JsonSerializer.Serialize(new
            {
                ok = true,
                returns = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(song.Channels, c => c.IsReturn), c => c.Name)),
                sends,
            }), 200));
        }

        /// <summary>
        /// True only when the body is an object holding the key and ControlArgs.TryReadNumber
        /// accepts the value; the double is narrowed to float. On failure value stays 0.
        /// </summary>
        static bool TryReadFloat(ControlCommand cmd, string key, out float value)
        {
            value = 0f;
            if (cmd.Body.ValueKind == JsonValueKind.Object
                && cmd.Body.TryGetProperty(key, out JsonElement e)
                && ControlArgs.TryReadNumber(e, out double d))
            {
                value = (float)d;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Produces a preview clip for the installed item with code "flc": either the bytes of
        /// "file", or a render of the module, or, for a preset pack, its first preset played
        /// through a matching installed module. The clip is optionally written to "out" and
        /// uploaded. Lookups and render setup run here and answer errors at once; rendering,
        /// writing and uploading run on a background task that calls Complete when done.
        /// </summary>
        static void ActionRenderPreview(ControlCommand cmd, RalriTorGame game, string name)
        {
            string previewFlc = cmd.Body.TryGetProperty("flc", out JsonElement fl) ? fl.GetString() ?? "" : "";
            string previewOut = cmd.Body.TryGetProperty("out", out JsonElement ou) ? ou.GetString() ?? "" : "";
            string previewFile = cmd.Body.TryGetProperty("file", out JsonElement fi) ? fi.GetString() ?? "" : "";
            // Upload is on unless "upload" is literally false, so "upload": 0 or "upload": "no"
            // still uploads.
            bool previewUpload = !cmd.Body.TryGetProperty("upload", out JsonElement up) || up.ValueKind != JsonValueKind.False;
            if (previewFlc.Length == 0)
            {
                Complete(cmd, ControlResult.Json("{\"error\":\"render_preview requires flc\"}", 400));
                return;
            }
            InstalledModuleEntry entry = InstalledModules.Current.Find(previewFlc);
            if (entry is null)
            {
                Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(
                    "nothing installed with the code " + previewFlc) + "}", 404));
                return;
            }
            SelbevexCentralService previewCentral = PackLicensing.Central;
            // The service is only needed for uploading; a run that only writes to "out" works
            // without it.
            if (previewUpload && previewCentral is null)
            {
                Complete(cmd, ControlResult.Json("{\"error\":\"selbevex central is not configured\"}", 503));
                return;
            }
            bool isPack = entry.IsPresetPack;
            string previewTitle = entry.Name;
            Func<ModulePreview> render = null;
            // With a file given, nothing is rendered and render stays null, which the background
            // task uses to choose reading the file instead.
            if (previewFile.Length == 0)
            {
                Song previewSong = SongRepository.Song;
                try
                {
                    if (isPack)
                    {
                        InstalledModuleEntry target = null;
                        // A preset pack cannot play on its own, so every installed module that is
                        // not a preset or content pack is instantiated just to compare its
                        // resolved type id with the pack's target. The first match wins, and
                        // modules that fail to instantiate are logged and skipped.
                        foreach (InstalledModuleEntry candidate in InstalledModules.Current.Entries)
                        {
                            if (candidate.IsPresetPack || candidate.IsContentPack) continue;
                            try
                            {
                                ChainDevice device = InstalledModules.Current.CreateDevice(candidate.Flc);
                                if (string.Equals(PresetMath.ResolveTargetTypeId(device),
                                    entry.TargetTypeId, StringComparison.Ordinal))
                                {
                                    target = candidate;
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                System.Console.WriteLine("[preview] skipped " + candidate.Flc + ": " + ex.Message);
                            }
                        }
                        if (target is null)
                        {
                            Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(
                                entry.Name + " is for " + entry.TargetTypeId
                                + ", which is not installed, so there is nothing to render it through") + "}", 400));
                            return;
                        }
                        // A fresh device is created for rendering rather than reusing the one
                        // built during the search. It is used together with the target's module
                        // closure at its latest compatible version.
                        ChainDevice targetDevice = InstalledModules.Current.CreateDevice(target.Flc);
                        IReadOnlyList<ModuleDefinition> targetClosure =
                            InstalledModules.Current.Open(target.Flc).Closure(target.LatestCompatible);
                        // Only the pack's first preset is rendered; a pack with no presets is
                        // refused.
                        Preset first = System.Linq.Enumerable.FirstOrDefault(
                            InstalledModules.Current.Open(entry.Flc).Presets(entry.LatestCompatible));
                        if (first is null)
                        {
                            Complete(cmd, ControlResult.Json("{\"error\":\"the installed pack has no presets to render\"}", 400));
                            return;
                        }
                        // The render is captured as a closure so that the slow work runs later on
                        // the background task, while all lookups above have already succeeded.
                        render = () => ModulePublishJob.RenderPresetPreview(
                            targetDevice, first, previewSong, previewTitle, targetClosure);
                    }
                    else
                    {
                        OpenedModule opened = InstalledModules.Current.Open(entry.Flc);
                        ModuleDefinition definition = opened.Definition(entry.LatestCompatible);
                        if (definition is null)
                        {
                            Complete(cmd, ControlResult.Json("{\"error\":\"the installed package has no definition to render\"}", 400));
                            return;
                        }
                        // A definition without a category takes the installed entry's category
                        // before rendering.
                        if (string.IsNullOrWhiteSpace(definition.Category) && !string.IsNullOrWhiteSpace(entry.Category))
                            definition.Category = entry.Category;
                        IReadOnlyList<Preset> bank = opened.Presets(entry.LatestCompatible);
                        int voices = ModuleBundleExport.MaxVoicesFor(definition, previewSong);
                        render = () => ModulePublishJob.RenderPreview(definition, previewSong, voices, previewTitle, bank);
                    }
                }
                catch (Exception ex)
                {
                    Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(ex.Message) + "}", 400));
                    return;
                }
            }
            // The task is not awaited, so the handler returns before the command is answered.
            // Every outcome, including any exception caught below, is reported through Complete
            // from inside the task.
            _ = Task.Run(async () =>
            {
                try
                {
                    // These defaults label the bytes from "file" whatever their actual format; a
                    // render replaces them with the preview's own name and type.
                    string fileName = "preview.ogg";
                    string mime = "audio/ogg";
                    var stats = new System.Text.StringBuilder();
                    byte[] audio;
                    if (render != null)
                    {
                        ModulePreview preview = await Task.Run(render).ConfigureAwait(false);
                        audio = preview.Ogg;
                        // An empty render fails with 500. The reason is "silent" if the preview
                        // says so, else the preview's own error, else a generic message.
                        if (audio == null || audio.Length == 0)
                        {
                            string why = preview.Silent ? "the render came out silent"
                                : string.IsNullOrEmpty(preview.Error) ? "nothing came out of the render" : preview.Error;
                            Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(why) + "}", 500));
                            return;
                        }
                        fileName = preview.FileName;
                        mime = preview.Mime;
                        var inv = CultureInfo.InvariantCulture;
                        // The fragment starts with a comma so it can be appended straight into the
                        // final JSON object. Invariant culture keeps '.' as the decimal point, so
                        // 12.34567 seconds becomes "12.346".
                        stats.Append(",\"seconds\":").Append(preview.Seconds.ToString("0.###", inv))
                            .Append(",\"rawPeak\":").Append(preview.RawPeak.ToString("0.#####", inv))
                            .Append(",\"gain\":").Append(preview.Gain.ToString("0.###", inv))
                            .Append(",\"clipped\":").Append(ClippedFrames(preview).ToString(inv))
                            .Append(",\"shape\":").Append(JsonSerializer.Serialize(preview.Shape));
                    }
                    else audio = await File.ReadAllBytesAsync(previewFile).ConfigureAwait(false);
                    if (previewOut.Length > 0)
                    {
                        // The path is made absolute against the current directory first, so a bare
                        // file name gets its directory too; the directory is created when missing.
                        string dir = Path.GetDirectoryName(Path.GetFullPath(previewOut));
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        await File.WriteAllBytesAsync(previewOut, audio).ConfigureAwait(false);
                    }
                    if (previewUpload)
                    {
                        // For preset packs the store's answer is checked, and a refusal ends the
                        // command with 400 after any file was already written to "out".
                        if (isPack)
                        {
                            SelbevexCentralService.PublishOutcome pr = await previewCentral
                                .UploadPresetPackPreviewAsync(previewFlc, audio, fileName, mime).ConfigureAwait(false);
                            if (!pr.Ok)
                            {
                                Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(
                                    pr.Error ?? "the store refused the preview") + "}", 400));
                                return;
                            }
                        }
                        else await previewCentral.UploadPreviewAsync(previewFlc, audio, fileName, mime).ConfigureAwait(false);
                    }
                    Complete(cmd, ControlResult.Json("{\"ok\":true,\"flc\":" + JsonSerializer.Serialize(previewFlc)
                        + ",\"bytes\":" + audio.Length + ",\"uploaded\":" + (previewUpload ? "true" : "false") + stats + "}", 200));
                }
                catch (Exception ex)
                {
                    Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(ex.Message) + "}", 500));
                }
            });
        }

        /// <summary>
        /// Publishes a preset pack draft on Selbevex Central, first uploading cover art when "art"
        /// names a file. A failed art upload or publish still answers ok:true, with each step's
        /// outcome joined into "did". For example, art refused with "too big" and a successful
        /// publish give "art failed: too big; published". Only exceptions produce a 500.
        /// </summary>
        static void ActionPublishPackDraft(ControlCommand cmd, RalriTorGame game, string name)
        {
            string draftFlc = cmd.Body.TryGetProperty("flc", out JsonElement jf) ? jf.GetString() ?? "" : "";
            string draftArt = cmd.Body.TryGetProperty("art", out JsonElement jp) ? jp.GetString() ?? "" : "";
            if (draftFlc.Length == 0)
            {
                Complete(cmd, ControlResult.Json("{\"error\":\"publish_pack_draft requires flc\"}", 400));
                return;
            }
            SelbevexCentralService central = PackLicensing.Central;
            if (central is null)
            {
                Complete(cmd, ControlResult.Json("{\"error\":\"selbevex central is not configured\"}", 503));
                return;
            }
            _ = Task.Run(async () =>
            {
                var done = new List<string>();
                try
                {
                    if (draftArt.Length > 0)
                    {
                        // The art file is read inside the background task, so a missing file ends
                        // in the 500 handler before publishing is attempted.
                        byte[] bytes = File.ReadAllBytes(draftArt);
                        SelbevexCentralService.PublishOutcome pa = await central.SetPresetPackArtAsync(
                            draftFlc, bytes, Path.GetFileName(draftArt)).ConfigureAwait(false);
                        done.Add(pa.Ok ? "art" : "art failed: " + (pa.Error ?? "no reason given"));
                    }
                    SelbevexCentralService.PublishOutcome pp = await central.PublishPresetPackAsync(draftFlc).ConfigureAwait(false);
                    done.Add(pp.Ok ? "published" : "publish failed: " + (pp.Error ?? "no reason given"));
                    Complete(cmd, ControlResult.Json("{\"ok\":true,\"flc\":" + JsonSerializer.Serialize(draftFlc)
                        + ",\"did\":" + JsonSerializer.Serialize(string.Join("; ", done)) + "}", 200));
                }
                catch (Exception ex)
                {
                    Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(ex.Message) + "}", 500));
                }
            });
        }

        /// <summary>
        /// Builds the named publishable preset bank and a target device, either the installed
        /// module whose code is given as "target" or the bank's own. It checks that every preset is
        /// meant for that device's type, then opens the publish dialog on the root window. The
        /// reply is sent as soon as the dialog is shown and says nothing about what the user does
        /// in it.
        /// </summary>
        static void ActionPublishPresetPack(ControlCommand cmd, RalriTorGame game, string name)
        {
            string bankName = cmd.Body.TryGetProperty("bank", out JsonElement bb) ? bb.GetString() ?? "" : "";
            string packTarget = cmd.Body.TryGetProperty("target", out JsonElement tt) ? tt.GetString() ?? "" : "";
            string packFlc = cmd.Body.TryGetProperty("flc", out JsonElement jf) ? jf.GetString() ?? "" : "";
            // An unknown bank name gets a 404 that lists every known bank name.
            PublishablePresetBanks.Bank bank = PublishablePresetBanks.Named(bankName);
            if (bank is null)
            {
                Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(
                    "no publishable preset bank called \"" + bankName + "\"; known: "
                    + string.Join(", ", System.Linq.Enumerable.Select(PublishablePresetBanks.All, b => b.Name))) + "}", 404));
                return;
            }
            WindowElement window = StaticResources.RootWindow;
            // The dialog needs a window, so this answers 503 until the root window exists.
            if (window is null) { Complete(cmd, ControlResult.Json("{\"error\":\"no window yet\"}", 503)); return; }
            ChainDevice target;
            List<Preset> presets;
            try
            {
                // Only target creation is guarded; its failure, such as an unknown module code,
                // gives 400.
                target = packTarget.Length > 0
                    ? InstalledModules.Current.CreateDevice(packTarget)
                    : bank.BuildTarget();
            }
            catch (Exception ex)
            {
                Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(ex.Message) + "}", 400));
                return;
            }
            presets = bank.BuildPresets();
            var packInfo = PresetPackExport.TargetFor(target, SongRepository.Song);
            // An empty bank has no mismatch and goes on to the dialog with zero presets.
            string mismatch = presets.Find(pr => !string.Equals(pr.TargetTypeId, packInfo.TypeId, StringComparison.Ordinal))?.Name ?? "";
            if (mismatch.Length > 0)
            {
                Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(
                    "\"" + mismatch + "\" is for " + presets[0].TargetTypeId
                    + ", but the target is " + packInfo.TypeId) + "}", 400));
                return;
            }
            // When "flc" is given it is passed to the dialog and echoed back as "versionOf";
            // otherwise null is passed.
            PublishModuleModal.ShowPresetPack(window, packInfo.TypeId, packInfo.Name, presets,
                packInfo.InterfaceHash, null, packFlc.Length > 0 ? packFlc : null);
            Complete(cmd, ControlResult.Json("{\"ok\":true,\"bank\":" + JsonSerializer.Serialize(bank.Name)
                + ",\"presets\":" + presets.Count + ",\"target\":" + JsonSerializer.Serialize(packInfo.Display)
                + ",\"targetTypeId\":" + JsonSerializer.Serialize(packInfo.TypeId)
                + ",\"published\":" + (packInfo.Published ? "true" : "false")
                + ",\"versionOf\":" + JsonSerializer.Serialize(packFlc)
                + ",\"interfaceHash\":" + JsonSerializer.Serialize(packInfo.InterfaceHash) + "}", 200));
        }

        /// <summary>
        /// Applies a preset to a device on a channel, or with "list": true only lists the presets
        /// available for that device. Presets come from the library for the device's resolved type
        /// id. The change is applied through DevicePresets with the song's history.
        /// </summary>
        static void ActionApplyPreset(ControlCommand cmd, RalriTorGame game, string name)
        {
            string Arg(string key) => cmd.Body.ValueKind == JsonValueKind.Object
                && cmd.Body.TryGetProperty(key, out JsonElement e) && e.ValueKind == JsonValueKind.String
                ? (e.GetString() ?? "") : "";
            Song song = SongRepository.Song;
            if (song is null) { Complete(cmd, ControlResult.Json("{\"error\":\"no song is open\"}", 404)); return; }

            string channelRef = Arg("channel");
            string presetDeviceName = Arg("device");
            string presetKey = Arg("preset");
            // Only a JSON true turns on listing; "true" as a string does not.
            bool presetList = cmd.Body.TryGetProperty("list", out JsonElement jl)
                && jl.ValueKind == JsonValueKind.True;

            Channel channel = ParamTargets.FindChannel(song, channelRef);
            if (channel is null)
            {
                Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize("no channel called " + channelRef) + "}", 404));
                return;
            }
            // With no device name the first device in the chain is used; an empty chain gives null
            // and a 404.
            ChainDevice device = presetDeviceName.Length == 0
                ? System.Linq.Enumerable.FirstOrDefault(channel.Chain)
                : System.Linq.Enumerable.FirstOrDefault(channel.Chain, d => string.Equals(d.Name, presetDeviceName, StringComparison.OrdinalIgnoreCase));
            if (device is null)
            {
                Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize("no device " + (presetDeviceName.Length == 0 ? "" : "called " + presetDeviceName + " ") + "on " + channel.Name) + "}", 404));
                return;
            }

            string presetTypeId = PresetMath.ResolveTargetTypeId(device);
            List<Preset> available = PresetLibrary.PresetsFor(presetTypeId);
            if (presetList)
            {
                Complete(cmd, ControlResult.Json(JsonSerializer.Serialize(new
                {
                    ok = true, device = device.Name, count = available.Count,
                    factory = System.Linq.Enumerable.Select(available, p => new { id = p.Id, name = p.Name, category = p.Category }),
                }), 200));
                return;
            }
            // A key that parses as a GUID is matched by id only and never by name; any other key
            // matches a preset name ignoring case.
            Preset preset = Guid.TryParse(presetKey, out Guid presetId)
                ? System.Linq.Enumerable.FirstOrDefault(available, p => p.Id == presetId)
                : System.Linq.Enumerable.FirstOrDefault(available, p => string.Equals(p.Name, presetKey, StringComparison.OrdinalIgnoreCase));
            if (preset is null)
            {
                Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize("no preset " + presetKey + " for " + device.Name + " (" + available.Count + " available; list:true names them)") + "}", 404));
                return;
            }
            DevicePresets.ApplyPreset(channel, device, preset, SongRepository.GetOrCreateHistory(song), () => { });
            Complete(cmd, ControlResult.Json(JsonSerializer.Serialize(new
            {
                ok = true, channel = channel.Name, device = device.Name,
                preset = preset.Name, id = preset.Id, category = preset.Category,
            }), 200));
        }

        /// <summary>
        /// Sets the channel art of one of the user's module definitions from an image file and
        /// saves the definition back to the library. The module is found by name or id, ignoring
        /// case. The image goes through ImageAssetLibrary.Import, and its returned asset id becomes
        /// the definition's ChannelArtAssetId.
        /// </summary>
        static void ActionModuleArt(ControlCommand cmd, RalriTorGame game, string name)
        {
            string artModule = cmd.Body.TryGetProperty("module", out JsonElement jm) ? jm.GetString() ?? "" : "";
            string artPath = cmd.Body.TryGetProperty("path", out JsonElement jp) ? jp.GetString() ?? "" : "";
            if (artModule.Length == 0 || artPath.Length == 0) { Complete(cmd, ControlResult.Json("{\"error\":\"module_art requires module and path\"}", 400)); return; }
            Song artSong = SongRepository.Song;
            List<ModuleDefinition> artModules = ModuleLibrary.AllDefinitions(artSong);
            // The id is compared as text ignoring case, so a GUID written in upper case still
            // matches.
            ModuleDefinition artDef = artModules.Find(d => string.Equals(d.Name, artModule, StringComparison.OrdinalIgnoreCase) || string.Equals(d.Id.ToString(), artModule, StringComparison.OrdinalIgnoreCase));
            if (artDef is null) { Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize("no module of yours named or numbered " + artModule) + "}", 404)); return; }
            byte[] artBytes;
            // Any read failure, such as a missing file, becomes a 400 carrying the exception's
            // message.
            try { artBytes = File.ReadAllBytes(artPath); }
            catch (Exception ex) { Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(ex.Message) + "}", 400)); return; }
            Guid? imported = ImageAssetLibrary.Import(Path.GetFileName(artPath), artBytes);
            // Import returns null for images it will not take, which is reported as 400 before the
            // definition is touched.
            if (imported is not Guid artId) { Complete(cmd, ControlResult.Json("{\"error\":\"could not use that image (too large, or unreadable)\"}", 400)); return; }
            artDef.ChannelArtAssetId = artId;
            // The whole definition list is passed along with the changed definition when saving.
            ModuleLibrary.SaveToLibrary(artDef, artModules, artSong);
            Complete(cmd, ControlResult.Json("{\"ok\":true,\"moduleId\":\"" + artDef.Id + "\",\"asset\":\"" + artId + "\",\"bytes\":" + artBytes.Length + "}", 200));
        }
    }
}
