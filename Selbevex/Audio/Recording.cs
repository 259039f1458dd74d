using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>One pass of recorded input: its mono samples, where in the song it starts, and how long it lasts.</summary>
public sealed class RecordedTake
{
    public List<float> Samples { get; } = [];
    /// <summary>The song frame (engine rate) the first sample was heard at.</summary>
    public double SongStartFrame { get; init; }
    /// <summary>Engine frames one input sample lasts (engine rate over input rate).</summary>
    public double EngineFramesPerSample { get; init; } = 1;
    /// <summary>Engine frames in one bar while the take was made.</summary>
    public int BarFrames { get; init; }

    /// <summary>The take's length in ticks (192 a bar).</summary>
    public double LengthTicks => BarFrames <= 0 ? 0 : Samples.Count * EngineFramesPerSample / BarFrames * LoopClip.TicksPerBar;
}

/// <summary>Where a take lands as a sample clip: from the first whole tick it covers, to the tick its last sample reaches.</summary>
public readonly record struct TakePlacement(int StartTick, int EndTick, long RegionStart, long RegionEnd, double RegionTicks)
{
    /// <summary>The take's placement; null when it holds nothing or too little to cover a tick.</summary>
    public static TakePlacement? For(RecordedTake take)
    {
        if (take.Samples.Count == 0 || take.BarFrames <= 0 || take.EngineFramesPerSample <= 0) return null;
        var framesPerTick = take.BarFrames / (double)LoopClip.TicksPerBar;
        var startTick = (int)Math.Ceiling(take.SongStartFrame / framesPerTick - 1e-9);
        var skip = (long)Math.Round((startTick * framesPerTick - take.SongStartFrame) / take.EngineFramesPerSample);
        var regionStart = Math.Clamp(skip, 0, take.Samples.Count);
        var samples = take.Samples.Count - regionStart;
        var ticks = samples * take.EngineFramesPerSample / framesPerTick;
        var endTick = startTick + (int)Math.Floor(ticks);
        if (endTick <= startTick) return null;
        // The clip covers whole ticks; the region ends where the last whole tick does.
        var regionEnd = regionStart + (long)Math.Round((endTick - startTick) * framesPerTick / take.EngineFramesPerSample);
        return new TakePlacement(startTick, endTick, regionStart, Math.Min(regionEnd, take.Samples.Count), endTick - startTick);
    }
}

/// <summary>
/// Turns input blocks into takes: each sample is placed on the song through the playhead spans of the stream frame
/// it was heard at; a jump in the song (the loop going round) ends one take and starts the next; the punch window
/// and the first stream frame bound what is kept.
/// </summary>
public sealed class TakeRecorder(double step)
{
    private readonly List<RecordedTake> finished = [];
    private double lastSongFrame = double.NaN;

    /// <summary>Engine frames one input sample lasts.</summary>
    public double Step { get; } = step <= 0 ? 1 : step;

    /// <summary>Stream frames before this are not recorded (the press of Record while playing).</summary>
    public double MinStreamFrame { get; set; }

    /// <summary>The punch-in window, in song frames; null leaves that side open.</summary>
    public double? PunchStartFrame { get; init; }
    public double? PunchEndFrame { get; init; }

    /// <summary>The take being made.</summary>
    public RecordedTake? Current { get; private set; }

    /// <summary>
    /// Adds input samples whose first one was heard at stream frame <paramref name="streamStart"/>;
    /// <paramref name="spans"/> cover those stream frames.
    /// </summary>
    public void Append(ReadOnlySpan<float> samples, double streamStart, ReadOnlySpan<PlayheadSpan> spans)
    {
        var s = 0;
        for (var i = 0; i < samples.Length; i++)
        {
            var stream = streamStart + i * Step;
            if (stream < MinStreamFrame) continue;
            while (s < spans.Length && stream >= spans[s].StreamFrame + spans[s].Frames) s++;
            if (s >= spans.Length) break;
            var span = spans[s];
            if (stream < span.StreamFrame) continue;
            var song = span.SongFrame + (stream - span.StreamFrame);
            if ((PunchStartFrame is { } from && song < from) || (PunchEndFrame is { } to && song >= to))
            {
                Close();
                continue;
            }
            // A song frame that does not follow the last one: the loop went round, or the transport jumped.
            if (Current is not null && !double.IsNaN(lastSongFrame) && Math.Abs(song - (lastSongFrame + Step)) > Step * 2) Close();
            Current ??= new RecordedTake { SongStartFrame = song, EngineFramesPerSample = Step, BarFrames = span.BarFrames };
            Current.Samples.Add(samples[i]);
            lastSongFrame = song;
        }
    }

    private void Close()
    {
        if (Current is { Samples.Count: > 0 }) finished.Add(Current);
        Current = null;
        lastSongFrame = double.NaN;
    }

    /// <summary>Ends the recording; the takes in the order they were made.</summary>
    public IReadOnlyList<RecordedTake> Finish()
    {
        Close();
        return finished.ToList();
    }
}

/// <summary>A note played while recording: song frames it sounded between, its pitch and velocity.</summary>
public readonly record struct RecordedNote(double StartFrame, double EndFrame, float Pitch, float Velocity);

/// <summary>One pass of recorded notes.</summary>
public sealed class MidiTake
{
    public List<RecordedNote> Notes { get; } = [];
    public int BarFrames { get; init; }
}

/// <summary>
/// Turns played notes into takes the way <see cref="TakeRecorder"/> does audio: each note-on and note-off is placed
/// on the song through the playhead spans; the loop going round ends one pass and starts the next.
/// </summary>
public sealed class MidiTakeRecorder
{
    private readonly List<MidiTake> finished = [];
    private readonly Dictionary<float, (double Start, float Velocity, MidiTake Take)> sounding = [];
    private MidiTake? current;
    private double lastSongFrame = double.NaN;

    public double MinStreamFrame { get; set; }
    public double? PunchStartFrame { get; init; }
    public double? PunchEndFrame { get; init; }

    /// <summary>A note-on (velocity above 0) or note-off heard at stream frame <paramref name="streamFrame"/>.</summary>
    public void Add(double streamFrame, float pitch, float velocity, ReadOnlySpan<PlayheadSpan> spans)
    {
        if (streamFrame < MinStreamFrame || !SongFrame(streamFrame, spans, out var song, out var barFrames)) return;
        if (!double.IsNaN(lastSongFrame) && song < lastSongFrame) Close(lastSongFrame);
        lastSongFrame = song;
        var inWindow = (PunchStartFrame is not { } from || song >= from) && (PunchEndFrame is not { } to || song < to);
        if (velocity > 0)
        {
            if (!inWindow) return;
            current ??= new MidiTake { BarFrames = barFrames };
            if (sounding.Remove(pitch, out var held)) held.Take.Notes.Add(new RecordedNote(held.Start, song, pitch, held.Velocity));
            sounding[pitch] = (song, velocity, current);
        }
        else if (sounding.Remove(pitch, out var held))
        {
            var end = PunchEndFrame is { } stop ? Math.Min(song, stop) : song;
            held.Take.Notes.Add(new RecordedNote(held.Start, Math.Max(held.Start + 1, end), pitch, held.Velocity));
        }
    }

    /// <summary>Ends the recording at stream frame <paramref name="cutOffStream"/>; held notes end there.</summary>
    public IReadOnlyList<MidiTake> Finish(double cutOffStream, ReadOnlySpan<PlayheadSpan> spans)
    {
        var end = SongFrame(cutOffStream, spans, out var song, out _) ? song : lastSongFrame;
        Close(double.IsNaN(end) ? 0 : end);
        return finished.Where(t => t.Notes.Count > 0).ToList();
    }

    private void Close(double at)
    {
        foreach (var (pitch, held) in sounding) held.Take.Notes.Add(new RecordedNote(held.Start, Math.Max(held.Start + 1, at), pitch, held.Velocity));
        sounding.Clear();
        if (current is not null) finished.Add(current);
        current = null;
    }

    private static bool SongFrame(double stream, ReadOnlySpan<PlayheadSpan> spans, out double song, out int barFrames)
    {
        foreach (var span in spans)
            if (stream >= span.StreamFrame && stream < span.StreamFrame + span.Frames + 1)
            {
                song = span.SongFrame + (stream - span.StreamFrame);
                barFrames = span.BarFrames;
                return true;
            }
        song = 0;
        barFrames = 0;
        return false;
    }
}

/// <summary>A pass of recorded notes as a pattern: from the bar its first note falls in, a whole number of bars long.</summary>
public static class MidiTakePlacement
{
    /// <summary>The take's pattern and its first bar; null when the take holds no note.</summary>
    public static Pattern? Build(MidiTake take, int beatsPerBar, string name, out int startBar)
    {
        startBar = 0;
        if (take.Notes.Count == 0 || take.BarFrames <= 0) return null;
        var first = take.Notes.Min(n => n.StartFrame);
        var last = take.Notes.Max(n => n.EndFrame);
        startBar = (int)Math.Floor(first / take.BarFrames);
        var bars = Math.Max(1, (int)Math.Ceiling(last / take.BarFrames) - startBar);
        var origin = (double)startBar * take.BarFrames;
        var beatFrames = take.BarFrames / (double)Math.Max(1, beatsPerBar);
        var pattern = new Pattern { Name = name, LengthBars = bars };
        foreach (var note in take.Notes.OrderBy(n => n.StartFrame))
            pattern.Notes.Add(new Note
            {
                Pitch = note.Pitch,
                StartBeats = (note.StartFrame - origin) / beatFrames,
                LengthBeats = Math.Max(1 / 64.0, (note.EndFrame - note.StartFrame) / beatFrames),
                Velocity = Math.Clamp(note.Velocity, 0, 1),
            });
        return pattern;
    }
}

/// <summary>The round-trip latency measured from a recording of the metronome's own clicks.</summary>
public static class LatencyMeasure
{
    /// <summary>
    /// The median delay, in milliseconds, between each beat the take covers and the click heard back for it:
    /// each click is found as the first rise of the tone's energy in a window after its beat. Null when fewer than
    /// <paramref name="minimumClicks"/> clicks were found.
    /// </summary>
    public static double? MedianLatencyMs(RecordedTake take, int beatsPerBar, int inputRate, double toneHz, int minimumClicks)
    {
        if (take.Samples.Count == 0 || take.BarFrames <= 0 || inputRate <= 0) return null;
        var beatFrames = take.BarFrames / (double)Math.Max(1, beatsPerBar);
        var window = Math.Max(8, (int)(inputRate * 0.002));
        var energy = ToneEnergy(take.Samples, inputRate, toneHz, window);
        var floor = energy.Count == 0 ? 0 : energy.OrderBy(e => e).ElementAt(energy.Count / 2);
        var peak = energy.Count == 0 ? 0 : energy.Max();
        if (peak <= floor * 4 || peak <= 1e-9) return null;
        var threshold = floor + (peak - floor) * 0.3;
        var delays = new List<double>();
        var firstBeat = (long)Math.Ceiling(take.SongStartFrame / beatFrames);
        var takeEnd = take.SongStartFrame + take.Samples.Count * take.EngineFramesPerSample;
        for (var beat = firstBeat; beat * beatFrames < takeEnd; beat++)
        {
            var beatSample = (beat * beatFrames - take.SongStartFrame) / take.EngineFramesPerSample;
            var from = (int)(beatSample / window);
            var to = Math.Min(energy.Count, (int)((beatSample + inputRate * 0.4) / window));
            for (var w = Math.Max(0, from); w < to; w++)
            {
                if (energy[w] < threshold) continue;
                delays.Add((w * window - beatSample) * 1000.0 / inputRate);
                break;
            }
        }
        if (delays.Count < Math.Max(1, minimumClicks)) return null;
        delays.Sort();
        return delays[delays.Count / 2];
    }

    /// <summary>The signal's energy at one frequency in consecutive windows (Goertzel).</summary>
    private static List<double> ToneEnergy(List<float> samples, int rate, double hz, int window)
    {
        var energy = new List<double>(samples.Count / window + 1);
        var coefficient = 2 * Math.Cos(2 * Math.PI * hz / rate);
        for (var start = 0; start + window <= samples.Count; start += window)
        {
            double s1 = 0, s2 = 0;
            for (var i = 0; i < window; i++)
            {
                var s = samples[start + i] + coefficient * s1 - s2;
                s2 = s1;
                s1 = s;
            }
            energy.Add(s1 * s1 + s2 * s2 - coefficient * s1 * s2);
        }
        return energy;
    }
}
