namespace Selbevex.Audio;

/// <summary>A wave-bank sample as a WAV file: its 16-bit stereo frames at its own rate, from either of its stored forms.</summary>
public static class WaveBankWav
{
    /// <summary>The sample's WAV bytes; null when it holds no audio of its own (a pack loop's stand-in) or its audio does not decode.</summary>
    public static byte[]? For(Selbevex.Core.WaveBankEntry entry)
    {
        short[] left, right;
        if (entry.Pcm is { } pcm)
        {
            int frames = pcm.Length / 4;
            left = new short[frames];
            right = new short[frames];
            for (int i = 0; i < frames; i++)
            {
                left[i] = (short)(pcm[i * 4] | pcm[i * 4 + 1] << 8);
                right[i] = (short)(pcm[i * 4 + 2] | pcm[i * 4 + 3] << 8);
            }
        }
        else if (entry.PcmWv is { } compressed)
        {
            try { (left, right) = WaveBankCodec.Decode(compressed); }
            catch (InvalidDataException) { return null; }
        }
        else return null;
        return left.Length == 0 ? null : WavEncoder.EncodeStereo16(left, right, entry.SampleRate);
    }
}
