/*
 * Builds audio files in memory from two 16-bit channel arrays. FlacEncoder does the work itself:
 * it writes the "fLaC" marker, a STREAMINFO block carrying an MD5 of the PCM, and a Vorbis comment
 * block. It then writes one frame per 4096-sample block. Each frame codes the left/right and
 * mid/side pairings into separate BitWriters and keeps the one with fewer bits, and Subframe picks
 * each channel's predictor order by the cost RiceCost reports. OggEncoder and Mp3Encoder hand off
 * to FfmpegEncoder, which round-trips the audio through files in a scratch folder that is deleted
 * whether encoding succeeds or throws.
 */
using System.Security.Cryptography;
using System.Text;

namespace Selbevex.Audio;

/// <summary>
/// Writes 16-bit stereo as a FLAC file: 4096-frame blocks, each channel pair coded as left/right or mid/side
/// (whichever is smaller), each channel by the best fixed predictor with Rice-coded residuals; title and artist in
/// a Vorbis comment.
/// </summary>
public static class FlacEncoder
{
    private const int BlockSize = 4096;

    public static byte[] EncodeStereo16(short[] left, short[] right, int sampleRate, string? title = null, string? artist = null,
        IProgress<float>? progress = null)
    {
        // The shorter channel sets the length, and the longer channel's extra samples are dropped:
        // with 10000 left and 9000 right samples, 9000 frames are written.
        var frames = Math.Min(left.Length, right.Length);
        var output = new MemoryStream();
        output.Write("fLaC"u8);
        WriteStreamInfo(output, left, right, frames, sampleRate);
        WriteComment(output, title, artist);
        // Ceiling division: 10000 frames give 3 blocks of 4096, 4096 and 1808 frames. Zero frames
        // give no blocks, leaving only the headers.
        var blocks = (frames + BlockSize - 1) / BlockSize;
        for (var b = 0; b < blocks; b++)
        {
            var start = b * BlockSize;
            var size = Math.Min(BlockSize, frames - start);
            WriteFrame(output, left, right, start, size, b, sampleRate);
            // Progress is reported on every 64th block, from block 0, and the final 1 is reported
            // after the loop.
            if (b % 64 == 0) progress?.Report(b / (float)Math.Max(1, blocks));
        }
        progress?.Report(1);
        return output.ToArray();
    }

    private static void WriteStreamInfo(Stream output, short[] left, short[] right, int frames, int rate)
    {
        var bits = new BitWriter();
        bits.Write(0, 1);          // not the last metadata block (a comment follows)
        bits.Write(0, 7);          // STREAMINFO
        // Block length in bytes: the fields after it take 144 bits (18 bytes) and the MD5 takes 16
        // bytes, 34 in all.
        bits.Write(34, 24);
        bits.Write(BlockSize, 16);
        bits.Write(BlockSize, 16);
        bits.Write(0, 24);         // frame sizes unknown
        bits.Write(0, 24);
        // Write keeps only the low 20 bits of the rate.
        bits.Write((ulong)rate, 20);
        bits.Write(1, 3);          // two channels
        bits.Write(15, 5);         // 16 bits a sample
        bits.Write((ulong)frames, 36);
        // The MD5 is taken over interleaved left/right samples, low byte first. For example, -2
        // (0xFFFE) becomes the bytes FE then FF.
        var pcm = new byte[frames * 4];
        for (var i = 0; i < frames; i++)
        {
            pcm[i * 4] = (byte)left[i]; pcm[i * 4 + 1] = (byte)(left[i] >> 8);
            pcm[i * 4 + 2] = (byte)right[i]; pcm[i * 4 + 3] = (byte)(right[i] >> 8);
        }
        foreach (var b in MD5.HashData(pcm)) bits.Write(b, 8);
        output.Write(bits.ToArray());
    }

    private static void WriteComment(Stream output, string? title, string? artist)
    {
        var entries = new List<byte[]>();
        if (!string.IsNullOrWhiteSpace(title)) entries.Add(Encoding.UTF8.GetBytes("TITLE=" + title));
        if (!string.IsNullOrWhiteSpace(artist)) entries.Add(Encoding.UTF8.GetBytes("ARTIST=" + artist));
        var vendor = "ralritor"u8.ToArray();
        using var body = new MemoryStream();
        // Each length is a 32-bit integer in BitConverter's byte order, written ahead of the bytes
        // it counts. The entry count is still written when there are no entries.
        void U32(int v) => body.Write(BitConverter.GetBytes(v));
        U32(vendor.Length);
        body.Write(vendor);
        U32(entries.Count);
        foreach (var e in entries) { U32(e.Length); body.Write(e); }
        var length = (int)body.Length;
        output.WriteByte(0x84);   // last metadata block, VORBIS_COMMENT
        output.WriteByte((byte)(length >> 16));
        output.WriteByte((byte)(length >> 8));
        output.WriteByte((byte)length);
        body.Position = 0;
        body.CopyTo(output);
    }

    private static void WriteFrame(Stream output, short[] left, short[] right, int start, int size, int index, int rate)
    {
        // Samples are widened to int so that the sums and differences below cannot overflow a
        // short.
        var l = new int[size];
        var r = new int[size];
        for (var i = 0; i < size; i++) { l[i] = left[start + i]; r[i] = right[start + i]; }
        var mid = new int[size];
        var side = new int[size];
        // The arithmetic shift floors the mean: l=3, r=-2 gives mid 0 and side 5. Side can reach
        // 32767-(-32768)=65535, which is why it is coded with 17 bits.
        for (var i = 0; i < size; i++) { mid[i] = (l[i] + r[i]) >> 1; side[i] = l[i] - r[i]; }
        var independent = new BitWriter();
        Subframe(independent, l, 16);
        Subframe(independent, r, 16);
        var midSide = new BitWriter();
        Subframe(midSide, mid, 16);
        Subframe(midSide, side, 17);
        // A tie keeps left/right.
        var useMidSide = midSide.BitCount < independent.BitCount;

        var frame = new BitWriter();
        frame.Write(0x3FFE, 14);
        frame.Write(0, 1);
        frame.Write(0, 1);                       // fixed block size
        // Code 12 stands for a 4096-sample block. Code 7 means a 16-bit size-minus-one follows the
        // frame number, so a 1808-sample block writes 1807.
        var sizeCode = size == BlockSize ? 12 : 7;
        frame.Write((ulong)sizeCode, 4);
        // A rate missing from this table gets code 0, which leaves the rate to STREAMINFO.
        var rateCode = rate switch { 44100 => 9, 48000 => 10, 96000 => 11, 22050 => 6, 32000 => 8, 88200 => 1, 176400 => 2, 192000 => 3, 8000 => 4, 16000 => 5, 24000 => 7, _ => 0 };
        frame.Write((ulong)rateCode, 4);
        // Channel assignment 1 is two independent channels and 10 is mid/side.
        frame.Write(useMidSide ? 10UL : 1UL, 4);
        frame.Write(4, 3);                       // 16 bits a sample
        frame.Write(0, 1);
        // The frame number is the block index.
        WriteUtf8Number(frame, index);
        if (sizeCode == 7) frame.Write((ulong)(size - 1), 16);
        // The header is 32 bits plus whole bytes at this point, so ToArray adds no padding before
        // the CRC-8.
        var header = frame.ToArray();
        frame.Write(Crc8(header), 8);
        frame.Append(useMidSide ? midSide : independent);
        // Subframes can end mid-byte; padding comes first, then the CRC-16 covers the header, the
        // CRC-8 and the subframes.
        frame.PadToByte();
        var bytes = frame.ToArray();
        var crc = Crc16(bytes);
        output.Write(bytes);
        output.WriteByte((byte)(crc >> 8));
        output.WriteByte((byte)crc);
    }

    /// <summary>One channel: constant when it is, else the fixed predictor (order 0..4) whose residual codes smallest.</summary>
    private static void Subframe(BitWriter bits, int[] x, int bps)
    {
        // A constant channel is written as subframe type 0, with no wasted bits, followed by one
        // sample at bps bits.
        if (x.All(v => v == x[0]))
        {
            bits.Write(0, 1);
            bits.Write(0, 6);
            bits.Write(0, 1);
            bits.WriteSigned(x[0], bps);
            return;
        }
        (int Order, long Bits, int[] Residual) best = (0, long.MaxValue, []);
        // Order stays below the sample count, so a 3-sample block tries orders 0 to 2 only.
        for (var order = 0; order <= Math.Min(4, x.Length - 1); order++)
        {
            var residual = Residual(x, order);
            var cost = RiceCost(residual, order, x.Length, out _);
            if (cost < best.Bits) best = (order, cost, residual);
        }
        bits.Write(0, 1);
        // A fixed-predictor subframe type is 001 followed by the order in three bits.
        bits.Write((ulong)(8 | best.Order), 6);
        bits.Write(0, 1);
        // The first order samples are warm-up values, written verbatim and not predicted.
        for (var i = 0; i < best.Order; i++) bits.WriteSigned(x[i], bps);
        // The plan from the search loop was discarded, so the cost is recomputed to get the chosen
        // order's partitions and parameters.
        RiceCost(best.Residual, best.Order, x.Length, out var plan);
        bits.Write(0, 2);                      // Rice, 4-bit parameters
        bits.Write((ulong)plan.PartitionOrder, 4);
        var partitions = 1 << plan.PartitionOrder;
        var per = x.Length >> plan.PartitionOrder;
        var at = 0;
        for (var p = 0; p < partitions; p++)
        {
            // The first partition has order fewer residuals, since warm-up samples are not coded.
            // With order 2 and two partitions of 4096, the counts are 2046 then 2048.
            var count = p == 0 ? per - best.Order : per;
            var k = plan.Parameters[p];
            bits.Write((ulong)k, 4);
            for (var i = 0; i < count; i++, at++)
            {
                var v = best.Residual[at];
                // Zigzag folding of signed residuals: 0→0, -1→1, 1→2, -2→3.
                var u = (ulong)(v >= 0 ? (long)v << 1 : ((-(long)v) << 1) - 1);
                // The quotient goes out as unary zeros ended by a 1, then the low k bits as the
                // remainder. RiceCost counts exactly these bits.
                bits.WriteUnary(u >> k);
                if (k > 0) bits.Write(u & ((1UL << k) - 1), k);
            }
        }
    }

    private static int[] Residual(int[] x, int order)
    {
        // For example, order 2 on 1, 4, 9, 16 gives residuals 2, 2.
        var r = new int[x.Length - order];
        for (var i = order; i < x.Length; i++)
            r[i - order] = order switch
            {
                0 => x[i],
                1 => x[i] - x[i - 1],
                2 => x[i] - 2 * x[i - 1] + x[i - 2],
                3 => x[i] - 3 * x[i - 1] + 3 * x[i - 2] - x[i - 3],
                _ => x[i] - 4 * x[i - 1] + 6 * x[i - 2] - 4 * x[i - 3] + x[i - 4],
            };
        return r;
    }

    private sealed record Plan(int PartitionOrder, int[] Parameters);

    /// <summary>The bits the residual takes at the best partition order (0..4) and per-partition Rice parameters.</summary>
    private static long RiceCost(int[] residual, int order, int blockSize, out Plan plan)
    {
        plan = new Plan(0, [0]);
        var best = long.MaxValue;
        for (var po = 0; po <= 4; po++)
        {
            // The search stops at the first partition order the block size does not divide, or
            // whose partitions do not exceed the predictor order. A 1810-sample block tries orders
            // 0 and 1 only.
            if (blockSize % (1 << po) != 0 || (blockSize >> po) <= order) break;
            var per = blockSize >> po;
            var parameters = new int[1 << po];
            // The 6 bits are the 2-bit coding method plus the 4-bit partition order, and each
            // partition adds 4 bits for its parameter.
            long total = 6;
            var at = 0;
            for (var p = 0; p < (1 << po); p++)
            {
                var count = p == 0 ? per - order : per;
                long sum = 0;
                for (var i = 0; i < count; i++) { var v = residual[at + i]; sum += v >= 0 ? (long)v << 1 : ((-(long)v) << 1) - 1; }
                var mean = count > 0 ? sum / (double)count : 0;
                // k is the floor of log2 of the mean folded value, kept at 14 or below: a mean of
                // 20 gives log2 ≈ 4.32, so k = 4. Means under 1 give k = 0.
                var k = mean < 1 ? 0 : Math.Min(14, (int)Math.Floor(Math.Log2(mean)));
                long bits = 4;
                for (var i = 0; i < count; i++)
                {
                    var v = residual[at + i];
                    var u = v >= 0 ? (long)v << 1 : ((-(long)v) << 1) - 1;
                    bits += (u >> k) + 1 + k;
                }
                parameters[p] = k;
                total += bits;
                at += count;
            }
            if (total < best) { best = total; plan = new Plan(po, parameters); }
        }
        return best;
    }

    private static void WriteUtf8Number(BitWriter bits, long value)
    {
        if (value < 0x80) { bits.Write((ulong)value, 8); return; }
        // The count of leading ones in the first byte gives the byte count. For 200 (0xC8) that is
        // 2 bytes: 0xC0|3 = 0xC3, then 0x80|8 = 0x88.
        var bytes = value < 0x800 ? 2 : value < 0x10000 ? 3 : value < 0x200000 ? 4 : value < 0x4000000 ? 5 : 6;
        var first = (0xFF00 >> bytes) & 0xFF;
        bits.Write((ulong)(first | (int)(value >> (6 * (bytes - 1)))), 8);
        for (var i = bytes - 2; i >= 0; i--) bits.Write((ulong)(0x80 | ((value >> (6 * i)) & 0x3F)), 8);
    }

    private static byte Crc8(byte[] data)
    {
        byte crc = 0;
        foreach (var b in data)
        {
            crc ^= b;
            // CRC-8 with polynomial 0x07 and a zero start, most significant bit first.
            for (var i = 0; i < 8; i++) crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1);
        }
        return crc;
    }

    private static ushort Crc16(byte[] data)
    {
        ushort crc = 0;
        foreach (var b in data)
        {
            crc ^= (ushort)(b << 8);
            // CRC-16 with polynomial 0x8005 and a zero start, most significant bit first.
            for (var i = 0; i < 8; i++) crc = (ushort)((crc & 0x8000) != 0 ? (crc << 1) ^ 0x8005 : crc << 1);
        }
        return crc;
    }

    /// <summary>Bits, most significant first.</summary>
    private sealed class BitWriter
    {
        private readonly List<byte> bytes = [];
        private ulong pending;
        private int pendingBits;

        public long BitCount => bytes.Count * 8L + pendingBits;

        public void Write(ulong value, int count)
        {
            for (var i = count - 1; i >= 0; i--)
            {
                // Bits go in from bit count-1 down to bit 0, and each eight are flushed as a byte.
                pending = (pending << 1) | ((value >> i) & 1);
                if (++pendingBits == 8) { bytes.Add((byte)pending); pending = 0; pendingBits = 0; }
            }
        }

        /// <summary>
        /// Two's complement masked to count bits, so -1 in 16 bits is written as 0xFFFF.
        /// </summary>
        public void WriteSigned(long value, int count) => Write((ulong)value & ((1UL << count) - 1), count);

        public void WriteUnary(ulong zeros)
        {
            // One Write per zero, so the time grows with the size of the quotient.
            for (ulong i = 0; i < zeros; i++) Write(0, 1);
            Write(1, 1);
        }

        public void Append(BitWriter other)
        {
            // Appending copies whole bytes and then the pending bits, so the result is bit-exact
            // even when this writer is not byte-aligned.
            foreach (var b in other.bytes) Write(b, 8);
            Write(other.pending, other.pendingBits);
        }

        public void PadToByte()
        {
            if (pendingBits > 0) Write(0, 8 - pendingBits);
        }

        public byte[] ToArray()
        {
            var copy = new List<byte>(bytes);
            // The partial last byte is padded with low zero bits in a copy, and the writer's own
            // state is left unchanged.
            if (pendingBits > 0) copy.Add((byte)(pending << (8 - pendingBits)));
            return copy.ToArray();
        }
    }
}

/// <summary>Ogg Vorbis export: ffmpeg's libvorbis encoder, title and artist in its Vorbis comment.</summary>
public static class OggEncoder
{
    public static byte[] EncodeStereo16(short[] left, short[] right, int sampleRate, string? title = null, string? artist = null,
        IProgress<float>? progress = null) =>
        FfmpegEncoder.EncodeStereo16(left, right, sampleRate, "ogg", "libvorbis", null, title, artist, progress);
}

/// <summary>MP3 export: ffmpeg's libmp3lame encoder at a constant bitrate, title and artist in an ID3v2.3 tag.</summary>
public static class Mp3Encoder
{
    /// <summary>The bitrates an MP3 export offers, in kbps.</summary>
    public static IReadOnlyList<int> Bitrates { get; } = [128, 192, 256, 320];

    /// <summary>
    /// The bitrate goes to ffmpeg unchecked against Bitrates, while OggEncoder passes null so
    /// ffmpeg picks its own.
    /// </summary>
    public static byte[] EncodeStereo16(short[] left, short[] right, int sampleRate, string? title = null, string? artist = null,
        int bitrateKbps = 192, IProgress<float>? progress = null) =>
        FfmpegEncoder.EncodeStereo16(left, right, sampleRate, "mp3", "libmp3lame", bitrateKbps, title, artist, progress);
}

/// <summary>
/// Encodes 16-bit stereo through the system's ffmpeg (FFMpegCore drives it): the frames go in as a WAV file, the
/// encoded file comes back, both in a scratch folder removed after. Without ffmpeg there is no encoder, and it says so.
/// </summary>
internal static class FfmpegEncoder
{
    public static byte[] EncodeStereo16(short[] left, short[] right, int sampleRate, string format, string codec, int? bitrateKbps,
        string? title, string? artist, IProgress<float>? progress)
    {
        // The length in seconds is the total duration the percentage progress is measured against.
        var seconds = Math.Min(left.Length, right.Length) / (double)Math.Max(1, sampleRate);
        // Each call gets its own new subfolder, so concurrent exports do not share files.
        var scratch = Directory.CreateTempSubdirectory("ralritor-encode-").FullName;
        try
        {
            var input = Path.Combine(scratch, "in.wav");
            var output = Path.Combine(scratch, "out." + format);
            File.WriteAllBytes(input, WavEncoder.EncodeStereo16(left, right, sampleRate));
            FFMpegCore.FFMpegArguments.FromFileInput(input)
                .OutputToFile(output, true, options =>
                {
                    options.WithCustomArgument("-c:a " + codec);
                    if (bitrateKbps is { } kbps) options.WithAudioBitrate(kbps);
                    // An ID3v2.3 tag is requested for MP3 output only.
                    if (format == "mp3") options.WithId3v2Version(3);
                    if (!string.IsNullOrWhiteSpace(title)) options.WithMetadata("title", title);
                    if (!string.IsNullOrWhiteSpace(artist)) options.WithMetadata("artist", artist);
                })
                .NotifyOnPercentageProgress(percent => progress?.Report((float)Math.Clamp(percent / 100, 0, 1)), TimeSpan.FromSeconds(seconds))
                .ProcessSynchronously();
            progress?.Report(1);
            return File.ReadAllBytes(output);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Only a failure to start the process becomes NotSupportedException, and other ffmpeg
            // errors pass through unchanged.
            throw new NotSupportedException($"This build encodes {format} through ffmpeg, which could not be started ({ex.Message}); export as FLAC or WAV.", ex);
        }
        finally
        {
            // The folder is deleted recursively on success and on failure, after the output has
            // already been read into memory.
            Directory.Delete(scratch, true);
        }
    }
}
