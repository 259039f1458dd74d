using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Selbevex.Core;

namespace Selbevex.Audio.Serum;

/// <summary>One row of Serum 1's parameter table: its index in the state, its title, and the Bifrost value it sets.</summary>
public sealed record SerumParameter(int Index, string Title, string Component, string Param, float Min, float Max);

/// <summary>
/// Serum 1's parameters in state order, read from the embedded table "SerumParameters.tsv" (index, title, Bifrost
/// component, parameter, min, max). Empty when the build carries no table.
/// </summary>
public static class SerumParameterTable
{
    /// <summary>
    /// Built on the first read of Entries and kept. Lazy's default mode runs Load only once, even
    /// when threads race for it.
    /// </summary>
    private static readonly Lazy<SerumParameter[]> Table = new(Load);

    public static SerumParameter[] Entries => Table.Value;

    private static SerumParameter[] Load()
    {
        using var stream = typeof(SerumParameterTable).Assembly.GetManifestResourceStream("Selbevex.Audio.Serum.SerumParameters.tsv");
        if (stream is null) return [];
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var rows = new List<SerumParameter>();
        while (reader.ReadLine() is { } line)
        {
            var cells = line.Split('\t');
            // Blank lines, lines starting with '#' and rows of fewer than six cells are skipped.
            // Cells past the sixth are ignored.
            if (line.Length == 0 || line[0] == '#' || cells.Length < 6) continue;
            rows.Add(new SerumParameter(int.Parse(cells[0], CultureInfo.InvariantCulture), cells[1], cells[2], cells[3],
                float.Parse(cells[4], CultureInfo.InvariantCulture), float.Parse(cells[5], CultureInfo.InvariantCulture)));
        }
        // Sorted by index, so the file's row order does not matter. Rows sharing an index are all
        // kept.
        return [.. rows.OrderBy(r => r.Index)];
    }
}

/// <summary>Serum's saved state: a zlib stream of little-endian floats, and whatever follows it.</summary>
public static class SerumStateReader
{
    /// <summary>The floats' bytes and the bytes after the stream; false when the state holds no zlib stream of parameters.</summary>
    public static bool TryInflate(byte[] state, out byte[] inflated, out byte[] tail)
    {
        inflated = [];
        tail = [];
        if (state is null) return false;
        for (var i = 0; i + 2 < state.Length; i++)
        {
            // A zlib header: deflate, a window no larger than 32 KiB, and a check that divides by 31.
            if ((state[i] & 0x0F) != 8 || (state[i] >> 4) > 7 || ((state[i] << 8) | state[i + 1]) % 31 != 0) continue;
            // For example, 0x78 0x9C passes: method 8, window field 7, and 0x789C is 30876, which
            // is 31 × 996. Data that is not a valid stream at this offset moves the scan on to the
            // next one. Other exceptions are not caught.
            try
            {
                // One byte per read leaves source.Position just past the zlib stream's end rather
                // than past a read-ahead buffer, so the tail can be cut exactly there.
                var source = new ByteAtATimeStream(state, i, state.Length - i);
                using var zlib = new ZLibStream(source, CompressionMode.Decompress);
                using var output = new MemoryStream();
                zlib.CopyTo(output);
                // Fewer than 16 floats (64 bytes) is taken as a chance match on header-like bytes,
                // and the scan goes on.
                if (output.Length < 4 * 16) continue;
                inflated = output.ToArray();
                var end = (int)Math.Min(state.Length, i + source.Position);
                tail = state.AsSpan(end).ToArray();
                return true;
            }
            catch (InvalidDataException) { }
        }
        return false;
    }

    /// <summary>Hands out one byte per read, so the decompressor stops exactly at the end of its stream.</summary>
    private sealed class ByteAtATimeStream(byte[] buffer, int index, int count) : MemoryStream(buffer, index, count, false)
    {
        public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1));

        public override int Read(Span<byte> buffer) => base.Read(buffer[..Math.Min(buffer.Length, 1)]);

        public override int ReadByte() => base.ReadByte();
    }
}

public static class SerumState
{
    /// <summary>A copy of the parameters with one set.</summary>
    public static byte[] WithParameter(byte[] inflated, int index, float value)
    {
        // The caller's array is never written. An index whose four bytes would fall outside it
        // returns an unchanged copy. Index 10 writes bytes 40 to 43.
        var copy = (byte[])inflated.Clone();
        if (index >= 0 && index * 4 + 4 <= copy.Length) BinaryPrimitives.WriteSingleLittleEndian(copy.AsSpan(index * 4), value);
        return copy;
    }

    /// <summary>The parameters compressed again, with the bytes that followed them.</summary>
    public static byte[] Compose(byte[] inflated, byte[] tail)
    {
        using var output = new MemoryStream();
        // The zlib stream is disposed before the tail is written, so its trailer lands ahead of
        // the tail. leaveOpen keeps output usable after that.
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(inflated);
        output.Write(tail);
        return output.ToArray();
    }
}

/// <summary>A Serum 1 patch as a Bifrost device, by Serum's parameter table.</summary>
public sealed class SerumImport
{
    public required ChainDevice Device { get; init; }
    public List<(string Text, bool Lost)> Lines { get; } = [];

    /// <summary>
    /// The device, or null when the state holds no Serum 1 parameters or there is no table to read them by.
    /// <paramref name="describe"/> adds the report lines.
    /// </summary>
    public static SerumImport? Convert(byte[] state, bool describe)
    {
        var table = SerumParameterTable.Entries;
        // The tail is not needed to build the device.
        if (table.Length == 0 || !SerumStateReader.TryInflate(state, out var inflated, out _)) return null;
        var device = ModuleRegistry.DeviceFromDefinition(BifrostModule.BuildDefinition());
        device.Name = "Bifrost";
        device.Kind = ChainDeviceKind.Instrument;
        var set = 0;
        foreach (var row in table)
        {
            if (row.Index * 4 + 4 > inflated.Length) continue;
            var component = device.Components.FirstOrDefault(c => c.Name == row.Component);
            if (component is null || row.Param.Length == 0) continue;
            // Stored values are treated as 0..1, clamped, then mapped onto the row's range. For
            // example, 0.25 with Min 20 and Max 100 gives 40.
            var normalized = Math.Clamp(BinaryPrimitives.ReadSingleLittleEndian(inflated.AsSpan(row.Index * 4)), 0, 1);
            component.Params[row.Param] = row.Min + (row.Max - row.Min) * normalized;
            set++;
        }
        var import = new SerumImport { Device = device };
        if (describe)
        {
            import.Lines.Add(($"Replaced Serum with Bifrost, carrying {set} of its settings. An interpretation, not a copy.", false));
            // Only rows with no component count as left out. Rows naming a component the device
            // lacks fall in neither count.
            var left = table.Count(r => r.Component.Length == 0);
            if (left > 0) import.Lines.Add(($"{left} of Serum's settings have no place on Bifrost and were left out.", true));
        }
        return import;
    }
}
