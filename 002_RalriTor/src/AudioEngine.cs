using System;
using Selbevex.Core;

namespace RalriTor.Audio;

public static partial class LoopPreview
{
    /// <summary>Desktop: host-registered PCM player (app initializes SoundEffect, library stays pure).</summary>
    public static Action<short[], short[], int, int, int>? DesktopPlay { get; set; }

    public static Action? DesktopStop { get; set; }

    /// <summary>Desktop: host-registered gapless looping player (starts at StartFrame).</summary>
    public static Action<short[], short[], int, int>? DesktopPlayLooped { get; set; }

    public static bool IsLooping { get; private set; }

    /// <summary>Fired once per looped preview when it audibly restarts, with the Stopwatch seconds
    /// passed to <see cref="NotifyLoopAudible"/>.</summary>
    public static event Action<double>? LoopAudible;

    private static double loopOffsetSeconds;
    private static bool loopAudibleReported;

    /// <summary>Reports that the looped preview just audibly restarted. Only the first call after
    /// <see cref="PlayLooped"/> raises <see cref="LoopAudible"/>.</summary>
    public static void NotifyLoopAudible(double stopwatchSeconds)
    {
        if (!IsLooping || loopAudibleReported) return;
        loopAudibleReported = true;
        LoopAudible?.Invoke(stopwatchSeconds);
    }

    public static Guid PlayingSource { get; private set; }
    private static readonly System.Diagnostics.Stopwatch Clock = new();
    private static double playingSeconds;

    /// <summary>Try getting the progress of the loop-preview for the song with the given <paramref name="source"/>.
    /// Progress is a value from 0 to 1, where 0 indicates the start of the song and 1 the end.
    /// <paramref name="progress"/> is 0 if no matching preview is playing.</summary>
    public static bool TryGetProgress(Guid source, out float progress)
    {
        progress = 0f;
        // Guid.Empty never matches, because Stop uses it to mean nothing is playing.
        if (source == Guid.Empty || source != PlayingSource) return false;
        return TryGetCurrentProgress(out progress);
    }

    /// <summary>Try getting the progress of the loop-preview for the package with the given <paramref name="key"/>. The returned progress behaves the
    /// same as with the <see cref="Guid"/> overload above.</summary>
    public static bool TryGetProgress(string key, out float progress)
    {
        progress = 0f;
        if (string.IsNullOrEmpty(key) || !string.Equals(key, PlayingKey, StringComparison.Ordinal)) return false;
        return TryGetCurrentProgress(out progress);
    }

    public static string? PlayingKey { get; private set; }

    private static bool TryGetCurrentProgress(out float progress)
    {
        progress = 0f;
        // Stop zeroes playingSeconds and resets the clock, so either check rejects stale reads.
        if (playingSeconds <= 0 || !Clock.IsRunning) return false;
        double elapsedSeconds = Clock.Elapsed.TotalSeconds;
        if (IsLooping)
        {
            double p = PreviewTiming.LoopProgress(elapsedSeconds, loopOffsetSeconds, playingSeconds);
            // A negative loop progress is treated as no progress.
            if (p < 0) return false;
            progress = (float)p;
            return true;
        }
        // When the one-shot preview has run out, its state is cleared so later queries return
        // false without a Stop call.
        if (elapsedSeconds >= playingSeconds)
        {
            Clock.Reset();
            PlayingSource = Guid.Empty;
            PlayingKey = null;
            return false;
        }
        progress = (float)(elapsedSeconds / playingSeconds);
        return true;
    }

    public static void Play(short[] left, short[] right, int fromFrame, int frameCount, int sampleRate = 44100, Guid source = default, string? key = null)
    {
        // Looping is cleared first so a one-shot preview never takes the loop progress path.
        IsLooping = false;
        PlayingKey = null;
        // clip is the frame count actually readable from fromFrame. Example: 1000-frame arrays,
        // fromFrame 900 and frameCount 500 give clip 100, so 100/44100 seconds of progress.
        int clip = Math.Min(Math.Min(left.Length, right.Length) - Math.Max(0, fromFrame), frameCount);
        if (fromFrame >= 0 && clip > 0 && sampleRate > 0)
        {
            PlayingSource = source;
            PlayingKey = key;
            playingSeconds = (double)clip / sampleRate;
            Clock.Restart();
        }
        // The desktop host receives the caller's fromFrame and frameCount unclipped.
        if (!OperatingSystem.IsBrowser())
        {
            DesktopPlay?.Invoke(left, right, fromFrame, frameCount, sampleRate);
            return;
        }
        int available = Math.Min(left.Length, right.Length) - fromFrame;
        int count = Math.Min(frameCount, available);
        if (fromFrame < 0 || count < 1) return;
        // Interleaved stereo float32 uses two 4-byte floats per frame, so 100 frames need 800
        // bytes.
        byte[] pcm = new byte[count * 2 * sizeof(float)];
        var floats = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(pcm.AsSpan());
        for (int i = 0; i < count; i++)
        {
            // Dividing by 32768 maps 16-bit samples onto -1..1; short.MinValue becomes exactly -1.
            floats[i * 2] = left[fromFrame + i] / 32768f;
            floats[i * 2 + 1] = right[fromFrame + i] / 32768f;
        }
        PreviewPcmJs(pcm, sampleRate);
    }

    /// <summary>Gapless loop preview of the full track, starting at <paramref name="startFrame"/>.</summary>
    public static void PlayLooped(short[] left, short[] right, int sampleRate, int startFrame,
        Guid source = default, string? key = null)
    {
        int length = Math.Min(left.Length, right.Length);
        if (length < 1 || sampleRate <= 0) return;
        // Keeps the start inside the track. For example, startFrame 5000 on a 4000-frame track
        // starts at frame 3999.
        startFrame = Math.Clamp(startFrame, 0, length - 1);
        PlayingSource = source;
        PlayingKey = key;
        // Loop progress is measured against the full track length, not the part after startFrame.
        playingSeconds = (double)length / sampleRate;
        loopOffsetSeconds = (double)startFrame / sampleRate;
        // Re-arms NotifyLoopAudible so each new looped preview reports one audible restart.
        loopAudibleReported = false;
        IsLooping = true;
        Clock.Restart();
        if (!OperatingSystem.IsBrowser())
        {
            DesktopPlayLooped?.Invoke(left, right, sampleRate, startFrame);
            return;
        }
        byte[] pcm = new byte[length * 2 * sizeof(float)];
        var floats = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(pcm.AsSpan());
        for (int i = 0; i < length; i++)
        {
            floats[i * 2] = left[i] / 32768f;
            floats[i * 2 + 1] = right[i] / 32768f;
        }
        PreviewPcmLoopedJs(pcm, sampleRate, loopOffsetSeconds);
    }

    public static void Stop()
    {
        IsLooping = false;
        Clock.Reset();
        PlayingSource = Guid.Empty;
        PlayingKey = null;
        // Until the next Play or PlayLooped, TryGetCurrentProgress now returns false.
        playingSeconds = 0;
        if (!OperatingSystem.IsBrowser())
        {
            DesktopStop?.Invoke();
            return;
        }
        StopPreviewJs();
    }

    [System.Runtime.InteropServices.JavaScript.JSImport("globalThis.selbevexAudio.previewPcm")]
    private static partial void PreviewPcmJs(byte[] pcm, int sampleRate);

    [System.Runtime.InteropServices.JavaScript.JSImport("globalThis.selbevexAudio.previewPcmLooped")]
    private static partial void PreviewPcmLoopedJs(byte[] pcm, int sampleRate, double offsetSeconds);

    [System.Runtime.InteropServices.JavaScript.JSImport("globalThis.selbevexAudio.stopPreview")]
    private static partial void StopPreviewJs();
}
