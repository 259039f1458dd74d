using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework.Audio;

namespace RalriTor.Audio;

// Desktop body for LoopPreview: the loop is prepared once as PCM and kept queued on a streaming instance, refilled from BufferNeeded. A DynamicSoundEffectInstance has no start offset, so a non-zero start is a lead-in queued ahead of the loop: one pass of the tail from the start frame, then the loop proper.
internal static class LoopPreviewDesktop
{
    // the whole loop is submitted as one buffer; only the lead-in is a slice of it
    private static DynamicSoundEffectInstance? sound;
    private static int soundSampleRate;
    private static byte[]? loopLap;
    /// <summary>
    /// Refills happen only while looping is true and loopLap is set. The lead-in stays set until
    /// the first refill that finds it played out.
    /// </summary>
    private static bool looping, leadIn;
    /// <summary>
    /// submitted counts every buffer queued since PlayLooped. Subtracting PendingBufferCount gives
    /// the number already played.
    /// </summary>
    private static int leadInCompletedAt, submitted;

    [ModuleInitializer]
    internal static void Install()
    {
        LoopPreview.DesktopPlay = Play;
        LoopPreview.DesktopStop = Stop;
        LoopPreview.DesktopPlayLooped = PlayLooped;
    }

    private static void EnsureSound(int sampleRate)
    {
        if (sound is null || soundSampleRate != sampleRate)
        {
            // The handler is detached first so the old instance can no longer refill from loopLap.
            if (sound is not null) { sound.BufferNeeded -= OnBufferNeeded; sound.Dispose(); }
            sound = new DynamicSoundEffectInstance(sampleRate, AudioChannels.Stereo);
            sound.BufferNeeded += OnBufferNeeded;
            soundSampleRate = sampleRate;
        }
    }

    // interleaved 16-bit LE from separate left and right channels
    private static byte[] ToPcm(short[] left, short[] right, int fromFrame, int frames)
    {
        // Each frame takes four bytes, left then right, low byte first. For example, 48000 frames
        // become 192000 bytes.
        var data = new byte[frames * 2 * 2];
        for (var i = 0; i < frames; i++)
        {
            var l = left[fromFrame + i];
            var r = right[fromFrame + i];
            var o = i * 4;
            data[o] = (byte)(l & 0xFF);
            data[o + 1] = (byte)((l >> 8) & 0xFF);
            data[o + 2] = (byte)(r & 0xFF);
            data[o + 3] = (byte)((r >> 8) & 0xFF);
        }
        return data;
    }

    // startFrame > 0 queues one pass of the tail ahead of the loop, so playback begins at the playhead and reaches the loop point on time
    private static void PlayLooped(short[] left, short[] right, int sampleRate, int startFrame)
    {
        var length = Math.Min(left.Length, right.Length);
        if (length < 1) return;
        EnsureSound(sampleRate);
        // looping is cleared before Stop so a BufferNeeded raised meanwhile queues nothing from
        // the old loop.
        looping = false; sound!.Stop();
        loopLap = ToPcm(left, right, 0, length);
        submitted = 0;
        // The clamp keeps the lead-in at least one frame long.
        startFrame = Math.Clamp(startFrame, 0, length - 1);
        leadIn = startFrame > 0;
        // The lead-in byte offset is the start frame times four. For length 1000 and start 250, it
        // queues bytes 1000 to 4000 of loopLap.
        if (leadIn) { sound.SubmitBuffer(loopLap, startFrame * 2 * 2, (length - startFrame) * 2 * 2); submitted++; leadInCompletedAt = submitted; }
        sound.SubmitBuffer(loopLap);
        sound.SubmitBuffer(loopLap);
        submitted += 2;   // the loop proper: two queued passes
        // Set only after the initial buffers are queued, so OnBufferNeeded cannot top up a
        // half-built queue.
        looping = true;
        sound.Play();
        // With no lead-in, the loop is audible right away. Otherwise OnBufferNeeded reports it.
        if (!leadIn) LoopPreview.NotifyLoopAudible(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
    }

    // keeps three passes queued; once the lead-in has been played out, the loop itself is audible
    private static void OnBufferNeeded(object? sender, EventArgs args)
    {
        var inst = sound;
        if (!looping || inst is null || loopLap is null) return;
        var pending = inst.PendingBufferCount;
        // With lead-in, submitted starts at 3 and leadInCompletedAt is 1. Once pending drops to 2,
        // one buffer has played and the loop has begun.
        if (leadIn && submitted - pending >= leadInCompletedAt) { leadIn = false; LoopPreview.NotifyLoopAudible(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency); }
        while (pending < 3) { inst.SubmitBuffer(loopLap); submitted++; pending++; }
    }

    // plays the caller's frame range once
    private static void Play(short[] left, short[] right, int fromFrame, int frameCount, int sampleRate)
    {
        var length = Math.Min(left.Length, right.Length) - fromFrame;
        var count = Math.Min(frameCount, length);
        // A negative fromFrame or an empty range plays nothing and leaves any current playback
        // running.
        if (fromFrame < 0 || count < 1) return;
        EnsureSound(sampleRate);
        looping = false;
        // Clearing loopLap stops refills of a previous loop.
        loopLap = null;

        sound!.Stop();
        sound.SubmitBuffer(ToPcm(left, right, fromFrame, count));
        sound.Play();
    }

    private static void Stop()
    {
        looping = false;
        loopLap = null;
        sound?.Stop();
    }

    internal static void Shutdown()
    {
        var inst = sound;
        sound = null;   // next Play makes its own, post-teardown
        looping = false;
        loopLap = null;
        if (inst is not null) { inst.BufferNeeded -= OnBufferNeeded; inst.Stop(); inst.Dispose(); }
    }
}
