using System.Text;
using Selbevex.Audio;

namespace Selbevex.Reaper;

/// <summary>
/// What musicians write, and what the Selbevex modules are called, translated into roles.
/// </summary>
/// <remarks>
/// A filename can be lying about the instrument inside. These tables are the part of that
/// knowledge that is about sound: what a word means and that a lead also answers to "solo".
/// </remarks>
public static class ReaperInstrumentKnowledge
{
    /// <summary>
    /// Words that name an instrument or a kind of part. Several aliases may share a role.
    /// </summary>
    private static readonly Dictionary<string, InstrumentRole[]> Words = BuildWords();

    /// <summary>
    /// This is called from the Words initialiser, which runs before PrefixCodes and the module ids
    /// are set, so it may use only its own tables.
    /// </summary>
    private static Dictionary<string, InstrumentRole[]> BuildWords()
    {
        // Lookups are case-insensitive, so text that Tokens did not lower-case still matches.
        var words = new Dictionary<string, InstrumentRole[]>(StringComparer.OrdinalIgnoreCase);

        // Duplicates within one list collapse through Distinct. For a word in two lists, the roles
        // keep the order of the Add calls, and RolesIn reports them in that order.
        void Add(InstrumentRole role, string[] list)
        {
            foreach (var word in list)
            {
                // A word may name more than one role.
                words[word] = words.TryGetValue(word, out var existing)
                    ? existing.Append(role).Distinct().ToArray()
                    : new[] { role };
            }
        }

        Add(InstrumentRole.Bass, ["bass", "basses", "bassline", "basslines", "sub", "subs", "subbass",
            "reese", "reeses", "808", "wobble", "wob", "wub", "growl", "growler", "neuro", "acid",
            "303", "donk", "lowend"]);

        Add(InstrumentRole.Lead, ["lead", "leads", "solo", "scream", "screamer", "theremin", "hook"]);

        Add(InstrumentRole.Pad, ["pad", "pads", "atmosphere", "atmospheres", "atmo", "atmos",
            "ambient", "ambience", "drone", "drones", "texture", "textures", "evolving", "lush",
            "swell", "swells", "wash", "dream", "soundscape", "soundscapes", "scape", "sustained",
            "warm"]);

        // Guitar words sit with Pluck, as does the physical-model entry in Plugins.
        Add(InstrumentRole.Pluck, ["pluck", "plucks", "plucked", "plucky", "harp", "harps", "pizz",
            "pizzicato", "stab", "stabs", "guitar", "guitars", "nylon", "koto", "zither"]);

        Add(InstrumentRole.Keys, ["keys", "keyboard", "keyboards", "rhodes", "epiano", "wurli",
            "wurlitzer", "clav", "clavinet", "harpsichord", "harpsi", "chord", "chords"]);

        // A bare "grand" or "upright" counts as piano, so a track called "Grand Pad" yields both
        // Piano and Pad.
        Add(InstrumentRole.Piano, ["piano", "pianos", "grand", "upright"]);

        Add(InstrumentRole.Organ, ["organ", "organs", "hammond", "b3"]);

        Add(InstrumentRole.Bell, ["bell", "bells", "mallet", "mallets", "marimba", "vibraphone",
            "vibes", "glock", "glockenspiel", "celesta", "musicbox", "chime", "chimes", "kalimba",
            "xylophone"]);

        Add(InstrumentRole.Strings, ["string", "strings", "violin", "violins", "cello", "cellos",
            "viola", "violas", "orchestra", "orchestral", "solina", "ensemble"]);

        Add(InstrumentRole.Brass, ["brass", "horn", "horns", "trumpet", "trumpets", "trombone",
            "tuba", "braam"]);

        Add(InstrumentRole.Wind, ["flute", "flutes", "wind", "woodwind", "woodwinds", "pipe",
            "pipes", "panpipe", "panpipes", "sax", "saxophone", "clarinet", "oboe", "whistle",
            "ocarina"]);

        Add(InstrumentRole.Choir, ["choir", "choirs", "vocal", "vocals", "voice", "voices", "aah",
            "ooh", "vocoder", "formant", "vowel"]);

        // "808s" is drums while "808" in the bass list is bass. Lookup is by whole token, so the
        // plural is a separate key.
        Add(InstrumentRole.Drums, ["drum", "drums", "drumkit", "kit", "kits", "kick", "kicks",
            "snare", "snares", "hat", "hats", "hihat", "hihats", "percussion", "cymbal", "cymbals",
            "toms", "clap", "claps", "breakbeat", "breaks", "beat", "beats", "perc", "percs",
            "shaker", "shakers", "tambourine", "conga", "congas", "bongo", "bongos", "cowbell",
            "rimshot", "ride", "crash", "808s"]);

        Add(InstrumentRole.Fx, ["fx", "sfx", "riser", "risers", "uplifter", "downlifter", "sweep",
            "sweeps", "impact", "impacts", "noise", "whoosh", "transition", "siren"]);

        Add(InstrumentRole.Arp, ["arp", "arps", "arpeggio", "arpeggios", "arpeggiated",
            "arpeggiating", "sequence", "sequenced", "sequencer", "gated", "gate", "rhythmic",
            "trancegate", "pulse"]);

        // "8bit" is reached only when it is written as one word or joined by Tokens from "8 Bit".
        Add(InstrumentRole.Chip, ["chip", "chiptune", "8bit", "nes", "gameboy", "bitcrushed"]);

        return words;
    }

    /// <summary>Short codes a delivery file puts at the front of its name.</summary>
    private static readonly Dictionary<string, InstrumentRole> PrefixCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["bs"] = InstrumentRole.Bass, ["ba"] = InstrumentRole.Bass, ["bas"] = InstrumentRole.Bass,
        ["sb"] = InstrumentRole.Bass,
        ["ld"] = InstrumentRole.Lead, ["le"] = InstrumentRole.Lead,
        ["pd"] = InstrumentRole.Pad,  ["pa"] = InstrumentRole.Pad,
        ["pl"] = InstrumentRole.Pluck, ["plk"] = InstrumentRole.Pluck,
        ["ky"] = InstrumentRole.Keys, ["kb"] = InstrumentRole.Keys, ["key"] = InstrumentRole.Keys,
        ["ep"] = InstrumentRole.Keys,
        ["pn"] = InstrumentRole.Piano, ["pno"] = InstrumentRole.Piano,
        ["or"] = InstrumentRole.Organ, ["org"] = InstrumentRole.Organ,
        ["bl"] = InstrumentRole.Bell,  ["bel"] = InstrumentRole.Bell, ["mlt"] = InstrumentRole.Bell,
        ["st"] = InstrumentRole.Strings, ["str"] = InstrumentRole.Strings,
        ["br"] = InstrumentRole.Brass, ["brs"] = InstrumentRole.Brass,
        ["vx"] = InstrumentRole.Choir, ["vox"] = InstrumentRole.Choir,
        ["dr"] = InstrumentRole.Drums, ["dk"] = InstrumentRole.Drums, ["perc"] = InstrumentRole.Drums,
        ["fx"] = InstrumentRole.Fx, ["sfx"] = InstrumentRole.Fx,
        ["sq"] = InstrumentRole.Arp, ["seq"] = InstrumentRole.Arp, ["arp"] = InstrumentRole.Arp,
    };

    /// <summary>How alike two roles are. A near miss scores, it does not match.</summary>
    private static readonly InstrumentRole[][] RelatedGroups =
    [
        [InstrumentRole.Pluck, InstrumentRole.Arp, InstrumentRole.Bell],
        [InstrumentRole.Pluck, InstrumentRole.Keys],
        [InstrumentRole.Keys, InstrumentRole.Piano, InstrumentRole.Organ],
        [InstrumentRole.Pad, InstrumentRole.Strings, InstrumentRole.Choir],
        [InstrumentRole.Lead, InstrumentRole.Wind, InstrumentRole.Brass],
        [InstrumentRole.Brass, InstrumentRole.Strings],
    ];

    /// <summary>
    /// These fields must stay above Plugins and ChosenByEar, which read them. Static initialisers
    /// run in textual order, so a use placed earlier would see the fields' default value instead of
    /// the module ids.
    /// </summary>
    private static readonly Guid Bifrost = BifrostModule.DefinitionId;
    private static readonly Guid Freyja = FreyjaModule.DefinitionId;
    private static readonly Guid Kenobi = KenobiModule.DefinitionId;
    private static readonly Guid Laufeyson = LaufeysonModule.DefinitionId;
    private static readonly Guid Modyssey = ModysseyModule.DefinitionId;
    private static readonly Guid LadderOne = LadderOneModule.DefinitionId;
    private static readonly Guid Rat030 = Rat030Module.DefinitionId;
    private static readonly Guid Rhodine = RhodineModule.DefinitionId;
    private static readonly Guid Bueller = BuellerModule.DefinitionId;
    private static readonly Guid Cloudform = CloudformModule.DefinitionId;
    private static readonly Guid Plucktopus = PlucktopusModule.DefinitionId;
    private static readonly Guid BankManager = BankManagerModule.DefinitionId;
    private static readonly Guid Chip = ChipModule.DefinitionId;
    private static readonly Guid SynthKit = SynthDrumKitModule.DefinitionId;

    /// <summary>
    /// How a name written into a Reaper project is read, and what using it means.
    /// </summary>
    /// <param name="Names">Alternatives, most specific first. A long name contains a short one.</param>
    /// <param name="Role">What the name says, when it says a role.</param>
    /// <param name="Family">Which of the in-house module lines this <i>is</i>, when it is one.</param>
    /// <param name="Decisive">When <c>false</c>, the name only <i>suggests</i>.</param>
    /// <param name="Kind">What it is, for the report.</param>
    public sealed record KnownPlugin(
        string[] Names,
        InstrumentRole? Role,
        Guid? Family,
        bool Decisive,
        string Kind);

    /// <summary>
    /// The plugins a project's parts can name, and what each one is.
    /// </summary>
    /// <remarks>
    /// <para><b>Longest names first within an entry.</b> <c>"Electric Piano"</c> contains
    /// <c>"Piano"</c>, so the more specific name has to be tried first.</para>
    /// </remarks>
    public static IReadOnlyList<KnownPlugin> Plugins { get; } =
    [
        // ==== Drum machines. One each: the plugin is the instrument. ==============
        new(["Battery", "Addictive Drums", "EZdrummer", "Superior Drummer", "SSD5",
            "Steven Slate Drums", "Sitala", "Kick 2", "Kick 3", "Microtonic", "XO", "Geist",
            "DrumGizmo", "MT Power Drum", "Drumlab", "Drum Rack", "Groove Agent", "BFD",
            "Spark", "Nerve", "Tremor", "Punchbox", "Drumazon", "Drumatic", "Nithonat", "Bazzism",
            "ReaDrums", "Drum"],
            InstrumentRole.Drums, SynthKit, Decisive: true, "a drum instrument"),

        // ==== Pianos and keys. ====================================================
        new(["Pianoteq", "Ivory", "NeoPiano", "Keyscape Piano", "Noire", "The Grandeur",
            "Una Corda", "Addictive Keys", "Piano V", "Grand", "Alicia's Keys", "Maverick",
            "Upright"],
            InstrumentRole.Piano, BankManager, Decisive: true, "a piano"),
        new(["Lounge Lizard", "Mark I", "Stage-73", "Stage 73", "Scarbee", "Wurli",
            "Rhodes", "Keyscape", "Electric Piano", "mda ePiano", "Clavinet", "Clav V"],
            InstrumentRole.Keys, Rhodine, Decisive: true, "an electric piano"),
        new(["Piano"],
            InstrumentRole.Piano, BankManager, Decisive: true, "a piano"),
        new(["B-3", "B3", "Organ", "VB3", "Blue3", "Vox Continental", "Farfisa", "Hammond"],
            InstrumentRole.Organ, BankManager, Decisive: true, "an organ"),

        // ==== Strings. =============================================================
        new(["Solina", "String Machine", "Stringer", "Eminent"],
            InstrumentRole.Strings, Bueller, Decisive: true, "a string machine"),
        new(["BBC Symphony", "Symphony Series", "Session Strings", "Albion", "Strings"],
            InstrumentRole.Strings, Bueller, Decisive: true, "a string library"),

        // ==== Physical models. =====================================================
        new(["Chromaphone", "Strum", "Tension", "Ample Guitar", "Guitar"],
            InstrumentRole.Pluck, Plucktopus, Decisive: false, "a physical model"),

        // ==== Chip. ================================================================
        new(["chipsounds", "chipsynth", "Magical 8bit", "Magical8bit", "Chip32", "NES",
            "Famisynth", "PAPU", "Plogue"],
            InstrumentRole.Chip, Chip, Decisive: true, "a chip synth"),

        // ==== Families. ============================================================
        new(["ABL3", "Phoscyon", "RB-338", "TB-303", "TB303", "Bassline 101", "BassLine-101",
            "Acid", "303"],
            InstrumentRole.Bass, Rat030, Decisive: false, "a 303-style bass synth"),
        new(["Mini V", "Minimoog", "Model D", "Monark", "Mininon", "Moog", "Model 15",
            "Subsequent", "MonoPoly"],
            null, LadderOne, Decisive: false, "a Moog-style synth"),
        new(["TAL-U-NO", "TAL U-NO", "U-No-62", "Juno", "JUNO", "Jun-6", "Jup-8", "Jupiter"],
            null, Freyja, Decisive: false, "a Roland-style polysynth"),
        new(["OB-X", "OBXd", "OB-Xd", "OB-Xa", "Obsession", "Oberheim", "Prophet",
            "Repro-5", "Pro-5", "CS-80", "CS80"],
            null, Kenobi, Decisive: false, "an analogue polysynth"),
        new(["Dexed", "DX7", "FM8", "Sytrus", "Operator", "FM-X", "Octopus", "Opal"],
            null, Modyssey, Decisive: false, "an FM synth"),
        new(["Sylenth", "Spire", "Nord", "Virus", "Hive", "Diva", "Repro-1", "Ana 2", "Ana2",
            "Dune", "Avenger", "Electra", "Zebra", "Surge", "TAL-Sampler", "Synth1", "Synplant", "Tyrell", "Podolski",
            "OB-6", "Sub 37", "Minilogue", "Monologue"],
            null, Laufeyson, Decisive: false, "a virtual analogue synth"),
        new(["Phase Plant", "Massive", "Pigments", "Icarus", "Europa", "Wavetable", "Codex",
            "Blade", "Razor", "Largo", "Parallax", "Iris", "Kaivo"],
            null, null, Decisive: false, "a wavetable synth"),
        new(["Absynth", "Padshop", "Granulator", "Quanta", "Portal", "Atmosphere", "Arcade"],
            InstrumentRole.Pad, Cloudform, Decisive: false, "a pad and texture synth"),

        // ==== Samplers. This names the CONTAINER, not the part: Kontakt holding a piano ======
        // says nothing about the piano.
        new(["Omnisphere", "Kontakt", "Nexus", "LABS", "Sforzando", "DecentSampler",
            "Decent Sampler", "HALion", "SampleTank", "Keyzone", "Spitfire LABS", "UVI",
            "Falcon", "Serum", "Vital", "ReaSamplOmatic", "Sampler", "Simpler",
            "TX16Wx", "Splice"],
            null, null, Decisive: false, "a sampler or rompler"),
    ];

    /// <summary>
    /// Presets whose module was chosen by ear. A regression test reads this rather than
    /// restating it.
    /// </summary>
    public static IReadOnlyList<(string Plugin, string Stem, Guid Preferred, string Lesson)> ChosenByEar { get; } =
    [
        ("Phase Plant", "Sawophysical", Kenobi, "Muted Pluck"),
        ("Phase Plant", "Future Is Here", Laufeyson, "Hoover Bass"),
        ("Phase Plant", "Eight And A Half", Bifrost, "Cathedral"),
        ("Phase Plant", "I Saw A Sine", Rat030, "Factory Saw"),
        ("Phase Plant", "Alodyian Flute", Cloudform, "Glass Keys"),
    ];

    /// <summary>Patch modules that belong to each role - the ones built for them.</summary>
    public static IReadOnlyList<(Guid Module, string Name)> MadeFor(InstrumentRole role) => role switch
    {
        InstrumentRole.Bass => [(Rat030, "Rat 030"), (LadderOne, "LadderOne"), (Laufeyson, "Laufeyson")],
        InstrumentRole.Lead => [(Laufeyson, "Laufeyson"), (Bifrost, "Bifrost"), (LadderOne, "LadderOne")],
        InstrumentRole.Pad => [(Cloudform, "Cloudform"), (Bifrost, "Bifrost"), (Freyja, "Freyja")],
        InstrumentRole.Pluck => [(Plucktopus, "Plucktopus"), (Kenobi, "Kenobi"), (Bifrost, "Bifrost")],
        InstrumentRole.Keys => [(Rhodine, "Rhodine"), (Modyssey, "Modyssey"), (BankManager, "Bank Manager")],
        InstrumentRole.Piano => [(BankManager, "Bank Manager"), (Rhodine, "Rhodine")],
        InstrumentRole.Organ => [(Bifrost, "Bifrost"), (BankManager, "Bank Manager")],
        InstrumentRole.Bell => [(Modyssey, "Modyssey"), (Plucktopus, "Plucktopus")],
        InstrumentRole.Strings => [(Bueller, "Bueller"), (Freyja, "Freyja"), (Cloudform, "Cloudform")],
        InstrumentRole.Brass => [(Kenobi, "Kenobi"), (Bifrost, "Bifrost")],
        InstrumentRole.Wind => [(Bifrost, "Bifrost"), (Cloudform, "Cloudform")],
        InstrumentRole.Choir => [(Cloudform, "Cloudform"), (Bifrost, "Bifrost")],
        InstrumentRole.Fx => [(Bifrost, "Bifrost")],
        InstrumentRole.Arp => [(Bifrost, "Bifrost"), (Kenobi, "Kenobi")],
        _ => [],
    };

    /// <summary>
    /// Splits a name into lower-case words, at anything that is not a letter or digit and
    /// where a capital follows a small letter.
    /// </summary>
    public static List<string> Tokens(string text)
    {
        var tokens = new List<string>();
        // Null or empty text gives an empty list, so RolesIn finds nothing rather than failing.
        if (string.IsNullOrEmpty(text))
        {
            return tokens;
        }

        var word = new StringBuilder();

        void Flush()
        {
            if (word.Length > 0)
            {
                // Invariant lower-casing keeps Word lookups and the "8"/"bit" join independent of
                // the current culture.
                tokens.Add(word.ToString().ToLowerInvariant());
            }
            word.Clear();
        }

        foreach (var c in text)
        {
            // Separators are dropped. A run of them yields no empty token, because Flush skips an
            // empty word.
            if (!char.IsLetterOrDigit(c))
            {
                Flush();
                continue;
            }
            // camelCase is split only where a capital follows a small letter. "DubBass" gives
            // "dub" and "bass", but "TB303" and "LFO" stay whole. "808Bass" also stays one token,
            // because a digit is not lower-case.
            if (word.Length > 0 && char.IsUpper(c) && char.IsLower(word[word.Length - 1]))
            {
                Flush();
            }
            word.Append(c);
        }
        // This flushes the last word, which no separator follows.
        Flush();

        // "8 Bit" is one word.
        for (var i = 0; i + 1 < tokens.Count; i++)
        {
            // "8-bit" and "8_bit" are joined as well, since the separator is already dropped.
            // "8Bit" needs no join, because a capital after a digit does not split. After a join,
            // the same index is compared with its new neighbour.
            if (tokens[i] == "8" && tokens[i + 1] == "bit")
            {
                tokens[i] = "8bit";
                tokens.RemoveAt(i + 1);
            }
        }

        return tokens;
    }

    /// <summary>Everything the file name alone says, prefix code included.</summary>
    public static List<(InstrumentRole Role, string Evidence)> RolesIn(string text, bool descriptorOnly = false)
    {
        var found = new List<(InstrumentRole, string)>();
        var tokens = Tokens(text);

        for (var i = 0; i < tokens.Count; i++)
        {
            var token = tokens[i];

            // Words are checked first. A code that is also a word ("fx", "sfx", "arp", "perc") is
            // therefore read as a word wherever it stands, whatever descriptorOnly says.
            if (Words.TryGetValue(token, out var roles))
            {
                foreach (var role in roles)
                {
                    // A word with several roles gives one entry per role, all under the same
                    // token.
                    found.Add((role, token));
                }
            }
            // "BS" at the start of "BS Knob Wob 06" - but not in the middle of a name, and
            // not when the code is the whole name.
            else if (i == 0 && descriptorOnly && tokens.Count > 1 && PrefixCodes.TryGetValue(token, out var code))
            {
                // The evidence shows the code upper-cased. Each hit is a separate entry even when
                // the role repeats: "BS Knob Wob 06" gives Bass from "BS" and again from "wob",
                // and callers split a source's weight over both.
                found.Add((code, token.ToUpperInvariant()));
            }
        }

        // The list is empty when nothing matched, and the same role may appear several times.
        return found;
    }

    /// <summary>Whether two roles are the same or at least neighbours.</summary>
    public static bool Related(InstrumentRole a, InstrumentRole b)
    {
        if (a == b)
        {
            return true;
        }
        foreach (var group in RelatedGroups)
        {
            // Relatedness is symmetric but not transitive. Pluck neighbours Keys and Keys
            // neighbours Piano, yet Pluck and Piano are unrelated.
            if (Array.IndexOf(group, a) >= 0 && Array.IndexOf(group, b) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The known plugin a name refers to, or <c>null</c>.
    /// </summary>
    /// <remarks>
    /// Reaper writes plugin names in several ways - <c>"Phase Plant (Kilohearts)"</c>,
    /// <c>"TAL-U-NO-62 (Togu Audio Line)"</c>, <c>"VSTi: Alchemy"</c> - so an alias is
    /// looked for anywhere in the name.
    /// </remarks>
    public static KnownPlugin? Find(string plugin)
    {
        if (string.IsNullOrWhiteSpace(plugin))
        {
            return null;
        }
        // Entries are tried in list order, and the first alias found in any of them wins. An entry
        // that must beat a shorter alias elsewhere therefore has to come earlier. "Keyscape Piano"
        // hits the piano entry before the keys entry's "Keyscape", and "Electric Piano" hits the
        // keys entry before the bare "Piano" one.
        foreach (var entry in Plugins)
        {
            foreach (var name in entry.Names)
            {
                // As a whole word, not a substring or the start of one.
                if (ContainsWords(plugin, name))
                {
                    return entry;
                }
            }
        }
        return null;
    }

    /// <summary>Whether <paramref name="phrase"/> occurs in <paramref name="text"/> as words.</summary>
    /// <remarks>A letter or digit on either side means it is cut inside a word - "Spirit" is not "Spire".</remarks>
    internal static bool ContainsWords(string text, string phrase)
    {
        var at = 0;
        // The loop stops once less text is left than the phrase is long. Text must not be null;
        // Find screens out null and blank names before calling.
        while (at <= text.Length - phrase.Length)
        {
            var start = text.IndexOf(phrase, at, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                return false;
            }

            // Any character that is not a letter or digit counts as an edge, so hyphens and
            // brackets work. "TAL-U-NO-62 (Togu Audio Line)" contains "TAL-U-NO" because a hyphen
            // follows it.
            var bounded = (start == 0 || !char.IsLetterOrDigit(text[start - 1]))
                && (start + phrase.Length >= text.Length || !char.IsLetterOrDigit(text[start + phrase.Length]));
            if (bounded)
            {
                return true;
            }

            // A hit cut inside a word does not end the search; it resumes one character later. In
            // "Spirit Spire" the hit at 0 fails on the following "i", and the next one, at 7, is
            // bounded.
            at = start + 1;
        }

        return false;
    }

    /// <summary>
    /// The role a patch module is known to play, or else the one its preset category names.
    /// </summary>
    public static InstrumentRole? ModuleRole(Guid? moduleId, string category)
    {
        // A fixed module role beats the category, so LadderOne always reads as Bass even though
        // MadeFor also offers it for leads. A null moduleId matches none of these and falls
        // through to the category.
        if (moduleId == Rat030 || moduleId == LadderOne)
        {
            return InstrumentRole.Bass;
        }
        if (moduleId == Rhodine)
        {
            return InstrumentRole.Keys;
        }
        if (moduleId == Bueller)
        {
            return InstrumentRole.Strings;
        }
        if (moduleId == Cloudform)
        {
            return InstrumentRole.Pad;
        }
        if (moduleId == Plucktopus)
        {
            return InstrumentRole.Pluck;
        }
        if (moduleId == Chip)
        {
            return InstrumentRole.Chip;
        }
        if (moduleId == SynthKit)
        {
            return InstrumentRole.Drums;
        }

        // The category must match exactly, case included. Any other category, such as "Pluck",
        // "Fx" or "Arp", gives null.
        return category switch
        {
            "Bass" => InstrumentRole.Bass,
            "Lead" => InstrumentRole.Lead,
            "Pad" => InstrumentRole.Pad,
            "Keys" => InstrumentRole.Keys,
            "Organ" => InstrumentRole.Organ,
            "Strings" => InstrumentRole.Strings,
            "Brass" => InstrumentRole.Brass,
            "Drums" or "Percussion" => InstrumentRole.Drums,
            "Chip" => InstrumentRole.Chip,
            _ => null,
        };
    }

    /// <summary>
    /// Roles not listed fall back to the enum name in lower case.
    /// </summary>
    public static string Describe(InstrumentRole role) => role switch
    {
        InstrumentRole.Bass => "a bass",
        InstrumentRole.Lead => "a lead",
        InstrumentRole.Pad => "a pad",
        InstrumentRole.Pluck => "a pluck",
        InstrumentRole.Keys => "keys",
        InstrumentRole.Piano => "a piano",
        InstrumentRole.Organ => "an organ",
        InstrumentRole.Bell => "a bell or mallet",
        InstrumentRole.Strings => "strings",
        InstrumentRole.Brass => "brass",
        InstrumentRole.Wind => "a wind instrument",
        InstrumentRole.Choir => "a choir or vocal",
        InstrumentRole.Drums => "drums",
        InstrumentRole.Fx => "an effect sound",
        InstrumentRole.Arp => "an arpeggio or sequence",
        InstrumentRole.Chip => "a chip sound",
        _ => role.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// The fallback appends "s" to the lower-cased enum name, giving "pads", "leads", "plucks",
    /// "pianos" and "organs".
    /// </summary>
    public static string Plural(InstrumentRole role) => role switch
    {
        InstrumentRole.Bass => "basses",
        InstrumentRole.Keys => "keys",
        InstrumentRole.Strings => "strings",
        InstrumentRole.Brass => "brass",
        InstrumentRole.Drums => "drums",
        InstrumentRole.Fx => "effect sounds",
        InstrumentRole.Arp => "arpeggios",
        InstrumentRole.Choir => "choirs",
        InstrumentRole.Chip => "chip sounds",
        InstrumentRole.Bell => "bells",
        InstrumentRole.Wind => "wind parts",
        _ => role.ToString().ToLowerInvariant() + "s",
    };
}
