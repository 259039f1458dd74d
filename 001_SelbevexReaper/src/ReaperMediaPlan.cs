using System.Linq;

namespace Selbevex.Reaper;

/// <summary>
/// Which files an import is to read, worked out before any decoding starts.
/// </summary>
/// <remarks>
/// A project can use a file many times, so the files are worked out once per file rather than once per clip.
/// </remarks>
public sealed class ReaperMediaPlan
{
    /// <summary>One decoded-once file and the project paths that mean it.</summary>
    /// <remarks>
    /// Kept apart from a tuple so a caller reads what it means rather than what order it comes in. Equality over a
    /// record is equality over its members, so a comparison of two plans still holds.
    /// </remarks>
    public sealed record PlannedFile(int Index, string PickedPath, IReadOnlyList<string> ProjectPaths);

    /// <summary>
    /// In the order each file is first referenced by the project, not the order it was picked.
    /// </summary>
    public IReadOnlyList<PlannedFile> Files { get; }
    /// <summary>
    /// Project paths that resolved to no picked file, as written in the .rpp.
    /// </summary>
    public IReadOnlyList<string> Missing { get; }
    /// <summary>
    /// The count of media references, resolved or not; the denominator in ReportLines.
    /// </summary>
    public int Referenced { get; }

    private ReaperMediaPlan(IReadOnlyList<PlannedFile> files, IReadOnlyList<string> missing, int referenced)
    {
        Files = files; Missing = missing; Referenced = referenced;
    }

    /// <summary>
    /// What an import will read and what it will not be able to find, from the .rpp's text and the picker listing
    /// before anything is decoded.
    /// </summary>
    public static ReaperMediaPlan For(string rppText, string projectPath, IReadOnlyList<string> pickedPaths)
    {
        ArgumentNullException.ThrowIfNull(pickedPaths);
        var picked = new ReaperPickedFiles(pickedPaths);

        // Every path the listing holds, once, with the position it is first met at.
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        // TryAdd keeps the first position when a path is listed twice. Find returns one of these
        // listed strings, so index[f] below always has an entry.
        for (int i = 0; i < pickedPaths.Count; i++)
            index.TryAdd(pickedPaths[i], i);

        IReadOnlyList<string> referenced = ReaperProjectImporter.MediaReferences(rppText, ReaperPluginMode.Replace);

        // Grouped by the picked file each project path resolves to, with the order files are first met kept, so
        // nothing else has to know the order. A path that resolves to nothing is reported as it was written,
        // never rewritten, because the name a missing file has been called in the report is the only handle the
        // person running the import has on which clips it leaves out.
        var byFile = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var order = new List<string>();
        var unresolved = new List<string>();
        foreach (string path in referenced)
        {
            string? file = picked.Find(path, projectPath);
            if (file is null)
                unresolved.Add(path);
            else
            {
                if (!byFile.TryGetValue(file, out var used))
                {
                    byFile[file] = used = [];
                    order.Add(file);
                }
                used.Add(path);
            }
        }

        // Index points back into pickedPaths; the list itself follows first use in the project.
        return new(order.Select(f => new PlannedFile(index[f], f, byFile[f])).ToList(), unresolved, referenced.Count);
    }

    /// <summary>What a finished import reports about its audio, beyond what the importer already says.</summary>
    /// <remarks>
    /// Nothing here is a second pass over the .rpp: it reads the plan
    /// <see cref="For(string, string, IReadOnlyList{string})"/> made.
    /// </remarks>
    public IEnumerable<string> ReportLines(IReadOnlyList<string>? projects)
    {
        // Audio the chosen files do not hold leaves its clips silent; this names it and offers the two things
        // that fix it, rather than leaving it to be found on playback.
        if (Missing.Count > 0)
            yield return Missing.Count == 1
                ? $"1 of the {Referenced} audio files this project uses was not among the files you chose, " +
                  "so the clips that play it are silent (it is named below). To bring it in, import again choosing " +
                  "the project's whole folder, or the .rpp together with that file."
                : $"{Missing.Count} of the {Referenced} audio files this project uses were not among the " +
                  "files you chose, so the clips that play them are silent (each is named below). To bring them in, " +
                  "import again choosing the project's whole folder, or the .rpp together with those files.";

        // More than one REAPER project can sit among the files chosen. The first one listed is the one imported;
        // the rest are named.
        if (projects is { Count: > 1 })
        {
            // The first project is the imported one and five more are named. E.g. 9 projects: five
            // named, then "and 3 more".
            string others = string.Join(", ", projects.Skip(1).Take(5).Select(p => $"\"{FileName(p)}\""))
                            + (projects.Count > 6 ? $" and {projects.Count - 6} more" : "");
            yield return $"The files you chose hold {projects.Count} REAPER projects. This imported " +
                         $"\"{FileName(projects[0])}\"; the others ({others}) were not imported. To import one of " +
                         "them, choose it together with its audio files.";
        }
    }

    /// <summary>
    /// Accepts either separator, so Windows and POSIX paths give the same name.
    /// </summary>
    private static string FileName(string path)
    {
        string s = path.Replace('\\', '/');
        int i = s.LastIndexOf('/');
        return i < 0 ? s : s[(i + 1)..];
    }
}
