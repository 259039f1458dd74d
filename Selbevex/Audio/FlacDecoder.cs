/*
 * Turns a FLAC byte array into one float array per channel. Decode reads the metadata blocks for
 * STREAMINFO's rate, channel count and bit depth, then reads frames until the data is nearly used
 * up. Each Frame parses its header, decodes one Subframe per channel, and undoes the stereo
 * decorrelation; the subframes rebuild samples from predictors plus the Rice-coded differences
 * that Residual reads. All of these read from one shared Bits cursor, so they must be called in
 * stream order. Integer samples are divided by 2^(depth−1), so at 16 bits 32767 becomes about
 * 0.99997.
 */
namespace Selbevex.Audio;

/// <summary>A decoded FLAC stream: each channel's samples, -1..1.</summary>
public sealed class FlacAudio
{
    public required int SampleRate { get; init; }
    public required int BitsPerSample { get; init; }
    public required float[][] Samples { get; init; }
    public int Channels => Samples.Length;
}

/// <summary>
/// Reads FLAC: its STREAMINFO, then every frame's constant, verbatim, fixed and LPC subframes with their Rice
/// residuals and stereo decorrelation. Checksums are not verified.
/// </summary>
public static class FlacDecoder
{
    /// <summary>The stream's samples; throws <see cref="InvalidDataException"/> when the bytes are not FLAC.</summary>
    public static FlacAudio Decode(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // 42 bytes is the 4-byte marker, one 4-byte block header and the 34-byte STREAMINFO body,
        // the least a stream can hold.
        if (data.Length < 42 || data[0] != 'f' || data[1] != 'L' || data[2] != 'a' || data[3] != 'C')
            throw new InvalidDataException("not a FLAC stream");
        var bits = new Bits(data, 4);
        int rate = 0, channels = 0, depth = 0;
        long total = 0;
        bool last;
        do
        {
            // Each metadata block starts with a last-block flag, a 7-bit type and a 24-bit body
            // length in bytes; the loop ends after the block flagged last.
            last = bits.Read(1) == 1;
            var type = (int)bits.Read(7);
            var length = (int)bits.Read(24);
            var start = bits.BytePosition;
            if (type == 0)
            {
                // STREAMINFO (type 0) starts with the minimum and maximum block and frame sizes,
                // which are skipped; the channel count and depth are stored minus one.
                bits.Read(16); bits.Read(16); bits.Read(24); bits.Read(24);
                rate = (int)bits.Read(20);
                channels = (int)bits.Read(3) + 1;
                depth = (int)bits.Read(5) + 1;
                total = (long)bits.Read(36);
            }
            // Seeking past the body skips every other block type whole, and the rest of STREAMINFO
            // after the sample count.
            bits.Seek(start + length);
        } while (!last);
        if (rate == 0 || channels == 0) throw new InvalidDataException("FLAC stream without STREAMINFO");

        var output = new List<float>[channels];
        // When the total is unknown (0) or too large for a list, 4096 is used as the starting
        // capacity.
        for (var c = 0; c < channels; c++) output[c] = new List<float>(total > 0 && total < int.MaxValue ? (int)total : 4096);
        // At depth 16 the scale is 1/32768.
        var scale = 1f / (1L << (depth - 1));
        while (bits.BytePosition + 2 < data.Length)
        {
            // Peek leaves the cursor in place, so Frame reads the sync bits itself.
            if (bits.Peek(14) != 0x3FFE) throw new InvalidDataException("FLAC frame sync lost");
            long[][] block;
            // Index, argument and overflow errors from a malformed frame are rethrown as
            // InvalidDataException, the one error Decode documents.
            try { block = Frame(bits, channels, depth); }
            catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or OverflowException)
            {
                throw new InvalidDataException("a damaged FLAC frame", ex);
            }
            for (var c = 0; c < channels; c++)
                foreach (var s in block[c]) output[c].Add(s * scale);
        }
        return new FlacAudio { SampleRate = rate, BitsPerSample = depth, Samples = output.Select(o => o.ToArray()).ToArray() };
    }

    private static long[][] Frame(Bits bits, int streamChannels, int depth)
    {
        // The sync code, a reserved bit and the blocking-strategy bit are skipped.
        bits.Read(14); bits.Read(1); bits.Read(1);
        var sizeCode = (int)bits.Read(4);
        var rateCode = (int)bits.Read(4);
        var assignment = (int)bits.Read(4);
        var depthCode = (int)bits.Read(3);
        bits.Read(1);
        // The frame or sample number, UTF-8 coded.
        var first = (int)bits.Read(8);
        // The first byte's leading ones tell how many continuation bytes follow, e.g. 0xE5 gives
        // 2; the number itself is not used.
        var more = first < 0x80 ? 0 : first >= 0xFE ? 6 : first >= 0xFC ? 5 : first >= 0xF8 ? 4 : first >= 0xF0 ? 3 : first >= 0xE0 ? 2 : 1;
        for (var i = 0; i < more; i++) bits.Read(8);
        // Code 3 gives 576·2 = 1152 and code 12 gives 256·16 = 4096; codes 6 and 7 read the size
        // minus one from the bytes after the frame number; code 0 is reserved.
        var size = sizeCode switch
        {
            1 => 192,
            >= 2 and <= 5 => 576 << (sizeCode - 2),
            6 => (int)bits.Read(8) + 1,
            7 => (int)bits.Read(16) + 1,
            >= 8 => 256 << (sizeCode - 8),
            _ => throw new InvalidDataException("reserved FLAC block size"),
        };
        // These rate codes carry the rate in extra header bytes, which are skipped because
        // STREAMINFO's rate is used.
        if (rateCode == 12) bits.Read(8);
        else if (rateCode is 13 or 14) bits.Read(16);
        // Code 0 and the reserved code 3 both take STREAMINFO's depth.
        var frameDepth = depthCode switch { 1 => 8, 2 => 12, 4 => 16, 5 => 20, 6 => 24, 7 => 32, _ => depth };
        bits.Read(8); // CRC-8

        // Assignments 0..7 are that many plus one independent channels; 8, 9 and 10 are
        // two-channel left/side, side/right and mid/side.
        var channels = assignment < 8 ? assignment + 1 : 2;
        if (channels != streamChannels) throw new InvalidDataException("FLAC frame channel count differs from the stream's");
        var samples = new long[channels][];
        for (var c = 0; c < channels; c++)
        {
            // A side channel is a difference of two samples and needs one more bit than the
            // others.
            var side = (assignment == 8 && c == 1) || (assignment == 9 && c == 0) || (assignment == 10 && c == 1);
            samples[c] = Subframe(bits, size, frameDepth + (side ? 1 : 0));
        }
        switch (assignment)
        {
            // Left/side: right = left − side.
            case 8: for (var i = 0; i < size; i++) samples[1][i] = samples[0][i] - samples[1][i]; break;
            // Side/right: left = side + right.
            case 9: for (var i = 0; i < size; i++) samples[0][i] += samples[1][i]; break;
            case 10:
                for (var i = 0; i < size; i++)
                {
                    // Mid was stored halved, and its lost low bit equals side's low bit. E.g. mid
                    // 5, side 3: mid becomes 11, left (11+3)>>1 = 7, right (11−3)>>1 = 4.
                    var mid = (samples[0][i] << 1) | (samples[1][i] & 1);
                    var s = samples[1][i];
                    samples[0][i] = (mid + s) >> 1;
                    samples[1][i] = (mid - s) >> 1;
                }
                break;
        }
        // The frame's CRC-16 starts on a byte boundary.
        bits.AlignToByte();
        bits.Read(16); // CRC-16
        return samples;
    }

    private static long[] Subframe(Bits bits, int size, int depth)
    {
        bits.Read(1);
        var type = (int)bits.Read(6);
        var wasted = 0;
        // Wasted bits are coded in unary after the flag, e.g. flag then bits 0,0,1 give 3. The
        // samples are read that many bits narrower and shifted back left at the end.
        if (bits.Read(1) == 1)
        {
            wasted = 1;
            while (bits.Read(1) == 0) wasted++;
            depth -= wasted;
        }
        var s = new long[size];
        if (type == 0)
        {
            var v = bits.ReadSigned(depth);
            Array.Fill(s, v);
        }
        else if (type == 1)
        {
            for (var i = 0; i < size; i++) s[i] = bits.ReadSigned(depth);
        }
        else if (type is >= 8 and <= 12)
        {
            // Fixed predictors have order 0..4; order 0 (type 8) adds nothing, so the residual is
            // the sample. E.g. order 2: s[i] = residual + 2·s[i−1] − s[i−2].
            var order = type & 7;
            for (var i = 0; i < order; i++) s[i] = bits.ReadSigned(depth);
            Residual(bits, size, order, s);
            for (var i = order; i < size; i++)
                s[i] += order switch
                {
                    1 => s[i - 1],
                    2 => 2 * s[i - 1] - s[i - 2],
                    3 => 3 * s[i - 1] - 3 * s[i - 2] + s[i - 3],
                    4 => 4 * s[i - 1] - 6 * s[i - 2] + 4 * s[i - 3] - s[i - 4],
                    _ => 0,
                };
        }
        else if (type >= 32)
        {
            var order = (type & 31) + 1;
            for (var i = 0; i < order; i++) s[i] = bits.ReadSigned(depth);
            // The all-ones 4-bit code would mean precision 16 and is rejected.
            var precision = (int)bits.Read(4) + 1;
            if (precision == 16) throw new InvalidDataException("invalid FLAC LPC precision");
            // The shift is signed; a negative shift scales the prediction left instead of right.
            var shift = (int)bits.ReadSigned(5);
            var coefficients = new long[order];
            for (var i = 0; i < order; i++) coefficients[i] = bits.ReadSigned(precision);
            Residual(bits, size, order, s);
            for (var i = order; i < size; i++)
            {
                long sum = 0;
                // Coefficient j weighs the sample j+1 places back, so coefficient 0 weighs the
                // newest.
                for (var j = 0; j < order; j++) sum += coefficients[j] * s[i - j - 1];
                s[i] += shift >= 0 ? sum >> shift : sum << -shift;
            }
        }
        else throw new InvalidDataException("reserved FLAC subframe type");
        if (wasted > 0)
            for (var i = 0; i < size; i++) s[i] <<= wasted;
        return s;
    }

    private static void Residual(Bits bits, int size, int order, long[] into)
    {
        // Method 0 uses 4-bit Rice parameters with escape 15; method 1 uses 5-bit parameters with
        // escape 31.
        var method = (int)bits.Read(2);
        if (method > 1) throw new InvalidDataException("reserved FLAC residual coding");
        var parameterBits = method == 0 ? 4 : 5;
        var escape = method == 0 ? 15 : 31;
        var partitionOrder = (int)bits.Read(4);
        var partitions = 1 << partitionOrder;
        var at = order;
        for (var p = 0; p < partitions; p++)
        {
            // Each partition holds size >> partitionOrder residuals, the first fewer by the
            // warm-up count. E.g. size 4096, partition order 2, predictor order 2: 1022, then 1024
            // three times. Writing starts at index order, after the warm-up samples.
            var count = (size >> partitionOrder) - (p == 0 ? order : 0);
            var parameter = (int)bits.Read(parameterBits);
            if (parameter == escape)
            {
                // An escaped partition stores raw signed values of this width; width 0 means every
                // residual is zero.
                var raw = (int)bits.Read(5);
                for (var i = 0; i < count; i++) into[at++] = raw == 0 ? 0 : bits.ReadSigned(raw);
                continue;
            }
            for (var i = 0; i < count; i++)
            {
                long q = 0;
                while (bits.Read(1) == 0) q++;
                var u = (q << parameter) | (long)bits.Read(parameter);
                // Zigzag decoding: even u gives u/2 and odd u gives −(u+1)/2, so 4 gives 2 and 5
                // gives −3.
                into[at++] = (u >> 1) ^ -(u & 1);
            }
        }
    }

    /// <summary>Bits of a byte array, most significant first.</summary>
    private sealed class Bits(byte[] data, int start)
    {
        /// <summary>
        /// A bit index into data, not a byte index.
        /// </summary>
        private long position = start * 8L;

        /// <summary>
        /// Rounds up, so a partly read byte counts as consumed.
        /// </summary>
        public int BytePosition => (int)((position + 7) / 8);

        public void Seek(int bytePosition) => position = bytePosition * 8L;

        public void AlignToByte() => position = (position + 7) / 8 * 8;

        public ulong Read(int count)
        {
            if (count == 0) return 0;
            if (position + count > data.Length * 8L) throw new InvalidDataException("FLAC stream ends early");
            ulong value = 0;
            for (var i = 0; i < count; i++, position++)
                value = (value << 1) | (uint)((data[position >> 3] >> (7 - (int)(position & 7))) & 1);
            return value;
        }

        public ulong Peek(int count)
        {
            var saved = position;
            var value = Read(count);
            position = saved;
            return value;
        }

        public long ReadSigned(int count)
        {
            var value = (long)Read(count);
            // Two's-complement sign extension: with count 4, 1101 (13) becomes 13 − 16 = −3.
            return count > 0 && (value & (1L << (count - 1))) != 0 ? value - (1L << count) : value;
        }
    }
}
