using System.Text.Json;
using System.Text.RegularExpressions;
using Selbevex.Core;

namespace Selbevex.Reaper;

/// <summary>
/// The patch a VST is set to, as the plugin recorded it, read from the state REAPER holds for it rather than
/// retyped from the editor's display.
///
/// A plugin saves its own patch name only in the data it serialises, which is exactly what
/// <see cref="ReaperVstBlock"/> already carries, so reading it here goes no further than what the project file
/// itself holds.
/// </summary>
public sealed class ReaperPluginPatch
{
    /// <summary>The VST's name as REAPER printed it, which is what <see cref="ReaperVstBlock"/> already carries.</summary>
    public string Plugin { get; init; } = "";

    /// <summary>The vendor, from the editor's heading, or empty.</summary>
    public string Vendor { get; init; } = "";

    /// <summary>The patch's name, empty when the plugin kept none or only a placeholder.</summary>
    public string PresetName { get; init; } = "";

    /// <summary>The folder the patch sits in, empty when it is at the root or unsaved.</summary>
    public string PresetFolder { get; init; } = "";

    /// <summary>The patch's own tags, for the plugins that keep them (Phase Plant does).</summary>
    public IReadOnlyList<string> Tags { get; init; } = [];

    /// <summary>The patch's author, for the plugins that keep one (Phase Plant does).</summary>
    public string Author { get; init; } = "";

    /// <summary>
    /// A name counts as a placeholder when it is only a stock word (program, preset, init and the
    /// like), optionally followed by "preset" or "patch" and digits, dots or dashes, or when it is
    /// nothing but digits, spaces, dots and dashes. "Program 12", "Init Patch" and "003" all come
    /// out empty; "Init Bass" stays, because text follows.
    /// </summary>
    private static readonly Regex Placeholder = new(
        @"^(?:(?:program|prog|preset|patch|default|untitled|init|initial|new preset|user|basic shapes)\s*(?:preset|patch)?\s*[\d.-]*|[\d\s.-]*)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The captured group leaves out the '#': "#dark-pad" gives "dark-pad".
    /// </summary>
    private static readonly Regex Hashtag = new(@"#([\p{L}\p{N}_-]+)", RegexOptions.CultureInvariant);

    public static ReaperPluginPatch Read(ReaperVstBlock block)
    {
        ArgumentNullException.ThrowIfNull(block);
        // The program name REAPER recorded wins; Phase Plant's own name only fills in where this
        // comes out empty.
        string name = Meaningful(block.ProgramName);
        string folder = "";
        string author = "";
        var tags = new List<string>();

        // Phase Plant keeps its patch's name, folder, author and tags in its own state.
        if (block.ShortName.Contains("Phase Plant", StringComparison.OrdinalIgnoreCase))
            ReadPhasePlant(block.State.Length > 0 ? block.State : block.Blob, ref name, ref folder, ref author, tags);

        return new ReaperPluginPatch
        {
            Plugin = CleanName(block.ShortName),
            Vendor = VendorOf(block.DisplayName),
            PresetName = name,
            PresetFolder = folder,
            Tags = tags,
            Author = author
        };
    }

    /// <summary>The plugin's name without its parenthesised vendor ("Synth One (mda Audio)" carries one).</summary>
    public static string CleanName(string shortName)
    {
        // Searching for " (" with its space keeps "Synth(1)" whole. `open > 0` keeps a name that
        // starts with " (" whole as well.
        int open = shortName.IndexOf(" (", StringComparison.Ordinal);
        return open > 0 ? shortName[..open].Trim() : shortName.Trim();
    }

    /// <summary>A name only when it is one someone chose: REAPER writes the program number here where a plugin gave it none, and templates are not patches.</summary>
    public static string Meaningful(string? name)
    {
        string s = (name ?? "").Trim();
        // Trimming first makes whitespace-only and padded placeholder names come out empty as
        // well.
        return s.Length == 0 || Placeholder.IsMatch(s) ? "" : s;
    }

    /// <summary>The text in the first parentheses of the editor's heading, as in "Plugin (Vendor)".</summary>
    internal static string VendorOf(string display)
    {
        int open = display.IndexOf('(');
        if (open < 0)
            return "";
        // The search starts after the '(', so close is either past it or -1, and -1 gives empty.
        int close = display.IndexOf(')', open + 1);
        return close > open ? display[(open + 1)..close].Trim() : "";
    }

    /// <summary>
    /// Phase Plant's own document, which it writes when asked to export a preset.
    /// </summary>
    /// <remarks>
    /// Where the state holds the document its keys are read: <c>preset.name</c>, <c>preset.path</c>,
    /// <c>meta.author</c> and the <c>#tags</c> its description keeps. Otherwise the binary state is searched.
    /// </remarks>
    internal static void ReadPhasePlant(byte[] state, ref string name, ref string folder, ref string author, List<string> tags)
    {
        if (KiloheartsSnapin.StateJson(state) is not { } document)
        {
            ReadPhasePlantBinary(state, ref name, ref folder, ref author, tags);
            return;
        }

        if (document.TryGetProperty("preset", out var preset) && preset.ValueKind == JsonValueKind.Object)
        {
            if (name.Length == 0 && preset.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                name = Meaningful(n.GetString());
            // Unlike the name, the document's path always replaces the folder.
            if (preset.TryGetProperty("path", out var p) && p.ValueKind == JsonValueKind.String)
                folder = FolderOf(p.GetString() ?? "");
        }
        if (document.TryGetProperty("meta", out var meta) && meta.ValueKind == JsonValueKind.Object)
            ReadMeta(meta, ref author, tags);
    }

    /// <summary>
    /// Where Phase Plant keeps what it says about a saved preset, from the plugin's own binary chunk.
    /// </summary>
    /// <remarks>
    /// The state holds a JSON object with the preset's <c>description</c> or <c>author</c>. After it come a
    /// length-prefixed name, a count of folder levels and that many length-prefixed folder names.
    /// </remarks>
    internal static void ReadPhasePlantBinary(byte[] state, ref string name, ref string folder, ref string author, List<string> tags)
    {
        if (state is null || state.Length < 16)
            return;
        int at = 0;
        while (at < state.Length)
        {
            // Every '{' is tried as the start of the object. `at` moves one past it before
            // parsing, so a failed attempt never retries the same byte.
            int start = Array.IndexOf(state, (byte)'{', at);
            if (start < 0)
                return;
            at = start + 1;
            int end;
            try
            {
                var reader = new Utf8JsonReader(state.AsSpan(start), default);
                if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
                    continue;
                // Skip reads to the object's closing brace, so BytesConsumed is the object's own
                // length; the binary data after it is not read as JSON.
                reader.Skip();
                end = start + (int)reader.BytesConsumed;
            }
            catch (JsonException)
            {
                // Not JSON here; keep looking further along. In state bytes this is the common case.
                continue;
            }

            using var document = JsonDocument.Parse(new ReadOnlyMemory<byte>(state, start, end - start));
            var root = document.RootElement;
            // Only an object carrying description or author is taken as the preset's metadata. Any
            // other embedded object is passed over and the search goes on.
            if (root.ValueKind != JsonValueKind.Object
                || (!root.TryGetProperty("description", out _) && !root.TryGetProperty("author", out _)))
                continue;
            ReadMeta(root, ref author, tags);
            int cursor = end;
            // One newline byte may sit between the object and the name.
            if (cursor < state.Length && state[cursor] == 0x0a)
                cursor++;
            string? backupName = ReadLengthPrefixed(state, ref cursor);
            // With no readable name after the object the search stops, but the author and tags
            // already read stay.
            if (backupName is null)
                break;
            if (name.Length == 0)
                name = Meaningful(backupName);
            if (cursor + 4 > state.Length)
                break;
            int depth = BitConverter.ToInt32(state, cursor);
            cursor += 4;
            // A count outside 1 to 16 is taken as bytes that are no folder list, so the folder is
            // left as it was.
            if (depth is < 1 or > 16)
                break;
            var nodes = new List<string>();
            for (int i = 0; i < depth; i++)
            {
                string? node = ReadLengthPrefixed(state, ref cursor);
                // A folder name that fails to read leaves the folder unset; the name, author and
                // tags already set stay.
                if (node is null)
                    return;
                nodes.Add(node);
            }
            // The nodes are folders only; FolderOf takes its last part as a file name, so one stands in for it.
            folder = FolderOf(string.Join("/", nodes) + "/_");
            break;
        }
    }

    /// <summary>
    /// One length-prefixed string the way Phase Plant wrote it (a little-endian length, then the characters) or
    /// otherwise <c>null</c> without moving.
    /// </summary>
    /// <remarks>
    /// Strict on both sides: a length over 1024 or bytes that are not valid UTF-8 mean the bytes here are not
    /// where such a string was written.
    /// </remarks>
    private static string? ReadLengthPrefixed(byte[] state, ref int cursor)
    {
        if (cursor + 4 > state.Length)
            return null;
        int length = BitConverter.ToInt32(state, cursor);
        // The length is checked before any decoding. The cursor moves only on success, so a failed
        // read leaves the caller's position untouched.
        if (length < 0 || length > 1024 || cursor + 4 + length > state.Length)
            return null;
        try
        {
            // throwOnInvalidBytes makes stray bytes throw instead of decoding as U+FFFD, which is
            // how non-strings are rejected.
            string text = new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true).GetString(state, cursor + 4, length);
            cursor += 4 + length;
            return text;
        }
        catch (System.Text.DecoderFallbackException)
        {
            return null;
        }
    }

    private static void ReadMeta(JsonElement meta, ref string author, List<string> tags)
    {
        // Each call replaces the author, so the last metadata read wins.
        if (meta.TryGetProperty("author", out var a) && a.ValueKind == JsonValueKind.String)
            author = a.GetString() ?? "";
        if (meta.TryGetProperty("description", out var d) && d.ValueKind == JsonValueKind.String)
            foreach (Match match in Hashtag.Matches(d.GetString() ?? ""))
            {
                // Tags are lowercased and kept once each, in first-seen order, also against tags
                // already in the list: "#Bass #bass #Pad" gives ["bass", "pad"].
                string tag = match.Groups[1].Value.ToLowerInvariant();
                if (!tags.Contains(tag))
                    tags.Add(tag);
            }
    }

    /// <summary>
    /// The folder a patch sits in, or empty when it sits at the root or directly in a <c>.bank</c>.
    /// </summary>
    public static string FolderOf(string path)
    {
        // Backslashes are normalised and empty segments dropped, so "Bass\Sub\Deep.phaseplant"
        // gives "Sub", a bare file name gives empty, and "Factory.bank/Lead.phaseplant" gives
        // empty.
        string[] parts = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
            return "";
        string last = parts[^2];
        return last.EndsWith(".bank", StringComparison.OrdinalIgnoreCase) ? "" : last;
    }
}
