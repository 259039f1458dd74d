using Selbevex.Legacy.Audio;

namespace Selbevex.Legacy;

/// <summary>The wave bank's sample layout, kept from the old song format: 16-bit little-endian stereo, left and right interleaved per frame.</summary>
public static class LegacyPcm
{
    public static byte[] Interleave(DecodedAudio audio)
    {
        var frames = Math.Min(audio.Left.Length, audio.Right.Length);
        var pcm = new byte[frames * 4];
        for (var i = 0; i < frames; i++)
        {
            pcm[i * 4] = (byte)audio.Left[i];
            pcm[i * 4 + 1] = (byte)(audio.Left[i] >> 8);
            pcm[i * 4 + 2] = (byte)audio.Right[i];
            pcm[i * 4 + 3] = (byte)(audio.Right[i] >> 8);
        }
        return pcm;
    }
}
