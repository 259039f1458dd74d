using System.Buffers.Binary;
using Selbevex.Legacy;
using Selbevex.Legacy.Audio;

namespace Selbevex.Audio;

/// <summary>Writes 16-bit stereo PCM as a plain RIFF WAVE file.</summary>
public static class WavEncoder
{
    /// <summary>The WAV file's bytes: a 44-byte header, then the frames interleaved left, right.</summary>
    public static byte[] EncodeStereo16(short[] left, short[] right, int sampleRate)
    {
        var frames = Math.Min(left.Length, right.Length);
        var bytes = new byte[44 + frames * 4];
        WriteHeader(bytes, frames, sampleRate);
        var at = 44;
        for (var i = 0; i < frames; i++, at += 4)
        {
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(at), left[i]);
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(at + 2), right[i]);
        }
        return bytes;
    }

    public static void WriteFile(string path, short[] left, short[] right, int sampleRate) =>
        File.WriteAllBytes(path, EncodeStereo16(left, right, sampleRate));

    private static void WriteHeader(byte[] b, int frames, int rate)
    {
        void Tag(int at, string tag) { for (var i = 0; i < 4; i++) b[at + i] = (byte)tag[i]; }
        Tag(0, "RIFF");
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4), 36 + frames * 4);
        Tag(8, "WAVE");
        Tag(12, "fmt ");
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(22), 2);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(24), rate);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(28), rate * 4);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(32), 4);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(34), 16);
        Tag(36, "data");
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(40), frames * 4);
    }
}

/// <summary>Reads an audio file into the wave bank's layout.</summary>
public static class WavDecoder
{
    /// <summary>
    /// The file as wave-bank PCM (16-bit stereo interleaved), its rate and its frames. Throws
    /// <see cref="InvalidDataException"/> for bytes that are not audio this reads.
    /// </summary>
    public static (byte[] Pcm, int SampleRate, long Frames) Decode(byte[] bytes)
    {
        var audio = ExternalAudioDecoder.Decode(bytes) ?? throw new InvalidDataException("not an audio file this reads");
        return (LegacyPcm.Interleave(audio), audio.SampleRate, audio.FrameCount);
    }
}

/// <summary>
/// Reads 16-bit stereo WAV files (as <see cref="WavEncoder"/> writes them) into caller-owned arrays, reusing its
/// own read buffer so a reader kept per thread allocates nothing per file.
/// </summary>
public sealed class WavStereo16Reader
{
    private byte[] buffer = [];

    /// <summary>
    /// Reads the file's frames into <paramref name="left"/> and <paramref name="right"/>. False when the file is
    /// not 16-bit stereo PCM, or when its frames don't fit: then <paramref name="frames"/> says how many it holds.
    /// </summary>
    public bool TryReadInto(string path, short[] left, short[] right, out int frames)
    {
        frames = 0;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);
        var length = (int)Math.Min(stream.Length, int.MaxValue);
        if (buffer.Length < length) buffer = new byte[length];
        var read = 0;
        while (read < length)
        {
            var got = stream.Read(buffer, read, length - read);
            if (got <= 0) break;
            read += got;
        }
        var b = buffer.AsSpan(0, read);
        if (read < 12 || !Is(b, 0, "RIFF") || !Is(b, 8, "WAVE")) return false;
        int channels = 0, depth = 0, format = 0;
        var at = 12;
        while (at + 8 <= read)
        {
            var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(b[(at + 4)..]), (uint)(read - at - 8));
            var body = at + 8;
            if (Is(b, at, "fmt ") && size >= 16)
            {
                format = BinaryPrimitives.ReadUInt16LittleEndian(b[body..]);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(b[(body + 2)..]);
                depth = BinaryPrimitives.ReadUInt16LittleEndian(b[(body + 14)..]);
            }
            else if (Is(b, at, "data"))
            {
                if (format != 1 || channels != 2 || depth != 16) return false;
                frames = size / 4;
                if (frames > left.Length || frames > right.Length) return false;
                for (var i = 0; i < frames; i++)
                {
                    left[i] = BinaryPrimitives.ReadInt16LittleEndian(b[(body + i * 4)..]);
                    right[i] = BinaryPrimitives.ReadInt16LittleEndian(b[(body + i * 4 + 2)..]);
                }
                return true;
            }
            at = body + size + (size & 1);
        }
        return false;
    }

    private static bool Is(ReadOnlySpan<byte> b, int at, string tag) =>
        b[at] == tag[0] && b[at + 1] == tag[1] && b[at + 2] == tag[2] && b[at + 3] == tag[3];
}
