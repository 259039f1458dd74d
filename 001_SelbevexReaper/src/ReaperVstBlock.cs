using System.Text;

namespace Selbevex.Reaper;

/// <summary>
/// The plugin family a <see cref="ReaperVstBlock"/> was read from.
/// </summary>
public enum ReaperPluginFormat
{
    /// <summary>VST2 or VST3; the class id, when present, comes from the block's braced argument.</summary>
    Vst,

    /// <summary>CLAP; its whole STATE payload is kept as the block's state.</summary>
    Clap,

    /// <summary>REAPER's JSFX scripting host; the .jsfx path identifies it.</summary>
    Js
}

/// <summary>
/// A plugin's state block, lifted out of an .rpp: its names, VST3 class id and saved state.
/// </summary>
public sealed class ReaperVstBlock
{
    /// <summary>The plugin name as REAPER saved it, display prefix and vendor included.</summary>
    public string DisplayName { get; init; } = "";

    /// <summary>
    /// The plugin name without the display prefix, the channel-count label or the vendor
    /// suffix — "VSTi: Synth (Vendor)" shows as "Synth".
    /// </summary>
    public string ShortName { get; init; } = "";

    public string FileName { get; init; } = "";

    /// <summary>
    /// The VST3 class id in lowercase hex, converted from REAPER's saved form by
    /// <see cref="ClassIdFromReaperHex"/>. Empty when the block carries none.
    /// </summary>
    public string ClassIdHex { get; init; } = "";

    /// <summary>True when the display name carries an instrument prefix ("VST3i:", "VSTi:", "CLAPi:").</summary>
    public bool IsInstrument { get; init; }

    /// <summary>Which plugin family this block was read from.</summary>
    public ReaperPluginFormat Format { get; init; } = ReaperPluginFormat.Vst;

    /// <summary>Whether the tag is a plugin format this reader parses.</summary>
    public static bool IsPluginTag(string tag) =>
        tag is "VST" or "CLAP" or "JS";

    /// <summary>Whether the tag is a listed plugin format that is not given a structured reader.</summary>
    public static bool IsUnreadPluginTag(string tag) =>
        tag is "AU" or "LV2" or "DX" or "VIDEO_EFFECT" or "CONTAINER";

    /// <summary>Human name for such a node: <see cref="RppNode.Args"/>[0], else the tag itself.</summary>
    public static string UnreadPluginName(RppNode node) =>
        node.Args.Count > 0 && node.Args[0].Length > 0 ? node.Args[0] : node.Tag;

    /// <summary>
    /// Native component state: the envelope's payload, or for blocks without a class id the
    /// loosely found payload or the whole blob. Empty when absent.
    /// </summary>
    public byte[] State { get; init; } = [];

    /// <summary>
    /// The track's current preset, when REAPER says which one it is: the printable text heading
    /// the last body line's data. Empty when the block carries no readable text.
    /// </summary>
    public string ProgramName { get; init; } = "";

    /// <summary>
    /// The decoded body data, for diagnostics and format work.
    /// </summary>
    public byte[] Blob { get; init; } = [];

    // ---------------------------------------------------------------------
    // Parsing
    // ---------------------------------------------------------------------

    /// <summary>Reads a VST, CLAP or JS node; <see langword="null"/> for any other tag.</summary>
    public static ReaperVstBlock ReadPlugin(RppNode node)
    {
        // VST goes through ReadAny, so VST2 blocks without a class id are read too.
        ArgumentNullException.ThrowIfNull(node);
        return node.Tag switch
        {
            "VST" => ReadAny(node),
            "CLAP" => ReadClap(node),
            "JS" => ReadJs(node),
            _ => null
        };
    }

    public static ReaperVstBlock ReadClap(RppNode clap)
    {
        ArgumentNullException.ThrowIfNull(clap);
        // A CLAP node without a name argument gives null.
        if (clap.Args.Count < 1) return null;
        string name = clap.Args[0];
        // Keep the entire STATE payload as the plugin's state.
        var chunks = new List<byte>(4096);
        RppNode state = clap.Child("STATE");
        if (state != null)
        {
            try
            {
                // Only single-token lines are decoded; lines with more tokens are skipped.
                foreach (var raw in state.Lines)
                    if (raw.Count == 1) chunks.AddRange(Convert.FromBase64String(raw[0]));
            }
            catch (FormatException)
            {
                // One bad line empties the whole state instead of leaving a partial one.
                chunks.Clear();
            }
        }
        // ToArray is called twice, so State and Blob are separate arrays holding the same bytes.
        return new ReaperVstBlock
        {
            DisplayName = name,
            ShortName = ShortNameOf(name),
            FileName = clap.Args.Count > 1 ? clap.Args[1] : "",
            Format = ReaperPluginFormat.Clap,
            IsInstrument = name.StartsWith("CLAPi:", StringComparison.OrdinalIgnoreCase),
            State = chunks.ToArray(),
            Blob = chunks.ToArray(),
            ProgramName = clap.Args.Count > 2 ? clap.Args[2].Trim() : ""
        };
    }

    /// <summary>JSFX is identified by its .jsfx path rather than by a display name scheme.</summary>
    public static ReaperVstBlock ReadJs(RppNode js)
    {
        ArgumentNullException.ThrowIfNull(js);
        // An empty path gives null.
        if (js.Args.Count < 1 || js.Args[0].Length == 0) return null;
        string path = js.Args[0].Replace('\\', '/');
        int slash = path.LastIndexOf('/');
        // A path ending in a slash keeps the whole path as its short name: "fx/gain.jsfx" gives
        // "gain.jsfx", but "fx/" stays "fx/".
        string leaf = slash >= 0 && slash < path.Length - 1 ? path.Substring(slash + 1) : path;
        return new ReaperVstBlock
        {
            DisplayName = "JS: " + path,
            ShortName = leaf,
            FileName = path,
            Format = ReaperPluginFormat.Js
        };
    }

    /// <summary>
    /// Parses a VST block, or <see langword="null"/> when it carries no class id.
    /// </summary>
    public static ReaperVstBlock Read(RppNode vst) => Read(vst, requireClassId: true);

    /// <summary>
    /// Parses any VST block, VST2 included, whether or not it carries a class id.
    /// </summary>
    public static ReaperVstBlock ReadAny(RppNode vst) => Read(vst, requireClassId: false);

    private static ReaperVstBlock Read(RppNode vst, bool requireClassId)
    {
        ArgumentNullException.ThrowIfNull(vst);
        // Both the display name and the file name arguments are required.
        if (vst.Args.Count < 2) return null;
        string displayName = vst.Args[0];
        string fileName = vst.Args[1];

        // The class id is the first braced argument on the VST line.
        string classHex = "";
        // Every argument is scanned, the display name included, and the first one with a brace
        // pair decides.
        foreach (var arg in vst.Args)
        {
            int open = arg.IndexOf('{');
            if (open < 0) continue;
            int close = arg.IndexOf('}', open);
            if (close < 0) continue;
            // Braced text that is not 32 hex digits leaves the id empty. The loop still stops
            // without trying later arguments.
            classHex = ClassIdFromReaperHex(arg.Substring(open + 1, close - open - 1));
            break;
        }

        // This is checked before the body is decoded, so a rejected block costs no base64 work.
        if (classHex.Length == 0 && requireClassId) return null;

        byte[] blob = ReadBlob(vst);
        byte[] state = ExtractState(blob);
        // The fallbacks apply only without a class id. A block with a class id but no exact
        // envelope keeps an empty State.
        if (state.Length == 0 && classHex.Length == 0)
        {
            // No class id and no known envelope: try the looser layout.
            state = ExtractStateLoose(blob);
            if (state.Length == 0)
                state = blob; // otherwise the whole blob is the state.
        }

        return new ReaperVstBlock
        {
            DisplayName = displayName,
            ShortName = ShortNameOf(displayName),
            FileName = fileName,
            ClassIdHex = classHex,
            IsInstrument = displayName.StartsWith("VST3i:", StringComparison.OrdinalIgnoreCase)
                        || displayName.StartsWith("VSTi:", StringComparison.OrdinalIgnoreCase),
            State = state,
            Blob = blob,
            ProgramName = ReadProgramName(vst)
        };
    }

    /// <summary>
    /// The host preset text: the printable part of the last body line's data, after any leading
    /// zero bytes and up to its first control byte (where the binary that follows the label
    /// begins).
    /// </summary>
    internal static string ReadProgramName(RppNode vst)
    {
        // Stop at the first control byte: REAPER pads the label with zeros, and some preset
        // labels are UTF-8 rather than ASCII, so bytes above 127 are kept.
        if (vst.Lines.Count < 1 || vst.Lines[^1].Count != 1) return "";
        byte[] chunk;
        // The label line is decoded on its own, so a bad token there gives an empty name without
        // touching the state.
        try { chunk = Convert.FromBase64String(vst.Lines[^1][0]); }
        catch (FormatException) { return ""; }
        int start = 0;
        while (start < chunk.Length && chunk[start] == 0) start++;
        // A strict decoder rejects invalid UTF-8, which then falls back to Latin-1.
        int i = start;
        while (i < chunk.Length && chunk[i] >= 32) i++;
        // Nothing printable after the zeros, or a control byte first, gives an empty name.
        if (i <= start) return "";
        // throwOnInvalidBytes makes bad UTF-8 throw so the Latin-1 fallback runs. Latin-1 maps
        // every byte, so that fallback cannot fail.
        try { return new UTF8Encoding(false, true).GetString(chunk, start, i - start).Trim(); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(chunk, start, i - start).Trim(); }
    }



    /// <summary>
    /// A looser envelope search: a length word, a word of 1, then that many bytes, ending at
    /// most 8 bytes before the blob's end. Empty when no such layout is found, and the caller
    /// keeps the whole blob rather than a guessed slice of it.
    /// </summary>
    public static byte[] ExtractStateLoose(byte[] blob)
    {
        // Blobs under 16 bytes are not searched.
        if (blob == null || blob.Length < 16) return [];
        // Only 4-byte-aligned offsets are tried, and the first fitting one from the start wins.
        for (int offset = 0; offset + 8 < blob.Length; offset += 4)
        {
            // BitConverter reads in the machine's byte order.
            uint length = BitConverter.ToUInt32(blob, offset);
            if (BitConverter.ToUInt32(blob, offset + 4) != 1u || length == 0) continue;
            // This is computed as long, so a length word near 4 GB cannot wrap past the blob's
            // end.
            long end = offset + 8L + length;
            long remaining = blob.Length - end;
            // The payload must end within the blob and leave at most 8 trailing bytes.
            if (remaining < 0 || remaining > 8) continue;
            var state = new byte[length];
            // The cast is in range because the payload was checked to fit inside the blob.
            Array.Copy(blob, offset + 8, state, 0, (int)length);
            return state;
        }
        return [];
    }

    /// <summary>
    /// Concatenated base64-decoded content of the block's single-token body lines, all but the
    /// last. Empty when there are fewer than two lines or a line is not base64.
    /// </summary>
    private static byte[] ReadBlob(RppNode vst)
    {
        // The last line is the preset label; everything before it is state data.
        if (vst.Lines.Count < 2) return [];
        var all = new List<byte>(4096);
        try
        {
            // The last line is left out, and lines with more than one token are skipped.
            for (int i = 0; i < vst.Lines.Count - 1; i++)
                if (vst.Lines[i].Count == 1)
                    all.AddRange(Convert.FromBase64String(vst.Lines[i][0]));
        }
        catch (FormatException)
        {
            // A stray non-base64 token would garble the data; an empty blob skips this
            // instrument like any unreadable one.
            return [];
        }
        return all.ToArray();
    }

    /// <summary>
    /// The state inside REAPER's envelope: a length word, a word of 1, then that many bytes,
    /// ending exactly 8 bytes before the blob's end. Empty when no such layout is found.
    /// </summary>
    public static byte[] ExtractState(byte[] blob)
    {
        // Blobs under 24 bytes are not searched.
        if (blob == null || blob.Length < 24) return [];
        for (int offset = 0; offset + 8 < blob.Length; offset += 4)
        {
            uint length = BitConverter.ToUInt32(blob, offset);
            // The payload must fit exactly. A 100-byte blob with length 76 at offset 8 matches,
            // since 8 + 8 + 76 = 92 = 100 − 8.
            bool known = BitConverter.ToUInt32(blob, offset + 4) == 1 && length > 0
                      && offset + 8L + length == blob.Length - 8;
            if (!known) continue;
            var state = new byte[length];
            Array.Copy(blob, offset + 8, state, 0, (int)length);
            return state;
        }
        return [];
    }

    /// <summary>
    /// Converts REAPER's printed 32-hex class id into the VST3 class id in lowercase hex: the
    /// first three groups (4, 2 and 2 bytes) are byte-reversed, the last eight bytes kept.
    /// Empty when the text is not 32 hex digits.
    /// </summary>
    public static string ClassIdFromReaperHex(string hex)
    {
        if (hex == null || hex.Length != 32) return "";
        byte[] id;
        // FromHexString accepts either letter case.
        try { id = Convert.FromHexString(hex); }
        catch (FormatException) { return ""; }
        // "00112233445566778899AABBCCDDEEFF" becomes "33221100554477668899aabbccddeeff".
        Array.Reverse(id, 0, 4);
        Array.Reverse(id, 4, 2);
        Array.Reverse(id, 6, 2);
        return Convert.ToHexString(id).ToLowerInvariant();
    }

    /// <summary>
    /// "VST3i: Ableton Operator (Ableton)" → "Ableton Operator"; the prefix up to the first
    /// colon, a "(x)->(y)" channel-count label and the trailing parenthesized vendor go.
    /// </summary>
    private static string ShortNameOf(string display)
    {
        // Everything through the first colon is removed, while a name without a colon is kept
        // whole.
        int colon = display.IndexOf(':');
        string name = (colon >= 0 ? display[(colon + 1)..] : display).Trim();
        // A channel-count label "(6)->(6)" is cut from its opening paren first; then any
        // trailing parenthesized label.
        int arrow = name.LastIndexOf("->", StringComparison.Ordinal);
        // "Synth (Vendor) (6)->(6)" loses "(6)->(6)" here and "(Vendor)" below, leaving "Synth".
        int trailing = arrow > 0 ? name.LastIndexOf('(', arrow) : -1;
        if (trailing > 0 && name.EndsWith(')')) name = name[..trailing].Trim();

        int paren = name.LastIndexOf('(');
        // Only the last parenthesized group is removed, and not when the name starts with "(".
        // "Synth (x64) (Vendor)" gives "Synth (x64)".
        if (paren > 0) name = name[..paren].Trim();
        // If trimming leaves nothing, the full display name is used.
        return name.Length > 0 ? name : display;
    }

    public override string ToString() =>
        $"{ShortName} [{FileName}] {ClassIdHex} state={State.Length}B{(IsInstrument ? " (instrument)" : "")}";
}
