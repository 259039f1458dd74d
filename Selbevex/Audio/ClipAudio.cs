/*
 * Renders clips to float audio and back to 16-bit. Ticks become frames through barFrames divided
 * by LoopClip.TicksPerBar. SampleClipsAsync mixes sample clips from the wave bank over a tick
 * range. PatternClipAsync sends a pattern clip's notes through a ChannelModuleGraph and keeps
 * rendering past the clip's end until the output has been quiet for a while. Mix lines up finished
 * renders by start tick. LengthTicksFor and LayOut then size a new clip to the audio and cut it to
 * that length.
 */
using Selbevex.Audio.Kernels;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>Reads a wave-bank sample's audio: left, right and its rate; false when it is not loaded.</summary>
public delegate bool BankPcmReader(Guid entryId, out short[] left, out short[] right, out int sampleRate);

/// <summary>Clips rendered to audio, from a start tick on (a tail may run past the clips' end).</summary>
public sealed class ClipAudio
{
    /// <summary>
    /// The tick at which frame 0 of Left and Right sits; Mix, LengthTicksFor and LayOut all measure
    /// their offsets from it.
    /// </summary>
    public int StartTick { get; init; }
    public float[] Left { get; init; } = [];
    public float[] Right { get; init; } = [];
    public int SampleRate { get; init; } = 44100;
    /// <summary>Frames in a bar when it was rendered, to place it by ticks.</summary>
    public int BarFrames { get; init; } = 88200;
    /// <summary>
    /// Counts Left only; every render built here gives Right the same length.
    /// </summary>
    public int Frames => Left.Length;
}

/// <summary>Rendering clips to audio for glue and convert: sample clips as they play, pattern clips through their channel.</summary>
public static class ClipAudioRender
{
    /// <summary>
    /// Caps how far past the clip's end PatternClipAsync keeps rendering while devices still ring.
    /// </summary>
    private const int MaxTailSeconds = 8;

    /// <summary>The sample clips mixed as they play between the ticks: each fitted to the tempo, with its gain, pan and fades.</summary>
    public static Task<ClipAudio> SampleClipsAsync(IReadOnlyList<LoopClip> clips, int startTick, int endTick, int sampleRate, int barFrames,
        BankPcmReader readBank, bool timeStretch, string pitchEngine, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            // Kept as a double so each position is rounded only once, when it is turned into a
            // frame index.
            var framesPerTick = barFrames / (double)LoopClip.TicksPerBar;
            // At least one frame, even when endTick is not after startTick.
            var length = (int)Math.Max(1, Math.Round((endTick - startTick) * framesPerTick));
            var l = new float[length];
            var r = new float[length];
            // Pitch is kept while stretching unless the engine normalizes to "resample"; a clip's
            // own PitchCorrection overrides this.
            var keepPitchDefault = timeStretch && !string.Equals(LegacyPitchEngines.Normalize(pitchEngine), "resample", StringComparison.Ordinal);
            foreach (var clip in clips)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A clip is skipped when it has no sample, the bank cannot read it, or it is
                // empty.
                if (clip.Sample is not { } sample || !readBank(sample.EntryId, out var left, out var right, out var rate) || left.Length == 0) continue;
                // Frames one pass of the content fills: the sample's region length in ticks, or
                // the clip's own length when no region is set.
                var content = (int)Math.Max(1, Math.Round((sample.RegionTicks > 0 ? sample.RegionTicks : clip.EffectiveLengthTicks) * framesPerTick));
                var from = (int)Math.Clamp(sample.RegionStart, 0, left.Length);
                // Clamped to lie between from and the sample's end, so the slice below is always
                // valid; a region under two frames is skipped.
                var to = (int)Math.Clamp(SampleClipMath.EndFrame(sample.RegionEnd, left.Length), from, left.Length);
                if (to - from < 2) continue;
                // 16-bit values scaled to the -1..1 float range.
                var sl = left[from..to].Select(v => v / 32768f).ToArray();
                var sr = right[from..to].Select(v => v / 32768f).ToArray();
                if (sample.Reverse) { Array.Reverse(sl); Array.Reverse(sr); }
                var keepPitch = sample.PitchCorrection ?? keepPitchDefault;
                if (rate != sampleRate && keepPitch)
                {
                    // The sample is brought to the output rate first, so it keeps its duration:
                    // 22050 frames at 22050 Hz become 44100 frames at 44100 Hz, one second either
                    // way.
                    var native = (int)Math.Max(2, Math.Round(sl.Length * (double)sampleRate / rate));
                    sl = Stretch.Resample(sl, native);
                    sr = Stretch.Resample(sr, native);
                }
                var (fl, fr) = Stretch.Fit(sl, sr, content, keepPitch, sample.PitchCents, sampleRate, cancellationToken);
                // Decibels to linear gain: -6 dB gives about 0.5.
                var gain = MathF.Pow(10, sample.GainDb / 20);
                var (gl, gr) = UtilityKernel.Pan(sample.Pan);
                // Negative when the clip starts before startTick; those frames are skipped in the
                // loop.
                var clipStart = (int)Math.Round((clip.EffectiveStartTick - startTick) * framesPerTick);
                var clipFrames = (int)Math.Round(clip.EffectiveLengthTicks * framesPerTick);
                var offset = (int)Math.Round(clip.ContentOffsetTicks * framesPerTick);
                var fadeIn = sample.FadeInTicks * framesPerTick;
                var fadeOut = sample.FadeOutTicks * framesPerTick;
                for (var i = 0; i < clipFrames; i++)
                {
                    var at = clipStart + i;
                    if (at < 0 || at >= length) continue;
                    // Wrapping by content loops the sample across a clip longer than it, with
                    // ContentOffsetTicks shifting where the loop starts.
                    var c = (offset + i) % content;
                    var g = gain;
                    // Linear fades that multiply when they overlap: with a 100-frame fade-in,
                    // frame 50 plays at half gain.
                    if (fadeIn > 0 && i < fadeIn) g *= (float)(i / fadeIn);
                    if (fadeOut > 0 && clipFrames - i < fadeOut) g *= (float)((clipFrames - i) / fadeOut);
                    l[at] += fl[c] * g * gl;
                    r[at] += fr[c] * g * gr;
                }
            }
            return new ClipAudio { StartTick = startTick, Left = l, Right = r, SampleRate = sampleRate, BarFrames = barFrames };
        }, cancellationToken);

    /// <summary>
    /// A pattern clip rendered through its channel: its notes from the clip's start to its end, then the tail while
    /// the devices still ring. With <paramref name="renderThroughEmit"/> the channel's effects are in it, else only its
    /// instruments.
    /// </summary>
    public static Task<ClipAudio> PatternClipAsync(Channel channel, Pattern pattern, LoopClip clip, int sampleRate, int barFrames,
        IReadOnlyList<ModuleDefinition> definitions, GraphServices services, int beatsPerBar, bool renderThroughEmit,
        CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            // Without renderThroughEmit, a copy of the channel holding only instrument, sampler
            // and generator devices, with the same Id.
            var played = renderThroughEmit ? channel : new Channel
            {
                Id = channel.Id,
                Chain = channel.Chain.Where(d => d.Kind is ChainDeviceKind.Instrument or ChainDeviceKind.Sampler or ChainDeviceKind.Generator).ToList(),
            };
            var graph = new ChannelModuleGraph(played, sampleRate, barFrames, definitions, services) { BeatsPerBar = beatsPerBar };
            // Four quarters to a bar: 88200 frames at 44100 Hz gives 120 bpm; Math.Max keeps a
            // zero bar length from dividing by zero.
            graph.Context.Bpm = 4 * 60.0 * sampleRate / Math.Max(1, services.TempoBarFrames > 0 ? services.TempoBarFrames : barFrames);
            var framesPerTick = barFrames / (double)LoopClip.TicksPerBar;
            var start = (long)Math.Round(clip.EffectiveStartTick * framesPerTick);
            var end = (long)Math.Round((clip.EffectiveStartTick + clip.EffectiveLengthTicks) * framesPerTick);
            // Ending at end + 1 takes in events on the end frame. The sort puts a note-off before
            // a note-on on the same frame, so a retriggered key is released first.
            var events = NoteEvents.ForClip(clip, pattern, barFrames, beatsPerBar, start, end + 1).OrderBy(e => e.Frame).ThenBy(e => e.On).ToList();
            var l = new List<float>((int)(end - start));
            var r = new List<float>((int)(end - start));
            var blockL = new float[4096];
            var blockR = new float[4096];
            var next = 0;
            var quiet = 0;
            // Runs at most MaxTailSeconds past the clip's end.
            for (var at = start; at < end + MaxTailSeconds * sampleRate;)
            {
                cancellationToken.ThrowIfCancellationRequested();
                while (next < events.Count && events[next].Frame <= at)
                {
                    var e = events[next++];
                    if (e.On) graph.NoteOn(e.Key, e.Pitch, e.Velocity); else graph.NoteOff(e.Key);
                }
                // The block size is capped at the clip's end, so at lands exactly on end; every
                // note still held is released there, and what follows is tail only.
                if (at == end) graph.AllNotesOff();
                // Blocks stop at the next event so each note starts on its exact frame; at least
                // one frame is always rendered.
                var n = (int)Math.Min(4096, (next < events.Count ? events[next].Frame : long.MaxValue) - at);
                if (at < end) n = (int)Math.Min(n, end - at);
                n = Math.Max(1, n);
                Array.Clear(blockL, 0, n);
                Array.Clear(blockR, 0, n);
                graph.Process(null, null, blockL, blockR, 0, n, at);
                for (var i = 0; i < n; i++) { l.Add(blockL[i]); r.Add(blockR[i]); }
                at += n;
                // The silence check applies only to the tail.
                if (at <= end) continue;
                var loud = false;
                for (var i = 0; i < n && !loud; i++) loud = MathF.Abs(blockL[i]) > 1e-4f || MathF.Abs(blockR[i]) > 1e-4f;
                // Any sample above 1e-4, or a graph still active, resets the count; a quarter
                // second of quiet, 11025 frames at 44100 Hz, ends the render.
                quiet = loud || graph.IsActive ? 0 : quiet + n;
                if (quiet >= sampleRate / 4) break;
            }
            return new ClipAudio { StartTick = clip.EffectiveStartTick, Left = [.. l], Right = [.. r], SampleRate = sampleRate, BarFrames = barFrames };
        }, cancellationToken);

    /// <summary>The renders summed, each at its own start tick; the result starts at the earliest.</summary>
    public static ClipAudio Mix(IReadOnlyList<ClipAudio> renders)
    {
        if (renders.Count == 0) return new ClipAudio();
        // A single render is returned as it is, without a copy.
        if (renders.Count == 1) return renders[0];
        // Every render is placed using the earliest one's BarFrames, and the result takes that
        // render's SampleRate.
        var first = renders.MinBy(x => x.StartTick)!;
        var framesPerTick = first.BarFrames / (double)LoopClip.TicksPerBar;
        var offsets = renders.Select(x => (int)Math.Round((x.StartTick - first.StartTick) * framesPerTick)).ToList();
        // Long enough for the render that ends furthest out.
        var length = renders.Select((x, i) => offsets[i] + x.Frames).Max();
        var l = new float[length];
        var r = new float[length];
        for (var k = 0; k < renders.Count; k++)
            for (var i = 0; i < renders[k].Frames; i++)
            {
                l[offsets[k] + i] += renders[k].Left[i];
                r[offsets[k] + i] += renders[k].Right[i];
            }
        return new ClipAudio { StartTick = first.StartTick, Left = l, Right = r, SampleRate = first.SampleRate, BarFrames = first.BarFrames };
    }

    /// <summary>
    /// The length a clip laid from <paramref name="startTick"/> needs to hold the audio: the span it covers, or longer
    /// when the audio's tail rings past it, in whole ticks.
    /// </summary>
    public static int LengthTicksFor(ClipAudio audio, int startTick, int spanTicks, int barFrames)
    {
        var framesPerTick = barFrames / (double)LoopClip.TicksPerBar;
        var offset = (startTick - audio.StartTick) * framesPerTick;
        var last = audio.Frames - 1;
        while (last > 0 && MathF.Abs(audio.Left[last]) < 1e-4f && MathF.Abs(audio.Right[last]) < 1e-4f) last--;
        // Whole ticks from startTick to the last audible frame: with 10 frames a tick, offset 0
        // and last frame 94, ceil(95 / 10) gives 10 ticks.
        var ringing = (int)Math.Ceiling((last + 1 - offset) / framesPerTick);
        // Never shorter than the span the clip covers.
        return Math.Max(spanTicks, ringing);
    }

    /// <summary>The audio cut (or padded with silence) to exactly <paramref name="lengthTicks"/> from <paramref name="startTick"/>, as 16-bit.</summary>
    public static SampleAudio LayOut(ClipAudio audio, int startTick, int lengthTicks, int barFrames, int sampleRate)
    {
        var framesPerTick = barFrames / (double)LoopClip.TicksPerBar;
        // A negative offset leaves silence at the start, as does running past the audio's end.
        var offset = (int)Math.Round((startTick - audio.StartTick) * framesPerTick);
        var frames = (int)Math.Max(1, Math.Round(lengthTicks * framesPerTick));
        var l = new short[frames];
        var r = new short[frames];
        for (var i = 0; i < frames; i++)
        {
            var at = offset + i;
            if (at < 0 || at >= audio.Frames) continue;
            // Rounded and clamped, so a full-scale 1.0 becomes 32767 and anything above it cannot
            // wrap around.
            l[i] = (short)Math.Clamp(MathF.Round(audio.Left[at] * 32767f), -32768f, 32767f);
            r[i] = (short)Math.Clamp(MathF.Round(audio.Right[at] * 32767f), -32768f, 32767f);
        }
        return new SampleAudio(l, r, sampleRate);
    }
}
