using System.Buffers.Binary;
using System.IO.Compression;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>Files that components carry, in their shipped form.</summary>
public static class LuaComponentFiles
{
    public const string Compressed = ".deflate";

    /// <summary>The file deflated, its format marked so; a file already compressed is returned as it is.</summary>
    public static LuaComponentFile Compress(LuaComponentFile file)
    {
        if (file.Format.EndsWith(Compressed, StringComparison.Ordinal)) return file;
        using var output = new MemoryStream();
        using (var deflate = new DeflateStream(output, CompressionLevel.SmallestSize, leaveOpen: true))
            deflate.Write(file.Data);
        return new LuaComponentFile { Name = file.Name, Format = file.Format + Compressed, Data = output.ToArray() };
    }
}

/// <summary>
/// An imported wavetable as a component stores it: "WT" with a version byte, the frame count and length, then
/// float samples, frame after frame; version 2 is the same deflated after its 11-byte header.
/// </summary>
public static class ImportedWavetableCodec
{
    private const byte Plain = 1, Deflated = 2;

    public static byte[] Encode(IReadOnlyList<float[]> frames)
    {
        var length = frames.Count == 0 ? 0 : frames[0].Length;
        var bytes = new byte[11 + frames.Count * length * 4];
        bytes[0] = (byte)'W'; bytes[1] = (byte)'T'; bytes[2] = Plain;
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(3), frames.Count);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(7), length);
        var at = 11;
        foreach (var frame in frames)
            for (var i = 0; i < length; i++, at += 4)
                BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(at), i < frame.Length ? frame[i] : 0);
        return bytes;
    }

    /// <summary>Deflates every imported wavetable the definition carries that is not deflated yet.</summary>
    public static void CompressTables(ModuleDefinition definition)
    {
        foreach (var component in definition.Components)
        {
            var table = component.ImportedWavetable;
            if (table is not { Length: > 11 } || table[0] != 'W' || table[1] != 'T' || table[2] != Plain) continue;
            using var output = new MemoryStream();
            output.Write(table, 0, 11);
            output.Position = 2;
            output.WriteByte(Deflated);
            output.Position = 11;
            using (var deflate = new DeflateStream(output, CompressionLevel.SmallestSize, leaveOpen: true))
                deflate.Write(table, 11, table.Length - 11);
            component.ImportedWavetable = output.ToArray();
        }
    }
}
