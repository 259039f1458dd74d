using System.Globalization;
using System.Text;

namespace Selbevex.Reaper;

/// <summary>
/// One node of a REAPER .rpp file's tree.
///
/// REAPER's format is a tree of tagged nodes whose lines are arg lists:
///
/// <c>
///   &lt;TRACK {GUID} "name" attrs...
///     NAME "name"
///     TRACK 0.1 0.7 ...
///     &lt;VST ...
///       base64 line
///       base64 line
///     &gt;
///   &gt;
/// </c>
///
/// A block's Lines keep every datum as tokens, in file order, for <see cref="ReaperVstBlock"/>
/// to decode.
/// </summary>
public sealed class RppNode
{
    /// <summary>Opening tag without the brackets, e.g. "TRACK", "VST".</summary>
    public string Tag { get; init; } = "";

    /// <summary>Arguments following the tag on the opening line.</summary>
    public List<string> Args { get; } = [];

    /// <summary>Every non-tag line in this node's body, in file order, as token lists.</summary>
    public List<List<string>> Lines { get; } = [];

    /// <summary>Child nodes, in file order.</summary>
    public List<RppNode> Children { get; } = [];

    /// <summary>
    /// The 1-based line of the source text that opened this node; 0 for the root.
    /// </summary>
    public int SourceLine { get; init; }

    /// <summary>
    /// How many of the parent's <see cref="Lines"/> were written before this node opened.
    /// </summary>
    public int LinesBefore { get; init; }

    // ---------------------------------------------------------------------
    // Parsing
    // ---------------------------------------------------------------------

    /// <summary>Parses text into a node tree rooted at a synthetic node with an empty tag.</summary>
    public static RppNode Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var root = new RppNode { Tag = "", SourceLine = 0 };
        var stack = new Stack<RppNode>();
        stack.Push(root);
        // Splitting on '\n' and trimming '\r' handles both LF and CRLF files.
        var sourceLines = text.Split('\n');
        for (int index = 0; index < sourceLines.Length; index++)
        {
            // Indentation is trimmed, so nesting comes only from the '<' and '>' lines.
            string line = sourceLines[index].Trim('\r', ' ', '\t');
            if (line.Length == 0) continue;

            if (line[0] == '<')
            {
                var args = Tokenize(line[1..]);
                var node = new RppNode
                {
                    Tag = args.Count > 0 ? args[0] : "",
                    SourceLine = index + 1,
                    LinesBefore = stack.Peek().Lines.Count
                };
                for (int i = 1; i < args.Count; i++) node.Args.Add(args[i]);
                stack.Peek().Children.Add(node);
                stack.Push(node);
            }
            else if (line[0] == '>')
            {
                // A stray '>' at the top level is ignored, so the root is never popped. Nodes left
                // open at the end keep what they read.
                if (stack.Count > 1) stack.Pop();
            }
            else
            {
                var tokens = Tokenize(line);
                // Lines that yield no tokens are not stored.
                if (tokens.Count > 0) stack.Peek().Lines.Add(tokens);
            }
        }
        return root;
    }

    public static RppNode ParseFile(string path) => Parse(File.ReadAllText(path));

    // ---------------------------------------------------------------------
    // Tokenisation (REAPER's quoting rules)
    // ---------------------------------------------------------------------

    /// <summary>
    /// Splits a line into arguments at spaces and tabs. An argument may be quoted with " ' or `:
    /// a quote opens only at an argument's start and closes at the same character, so the
    /// other quote characters may appear inside it.
    /// </summary>
    public static List<string> Tokenize(string line)
    {
        var args = new List<string>();
        var current = new System.Text.StringBuilder();
        char quote = '\0';
        foreach (char c in line)
        {
            if (quote != 0)
            {
                // The closing quote ends the argument even when it is empty, so "" yields an empty
                // token. Text right after it starts a new argument.
                if (c == quote) { args.Add(current.ToString()); current.Clear(); quote = '\0'; }
                else current.Append(c);
            }
            else if (current.Length == 0 && c is '"' or '\'' or '`')
            {
                // A quote opens only at an argument's start; a quote mid-word is kept as text.
                quote = c;
            }
            else if (c is ' ' or '\t')
            {
                if (current.Length > 0) { args.Add(current.ToString()); current.Clear(); }
            }
            else current.Append(c);
        }
        // An unterminated quote keeps what it collected, but an empty one adds nothing.
        if (current.Length > 0) args.Add(current.ToString());
        return args;
    }

    // ---------------------------------------------------------------------
    // Access
    // ---------------------------------------------------------------------

    /// <summary>First body line whose first token is <paramref name="key"/>, or <see langword="null"/>.</summary>
    public List<string> Line(string key)
    {
        foreach (var l in Lines)
            if (l.Count > 0 && string.Equals(l[0], key, StringComparison.Ordinal)) return l;
        return null;
    }

    /// <summary>All body lines whose first token is <paramref name="key"/>.</summary>
    public IEnumerable<List<string>> AllLines(string key)
    {
        foreach (var l in Lines)
            if (l.Count > 0 && string.Equals(l[0], key, StringComparison.Ordinal)) yield return l;
    }

    public bool Has(string key) => Line(key) != null;

    /// <summary>Token <paramref name="index"/> of the key's line (0 = key), or <see langword="null"/>.</summary>
    public string Str(string key, int index = 1)
    {
        var l = Line(key);
        // Null when the key's line is missing or too short.
        return l != null && l.Count > index ? l[index] : null;
    }

    /// <summary>Token <paramref name="index"/> of the key's line as an invariant double.</summary>
    public double Num(string key, int index = 1, double fallback = 0)
        => ParseDouble(Str(key, index), fallback);

    /// <summary>Token <paramref name="index"/> of the key's line rounded to an int.</summary>
    public int Int(string key, int index = 1, int fallback = 0)
        => (int)Math.Round(ParseDouble(Str(key, index), fallback));

    /// <summary>First child node with the given tag, or <see langword="null"/>.</summary>
    public RppNode Child(string tag)
    {
        foreach (var c in Children)
            if (string.Equals(c.Tag, tag, StringComparison.Ordinal)) return c;
        return null;
    }

    /// <summary>All child nodes with the given tag.</summary>
    public IEnumerable<RppNode> AllChildren(string tag)
    {
        foreach (var c in Children)
            if (string.Equals(c.Tag, tag, StringComparison.Ordinal)) yield return c;
    }

    public static double ParseDouble(string s, double fallback = 0)
        => s != null && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : fallback;

    public override string ToString() => $"<{Tag} {string.Join(' ', Args)}  ({Children.Count} children, {Lines.Count} lines, line {SourceLine})";
}
