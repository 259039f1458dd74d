using System.Buffers.Binary;
using System.IO.Compression;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>Files that components carry, in their shipped form.</summary>
public static class LuaComponentFiles
{
    public const string Compressed = ".deflate";

    /// <summary>
    /// The file as a script reads it: inflated when stored deflated; null when there is none or its format is not one
    /// of <paramref name="formats"/> (any format when none are given).
    /// </summary>
    public static LuaComponentFile? ForScript(LuaComponentFile? file, IReadOnlyList<string>? formats)
    {
        if (file is null) return null;
        var plain = file.Format.EndsWith(Compressed, StringComparison.Ordinal)
            ? new LuaComponentFile { Name = file.Name, Format = file.Format[..^Compressed.Length], Data = ComponentAudio.Inflate(file.Data) }
            : file;
        return formats is { Count: > 0 } && !formats.Contains(plain.Format, StringComparer.OrdinalIgnoreCase) ? null : plain;
    }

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

    /// <summary>The frames an encoded table holds, plain or deflated; none when the bytes are not a table.</summary>
    public static float[][] Decode(byte[] bytes)
    {
        lock (DecodedTables)
            if (DecodedTables.TryGetValue(bytes, out var known)) return known;
        if (bytes.Length < 11 || bytes[0] != 'W' || bytes[1] != 'T' || bytes[2] is not (Plain or Deflated)) return [];
        var count = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(3));
        var length = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(7));
        if (count <= 0 || length <= 0 || (long)count * length > 1 << 24) return [];
        byte[] body;
        if (bytes[2] == Deflated)
        {
            using var inflate = new DeflateStream(new MemoryStream(bytes, 11, bytes.Length - 11), CompressionMode.Decompress);
            using var output = new MemoryStream();
            inflate.CopyTo(output);
            body = output.ToArray();
        }
        else body = bytes[11..];
        var frames = new float[count][];
        for (var f = 0; f < count; f++)
        {
            frames[f] = new float[length];
            for (var i = 0; i < length; i++)
            {
                var at = (f * length + i) * 4;
                if (at + 4 <= body.Length) frames[f][i] = BinaryPrimitives.ReadSingleLittleEndian(body.AsSpan(at));
            }
        }
        lock (DecodedTables) DecodedTables.AddOrUpdate(bytes, frames);
        return frames;
    }

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<byte[], float[][]> DecodedTables = new();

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
