using System.Text;

namespace Selbevex.Core;

/// <summary>
/// Writing a song's notes, or one pattern's, as a Standard MIDI File (format 1): a conductor track with the tempo and
/// time signature, then a track a channel. Notes off the semitone grid or bent are written the MPE way (each sounding
/// note on its own member channel, its bend as pitch-bend messages over a ±48 semitone range).
/// </summary>
public static class MidiExport
{
    /// <summary>Ticks a quarter note in the written file.</summary>
    public const int TicksPerQuarter = 480;

    /// <summary>The pitch-bend range of MPE member channels, in semitones.</summary>
    public const int MpeBendRange = 48;

    /// <summary>One note as exported: its place and length in quarter notes from the file's start.</summary>
    public sealed record ExportNote(double StartQuarters, double LengthQuarters, float Pitch, float Velocity, IReadOnlyList<BendVertex>? Bend,
        double QuartersPerBeat);

    /// <summary>One track of the file: a channel's notes, or a pattern's.</summary>
    public sealed class Track
    {
        public string Name { get; init; } = "";
        public List<ExportNote> Notes { get; } = [];

        /// <summary>Whether a note is off the semitone grid or bent, so the track is written as MPE.</summary>
        public bool NeedsMpe => Notes.Exists(n => n.Pitch != MathF.Round(n.Pitch) || n.Bend is { Count: > 0 } b && b.Any(v => v.Semitones != 0));
    }

    /// <summary>A track a channel that plays pattern clips, with every note the clips play where they play it; channels without notes are left out.</summary>
    public static List<Track> SongTracks(Song song)
    {
        double quartersPerTick = SongTiming.QuarterNotesPerBar(song) / LoopClip.TicksPerBar;
        double quartersPerBeat = QuartersPerBeat(song);
        double ticksPerBeat = LoopClip.TicksPerBar / (double)SongTiming.BeatsPerBar(song);
        var tracks = new List<Track>();
        foreach (var channel in song.Channels)
        {
            var track = new Track { Name = string.IsNullOrWhiteSpace(channel.CustomName) ? channel.Name : channel.CustomName };
            foreach (var clip in channel.Clips)
            {
                if (clip.Sample is not null || song.Patterns.Find(p => p.Id == clip.PatternId) is not { } pattern || pattern.LengthTicks <= 0) continue;
                int clipStart = ClipPlacementMath.EffectiveStartTick(clip);
                int clipLength = ClipPlacementMath.EffectiveLengthTicks(clip);
                int offset = clip.ContentOffsetTicks;
                for (int lap = offset / pattern.LengthTicks; lap <= (offset + clipLength) / pattern.LengthTicks; lap++)
                    foreach (var note in pattern.Notes)
                    {
                        double start = lap * (double)pattern.LengthTicks + note.StartBeats * ticksPerBeat - offset;
                        if (start < 0 || start >= clipLength) continue;
                        double end = Math.Min(clipLength, start + note.LengthBeats * ticksPerBeat);
                        track.Notes.Add(new ExportNote((clipStart + start) * quartersPerTick, (end - start) * quartersPerTick,
                            note.Pitch, note.Velocity, note.Bend, quartersPerBeat));
                    }
            }
            if (track.Notes.Count == 0) continue;
            track.Notes.Sort((a, b) => a.StartQuarters.CompareTo(b.StartQuarters));
            tracks.Add(track);
        }
        return tracks;
    }

    /// <summary>The pattern's notes as one track, from the file's start.</summary>
    public static Track PatternTrack(Song song, Pattern pattern)
    {
        double quartersPerBeat = QuartersPerBeat(song);
        var track = new Track { Name = pattern.Name };
        foreach (var note in pattern.Notes.OrderBy(n => n.StartBeats))
            track.Notes.Add(new ExportNote(note.StartBeats * quartersPerBeat, note.LengthBeats * quartersPerBeat, note.Pitch, note.Velocity,
                note.Bend, quartersPerBeat));
        return track;
    }

    /// <summary>The file's bytes: the conductor track named <paramref name="name"/>, then the tracks.</summary>
    public static byte[] Write(Song song, IReadOnlyList<Track> tracks, string name)
    {
        using var file = new MemoryStream();
        file.Write("MThd"u8);
        WriteU32(file, 6);
        WriteU16(file, 1);
        WriteU16(file, tracks.Count + 1);
        WriteU16(file, TicksPerQuarter);
        WriteTrack(file, Conductor(song, name));
        for (int i = 0; i < tracks.Count; i++) WriteTrack(file, Events(tracks[i], i));
        return file.ToArray();
    }

    /// <summary>A file name for the export: the name with characters no file system takes left out, ".mid" added.</summary>
    public static string SuggestedFileName(string? name)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(['/', '\\', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        var clean = new string((name ?? "").Where(c => !invalid.Contains(c) && !char.IsControl(c)).ToArray()).Trim().TrimEnd('.');
        return (clean.Length == 0 ? "Untitled" : clean) + ".mid";
    }

    private static double QuartersPerBeat(Song song) => SongTiming.QuarterNotesPerBar(song) / SongTiming.BeatsPerBar(song);

    private static List<(long Tick, int Order, byte[] Data)> Conductor(Song song, string name)
    {
        int microsPerQuarter = (int)Math.Round(60_000_000.0 / Math.Max(1, song.Bpm));
        int unit = SongTiming.BeatUnit(song);
        return
        [
            (0, 0, Meta(0x03, Encoding.UTF8.GetBytes(name ?? ""))),
            (0, 0, Meta(0x51, [(byte)(microsPerQuarter >> 16), (byte)(microsPerQuarter >> 8), (byte)microsPerQuarter])),
            (0, 0, Meta(0x58, [(byte)SongTiming.BeatsPerBar(song), (byte)Math.Round(Math.Log2(unit)), 24, 8])),
        ];
    }

    // Every message of a track: note offs sort before note ons at the same tick, bends before the note they shape.
    private static List<(long Tick, int Order, byte[] Data)> Events(Track track, int index)
    {
        var events = new List<(long, int, byte[])> { (0, 0, Meta(0x03, Encoding.UTF8.GetBytes(track.Name ?? ""))) };
        if (!track.NeedsMpe)
        {
            int channel = index % 15 >= 9 ? index % 15 + 1 : index % 15; // 9 is the drum channel
            foreach (var note in track.Notes)
            {
                int key = Math.Clamp((int)MathF.Round(note.Pitch), 0, 127);
                var (on, off) = Span(note);
                events.Add((on, 2, [(byte)(0x90 | channel), (byte)key, Velocity(note.Velocity)]));
                events.Add((off, 1, [(byte)(0x80 | channel), (byte)key, 0]));
            }
            return events;
        }

        // MPE lower zone: channel 0 manages, 1..15 carry one sounding note each.
        events.AddRange(Rpn(0, 6, 15));
        var freeAt = new long[16];
        int next = 1;
        for (int member = 1; member < 16; member++) events.AddRange(Rpn(member, 0, MpeBendRange));
        foreach (var note in track.Notes)
        {
            var (on, off) = Span(note);
            int channel = next;
            for (int tried = 0; tried < 15 && freeAt[channel] > on; tried++) channel = channel % 15 + 1;
            next = channel % 15 + 1;
            freeAt[channel] = off;
            int key = Math.Clamp((int)MathF.Round(note.Pitch), 0, 127);
            float rest = note.Pitch - key;
            events.Add((on, 1, Bend(channel, rest + BendCurve.Offset(note.Bend, 0))));
            events.Add((on, 2, [(byte)(0x90 | channel), (byte)key, Velocity(note.Velocity)]));
            if (note.Bend is { Count: > 0 } bend)
            {
                double lengthBeats = note.LengthQuarters / note.QuartersPerBeat;
                int steps = Math.Max(1, (int)Math.Ceiling(note.LengthQuarters * 16));
                for (int s = 1; s < steps; s++)
                {
                    double beats = lengthBeats * s / steps;
                    long at = on + (long)Math.Round(beats * note.QuartersPerBeat * TicksPerQuarter);
                    if (at < off) events.Add((at, 3, Bend(channel, rest + BendCurve.Offset(bend, beats))));
                }
            }
            events.Add((off, 1, [(byte)(0x80 | channel), (byte)key, 0]));
        }
        return events;
    }

    private static (long On, long Off) Span(ExportNote note)
    {
        long on = (long)Math.Round(note.StartQuarters * TicksPerQuarter);
        long off = Math.Max(on + 1, (long)Math.Round((note.StartQuarters + note.LengthQuarters) * TicksPerQuarter));
        return (on, off);
    }

    private static byte Velocity(float velocity) => (byte)Math.Clamp((int)MathF.Round(velocity * 127), 1, 127);

    private static byte[] Bend(int channel, float semitones)
    {
        int value = Math.Clamp(8192 + (int)Math.Round(semitones / MpeBendRange * 8192), 0, 16383);
        return [(byte)(0xE0 | channel), (byte)(value & 0x7F), (byte)(value >> 7)];
    }

    // A registered parameter set on a channel: RPN 0 is the pitch-bend range, RPN 6 the MPE zone.
    private static IEnumerable<(long, int, byte[])> Rpn(int channel, int parameter, int value)
    {
        byte status = (byte)(0xB0 | channel);
        yield return (0, 0, [status, 101, 0]);
        yield return (0, 0, [status, 100, (byte)parameter]);
        yield return (0, 0, [status, 6, (byte)value]);
        yield return (0, 0, [status, 101, 127]);
        yield return (0, 0, [status, 100, 127]);
    }

    private static byte[] Meta(byte type, byte[] data)
    {
        using var bytes = new MemoryStream();
        bytes.WriteByte(0xFF);
        bytes.WriteByte(type);
        WriteVarLength(bytes, data.Length);
        bytes.Write(data);
        return bytes.ToArray();
    }

    private static void WriteTrack(Stream file, List<(long Tick, int Order, byte[] Data)> events)
    {
        using var body = new MemoryStream();
        long last = 0;
        foreach (var (tick, _, data) in events.Select((e, i) => (e, i)).OrderBy(x => x.e.Tick).ThenBy(x => x.e.Order).ThenBy(x => x.i).Select(x => x.e))
        {
            WriteVarLength(body, tick - last);
            body.Write(data);
            last = tick;
        }
        WriteVarLength(body, 0);
        body.Write([0xFF, 0x2F, 0x00]);
        file.Write("MTrk"u8);
        WriteU32(file, (uint)body.Length);
        body.WriteTo(file);
    }

    private static void WriteVarLength(Stream stream, long value)
    {
        var groups = new Stack<byte>();
        groups.Push((byte)(value & 0x7F));
        while ((value >>= 7) > 0) groups.Push((byte)(0x80 | (value & 0x7F)));
        while (groups.Count > 0) stream.WriteByte(groups.Pop());
    }

    private static void WriteU16(Stream stream, int value)
    {
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)value);
    }

    private static void WriteU32(Stream stream, uint value)
    {
        WriteU16(stream, (int)(value >> 16));
        WriteU16(stream, (int)(value & 0xFFFF));
    }
}
