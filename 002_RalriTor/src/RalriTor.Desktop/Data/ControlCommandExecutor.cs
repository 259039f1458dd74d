/*
 * Answers control commands for publishing modules and content packs, updating shop listings,
 * installing and listening to sealed modules, and reporting what is installed. Each handler reads
 * its arguments from the command's JSON body, acts on shared process-wide state (the active song,
 * the open publish wizard, the installed module and pack stores, the key store, listen sessions,
 * the central connection) and replies by passing a JSON body and an HTTP-style status to Complete.
 * Handlers that talk to the network reply from a ContinueWith on the thread pool, so the reply may
 * come after the handler has returned. publish_preview reads the wizard that publish_module opens,
 * so it is only useful after that command.
 */
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Reaper;
using RalriTor.Elements;

namespace RalriTor.Data;

public static partial class ControlCommandExecutor
{
#region Action

    // publish_module: open the publish wizard for one of your modules, found by name or id,
    // optionally switching its preview source and what it is published as, and answer with
    // what the wizard then holds.
    static void ActionPublishModule(ControlCommand cmd, RalriTorGame game, string name)
    {
        // An absent "module" property or a JSON null yields an empty key instead of an exception;
        // a value that is neither a string nor null makes GetString throw.
        var publishKey = cmd.Body.TryGetProperty("module", out var mv) ? mv.GetString() ?? "" : "";

        var song = SongRepository.Song;

        // The key matches either the name or the id's string form, ignoring case; Find returns the
        // first match in list order, so two definitions sharing a name resolve to the earlier one.
        var found = ModuleLibrary.AllDefinitions(song).Find(
            d => string.Equals(d.Name, publishKey, StringComparison.OrdinalIgnoreCase)
                 || string.Equals(d.Id.ToString(), publishKey, StringComparison.OrdinalIgnoreCase));

        if (found == null)
        {
            // The key is serialized rather than concatenated, so quotes or backslashes in it
            // cannot break the hand-built JSON.
            Complete(cmd, ControlResult.Json("{\"error\":" + System.Text.Json.JsonSerializer.Serialize("no module of yours named or numbered " + publishKey) + "}", 404));

            return;
        }

        // The modal needs the root window to attach to; before the UI exists the command is
        // refused with 503 instead of opening anything.
        var content = GustUI.Resources.StaticResources.RootWindow;

        if (content == null)
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"no window yet\"}", 503));

            return;
        }

        // Opening the wizard has to come first: the Set…ForControl calls and PreviewForControl
        // below all read and change this same open wizard. It stays open even when a later step
        // answers with an error.
        PublishModuleModal.Show(content, found, song, ModuleBundleExport.MaxVoicesFor(found, song));

        var selection = cmd.Body.TryGetProperty("previewFrom", out var sv) ? sv.GetString() ?? "" : "";

        // "selection", in any case, passes true; any other non-empty value passes false; an empty
        // value leaves the wizard's own choice alone. A false return from the setter means the
        // switch was refused, answered with 409.
        if (selection.Length > 0
            && !PublishModuleModal.SetPreviewSourceForControl(string.Equals(selection, "selection", StringComparison.OrdinalIgnoreCase)))
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"no selection this module can preview from: select its channel and a time range\"}", 409));

            return;
        }

        // publishAs follows the preview-from switch above: applied when given, refused
        // with 409 for a module that is not a remix, and left to the wizard's own
        // default when unspecified.
        var publishAs = cmd.Body.TryGetProperty("publishAs", out var pa) ? pa.GetString() ?? "" : "";

        // Any value other than "remix" passes true, for example "remix" passes false and "other"
        // passes true; a false return from the setter is answered with 409.
        if (publishAs.Length > 0
            && !PublishModuleModal.SetPublishAsForControl(!string.Equals(publishAs, "remix", StringComparison.OrdinalIgnoreCase)))
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"this module is not a remix of one of your own modules, so there is nothing to choose\"}", 409));

            return;
        }

        // A null result gives "previewFrom":"default" and "selection":null in the reply.
        var chosen = PublishModuleModal.PreviewForControl();
        var source = chosen.HasValue ? chosen.Value.Selection : null;

        // The version is whatever NextVersionFor reports for the module id at the moment of the
        // call; publishAs and publishingModuleId become JSON null when the wizard reports none.
        Complete(cmd, ControlResult.Json(
            "{\"ok\":true,\"module\":" + System.Text.Json.JsonSerializer.Serialize(found.Name)
            + ",\"moduleId\":\"" + found.Id + "\",\"version\":" + PublishedModuleRegistry.NextVersionFor(found.Id)
            + ",\"previewFrom\":\"" + (chosen.HasValue && chosen.Value.FromSelection ? "selection" : "default") + "\""
            + ",\"publishAs\":" + (PublishModuleModal.PublishAsForControl() is { } pub ? "\"" + pub + "\"" : "null")
            + ",\"publishingModuleId\":" + (PublishModuleModal.PublishingModuleIdForControl() is { } render ? "\"" + render + "\"" : "null")
            + ",\"selection\":" + (source == null ? "null" : System.Text.Json.JsonSerializer.Serialize(SelectionPreview.Describe(source))) + "}", 200));
    }

    // publish_preview: the publish wizard's current preview and everything the wizard
    // shows about it — the shape, the raw peak, the gain, whether it came out silent,
    // how many bytes of OGG it holds, any error — and, with `out`, the same rendering
    // written to disk as a WAV file. `previewFrom` says whether the wizard uses the
    // selection or the default.
    static void ActionPublishPreview(ControlCommand cmd, RalriTorGame game, string name)
    {
        // Null here means no wizard is open, typically because publish_module has not run yet.
        var preview = PublishModuleModal.PreviewForControl();

        if (preview == null)
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"the publish wizard is not open\"}", 409));

            return;
        }

        // An open wizard with no rendered preview is not an error: the reply is 200 with
        // rendered:false and only the preview source.
        var module = preview.Value.Preview;

        if (module == null)
        {
            Complete(cmd, ControlResult.Json("{\"ok\":true,\"rendered\":false,\"previewFrom\":\""
                + (preview.Value.FromSelection ? "selection" : "default") + "\"}", 200));

            return;
        }

        var writePath = cmd.Body.TryGetProperty("out", out var ov) ? ov.GetString() ?? "" : "";

        // The WAV is written only when "out" is given and the left channel holds at least one
        // sample; with an empty rendering no file is written, yet the path is still echoed in the
        // reply.
        if (writePath.Length > 0 && module.Left.Length > 0)
        {
            WavEncoder.WriteFile(writePath, module.Left, module.Right, module.SampleRate);
        }

        // Numbers use the invariant culture, so the decimal separator is always a dot whatever the
        // machine's locale. "0.###" keeps at most three decimals (1.23456 seconds becomes 1.235,
        // 2.5 stays 2.5); rawPeak and gain keep four (0.123456 becomes 0.1235). oggBytes is 0 when
        // there is no OGG data.
        Complete(cmd, ControlResult.Json(
            "{\"ok\":true,\"rendered\":true"
            + ",\"previewFrom\":\"" + (preview.Value.FromSelection ? "selection" : "default") + "\""
            + ",\"shape\":" + System.Text.Json.JsonSerializer.Serialize(module.Shape ?? "")
            + ",\"seconds\":" + module.Seconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
            + ",\"rawPeak\":" + module.RawPeak.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)
            + ",\"gain\":" + module.Gain.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)
            + ",\"silent\":" + (module.Silent ? "true" : "false")
            + ",\"oggBytes\":" + (module.Ogg?.Length ?? 0)
            + ",\"error\":" + (module.Error == null ? "null" : System.Text.Json.JsonSerializer.Serialize(module.Error))
            + (writePath.Length > 0 ? ",\"out\":" + System.Text.Json.JsonSerializer.Serialize(writePath) : "")
            + "}", 200));
    }

    // update_listing: change an existing listing's description, title and art on
    // Selbevex central in place; `art` is a PNG/JPEG already on disk, uploaded before
    // the listing fields are put.
    static void ActionUpdateListing(ControlCommand cmd, RalriTorGame game, string name)
    {
        // The lookup runs over the published registry rather than the module definitions, matching
        // name or module id ignoring case; FirstOrDefault takes the first match.
        var listingKey = cmd.Body.TryGetProperty("module", out var mv) ? mv.GetString() ?? "" : "";

        var published = PublishedModuleRegistry.All().FirstOrDefault(
            p => string.Equals(p.Name, listingKey, StringComparison.OrdinalIgnoreCase)
                 || string.Equals(p.ModuleId.ToString(), listingKey, StringComparison.OrdinalIgnoreCase));

        // An entry without a product code counts as not found, because the art upload below is
        // keyed by that code.
        if (published == null || string.IsNullOrEmpty(published.ProductCode))
        {
            Complete(cmd, ControlResult.Json("{\"error\":" + System.Text.Json.JsonSerializer.Serialize("no published module of yours named or numbered " + listingKey) + "}", 404));

            return;
        }

        var properties = new System.Text.Json.Nodes.JsonObject();

        // Only string values are taken; a number or null for description or title is ignored
        // rather than rejected. The title is sent under the field name "name".
        if (cmd.Body.TryGetProperty("description", out var dv) && dv.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            properties["description"] = dv.GetString();
        }

        if (cmd.Body.TryGetProperty("title", out var tv) && tv.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            properties["name"] = tv.GetString();
        }

        var artPath = cmd.Body.TryGetProperty("art", out var av) ? av.GetString() ?? "" : "";
        byte[]? artBytes = null;

        // The art file is read before any network call, so a bad path fails with 400 without
        // touching the listing.
        if (artPath.Length > 0)
        {
            try
            {
                artBytes = System.IO.File.ReadAllBytes(artPath);
            }
            catch (Exception exception)
            {
                Complete(cmd, ControlResult.Json("{\"error\":" + System.Text.Json.JsonSerializer.Serialize("could not read " + artPath + ": " + exception.Message) + "}", 400));

                return;
            }
        }

        // A request with no usable field and no art is refused with 400 before contacting the
        // server.
        if (properties.Count == 0 && artBytes == null)
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"update_listing needs a description, a title or art\"}", 400));

            return;
        }

        var productCode = published.ProductCode!; // presence was checked above

        // Shared by both routes below: called directly when there is no art, or from the art
        // upload's continuation once that succeeds. With art only and no fields it skips the PUT
        // and answers 200 with fields ["image"].
        void PutListing()
        {
            if (properties.Count == 0)
            {
                Complete(cmd, ControlResult.Json("{\"ok\":true,\"fields\":[\"image\"],\"productCode\":" + System.Text.Json.JsonSerializer.Serialize(productCode) + "}", 200));

                return;
            }

            // The listing PUT is keyed by the module id, while the art upload is keyed by the
            // product code.
            var put = PackLicensing.Central.PutListingAssetAsync("module", published.ModuleId, properties);

            // The continuation runs on the thread pool through TaskScheduler.Default, so Complete
            // may be called after this method has returned and on another thread.
            put.ContinueWith(putTask =>
            {
                if (putTask.IsFaulted)
                {
                    // GetBaseException unwraps the AggregateException so the reply carries the
                    // innermost cause's message.
                    Complete(cmd, ControlResult.Json("{\"error\":" + System.Text.Json.JsonSerializer.Serialize("listing update failed: " + (putTask.Exception?.GetBaseException().Message ?? "unknown")) + "}", 502));

                    return;
                }

                // "fields" echoes the properties exactly as sent, for example {"name":"New
                // title"}; "image":true is added when art was uploaded first.
                Complete(cmd, ControlResult.Json("{\"ok\":true,\"fields\":" + properties.ToJsonString()
                    + ",\"productCode\":" + System.Text.Json.JsonSerializer.Serialize(productCode)
                    + (artBytes != null ? ",\"image\":true" : "") + "}", 200));
            }, TaskScheduler.Default);
        }

        if (artBytes != null)
        {
            Task artUpload;

            // This try catches only a throw raised before a Task exists; a fault inside the task
            // is handled in the continuation below.
            try
            {
                artUpload = PackLicensing.Central.UploadArtAsync(productCode, artBytes, System.IO.Path.GetFileName(artPath));
            }
            catch (Exception exception)
            {
                Complete(cmd, ControlResult.Json("{\"error\":" + System.Text.Json.JsonSerializer.Serialize("art upload failed: " + exception.GetBaseException().Message) + "}", 502));

                return;
            }

            // The listing PUT is chained after a successful art upload, so a failed upload leaves
            // the listing fields unchanged.
            artUpload.ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    Complete(cmd, ControlResult.Json("{\"error\":" + System.Text.Json.JsonSerializer.Serialize("art upload failed: " + (task.Exception?.GetBaseException().Message ?? "unknown")) + "}", 502));

                    return;
                }

                PutListing();
            }, TaskScheduler.Default);

            // Returning here keeps PutListing from running a second time on the no-art route.
            return;
        }

        PutListing();
    }

    // publish_pack: release a content pack already on disk to the shop as a listing.
    // The title falls back to the manifest's name, the description to the manifest's
    // description; price defaults to zero and the changelog to empty.
    static void ActionPublishPack(ControlCommand cmd, RalriTorGame game, string name)
    {
        var path = cmd.Body.TryGetProperty("path", out var pv) ? pv.GetString() ?? "" : "";

        // A missing, null or empty path is refused before any file access.
        if (path.Length == 0)
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"publish_pack requires path\"}", 400));

            return;
        }

        byte[] bundle;

        try
        {
            bundle = System.IO.File.ReadAllBytes(path);
        }
        catch (Exception exception)
        {
            // Every read failure, permission errors included, is answered with 404 and the
            // exception message.
            Complete(cmd, ControlResult.Json("{\"error\":" + System.Text.Json.JsonSerializer.Serialize(exception.Message) + "}", 404));

            return;
        }

        // The bundle is checked as a content pack by reading its manifest without installing it;
        // on failure peekError holds the reason given in the 400.
        var peeked = InstalledContentPacks.PeekManifest(bundle, out var peekError);

        if (peeked == null)
        {
            Complete(cmd, ControlResult.Json("{\"error\":" + System.Text.Json.JsonSerializer.Serialize("not a content pack: " + peekError) + "}", 400));

            return;
        }

        var central = PackLicensing.Central;

        // A null central connection means no signed-in session; it is checked after the file, so
        // file errors are reported first.
        if (central == null)
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"sign in to selbevex central first\"}", 503));

            return;
        }

        // Title falls back to empty when absent or not a string. A description given as a string
        // wins even when empty: "" sends an empty description, not the manifest's. A non-numeric
        // price becomes 0.
        var title = cmd.Body.TryGetProperty("title", out var tv) && tv.ValueKind == System.Text.Json.JsonValueKind.String
            ? tv.GetString() ?? "" : "";
        var description = cmd.Body.TryGetProperty("description", out var dv) && dv.ValueKind == System.Text.Json.JsonValueKind.String
            ? dv.GetString() ?? "" : peeked.Description;
        var price = cmd.Body.TryGetProperty("price", out var prv) && prv.ValueKind == System.Text.Json.JsonValueKind.Number
            ? prv.GetDecimal() : 0m;
        var changelog = cmd.Body.TryGetProperty("changelog", out var cv) && cv.ValueKind == System.Text.Json.JsonValueKind.String
            ? cv.GetString() ?? "" : "";

        // For example, an absent or empty title publishes under peeked.Name.
        var packName = title.Length > 0 ? title : peeked.Name;

        // The upload carries the file's own name, not the chosen title.
        PublishContentPackModal
            .PublishAsync(central, System.IO.Path.GetFileName(path), bundle, packName, description, price, changelog)
            .ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    Complete(cmd, ControlResult.Json(
                        "{\"error\":" + System.Text.Json.JsonSerializer.Serialize(task.Exception?.GetBaseException().Message ?? "failed") + "}",
                        502));

                    return;
                }

                // Reading Result here does not block, because the faulted case has already
                // returned.
                var outcome = task.Result;

                if (!outcome.Ok)
                {
                    // A refusal from the server is answered with 400, carrying the flc when the
                    // outcome has one.
                    Complete(cmd, ControlResult.Json(
                        "{\"error\":" + System.Text.Json.JsonSerializer.Serialize(outcome.Error ?? "refused")
                        + (outcome.Flc != null ? ",\"flc\":" + System.Text.Json.JsonSerializer.Serialize(outcome.Flc) : "")
                        + "}", 400));

                    return;
                }

                // packId and the item count come from the manifest read locally before the upload;
                // the version and any warning come from the server's outcome.
                Complete(cmd, ControlResult.Json(
                    "{\"ok\":true,\"flc\":" + System.Text.Json.JsonSerializer.Serialize(outcome.Flc)
                    + ",\"name\":" + System.Text.Json.JsonSerializer.Serialize(packName)
                    + ",\"packId\":\"" + peeked.Id + "\",\"version\":" + outcome.Version
                    + ",\"items\":" + peeked.Items.Count
                    + (outcome.Warning != null ? ",\"warning\":" + System.Text.Json.JsonSerializer.Serialize(outcome.Warning) : "")
                    + "}", 200));
            }, TaskScheduler.Default);
    }

    /// <summary>
    /// import_pack: reads a content pack zip from disk, installs it into the installed content
    /// packs, shows a brief status message, and answers with the manifest's id, name, item count
    /// and formats.
    /// </summary>
    static void ActionImportPack(ControlCommand cmd, RalriTorGame game, string name)
    {
        var path = cmd.Body.TryGetProperty("path", out var pv) ? pv.GetString() ?? "" : "";

        if (path.Length == 0)
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"import_pack requires path\"}", 400));

            return;
        }

        byte[] bundle;

        try
        {
            bundle = System.IO.File.ReadAllBytes(path);
        }
        catch (Exception exception)
        {
            // A read failure is answered with 404, while a bundle that will not install is
            // answered with 400 below.
            Complete(cmd, ControlResult.Json("{\"error\":" + System.Text.Json.JsonSerializer.Serialize(exception.Message) + "}", 404));

            return;
        }

        InstalledContentPack installed;

        try
        {
            // InstallZip reports a bad bundle by throwing; its message becomes the 400 error.
            installed = InstalledContentPacks.Current.InstallZip(System.IO.Path.GetFileName(path), bundle);
        }
        catch (Exception exception)
        {
            Complete(cmd, ControlResult.Json("{\"error\":" + System.Text.Json.JsonSerializer.Serialize(exception.Message) + "}", 400));

            return;
        }

        StatusBar.ShowTransient($"Installed content pack \"{installed.Manifest.Name}\"");
        Complete(cmd, ControlResult.Json(
            "{\"ok\":true,\"packId\":\"" + installed.Manifest.Id + "\",\"name\":" + System.Text.Json.JsonSerializer.Serialize(installed.Manifest.Name)
            + ",\"items\":" + installed.Manifest.Items.Count + ",\"formats\":" + System.Text.Json.JsonSerializer.Serialize(installed.Manifest.Formats) + "}", 200));
    }

    // module_key: store the account's module keypair —
    // `{"key":<base64>, "keyVersion":1, "signingPublicKey":<base64 SPKI>}`, or either
    // half by itself. Both halves absent: the stored key is cleared.
    static void ActionModuleKey(ControlCommand cmd, RalriTorGame game, string name)
    {
        var key = ReadText(cmd, "key");
        var signingPublicKey = ReadText(cmd, "signingPublicKey");
        // keyVersion defaults to 1 when not given.
        var keyVersion = ReadInt(cmd, "keyVersion", 1);

        // Sending neither half, for example {} or {"keyVersion":2}, clears the stored key rather
        // than failing.
        if (key.Length == 0 && signingPublicKey.Length == 0)
        {
            ModuleKeyStore.Current.Clear();
            CompleteActionOk(cmd, name);

            return;
        }

        try
        {
            // A missing half is passed as an empty array, so one half can be set by itself;
            // malformed base64 throws FormatException, answered with 400.
            ModuleKeyStore.Current.Set(
                key.Length > 0 ? Convert.FromBase64String(key) : Array.Empty<byte>(),
                keyVersion,
                signingPublicKey.Length > 0 ? Convert.FromBase64String(signingPublicKey) : Array.Empty<byte>());
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException)
        {
            Complete(cmd, ControlResult.Json("{\"error\":" + System.Text.Json.JsonSerializer.Serialize("module_key: " + exception.Message) + "}", 400));

            return;
        }

        CompleteActionOk(cmd, name);
    }

    // module_install: install an .ezmod file already on disk.
    static void ActionModuleInstall(ControlCommand cmd, RalriTorGame game, string name)
    {
        var path = ReadText(cmd, "path");

        // The file must exist before its bytes are read; an empty path fails the same check.
        if (path.Length == 0 || !File.Exists(path))
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"module_install requires path (an existing .ezmod file)\"}", 400));

            return;
        }

        // InstallModulePackage returns an error message, or null on success; the file's name is
        // passed along with its bytes.
        var error = SequencerView.InstallModulePackage(Path.GetFileName(path), File.ReadAllBytes(path));

        if (error != null)
        {
            Complete(cmd, ControlResult.Json("{\"error\":" + System.Text.Json.JsonSerializer.Serialize(error) + "}", 400));

            return;
        }

        CompleteActionOk(cmd, name);
    }

    // module_listen: open a sealed .ezmod with a session key and start a listen session
    // for it, applying its grant to the active song.
    static void ActionModuleListen(ControlCommand cmd, RalriTorGame game, string name)
    {
        var path = ReadText(cmd, "path");
        var sessionKey = ReadText(cmd, "sessionKey");

        // The path, the file and the session key are checked before any decoding.
        if (path.Length == 0 || !File.Exists(path) || sessionKey.Length == 0)
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"module_listen requires path (an existing .ezmod) and sessionKey (base64)\"}", 400));

            return;
        }

        var signingPublicKey = ReadText(cmd, "signingPublicKey");
        byte[] signingPublicKeyBytes;

        // An explicit signingPublicKey takes precedence over the one in the stored account key.
        if (signingPublicKey.Length > 0)
        {
            signingPublicKeyBytes = Convert.FromBase64String(signingPublicKey);
        }
        else
        {
            // The stored key is used only when it exists and carries a non-empty signing half;
            // otherwise the command is refused with 400.
            var key = ModuleKeyStore.Current.Get();

            if (key is not null && key.SigningPublicKey.Length > 0)
            {
                signingPublicKeyBytes = key.SigningPublicKey;
            }
            else
            {
                Complete(cmd, ControlResult.Json("{\"error\":\"module_listen needs signingPublicKey (base64 SPKI) when no account key is stored\"}", 400));

                return;
            }
        }

        try
        {
            // The order matters: the package is opened with the decoded session key and signing
            // key, a listen session is registered for it, and only then is its grant applied to
            // the active song. devicesChanged is whatever ApplyListenGrants returns.
            var opened = SealedPackage.Open(File.ReadAllBytes(path), Convert.FromBase64String(sessionKey), signingPublicKeyBytes, SealingCrypto.Platform);
            var listen = ListenSessions.Current.Open(opened);
            var devicesChanged = SongModuleGate.ApplyListenGrants(
                SongRepository.Song, new[] { listen.Flc });

            // "expires" uses the round-trip "o" format, so the timestamp keeps its offset and full
            // precision.
            Complete(cmd, ControlResult.Json(new System.Text.Json.Nodes.JsonObject
            {
                ["flc"] = listen.Flc,
                ["name"] = listen.Entry.Name,
                ["author"] = listen.Entry.AuthorName,
                ["grant"] = listen.Header.Grant.Kind,
                ["expires"] = listen.Expires.ToString("o"),
                ["devicesChanged"] = devicesChanged,
            }.ToJsonString(), 200));
        }
        catch (Exception exception) when (exception is SealedPackageException or FormatException or ArgumentException)
        {
            // Only sealed-package, base64 and argument errors are turned into a 400 here.
            Complete(cmd, ControlResult.Json("{\"error\":" + System.Text.Json.JsonSerializer.Serialize("module_listen: " + exception.Message) + "}", 400));
        }
    }

    /// <summary>
    /// module_listening: a read-only report of the live listen grants, the module devices the
    /// active song references with their gate state, and whether an account key is stored.
    /// </summary>
    static void ActionModuleListening(ControlCommand cmd, RalriTorGame game, string name)
    {
        // live listen grants, and the module devices the active song references
        var grants = new System.Text.Json.Nodes.JsonArray();

        foreach (var code in ListenSessions.Current.Codes)
        {
            // Codes are looked up again and a code whose Find returns null is skipped.
            var live = ListenSessions.Current.Find(code);

            if (live is not null)
            {
                grants.Add(new System.Text.Json.Nodes.JsonObject
                {
                    ["flc"] = live.Flc,
                    ["name"] = live.Entry.Name,
                    ["author"] = live.Entry.AuthorName,
                    ["grant"] = live.Header.Grant.Kind,
                    ["sessionId"] = live.SessionId,
                    ["expires"] = live.Expires.ToString("o"),
                    ["versions"] = live.Entry.Versions.Count,
                    ["installed"] = InstalledModules.Current.IsInstalled(live.Flc),
                });
            }
        }

        var devices = new System.Text.Json.Nodes.JsonArray();
        var song = SongRepository.Song;

        // With no active song the devices array stays empty rather than failing.
        if (song is not null)
        {
            // For each device the reply carries its reference, badges, grant kind and the gate's
            // canUse and canHear; ModuleGate.For is evaluated once for each of the two flags.
            foreach (var device in SongModules.ReferencedDevices(song))
            {
                devices.Add(new System.Text.Json.Nodes.JsonObject
                {
                    ["device"] = device.Name,
                    ["flc"] = device.Ref.ProductCode,
                    ["version"] = device.Ref.Version,
                    ["components"] = device.Components.Count,
                    ["bypassReason"] = device.BypassReason,
                    ["badge"] = SongModuleGate.BadgeFor(device),
                    ["listenBadge"] = SongModuleGate.ListenBadgeFor(device),
                    ["grant"] = ModuleGate.GrantFor(device.Ref).ToString(),
                    ["canUse"] = ModuleGate.For(device).CanUse,
                    ["canHear"] = ModuleGate.For(device).CanHear,
                });
            }
        }

        Complete(cmd, ControlResult.Json(new System.Text.Json.Nodes.JsonObject
        {
            ["hasAccountKey"] = ModuleKeyStore.Current.HasKey,
            ["grants"] = grants,
            ["devices"] = devices,
        }.ToJsonString(), 200));
    }

    static void ActionModuleUninstall(ControlCommand cmd, RalriTorGame game, string name)
    {
        // The flc is passed to Uninstall as given, even when empty; a false result is answered
        // with 400.
        var flc = ReadText(cmd, "flc");

        if (!InstalledModules.Current.Uninstall(flc))
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"no installed module with that flc\"}", 400));

            return;
        }

        CompleteActionOk(cmd, name);
    }

    // preset_packs: the installed preset packs, one line per pack —
    // `PresetPackMath.Describe`'s fields, plus how many presets are seeded for the
    // pack's target and whether the pack is open.
    static void ActionPresetPacks(ControlCommand cmd, RalriTorGame game, string name)
    {
        var packs = new System.Text.Json.Nodes.JsonArray();

        // Each pack's target is resolved against the active song by type id and target name, with
        // null for the second argument, before Describe summarises it.
        foreach (var entry in InstalledModules.Current.PresetPacks())
        {
            var target = PresetPackLibrary.TargetFor(entry.TargetTypeId, null, SongRepository.Song, entry.TargetName);
            var listing = PresetPackMath.Describe(entry, target);

            packs.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["flc"] = listing.Flc,
                ["name"] = listing.Name,
                ["author"] = listing.AuthorName,
                ["target"] = listing.TargetTypeId,
                ["targetName"] = listing.TargetName,
                ["presets"] = listing.PresetCount,
                ["state"] = listing.State,
                ["stale"] = listing.Stale,
                ["madeForVersion"] = listing.MadeForVersion,
                ["warning"] = listing.Warning,
                ["seeded"] = PackageSeeds.Presets.ForGroup(listing.TargetTypeId).Count,
                ["open"] = InstalledModules.Current.IsOpen(listing.Flc),
            });
        }

        Complete(cmd, ControlResult.Json(
            new System.Text.Json.Nodes.JsonObject { ["packs"] = packs }.ToJsonString(), 200));
    }

    // content_packs: every installed content pack, its manifest echoed, and each item's
    // format with the declared byte count and whether it loads, with the error when it
    // does not.
    static void ActionContentPacks(ControlCommand cmd, RalriTorGame game, string name)
    {
        var packs = new System.Text.Json.Nodes.JsonArray();

        // Every item of every pack is actually loaded, so the cost of this command grows with the
        // total size of installed content.
        foreach (var installed in InstalledContentPacks.Current.All)
        {
            var items = new System.Text.Json.Nodes.JsonArray();

            foreach (var item in installed.Manifest.Items)
            {
                byte[]? loaded = null;
                string? error = null;

                // A load failure is recorded for that item only; one broken item does not stop the
                // report.
                try
                {
                    loaded = InstalledContentPacks.Current.LoadItem(installed.Manifest.Id, item.Id);
                }
                catch (Exception exception)
                {
                    error = exception.Message;
                }

                items.Add(new System.Text.Json.Nodes.JsonObject
                {
                    ["id"] = item.Id.ToString(),
                    ["name"] = item.Name,
                    ["format"] = item.Format,
                    ["declaredBytes"] = item.Bytes,
                    ["loads"] = loaded is { Length: > 0 },
                    ["loadedBytes"] = loaded?.Length ?? 0,
                    ["error"] = error,
                });
            }

            packs.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["id"] = installed.Manifest.Id.ToString(),
                ["name"] = installed.Manifest.Name,
                ["author"] = installed.Manifest.Author,
                ["licence"] = installed.Manifest.Licence,
                ["version"] = installed.Manifest.Version,
                ["source"] = installed.Source,
                ["bytes"] = installed.Bytes,
                ["items"] = items,
            });
        }

        // factoryPiano reports BuiltInSoundFonts.IsYdpGrandInstalled beside the packs list.
        Complete(cmd, ControlResult.Json(
            new System.Text.Json.Nodes.JsonObject
            {
                ["packs"] = packs,
                ["factoryPiano"] = BuiltInSoundFonts.IsYdpGrandInstalled,
            }.ToJsonString(), 200));
    }

#endregion
}
