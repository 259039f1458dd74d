using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Xna.Framework.Audio;
using Selbevex.Audio;
using Selbevex.Core;
using GustUI.Managers;
using RalriTor.Data;

namespace RalriTor.Audio;

/// <summary>
/// Desktop-side owner of the song renderer's audio resources: the renderer, render-ahead pump, bounce worker, and
/// the audio-thread callback that mixes count-in, metronome and song into DynamicSoundEffectInstance buffers.
/// </summary>
public static class SongAudioBridge
{
    /// <summary>
    /// 2048 stereo frames per buffer: 4096 interleaved floats, 8192 PCM bytes, about 46.4 ms at
    /// 44100 Hz.
    /// </summary>
    private const int FramesPerBuffer = 2048;
    private const int DeviceStartBuffers = 3;
    private const int PrimeTimeoutMs = 250;
    private const int SampleRate = 44100;

    /// <summary>Audio-engine rate in Hz (SampleRate), exposed so the UI can convert bar lengths to milliseconds.</summary>
    public static int EngineRate => SampleRate;

    public static bool MuteSongForMeasurement { get; set; }

    public static (long clicks, double lastBeatBars, bool countingIn) MetronomeStatus
        => (metronome.Clicks, metronome.LastBeatBars, metronome.CountInRemaining > 0);

    public static bool HasSong => renderer != null;

    private static NaiveSongRenderer? renderer;
    private static AudioRenderAheadPump? pump;
    private static BounceWorker? bounceWorker;
    private static int lengthBars = 1;
    private static double startBar;
    private static DynamicSoundEffectInstance? sound;
    private static float[] mix = Array.Empty<float>();
    private static readonly Selbevex.Audio.Metronome metronome = new(SampleRate);
    /// <summary>The mix's song half when it also has to hand the renderer its read (count-in leading edge).</summary>
    private static float[] songScratch = Array.Empty<float>();
    /// <summary>
    /// Fed once per output buffer (about 46 ms), so 20 observations take roughly 0.93 s of
    /// playback.
    /// </summary>
    private static readonly StreamClock heardClock = new(SampleRate, 1.5) { MinObservations = 20, MinSpanSeconds = 1.0 };

    private static byte[] pcm = Array.Empty<byte>();

    private static TransportLoop loopMode = TransportLoop.Song;
    private static int loopStartBar;
    private static int loopEndBar;

    /// <summary>Output gaps (Audio.OutputStarved contract): counted per event, with the gap size summed in milliseconds.</summary>
    private static long starvedEvents;
    private static long starvedMs;
    private static long lastSubmitTimestamp;
    private static int pendingAfterSubmit;
    private static int gen0AtSubmit;
    private static int gen1AtSubmit;
    private static int gen2AtSubmit;
    private static TimeSpan gcPauseAtSubmit;

    /// <summary>
    /// The mono mix the audio callback just submitted: one float per frame,
    /// both channels averaged, written in the callback itself — so it is what is heard, and the metering
    /// thread's wall clock cannot move it. 4096 samples ≈ 93 ms.
    /// </summary>
    private const int SpectrumRingSize = 4096;
    private static readonly float[] spectrumRing = new float[SpectrumRingSize];
    private static int spectrumWritePos;

    static SongAudioBridge()
    {
        AudioProbe.Begin = Telemetry.Begin;
        AudioProbe.End = Telemetry.End;
    }

    /// <summary>
    /// -1 until the first successful mapping; tap reads get -1 until then.
    /// </summary>
    private static long lastHeardTapStream = -1;

    /// <summary>
    /// The frame of the heard stream at the given time.
    /// Null when the transport is stopped or the device clock has no estimate yet.
    /// </summary>
    public static double? HeardStreamFrameAt(double seconds)
        => IsPlaying && heardClock.HasEstimate ? heardClock.FramesAt(seconds) : null;

    public static int CopyHeardSpans(long streamStart, int frames, Span<PlayheadSpan> dest)
        => pump?.Timeline.CopySpans(streamStart, frames, dest) ?? 0;

    /// <summary>
    /// The renderer stream position behind the audible frame, for the tap reads. Keeps the last known value while the
    /// transport is stopped or the position cannot be mapped.
    /// </summary>
    private static long HeardTapStream
    {
        get
        {
            if (IsPlaying && pump is { } liveDisk)
            {
                long stream = liveDisk.RendererStreamAt(AudibleStreamFrame);
                // A negative result means the audible frame could not be mapped; the previous
                // value is kept.
                if (stream >= 0)
                    lastHeardTapStream = stream;
            }

            return lastHeardTapStream;
        }
    }

    /// <summary>
    /// True unless the transport is playing in disk mode.
    /// </summary>
    public static bool TapsLive => !IsPlaying || pump == null || !pump.DiskMode;

    public static float? LiveControlValue(Guid channelId, Guid controlId)
        => renderer is { } live && live.TryGetLiveControlValue(channelId, controlId, out float value) ? value : null;

    public static float? LivePortValue(Guid channelId, Guid moduleInstanceId, string portId)
        => renderer is { } live && live.TryGetLivePortValue(channelId, moduleInstanceId, portId, out float value) ? value : null;

    public static float? LfoPosition(Guid channelId, Guid moduleInstanceId)
        => renderer is { } live && live.TryGetLfoPosition(channelId, moduleInstanceId, out float position) ? position : null;

    /// <summary>The node module's live envelope stage, straight from the running renderer.
    /// <c>stageProgress01 ∈ [0,1]</c>; false when there is no renderer or the renderer does not report the stage.</summary>
    public static bool TryGetLiveEnvelopeStage(Guid channelId, Guid moduleInstanceId, out int stageIndex, out float stageProgress01)
    {
        stageIndex = 0;
        stageProgress01 = 0f;
        return renderer is { } live && live.TryGetLiveEnvelopeStage(channelId, moduleInstanceId, out stageIndex, out stageProgress01);
    }

    /// <summary>A channel's live %-of-CPU rating, straight from the running renderer. False when there is no renderer or it
    /// does not report the channel.</summary>
    public static bool TryGetChannelCostPercent(Guid channelId, out float percentOfCpu)
    {
        percentOfCpu = 0f;
        return renderer is { } live && live.TryGetChannelCostPercent(channelId, out percentOfCpu);
    }

    /// <summary>Same contract as <see cref="TryGetChannelCostPercent"/>, for one module: the percent of total CPU and of its own channel.</summary>
    public static bool TryGetModuleCostPercent(Guid channelId, Guid chainDeviceId, out float percentOfCpu, out float percentOfChannel)
    {
        percentOfCpu = 0f;
        percentOfChannel = 0f;
        return renderer is { } live && live.TryGetModuleCostPercent(channelId, chainDeviceId, out percentOfCpu, out percentOfChannel);
    }
    public static bool IsPlaying { get; private set; }

    public static TransportLoop Loop
    {
        get => loopMode;
        set
        {
            RebaseClock();
            loopMode = value;
            ApplyLoop();
        }
    }

    private static void RebaseClock()
    {
    }

    public static void SetLoopRange(int startBar, int endBar)
    {
        RebaseClock();
        loopStartBar = startBar;
        loopEndBar = endBar;
        ApplyLoop();
    }

    private static void ApplyLoop()
    {
        // Without a renderer the loop settings are only stored; AttachRenderer applies them later.
        if (renderer is not { } r)
            return;
        r.SetLoopRange(loopStartBar, loopEndBar);
        r.Loop = loopMode;
    }

    /// <summary>
    /// The position the listener just heard: the consumed frame less the buffers still queued,
    /// mapped to bars through the timeline.
    /// </summary>
    public static double PositionBars
    {
        get
        {
            if (!IsPlaying || renderer == null || sound == null || pump == null)
                return startBar;
            return pump.Timeline.TryBarsAt(AudibleStreamFrame, out double bars) ? bars : startBar;
        }
    }

    /// <summary>The stream frame that reaches the speakers right now: the frames consumed by the pump less the buffers
    /// still queued at the device.</summary>
    private static long AudibleStreamFrame
        => Math.Max(0, (pump?.ConsumedFrames ?? 0) - ((long?)sound?.PendingBufferCount ?? 0) * FramesPerBuffer);

    private static void StopAtEndIfNotLooping()
    {
        // Only ends the transport when looping is off and the song has a positive length.
        if (!IsPlaying || loopMode != TransportLoop.Off || lengthBars <= 0)
            return;
        // The renderer stops when its schedule runs out; the transport follows only once the queued audio has
        // audibly drained.
        if (renderer.Playing || pump == null)
            return;
        // Compares the audible frame, not the consumed one, against the timeline's total, so the
        // queued tail is heard before the transport stops.
        if (AudibleStreamFrame < pump.Timeline.StreamFrames)
            return;
        StopTransport();
        // Parks the position at the song end, so PositionBars reports the end while stopped.
        startBar = lengthBars;
    }

    /// <summary>Halts transport from the user's point of view. Callers that need the live position snapshot it before
    /// calling.</summary>
    private static void StopTransport()
    {
        IsPlaying = false;
        pump!.Stop();
        sound!.Stop();
    }

    /// <summary>Creates the audio-thread callback around the renderer, with a fresh bounce worker, render-ahead pump and
    /// output instance.</summary>
    public static void AttachRenderer(NaiveSongRenderer songRenderer, Song song)
    {
        // Only the attached renderer feeds the taps; a replaced one is switched off first.
        if (renderer != null && renderer != songRenderer)
            renderer.FeedsTaps = false;
        songRenderer.FeedsTaps = true;
        renderer = songRenderer;
        // Loop settings made before any renderer existed are applied here.
        ApplyLoop();
        lengthBars = songRenderer.LengthBars;
        AudioCostProfiler.ApplyPreference(UserPreferences.ShowPipelineCost);
        // The bounce worker: disposing the previous one first releases whatever it was holding.
        if (bounceWorker != null)
        {
            SongRepository.LoopPcmDecoded -= bounceWorker.OnLoopPcmDecoded;
            bounceWorker.Dispose();
        }
        bounceWorker = new BounceWorker(song, songRenderer, BounceCachePaths.ForSong(song));
        SongRepository.LoopPcmDecoded += bounceWorker.OnLoopPcmDecoded;
        bounceWorker.CatchUpLoops(songRenderer);
        bounceWorker.Changed += () => bounceProgressChanged?.Invoke();
        pump?.Dispose();
        pump = new AudioRenderAheadPump(songRenderer, bounceWorker);
        sound?.Dispose();
        sound = new DynamicSoundEffectInstance(SampleRate, AudioChannels.Stereo);
        sound.BufferNeeded += OnBufferNeeded;
    }

    /// <summary>
    /// Raised after the bounce worker lands blocks or publishes a swap, so listeners re-query only when this fires,
    /// not every frame.
    /// </summary>
    private static event Action? bounceProgressChanged;

    public static event Action? BounceProgressChanged
    {
        add => bounceProgressChanged += value;
        remove => bounceProgressChanged -= value;
    }

    /// <summary>
    /// Called after a mutation that could change the audible mix from a bar on (automation, volume, pan, clip move/delete),
    /// so the bounce worker invalidates from there, lookahead included.
    /// </summary>
    public static void NotifyBounceCacheEdit(int? earliestAffectedBar)
    {
        // A null bar means nothing audible changed, so the bounce cache is left untouched; this
        // guard also keeps the Value below non-null.
        if (bounceWorker == null || !earliestAffectedBar.HasValue)
            return;
        bounceWorker.NotifySongEdited();
        bounceWorker.Invalidate(BounceCacheInvalidation.WithLookahead(
            earliestAffectedBar, renderer?.LookaheadBarsAhead ?? 0)!.Value);
    }

    /// <summary>
    /// The bounce worker's committed validity boundary, or 0 when there is no bounce worker.
    /// </summary>
    public static int BounceValidThroughBar => bounceWorker?.ValidThroughBar ?? 0;

    public static (bool holding, int builds, int releases) BounceRendererStatus
        => bounceWorker is { } w ? (w.HoldsRenderer, w.RendererBuilds, w.RendererReleases) : (false, 0, 0);

    /// <summary>Device-side underruns this run (Audio.Underruns contract), exposed for the verify harness and
    /// for a status readout that does not need the profiler overlay.</summary>
    public static (long events, long frames) Underruns
        => pump is { } p ? (p.Underruns, p.UnderrunFrames) : (0, 0);

    /// <summary>Render cost from the pump: ticks spent and the frames rendered for them, or zeros when there is no pump.</summary>
    public static (long ticks, long frames) RenderCost
        => pump is { } p ? p.RenderCost : (0L, 0L);

    /// <summary>Output gaps not covered by the buffers still queued (Audio.OutputStarved contract): events and the
    /// summed milliseconds.</summary>
    public static (long events, long milliseconds) OutputStarved
        => (Interlocked.Read(in starvedEvents), Interlocked.Read(in starvedMs));

    private static void NoteOutputGap()
    {
        // StopTransport clears IsPlaying but not lastSubmitTimestamp, so the first callback after a pause would
        // otherwise measure audio-thread stillness as an output pause.
        long before = lastSubmitTimestamp;
        long now = Stopwatch.GetTimestamp();
        // lastSubmitTimestamp is 0 right after RequestPlay, so the first callback of a run records
        // no gap.
        if (!IsPlaying || before == 0)
            return;
        double gapMs = (now - before) * 1000.0 / Stopwatch.Frequency;
        // Worked example: with 2 buffers pending after the last submit, 2 × 2048 × 1000 / 44100 ≈
        // 92.9 ms was still queued, so a 120 ms gap counts as about 27 ms starved.
        double bufferMs = pendingAfterSubmit * FramesPerBuffer * 1000.0 / SampleRate;
        if (gapMs <= bufferMs)
            return;
        long n = Interlocked.Increment(ref starvedEvents);
        Interlocked.Add(ref starvedMs, (long)Math.Round(gapMs - bufferMs));
        // Logs the first 20 events, then only every 100th, so a long run of gaps cannot flood the
        // console.
        if (n <= 20 || n % 100 == 0)
            Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"[audio] output starved {gapMs - bufferMs:0.0} ms: {gapMs:0.0} ms since the last buffer, {bufferMs:0} ms held ({pendingAfterSubmit} buffers); garbage collections in the gap {GC.CollectionCount(0) - gen0AtSubmit}/{GC.CollectionCount(1) - gen1AtSubmit}/{GC.CollectionCount(2) - gen2AtSubmit} (gen 0/1/2), {(GC.GetTotalPauseDuration() - gcPauseAtSubmit).TotalMilliseconds:0.0} ms paused ({n} so far)"));
    }

    private static void OnBufferNeeded(object? sender, EventArgs e)
    {
        if (renderer == null)
            return;
        NoteOutputGap();
        // During the count-in the song stream has not started, so audible frames are not fed to
        // the heard clock.
        if (IsPlaying && metronome.CountInRemaining == 0)
        {
            // Feed the heard clock the audible frame once the count-in is over.
            long streamAudible = AudibleStreamFrame;
            if (streamAudible > 0)
                heardClock.Observe(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency, streamAudible);
        }
        using var callbackProbe = Telemetry.Scope("Audio.OnBufferNeeded");
        int all = FramesPerBuffer * 2;
        // Allocates only on the first callback (both arrays start empty); afterwards the callback
        // reuses them. all = 4096 interleaved floats, pcm = 8192 bytes of 16-bit samples.
        if (mix.Length != all) { mix = new float[all]; pcm = new byte[all * 2]; }

        // Count-in leads this buffer; the song resumes at its bar once the count ends, and StopAtEnd must see the consumed
        // frame only after the song half has actually played (RenderCountIn).
        using (Telemetry.Scope("Audio.Render"))
        {
            // Count-in frames come first in mix and the return value is how many were written; 0
            // once the count-in is over, which sends the whole buffer to the song.
            int countInFrames = metronome.RenderCountIn(mix, FramesPerBuffer, MetronomeSettings.Sound, MetronomeSettings.Volume);
            int songFrames = FramesPerBuffer - countInFrames;
            if (songFrames > 0)
            {
                long consumedBefore = pump!.ConsumedFrames;
                if (countInFrames == 0)
                    pump.ReadInto(mix, FramesPerBuffer);
                else
                {
                    // Sized to a full buffer, not songFrames, so later callbacks with a larger
                    // song half never reallocate.
                    if (songScratch.Length < songFrames * 2) songScratch = new float[all];
                    pump.ReadInto(songScratch, songFrames);
                    // Places the song half after the count-in; offsets are doubled because mix is
                    // interleaved stereo.
                    Array.Copy(songScratch, 0, mix, countInFrames * 2, songFrames * 2);
                }
                // The actual song frames just produced by the pump in this read.
                int produced = (int)(pump.ConsumedFrames - consumedBefore);

                // Clears only the song half; the count-in is kept, and the beats are mixed in
                // after this.
                if (MuteSongForMeasurement)
                    Array.Clear(mix, countInFrames * 2, songFrames * 2);
                // The beats, counted from the exact frames the timeline produced.
                metronome.MixBeats(mix, countInFrames, produced, pump.Timeline, consumedBefore, renderer.BeatsPerBar,
                    MetronomeSettings.ClickActive, MetronomeSettings.Sound, MetronomeSettings.Volume);
            }
        }
        // Spectrum ring = post-count-in master mix. Taken before StopAtEnd so the final partial buffer
        // is still in the spectrum.
        PushSpectrumSamples(mix, FramesPerBuffer);
        // Runs after this buffer's read, so the consumed frame it checks already includes the song
        // frames just produced.
        StopAtEndIfNotLooping();
        using (Telemetry.Scope("Audio.PcmConvert"))
        {
            // Writes the 16-bit samples straight into the byte array handed to SubmitBuffer.
            var pcmShort = MemoryMarshal.Cast<byte, short>(pcm.AsSpan());
            for (int k = 0; k < all; k++)
            {
                // Full scale 1.0 maps to 32768 and clamps to 32767; out-of-range values clamp
                // instead of wrapping round.
                float v = mix[k] * 32768f;
                pcmShort[k] = (short)Math.Clamp(v, short.MinValue, short.MaxValue);
            }
        }
        using (Telemetry.Scope("Audio.SubmitBuffer"))
            sound!.SubmitBuffer(pcm);
        // Snapshot read by NoteOutputGap on the next callback to measure the gap and the garbage
        // collections within it.
        lastSubmitTimestamp = Stopwatch.GetTimestamp();
        // Read after SubmitBuffer, so the count includes the buffer just handed over; the next
        // callback's gap check treats all of it as cover.
        pendingAfterSubmit = sound.PendingBufferCount;
        gen0AtSubmit = GC.CollectionCount(0);
        gen1AtSubmit = GC.CollectionCount(1);
        gen2AtSubmit = GC.CollectionCount(2);
        gcPauseAtSubmit = GC.GetTotalPauseDuration();
    }

    public static void RequestPlay(double fromBar, bool countIn = false, bool respectLoop = true)
    {
        if (renderer == null || sound == null)
            return;
        metronome.Reset();
        heardClock.Reset();
        if (countIn && MetronomeSettings.CountInBars > 0)
            metronome.BeginCountIn(MetronomeSettings.CountInBars, renderer.BeatsPerBar, renderer.BarFrames);
        int loopBars = renderer.PlayExtentBars;
        // A start at or past the play extent wraps to bar 0; for example, extent 16 with fromBar
        // 17.5 starts at 0.
        if (respectLoop && loopBars > 0 && fromBar >= loopBars)
            fromBar = 0;
        // Playback always starts on a bar boundary: 3.7 starts at bar 3.
        startBar = Math.Floor(fromBar);
        pump!.Play(startBar);
        // Waits for 3 × 2048 = 6144 frames (about 139 ms) before the device starts; on timeout it
        // starts anyway and logs.
        if (!pump.WaitForBuffered(DeviceStartBuffers * FramesPerBuffer, PrimeTimeoutMs))
            Console.WriteLine("[audio] playback started before the render-ahead ring was primed (" + PrimeTimeoutMs + " ms)");
        // Clears the gap baseline so the pause before this play is not counted as starvation.
        lastSubmitTimestamp = 0;
        // Set before sound.Play so the first callback already sees the transport playing.
        IsPlaying = true;
        sound!.Play();
    }

    public static void Shutdown()
    {
        IsPlaying = false;
        if (sound != null)
        {
            // Unsubscribed before Stop and Dispose, so no callback runs against a disposed
            // instance.
            sound.BufferNeeded -= OnBufferNeeded;
            sound.Stop();
            sound.Dispose();
            sound = null;
        }
        pump?.Stop();
        pump?.Dispose();
        if (bounceWorker != null)
        {
            SongRepository.LoopPcmDecoded -= bounceWorker.OnLoopPcmDecoded;
            bounceWorker.Dispose();
            bounceWorker = null;
        }
    }

    public static void RequestStop()
    {
        if (renderer == null || sound == null)
            return;
        // Taken before IsPlaying is cleared, because PositionBars falls back to startBar once the
        // transport is stopped.
        startBar = PositionBars;
        IsPlaying = false;
        pump!.Stop();
        sound.Stop();
        metronome.Reset();
        heardClock.Reset();
    }

    private static void PushSpectrumSamples(float[] interleavedStereo, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            // Mono sample = mean of left and right.
            spectrumRing[spectrumWritePos] = (interleavedStereo[i * 2] + interleavedStereo[i * 2 + 1]) * 0.5f;
            spectrumWritePos = (spectrumWritePos + 1) % SpectrumRingSize;
        }
    }

    /// <summary>
    /// Main-thread copy of the renderer's master input samples; false when there is no renderer or nothing was read.
    /// </summary>
    public static bool CopyMasterInputSamples(float[] dest)
        => renderer is { } r && r.ReadMasterInput(dest);

    public static int CopySpectrumSamples(float[] dest)
    {
        // At most 4096 samples are copied; any longer tail of dest is left untouched.
        int count = Math.Min(dest.Length, SpectrumRingSize);
        // Index of the oldest of the last count samples; for example, write position 100 with
        // count 4096 starts at 100, the whole ring in age order.
        int start = (spectrumWritePos - count + SpectrumRingSize) % SpectrumRingSize;
        for (int i = 0; i < count; i++)
            dest[i] = spectrumRing[(start + i) % SpectrumRingSize];
        return count;
    }

    /// <summary>Main-thread read for the mixer channel-strip / master peak meters.</summary>
    public static int CopyChannelPeaks(float[] dest)
        => renderer is { } r ? r.ReadChannelPeaks(dest) : 0;

    /// <summary>Renderer-live parameter value: the value the audio thread is rendering with, automation included.</summary>
    public static bool TryGetLiveParamValue(Guid channelId, Guid moduleInstanceId, string paramId, out float value)
    {
        value = 0f;
        return renderer is { } r && r.TryGetLiveParamValue(channelId, moduleInstanceId, paramId, out value);
    }

    public static bool TryGetLiveMeter(Guid channelId, Guid moduleInstanceId, string meterId, out float value)
    {
        value = 0f;
        return renderer is { } r && r.TryGetLiveMeter(channelId, moduleInstanceId, meterId, out value);
    }

    /// <summary>
    /// Tap samples for the instrument scope, read at the heard stream position. True when any samples were copied.
    /// </summary>
    public static bool CopyTapSamples(Guid channelId, Guid moduleInstanceId, string? ports, float[] dest)
        => AudioTaps.Read(channelId, moduleInstanceId, ports, dest, HeardTapStream) > 0;

    public static bool IsRenderAheadActive => UserPreferences.RenderAheadEnabled;

    public static string GetStatus()
    {
        if (renderer == null)
            return $"song: not loaded ({SongRepository.StatusText})";
        return string.Format(CultureInfo.CurrentCulture, "song: \"{0}\" {1} BPM | loops {2}/{3} | {4} | playhead bar {5:0.00}",
            SongRepository.Song?.Name, SongRepository.Song?.Bpm,
            renderer.LoopsReady, SongRepository.LoopsNeeded, IsPlaying ? "PLAYING" : "stopped", PositionBars);
    }
}
