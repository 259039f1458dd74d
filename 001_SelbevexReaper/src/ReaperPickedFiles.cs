using System.Linq;

namespace Selbevex.Reaper;

/// <summary>
/// What an import was handed alongside one REAPER project, and which of those things each path in the project
/// means.
/// </summary>
/// <remarks>
/// A relative path is first joined to the project's own folder. Otherwise the file is found by its name: the
/// chosen file sharing the longest run of trailing segments with what is written wins, then one inside the
/// project's folder, then the shallower one, then the one first in order. A path that matches nothing is left
/// out. Matching is case-insensitive throughout.
/// </remarks>
public sealed class ReaperPickedFiles
{
    /// <summary>
    /// Normalised path to the string as given; the first spelling of a path wins.
    /// </summary>
    private readonly Dictionary<string, string> byPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// File name to every normalised path ending in it, in the order given.
    /// </summary>
    private readonly Dictionary<string, List<string>> byName = new(StringComparer.OrdinalIgnoreCase);

    public ReaperPickedFiles(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        foreach (string raw in paths)
        {
            string path = Normalise(raw);
            // Paths that normalise to nothing are dropped; a second path equal to an earlier one
            // apart from case or separators is ignored.
            if (path.Length == 0 || byPath.ContainsKey(path))
                continue;
            byPath[path] = raw;
            string name = LastSegment(path);
            if (!byName.TryGetValue(name, out var paths2))
                byName[name] = paths2 = [];
            paths2.Add(path);
        }
    }

    /// <summary>
    /// The files that are REAPER projects, shallowest first, then in name order.
    /// </summary>
    public IReadOnlyList<string> Projects() =>
        byPath.Where(p => p.Key.EndsWith(".rpp", StringComparison.OrdinalIgnoreCase))
              .OrderBy(p => Segments(p.Key).Length).ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
              .Select(p => p.Value).ToList();

    public string? Find(string mediaPath, string? projectPath)
    {
        if (string.IsNullOrWhiteSpace(mediaPath))
            return null;
        string wanted = Normalise(mediaPath);
        // A null project path leaves an empty folder, so relative paths are joined from the top of
        // the listing.
        string project = FolderOf(Normalise(projectPath ?? ""));

        // The project's own folder, which is how the .rpp means most of these files.
        if (!IsRooted(mediaPath) && Join(project, wanted) is { } joined && byPath.TryGetValue(joined, out string? exact))
            return exact;

        // Otherwise by the file's name.
        string[] wantedSegments = Segments(wanted);
        // No name means no match; the name step never guesses by anything else.
        if (wantedSegments.Length == 0 || !byName.TryGetValue(wantedSegments[^1], out var candidates))
            return null;

        // The longest run of folders the written path and the chosen one share, counted back from the name, so
        // the file that agrees with what the project says about where this one sits wins over any other. Then a
        // file inside the project's folder, then the shallower one, and last the ordinal order, so two files of
        // the same name keep resolving the same way between runs.
        string? best = null;
        int bestLength = 0;
        bool bestInProject = false;
        int bestDepth = int.MaxValue;
        foreach (string candidate in candidates)
        {
            string[] candidateSegments = Segments(candidate);
            int length = CommonTail(wantedSegments, candidateSegments);
            // With no project folder every candidate counts as inside it, so the tie goes to
            // depth.
            bool inProject = project.Length == 0 || candidate.StartsWith(project + "/", StringComparison.OrdinalIgnoreCase);
            if (best is null || length > bestLength
                || (length == bestLength && inProject && !bestInProject)
                || (length == bestLength && inProject == bestInProject && candidateSegments.Length < bestDepth)
                || (length == bestLength && inProject == bestInProject && candidateSegments.Length == bestDepth && string.Compare(candidate, best, StringComparison.OrdinalIgnoreCase) < 0))
            {
                best = candidate;
                bestLength = length;
                bestInProject = inProject;
                bestDepth = candidateSegments.Length;
            }
        }
        // The picked path is returned as it was given, not normalised.
        return best is null ? null : byPath[best];
    }

    /// <summary>A project path with every separator made the same and no empty or "." segments.</summary>
    internal static string Normalise(string path) => string.Join('/', Segments(path ?? ""));

    /// <summary>
    /// ".." segments are kept; Join resolves them.
    /// </summary>
    private static string[] Segments(string path) =>
        path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries).Where(s => s != ".").ToArray();

    private static string LastSegment(string normalised)
    {
        int i = normalised.LastIndexOf('/');
        return i < 0 ? normalised : normalised[(i + 1)..];
    }

    private static string FolderOf(string normalised)
    {
        int i = normalised.LastIndexOf('/');
        return i < 0 ? "" : normalised[..i];
    }

    private static bool IsRooted(string raw)
    {
        string s = raw.Trim();
        // Leading '/' or '\' and a drive letter such as "C:" count as rooted.
        return s.StartsWith('/') || s.StartsWith('\\') || (s.Length >= 2 && char.IsLetter(s[0]) && s[1] == ':');
    }

    /// A project folder and a relative path as one path. The result is comparable only: null when the relative
    /// path climbs above the folder.
    private static string? Join(string folder, string relative)
    {
        var result = new List<string>(Segments(folder));
        foreach (string segment in Segments(relative))
        {
            if (segment == "..")
            {
                // Climbing above the folder gives null, so the lookup falls through to matching by
                // name.
                if (result.Count == 0)
                    return null;
                result.RemoveAt(result.Count - 1);
            }
            else
                result.Add(segment);
        }
        return string.Join('/', result);
    }

    /// <summary>
    /// Counts equal segments back from the end. E.g. "Audio/kick.wav" against "Proj/Audio/kick.wav"
    /// gives 2.
    /// </summary>
    private static int CommonTail(string[] a, string[] b)
    {
        int i = 0;
        while (i < a.Length && i < b.Length && string.Equals(a[^(1 + i)], b[^(1 + i)], StringComparison.OrdinalIgnoreCase))
            i++;
        return i;
    }
}
