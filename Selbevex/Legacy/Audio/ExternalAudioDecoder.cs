/*
 * Decode recognises the format from the file's opening bytes and hands the bytes to one reader per
 * format: a chunk walker for WAV, FlacDecoder for FLAC, NVorbis for Ogg and NLayer for MP3. Each
 * reader produces one float array per channel, and FromChannels turns the first two into 16-bit
 * left and right. The Ogg and MP3 libraries return interleaved samples, so Interleaved gathers
 * them and splits them per channel. Exceptions thrown by those two libraries are rethrown as
 * InvalidDataException, so callers catch one exception type for a damaged file.
 */
using System.Buffers.Binary;
using NLayer;
using NVorbis;
using Selbevex.Audio;

namespace Selbevex.Legacy.Audio;

/// <summary>Audio decoded to 16-bit stereo; a mono source has the same samples on both sides.</summary>
public sealed class DecodedAudio
{
    public required short[] Left { get; init; }
    public required short[] Right { get; init; }
    public required int SampleRate { get; init; }
    public int FrameCount => Left.Length;
    /// <summary>How long the audio plays, in seconds.</summary>
    public double DurationSeconds => SampleRate > 0 ? (double)Left.Length / SampleRate : 0;
}

/// <summary>
/// Decodes an audio file handed in as bytes: WAV (8, 16, 24 and 32-bit integer and 32-bit float), FLAC, Ogg
/// Vorbis and MP3, told apart by their own headers.
/// </summary>
public static class ExternalAudioDecoder
{
    /// <summary>
    /// The file's audio; null when the bytes are none of the formats read here. A file that is one of them but
    /// is damaged throws <see cref="InvalidDataException"/>. <paramref name="name"/> only helps tell an MP3
    /// without a tag apart.
    /// </summary>
    public static DecodedAudio? Decode(byte[] bytes, string? name = null)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // Twelve bytes cover the RIFF tag and the WAVE tag at offset 8, so every Tag check below
        // stays inside the array.
        if (bytes.Length < 12) return null;
        if (Tag(bytes, 0, "RIFF") && Tag(bytes, 8, "WAVE")) return Wav(bytes);
        if (Tag(bytes, 0, "fLaC")) return Flac(bytes);
        if (Tag(bytes, 0, "OggS")) return Ogg(bytes);
        // An MP3 starts with an ID3 tag or a frame sync: 0xFF followed by a byte whose top three
        // bits are set. The name is the last resort.
        if (Tag(bytes, 0, "ID3") || (bytes[0] == 0xFF && (bytes[1] & 0xE0) == 0xE0)
            || (name?.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ?? false))
            return Mp3(bytes);
        return null;
    }

    /// <summary>
    /// Compares each character with one byte, with no bounds check, so the caller must ensure at +
    /// tag.Length &lt;= b.Length.
    /// </summary>
    private static bool Tag(byte[] b, int at, string tag)
    {
        for (var i = 0; i < tag.Length; i++)
            if (b[at + i] != tag[i]) return false;
        return true;
    }

    private static DecodedAudio Wav(byte[] b)
    {
        int format = 0, channels = 0, rate = 0, depth = 0;
        var at = 12;
        while (at + 8 <= b.Length)
        {
            // The declared size is capped at the bytes left after the 8-byte header, so an
            // oversized chunk reads only what the file holds.
            var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at + 4)), (uint)(b.Length - at - 8));
            var body = at + 8;
            if (Tag(b, at, "fmt ") && size >= 16)
            {
                format = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body));
                channels = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body + 2));
                rate = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(body + 4));
                depth = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body + 14));
                // WAVE_FORMAT_EXTENSIBLE names the real format in its sub-format's first two bytes.
                if (format == 0xFFFE && size >= 26) format = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body + 24));
            }
            else if (Tag(b, at, "data"))
            {
                // Format 1 is integer PCM and 3 is IEEE float; this check runs only if a fmt chunk
                // came before data.
                if (channels < 1 || rate < 1 || (format != 1 && format != 3) || depth is not (8 or 16 or 24 or 32))
                    throw new InvalidDataException("a WAV file in a form this does not read");
                var step = depth / 8;
                // A trailing partial frame is dropped: 16-bit stereo with size 1001 gives step 2
                // and 1001 / 4 = 250 frames.
                var frames = size / (step * channels);
                var samples = new float[channels][];
                for (var c = 0; c < channels; c++) samples[c] = new float[frames];
                for (var f = 0; f < frames; f++)
                    for (var c = 0; c < channels; c++)
                    {
                        var p = body + (f * channels + c) * step;
                        samples[c][f] = (format, depth) switch
                        {
                            (3, 32) => BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(p)),
                            (_, 8) => (b[p] - 128) / 128f,
                            (_, 16) => BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(p)) / 32768f,
                            (_, 24) => ((b[p] | (b[p + 1] << 8) | ((sbyte)b[p + 2] << 16))) / 8388608f,
                            _ => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(p)) / 2147483648f,
                        };
                    }
                return FromChannels(samples, rate);
            }
            // Chunks are padded to even length: a 5-byte chunk is followed by the next chunk at
            // body + 6.
            at = body + size + (size & 1);
        }
        // Reached when the chunks run out before any data chunk.
        throw new InvalidDataException("a WAV file without audio");
    }

    private static DecodedAudio Flac(byte[] b)
    {
        var flac = FlacDecoder.Decode(b);
        return FromChannels(flac.Samples, flac.SampleRate);
    }

    private static DecodedAudio Ogg(byte[] b)
    {
        try
        {
            using var reader = new VorbisReader(new MemoryStream(b, false), true);
            return Interleaved(reader.Channels, reader.SampleRate, buffer => reader.ReadSamples(buffer, 0, buffer.Length));
        }
        catch (Exception ex) when (ex is not InvalidDataException) { throw new InvalidDataException("an Ogg file this cannot decode: " + ex.Message, ex); }
    }

    private static DecodedAudio Mp3(byte[] b)
    {
        try
        {
            using var file = new MpegFile(new MemoryStream(b, false));
            return Interleaved(file.Channels, file.SampleRate, buffer => file.ReadSamples(buffer, 0, buffer.Length));
        }
        catch (Exception ex) when (ex is not InvalidDataException) { throw new InvalidDataException("an MP3 file this cannot decode: " + ex.Message, ex); }
    }

    private static DecodedAudio Interleaved(int channels, int rate, Func<float[], int> read)
    {
        if (channels < 1 || rate < 1) throw new InvalidDataException("an audio stream without channels");
        var all = new List<float>();
        // Each read asks for up to 4096 frames of interleaved samples.
        var buffer = new float[4096 * channels];
        int got;
        while ((got = read(buffer)) > 0) all.AddRange(buffer.AsSpan(0, got).ToArray());
        // Integer division drops a final incomplete frame.
        var frames = all.Count / channels;
        var samples = new float[channels][];
        for (var c = 0; c < channels; c++)
        {
            samples[c] = new float[frames];
            for (var f = 0; f < frames; f++) samples[c][f] = all[f * channels + c];
        }
        return FromChannels(samples, rate);
    }

    /// <summary>The first two channels as 16-bit left and right; one channel is both.</summary>
    private static DecodedAudio FromChannels(float[][] samples, int rate)
    {
        static short[] Pcm(float[] s)
        {
            var pcm = new short[s.Length];
            // The clamp's top of 32767/32768 maps 1.0 to 32767 instead of overflowing to 32768,
            // while -1.0 maps to -32768; 0.5 gives 16384.
            for (var i = 0; i < s.Length; i++) pcm[i] = (short)Math.Round(Math.Clamp(s[i], -1f, 32767f / 32768f) * 32768f);
            return pcm;
        }
        var left = Pcm(samples[0]);
        // A mono source gets a copy for Right, so changing one side later leaves the other
        // unchanged.
        return new DecodedAudio { Left = left, Right = samples.Length > 1 ? Pcm(samples[1]) : (short[])left.Clone(), SampleRate = rate };
    }
}
