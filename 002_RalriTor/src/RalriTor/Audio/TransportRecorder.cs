using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Data;

namespace RalriTor.Audio;

/// <summary>
/// Armed-channel recording, straight off the transport's Record button: arm a track, press Play+Rec,
/// get a take.
/// </summary>
public static class TransportRecorder
{
    private static readonly HashSet<Guid> armed = new();
    private const int DrainChunk = 8192;
    private static readonly float[] drainBuffer = new float[DrainChunk];
    // Heard-stream spans over each input block.
    private static readonly PlayheadSpan[] spanBuffer = new PlayheadSpan[256];
    private static readonly List<(long index, float[] samples)> pending = new();
    private static double punchInSeconds = double.NaN;
    private static double stopSeconds = double.NaN;
    private static double heardIntercept = double.NaN;
    private static double lastPlayingSeconds = double.NaN;
    private static readonly ConcurrentQueue<(float pitch, float velocity, long timestamp)> midiQueue = new();
    private static MidiTakeRecorder? midiTakes;
    private static bool listening;
    private static double nextStream = double.NaN;
    private static long nextIndex = -1L;

    public enum RecorderState { Idle, Opening, Recording, Finishing, Measuring }
    public static RecorderState State { get; private set; } = RecorderState.Idle;
    public static string LastError { get; private set; } = string.Empty;
    public static event Action? Changed;
    public static event Action<IReadOnlyList<RecordedTake>, IReadOnlyList<Guid>>? TakesReady;
    public static event Action<IReadOnlyList<MidiTake>, IReadOnlyList<Guid>>? MidiTakesReady;

    // ── MIDI ──
    private static void OnNotePlayed(float pitch, float velocity, long timestamp)
    {
        if (State is RecorderState.Recording or RecorderState.Finishing)
            midiQueue.Enqueue((pitch, velocity, timestamp));
    }

    private static void PumpMidi()
    {
        if (midiTakes == null || double.IsNaN(heardIntercept) || takes == null) return;
        midiTakes.MinStreamFrame = takes.MinStreamFrame;             // punch-in window, same stream
        double rate = SongAudioBridge.EngineRate;
        // Half the configured latency, in frames. For example, 20 ms at 48000 Hz gives 480 frames,
        // while the audio path in Drain uses the full 960.
        double antedateFrames = UserPreferences.RecordingLatencyMs / 2000.0 * rate;
        // Before Stop there is no limit; afterwards the limit is the stream frame heard at the
        // stop time.
        double cutOff = double.IsNaN(stopSeconds) ? double.MaxValue : heardIntercept + rate * stopSeconds;
        while (midiQueue.TryDequeue(out var mm))
        {
            // Timestamps are Stopwatch ticks, so dividing by Frequency puts them in the same
            // seconds as Now().
            var ts = mm.timestamp / (double)Stopwatch.Frequency;     // onto the same Stopwatch timeline
            double frame = heardIntercept + rate * ts - antedateFrames;
            if (frame > cutOff)
            {
                // Past the stop: drop note-ons, keep note-offs at the boundary so held notes close.
                if (mm.velocity > 0) continue;
                frame = cutOff;
            }
            int mn = SongAudioBridge.CopyHeardSpans((long)Math.Floor(frame), 1, spanBuffer);
            midiTakes.Add(frame, mm.pitch, mm.velocity, spanBuffer.AsSpan(0, mn));
        }
    }

    public static bool IsRecording
        => State is RecorderState.Opening or RecorderState.Recording;
    /// <summary>The channels that receive takes.</summary>
    public static IReadOnlyCollection<Guid> Armed => armed;

    public static bool IsArmed(Guid channelId) => armed.Contains(channelId);

    /// <summary>Arms or disarms a channel.</summary>
    public static void SetArmed(Guid channelId, bool on)
    {
        // Changed fires only when the set actually gained or lost the channel.
        if (on ? armed.Add(channelId) : armed.Remove(channelId))
            Changed?.Invoke();
    }

    public static void ClearArmed()
    {
        if (armed.Count > 0)
        {
            armed.Clear();
            Changed?.Invoke();
        }
    }
    public static double RecordedSeconds
        => takes != null && inputRate > 0
            ? (takes.Current?.Samples.Count ?? 0) / (double)inputRate : 0.0;

    private static StreamClock? inputClock;
    private static TakeRecorder? takes;
    private static long drainedTotal;
    private static int inputRate;
    private static double finishAt;
    private static bool sawPlaying;
    // false when no audio device could be opened and only the MIDI path is recording.
    private static bool audioOpen;

    /// <summary>
    /// The wait after stopping lets input still in flight arrive; anything past stopSeconds is
    /// trimmed anyway.
    /// </summary>
    private const double TailSeconds = 0.35;

    /// <summary>Begin recording: open input now so it is live before the transport; resume the song or start.</summary>
    public static async Task<bool> StartAsync(Action startTransport, double? punchStartBars, double? punchEndBars)
    {
        if (State != RecorderState.Idle) return false;
        if (armed.Count == 0) { LastError = "Arm a channel to record onto first"; return false; }
        double pressed = Now();
        SetState(RecorderState.Opening);
        // Audio input is opened before the transport. Losing it is not fatal while a MIDI input
        // exists; only when there is no MIDI input either is there nothing to record into.
        audioOpen = await OpenInputAsync().ConfigureAwait(true);
        // Stop() during the await has already moved the state to Idle, so the capture that just
        // opened is released here.
        if (State != RecorderState.Opening)
        {
            if (audioOpen) AudioCapture.Stop();
            return false;
        }
        if (!audioOpen)
        {
            if (MidiInput.Devices.Count == 0)
            {
                SetState(RecorderState.Idle);
                return false;                 // LastError already says why the open failed
            }
            LastError = "No audio input — recording MIDI only";
            // Fallback rate, so the MIDI anchors stay finite.
            inputRate = SongAudioBridge.EngineRate;
            inputClock = null;
            heardIntercept = stopSeconds = lastPlayingSeconds = double.NaN;
        }
        int barFrames = SongRepository.Renderer?.BarFrames ?? 0;
        // Step is engine frames per input sample. For example, 48000 / 44100 is about 1.088.
        takes = new TakeRecorder((double)SongAudioBridge.EngineRate / inputRate)
        {
            PunchStartFrame = punchStartBars is double ps && barFrames > 0 ? ps * barFrames : null,
            PunchEndFrame   = punchEndBars   is double pe && barFrames > 0 ? pe * barFrames : null,
        };
        midiTakes = new MidiTakeRecorder
        {
            // punch-in window copied into the MIDI recorder — same stream timeline as `takes`
            PunchStartFrame = takes.PunchStartFrame,
            PunchEndFrame   = takes.PunchEndFrame,
        };
        // Notes queued before this take are discarded.
        while (midiQueue.TryDequeue(out _)) { }
        // Subscribes only once; OnNotePlayed ignores notes outside Recording and Finishing.
        if (!listening)
        {
            MidiInput.NotePlayed += OnNotePlayed;
            listening = true;
        }
        // Already playing: recording starts at the moment of the press, once the heard position is known.
        if (SongAudioBridge.IsPlaying)
        {
            punchInSeconds = pressed;
            // MaxValue rejects every input until Pump turns the press time into a stream frame.
            takes.MinStreamFrame = double.MaxValue;      // held until the heard position is known, in Pump
            sawPlaying = true;
        }
        else
        {
            punchInSeconds = double.NaN;
            takes.MinStreamFrame = 0.0;
            sawPlaying = false;
            startTransport();
        }
        MetronomeSettings.Recording = true;
        SetState(RecorderState.Recording);
        return true;
    }

    public static void Stop()
    {
        // StartAsync notices this state change after its await and returns false.
        if (State == RecorderState.Opening) { AudioCapture.Stop(); SetState(RecorderState.Idle); return; }
        if (State != RecorderState.Recording) return;
        // Cut to what the transport actually played: the tail is the wait for the remaining input,
        // not extra recording.
        stopSeconds = Now();
        finishAt = stopSeconds + TailSeconds;
        MetronomeSettings.Recording = false;
        SetState(RecorderState.Finishing);
    }

    // ── Latency measurement: clicks, measured against their own microphone audio ──
    private static Action<double?>? measured;
    private static Action? measureStop;
    private const double ContiguousToleranceSeconds = 0.04;
    private static double measureUntil;

    /// <summary>
    /// Plays a forced click with the song muted and listens with arming and punch-in bypassed. When the
    /// measurement ends, the result goes to `done` (latency ms, or null).
    /// </summary>
    public static async Task<bool> MeasureAsync(Action startTransport, Action stopTransport, Action<double?> done)
    {
        // Measures only from Idle, with a song loaded and the transport stopped.
        if (State != RecorderState.Idle || SongAudioBridge.IsPlaying || !SongAudioBridge.HasSong) return false;
        SetState(RecorderState.Opening);
        if (!await OpenInputAsync().ConfigureAwait(true)) { SetState(RecorderState.Idle); return false; }
        if (State != RecorderState.Opening) { AudioCapture.Stop(); return false; }
        audioOpen = true;
        takes = new TakeRecorder((double)SongAudioBridge.EngineRate / inputRate) { MinStreamFrame = 0.0 };
        punchInSeconds = double.NaN;
        sawPlaying = false;
        // Force the metronome: clean square click, unattenuated, for the whole measurement only --
        // the player's own sound and volume are restored afterwards.
        var sound = MetronomeSettings.Sound;
        float volume = MetronomeSettings.Volume;
        MetronomeSettings.Sound = MetronomeSound.Square;
        MetronomeSettings.Volume = 1f;
        MetronomeSettings.Forced = true;
        SongAudioBridge.MuteSongForMeasurement = true;
        // Restores the player's captured sound and volume, and the song, before reporting.
        measured = result =>
        {
            MetronomeSettings.Forced = false;
            MetronomeSettings.Sound = sound;
            MetronomeSettings.Volume = volume;
            SongAudioBridge.MuteSongForMeasurement = false;
            done(result);
        };
        measureStop = stopTransport; measureUntil = double.NaN;
        startTransport();
        SetState(RecorderState.Measuring);
        return true;
    }

    /// <summary>One main-thread pump: anchors, capture drain, auto-stop, take assembly.</summary>
    public static void Pump()
    {
        if (State is RecorderState.Idle or RecorderState.Opening) return;
        double now = Now();
        bool playing = SongAudioBridge.IsPlaying;
        if (playing)
        {
            // The intercept maps Stopwatch seconds onto stream frames as intercept + EngineRate ×
            // seconds.
            var heard = SongAudioBridge.HeardStreamFrameAt(0.0);
            if (heard is double ih) heardIntercept = ih;
            lastPlayingSeconds = now; sawPlaying = true;
        }
        if (!double.IsNaN(punchInSeconds) && !double.IsNaN(heardIntercept) && takes != null)
        {
            // For example, an intercept of -4800000, a rate of 48000 and a press at 100.5 s give a
            // minimum of 24000.
            takes.MinStreamFrame = heardIntercept + SongAudioBridge.EngineRate * punchInSeconds;
            punchInSeconds = double.NaN;
        }
        if (State == RecorderState.Measuring) { PumpMeasure(now, playing); return; }
        // Playback stopped under us: take what we have.
        if (State == RecorderState.Recording && sawPlaying && !playing)
        {
            // The cut falls at the last moment playback was seen, not at the moment it was noticed
            // stopping.
            stopSeconds = lastPlayingSeconds;
            finishAt = now + TailSeconds;
            MetronomeSettings.Recording = false;
            SetState(RecorderState.Finishing);
        }
        Drain(now);
        PumpMidi();
        if (State == RecorderState.Finishing && now >= finishAt) Finish();
    }

    private static void PumpMeasure(double now, bool playing)
    {
        Drain(now);
        int barFrames = SongRepository.Renderer?.BarFrames ?? 0;
        // ~2.5 bars after the first playing observation.
        if (double.IsNaN(measureUntil) && playing && !double.IsNaN(heardIntercept) && barFrames > 0)
        {
            double barSeconds = (double)barFrames / SongAudioBridge.EngineRate;
            // For example, a 2 s bar gives a 5 s measurement window.
            measureUntil = now + 2.5 * barSeconds;
        }
        if (!double.IsNaN(measureUntil) && now >= measureUntil)
        {
            measureStop?.Invoke();
            stopSeconds = now;
            var result = takes?.Finish() ?? Array.Empty<RecordedTake>();
            double? ms = null;
            Console.WriteLine($"[record] latency measurement: {result.Count} take(s)" +
                (result.Count > 0 ? $", first {result[0].Samples.Count} samples from song frame {result[0].SongStartFrame.ToString("0", CultureInfo.InvariantCulture)}" : ""));
            DumpTakes(result);
            foreach (var c in result)
            {
                // Measured against the tone of the forced square click.
                var m = LatencyMeasure.MedianLatencyMs(c, SongRepository.Renderer?.BeatsPerBar ?? 4, inputRate,
                    Metronome.ToneHz(MetronomeSound.Square), 3);
                // When several takes yield a value, the last one wins.
                if (m is double v) ms = v;
            }
            CloseAll();
            // measured is cleared before invoking, so the result is delivered at most once.
            var notify = measured;
            measured = null;
            notify?.Invoke(ms);
        }
        else if (sawPlaying && !playing)
        {
            CloseAll();
            var notify = measured;
            measured = null;
            notify?.Invoke(null);
        }
    }

    // Raw assembled takes as headerless float32 mono, for diagnostics — written only when
    // SELBEVEX_DUMP_MEASURE names a directory.
    private static void DumpTakes(IReadOnlyList<RecordedTake> result)
    {
        string? dir = Environment.GetEnvironmentVariable("SELBEVEX_DUMP_MEASURE");
        if (string.IsNullOrEmpty(dir) || OperatingSystem.IsBrowser()) return;
        for (int i = 0; i < result.Count; i++)
        {
            // Four bytes per float32 sample, in the machine's byte order.
            var bytes = new byte[result[i].Samples.Count * 4];
            Buffer.BlockCopy(result[i].Samples.ToArray(), 0, bytes, 0, bytes.Length);
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir,
                (State == RecorderState.Measuring ? "measure" : "take") + $"-{i}-{result[i].SongStartFrame.ToString("0", CultureInfo.InvariantCulture)}.f32"), bytes);
        }
    }

    private static void Drain(double now)
    {
        // Returns when there is no take or clock, or when audio is closed outside a measurement.
        if (takes is null || inputClock is null || !audioOpen && State != RecorderState.Measuring) return;
        bool corrected = AudioCapture.TryGetClock(out double device, out long pos);
        while (AudioCapture.Drain(drainBuffer) is int n && n > 0)
        {
            // Copies, not the buffer: blocks wait here until they are placed in order.
            var copy = new float[n];
            Array.Copy(drainBuffer, copy, n);
            pending.Add((drainedTotal, copy));
            drainedTotal += n;
            // The backlog is capped rather than trusted to be consumed.
            if (pending.Count > 4000) pending.RemoveAt(0);
        }
        // The device's own clock, when it has one; the read time is the fallback.
        if (corrected) inputClock!.Observe(device, pos);
        else inputClock!.Observe(now, drainedTotal);
        // Blocks stay pending until the clock has an estimate and the intercept is known.
        if (!inputClock.HasEstimate || double.IsNaN(heardIntercept)) return;
        // Arrival time → song frame already heard: the clock says when the input sample happened,
        // the intercept maps it onto the stream, and the antedate moves the start back by the known
        // chain latency.
        double antedateFrames = UserPreferences.RecordingLatencyMs / 1000.0 * SongAudioBridge.EngineRate;
        double rate = SongAudioBridge.EngineRate;
        double cutOff = double.IsNaN(stopSeconds) ? double.MaxValue
            : heardIntercept + rate * stopSeconds;
        foreach (var (index, samples) in pending)
        {
            double arrival = inputClock.SecondsAt(index);
            double songStart = heardIntercept + rate * arrival - antedateFrames;
            // Continuity re-placement: a block that follows its predecessor directly and lands close to
            // where the running position says it must takes that position, not the fresh estimate.
            if (!double.IsNaN(nextStream) && index == nextIndex
                && Math.Abs(songStart - nextStream) < ContiguousToleranceSeconds * rate) { songStart = nextStream; }
            else if (!double.IsNaN(nextStream))
                Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"[record] input re-placed: {(songStart - nextStream) * 1000 / rate:0.0} ms off its running position (block {index}, expected {nextIndex})"));
            // These are the expected position and index of the next contiguous block.
            nextStream = songStart + samples.Length * takes.Step;
            nextIndex = index + samples.Length;
            int n = samples.Length;
            // The block is trimmed to the frames before the cut, or dropped entirely when it
            // starts past it.
            if (songStart + n * takes.Step > cutOff)
                n = Math.Max(0, (int)((cutOff - songStart) / takes.Step));
            if (n > 0)
            {
                long spanOut = (long)Math.Floor(songStart);
                // Spans cover n × Step frames, rounded up, plus 2 to cover fractional starts and
                // ends.
                int need = (int)Math.Ceiling(n * takes.Step) + 2;
                int sn = SongAudioBridge.CopyHeardSpans(spanOut, need, spanBuffer);
                takes.Append(samples.AsSpan(0, n), songStart, spanBuffer.AsSpan(0, sn));
            }
        }
        pending.Clear();
    }

    private static void Finish()
    {
        var result = takes?.Finish() ?? Array.Empty<RecordedTake>();
        DumpTakes(result);
        IReadOnlyList<MidiTake> midiResult = Array.Empty<MidiTake>();
        if (midiTakes != null && !double.IsNaN(heardIntercept))
        {
            PumpMidi();    // flush notes still queued
            // One frame before the heard stop frame; held notes are closed there.
            double cutOff = heardIntercept + SongAudioBridge.EngineRate * stopSeconds - 1.0;
            int sn = SongAudioBridge.CopyHeardSpans((long)Math.Floor(cutOff), 1, spanBuffer);
            midiResult = midiTakes.Finish(cutOff, spanBuffer.AsSpan(0, sn));
        }
        var channels = new List<Guid>(armed);          // snapshot: the handler may re-arm
        CloseAll();
        // MIDI takes are reported before audio takes; both receive the same channel snapshot.
        if (midiResult.Count > 0) MidiTakesReady?.Invoke(midiResult, channels);
        if (result.Count > 0) TakesReady?.Invoke(result, channels);
    }

    /// <summary>Microphone → drain queue. False (with LastError set) when no device could serve.</summary>
    private static async Task<bool> OpenInputAsync()
    {
        LastError = string.Empty;
        // One device, one consumer: a sample recording holding the capture is the common culprit —
        // name it instead of a bare refusal.
        if (AudioCapture.IsCapturing)
        {
            LastError = "The input is already in use (is Record a sample open?)";
            return false;
        }
        bool ok;
        try { ok = await AudioCapture.StartAsync().ConfigureAwait(true); }
        catch (InvalidOperationException ex) { LastError = ex.Message; return false; }
        if (!ok)
        {
            LastError = AudioCapture.LastError.Length > 0 ? AudioCapture.LastError
                : "No audio input could be opened";
            return false;
        }
        // A floor of 8000 keeps the rate positive for the step and clock.
        inputRate = Math.Max(8000, AudioCapture.SampleRate);
        // No estimate is available until 20 observations spanning at least 1 s have been made.
        inputClock = new StreamClock(inputRate, 3.0) { MinObservations = 20, MinSpanSeconds = 1.0 };
        // Per-session placement state is reset here, so nothing carries over from a previous take.
        nextStream = double.NaN; nextIndex = -1; pending.Clear(); drainedTotal = 0;
        heardIntercept = stopSeconds = lastPlayingSeconds = double.NaN;
        return true;
    }

    private static void CloseAll()
    {
        AudioCapture.Stop();
        MetronomeSettings.Recording = false;
        MetronomeSettings.Forced = false;
        SongAudioBridge.MuteSongForMeasurement = false;
        // The armed channels are kept for the next take.
        takes = null; midiTakes = null; inputClock = null; pending.Clear();
        SetState(RecorderState.Idle);
    }

    private static void SetState(RecorderState state)
    {
        if (State != state) { State = state; Changed?.Invoke(); }
    }

    /// <summary>
    /// Seconds on the Stopwatch timeline, the same one as the MIDI timestamps.
    /// </summary>
    private static double Now() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
}
