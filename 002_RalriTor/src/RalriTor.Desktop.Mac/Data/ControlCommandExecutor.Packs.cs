/*
 * Handles the loop-pack and store-module control commands. Each action reads fields from the
 * command's JSON body, checks the open song, window or installed state, makes its change and
 * reports through Complete with a hand-built JSON reply and an HTTP-style status. Placing a loop
 * and adding a group go through the song's edit history. Pack settings, exclusions and the demo
 * are written straight onto the song's PackSource. The face and graph authoring actions share
 * AuthorCopy, which completes a failed command itself and returns null, so its callers just
 * return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using RalriTor.ViewModels;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Legacy.Packs;
using GustUI.Elements;
using GustUI.Resources;
using Microsoft.Xna.Framework.Audio;
using Selbevex.Services.Distribution;
using Selbevex.Services.Lane;
using Selbevex.Services.Contributor;
using Selbevex.Services.Store;

namespace RalriTor.Data;

public static partial class ControlCommandExecutor
{
    // ------------------------------------------------------------- loop packs

    private static void ActionPlacePackLoop(ControlCommand cmd, RalriTorGame game, string name)
    {
        // Works on the currently open song; with no song there is nothing to place into, so the
        // command fails with 400.
        var song = SongRepository.Song;
        if (song == null) { Complete(cmd, ControlResult.Json("{\"error\":\"no song is open\"}", 400)); return; }

        // A missing bar falls back to 0; the pack and loop ids are passed on exactly as ReadGuid
        // returns them.
        Guid packId = ReadGuid(cmd, "pack"), loopId = ReadGuid(cmd, "loop");
        int bar = ReadInt(cmd, "bar", 0);

        // A null result means the pack id is not among the installed packs, which is reported as
        // 404 rather than as a bad request.
        var opened = InstalledLoopPacks.Current.Open(packId);
        if (opened == null)
            { Complete(cmd, ControlResult.Json("{\"error\":\"that loop pack is not installed\"}", 404)); return; }

        // A null plan means the placement was rejected; failure then holds the reason, which is
        // JSON-serialized so quotes in it keep the reply valid.
        var plan = Selbevex.Core.LoopPackImport.Plan(song, opened.Manifest, opened.PackSong,
                                         loopId, bar, out string failure);
        if (plan == null)
            { Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(failure) + "}", 400)); return; }

        // A placed pack instrument must be rehydrated before the first voice needs it.
        SongRehydration.Rehydrate(plan.Instrument);

        // The rehydrated plan is applied through the history's Do as one step, so a single undo
        // takes back the clip together with any group or instrument it brought.
        SongRepository.GetOrCreateHistory(song).Do(plan);

        // The channel name is looked up by the plan's ClipChannelId after the edit is applied, and
        // is empty if no channel matches; createdGroup and createdInstrument report whether the
        // plan carried a new folder or instrument.
        Complete(cmd, ControlResult.Json(
            "{\"ok\":true,\"channel\":" + JsonSerializer.Serialize(song.Channels.Find(c => c.Id == plan.ClipChannelId)?.Name ?? "")
            + ",\"bar\":" + plan.Clip.Bar
            + ",\"createdGroup\":" + (plan.Folder != null ? "true" : "false")
            + ",\"createdInstrument\":" + (plan.Instrument != null ? "true" : "false") + "}", 200));
    }

    private static void ActionAddPackChannel(ControlCommand cmd, RalriTorGame game, string name)
    {
        // The sequencer comes from the running game's live sequencer; when there is no game or no
        // sequencer the command fails with 400.
        var sequencer = RalriTorGame.Current?.LiveSequencer;
        if (sequencer == null) { Complete(cmd, ControlResult.Json("{\"error\":\"no sequencer is open\"}", 400)); return; }
        // Missing fields become empty strings, so AddChannelFromPackType always gets non-null ids
        // and reports any rejection through its failure text.
        string packId = ReadText(cmd, "pack") ?? "", typeId = ReadText(cmd, "type") ?? "";
        if (sequencer.AddChannelFromPackType(packId, typeId, out string failure))
            Complete(cmd, ControlResult.Json("{\"ok\":true}", 200));
        else
            Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(failure) + "}", 400));
    }

    private static void ActionAddPackGroup(ControlCommand cmd, RalriTorGame game, string name)
    {
        var song = SongRepository.Song;
        if (song == null) { Complete(cmd, ControlResult.Json("{\"error\":\"no song is open\"}", 400)); return; }
        // The group is trimmed and lowercased before the check, so an input with surrounding
        // spaces or capitals still matches a known type.
        string group = (ReadText(cmd, "group") ?? "").Trim().ToLowerInvariant();
        if (!LoopPackGroup.IsKnownType(group))
            { Complete(cmd, ControlResult.Json("{\"error\":\"group must be one of " + string.Join(", ", LoopPackGroup.Types) + "\"}", 400)); return; }

        // Goes through the edit history, so it is undoable.
        IEdit edit = LoopPackBuild.AddGroupEdit(song, group, out string failure);
        // A null edit means the group could not be added; failure holds the reason.
        if (edit == null)
            { Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(failure) + "}", 400)); return; }
        SongRepository.GetOrCreateHistory(song).Do(edit);
        // The group is written into the reply without escaping; by this point it has already
        // passed IsKnownType.
        Complete(cmd, ControlResult.Json("{\"ok\":true,\"group\":\"" + group + "\"}", 200));
    }

    private static void ActionPackSettings(ControlCommand cmd, RalriTorGame game, string name)
    {
        // A null PackSource covers both no open song and a song that is not a pack, and both give
        // the same 400.
        PackSource ps = SongRepository.Song?.PackSource;
        if (ps == null)
            { Complete(cmd, ControlResult.Json("{\"error\":\"this song is not a loop pack\"}", 400)); return; }

        // A missing or empty name or author leaves the current value, so neither can be cleared
        // through this command.
        string packName = ReadText(cmd, "packName");
        if (packName != null && packName.Length > 0) ps.Name = packName;
        string author = ReadText(cmd, "author");
        if (author != null && author.Length > 0) ps.Author = author;
        // twin and extract change only when the body holds a JSON true or false; a string such as
        // "true", a number or null leaves the setting as it was.
        if (cmd.Body.TryGetProperty("twin", out var tw) && (tw.ValueKind == JsonValueKind.False || tw.ValueKind == JsonValueKind.True))
            ps.BuildsTwin = tw.GetBoolean();
        if (cmd.Body.TryGetProperty("extract", out var ex) && (ex.ValueKind == JsonValueKind.False || ex.ValueKind == JsonValueKind.True))
            ps.AllowSampleExtraction = ex.GetBoolean();

        // The reply echoes the settings after the update, including those left untouched; this
        // command never changes the version.
        Complete(cmd, ControlResult.Json("{\"ok\":true,\"id\":\"" + ps.PackId + "\""
            + ",\"name\":" + JsonSerializer.Serialize(ps.Name)
            + ",\"twin\":" + (ps.BuildsTwin ? "true" : "false")
            + ",\"extract\":" + (ps.AllowSampleExtraction ? "true" : "false")
            + ",\"version\":" + ps.Version + "}", 200));
    }

    private static void ActionExportLoopPack(ControlCommand cmd, RalriTorGame game, string name)
    {
        var song = SongRepository.Song;
        if (song == null) { Complete(cmd, ControlResult.Json("{\"error\":\"no song is open\"}", 400)); return; }

        // The plan is built and its problems collected even when no path is given, so the command
        // also serves as a check.
        PackBuildResult r = LoopPackBuild.Plan(song);
        // Each problem's text is serialized on its own, giving a JSON array of strings.
        var probs = new System.Text.StringBuilder("[");
        for (int i = 0; i < r.Problems.Count; i++)
        {
            if (i > 0) probs.Append(',');
            probs.Append(JsonSerializer.Serialize(r.Problems[i].ToString()));
        }
        probs.Append(']');

        string path = cmd.Body.TryGetProperty("path", out var pe) ? (pe.GetString() ?? "") : "";
        // Nothing is written when the plan fails (400) or when no path was given; a passing plan
        // with no path replies 200 with written false.
        if (!r.Ok || path.Length == 0)
        {
            Complete(cmd, ControlResult.Json("{\"ok\":" + (r.Ok ? "true" : "false") + ",\"written\":false,\"problems\":" + probs + "}", r.Ok ? 200 : 400));
            return;
        }

        // Legacy ids are stamped onto the manifest before the pack file is written, so the file
        // and the twin built from it carry the same ids.
        if (r.Pack.Manifest.BuildsTwin) LegacyTwinBuild.StampLegacyIds(r.Pack.Manifest);
        try
        {
            // File.Create replaces any existing file at the path, and the using block closes the
            // stream even if Write throws.
            using (var fs = File.Create(path)) LoopPackFile.Write(fs, r.Pack);
        }
        catch (Exception ex)
        {
            // On a failed write the song's slots and version are left unchanged, because they are
            // recorded only after this block.
            Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(ex.Message) + "}", 400));
            return;
        }

        // Record exactly what was just written as the song's published slots and version.
        song.PackSource.Slots = r.Slots;
        song.PackSource.Version = r.Pack.Manifest.Version;

        // Tombstoned loops stay in the manifest but are not counted in the reply.
        int loops = r.Pack.Manifest.Loops.FindAll(l => !l.Tombstone).Count;

        // Legacy twin, only when the pack asks for one.
        string twinName = "";
        var twinProb = new System.Text.StringBuilder("[");
        // A twin is built when the manifest asks for one, unless the body sends "twin": false;
        // leaving the field out or sending any other value keeps it on.
        if (r.Pack.Manifest.BuildsTwin && !(cmd.Body.TryGetProperty("twin", out var twin) && twin.ValueKind == JsonValueKind.False))
        {
            var t = LegacyTwinBuild.BuildFrom(r.Pack.Manifest, r.Pack.PackSong, null, null, null, SongRehydration.Rehydrate);
            for (int i = 0; i < t.Problems.Count; i++)
            {
                if (i > 0) twinProb.Append(',');
                // Each twin problem is reported as "Where: Message".
                twinProb.Append(JsonSerializer.Serialize(t.Problems[i].Where + ": " + t.Problems[i].Message));
            }
            if (t.Ok)
            {
                // The twin files go beside the pack file; when GetDirectoryName yields null, the
                // empty directory makes Path.Combine return the bare file name.
                string dir = Path.GetDirectoryName(path) ?? "";
                File.WriteAllBytes(Path.Combine(dir, t.FileName), t.Toc);
                // The checksum text is written as UTF-8 bytes into its own file next to the twin.
                File.WriteAllBytes(Path.Combine(dir, t.ChecksumFileName), Encoding.UTF8.GetBytes(t.Checksum));
                twinName = t.FileName;
            }
        }
        twinProb.Append(']');

        // twin stays "" when no twin was written, either not requested, refused by the body or not
        // Ok, while any twin problems are still listed.
        Complete(cmd, ControlResult.Json("{\"ok\":true,\"written\":true,\"loops\":" + loops + ",\"groups\":" + r.Pack.Manifest.Groups.Count
            + ",\"twin\":" + JsonSerializer.Serialize(twinName) + ",\"twinProblems\":" + twinProb + ",\"problems\":" + probs + "}", 200));
    }

    private static void ActionLoopPackWizard(ControlCommand cmd, RalriTorGame game, string name)
    {
        var song = SongRepository.Song;
        if (song?.PackSource == null)
            { Complete(cmd, ControlResult.Json("{\"error\":\"this song is not a pack source\"}", 400)); return; }
        // A missing root window means the UI is not up yet, so the command replies 503.
        var win = StaticResources.RootWindow;
        if (win == null) { Complete(cmd, ControlResult.Json("{\"error\":\"no window yet\"}", 503)); return; }
        // Both callbacks are empty, and the command completes as soon as the modal is shown,
        // without waiting for it to close.
        PublishLoopPackModal.Show(win, song, () => { },
            () => { });
        Complete(cmd, ControlResult.Json("{\"ok\":true}", 200));
    }

    private static void ActionAttachDemo(ControlCommand cmd, RalriTorGame game, string name)
    {
        var song = SongRepository.Song;
        if (song?.PackSource == null)
            { Complete(cmd, ControlResult.Json("{\"error\":\"this song is not a pack source\"}", 400)); return; }
        string path = ReadText(cmd, "path") ?? "";
        // An empty or missing path clears the attached demo and replies with demo null.
        if (path.Length == 0) { song.PackSource.DemoSongJson = ""; Complete(cmd, ControlResult.Json("{\"ok\":true,\"demo\":null}", 200)); return; }
        if (!File.Exists(path))
            { Complete(cmd, ControlResult.Json("{\"error\":\"no file at that path\"}", 400)); return; }

        string json;
        Song demo;
        try
        {
            // Reading and parsing share one try, so an unreadable file and a file that is not a
            // song both end in 400 with the exception message.
            json = File.ReadAllText(path);
            demo = SongSerializer.Deserialize(json);
        }
        catch (Exception ex)
        {
            Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(ex.Message) + "}", 400));
            return;
        }
        // A demo that does not belong to this pack gets ok false with a reason, not an error
        // field, and the current demo is kept.
        if (!LoopPackBuild.DemoBelongsToPack(demo, song.PackSource.PackId, out string why))
        {
            Complete(cmd, ControlResult.Json("{\"ok\":false,\"reason\":" + JsonSerializer.Serialize(why) + "}", 400));
            return;
        }
        // The raw file text is stored, not a re-serialization of the parsed demo.
        song.PackSource.DemoSongJson = json;
        Complete(cmd, ControlResult.Json("{\"ok\":true,\"demo\":" + JsonSerializer.Serialize(demo.Name) + "}", 200));
    }

    private static void ActionPackUpdates(ControlCommand cmd, RalriTorGame game, string name)
    {
        var song = SongRepository.Song;
        if (song == null) { Complete(cmd, ControlResult.Json("{\"error\":\"no song is open\"}", 400)); return; }

        // Read-only report.
        var plan = LoopPackUpdates.Plan(song);

        // Only puts the sheet on screen when asked to and when there is something to show.
        if (ReadBool(cmd, "show") && plan.Count > 0)
        {
            var win = StaticResources.RootWindow;
            // A missing window only matters when the sheet was asked for, and then no report is
            // returned either.
            if (win == null) { Complete(cmd, ControlResult.Json("{\"error\":\"no window yet\"}", 503)); return; }
            PackUpdateModal.Show(win, song.Name, plan, LoopPackUpdates.AnswerFor(song, plan));
        }

        // The reply lists each pack with its from and to versions, whether its baseline is known,
        // and its changes.
        var r = new StringBuilder("{\"packs\":[");
        bool first = true;
        foreach (var p in plan)
        {
            if (!first) r.Append(',');
            first = false;
            r.Append("{\"pack\":").Append(JsonSerializer.Serialize(p.PackName))
             .Append(",\"from\":").Append(p.FromVersion)
             .Append(",\"to\":").Append(p.ToVersion)
             .Append(",\"baseline\":").Append(p.BaselineKnown ? "true" : "false")
             .Append(",\"changes\":[");
            bool f = true;
            foreach (var c in p.Changes)
            {
                if (!f) r.Append(',');
                f = false;
                // Each change's kind is its enum name in lowercase.
                r.Append("{\"kind\":\"").Append(c.Kind.ToString().ToLowerInvariant())
                 .Append("\",\"name\":").Append(JsonSerializer.Serialize(c.Name))
                 .Append(",\"touched\":").Append(c.Touched ? "true" : "false").Append('}');
            }
            r.Append("]}");
        }
        Complete(cmd, ControlResult.Json(r.Append("]}").ToString(), 200));
    }

    private static void ActionPackLoops(ControlCommand cmd, RalriTorGame game, string name)
    {
        var song = SongRepository.Song;
        if (song?.PackSource == null)
            { Complete(cmd, ControlResult.Json("{\"error\":\"this song is not a pack source\"}", 400)); return; }
        // The candidates include excluded patterns, flagged with excluded, so the caller sees the
        // whole set.
        var r = LoopPackBuild.Candidates(song);
        var b = new StringBuilder("{\"loops\":[");
        bool first = true;
        foreach (var c in r)
        {
            if (!first) b.Append(',');
            first = false;
            b.Append("{\"name\":").Append(JsonSerializer.Serialize(c.Name))
             .Append(",\"group\":").Append(JsonSerializer.Serialize(c.Group))
             .Append(",\"channel\":").Append(JsonSerializer.Serialize(c.ChannelName))
             .Append(",\"bar\":").Append(c.Bar)
             .Append(",\"ordinal\":").Append(c.Ordinal)
             .Append(",\"excluded\":").Append(c.Excluded ? "true" : "false")
             .Append(",\"patternId\":\"").Append(c.PatternId).Append("\"}");
        }
        Complete(cmd, ControlResult.Json(b.Append("]}").ToString(), 200));
    }

    private static void ActionPackExclude(ControlCommand cmd, RalriTorGame game, string name)
    {
        var song = SongRepository.Song;
        if (song?.PackSource == null)
            { Complete(cmd, ControlResult.Json("{\"error\":\"this song is not a pack source\"}", 400)); return; }
        Guid patternId = ReadGuid(cmd, "patternId");
        // An empty Guid is treated as a missing id.
        if (patternId == Guid.Empty)
            { Complete(cmd, ControlResult.Json("{\"error\":\"patternId is required\"}", 400)); return; }
        // Excluding is the default; only an explicit JSON false puts a pattern back.
        bool excluded = !(cmd.Body.TryGetProperty("excluded", out var ex) && ex.ValueKind == JsonValueKind.False);
        var list = song.PackSource.ExcludedPatterns;
        // A pattern is added only once, and removing an id that is not in the list does nothing,
        // so repeated calls give the same result.
        if (excluded && !list.Contains(patternId)) list.Add(patternId);
        else if (!excluded) list.Remove(patternId);
        Complete(cmd, ControlResult.Json("{\"ok\":true,\"excluded\":" + (excluded ? "true" : "false") + "}", 200));
    }

    private static void ActionLoopPacks(ControlCommand cmd, RalriTorGame game, string name)
    {
        var b = new StringBuilder("{\"packs\":[");
        bool first = true;
        // Lists every installed pack and needs no open song.
        foreach (var p in InstalledLoopPacks.Current.All)
        {
            if (!first) b.Append(',');
            first = false;
            b.Append("{\"id\":\"").Append(p.Id).Append("\",\"name\":").Append(JsonSerializer.Serialize(p.Name))
             .Append(",\"author\":").Append(JsonSerializer.Serialize(p.Author))
             .Append(",\"version\":").Append(p.Version)
             .Append(",\"bpm\":").Append(p.Bpm)
             .Append(",\"loops\":").Append(p.LoopCount)
             .Append(",\"groups\":").Append(JsonSerializer.Serialize(p.Groups)).Append('}');
        }
        Complete(cmd, ControlResult.Json(b.Append("]}").ToString(), 200));
    }

    private static void ActionReseedLayouts(ControlCommand cmd, RalriTorGame game, string name)
    {
        // Ensure every factory layout exists in the database.
        int seeded = SongRepository.ReseedFactoryLayouts();

        // Redraw whatever the user is looking at, so a listing taken afterwards reflects
        // the change.
        bool redrawn = RalriTorGame.Current?.OpenModulePanel?.ReloadLayout() == true;

        // seeded is the count returned by ReseedFactoryLayouts; redrawn is false when there is no
        // game, no open panel, or ReloadLayout does not return true.
        Complete(cmd, ControlResult.Json(
            "{\"ok\":true,\"seeded\":" + seeded + ",\"redrawn\":" + (redrawn ? "true" : "false") + "}", 200));
    }

    private static void ActionAuthorPanel(ControlCommand cmd, RalriTorGame game, string name)
    {
        // The module is given by name or number; when the field is missing it becomes "", and the
        // lookup decides what that matches.
        string which = cmd.Body.TryGetProperty("module", out var m) ? (m.GetString() ?? "") : "";
        var source = StoreModuleSources.Find(which);
        if (source == null)
        {
            Complete(cmd, ControlResult.Json(
                "{\"error\":" + JsonSerializer.Serialize("no store module with a code-authored panel named or numbered " + which) + "}", 404));
            return;
        }

        ModuleUiLayout layout;
        // A failure while authoring from code is reported as 500, with the exception message.
        try { layout = ModuleUiLibrary.AuthorFromCode(source); }
        catch (Exception ex)
        {
            Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(ex.Message) + "}", 500));
            return;
        }

        // Redraw the open panel, so a harness's panel size reads are taken of a panel that
        // has already been rebuilt.
        bool redrawn = RalriTorGame.Current?.OpenModulePanel?.ReloadLayout() == true;

        // The reply gives the authored layout's target type id and revision.
        Complete(cmd, ControlResult.Json(
            "{\"ok\":true,\"module\":" + JsonSerializer.Serialize(source.Name)
            + ",\"target\":\"" + layout.TargetTypeId + "\",\"revision\":" + layout.Revision
            + ",\"redrawn\":" + (redrawn ? "true" : "false") + "}", 200));
    }
    private static void ActionAuthorFace(ControlCommand cmd, RalriTorGame game, string name)
    {
        string which = cmd.Body.TryGetProperty("module", out var m) ? (m.GetString() ?? "") : "";
        var face = StoreModuleFaces.Find(which);
        if (face == null)
        {
            Complete(cmd, ControlResult.Json(
                "{\"error\":" + JsonSerializer.Serialize("no store module with a Stack face named or numbered " + which) + "}", 404));
            return;
        }

        // A null definition means AuthorCopy has already completed the command with its error.
        var def = AuthorCopy(cmd, face.DefinitionId, face.Name, "face", out var available);
        if (def == null) return;
        // The controls that come back with the marked copy are reported below as unresolved
        // Component.Port pairs.
        var (marked, controls) = StoreModuleFaces.MarkedCopy(def);
        // A store module's curated choice names are restored where their targets still exist.
        var source = StoreModuleSources.Find(face.DefinitionId.ToString());
        // Choice names are copied only when the same definition also has a code source; otherwise
        // named is an empty list.
        var named = source == null ? new List<string>()
            : StoreModuleSources.CopyChoiceNames(marked, source.BuildGraph());

        // Only a JSON true makes a dry run; any other value saves.
        bool dryRun = cmd.Body.TryGetProperty("dryRun", out var dry) && dry.ValueKind == JsonValueKind.True;
        if (!dryRun) ModuleLibrary.SaveToLibrary(marked, available, null);

        // The ports marked across all components are reported against the face's control count,
        // for example 7 of 9 when two controls could not be placed.
        int portsMarked = 0;
        foreach (var c in marked.Components) portsMarked += c.InPanelPorts.Count;

        var unresolved = new List<string>();
        foreach (var c in controls) unresolved.Add(c.Component + "." + c.Port);

        Complete(cmd, ControlResult.Json(
            "{\"ok\":true,\"module\":" + JsonSerializer.Serialize(def.Name)
            + ",\"moduleId\":\"" + def.Id + "\",\"saved\":" + (dryRun ? "false" : "true")
            + ",\"marked\":" + portsMarked + ",\"of\":" + face.Controls.Count
            + ",\"unresolved\":" + JsonSerializer.Serialize(unresolved)
            + ",\"named\":" + JsonSerializer.Serialize(named) + "}", 200));
    }

    /// <summary>
    /// The copy preamble shared by the code authors.  An installed store module that is
    /// not in the working library is opened into it first rather than failing.
    /// </summary>
    private static ModuleDefinition AuthorCopy(
        ControlCommand cmd, Guid moduleId, string moduleName, string what, out List<ModuleDefinition> available)
    {
        // The definitions are loaded once here; this list is handed back as available and used by
        // callers for saving and hashing.
        available = ModuleLibrary.AllDefinitions(null);
        var def = available.Find(d => d.Id == moduleId);
        // When the module is not in the library, an installed entry with the same id is opened
        // into it before giving up.
        if (def == null && InstalledModules.Current != null)
        {
            foreach (var entry in InstalledModules.Current.Entries)
            {
                if (entry.ModuleId != moduleId) continue;
                // After a successful open, the definitions are reloaded so the newly opened module
                // can be found.
                try { InstalledModules.Current.Open(entry.Flc); }
                catch (Exception ex)
                {
                    Complete(cmd, ControlResult.Json(
                        "{\"error\":" + JsonSerializer.Serialize("could not open the installed " + moduleName + ": " + ex.Message)
                        + "}", 500));
                    return null;
                }
                available = ModuleLibrary.AllDefinitions(null);
                def = available.Find(d => d.Id == moduleId);
                // The search stops after the first matching entry, whether or not the reload found
                // the module.
                break;
            }
        }
        // Neither in the library nor among the installed modules gives 404.
        if (def == null)
        {
            Complete(cmd, ControlResult.Json(
                "{\"error\":" + JsonSerializer.Serialize(moduleName + " is neither installed nor in your library") + "}", 404));
            return null;
        }
        var origin = def.Origin;
        // A published module that was not opened by its author is refused with 403; modules with
        // no origin or no published identity pass.
        if (origin != null && origin.PublishedAs != null && !origin.OpenedByAuthor)
        {
            Complete(cmd, ControlResult.Json(
                "{\"error\":" + JsonSerializer.Serialize(moduleName + " is somebody else's store module here; only its author can change its " + what) + "}",
                403));
            return null;
        }
        return def;
    }

    private static void ActionAuthorGraph(ControlCommand cmd, RalriTorGame game, string name)
    {
        string which = cmd.Body.TryGetProperty("module", out var m) ? (m.GetString() ?? "") : "";
        var source = StoreModuleSources.Find(which);
        if (source == null)
        {
            Complete(cmd, ControlResult.Json(
                "{\"error\":" + JsonSerializer.Serialize("no store module with a code-authored graph named or numbered " + which) + "}", 404));
            return;
        }

        var def = AuthorCopy(cmd, source.DefinitionId, source.Name, "graph", out var available);
        if (def == null) return;
        // The authored definition is built from the working copy and the code graph; additions
        // names what the code adds, and unplaced names slots it could not place.
        var authored = StoreModuleSources.AuthoredGraph(def, source.BuildGraph(), out var additions, out var unplaced);

        bool dryRun = cmd.Body.TryGetProperty("dryRun", out var dry) && dry.ValueKind == JsonValueKind.True;

        // A point the installed definition has and the authored one lacks would break any
        // preset that addresses it.
        if (unplaced.Count > 0)
        {
            // Lost slots give 409 and stop the command before anything is saved, and a dry run
            // reports them the same way.
            Complete(cmd, ControlResult.Json(
                "{\"error\":" + JsonSerializer.Serialize(source.Name + "'s code graph has lost slots the installed one has; a preset addressing them would break")
                + ",\"lost\":" + JsonSerializer.Serialize(unplaced) + "}", 409));
            return;
        }
        // Whether the authored graph changes the module's interface is reported as
        // "breaking"; both hashes are computed over the working copies.
        string beforeIface = InterfaceHash.Compute(def, available, def.MaxVoices);
        string afterIface = InterfaceHash.Compute(authored, available, authored.MaxVoices);

        // The definition is saved only outside a dry run, while the interface comparison above is
        // made either way.
        if (!dryRun) ModuleLibrary.SaveToLibrary(authored, available, null);

        // breaking is true whenever the two interface hashes differ.
        Complete(cmd, ControlResult.Json(
            "{\"ok\":true,\"module\":" + JsonSerializer.Serialize(def.Name)
            + ",\"moduleId\":\"" + def.Id + "\",\"saved\":" + (dryRun ? "false" : "true")
            + ",\"components\":" + authored.Components.Count
            + ",\"added\":" + JsonSerializer.Serialize(additions)
            + ",\"breaking\":" + (beforeIface == afterIface ? "false" : "true") + "}", 200));
    }
}
