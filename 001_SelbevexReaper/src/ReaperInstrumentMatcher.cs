using System.Globalization;

namespace Selbevex.Reaper;

/// <summary>
/// Deciding which installed instrument stands in for a plugin we cannot convert.
///
/// <para>A Reaper project names plugins whose sound the writer cannot reproduce, so what is matched
/// here is the <i>role</i> the part plays - bass, lead, pad, drums and so on. The evidence is the
/// plugin's identifier, the preset loaded on it, the preset's folder and tags, the track's own name
/// and the notes the part plays.</para>
///
/// <para><see cref="Match"/> makes the choice, <see cref="Rank"/> gives the full ordering with the
/// reason for each candidate, <see cref="Classify"/> gathers the evidence, and
/// <see cref="Describe"/> puts the result into words for the log.</para>
/// </summary>
public static class ReaperInstrumentMatcher
{
    // ----------------------------------------------------------------- evidence

    public sealed class RoleEvidence
    {
        public Dictionary<InstrumentRole, double> Scores { get; } = [];
        public List<(string Found, InstrumentRole[] Roles)> Items { get; } = [];

        public IEnumerable<string> Phrases => Items.Select(i => i.Found);

        public List<string> PhrasesFor(InstrumentRole role) =>
            [.. Items.Where(i => i.Roles.Contains(role)).Select(i => i.Found)];

        internal void Say(string text, IEnumerable<InstrumentRole> roles) =>
            Items.Add((text, [.. roles.Distinct()]));

        /// <summary>
        /// Ties go to the lower enum value, so the primary role does not depend on dictionary
        /// order.
        /// </summary>
        public InstrumentRole? Primary => Scores.Count == 0
            ? null
            : Scores.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).First().Key;

        public double Total => Scores.Values.Sum();

        internal void Add(InstrumentRole role, double weight) =>
            Scores[role] = Scores.GetValueOrDefault(role) + weight;
    }

    /// <summary>
    /// What one Reaper track tells us about the part, scored per role.
    ///
    /// <para>The plugin counts first, when it is one we know. Then the preset's folder, its tags,
    /// the preset's name and the track's name, each split over the roles it names, and last the
    /// range and shape of the notes.</para>
    /// </summary>
    public static RoleEvidence Classify(
        ReaperPluginPatch patch, string trackName, NoteProfile notes)
    {
        var evidence = new RoleEvidence();

        // The plugin, by what we know of it.
        var plugin = ReaperInstrumentKnowledge.Find(patch.Plugin);
        // A plugin with no role (the synth families and samplers) adds nothing here. Its Family
        // counts later, in Rank.
        if (plugin?.Role is { } pluginRole)
        {
            evidence.Add(pluginRole, plugin.Decisive ? Weights.DecisivePlugin : Weights.PluginRole);
            evidence.Say("\"" + patch.Plugin + "\" is " + plugin.Kind, [pluginRole]);
        }

        // The patch's folder is its author's own classification of it - "Basses/Dub".
        if (patch.PresetFolder.Length > 0)
        {
            var kinds = ReaperInstrumentKnowledge.RolesIn(patch.PresetFolder);
            foreach (var (role, _) in kinds)
            {
                // Each source's weight is split over its hits, so a folder gives at most 4 in all.
                // "Pads/Strings" gives Pad 2 and Strings 2; "Bass/Sub" gives Bass 2 twice.
                evidence.Add(role, Weights.Folder / kinds.Count);
            }
            if (kinds.Count > 0)
            {
                evidence.Say("the preset's folder \"" + patch.PresetFolder + "\"", kinds.Select(r => r.Item1));
            }
        }

        // The author of the patch tags it - "bass", "acid", "303" - and the first tag that names a
        // role weighs most: the rest is flavour.
        var tagKinds = new List<string>();
        var tagRoles = new List<InstrumentRole>();
        for (var i = 0; i < patch.Tags.Count; i++)
        {
            var kinds = ReaperInstrumentKnowledge.RolesIn(patch.Tags[i]);
            foreach (var (role, _) in kinds)
            {
                // Only a tag that names some role uses up the first-tag weight; tags that name
                // nothing are skipped. All hits in that tag share 3, and each later tag's hits
                // share 1.5.
                evidence.Add(role, (tagKinds.Count == 0 ? Weights.FirstTag : Weights.Tag) / kinds.Count);
                tagRoles.Add(role);
            }
            if (kinds.Count > 0)
            {
                tagKinds.Add("#" + patch.Tags[i]);
            }
        }
        if (tagKinds.Count > 0)
        {
            // Only the first four role-naming tags are quoted, but all of them score.
            evidence.Say("its author's tags " + string.Join(" ", tagKinds.Take(4)), tagRoles);
        }

        if (patch.PresetName.Length > 0)
        {
            // Only the preset name reads prefix codes; the folder, tags and track name do not.
            var kinds = ReaperInstrumentKnowledge.RolesIn(patch.PresetName, descriptorOnly: true);
            foreach (var (role, _) in kinds)
            {
                evidence.Add(role, Weights.PresetName / kinds.Count);
            }
            if (kinds.Count > 0)
            {
                evidence.Say("the preset name \"" + patch.PresetName + "\"", kinds.Select(r => r.Item1));
            }
        }

        if (trackName.Length > 0)
        {
            var kinds = ReaperInstrumentKnowledge.RolesIn(trackName);
            foreach (var (role, _) in kinds)
            {
                evidence.Add(role, Weights.TrackName / kinds.Count);
            }
            if (kinds.Count > 0)
            {
                evidence.Say("the track name \"" + trackName + "\"", kinds.Select(r => r.Item1));
            }
        }

        AddNotes(evidence, notes);
        return evidence;
    }

    /// <summary>
    /// What the note range and the chordiness say about the part: at most one reading is added,
    /// the first that fits.
    /// </summary>
    private static void AddNotes(RoleEvidence evidence, NoteProfile notes)
    {
        if (notes.Count == 0)
        {
            return;
        }

        var chordy = notes.ChordShare >= 0.3 && notes.MaxPolyphony >= 3;
        // Chordy and monophonic exclude each other. A part in between, say 20% chords on four
        // voices, can read only as drums or not at all.
        var monophonic = notes.MaxPolyphony <= 1 || notes.ChordShare < 0.1;

        // Drums come first and take a fixed 3, whatever the polyphony.
        if (notes.LooksLikeGmDrums && notes.MedianLengthBeats <= 0.5)
        {
            evidence.Add(InstrumentRole.Drums, 3);
            evidence.Say("the notes, which sit on the General MIDI kick, snare and hat keys", [InstrumentRole.Drums]);
        }
        else if (monophonic && notes.MedianPitch < 53)
        {
            evidence.Add(InstrumentRole.Bass, Weights.Notes);
            evidence.Say("the notes, played low and one at a time", [InstrumentRole.Bass]);
        }
        else if (chordy
            && notes.MedianLengthBeats >= 2)
        {
            evidence.Add(InstrumentRole.Pad, Weights.Notes);
            evidence.Say("the notes, long held chords", [InstrumentRole.Pad]);
        }
        else if (chordy)
        {
            // These are 0.9 and 0.6, together the same 1.5 as the other readings.
            evidence.Add(InstrumentRole.Keys, Weights.Notes * 0.6);
            evidence.Add(InstrumentRole.Pluck, Weights.Notes * 0.4);
            evidence.Say("the notes, short chords", [InstrumentRole.Keys, InstrumentRole.Pluck]);
        }
        else if (monophonic && notes.MedianLengthBeats < 0.5)
        {
            evidence.Add(InstrumentRole.Pluck, 0.75);
            evidence.Add(InstrumentRole.Arp, 0.75);
            evidence.Say("the notes, short and one at a time", [InstrumentRole.Pluck, InstrumentRole.Arp]);
        }
        else if (monophonic && notes.MedianPitch >= 60)
        {
            evidence.Add(InstrumentRole.Lead, Weights.Notes);
            evidence.Say("the notes, a single line above middle C", [InstrumentRole.Lead]);
        }
    }

    /// <summary>The roles a preset's own files admit to: its category, and then its name.</summary>
    public static IReadOnlyList<InstrumentRole> CandidateRoles(InstalledInstrument module, Selbevex.Core.Preset? preset)
    {
        // A patch's own category is the strongest word its author left, so it is read first.
        var roles = new List<InstrumentRole>();
        if (preset is not null)
        {
            var categories = ReaperInstrumentKnowledge.RolesIn(preset.Category);
            foreach (var (role, _) in categories)
            {
                if (!roles.Contains(role))
                {
                    roles.Add(role);
                }
            }
            // The preset's name is the next word after that.
            foreach (var hit in ReaperInstrumentKnowledge.RolesIn(preset.Name, descriptorOnly: true))
            {
                if (!roles.Contains(hit.Item1))
                {
                    roles.Add(hit.Item1);
                }
            }
        }

        // The module's own role, last, as a backstop when nothing else was found; a drum module
        // always counts as drums.
        var module_role = ReaperInstrumentKnowledge.ModuleRole(module.ModuleId, module.Category);
        if (module_role is { } module_their)
        {
            // "Sub Bass" on Cloudform gives only Bass; Cloudform's Pad is added only when the
            // preset named no role. Drums is added regardless, and a null preset leaves only this
            // role.
            var backstop = roles.Count == 0 || module_their == InstrumentRole.Drums;
            if (backstop && !roles.Contains(module_their))
            {
                roles.Add(module_their);
            }
        }

        return roles;
    }

    // ----------------------------------------------------------------- ranking

    /// <summary>Words a patch can mention by accident describe no instrument at all.</summary>
    private static readonly HashSet<string> CommonWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "a", "an", "and", "of", "in", "on", "with", "my", "mw", "mod", "wheel", "v1", "v2",
        "v3", "synth", "patch", "preset", "sound", "init", "basic", "new", "copy", "edit", "edited",
        "1", "2", "3"
    };

    private static readonly HashSet<string> Headlines = new(StringComparer.OrdinalIgnoreCase)
    {
        "bass", "basses", "lead", "leads", "pad", "pads", "pluck", "plucks", "keys", "key",
        "drum", "drums", "fx", "sfx", "arp", "arps", "sequence", "chord", "chords", "string",
        "strings", "synth"
    };

    // The role's own words are already what the classification reads off a preset name, so only
    // the rest of a name is distinguishing.
    private static List<string> Descriptors(IEnumerable<string> words) =>
        [.. words.Select(w => w.ToLowerInvariant())
            .Where(w => w.Length > 2 && !CommonWords.Contains(w) && !Headlines.Contains(w))
            .Distinct()];

    /// <summary>
    /// Every installed preset that can take the part, best first: the roles it agrees with, the
    /// module related to the plugin, the words its name shares with the patch, and a pick made
    /// by ear for this very patch.
    /// </summary>
    public static List<(InstalledInstrument Module, Selbevex.Core.Preset? Preset, double Score, string? Why)>
        Rank(InstalledInstruments installed, ReaperPluginPatch patch, RoleEvidence evidence)
    {
        var ranked = new List<(InstalledInstrument, Selbevex.Core.Preset?, double, string?)>();
        var decided = evidence.Primary;
        // The divisor is floored so that empty evidence cannot divide by zero. Match never gets
        // here without scores, but Rank is public.
        var total = Math.Max(evidence.Total, 1e-9);

        var knownPlugin = ReaperInstrumentKnowledge.Find(patch.Plugin);

        // The patch's own name split into words, and the words of its tags and folder that the
        // name does not already have.
        var nameWords = Descriptors(ReaperInstrumentKnowledge.Tokens(patch.PresetName));
        // Tags are taken whole, not split into words, so a multi-word tag matches only a preset
        // token equal to all of it.
        var otherWords = Descriptors(patch.Tags.Concat(ReaperInstrumentKnowledge.Tokens(patch.PresetFolder)))
            .Where(w => !nameWords.Contains(w))
            .ToList();

        // The tuples are cast to nullable so that FirstOrDefault yields null, not a default tuple,
        // when nothing fits. Plugin and preset must each equal the table text whole, ignoring
        // case; Find's word search is not used here.
        var byEar = ReaperInstrumentKnowledge.ChosenByEar
            .Cast<(string, string, Guid, string)?>()
            .FirstOrDefault(p => p!.Value.Item1.Equals(patch.Plugin, StringComparison.OrdinalIgnoreCase)
                && p.Value.Item2.Equals(patch.PresetName, StringComparison.OrdinalIgnoreCase));

        foreach (var instrument in installed.Modules)
        {
            // A module with no presets still gets one candidate, with a null preset, which costs 1
            // below.
            foreach (var preset in instrument.Presets.Count > 0 ? instrument.Presets : [null])
            {
                var roles = CandidateRoles(instrument, preset);
                var kind = ReaperInstrumentKnowledge.ModuleRole(instrument.ModuleId, instrument.Category)
                    == InstrumentRole.Drums;

                // Kits are not offered to a synth part and synths are not offered drum notes.
                if ((decided == InstrumentRole.Drums) != kind)
                {
                    continue;
                }

                var score = 0.0;
                string? why = null;

                foreach (var (role, weight) in evidence.Scores)
                {
                    var contribution = roles.Contains(role) ? 1.0
                        : roles.Any(r => ReaperInstrumentKnowledge.Related(r, role)) ? 0.4 : 0;
                    // Scores are divided by the total, so agreeing with every scored role gives
                    // 10. With Bass 4 and Pad 2, a Bass preset earns 10*4/6 = 6.67 and a Pad
                    // preset 3.33. A Strings preset, related to Pad, earns 10*0.4*2/6 = 1.33.
                    score += 10 * contribution * weight / total;
                }

                if (knownPlugin?.Family is { } family && instrument.ModuleId == family)
                {
                    score += 2.5;
                    // ??= keeps the first reason. The family reason is set before the shared-word
                    // one, so it wins.
                    why ??= $"{instrument.Name} is the nearest relative here of \"{patch.Plugin}\", {knownPlugin.Kind}";
                }

                if (preset is not null)
                {
                    var against = ReaperInstrumentKnowledge.Tokens(preset.Name);
                    // Name words count twice and other words once. The reason quotes a shared name
                    // word in preference to a tag or folder word.
                    var shared = nameWords.FirstOrDefault(against.Contains) ?? otherWords.FirstOrDefault(against.Contains);
                    score += 2 * nameWords.Count(against.Contains) + otherWords.Count(against.Contains);
                    if (shared is not null && why is null)
                    {
                        why = "the preset's name shares \"" + shared + "\" with the original";
                    }

                    if (patch.PresetName.Length > 0
                        && string.Equals(preset.Name.Trim(), patch.PresetName.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        score += 3;
                    }

                    if (decided is { } said
                        && ReaperInstrumentKnowledge.RolesIn(preset.Name, descriptorOnly: true).Any(r => r.Item1 == said))
                    {
                        score += 0.5;
                    }
                }

                // The modules this kind of part is usually played on, the first of them most.
                if (decided is { } wanted)
                {
                    var madeFor = ReaperInstrumentKnowledge.MadeFor(wanted);
                    for (var k = 0; k < madeFor.Count; k++)
                    {
                        if (madeFor[k].Module == instrument.ModuleId)
                        {
                            // The first three modules MadeFor lists for the primary role get 0.6,
                            // 0.4 and 0.2.
                            score += 0.6 - 0.2 * k;
                        }
                    }
                }

                // A chip voice that nothing in the patch asked for.
                if ((roles.Contains(InstrumentRole.Chip)
                        || ReaperInstrumentKnowledge.ModuleRole(instrument.ModuleId, instrument.Category) == InstrumentRole.Chip)
                    && !evidence.Scores.ContainsKey(InstrumentRole.Chip))
                {
                    // Any chip score at all, however small, lifts this penalty.
                    score -= 3;
                }

                // A preset-less candidate costs more than an Init or Basics one.
                if (preset is null)
                {
                    score -= 1;
                }
                else if (IsStartingPoint(preset))
                {
                    score -= 0.75;
                }

                if (byEar is { } ear && instrument.ModuleId == ear.Item3
                    && preset is not null && preset.Name.Equals(ear.Item4, StringComparison.OrdinalIgnoreCase))
                {
                    // The 50 far outweighs the other bonuses, since role agreement tops out at 10.
                    // Its reason replaces any earlier one.
                    score += 50;
                    why = "chosen by ear against the real plugin when this patch was ported by hand";
                }

                ranked.Add((instrument, preset, score, why));
            }
        }

        // Deterministic order: score, then the module's name, then the preset's.
        return [.. ranked
            .OrderByDescending(c => Math.Round(c.Item3, 6))
            .ThenBy(c => c.Item1.Name, StringComparer.Ordinal)
            .ThenBy(c => c.Item2?.Name ?? "", StringComparer.Ordinal)];
    }

    private static bool IsStartingPoint(Selbevex.Core.Preset preset) =>
        preset.Name.StartsWith("Init", StringComparison.OrdinalIgnoreCase)
        || string.Equals(preset.Category, "Basics", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The best playable installed match for the evidence, with up to two runners-up, or null when
    /// there are no notes, no instruments or nothing to go on.
    /// </summary>
    public static InstrumentMatch? Match(
        InstalledInstruments installed, ReaperPluginPatch patch, string trackName,
        NoteProfile notes,
        Func<InstalledInstrument, Selbevex.Core.Preset?, bool>? playable = null)
    {
        ArgumentNullException.ThrowIfNull(installed);
        ArgumentNullException.ThrowIfNull(patch);
        if (notes.Count == 0 || installed.Modules.Count == 0)
        {
            return null;
        }

        // A null track name reads as empty.
        var evidence = Classify(patch, trackName ?? "", notes);
        if (evidence.Scores.Count == 0)
        {
            return null;
        }
        var ranked = Rank(installed, patch, evidence);
        for (var i = 0; i < ranked.Count; i++)
        {
            var (instrument, preset, score, why) = ranked[i];
            if (playable is not null && !playable(instrument, preset))
            {
                continue;
            }

            var rest = new List<(InstalledInstrument, Selbevex.Core.Preset?)>();
            var seen = new HashSet<string> { instrument.Name };
            // Runners-up come only from below the pick, one per module name, and are not passed
            // through playable.
            for (var j = i + 1; j < ranked.Count && rest.Count < 2; j++)
            {
                if (seen.Add(ranked[j].Item1.Name))
                {
                    rest.Add((ranked[j].Item1, ranked[j].Item2));
                }
            }
            return new InstrumentMatch
            {
                Module = instrument,
                Preset = preset,
                Role = evidence.Primary,
                Score = score,
                Evidence = evidence.Primary is { } role ? evidence.PhrasesFor(role) : [.. evidence.Phrases],
                Because = why,
                RunnersUp = rest
            };
        }

        // The result is null when no candidate is playable.
        return null;
    }

    /// <summary>The reason in words, for the log: what was heard, and what that made of the candidates.</summary>
    public static string Describe(InstrumentMatch match, ReaperPluginPatch patch)
    {
        var was = patch.PresetName.Length > 0
            ? $"\"{patch.Plugin}\" (preset \"{patch.PresetName}\")"
            : $"\"{patch.Plugin}\"";

        var text = $"Replaced {was} with {match.Label}, the closest installed instrument "
            + $"(a best guess by name and part: the plugin's sound was not converted).";

        if (match.Role is { } role)
        {
            text += " It reads as " + ReaperInstrumentKnowledge.Describe(role);
            if (match.Evidence.Count > 0)
            {
                text += " from " + JoinPhrases(match.Evidence);
            }
            text += ".";
        }

        if (match.Because is not null)
        {
            text += " " + Capitalise(match.Because) + ".";
        }
        if (match.RunnersUp.Count > 0)
        {
            text += " Also close: " + string.Join(", ", match.RunnersUp
                .Select(r => r.Preset is null ? r.Module.Name : $"{r.Module.Name} \"{r.Preset.Name}\""))
                + ".";
        }
        return text + " Pick another from the channel's Stack.";
    }

    /// <summary>What the library would add were it installed, for a wrong match the log can act on.</summary>
    public static string? Suggest(InstalledInstruments installed, InstrumentRole? role, InstalledInstrument? picked)
    {
        if (role is not { } wanted)
        {
            return null;
        }

        var knowledge = ReaperInstrumentKnowledge.MadeFor(wanted);
        if (knowledge.Count == 0)
        {
            return null;
        }

        Guid? to = picked is null ? null : picked.ModuleId;
        // There is no suggestion when the picked module is already one made for the role.
        if (to is { } chosen && knowledge.Any(model => model.Module == chosen))
        {
            return null;
        }

        // This takes up to two modules that are not installed, in MadeFor's order of preference.
        var missing = knowledge.Where(model => !installed.Has(model.Module))
            .Select(model => model.Name).Take(2).ToList();
        if (missing.Count == 0)
        {
            return null;
        }

        var those = missing.Count == 1 ? missing[0] : $"{missing[0]} and {missing[1]}";
        return $"{those}, free in the store, {(missing.Count == 1 ? "is" : "are")} made for {ReaperInstrumentKnowledge.Plural(wanted)} and may be closer.";
    }

    /// <summary>"bass, lead and pad", without an Oxford comma.</summary>
    private static string JoinPhrases(IReadOnlyList<string> phrases) => phrases.Count switch
    {
        1 => phrases[0],
        _ => string.Join(", ", phrases.Take(phrases.Count - 1)) + " and " + phrases[^1]
    };

    /// <summary>
    /// Invariant culture keeps the first letter's casing independent of the current culture.
    /// </summary>
    private static string Capitalise(string text) =>
        string.IsNullOrEmpty(text) ? text : char.ToUpper(text[0], CultureInfo.InvariantCulture) + text[1..];

    /// <summary>How much each kind of evidence weighs when a track is classified.</summary>
    public static class Weights
    {
        /// <summary>A plugin known well enough to decide the role on its own.</summary>
        public const double DecisivePlugin = 6;
        /// <summary>The role a known plugin usually plays.</summary>
        public const double PluginRole = 2.5;
        /// <summary>The preset's folder is its author's own file: Pads/, Leads/.</summary>
        public const double Folder = 4;
        /// <summary>The first tag naming a role is the author's headline (bass, arp), what follows is flavour.</summary>
        public const double FirstTag = 3;
        /// <summary>
        /// Each later tag that names a role gets half of FirstTag.
        /// </summary>
        public const double Tag = 1.5;
        /// <summary>
        /// This is split over all hits in the name, as with the other text sources.
        /// </summary>
        public const double PresetName = 3;
        /// <summary>
        /// The track's own name is read without prefix codes.
        /// </summary>
        public const double TrackName = 2;
        /// <summary>
        /// AddNotes uses this for bass, pad and lead, and splits it 0.6/0.4 for short chords. Drums
        /// take a fixed 3 instead.
        /// </summary>
        public const double Notes = 1.5;
    }
}
