namespace Selbevex.Audio;

/// <summary>
/// A run of the played stream that maps straight onto the song: <see cref="Frames"/> frames from stream frame
/// <see cref="StreamFrame"/> play song frames from <see cref="SongFrame"/> on, at <see cref="BarFrames"/> a bar.
/// </summary>
public readonly record struct PlayheadSpan(long StreamFrame, long SongFrame, int Frames, int BarFrames);

/// <summary>
/// The song positions one rendered block played, in order: a loop wrap or a jump starts a new span. The renderer
/// fills it; the pump commits it onto its <see cref="PlayheadTimeline"/> once the block is published.
/// </summary>
public sealed class RenderSpans
{
    private readonly long[] songFrames;
    private readonly int[] frames;
    private readonly int[] barFrames;

    public RenderSpans(int capacity)
    {
        songFrames = new long[Math.Max(1, capacity)];
        frames = new int[songFrames.Length];
        barFrames = new int[songFrames.Length];
    }

    /// <summary>Spans held.</summary>
    public int Count { get; private set; }

    /// <summary>The renderer's stream position at the block's first frame; -1 when the block did not set one.</summary>
    public long StreamStart { get; set; } = -1;

    /// <summary>Adds a span, joined onto the last one when it carries straight on from it.</summary>
    public void Add(long songFrame, int count, int spanBarFrames)
    {
        if (count <= 0) return;
        if (Count > 0)
        {
            var last = Count - 1;
            if (barFrames[last] == spanBarFrames && songFrames[last] + frames[last] == songFrame)
            {
                frames[last] += count;
                return;
            }
            if (Count == songFrames.Length)
            {
                // Full: the newest span replaces the last so the block's end stays right.
                songFrames[last] = songFrame;
                frames[last] += count;
                barFrames[last] = spanBarFrames;
                return;
            }
        }
        songFrames[Count] = songFrame;
        frames[Count] = count;
        barFrames[Count] = spanBarFrames;
        Count++;
    }

    public void Clear() => Count = 0;

    public long SongFrameAt(int index) => songFrames[index];

    public int FramesAt(int index) => frames[index];

    public int BarFramesAt(int index) => barFrames[index];

    /// <summary>Appends the spans to the timeline, after what it already holds.</summary>
    public void CommitTo(PlayheadTimeline timeline)
    {
        for (var i = 0; i < Count; i++) timeline.Append(songFrames[i], frames[i], barFrames[i]);
    }
}

/// <summary>
/// The played stream mapped onto song positions, span by span, from the start of a playback. Read by the UI
/// while the audio thread appends, so each member takes its own lock. Holds the newest spans up to its capacity.
/// </summary>
public sealed class PlayheadTimeline
{
    private readonly PlayheadSpan[] spans;
    private readonly object gate = new();
    private int first;
    private int count;
    private long streamFrames;

    public PlayheadTimeline(int capacity) => spans = new PlayheadSpan[Math.Max(2, capacity)];

    /// <summary>Stream frames committed since the last <see cref="Reset"/>.</summary>
    public long StreamFrames
    {
        get { lock (gate) return streamFrames; }
    }

    public void Reset()
    {
        lock (gate)
        {
            first = 0;
            count = 0;
            streamFrames = 0;
        }
    }

    /// <summary>Appends a span at the stream's end, joined onto the last one when it carries straight on.</summary>
    public void Append(long songFrame, int frames, int barFrames)
    {
        if (frames <= 0) return;
        lock (gate)
        {
            if (count > 0)
            {
                ref var last = ref spans[(first + count - 1) % spans.Length];
                if (last.BarFrames == barFrames && last.SongFrame + last.Frames == songFrame && last.Frames + (long)frames < int.MaxValue)
                {
                    last = last with { Frames = last.Frames + frames };
                    streamFrames += frames;
                    return;
                }
            }
            if (count == spans.Length)
            {
                first = (first + 1) % spans.Length;
                count--;
            }
            spans[(first + count) % spans.Length] = new PlayheadSpan(streamFrames, songFrame, frames, barFrames);
            count++;
            streamFrames += frames;
        }
    }

    /// <summary>
    /// Copies the spans that cover stream frames <paramref name="streamStart"/> to
    /// <paramref name="streamStart"/> + <paramref name="frames"/>, in order; returns how many were copied.
    /// </summary>
    public int CopySpans(long streamStart, int frames, Span<PlayheadSpan> dest)
    {
        var end = streamStart + Math.Max(1, frames);
        var copied = 0;
        lock (gate)
        {
            for (var i = 0; i < count && copied < dest.Length; i++)
            {
                var span = spans[(first + i) % spans.Length];
                if (span.StreamFrame + span.Frames <= streamStart) continue;
                if (span.StreamFrame >= end) break;
                dest[copied++] = span;
            }
        }
        return copied;
    }

    /// <summary>The song position in bars at a stream frame; past the end, the end of the last span.</summary>
    public bool TryBarsAt(long streamFrame, out double bars)
    {
        lock (gate)
        {
            bars = 0;
            if (count == 0) return false;
            for (var i = count - 1; i >= 0; i--)
            {
                var span = spans[(first + i) % spans.Length];
                if (streamFrame < span.StreamFrame && i > 0) continue;
                if (span.BarFrames <= 0) return false;
                var into = Math.Clamp(streamFrame - span.StreamFrame, 0, span.Frames);
                bars = (span.SongFrame + into) / (double)span.BarFrames;
                return true;
            }
            return false;
        }
    }
}

/// <summary>
/// A device's frame clock read against wall time: observations of (seconds, frames) within a window fit a line at
/// the nominal rate, so a frame can be given a time and a time a frame despite the jitter of callbacks.
/// </summary>
public sealed class StreamClock
{
    private readonly double rate;
    private readonly double windowSeconds;
    private readonly Queue<(double Seconds, double Frames)> observations = new();
    private readonly object gate = new();
    private double offsetSum;

    public StreamClock(int sampleRate, double windowSeconds)
    {
        rate = Math.Max(1, sampleRate);
        this.windowSeconds = Math.Max(0.1, windowSeconds);
    }

    /// <summary>Observations needed before the clock gives an estimate.</summary>
    public int MinObservations { get; init; } = 8;

    /// <summary>Seconds the held observations must span before the clock gives an estimate.</summary>
    public double MinSpanSeconds { get; init; } = 0.5;

    public bool HasEstimate
    {
        get
        {
            lock (gate)
                return observations.Count >= MinObservations && observations.Count > 0
                    && LastSeconds() - observations.Peek().Seconds >= MinSpanSeconds;
        }
    }

    /// <summary>Records that <paramref name="frames"/> had played at <paramref name="seconds"/>.</summary>
    public void Observe(double seconds, long frames)
    {
        lock (gate)
        {
            // A frame count that went backwards means a new stream: start over.
            if (observations.Count > 0 && frames < last.Frames) ClearLocked();
            observations.Enqueue((seconds, frames));
            last = (seconds, frames);
            offsetSum += frames - rate * seconds;
            while (observations.Count > MinObservations && seconds - observations.Peek().Seconds > windowSeconds)
            {
                var old = observations.Dequeue();
                offsetSum -= old.Frames - rate * old.Seconds;
            }
        }
    }

    private (double Seconds, double Frames) last;

    private double LastSeconds() => last.Seconds;

    /// <summary>
    /// The frame playing at <paramref name="seconds"/>: the nominal rate through the mean offset of the held
    /// observations.
    /// </summary>
    public double FramesAt(double seconds)
    {
        lock (gate)
        {
            if (observations.Count == 0) return 0;
            return rate * seconds + offsetSum / observations.Count;
        }
    }

    /// <summary>When the frame <paramref name="frame"/> played, in the observations' seconds.</summary>
    public double SecondsAt(double frame)
    {
        lock (gate)
        {
            if (observations.Count == 0) return 0;
            return (frame - offsetSum / observations.Count) / rate;
        }
    }

    public void Reset()
    {
        lock (gate) ClearLocked();
    }

    private void ClearLocked()
    {
        observations.Clear();
        offsetSum = 0;
        last = default;
    }
}
