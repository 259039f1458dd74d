/*
 * Runs named control commands against the running studio. Each handler reads its arguments from
 * the command's JSON Body and acts on the open song, the preset library, the installed modules or
 * the game object. It then reports through Complete, passing a JSON body and an HTTP-style status.
 * Failures checked up front are reported as an {"error": ...} body with a 4xx status, and thrown
 * exceptions are mostly caught and reported with 500. Most handlers complete before they return.
 * ActionSave can complete later, from CompleteWhenSavedAsync, and ActionQuit completes before it
 * asks the game to exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selbevex.Core;
using Selbevex.Audio;

namespace RalriTor.Data
{
    public static partial class ControlCommandExecutor
    {
        /// <summary>
        /// Syncs a store module's code-built preset bank into the preset library. Each built preset
        /// is classed as added, changed, count-only or unchanged against the library copy with the
        /// same id, and only the first three are saved. Nothing is saved when dryRun is true.
        /// </summary>
        private static void ActionAuthorPresets(ControlCommand cmd, RalriTorGame game, string name)
        {
            // Gives a preset a text form that ignores count values, so two presets that differ
            // only in those keys compare equal. The preset is deep-cloned first, so stripping keys
            // never alters the library copy or the freshly built one.
            static string Comparable(Preset preset)
            {
                Preset copy = SongSerializer.DeepClone(preset);
                foreach (Dictionary<string, float> values in copy.Values.Values)
                {
                    // The keys are copied with ToList before any are removed, because removing
                    // from a Dictionary while enumerating its Keys throws an
                    // InvalidOperationException.
                    foreach (string key in values.Keys.Where(key =>
                        key == "count" || PortUnits.IsCountParam(key)).ToList())
                    {
                        values.Remove(key);
                    }
                }

                return SongSerializer.SerializePreset(copy);
            }

            // A missing "module" property or a null string becomes an empty key, which is still
            // passed to Find.
            string key = cmd.Body.TryGetProperty("module", out JsonElement moduleEl)
                ? moduleEl.GetString() ?? ""
                : "";
            StoreModuleSources.Source source = StoreModuleSources.Find(key);
            // Reports 404 both when no source matches and when the source has no BuildPresets
            // delegate.
            if (source?.BuildPresets == null)
            {
                Complete(cmd, ControlResult.Json(
                    "{\"error\":" + JsonSerializer.Serialize(
                        "no store module with a code-authored preset bank named or numbered " + key) + "}", 404));
                return;
            }

            List<Preset> presets;
            // An exception thrown by the module's own builder becomes a 500 carrying its message,
            // and nothing is saved.
            try
            {
                presets = source.BuildPresets();
            }
            catch (Exception e)
            {
                Complete(cmd, ControlResult.Json(
                    "{\"error\":" + JsonSerializer.Serialize(e.Message) + "}", 500));
                return;
            }

            // Library presets for the same target type, keyed by id, with duplicate ids
            // overwriting earlier ones. Package-owned presets are left out, so a built preset that
            // shares an id with one is counted as added, and package presets never show up in
            // libraryOnly.
            Dictionary<Guid, Preset> repo = new Dictionary<Guid, Preset>();
            foreach (Preset p in PresetLibrary.PresetsFor(source.TargetTypeId))
            {
                if (!PresetLibrary.IsPackageOwned(p))
                {
                    repo[p.Id] = p;
                }
            }

            List<string> added = new List<string>();
            List<string> changed = new List<string>();
            List<Preset> writes = new List<Preset>();
            int unchanged = 0;
            int countOnly = 0;
            // Example: a built preset whose id is not in repo is added. If the stripped forms
            // differ, it is changed. If only the full forms differ, the difference lies in count
            // keys, so it is count-only. Otherwise it is unchanged.
            foreach (Preset p in presets)
            {
                // A single preset aimed at another target type aborts the whole run with 500. The
                // writes are applied only after this loop, so nothing has been saved at that
                // point.
                if (p.TargetTypeId != source.TargetTypeId)
                {
                    Complete(cmd, ControlResult.Json(
                        "{\"error\":" + JsonSerializer.Serialize(
                            source.Name + "'s preset " + p.Name + " targets " + p.TargetTypeId +
                            ", not " + source.TargetTypeId) + "}", 500));
                    return;
                }

                if (!repo.TryGetValue(p.Id, out Preset existing))
                {
                    added.Add(p.Name);
                    writes.Add(p);
                }
                else if (Comparable(existing) != Comparable(p))
                {
                    changed.Add(p.Name);
                    writes.Add(p);
                }
                else if (SongSerializer.SerializePreset(existing) != SongSerializer.SerializePreset(p))
                {
                    countOnly++;
                    writes.Add(p);
                }
                else
                {
                    unchanged++;
                }
            }

            // Library presets that the builder no longer produces are reported by name in
            // libraryOnly but are left in the library.
            HashSet<Guid> repoIds = new HashSet<Guid>(presets.Select(p => p.Id));
            List<string> libraryOnly =
                repo.Values.Where(p => !repoIds.Contains(p.Id)).Select(p => p.Name).ToList();
            // Only a literal JSON true turns on a dry run; "true" as a string or the number 1 does
            // not.
            bool dryRun = cmd.Body.TryGetProperty("dryRun", out JsonElement dry) &&
                          dry.ValueKind == JsonValueKind.True;
            if (!dryRun)
            {
                foreach (Preset write in writes)
                {
                    PresetLibrary.Save(write);
                }
            }

            // Despite the local variable's name, the "repo" field holds the number of built
            // presets. "saved" is false on a dry run, even though the counts and lists are still
            // filled in.
            Complete(cmd, ControlResult.Json(
                "{\"ok\":true,\"module\":" + JsonSerializer.Serialize(source.Name) +
                ",\"target\":\"" + source.TargetTypeId + "\",\"saved\":" + (dryRun ? "false" : "true") +
                ",\"repo\":" + presets.Count.ToString() +
                ",\"unchanged\":" + unchanged.ToString() +
                ",\"countOnly\":" + countOnly.ToString() +
                ",\"added\":" + JsonSerializer.Serialize(added) +
                ",\"changed\":" + JsonSerializer.Serialize(changed) +
                ",\"libraryOnly\":" + JsonSerializer.Serialize(libraryOnly) + "}", 200));
        }

        /// <summary>
        /// Deletes one library preset by id, after checking that the id parses as a Guid (400),
        /// that the preset exists (404) and that no installed package owns it (409).
        /// </summary>
        private static void ActionDeletePreset(ControlCommand cmd, RalriTorGame game, string name)
        {
            string text = cmd.Body.TryGetProperty("id", out JsonElement idEl)
                ? idEl.GetString() ?? ""
                : "";
            if (!Guid.TryParse(text, out Guid presetId))
            {
                Complete(cmd, ControlResult.Json("{\"error\":\"delete_preset needs a preset id\"}", 400));
                return;
            }

            // Linear search over every library preset. The name and target used in the reply are
            // captured here, before the delete.
            Preset preset = PresetLibrary.AllPresets().FirstOrDefault(p => p.Id == presetId);
            if (preset == null)
            {
                Complete(cmd, ControlResult.Json("{\"error\":\"no preset in the library with that id\"}", 404));
                return;
            }

            if (PresetLibrary.IsPackageOwned(preset))
            {
                Complete(cmd, ControlResult.Json("{\"error\":\"that preset belongs to an installed package\"}", 409));
                return;
            }

            PresetLibrary.Delete(presetId);
            Complete(cmd, ControlResult.Json(
                "{\"ok\":true,\"deleted\":" + JsonSerializer.Serialize(preset.Name) +
                ",\"target\":" + JsonSerializer.Serialize(preset.TargetTypeId) + "}", 200));
        }

        /// <summary>
        /// Writes a module definition from the open song to a bundle file at the given path,
        /// looking the module up by name or by id. Both "module" and "path" must be non-empty.
        /// </summary>
        private static void ActionExportModule(ControlCommand cmd, RalriTorGame game, string name)
        {
            string key = cmd.Body.TryGetProperty("module", out JsonElement moduleEl)
                ? moduleEl.GetString() ?? ""
                : "";
            string path = cmd.Body.TryGetProperty("path", out JsonElement pathEl)
                ? pathEl.GetString() ?? ""
                : "";
            if (key.Length == 0 || path.Length == 0)
            {
                Complete(cmd, ControlResult.Json(
                    "{\"error\":\"export_module requires module and path\"}", 400));
                return;
            }

            Song song = SongRepository.Song;
            // Name and id are both matched case-insensitively, and Find returns the first
            // definition that matches either, or null when none does.
            ModuleDefinition definition = ModuleLibrary.AllDefinitions(song).Find(d =>
                string.Equals(d.Name, key, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(d.Id.ToString(), key, StringComparison.OrdinalIgnoreCase));
            if (definition == null)
            {
                Complete(cmd, ControlResult.Json(
                    "{\"error\":" + JsonSerializer.Serialize("no module of yours named or numbered " + key) +
                    "}", 404));
                return;
            }

            ModuleBundleExport.Result made =
                ModuleBundleExport.Write(definition, song, ModuleBundleExport.MaxVoicesFor(definition, song));
            // Bundle build errors are reported as 400 before the disk is touched, so no file is
            // created for a failed export.
            if (made.Error != null)
            {
                Complete(cmd, ControlResult.Json(
                    "{\"error\":" + JsonSerializer.Serialize(made.Error.Reason) + "}", 400));
                return;
            }

            // File.WriteAllBytes replaces any existing file at the path. I/O exceptions become 500
            // with their message.
            try
            {
                File.WriteAllBytes(path, made.Bytes);
            }
            catch (Exception e)
            {
                Complete(cmd, ControlResult.Json(
                    "{\"error\":" + JsonSerializer.Serialize(e.Message) + "}", 500));
                return;
            }

            // The reply summarises the bundle content: byte size, preset count, whether a layout
            // is present, image and nested counts, and the manifest content hash.
            Complete(cmd, ControlResult.Json(
                "{\"ok\":true,\"path\":" + JsonSerializer.Serialize(path) +
                ",\"bytes\":" + made.Bytes.Length.ToString() +
                ",\"moduleId\":\"" + definition.Id + "\"" +
                ",\"presets\":" + made.Content.Presets.Count.ToString() +
                ",\"layout\":" + (made.Content.Layout != null ? "true" : "false") +
                ",\"images\":" + made.Content.Images.Count.ToString() +
                ",\"nested\":" + made.Content.Nested.Count.ToString() +
                ",\"contentHash\":\"" + made.Content.Manifest.ContentHash + "\"}", 200));
        }

        /// <summary>
        /// Reads a module bundle file from disk and imports it, then shows the import summary in
        /// the status bar and returns it.
        /// </summary>
        private static void ActionImportModule(ControlCommand cmd, RalriTorGame game, string name)
        {
            string path = cmd.Body.TryGetProperty("path", out JsonElement pathEl) ? pathEl.GetString() ?? "" : "";
            if (path.Length == 0)
            {
                Complete(cmd, ControlResult.Json("{\"error\":\"import_module requires path\"}", 400));
                return;
            }

            byte[] bytes;
            try
            {
                // Any read failure, including a permission error, is reported as 404, not only a
                // missing file.
                bytes = File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                Complete(cmd, ControlResult.Json(
                    "{\"error\":" + JsonSerializer.Serialize(e.Message) + "}", 404));
                return;
            }

            // Bytes that fail to parse or are rejected come back as result.Error and are reported
            // as 400.
            ModuleBundleImport.Result result = ModuleBundleImport.Read(bytes);
            if (result.Error != null)
            {
                Complete(cmd, ControlResult.Json(
                    "{\"error\":" + JsonSerializer.Serialize(result.Error.Reason) + "}", 400));
                return;
            }

            StatusBar.ShowTransient(result.Summary);
            Complete(cmd, ControlResult.Json(
                "{\"ok\":true,\"moduleId\":\"" + result.Definition.Id + "\"" +
                ",\"name\":" + JsonSerializer.Serialize(result.Definition.Name) +
                ",\"summary\":" + JsonSerializer.Serialize(result.Summary) + "}", 200));
        }

        /// <summary>
        /// With a non-blank path, checks the file with Accepts and File.Exists and hands its name
        /// and bytes to VitalBankImport. With no path, nothing is imported and the reply only
        /// reports the importer's current state, so this command can also be used to poll.
        /// </summary>
        private static void ActionImportVital(ControlCommand cmd, RalriTorGame game, string name)
        {
            string path = ReadString(cmd, "path");
            if (!string.IsNullOrWhiteSpace(path))
            {
                if (!VitalBankImport.Accepts(path) || !File.Exists(path))
                {
                    Complete(cmd, ControlResult.Json(
                        "{\"error\":\"Choose an existing .vital or .vitalbank file\"}", 400));
                    return;
                }

                VitalBankImport.Import(Path.GetFileName(path), File.ReadAllBytes(path));
            }

            // accepted is true only for a non-blank path, and such a path has already passed both
            // checks. busy, converted and error are read right after Import returns, so they show
            // whatever state VitalBankImport holds at that moment.
            var result = new
            {
                accepted = !string.IsNullOrWhiteSpace(path),
                busy = VitalBankImport.IsBusy,
                converted = VitalBankImport.LastConverted,
                error = VitalBankImport.LastError
            };
            Complete(cmd, ControlResult.Json(
                JsonSerializer.Serialize(result), 200));
        }

        /// <summary>
        /// Lists catalog primitives with their port descriptions. When "type" is given, only
        /// entries whose key equals it case-insensitively are kept, so an unknown type gives an
        /// empty list with count 0.
        /// </summary>
        private static void ActionPrimitives(ControlCommand cmd, RalriTorGame game, string name)
        {
            string filter = (ReadText(cmd, "type") ?? "").Trim();
            JsonArray list = new JsonArray();
            foreach ((string category, string primitiveKey, string primitiveName) in ModuleRegistry.Catalog)
            {
                if (filter.Length > 0 && !string.Equals(primitiveKey, filter, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Find can return null. That entry is still listed, with described set to false
                // and empty ports and primaryPorts.
                ModuleDescriptor d = ModuleRegistry.Find(primitiveKey);
                JsonArray ports = new JsonArray();
                foreach (PortDescriptor p in d?.Ports ?? Array.Empty<PortDescriptor>())
                {
                    JsonObject port = new JsonObject
                    {
                        ["id"] = p.Id,
                        ["name"] = p.Name,
                        ["direction"] = p.Direction.ToString(),
                        ["rate"] = p.Rate.ToString(),
                        ["kind"] = p.Kind.ToString(),
                        ["default"] = p.Default,
                        ["min"] = p.Min,
                        ["max"] = p.Max
                    };
                    // The choices and formats arrays are added only when non-empty, so a client
                    // must treat a missing array as none.
                    if (p.Choices != null && p.Choices.Length > 0)
                    {
                        JsonArray choices = new JsonArray();
                        foreach (string c in p.Choices)
                        {
                            choices.Add(c);
                        }

                        port["choices"] = choices;
                    }

                    if (p.Formats != null && p.Formats.Length > 0)
                    {
                        JsonArray formats = new JsonArray();
                        foreach (string format in p.Formats)
                        {
                            formats.Add(format);
                        }

                        port["formats"] = formats;
                    }

                    ports.Add(port);
                }

                JsonArray primary = new JsonArray();
                foreach (string id in d?.PrimaryPorts ?? Array.Empty<string>())
                {
                    primary.Add(id);
                }

                list.Add(new JsonObject
                {
                    ["typeId"] = primitiveKey,
                    ["name"] = primitiveName,
                    ["category"] = category,
                    ["described"] = d != null,
                    ["primaryPorts"] = primary,
                    ["ports"] = ports
                });
            }

            // formatVersion is a fixed value written with every listing.
            Complete(cmd, ControlResult.Json(
                new JsonObject
                {
                    ["formatVersion"] = 40,
                    ["count"] = list.Count,
                    ["primitives"] = list
                }.ToJsonString(), 200));
        }

        /// <summary>
        /// Writes one face entry per distinct pair of channel and pattern used by the open song's
        /// clips into dir/faces.json. Each entry carries cached waveform peaks when they are
        /// available and, if pcm is set, raw body and tail audio files.
        /// </summary>
        private static void ActionDumpFaces(ControlCommand cmd, RalriTorGame game, string name)
        {
            string dir = ReadText(cmd, "dir");
            bool pcm = ReadBool(cmd, "pcm", false);
            Song song = SongRepository.Song;
            // This error is returned with status 200, unlike the other handlers' errors.
            if (song == null || string.IsNullOrEmpty(dir))
            {
                Complete(cmd, ControlResult.Json("{\"error\":\"needs an open song and a dir\"}", 200));
                return;
            }

            // CreateDirectory does nothing if the directory already exists, so repeated dumps
            // overwrite files in place.
            Directory.CreateDirectory(dir);
            JsonArray faces = new JsonArray();
            HashSet<string> seen = new HashSet<string>();
            for (int ci = 0; ci < song.Channels.Count; ci++)
            {
                Channel channel = song.Channels[ci];
                foreach (LoopClip clip in channel.Clips)
                {
                    if (!clip.PatternId.HasValue)
                    {
                        continue;
                    }

                    Guid patternId = clip.PatternId.Value;
                    // pi is -1 when the clip points at a pattern the song no longer has. Such
                    // clips are skipped.
                    int pi = song.Patterns.FindIndex(p => p.Id == patternId);
                    string key = ci + "_" + pi;
                    // The key pairs the channel index with the pattern index. Example: channel 0
                    // playing pattern 2 in three clips yields a single face, "0_2".
                    if (pi < 0 || !seen.Add(key))
                    {
                        continue;
                    }

                    JsonObject face = new JsonObject
                    {
                        ["key"] = key,
                        ["channel"] = channel.Name,
                        ["pattern"] = song.Patterns[pi].Name
                    };
                    // Peaks are looked up under the pattern id with index 0, and the field is left
                    // out when the cache has no entry.
                    if (SongRepository.PeaksCache.TryGet(new WaveformSourceId(patternId, 0), out WaveformPeaks peaks))
                    {
                        JsonArray values = new JsonArray();
                        foreach (float v in peaks.MinMax)
                        {
                            values.Add(v);
                        }

                        face["peaks"] = values;
                    }

                    // Writes interleaved 16-bit stereo, four bytes per frame in the machine's byte
                    // order. Frame 1 puts left at bytes 4–5 and right at bytes 6–7. right must
                    // hold at least left.Length samples.
                    void WriteStereo(string path, short[] left, short[] right)
                    {
                        byte[] raw = new byte[left.Length * 4];
                        for (int f = 0; f < left.Length; f++)
                        {
                            BitConverter.TryWriteBytes(raw.AsSpan(f * 4), left[f]);
                            BitConverter.TryWriteBytes(raw.AsSpan(f * 4 + 2), right[f]);
                        }

                        File.WriteAllBytes(path, raw);
                    }

                    // Body and tail PCM are written independently, and each frame count is
                    // recorded only when its file was written.
                    NaiveSongRenderer r = SongRepository.Renderer;
                    if (pcm && r != null)
                    {
                        if (r.TryGetPatternBodyPcm(patternId, out short[] bl, out short[] br))
                        {
                            WriteStereo(Path.Combine(dir, "body_" + key + ".pcm"), bl, br);
                            face["bodyFrames"] = bl.Length;
                        }

                        if (r.TryGetPatternTailPcm(patternId, out short[] tl, out short[] tr))
                        {
                            WriteStereo(Path.Combine(dir, "tail_" + key + ".pcm"), tl, tr);
                            face["tailFrames"] = tl.Length;
                        }
                    }

                    faces.Add(face);
                }
            }

            // faces.json is written only after every channel has been walked. song.ezproj is added
            // only when "song" is true.
            File.WriteAllText(Path.Combine(dir, "faces.json"), faces.ToJsonString());
            if (ReadBool(cmd, "song", false))
            {
                File.WriteAllText(Path.Combine(dir, "song.ezproj"), SongSerializer.Serialize(song));
            }

            Complete(cmd, ControlResult.Json(
                new JsonObject { ["ok"] = true, ["faces"] = faces.Count }.ToJsonString(), 200));
        }

        /// <summary>
        /// Lists the presets of one version of an installed module package, chosen by its code. It
        /// uses the requested version or, by default, the entry's latest compatible one.
        /// </summary>
        private static void ActionModulePresets(ControlCommand cmd, RalriTorGame game, string name)
        {
            string flc = cmd.Body.TryGetProperty("flc", out JsonElement flcEl) ? flcEl.GetString() ?? "" : "";
            InstalledModuleEntry entry = null;
            // The loop does not break, so if several entries share the code case-insensitively,
            // the last one wins. A null Current gives no entries and a 404.
            foreach (InstalledModuleEntry e in InstalledModules.Current?.Entries ?? Array.Empty<InstalledModuleEntry>())
            {
                if (string.Equals(e.Flc, flc, StringComparison.OrdinalIgnoreCase))
                {
                    entry = e;
                }
            }

            if (entry == null)
            {
                Complete(cmd, ControlResult.Json(
                    "{\"error\":" + JsonSerializer.Serialize("no installed module with the code " + flc) +
                    "}", 404));
                return;
            }

            // Opening the package and reading its presets can throw. Any exception in this block
            // becomes a 500 with its message.
            try
            {
                OpenedModule opened = InstalledModules.Current.Open(entry.Flc);
                int version = ControlArgs.TryReadInt(cmd.Body, "version", out int v)
                    ? v
                    : entry.LatestCompatible;
                SealedBundleVersion sealedVersion = opened.Bundle.FindVersion(version);
                // An unknown version gives 404 together with the list of version numbers the
                // bundle does have.
                if (sealedVersion == null)
                {
                    List<int> available = new List<int>();
                    foreach (SealedBundleVersion ver in opened.Bundle.Versions)
                    {
                        available.Add(ver.N);
                    }

                    Complete(cmd, ControlResult.Json(
                        "{\"error\":\"the package has no version " + version.ToString() + "\",\"versions\":" +
                        JsonSerializer.Serialize(available) + "}", 404));
                    return;
                }

                // With full as a literal true, each preset's serialized JSON is included.
                // Otherwise json is written as null.
                bool full = cmd.Body.TryGetProperty("full", out JsonElement fullEl) &&
                            fullEl.ValueKind == JsonValueKind.True;
                JsonArray presets = new JsonArray();
                foreach (Preset preset in sealedVersion.Presets)
                {
                    presets.Add(new JsonObject
                    {
                        ["id"] = preset.Id.ToString(),
                        ["name"] = preset.Name,
                        ["category"] = preset.Category,
                        ["json"] = full ? SongSerializer.SerializePreset(preset) : null
                    });
                }

                Complete(cmd, ControlResult.Json(
                    "{\"ok\":true,\"flc\":\"" + entry.Flc + "\",\"version\":" + sealedVersion.N.ToString() +
                    ",\"count\":" + presets.Count.ToString() +
                    ",\"presets\":" + presets.ToJsonString() + "}", 200));
            }
            catch (Exception e)
            {
                Complete(cmd, ControlResult.Json(
                    "{\"error\":" + JsonSerializer.Serialize(e.Message) + "}", 500));
            }
        }

        private static void ActionNew(ControlCommand cmd, RalriTorGame game, string name)
        {
            game.MenuNewProject();
            CompleteActionOk(cmd, name);
        }

        /// <summary>
        /// MenuSaveProject can return null, and the command is then completed at once. Otherwise
        /// completion waits on the save task, which is started here and not awaited.
        /// </summary>
        private static void ActionSave(ControlCommand cmd, RalriTorGame game, string name)
        {
            Task<bool> save = game.MenuSaveProject(false);
            if (save == null)
            {
                CompleteActionOk(cmd, name);
                return;
            }

            _ = CompleteWhenSavedAsync(cmd, save);
        }

        /// <summary>
        /// ConfigureAwait(true) resumes on the captured context, so Complete runs there. A faulted
        /// save reports saved as false, while ok stays true.
        /// </summary>
        private static async Task CompleteWhenSavedAsync(ControlCommand cmd, Task<bool> save)
        {
            bool saved;
            try
            {
                saved = await save.ConfigureAwait(true);
            }
            catch (Exception)
            {
                saved = false;
            }

            Complete(cmd, ControlResult.Json(
                "{\"ok\":true,\"saved\":" + (saved ? "true" : "false") + "}", 200));
        }

        /// <summary>
        /// The task returned for Save As is ignored, so the command completes before the save
        /// finishes.
        /// </summary>
        private static void ActionSaveAs(ControlCommand cmd, RalriTorGame game, string name)
        {
            game.MenuSaveProject(true);
            CompleteActionOk(cmd, name);
        }

        /// <summary>
        /// The second Collect reclaims objects that could be freed only once their finalizers had
        /// run.
        /// </summary>
        private static void ActionGc(ControlCommand cmd, RalriTorGame game, string name)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            CompleteActionOk(cmd, name);
        }

        private static void ActionUndo(ControlCommand cmd, RalriTorGame game, string name)
        {
            game.MenuUndo();
            CompleteActionOk(cmd, name);
        }

        private static void ActionRedo(ControlCommand cmd, RalriTorGame game, string name)
        {
            game.MenuRedo();
            CompleteActionOk(cmd, name);
        }

        private static void ActionOpenDemo(ControlCommand cmd, RalriTorGame game, string name)
        {
            string demo = cmd.Body.TryGetProperty("demo", out JsonElement demoEl) ? demoEl.GetString() ?? "" : "";
            if (demo.Length == 0)
            {
                Complete(cmd, ControlResult.Json("{\"error\":\"open_demo requires demo\"}", 400));
                return;
            }

            game.MenuOpenDemo(demo);
            CompleteActionOk(cmd, name);
        }

        private static void ActionFullscreen(ControlCommand cmd, RalriTorGame game, string name)
        {
            // A missing "on" means true. A present but non-boolean value makes GetBoolean throw an
            // InvalidOperationException.
            bool on = !cmd.Body.TryGetProperty("on", out JsonElement onEl) || onEl.GetBoolean();
            game.SetFullScreen(on);
            CompleteActionOk(cmd, name);
        }

        private static void ActionQuit(ControlCommand cmd, RalriTorGame game, string name)
        {
            // Completes before RequestExit, so the reply is sent before shutdown begins.
            Complete(cmd, ControlResult.Json("{\"ok\":true,\"quitting\":true}", 200));
            game.RequestExit();
        }

        private static void ActionOpenProject(ControlCommand cmd, RalriTorGame game, string name)
        {
            string path = ReadText(cmd, "path");
            if (path.Length == 0 || !File.Exists(path))
            {
                Complete(cmd, ControlResult.Json(
                    "{\"error\":\"open_project requires path (an existing project file)\"}", 400));
                return;
            }

            // The file name, the bytes and the full path are passed to OpenSongBytes. The reply is
            // sent without checking whether the song opened.
            game.OpenSongBytes(Path.GetFileName(path), File.ReadAllBytes(path), path, null);
            Complete(cmd, ControlResult.Json(
                "{\"ok\":true,\"path\":" + JsonSerializer.Serialize(path) + "}", 200));
        }

        private static void ActionOpenDeeplink(ControlCommand cmd, RalriTorGame game, string name)
        {
            string spec = cmd.Body.TryGetProperty("spec", out JsonElement specEl) ? specEl.GetString() ?? "" : "";
            if (spec.Length == 0)
            {
                Complete(cmd, ControlResult.Json("{\"error\":\"open_deeplink requires spec\"}", 400));
                return;
            }

            // The link is opened asynchronously and the task is handed to Observe with a label.
            // The command reports ok without waiting for the song to open.
            game.Observe(game.OpenDeepLinkAsync(spec), "open the linked song");
            CompleteActionOk(cmd, name);
        }
    }
}
