using System.Text.Json;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>One note's sound as the piano roll draws it: min/max pairs, a column per 128 frames, from where the note starts.</summary>
public sealed class NoteWaveform
{
    public const int FramesPerColumn = 128;

    /// <summary>Pairs of (minimum, maximum), unscaled, one pair per column.</summary>
    public float[] MinMax { get; init; } = [];
    public int Columns => MinMax.Length / 2;
    /// <summary>The frame, from the pattern's start, the first column starts at.</summary>
    public long StartFrame { get; init; }
}

/// <summary>A pattern rendered through its channel, cut into each note's waveform.</summary>
public sealed class NoteWaveforms
{
    public int BarFrames { get; init; }
    /// <summary>The loudest sample among them, for scaling.</summary>
    public float Peak { get; init; }
    public IReadOnlyDictionary<Guid, NoteWaveform> Notes { get; init; } = new Dictionary<Guid, NoteWaveform>();
}

/// <summary>
/// The piano roll's note waveforms: a pattern rendered alone through a channel in the background, each note given
/// the stretch of that sound from its start to where the next note starts (or the sound stops).
/// </summary>
public static class NoteWaveformRenders
{
    private static readonly object Gate = new();
    private static readonly Dictionary<(Guid Pattern, Guid Channel), (string Stamp, NoteWaveforms? Result)> Made = [];
    private static int generation;

    /// <summary>Moves each time a render lands.</summary>
    public static int Generation => Volatile.Read(ref generation);

    /// <summary>The pattern's note waveforms through the channel, when made and current; a render starts when they are not.</summary>
    public static NoteWaveforms? Request(Pattern pattern, Channel channel)
    {
        if (NaiveSongRenderer.ForChannel(channel) is not { } renderer) return null;
        var song = renderer.Song;
        var stamp = JsonSerializer.Serialize(new { pattern.Notes, pattern.LengthBars, channel.Chain, channel.Wires, song.Bpm, song.BeatsPerBar });
        lock (Gate)
        {
            if (Made.TryGetValue((pattern.Id, channel.Id), out var known) && known.Stamp == stamp) return known.Result;
            Made[(pattern.Id, channel.Id)] = (stamp, null);
        }
        _ = Task.Run(() =>
        {
            NoteWaveforms? result = null;
            try { result = Render(renderer, pattern, channel); }
            catch (Exception ex) { Console.WriteLine("[audio] note waveforms could not be rendered: " + ex.Message); }
            lock (Gate)
            {
                if (Made.TryGetValue((pattern.Id, channel.Id), out var now) && now.Stamp == stamp)
                    Made[(pattern.Id, channel.Id)] = (stamp, result);
            }
            Interlocked.Increment(ref generation);
        });
        return null;
    }

    private static NoteWaveforms Render(NaiveSongRenderer renderer, Pattern pattern, Channel channel)
    {
        var (l, r, _, tailL, tailR) = PatternRenders.RenderThrough(renderer, pattern, channel);
        short[] all = [.. l, .. tailL], allR = [.. r, .. tailR];
        var barFrames = SongTiming.BarFrames(renderer.Song, renderer.SampleRate);
        var beatFrames = barFrames / (double)SongTiming.BeatsPerBar(renderer.Song);
        var starts = pattern.Notes.Select(n => (long)Math.Round(n.StartBeats * beatFrames)).Distinct().OrderBy(f => f).ToList();
        var notes = new Dictionary<Guid, NoteWaveform>();
        float peak = 0;
        foreach (var note in pattern.Notes)
        {
            var start = Math.Clamp((long)Math.Round(note.StartBeats * beatFrames), 0, all.Length);
            var next = starts.FirstOrDefault(f => f > start, all.Length);
            var end = Math.Max(start + (long)Math.Round(note.LengthBeats * beatFrames), next);
            end = Math.Min(end, all.Length);
            var columns = (int)((end - start + NoteWaveform.FramesPerColumn - 1) / NoteWaveform.FramesPerColumn);
            var minMax = new float[columns * 2];
            for (var c = 0; c < columns; c++)
            {
                float lo = 0, hi = 0;
                for (var i = start + c * NoteWaveform.FramesPerColumn; i < Math.Min(end, start + (c + 1) * NoteWaveform.FramesPerColumn); i++)
                {
                    var v = (all[i] + allR[i]) / 65536f;
                    lo = Math.Min(lo, v);
                    hi = Math.Max(hi, v);
                }
                minMax[c * 2] = lo;
                minMax[c * 2 + 1] = hi;
                peak = Math.Max(peak, Math.Max(-lo, hi));
            }
            notes[note.Id] = new NoteWaveform { MinMax = minMax, StartFrame = start };
        }
        return new NoteWaveforms { BarFrames = barFrames, Peak = peak, Notes = notes };
    }
}
