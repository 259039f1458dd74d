using Selbevex.Audio;
using Selbevex.Core;

namespace Selbevex.Reaper;

/// <summary>The best installed instrument for a channel REAPER's plugin could not be read for, and the notes
/// played into it. Its definitions arrive with it, so a module built from several kinds comes along whole.</summary>
internal static class ReaperInstrumentFallback
{
    /// <summary>
    /// General MIDI percussion onto the installed drum kit's pads: 36 kick, 37 snare, 38 hats, 39 open hat,
    /// 40 clap, 41 rim, 42 tom, 43 crash. Closed and pedal hat share a pad; anything else has nothing to
    /// sound like and is left out.
    /// </summary>
    internal static readonly IReadOnlyDictionary<int, int> GmToSynthKit = new Dictionary<int, int>
    {
        [35] = 36, [36] =36, [38] =37, [40] =37, [42] =38, [44] =38, [51] =38, [53] =38, [59] =38,
        [46] =39, [39] =40, [37] =41, [41] =42, [43] =42, [45] =42, [47] =42, [48] =42, [50] =42,
        [49] =43, [52] =43, [55] =43, [57] =43,
    };

    public static void Run(Channel channel, Song song, ReaperVstBlock block, ReaperImportResult result)
    {
        // With no instrument list given, an empty one is used. Every track then ends with the
        // "nothing installed" note.
        var installed = result.Options.Instruments ?? new InstalledInstruments();
        var where = channel.Name;
        var patch = ReaperPluginPatch.Read(block);
        var patterns = PatternsOf(channel, song);
        var notes = NoteProfile.Of(patterns);

        // The module is chosen and also judged by what it would sound like once built. An entry that
        // cannot be built is skipped as unsuitable rather than allowed to end the import: it is no more
        // able to play the part than one that builds silence.
        ChainDevice? built = null;
        var passedOver = new List<string>();
        // Each candidate is built and judged here. Returning true accepts it and leaves its device
        // in built.
        var module = ReaperInstrumentMatcher.Match(installed, patch, where, notes, (module, preset) =>
        {
            ChainDevice device;
            try { device = Build(module, preset, song); }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or KeyNotFoundException)
            {
                passedOver.Add(Label(module, preset) + " (" + ex.Message + ")");
                return false;
            }
            var why = module.Unplayable?.Invoke(device);
            if (why is not null)
            {
                passedOver.Add(Label(module, preset) + " (" + why + ")");
                return false;
            }
            built = device;
            return true;
        });

        // A match without a built device counts as no match.
        if (module is null || built is null)
        {
            // The reasons are checked in order: no notes, nothing installed, nothing to classify
            // by, and finally no fit.
            var reason = notes.Count == 0
                ? "The track has no notes, so no stand-in was picked."
                : installed.Modules.Count == 0
                    ? "No instrument module is installed to stand in for it."
                    : ReaperInstrumentMatcher.Classify(patch, where, notes).Scores.Count == 0
                        ? "Nothing in its name, its patch or its notes says what part it played, so no stand-in was picked."
                        : "None of the installed instruments fits the part it played.";
            ReaperInstruments.Add(result.Notes, where,
                $"No instrument: this track played \"{patch.Plugin}\", a plugin this app does not have. {reason} " +
                $"The patterns are all here; add an instrument to hear them.", lost: true);
            // A suggestion is still made with no match, using the classified role.
            AddSuggestion(installed, patch, where, notes, null, result);
            return;
        }

        var device = built;
        // The device gets a new Id whatever Create gave it.
        device.Id = Guid.NewGuid();
        device.Kind = ChainDeviceKind.Instrument;
        // The device's own name says what it is; the preset is only the patch.
        if (string.IsNullOrWhiteSpace(device.Name))
            device.Name = module.Module.Name;

        // A module built from several kinds brings its definitions along; one the song already has is not
        // added twice.
        foreach (var definition in module.Module.Definitions)
            if (song.ModuleDefinitions.All(d => d.Id != definition.Id))
                song.ModuleDefinitions.Add(definition);
        // Inserting at the front changes the chain's order, so the wires are rebuilt after it.
        channel.Chain.Insert(0, device);
        // The chain is rewired as a straight line through its devices.
        channel.Wires = ChainMath.DefaultFlowWires(channel.Chain);
        result.MatchedInstruments++;

        ReaperInstruments.Add(result.Notes, where, ReaperInstrumentMatcher.Describe(module, patch), lost: false);
        if (passedOver.Count > 0)
            ReaperInstruments.Add(result.Notes, where,
                "Passed over because they would play silence here: " + string.Join("; ", passedOver) + ".",
                lost: false);

        // The drum kit's pads answer one sound each, so General MIDI percussion is moved onto them, but only
        // when the notes really are General MIDI: a track that already speaks the kit's pads is untouched.
        if (module.Role == InstrumentRole.Drums && module.Module.ModuleId == SynthDrumKitModule.DefinitionId
            && notes.LooksLikeGmDrums)
            RemapGmDrums(patterns, where, result);

        AddSuggestion(installed, patch, where, notes, module, result);
    }

    /// <summary>Adds the matcher's suggestion for the part this track played. Only useful while there's a
    /// part to suggest for.</summary>
    private static void AddSuggestion(InstalledInstruments installed, ReaperPluginPatch patch, string where,
                                      NoteProfile notes, InstrumentMatch? match, ReaperImportResult result)
    {
        if (notes.Count == 0)
            return;

        // The role comes from the match, or from classification when there is none.
        var role = match?.Role ?? ReaperInstrumentMatcher.Classify(patch, where, notes).Primary;
        var hint = ReaperInstrumentMatcher.Suggest(installed, role, match?.Module);
        if (hint is not null)
            ReaperInstruments.Add(result.Notes, where, hint, lost: false);
    }

    /// <summary>Produces the device a stand-in is made of: a fresh device from the module, with the preset's
    /// sub-device recipe run first and then every value the preset holds set, nested devices included.</summary>
    internal static ChainDevice Build(InstalledInstrument module, Preset? preset, Song song)
    {
        var device = module.Create();
        if (preset is null)
            return device;

        // A module brings its own definitions; the recipe is resolved against the song's and the module's together.
        var defs = new List<ModuleDefinition>(song.ModuleDefinitions);
        defs.AddRange(module.Definitions);

        PresetRestructure.Apply(device, preset, defs);
        PresetMath.ApplyValues(device, preset, descendNested: true);
        return device;
    }

    private static string Label(InstalledInstrument module, Preset? preset) =>
        preset is not null ? $"{module.Name} \"{preset.Name}\"" : module.Name;

    /// <summary>The patterns a channel plays, each once, whichever of its clips is on the timeline.</summary>
    internal static List<Pattern> PatternsOf(Channel channel, Selbevex.Core.Song song)
    {
        var seen = new HashSet<Guid>();
        var done = new List<Pattern>();
        foreach (var clip in channel.Clips)
        {
            // Clips with no pattern, or one already taken, are skipped. Each pattern is then
            // remapped once. A second pass would move notes again: GM 38 goes to 37, then 37 would
            // go to 41.
            if (clip.PatternId is not { } id || !seen.Add(id))
                continue;
            // A clip whose pattern is not in the song is skipped.
            var pattern = song.Patterns.FirstOrDefault(p => p.Id == id);
            if (pattern is not null)
                done.Add(pattern);
        }
        return done;
    }

    /// <summary>Moves a track's General MIDI percussion onto the installed drum kit's pads and removes the hits
    /// the kit has no sound for.</summary>
    internal static void RemapGmDrums(List<Pattern> patterns, string where, ReaperImportResult result)
    {
        var moved = 0;
        var skipped = 0;
        foreach (var pattern in patterns)
        {
            // Removing from the end keeps the indices of the notes still to be seen unchanged.
            for (var i = pattern.Notes.Count - 1; i >= 0; i--)
            {
                var note = pattern.Notes[i];
                // The pitch is rounded to a key. For example, 35.6 reads as 36 and lands on pad
                // 36.
                var key = (int)Math.Round(note.Pitch);
                if (!GmToSynthKit.TryGetValue(key, out var pad))
                {
                    pattern.Notes.RemoveAt(i);
                    skipped++;
                    continue;
                }
                // Only changed pitches are counted. A kept note is still written back as the whole
                // pad number.
                if (pad != key)
                    moved++;
                note.Pitch = pad;
            }
        }

        var how = $"The drum notes were General MIDI; {moved} were moved onto the Synth kit's pads " +
                  "(kick, snare, hats, clap, rim, tom, crash).";
        if (skipped > 0)
            how += $" {skipped} hit{(skipped == 1 ? "" : "s")} on drums the kit does not have {(skipped == 1 ? "was" : "were")} removed.";
        // The track is marked lost only when hits were removed.
        ReaperInstruments.Add(result.Notes, where, how, lost: skipped > 0);
    }
}
