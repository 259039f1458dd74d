/*
 * Turns REAPER project text into a song, with notes on whatever does not come across. ImportText
 * parses the text and sets the tempo and the master channel, then takes the tracks in order,
 * building each one's channel, plug-ins and clips. After that come a pass for sends and a pass for
 * envelopes, then the deferred instrument matching and the Speedrum pad cleanup. TempoMap turns
 * REAPER's seconds into the song's beats, bars and ticks. Run holds the state one import shares:
 * the result's caches of decoded media, shared patterns and plug-in automation resolvers. Effects
 * must run before Envelopes, because Envelopes finds each plug-in's automation by the node that
 * Effects registered.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Linq;
using Selbevex.Audio;
using Selbevex.Audio.Metrics;
using Selbevex.Legacy;

namespace Selbevex.Reaper;

/// <summary>
/// How a REAPER project is imported.
/// </summary>
public sealed class ReaperImportOptions
{
    /// <summary>
    /// Hosted makes Run.Effects drop every readable plug-in with a note. Replace also makes
    /// MediaReferences list the samples of Speedrum kits.
    /// </summary>
    public ReaperPluginMode Plugins { get; init; }
    /// <summary>
    /// When false, a non-empty master chain is left out and a note says so.
    /// </summary>
    public bool MasterFx { get; init; }
    public bool CompressMedia { get; init; }

    /// <summary>How a chosen file's bytes are read.</summary>
    public Func<string, byte[]>? ReadFile { get; init; }

    /// <summary>How a media path becomes the bytes its samples are read from.</summary>
    public Func<string, byte[]>? ReadMedia { get; init; }

    /// <summary>
    /// Gets one message per track, "Track n of m: name", before that track is converted.
    /// </summary>
    public IProgress<string>? Progress { get; init; }

    /// <summary>Whether the project's media is loaded.</summary>
    public bool LoadMedia { get; init; } = true;

    public InstalledInstruments? Instruments { get; init; }

    /// <summary>Whether the import is verbose.</summary>
    public bool Verbose { get; init; } = true;
    /// <summary>
    /// Checked before each track and each plug-in. A cancelled import throws and returns no partial
    /// result.
    /// </summary>
    public CancellationToken Cancellation { get; init; }
}

/// <summary>
/// Turns a REAPER project into a song: its tracks and folders into channels, MIDI items into shared patterns and
/// their clips, audio items into wave-bank samples and clips, the tempo, time signature and markers, the sends,
/// the envelopes into automation lanes, and each plug-in into a built-in device, a converted instrument, an
/// installed instrument or nothing, with a note for everything that does not come across.
/// </summary>
public static class ReaperProjectImporter
{
    /// <summary>
    /// Every seconds-to-tick conversion and every bar count in this file is in these units.
    /// </summary>
    private const int TicksPerBar = Selbevex.Core.LoopClip.TicksPerBar;
    /// <summary>
    /// The channel name given to notes that belong to the whole project rather than to one track.
    /// </summary>
    private const string ProjectNote = "Project";

    /// <summary>Reads the project file with <see cref="ReaperImportOptions.ReadFile"/> (the disk when unset) and imports it.</summary>
    public static ReaperImportResult Import(string projectPath, ReaperImportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Without ReadFile the path is read from disk. The bytes are always decoded as UTF-8.
        byte[] bytes = (options.ReadFile ?? File.ReadAllBytes)(projectPath);
        return ImportText(System.Text.Encoding.UTF8.GetString(bytes), projectPath, options);
    }

    /// <summary>
    /// Imports a project's text. Media paths are read through <see cref="ReaperImportOptions.ReadMedia"/>, else
    /// relative to the project's folder. Text that is no REAPER project throws <see cref="InvalidDataException"/>;
    /// everything else that cannot come across is a note in the result.
    /// </summary>
    public static ReaperImportResult ImportText(string rppText, string projectPath, ReaperImportOptions options)
    {
        ArgumentNullException.ThrowIfNull(rppText);
        ArgumentNullException.ThrowIfNull(options);
        // This is the only check that the text is a project. Everything past it becomes notes
        // rather than exceptions.
        var project = RppNode.Parse(rppText).Child("REAPER_PROJECT")
            ?? throw new InvalidDataException($"\"{Path.GetFileName(projectPath)}\" is not a REAPER project: it does not open with <REAPER_PROJECT.");

        // Token 1 is the BPM, token 2 the beats per bar and token 3 the beat unit. Missing tokens
        // give 120 BPM in 4/4. For example, 127.5 rounds to 128 and anything under 20 becomes 20.
        var tempo = project.Line("TEMPO");
        var song = new Selbevex.Core.Song
        {
            Name = Path.GetFileNameWithoutExtension(projectPath ?? "") is { Length: > 0 } n ? n : "REAPER project",
            Bpm = (int)Math.Round(Math.Clamp(RppNode.ParseDouble(tempo?.ElementAtOrDefault(1), 120), 20, 999)),
            BeatsPerBar = Math.Clamp((int)RppNode.ParseDouble(tempo?.ElementAtOrDefault(2), 4), 1, 32),
            BeatUnit = Math.Clamp((int)RppNode.ParseDouble(tempo?.ElementAtOrDefault(3), 4), 1, 32),
        };
        // Folder falls back to "." so that ReadMedia can always join a relative path onto it.
        var result = new ReaperImportResult
        {
            Song = song,
            Options = options,
            Folder = Path.GetDirectoryName(projectPath ?? "") is { Length: > 0 } folder ? folder : ".",
        };
        // TempoMap reads the base tempo as a double, so Report can say how far the whole-number
        // song tempo is from it.
        var map = new TempoMap(project, song);
        var run = new Run(result, map);

        // Block openers are lines starting with '<' and closers are lines starting with '>'. For
        // example, 40 openers and 37 closers report 3 unclosed blocks. Zero or a negative count
        // says nothing.
        int open = rppText.Split('\n').Count(l => l.TrimStart().StartsWith('<')) - rppText.Split('\n').Count(l => l.Trim().StartsWith('>'));
        if (open > 0)
            Note(result, ProjectNote, $"The project file ends early ({open} of its blocks are not closed); what it holds up to there was imported.");
        // Tempo notes and markers come before any track, so the project-wide notes lead the list.
        map.Report(result);
        run.Markers(project);

        // Position -1 keeps the master ahead of the tracks, which are numbered from 0.
        // MASTER_VOLUME's first token is a linear gain.
        var master = new Selbevex.Core.Channel
        {
            Name = "Master", IsMaster = true, Position = -1,
            MixerVolume = Selbevex.Legacy.Expression.FaderLaw.FromGain(project.Num("MASTER_VOLUME", 1, 1)),
        };
        song.Channels.Add(master);
        if (project.Child("MASTERFXLIST") is { } masterFx && masterFx.Children.Count > 0)
        {
            if (options.MasterFx) run.Effects(master, masterFx);
            else Note(result, master.Name, "The master track's effects were left out, as the import was asked to.");
        }

        // Holds the ids of the folder channels that are open. Each new track's parent is the top
        // of the stack at the moment the track is made.
        var parents = new Stack<Guid>();
        var tracks = project.AllChildren("TRACK").ToList();
        var channels = new List<Selbevex.Core.Channel>();
        foreach (var track in tracks)
        {
            options.Cancellation.ThrowIfCancellationRequested();
            // A nameless track is called by its 1-based place, so the third track becomes "Track
            // 3". VOLPAN's token 1 is a linear gain and token 2 is the pan, clamped to -1..1.
            // MUTESOLO's tokens 1 and 2 are mute and solo.
            var channel = new Selbevex.Core.Channel
            {
                Name = track.Str("NAME") is { Length: > 0 } name ? name : $"Track {channels.Count + 1}",
                Position = channels.Count,
                ParentId = parents.Count > 0 ? parents.Peek() : null,
                MixerVolume = Selbevex.Legacy.Expression.FaderLaw.FromGain(track.Num("VOLPAN", 1, 1)),
                Pan = (float)Math.Clamp(track.Num("VOLPAN", 2, 0), -1, 1),
                IsMuted = track.Int("MUTESOLO", 1) != 0,
                IsSolo = track.Int("MUTESOLO", 2) != 0,
                ColorArgb = Colour(track.Int("PEAKCOL")),
            };
            options.Progress?.Report($"Track {channels.Count + 1} of {tracks.Count}: {channel.Name}");
            song.Channels.Add(channel);
            channels.Add(channel);
            result.Tracks++;

            // ISBUS 1 1 opens a folder; ISBUS 2 -n closes n of them after this track.
            int depth = track.Int("ISBUS", 2);
            // The ParentId was set above, before this push, so a folder track is never its own
            // child.
            if (track.Int("ISBUS", 1) == 1 && depth > 0) parents.Push(channel.Id);
            // A negative depth pops that many levels after this track, which keeps its own parent.
            // For example, ISBUS 2 -2 on the last child of a nested folder closes both folders.
            // Popping stops at an empty stack.
            for (int i = 0; i < -depth && parents.Count > 0; i++) parents.Pop();

            // Run.Effects fills result.Automation and PendingInstruments, which later passes read.
            if (track.Child("FXCHAIN") is { } fx) run.Effects(channel, fx);
            foreach (var item in track.AllChildren("ITEM")) run.Item(channel, item);
        }

        // Sends are written on the track that receives them, naming the sending track by its index.
        for (int t = 0; t < tracks.Count; t++)
            run.Receives(tracks[t], channels[t], channels);
        // Envelopes appends a Gain after the converted chain and resolves plug-in automation
        // through result.Automation, so it needs every Effects call done first.
        for (int t = 0; t < tracks.Count; t++)
            run.Envelopes(tracks[t], channels[t]);

        // Instruments that were not converted are matched only now, when every track's patterns
        // exist. The channel ids all come from channels made above, so First finds each one.
        foreach (var (channelId, block) in result.PendingInstruments)
            ReaperInstrumentFallback.Run(song.Channels.First(c => c.Id == channelId), song, block, result);
        // Speedrum channels lose the notes that no pad plays. The count is totalled over the
        // channel's patterns and noted once per channel.
        foreach (var channelId in result.SpeedrumChannels)
        {
            var channel = song.Channels.First(c => c.Id == channelId);
            int removed = ReaperInstrumentFallback.PatternsOf(channel, song).Sum(ReaperSpeedrum.RemoveNotesWithNoPad);
            if (removed > 0)
                ReaperInstruments.Add(result.Notes, channel.Name, $"{removed} note{(removed == 1 ? "" : "s")} outside Capacitor's sixteen pads (notes 36 to 51) were removed.");
        }

        // Each clip's end tick is rounded up to whole bars and the largest is kept. For example, a
        // clip ending one tick into bar 4 counts 4 bars. A song with no clips is 0 bars long.
        song.LengthBars = song.Channels.SelectMany(c => c.Clips)
            .Select(c => (c.EffectiveStartTick + c.EffectiveLengthTicks + TicksPerBar - 1) / TicksPerBar).DefaultIfEmpty(0).Max();
        // A non-verbose import keeps only the notes that report something lost.
        if (!options.Verbose) result.Notes.RemoveAll(note => !note.Lost);
        song.ConversionNotes = result.Notes;
        song.ConversionJustHappened = true;
        return result;
    }

    /// <summary>
    /// The media paths the project's items name, each once, in the order met; with plug-ins replaced, the samples
    /// of the Speedrum kits the replacement plays too.
    /// </summary>
    public static IReadOnlyList<string> MediaReferences(string rppText, ReaperPluginMode plugins)
    {
        // Paths are kept in the order first met. Duplicates are dropped by an ordinal comparison,
        // so a path written with a different case counts twice.
        var paths = new List<string>();
        void Add(string path)
        {
            if (path.Length > 0 && !paths.Contains(path, StringComparer.Ordinal)) paths.Add(path);
        }
        void Walk(RppNode node)
        {
            // Any SOURCE that names a FILE counts, including one nested inside a SECTION, unless
            // it is a MIDI source.
            if (node.Tag == "SOURCE" && node.Str("FILE") is { } file && !IsMidi(node)) Add(file);
            // The Speedrum samples are listed only in Replace mode, since only then does the
            // converted kit play them. Blocks that do not read as plug-ins are skipped.
            if (plugins == ReaperPluginMode.Replace && node.Tag == "VST"
                && ReaperVstBlock.ReadPlugin(node) is { } block && ReaperSpeedrum.IsSpeedrum(block))
                foreach (var pad in ReaperSpeedrum.Read(block)?.Pads ?? [])
                    Add(pad.SamplePath);
            // Recurses through the whole tree, so items inside every track and take are reached.
            foreach (var child in node.Children) Walk(child);
        }
        Walk(RppNode.Parse(rppText ?? ""));
        return paths;
    }

    /// <summary>
    /// Both MIDI and MIDIPOOL sources hold their events inline and are turned into patterns rather
    /// than media.
    /// </summary>
    private static bool IsMidi(RppNode source) => source.Args.Count > 0 && source.Args[0] is "MIDI" or "MIDIPOOL";

    /// <summary>
    /// Each note is stamped with the current UTC time. Notes default to reporting a loss.
    /// </summary>
    internal static void Note(ReaperImportResult result, string channel, string text, bool lost = true) =>
        ReaperInstruments.Add(result.Notes, channel, text, lost);

    /// <summary>REAPER's colour: the OS's 0xBBGGRR with bit 24 set when a colour is chosen.</summary>
    private static uint Colour(int reaper) =>
        (reaper & 0x1000000) == 0 ? 0u
            : 0xFF000000u | (uint)(reaper & 0xFF) << 16 | (uint)(reaper >> 8 & 0xFF) << 8 | (uint)(reaper >> 16 & 0xFF);

    /// <summary>REAPER's tempo envelope: seconds into quarter notes, and into the song's bars and ticks.</summary>
    private sealed class TempoMap
    {
        /// <summary>
        /// Each point holds its time in seconds, its BPM, whether it ramps to the next point, and a
        /// signature text such as "6/8", which is empty when the point has none. points[0] always
        /// sits at time 0.
        /// </summary>
        private readonly List<(double Time, double Bpm, bool Ramp, string Signature)> points = [];
        private readonly Selbevex.Core.Song song;

        public TempoMap(RppNode project, Selbevex.Core.Song song)
        {
            this.song = song;
            // The project's TEMPO value becomes the base point. A point from the envelope at time
            // 0 replaces it.
            double bpm = RppNode.ParseDouble(project.Str("TEMPO"), 120);
            points.Add((0, bpm, false, ""));
            foreach (var pt in project.Child("TEMPOENVEX")?.AllLines("PT") ?? [])
            {
                // Points with no time, a negative time or a non-positive tempo are skipped.
                double time = RppNode.ParseDouble(pt.ElementAtOrDefault(1), -1), value = RppNode.ParseDouble(pt.ElementAtOrDefault(2), 0);
                if (time < 0 || value <= 0) continue;
                // The shape is 1 for a jump, 0 for a ramp to the next point; a time signature rides on the 4th token.
                string signature = "";
                // The low 16 bits are the numerator and the high 16 the denominator. For example,
                // 0x80006 gives "6/8".
                if (int.TryParse(pt.ElementAtOrDefault(4), out int sig) && sig > 0)
                    signature = $"{sig & 0xFFFF}/{sig >> 16}";
                // A shape token of "0" marks a ramp. Any other value holds the tempo until the
                // next point.
                var point = (time, value, pt.ElementAtOrDefault(3) == "0", signature);
                // Anything within a nanosecond of zero replaces the base point rather than adding
                // a second point at the start.
                if (time <= 1e-9) points[0] = point;
                else points.Add(point);
            }
            // QuarterNotes walks the points in order, so they must be sorted by time.
            points.Sort((a, b) => a.Time.CompareTo(b.Time));
        }

        /// <summary>Quarter notes from the start to <paramref name="seconds"/>.</summary>
        public double QuarterNotes(double seconds)
        {
            // Integrates the tempo over each segment up to the given time, using the average of
            // the BPM at both ends. A ramp's end value is interpolated at the cut-off time. For
            // example, 120 held for 10 s gives 20 quarter notes. A ramp from 120 at 0 s to 180 at
            // 10 s, read at 5 s, averages 135 and gives 11.25.
            double qn = 0;
            for (int i = 0; i < points.Count; i++)
            {
                double start = points[i].Time;
                // A time at or before a point's start ends the sum, so zero or negative seconds
                // give 0.
                if (seconds <= start) break;
                // The last point's tempo runs on without end, and it never ramps because it has no
                // next point.
                double end = i + 1 < points.Count ? Math.Min(points[i + 1].Time, seconds) : seconds;
                double from = points[i].Bpm;
                double to = points[i].Ramp && i + 1 < points.Count
                    ? from + (points[i + 1].Bpm - from) * (end - start) / Math.Max(1e-9, points[i + 1].Time - start)
                    : from;
                qn += (from + to) / 2 * (end - start) / 60;
            }
            return qn;
        }

        /// <summary>
        /// Quarter notes become beats of the song's unit, then bars. For example, in 6/8, 12
        /// quarter notes are 24 eighths, which is 4 bars.
        /// </summary>
        public double Bars(double seconds) => QuarterNotes(seconds) * song.BeatUnit / 4.0 / song.BeatsPerBar;

        /// <summary>
        /// Rounded to the nearest tick, so two times can land on the same tick.
        /// </summary>
        public int Tick(double seconds) => (int)Math.Round(Bars(seconds) * TicksPerBar);

        /// <summary>Beats (the song's beat unit) from the start.</summary>
        public double Beats(double seconds) => QuarterNotes(seconds) * song.BeatUnit / 4.0;

        /// <summary>The song keeps one tempo: every change the project makes is named.</summary>
        public void Report(ReaperImportResult result)
        {
            // The song's BPM is a rounded whole number, so any base tempo that differs by more
            // than 0.005 is named.
            if (Math.Abs(points[0].Bpm - result.Song.Bpm) > 0.005)
                Note(result, ProjectNote, $"The project's tempo of {points[0].Bpm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} BPM " +
                    $"is {result.Song.Bpm} BPM here, a song's tempo being a whole number; clips and notes keep their bars and beats.");
            // A later point counts as a change when its tempo differs from the base or when it
            // carries a time signature.
            var changes = points.Skip(1).Where(p => Math.Abs(p.Bpm - points[0].Bpm) > 0.005 || p.Signature.Length > 0).ToList();
            if (changes.Count == 0) return;
            // The first four changes are named with their 1-based bar, and the rest are only
            // counted. For example, six changes list four and add "and 2 more".
            string said = string.Join(", ", changes.Take(4).Select(p =>
                $"{p.Bpm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} BPM{(p.Signature.Length > 0 ? " in " + p.Signature : "")} at bar {(int)Math.Floor(Bars(p.Time)) + 1}"))
                + (changes.Count > 4 ? $" and {changes.Count - 4} more" : "");
            Note(result, ProjectNote, $"The project changes tempo ({said}). A song here keeps one tempo, so it plays at {result.Song.Bpm} BPM " +
                "throughout; every clip, note and marker keeps its bar and beat.");
        }
    }

    /// <summary>One import's work on the song: each part of a track in turn.</summary>
    private sealed class Run(ReaperImportResult result, TempoMap map)
    {
        /// <summary>
        /// A shortcut to the song the result carries. Every part of Run writes into it.
        /// </summary>
        private readonly Selbevex.Core.Song song = result.Song;
        /// <summary>
        /// Paths already reported as unreadable, so each one gets only one note however many clips
        /// play it.
        /// </summary>
        private readonly HashSet<string> missing = new(StringComparer.Ordinal);
        /// <summary>
        /// Set after the one note saying that media loading was turned off.
        /// </summary>
        private bool mediaSkipped;

        /// <summary>
        /// MARKER tokens are: 1 the id, 2 the time in seconds, 3 the name and 4 the flags, where an
        /// odd value means a region. Token 5 is the colour.
        /// </summary>
        public void Markers(RppNode project)
        {
            var regions = new Dictionary<string, Selbevex.Core.SongMarker>(StringComparer.Ordinal);
            foreach (var line in project.AllLines("MARKER"))
            {
                string id = line.ElementAtOrDefault(1) ?? "";
                int tick = map.Tick(RppNode.ParseDouble(line.ElementAtOrDefault(2), 0));
                bool region = (int)RppNode.ParseDouble(line.ElementAtOrDefault(4), 0) % 2 == 1;
                // A region is written twice under one id. The second line closes the first and
                // sets its length, which is at least 1 tick, and adds no new marker.
                if (region && regions.Remove(id, out var open))
                {
                    open.LengthTicks = Math.Max(1, tick - open.Tick);
                    continue;
                }
                var marker = new Selbevex.Core.SongMarker
                {
                    Name = line.ElementAtOrDefault(3) is { Length: > 0 } name ? name : (region ? "Region " : "Marker ") + id,
                    Tick = tick,
                    ColorArgb = Colour((int)RppNode.ParseDouble(line.ElementAtOrDefault(5), 0)),
                };
                song.Markers.Add(marker);
                if (region) regions[id] = marker;
            }
            // Markers keep their place, so a closed region stays where its start line put it.
            song.Markers.Sort((a, b) => a.Tick.CompareTo(b.Tick));
        }

        // ---------------------------------------------------------------- plug-ins

        /// <summary>The chain's plug-ins in order: the instrument first, then the effects, wired in a line.</summary>
        public void Effects(Selbevex.Core.Channel channel, RppNode chain)
        {
            // Instruments and effects are gathered apart, so an instrument always leads the chain
            // even when REAPER lists it after effects.
            var instruments = new List<Selbevex.Core.ChainDevice>();
            var effects = new List<Selbevex.Core.ChainDevice>();
            // BYPASS lines pair with plug-in blocks by position. index counts only plug-in nodes,
            // so other children do not shift the pairing.
            var bypass = chain.AllLines("BYPASS").ToList();
            int index = 0;
            foreach (var node in chain.Children)
            {
                if (!ReaperVstBlock.IsPluginTag(node.Tag) && !ReaperVstBlock.IsUnreadPluginTag(node.Tag)) continue;
                result.Options.Cancellation.ThrowIfCancellationRequested();
                result.Plugins++;
                // The BYPASS line is read before the plug-in is converted, so every device it
                // yields can be marked.
                bool bypassed = index < bypass.Count && bypass[index].ElementAtOrDefault(1) == "1";
                index++;
                // Tags that are known but not read give no block, so they are dropped with the
                // note below.
                var block = ReaperVstBlock.IsPluginTag(node.Tag) ? ReaperVstBlock.ReadPlugin(node) : null;
                if (block is null)
                {
                    result.Dropped++;
                    Note(result, channel.Name, ReaperVstBlock.IsUnreadPluginTag(node.Tag)
                        ? $"Dropped \"{ReaperVstBlock.UnreadPluginName(node)}\": REAPER's {node.Tag} plug-ins are not read here."
                        : $"Dropped a {node.Tag} plug-in whose block could not be read.");
                    continue;
                }
                // Hosted mode drops every readable plug-in, since no host is available.
                if (result.Options.Plugins == ReaperPluginMode.Hosted)
                {
                    result.Dropped++;
                    Note(result, channel.Name, $"\"{block.ShortName}\" was left for a plug-in host, which this app does not have here.");
                    continue;
                }
                // These counts mark where this plug-in's devices begin, so a bypass reaches only
                // those devices, including any gain that Phase Plant adds after its instrument.
                int instrumentsBefore = instruments.Count, effectsBefore = effects.Count;
                try
                {
                    // A plug-in that ReaperInstruments converts counts as an instrument even when
                    // REAPER does not flag it as one.
                    if (block.IsInstrument || ReaperInstruments.Converts(block)) Instrument(channel, node, block, instruments);
                    else Effect(channel, node, block, effects);
                }
                catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or FormatException
                                               or System.Text.Json.JsonException or ArgumentException or InvalidDataException)
                {
                    // A state this cannot make sense of leaves the plug-in out, not the project.
                    result.Dropped++;
                    Note(result, channel.Name, $"Dropped \"{block.ShortName}\": its saved state could not be read ({ex.Message}).");
                }
                if (bypassed)
                    foreach (var device in instruments.Skip(instrumentsBefore).Concat(effects.Skip(effectsBefore)))
                        device.BypassReason = "bypassed";
            }
            // Instruments go in front of whatever the chain already holds, and effects go after
            // it.
            channel.Chain.InsertRange(0, instruments);
            channel.Chain.AddRange(effects);
            // The wires are rebuilt to follow the new order of the chain.
            channel.Wires = Selbevex.Core.ChainMath.DefaultFlowWires(channel.Chain);
        }

        private void Instrument(Selbevex.Core.Channel channel, RppNode node, ReaperVstBlock block, List<Selbevex.Core.ChainDevice> into)
        {
            // Instruments with no conversion are kept by channel for ReaperInstrumentFallback,
            // which runs after every track is read.
            if (!ReaperInstruments.Converts(block))
            {
                // Matched against the installed instruments once the track's notes are known.
                result.PendingInstruments[channel.Id] = block;
                return;
            }
            // Phase Plant's library samples are looked up through Read, which gives null rather
            // than throwing for a file that cannot be read.
            if (PhasePlantImport.LibrarySamples(block).Any())
                PhasePlantImport.FindLibrarySamples(block, Read);
            var after = new List<Selbevex.Core.ChainDevice>();
            // Slot lets a Speedrum pad's key decode its sample on demand and become a wave bank
            // index, without reporting a miss.
            var device = ReaperInstruments.Convert(block, result.Notes, channel.Name, key => Slot(key, channel.Name), after);
            // Convert has already written the reason it failed, so only the count is left to do.
            if (device is null)
            {
                result.Dropped++;
                return;
            }
            // A device of Song kind keeps it. Every other device is made an instrument.
            device.Kind = device.Kind == Selbevex.Core.ChainDeviceKind.Song ? device.Kind : Selbevex.Core.ChainDeviceKind.Instrument;
            into.Add(device);
            // Devices that belong after the instrument, such as Phase Plant's gain, follow it
            // directly.
            into.AddRange(after);
            result.Replaced++;
            // Speedrum channels are kept for the pad cleanup at the end. For other instruments,
            // automation is registered under the node only when BifrostAutomation has a resolver
            // for them.
            if (ReaperSpeedrum.IsSpeedrum(block)) result.SpeedrumChannels.Add(channel.Id);
            else if (BifrostAutomation.For(block, device) is { } resolver)
                result.Automation[node] = new PluginAutomation(resolver, () => device.Name);
        }

        private void Effect(Selbevex.Core.Channel channel, RppNode node, ReaperVstBlock block, List<Selbevex.Core.ChainDevice> into)
        {
            // The song's BPM is passed to the map along with the block.
            var replacement = ReaperEffectMap.Replace(block, song.Bpm);
            // The note is always written, with the loss flag the map chose, even when nothing
            // replaces the plug-in.
            Note(result, channel.Name, replacement.Note, replacement.Lost);
            if (replacement.Devices.Count == 0)
            {
                result.Dropped++;
                return;
            }
            into.AddRange(replacement.Devices);
            result.Replaced++;
            // Device names are joined once, with duplicates removed, for automation notes that
            // name the replacement, such as "EQ + Gain".
            string names = string.Join(" + ", replacement.Devices.Select(d => d.Name).Distinct());
            // Keyed by the REAPER node, so Envelopes can find the PARMENV blocks that follow it.
            result.Automation[node] = new PluginAutomation(replacement.Automation, () => names);
        }

        // ---------------------------------------------------------------- items

        public void Item(Selbevex.Core.Channel channel, RppNode item)
        {
            // SOFFS is where in the source the item starts playing, in seconds.
            var source = item.Child("SOURCE");
            double offset = item.Num("SOFFS");
            // A section wraps the source it plays a part of.
            while (source is { Args: ["SECTION", ..] })
            {
                // Each SECTION wrapper adds its STARTPOS, and any depth of nesting is unwound down
                // to the real source.
                offset += source.Num("STARTPOS");
                source = source.Child("SOURCE");
            }
            // Items with no source or an EMPTY one add no clip and no note.
            if (source is null || source.Args.FirstOrDefault() == "EMPTY") return;
            if (item.AllChildren("SOURCE").Count() > 1)
                Note(result, channel.Name, $"Item \"{item.Str("NAME") ?? ""}\" has several takes; only its first was imported.");

            // Start and end each go through the tempo map, so an item's length in ticks follows
            // tempo changes inside it.
            double position = item.Num("POSITION"), length = item.Num("LENGTH");
            int start = map.Tick(position), end = map.Tick(position + length);
            // Bar is the whole bar the item starts in. LengthBars rounds the ticks up, with a
            // minimum of 1 for both ticks and bars.
            var clip = new Selbevex.Core.LoopClip
            {
                StartTick = start,
                Bar = start / TicksPerBar,
                LengthTicks = Math.Max(1, end - start),
                LengthBars = Math.Max(1, (Math.Max(1, end - start) + TicksPerBar - 1) / TicksPerBar),
            };
            if (IsMidi(source))
            {
                clip.PatternId = Pattern(channel, item, source).Id;
                // The offset is measured as ticks from the item's start at the item's place in the
                // tempo map. A negative result clamps to 0.
                clip.ContentOffsetTicks = Math.Max(0, map.Tick(position + offset) - start);
                result.MidiClips++;
            }
            else
            {
                string path = source.Str("FILE") ?? "";
                // When the media cannot be had, the clip is dropped before it reaches the channel,
                // and any note was written inside Media.
                if (Media(path, channel.Name, report: true) is not { } media) return;
                // PLAYRATE's first token is the speed. The minimum keeps a zero or missing rate
                // from giving an empty region.
                double rate = Math.Max(1e-6, item.Num("PLAYRATE", 1, 1));
                // Frames was filled when the entry was decoded, so it holds the entry even when
                // Media returned a cached one.
                long frames = result.Frames[media.Id];
                // The offset in seconds becomes frames, clamped to the file. For example, 0.5 s at
                // 48000 Hz starts at frame 24000. With a length of 2 s at rate 1 the region runs
                // to 120000, capped at the file's end.
                long from = Math.Clamp((long)Math.Round(offset * media.SampleRate), 0, frames);
                clip.Sample = new Selbevex.Core.SampleClipSource
                {
                    EntryId = media.Id,
                    RegionStart = from,
                    RegionEnd = Math.Clamp(from + (long)Math.Round(length * rate * media.SampleRate), from, frames),
                    RegionTicks = clip.LengthTicks,
                    GainDb = (float)Level.ToDb(item.Num("VOLPAN", 1, 1)),
                    Pan = (float)Math.Clamp(item.Num("VOLPAN", 2, 0), -1, 1),
                    FadeInTicks = Math.Max(0, map.Tick(position + item.Num("FADEIN", 2)) - start),
                    FadeOutTicks = Math.Max(0, end - map.Tick(position + length - item.Num("FADEOUT", 2))),
                };
                result.AudioClips++;
            }
            // Muting is not carried over, so a muted item plays and the note says so.
            if (item.Int("MUTE") != 0)
                Note(result, channel.Name, $"Item \"{item.Str("NAME") ?? ""}\" was muted in REAPER; it plays here.");
            channel.Clips.Add(clip);
        }

        /// <summary>A MIDI source's notes as a pattern; a pattern the project already made with the same notes is shared.</summary>
        private Selbevex.Core.Pattern Pattern(Selbevex.Core.Channel channel, RppNode item, RppNode source)
        {
            // HASDATA's token 2 is the ticks per quarter note, defaulting to 960.
            int perQuarter = Math.Max(1, (int)RppNode.ParseDouble(source.Line("HASDATA")?.ElementAtOrDefault(2), 960));
            // Converts MIDI ticks to the song's beats. At 960 per quarter this is 1/960 of a beat
            // in 4/4, and 1/480 in 6/8.
            double beatsPerTick = song.BeatUnit / 4.0 / perQuarter;
            var notes = new List<Selbevex.Core.Note>();
            // Notes that are on, keyed by MIDI channel and key, until their note-off.
            var sounding = new Dictionary<int, (long Tick, int Velocity)>();
            long tick = 0;
            int controllers = 0;
            // E and e lines are events, with a delta time, status, key and value.
            foreach (var line in source.Lines.Where(l => l.Count >= 5 && l[0] is "E" or "e"))
            {
                // Time advances before the bytes are parsed, so an event that is skipped still
                // moves later events along.
                tick += (long)RppNode.ParseDouble(line[1], 0);
                if (!int.TryParse(line[2], System.Globalization.NumberStyles.HexNumber, null, out int status)
                    || !int.TryParse(line[3], System.Globalization.NumberStyles.HexNumber, null, out int key)
                    || !int.TryParse(line[4], System.Globalization.NumberStyles.HexNumber, null, out int value))
                    continue;
                // The MIDI channel sits above the key, so the same key on two channels is two
                // voices. For example, status 0x93 with key 60 is kind 0x90 and voice 0x33C.
                int kind = status & 0xF0, voice = (status & 0x0F) << 8 | key;
                // A note-on with velocity 0 ends a note, just as a note-off does. A note is at
                // least one tick long.
                if (kind == 0x90 && value > 0)
                    sounding[voice] = (tick, value);
                else if ((kind == 0x80 || kind == 0x90) && sounding.Remove(voice, out var on))
                    notes.Add(new Selbevex.Core.Note
                    {
                        Pitch = key,
                        StartBeats = on.Tick * beatsPerTick,
                        LengthBeats = Math.Max(1, tick - on.Tick) * beatsPerTick,
                        Velocity = on.Velocity / 127f,
                    });
                // REAPER ends a source with all-notes-off (controller 123), which is no part of the music.
                else if (kind is 0xE0 or 0xD0 or 0xA0 || (kind == 0xB0 && key != 123)) controllers++;
            }
            // The source's own length runs to its last event, the end-of-track included.
            foreach (var (voice, on) in sounding)
                notes.Add(new Selbevex.Core.Note { Pitch = voice & 0xFF, StartBeats = on.Tick * beatsPerTick, LengthBeats = Math.Max(1, tick - on.Tick) * beatsPerTick, Velocity = on.Velocity / 127f });
            // Sorting by start and then by pitch makes equal MIDI give an equal content key below.
            notes.Sort((a, b) => a.StartBeats != b.StartBeats ? a.StartBeats.CompareTo(b.StartBeats) : a.Pitch.CompareTo(b.Pitch));
            if (controllers > 0)
                Note(result, channel.Name, $"Item \"{item.Str("NAME") ?? ""}\": {controllers} controller, bend and pressure event{(controllers == 1 ? "" : "s")} were left out; its notes are all here.");

            // The pattern runs to the last event and is never shorter than a thousandth of a bar.
            double bars = Math.Max(1e-3, tick * beatsPerTick / song.BeatsPerBar);
            // The key is built from the rounded notes plus the length. Items whose MIDI gives the
            // same key share one pattern, which takes the first item's name.
            string content = string.Join(";", notes.Select(n => FormattableString.Invariant($"{n.Pitch}@{n.StartBeats:0.####}+{n.LengthBeats:0.####}v{n.Velocity:0.###}")))
                + FormattableString.Invariant($"|{bars:0.####}");
            if (result.PatternsByContent.TryGetValue(content, out var shared))
            {
                result.SharedPatterns++;
                return shared;
            }
            var pattern = new Selbevex.Core.Pattern
            {
                Name = item.Str("NAME") is { Length: > 0 } name ? name : channel.Name,
                LengthBars = Math.Round(bars, 4),
                Notes = notes,
            };
            song.Patterns.Add(pattern);
            result.PatternsByContent[content] = pattern;
            return pattern;
        }

        /// <summary>
        /// The wave bank entry a media path (or a Speedrum pad's key, "path|start|end") plays, read and decoded once.
        /// Null, with a note when <paramref name="report"/> is set, for media that cannot be read.
        /// </summary>
        private Selbevex.Core.WaveBankEntry? Media(string key, string channel, bool report)
        {
            // Bank caches decoded media by key, so the same path or pad window is decoded only
            // once.
            if (result.Bank.TryGetValue(key, out var known))
                return song.WaveBank.Entries.FirstOrDefault(e => e.Id == known);
            // When loading is turned off, every media request fails and a single note says why.
            if (!result.Options.LoadMedia)
            {
                if (!mediaSkipped) Note(result, ProjectNote, "The project's audio was not loaded, as the import was asked to; its audio clips were left out.");
                mediaSkipped = true;
                return null;
            }
            // A plain path has one part. A Speedrum pad key "path|start|end" has three, and its
            // start and end are fractions of the file.
            string[] parts = key.Split('|');
            string path = parts[0];
            Selbevex.Legacy.Audio.DecodedAudio? audio;
            try
            {
                // A decoder that returns null counts as unreadable, just like an I/O failure.
                audio = Selbevex.Legacy.Audio.ExternalAudioDecoder.Decode(ReadMedia(path), path)
                    ?? throw new InvalidDataException("it is not WAV, FLAC, Ogg Vorbis or MP3");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Failures are not stored in Bank, so a later clip tries the path again, and
                // missing keeps its note to one. Slot requests pass report false and note nothing.
                if (report && missing.Add(path))
                    Note(result, channel, ex is FileNotFoundException or DirectoryNotFoundException
                        ? $"Audio \"{path}\" was not found, so the clips that play it were left out."
                        : $"Audio \"{path}\" could not be read ({ex.Message}), so the clips that play it were left out.");
                return null;
            }
            if (parts.Length == 3)
            {
                // A trimmed pad keeps only its window of the sample.
                int from = (int)(RppNode.ParseDouble(parts[1], 0) * audio.FrameCount), to = (int)(RppNode.ParseDouble(parts[2], 1) * audio.FrameCount);
                to = Math.Clamp(to, from, audio.FrameCount);
                audio = new Selbevex.Legacy.Audio.DecodedAudio { Left = audio.Left[from..to], Right = audio.Right[from..to], SampleRate = audio.SampleRate };
            }
            var entry = new Selbevex.Core.WaveBankEntry
            {
                Name = Path.GetFileNameWithoutExtension(path.Replace('\\', '/')),
                SampleRate = audio.SampleRate,
                Pcm = LegacyPcm.Interleave(audio),
            };
            song.WaveBank.Entries.Add(entry);
            // The key, entry id and frame count are stored together, and Item reads the frame
            // count for each clip.
            result.Bank[key] = entry.Id;
            result.Frames[entry.Id] = audio.FrameCount;
            result.Samples++;
            return entry;
        }

        /// <summary>
        /// Without ReadMedia, a relative path is read from the project's folder. A null from
        /// ReadMedia is treated as a missing file.
        /// </summary>
        private byte[] ReadMedia(string path) =>
            (result.Options.ReadMedia ?? (p => File.ReadAllBytes(Path.IsPathRooted(p) ? p : Path.Combine(result.Folder, p))))(path)
            ?? throw new FileNotFoundException($"\"{path}\" could not be read.", path);

        /// <summary>A file's bytes, or null when it cannot be had.</summary>
        private byte[]? Read(string path)
        {
            // Gives null for I/O and access errors only. Other failures propagate.
            try { return ReadMedia(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// The pad's index in the wave bank, or null when its sample could not be decoded.
        /// </summary>
        private int? Slot(string key, string channel) =>
            Media(key, channel, report: false) is { } entry ? song.WaveBank.Entries.IndexOf(entry) : null;

        // ---------------------------------------------------------------- sends

        public void Receives(RppNode track, Selbevex.Core.Channel target, List<Selbevex.Core.Channel> channels)
        {
            // AUXRECV tokens are: 1 the sending track's 0-based index, 2 the mode and 3 the level.
            var receives = track.AllLines("AUXRECV").ToList();
            for (int i = 0; i < receives.Count; i++)
            {
                var line = receives[i];
                int from = (int)RppNode.ParseDouble(line.ElementAtOrDefault(1), -1);
                // Indexes out of range and sends from a track to itself are noted and skipped.
                if (from < 0 || from >= channels.Count || channels[from] == target)
                {
                    Note(result, target.Name, $"A send into this track from track {from + 1}, which the project does not hold, was left out.");
                    continue;
                }
                // The send is stored on the sending channel and points at this one.
                var send = new Selbevex.Core.ChannelSend
                {
                    TargetChannelId = target.Id,
                    Level = (float)Math.Clamp(RppNode.ParseDouble(line.ElementAtOrDefault(3), 1), 0, 2),
                    // Mode 0 is post-fader; 1 and 3 are taken before the fader.
                    PreFader = (int)RppNode.ParseDouble(line.ElementAtOrDefault(2), 0) != 0,
                };
                channels[from].Sends.Add(send);
                // Receiving any send makes this track a return.
                target.IsReturn = true;
                result.Sends++;
                // The send's own envelopes follow its AUXRECV line.
                int next = i + 1 < receives.Count ? track.Lines.IndexOf(receives[i + 1]) : int.MaxValue;
                int at = track.Lines.IndexOf(line);
                foreach (var envelope in track.Children.Where(c => c.Tag == "AUXVOLENV" && c.LinesBefore > at && c.LinesBefore <= next))
                    Lane(channels[from], envelope, send.Id, "send.level", v => (float)Math.Clamp(v, 0, 2), $"the send to {target.Name}");
            }
        }

        // ---------------------------------------------------------------- envelopes

        public void Envelopes(RppNode track, Selbevex.Core.Channel channel)
        {
            // VOLENV2 and PANENV2 are preferred when both forms are present.
            var volume = track.Child("VOLENV2") ?? track.Child("VOLENV");
            var pan = track.Child("PANENV2") ?? track.Child("PANENV");
            if (Active(volume) || Active(pan))
            {
                // The track's volume and pan automation drive a Gain at the end of its chain.
                var gain = KiloheartsEffects.Stock("Gain");
                channel.Chain.Add(gain);
                channel.Wires = Selbevex.Core.ChainMath.DefaultFlowWires(channel.Chain);
                // Volume and pan values go to the Gain's controls unchanged.
                if (Active(volume) && ReaperAutomation.Control(gain, "Gain", v => v) is { } v)
                    Lane(channel, volume!, v.ModuleInstanceId, v.ParamId, v.Value, "the track's volume");
                if (Active(pan) && ReaperAutomation.Control(gain, "Pan", p => p) is { } p)
                    Lane(channel, pan!, p.ModuleInstanceId, p.ParamId, p.Value, "the track's pan");
            }
            // These envelopes are noted only when they are active and have points.
            foreach (var name in new[] { "MUTEENV", "WIDTHENV2", "VOLENV3" })
                if (Active(track.Child(name)))
                    Note(result, channel.Name, $"Its {name} envelope has no place here and was left out.");

            var chain = track.Child("FXCHAIN");
            if (chain is null) return;
            // Tracks the most recent plug-in node, since each PARMENV follows the plug-in it
            // automates.
            RppNode? plugin = null;
            foreach (var node in chain.Children)
            {
                if (ReaperVstBlock.IsPluginTag(node.Tag) || ReaperVstBlock.IsUnreadPluginTag(node.Tag)) plugin = node;
                if (node.Tag != "PARMENV" || !Active(node)) continue;
                // The spec comes first, then the range and default, then the label where REAPER wrote one.
                string label = node.Args.Skip(1).LastOrDefault(a => !double.TryParse(a, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)) ?? "";
                var parameter = ReaperParameter.Parse(node.Args.FirstOrDefault() ?? "", label);
                string name = parameter.Title.Length > 0 ? parameter.Title : "parameter " + parameter.Id;
                // A plug-in that was dropped, hosted or has no resolver has no entry here.
                if (plugin is null || !result.Automation.TryGetValue(plugin, out var automation))
                {
                    Note(result, channel.Name, $"The automation of \"{name}\" was left out: its plug-in did not come across.");
                    continue;
                }
                // Values are scaled from the envelope's range to 0..1. For example, a range of
                // 0..10 turns 5 into 0.5. An empty or inverted range passes the value through
                // unchanged.
                double min = RppNode.ParseDouble(node.Args.ElementAtOrDefault(1), 0), max = RppNode.ParseDouble(node.Args.ElementAtOrDefault(2), 1);
                var targets = automation.Resolve(parameter) ?? ReaperAutomation.None;
                if (targets.Count == 0)
                {
                    Note(result, channel.Name, $"The automation of \"{name}\" was left out: {automation.Replacement} has nothing it drives.");
                    continue;
                }
                foreach (var target in targets)
                    Lane(channel, node, target.ModuleInstanceId, target.ParamId,
                        v => target.Value(max > min ? (v - min) / (max - min) : v), target.Name);
            }
        }

        /// <summary>
        /// An envelope counts as active when its ACT flag is not zero, defaulting to on, and it has
        /// at least one point.
        /// </summary>
        private static bool Active(RppNode? envelope) =>
            envelope is not null && envelope.Int("ACT", 1, 1) != 0 && envelope.Has("PT");

        private void Lane(Selbevex.Core.Channel channel, RppNode envelope, Guid? target, string param, Func<double, float> value, string what)
        {
            var lane = new Selbevex.Core.AutomationLane { ModuleInstanceId = target, ParamId = param };
            foreach (var pt in envelope.AllLines("PT"))
            {
                // A point's time in seconds becomes beats through the tempo map, and its value
                // goes through the mapping the caller passed in.
                var point = new Selbevex.Core.AutomationPoint
                {
                    Beats = map.Beats(RppNode.ParseDouble(pt.ElementAtOrDefault(1), 0)),
                    Value = value(RppNode.ParseDouble(pt.ElementAtOrDefault(2), 0)),
                };
                ReaperEnvelopeShapes.Apply(point, pt);
                lane.Points.Add(point);
            }
            // Points are sorted by beat, because the shape of one point can depend on the point
            // after it.
            lane.Points.Sort((a, b) => a.Beats.CompareTo(b.Beats));
            // Automation items are noted but not read. Only the envelope's own points become the
            // lane.
            if (envelope.AllChildren("POOLEDENVINST").Any())
                Note(result, channel.Name, $"The automation items on {what} were left out; its own points are here.");
            channel.AutomationLanes.Add(lane);
            result.Lanes++;
        }
    }
}
