namespace Selbevex.Audio;

/// <summary>The metronome's click: the three the player picks from, and the plain square the latency measurement forces.</summary>
public enum MetronomeSound
{
    Click = 0,
    Beep = 1,
    Wood = 2,
    Square = 3,
}

/// <summary>The metronome as the player set it, and the recorder's hold on it.</summary>
public static class MetronomeSettings
{
    public static bool Enabled { get; set; }
    /// <summary>0..1.</summary>
    public static float Volume { get; set; } = 0.7f;
    public static MetronomeSound Sound { get; set; }
    /// <summary>Bars counted in before playback from a stop; 0 is none.</summary>
    public static int CountInBars { get; set; }
    public static bool OnlyWhileRecording { get; set; }
    /// <summary>Set while a take is being recorded.</summary>
    public static bool Recording { get; set; }
    /// <summary>Set by the latency measurement: clicks whatever the player chose.</summary>
    public static bool Forced { get; set; }

    /// <summary>Whether the song's beats click now.</summary>
    public static bool ClickActive => Forced || (Enabled && (!OnlyWhileRecording || Recording));
}

/// <summary>
/// Clicks on the beats the song plays, read from the playhead timeline so they land on the exact frames heard,
/// and the count-in before the song. A click longer than a buffer carries on into the next.
/// </summary>
public sealed class Metronome
{
    private const float AccentGain = 1f, BeatGain = 0.6f;
    private readonly int sampleRate;
    private readonly List<(int Position, bool Accent, MetronomeSound Sound)> ringing = [];
    private long countInFrames;
    private long countInDone;
    private double countInBeatFrames;
    private int countInBeatsPerBar;

    public Metronome(int sampleRate) => this.sampleRate = Math.Max(1, sampleRate);

    /// <summary>Beats clicked since the last <see cref="Reset"/>.</summary>
    public long Clicks { get; private set; }

    /// <summary>The song position, in bars, of the last beat clicked.</summary>
    public double LastBeatBars { get; private set; }

    /// <summary>Frames of count-in still to play.</summary>
    public long CountInRemaining => Math.Max(0, countInFrames - countInDone);

    /// <summary>The click's base tone; the first beat of a bar is a fifth above it.</summary>
    public static double ToneHz(MetronomeSound sound) => sound switch
    {
        MetronomeSound.Click => 2000,
        MetronomeSound.Beep => 880,
        MetronomeSound.Wood => 1100,
        _ => 1000,
    };

    public void Reset()
    {
        ringing.Clear();
        Clicks = 0;
        LastBeatBars = 0;
        countInFrames = countInDone = 0;
    }

    /// <summary>Starts a count-in of <paramref name="bars"/> bars before the song.</summary>
    public void BeginCountIn(int bars, int beatsPerBar, int barFrames)
    {
        countInBeatsPerBar = Math.Max(1, beatsPerBar);
        countInBeatFrames = Math.Max(1, barFrames) / (double)countInBeatsPerBar;
        countInFrames = (long)Math.Max(0, bars) * Math.Max(1, barFrames);
        countInDone = 0;
    }

    /// <summary>
    /// Writes the count-in into the start of <paramref name="mix"/> (interleaved stereo) and returns the frames it
    /// took; 0 once the count-in is over. The count-in clicks whether the metronome is on or not.
    /// </summary>
    public int RenderCountIn(float[] mix, int frames, MetronomeSound sound, float volume)
    {
        var n = (int)Math.Min(frames, CountInRemaining);
        if (n <= 0) return 0;
        Array.Clear(mix, 0, n * 2);
        var beat = (long)Math.Ceiling(countInDone / countInBeatFrames - 1e-9);
        for (; ; beat++)
        {
            var at = (long)Math.Round(beat * countInBeatFrames);
            if (at >= countInDone + n || at >= countInFrames) break;
            if (at < countInDone) continue;
            ringing.Add(((int)(countInDone - at), beat % countInBeatsPerBar == 0, sound));
            // The clicks start at their own frame: a negative position is the wait before it.
        }
        Sound(mix, 0, n, volume);
        countInDone += n;
        return n;
    }

    /// <summary>
    /// Adds the clicks of the beats that stream frames <paramref name="streamStart"/> onward played (per the
    /// timeline) to <paramref name="frames"/> frames of <paramref name="mix"/> from frame <paramref name="offset"/>.
    /// Clicks already ringing carry on whether or not new beats are wanted.
    /// </summary>
    public void MixBeats(float[] mix, int offset, int frames, PlayheadTimeline timeline, long streamStart, int beatsPerBar,
        bool active, MetronomeSound sound, float volume)
    {
        if (frames <= 0) return;
        if (active)
        {
            Span<PlayheadSpan> spans = stackalloc PlayheadSpan[16];
            var count = timeline.CopySpans(streamStart, frames, spans);
            var perBar = Math.Max(1, beatsPerBar);
            for (var s = 0; s < count; s++)
            {
                var span = spans[s];
                if (span.BarFrames <= 0) continue;
                var from = Math.Max(streamStart, span.StreamFrame);
                var to = Math.Min(streamStart + frames, span.StreamFrame + span.Frames);
                if (to <= from) continue;
                var songFrom = span.SongFrame + (from - span.StreamFrame);
                var songTo = songFrom + (to - from);
                var beatFrames = span.BarFrames / (double)perBar;
                for (var beat = (long)Math.Ceiling(songFrom / beatFrames - 1e-9); ; beat++)
                {
                    var at = (long)Math.Round(beat * beatFrames);
                    if (at >= songTo) break;
                    if (at < songFrom) continue;
                    var mixFrame = from - streamStart + (at - songFrom);
                    ringing.Add((-(int)mixFrame, beat % perBar == 0, sound));
                    Clicks++;
                    LastBeatBars = at / (double)span.BarFrames;
                }
            }
        }
        Sound(mix, offset, frames, volume);
    }

    /// <summary>Adds every ringing click to the frames and moves them on; a negative position waits.</summary>
    private void Sound(float[] mix, int offset, int frames, float volume)
    {
        for (var v = ringing.Count - 1; v >= 0; v--)
        {
            var (position, accent, sound) = ringing[v];
            var length = Length(sound);
            for (var i = Math.Max(0, -position); i < frames; i++)
            {
                var p = position + i;
                if (p >= length) break;
                var x = Sample(sound, accent, p) * volume;
                mix[(offset + i) * 2] += x;
                mix[(offset + i) * 2 + 1] += x;
            }
            position += frames;
            if (position >= length) ringing.RemoveAt(v);
            else ringing[v] = (position, accent, sound);
        }
    }

    private int Length(MetronomeSound sound) => (int)(sampleRate * sound switch
    {
        MetronomeSound.Click => 0.03,
        MetronomeSound.Beep => 0.09,
        MetronomeSound.Wood => 0.05,
        _ => 0.06,
    });

    private float Sample(MetronomeSound sound, bool accent, int p)
    {
        var t = p / (double)sampleRate;
        var hz = ToneHz(sound) * (accent ? 1.5 : 1);
        var gain = accent ? AccentGain : BeatGain;
        var phase = 2 * Math.PI * hz * t;
        double x = sound switch
        {
            MetronomeSound.Click => Math.Sin(phase) * Math.Exp(-t / 0.006),
            MetronomeSound.Beep => Math.Sin(phase) * Math.Min(1, t / 0.003) * Math.Min(1, (0.09 - t) / 0.02),
            MetronomeSound.Wood => (Math.Sin(phase) + 0.4 * Math.Sin(phase * 2.76)) / 1.4 * Math.Exp(-t / 0.012),
            _ => Math.Sign(Math.Sin(phase)) * 0.5 * Math.Min(1, (0.06 - t) / 0.005),
        };
        return (float)(x * gain);
    }
}
