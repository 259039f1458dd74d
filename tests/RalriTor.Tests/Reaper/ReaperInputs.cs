using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Selbevex.Reaper;

namespace RalriTor.Tests.Reaper;

/// <summary>Small hand-made inputs: WAV and FLAC bytes, kHs state chunks, plug-in blocks and projects.</summary>
internal static class ReaperInputs
{
    /// <summary>16-bit mono WAV of a ramp.</summary>
    public static byte[] Wav(int frames, int rate = 48000)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // The RIFF size counts everything after its own field: "WAVE", the 24-byte fmt chunk and
        // the 8-byte data header (36 bytes), plus the samples. For example, 1000 frames give 36 +
        // 2000 = 2036.
        w.Write("RIFF"u8); w.Write(36 + frames * 2); w.Write("WAVEfmt "u8); w.Write(16);
        // PCM format 1, one channel, byte rate rate × 2, block align 2, 16 bits. These only agree
        // with each other for mono 16-bit.
        w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(frames * 2);
        // The ramp climbs 0, 10, … 19990 and restarts every 2000 frames, so it always fits in a
        // short.
        for (var i = 0; i < frames; i++) w.Write((short)(i % 2000 * 10));
        return ms.ToArray();
    }

    /// <summary>Mono 16-bit FLAC with one verbatim frame per block of samples.</summary>
    public static byte[] Flac(short[] samples, int block = 2048, int rate = 48000)
    {
        // A metadata block header: the high bit marks STREAMINFO as the last block, and its length
        // is 34.
        var o = new List<byte>("fLaC"u8.ToArray()) { 0x80, 0, 0, 34 };
        var info = new byte[34];
        // Minimum and maximum block size are both the block size. The frame-size bytes 4 to 9 stay
        // zero.
        info[0] = (byte)(block >> 8); info[1] = (byte)block; info[2] = (byte)(block >> 8); info[3] = (byte)block;
        // sample rate (20 bits), channels - 1 (3), bits - 1 (5), total samples (36)
        ulong packed = (ulong)(uint)rate << 44 | 0UL << 41 | 15UL << 36 | (uint)samples.Length;
        // The 64 packed bits fill bytes 10 to 17, most significant byte first. Channels − 1 = 0
        // means mono and bits − 1 = 15 means 16-bit.
        for (var i = 0; i < 8; i++) info[10 + i] = (byte)(packed >> (56 - 8 * i));
        o.AddRange(info);
        for (int at = 0, frame = 0; at < samples.Length; at += block, frame++)
        {
            var n = Math.Min(block, samples.Length - at);
            // Frame header: sync with a fixed block size, then 16-bit block size − 1 at the end,
            // sample rate taken from STREAMINFO, mono, 16-bit, and the frame number in one byte
            // (frames 0 to 127). Subframe type 0x02 is verbatim.
            o.AddRange([0xFF, 0xF8, 0x70, 0x08, (byte)frame, (byte)((n - 1) >> 8), (byte)(n - 1), 0, 0x02]);
            // Verbatim samples are big-endian.
            for (var i = 0; i < n; i++) o.AddRange([(byte)(samples[at + i] >> 8), (byte)samples[at + i]]);
            // The frame's two-byte footer.
            o.AddRange([0, 0]);
        }
        return o.ToArray();
    }

    /// <summary>A kHs state: a zip holding state.json with the model, and any resources.</summary>
    public static byte[] KhsState(object model, string preset = "", Dictionary<string, byte[]>? resources = null)
    {
        using var ms = new MemoryStream();
        // The archive must be disposed before ToArray so its central directory is written.
        // leaveOpen keeps ms usable for that.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            using (var s = zip.CreateEntry("state.json").Open())
                JsonSerializer.Serialize(s, new { preset = new { name = preset }, meta = new { author = "tester" }, model });
            foreach (var (name, bytes) in resources ?? [])
                using (var s = zip.CreateEntry(name).Open()) s.Write(bytes);
        }
        return ms.ToArray();
    }

    /// <summary>A VST block whose body is the chunk, as REAPER writes it: base64 lines, then the program name.</summary>
    public static string Vst(string display, byte[] chunk, string program = "Default") =>
        $"<VST \"{display}\" plugin.vst3 0 \"\"\n" +
        string.Concat(Convert.ToBase64String(chunk).Chunk(128).Select(c => "  " + new string(c) + "\n")) +
        "  " + Convert.ToBase64String(Encoding.UTF8.GetBytes(program)) + "\n>\n";

    /// <summary>
    /// Children[0] is the VST node the string opens with.
    /// </summary>
    public static ReaperVstBlock Block(string vst) => ReaperVstBlock.ReadPlugin(RppNode.Parse(vst).Children[0])!;

    /// <summary>A MIDI source: notes (pitch, start tick, length ticks) at 960 ticks a quarter note, ending at <paramref name="end"/>.</summary>
    public static string Midi(int end, params (int Pitch, int Start, int Length)[] notes)
    {
        // OrderBy is stable, so at equal ticks events keep the order of the notes given, each
        // note-on before its own note-off.
        var events = notes.SelectMany(n => new[] { (n.Start, $"90 {n.Pitch:x2} 64"), (n.Start + n.Length, $"80 {n.Pitch:x2} 00") })
            .OrderBy(e => e.Item1).ToList();
        var text = new StringBuilder("<SOURCE MIDI\n  HASDATA 1 960 QN\n");
        var tick = 0;
        // Events carry delta ticks. For example, notes (60, 0, 960) and (62, 960, 960) write E 0,
        // E 960, E 0, E 960.
        foreach (var (at, bytes) in events) { text.Append($"  E {at - tick} {bytes}\n"); tick = at; }
        // The closing controller 123 event comes end − last tick after the last note event, so end
        // must not be before it.
        return text.Append($"  E {end - tick} b0 7b 00\n>\n").ToString();
    }

    public static string Item(double position, double length, string source, string name = "") =>
        $"<ITEM\n  POSITION {position}\n  LENGTH {length}\n  NAME \"{name}\"\n{source}>\n";

    public static string Track(string name, string body = "", string isBus = "0 0") =>
        $"<TRACK\n  NAME \"{name}\"\n  VOLPAN 1 0 -1 -1 1\n  ISBUS {isBus}\n{body}>\n";

    public static string Project(string body, string tempo = "120 4 4") => $"<REAPER_PROJECT 0.1 \"7.0\" 1\n  TEMPO {tempo}\n{body}>\n";

    public static ReaperImportResult Import(string rpp, ReaperImportOptions? options = null) =>
        ReaperProjectImporter.ImportText(rpp, "/songs/test.rpp", options ?? new ReaperImportOptions { Plugins = ReaperPluginMode.Replace, ReadMedia = _ => throw new FileNotFoundException() });
}
