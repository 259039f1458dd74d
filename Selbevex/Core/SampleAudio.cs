using System.Buffers.Binary;
using System.Text;

namespace Selbevex.Core;

/// <summary>A sample's decoded audio: 16-bit left and right frames at their rate.</summary>
public sealed class SampleAudio(short[] left, short[] right, int sampleRate)
{
    public short[] Left { get; } = left;
    public short[] Right { get; } = right;
    public int SampleRate { get; } = sampleRate;

    /// <summary>Frames both sides hold.</summary>
    public long Frames => Math.Min(Left.LongLength, Right.LongLength);

    /// <summary>True when both sides are the same signal.</summary>
    public bool IsMono => ReferenceEquals(Left, Right) || Left.AsSpan(0, (int)Frames).SequenceEqual(Right.AsSpan(0, (int)Frames));
}

/// <summary>The tempo a WAV file states of itself in its ACID chunk: its beats, meter, tempo and root note.</summary>
public sealed record SampleTempoTags(double Bpm, int Beats, int MeterNumerator, int MeterDenominator, int? RootNote, bool OneShot)
{
    /// <summary>The ACID tags of a RIFF WAVE file, or null when it carries none (or is not a WAV).</summary>
    public static SampleTempoTags? FromWavFile(byte[]? bytes)
    {
        if (bytes is null || bytes.Length < 12
            || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
            return null;
        var at = 12;
        while (at + 8 <= bytes.Length)
        {
            var id = Encoding.ASCII.GetString(bytes, at, 4);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at + 4));
            var body = at + 8;
            if (size > (uint)(bytes.Length - body)) return null;
            if (id == "acid" && size >= 24)
            {
                var chunk = bytes.AsSpan(body, 24);
                var flags = BinaryPrimitives.ReadUInt32LittleEndian(chunk);
                var root = BinaryPrimitives.ReadUInt16LittleEndian(chunk[4..]);
                var beats = (int)BinaryPrimitives.ReadUInt32LittleEndian(chunk[12..]);
                var denominator = BinaryPrimitives.ReadUInt16LittleEndian(chunk[16..]);
                var numerator = BinaryPrimitives.ReadUInt16LittleEndian(chunk[18..]);
                var bpm = BinaryPrimitives.ReadSingleLittleEndian(chunk[20..]);
                return new SampleTempoTags(
                    float.IsFinite(bpm) && bpm > 0 ? bpm : 0,
                    Math.Max(0, beats), numerator, denominator,
                    (flags & 0x02) != 0 ? root : null,
                    (flags & 0x01) != 0);
            }
            at = body + (int)size + (int)(size & 1);
        }
        return null;
    }
}
