namespace Selbevex.Core;

/// <summary>A MIDI file's notes as patterns: its parts, how they split, and what is left out.</summary>
public static class MidiPatternImport
{
    /// <summary>One part of the file: the notes of one channel of one track.</summary>
    public sealed record Part(string Name, int Track, int Channel, List<Note> Notes);

    /// <summary>The parts with notes, in track then channel order; notes timed in quarter notes.</summary>
    public static List<Part> Parts(MidiFile file)
    {
        var parts = new List<Part>();
        for (var t = 0; t < file.Tracks.Count; t++)
        {
            var track = file.Tracks[t];
            var byChannel = new SortedDictionary<int, List<Note>>();
            var open = new Dictionary<(int Channel, int Key), Queue<(long Tick, int Velocity)>>();
            foreach (var (tick, message) in track.Messages)
            {
                var key = (message.Channel, message.Note);
                if (message.IsNoteOn)
                {
                    if (!open.TryGetValue(key, out var starts)) open[key] = starts = new Queue<(long, int)>();
                    starts.Enqueue((tick, message.Velocity));
                }
                else if (message.IsNoteOff && open.TryGetValue(key, out var starts) && starts.Count > 0)
                {
                    var (from, velocity) = starts.Dequeue();
                    Add(byChannel, message.Channel, message.Note, from, tick, velocity, file.TicksPerQuarter);
                }
            }
            // A note never let go lasts a quarter note.
            foreach (var ((channel, note), starts) in open)
                foreach (var (from, velocity) in starts)
                    Add(byChannel, channel, note, from, from + file.TicksPerQuarter, velocity, file.TicksPerQuarter);

            foreach (var (channel, notes) in byChannel)
            {
                notes.Sort((a, b) => a.StartBeats.CompareTo(b.StartBeats));
                var name = track.Name.Length > 0
                    ? (byChannel.Count > 1 ? $"{track.Name} (channel {channel + 1})" : track.Name)
                    : channel == 9 ? "Drums" : $"Channel {channel + 1}";
                parts.Add(new Part(name, t, channel, notes));
            }
        }
        return parts;
    }

    /// <summary>
    /// The file as patterns in the song's meter: one for all parts, or one a part all as long as the longest.
    /// Each is whole bars long, named after the file (and its part).
    /// </summary>
    public static List<Pattern> ToPatterns(MidiFile file, string fileName, MidiSplit split, int beatsPerBar, int beatUnit)
    {
        var parts = Parts(file);
        if (parts.Count == 0) return [];
        var scale = Math.Max(1, beatUnit) / 4.0;          // song beats in one quarter note
        var bar = Math.Max(1, beatsPerBar);
        var title = Path.GetFileNameWithoutExtension(fileName ?? "");
        if (string.IsNullOrWhiteSpace(title)) title = "MIDI";

        var groups = split == MidiSplit.PerPart
            ? parts.Select(p => (Name: title + " · " + p.Name, Notes: (IEnumerable<Note>)p.Notes)).ToList()
            : [(Name: title, Notes: parts.SelectMany(p => p.Notes))];
        var lastEnd = parts.SelectMany(p => p.Notes).Max(n => n.StartBeats + n.LengthBeats) * scale;
        var bars = Math.Max(1, (int)Math.Ceiling(lastEnd / bar - 1e-9));

        var patterns = new List<Pattern>();
        foreach (var (name, notes) in groups)
        {
            var pattern = new Pattern { Name = name, LengthBars = bars };
            foreach (var n in notes.OrderBy(n => n.StartBeats))
                pattern.Notes.Add(new Note
                {
                    Pitch = n.Pitch,
                    StartBeats = n.StartBeats * scale,
                    LengthBeats = n.LengthBeats * scale,
                    Velocity = n.Velocity,
                });
            patterns.Add(pattern);
        }
        return patterns;
    }

    /// <summary>How many notes the file has, and how many other channel messages (controllers, bends, programs) an import leaves out.</summary>
    public static (int Notes, int Skipped) Summary(MidiFile file)
    {
        int notes = 0, skipped = 0;
        foreach (var track in file.Tracks)
            foreach (var (_, message) in track.Messages)
            {
                if (message.IsNoteOn) notes++;
                else if (!message.IsNoteOff) skipped++;
            }
        return (notes, skipped);
    }

    /// <summary>
    /// One undoable edit filing the patterns in a folder of the channel's bank, after adding the channel first
    /// when the import made a new one.
    /// </summary>
    public static IEdit BuildEdit(IReadOnlyList<Pattern> patterns, Guid channelId, Guid folderId, Channel? created)
    {
        var edits = new List<IEdit>();
        if (created is not null) edits.Add(new AddChannelEdit(created, "add channel"));
        foreach (var pattern in patterns) edits.Add(new AddBankPatternEdit(channelId, folderId, pattern));
        return new CompositeEdit(patterns.Count == 1 ? "import MIDI pattern" : $"import {patterns.Count} MIDI patterns", edits);
    }

    private static void Add(SortedDictionary<int, List<Note>> byChannel, int channel, int key, long from, long to,
        int velocity, int ticksPerQuarter)
    {
        if (!byChannel.TryGetValue(channel, out var notes)) byChannel[channel] = notes = [];
        notes.Add(new Note
        {
            Pitch = key,
            StartBeats = (double)from / ticksPerQuarter,
            LengthBeats = Math.Max(1.0 / 64, (double)(to - from) / ticksPerQuarter),
            Velocity = Math.Clamp(velocity / 127f, 1f / 127f, 1f),
        });
    }
}
