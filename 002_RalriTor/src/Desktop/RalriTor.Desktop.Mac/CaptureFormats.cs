using System;
using System.Collections.Generic;
using System.Linq;

namespace RalriTor.Audio;

/// <summary>
/// Orders the <c>(rate, channels)</c> capture formats <see cref="OpenAlCapture.TryOpen"/>
/// tries: the preferred rate first, then common fallback rates, mono before stereo,
/// with no <c>(rate, channels)</c> pair offered twice.
/// </summary>
internal static class CaptureFormats
{
    /// <summary>
    /// Tried in this order after the preferred rate.
    /// </summary>
    private static readonly int[] FallbackRates = { 48000, 44100, 96000, 32000, 16000 };

    /// <summary>Candidates in attempt order, with no duplicate pair.</summary>
    internal static IReadOnlyList<(int Rate, int Channels)> Candidates(int preferredRate)
    {
        var list = new List<(int Rate, int Channels)>();
        void Add(int rate)
        {
            // Mono and stereo are always added together, so checking the mono pair alone rules out
            // duplicates. Example: preferred 48000 produces 48000 mono and stereo once, then 44100
            // and the rest.
            if (rate <= 0 || list.Contains((rate, 1))) return;
            list.Add((rate, 1));
            list.Add((rate, 2));
        }
        Add(preferredRate);
        foreach (var rate in FallbackRates) Add(rate);
        return list;
    }

    /// <summary>
    /// Downmixes interleaved stereo 16-bit little-endian PCM (4 bytes per frame) to mono
    /// 16-bit PCM written into <c>mono</c> starting at byte <c>monoOffset</c>. The frame
    /// count is clamped to what both buffers hold. Returns the mono bytes written.
    /// </summary>
    internal static int DownmixStereo16(byte[] stereo, int frames, byte[] mono, int monoOffset)
    {
        // Example: a 400-byte stereo buffer holds 100 frames, and 120 free mono bytes hold 60
        // samples, so 60 frames are written whatever frames asks for.
        int available = Math.Min(frames, Math.Min(stereo.Length / 4, (mono.Length - monoOffset) / 2));
        for (int i = 0; i < available; i++)
        {
            int s = i * 4;
            short left = (short)(stereo[s] | (stereo[s + 1] << 8));
            short right = (short)(stereo[s + 2] | (stereo[s + 3] << 8));
            // Summed as int so two full-scale samples cannot overflow: 32767 + 32767 = 65534,
            // halved to 32767. The division truncates toward zero.
            int average = (left + right) / 2;
            int o = monoOffset + i * 2;
            // Low byte first, matching the little-endian input.
            mono[o] = (byte)(average & 0xFF);
            mono[o + 1] = (byte)((average >> 8) & 0xFF);
        }
        return available * 2;
    }
}
