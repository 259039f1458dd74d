using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using RalriTor.Data;
using RalriTor.Editors;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Resources;
using GustUI.Templated;
using GustUI.TraitValues;
using GustUI.Traits;
using static GustUI.UIFont;
using Selbevex.Core;
using GustUI.Models;
using Xna = Microsoft.Xna.Framework;
using Selbevex.Audio;
using Microsoft.Xna.Framework.Input;

namespace RalriTor
{
    /// <summary>
    /// The song sequencer: the top button bar, the settings + tempo rail on the left, and the timeline
    /// on the right, all filling the area under <see cref="TopPanel"/> when a song is open.
    ///
    /// The timeline is a channel gutter (name + mute/solo) over a fixed ruler/marker header above a
    /// single vertically scrolling viewport of channel rows, each showing its pattern blocks, plus a
    /// fullscreen pattern-and-instrument explorer that takes over from the top panel to its left.
    /// </summary>
    public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
    {
        private static async Task PublishLoopPackAsync(
            LoopPackContents pack, byte[] ezlp, decimal price)
        {
            var central = PackLicensing.Central;
            if (central == null)
            {
                StatusBar.ShowTransient(
                    "Sign in to selbevex central first (Preferences ▸ Services)");
                return;
            }
            byte[] toc = null;
            byte[] checksum = null;
            if (pack.Manifest.BuildsTwin)
            {
                StatusBar.ShowTransient("Rendering the selbevex 3 pack…");
                try
                {
                    // ConfigureAwait(true) resumes on the captured context, so the status bar
                    // calls and the upload run where the publish started. Only the build runs on
                    // the pool.
                    var twin = await System.Threading.Tasks.Task.Run(
                        () => Selbevex.Legacy.Packs.LegacyTwinBuild.BuildFrom(
                            pack.Manifest, pack.PackSong,
                            rehydrate: Data.SongRehydration.Rehydrate))
                        .ConfigureAwait(true);
                    foreach (var problem in twin.Problems)
                        Console.WriteLine(
                            $"[looppack] twin: {problem.Where} — {problem.Message}");
                    if (twin.Ok)
                    {
                        // toc and checksum are set together, and both stay null when there is no
                        // twin, which the log line below reports as studio only.
                        toc = twin.Toc;
                        // The checksum travels as the UTF-8 bytes of the twin's checksum string.
                        checksum = System.Text.Encoding.UTF8.GetBytes(twin.Checksum);
                    }
                    else
                    {
                        StatusBar.ShowTransient(
                            "No selbevex 3 pack this time — publishing the studio pack alone");
                    }
                }
                catch (Exception ex)
                {
                    StatusBar.ShowTransient(
                        "Could not render the selbevex 3 pack: " + ex.Message);
                    // A render that throws stops the whole publish, whereas a twin that merely is
                    // not Ok still lets the studio pack publish alone.
                    return;
                }
            }
            Console.WriteLine(
                $"[looppack] uploading {ezlp.Length} bytes"
                + (toc != null ? $" with a {toc.Length} byte twin" : " (studio only)"));
            // 1.048576e6 is 1024 × 1024, so 3,145,728 bytes shows as "3.0 MB".
            StatusBar.ShowTransient(
                $"Uploading {ezlp.Length / 1.048576e6:0.0} MB…");
            Selbevex.Services.Providers.SelbevexCentral.LoopPackOutcome outcome;
            try
            {
                outcome = await central.UploadLoopPackAsync(
                    ezlp, pack.Manifest.Name + ".ezlp", price,
                    toc, checksum, pack.Manifest.Name, pack.Manifest.Description)
                    .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                StatusBar.ShowTransient("Could not publish: " + ex.Message);
                return;
            }
            Console.WriteLine(
                $"[looppack] publish: ok={outcome.Ok} flc={outcome.Flc ?? "-"} "
                + $"dual={outcome.Dual}"
                + (outcome.Error != null ? $" error={outcome.Error}" : ""));
            // A missing Flc reads as "a new product", and a missing error falls back to a generic
            // refusal.
            StatusBar.ShowTransient(outcome.Ok
                ? $"Published \"{pack.Manifest.Name}\" as {outcome.Flc ?? "a new product"}"
                    + (outcome.Dual
                        ? " — studio and selbevex 3"
                        : " — studio only")
                : "Could not publish: " + (outcome.Error ?? "the store refused it"));
        }

        // A studio pack carries its notation twin inside the .ezlp, but a publisher with no
        // selbevex 3 service is still handed that container — they want the Loop Creator file,
        // and unzipping for it is not something to ask of them. So the export writes the twin
        // out beside the .ezlp it was exported with, named the way central finds it.
        private static async Task ExportLegacyTwin(LoopPackContents pack, string ezlpPath)
        {
            StatusBar.ShowTransient("Rendering the selbevex 3 pack…");
            Selbevex.Legacy.Packs.LegacyTwinResult twin;
            try
            {
                twin = await System.Threading.Tasks.Task.Run(
                    () => Selbevex.Legacy.Packs.LegacyTwinBuild.BuildFrom(
                        pack.Manifest, pack.PackSong,
                        rehydrate: Data.SongRehydration.Rehydrate))
                    .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                StatusBar.ShowTransient(
                    "Could not render the selbevex 3 pack: " + ex.Message);
                return;
            }
            foreach (var problem in twin.Problems)
                Console.WriteLine(
                    $"[looppack] twin: {problem.Where} — {problem.Message}");
            if (!twin.Ok)
            {
                // Only the first problem reaches the status bar, and every one was logged above.
                StatusBar.ShowTransient(twin.Problems.Count > 0
                    ? "No selbevex 3 pack: " + twin.Problems[0].Message
                    : "No selbevex 3 pack.");
                return;
            }
            // GetDirectoryName gives null for a root path. In that case "" makes Path.Combine
            // yield the bare file name, relative to the working directory.
            var outDir = Path.GetDirectoryName(ezlpPath) ?? "";
            try
            {
                File.WriteAllBytes(Path.Combine(outDir, twin.FileName), twin.Toc);
                // The two files are written one after the other, so a failure here leaves the
                // first file already on disk.
                File.WriteAllBytes(Path.Combine(outDir, twin.ChecksumFileName),
                    System.Text.Encoding.UTF8.GetBytes(twin.Checksum));
            }
            catch (Exception ex)
            {
                StatusBar.ShowTransient(
                    "Could not write the selbevex 3 pack: " + ex.Message);
                return;
            }
            // Problems on a twin that still built count as skipped loops.
            var skipped = twin.Problems.Count;
            StatusBar.ShowTransient(
                $"Wrote {twin.FileName} ({twin.Paths.Count} loop"
                + (twin.Paths.Count == 1 ? "" : "s")
                + (skipped > 0
                    ? $", {skipped} skipped"
                    : "") + ")");
        }

        internal static void ImportLoopPack(string fileName, byte[] bytes)
        {
            try
            {
                var entry = InstalledLoopPacks.Current.Install(
                    fileName, bytes, replaceExisting: null);
                StatusBar.ShowTransient(
                    $"Installed \"{entry.Name}\" — {entry.LoopCount} "
                    + $"loop{(entry.LoopCount == 1 ? "" : "s")}");
            }
            catch (Exception ex)
            {
                StatusBar.ShowTransient($"Could not install \"{fileName}\": {ex.Message}");
            }
        }

        // Content packs and module bundles both ride the generic file picker, so the
        // pending picks are told apart by arming before Open rather than by passing
        // state through the picker itself.
        private void BeginContentPackPick()
        {
            // The three pending flags are kept exclusive so the picked file reaches exactly one
            // handler.
            contentPackPickPending = true;
            contentPackPublishPending = moduleBundlePickPending = false;
            FilePicker.Open(".zip");
            StatusBar.ShowTransient("Pick a .zip content pack");
        }

        private void BeginContentPackPublishPick()
        {
            contentPackPublishPending = true;
            contentPackPickPending = moduleBundlePickPending = false;
            FilePicker.Open(".zip");
            StatusBar.ShowTransient("Pick the .zip content pack to publish");
        }

        /// <summary>
        /// Failures stay on screen as a kept problem toast rather than a transient message.
        /// </summary>
        private void ImportContentPack(string fileName, byte[] bytes)
        {
            try
            {
                var entry = InstalledContentPacks.Current.InstallZip(
                    fileName, bytes, source: null);
                StatusBar.ShowTransient(
                    $"Installed content pack \"{entry.Manifest.Name}\" "
                    + $"({entry.Manifest.Items.Count}"
                    + (entry.Manifest.Items.Count == 1 ? " item, " : " items, ")
                    + $"{string.Join("/", entry.Manifest.Formats)})"
                    + " — add a Pack item component to a module to use one");
            }
            catch (Exception ex)
            {
                Toasts.Keep($"Could not import \"{fileName}\": {ex.Message}",
                    ToastKind.Problem);
            }
        }

        private void BeginModuleBundlePick()
        {
            moduleBundlePickPending = true;
            contentPackPickPending = contentPackPublishPending = false;
            FilePicker.Open(".ezmodsrc");
            StatusBar.ShowTransient("Pick a .ezmodsrc module bundle");
        }

        private void ImportModuleBundle(string fileName, byte[] bytes)
        {
            var result = ModuleBundleImport.Read(bytes);
            // Failures arrive in result.Error, and the summary shows only when there is none.
            if (result.Error != null)
            {
                Toasts.Keep($"Could not import \"{fileName}\": {result.Error.Reason}",
                    ToastKind.Problem);
                return;
            }
            StatusBar.ShowTransient(result.Summary);
        }

        // The app's one box-art path (box art is a song fact, so a song-authoring
        // affordance rather than a shared studio component): arm the file picker for
        // an image, then hand the bytes to the page waiting to embed them.
        internal static void PickPresetPackArt(Action<byte[]> onPicked)
        {
            // Only one art pick waits at a time, so a second call replaces the earlier callback.
            presetPackArtPick = onPicked;
            FilePicker.Open(".png");
            StatusBar.ShowTransient("Pick a PNG or JPG for the pack's box art");
        }

        private static bool IsImageName(string name)
        {
            // A null name is not an image, and the extension test ignores case.
            return name != null
                && (name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase));
        }

        // The one install path with live UI beneath it: a declared-invalid package is
        // refused before anything lands, and the added entry carries everything the picker
        // row shows — so the new package appears in the open picker without a restart.
        internal static string InstallModulePackage(string fileName, byte[] bytes)
        {
            try
            {
                // This returns null on success and the refusal's message otherwise. Exceptions
                // that are not refusals reach the caller.
                ReportInstalled(InstalledModules.Current.Install(bytes));
                return null;
            }
            catch (Exception ex) when (IsInstallRefusal(ex))
            {
                Toasts.Keep($"Could not install \"{fileName}\": {ex.Message}",
                    ToastKind.Problem);
                return ex.Message;
            }
        }

        private static async Task InstallDroppedPackageAsync(string fileName, byte[] bytes)
        {
            try
            {
                ReportInstalled(await InstalledModules.Current.InstallAsync(bytes)
                    .ConfigureAwait(true));
            }
            catch (Exception ex) when (IsInstallRefusal(ex))
            {
                Toasts.Keep($"Could not install \"{fileName}\": {ex.Message}",
                    ToastKind.Problem);
            }
        }

        // A signed install list names its refusals rather than burying them as a crash:
        // a sealed package is not this person's to install, a checksum that no longer
        // agrees is a damaged download, and a version this studio cannot run says so.
        private static bool IsInstallRefusal(Exception ex)
        {
            // Any InvalidOperationException from an install is treated as a refusal and shown, not
            // rethrown.
            return ex is SealedPackageException
                or InvalidOperationException
                or InvalidDataException;
        }

        private static void ReportInstalled(InstalledModuleEntry entry)
        {
            StatusBar.ShowTransient(
                $"Installed {entry.Name} v{entry.LatestCompatible} by "
                + $"{entry.AuthorName} — find it under Add > Installed");
        }

        private void ImportSoundFont(string fileName, byte[] bytes)
        {
            // This does nothing without an open song and edit history.
            if (editHistory == null || model.Song == null) return;
            SoundFontFile parsed;
            try { parsed = SoundFontFile.Parse(bytes); }
            catch (Exception ex)
            {
                Toasts.Keep($"Could not import \"{fileName}\": {ex.Message}",
                    ToastKind.Problem);
                return;
            }
            if (parsed.Presets.Count == 0)
            {
                Toasts.Keep($"Could not import \"{fileName}\": the font has no presets",
                    ToastKind.Problem);
                return;
            }
            // A blank embedded name falls back to the file name without its extension.
            var name = string.IsNullOrWhiteSpace(parsed.Name)
                ? Path.GetFileNameWithoutExtension(fileName)
                : parsed.Name;
            // One undo step adds the font and a player wired to it: undoing removes
            // the channel first (references first), so no reference ever dangles.
            var entry = new SoundFontEntry { Name = name, Attribution = parsed.Info, Data = bytes };
            editHistory.Do(new AddSoundFontEntryEdit(entry));
            // The player is added after the font, so the id it is created with already names an
            // entry in the song.
            editHistory.Do(new AddChannelEdit(
                ModuleRegistry.CreateSoundFontChannel(name, entry.Id)));
            // The step is closed here so a following edit does not join the import's undo step.
            editHistory.BreakCoalescing();
            StatusBar.ShowTransient(
                $"Imported SoundFont \"{name}\" ({bytes.Length / 1.048576e6:0.0} MB, "
                + $"{parsed.Presets.Count} preset{(parsed.Presets.Count == 1 ? "" : "s")}) "
                + "— added a SoundFont Player channel using it");
        }
        private void ImportMidiFile(string fileName, byte[] bytes)
        {
            if (editHistory == null || model.Song == null) return;
            MidiFile file;
            try
            {
                file = MidiFile.Parse(bytes);
            }
            catch (Exception ex)
            {
                Toasts.Keep($"Could not import \"{fileName}\": {ex.Message}", ToastKind.Problem);
                return;
            }
            var parts = MidiPatternImport.Parts(file);
            if (parts.Count == 0)
            {
                StatusBar.ShowTransient($"\"{fileName}\" has no notes to import");
                return;
            }
            // A single part is committed straight away with no split, without asking.
            if (parts.Count <= 1)
            {
                CommitMidiImport(file, fileName, MidiSplit.None);
                return;
            }
            // The flag stays set while the modal is open and clears on either answer. A null split
            // is a cancel and imports nothing.
            midiImportPending = true;
            // The callback holds file and fileName, so the commit can run after the song has
            // changed. That is why CommitMidiImport checks the song again.
            MidiImportModal.Show(window, fileName,
                parts.ConvertAll(p => p.Name),
                MidiImportDestination(), split =>
                {
                    midiImportPending = false;
                    if (split.HasValue) CommitMidiImport(file, fileName, split.Value);
                });
        }

        private string MidiImportDestination()
        {
            var selected = ExplorerSelectedChannel();
            if (selected == null || selected.IsMaster)
            {
                return "a new synth channel";
            }
            // This text follows the choice CommitMidiImport makes: master or no selection means a
            // new channel; otherwise the explorer's open folder is used, and failing that the
            // channel's first folder.
            var folder = patternExplorer?.OpenFolderFor(selected)
                ?? (selected.PatternFolders.Count > 0 ? selected.PatternFolders[0] : null);
            return $"\"{selected.Name}" + (folder != null ? $" / {folder.Name}" : "") + "\"";
        }

        private void CommitMidiImport(MidiFile file, string fileName, MidiSplit split)
        {
            if (editHistory == null || model.Song == null) return;
            // "one clip" is measured a bar at a time, so it needs the meter of the song
            // being imported into.
            var song = model.Song;
            var patterns = MidiPatternImport.ToPatterns(file, fileName, split,
                SongTiming.BeatsPerBar(song), SongTiming.BeatUnit(song));
            // When there are no patterns, nothing changes and no message is shown.
            if (patterns.Count == 0) return;
            Channel destination = ExplorerSelectedChannel();
            Channel created = null;
            PatternFolder folder;
            if (destination == null || destination.IsMaster)
            {
                // A blank file name gives the new channel the name "MIDI".
                var name = Path.GetFileNameWithoutExtension(fileName);
                created = ModuleRegistry.CreateSynthChannel(
                    string.IsNullOrWhiteSpace(name) ? "MIDI" : name);
                // The new channel gets a "Default" folder if it has none, so the patterns always
                // have a folder to land in.
                if (created.PatternFolders.Count == 0)
                {
                    created.PatternFolders.Add(new PatternFolder { Name = "Default" });
                }
                folder = created.PatternFolders[0];
                destination = created;
            }
            else
            {
                folder = patternExplorer?.OpenFolderFor(destination);
                if (folder == null)
                {
                    if (destination.PatternFolders.Count == 0)
                    {
                        destination.PatternFolders.Add(new PatternFolder { Name = "Default" });
                    }
                    folder = destination.PatternFolders[0];
                }
            }
            // created is null when importing into an existing channel. Otherwise it is passed so
            // the same edit carries the new channel.
            editHistory.Do(MidiPatternImport.BuildEdit(
                patterns, destination.Id, folder.Id, created));
            editHistory.BreakCoalescing();
            // The destination channel becomes the selection, and any lane selection is cleared.
            SequencerView.SelectedLaneId = null;
            SequencerView.SelectedChannelId = destination.Id;
            patternExplorer?.ShowTab("Patterns");
            patternExplorer?.RefreshForBankChange();
            var (notes, skipped) = MidiPatternImport.Summary(file);
            StatusBar.ShowTransient(
                $"Imported \"{fileName}\": {patterns.Count} "
                + $"pattern{(patterns.Count == 1 ? "" : "s")} ({notes} notes) into "
                + (created != null ? $"a new synth channel" : $"\"{destination.Name} / {folder.Name}\"")
                + (skipped > 0
                    ? $" — {skipped} controller/bend events not imported"
                    : ""));
        }

        // "Lanes on expand", both directions: the channel row's expand button flips the
        // toggled channel either way.
        private void ToggleLaneMode(int row)
        {
            var channel = ChannelAt(row);
            if (channel == null)
            {
                return;
            }
            // Remove returns false when the id is absent, so the one set works as the toggle.
            if (!ExpandedLaneChannelIds.Remove(channel.Id))
            {
                ExpandedLaneChannelIds.Add(channel.Id);
            }
            // The whole sheet rebuilds rather than shifting just the rows below:
            // collapsing a taller lane row than the rows behind it repeats at every
            // hop, and the rebuild costs a widget tree whose size is always known.
            RebuildChannelRowsInPlace();
        }

        // The song graph's channel-FX lanes, started from the channel row's right-click
        // menu: with no lanes yet it opens the menu of what can be added; with lanes it
        // toggles whether they are shown.
        private void ToggleTfxLaneMode(int row, Xna.Vector2 screenPos)
        {
            var channel = ChannelAt(row);
            if (channel == null)
            {
                return;
            }
            // With no lanes, the click only opens the add menu and leaves the expanded state
            // alone.
            if (channel.TfxLanes.Count == 0)
            {
                OpenAddTfxPopup(channel.Id, screenPos);
                return;
            }
            if (!ExpandedTfxChannelIds.Remove(channel.Id))
            {
                ExpandedTfxChannelIds.Add(channel.Id);
            }
            RebuildChannelRowsInPlace();
        }

        // One of each placement per channel — the popup disables whatever a channel
        // already runs, so the menu cannot add a duplicate.
        private void OpenAddTfxPopup(Guid channelId, Xna.Vector2 screenPos)
        {
            // Any open add popup is closed first, so at most one is ever showing.
            addLanePopup?.Kill();
            addLanePopup = null;
            // The channel is looked up again by id. If it is gone or there is no window, no popup
            // is shown.
            var channel = model.Song?.Channels.Find(c => c.Id == channelId);
            if (channel == null || window == null)
            {
                return;
            }
            var items = new List<MenuItemModel>();
            foreach (var item in TfxPlacements)
            {
                var placement = item.Placement;
                items.Add(new MenuItemModel
                {
                    Text = item.Label,
                    Enabled = TfxLaneMath.Find(channel, placement) == null,
                    Action = _ => AddTfxLane(channelId, placement),
                });
            }
            addLanePopup = new FruitPopupMenu(items, 220);
            var windowSize = window.GetSize().AsXna;
            const float popupHeight = 220f;
            // This keeps the popup clear of the right dock. With a window 1280 wide and an inset
            // of 200, x is at most 640; a narrower window pins it to 0.
            var x = Math.Min(screenPos.X, Math.Max(0f, windowSize.X - DockLayout.RightInset - 440f));
            // This keeps the 220 px popup on screen vertically: a click at y 600 in a 700 px
            // window opens it at 480.
            var y = Math.Max(0f, Math.Min(screenPos.Y, windowSize.Y - popupHeight));
            addLanePopup.ElementTrait<PositionTrait>().Set(new TVVector(x, y));
            window.AddChild(addLanePopup, "sequencer-add-tfx-popup");
        }

        // Whether the channel row's add-Tfx row is showing: its lanes, unless every
        // placement already has one and there is nothing left to add.
        private bool ShowsAddTfxRow(Channel channel)
        {
            // Zero lanes shows no row, since the popup covers that case. Once the lane count
            // reaches the placement count there is nothing left to add, which relies on one lane
            // per placement.
            return channel != null
                && ExpandedTfxChannelIds.Contains(channel.Id)
                && channel.TfxLanes.Count > 0
                && channel.TfxLanes.Count < TfxPlacements.Length;
        }

        private void ToggleMiniRoll()
        {
            GlobalMiniRoll = !GlobalMiniRoll;
            SyncMiniRollButton();
            // The timeline is marked for redraw so every block switches its preview.
            viewDirty = true;
            StatusBar.ShowTransient(GlobalMiniRoll
                ? "Pattern blocks: mini piano-roll note preview (sample patterns keep their waveform)"
                : "Pattern blocks: waveform");
        }

        private void SyncMiniRollButton()
        {
            var fill = miniRollButton?.ElementTrait<BackgroundFillTrait>().Value() as TVSmartFill;
            if (fill != null)
            {
                fill.States = GlobalMiniRoll
                    ? StaticResources.Toolkit.ActiveButtonStates()
                    : toolbarButtonStates;
            }
            miniRollLabel?.ElementTrait<ForegroundColorTrait>().Set(
                GlobalMiniRoll
                    ? new TVColor(Xna.Color.White)
                    : new TVColor(() => StaticResources.Theme.Label));
        }

        // ============================================================ lane interaction

        // The lane strip's ground and edge: the theme's surface colours in Skin Dark,
        // a fixed dark slate otherwise.
        private static Xna.Color LaneStripGround =>
            StaticResources.Theme.Mode == ThemeMode.SkinDark
                ? StaticResources.Theme.SurfacePanel
                : new Xna.Color(16, 16, 22);

        private static Xna.Color LaneStripEdge =>
            StaticResources.Theme.Mode == ThemeMode.SkinDark
                ? StaticResources.Theme.SurfaceBorder
                : new Xna.Color(40, 40, 50);

        private (ChainDevice Device, ModuleInstance Instance, PortDescriptor Desc)? ResolveLaneTarget(
            Channel channel, AutomationLane lane)
        {
            if (SendMath.IsLevelLane(lane))
            {
                // A send level lane names its send through ModuleInstanceId, so a lane without one
                // matches no send.
                var send = channel.Sends.Find(s =>
                    lane.ModuleInstanceId is Guid id && s.Id == id);
                if (send == null) return null;
                // If the target channel no longer exists, the carrier is named "Send".
                var target = model.Song?.Channels.Find(c => c.Id == send.TargetChannelId);
                // Sends live outside the chain, so a throwaway device and instance carrying the
                // send's id and current level let a send answer in the same (device, instance,
                // port) shape as a real parameter.
                var carrier = new ChainDevice
                {
                    Id = send.Id,
                    Name = target != null
                        ? SendMath.NameOf(target)
                        : "Send",
                };
                var sendInstance = new ModuleInstance { Id = send.Id, Name = "send" };
                sendInstance.Params["send.level"] = send.Level;
                return (carrier, sendInstance, ModuleRegistry.SendLevelPort);
            }
            if (DeviceMixLane.IsMixLane(lane))
            {
                // A mix lane must carry a module instance id, since Value throws when it is null.
                // Sub-devices are searched too, unlike the component loop below.
                var device = FindChainDevice(channel.Chain, lane.ModuleInstanceId!.Value);
                if (device == null) return null;
                var mixInstance = new ModuleInstance { Id = device.Id };
                mixInstance.Params["device.mix"] = device.Mix;
                return (device, mixInstance, ModuleRegistry.DeviceMixPort);
            }
            // The chain's top-level devices and their components.
            foreach (var device in channel.Chain)
                foreach (var instance in device.Components)
                {
                    if (lane.ModuleInstanceId == instance.Id)
                    {
                        var port = ModuleRegistry
                            .Find(instance, model.Song?.ModuleDefinitions)
                            ?.FindPort(lane.ParamId);
                        // An instance that matches but lacks the port keeps the search going. Null
                        // comes back only when nothing matches.
                        if (port != null) return (device, instance, port);
                    }
                }
            return null;
        }

        private static ChainDevice FindChainDevice(List<ChainDevice> devices, Guid id)
        {
            foreach (var device in devices)
            {
                // The search is depth-first: a device is checked before its sub-devices, and the
                // first match wins.
                if (device.Id == id) return device;
                var sub = FindChainDevice(device.SubDevices, id);
                if (sub != null) return sub;
            }
            return null;
        }

        private float BeatsToPixel(double beats, float bw, float pan)
        {
            // Beats become bars, then pixels less the pan: two bars' worth of beats at bw 120 and
            // pan 40 land at x 200.
            return (float)(beats / PatternBeats.PerBar) * bw - pan;
        }

        private static double PixelToBeats(float localX, float bw, float pan)
        {
            // This inverts BeatsToPixel, so bw must be non-zero.
            return (localX + pan) / bw * PatternBeats.PerBar;
        }

        private float ValueToLocalY(float value, PortDescriptor desc, float h)
        {
            // An empty or inverted range is treated as 1 so the division stays defined.
            float range = desc.Max - desc.Min;
            if (range <= 0f) range = 1f;
            float t = Math.Clamp((value - desc.Min) / range, 0f, 1f);
            // Larger values sit higher: min 0, max 10, value 2.5 and h 80 give t 0.25 and y 60.
            return (1f - t) * h;
        }

        // A lane's displayed value is its transform applied to the port's raw
        // input, so the timeline graph — raw parameter space on its vertical axis —
        // and the readout both plot what the lane row's editor reads. The live
        // param itself is unaffected: it reads the raw automation value.
        private float ShownLaneValue(AutomationLane lane, float stored)
        {
            return LaneTransformMath.ToParam(lane.Transform, stored);
        }

        private static float StoredLaneValue(AutomationLane lane, float shown)
        {
            return LaneTransformMath.ToRaw(lane.Transform, shown);
        }

        private static float LocalYToValue(float y, PortDescriptor desc, float h)
        {
            // This inverts ValueToLocalY, treating heights below 1 as 1: y 60 of 80 on 0..10 gives
            // 2.5.
            float t = 1f - Math.Clamp(y / Math.Max(1f, h), 0f, 1f);
            float range = desc.Max - desc.Min;
            if (range <= 0f) range = 1f;
            return Math.Clamp(desc.Min + t * range, desc.Min, desc.Max);
        }

        private static List<AutomationPoint> ClonePoints(List<AutomationPoint> points)
        {
            // A new list of the same size is built, with each point passed through
            // AutomationCurve.Copy, so growing or shrinking the copy leaves the source list as it
            // was.
            var copy = new List<AutomationPoint>(points.Count);
            foreach (var p in points) copy.Add(AutomationCurve.Copy(p));
            return copy;
        }

        // Shift held: the input manager's keyboard state when there is one, else the
        // keyboard read directly.
        private static bool IsShiftDown()
        {
            var keys = StaticResources.InputManager?.CurrentKeyboardState ?? Keyboard.GetState();
            return keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift);
        }

        // The same hold with a release grace: releasing the key keeps the drag snapping
        // until the pointer has moved out of the small release radius, so the grid
        // becomes an arrangement tool rather than a key the gesture hangs on.
        private bool FineHeld(Xna.Vector2 mouse)
        {
            if (IsShiftDown())
            {
                // The anchor follows the pointer while shift is down, so the grace radius is
                // measured from where the key was last held.
                fineWasHeld = true;
                fineReleaseAnchor = mouse;
                return true;
            }
            if (fineWasHeld
                && Xna.Vector2.Distance(mouse, fineReleaseAnchor) < 4f)
            {
                return true;
            }
            fineWasHeld = false;
            return false;
        }

        // Where a (possibly ghost) block starts on the timeline, in bars.
        private static float BlockStartBars(SequencerBlockVm block)
        {
            if (block.Clip == null)
            {
                // Ticks run 192 to the bar, so tick 384 starts at bar 2. A ghost with a negative
                // start tick falls back to its Bar.
                return block.GhostStartTick >= 0 ? block.GhostStartTick / 192f : block.Bar;
            }
            return ClipPlacementMath.EffectiveStartTick(block.Clip) / 192f;
        }

        // How many bars a (possibly ghost) block spans.
        private static float BlockLengthBars(SequencerBlockVm block)
        {
            if (block.Clip == null)
            {
                // 96 ticks is half a bar. A ghost with no positive tick length falls back to
                // LengthBars.
                return block.GhostLengthTicks > 0 ? block.GhostLengthTicks / 192f : block.LengthBars;
            }
            return ClipPlacementMath.EffectiveLengthTicks(block.Clip) / 192f;
        }

        // The block under a timeline x position on a channel row, ghosts included.
        private SequencerBlockVm BlockAtX(int row, float relX)
        {
            if (model == null || barWidth <= 0f)
            {
                return null;
            }
            // This is the position in bars with the pan added back: relX 130, pan 70 and barWidth
            // 100 give bar 2.0, whole bar 2.
            float bar = (relX + panPx) / barWidth;
            int b = (int)Math.Floor(bar);
            // The fast path takes the block indexed at this row and whole bar only if it is real
            // and its span truly covers the position. Positions left of bar zero skip it.
            if (b >= 0 && blockIndex.TryGetValue(BlockKey(row, b), out var direct)
                && !direct.IsGhost && bar >= BlockStartBars(direct)
                && bar < BlockStartBars(direct) + BlockLengthBars(direct))
            {
                return direct;
            }
            // Everything else, including ghosts and real blocks indexed under another bar they
            // overlap, falls back to scanning every block on the row.
            SequencerBlockVm ghost = null;
            foreach (var block in model.Blocks)
            {
                if (block.Channel != row)
                {
                    continue;
                }
                if (bar >= BlockStartBars(block) && bar < BlockStartBars(block) + BlockLengthBars(block))
                {
                    // Once a real block is held it is never replaced, because only a held ghost
                    // can be displaced. Among ghosts the higher rank wins, and a tie goes to the
                    // later block in the list.
                    if (ghost == null || (ghost.IsGhost && HitRank(block) >= HitRank(ghost)))
                    {
                        ghost = block;
                    }
                }
            }
            return ghost;
        }

        // Rank a block for hit-testing: real blocks first, then ghosts with a source
        // row, then ghosts without one.
        private static int HitRank(SequencerBlockVm block)
        {
            if (!block.IsGhost) return 2;
            return block.GhostSourceRow >= 0 ? 1 : 0;
        }
    }
}
