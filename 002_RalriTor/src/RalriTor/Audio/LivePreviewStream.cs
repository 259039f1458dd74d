using RalriTor.Data;

namespace RalriTor.Audio;

/// <summary>
/// Hands rendered audio to a live preview output, through hooks installed by the desktop audio backend.
/// Outside a desktop backend there is nothing to hand to.
/// </summary>
public static class LivePreviewStream
{
    /// <summary>Desktop backend hooks (Start, Submit, PendingChunks, Stop).</summary>
    public static Func<int, bool>? DesktopStart { get; set; }
    /// <summary>
    /// Each hook may be unset; the wrappers below then do nothing, or return false or 0.
    /// </summary>
    public static Action<byte[]>? DesktopSubmit { get; set; }
    public static Func<int>? DesktopPendingChunks { get; set; }
    public static Action? DesktopStop { get; set; }

    /// <summary>
    /// Reports false in the browser even when hooks have been installed, so callers never start a
    /// preview there.
    /// </summary>
    public static bool IsSupported => !OperatingSystem.IsBrowser() && DesktopStart != null;

    /// <summary>False when the preview could not start; the caller then has nowhere to put audio.</summary>
    public static bool Start(int sampleRate) => DesktopStart?.Invoke(sampleRate) ?? false;

    /// <summary>Queues interleaved 16-bit PCM for playback.</summary>
    public static void Submit(byte[] interleavedPcm16) => DesktopSubmit?.Invoke(interleavedPcm16);

    /// <summary>Queued, unplayed chunks.</summary>
    public static int PendingChunks => DesktopPendingChunks?.Invoke() ?? 0;

    /// <summary>Tears the preview stream down.</summary>
    public static void Stop() => DesktopStop?.Invoke();
}
